/*
 * Drives a data import through a DataLoaderFile and reports on it. StartDataLoad clears earlier
 * results and starts the loader's run thread, and callers then poll GetProcessStatus, which reads
 * the loader's reader and progress counters. After the load, column errors and column statistics
 * are read as JSON from session config values. The errors are filtered by pass and warning level
 * and can be written as a CSV report with a short header block. The static GetErrors and
 * WriteDataErrorsReport overloads work only on the arguments passed in, so they do not need the
 * session config.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalvoVik.Business.Helper;
using DalvoVik.Business.FileImportProcess;
using DalvoVik.Models;
using CsvHelper;
using Newtonsoft.Json;


namespace DalvoVik.Business
{
    public class DataLoaderProcess
    {
        private readonly DataLoaderFile _dataLoaderFile;
        private readonly SessionConfig _sessionConfig;
        private readonly Global Global;
        private readonly TelemetryLogger _telemetryLogger;
        public DataLoaderProcess(DataLoaderFile dataLoaderFile, SessionConfig sessionconfig, Global global, TelemetryLogger telemetryLogger)
        {
            _dataLoaderFile = dataLoaderFile;
            _sessionConfig = sessionconfig;
            Global = global;
            _telemetryLogger = telemetryLogger;
        }

        public object StartDataLoad()
        {
            // A QIBase is created only to clear the results held in Global, so results from an
            // earlier run are not mixed into the new one.
            QIBase QIBase = new() { };
            QIBase.ClearResults(Global);
            // The run thread is started with null arguments and the method returns success at once
            // without waiting, so progress has to be read through GetProcessStatus.
            _dataLoaderFile.KickOffRunThread(null, null);
            return new { success = true, error = "" };
        }

        /// <summary>
        /// Checks the progress  of the import
        /// </summary>
        /// <returns>The progress  of the import</returns>
        public ImportProgressModel GetProcessStatus()
        {
            ImportProgressModel res = new();

            try
            {
                double displayPercent = 0;

                if (_dataLoaderFile.Reader is not null)
                {
                    // When the reader reports 100 but isNextEnable is false, 99 is shown so the
                    // display does not reach 100 too early. For example, a reader at 100 shows 99
                    // with isNextEnable false and 100 with it true; any other percent is passed
                    // through unchanged.
                    displayPercent = _dataLoaderFile.Reader.PercentProcessed == 100 ? !_dataLoaderFile.isNextEnable ? 99 : _dataLoaderFile.Reader.PercentProcessed : _dataLoaderFile.Reader.PercentProcessed;
                }

                // With no reader this stays null, while RowsProcessed and KiloBytesTotal fall back
                // to 0.
                res.KiloBytesProcessed = _dataLoaderFile.Reader?.BytesProcessed / 1024;
                res.RowsProcessed = _dataLoaderFile.Reader?.RowsRead ?? 0;
                res.PercentProcessed = displayPercent;
                res.KiloBytesTotal = _dataLoaderFile.Reader?.FileSizeInBytes / 1024 ?? 0;
                // The _progress counters are read without a null check; any exception here is
                // caught below.
                res.TotalRowsLoaded = _dataLoaderFile._progress.InputRowsAccepted;
                res.TotalRowsExcluded = _dataLoaderFile._progress.InputRowsRejected;

            }
            catch (Exception ex)
            {
                // Only these three fields are reset, so fields assigned before the failure keep
                // their values.
                res.RowsProcessed = 0;
                res.PercentProcessed = 0;
                res.KiloBytesTotal = 0;


                Logger.ShowError("", ex, Global);
                _telemetryLogger.LogErrorTelemetry(ex);
            }
            // ProcessResults runs on both the normal and the error path.
            res.ProcessResults(Global);
            return res;
        }
        /// <summary>
        /// Gets the data column errors of the given pass
        /// </summary>
        /// <returns>The errors matching the requested warning level</returns>
        public List<DataErrorItem> GetErrors(int pass, WarningLevelsToDisplay level) =>
            GetErrors(JsonConvert.DeserializeObject<List<DataColumnError>>(_sessionConfig.GetConfigValue("Data Column Errors Prepare XWalk")), pass, level);

        /// <summary>
        /// The errors of the given pass and warning level out of a list of column errors
        /// </summary>
        public static List<DataErrorItem> GetErrors(List<DataColumnError> errorsReportList, int pass, WarningLevelsToDisplay level)
        {
            List<DataErrorItem> allErrorsReportList = new();

            foreach (var item in errorsReportList)
            {
                int itemPass = item.Pass;
                var columnName = item.ColumnName;
                int severity = item.Severity;
                int? rowsAffected = item.RecordsAffected;
                var message = item.Message;
                // Any message containing this text is relabelled to the combined column name,
                // whatever column it came from.
                columnName = message is not null && message.Contains("Year 2015 4th Quarter") ? "Year & Quarter" : columnName;
                string thisAction = "No action taken";

                // An item is kept only if its pass matches and it has a column name or a positive
                // severity. FileWarnings keeps items with a null RecordsAffected, and RowWarnings
                // keeps items with a non-null one. Any other level, such as AllWarnings, keeps
                // both.
                if ((columnName is not null || severity > 0) && itemPass == pass)
                {
                    switch (level)
                    {
                        case WarningLevelsToDisplay.FileWarnings:
                            //return warnings where there are no rows affected
                            if (rowsAffected is not null)
                            {
                                // Inside the switch, continue moves on to the next item of the
                                // foreach and skips adding this one.
                                continue;
                            }
                            break;

                        case WarningLevelsToDisplay.RowWarnings:
                            //return warnings where there ARE rows affected
                            if (rowsAffected is null)
                            {
                                continue;
                            }
                            break;

                    }
                    string messageRelabelForOneCaseReplace = message;
                    // This replacement happens before the action split, so it changes only text
                    // that would otherwise land in the message or the action.
                    if (columnName == "Major Diagnostic Group" && itemPass == 1) messageRelabelForOneCaseReplace = messageRelabelForOneCaseReplace.Replace("Value will be changed to 'Missing'", "Will try to derive from DRG");
                    // The text before the first "<action>" is the message and the text after it is
                    // the action. For example, "Bad value<action>Set to Missing" gives the message
                    // "Bad value" and the action "Set to Missing". Without the marker, the action
                    // stays "No action taken", and a null message becomes an empty string.
                    string[] splitString = (messageRelabelForOneCaseReplace ?? "").Split("<action>");
                    message = splitString[0];
                    if (splitString.Length > 1)
                    {
                        thisAction = splitString[1];
                    }
                    // A severity of 0 is reported as 4; all other values are kept as they are.
                    severity = (severity == 0) ? 4 : severity;

                    // Surrounding double quotes are stripped from the stored message.
                    allErrorsReportList.Add(new DataErrorItem { column_name = columnName, records_affected = rowsAffected, severityOrder = severity, message = message.TrimStart('\"').TrimEnd('\"'), system_actions = thisAction });
                }


            }

            return allErrorsReportList;
        }

        /// <summary>
        /// Save the Data Errors Report 
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="pass"></param>
        /// <param name="isCSV"></param>
        public void SaveDataErrorsReport(string filePath, int pass, bool isCSV) =>
            WriteDataErrorsReport(filePath, GetErrors(pass, WarningLevelsToDisplay.AllWarnings), _sessionConfig.GetConfigValue("Current Data Version"), isCSV);

        /// <summary>
        /// Writes the Data Errors Report of the given errors
        /// </summary>
        public static void WriteDataErrorsReport(string filePath, List<DataErrorItem> allErrorsReportList, string version, bool isCSV)
        {
            // CreateText overwrites any existing file. Both writers are disposed when the method
            // ends, which flushes the report.
            using var streamWriter = System.IO.File.CreateText(filePath);
            using var csvWriter = new CsvWriter(streamWriter);

            //write the report header
            csvWriter.WriteField("QUALITY INDICATORS VERSION: v" + version);
            csvWriter.NextRecord();
            // Uses local time in month/day/year form with a 12-hour clock.
            csvWriter.WriteField("Date Exported: " + DateTime.Now.ToString("MM/dd/yyyy h:mm:ss tt"));
            csvWriter.NextRecord();
            csvWriter.WriteField("Data Errors Report");
            csvWriter.NextRecord();
            // The empty record leaves a blank line between the header block and the column
            // headings.
            csvWriter.NextRecord();

            csvWriter.WriteField("Column Name");
            csvWriter.WriteField("Rows Affected");
            csvWriter.WriteField("Severity Order");
            csvWriter.WriteField("Message");
            csvWriter.WriteField("System Actions");

            csvWriter.NextRecord();
            foreach (DataErrorItem item in allErrorsReportList)
            {
                csvWriter.WriteField(item.column_name);
                // Allow records affected to be empty just like in the UI grid
                csvWriter.WriteField(item.records_affected);
                csvWriter.WriteField(item.severityOrder);
                // When isCSV is false, literal quote characters are added around the message; the
                // writer may then escape them as part of the field.
                csvWriter.WriteField(
                    isCSV
                    ? item.message.TrimStart('\"').TrimEnd('\"')
                    : "\"" + item.message.TrimStart('\"').TrimEnd('\"') + "\"");
                csvWriter.WriteField(item.system_actions);
                csvWriter.NextRecord();

            }


        }

        /// <summary>
        /// Get the data Columns statistics
        /// </summary>

        public List<DataColumnsStatistics> GetColumnsStatistics()
        {
            // The deserialized list is returned as it is, without checks.
            List<DataColumnsStatistics> Column_Statistics = JsonConvert.DeserializeObject<List<DataColumnsStatistics>>(_sessionConfig.GetConfigValue("Data Column Statistics Data Load"));
            return Column_Statistics;
        }

    }
}
