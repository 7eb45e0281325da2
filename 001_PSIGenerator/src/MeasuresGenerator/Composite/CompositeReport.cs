/*
 * Reads a comma-separated input file whose first line names the columns, turns each later line
 * into a column-to-value map, and passes each map with the stratifier list to
 * ReportHelper.Composite, which returns that row's output values. All rows are collected in memory
 * first. A quoted header and the quoted rows are then written to a new CSV beside the input.
 * Generate runs Create on a worker thread after ParseArgs has checked the arguments. Any failure
 * inside Create is reported through the error event rather than thrown, so the awaiting caller
 * sees a completed task.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System;
using System.Threading.Tasks;
using System.Threading;
using DalvoVik.Generator.Infrastructure;
using DalvoVik.Generator.Infrastructure.Models;
using DalvoVik.Generator.Common;
using DalvoVik.Generator.Infrastructure.Models.Events;
using PSIGenerator.Helpers;
using MeasuresGenerator.RACalculation;

namespace MeasuresGenerator.Composite
{
    [GeneratorAttribute("PSI", "composite")]
    public class CompositeReport : GeneratorBase
    {
        /// <summary>
        /// CL receives the "option" argument from Generate. The indicator prefix is the first three
        /// characters of the input file name. For "PSI_input.csv" it is "PSI", the output is
        /// "PSI_Provider_Composite.csv" in the same folder, and every data row is labelled "PSI
        /// Comp". A name shorter than three characters throws, and the catch below turns that into
        /// an error event.
        /// </summary>
        public void Create(string inputFileName, string CL = "90", string stratifers = "")
        {
            try
            {
                string indicator = Path.GetFileName(inputFileName).Substring(0, 3);

                string outputFileName = Path.Combine(Path.GetDirectoryName(inputFileName), $"{indicator}_Provider_Composite.csv");
                string[] header = null;
                string[] columns = null;

                string tmpLine = "";
                List<List<string>> outData = new List<List<string>>();
                using (StreamReader input = new StreamReader(inputFileName))
                {

                    using (WriteCSV output = new WriteCSV(outputFileName))
                    {
                        while ((tmpLine = input.ReadLine()) != null)
                        {
                            // The first line read becomes the column names. Every later line is
                            // stored in header and handled as one data row.
                            if (columns == null)
                            {
                                columns = tmpLine.Split(',');
                            }
                            else
                            {
                                header = tmpLine.Split(',');
                                var rowDict = new Dictionary<string, string>();
                                // Pushing the fields in reverse makes Pop return them left to
                                // right, so the nth column name pairs with the nth field. Extra
                                // fields are ignored. A row with fewer fields than columns makes
                                // Pop throw on an empty stack, and a repeated column name makes
                                // Add throw; either one ends the whole export through the catch.
                                var tmpHeader = new Stack<string>(header.Reverse());
                                foreach (var x in columns)
                                {
                                    // Keys have their double quotes removed, while values are
                                    // stored exactly as split.
                                    rowDict.Add(x.Replace("\"", ""), tmpHeader.Pop());
                                }


                                outData.Add(ReportHelper.Composite(rowDict, stratifers));
                            }
                        }

                        // The output header is the name column, then one column per stratifier in
                        // the order given, then six composite summary columns, then six columns
                        // for each of the ten listed components (60 in all). For stratifiers
                        // "A,,B" the empty entry is dropped, giving columns A and B. An empty
                        // string adds no stratifier columns.
                        var columnsOut = new List<string> { "Composite Indicator Name" };
                        if (stratifers.Length > 0)
                        {
                            string[] s_stratifiers = stratifers.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                            foreach (var t in s_stratifiers)
                            {
                                columnsOut.Add(t);
                            }
                        }
                        columnsOut.AddRange(new List<string>
                        {
                            "Composite Rate or Ratio", "Variance", "Standard Error", "Weighted Denominator", "Lower bound of the rate/ratio confidence interval", "Upper bound of the rate/ratio confidence interval",

                            "PSI3 Risk-adjusted rates","PSI3 Population Denominators","PSI3 Noise variance","PSI3 Reliability Weights","PSI3 Component Weights","PSI3 Reference Population Rates",
                            "PSI6 Risk-adjusted rates","PSI6 Population Denominators","PSI6 Noise variance","PSI6 Reliability Weights","PSI6 Component Weights","PSI6 Reference Population Rates",
                            "PSI8 Risk-adjusted rates","PSI8 Population Denominators","PSI8 Noise variance","PSI8 Reliability Weights","PSI8 Component Weights","PSI8 Reference Population Rates",
                            "PSI9 Risk-adjusted rates","PSI9 Population Denominators","PSI9 Noise variance","PSI9 Reliability Weights","PSI9 Component Weights","PSI9 Reference Population Rates",
                            "PSI10 Risk-adjusted rates","PSI10 Population Denominators","PSI10 Noise variance","PSI10 Reliability Weights","PSI10 Component Weights","PSI10 Reference Population Rates",
                            "PSI11 Risk-adjusted rates","PSI11 Population Denominators","PSI11 Noise variance","PSI11 Reliability Weights","PSI11 Component Weights","PSI11 Reference Population Rates",
                            "PSI12 Risk-adjusted rates","PSI12 Population Denominators","PSI12 Noise variance","PSI12 Reliability Weights","PSI12 Component Weights","PSI12 Reference Population Rates",
                            "PSI13 Risk-adjusted rates","PSI13 Population Denominators","PSI13 Noise variance","PSI13 Reliability Weights","PSI13 Component Weights","PSI13 Reference Population Rates",
                            "PSI14 Risk-adjusted rates","PSI14 Population Denominators","PSI14 Noise variance","PSI14 Reliability Weights","PSI14 Component Weights","PSI14 Reference Population Rates",
                            "PSI15 Risk-adjusted rates","PSI15 Population Denominators","PSI15 Noise variance","PSI15 Reliability Weights","PSI15 Component Weights","PSI15 Reference Population Rates",
                        });
                        output.WriteLine(string.Join(",", columnsOut.Select(sl => "\"" + sl + "\"")));

                        foreach (var row in outData)
                        {
                            // Each row starts with the fixed quoted label built from the file
                            // prefix, followed by each value from ReportHelper.Composite, quoted,
                            // in the order that method returned them.
                            output.WriteLine("\"" + indicator + " Comp\"," + string.Join(",", row.Select(sl => "\"" + sl + "\"")));
                        }
                        Console.WriteLine("Composite File Exported");
                        this.OnProgressChanged(new ProgressCallBackEvent { Message = $"Composite File Exported" });
                    }
                    input.Close();
                }
            }
            catch (Exception ex)
            {
                // Errors are printed and raised as an error event but not rethrown, so Generate's
                // task still completes normally.
                System.Console.WriteLine("Error: " + ex.Message);
                this.OnErrorOccurred(new ErrorCallBackEvent { Message = $"Error: {ex.Message}" });

            }
        }

        /// <summary>
        /// Runs before Generate. It requires at least two parameters plus the "option" and
        /// "stratifiers" keys, because Generate indexes them directly and a missing key would
        /// otherwise throw KeyNotFoundException there.
        /// </summary>
        public override void ParseArgs(ref GenParams args)
        {
            if (args.parameters.Count < 2)
            {
                throw new System.ArgumentException("Error: Invalid number of arguments.");
            }
            if (!args.parameters.ContainsKey("input") && !File.Exists("input"))
            {
                throw new System.ArgumentException("Error: Can not find input file");
            }
            if (!args.parameters.ContainsKey("option"))
            {
                throw new System.ArgumentException("Error: A valid option was not provided");
            }
            if (!args.parameters.ContainsKey("stratifiers"))
            {
                throw new System.ArgumentException("Error: List of stratifiers was not provided");
            }
        }

        public override async Task Generate(GenParams args, CancellationToken cancellationToken)
        {
            var inputFile = args.parameters["input"];
            var option = args.parameters["option"];

            var stratifiers = args.parameters["stratifiers"];
            // The token is passed only to Task.Run, so cancellation prevents the work only if it
            // is requested before the task starts; once Create is running, it runs to the end.
            await Task.Run(() => this.Create(inputFile, option, stratifiers), cancellationToken);

        }

    }
}
