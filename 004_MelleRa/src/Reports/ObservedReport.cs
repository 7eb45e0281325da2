/*
 * Builds an observed-rate CSV report for the PQE "observe" action. ParseArgs requires exactly five
 * parameters and strips the first nine characters from the options value. Generate then runs
 * Create on a worker task. Create turns the options into controller variables on an Operators
 * instance, then reads the area input file and the population data through ReportHelper. It asks
 * ReportHelper.GetAreaReportOutput for per-ID totals and a header, and writes one CSV line per ID
 * plus an optional denominator line. Progress from the three stages is forwarded as
 * ProgressChanged events, and exceptions inside the try block become ErrorOccurred events instead
 * of being rethrown.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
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
    [Generator(module: "PQE", action: "observe")]
    internal class ObservedReport : GeneratorBase
    {
        public void Create(string inputFile, string outputFile, string indList, string stratList, string reportoption = null)
        {
            Operators operators = new Operators();
            List<string> strats, inds;
            Dictionary<string, string> indDenoms;
            Dictionary<string, Dictionary<string, string>> exclusionsByidByExcl;
            List<string> cols;
            Dictionary<string, Dictionary<string, double>> outputByidBycol;
            Dictionary<string, Dictionary<string, double?>> grandTotalsByIDByResult, denomsByIDByResult;
            string header;

            // Options are '|'-separated "key:value" pairs, and only tokens that split into exactly
            // two non-blank parts are kept, so "a:b:c", "x" and "k:" are all dropped. A repeated
            // key makes ToDictionary throw. Because this runs before the try block, that exception
            // leaves Create instead of being sent to OnErrorOccurred.
            if (reportoption != null)
            {
                //Make sure operators are seperated, contain ":" and the key and value are not blanks
                dynamic operatorsDictionary = reportoption.Split('|').Where(o => o.Split(':').Length == 2 && !String.IsNullOrEmpty(o.Split(':')[0].Trim()) && !String.IsNullOrEmpty(o.Split(':')[1].Trim())).Select(o => o.Trim()).ToDictionary(o => o.Split(':')[0].Trim(), o => o.Split(':')[1].Trim());
                foreach (KeyValuePair<string, string> op in operatorsDictionary)
                {
                    operators.SetControllerVar(op.Key, op.Value);
                }
            }
            strats = !String.IsNullOrEmpty(stratList) ? stratList.Split(',').ToList().Select(s => s.Trim()).ToList() : new List<string>();
            inds = new List<string>();
            // An empty string gives no indicators. RemoveEmptyEntries turns "A,,B" into two
            // entries, but entries are not trimmed, so " B" keeps its leading space.
            if (indList.Length > 0) inds = indList.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();

            // Columns are grouped by prefix rather than by indicator: ["A","B"] gives TAA, TAB,
            // PAA, PAB, OAA, OAB. This order is both the CSV header order and the order in which
            // values are looked up per ID.
            cols = inds.Select(ind => "TA" + ind).Union(inds.Select(ind => "PA" + ind)).Union(inds.Select(ind => "OA" + ind)).ToList();

            outputByidBycol = new Dictionary<string, Dictionary<string, double>>();
            grandTotalsByIDByResult = new Dictionary<string, Dictionary<string, double?>>();
            // Handed to GetAreaReportOutput and read again after it returns; whatever entries it
            // then holds produce the denominator line.
            denomsByIDByResult = new Dictionary<string, Dictionary<string, double?>>();
            header = "";
            try
            {
                // Progress<T> runs its handler through the synchronization context captured here,
                // and inside Task.Run there is none, so handlers run on thread-pool threads and
                // messages may arrive out of order.
                Progress<double> progress = new Progress<double>();
                progress.ProgressChanged += ReadInput_ProgressChanged;

                (outputByidBycol, indDenoms, exclusionsByidByExcl) = ReportHelper.ReadAreaInputFile(inputFile, stratList, progress);

                Progress<double> popProgress = new Progress<double>();
                popProgress.ProgressChanged += ReadPopFile_ProgressChanged;
                // The population data depends on the POPYEAR controller variable, which the
                // options string can set in the loop above.
                string popFileYear = operators.GetControlVar("POPYEAR");
                var popByareaByIndicator = ReportHelper.ReadPopFileData(popFileYear, indDenoms, popProgress);

                // Report output needs both earlier results, so it runs third; false is passed as
                // the last argument, where the risk-adjusted report passes true.
                Progress<double> grProgress = new Progress<double>();
                grProgress.ProgressChanged += GrProgress_ProgressChanged;

                // get output
                (grandTotalsByIDByResult, header) = ReportHelper.GetAreaReportOutput(operators, stratList, inds, outputByidBycol, popByareaByIndicator, denomsByIDByResult, indDenoms, exclusionsByidByExcl, grProgress, false);

                // write files here
                using (var outputFileWriter = new StreamWriter(outputFile))
                {
                    var indHeader = String.Join(",", cols.ToArray());
                    // Header and indicator names are joined with no separator, so any comma
                    // between them must already end the header string.
                    if (String.IsNullOrEmpty(header))
                    {
                        outputFileWriter.WriteLine(indHeader);
                    }
                    else
                    {
                        outputFileWriter.WriteLine(header + indHeader);
                    }

                    string[] outAry;
                    int i = 0;
                    // Formats are keyed by the first four characters of a column name. An empty
                    // format gives general formatting, and OAPQ uses 20 fixed decimals, so 0.5 is
                    // written as "0.50000000000000000000".
                    Dictionary<string, string> decPlace = new Dictionary<string, string>
                {
                    {"PAPQ", "" },
                    {"TAPQ", "" },
                    {"OAPQ","0.00000000000000000000" }
                };
                    //for each id do the output line
                    foreach (var id in grandTotalsByIDByResult.Keys)
                    {

                        outAry = new string[cols.Count];
                        i = 0;
                        foreach (var ind in cols)
                        {
                            // "TAPQ01" looks up "TAPQ". A column whose first four characters are
                            // not a key, or a value missing from the ID's dictionary, throws
                            // KeyNotFoundException, which ends up in the catch block. A null value
                            // becomes an empty field, and numbers use the current culture.
                            outAry[i++] = grandTotalsByIDByResult[id][ind].HasValue ?
                                            grandTotalsByIDByResult[id][ind].Value.ToString(decPlace[ind.Substring(0, 4)]) :
                                            string.Empty;
                        }
                        // The ID prefix is written only when a header exists, keeping data lines
                        // the same width as the header line.
                        outputFileWriter.WriteLine((!String.IsNullOrEmpty(header) ? id : String.Empty) + String.Join(",", outAry));
                    }

                    if (denomsByIDByResult.Keys.Count > 0)
                    {
                        // Only the first key in enumeration order is written, and its ID is
                        // prefixed whether or not a header exists.
                        var id = denomsByIDByResult.Keys.FirstOrDefault();
                        if (id != null)
                        {
                            outAry = new string[cols.Count];
                            i = 0;
                            foreach (var ind in cols)
                            {
                                outAry[i++] = denomsByIDByResult[id][ind].HasValue ?
                                                denomsByIDByResult[id][ind].Value.ToString(decPlace[ind.Substring(0, 4)]) :
                                                string.Empty;
                            }
                            outputFileWriter.WriteLine((!String.IsNullOrEmpty(id) ? id : String.Empty) + String.Join(",", outAry));
                        }
                    }
                }
                // Runs after the using block has closed, so the CSV is flushed to disk before
                // post-processing reads the output directory.
                ReportHelper.PostProcessingReport(Path.GetDirectoryName(outputFile), stratList, false);
                OnProgressChanged(new ProgressCallBackEvent { Message = String.Format("PQE Report Process: {0} || Generating Report.", Math.Ceiling(100.0)) });
            }
            catch (Exception ex)
            {
                OnErrorOccurred(new ErrorCallBackEvent { Message = ex.Message, StackTrace = ex.StackTrace });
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
        /// <summary>
        /// Reads the five keys directly, so ParseArgs must run first. The token only stops Task.Run
        /// from starting; Create never checks it.
        /// </summary>
        public override async Task Generate(GenParams args, CancellationToken cancellationToken)
        {
            var inputFile = args.parameters["input"];
            var outputFile = args.parameters["output"];
            var indicators = args.parameters["indicators"];
            var stratifiers = args.parameters["stratifiers"];
            var options = args.parameters["options"];

            await Task.Run(() => Create(inputFile, outputFile, indicators, stratifiers, options), cancellationToken);
        }

        public override void ParseArgs(ref GenParams args)
        {
            //input output indicators stratifiers options
            if (args.parameters.Count != 5)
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
            string options = args.parameters["options"];
            // Any non-empty value loses its first nine characters, so a nine-character prefix
            // followed by "K:V" leaves "K:V". A shorter value throws ArgumentOutOfRangeException,
            // and an empty value becomes null, so Create skips operator parsing.
            options = !String.IsNullOrEmpty(options) ? options.Remove(0, 9) : null;
            // Writing back through the ref argument is what lets Generate see the trimmed value.
            args.parameters["options"] = options;
        }
    }
}
