using DalvoVik.Business.FileFormats;
using DalvoVik.Database.Models;
using DalvoVik.Models;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace DalvoVik.Business.FileImportProcess
{
    /// <summary>
    /// Base for the file import readers: subclasses supply CreateFileReader, ProcessFile and
    /// ProcessRow, and this class resolves the column mapping, the key columns and the per-column
    /// statistics.
    /// </summary>
    public class FileReader : QIReader
    {
        // The parent class of all FILE IMPORT PROCESSING Screens

        public SessionConfig _sessionConfig;
        public bool skipFirstRow = false;        // set to TRUE if the configuration option has been set to tell us to skip the first row in the input file
        public List<DatasetColumn> columns;
        public List<DatasetColumn> missedRequiredColumns;
        protected IEnumerable<DatasetColumn> datasetColumns;
        // These two ints index into the columns list to find the column number of these two special columns, which affect how we process the rows
        public int dyearColumn = -1; // denominator year
        public int dqtrColumn = -1; // denominator quarter
        public int drgColumnNum = -1;
        public int drgverColumnNum = -1;
        public int mdcColumnNum = -1;
        private Global Global;
        private readonly TelemetryLogger _telemetryLogger;

        // These hold the same information as the column numbers but in a dataset column format
        public DatasetColumn drgColumn = null;
        public DatasetColumn msdrgColumn = null;
        public DatasetColumn drgverColumn = null;
        public DatasetColumn mdcColumn = null;
        public DatasetColumn icdverColumn = null;
        protected DatasetColumn KeyColumn = null;
        protected DatasetColumn HospIdColumn = null;
        protected DatasetColumn AgeColumn = null;
        protected DatasetColumn AgeDayColumn = null;

        // Column utility counter functions
        protected int TotalRowsLoaded = 0;
        protected int rowsRead = 0;

        // While we're working on a file process, keep track of the look-ahead for a progress bar
        private long fileSizeKb = 0;  // the size of the file we're working on
        private long kbReadSoFar = 0;
        private long bytesReadSoFar = 0;   // how much of the file has been read so far (on a background thread)

        // Keep track of how many columns we get each line to see if all lines are parsed the same, or likely some aren't
        protected int[] rowsWithColCount = new int[Global.MAXCOLS + 1];
        protected int[] firstRowWithColCount = new int[Global.MAXCOLS + 1];

        // Flags to indicate some rows were truncated or the input file has too many single quotes
        public bool someRowsWereTruncated = false;
        public bool someRowsHasCommaValue = false;
        public int numberOfRowsTruncated = 0;
        public int emptyRowsRead = 0;

        public FileReader(SessionConfig sessionConfig, Global global, TelemetryLogger telemetryLogger)
        {
            _sessionConfig = sessionConfig;
            Global = global;
            _telemetryLogger = telemetryLogger;
        }

        private CFileReader reader = null;
        public CFileReader Reader
        {
            get { return reader; }
            private set { reader = value; }
        }

        public virtual void FinishWithFile()
        {
            // Do nothing
        }

        // This gets called when you're done with the columns, so you can tally the results
        internal List<DataColumnsStatistics> GetColumnStats(int passNumber)
        {
            List<DataColumnsStatistics> columnsStatistics = new List<DataColumnsStatistics>();
            // Only mapped columns get a statistics entry; unmapped columns are skipped even when
            // they are in the list.
            foreach (DatasetColumn dataColumn in columns)
            {
                if (dataColumn.HasMapping)
                {
                    DataColumnsStatistics columnStatistics = new DataColumnsStatistics();
                     
                    columnStatistics.Pass = passNumber;
                    columnStatistics.QiVariable = dataColumn.TargetColumn;
                    columnStatistics.NullRows = dataColumn.NullValueCount;
                    columnStatistics.SortOrder = dataColumn.SortOrder;

                    //Percentage in float is not working with mysql. so round to zero
                    if (rowsRead > 0)
                    {
                        columnStatistics.PercentNull = (float)Math.Round(100.0 * dataColumn.NullValueCount / rowsRead, 0);
                    }

                    // MaxValueRead still equal to MYMININT means no integer was read, so MaxVal
                    // stays unset instead of reporting the sentinel.
                    if (dataColumn.TargetType.Equals("INTEGER") && (!(dataColumn.MaxValueRead == DatasetColumn.MYMININT)))
                    {
                        columnStatistics.MaxVal = dataColumn.MaxValueRead;
                    }

                    // MinValueRead still equal to MYMAXINT means no integer was read, so MinVal
                    // stays unset.
                    if (dataColumn.TargetType.Equals("INTEGER") && (!(dataColumn.MinValueRead == DatasetColumn.MYMAXINT)))
                    {
                        columnStatistics.MinVal = dataColumn.MinValueRead;
                    }

                    // Counts rows with bad values in this column: exclusions, nulls and
                    // truncations added together. A row hit by two of these reasons is counted
                    // twice.
                    columnStatistics.TotalBadRows = dataColumn.ExcludeDueToEmptyRequiredValue +
                                                    dataColumn.ExcludeDueToMapping +
                                                    dataColumn.ExcludeDueToNonNumericRequiredValue +
                                                    dataColumn.NullDueToMapping +
                                                    dataColumn.NullDueToNoMapping +
                                                    dataColumn.NullDueToNonNumericValue +
                                                    dataColumn.TruncatedDueToDatalength;

                    columnsStatistics.Add(columnStatistics);
                }
            }

            return columnsStatistics;
        }

        // This gets called between passes to essentially "reset"
        internal void ClearColumnStats(DatasetColumn col)
        {
            col.BothAgeAndAgedayNonzero = 0;
            col.CountOfOnNullWarnings = 0;
            col.NullDueToIntValueGreaterThanMax = 0;
            col.NullDueToIntValueLessThanMin = 0;
            col.TruncatedDueToDatalength = 0;
            col.StringLessThanMinLength = 0;
            col.QuoteCharacterFoundInString = 0;
            col.CountOfFailedICD10 = 0;
            col.NumValues = 0;
            col.NullValueCount = 0;
            col.ExcludeDueToEmptyRequiredValue = 0;
            col.ExcludeDueToMapping = 0;
            col.ExcludeDueToNonNumericRequiredValue = 0;
            col.NullDueToNonNumericValue = 0;
            col.NullDueToMapping = 0;
            col.NullDueToNoMapping = 0;
            col.FoundDecimalInValue = 0;
            col.BothAgeAndAgedayNonzero = 0;
            col.ExclueDueToIncompatibleAgeAndMDCFlag = 0;
            rowsRead = 0;
        }

        /// <summary>
        /// Runs on a background thread; isNextEnable stays false until the import ends, but stays
        /// false if the file name is rejected because that return skips the final assignment.
        /// </summary>
        protected override void Run()
        {
            // This function gets called on a background thread to import the configured input file

            isNextEnable = false;
            if (Mapping.GetFileType(_sessionConfig.GetConfigValue("InputFile")) == FileType.Error)
            {
                Global.AddError("FileReaderScreen.Run() is exiting because the filename is invalid.");
                Logger.Log("FileReaderScreen.Run() is exiting because the filename is invalid.", Global);
                return;
            }

            // Kept in the field so CancelThreadProcess can reach it from another thread.
            reader = CreateFileReader(_sessionConfig);

            // copy these to local variables so other processes can set them up again and we don't interfere with the contents
            string fileName = _sessionConfig.GetConfigValue("InputFile");
            DateTime startTime = DateTime.Now;

            Logger.Log("    Starting import of file " + fileName, Global);

            // The completion line is only logged when ProcessFile succeeds; a failure logs nothing
            // here.
            bool bOK = ProcessFile(reader);

            TimeSpan elapsed = DateTime.Now - startTime;
            double elapsedSeconds = Math.Round(elapsed.TotalSeconds, 1);
            string elapsedText = string.Format("{0:0.0}", elapsedSeconds);

            if (bOK) Logger.Log("    Completed import of file " + fileName + " (" + elapsedText + "s)", Global);

            isNextEnable = true;
        }

        /// <summary>
        /// Subclasses override this to build the reader for their file format; the base returns
        /// null.
        /// </summary>
        protected virtual CFileReader CreateFileReader(SessionConfig sessionConfig)
        {
            // Do nothing
            return null;
        }

        protected virtual bool ProcessFile(CFileReader reader)
        {
            // Do nothing
            return false;
        }

        /// <summary>
        /// Stores the size for progress reporting before the subclass hook runs, so the hook can
        /// read it.
        /// </summary>
        public void StartProcessingFile(long kb)
        {
            fileSizeKb = kb;
            OnStartProcessingFile();
        }

        protected virtual void OnStartProcessingFile()
        {
            // Do nothing
        }

        // This is meant to be overridden on the subclasses
        public virtual void ProcessRow(int row_number, string[] vals, int numvals)
        {
            // Do nothing
        }

        /// <summary>
        /// The base reports no duplicates; subclasses check the header row.
        /// </summary>
        public virtual string[] CheckDuplicateInHeaderRow(string[] vals)
        {
            return new string[] { };
        }

        // CleanUp
        public string CancelThreadProcess()
        {
            if (reader != null)
                reader.Cancel();

            return "cancel";
        }

        internal List<DataMappingInputColumn> GetDataMappingInputColumns()
        {
            string MapInputVarList = _sessionConfig.GetConfigValue("MapInputVarList");
            // Returns null when the config value is missing or holds JSON null.
            List<DataMappingInputColumn> columns = JsonConvert.DeserializeObject<List<DataMappingInputColumn>>(MapInputVarList);
            return columns;
        }

        /// <summary>
        /// Resolves the key columns for the current data type. Any column that is not found causes
        /// a NullReferenceException, which is caught and logged, so the fields set before that
        /// point keep their new values and the rest keep their old ones.
        /// </summary>
        public void SetKeyColumnLocations()
        {
            try
            {
                if (Global.FileUploadDataType.Equals("Inpatient", StringComparison.Ordinal))
                {
                    drgColumn = Global.datasetColumnsDictionary[Global.FileUploadDataType].FirstOrDefault(dc => string.Equals(dc.TargetColumn, "diagnosis related group", StringComparison.OrdinalIgnoreCase));
                    msdrgColumn = Global.datasetColumnsDictionary[Global.FileUploadDataType].FirstOrDefault(dc => string.Equals(dc.TargetColumn, "ms drg", StringComparison.OrdinalIgnoreCase));
                    drgverColumn = Global.datasetColumnsDictionary[Global.FileUploadDataType].FirstOrDefault(dc => string.Equals(dc.TargetColumn, "drg version", StringComparison.OrdinalIgnoreCase));
                    // Always marks the DRG version column for null warnings, whether or not it is
                    // mapped.
                    drgverColumn.HasNullWarning = true;
                    mdcColumn = Global.datasetColumnsDictionary[Global.FileUploadDataType].FirstOrDefault(dc => string.Equals(dc.TargetColumn, "major diagnostic category", StringComparison.OrdinalIgnoreCase));
                    icdverColumn = Global.datasetColumnsDictionary[Global.FileUploadDataType].FirstOrDefault(dc => string.Equals(dc.TargetColumn, "icd ver", StringComparison.OrdinalIgnoreCase));
                    
                    // ColumnNumber is one-based, and unmapped columns hold -1, so they come out
                    // here as -2.
                    drgColumnNum = drgColumn.ColumnNumber - 1; // because the columns in Global start with Index 1
                    drgverColumnNum = drgverColumn.ColumnNumber - 1;
                    mdcColumnNum = mdcColumn.ColumnNumber - 1;
                }

                dyearColumn = Global.datasetColumnsDictionary[Global.FileUploadDataType].FirstOrDefault(dc => string.Equals(dc.TargetColumn, "discharge year", StringComparison.OrdinalIgnoreCase)).ColumnNumber - 1;
                dqtrColumn = Global.datasetColumnsDictionary[Global.FileUploadDataType].FirstOrDefault(dc => string.Equals(dc.TargetColumn, "discharge quarter", StringComparison.OrdinalIgnoreCase)).ColumnNumber - 1;
            }
            catch (Exception exc)
            {
                Logger.ShowError("Error setting key columns", exc, Global);
                _telemetryLogger.LogErrorTelemetry(exc);
            }
        }

        // This gets called between passes to essentially "reset"
        internal void ClearKeyColumn()
        {
            // Uses a case-insensitive match here, while SetKeyColumnLocations uses an ordinal one,
            // so different casings of "Inpatient" can reach this branch without msdrgColumn having
            // been set.
            if (Global.FileUploadDataType.Equals("Inpatient", StringComparison.OrdinalIgnoreCase))
            {
                msdrgColumn.ExcludeDueToUnassignedDRGValue = 0;
            }
        }

        /// <summary>
        /// Merges the dataset columns with the staged input mapping into columns, sorted by input
        /// column number, and records required columns that are not mapped. Returns false on any
        /// error or when there are no columns, and leaves the reason in Global.
        /// </summary>
        protected bool GetColumnsFromDatabase()
        {
            try
            {
                List<DataMappingInputColumn> stagedColumns = GetDataMappingInputColumns();
                // Stores the staged mapping back into the session config as JSON.
                _sessionConfig.AddOrUpdateConfig("StageColumns", JsonConvert.SerializeObject(stagedColumns));

                // Merge the two lists together, discharge column information and and input file column information
                // This list never exposes column names that don't exist in the input file which is processing.
                // It will only return those columns that have a mapping between the input file and the QI data dictionary

                List<DatasetColumn> tempCols = new List<DatasetColumn>();

                IEnumerator<DatasetColumn> columnEnumerator = Global.datasetColumnsDictionary[Global.FileUploadDataType].GetEnumerator();

                while (columnEnumerator.MoveNext())
                {
                    DatasetColumn dsc = columnEnumerator.Current;
                    // Matched on the QI variable name; if a name appears more than once, the first
                    // staged entry wins.
                    DataMappingInputColumn inc = (from sc in stagedColumns where sc.QiVariableName == dsc.TargetColumn select sc).FirstOrDefault();

                    if (inc != null)
                    {
                        // This writes onto the shared dataset column objects in Global, so the
                        // values persist after this import.
                        dsc.ColumnNumber = inc.ColumnNumber;
                        dsc.ColumnHeading = inc.ColumnName;  // Possibly overwritten in FileMapApt.Initialize
                        dsc.IsRequired = inc.IsRequired; // The required setting can be changed when mapping events to the input file
                    }
                    else
                    {
                        // If not found in the staged columns mapping, this dataset column cannot be mapped to the input file
                        dsc.ColumnNumber = -1;
                    }

                    // A column needs both an input position and a database column to count as
                    // mapped.
                    dsc.HasMapping = dsc.ColumnNumber != -1 && dsc.DatabaseColumn != null;

                    // These are provided by the file reader so that row processing can keep track
                    // of what they are and where they belong in the DatasetRow object.
                    if (dsc.DatabaseTable.Equals("discharge_procedures") && dsc.DatabaseColumn.Equals("prday")) dsc.PrDayNum = dsc.DatabaseNumber;
                    if (dsc.DatabaseTable.Equals("discharge_procedures") && dsc.DatabaseColumn.Equals("code")) dsc.PrNum = dsc.DatabaseNumber;
                    if (dsc.DatabaseTable.Equals("discharge_diagnoses") && dsc.DatabaseColumn.Equals("code")) dsc.DxNum = dsc.DatabaseNumber;
                    if (dsc.DatabaseTable.Equals("discharge_diagnoses") && dsc.DatabaseColumn.Equals("poa")) dsc.DxPOANum = dsc.DatabaseNumber;

                    if (dsc.DatabaseTable.Equals("discharge_procedures") && dsc.DatabaseColumn.Equals("code") ||
                        (dsc.DatabaseTable.Equals("discharge_diagnoses") && dsc.DatabaseColumn.Equals("code")))
                    {
                        dsc.IsICDCode = true;
                        // Resets the ICD match flag for every column so a failure from an earlier
                        // run doesn't carry over.
                        dsc.FailedToMatchICD10 = false;
                    }
                    else
                    {
                        dsc.IsICDCode = false;
                        dsc.FailedToMatchICD10 = false;
                    }

                    if (dsc.TargetType == "ENUM")
                    {
                        // Each run starts with an empty value map for enum columns.
                        dsc.Mapping = new Hashtable(100);
                    }

                    if (dsc.ColumnNumber != -1)
                    {
                        tempCols.Add(dsc);
                    }
                }

                // We need to re-add back in some special columns (like FACILITY_ID) that do not exist in the staged data column mapping
                foreach (DataMappingInputColumn sc in stagedColumns)
                {
                    IEnumerable<DatasetColumn> found = from x in Global.datasetColumnsDictionary[Global.FileUploadDataType]
                                                       where x.TargetColumn == sc.QiVariableName
                                                       select x;

                    if (!found.Any())
                    {
                        tempCols.Add(new DatasetColumn
                        {
                            TargetColumn = sc.QiVariableName,
                            IsRequired = sc.IsRequired,
                            PairedNullCheck = sc.PairedNullCheck,
                            ColumnNumber = sc.ColumnNumber,
                            ColumnHeading = sc.ColumnName
                        });
                    }
                }

                // Sort the recordset
                tempCols = (from x in tempCols orderby x.ColumnNumber select x).ToList();

                if (!Global.datasetColumnsDictionary[Global.FileUploadDataType].Any())
                {
                    Global.SetError("There were no dataset columns.");
                    Logger.Log("    There were no dataset columns.", Global);
                    return false;
                }

                if (tempCols.Count == 0)
                {
                    Global.SetError("There were no columns in the input file table");
                    Logger.Log("    There were no columns in the input file table", Global);
                    return false;
                }

                // Find the special columns: KEY, Hospital ID, Age and Age in Days
                KeyColumn = Global.datasetColumnsDictionary[Global.FileUploadDataType].FirstOrDefault(dc => string.Equals(dc.TargetColumn, "Key", StringComparison.OrdinalIgnoreCase));
                HospIdColumn = Global.datasetColumnsDictionary[Global.FileUploadDataType].FirstOrDefault(dc => string.Equals(dc.TargetColumn, "Hospital ID", StringComparison.OrdinalIgnoreCase));
                AgeColumn = Global.datasetColumnsDictionary[Global.FileUploadDataType].FirstOrDefault(dc => string.Equals(dc.TargetColumn, "Age", StringComparison.OrdinalIgnoreCase));
                AgeDayColumn = Global.datasetColumnsDictionary[Global.FileUploadDataType].FirstOrDefault(dc => string.Equals(dc.TargetColumn, "Age in Days", StringComparison.OrdinalIgnoreCase));

                if (KeyColumn != null)
                {
                    // A ColumnNumber of zero or less means the column is not in the input, so it
                    // is treated as absent.
                    if (KeyColumn.ColumnNumber > 0)
                    {
                        Logger.Log("    KEY column number = " + KeyColumn.ColumnNumber, Global);
                    }
                    else
                    {
                        Logger.Log("    KEY column not found", Global);
                        KeyColumn = null;
                    }
                }

                if (HospIdColumn != null)
                {
                    if (HospIdColumn.ColumnNumber > 0)
                    {
                        Logger.Log("    Hospital ID column number = " + HospIdColumn.ColumnNumber, Global);
                    }
                    else
                    {
                        Logger.Log("    Hospital ID column not found", Global);
                        HospIdColumn = null;
                    }
                }

                // Don't remove this code. this will retun the datacolumn list and used pair check while parsing the file.
                foreach (DataMappingInputColumn sc in stagedColumns)
                {
                    // Matches on the input column name here, not the QI variable name as above, so
                    // the paired check is only copied when the two names are the same.
                    DatasetColumn matchingColumn = (from dsc in Global.datasetColumnsDictionary[Global.FileUploadDataType] where sc.ColumnName == dsc.TargetColumn select dsc).FirstOrDefault();
                    if (matchingColumn != null)
                    {
                        matchingColumn.PairedNullCheck = sc.PairedNullCheck;
                    }
                }

                columns = new List<DatasetColumn>();

                for (int i = 0; i < tempCols.Count; i++)
                {
                    columns.Add(tempCols[i]);

                    // Only logs a mismatch; a gap or a duplicate in the input numbering shifts
                    // every later column, and processing still goes on.
                    if (i != columns[i].ColumnNumber - 1) Logger.ShowError("The column numbers don't match: " + i.ToString() + ", " + (columns[i].ColumnNumber - 1).ToString() + " (" + columns[i].TargetColumn + ")", Global);
                }

                foreach (DatasetColumn sc in columns)
                {
                    if (sc.PairedNullCheck != null)
                    {
                        if (sc.PairedNullCheck != "")
                        {
                            if ((from dsc in Global.datasetColumnsDictionary[Global.FileUploadDataType] where dsc.TargetColumn == sc.PairedNullCheck select dsc).Count() == 0)
                            {
                                Logger.ShowError("Column '" + sc.TargetColumn + "' references undefined paired column '" + sc.PairedNullCheck, Global);
                            }
                            else
                            {
                                DatasetColumn pairedMapping = (from dsc in Global.datasetColumnsDictionary[Global.FileUploadDataType] where dsc.TargetColumn == sc.PairedNullCheck select dsc).FirstOrDefault();

                                // The paired column has to lie inside the staged input range, 1 to
                                // stagedColumns.Count, before its zero-based index is stored.
                                if (pairedMapping.ColumnNumber < 1 || pairedMapping.ColumnNumber > stagedColumns.Count)
                                {
                                    Logger.ShowError("There is no input for column " + pairedMapping.TargetColumn + " that is paired to " + sc.TargetColumn, Global);
                                }
                                else
                                {
                                    sc.IndexOfOtherColumnToCheckOnNotNull = pairedMapping.ColumnNumber - 1;
                                    sc.CheckForNullWithNonNullPredecessor = true;
                                }
                            }
                        }
                    }
                }

                // Check for required columns that clients haven't mapped
                if (missedRequiredColumns != null)
                {
                    missedRequiredColumns.Clear();
                }

                // Required columns that are listed but unmapped, plus required dataset columns
                // that never appear in the merged list; Union drops the ones found in both.
                List<DatasetColumn> missedRequiredDsColumns = columns.Where(c => c.IsRequired == true && c.HasMapping == false).ToList()
                                                             .Union(Global.datasetColumnsDictionary[Global.FileUploadDataType].Where(col => col.IsRequired == true && !columns.Any(sCol => sCol.TargetColumn == col.TargetColumn)).ToList()).ToList();

                if (missedRequiredDsColumns.Count > 0)
                {
                    if (missedRequiredColumns == null)
                    {
                        missedRequiredColumns = new List<DatasetColumn>();
                    }

                    foreach (DatasetColumn missedRequiredColumn in missedRequiredDsColumns)
                    {
                        // Clones are stored so later changes to the shared columns don't change
                        // this list.
                        missedRequiredColumns.Add(Global.CloneDataColumn(missedRequiredColumn));
                    }
                }
            }
            catch (Exception exc)
            {
                Global.SetError(exc);
                Logger.ShowError("", exc, Global);
                _telemetryLogger.LogErrorTelemetry(exc);
                return false;
            }
            return true;
        }
    }
}
