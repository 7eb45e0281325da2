/*
 * Builds an observed-rate CSV from a source data file: the requested indicator codes are expanded
 * into TP, PP and OP column names, ReportHelper aggregates the input per stratifier combination,
 * and each aggregated row with at least one numeric value is written under a header of stratifiers
 * plus indicator columns. Report options are copied into an Operators instance before aggregation
 * so that the helper sees them. Generate maps named parameters onto Create, and ParseArgs checks
 * that the required ones exist. After the output streams close, a post-processing step runs over
 * the output folder, and progress and errors go out through the base class events.
 */
using DalvoVik.Generator.Common;
using DalvoVik.Generator.Infrastructure;
using DalvoVik.Generator.Infrastructure.Models;
using DalvoVik.Generator.Infrastructure.Models.Events;
using PSIGenerator.Helpers;

namespace PSIGenerator.Reports
{
    [GeneratorAttribute("PSI", "observe")]
    public class ObservedReport : GeneratorBase
    {
        /// <summary>
        /// Create the PSI observed result report
        /// </summary>
        /// <param name="inputfile">file path of csv source denominator data file</param>
        /// <param name="outputfile">file path of result csv file</param>
        /// <param name="indicatorlist">list of indicators to generate. e.g. "01,02,12" for TP and PP 01,02 and 12, ",01, 02,12"</param>
        /// <param name="stratlist">list of stratifiers to include. e.g. age, sex, payer</param>
        /// <param name="inputSummaryFile">true if the input file is a summary file</param>
        /// <param name="hosplist">optional list of hospitals used to filter dataset. e.g. "3094102, 3012000"</param>
        /// <param name="yrqrtlist">optional list of date quarter of discharged date used to filter dataset. e.g. "2022Q1, 2022Q2"</param>
        /// <param name="reportoption">optional list of report options, "name:value" pairs separated by '|'</param>
        public void Create(string inputfile, string outputfile, string indicatorlist, string stratlist, bool inputSummaryFile = false, string? hosplist = null, string? yrqrtlist = null, string? reportoption = null)
        {
            // Move indicator PS04 to the end of the list if entered
            if (indicatorlist.Split(',').Any(i => i.Trim() == "PS04"))
            {
                // Drops every PS04 entry and appends a single one, so "01,PS04,02" becomes
                // "01,02,PS04" and PS04 is handled last.
                var indicators = indicatorlist.Split(',').Where(i => i.Trim().ToUpper() != "PS04").Select(i => i.Trim()).ToList();
                indicators.Add("PS04");
                indicatorlist = String.Join(',', indicators);
            }

            var reportOut = new Dictionary<string, Dictionary<string, string>>();
            var buffer = new List<string>();
            var reportoperator = new Operators();

            if (reportoption != null)
            {
                // set report options for this generator
                var roptions = reportoption.Split('|').Where(
                    o => o.Split(":").Length == 2 && 
                    !String.IsNullOrEmpty(o.Split(":")[0].Trim()) && 
                    !String.IsNullOrEmpty(o.Split(":")[1].Trim())).
                    Select(o => o.Trim()).
                    ToDictionary(o => o.Split(":")[0].Trim(), o => o.Split(":")[1].Trim());

                foreach (var kv in roptions)
                {
                    reportoperator.SetControllerVar(kv.Key, kv.Value);
                }

            }

            using (StreamReader streamIn = new StreamReader(inputfile))
            {
                using (StreamWriter streamOut = new StreamWriter(outputfile))
                {
                    try
                    {
                        var progress = 0;
                        // Opens and counts the file a second time, header line included, to get
                        // the total that progress is measured against.
                        var taskCount = File.ReadLines(inputfile).Count();
                        var strats = !String.IsNullOrEmpty(stratlist) ? stratlist.Split(',').ToList().Select(s => s.Trim()).ToList() : new List<string>();
                        // Gives all TP columns, then all PP, then all OP, so "01,02" yields
                        // TP01,TP02,PP01,PP02,OP01,OP02. Union also removes repeated codes.
                        var combinationIndicators = indicatorlist.Split(',').Select(i => "TP" + i.Trim()).Union(indicatorlist.Split(',').Select(i => "PP" + i.Trim())).Union(indicatorlist.Split(',').Select(i => "OP" + i.Trim())).ToList();

                        var rpProgress = new Progress<(double, double)>();
                        rpProgress.ProgressChanged += RpProgress_ProgressChanged;
                        // The result is used below as a map from a comma-joined stratum key to a
                        // map from indicator column name to value text.
                        reportOut = ReportHelper.GeneratorProviderReportOutput(reportoperator, streamIn, progress, taskCount, strats, combinationIndicators, hosplist, yrqrtlist, rpProgress, inputSummaryFile, true, false, null, "Report");

                        var header = new List<string>();
                        if (strats.Count > 0)
                        {
                            foreach (var s in strats)
                            {
                                header.Add(s);
                            }
                        }
                        foreach (var i in combinationIndicators)
                        {
                            header.Add(i);
                        }

                        streamOut.WriteLine(String.Join(",", header));
                        // Rows with no value that parses as a double are skipped, and the rest are
                        // written in order of their stratum key.
                        foreach (var strat in reportOut.Where(o => o.Value.Any(re => {double x; return double.TryParse(re.Value, out x); })).OrderBy(re => re.Key))
                        {
                            buffer.Clear();
                            if (strats.Count > 0)
                            {
                                // Splitting the key gives one cell per stratifier, which lines up
                                // with the stratifier columns in the header.
                                foreach (var s in strat.Key.Split(','))
                                {
                                    buffer.Add(s);
                                }
                            }

                            foreach (var i in combinationIndicators)
                            {
                                // An indicator missing for this stratum yields null and becomes an
                                // empty cell, which keeps the later columns aligned with the
                                // header.
                                var tmpValue = strat.Value.Where(x => x.Key == i).Select(x => x.Value).FirstOrDefault();
                                buffer.Add(!String.IsNullOrEmpty(tmpValue) && !String.IsNullOrWhiteSpace(tmpValue) ? tmpValue : "");
                            }
                            streamOut.WriteLine(String.Join(",", buffer));
                        }

                        // Reports 100 when the input has lines and 0 when it is empty.
                        OnProgressChanged(new ProgressCallBackEvent() { Message = String.Format($"Report Process: {(taskCount == 0 ? 0 : (taskCount * 100) / (taskCount))} || {taskCount}") });

                    }
                    catch (Exception exp)
                    {
                        // A failure here is reported rather than thrown, so the partial output
                        // file stays and post-processing still runs.
                        OnErrorOccurred(new ErrorCallBackEvent() { Message = exp.Message, StackTrace = exp.StackTrace });
                    }
                    finally
                    {
                        // Flushing before the post-processing step ensures that everything written
                        // so far is in the file it reads.
                        streamOut.Flush();
                        streamOut.Close();
                        streamIn.Close();
                    }
                }
            }

            // post processing in case combination report
            try
            {
                // Receives the output file's directory, not the file itself, and its failures are
                // reported separately from those of report creation.
                ReportHelper.PostProcessingReport(Path.GetDirectoryName(outputfile), stratlist, false);

                OnProgressChanged(new ProgressCallBackEvent() { Message = String.Format($"Report Process: {(Math.Ceiling(100.0))} || Combining Report.") });
            }
            catch (Exception exp)
            {
                OnErrorOccurred(new ErrorCallBackEvent() { Message = exp.Message });
            }
        }

        private void RpProgress_ProgressChanged(object? sender, (double, double) e)
        {
            // Passes both tuple values through unchanged as text in the progress message.
            OnProgressChanged(new ProgressCallBackEvent() { Message = String.Format($"Report Process: {e.Item1} || {e.Item2}") });
        }

        public override async Task Generate(GenParams args, CancellationToken cancellationToken)
        {
            var inputFile = args.parameters["input"];
            var outputFile = args.parameters["output"];
            var indicators = args.parameters["indicators"];
            var stratifiers = args.parameters["stratifiers"];
            // Treats the input as a summary file only when its name ends in "_summary.csv",
            // ignoring case.
            var inputSummaryFile = args.parameters["input"].ToLower().EndsWith("_summary.csv");

            string? hospitals = null;
            // Hospitals, date quarters and options are optional, so a missing key leaves them null
            // and no filter or option is applied.
            args.parameters.TryGetValue("hospitals", out hospitals);

            string? dateqrt = null;
            args.parameters.TryGetValue("dateqrt", out dateqrt);

            string? options = null;
            args.parameters.TryGetValue("options", out options);

            // The token only stops the task from starting if cancellation is already requested,
            // because Create itself does not check it.
            await Task.Run(() => Create(inputFile, outputFile, indicators, stratifiers, inputSummaryFile, hospitals, dateqrt, options), cancellationToken);
        }

        public override void ParseArgs(ref GenParams args)
        {
            // Requires at least five parameters as well as the four named keys checked below.
            if (args.parameters.Count < 5) throw new ArgumentException("Error: Invalid number of arguments.");

            if (!args.parameters.ContainsKey("input") && !File.Exists("input")) throw new ArgumentException("Error: Can not find input file");
            if (!args.parameters.ContainsKey("output")) throw new ArgumentException("Error: A valid output location was not provided");
            if (!args.parameters.ContainsKey("indicators")) throw new ArgumentException("Error: List of indicators was not provided");
            if (!args.parameters.ContainsKey("stratifiers")) throw new ArgumentException("Error: List of stratifiers was not provided");
        }
    }
}
