/*
 * Writes risk-adjusted area results as two CSV files, PQE_AreaObserved.csv and PQE_AreaRA.csv.
 * Both go into the directory of the output path, not to the path itself. Generate passes the five
 * parameters to Create on a worker task once ParseArgs has checked that their keys exist. Create
 * parses the '|'-separated options into an Operators instance, reads the area input and population
 * data through ReportHelper, and calls GetAreaReportOutput with true as its last argument. It then
 * writes each ID, and an optional denominator row, to both files. Finally it builds an area list
 * when the stratifiers mention MAREA and runs ReportHelper post-processing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MelleRa.Helpers;
using MelleRa.Helpers.Report;
using DalvoVik.Generator.Common;
using DalvoVik.Generator.Infrastructure;
using DalvoVik.Generator.Infrastructure.Models;
using DalvoVik.Generator.Infrastructure.Models.Events;

//Processor name for Controller.
namespace MelleRa.Reports
{
    /// <summary>
    /// Generator's name same with processor's name.
    /// Generator is an entry point of the library.
    /// So, it must have the same name with a processor call from the controller.
    /// </summary>
    [Generator(module: "PQE", action: "riskadjust")]
    internal class RiskAdjustedReport : GeneratorBase
    {
        public void Create(string inputFile, string outputFile, string indList, string stratList, string reportoption = null)
        {
            //Various default parameters - start
            Operators operators = new Operators();
            List<string> inds;
            Dictionary<string, string> indDenoms;
            Dictionary<string, Dictionary<string, string>> exclusionsByidByExcl;
            // Each header and each data row enumerate the same unchanged set instance, so column
            // order within one file stays consistent between header and rows.
            HashSet<string> observedcols, rows;
            //Various default parameters - end

            if (reportoption != null)
            {
                //Make sure operators are seperated, contain ":" and the key and value are not blanks
                dynamic operatorsDictionary = reportoption.Split('|').Where(o => o.Split(':').Length == 2 && !String.IsNullOrEmpty(o.Split(':')[0].Trim()) && !String.IsNullOrEmpty(o.Split(':')[1].Trim())).Select(o => o.Trim()).ToDictionary(o => o.Split(':')[0].Trim(), o => o.Split(':')[1].Trim());
                // Only tokens that split into exactly two non-blank parts are kept. A repeated key
                // makes ToDictionary throw before the try block, so that error leaves Create
                // rather than becoming an ErrorOccurred event.
                foreach (KeyValuePair<string, string> op in operatorsDictionary)
                {
                    operators.SetControllerVar(op.Key, op.Value);
                }
            }

            inds = new List<string>();
            // RemoveEmptyEntries drops blank entries such as the middle of "A,,B", but entries are
            // not trimmed.
            if (indList.Length > 0) inds = indList.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();

            // These three prefixes per indicator make up the observed file. With two indicators
            // that gives six columns.
            observedcols = new HashSet<string>(inds.Select(ind => "TA" + ind).Union(inds.Select(ind => "PA" + ind)).Union(inds.Select(ind => "OA" + ind)).ToList());

            // Starts from the observed columns and adds 14 more prefixes, giving 17 per indicator,
            // so two indicators give 34 entries. The first four characters of each entry must
            // match a decPlace key; indicator names beginning with "PQ" match all 17.
            rows = new HashSet<string>(observedcols
                .Union(inds.Select(ind => "PHATA" + ind))
                .Union(inds.Select(ind => "EHATA" + ind))
                .Union(inds.Select(ind => "EA" + ind))
                .Union(inds.Select(ind => "RA" + ind))
                .Union(inds.Select(ind => "VARA" + ind))
                .Union(inds.Select(ind => "SNA" + ind))
                .Union(inds.Select(ind => "SA" + ind))
                .Union(inds.Select(ind => "XA" + ind))
                .Union(inds.Select(ind => "L90A" + ind))
                .Union(inds.Select(ind => "U90A" + ind))
                .Union(inds.Select(ind => "L95A" + ind))
                .Union(inds.Select(ind => "U95A" + ind))
                .Union(inds.Select(ind => "OERA" + ind))
                .Union(inds.Select(ind => "REFR" + ind))
                .ToList());

            Dictionary<string, Dictionary<string, double>> outputByarea;
            Dictionary<string, Dictionary<string, double?>> grandTotalsByIDByResult, denomsByIDByResult;
            string header;

            grandTotalsByIDByResult = new Dictionary<string, Dictionary<string, double?>>();
            // Handed to GetAreaReportOutput and read back afterwards; any entries it then holds
            // produce the denominator row in both files.
            denomsByIDByResult = new Dictionary<string, Dictionary<string, double?>>();

            header = "";
            try
            {
                Progress<double> progress = new Progress<double>();
                progress.ProgressChanged += ReadInput_ProgressChanged;

                (outputByarea, indDenoms, exclusionsByidByExcl) = ReportHelper.ReadAreaInputFile(inputFile, stratList, progress);

                Progress<double> progress2 = new Progress<double>();
                progress2.ProgressChanged += ReadPopFile_ProgressChanged;

                // The population data depends on the POPYEAR controller variable, which the
                // options string can set above.
                string popFileYear = operators.GetControlVar("POPYEAR");
                var popByareaByIndicator = ReportHelper.ReadPopFileData(popFileYear, indDenoms, progress2);

                // Report output needs the input and population results, so it runs third; true is
                // passed as the final argument here.
                Progress<double> grProgress = new Progress<double>();
                grProgress.ProgressChanged += GrProgress_ProgressChanged;
                // get output
                (grandTotalsByIDByResult, header) = ReportHelper.GetAreaReportOutput(operators, stratList, inds, outputByarea, popByareaByIndicator, denomsByIDByResult, indDenoms, exclusionsByidByExcl, grProgress, true);

                // write files here
                using (var outputFileWriter = new StreamWriter(Path.Combine(Path.GetDirectoryName(outputFile), "PQE_AreaObserved.csv")))
                {
                    // Header and column names are joined without a separator, so any comma between
                    // them must already be part of the header string.
                    var indHeader = String.Join(",", observedcols.ToArray());

                    if (String.IsNullOrEmpty(header))
                    {
                        outputFileWriter.WriteLine(indHeader);
                    }
                    else
                    {
                        outputFileWriter.WriteLine(header + indHeader);
                    }
                    // The writers are nested so both files stay open while each ID is written to
                    // one and then the other.
                    using (var outputFileWriter2 = new StreamWriter(Path.Combine(Path.GetDirectoryName(outputFile), "PQE_AreaRA.csv")))
                    {
                        // The RA header lists every entry of rows, including the observed columns,
                        // so those columns appear in both files.
                        indHeader = String.Join(",", rows.ToArray());

                        if (String.IsNullOrEmpty(header))
                        {
                            outputFileWriter2.WriteLine(indHeader);
                        }
                        else
                        {
                            outputFileWriter2.WriteLine(header + indHeader);
                        }

                        string[] outAry;
                        int i = 0;
                        // Keys are the first four characters of column names. TA and PA values use
                        // general formatting, and every other prefix gets 15 fixed decimals in the
                        // current culture.
                        Dictionary<string, string> decPlace = new Dictionary<string, string>
                    {
                        {"PAPQ", "" },
                        {"TAPQ", "" },
                        {"PHAT", "0.000000000000000" },
                        {"EHAT","0.000000000000000" },
                        {"OAPQ","0.000000000000000" },
                        {"EAPQ","0.000000000000000" },
                        {"RAPQ","0.000000000000000" },
                        {"VARA","0.000000000000000" },
                        {"SNAP","0.000000000000000" },
                        {"SAPQ","0.000000000000000" },
                        {"XAPQ","0.000000000000000" },
                        {"L90A","0.000000000000000" },
                        {"U90A","0.000000000000000" },
                        {"L95A","0.000000000000000" },
                        {"U95A","0.000000000000000" },
                        {"OERA","0.000000000000000" },
                        {"REFR","0.000000000000000" }
                    };

                        foreach (var id in grandTotalsByIDByResult.Keys)
                        {
                            // The array is sized for both sets, which is more than either line
                            // needs. Unfilled slots stay null and are removed by the Where
                            // filters, while empty strings from null values are kept. With two
                            // indicators it holds 40 slots: 6 are filled for the observed line, 34
                            // for the RA line, and 6 are never filled.
                            outAry = new string[observedcols.Count + rows.Count];
                            i = 0;
                            foreach (var ind in observedcols)
                            {
                                outAry[i++] = grandTotalsByIDByResult[id][ind].HasValue ?
                                                grandTotalsByIDByResult[id][ind].Value.ToString(decPlace[ind.Substring(0, 4)]) :
                                                string.Empty;
                            }
                            // At this point only the first observedcols.Count slots are set, so
                            // this line holds just the observed values.
                            outputFileWriter.WriteLine((!String.IsNullOrEmpty(header) ? id : String.Empty) + String.Join(",", outAry.Where(x => x != null)));
                            // Filling continues from where the observed loop stopped, so the RA
                            // line begins with the observed values and then adds the remaining
                            // entries in rows order.
                            foreach (var ind in rows)
                            {
                                // Observed columns are skipped because their values are already in
                                // the array; writing them again would shift every later field.
                                if (!observedcols.Contains(ind)) outAry[i++] = grandTotalsByIDByResult[id][ind].HasValue ?
                                                                                grandTotalsByIDByResult[id][ind].Value.ToString(decPlace[ind.Substring(0, 4)]) :
                                                                                string.Empty;
                            }
                            outputFileWriter2.WriteLine((!String.IsNullOrEmpty(header) ? id : String.Empty) + String.Join(",", outAry.Where(x => x != null)));
                        }

                        if (denomsByIDByResult.Keys.Count > 0)
                        {
                            var id = denomsByIDByResult.Keys.FirstOrDefault();
                            // Unlike the observed report, an empty dictionary for the first ID
                            // skips the denominator row, so a missing key lookup is never reached.
                            if (id != null && denomsByIDByResult[id].Count > 0)
                            {
                                outAry = new string[observedcols.Count + rows.Count];
                                i = 0;
                                foreach (var ind in observedcols)
                                {
                                    outAry[i++] = denomsByIDByResult[id][ind].HasValue ?
                                                    denomsByIDByResult[id][ind].Value.ToString(decPlace[ind.Substring(0, 4)]) :
                                                    string.Empty;
                                }
                                // The ID prefix is written whenever it is non-empty, whether or
                                // not a header exists.
                                outputFileWriter.WriteLine((!String.IsNullOrEmpty(id) ? id : String.Empty) + String.Join(",", outAry.Where(x => x != null)));
                                foreach (var ind in rows)
                                {
                                    if (!observedcols.Contains(ind)) outAry[i++] = denomsByIDByResult[id][ind].HasValue ?
                                                                                    denomsByIDByResult[id][ind].Value.ToString(decPlace[ind.Substring(0, 4)]) :
                                                                                    string.Empty;
                                }
                                outputFileWriter2.WriteLine((!String.IsNullOrEmpty(id) ? id : String.Empty) + String.Join(",", outAry.Where(x => x != null)));
                            }
                        }
                    }
                }

                // create report area list
                if (stratList.IndexOf("MAREA") > -1)
                {
                    // This is a plain substring test on the raw stratifier list, so any stratifier
                    // text containing MAREA triggers the area list.
                    ReportHelper.CreateReportCountyList(Path.GetDirectoryName(outputFile), exclusionsByidByExcl);
                }

                ReportHelper.PostProcessingReport(Path.GetDirectoryName(outputFile), stratList, true);
                OnProgressChanged(new ProgressCallBackEvent { Message = String.Format("PQE Report Process: {0} || Generating Report.", Math.Ceiling(100.0)) });
            }
            catch (Exception ex)
            {
                // Only the message is forwarded; StackTrace is left unset on this event.
                OnErrorOccurred(new ErrorCallBackEvent { Message = ex.Message });
            }
        }

        /// <summary>
        /// Math.Ceiling rounds progress up, so 42.1 is reported as 43; each handler differs only in
        /// its stage label.
        /// </summary>
        private void GrProgress_ProgressChanged(object sender, double e)
        {
            OnProgressChanged(new ProgressCallBackEvent { Message = String.Format("PQE Report Process: {0} || Generating Report.", Math.Ceiling(e)) });
        }

        private void ReadInput_ProgressChanged(object sender, double e)
        {
            OnProgressChanged(new ProgressCallBackEvent { Message = String.Format("PQE Report Process: {0} || Processing Input File.", Math.Ceiling(e)) });
        }
        private void ReadPopFile_ProgressChanged(object sender, double e)
        {
            OnProgressChanged(new ProgressCallBackEvent { Message = String.Format("PQE Report Process: {0} || Processing Population File.", Math.Ceiling(e)) });
        }
        public override async Task Generate(GenParams args, CancellationToken cancellationToken)
        {
            var inputFile = args.parameters["input"];
            var outputFile = args.parameters["output"];
            var indicators = args.parameters["indicators"];
            var stratifiers = args.parameters["stratifiers"];
            var options = args.parameters["options"];

            // The token only stops Task.Run from starting; Create never checks it.
            await Task.Run(() => Create(inputFile, outputFile, indicators, stratifiers, options), cancellationToken);
        }

        /// <summary>
        /// The count test allows four or more keys, but because all five keys are required below,
        /// at least five are needed in practice. Options are passed on unchanged, with no prefix
        /// removed.
        /// </summary>
        public override void ParseArgs(ref GenParams args)
        {
            //input output indicators stratifiers
            if (args.parameters.Count < 4)
            {
                throw new ArgumentException("Error: Invalid number of arguments.");
            }

            if (!args.parameters.ContainsKey("input") && !File.Exists("input"))
            {
                throw new ArgumentException("Error: Can not find input file");
            }

            if (!args.parameters.ContainsKey("output"))
            {
                throw new ArgumentException("Error: A valid output location was not provided");
            }

            if (!args.parameters.ContainsKey("indicators"))
            {
                throw new ArgumentException("Error: List of indicators was not provided");
            }

            if (!args.parameters.ContainsKey("stratifiers"))
            {
                throw new ArgumentException("Error: List of stratifiers was not provided");
            }
            if (!args.parameters.ContainsKey("options"))
            {
                throw new ArgumentException("Error: List of options was not provided");
            }
        }
    }
}
