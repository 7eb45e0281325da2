/*
 * Exports a session's mapping and its raw data. SaveMap either copies a stored mapping file, named
 * by an options-repository setting, to the chosen path, or writes the current in-memory mapping
 * through Mapping; problems are reported by adding entries to Global.logMsg. Both ExportData
 * overloads first build the list of export columns from a JSON definition file, keeping those
 * whose option flags allow them. The two-argument overload then merges the input CSV with a
 * measures CSV through CsvHelpers and, for .xlsx targets, turns the merged CSV into a one-sheet
 * workbook. SaveExportOptions stores the export choices in both the session config and the
 * repository.
 */
using System.Linq;
using System.Reflection;
using DalvoVik.Models.ReportModels;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DalvoVik.Helpers;
using System.Collections.Generic;
using DocumentFormat.OpenXml.Packaging;
using System;
using DocumentFormat.OpenXml.Spreadsheet;
using DocumentFormat.OpenXml;
using System.IO;
using DalvoVik.Repositories;
using DalvoVik.Models;
using DalvoVik.Business.Helper;


namespace DalvoVik.Business
{
    public class ExportFuncProcess
    {
        private readonly Mapping _mapping;
        private readonly SessionConfig _sessionConfig;
        private readonly LogMsgHandler logHandler;
        private readonly Global Global;
        private readonly QiOptionsRepository _qiOptionsRepository;
        private readonly TelemetryLogger _telemetryLogger;

        /// <summary>
        /// logHandler is built on the same Global, so its counts and error checks read the shared
        /// Global.logMsg list that the methods below append to.
        /// </summary>
        public ExportFuncProcess(Mapping mapping, SessionConfig sessionConfig, Global global, QiOptionsRepository qiOptionsRepository, TelemetryLogger telemetryLogger)
        {
            _mapping = mapping;
            Global = global;
            _sessionConfig = sessionConfig;
            this.logHandler = new(Global);
            this._qiOptionsRepository = qiOptionsRepository;
            this._telemetryLogger = telemetryLogger;
        }

        /// <summary>
        /// Expects "ByPosition" and "ByName" as bools and "FileFullName" as a string. These are
        /// read before the try block, so a missing key or a wrong type throws to the caller instead
        /// of returning a result object.
        /// </summary>
        public object SaveMap(Dictionary<string, object> options)
        {
            // If the log already ends in an error before any work starts, that message is returned
            // and nothing is written.
            var count = logHandler.logMsgCount();
            if (logHandler.isErrorLog(count))
            {
                return new { result = false, message = Global.logMsg[Global.logMsg.Count - 1].logTxt };
            }
            bool byPosition = (bool)options["ByPosition"];
            bool byName = (bool)options["ByName"];
            string fileFullName = (string)options["FileFullName"];

            // Snapshot of the log size, passed to isErrorLog after the work so messages logged
            // while saving can still turn the result into a failure.
            count = logHandler.logMsgCount();

            try
            {
                // Only a non-empty, rooted path is saved to; anything else just logs a Warning and
                // falls through to the final check.
                if (!fileFullName.Equals("") && Path.IsPathRooted(fileFullName))
                {
                    string valueFromDbASpSetting = null;
                    // The setting key depends on byPosition alone: true reads "mapFileByPosition",
                    // false reads "mapFileByPositionName".
                    if (byPosition)
                    {
                        valueFromDbASpSetting = _qiOptionsRepository.GetByNameFileLevel("mapFileByPosition", Global)?.Value;
                    }
                    if (!byPosition)
                    {
                        valueFromDbASpSetting = _qiOptionsRepository.GetByNameFileLevel("mapFileByPositionName", Global)?.Value;
                    }
                    // A stored mapping file that exists on disk is copied over the target,
                    // overwriting it, and the in-memory mapping is not used.
                    if (valueFromDbASpSetting != null && valueFromDbASpSetting != "" && File.Exists(valueFromDbASpSetting))
                    {
                        File.Copy(valueFromDbASpSetting, fileFullName, true);
                        _sessionConfig.AddOrUpdateConfig("Latest Export Dirctory", fileFullName);
                    }
                    else {
                        // With no mapping loaded in this session there is nothing to serialize, so
                        // the user is told and the call fails.
                        if (Global.CurrentMapping == null)
                        {
                            Global.logMsg.Add(new Log { logType = LogType.MessageBox, logTxt = "Currently, you can only save a mapping file during the same session that you loaded the data." });
                            return new { result = false, message = Global.logMsg[Global.logMsg.Count - 1].logTxt };
                        }
                        // StageColumns holds the staged column list as JSON. Any column name
                        // containing a colon blocks the save, whatever byPosition is.
                        var fileHeaders = JsonConvert.DeserializeObject<List<DataMappingInputColumn>>(_sessionConfig.GetConfigValue("StageColumns"));
                        if (fileHeaders.Any(x => x.ColumnName.Contains(":")))
                        {
                            Global.logMsg.Add(new Log { logType = LogType.MessageBox, logTxt = "You cannot save this mapping 'By Name' because some of your columns have a colon (:) character in their names. Try saving this mapping 'By Position' instead, or remove the colons from your column names." });
                            return new { result = false, message = Global.logMsg[Global.logMsg.Count - 1].logTxt };
                        }
                        // make sure the target file exists
                        if (!File.Exists(fileFullName))
                        {
                            // The using declaration disposes the new stream at the end of this
                            // block, so the file handle is released before SaveMapping writes to
                            // it.
                            using var fs = File.Create(fileFullName);
                        }
                        // CurrentMapping is non-null here because of the check above, so this
                        // copies its firstRowIsColumnHeadings flag.
                        _mapping.firstRowIsColumnHeadings = Global.CurrentMapping == null || Global.CurrentMapping.firstRowIsColumnHeadings;
                        _mapping.SaveMapping(fileFullName, byPosition);
                        _sessionConfig.AddOrUpdateConfig("Latest Export Dirctory", fileFullName);
                        Logger.Log("Saved QI Mapping to " + fileFullName, Global);
                    }
                }
                else
                {
                    Global.logMsg.Add(new Log { logType = LogType.Warning, logTxt = "Please specify the file name/the directory which the map will be exported to." });
                }
            }
            catch (Exception ex)
            {
                // Exceptions are shown to the user, sent to telemetry, and their message is
                // returned as the failure.
                Logger.ShowError("", ex, Global);
                _telemetryLogger.LogErrorTelemetry(ex);
                return new { result = false, message = ex.Message };
            }
            // Even without an exception, an error logged during the save makes the result false,
            // using the last log text.
            if (logHandler.isErrorLog(count))
            {
                return new { result = false, message = Global.logMsg[Global.logMsg.Count - 1].logTxt };
            }

            return new { result = true, message = "" };
        }

        /// <summary>
        /// Returns only the filtered column definitions keyed by column name; no file is written.
        /// </summary>
        public object ExportData(Dictionary<string, object> options)
        {
            var DataColumns = GetCoulmnValues(options);

            return DataColumns;
        }

        /// <summary>
        /// The key gets the data type as a suffix, e.g. "Emergency" gives
        /// "ExportRawDataOptions_Emergency". The session keeps compact JSON and the repository
        /// keeps indented JSON.
        /// </summary>
        public void SaveExportOptions(string inputDataType, Dictionary<string, object> options, QiOptionsRepository qiOptionsRepository)
        {
            string pass_inputDataType = "ExportRawDataOptions_" + inputDataType;
            _sessionConfig.AddOrUpdateConfig(pass_inputDataType, JsonConvert.SerializeObject(options));
            qiOptionsRepository.Save(pass_inputDataType, JsonConvert.SerializeObject(options, Formatting.Indented), Global);
        }

        /// <summary>
        /// Returns the path of the written file. Only the exact extensions ".csv" and ".xlsx" are
        /// handled; any other, including a different letter case, leaves the result empty.
        /// </summary>
        public string ExportData(Dictionary<string, object> options, string inputFile)
        {
            var DataColumns = GetCoulmnValues(options);

            var getDataColumn = DataColumns.Values.ToList();

            // If options has no "FileFullName", FirstOrDefault yields a pair with a null Value,
            // and ToString throws.
            var csvFullPath = options.FirstOrDefault(o => o.Key.Equals("FileFullName")).Value.ToString();
            var ext = Path.GetExtension(csvFullPath);

            var outputFile = "";
            // The measures file name depends on the data type. measFile stays empty when no
            // "Current Data Version" is configured.
            var fileName = Global.FileUploadDataType == "Emergency" ? "PQE_AREA_MEASURES_OUTFILE_MEAS.csv" : "PSI_HOSP_MEASURES_OUTFILE_MEAS.csv";
            var measFile = !string.IsNullOrEmpty(_sessionConfig.GetConfigValue("Current Data Version")) ? Path.Combine(_sessionConfig.OutputFolderPath, fileName) : string.Empty;
            // For Emergency data with a measures file present, the sorted copy in the output
            // folder is used instead; e.g. input "data.csv" becomes
            // OutputFolderPath/data.sorted.csv.
            if (Global.FileUploadDataType == "Emergency" && File.Exists(measFile))
                inputFile = Path.Combine(_sessionConfig.OutputFolderPath, string.Format("{0}.sorted.csv", Path.GetFileNameWithoutExtension(inputFile)));

            switch (ext)
            {
                case ".csv":
                    outputFile = CsvHelpers.CombineCSVFiles(inputFile, measFile, csvFullPath, getDataColumn);
                    break;
                case ".xlsx":
                    // The .xlsx path first writes a merged CSV beside the target (report.xlsx
                    // gives report.csv), then reads it back line by line.
                    var outFile = CsvHelpers.CombineCSVFiles(inputFile, measFile, csvFullPath.Replace(".xlsx", ".csv"), getDataColumn);
                    var lines = File.ReadAllLines(outFile);
                    using (var document = SpreadsheetDocument.Create(csvFullPath, SpreadsheetDocumentType.Workbook))
                    {
                        document.AddWorkbookPart();
                        document.WorkbookPart.Workbook = new Workbook();
                        DefinedNames definedNames = new();
                        document.WorkbookPart.Workbook.Append(new BookViews(new WorkbookView() { }));

                        // The styles part gets relationship id "rId3", and ExcelHelpers fills in
                        // its content.
                        WorkbookStylesPart workbookStylesPart1 = document.WorkbookPart.AddNewPart<WorkbookStylesPart>("rId3");
                        ExcelHelpers.GenerateWorkbookStylesPartContentNew(workbookStylesPart1);

                        var worksheet = new Worksheet();
                        var sheets = document.WorkbookPart.Workbook.AppendChild(new Sheets());
                        var newWorksheetPart = document.WorkbookPart.AddNewPart<WorksheetPart>();

                        SheetData sheetData = new();
                        // k is the 1-based Excel row index, and it goes up once per CSV line.
                        int k = 1;
                        foreach (string l in lines)
                        {
                            // Adds a row in each iteration.
                            string[] cols = l.Split(",");
                            Row row = new();
                            foreach (string col in cols)
                            {
                                row.RowIndex = (UInt32)k;
                                // Every field is stored as a string cell, so numbers keep their
                                // text form.
                                var newCell = new Cell() { CellValue = new CellValue(col), DataType = CellValues.String };
                                row.Append(newCell);
                            }
                            sheetData.AppendChild(row);
                            k++;
                        }
                        worksheet.Append(sheetData);

                        IgnoredErrors ignoredErrors1 = new();
                        IgnoredError ignoredError1 = new() { NumberStoredAsText = true };
                        ListValue<StringValue> ignoredError1SequenceOfReferences = new();
                        // The NumberStoredAsText suppression covers columns A through Z only.
                        ignoredError1SequenceOfReferences.InnerText = "A:Z";
                        ignoredError1.SequenceOfReferences = ignoredError1SequenceOfReferences;
                        ignoredErrors1.AppendChild(ignoredError1);
                        worksheet.Append(ignoredErrors1);
                        newWorksheetPart.Worksheet = worksheet;
                        // The single Sheet entry points at the one worksheet part created above,
                        // with SheetId 1 and the name "Sheet1".
                        Sheet sheet = new()
                        {
                            Id = document.WorkbookPart.GetIdOfPart(document.WorkbookPart.WorksheetParts.First()),
                            SheetId = 1,
                            Name = "Sheet1"
                        };
                        sheets.Append(sheet);
                        document.WorkbookPart.Workbook.Append(definedNames);
                        document.WorkbookPart.Workbook.Save();
                    }
                    outputFile = csvFullPath;
                    break;
            }
            return outputFile;
        }

        /// <summary>
        /// Column definitions come from rawExportVariables.json in the first generator folder when
        /// that folder exists, otherwise from the bundled resource. The result is then filtered by
        /// the flags in options.
        /// </summary>
        private Dictionary<string, DataExportModel> GetCoulmnValues(Dictionary<string, object> options)
        {
            var GeneratorFolder = string.Empty;

            try
            {
                // An exception here is only sent to telemetry; GeneratorFolder stays empty, which
                // selects the bundled-resource branch.
                GeneratorFolder = _sessionConfig.GeneratorDataFolderPath.FirstOrDefault();
            }
            catch (Exception ex)
            {
                _telemetryLogger.LogErrorTelemetry(ex);
            }

            var DataColumns = new Dictionary<string, DataExportModel>();

            if (!string.IsNullOrEmpty(GeneratorFolder) && Path.Exists(GeneratorFolder))
            {
                using (StreamReader sr = new StreamReader(Path.Combine(GeneratorFolder, "rawExportVariables.json")))
                {
                    string jsonPathway = sr.ReadToEnd();
                    DataColumns = JsonConvert.DeserializeObject<Dictionary<string, DataExportModel>>(jsonPathway);
                }
            }
            else
            {
                // The fallback file sits in "resources" next to the entry assembly and holds a
                // JSON array. The first element with a non-empty property named after
                // FileUploadDataType supplies the dictionary. With no match, or no data type set,
                // DataColumns stays empty and so does the result.
                string path = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
                string rowExportVariablesFilePath = Path.Combine(Path.Combine(path, "resources"), "rowExportVariables.common.json");

                if (Path.Exists(rowExportVariablesFilePath))
                {
                    using (StreamReader sr = new StreamReader(rowExportVariablesFilePath))
                    {
                        string jsonString = sr.ReadToEnd();
                        var Pathway = JArray.Parse(jsonString);

                        if (!string.IsNullOrEmpty(Global.FileUploadDataType))
                        {
                            foreach (JToken item in Pathway)
                            {
                                if (item[Global.FileUploadDataType] != null && !string.IsNullOrEmpty(item[Global.FileUploadDataType].ToString()))
                                {
                                    DataColumns = item[Global.FileUploadDataType].ToObject<Dictionary<string, DataExportModel>>();
                                    break;
                                }
                            }
                        }
                    }
                }
            }

            var AllDataColumns = new Dictionary<string, DataExportModel>();

            // A column is kept if any of its OptionKey entries is "always", or names an options
            // key whose value is true. E.g. OptionKey ["IncludeIds"] with options {"IncludeIds":
            // true} keeps it; false or a missing key drops it. A non-null value that isn't a bool
            // throws.
            foreach (var item in DataColumns)
            {
                foreach (var option in item.Value.OptionKey)
                {
                    if (option.Equals("always"))
                    {
                        // ContainsKey stops a second matching option from adding the same column
                        // twice.
                        if (!AllDataColumns.ContainsKey(item.Key))
                        {
                            AllDataColumns.Add(item.Key, item.Value);
                        }
                    }
                    else
                    {
                        if (options.ContainsKey(option))
                        {
                            if (options[option] != null)
                            {
                                if ((bool)options[option])
                                {
                                    if (!AllDataColumns.ContainsKey(item.Key))
                                    {
                                        AllDataColumns.Add(item.Key, item.Value);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return AllDataColumns;
        }

        /// <summary>
        /// Read the selected file for Syntax Highlighting
        /// </summary>
        public object GetFileData(string path)
        {
            // A missing file is not an error: Source comes back empty. The lowercase "source"
            // property carries an exception message instead, and the catch branch leaves out
            // Filename.
            string source = "";

            try
            {
                if (File.Exists(path))
                {
                    source = File.ReadAllText(path);
                }

                return new { Source = source, source = "", Filename = Path.GetFileName(path) };
            }
            catch (Exception ex)
            {
                return new { Source = source, source = ex.Message };
            }
        }
    }
}
