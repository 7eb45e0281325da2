/*
 * Builds two provider-level CSV reports, observed and risk-adjusted, in the directory of the
 * output path. Create reorders the indicator list, loads controller variables from the option
 * string and passes the input reader to ReportHelper.GeneratorProviderReportOutput. That call
 * returns a dictionary of row key to column-name/value strings. The observed file is written from
 * it first; ReportHelper.AssignValues then fills the risk-adjusted columns in that same dictionary
 * before the second file is written. Generate unpacks GenParams and runs Create on a worker task,
 * after ParseArgs has checked the required keys, and failures are raised through OnErrorOccurred
 * rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using DalvoVik.Generator.Infrastructure;
using DalvoVik.Generator.Infrastructure.Models;
using DalvoVik.Generator.Common;
using DalvoVik.Generator.Infrastructure.Models.Events;

namespace PSIGenerator.Reports
{
    [GeneratorAttribute("PSI", "riskadjust")]
    public class RiskAdjustedReport : GeneratorBase
    {
        public void Create(string inputfile, string outputfile, string indicatorlist, string stratlist, bool inputSummaryFile = false, string? hosplist = null, string? yrqrtlist = null, string? reportoption = null)
        {
            string reportIndicatorlist = indicatorlist;
            // Moves PS04 to the end of the list and trims every entry, e.g. "PS03, PS04, PS06"
            // becomes "PS03,PS06,PS04"; the first two characters of the result also name both
            // output files.
            if (indicatorlist.Split(',').Any(i => i.Trim() == "PS04"))
            {
                List<string> indicaorsWithOutPS04 = indicatorlist.Split(',').Where(i => i.Trim().ToUpper() != "PS04").Select(i => i.Trim()).ToList();
                indicaorsWithOutPS04.Add("PS04");
                reportIndicatorlist = string.Join(',', indicaorsWithOutPS04);
            }

            PSIGenerator.Helpers.Operators controllerVars = new PSIGenerator.Helpers.Operators();
            if (reportoption != null) // Handling for web interface values
            {
                // Option strings look like "key:value|key:value"; entries without exactly one
                // colon, or with a blank key or value, are dropped, and a repeated key makes
                // ToDictionary throw before any file is opened.
                var ctrlVarValues = reportoption.Split('|').Where(o => o.Split(':').Length == 2 && !(String.IsNullOrEmpty(o.Split(':')[0].Trim()) || String.IsNullOrEmpty(o.Split(':')[1].Trim()))).Select(o => o.Trim()).ToDictionary(o => o.Split(':')[0].Trim(), o => o.Split(':')[1].Trim());
                foreach (KeyValuePair<string, string> kvp in ctrlVarValues)
                {
                    controllerVars.SetControllerVar(kvp.Key, kvp.Value);
                }
            }

            Dictionary<string, Dictionary<string, string>> reportOutput = new Dictionary<string, Dictionary<string, string>>();
            List<string> reportRow = new List<string>();
            // The two writers go next to the output path, named from the first two characters of
            // the indicator list, so "PS03,..." gives PSI_ProvObserved.csv and PSI_ProvRA.csv; the
            // output file itself is only used for its directory and for GetOERates.
            using (var sr = new StreamReader(inputfile))
            using (var srOb = new StreamWriter(Path.Combine(Path.GetDirectoryName(outputfile), reportIndicatorlist.Substring(0, 2) + "I_ProvObserved.csv")))
            using (var srRa = new StreamWriter(Path.Combine(Path.GetDirectoryName(outputfile), reportIndicatorlist.Substring(0, 2) + "I_ProvRA.csv")))
            {
                try
                {

                    int rsn = 0;
                    // Reads the whole input once more just to count lines, which feeds the
                    // progress messages.
                    int total = File.ReadLines(inputfile).Count();

                    List<string> stratifiersList = !string.IsNullOrEmpty(stratlist) ? stratlist.Split(',').ToList().Select(s => s.Trim()).ToList() : new List<string>();
                    // Union drops repeats, so for "PS03,PS04" this gives TPPS03, TPPS04, PPPS03,
                    // PPPS04, OPPS03, OPPS04 in that order.
                    List<string> providerColumns = reportIndicatorlist.Split(',').Select(i => "TP" + i.Trim()).Union(reportIndicatorlist.Split(',').Select(i => "PP" + i.Trim())).Union(reportIndicatorlist.Split(',').Select(i => "OP" + i.Trim())).ToList();
                    // Only indicators starting with "PS" get calculated columns, and those ending
                    // in 05, 18, 19, 08_HIP_FX, 08_OTHER_FX, 14_NONOPEN or 14_OPEN are left out.
                    List<string> summaryIndicatorlist = reportIndicatorlist.Split(',').Where(i => i.Trim().Substring(0, 2) == "PS" && !(i.Trim().EndsWith("05") || i.Trim().ToUpper().EndsWith("08_HIP_FX") || i.Trim().ToUpper().EndsWith("08_OTHER_FX") || i.Trim().ToUpper().EndsWith("14_NONOPEN") || i.Trim().ToUpper().EndsWith("14_OPEN") || i.Trim().EndsWith("18") || i.Trim().EndsWith("19"))).Select(i => i.Trim()).ToList();
                    // EHAT and PHAT columns are requested from the helper but are not written to
                    // either report.
                    List<string> observedCalculatedcolumns = providerColumns.Union(summaryIndicatorlist.Select(i => "EHAT" + i)).Union(summaryIndicatorlist.Select(i => "PHAT" + i)).ToList();
                    // Thirteen prefixed columns per summary indicator, e.g. EPPS03, OEPS03 …
                    // REFRPS03.
                    List<string> riskadjustCalculatedcolumns = summaryIndicatorlist.Select(i => "EP" + i).Union(summaryIndicatorlist.Select(i => "OE" + i)).Union(summaryIndicatorlist.Select(i => "RP" + i)).Union(summaryIndicatorlist.Select(i => "SE" + i)).Union(summaryIndicatorlist.Select(i => "VP" + i)).Union(summaryIndicatorlist.Select(i => "SNP" + i)).Union(summaryIndicatorlist.Select(i => "SP" + i)).Union(summaryIndicatorlist.Select(i => "XP" + i)).Union(summaryIndicatorlist.Select(i => "L90P" + i)).Union(summaryIndicatorlist.Select(i => "L95P" + i)).Union(summaryIndicatorlist.Select(i => "U90P" + i)).Union(summaryIndicatorlist.Select(i => "U95P" + i)).Union(summaryIndicatorlist.Select(i => "REFR" + i)).ToList();
                    List<string> allColumns = providerColumns.Union(riskadjustCalculatedcolumns).ToList();

                    // True when there are no stratifiers or only HOSPID; this flag turns on the
                    // cap below and is passed to the helper.
                    bool hospIdstratifierExists = stratifiersList.Count == 0 || (stratifiersList.Count == 1 && stratifiersList[0] == "HOSPID");
                    bool sexandAngGroupExists = stratifiersList.Any(s => s.StartsWith("SEX")) || stratifiersList.Any(s => s.StartsWith("AGE"));
                    var progrs = new Progress<(double, double)>();
                    progrs.ProgressChanged += RpProgress_ProgressChanged;

                    OnProgressChanged(new ProgressCallBackEvent() { Message = String.Format("Report Process: {0} || {1}", 0, rsn) });

                    Dictionary<string, double> Observed_OE = new Dictionary<string, double>();
                    // Observed O/E rates are loaded only when the controller variable
                    // Calibration_OE is "0"; otherwise an empty dictionary goes to the helper.
                    if(controllerVars.GetControlVar("Calibration_OE") == "0")
                    {
                        Observed_OE = PSIGenerator.Helpers.ReportHelper.GetOERates(outputfile, reportIndicatorlist);
                    }
                    

                    reportOutput = PSIGenerator.Helpers.ReportHelper.GeneratorProviderReportOutput(controllerVars, sr, rsn, total, stratifiersList, observedCalculatedcolumns, hosplist, yrqrtlist, progrs, inputSummaryFile, hospIdstratifierExists, sexandAngGroupExists, Observed_OE, "Report");

                    List<string> row = new List<string>();
                    if (stratifiersList.Count > 0)
                    {
                        foreach (var strat in stratifiersList)
                        {
                            row.Add(strat);
                        }
                    }

                    foreach (var column in providerColumns)
                    {
                        row.Add(column);
                    }

                    srOb.WriteLine(string.Join(",", row));
                    // Only rows holding at least one numeric value are written, ordered by key;
                    // the key is split on commas into the stratifier cells, so it must carry one
                    // value per stratifier for the cells to line up with the header.
                    foreach (var prov in reportOutput.Where(re => re.Value.Any(reV => double.TryParse(reV.Value, out _))).OrderBy(re => re.Key))
                    {
                        reportRow.Clear();
                        if (stratifiersList.Count > 0)
                        {
                            foreach (var s in prov.Key.Split(','))
                            {
                                reportRow.Add(s);
                            }
                        }

                        foreach (var col in providerColumns)
                        {
                            // A missing column or a blank value becomes an empty cell.
                            var colVal = prov.Value.Where(x => x.Key == col).Select(x => x.Value).FirstOrDefault();
                            reportRow.Add(string.IsNullOrEmpty(colVal) || string.IsNullOrWhiteSpace(colVal) ? "" : colVal);
                        }

                        srOb.WriteLine(string.Join(",", reportRow));
                    }

                    var maxLimitColumns = riskadjustCalculatedcolumns.Where(x => x.StartsWith("RP") || x.StartsWith("SP") || x.StartsWith("L90P") || x.StartsWith("U90P") || x.StartsWith("L95P") || x.StartsWith("U95P"));

                    foreach (var prov in reportOutput)
                    {

                        foreach (var col in riskadjustCalculatedcolumns)
                        {
                            var hosp = PSIGenerator.Helpers.ReportHelper.GetIndicator(col);
                            // Rows whose key starts with "Total" are passed as hospital-level with
                            // no sex or age grouping, whatever the real stratifiers are.
                            if (prov.Key.StartsWith("Total"))
                            {
                                reportOutput = PSIGenerator.Helpers.ReportHelper.AssignValues(controllerVars, reportOutput, null, prov.Key, col, hosp, false, "", true, false, null);
                            }
                            else
                            {
                                reportOutput = PSIGenerator.Helpers.ReportHelper.AssignValues(controllerVars, reportOutput, null, prov.Key, col, hosp, false, "", hospIdstratifierExists, sexandAngGroupExists, null);
                            }
                        }
                        // Applies only when reporting by hospital alone.
                        if (hospIdstratifierExists && (maxLimitColumns != null && maxLimitColumns.Count() > 0))
                        {
                            foreach (var refrCol in maxLimitColumns)
                            {
                                // Caps rate and limit columns at 1, e.g. RPPS03 "1.2" becomes "1",
                                // while "0.8", non-numeric values and Total rows are left as they
                                // are.
                                if (!prov.Key.StartsWith("Total") && reportOutput[prov.Key].ContainsKey(refrCol) && double.TryParse(reportOutput[prov.Key][refrCol], out double currentrefrVal) && currentrefrVal > 1)
                                {
                                    reportOutput[prov.Key][refrCol] = "1";
                                }
                            }
                        }
                    }


                    reportRow.Clear();
                    if (stratifiersList.Count > 0)
                    {
                        foreach (var strat in stratifiersList)
                        {
                            reportRow.Add(strat);
                        }
                    }
                    foreach (var column in allColumns)
                    {
                        reportRow.Add(column);
                    }
                    // The risk-adjusted header is the stratifiers, then the provider columns, then
                    // the thirteen calculated columns per summary indicator.
                    srRa.WriteLine(string.Join(",", reportRow));

                    foreach (var prov in reportOutput.Where(re => re.Value.Any(reV => double.TryParse(reV.Value, out _))).OrderBy(re => re.Key))
                    {
                        reportRow.Clear();
                        if (stratifiersList.Count > 0)
                        {
                            foreach (var s in prov.Key.Split(','))
                            {
                                reportRow.Add(s);
                            }
                        }

                        foreach (var col in allColumns)
                        {
                            var colVal = prov.Value.Where(x => x.Key == col).Select(x => x.Value).FirstOrDefault();
                            reportRow.Add(string.IsNullOrEmpty(colVal) || string.IsNullOrWhiteSpace(colVal) ? "" : colVal);
                        }
                        srRa.WriteLine(string.Join(",", reportRow));
                    }

                    // total*100/total gives 100 whenever the input had lines and 0 for an empty
                    // file.
                    OnProgressChanged(new ProgressCallBackEvent() { Message = String.Format("Report Process: {0} || {1}", (total == 0 ? 0 : (Convert.ToInt32(total) * 100) / total), total) });
                }
                catch (Exception ex)
                {
                    // The exception is reported, not rethrown, and the finally block still closes
                    // both writers, so partly written files stay on disk.
                    OnErrorOccurred(new ErrorCallBackEvent() { Message = ex.Message, StackTrace = ex.StackTrace });
                }
                finally
                {
                    srOb.Flush();
                    srOb.Close();
                    srRa.Flush();
                    srRa.Close();
                    sr.Close();
                }
            }


            //Post processing reports
            try
            {
                // Runs after the writers are closed, even when the report step above failed; it
                // gets the output directory and the raw stratifier string.
                PSIGenerator.Helpers.ReportHelper.PostProcessingReport(Path.GetDirectoryName(outputfile), stratlist, true);
                OnProgressChanged(new ProgressCallBackEvent() { Message = String.Format("Report Process: {0} || Combining Report.", Math.Ceiling((double)(100))) });
            }
            catch (Exception ex)
            {
                OnErrorOccurred(new ErrorCallBackEvent() { Message = ex.Message });
            }
        }

        /// <summary>
        /// Relays (progress, count) pairs that the helper reports through Progress&lt;T&gt; as
        /// report progress messages.
        /// </summary>
        private void RpProgress_ProgressChanged(object sender, (double, double) e)
        {
            OnProgressChanged(new ProgressCallBackEvent() { Message = String.Format("Report Process: {0} || {1}", e.Item1, e.Item2) });
        }

        /// <summary>
        /// Input counts as a summary file when its name ends in "_summary.csv" in any case. The
        /// optional hospitals, dateqrt and options keys stay null when absent. The token only
        /// reaches Task.Run, so it can stop the task from starting but does not interrupt Create.
        /// </summary>
        public override async Task Generate(GenParams args, CancellationToken cancellationToken)
        {
            var inputFile = args.parameters["input"];
            var outputFile = args.parameters["output"];
            var indicators = (args.parameters["indicators"]);
            var stratifiers = (args.parameters["stratifiers"]);
            bool inputSummaryFile = args.parameters["input"].ToLower().EndsWith("_summary.csv");
            var hospitals = (string?)null;
            args.parameters.TryGetValue("hospitals", out hospitals);
            var dateqrt = (string?)null;
            args.parameters.TryGetValue("dateqrt", out dateqrt);
            var options = (string?)null;
            args.parameters.TryGetValue("options", out options);
            await Task.Run(() => Create(inputFile, outputFile, indicators, stratifiers, inputSummaryFile, hospitals, dateqrt, options), cancellationToken);
        }

        public override void ParseArgs(ref GenParams args)
        {
            // Requires at least five entries plus the output, indicators and stratifiers keys;
            // Generate reads these with the indexer, which throws on a missing key.
            if (args.parameters.Count < 5)
            {
                throw new System.ArgumentException("Error: Invalid number of arguments.");
            }
            if (!args.parameters.ContainsKey("input") && !File.Exists("input"))
            {
                throw new System.ArgumentException("Error: Can not find input file");
            }
            if (!args.parameters.ContainsKey("output"))
            {
                throw new System.ArgumentException("Error: A valid output location was not provided");
            }
            if (!args.parameters.ContainsKey("indicators"))
            {
                throw new System.ArgumentException("Error: List of indicators was not provided");
            }
            if (!args.parameters.ContainsKey("stratifiers"))
            {
                throw new System.ArgumentException("Error: List of stratifiers was not provided");
            }
        }
    }
}
