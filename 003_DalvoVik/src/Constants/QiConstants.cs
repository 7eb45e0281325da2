/*
 * Collects the application's shared constants: string keys under which session and settings values
 * are stored, file names, logging and query limits, and lookup tables for modules, report columns
 * and per-year default options. Most members are const, so their values are compiled into each
 * assembly that uses them. The lists and dictionaries are static fields built once when the class
 * is first touched, as is OSBitVersion. AppendFile, for one, reads and writes session values
 * through keys defined here, such as the current and last input file keys.
 */
using DalvoVik.Models;
using System;
using System.Collections.Generic;

namespace DalvoVik.Constants
{
    public class QiConstants {
        /// <summary>
        /// Initial root user whose password must be changed upon first login
        /// </summary>
        public const string SystemAdminUserName = "systemadmin";

        /// <summary>
        /// Default password for initial root user
        /// </summary>
        public const string DefaultSystemAdminPassword = "admin";


        /// <summary>
        /// Session keys come in pairs, a current value and a Last value, such as InputFile and
        /// LastInputFile. AppendFile reads both input-file keys and copies the Last one's file
        /// ahead of the current one's.
        /// </summary>
        public const string selectedInputFileKey = "InputFile";
        public const string lastSelectedInputFileKey = "LastInputFile";
        public const string selectedInputFileDataType = "InputFileDataType";
        public const string lastSelectedInputFileDataType = "LastInputFileDataType";

        public const string lastSelectedInputFileFolderNameKey = "LastSelectedInputFileFolderName";
        public const string selectedInputFileFolderNameKey = "SelectedInputFileFolderName";

        public const string fileLastUploadedDateKey = "FileLastUploaded";

        public const string lastUploadedIsAppend = "LastUploadedIsAppend";

        public const string uploadedIsAppend = "UploadedIsAppend";

        /// <summary>
        /// Holds the JSON list of PreviousAppendConfig entries that AppendFile writes.
        /// </summary>
        public const string previousAppendConfigs = "PreviousAppendConfigs";

        public const string lastPreviousAppendConfigs = "LastPreviousAppendConfigs";

        public const string mapFileKey = "MapFile";

        public const string lastMapFileKey = "LastMapFile";

        /// <summary>
        /// These keys, together with mapFileKey, are the ones AppendFile.MoveToNewFilePath rewrites
        /// after renaming their files.
        /// </summary>
        public const string mappedInputFileKey = "MappedInputFile";

        public const string lastMappedInputFileKey = "LastMappedInputFile";

        public const string mappedXWalkedInputFileKey = "MappedXWalkedInputFile";

        public const string lastMappedXWalkedInputFileKey = "LastMappedXWalkedInputFileKey";

        /// <summary>
        /// Stored strings need not match field names; mapFileByNameKey, for example, holds
        /// "mapFileByPositionName". Code should refer to the fields. A changed value no longer
        /// matches entries saved under the old string.
        /// </summary>
        public const string mapFileByPositionKey = "mapFileByPosition";

        public const string mapFileByNameKey = "mapFileByPositionName";

        public const string dataErrorFileKey = "DataErrorFile";

        public const string dataStatisticsFileKey = "DataStatisticsFile";

        public const string defaultInputFileKey = "DefaultInputFile";

        public const string fileOptionsKey = "FileOptions";

        public const string lastFileOptionsKey = "LastFileOptions";

        public const string lastUploadDataTypeKey = "lastUploadDataType";

        public const string uploadedFileStatistics = "FileStatistics";

        public const string loggingOptionsKey = "LoggingOptions";

        public const string performanceOptionsKey = "PerformanceOptions";

        public const string otherOptionsKey = "OtherOptions";

        public const string importFileStatusKey = "Import File Status";

        public const string exportRawDataOptionsKey = "ExportRawDataOptions";


        public const string FileLevelDatabaseName = "QIFileOptions.db";

        /// <summary>
        /// These three names match the CovidFlag, PRDAYFlag and MDCFlag properties set on each
        /// DefaultOption in DefaultOptionsByYear.
        /// </summary>
        public const string CovidFlag = "CovidFlag";
        public const string PRDAYFlag = "PRDAYFlag";
        public const string MDCFlag = "MDCFlag";

        public const string MDCAllMisingParam = "Indicate MDC Missing in All input File";
        public const string MDCMappedParam = "Indicate MDC is Mapped";

        public const string SelectedIndicatorModules = "SelectedIndicatorModules";


        /// <summary>
        /// Lists the modules available per data type, one each here: PSI for inpatient and PQE for
        /// emergency data. As static lists rather than constants, each is a single instance shared
        /// across the process.
        /// </summary>
        public static List<string> InpatientAvaliableModules = new List<string> { "PSI" };
        public static List<string> EmergencyAvaliableModules = new List<string> { "PQE" };

        /// <summary>
        /// Maps each module in the two lists above to its report type. A module added to a list
        /// also needs an entry here, or a dictionary indexer lookup by its name throws
        /// KeyNotFoundException.
        /// </summary>
        public static Dictionary<string, string> ModuleReportType = new Dictionary<string, string> {
            { "PSI","Hospital" },
            { "PQE","Area" }
        };

        /// <summary>
        /// The outer key is a data type and a letter (Inpatient-P, Emergency-A). The inner
        /// dictionary maps each report column heading to a data column name, with Indicator Logic*
        /// mapped to an empty string. Collection initializers call Add, so a duplicate key at
        /// either level throws during class initialization and makes every static field unusable.
        /// </summary>
        public static Dictionary<string, Dictionary<string, string>> PatientLevelReportColumns = new Dictionary<string, Dictionary<string, string>> {
            {"Inpatient-P",
                new Dictionary<string, string> {
                    { "Row in File", "RowinFile"},
                    { "Key","Key"},
                    {"Hospital ID", "HOSPID"},
                    { "Age","Age"},
                    { "Sex","Sex" },
                    { "MDC","MDC" },
                    { "DRG","DRG" },
                    { "Denominator" ,"Den"},
                    { "Numerator" ,"Num"},
                    { "Indicator Logic*" ,""},
                    { "Expected Age Sex" ,"ExpectedAgeSex"}
                }

            },
            {"Emergency-A",
                new Dictionary<string, string> {
                    { "Row in File", "RowinFile"},
                    { "Key","Key"},
                    { "Age","Age"},
                    { "Female","female" },
                    { "Num" ,"Num"},
                    { "Indicator Logic*" ,""}
                }

            },
        };



        public const string qiInputFileColumnNamesKey = "InputFileColumnNames";
        public const string StageColumnsKey = "StageColumns";
        public const string latestExportDirectory = "Latest Export Dirctory";
        public const string CrosswalkHistogramKey = "Crosswalk Histogram";
        public const string CrosswalkVarList = "CrosswalkVarList";
        public const string mapInputVarList = "MapInputVarList";
        public const string importStepsSkipped = "ImportStepsSkipped";
        public const string advancedDataLoadValidation = "advancedDataLoadValidationFilePath";

        public const string DataColumnStatisticsPrepareXWalk = "Data Column Statistics Prepare XWalk";
        public const string DataColumnStatisticsDataLoad = "Data Column Statistics Data Load";


        public const string DataColumnErrors = "Data Column Errors Prepare XWalk";
        /// <summary>
        /// Each output file name has a .temp twin, following the same pattern as AppendFile's temp
        /// combined file: dataColumnErrors.csv and dataColumnErrors.temp.csv.
        /// </summary>
        public const string DataColumnErrorsFileName = "dataColumnErrors.csv";
        public const string DataColumnErrorsTempFileName = "dataColumnErrors.temp.csv";

        /// <summary>
        /// Settings keys for update checks and installed versions; like several other keys here,
        /// their values contain spaces.
        /// </summary>
        public const string DalvoVikSkipVersionKey = "Skip Installed Version";
        public const string DalvoVikSaveSkipVersionKey = "Save Skip Installed Version";
        public const string DalvoVikAutoCheckForUpdatesKey = "Auto Check For Updates";
        public const string DalvoVikDataVersionKey = "Current Data Version";
        public const string DalvoVikInstalledVersionKey = "Installed Version";
        public const string DalvoVikGeneratorFolderKey = "Generator Folder";

        /// <summary>
        /// DalvoVikVersion and DalvoVikVersionLabel must be kept in step; the label is the same
        /// number with a "v" prefix.
        /// </summary>
        public const string DalvoVikVersion = "2.0.0";

        /* public version format ##.## */
        public const string DalvoVikVersionLabel = "v2.0.0";
        public const string DalvoVikReleaseDate = "July 2024";

        // blank for releases after Sept. 2024
        public const string BetaTxt = "";

        //Logging
        public const bool SaveQISessionLog = true;
        /// <summary>
        /// MaximumLogFileSize is in bytes, so 400000 is about 390 KiB.
        /// </summary>
        public const int MaximumLogFileSize = 400000;  //Bytes
        public const int ErrorMessagePerColumn = 10;
        public const int TotalErrorMessagesToLog = 150;
        public const int RowsLoadedMessageFrequency = 25000;
        public const bool LogReportGenerationQueries = false;
        public const int MaxRowsInReadabilityCheck = 10000;
        /// <summary>
        /// Timeouts are in seconds, as their notes show: 43200 / 3600 = 12 hours, and 600 / 60 = 10
        /// minutes.
        /// </summary>
        public const int IndicatorFlagQueryTimeout = 43200;   //12 hours
        public const int ShortQueryTimeout = 60;              //1 minute
        public const int LogQueryTimeout = 600;               //10 minutes

        //Generator Constants
        public const int Birthweight = 30;
        public const int MaxNumberHospitals = 900;
        public const bool EnableThresholdWarnings = false;
        public const int MAXDIAGS = 35;
        public const int MAXPROCS = 30;
        /// <summary>
        /// HospitalStratifier's value, HOSPID, is also the column name mapped from Hospital ID in
        /// the Inpatient-P report columns above.
        /// </summary>
        public const string CurrentStratiferCodes = "StratifierCodes";
        public const string WithCodeStratifiers = "WithCodeStratifiers";
        public const string HospitalStratifier = "HOSPID";
        public const string CountyStratifier = "MAREA";

        /// <summary>
        /// Default options keyed by data year; three years are listed. The newest sets empty
        /// warning text and an empty option list, while the older two each give three option texts
        /// containing HTML strong tags. A year without an entry makes the indexer throw
        /// KeyNotFoundException, so lookups for other years need TryGetValue or a fallback.
        /// </summary>
        public static Dictionary<int, DefaultOption> DefaultOptionsByYear = new Dictionary<int, DefaultOption> {
            {2024, new DefaultOption {
                CovidFlag=-1,
                MDCFlag=true,
                PRDAYFlag=1,
                CovidWarningTxt="",
                CovidOptionTxt= new List<string>()
                }
            },
            {2023, new DefaultOption {
                CovidFlag=2,
                MDCFlag=true,
                PRDAYFlag=1,
                CovidWarningTxt="Risk-adjusted rates are suppressed because either COVID-19 POA discharges are excluded or non-COVID discharges are excluded (only COVID-19 POA discharges are included). Risk adjustment is supported when all discharges are included.",
                CovidOptionTxt= new List<string>{ "Select to focus your analyses on non-COVID-19 cases. This will only have values for numerators, denominators, and observed rates and will <strong> not </strong> calculate risk-adjusted rates, smoothed rates, and composites in the Hospital report.", 
                "This will not suppress any rates and will display values for numerators, denominators, and observed rates, risk-adjusted rates, smoothed rates, and composites in the Hospital report.", "Select to focus solely on COVID-19 cases. This will only have values for numerators, denominators, and observed rates and will <strong> not </strong> calculate risk-adjusted rates, smoothed rates, and composites in the Hospital report.",}
                }
            },
            {2022, new DefaultOption {
                CovidFlag=1,
                MDCFlag=true,
                PRDAYFlag=1,
                CovidWarningTxt="Risk Adjusted rates are suppressed because you haven't excluded COVID-19 discharges.",
                CovidOptionTxt= new List<string>{ "Select to focus your analyses on non-COVID-19 cases. This will not suppress any rates and will display values for numerators, denominators, and observed rates, risk - adjusted rates, smoothed rates, and composites in the Hospital report.", 
                "This will only have values for numerators, denominators, and observed rates and will <strong>not</strong> calculate risk-adjusted rates, smoothed rates, and composites in the Hospital report.", "Select to focus solely on COVID-19 cases. This will only have values for numerators, denominators, and observed rates and will <strong> not </strong> calculate risk-adjusted rates, smoothed rates, and composites in the Hospital report.",}
                }
            }
        };

        /// <summary>
        /// Module version strings. Only PSI has an entry, so PQE is not found here.
        /// </summary>
        public static Dictionary<string, string> moduleVersion = new Dictionary<string, string>{
            {"PSI","90"}
        };

        public const string LookupVariablesKey = "LookupVariables";
        public const string InpatientDataType = "Inpatient";
        public const string EmergencyDataType = "Emergency";
        public const string LookupCounty = "LookupCounty";
        public const string caseLevelDetailColumns = "PatientLevelCaseDetailRows";

        public const string DataColumnStatisticsFileName = "dataColumnStatistics.csv";
        public const string DataColumnStatisticsTempFileName = "dataColumnStatistics.temp.csv";

        /// <summary>
        /// Computed once at class initialization from Environment.Is64BitProcess, so it reports the
        /// bitness of the running process. A 32-bit process gives x86 even on a 64-bit OS.
        /// </summary>
        public static readonly string OSBitVersion = Environment.Is64BitProcess ? "x64" : "x86";

        /// <summary>
        /// Holds the separator's name, Comma, not the character itself. As a static field that is
        /// not readonly, it can be reassigned at run time for the whole process.
        /// </summary>
        public static string TextFileTextSeparator = "Comma";

        public const string GeneratorStartTime = "GeneratorStartTime";

        public const string ReportIndicators = "ReportIndicators";

        public const string AutoMatchPropertySettingsKey = "AutomatchProperties";

        public const string ShowFileUploadMDCSettingsKey = "ShowFileUploadMDC";

        public const string DatasetColumns = "DatasetColumns";

    }
}
