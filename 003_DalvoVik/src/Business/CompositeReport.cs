/*
 * Runs the PSI composite calculation through the generator orchestrator and turns a composite CSV
 * into paged JSON for a view or into an exported text file. GetCompositeData builds the generator
 * parameters and blocks until the run ends, sending progress to the log and errors to the user and
 * telemetry. GetCompositeReportView and ExportCompositeView both go through GetFormattedData,
 * which loads the CSV and drops module columns for unselected indicators. It then renders a quoted
 * header with GetHeaders and quoted data lines with GetData. The public methods catch failures
 * inside their try blocks, log them and report them instead of rethrowing.
 */
using System.Text;
using System;
using System.Data;
using CsvHelper;
using DalvoVik.Generator;
using DalvoVik.Generator.Common.QIFormats;
using DalvoVik.Repositories;
using DalvoVik.Models;
using DalvoVik.Generator.Infrastructure.Models;
using DalvoVik.Generator.Infrastructure.Models.Events;
using DalvoVik.Models.ReportModels;

namespace DalvoVik.Business
{
    public class CompositeReport
    {
        private readonly QiOptionsRepository _qiOptionsRepository;
        private readonly SessionConfig _sessionConfig;
        private readonly GenOrchestrator _genOrchestrator;
        private readonly ReportGenerator _reportGenerator;
        private readonly Global _global;
        private readonly TelemetryLogger _telemetryLogger;
        /// <summary>
        /// The provider-level generator is kept in the ReportGenerator-typed field and supplies the
        /// report option, stratifier code lists and stratifier labels used below.
        /// </summary>
        public CompositeReport(SessionConfig sessionConfig, QiOptionsRepository qiOptionsRepository, Global global, GenOrchestrator genOrchestrator, TelemetryLogger logger,ProviderLevelReportGenerator reportGenerator)
        {
            _qiOptionsRepository = qiOptionsRepository;
            _sessionConfig = sessionConfig;
            _genOrchestrator = genOrchestrator;
            _global = global;
            _telemetryLogger = logger;
            _reportGenerator = reportGenerator;
        }
        /// <summary>
        /// Get Provider Data for a specific Module.
        /// </summary>
        /// <param name="inputFile"></param>
        /// <param name="stratifiers"></param>
        public void GetCompositeData(string inputFile, string stratifiers = "")
        {

            string genPath = _sessionConfig.GeneratorExePath;

            var reportOption = _reportGenerator.GetReportOption();
            // The run is always for module PSI at the configured current data version; option is
            // 90 when the report option's CI_90 flag is set and 95 otherwise.
            var genParams = new GenParams { action = "composite", module = "PSI", version = _sessionConfig.GetConfigValue("Current Data Version") };
            genParams.parameters.Add("input", inputFile);
            genParams.parameters.Add("option", reportOption.CI_90 ? "90" : "95");
            genParams.parameters.Add("stratifiers", stratifiers);

            try
            {
                // Task.Run plus Wait blocks the caller until the orchestrator run ends; a failure
                // arrives wrapped in an AggregateException, whose message is what the catch shows.
                Task.Run(async () =>
                {
                    // Start the process of generating the report thru Orchestrator
                    await _genOrchestrator.Run(
                        genParams,
                        generationId =>
                        {
                        },
                        progress => {
                            OutputHandler(progress);
                        },
                        error => {
                            OutputErrorHandler(error);
                        }
                    );
                }).Wait();
            }
            catch (Exception ex)
            {
                _telemetryLogger.LogErrorTelemetry(ex);
                Logger.ShowError("Error starting process to generate report: " + ex.Message, _global);
            }
        }

        /// <summary>
        /// Null or empty progress messages are dropped; the rest go to the log only.
        /// </summary>
        private void OutputHandler(ProgressCallBackEvent outLine)
        {
            if (outLine.Message == null) return;
            string data = outLine.Message;
            if (!string.IsNullOrEmpty(data))
            {
                Logger.Log(data, _global);
            }
        }
        /// <summary>
        /// Non-empty error messages are shown to the user and also sent to telemetry under the
        /// CompositeReport tag.
        /// </summary>
        private void OutputErrorHandler(ErrorCallBackEvent outLine)
        {
            if (outLine.Message == null) return;
            string data = outLine.Message;
            if (!string.IsNullOrEmpty(data))
            {
                Logger.ShowError(data, _global);
                _telemetryLogger.LogErrorTelemetry("CompositeReport",data,"");
            }
        }
        /// <summary>
        /// Return Json of Data and headers for reporting.
        /// </summary>
        /// <param name="controller"></param>
        /// <param name="fileName">source file</param>
        /// <param name="page"></param>
        /// <param name="rowPerPage"></param>
        /// <param name="reportType"></param>
        /// <param name="stratifiers"></param>
        /// <returns></returns>
        public string GetCompositeReportView(VersionController controller, string fileName, int page, int rowPerPage, string reportType, string stratifiers = "")
        {
            StringBuilder jsonData = new StringBuilder();
            try
            {
                // page is 1-based and endRow is exclusive: page 2 with rowPerPage 10 gives
                // startRow 11 and endRow 21, so data rows 11 to 20 are returned. A page below 1 or
                // a rowPerPage of 0 returns no rows.
                int startRow = ((page - 1) * rowPerPage) + 1;
                int endRow = startRow + rowPerPage;
                // The counter is the 1-based number of the data row; dataRows holds no header line.
                int totalRows = 1;

                // An empty stratifiers string gives an empty list; the code list is fetched once
                // here and reused for every row.
                List<string> stratifiersList = stratifiers.Split(",", StringSplitOptions.RemoveEmptyEntries).ToList();
                Dictionary<string, List<QIFormat>> stratifierCodeList = _reportGenerator.GetStratifierCodeList("PSI", stratifiersList);

                var (columnHeader, dataRows) = GetFormattedData(controller, fileName, reportType, stratifiersList, stratifierCodeList);

                // Header and rows come back as comma-separated quoted values, giving output shaped
                // like {"Column":["A","B"],"Data":[["x","0.100000"]],"TotalRow": 1}.
                jsonData.Append($"{{\"Column\":[{columnHeader}],\"Data\":[");
                List<string> lines = new List<string>();
                foreach (var row in dataRows)
                {
                    // Every row is counted, so TotalRow reports all filtered rows, not only those
                    // on this page.
                    if (totalRows >= startRow && totalRows < endRow)
                    {
                        lines.Add($"[{row}]");
                    }

                    totalRows++;
                }
                jsonData.Append(string.Join(",", lines));

                jsonData.Append("]"); //End of Data[

                // totalRows ends at the data count plus 1.
                jsonData.Append($",\"TotalRow\": {totalRows - 1}");
                jsonData.Append("}"); //End of Json
            }
            catch (Exception ex)
            {
                // On failure the caller gets whatever text was appended before it, which may be
                // empty.
                Logger.ShowError("Error getting composite report view", ex, _global);
                _telemetryLogger.LogErrorTelemetry(ex);
            }

            return jsonData.ToString();
        }


        /// <summary>
        /// Format the GTM data to be someting for displaying on webpage.
        /// </summary>
        /// <param name="controller"></param>
        /// <param name="fileName"></param>
        /// <param name="reportType"></param>
        /// <param name="stratifiersList"></param>
        /// <param name="stratifierCodeList"></param>
        /// <returns></returns>
        private (string columnHeader, List<string> filteredDataRows) GetFormattedData(VersionController controller, string fileName,
            string reportType, List<string> stratifiersList, Dictionary<string, List<QIFormat>> stratifierCodeList)
        {
            // When a step throws, the exception is logged here and the header and rows set so far
            // are returned, so callers get no exception from this method.
            string columnHeader = "";
            List<string> filteredDataRows = new List<string>();
            List<string> modulestoFilter = new List<string>();
            List<string> indicatorstoFilter = new List<string>();


            try
            {
                // The module is the file name's text before its first underscore, so a path ending
                // in PSI_Out.csv gives PSI.
                string module = Path.GetFileName(fileName).Split('_')[0];

                // Only the first selected entry for this module is used; no entry or no IDs leaves
                // the filter empty, and then every column is kept.
                var indicatorslist = controller.ReportSelection.ProviderReportSelection.SelectedIndicators.Where(s => s.module == module
                            && s.isSelected)?.FirstOrDefault()?.indicatorIDs;

                // IDs containing an underscore are skipped. For the rest, the module's first two
                // letters followed by 0 lose the 0, then those two letters become the full module:
                // with module PSI, PS03 becomes PS3 and then PSI3. A module shorter than two
                // characters makes Substring throw.
                if (indicatorslist != null && indicatorslist.Count() > 0)
                {
                    //IN the Stratification Report and GTM report, if  IDs Example: HOSPID.17xx and HOSPID.18xx HOSPID is selected do not display anythingt.
                    indicatorstoFilter =  indicatorslist.Where(l => !l.Contains("_")).Select(l=>l.Replace( module.Substring(0,2)+"0",module.Substring(0, 2)??"").Replace(module.Substring(0, 2) ?? "", module)).Distinct().ToList();
                }

                    var dt = LoadCompositeDataIntoTable(fileName);
                if (indicatorstoFilter.Count > 0)
                {
                    // A column is dropped when its name starts with the module but with none of
                    // the rewritten IDs; names are gathered first and removed afterwards because
                    // removing from Columns while enumerating it throws InvalidOperationException.
                    foreach (DataColumn column in dt.Columns)
                    {
                        if (column.ColumnName.StartsWith(module) && !indicatorstoFilter.Any(ind => column.ColumnName.StartsWith(ind)))
                        {
                            modulestoFilter.Add(column.ColumnName);                            
                        }
                    }
                }

                foreach (string m in modulestoFilter)
                {
                    dt.Columns.Remove(m);
                }

                columnHeader = GetHeaders(controller, dt.Columns, reportType, stratifiersList);
                filteredDataRows = GetDataRow(dt.Rows, reportType, stratifiersList, stratifierCodeList);
            }
            catch (Exception ex)
            {
                Logger.ShowError("", ex, _global);
                _telemetryLogger.LogErrorTelemetry(ex);
            }

            return (columnHeader, filteredDataRows);
        }

        /// <summary>
        /// Get the Data from the datarow.
        /// </summary>
        /// <param name="dataTableRows"></param>
        /// <param name="reportType"></param>
        /// <param name="stratifiersList"></param>
        /// <param name="stratifierCodeList"></param>
        /// <returns></returns>
        private List<string> GetDataRow(DataRowCollection dataTableRows, string reportType, List<string> stratifiersList,
                                                Dictionary<string, List<QIFormat>> stratifierCodeList)
        {
            List<string> filteredDataRows = new List<string>();
            var rows = dataTableRows.Cast<DataRow>();
            foreach (DataRow row in rows)
            {
                // Rows whose second column contains total in any casing are left out; a table with
                // fewer than two columns makes row[1] throw.
                if (!row[1].ToString().ToLower().Contains("total"))
                {
                    var line = GetData(row, reportType, stratifiersList, stratifierCodeList);
                    filteredDataRows.Add(line);
                }

            }

            return filteredDataRows;
        }

        /// <summary>
        /// Load the CompositeDataIntoTable from the source file.
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        private static DataTable LoadCompositeDataIntoTable(string fileName)
        {
            // File to CSV and Display on Page.
            DataTable dt = new DataTable();
            // A missing file gives an empty table with no columns, which GetHeaders turns into an
            // empty header and GetDataRow into no rows.
            if (File.Exists(fileName))
            {
                using (var reader = new StreamReader(fileName))
                using (var csvReader = new CsvHelper.CsvReader(reader))
                using (var csvDataReader = new CsvDataReader(csvReader))
                {
                    dt.Load(csvDataReader);
                }
            }

            return dt;
        }
        /// <summary>
        /// Export Composite Veiw to File.
        /// </summary>
        /// <param name="controller"></param>
        /// <param name="sourceFile"></param>
        /// <param name="fileName"></param>
        /// <param name="reportType"></param>
        /// <param name="description"></param>
        /// <param name="stratifiers"></param>
        /// <returns></returns>
        public object ExportCompositeView(VersionController controller, string sourceFile, string fileName, string reportType, string CL = "90", string description = "", string stratifiers = "")
        {

            try
            {
                List<string> stratifiersList = !string.IsNullOrEmpty(stratifiers) ? stratifiers.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList() : new List<string>();
                Dictionary<string, List<QIFormat>> stratifierCodeList = _reportGenerator.GetStratifierCodeList("PSI", stratifiersList);


                // The target must be a non-empty absolute path; a null fileName throws here and is
                // caught by the outer catch.
                if (!fileName.Equals("") && Path.IsPathRooted(fileName))
                {

                    if (File.Exists(sourceFile))
                    {
                        var lines = File.ReadAllLines(sourceFile).ToList();

                        StringBuilder sb = new StringBuilder();

                        // The export opens with the data version, the local export time in 12-hour
                        // MM/dd/yyyy hh:mm:ss tt form, a title line and a blank line, then the
                        // same header and rows the view uses.
                        sb.AppendLine($"QUALITY INDICATORS VERSION: {_sessionConfig.GetConfigValue("Current Data Version")}");
                        sb.AppendLine($"Date Exported: {DateTime.Now.ToString("MM/dd/yyyy hh:mm:ss tt")}");
                        sb.AppendLine($"Hospital Composite Report");
                        sb.AppendLine();

                        // GetFormattedData logs its own failures and returns what it has, so a
                        // load failure still writes a file with this preamble and possibly an
                        // empty header.
                        var (columnHeader, filteredRows) = GetFormattedData(controller, sourceFile, reportType, stratifiersList, stratifierCodeList);
                        try
                        {
                            sb.AppendLine(columnHeader);
                            foreach (var row in filteredRows)
                            {
                                sb.AppendLine($"{row}");
                            }

                            // WriteAllText replaces any existing file at fileName.
                            File.WriteAllText(fileName, sb.ToString());
                            return new { success = true };
                        }
                        catch (Exception ex)
                        {
                            // Write failures return the exception text to the caller without
                            // telemetry, unlike the outer catch.
                            return new { success = false, error = ex.Message };
                        }
                    }
                    else
                    {
                        return new { success = false, error = sourceFile + " does not exist." };
                    }
                }
                else
                {
                    return new { success = false, error = "Please specify the file name/the directory which the Provider report will be exported to." };
                }
            }
            catch (Exception ex)
            {
                _telemetryLogger.LogErrorTelemetry(ex);
                return new { success = false, error = ex.Message };
            }
        }

        /// <summary>
        /// Get the data from the datarow. 
        /// </summary>
        /// <param name="row"></param>
        /// <param name="reportType"></param>
        /// <param name="stratifiersList"></param>
        /// <param name="stratifierCodeList"></param>
        private string GetData(DataRow row, string reportType, List<string> stratifiersList, Dictionary<string, List<QIFormat>> stratifierCodeList)
        {
            // Builds one line: the first cell, one cell per stratifier, then numeric cells read by
            // position, each in double quotes and joined with commas.
            var _stratcount = stratifiersList.Count();
            List<string> linedata = new List<string>();
            linedata.Add(string.Format("\"{0}\"", row[0].ToString()));

            foreach (var strat in stratifiersList)
            {
                string columnValue;
                switch (strat)
                {
                    case "HOSPID":  // hospital codes straight from the database
                        linedata.Add(string.Format("\"{0}\"", row[strat].ToString()));
                        break;
                    default:
                        // Other stratifiers show the Description of the first code entry whose
                        // Code equals the cell, or the raw value when none matches; a stratifier
                        // missing from stratifierCodeList makes the indexer throw
                        // KeyNotFoundException.
                        columnValue = row[strat].ToString();
                        columnValue = stratifierCodeList[strat].FirstOrDefault(c => c.Code == columnValue) is QIFormat format ? format.Description : columnValue;
                        linedata.Add(string.Format("\"{0}\"", columnValue));
                        break;
                }
            }

            int startcolumn = _stratcount + 1; //Observed Rate
            // For all, the range is six columns after the stratifiers (two stratifiers give
            // indices 3 to 8); otherwise it runs to the last column.
            int switchtoint = reportType == "all" ? _stratcount + 7 : row.ItemArray.Length;

            //Restrict the numbers of Digits on the File Formatting 6 decimal places.
            //Observed 
            //Lower 
            //Uppper
            //95 CI
            double possibleRate = 0.00;
            for (int c = startcolumn; c < switchtoint; c++)
            {
                // A cell that does not parse in the current culture leaves possibleRate at 0, so
                // it prints as 0.000000 or 0 rather than its text.
                double.TryParse(row[c].ToString(), out possibleRate);
                // The format is chosen by position in the numeric run: 0.000000 rounds to six
                // decimals, so 0.1234567 becomes 0.123457, and 0 rounds to a whole number, so 12.6
                // becomes 13.
                linedata.Add(string.Format("\"{0}\"", possibleRate.ToString(dataFormat[c - startcolumn])));
            }

            return string.Join(",", linedata);
        }

        /// <summary>
        /// Holds 66 formats indexed by position in the numeric run; positions 7 through 61 in steps
        /// of six use 0, every other position uses six decimals, and a run longer than 66 throws
        /// IndexOutOfRangeException.
        /// </summary>
        private static string[] dataFormat = new string[]
        {
            "0.000000", "0.000000","0.000000","0.000000", "0.000000", "0.000000","0.000000","0",
            "0.000000", "0.000000","0.000000","0.000000", "0.000000","0",
            "0.000000", "0.000000","0.000000","0.000000", "0.000000","0",
            "0.000000", "0.000000","0.000000","0.000000", "0.000000","0",
            "0.000000", "0.000000","0.000000","0.000000", "0.000000","0",
            "0.000000", "0.000000","0.000000","0.000000", "0.000000","0",
            "0.000000", "0.000000","0.000000","0.000000", "0.000000","0",
            "0.000000", "0.000000","0.000000","0.000000", "0.000000","0",
            "0.000000", "0.000000","0.000000","0.000000", "0.000000","0",
            "0.000000", "0.000000","0.000000","0.000000", "0.000000","0",
            "0.000000", "0.000000","0.000000","0.000000"
        };
        /// <summary>
        /// Get the header for the report.
        /// </summary>
        /// <param name="controller"></param>
        /// <param name="column">Data Row</param>
        /// <param name="reportType">
        ///  defines what type of report to get parcial report or full report.
        /// </param>
        /// <param name="stratifiersList">List of the stratifiers.</param>
        /// <returns></returns>
        private string GetHeaders(VersionController controller, DataColumnCollection? columns, string reportType, List<string>? stratifiersList)
        {
            // A missing source file reaches this early return and yields an empty header.
            if (columns == null || columns.Count == 0)
                return string.Empty;

            var _stratcount = stratifiersList.Count();

            List<Stratifier> stratifiers = new List<Stratifier>();
            // Labels are read for every module selected in the provider report selection, in
            // selection order, so the lookup below can see labels from modules other than the one
            // in the file.
            TargetReportSelection? providerSelection = controller.ReportSelection.GetTargetReportSelection(Target.Provider);
            List<string>? importFilesFilter = providerSelection
                ?.SelectedIndicators
                .Where(h => h.isSelected)
                .Select(h => h.module)
                .ToList();

            // With no provider selection no stratifier list is read, so every stratifier column
            // takes the no-label path below.
            if (importFilesFilter == null)
            {
                importFilesFilter = new List<string>();
            }
            //Single so just add it to the list.
            foreach (string module in importFilesFilter)
            {
                stratifiers.AddRange(_reportGenerator.ReadStratifierList(module));
            }

            var columnHeader = new List<string>();

            foreach (var c in columns)
            {
                // For these loaded columns, which have no expression, ToString gives the column
                // name.
                string? header = c.ToString();
                if (stratifiersList.Contains(header))
                {
                    // A stratifier column's header becomes its label. If no label is found, header
                    // becomes null and the column prints as "". When two modules share a
                    // stratifier ID, the first one's label is used.
                    header = stratifiers.FirstOrDefault(x => x._stratifierID == header)?._label;
                }
                columnHeader.Add(string.Format("\"{0}\"", header));
            }

            // For all only the first stratcount+7 headers are kept, one for the first column, one
            // per stratifier and six numeric ones, matching the cells GetData writes; other report
            // types keep every header.
            string finalheader =  reportType == "all" ? string.Join(",", columnHeader.Take(_stratcount+7)) : string.Join(",", columnHeader);
            return finalheader;
        }
    }
}
