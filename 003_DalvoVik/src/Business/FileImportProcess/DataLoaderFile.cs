/*
 * Checks and profiles a delimited input file during a data import, counting per column and per row
 * why values were blanked, clipped or rejected, and writing those counts out as error and
 * statistics files. ProcessFile drives the run: it reads the column names, calls PrepareToReadFile
 * to load column mappings and crosswalks, then loops over the file, whose rows are handled by
 * ProcessRow. Each row is checked for ICD date range and required columns, then each mapped value
 * by target type; only after that are column min, max and null statistics gathered. All counters
 * live on the shared DatasetColumn objects and on _progress, which OnStartProcessingFile replaces
 * at the start of each file. FinishWithFile turns the counters into report rows, writes them, and
 * clears the column counters for the next pass.
 */
using DalvoVik.Business.FileImportProcess.FileFormats;
using DalvoVik.Database.Models;
using Newtonsoft.Json;
using DalvoVik.Models;
using DalvoVik.Repositories;
using DalvoVik.Validation;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace DalvoVik.Business.FileImportProcess
{
		public class DataLoaderFile : FileReader
		{
				/// <summary>
				/// Used to save file-level settings, such as the report file paths and the append
				/// row counts, so they can be read back later.
				/// </summary>
				private QiOptionsRepository _qiOptionsRepository;

				/// <summary>
				/// Counts rows parsed, accepted, rejected and flagged. The instance passed to the
				/// constructor is replaced by a fresh one in OnStartProcessingFile, so counts
				/// always start at zero for each file.
				/// </summary>
				public DataLoaderProgress _progress;
				/// <summary>
				/// Not set in the constructor; OnStartProcessingFile builds it. SetIcdVersion and
				/// ProcessRowForDataLoaderStatistics read its column indexes, so it must exist
				/// before any row arrives.
				/// </summary>
				protected DataLoaderConfiguration _config;
				

				/// <summary>
				/// ProcessRow sets showWarning once no more than 210 rows have been processed but
				/// more than dataWarningThreshold_FailedRows of them were rejected.
				/// </summary>
				private const int dataWarningThreshold_RowsRead = 210;
				private int dataWarningThreshold_FailedRows = 10;
				private bool showWarning = false;

				/// <summary>
				/// Holds either the HTML error text built when ProcessFile fails or the warning
				/// message taken from dataLoadResult.
				/// </summary>
				private string dataLoadError = string.Empty;

				private QIBase dataLoadResult;
				private Global Global;

				private readonly TelemetryLogger _telemetryLogger;
				/// <summary>
				/// _config is left unset here and the progress object given here is later replaced
				/// by OnStartProcessingFile, so only the repositories, logger and Global carry over
				/// from construction.
				/// </summary>
				public DataLoaderFile(SessionConfig sessionConfig, DataLoaderProgress progress, Microsoft.Extensions.Configuration.IConfiguration configuration, Global global, DataTypeSettingRepository dataTypeSettingRepository, QiOptionsRepository qiOptionsRepository, TelemetryLogger telemetryLogger) : base(sessionConfig, global, telemetryLogger)
				{
						_sessionConfig = sessionConfig;
						_progress = progress;
						this.Global = global;
						dataLoadResult = new QIBase();
						_qiOptionsRepository = qiOptionsRepository;
						_telemetryLogger = telemetryLogger;
				}

				// calls or abstracts creation of a reader for a particular input file format
				protected override DalvoVik.Business.FileFormats.CFileReader CreateFileReader(SessionConfig sessionConfig)
				{
						// The reader type is chosen from the extension or type that
						// Mapping.GetFileType finds for the configured input file name.
						string fileName = sessionConfig.GetConfigValue("InputFile");
						switch (Mapping.GetFileType(fileName))
						{
								// CSV is the only format handled; any other file type yields a
								// null reader.
								case FileType.CSV:
										// ReadCSV receives this loader as well as the session
										// config, the file name and Global.
										return new ReadCSV(sessionConfig, this, fileName, Global);
								default:
										return null;
						}
				}

				// calls or abstracts the loop through the file
				protected override bool ProcessFile(DalvoVik.Business.FileFormats.CFileReader reader)
				{
						// The order inside the try matters: column names must be read before
						// PrepareToReadFile can build the column list and mappings, and both must
						// be done before rows are looped over.
						try
						{
								// Reset before the loop; ProcessMappedValues sets it again when a
								// row contains a mapped Major Diagnostic Category column.
								Global.IsMDCMapped = false;
								// read column names
								reader.ReadColumnNamesFromFile();

								// prepare any file-type specific stuff for ReadFile
								this.PrepareToReadFile();

								// now read through the file
								reader.LoopThroughFile();

								// Summarises the run into a result code and message, which are
								// checked below for a warning.
								dataLoadResult.ProcessResults(Global);
								// The setting holds a JSON list of earlier append steps, each with
								// a RowCount; the last entry's count is recalculated from this
								// run's accepted rows.
								var previousAppendConfigsString = _sessionConfig.GetConfigValue("PreviousAppendConfigs");
								if (previousAppendConfigsString != null)
								{
										var previousAppendConfigs = JsonConvert.DeserializeObject<List<PreviousAppendConfig>>(previousAppendConfigsString) ?? new List<PreviousAppendConfig>();
										var lastAppendConfig = previousAppendConfigs.LastOrDefault();
										if (lastAppendConfig != null)
										{
												// The sum includes the last entry's own old
												// RowCount. Example: entries with counts 100 and 50
												// and 180 accepted rows give a sum of 150, so the
												// last entry becomes 180 - 150 = 30; with only 120
												// accepted it would be clamped to 0.
												var rowsActuallyWritten = previousAppendConfigs.Sum(x => x.RowCount);
												lastAppendConfig.RowCount = Math.Max((_progress?.InputRowsAccepted ?? 0) - rowsActuallyWritten, 0);
												previousAppendConfigsString = JsonConvert.SerializeObject(previousAppendConfigs);
												// The same JSON is stored under two config keys and
												// also saved at file level through the repository.
												_sessionConfig.AddOrUpdateConfig("PreviousAppendConfigs", previousAppendConfigsString);
												_sessionConfig.AddOrUpdateConfig("LastPreviousAppendConfigs", previousAppendConfigsString);
												// save this for later
												_qiOptionsRepository.SaveFileLevel("PreviousAppendConfigs", previousAppendConfigsString, Global);
										}
								}

								// A warning does not fail the load; its message is kept in
								// dataLoadError and the method still returns true.
								if (dataLoadResult.ResultCode == EResultCode.Warning)
								{
										dataLoadError = dataLoadResult.Message;
								}
								return true;
						}
						catch (Exception e)
						{
								// The HTML text keeps the exception message for display, while the
								// plain text and the exception itself go to the log and telemetry.
								string errormessage = $@"
                <p>
                  An unexpected error occurred while processing the input file. The import process has been aborted. 
                  Review the session log for more information.
                </p>
                <p>
                  Additional information: 
                  <blockquote>
                    {e.Message}
                  </blockquote>
                </p>";
								Logger.ShowError("An unexpected error occurred while processing the input file. The import process has been aborted. Review the session log for more information.", e, Global);
								_telemetryLogger.LogErrorTelemetry(e);
								dataLoadError = errormessage;
								// Returning false marks the load as failed; the exception is not
								// rethrown.
								return false;
						}
						finally
						{
								// Cleaning up here.
								GC.Collect();
						}
				}
				// abstracts the method to process a row from the file
				public override void ProcessRow(int row_number, string[] vals, int numvals)
				{
						// Row 1 is taken as the heading line and skipped when no mapping is
						// current or the mapping says the first row holds column headings.
						if ((Global.CurrentMapping == null || Global.CurrentMapping.firstRowIsColumnHeadings) && row_number == 1)
								return;
						try
						{
								// The flag is only ever switched on; once set, later rows leave it
								// set.
								if (_progress.InputRowsProcessed <= dataWarningThreshold_RowsRead && _progress.InputRowsRejected > dataWarningThreshold_FailedRows && !showWarning)
								{
										showWarning = true;
								}

								rowsRead++;
								_progress.InputRowsParsed++;

								// When the reader reports truncated rows, the too-many-values
								// count is overwritten with its total, and the length check below
								// can still add one more for this row.
								if (someRowsWereTruncated)
								{
										_progress.InputRowsWithTooManyValues = numberOfRowsTruncated;
								}

								// Example: with 10 columns, a row of 8 values adds one to the
								// too-few count and a row of 12 adds one to the too-many count;
								// neither case rejects the row here.
								if (vals.Length != columns.Count)
								{
										if (vals.Length < columns.Count)
										{
												_progress.InputRowsWithTooFewValues++;
										}
										else
										{
												_progress.InputRowsWithTooManyValues++;
										}
								}

								// ToArray gives the row its own copy of the values, so the
								// blanking and clamping done by ProcessMappedValueOfTypeInt change
								// the copy and not the reader's array.
								var row = new DataLoaderRow(row_number, vals.ToArray());

								// Errors must run first: the statistics pass then sees values
								// already blanked to an empty string, which fail its integer parse
								// and so leave min and max alone.
								ProcessRowForDataLoaderErrors(row);
								ProcessRowForDataLoaderStatistics(row);
						}
						catch (Exception ex)
						{
								// A failing row is logged and skipped; the exception does not stop
								// the loop over the file.
								Logger.ShowError("", ex, Global);
								_telemetryLogger.LogErrorTelemetry(ex);
						}
				}

				/// <summary>
				/// Collects null counts and the observed integer range for each mapped column,
				/// using the values as left by the error checks.
				/// </summary>
				protected void ProcessRowForDataLoaderStatistics(DataLoaderRow row)
				{
						//process the data for Data Column statistics

						var loadedcolumns = columns.Where(c => c.HasMapping);
						foreach (var loadedcolumn in loadedcolumns)
						{
								// ColumnNumber is 1-based; a column beyond the end of a short row
								// counts as null.
								var val = loadedcolumn.ColumnNumber - 1 < row.Values.Length ? row.Values[loadedcolumn.ColumnNumber - 1] : null;
								// Only a real null counts here; an empty string left by blanking
								// is not counted as null.
								if (val == null)
								{
										//DRG can be blank when the MS-DRG column has a value
										if (!(loadedcolumn.TargetColumn == "Diagnosis Related Group" && _config.MsdrgColumnInfo.ColumnNumber - 1 < row.Values.Length && row.Values[_config.MsdrgColumnInfo.ColumnNumber - 1] != null))
												loadedcolumn.NullValueCount++;
								}
								else if (loadedcolumn.TargetType == "INTEGER")
								{
										int num;
										// Values that do not parse, including blanked ones, do not
										// change the range.
										if (int.TryParse(val.ToString(), out num))
										{
												if (num > loadedcolumn.MaxValueRead)
														loadedcolumn.MaxValueRead = num;
												if (num < loadedcolumn.MinValueRead)
														loadedcolumn.MinValueRead = num;
										}
								}
						}
				}

				/// <summary>
				/// Runs the three checks in a fixed order; any of them may abort the row, and all
				/// three always run so that every column counter is updated even for rows already
				/// aborted.
				/// </summary>
				protected void ProcessRowForDataLoaderErrors(DataLoaderRow row)
				{
						SetIcdVersion(row);
						ProcessMissedRequiredCol(row);
						ProcessMappedValues(row);

						// Each processed row lands in exactly one of accepted or rejected, so the
						// two always add up to InputRowsProcessed.
						if (row.IsAborted)
						{
								_progress.InputRowsRejected++;
						}
						else
						{
								_progress.InputRowsAccepted++;
						}
						_progress.InputRowsProcessed++;
				}

				/// <summary>
				/// Aborts rows that lack the year and quarter columns and counts, without aborting,
				/// rows dated before the fourth quarter of 2015.
				/// </summary>
				private void SetIcdVersion(DataLoaderRow row)
				{
						int year = -1;
						int qtr = -1;
						bool isValidYear = false;
						bool isValidQtr = false;

						//avoid index out of bound (required for DQTR and DYEAR and mus map some column)
						if (!(_config.DYearColumnIndex >= 0 && _config.DQtrColumnIndex >= 0) || row.Values.Length <= Math.Max(_config.DYearColumnIndex, _config.DQtrColumnIndex))
						{
								// The post-increment is zero only for the first such row, so the
								// error is shown once per file while the count keeps growing.
								if (_progress.InputRowsWithoutRequiredFields++ == 0)
								{
										Logger.ShowError("Missing Required Columns, Please check the mapping setup.", Global);
								}
								row.Abort();
						}
						else
						{
								//not abort required row yet when one of year and qtr is null. only count it.
								if (_config.DYearColumnIndex >= 0 && _config.DQtrColumnIndex >= 0 &&
								row.Values[_config.DYearColumnIndex] != null && row.Values[_config.DQtrColumnIndex] != null)
								{
										isValidYear = int.TryParse(row.Values[_config.DYearColumnIndex], out year);
										isValidQtr = int.TryParse(row.Values[_config.DQtrColumnIndex], out qtr);
								}

								if ((isValidYear && isValidQtr))
								{
										// Example: year 2015 with quarter 4, or any year from
										// 2016, passes; 2015 with quarter 3, or 2014 with any
										// quarter, adds one to InputRowsICD10OutOfRange.
										if ((year == 2015 && qtr >= 4) || year > 2015)
										{
												//ICD10
										}
										else
										{
												_progress.InputRowsICD10OutOfRange++;
										}
								}
						}
				}

				/// <summary>
				/// A required column missing from the file makes every row fail: each such column
				/// gains one exclusion per row, and the row is aborted.
				/// </summary>
				private void ProcessMissedRequiredCol(DataLoaderRow row)
				{
						if (missedRequiredColumns != null && missedRequiredColumns.Count > 0)
						{
								for (int i = 0; i < missedRequiredColumns.Count; i++)
								{
										DatasetColumn currcol = missedRequiredColumns[i];
										currcol.ExcludeDueToEmptyRequiredValue++;
								}
								row.Abort();
						}
				}

				/// <summary>
				/// Checks each mapped value of the row against its column rules, updating that
				/// column's counters and aborting the row where a required value fails.
				/// </summary>
				private void ProcessMappedValues(DataLoaderRow row)
				{
						//data can be combined from POA and diagnoses which -1 may shift outside of columns bounds. 
						try
						{
								// MDCPosition stays 0, so the check below adds to
								// MDCMissingRecords only at i == 0 for a row aborted before this
								// method ran.
								int MDCPosition = 0;
								// The loop does not stop when the row is aborted, so later columns
								// still collect their counts for that row.
								for (int i = 0; i < columns.Count; i++)
								{
										if (row.IsAborted)
										{
												// if the row is aborted for a missing element in the loop, we need to add any mapped variables not yet encountered
												if (i <= MDCPosition)
														Global.MDCMissingRecords++;
										}

										DatasetColumn col = columns[i];

										if (!col.HasMapping)
												continue;

										//these string balues are the dis-combined POA procedures and diagnoses from json string
										//any string for POA will start with a number
										if (col.DxPOANum > 0)
												continue;

										// ColumnNumber is 1-based while the values array is
										// 0-based.
										int indexOfValuesArray = col.ColumnNumber - 1;

										if (col.TargetColumn == "Major Diagnostic Category")
										{
												Global.IsMDCMapped = true;
										}

										string val = null;

										// A null or zero-length value stays null; a value of only
										// spaces passes this test and becomes an empty string
										// after Trim, so it reaches the type checks instead of the
										// null path.
										if (row.Values != null && indexOfValuesArray < row.Values.Length && row.Values[indexOfValuesArray] != null && row.Values[indexOfValuesArray].Length > 0)
										{
												val = row.Values[indexOfValuesArray].Trim();
										}

										// When the crosswalk has an entry for blank input, which
										// GetMappingForColumn stores under -NULL-, a missing value
										// is looked up as that key instead of treated as empty.
										if (val == null && col.Mapping != null && col.Mapping.ContainsKey("-NULL-"))
												val = "-NULL-";

										// check for empty value in input value
										if (val == null)
										{
												if (col.TargetColumn == "Major Diagnostic Category")
												{
														Global.MDCMissingRecords++;
														Global.IsMDCMapped = true;
												}

												if (col.IsRequired)
												{
														col.ExcludeDueToEmptyRequiredValue++;
														row.Abort();
												}
												continue;
										}
										else if (!col.HasSomeValues)
										{
												col.HasSomeValues = true;
										}

										// Counts a dot anywhere in the value, whatever the column
										// type.
										if (col.WarnOnDecimals)
												if (val.IndexOf('.') > -1)
														col.FoundDecimalInValue++;

										// Unknown target types are not checked beyond the steps
										// above.
										switch (col.TargetType)
										{
												case "STRING":
														ProcessMappedValueOfTypeString(row, col, val);
														break;
												case "DATE":
														ProcessMappedValueOfTypeDate(row, col, val);
														break;
												case "INTEGER":
														ProcessMappedValueOfTypeInt(row, col, val);
														break;
												case "ENUM":
														// Marks the column so GetErrorStats reports its
														// crosswalk counts.
														col.IsEnumType = true;
														ProcessMappedValueOfTypeEnum(row, col, val);
														break;
												default:
														break;
										}
								}

						}
						catch (Exception ex)
						{
								Logger.ShowError("", ex, Global);
								_telemetryLogger.LogErrorTelemetry(ex);
						}
				}

				/// <summary>
				/// Counts ICD format failures, over-long, too-short and quoted strings; it aborts
				/// nothing and does not change the row.
				/// </summary>
				private void ProcessMappedValueOfTypeString(DataLoaderRow row, DatasetColumn col, string val)
				{
						if (col.IsICDCode && val != null)
						{
								// Only a flag and a counter are set on failure; the row is still
								// accepted.
								bool icdIsValid = ColumnValidation.ValidateICD10Code(col, val);
								if (!icdIsValid)
								{
										col.FailedToMatchICD10 = true;
										col.CountOfFailedICD10++;
								}
						}

						if (val != null &&
														col.MaxStringLength > 0 &&
														val.Length > col.MaxStringLength)
						{
								col.TruncatedDueToDatalength++;
								// Only the local copy is shortened, so the minimum-length and
								// quote checks below see the clipped value while the row keeps the
								// full text.
								val = val.Substring(0, col.MaxStringLength);
						}

						if (val != null && val.Length < col.MinStringLength)
								col.StringLessThanMinLength++;

						if (val != null && val.Contains('\"'))
								col.QuoteCharacterFoundInString++;
				}

				/// <summary>
				/// Handling date format types
				/// </summary>
				/// <param name="col"></param>
				/// <param name="val"></param>
				private void ProcessMappedValueOfTypeDate(DataLoaderRow row, DatasetColumn col, string val)
				{
						// try to parse the date here
						DateTime dt;
						// DateTime.TryParse uses the current culture, so the same text can pass or
						// fail depending on where the process runs.
						bool dateIsValid = DateTime.TryParse(val, out dt);
						if (!dateIsValid)
						{
								// A bad date aborts the row only in a required column; otherwise
								// it is only counted.
								if (col.IsRequired)
								{
										col.ExcludeDueToDateFormat++;
										row.Abort();
								}
								else
										col.NullDueToDateFormat++;
						}
				}

				/// <summary>
				/// Handling int format types
				/// </summary>
				/// <param name="row"></param>
				/// <param name="col"></param>
				/// <param name="val"></param>
				private void ProcessMappedValueOfTypeInt(DataLoaderRow row, DatasetColumn col, string val)
				{
						// try to convert to an int here
						int foo;
						// Empty strings and values too large for an int fail here and take the
						// not-an-int path below.
						bool isInt = int.TryParse(val, out foo);

						// unassigned DRG (999)
						if (col.DatabaseColumn.Equals("drg", StringComparison.OrdinalIgnoreCase))
						{
								if (isInt && foo == 999)
								{
										msdrgColumn.ExcludeDueToUnassignedDRGValue++;
										row.Abort();
								}
						}

						// out of range values
						bool isGreaterThanMax = isInt && int.Parse(val) > col.MaxValue;
						bool isLessThanMin = isInt && int.Parse(val) < col.MinValue;

						// A parsed value inside the range needs no action.
						if (isInt && !isLessThanMin && !isGreaterThanMax)
						{
						}
						else
						{
								// DRGVER values are clamped to the nearest bound, so "12" with a
								// max of 10 becomes "10"; any other column is blanked to an empty
								// string.
								if (col.ColumnHeading == "DRGVER")
								{
										if (isGreaterThanMax)
												row.Values[col.ColumnNumber - 1] = col.MaxValue.ToString();
										if (isLessThanMin)
												row.Values[col.ColumnNumber - 1] = col.MinValue.ToString();
								}
								else
								{
										row.Values[col.ColumnNumber - 1] = string.Empty;
								}

								// empty or not an int
								// Handle empty or non-integer int fields here.
								// Code could trigger
								//      - Integer value is not really a valid integer. col.ExcludeDueToNonNumericRequiredValue. Set to EMPTY because column is required (excluded from submission)
								//      - Integer value is not really a valid integer. col.NullDueToNonNumericValue. -- no action needed, we cleared the entry
								//      - Integer value is less than min but required variable. col.ExcludeDueToIntValueLessThanMin. Set to empty because mappings make it required (exclude from submission)
								//      - Integer value is greater than max but required variable col.ExcludeDueToIntValueGreaterThanMax. Set to EMPTY because mappings required it (no submission)
								//      - int value is less than min but not required variable col.NullDueToIntValueLessThanMin is EMPTY
								//      - int value greater than max but not required variable. col.NullDueToIntValueGreaterThanMax is EMPTY.
								if (!isInt)
								{
										if (col.IsRequired)
										{
												col.ExcludeDueToNonNumericRequiredValue++;
												row.Abort();
										}
										else
												col.NullDueToNonNumericValue++;
								}
								else
								{
										if (col.IsRequired)
										{
												if (isLessThanMin)
												{
														col.ExcludeDueToIntValueLessThanMin++;
												}
												else
												{
														col.ExcludeDueToIntValueGreaterThanMax++;
												}
										}
										else
										{
												// A clamped DRGVER value is not counted as blanked.
												if (col.ColumnHeading != "DRGVER")
												{
														if (isLessThanMin)
														{
																col.NullDueToIntValueLessThanMin++;
														}
														else
														{
																col.NullDueToIntValueGreaterThanMax++;
														}
												}
										}
								}
						}
				}

				/// <summary>
				/// Handling enum format types
				/// </summary>
				/// <param name="row"></param>
				/// <param name="col"></param>
				/// <param name="val"></param>
				private void ProcessMappedValueOfTypeEnum(DataLoaderRow row, DatasetColumn col, string val)
				{
						// The lookup uses the trimmed value or -NULL-, as passed in by
						// ProcessMappedValues.
						if (!col.Mapping.ContainsKey(val))
						{
								col.NullDueToNoMapping++;
								if (col.IsRequired)
								{
										col.ExcludeDueToEmptyRequiredValue++;
										row.Abort();
								}
								else
								{
										// no action
								}
						}
						else
						{
								int mapped_value = (int)col.Mapping[val];
								switch (mapped_value)
								{
										case -2:
												col.ExcludeDueToMapping++;
												row.Abort();
												break;
										case -1:
												if (col.IsRequired)
												{
														col.ExcludeDueToEmptyRequiredValue++;
														row.Abort();
														break;
												}
												else
														col.NullDueToMapping++;
												break;
										case 1099:
												if (col.IsRequired)
												{
														col.ExcludeDueToEmptyRequiredValue++;
														row.Abort();
														break;
												}
												else
														break;
										default:
												// Example: with a range of 1 to 5, a mapped code of
												// 7 is treated the same as a value with no mapping
												// at all.
												if (mapped_value < col.MinValue || mapped_value > col.MaxValue)
												{
														col.NullDueToNoMapping++;
														if (col.IsRequired)
														{
																col.ExcludeDueToEmptyRequiredValue++;
																row.Abort();
														}
														else
														{
																// no action
														}
												}
												break;
								}
						}
				}

				// called to prepare to read the datafile
				public void PrepareToReadFile()
				{
						try
						{
								// we need to set up the input column mapping list detailing the input column number, heading, database mapping, and internal
								if (!this.GetColumnsFromDatabase())
								{
										// If the columns cannot be loaded, the mappings and the
										// log are skipped.
										return;
								}
								SetKeyColumnLocations();

								// Only mapped ENUM columns get a crosswalk; other types are
								// checked by their type rules alone.
								foreach (DatasetColumn col in columns)
								{
										if (col.HasMapping && col.TargetType.Equals("ENUM"))
										{
												GetMappingForColumn(col);
										}
								}

								LogInputMapping();
						}
						catch (Exception e)
						{
								// Errors here are logged and not rethrown, so ProcessFile still
								// goes on to loop through the file.
								Logger.ShowError("Setting up discharge procedures and diagnoses mappings", e, Global);
								_telemetryLogger.LogErrorTelemetry(e);
						}
				}

				/// <summary>
				/// Setting up patient mapping based on saved json values.
				/// </summary>
				/// <param name="column"></param>
				private void GetMappingForColumn(DatasetColumn column)
				{
						// The whole crosswalk JSON is read again for each ENUM column.
						List<StageValue> stageValues = JsonConvert.DeserializeObject<List<StageValue>>(_sessionConfig.GetConfigValue("Crosswalk Histogram"));
						List<DataMappingInputColumn> inputColumns = GetDataMappingInputColumns();
						// Matches the input column by its position, then keeps only crosswalk
						// entries whose target is that column's variable.
						var currentcol = inputColumns.FirstOrDefault(x => x.ColumnNumber == column.ColumnNumber);

						List<StageValue> columnStageValues = stageValues.Where(x => x.TargetColumn == currentcol.QiVariableName).ToList();
						foreach (var columnStageValue in columnStageValues)
						{
								int mappedId = columnStageValue.QiMappedId;
								// Blank input values are stored under -NULL-, the key
								// ProcessMappedValues uses for missing values.
								var value = string.IsNullOrEmpty(columnStageValue.Value) ? "-NULL-" : columnStageValue.Value;
								column.Mapping.Add(value, mappedId);
						}
				}

				/// <summary>
				/// The error report is written before the statistics, then every column counter is
				/// cleared, so a later pass starts from zero.
				/// </summary>
				public override void FinishWithFile()
				{
						// save column error
						var errorStats = GetErrorStats(Global.DataLoadPass);
						WriteErrorStats(errorStats);
						// save column stats
						var columnStats = GetColumnStats(Global.DataLoadPass);
						WriteColumnStats(columnStats);

						foreach (DatasetColumn col in columns)
						{
								ClearColumnStats(col);
						}
				}

				/// <summary>
				/// Stores the statistics as JSON in the session config and writes a CSV with one
				/// line per column, first to a temporary path that is then moved onto the final
				/// path.
				/// </summary>
				private void WriteColumnStats(List<DataColumnsStatistics> columnStats)
				{
						try
						{
								var tempFilePath = Global.DataColumnsStatisitcsTempFilePath;

								_sessionConfig.AddOrUpdateConfig("Data Column Statistics Data Load", JsonConvert.SerializeObject(columnStats, Newtonsoft.Json.Formatting.Indented));

								StringBuilder sb = new StringBuilder();
								sb.AppendLine("pass,target_column,null_rows,percent_null,min_val,max_val,total_bad_rows,sortOrder");
								foreach (var stat in columnStats)
								{
										// Fields are joined with commas and not quoted.
										sb.AppendLine(stat.Pass + "," + stat.QiVariable + "," + stat.NullRows + "," + stat.PercentNull + "," + stat.MinVal + "," + stat.MaxVal + "," + stat.TotalBadRows + "," + stat.SortOrder);
								}

								// Deleting first means the temporary file only ever holds this
								// call's output.
								if (File.Exists(tempFilePath))
								{
										File.Delete(tempFilePath);
								}

								File.WriteAllText(tempFilePath, sb.ToString());

								if (File.Exists(tempFilePath))
								{
										string filePath = Global.DataColumnsStatisitcsFilePath;
										// Overwrites any earlier statistics file at the final
										// path; the path is then saved to the config and the
										// repository only if the move is reached.
										File.Move(tempFilePath, filePath, true);

										_sessionConfig.AddOrUpdateConfig("DataStatisticsFile", filePath);
										// save this for later
										_qiOptionsRepository.SaveFileLevel("DataStatisticsFile", filePath, Global);
								}
						}
						catch (Exception ex)
						{
								Logger.ShowError("", ex, Global);
								_telemetryLogger.LogErrorTelemetry(ex);
						}
				}

				/// <summary>
				/// Stores the errors as JSON and writes them as CSV lines to a temporary file,
				/// which is then moved onto the final error file path.
				/// </summary>
				private void WriteErrorStats(List<DataColumnError> errorStats)
				{
						try
						{

								_sessionConfig.AddOrUpdateConfig("Data Column Errors Prepare XWalk", JsonConvert.SerializeObject(errorStats, Newtonsoft.Json.Formatting.Indented));
								var tempFilePath = Global.DataColumnTempErrors;


								StringBuilder sb = new StringBuilder();
								// The header goes in only when the temporary file does not exist
								// yet; otherwise lines are appended after whatever it holds.
								if (!File.Exists(tempFilePath))
								{
										sb.AppendLine("pass,target_column,severity,num_rows,message,sort_order");
								}
								foreach (DataColumnError error in errorStats)
								{
										// The message is wrapped in double quotes so commas inside
										// it stay in one field.
										sb.AppendLine(error.Pass + "," + error.ColumnName + "," + error.Severity + "," + error.RecordsAffected + ",\"" + error.Message + "\"," + error.SortOrder);
								}

								if (File.Exists(tempFilePath))
								{
										File.AppendAllText(tempFilePath, sb.ToString());
								}
								else
								{
										File.WriteAllText(tempFilePath, sb.ToString());
								}
								if (File.Exists(tempFilePath))
								{
										string filePath = Global.DataColumnErrors;
										// The move overwrites the final file, and the path is then
										// saved to the config and the repository.
										File.Move(tempFilePath, filePath, true);

										_sessionConfig.AddOrUpdateConfig("DataErrorFile", filePath);
										// save this for later
										_qiOptionsRepository.SaveFileLevel("DataErrorFile", filePath, Global);
								}
						}
						catch (Exception ex)
						{
								Logger.ShowError("", ex, Global);
								_telemetryLogger.LogErrorTelemetry(ex);
						}
				}

				// master method to set column stats data model
				internal List<DataColumnError> GetErrorStats(int passNumber)
				{
						var result = new List<DataColumnError>();

						// The pass number comes from Global.DataLoadPass.
						int pass = Global.DataLoadPass;
						int severity = 0;
						string colName = null;

						string message = "Total Rows Loaded";
						Nullable<int> records = _progress.InputRowsAccepted;

						// File-level rows have no column name and share Global.MAXCOLS as their
						// sort order.
						result.Add(new DataColumnError
						{
								ColumnName = colName,
								Message = message,
								Pass = pass,
								RecordsAffected = records,
								Severity = severity,
								SortOrder = Global.MAXCOLS
						});


						message = "Total Rows Excluded";
						records = _progress.InputRowsRejected;
						result.Add(new DataColumnError
						{
								ColumnName = colName,
								Message = message,
								Pass = pass,
								RecordsAffected = records,
								Severity = severity,
								SortOrder = Global.MAXCOLS
						});

						message = "Number of variables per record";
						// Reports the number of file columns as the variables per record.
						records = columns.Count;
						result.Add(new DataColumnError
						{
								ColumnName = colName,
								Message = message,
								Pass = pass,
								RecordsAffected = records,
								Severity = severity,
								SortOrder = Global.MAXCOLS
						});

						if (_progress.InputRowsWithTooManyValues > 0)
						{
								message = "Records with extra values (more than " + columns.Count.ToString() + ")";
								records = _progress.InputRowsWithTooManyValues;
								result.Add(new DataColumnError
								{
										ColumnName = colName,
										Message = message,
										Pass = pass,
										RecordsAffected = records,
										Severity = severity,
										SortOrder = Global.MAXCOLS
								});
						}

						if (_progress.InputRowsWithTooFewValues > 0)
						{
								message = "Records with missing values (less than " + columns.Count.ToString() + ")";
								records = _progress.InputRowsWithTooFewValues;
								result.Add(new DataColumnError
								{
										ColumnName = colName,
										Message = message,
										Pass = pass,
										RecordsAffected = records,
										Severity = severity,
										SortOrder = Global.MAXCOLS
								});
						}

						severity = 3;
						if (_progress.InputRowsICD10OutOfRange > 0)
						{
								message = "The date of records should be greater than Year 2015 4th Quarter for ICD-10.";
								records = _progress.InputRowsICD10OutOfRange;
								result.Add(new DataColumnError
								{
										ColumnName = colName,
										Message = message,
										Pass = pass,
										RecordsAffected = records,
										Severity = severity,
										SortOrder = Global.MAXCOLS
								});
						}
						// One row per missing required column that excluded rows, flagged as a
						// missing column and sorted by that column's order.
						if (missedRequiredColumns != null && missedRequiredColumns.Count > 0)
						{
								for (int j = 0; j < missedRequiredColumns.Count; j++)
								{
										DatasetColumn currcol = missedRequiredColumns[j];

										severity = 1;
										colName = currcol.TargetColumn;

										if (currcol.ExcludeDueToEmptyRequiredValue > 0)
										{
												message = "Required field is not mapped - rows not loaded";
												records = currcol.ExcludeDueToEmptyRequiredValue;
												result.Add(new DataColumnError
												{
														ColumnName = colName,
														Message = message,
														Pass = pass,
														RecordsAffected = records,
														Severity = severity,
														SortOrder = currcol.SortOrder,
														isMissingColumn = true
												});
										}
								}
						}

						//process the data for Data Column stats

						var loadedcolumns = columns.Where(p => p.HasMapping == true);
						// The loop reuses severity, message and records for each column, so each
						// block sets them before adding a row.
						foreach (var loadedcolumn in loadedcolumns)
						{
								colName = loadedcolumn.TargetColumn;
								severity = 1;

								// Required Column Null Values
								if (loadedcolumn.ExcludeDueToEmptyRequiredValue > 0)
								{
										message = "Required field empty - changed to blank";
										records = loadedcolumn.ExcludeDueToEmptyRequiredValue;
										result.Add(new DataColumnError
										{
												ColumnName = colName,
												Message = message,
												Pass = pass,
												RecordsAffected = records,
												Severity = severity,
												SortOrder = loadedcolumn.SortOrder
										});
								}

								// Non-Numeric Value in Required Numeric Column
								if (loadedcolumn.ExcludeDueToNonNumericRequiredValue > 0)
								{
										message = "Required numeric value is not a valid integer - changed to blank";
										records = loadedcolumn.ExcludeDueToNonNumericRequiredValue;
										result.Add(new DataColumnError
										{
												ColumnName = colName,
												Message = message,
												Pass = pass,
												RecordsAffected = records,
												Severity = severity,
												SortOrder = loadedcolumn.SortOrder
										});
								}

								// integer value out of bounds for required columns
								if (loadedcolumn.ExcludeDueToIntValueLessThanMin > 0)
								{
										message = "Required numeric value less than " + loadedcolumn.MinValue.ToString() + " - changed to blank";
										records = loadedcolumn.ExcludeDueToIntValueLessThanMin;
										result.Add(new DataColumnError
										{
												ColumnName = colName,
												Message = message,
												Pass = pass,
												RecordsAffected = records,
												Severity = severity,
												SortOrder = loadedcolumn.SortOrder
										});
								}
								if (loadedcolumn.ExcludeDueToIntValueGreaterThanMax > 0)
								{
										message = "Required numeric value greater than " + loadedcolumn.MaxValue.ToString() + " - changed to blank";
										records = loadedcolumn.ExcludeDueToIntValueGreaterThanMax;
										result.Add(new DataColumnError
										{
												ColumnName = colName,
												Message = message,
												Pass = pass,
												RecordsAffected = records,
												Severity = severity,
												SortOrder = loadedcolumn.SortOrder
										});
								}

								// Date format error in required column
								if (loadedcolumn.ExcludeDueToDateFormat > 0)
								{
										message = "Date format error in required column - changed to blank";
										records = loadedcolumn.ExcludeDueToDateFormat;
										result.Add(new DataColumnError
										{
												ColumnName = colName,
												Message = message,
												Pass = pass,
												RecordsAffected = records,
												Severity = severity,
												SortOrder = loadedcolumn.SortOrder
										});
								}

								// Unassigned DRGs
								if (loadedcolumn.DatabaseColumn == "drg")
								{
										if (msdrgColumn.ExcludeDueToUnassignedDRGValue > 0)
										{
												message = "Unassigned DRG value (DRG=999) - changed to blank";
												records = msdrgColumn.ExcludeDueToUnassignedDRGValue;
												result.Add(new DataColumnError
												{
														ColumnName = colName,
														Message = message,
														Pass = pass,
														RecordsAffected = records,
														Severity = severity,
														SortOrder = loadedcolumn.SortOrder
												});
										}
								}


								severity = 2;
								// non-numeric in an integer column
								if (loadedcolumn.NullDueToNonNumericValue > 0)
								{
										message = "Numeric value is not a valid integer - changed to blank";
										records = loadedcolumn.NullDueToNonNumericValue;
										result.Add(new DataColumnError
										{
												ColumnName = colName,
												Message = message,
												Pass = pass,
												RecordsAffected = records,
												Severity = severity,
												SortOrder = loadedcolumn.SortOrder
										});
								}

								// out of bounds for an enum
								if (loadedcolumn.NullDueToNoMapping > 0)
								{
										records = loadedcolumn.NullDueToNoMapping;
										// The prefix test needs a name longer than 20 characters
										// whose first 20 are "Present on Admission", so POA
										// columns get their own message.
										if (loadedcolumn.TargetColumn.Length > 20 && loadedcolumn.TargetColumn.Substring(0, 20) == "Present on Admission")
										{
												message = "Invalid POA code - changed to blank";
												result.Add(new DataColumnError
												{
														ColumnName = colName,
														Message = message,
														Pass = pass,
														RecordsAffected = records,
														Severity = severity,
														SortOrder = loadedcolumn.SortOrder
												});
										}
										else
										{
												message = "Input value has no mapping defined - changed to blank";
												result.Add(new DataColumnError
												{
														ColumnName = colName,
														Message = message,
														Pass = pass,
														RecordsAffected = records,
														Severity = severity,
														SortOrder = loadedcolumn.SortOrder
												});
										}
								}

								// out of bounds for an integer
								if (loadedcolumn.NullDueToIntValueLessThanMin > 0)
								{
										message = "Value less than minimum (" + loadedcolumn.MinValue.ToString() + ") - changed to a blank";
										records = loadedcolumn.NullDueToIntValueLessThanMin;
										result.Add(new DataColumnError
										{
												ColumnName = colName,
												Message = message,
												Pass = pass,
												RecordsAffected = records,
												Severity = severity,
												SortOrder = loadedcolumn.SortOrder
										});
								}

								if (loadedcolumn.NullDueToIntValueGreaterThanMax > 0)
								{

										// For the drg column the count, max and name come from
										// msdrgColumn; colName is set back afterwards so later
										// rows for this column use its own name.
										if (loadedcolumn.DatabaseColumn == "drg")
										{
												if (msdrgColumn != null)
												{
														if (msdrgColumn.NullDueToIntValueGreaterThanMax > 0)
														{
																message = "Value greater than max (" + msdrgColumn.MaxValue.ToString() + ") - changed to a blank";
																records = msdrgColumn.NullDueToIntValueGreaterThanMax;
																colName = msdrgColumn.TargetColumn;

																result.Add(new DataColumnError
																{
																		ColumnName = colName,
																		Message = message,
																		Pass = pass,
																		RecordsAffected = records,
																		Severity = severity,
																		SortOrder = loadedcolumn.SortOrder
																});

																colName = loadedcolumn.TargetColumn;
														}
												}
										}
										else
										{
												message = "Value greater than max (" + loadedcolumn.MaxValue.ToString() + ") - changed to a blank";
												records = loadedcolumn.NullDueToIntValueGreaterThanMax;
												result.Add(new DataColumnError
												{
														ColumnName = colName,
														Message = message,
														Pass = pass,
														RecordsAffected = records,
														Severity = severity,
														SortOrder = loadedcolumn.SortOrder
												});
										}
								}

								// date format error
								if (loadedcolumn.NullDueToDateFormat > 0)
								{
										message = "Date format error in required column. - changed to a blank";
										records = loadedcolumn.NullDueToDateFormat;
										result.Add(new DataColumnError
										{
												ColumnName = null,
												Message = message,
												Pass = pass,
												RecordsAffected = records,
												Severity = severity,
												SortOrder = loadedcolumn.SortOrder
										});
								}

								// string value truncated based on the patient_stage length
								if (loadedcolumn.TruncatedDueToDatalength > 0)
								{
										// For a column that also failed the ICD format check, no
										// truncation row is added; instead its truncated count is
										// taken off the ICD failure count reported below.
										if (!loadedcolumn.FailedToMatchICD10)
										{
												message = "String value over than " + loadedcolumn.MaxStringLength.ToString() + " characters has been shortened";
												records = loadedcolumn.TruncatedDueToDatalength;
												result.Add(new DataColumnError
												{
														ColumnName = colName,
														Message = message,
														Pass = pass,
														RecordsAffected = records,
														Severity = severity,
														SortOrder = loadedcolumn.SortOrder
												});
										}
										else
										{
												// Example: 12 ICD failures and 5 truncations leave 7
												// to report under the format message.
												loadedcolumn.CountOfFailedICD10 = loadedcolumn.CountOfFailedICD10 - loadedcolumn.TruncatedDueToDatalength;
										}
								}

								severity = 3;

								// The short-string warning is skipped for columns that failed the
								// ICD format check.
								if (loadedcolumn.StringLessThanMinLength > 0 && !loadedcolumn.FailedToMatchICD10)
								{
										message = "String value less than " + loadedcolumn.MinStringLength.ToString() + " characters";
										records = loadedcolumn.StringLessThanMinLength;
										result.Add(new DataColumnError
										{
												ColumnName = colName,
												Message = message,
												Pass = pass,
												RecordsAffected = records,
												Severity = severity,
												SortOrder = loadedcolumn.SortOrder
										});
								}

								if (loadedcolumn.FoundDecimalInValue > 0)
								{
										message = "Unexpected decimal point found";
										records = loadedcolumn.FoundDecimalInValue;
										result.Add(new DataColumnError
										{
												ColumnName = colName,
												Message = message,
												Pass = pass,
												RecordsAffected = records,
												Severity = severity,
												SortOrder = loadedcolumn.SortOrder
										});
								}

								if (loadedcolumn.CountOfNullWithNonNullPredecesssors > 0)
								{
										// The other column is found by its index in columns.
										message = "Column has a value, but '" + columns[loadedcolumn.IndexOfOtherColumnToCheckOnNotNull].TargetColumn + "' column does not (warning)";
										records = loadedcolumn.CountOfNullWithNonNullPredecesssors;
										result.Add(new DataColumnError
										{
												ColumnName = colName,
												Message = message,
												Pass = pass,
												RecordsAffected = records,
												Severity = severity,
												SortOrder = loadedcolumn.SortOrder
										});
								}

								if (loadedcolumn.QuoteCharacterFoundInString > 0)
								{
										message = "Doublequote character (\") found in string";
										records = loadedcolumn.QuoteCharacterFoundInString;
										result.Add(new DataColumnError
										{
												ColumnName = colName,
												Message = message,
												Pass = pass,
												RecordsAffected = records,
												Severity = severity,
												SortOrder = loadedcolumn.SortOrder
										});
								}

								if (loadedcolumn.CountOfOnNullWarnings > 0)
								{
										message = "Null value not expected (warning)";
										records = loadedcolumn.CountOfOnNullWarnings;
										result.Add(new DataColumnError
										{
												ColumnName = colName,
												Message = message,
												Pass = pass,
												RecordsAffected = records,
												Severity = severity,
												SortOrder = loadedcolumn.SortOrder
										});
								}

								// Reported only when the column held some values and failures
								// remain after the truncation adjustment above.
								if (loadedcolumn.FailedToMatchICD10 && loadedcolumn.HasSomeValues && loadedcolumn.CountOfFailedICD10 > 0)
								{
										message = "Format of the code does not match valid format. Please see Software instructions document for additional details.";
										records = loadedcolumn.CountOfFailedICD10;
										result.Add(new DataColumnError
										{
												ColumnName = colName,
												Message = message,
												Pass = pass,
												RecordsAffected = records,
												Severity = severity,
												SortOrder = loadedcolumn.SortOrder
										});
								}

								// mapped to null
								severity = 0;
								// Crosswalk rows are added only for columns that reached the ENUM
								// check in ProcessMappedValues.
								if (loadedcolumn.IsEnumType)
								{
										if (loadedcolumn.NullDueToMapping > 0)
										{
												message = "Value mapped to null based on crosswalk (info)";
												records = loadedcolumn.NullDueToMapping;
												result.Add(new DataColumnError
												{
														ColumnName = colName,
														Message = message,
														Pass = pass,
														RecordsAffected = records,
														Severity = severity,
														SortOrder = loadedcolumn.SortOrder
												});
										}

										if (loadedcolumn.ExcludeDueToMapping > 0)
										{
												message = "Rows excluded because the value a crosswalk selection";
												records = loadedcolumn.ExcludeDueToMapping;
												result.Add(new DataColumnError
												{
														ColumnName = colName,
														Message = message,
														Pass = pass,
														RecordsAffected = records,
														Severity = severity,
														SortOrder = loadedcolumn.SortOrder
												});
										}
								}
						}

						// done
						return result;
				}

				/// <summary>
				/// Load logging starting
				/// </summary>
				protected override void OnStartProcessingFile()
				{
						try
						{
								try
								{
										// Global.datasetColumnsDictionary must hold an entry for
										// Global.FileUploadDataType.
										_config = new DataLoaderConfiguration(this, columns.Union(Global.datasetColumnsDictionary[Global.FileUploadDataType]).ToArray(), Global.datasetColumnsDictionary[Global.FileUploadDataType], Global);
										_progress = new DataLoaderProgress();
										_progress.LogStart();
								}
								catch (Exception e)
								{
										// A failure is recorded on Global and logged but not
										// rethrown, and ExceptionCount is set on whatever
										// _progress holds at that point.
										Global.SetError(e);
										Logger.ShowError(e.Message, Global);
										_progress.ExceptionCount = 1;
								}
						}
						finally
						{
						}
				}

				/// <summary>
				/// writing column mappings at a step of 3 columns
				/// </summary>
				private void LogInputMapping()
				{
						Logger.Log("Input Column Mapping", Global);
						Logger.Log("Column Number : Heading -> Target", Global);
						string str = "";

						// Reassigns columns sorted by ColumnNumber, which also sets the order
						// later used by ProcessMappedValues and GetErrorStats.
						columns = columns.OrderBy(x => x.ColumnNumber).ToList();
						for (int i = 0; i < columns.Count; i++)
						{
								DatasetColumn col = columns[i];
								str += "\t" + (i + 1).ToString() + ":" + col.ColumnHeading + " -> " + (col.HasMapping ? col.TargetColumn : "Not Used");
								// A line is logged after every third column; for example, 7
								// columns give lines after columns 3 and 6, and the seventh is
								// logged after the loop.
								if (i % 3 == 2)
								{
										Logger.Log(str, Global);
										str = "";
								}
						}
						// Logs what is left over, even if that is an empty line.
						Logger.Log(str, Global);

						Logger.Log("Variables with no input:", Global);
						str = "";
						// A dataset variable counts as having no input when no file column has the
						// same TargetColumn, mapped or not.
						var notMapped = Global.datasetColumnsDictionary[Global.FileUploadDataType].Where(p => !columns.Any(p2 => p2.TargetColumn == p.TargetColumn)).ToList();
						for (int i = 0; i < notMapped.Count; i++)
						{
								DatasetColumn col = notMapped[i];
								str += "\t" + col.TargetColumn;
								if (i % 3 == 2)
								{
										Logger.Log(str, Global);
										str = "";
								}
						}
						Logger.Log(str, Global);
				}
		}
}
