/*
 * Performs the first pass over a mapped CSV input. It checks data values and gathers enum value
 * frequencies for the crosswalk. ProcessFile reads the column names and then loads column metadata
 * and key positions through PrepareToReadFile. It then runs the reader's loop, and ProcessRow
 * handles each row it is given, adding to counters kept on the shared column objects and logging a
 * capped number of warnings. FinishWithFile turns those counters into DataColumnError entries
 * through WriteStats and saves errors, column statistics and an enum histogram as JSON in the
 * session configuration. It also writes a statistics CSV file and clears the counters, so the
 * reports must be built after the row loop and before that clearing.
 */
using DalvoVik.Business.FileFormats;
using Microsoft.AspNetCore.Mvc;
using DalvoVik.Repositories;
using Microsoft.AspNetCore.Mvc.Rendering;
using static System.Collections.Specialized.BitVector32;
using Newtonsoft.Json;
using DalvoVik.Models;
using Microsoft.Extensions.DependencyInjection;

namespace DalvoVik.Business.FileImportProcess
{
    /// <summary>
    /// This class is used to perform the first pass through the input and perform data value checking,
    /// and gather crosswalk information
    /// </summary>
    public class PrepareCrosswalkFile : FileReader
    {
        /// <summary>
        /// Shared run state used throughout: options such as the error-log cap, the current
        /// mapping, the pass number, enum limits and the statistics file path.
        /// </summary>
        Global Global { get; set; }
        /// <summary>
        /// Receives the exceptions caught in ProcessFile, FinishWithFile, WriteEnumHistograms and
        /// ProcessRow; those methods log and continue rather than rethrow.
        /// </summary>
        private readonly TelemetryLogger _telemetryLogger;

        /// <summary>
        /// Initializes a new instance of <see cref="PrepareCrosswalkFile"/>
        /// </summary>
        // <param name="sessionConfig">Session migration configuration</param>
        public PrepareCrosswalkFile(SessionConfig sessionConfig,
            Microsoft.Extensions.Configuration.IConfiguration configuration,
            Global global,
            DataTypeSettingRepository dataTypeSettingRepository,
            TelemetryLogger telemetryLogger
            )
            : base(sessionConfig, global, telemetryLogger)
        {
            Global = global;
            // Seeds the pass-wide warning budget that LogDataError counts down, so the whole pass
            // prints at most MaxTotalErrorsToLog data warnings.
            totalErrorsToLog = Global.options.MaxTotalErrorsToLog;
            _sessionConfig = sessionConfig;
            _telemetryLogger = telemetryLogger;
            // Created here so ProcessFile can call ProcessResults on it after the row loop without
            // a null check.
            prepareCrossResult = new QIBase();
        }

        /// <summary>
        /// The file type is judged from the "MappedInputFile" setting, while the CSV reader is
        /// opened on the "InputFile" setting; this object is passed to the reader as its row
        /// handler.
        /// </summary>
        protected override CFileReader CreateFileReader(SessionConfig sessionConfig)
        {
            // Figure out what type of file we're reading
            var FileName = sessionConfig.GetConfigValue("MappedInputFile");
            var FileType = Mapping.GetFileType(FileName);      

            switch (FileType)
            {
                case Business.FileType.CSV:
                    return new FileFormats.ReadCSV(sessionConfig, this, sessionConfig.GetConfigValue("InputFile"), Global);
                // Any file type other than CSV yields null here, so no reader is produced for it.
                default:
                    return null;
            }
        }
        /// <summary>
        /// Global budget of warnings still allowed to be printed; each column also has its own
        /// numberOfErrorsToLog budget, and both must be positive for a message to appear.
        /// </summary>
        private long totalErrorsToLog = 0;
        /// <summary>
        /// Set by ProcessRow when a row's year and quarter fall before 2015 Q4; WriteStats turns
        /// the count into one entry and then resets the count to zero.
        /// </summary>
        private bool HasOutOfRange = false;
        private int HasOutOfRangeCount = 0;
        /// <summary>
        /// Read the metadata, reset all the column stats, etc
        /// </summary>
        public void PrepareToReadFile()
        {
            // Each setup step has its own try so the FileImportException message names the step
            // that failed, with the original exception kept as the inner exception.
            try
            {
                bool status = GetColumnsFromDatabase();
            }
            catch (Exception ex)
            {
                throw new FileImportException("An error occurred while reading column metadata from the database. The import process has been aborted.", ex);
            }
            try
            {
                SetKeyColumnLocations();
            }
            catch (Exception ex)
            {
                throw new FileImportException("An error occurred while preparing the data crosswalk. The import process has been aborted.", ex);
            }

            // Counters on every column are cleared before the row loop, so tallies left from
            // earlier use of the column objects do not leak into this pass.
            foreach (var column in columns)
            {
                ClearColumnStats(column);
            }
            ClearKeyColumn();
        }

        /// <summary>
        /// Holds the key column's raw value for the row being processed so LogDataError can add ",
        /// KEY ..." to its messages; it is null when no key column is set.
        /// </summary>
        string? currentKey = null;
        /// <summary>
        /// Ends up holding either the warning message from ProcessResults or an HTML error block
        /// built when processing throws; it stays empty otherwise.
        /// </summary>
        string prepareCrossError = string.Empty;

        DalvoVik.Models.QIBase prepareCrossResult;

        /// <summary>
        /// Actually process the given file with the specified reader
        /// </summary>
        /// <returns>True if successful</returns>
        protected override bool ProcessFile(CFileReader reader)
        {
            try
            {
                // Column names must come from the file before PrepareToReadFile loads metadata and
                // clears stats, and both must finish before LoopThroughFile starts handing rows to
                // ProcessRow.
                reader.ReadColumnNamesFromFile();
                PrepareToReadFile();
                bool status = reader.LoopThroughFile();
                // The result is summarized only after the loop; of its result codes, only Warning
                // copies the message into prepareCrossError, and the loop's own status is what
                // gets returned.
                prepareCrossResult.ProcessResults(Global);
                if (prepareCrossResult.ResultCode == EResultCode.Warning)
                {
                    prepareCrossError = prepareCrossResult.Message;
                }
                return status;
            }
            catch (Exception ex)
            {
                // An HTML fragment with the exception text embedded, meant for display; the plain
                // message goes to the session log, the exception goes to telemetry, and false is
                // returned instead of rethrowing.
                string error = @"
                <p>
                  An unexpected error occurred while processing the input file. The import process has been aborted. 
                  Review the session log for more information.
                </p>
                <p>
                  Additional information: 
                  <blockquote>
                    " + ex.Message + @"
                  </blockquote>
                </p>";
                Logger.ShowError("An unexpected error occurred while processing the input file. The import process has been aborted. Review the session log for more information.", ex, Global);
                _telemetryLogger.LogErrorTelemetry(ex);
                prepareCrossError = error;
                return false;
            }
        }

        /// <summary>
        /// Writes out the prepare crosswalk errors to the JSON file
        /// </summary>
        public override void FinishWithFile()
        {
            // Any exception here goes to telemetry only; settings written before the failure stay
            // in the session configuration, and the clearing at the end is skipped.
            try
            {
                // WriteStats reads the per-column counters, so it has to run before
                // ClearColumnStats below; it also resets HasOutOfRangeCount and emptyRowsRead.
                List<DataColumnError> errors = WriteStats(Global.DataValidationPass);
                this._sessionConfig.AddOrUpdateConfig("Data Column Errors Prepare XWalk", Newtonsoft.Json.JsonConvert.SerializeObject(errors, Newtonsoft.Json.Formatting.Indented));

                List<DalvoVik.Models.DataColumnsStatistics> columnStatisticsEntries = this.GetColumnStats(Global.DataValidationPass);

                this._sessionConfig.AddOrUpdateConfig("Data Column Statistics Data Load", Newtonsoft.Json.JsonConvert.SerializeObject(columnStatisticsEntries, Newtonsoft.Json.Formatting.Indented));

                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                // The header's field order must match the concatenation in the loop below: pass,
                // QiVariable, null rows, percent null, min, max, bad rows, sort order.
                sb.AppendLine("pass,target_column,null_rows,percent_null,min_val,max_val,total_bad_rows,sortOrder");
                foreach (Models.DataColumnsStatistics columnStats in columnStatisticsEntries)
                {
                    sb.AppendLine(columnStats.Pass.ToString() + "," + columnStats.QiVariable + "," + columnStats.NullRows.ToString() + "," + columnStats.PercentNull.ToString() + "," + columnStats.MinVal.ToString() + "," + columnStats.MaxVal.ToString() + "," + columnStats.TotalBadRows.ToString() + "," + columnStats.SortOrder.ToString());
                }
                // The path is recorded under "DataStatisticsFile" so later steps can find it, and
                // any existing file at that path is removed before the new text is written.
                string statsFileName = Global.DataColumnsStatisitcsTempFilePath;
                _sessionConfig.AddOrUpdateConfig("DataStatisticsFile", statsFileName);
                if (System.IO.File.Exists(statsFileName)) { System.IO.File.Delete(statsFileName); }
                System.IO.File.WriteAllText(statsFileName, sb.ToString());

                // The histogram is built from each enum column's Mapping counts, so it also has to
                // run before the clearing loop that follows.
                bool statsStatus = WriteEnumHistograms();

                foreach (var column in columns)
                {
                    ClearColumnStats(column);
                }
                ClearKeyColumn();
            }
            catch (Exception e)
            {
                _telemetryLogger.LogErrorTelemetry(e);
            }
        }

        /// <summary>
        /// Write out the individual column errors to the entry errors list
        /// </summary>
        /// <returns></returns>
        internal List<DataColumnError> WriteStats(int passNumber)
        {
            // Each counter above zero becomes exactly one entry whose RecordsAffected is that
            // counter; entries carry the pass number, a severity and the column's SortOrder for
            // ordering.
            List<DataColumnError> entryErrors = new List<DataColumnError>();
            if (HasOutOfRange)
            {
                // A row-level entry with no column name; using Global.MAXCOLS as SortOrder files
                // it with the other row-level entry, empty rows, rather than under a column.
                DataColumnError errorDetail = new DataColumnError();
                errorDetail.ColumnName = null;
                errorDetail.Message = "The date of records should be greater than Year 2015 4th Quarter for ICD-10.";
                errorDetail.Pass = passNumber;
                errorDetail.RecordsAffected = HasOutOfRangeCount;
                errorDetail.Severity = 3;
                errorDetail.SortOrder = Global.MAXCOLS;
                entryErrors.Add(errorDetail);
                // Resetting the count keeps a second call from reporting the same rows again.
                HasOutOfRangeCount = 0;
            }
            //entries that are sorted by SortOrder if you need something near top use negative number
            if (missedRequiredColumns != null && missedRequiredColumns.Count > 0)
            {
                // ProcessRow adds one to ExcludeDueToEmptyRequiredValue for each of these columns
                // on every row, so RecordsAffected here equals the rows read; isMissingColumn
                // marks these entries apart from the in-file empty case below.
                foreach (DalvoVik.Database.Models.DatasetColumn col in missedRequiredColumns)
                {
                    if (col.ExcludeDueToEmptyRequiredValue > 0)
                    {
                        string errorMsg = @"Required Field is not mapped.<action>Value will be changed to 'Missing'";
                        var errorDetail = new DataColumnError
                        {
                            Pass = passNumber,
                            ColumnName = col.TargetColumn,
                            Message = errorMsg,
                            Severity = 1,
                            RecordsAffected = col.ExcludeDueToEmptyRequiredValue,
                            SortOrder = col.SortOrder,
                            isMissingColumn = true
                        };
                        entryErrors.Add(errorDetail);
                    }
                }
            }
            // Only columns with HasMapping are reported, matching ProcessRow, which only counts
            // mapped columns.
            foreach (DalvoVik.Database.Models.DatasetColumn col in columns)
            {
                if (col.HasMapping)
                {
                    if (col.ExcludeDueToEmptyRequiredValue > 0)
                    {
                        string errorMsg = @"Required Field Empty.<action>Value will be changed to 'Missing'"; ;
                        var errorDetail = new DataColumnError
                        {
                            Pass = passNumber,
                            ColumnName = col.TargetColumn,
                            Message = errorMsg,
                            Severity = 1,
                            RecordsAffected = col.ExcludeDueToEmptyRequiredValue,
                            SortOrder = col.SortOrder
                        };
                        entryErrors.Add(errorDetail);
                    }

                    if (col.ExcludeDueToNonNumericRequiredValue > 0)
                    {
                        var errorDetail = new DataColumnError
                        {
                            Pass = passNumber,
                            ColumnName = col.TargetColumn,
                            Message = @"Required numeric value is not a valid number.<action>Value will be changed to 'Missing'",
                            Severity = 1,
                            RecordsAffected = col.ExcludeDueToNonNumericRequiredValue,
                            SortOrder = col.SortOrder
                        };
                        entryErrors.Add(errorDetail);
                    }

                    if (col.BothAgeAndAgedayNonzero > 0)
                    {
                        var errorDetail = new DataColumnError
                        {
                            Pass = passNumber,
                            ColumnName = col.TargetColumn,
                            Message = "Age is greater than zero.  Age in Days only applies for Age < 1.",
                            Severity = 2,
                            RecordsAffected = col.BothAgeAndAgedayNonzero,
                            SortOrder = col.SortOrder
                        };
                        entryErrors.Add(errorDetail);
                    }

                    // This entry is always labelled "Age" rather than the column's own
                    // TargetColumn.
                    if (col.ExclueDueToIncompatibleAgeAndMDCFlag > 0)
                    {
                        var errorDetail = new DataColumnError
                        {
                            Pass = passNumber,
                            ColumnName = "Age",
                            Message = @"Age less than 18 and MDC values not equal to 14.<action>Value will be changed to 'Missing'",
                            Severity = 1,
                            RecordsAffected = col.ExclueDueToIncompatibleAgeAndMDCFlag,
                            SortOrder = col.SortOrder
                        };
                        entryErrors.Add(errorDetail);
                    }

                    if (col.NullDueToNonNumericValue > 0)
                    {
                        var errorDetail = new DataColumnError
                        {
                            Pass = passNumber,
                            ColumnName = col.TargetColumn,
                            Message = "Numeric value is not a valid number.<action> Value will be changed to 'Missing'",
                            Severity = 2,
                            RecordsAffected = col.NullDueToNonNumericValue,
                            SortOrder = col.SortOrder
                        };
                        entryErrors.Add(errorDetail);
                    }
                    // Wording follows SetNullsToZero: with MinValue 0 and SetNullsToZero true the
                    // message reads "Value less than 0.<action>Value will be changed 0", otherwise
                    // it ends in 'Missing'.
                    if (col.NullDueToIntValueLessThanMin > 0)
                    {
                        var errorDetail = new DataColumnError();
                        if (col.SetNullsToZero)
                        {
                            errorDetail.Message = @"Value less than " + col.MinValue.ToString() + ".<action>Value will be changed 0";
                        }
                        else
                        {
                            errorDetail.Message = @"Value less than " + col.MinValue.ToString() + ".<action>Value will be changed to 'Missing'";
                        }
                        errorDetail.Pass = passNumber;
                        errorDetail.ColumnName = col.TargetColumn;
                        errorDetail.Severity = 2;
                        errorDetail.RecordsAffected = col.NullDueToIntValueLessThanMin;
                        errorDetail.SortOrder = col.SortOrder;
                        entryErrors.Add(errorDetail);
                    }
                    // For the drg column the counts come from msdrgColumn, a separate column
                    // object that ProcessRow fills only on rows whose drg_ver value is above 24;
                    // both entries take the drg column's SortOrder.
                    if (col.DatabaseColumn == "drg")
                    {
                        DataColumnError errorDetail = new DataColumnError();
                        errorDetail.ColumnName = col.TargetColumn;
                        string errorMsg = string.Empty;
                        if (msdrgColumn.NullDueToIntValueGreaterThanMax > 0)
                        {
                            if (msdrgColumn.SetNullsToZero)
                            {
                                errorMsg = @"MS-DRG value greater than " + msdrgColumn.MaxValue.ToString() + ".<action>Value will be changed 0";
                            }
                            else
                            {
                                errorMsg = @"MS-DRG value greater than " + msdrgColumn.MaxValue.ToString() + ".<action>Value will be changed to 'Missing'";
                            }
                            errorDetail.Pass = passNumber;
                            errorDetail.Severity = 2;
                            errorDetail.Message = errorMsg;
                            errorDetail.RecordsAffected = msdrgColumn.NullDueToIntValueGreaterThanMax;
                            errorDetail.SortOrder = col.SortOrder;
                            entryErrors.Add(errorDetail);
                        }
                        // A fresh object is needed because the previous one may already be in the
                        // list; reusing it would overwrite the MS-DRG entry instead of adding a
                        // second one.
                        if (msdrgColumn.ExcludeDueToUnassignedDRGValue > 0)
                        {
                            errorDetail = new DataColumnError();
                            errorDetail.ColumnName = col.TargetColumn;
                            errorMsg = @"Unassigned DRG value (DRG=999).<action>Value will be changed to 'Missing'";
                            errorDetail.Pass = passNumber;
                            errorDetail.Severity = 1;
                            errorDetail.Message = errorMsg;
                            errorDetail.RecordsAffected = msdrgColumn.ExcludeDueToUnassignedDRGValue;
                            errorDetail.SortOrder = col.SortOrder;
                            entryErrors.Add(errorDetail);
                        }
                    }
                    // On rows where drg_ver is 24 or less, or missing, drg values are
                    // range-checked against the drg column's own limits and counted here like any
                    // other integer column.
                    if (col.NullDueToIntValueGreaterThanMax > 0)
                    {
                        var errorDetail = new DataColumnError();
                        // A column headed DRGVER is reported as clamped: with MaxValue 40 the
                        // message ends "Value will be changed to 40", matching the drg_ver message
                        // logged in ProcessRow.
                        if (col.ColumnHeading == "DRGVER")
                        {
                            errorDetail.Message = @"Value greater than " + col.MaxValue.ToString() + $".<action>Value will be changed to {col.MaxValue}";
                        }
                        else if (col.SetNullsToZero)
                        {
                            errorDetail.Message = @"Value greater than " + col.MaxValue.ToString() + ".<action>Value will be changed 0";
                        }
                        else
                        {
                            errorDetail.Message = @"Value greater than " + col.MaxValue.ToString() + ".<action>Value will be changed to 'Missing'";
                        }
                        errorDetail.Pass = passNumber;
                        errorDetail.ColumnName = col.TargetColumn;
                        errorDetail.Severity = 2;
                        errorDetail.RecordsAffected = col.NullDueToIntValueGreaterThanMax;
                        errorDetail.SortOrder = col.SortOrder;
                        entryErrors.Add(errorDetail);
                    }
                    if (col.FoundDecimalInValue > 0)
                    {
                        var errorDetail = new DataColumnError
                        {
                            Pass = passNumber,
                            ColumnName = col.TargetColumn,
                            Message = "Value has decimal point and shouldn't",
                            Severity = 2,
                            RecordsAffected = col.FoundDecimalInValue,
                            SortOrder = col.SortOrder
                        };
                        entryErrors.Add(errorDetail);
                    }
                    // When the column has any ICD-10 format failure, the truncation count is not
                    // reported alone; it is subtracted from CountOfFailedICD10 instead, e.g. 10
                    // failures and 3 truncations leave a format entry of 7 rows.
                    if (col.TruncatedDueToDatalength > 0)
                    {
                        var errorDetail = new DataColumnError();
                        errorDetail.ColumnName = col.TargetColumn;
                        errorDetail.Severity = 2;
                        errorDetail.Pass = passNumber;
                        errorDetail.SortOrder = col.SortOrder;
                        if (col.FailedToMatchICD10 == false)
                        {
                            errorDetail.Message = "Value is longer than " + col.MaxStringLength.ToString() + " characters.<action>Extra characters will be truncated";
                            errorDetail.RecordsAffected = col.TruncatedDueToDatalength;
                            entryErrors.Add(errorDetail);
                        }
                        else { col.CountOfFailedICD10 = col.CountOfFailedICD10 - col.TruncatedDueToDatalength; }
                    }
                    // A short-string count is reported as its own entry.
                    if (col.StringLessThanMinLength > 0 && col.FailedToMatchICD10 == false)
                    {
                        // Like truncation, this entry is left out once the column has been flagged
                        // as failing the ICD-10 format.
                        var shortDetail = new DataColumnError
                        {
                            Pass = passNumber,
                            ColumnName = col.TargetColumn,
                            Severity = 2,
                            Message = "Invalid value.  Valid codes must be at least " + col.MinStringLength.ToString() + " characters",
                            RecordsAffected = col.StringLessThanMinLength,
                            SortOrder = col.SortOrder
                        };
                        entryErrors.Add(shortDetail);
                    }

                    if (col.CountOfNullWithNonNullPredecesssors > 0)
                    {
                        var errorDetail = new DataColumnError
                        {
                            Pass = passNumber,
                            ColumnName = col.TargetColumn,
                            Message = "Column has a value, but '" + columns[col.IndexOfOtherColumnToCheckOnNotNull].TargetColumn + "' column does not (warning)",
                            RecordsAffected = col.CountOfNullWithNonNullPredecesssors,
                            Severity = 3,
                            SortOrder = col.SortOrder
                        };
                    }

                    if (col.QuoteCharacterFoundInString > 0)
                    {
                        var errorDetail = new DataColumnError
                        {
                            Pass = passNumber,
                            ColumnName = col.TargetColumn,
                            Severity = 3,
                            Message = "Doublequote character (\") found in string.",
                            RecordsAffected = col.QuoteCharacterFoundInString,
                            SortOrder = col.SortOrder
                        };
                        entryErrors.Add(errorDetail);
                    }

                    // Reported only when the column had non-null values and, after the truncation
                    // subtraction above, at least one failure still remains.
                    if (col.FailedToMatchICD10 && col.HasSomeValues && col.CountOfFailedICD10 > 0)
                    {
                        var errorDetail = new DataColumnError
                        {
                            Pass = passNumber,
                            ColumnName = col.TargetColumn,
                            Severity = 3,
                            Message = "Format of the code does not match valid format. Please see Software instructions document for additional details.",
                            RecordsAffected = col.CountOfFailedICD10,
                            SortOrder = col.SortOrder
                        };
                        entryErrors.Add(errorDetail);
                    }

                    // Enum columns can add two Severity 0 entries from the mapping counters; the
                    // comparison with "ENUM" here is case-sensitive.
                    if (col.TargetType == @"ENUM")
                    {
                        if (col.NullDueToMapping > 0)
                        {
                            var errorDetail = new DataColumnError
                            {
                                Pass = passNumber,
                                ColumnName = col.TargetColumn,
                                Severity = 0,
                                Message = "Value mapped to null based on crosswalk(info)",
                                RecordsAffected = col.NullDueToMapping,
                                SortOrder = col.SortOrder
                            };
                            entryErrors.Add(errorDetail);
                        }

                        if (col.ExcludeDueToMapping > 0)
                        {
                            var errorDetail = new DataColumnError
                            {
                                Pass = passNumber,
                                ColumnName = col.TargetColumn,
                                Severity = 0,
                                Message = "Rows excluded because the value a crosswalk selection",
                                RecordsAffected = col.ExcludeDueToMapping,
                                SortOrder = col.SortOrder
                            };
                            entryErrors.Add(errorDetail);
                        }
                    }
                }
            }
            // emptyRowsRead is a counter from the base reader; it is reported as one row-level
            // entry and reset so a later call does not repeat it.
            if (emptyRowsRead > 0)
            {
                var errorDetail = new DataColumnError
                {
                    Pass = passNumber,
                    Severity = 0,
                    Message = "Empty rows skipped",
                    RecordsAffected = emptyRowsRead,
                    SortOrder = Global.MAXCOLS
                };
                entryErrors.Add(errorDetail);
                emptyRowsRead = 0;
            }

            return entryErrors;
        }
        /// <summary>
        /// Returns -1 when isRequired is true and -99 otherwise.
        /// </summary>
        public static int GetQiMappedId(bool isRequired)
        {
            if (isRequired) { return -1; }
            else { return -99; }
        }
        /// <summary>
        /// get all the enum value maps in one list
        /// </summary>
        private bool WriteEnumHistograms()
        {
            // Builds one StageValue per distinct value in each ENUM column's Mapping, plus one
            // entry with a null Value when the column had null cells; QiMappedId is the value
            // parsed as an integer, or -1.
            string column = string.Empty;
            string value = string.Empty;
            bool status = true;
            List<StageValue> stageValueList = new List<StageValue>();
            bool isEmergency = Global.FileUploadDataType == "Emergency";
            try
            {

                for (int i = 0; i < this.columns.Count; i++)
                    if (this.columns[i].TargetType == "ENUM")
                    {
                        DalvoVik.Database.Models.DatasetColumn columnStats = columns[i];
                        column = columns[i].TargetColumn;
                        // Example: Mapping {"1": 40, "M": 5} with 3 nulls gives (null, 3, -1),
                        // ("1", 40, 1) and ("M", 5, -1).
                        if (columnStats.NullValueCount > 0) // add null rows used for crosswalk
                        {
                            value = null;
                            stageValueList.Add(new StageValue()
                            {
                                TargetColumn = column,
                                Value = value,
                                NumberOfOccurences = columnStats.NullValueCount,
                                QiMappedId = -1
                            });
                        }
                        foreach (string entryKey in columnStats.Mapping.Keys)
                        {
                            value = entryKey;
                            int qiValue = -1;
                            // TryParse leaves qiValue at 0 on failure, which is why the result
                            // flag, not qiValue, decides between the parsed number and -1.
                            bool result = Int32.TryParse(value, out qiValue);
                            stageValueList.Add(new StageValue()
                            {
                                TargetColumn = column,
                                Value = value,
                                NumberOfOccurences = (int)columnStats.Mapping[entryKey],
                                QiMappedId = result ? qiValue : -1
                            });
                        }
                    }
                // The list is merged with stored crosswalk values only when a current mapping
                // exists and reports IsValid; it is passed by ref so the merge can replace it, and
                // the merge's result becomes the return status.
                Mapping dqr = Global.CurrentMapping;
                if (dqr != null && dqr.IsValid)
                    status = dqr.MergeValuesMapInWithDatabase(ref stageValueList);



                // Serialized after any merge, so the stored histogram reflects the merged list; if
                // anything above throws, nothing is stored and false is returned.
                _sessionConfig.AddOrUpdateConfig("Crosswalk Histogram", JsonConvert.SerializeObject(stageValueList, Newtonsoft.Json.Formatting.Indented));

            }
            catch (Exception e)
            {
                Logger.ShowError("", e, Global);
                _telemetryLogger.LogErrorTelemetry(e);
                status = false;
            }
            return status;
        }

        private void LogDataError(DalvoVik.Database.Models.DatasetColumn col, string errmsg, string? val)
        {
            // Both budgets must be positive, and each printed message spends one from each, so one
            // noisy column cannot use up the whole pass-wide budget past its own limit.
            if (totalErrorsToLog > 0 && col.numberOfErrorsToLog > 0)
            {
                totalErrorsToLog--;
                col.numberOfErrorsToLog--;
                // rowsRead, not the file row number, is printed: with a heading row, file row 2 is
                // logged as "Row 1", e.g. "Row 1, COLUMN Age, KEY 77.\t Not an integer: \"abc\"".
                Logger.ShowWarning("Row " + this.rowsRead.ToString() + ", COLUMN " + col.TargetColumn + (currentKey != null ? ", KEY " + currentKey : "") + ".\t " + errmsg + (val != null ? ": \"" + val + "\"" : ""), Global);
                // The notice is printed once, on the message that brings the global budget to
                // exactly zero; the check above then blocks any further warnings.
                if (totalErrorsToLog == 0) { Logger.Log(Global.options.MaxTotalErrorsToLog.ToString() + " errors/warnings have been printed.  Additional erorrs will not be logged.\n", Global); }
            }
        }
        /// <summary>
        /// process a row - given an array of values for a row, check for data errors and collect other crosswalk info
        /// </summary>
        /// <param name="row_number"></param>
        /// <param name="vals"></param>
        public override void ProcessRow(int row_number, string[]? vals, int numvals)
        {
            // Row 1 is skipped as a heading row when there is no current mapping or the mapping
            // says the first row holds headings; the return comes before rowsRead is incremented.
            if (Global.CurrentMapping == null || Global.CurrentMapping.firstRowIsColumnHeadings)
                if (row_number == 1)
                    return;
            try
            {
                rowsRead++;
                DalvoVik.Database.Models.DatasetColumn col;
                //Check for empty required columns - add to the empty row count
                if (missedRequiredColumns != null && missedRequiredColumns.Count > 0)
                {
                    // Every column in missedRequiredColumns counts as an empty required value on
                    // every row, whatever the row holds, and each one adds a fatal error.
                    for (int i = 0; i < missedRequiredColumns.Count; i++)
                    {
                        col = missedRequiredColumns[i];
                        col.ExcludeDueToEmptyRequiredValue++;
                        totalFatalErrors++;
                        LogDataError(col, "Missing or invalid required value", null); //val may be null as well, but we have already printed the "Row: xxxx" so we don't need to log a message for each column
                    }

                }

                // The date check runs only when both the year and quarter columns were located and
                // both cells are non-null and parse as integers: 2014 with any quarter counts,
                // 2015 Q3 counts, 2015 Q4 and 2016 do not.
                int year = -1, qrt = -1;
                bool isYearPo = false, isQrtPo = false;
                if (dyearColumn >= 0 && dqtrColumn >= 0)
                {
                    if (vals[dyearColumn] != null && vals[dqtrColumn] != null)
                    {
                        isYearPo = Int32.TryParse(vals[dyearColumn], out year);
                        isQrtPo = Int32.TryParse(vals[dqtrColumn], out qrt);
                    }
                }
                if (isYearPo && isQrtPo)
                {
                    if (year <= 2015)
                    {
                        if (year == 2015)
                        {
                            if (qrt < 4)
                            {
                                HasOutOfRange = true;
                                HasOutOfRangeCount++;
                            }
                        }
                        else
                        {
                            HasOutOfRange = true;
                            HasOutOfRangeCount++;
                        }
                    }
                }
                // A null drg cell adds to drgColumn's null-warning count even before the
                // per-column pass below.
                if (drgColumnNum >= 0)
                {
                    if (vals[drgColumnNum] == null)
                    {
                        drgColumn.CountOfOnNullWarnings++;
                    }
                }
                // drgverValue stays 0 when the column is absent or its cell does not parse, since
                // TryParse outputs 0 on failure; that routes drg values to the generic range
                // checks.
                int drgverValue = 0;
                if (drgverColumnNum >= 0)
                    Int32.TryParse(vals[drgverColumnNum], out drgverValue);

                // ColumnNumber is 1-based, hence the minus one when indexing the row's values.
                if (KeyColumn != null) currentKey = vals[KeyColumn.ColumnNumber - 1];
                else currentKey = null;
                int mdcNum = -1;
                // The first loop normalizes each mapped value, sets the per-row flags IsNull,
                // IsValidInteger and HasUnwantedDecimalPoint, and runs the type checks; the second
                // loop needs every column's flags already set for this row.
                for (int c = 0; c < this.columns.Count; c++)
                {
                    if (this.columns[c].HasMapping)
                    {
                        col = columns[c];

                        //set .IsNull bool
                        string val = null;
                        // The bounds test checks the same position, ColumnNumber - 1, that the
                        // value is read from. Whitespace-only cells are trimmed and treated as
                        // null.
                        if (col.ColumnNumber - 1 < vals.Length && vals[col.ColumnNumber - 1] != null)
                        {
                            // Cells are trimmed and empty results become null, e.g. " 42 " becomes
                            // "42" and "   " counts as null; a column number past the end of the
                            // row also counts as null.
                            string temp = vals[col.ColumnNumber - 1].Trim();
                            if (!temp.Equals(""))
                                val = temp;
                        }
                        columns[c].IsNull = val == null;

                        //validate integers
                        if ((col.TargetType == "INTEGER") && (val != null))
                        {
                            // IsValidInteger is only updated for non-null values; a stale value
                            // from an earlier row is harmless because the check in the second loop
                            // also requires the value to be non-null.
                            int valInt = 0;
                            col.IsValidInteger = Int32.TryParse(val, out valInt);
                            // A positive age-in-days is compared with the age cell on the same
                            // row: age 2 with ageday 30 is counted, age 0 with ageday 30 is not.
                            if (col.DatabaseColumn == "ageday" && valInt > 0)
                            {
                                var checkAge = columns.Find(c => c.DatabaseColumn == "age");
                                int age = 0;
                                checkAge.IsValidInteger = Int32.TryParse(vals[checkAge.ColumnNumber - 1], out age);
                                if (age > 0 && valInt > 0)
                                {
                                    col.BothAgeAndAgedayNonzero++;
                                }
                            }
                            if (col.DatabaseColumn == "age" && valInt > 0)
                            {
                                if (mdcNum != -1 && mdcNum != 14 && valInt < 18)
                                {
                                    col.ExclueDueToIncompatibleAgeAndMDCFlag++;
                                }
                            }
                            // When drg_ver is above 24, drg values are range-checked against
                            // msdrgColumn's limits and counted on msdrgColumn; a value that failed
                            // to parse leaves valInt at 0, which is what these comparisons then
                            // see.
                            if (col.DatabaseColumn == "drg" && drgverValue > 24)
                            {
                                if (valInt > msdrgColumn.MaxValue)
                                {
                                    msdrgColumn.NullDueToIntValueGreaterThanMax++;
                                    LogDataError(col, "Number value greater than the maximum allowed. (" + msdrgColumn.MaxValue.ToString() + ")" + (msdrgColumn.SetNullsToZero ? " Set to zero. " : " Changed to missing"), val);
                                }
                                if (valInt < msdrgColumn.MinValue)
                                {
                                    msdrgColumn.NullDueToIntValueLessThanMin++;
                                    LogDataError(col, "Number value less than the minimum allowed. (" + msdrgColumn.MinValue.ToString() + ")" + (msdrgColumn.SetNullsToZero ? " Set to zero. " : " Changed to missing"), val);
                                }
                                // 999 is counted as unassigned on its own, and also as over the
                                // maximum when msdrgColumn.MaxValue is below 999.
                                if (valInt == 999)
                                {
                                    msdrgColumn.ExcludeDueToUnassignedDRGValue++;
                                    LogDataError(col, "Unassigned DRG value (DRG=999)", null);
                                }
                            }
                            else
                            {
                                // drg_ver is only checked against its maximum, and its message
                                // says the value is clamped to MaxValue rather than cleared.
                                if (col.DatabaseColumn == "drg_ver")
                                {
                                    if (valInt > col.MaxValue)
                                    {
                                        col.NullDueToIntValueGreaterThanMax++;
                                        LogDataError(col, $"Number value greater than the maximum allowed. ({col.MaxValue}) Value will be changed to {col.MaxValue}", val);
                                    }
                                }
                                else if (col.ColumnHeading != "VisitLink")
                                {
                                    if (valInt > col.MaxValue)
                                    {
                                        col.NullDueToIntValueGreaterThanMax++;
                                        LogDataError(col, "Number value greater than the maximum allowed. (" + col.MaxValue.ToString() + ")" + (col.SetNullsToZero ? " Set to zero. " : " Changed to missing"), val);
                                    }
                                    if (valInt < col.MinValue)
                                    {
                                        col.NullDueToIntValueLessThanMin++;
                                        LogDataError(col, "Number value less than the minimum allowed. (" + col.MinValue.ToString() + ")" + (col.SetNullsToZero ? " Set to zero. " : " Changed to missing"), val);
                                    }
                                }
                            }
                        }

                        //validate string lengths
                        if (col.TargetType == "STRING" && val != null)
                        {
                            // Length checks are on the trimmed value: with MaxStringLength 7,
                            // "A0123456" (8 characters) adds one to TruncatedDueToDatalength.
                            int strlen = val.Length;
                            if (strlen > col.MaxStringLength)
                            {
                                col.TruncatedDueToDatalength++;
                                LogDataError(col, "String value too long (max for this column is " + col.MaxStringLength.ToString() + ")", val);
                            }
                            if (strlen < col.MinStringLength)
                            {
                                col.StringLessThanMinLength++;
                                LogDataError(col, "String value too short (min for this column is " + col.MinStringLength.ToString() + ")", val);
                            }
                        }

                        //validate quotes
                        if (val != null && val.Contains("\""))
                        {
                            col.QuoteCharacterFoundInString++;
                            LogDataError(col, "Value countains a double-qoute (\")", val);
                        }
                        // Recomputed on every row, so it reflects only the current value; the
                        // second loop turns it into a FoundDecimalInValue count.
                        col.HasUnwantedDecimalPoint = col.WarnOnDecimals && val != null && val.IndexOf('.') != -1;
                        // Any mapped column's ExpectLeadingZero is cleared on the first row that
                        // reaches this point, so later readers of the flag see false.
                        if (col.ExpectLeadingZero)
                        {
                            col.ExpectLeadingZero = false;
                        }
                        // Once a single value fails, FailedToMatchICD10 stays true for the rest of
                        // the pass, and WriteStats then folds truncation counts into the format
                        // count and drops the short-string entry.
                        if (col.IsICDCode)
                        {
                            if (val != null)
                            {
                                bool IsValid10Code = Validation.ColumnValidation.ValidateICD10Code(col, val);
                                if (!IsValid10Code)
                                {
                                    col.FailedToMatchICD10 = true;
                                    col.CountOfFailedICD10++;
                                    LogDataError(col, "Format of the code does not match valid format", val);
                                }
                            }
                        }
                        // Mapping is the value-to-frequency table the histogram is built from; the
                        // type comparison here ignores case.
                        if (string.Equals(col.TargetType, "ENUM", StringComparison.OrdinalIgnoreCase) && val != null)
                        {
                            //enum - first, check if we already have this value
                            if (col.Mapping.ContainsKey(val))
                            {
                                //we already got this value, increment the times we've seen the value
                                col.Mapping[val] = (int)col.Mapping[val] + 1;
                            }
                            else
                            {
                                //this is a new value.  Make sure we don't already have too many (the system limits the number of different values per variable)
                                if (col.NumValues < this.Global.maxValuesForEnumVariable)
                                {
                                    //add the new value into the map.  This is the mapping from string to frequency count
                                    col.Mapping.Add(val, 1);
                                    col.NumValues++;
                                    // Counts distinct enum values added across all columns in this
                                    // pass.
                                    totalEnumValues++;
                                }
                                else
                                {
                                    //too many different values, don't add it
                                }
                            }
                        }
                    }
                }


                //check for nulls:
                for (int k = 0; k < this.columns.Count; k++)
                {
                    if (this.columns[k].HasMapping)
                    {
                        col = columns[k];

                        // Nulls include blank cells; required columns add a fatal error, and
                        // columns with HasNullWarning add a warning.
                        if (col.IsNull)
                        {
                            col.NullValueCount++;
                            if (col.IsRequired)
                            {
                                col.ExcludeDueToEmptyRequiredValue++;
                                totalFatalErrors++;
                                LogDataError(col, "Missing or invalid required value", null); //val may be null as well, but we have already printed the "Row: xxxx" so we don't need to log a message for each column
                            }
                            if (col.HasNullWarning)
                            {
                                col.CountOfOnNullWarnings++;
                                totalWarnings++;
                            }
                        }
                        else if (!col.HasSomeValues)
                        {
                            col.HasSomeValues = true;
                        }


                        // A non-null INTEGER value that did not parse counts as a fatal error for
                        // required columns and as a nulled value otherwise; both add a data error.
                        if (string.Equals(col.TargetType, "INTEGER", StringComparison.OrdinalIgnoreCase) && !col.IsNull && !col.IsValidInteger)
                        {
                            if (col.IsRequired)
                            {
                                col.ExcludeDueToNonNumericRequiredValue++;
                                totalFatalErrors++;
                                totalDataErrors++;
                            }
                            else
                            {
                                col.NullDueToNonNumericValue++;
                                totalDataErrors++;
                            }
                            LogDataError(col, "Not an integer", vals[k]);
                        }

                        if (col.HasUnwantedDecimalPoint)
                        {
                            col.FoundDecimalInValue++;
                            totalDataErrors++;
                            LogDataError(col, "Unexpected decimal point in value", vals[k]);
                        }

                        // The other column's IsNull was set for this same row in the first loop,
                        // so a value here with a blank partner adds one warning.
                        if (!col.IsNull && col.CheckForNullWithNonNullPredecessor)
                            if (columns[col.IndexOfOtherColumnToCheckOnNotNull].IsNull)
                            {
                                col.CountOfNullWithNonNullPredecesssors++;
                                totalWarnings++; // dont count warnings?  It happens all the time!
                            }
                    }
                }

            }
            catch (Exception ex)
            {
                // Any exception stops the remaining checks for this row only; it is logged and
                // sent to telemetry and does not propagate out of ProcessRow.
                Logger.ShowError("Calling ProcessRow() in the check for errors screen", ex, Global);
                _telemetryLogger.LogErrorTelemetry(ex);
            }
        }
        int totalEnumValues = 0;   //ALL enum values we found
        /// <summary>
        /// Running totals for the pass: fatal errors from empty or non-numeric required values,
        /// data errors from non-integer and decimal values, and warnings from null warnings and
        /// blank partner columns.
        /// </summary>
        long totalFatalErrors = 0, totalDataErrors = 0, totalWarnings = 0;
    }
}
