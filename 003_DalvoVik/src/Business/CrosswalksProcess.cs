/*
 * Builds the crosswalk between the values seen in each mapped input column and the saved QI lookup
 * values, then on save writes the result back and produces a crosswalked copy of the mapped input
 * file. GetCrosswalkVariables reads the "Crosswalk Histogram", "StageColumns" and lookup data and
 * stores its result under "CrosswalkVarList". SaveCrossWalkVariables takes edited variables, or
 * reloads that stored list when given null, and runs three steps in order: rewrite the histogram,
 * update the data-check log, then write the crosswalked file. Session config and the shared Global
 * message log carry state between the steps. A step that logs an error stops the ones after it.
 */
using DalvoVik.Database.Models;
using DalvoVik.Models;
using DalvoVik.Repositories;
using Newtonsoft.Json;

namespace DalvoVik.Business
{
    /// <summary>
    /// Exceptions in each method are caught and reported through Logger.ShowError and the telemetry
    /// logger, so callers see failure only through return values or new entries in Global.logMsg.
    /// </summary>
    public class CrosswalksProcess
    {
        private readonly LookupsRepository _lookupsRepository;
        private readonly QiOptionsRepository _qiOptionsRepository;
        private readonly SessionConfig _sessionConfig;
        /// <summary>
        /// Built from the same Global instance; SaveCrossWalkVariables uses it to tell whether a
        /// step added an error message to Global.logMsg.
        /// </summary>
        private readonly LogMsgHandler logHandler;
        private readonly DataTypeSettingRepository _dataTypeSettingRepository;
        private readonly Global Global;
        private readonly TelemetryLogger _telemetryLogger;
        public CrosswalksProcess(SessionConfig sessionConfig, DalvoVik.Repositories.LookupsRepository lookupsRepository, DalvoVik.Repositories.QiOptionsRepository qiOptionsRepository, DataTypeSettingRepository dataTypeSettingRepository, Global global, TelemetryLogger telemetryLogger)
        {
            _sessionConfig = sessionConfig;
            _lookupsRepository = lookupsRepository;
            _qiOptionsRepository = qiOptionsRepository;
            Global = global;
            logHandler = new LogMsgHandler(global);
            _dataTypeSettingRepository = dataTypeSettingRepository;
            _telemetryLogger = telemetryLogger;
        }

        /// <summary>
        /// Returns the variables sorted by InputName. If an exception occurs, the catch swallows it
        /// and the method returns whatever variables were built before it, and "CrosswalkVarList"
        /// is not updated.
        /// </summary>
        public IEnumerable<CrosswalkVariables> GetCrosswalkVariables()
        {
            var isNumeratorDenominatorDataType = Global.FileUploadDataType == "Emergency";
            var crosswalkVariables = new List<CrosswalkVariables>();

            try
            {
                var saveLookups = _lookupsRepository.GetAll(Global.FileUploadDataType); // From data_set -> lookups[] ->
                var inputColumns = _dataTypeSettingRepository.GetDatasetColumns(Global.FileUploadDataType, _sessionConfig, Global);  // Input file -> columns
                var mapInputStageColumns = JsonConvert.DeserializeObject<List<DataMappingInputColumn>>(_sessionConfig.GetConfigValue("StageColumns"));
                var histogramOfcolumnValues = JsonConvert.DeserializeObject<List<StageValue>>(_sessionConfig.GetConfigValue("Crosswalk Histogram")); // data_[nn]
                // Each group holds all histogram rows for one target column, and becomes at most
                // one crosswalk variable.
                var results = histogramOfcolumnValues.GroupBy(x => x.TargetColumn);  // Target columns from input, QI Filters and Measures

                // map user values
                var isPredefinedStage = Global.CurrentMapping == null ? true : Global.CurrentMapping.firstRowIsColumnHeadings;

                foreach (var sv in results)
                {
                    string inputName = null;
                    // The input-file column the user mapped to this QI variable; stays null when
                    // no stage column names it.
                    inputName = mapInputStageColumns.FirstOrDefault(sc => sc.QiVariableName == sv.Key)?.ColumnName;
                    var isRequired = false;
                    // Keeps Global.MAXCOLS as the sort order when no dataset column has this
                    // target column.
                    var sortOrder = Global.MAXCOLS;
                    var inputColumn = inputColumns.FirstOrDefault(dsc => dsc.TargetColumn == sv.Key);
                    if (inputColumn != null)
                    {
                        isRequired = inputColumn.IsRequired;
                        sortOrder = inputColumn.SortOrder;
                    }

                    var inputValues = new List<InputValue>();
                    // Groups with a null or empty target column are skipped entirely.
                    if (!string.IsNullOrEmpty(sv.Key))
                    {
                        var crosswalkVariable = new CrosswalkVariables
                        {
                            InputName = inputName,
                            IsRequired = isRequired,
                            SortOrder = sortOrder
                        };

                        // Only values that occur at least once in the input become selectable
                        // rows.
                        foreach (var iv in sv.ToList().Where(x => x.NumberOfOccurences > 0))
                        {
                            // A lookup in the same category matches when its non-empty text equals
                            // the input value, or when its LookupVal equals the id already stored
                            // for that value. Sorting by LookupVal descending makes the highest
                            // value win: if lookups 3 and -1 both match, 3 is used.
                            var existingMapping = saveLookups.OrderByDescending(dsv => dsv.LookupVal).FirstOrDefault(dsv =>
                                dsv.LookupCategoryName == sv.Key && (!string.IsNullOrEmpty(dsv.LookupTxtVal) && iv.Value == dsv.LookupTxtVal || iv.QiMappedId == dsv.LookupVal));

                            int? qiMapping = existingMapping?.LookupVal;
                            string qiMappingTxt = existingMapping?.LookupTxtVal;

                            // Values with no matching lookup default to -1, the code whose warning
                            // says the QI value will be treated as Missing.
                            if (qiMapping == null)
                                qiMapping = -1;

                            var input = new InputValue
                            {
                                Count = iv.NumberOfOccurences,
                                QiMapping = qiMapping,
                                Value = iv.Value,
                                QiMappingTxt = qiMappingTxt
                            };
                            inputValues.Add(input);
                        }
                        // Sorting by QiMapping first lists -2 and -1 entries ahead of mapped
                        // values, then alphabetically by input value within each mapping.
                        crosswalkVariable.InputValues = inputValues.OrderBy(iv => iv.QiMapping).ThenBy(iv => iv.Value).ToList();

                        // Variables with no mapped input column are discarded even though their
                        // values were built.
                        if (!string.IsNullOrEmpty(crosswalkVariable.InputName)) crosswalkVariables.Add(crosswalkVariable);
                    }

                }

                // build up qi values
                var qiLookups = saveLookups.GroupBy(x => x.LookupCategoryName);
                foreach (var ds in qiLookups)
                {
                    var qiValueList = new List<QiValue>();
                    string stageColumnName = null;
                    stageColumnName = mapInputStageColumns.FirstOrDefault(sc => sc.QiVariableName == ds.Key)?.ColumnName;
                    // Links a lookup category to a variable from the first pass by going through
                    // the stage column name, since variables are keyed by InputName, not by QI
                    // name.
                    var crosswalkVariable = crosswalkVariables.FirstOrDefault(x => x.InputName == stageColumnName);

                    // Remap from database object to new object
                    foreach (var lookup in ds.ToList())
                    {
                        var warningMessage = string.Empty;
                        // -2 and -1 are the reserved codes for exclusion and Missing; every other
                        // lookup value gets an empty warning.
                        if (lookup.LookupVal == -2) warningMessage = "These records will be excluded from the QI analysis set.";
                        if (lookup.LookupVal == -1) warningMessage = "For these records, the QI value will be considered Missing for indicators that rely on this field.";

                        var qiValue = new QiValue
                        {
                            Value = lookup.LookupVal,
                            ValueDescription = lookup.LookupDisplayName,
                            WarningMessage = warningMessage
                        };
                        qiValueList.Add(qiValue);
                    }

                    // Lookup categories with no matching input variable are built and then
                    // dropped.
                    if (crosswalkVariable != null)
                    {
                        qiValueList.Sort((x, y) => x.Value.CompareTo(y.Value));
                        crosswalkVariable.QiValues = qiValueList;
                        // QiName is what UpdateCrossWalkData and UpdateDataCheckLog use as the
                        // target column, so a variable whose category never matched keeps a null
                        // QiName.
                        crosswalkVariable.QiName = ds.Key;// Note - this replaces need for displayname in data columns
                    }
                }
                // Stored so SaveCrossWalkVariables can reload the list when it is called with
                // null.
                _sessionConfig.AddOrUpdateConfig("CrosswalkVarList", JsonConvert.SerializeObject(crosswalkVariables.OrderBy(cw => cw.InputName)));
            }

            catch (Exception e)
            {
                Logger.ShowError("Error getting crosswalk variables", e, Global);
				_telemetryLogger.LogErrorTelemetry(e);
            }

            return crosswalkVariables.OrderBy(cw => cw.InputName);
        }

        /// <summary>
        /// Returns an anonymous object with result true, or result false plus a message. The
        /// message is the last entry in Global.logMsg for the first two steps, or a fixed text when
        /// writing the file fails.
        /// </summary>
        public object SaveCrossWalkVariables(List<CrosswalkVariables> crosswalkVariables)
        {
            // A null argument falls back to the list stored by GetCrosswalkVariables, so that
            // method must have run in the same session.
            if (crosswalkVariables == null)
                crosswalkVariables = JsonConvert.DeserializeObject<List<CrosswalkVariables>>(_sessionConfig.GetConfigValue("CrosswalkVarList"));

            // save stage data
            var logMsgCount = logHandler.logMsgCount();
            // The message count is taken before each step so that only errors logged by that step
            // cause the early return. The step's own bool result is not read here.
            UpdateCrossWalkData(crosswalkVariables);
            if (logHandler.isErrorLog(logMsgCount))
            {
                var arr = new { result = false, message = Global.logMsg[Global.logMsg.Count -1].logTxt };
                return arr;
            }

            // save updates to data validation log
            logMsgCount = logHandler.logMsgCount();
            // Runs only after the histogram was saved without a logged error.
            UpdateDataCheckLog(crosswalkVariables);
            if (logHandler.isErrorLog(logMsgCount))
            {
                var arr = new { result = false, message = Global.logMsg[Global.logMsg.Count - 1].logTxt };
                return arr;
            }
            // save mapped x-walked file
            if (WriteInputFileMappedCrosswalked(crosswalkVariables))
                return new { result = true };
            // WriteInputFileMappedCrosswalked logs its exception with an empty text, so this fixed
            // message is what the caller sees.
            return new { result = false, message = "Could not save Mapped file Crosswalked" };
        }

        /// <summary>
        /// Merges one info-level entry per variable into the "Data Column Errors Prepare XWalk"
        /// list for values left unmapped. It then rewrites the whole list as a CSV file at
        /// Global.DataColumnTempErrors.
        /// </summary>
        private void UpdateDataCheckLog(List<CrosswalkVariables> crosswalkVariables)
        {
            try
            {
                var dataErrors = JsonConvert.DeserializeObject<List<DataColumnError>>(_sessionConfig.GetConfigValue("Data Column Errors Prepare XWalk"));
                foreach (var cwv in crosswalkVariables)
                {
                    // Clears this column's earlier entries, except missing-column ones, so saving
                    // again replaces the info rows instead of adding duplicates.
                    dataErrors?.RemoveAll(dce => dce.isMissingColumn != true  && dce.ColumnName == cwv.QiName);
                    var inputs = cwv.InputValues;
                    var outputs = cwv.QiValues;
                    var errorDetected = false;
                    var missedValueCount = 0;
                    var missedValueCount2 = 0;
                    var columnName = cwv.QiName;
                    var sortOrder = cwv.SortOrder;
                    var errorList = new List<DataColumnError>();

                    foreach (var inputValue in cwv.InputValues)
                    {
                        // The outer test admits -1 and -2 for Emergency, or 0 and -1 for
                        // Inpatient, but the inner test counts only -1. Other data types never
                        // produce an entry.
                        if (Global.FileUploadDataType == "Emergency" && (inputValue.QiMapping == -1 || inputValue.QiMapping == -2) ||
                            Global.FileUploadDataType == "Inpatient" && (inputValue.QiMapping == 0 || inputValue.QiMapping == -1))
                        {
                            // Example: "X" seen 5 times and "Y" seen 3 times, both mapped to -1,
                            // give one entry with RecordsAffected 8.
                            if (inputValue.Count > 0 && inputValue.QiMapping == -1)
                            {
                                errorDetected = true;
                                missedValueCount += inputValue.Count;
                            }
                        }
                    }

                    // check for mapping missing
                    if (errorDetected)
                    {
                        var missedValue = new DataColumnError
                        {
                            ColumnName = columnName,
                            Message = "Value mapped to blank based on crosswalk (info)",
                            RecordsAffected = missedValueCount,
                            Pass = Global.DataValidationPass,
                            Severity = 0,
                            SortOrder = sortOrder
                        };
                        errorList.Add(missedValue);
                        missedValueCount = 0;
                    }
                    // An exception here, such as a null error list, is caught below, and then
                    // neither the config nor the CSV file is updated.
                    dataErrors.AddRange(errorList);
                }

                // Written back before the file so the session list and the CSV hold the same
                // entries.
                _sessionConfig.AddOrUpdateConfig("Data Column Errors Prepare XWalk", JsonConvert.SerializeObject(dataErrors, Formatting.Indented));

                var sb = new System.Text.StringBuilder();
                var path = Global.DataColumnTempErrors;

                // Fields are joined with bare commas, so the column layout of the file depends on
                // messages and column names containing no commas.
                sb.AppendLine("pass,target_column,severity,num_rows,message,sort_order");
                foreach (var d in dataErrors)
                    sb.AppendLine(d.Pass + "," + d.ColumnName + "," + d.Severity + "," + d.RecordsAffected + "," + d.Message + "," + d.SortOrder);

                // The path is recorded before the file is replaced; an existing file is deleted
                // first and then written whole.
                _sessionConfig.AddOrUpdateConfig("DataErrorFile", path);
                if (File.Exists(path))
                    File.Delete(path);
                File.WriteAllText(path, sb.ToString());
            }
            catch (Exception e)
            {
                Logger.ShowError("Error updating data check log", e, Global);
				_telemetryLogger.LogErrorTelemetry(e);
            }
        }

        /// <summary>
        /// Turns the edited variables back into histogram rows under the same "Crosswalk Histogram"
        /// key that GetCrosswalkVariables reads. On the next read, the saved QiMappedId values
        /// match their lookups directly.
        /// </summary>
        private bool UpdateCrossWalkData(List<CrosswalkVariables> crosswalkVariables)
        {
            try
            {
                var list = new List<StageValue>();
                foreach (var cwv in crosswalkVariables)
                {
                    var inputs = cwv.InputValues;
                    var targetColumnName = cwv.QiName;
                    foreach (var inputValue in cwv.InputValues)
                    {
                        // A null mapping is stored as 0, and a null input value as an empty
                        // string.
                        var qimId = inputValue.QiMapping.GetValueOrDefault();
                        list.Add(new StageValue
                        {
                            TargetColumn = targetColumnName,
                            Value = inputValue.Value ?? String.Empty,
                            QiMappedId = qimId,
                            QiMappedTxt= inputValue.QiMappingTxt,
                            NumberOfOccurences = inputValue.Count
                        });
                    }
                }
                _sessionConfig.AddOrUpdateConfig("Crosswalk Histogram", JsonConvert.SerializeObject(list, Formatting.Indented));
            }
            catch (Exception e)
            {
                Logger.ShowError("Error updating crosswalk data", e, Global);
				_telemetryLogger.LogErrorTelemetry(e);
                // Returns false after logging. SaveCrossWalkVariables detects the failure through
                // the log message count.
                return false;
            }
            return true;
        }

        /// <summary>
        /// Copies the mapped input file line by line into the crosswalked output file. Cells in
        /// crosswalk columns are replaced by their mapped values, and other known dataset columns
        /// are normalised by target type. Any exception, including an empty input file or a
        /// duplicate InputName, ends in the catch and a false result.
        /// </summary>
        private bool WriteInputFileMappedCrosswalked(List<CrosswalkVariables> crosswalkVariables)
        {
            var successful = false;

            try
            {
                var mappedInputFileName = Global.GetMappedXWalkedFileName(_sessionConfig);
                _sessionConfig.AddOrUpdateConfig("MappedXWalkedInputFile", mappedInputFileName);

                var savePredefined = Global.CurrentMapping == null ? true : Global.CurrentMapping.firstRowIsColumnHeadings;
                var inputPath = _sessionConfig.GetConfigValue("MappedInputFile");
                var inputLines = File.ReadAllLines(inputPath, System.Text.Encoding.UTF8); // Get Input File Lines

                // Keyed by column position so each cell can be checked without looking up its
                // header again.
                var inputColumnCrosswalkVariableIndiceDict = new Dictionary<int, InputColumnCrosswalkVariable>(); //int= Indice of column in inputFile having a crosswalk variable attached
                var inputFileLineHeaders = new List<string>();
                var inputStringBuilder = string.Empty;
                List<string> linesToModify = new List<string>();
                // DRG_VER is added so that column is picked up for the version cap below, even
                // though it is not a crosswalk variable.
                var setHistogramPostCrosswalkColumns = new HashSet<string>(crosswalkVariables.Select(x => x.InputName));setHistogramPostCrosswalkColumns.Add("DRG_VER");
                // ToDictionary throws on a duplicate or null InputName, which fails the whole
                // write.
                var crosswalkVariablesByColumnDict = crosswalkVariables.ToDictionary(x => x.InputName, x => x);
                if (inputLines != null && inputLines.Length > 0)
                {
                    // The header is split on every comma with no handling of quoted values, and
                    // data lines are split the same way so positions line up.
                    inputFileLineHeaders = inputLines[0].Split(',').ToList();
                    for (int i = 0; i < inputFileLineHeaders.Count; i++)
                    {
                        var inputFileLineHeader = inputFileLineHeaders[i].ToString().Trim();
                        if (setHistogramPostCrosswalkColumns.Contains(inputFileLineHeader))
                        {
                            inputColumnCrosswalkVariableIndiceDict.Add(i, new InputColumnCrosswalkVariable {ColumnName = inputFileLineHeader, ColumnIndex = i });
                        }
                    }
                }

                // Any earlier output is removed first because the file is then built with appends.
                // The short sleep gives the delete time to finish before the file is written
                // again.
                if (File.Exists(mappedInputFileName))
                {
                    File.Delete(mappedInputFileName);
                    Thread.Sleep(100); // wait for file delete to be finished
                }
                // The header line is copied unchanged, ahead of the data rows.
                File.AppendAllLines(mappedInputFileName, new[] {inputLines[0]});
                var isInpatientDataType = Global.FileUploadDataType == "Inpatient";

                // Throws when no column set is registered for the current data type. Headings are
                // trimmed to match the trimmed input headers.
                var dataSetColumns = Global.datasetColumnsDictionary[Global.FileUploadDataType].ToDictionary(c => c.ColumnHeading.Trim(), c => c);
                
                // Wrapper that gives Select a one-argument method, since the optional
                // drgVerMaxValue parameter prevents using CrosswalkLineValues as the method group
                // directly.
                IEnumerable<string> CrosswalkLine(string inputFileLine) => CrosswalkLineValues(inputFileLine);

                // Yields one output cell per input cell. A row with more cells than the header
                // throws an index exception when its header is looked up.
                IEnumerable<string> CrosswalkLineValues(string inputFileLine, int drgVerMaxValue = 41)
                {   
                    var inputFileLineParts = inputFileLine.Split(',');
                    for(int i=0; i < inputFileLineParts.Length; i++)
                    { 
                        var cellValue = inputFileLineParts[i];
                        DatasetColumn outputColumn = dataSetColumns.TryGetValue(inputFileLineHeaders[i].Trim(), out var dsc) ? dsc : null;
                        if (inputColumnCrosswalkVariableIndiceDict.ContainsKey(i))
                        {
                            var inputColumnCrosswalkVariable = inputColumnCrosswalkVariableIndiceDict[i];
                            if (inputColumnCrosswalkVariable.ColumnName == "DRG_VER")
                            {
                                // Caps numeric DRG versions at the maximum. With the default 41,
                                // "45" becomes "41", while "38" and non-numeric text pass through
                                // unchanged.
                                if (int.TryParse(cellValue, out var drgVer) && drgVer > drgVerMaxValue) { yield return drgVerMaxValue.ToString(); }
                                else { yield return cellValue; }
                            }
                            else
                            {
                                // Finds the input value equal to the cell, with any blank cell
                                // matching a blank input value. A cell with no match is written
                                // unchanged.
                                var inputValue = crosswalkVariablesByColumnDict[inputColumnCrosswalkVariable.ColumnName].InputValues.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x.Value) && x.Value == cellValue || string.IsNullOrWhiteSpace(x.Value) && string.IsNullOrWhiteSpace(cellValue));
                                var qiMapping = inputValue?.QiMapping;
                                var qiMappingText = inputValue?.QiMappingTxt;

                                // Priority is mapping text first, then "" for -1, then the numeric
                                // code. Example: cell "M" mapped to 1 with no text is written as
                                // "1".
                                if (qiMapping != null)
                                {
                                    if (!string.IsNullOrEmpty(qiMappingText))
                                        yield return  qiMappingText;
                                    else
                                    if (qiMapping == -1)
                                        yield return "";
                                    else yield return qiMapping.ToString();
                                    // Facility.1.1 and Pat Age.1.2 will be -2 if crosswalked -1 means they were left as is. we need to reset -1 to "" for blank
                                }
                                else
                                {
                                    yield return cellValue;
                                }
                            }
                        }
                        else if (outputColumn != null)
                        {
                            // An empty or non-integer cell becomes "0" when the column sets nulls
                            // to zero, otherwise "".
                            if (outputColumn.TargetType == "INTEGER" && (string.IsNullOrEmpty(cellValue) || !int.TryParse(cellValue, out var intResult)))
                                {
                                    yield return outputColumn.SetNullsToZero ? "0" : "";
                                }
                            else
                                if (outputColumn.TargetType == "DATE" && !DateTime.TryParse(cellValue, out var dateResult))
                                    {
                                        // Unparseable dates are blanked rather than passed on.
                                        yield return "";
                                    }
                            else
                                if (outputColumn.TargetColumn == "Hospital ID" && string.IsNullOrEmpty(cellValue))
                                    {
                                        // An empty hospital identifier is written as the literal
                                        // text NULL; this check uses the target column, not the
                                        // heading.
                                        yield return "NULL";
                                    }
                            else
                                yield return cellValue;
                        }
                        else
                        {
                            // Columns unknown to the dataset pass through unchanged.
                            yield return cellValue;
                        }
                    }
                }; 
                // Lazy: lines are produced only while AppendAllLines runs. A failure there leaves
                // the output holding the header and any rows already written.
                IEnumerable<string> lines = inputLines
                                            .Skip(1)
                                            .Select(CrosswalkLine)
                                            .Select(r => string.Join(',', r));
                File.AppendAllLines(mappedInputFileName, lines);
                
                // Set only after every row was written; reaching the catch makes the method return
                // false.
                successful = true;
            }
            catch (Exception e)
            {
                successful = false;
                Logger.ShowError("", e, Global);
				_telemetryLogger.LogErrorTelemetry(e);
            }
            return successful;
        }
    }
}
