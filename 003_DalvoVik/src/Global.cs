/*
 * Holds application-wide and per-session settings. Static members read appsettings.json and build
 * a tree of data-folder paths, while instance members carry one session's state: the current
 * upload folder, automation options, report selections, module flags, and accumulated error and
 * warning text. Most static paths are built lazily from UserAppDataFolderPath and cached in
 * private static fields, so the first folder resolved fixes every static path derived from it for
 * the life of the process. Instance paths are recomputed on each read from
 * CurrentUploadFileFolderName. Helpers read the per-upload map file, filter module selections by
 * upload data type, and report memory and elevation, falling back to zero or false on failure.
 */
using System.Reflection;
using DalvoVik.Models;
using DalvoVik.Constants;
using Microsoft.Extensions.Configuration;
using DalvoVik.Repositories;
using DalvoVik.Database.Models;
using DalvoVik.Business;
using Hardware.Info;
using System.Security.Principal;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using static iTextSharp.text.pdf.AcroFields;
using System.Linq.Expressions;
using System.Runtime.InteropServices.ComTypes;

namespace DalvoVik {
    /// <summary>
    /// This class stores and manages values for global settings used by DalvoVik app.
    /// </summary>
    public class Global {
        /// <summary>
        /// Application configuration settings
        /// </summary>
        private static IConfigurationRoot _configuration;
        /// <summary>
        /// Built on first read from appsettings.json in the application base directory and cached
        /// in a static field. The JSON file is added without being marked optional, so Build throws
        /// if the file is absent.
        /// </summary>
        public static IConfiguration Configuration {
            get {
                if (_configuration == null) {
                    _configuration = new ConfigurationBuilder()
                        .SetBasePath(AppDomain.CurrentDomain.BaseDirectory)
                        .AddJsonFile("appsettings.json")
                        .Build();
                }
                return _configuration;
            }
        }

        /// <summary>
        /// A static field initializer, so it is evaluated once when the type initializes. It
        /// reaches DatabaseFilePath, then UserAppDataFolderPath, then Configuration, which means
        /// type initialization already builds _configuration and resolves the data folder. Compare
        /// ConnectionStringFileBased, which is rebuilt on every read.
        /// </summary>
        public static string ConnectionString = $"Data Source={DatabaseFilePath}";

        /// <summary>
        /// Flags whether we are in console mode or not
        /// </summary>
        public static bool isConsole = false;

        public static QiOption options = new QiOption();
        public static string releaseVersion = "2.0.0";

        /// <summary>
        /// Provider-level and area-level column codes kept in hash sets for constant-time
        /// membership checks. "OE" appears in both sets.
        /// </summary>
        public static HashSet<string> ProviderSuppressedColumns = new HashSet<string>() { "EP", "OE", "RP", "SP", "L90P", "L95P", "U90P", "U95P" };
        public static HashSet<string> AreaSuppressedColumns = new HashSet<string>() { "EA", "OE", "RA", "SA", "L90A", "L95A", "U90A", "U95A" };

        //file path for automation
        public bool TempAppendFileCreated = false;
        /// <summary>
        /// Set for an automation run. AutomationExportFolderPath overrides the download folder in
        /// both DownloadFolderPath overloads while AutomationIsRunning is true and the path is not
        /// blank.
        /// </summary>
        public string AutomationInputFilePath = "";
        public string AutomationMappingFilePath = "";
        public string AutomationExportFolderPath = "";
        public string AutomationDataVersion = "";
        public string AutomationIsAppend = "";
        public bool AutomationIsRunning = false;
        public string AutomationDateTimeFormat = "";
        public const string AutomationAddDateString = "AutomationAddDate";

        public StreamWriter advLogFile;
        public StreamWriter automationFile;

        /// <summary>
        /// Holds the log messages.
        /// </summary>
#pragma warning disable CA2211 // Non-constant fields should not be visible
        public List<Log> logMsg = new List<Log>();
#pragma warning restore CA2211 // Non-constant fields should not be visible

        /// <summary>
        /// This opreation Tracks the recording of the current session
        /// This is meant to be passed into subroutines when calling, we are using this class to save ASP.Net core resources
        /// Look at the use of this value to see how we are using. Some properties read from this but never uses this regardless
        /// </summary>
        public bool isRecording = false;

        /// <summary>
        /// Tracks the logging from the current session.
        /// This is meant to be passed into subroutines when calling, we are using this class to save ASP.Net core resources
        /// Look at the use of this value to see how we are using. Some properties read from this but never uses this regardless
        /// </summary>
        public bool isLogging = false;

        // Store a static instance of the QI Data Types.
        private static QiDataType[] _dataTypesDoNotUse;
        /// <summary>
        /// Lazily binds the "DataTypes" configuration section to an array and caches it. It reads
        /// _configuration directly, which the static ConnectionString initializer has already built
        /// by the time any member of the class is used.
        /// </summary>
        public static QiDataType[] DataTypes {
            get {
                if (_dataTypesDoNotUse == null) {
                    _dataTypesDoNotUse = _configuration.GetSection("DataTypes").Get<List<QiDataType>>().ToArray();
                }
                return _dataTypesDoNotUse;
            }
        }

        // Settings for most recent file upload.
        public string CurrentUploadFileFolderName { get; set; }
        /// <summary>
        /// Upload settings. CurrentUploadFileDbKey and CurrentUploadFileFolderName identify the
        /// latest upload; FileUploadDataType drives the module filtering in getModuleSelected.
        /// </summary>
        public int CurrentUploadFileDbKey { get; set; }
        public string FileUploadDataType { get; set; }
        public string LastFileUploadDataType { get; set; }

        // Optional Settings
        public bool IsOptedInForTelemetry { get; set; }

        // Special runtime modes.  This should be captured in the config file.
        public bool MDCFlagTemp = false;

        /// <summary>
        /// Selection and paging state for the patient-level report, kept on the instance so it
        /// survives between requests in the same session; paging starts at page 1 with 20 rows.
        /// </summary>
        public string PatientLevelReportSelectedIndicator = null;
        public string PatientLevelReportSelectedModule = null;
        public bool PatientLevelReportSelectedExclusion = false;
        public string PatientLevelReportSelectedRadio = null;
        public int PatientLevelReportPageSize = 20; //ths is page size on the reports page
        public int PatientLevelReportPageNumber = 1;
        public string PatientLevelReportSelectedKeyword = null;

        public string CaseLevelReportIndicator = null;
        public string CaseLevelReportRowInFile = null;

        /// <summary>
        /// Cache of dataset columns keyed by string; the instance starts with an empty dictionary.
        /// </summary>
        public Dictionary<string, IEnumerable<DatasetColumn>> datasetColumnsDictionary = new Dictionary<string, IEnumerable<DatasetColumn>>();

        public OtherOptions OtherOptions = OtherOptions.GetValueOrDefault(null);

        public int totalFileRecords = 0;
        public int MDCMissingRecords = 0;

        private object _sessionConfig;

        /// <summary>
        /// Paths.
        /// </summary>
        public static string UserAppDataFolderPath {
            // The configured "DataFolder" is used only when it is non-blank and names an existing
            // directory. Otherwise a fixed subfolder of the roaming application-data folder is
            // used; DoNotVerify returns that path even if it does not exist yet. The result is
            // cached, so later configuration changes are not seen.
            get {
                if (_userAppDataFolderPath == null) {
                    var tmpPath = Configuration.GetValue<string>("DataFolder");
                    if (!string.IsNullOrWhiteSpace(tmpPath) && Directory.Exists(tmpPath)) {
                        _userAppDataFolderPath = tmpPath;
                    } else {
                        _userAppDataFolderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), "QUALANIX", "DalvoVik");
                    }
                }
                return _userAppDataFolderPath;
            }
        }
        private static string _userAppDataFolderPath;
        public static string AppInfoFilePath {
            get {
                // Reads the backing field rather than the property. This works because the static
                // ConnectionString initializer has already resolved the data folder during type
                // initialization.
                if (_appInfoFilePath == null) _appInfoFilePath = Path.Combine(_userAppDataFolderPath, "AppInfo.txt");
                return _appInfoFilePath;
            }
        }
        private static string _appInfoFilePath;
        /// <summary>
        /// Shallow copy through reflection: every public property value of original is written to a
        /// new DatasetColumn under the same property name, so reference-typed values end up shared
        /// between the two objects.
        /// </summary>
        public static DatasetColumn CloneDataColumn(DatasetColumn original) {
            // Get the properties of the object
            var properites = original.GetType().GetProperties();
            // Create new instance of the dataset column.
            var result = new DatasetColumn();
            // Iterate the names property names
            foreach (var pName in properites) {
                // Copy the value that column has
                result.GetType().GetProperty(pName.Name).SetValue(result, pName.GetValue(original, null), null);
            }
            return result;
        }
        /// <summary>
        /// Same reflection-based shallow copy as CloneDataColumn, applied to LookupVariable.
        /// </summary>
        public static LookupVariable CloneLookupVariable(LookupVariable original) {
            // Get the properties of the object
            var properites = original.GetType().GetProperties();
            // Create new instance of the lookup variable.
            var result = new LookupVariable();
            // Iterate the names property names
            foreach (var pName in properites) {
                // Copy the value that variable has
                result.GetType().GetProperty(pName.Name).SetValue(result, pName.GetValue(original, null), null);
            }
            return result;
        }
        public static string CurrentBasedUploadFilePath {
            get {
                return Path.Combine(UserAppDataFolderPath, "UploadFiles");
            }
        }
        /// <summary>
        /// Recomputed on each read. Path.Combine throws on a null argument, so
        /// CurrentUploadFileFolderName must be set before this and every path built on it is read,
        /// unlike TempFolderPath, which returns null instead.
        /// </summary>
        public string CurrentUploadFilePath {
            get {
                return Path.Combine(CurrentBasedUploadFilePath, CurrentUploadFileFolderName);
            }
        }
        public string CurrentMapByPositionFilePath {
            get {
                return Path.Combine(CurrentUploadFilePath, "MapFileByPosition.qim");
            }
        }
        public string CurrentMapByNameFilePath {
            get {
                return Path.Combine(CurrentUploadFilePath, "MapFileByName.qim");
            }
        }

        /// <summary>
        /// Shared default under the data folder; it ignores the per-user subfolder and
        /// UserDownloadPath, which the instance DownloadFolderPath methods take into account.
        /// </summary>
        public static string DefaultDownloadFolderPath {
            get {
                if (_defaultDownloadFolderPath == null) _defaultDownloadFolderPath = Path.Combine(UserAppDataFolderPath, "Downloads");
                return _defaultDownloadFolderPath;
            }
        }
        private static string _defaultDownloadFolderPath;

        public string UserDownloadPath { get; set; }

        /// <summary>
        /// The folder is computed and created only on the first call for each instance. Later calls
        /// reuse it and ignore userDir. UserDownloadPath takes precedence when it is non-null;
        /// otherwise the path is Downloads under the data folder, followed by userDir.
        /// </summary>
        public string DownloadFolderPath(string userDir) {
            if (_userAppDataDownloadFolderPath == null) {
                _userAppDataDownloadFolderPath = UserDownloadPath ?? Path.Combine(UserAppDataFolderPath, "Downloads", userDir);
                if (!Directory.Exists(_userAppDataDownloadFolderPath)) {
                    Directory.CreateDirectory(_userAppDataDownloadFolderPath);
                }
            }
            // The cached folder has already been created by this point even when an automation
            // export folder is returned in its place.
            if (AutomationIsRunning && !string.IsNullOrWhiteSpace(AutomationExportFolderPath))
                return AutomationExportFolderPath;
            else
                return _userAppDataDownloadFolderPath;
        }

        /// <summary>
        /// True when path lies below folder. The trailing separator keeps a sibling such as
        /// "Downloads2" from passing as inside "Downloads".
        /// </summary>
        public static bool IsInsideFolder(string folder, string path) {
            // An empty or null path is never inside anything. A null folder makes GetFullPath
            // throw.
            if (string.IsNullOrEmpty(path)) return false;
            // Trimming first prevents a doubled separator when folder already ends with one. For
            // example, "C:\Data\Downloads\" and "C:\Data\Downloads" both become
            // "C:\Data\Downloads\".
            string baseFull = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder)) + Path.DirectorySeparatorChar;
            // The comparison is ordinal, so it is case-sensitive. The folder itself does not count
            // as inside: "C:\Data\Downloads" lacks the trailing separator and returns false.
            return Path.GetFullPath(path).StartsWith(baseFull, StringComparison.Ordinal);
        }

        /// <summary>
        /// Precedence while automation is running: the instance AutomationExportFolderPath, then
        /// the caller's automationExportPath, then the cached per-user download folder. When
        /// automation is not running, the download folder is always used.
        /// </summary>
        public string DownloadFolderPath(string automationExportPath, string userDir) {
            if (AutomationIsRunning) {
                if (!string.IsNullOrWhiteSpace(AutomationExportFolderPath)) {
                    return AutomationExportFolderPath;
                } else if (!string.IsNullOrWhiteSpace(automationExportPath)) {
                    return automationExportPath;
                } else {
                    return DownloadFolderPath(userDir);
                }
            } else {
                return DownloadFolderPath(userDir);
            }
        }

        /// <summary>
        /// Like the other static folder properties below, this is combined with the data folder on
        /// first read and cached. None of them creates the directory.
        /// </summary>
        public static string GeneratorFolderPath {
            get {
                if (_userAppDataGeneratorFolderPath == null) _userAppDataGeneratorFolderPath = Path.Combine(UserAppDataFolderPath, "Generator");
                return _userAppDataGeneratorFolderPath;
            }
        }

        public static string DiagonsticDataFolderPath {
            get {
                if (_userAppDataDiagonsticFolderPath == null) _userAppDataDiagonsticFolderPath = Path.Combine(UserAppDataFolderPath, "Diagnostics");
                return _userAppDataDiagonsticFolderPath;
            }
        }
        public static string RecordLogsFolderPath {
            get {
                if (_reacordLogsFolderPath == null) _reacordLogsFolderPath = Path.Combine(UserAppDataFolderPath, "RecordLogs");
                return _reacordLogsFolderPath;
            }
        }
        public static string AdvancedSessionLogsFolderPath {
            get {
                if (_advancedSessionLogsFolderPath == null) _advancedSessionLogsFolderPath = Path.Combine(UserAppDataFolderPath, "AdvancedSessionLogs");
                return _advancedSessionLogsFolderPath;
            }
        }
        public static string SessionLogsFolderPath {
            get {
                if (_sessionLogsFolderPath == null) _sessionLogsFolderPath = Path.Combine(UserAppDataFolderPath, "SessionLogs");
                return _sessionLogsFolderPath;
            }
        }
        public static string CurlAutomationFolderPath
        {
            get
            {
                if (_curlAutomationFolderPath == null) _curlAutomationFolderPath = Path.Combine(UserAppDataFolderPath, "CurlAutomations");
                return _curlAutomationFolderPath;
            }
        }
        /// <summary>
        /// Returns null rather than throwing when no upload folder has been set, and so do
        /// ReportExportFolderPath and CurrentUploadDatabasePath.
        /// </summary>
        public string TempFolderPath {
            get {
                return CurrentUploadFileFolderName == null ? null : Path.Combine(CurrentBasedUploadFilePath, CurrentUploadFileFolderName, "Temp");
            }
        }
        public string ReportExportFolderPath {
            get {
                return CurrentUploadFileFolderName == null ? null : Path.Combine(CurrentBasedUploadFilePath, CurrentUploadFileFolderName, "Exports");
            }
        }
        public static string ReportTemplateBaseFolderPath {
            get {
                if (_userAppDataReportTemplateBaseFolderPath == null) _userAppDataReportTemplateBaseFolderPath = Path.Combine(UserAppDataFolderPath, "Templates");
                return _userAppDataReportTemplateBaseFolderPath;
            }
        }
        /// <summary>
        /// A null or empty userDir selects the shared base folder; anything else selects a
        /// subfolder named userDir.
        /// </summary>
        public static string ReportTemplateFolderPath(string userDir) {
            if (string.IsNullOrEmpty(userDir)) {
                return ReportTemplateBaseFolderPath;
            } else {
                return Path.Combine(ReportTemplateBaseFolderPath, userDir);
            }
        }
        public static string AutoScriptBaseFolderPath {
            get {
                if (_userAppDataAutoScriptBaseFolderPath == null) _userAppDataAutoScriptBaseFolderPath = Path.Combine(UserAppDataFolderPath, "AutoScripts");
                return _userAppDataAutoScriptBaseFolderPath;
            }
        }
        public static string AutoScriptFolderPath(string userDir) {
            if (string.IsNullOrEmpty(userDir)) {
                return AutoScriptBaseFolderPath;
            } else {
                return Path.Combine(AutoScriptBaseFolderPath, userDir);
            }
        }
        public static string MyExportsCsvPath {
            get {
                if (_userAppDataMyExportsPath == null) _userAppDataMyExportsPath = Path.Combine(UserAppDataFolderPath, "MyExports.csv");
                return _userAppDataMyExportsPath;
            }
        }
        public static string MyTemplatesCsvPath {
            get {
                if (_userAppDataMyTemplatesPath == null) _userAppDataMyTemplatesPath = Path.Combine(UserAppDataFolderPath, "MyTemplates.csv");
                return _userAppDataMyTemplatesPath;
            }
        }
        /// <summary>
        /// The file name is prefixed with userDir when one is given, so users do not share a log
        /// file. This method does not create the file.
        /// </summary>
        public static string SessionLogFilePath(string userDir) {
            return Path.Combine(SessionLogsFolderPath, (string.IsNullOrEmpty(userDir) ? "QI_session.log": $"{userDir}_QI_session.log"));
        }
        /// <summary>
        /// Creates an empty file when none exists, so callers can open it for appending straight
        /// away. File.Create throws if the AdvancedSessionLogs folder does not exist yet.
        /// </summary>
        public static string AdvSessionLogFilePath(string userDir) {
            string path = Path.Combine(AdvancedSessionLogsFolderPath, (string.IsNullOrEmpty(userDir) ? "Advanced_QI_session.log" : $"{userDir}_Advanced_QI_session.log"));
            if (!File.Exists(path))
            {
                File.Create(path).Close(); // Ensure file exists
            }
            return path;

        }
        /// <summary>
        /// Same create-if-missing rule as AdvSessionLogFilePath, applied inside the RecordLogs
        /// folder.
        /// </summary>
        public static string AutomationFilePath(string userDir) {
            string path = Path.Combine(RecordLogsFolderPath, (string.IsNullOrEmpty(userDir) ? "Automation.log" : $"{userDir}_Automation.log"));
            if (!File.Exists(path))
            {
                File.Create(path).Close(); // Ensure file exists
            }
            return path;

        }
        private static string _userAppDataGeneratorFolderPath;
        private static string _userAppDataDiagonsticFolderPath;
        private static string _reacordLogsFolderPath;
        private static string _advancedSessionLogsFolderPath;
        private static string _sessionLogsFolderPath;
        private static string _curlAutomationFolderPath;
        private string _userAppDataDownloadFolderPath;
        private static string _userAppDataReportTemplateBaseFolderPath;
        private static string _userAppDataAutoScriptBaseFolderPath;
        private static string _userAppDataMyExportsPath;
        private static string _userAppDataMyTemplatesPath;
        private static string _automationFilePath;

        public static string DatabaseFilePath {
            get {
                if (_databaseFilePath == null) _databaseFilePath = Path.Combine(UserAppDataFolderPath, "DalvoVikIndicators.db");
                return _databaseFilePath;
            }
        }
        /// <summary>
        /// A shared options database under the data folder. CurrentUploadDatabasePath names a file
        /// with the same name inside each upload folder.
        /// </summary>
        public static string DatabaseFileUploadedBasedPath
        {
            get
            {
                if (_databaseFileUploadedBasedPath == null) _databaseFileUploadedBasedPath = Path.Combine(UserAppDataFolderPath, "QIFileOptions.db");
                return _databaseFileUploadedBasedPath;
            }
        }
        public static string ConnectionStringFileBased
        {
            get => $"Data Source={DatabaseFileUploadedBasedPath}";
        }
        public string CurrentUploadDatabasePath {
            get {
                return CurrentUploadFileFolderName == null ? null : Path.Combine(CurrentBasedUploadFilePath, CurrentUploadFileFolderName, "QIFileOptions.db");
            }
        }
        
        public static string AutoScriptForCMDFolder
        {
            get
            {
                if (_autoScriptForCMDFolder == null) _autoScriptForCMDFolder = Path.Combine(UserAppDataFolderPath, "AutoScriptsCmd");
                return _autoScriptForCMDFolder;
            }
        }
        /// <summary>
        /// Mirrors AutoScriptFolderPath, but is rooted at AutoScriptsCmd instead of AutoScripts.
        /// </summary>
        public static string AutoScriptFolder(string userDir)
        {
            if (string.IsNullOrEmpty(userDir))
            {
                return AutoScriptForCMDFolder;
            }
            else
            {
                return Path.Combine(AutoScriptForCMDFolder, userDir);
            }
        }
        private static string _databaseFilePath;
        private static string _databaseFileUploadedBasedPath;
        private static string _autoScriptForCMDFolder;

        public string SessionId { get; set; }

        /// <summary>
        /// This and the three error and temp paths below all sit in the current upload folder and
        /// need CurrentUploadFileFolderName to be set.
        /// </summary>
        public string DataColumnsStatisitcsFilePath {
            get {
                return Path.Combine(CurrentUploadFilePath, "dataColumnStatistics.csv");
            }
        }
        public string DataColumnsStatisitcsTempFilePath
        {
            get
            {
                return Path.Combine(CurrentUploadFilePath, "dataColumnStatistics.temp.csv");
            }
        }
        public string DataColumnErrors
        {
            get
            {
                return Path.Combine(CurrentUploadFilePath, "dataColumnErrors.csv");
            }
        }
        public string DataColumnTempErrors
        {
            get
            {
                return Path.Combine(CurrentUploadFilePath, "dataColumnErrors.temp.csv");
            }
        }
        /// <summary>
        /// Takes the file name of the configured "InputFile" and inserts a suffix before its
        /// extension. For example, "claims.csv" becomes "claims_map.csv" in the current upload
        /// folder.
        /// </summary>
        internal string GetMapFileName(SessionConfig _sessionConfig)
        {
            string mapFilePath = Path.GetFileName(_sessionConfig.GetConfigValue("InputFile"));
            mapFilePath = mapFilePath.Replace(Path.GetExtension(mapFilePath), "_map" + Path.GetExtension(mapFilePath));
            mapFilePath = Path.Combine(CurrentUploadFilePath, mapFilePath);
            return mapFilePath;
        }
        /// <summary>
        /// Same construction as GetMapFileName with the suffix "_mapped", so "claims.csv" becomes
        /// "claims_mapped.csv".
        /// </summary>
        internal string GetMappedFileName(SessionConfig _sessionConfig)
        {
            string mapFilePath = Path.GetFileName(_sessionConfig.GetConfigValue("InputFile"));
            mapFilePath = mapFilePath.Replace(Path.GetExtension(mapFilePath), "_mapped" + Path.GetExtension(mapFilePath));
            mapFilePath = Path.Combine(CurrentUploadFilePath, mapFilePath);
            return mapFilePath;
        }
        /// <summary>
        /// Same construction with the suffix "_mapped_xwalked", so "claims.csv" becomes
        /// "claims_mapped_xwalked.csv".
        /// </summary>
        internal string GetMappedXWalkedFileName(SessionConfig _sessionConfig)
        {
            string mapFilePath = Path.GetFileName(_sessionConfig.GetConfigValue("InputFile"));
            mapFilePath = mapFilePath.Replace(Path.GetExtension(mapFilePath), "_mapped_xwalked" + Path.GetExtension(mapFilePath));
            mapFilePath = Path.Combine(CurrentUploadFilePath, mapFilePath);
            return mapFilePath;
        }


        public Mapping CurrentMapping { get; set; }

        // Error handling.
        public bool HasErrors => ErrorMessages != null && ErrorMessages != "";
        /// <summary>
        /// Null and empty both count as no errors. The constructor sets this to an empty string.
        /// </summary>
        public string ErrorMessages { get; private set; }
        public void ClearErrors() => ErrorMessages = "";
        /// <summary>
        /// The Set overloads replace the text and the Add overloads append a newline and the
        /// message. For example, ClearErrors then AddError("a") then AddError("b") gives "\na\nb".
        /// The message-plus-exception Set form also starts with a newline.
        /// </summary>
        public void SetError(string message) => ErrorMessages = message;
        public void SetError(Exception ex) => ErrorMessages = ex.Message;
        public void SetError(string message, Exception ex) => ErrorMessages = $"\n{message}: {ex.Message}";
        public void AddError(string message) => ErrorMessages += $"\n{message}";
        public void AddError(Exception ex) => ErrorMessages += $"\n{ex.Message}";
        public void AddError(string message, Exception ex) => ErrorMessages += $"\n{message}: {ex.Message}";
        public bool HasWarnings => WarningMessages != null && WarningMessages != "";
        public string WarningMessages { get; private set; }
        public void ClearWarnings() => WarningMessages = "";
        /// <summary>
        /// The warning members follow exactly the same replace and append rules as the error
        /// members above.
        /// </summary>
        public void SetWarning(string message) => WarningMessages = message;
        public void SetWarning(Exception ex) => WarningMessages = ex.Message;
        public void SetWarning(string message, Exception ex) => WarningMessages = $"\n{message}: {ex.Message}";
        public void AddWarning(string message) => WarningMessages += $"\n{message}";
        public void AddWarning(Exception ex) => WarningMessages += $"\n{ex.Message}";
        public void AddWarning(string message, Exception ex) => WarningMessages += $"\n{message}: {ex.Message}";

        /// <summary>
        /// Static, so a change from one session affects every instance. ResetMaxColumns is an
        /// instance method but restores this shared value to 200.
        /// </summary>
        public static int MAXCOLS = 200;
        public void ResetMaxColumns() => MAXCOLS = 200;

        public bool AprEnabled { get; private set; }

        public static string ReleaseDate { get; private set; }
        public static string ReleaseVersion { get; private set; }
        public static string ReleaseVersionLabel { get; private set; }

        /// <summary>
        /// Cache memory information
        /// </summary>
        private static IHardwareInfo _hardwareInfo;
        private static bool _hardwareInfoInitialized = false;
        /// <summary>
        /// The library object is constructed at most once per process. A constructor failure is
        /// swallowed and the property then stays null, which is why every caller uses the
        /// null-conditional operator.
        /// </summary>
        private static IHardwareInfo HardwareInfo {
            get {
                if (!_hardwareInfoInitialized) {
                    try {
                        _hardwareInfo = new HardwareInfo();
                    } catch {
                        // Do Nothing
                    }
                    _hardwareInfoInitialized = true;
                }
                return _hardwareInfo;
            }
        }

        /// <summary>
        /// Every construction rewrites the static release values shared by all instances.
        /// AprEnabled is set to false just before those values are built, so the "/apr" suffix is
        /// not added here.
        /// </summary>
        public Global() {
            AprEnabled = false;
            ReleaseDate = "July 2024";
            try {
                // Refreshes the cached memory figures that MemoryUsage and TotalMemory later read.
                // A failure is logged against this instance rather than thrown.
                HardwareInfo?.RefreshMemoryList();
                HardwareInfo?.RefreshMemoryStatus();
            } catch {
                Logger.ShowError("An error occurred initializing the performance counter", this);
            }
            ReleaseVersion = $"2.0.0 {QiConstants.OSBitVersion}{(AprEnabled ? "/apr" : "")}";
            ReleaseVersionLabel = $"v2.0.0 {QiConstants.OSBitVersion}{(AprEnabled ? "/apr" : "")}";
            ErrorMessages = "";
            WarningMessages = "";
        }

        /// <summary>
        /// Returns available physical memory, or 0 when the hardware object is missing or the read
        /// throws, so callers must treat 0 as unknown.
        /// </summary>
        internal static ulong MemoryUsage() {
            try {
                return HardwareInfo?.MemoryStatus.AvailablePhysical ?? 0;
            } catch {
                return 0;
            }
        }

        /// <summary>
        /// Total physical memory, with the same zero fallback as MemoryUsage.
        /// </summary>
        internal static ulong TotalMemory() {
            try {
                return HardwareInfo?.MemoryStatus.TotalPhysical ?? 0;
            } catch {
                return 0;
            }
        }

        /// <summary>
        /// Checks whether the process runs in the Windows Administrators role. Any exception,
        /// including the one thrown where Windows identities are not supported, yields false.
        /// </summary>
        internal static bool IsElevated() {
            try {
                return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
            } catch {
                return false;
            }
        }

        /// <summary>
        /// Builds the module selection as a map from module key to selected flag.
        /// FileUploadDataType must be set beforehand, since Equals is called on it directly.
        /// </summary>
        public Dictionary<string, bool> getModuleSelected(dynamic postParams, SessionConfig _sessionConfig, QiOptionsRepository qiOptionsRepository) {
            Dictionary<string, bool> moduleSelected = new Dictionary<string, bool>();
            // A null body or one that serializes to an empty JSON object means nothing was posted,
            // so the selection is taken from the stored options for the current data version.
            if (postParams == null || JsonConvert.SerializeObject(postParams) == "{}") {
                String majorVersion = "version_" + _sessionConfig.GetConfigValue("Current Data Version");
                String str1 = qiOptionsRepository.GetByNameFileLevel(majorVersion, this)?.Value;
                // When no option is stored, a default VersionController is used. If its Generated
                // part or ModuleGeneratedStatus is null, the selection stays empty.
                VersionController version = (str1 == null) ? new VersionController() : JsonConvert.DeserializeObject<VersionController>(str1);
                if (version.Generated != null && version.Generated.ModuleGeneratedStatus != null) {
                    moduleSelected = version.Generated.ModuleGeneratedStatus;
                    
                }
            } else {
                // The posted object is round-tripped through JSON so that any dynamic shape
                // becomes a plain string-to-bool dictionary.
                var data = JObject.Parse(JsonConvert.SerializeObject(postParams));
                moduleSelected = data.ToObject<Dictionary<string, bool>>();
            }
            // Keys are upper-cased before the lookup, so "psi" and "PSI" match the same allowed
            // entry. A data type that is neither value clears the selection, and the method
            // returns an empty dictionary.
            if (FileUploadDataType.Equals("Inpatient", StringComparison.OrdinalIgnoreCase))
                moduleSelected = moduleSelected.Where(m => QiConstants.InpatientAvaliableModules.Contains(m.Key.ToUpper())).ToDictionary(m => m.Key, m => m.Value);
            else if(FileUploadDataType.Equals("Emergency", StringComparison.OrdinalIgnoreCase))
                moduleSelected = moduleSelected.Where(m => QiConstants.EmergencyAvaliableModules.Contains(m.Key.ToUpper())).ToDictionary(m => m.Key, m => m.Value);
            else moduleSelected.Clear();
            return moduleSelected;
        }

        /// <summary>
        /// A null or empty format yields the current local time as "yyMMdd_hhmmss", where "hh" is
        /// the 12-hour clock. Any other value is returned unchanged rather than being used as a
        /// format pattern.
        /// </summary>
        public static string GetDateTimeFileFormat(string format = null) {
            if (string.IsNullOrEmpty(format)) {
                return DateTime.Now.ToString("yyMMdd_hhmmss");
            } else {
                return format;
            }
        }

        /// <summary>
        /// Parses the first four characters of "Current Data Version" as an integer. A missing
        /// value, a value shorter than four characters such as "v8", or a non-numeric prefix falls
        /// back to the fixed year below.
        /// </summary>
        public static int GetCurrentDataVersionYear(SessionConfig _sessionconfig) {
            string dataVersion = _sessionconfig.GetConfigValue("Current Data Version");
            if (dataVersion != null && dataVersion.Length >= 4 && int.TryParse(dataVersion.Substring(0, 4), out int year)) {
                return year;
            }
            return 2024;
        }

        /// <summary>
        /// Cast: Cast object into type without actually calculating result.
        /// </summary>

        public T Cast<T>(T typeHolder, object x) {
            // typeHolder only lets the compiler infer T. An x that is not a T throws
            // InvalidCastException.
            return (T)x;
        }

        public String AddSoftwareVersionDateTime(String version) {
            // Builds a two-line header ending in a newline, stamped with the local time in the
            // current culture's default format.
            return "QUALITY INDICATORS VERSION: " + version + "\nDate Exported: " + DateTime.Now.ToString() + "\n";
        }

        public static String AddSoftwareVersion(String version) {
            return "QUALITY INDICATORS VERSION: " + version;
        }

        public static String AddDateTime() {
            return "Date Exported: " + DateTime.Now.ToString();
        }

        public string MeasuresOuputFileName = "PQE_AREA_MEASURES_OUTFILE_MEAS.csv";

        // Constants for data loading.
        public int DataLoadPass = 2;
        public int DataValidationPass = 1;
        public int numRowsToStageBeforeColumnMatcher = 50;
        public int numRowsToStageBetweenProcAndDiagCodeCheckpoint = 800;
        public bool DataMappingIsPredefined = false;
        public bool UseOptionsFileAndSkipScreens = false;

        /// <summary>
        /// Reads the map file line by line and returns false as soon as a line's first
        /// comma-separated field contains "present on admission", ignoring case. For example,
        /// "Present On Admission,COL7" returns false, while "COL7,present on admission" is skipped
        /// because the phrase is not in the first field. A missing file returns true.
        /// </summary>
        internal bool IsPOANotMapped(SessionConfig _sessionConfig)
        {
            string mapFile = GetMapFileName(_sessionConfig);
            if (System.IO.File.Exists(mapFile))
            {
                string[] vars = System.IO.File.ReadAllLines(mapFile);
                foreach (string s in vars)
                {
                    // The cheap whole-line test filters lines before splitting. Only the first
                    // field decides, so the phrase appearing in a later field does not count as
                    // mapped.
                    if (s.ToLower().Contains("present on admission"))
                    {
                        string[] sarray = s.Split(',');
                        if (sarray.Length > 0)
                        {
                            if (sarray[0].ToLower().Contains("present on admission"))
                                return false;
                        }
                    }

                }
            }
            return true;

        }
        /// <summary>
        /// Returns false if any one of the four target names appears in a line's first field.
        /// Having just one of them mapped is enough; a missing file, or no match, returns true.
        /// </summary>
        internal bool IsPatientDataNotMapped(SessionConfig _sessionConfig)
        {
            string mapFile = GetMapFileName(_sessionConfig);
            if (System.IO.File.Exists(mapFile))
            {
                string[] vars = System.IO.File.ReadAllLines(mapFile);
                foreach (string s in vars)
                {
                    string s1 = s.ToLower();
                    if (s1.Contains("patient id") || s1.Contains("birth date") || s1.Contains("admission date") || s1.Contains("discharge date"))
                    {
                        string[] sarray = s.Split(',');
                        if ((sarray.Length > 0))
                        {
                            sarray[0] = sarray[0].ToLower();
                            if (sarray[0].Contains("patient id") || sarray[0].Contains("birth date") || sarray[0].Contains("admission date") || sarray[0].Contains("discharge date"))
                                return false;
                        }
                    }

                }
            }
            return true;
        }

        public bool MDCAllRecordsMissing = false;

        /// <summary>
        /// Assortment of flags
        /// </summary>
        public bool IsMDCMapped = false;

        /// <summary>
        /// Limits and constants.
        /// </summary>
        public LoggingOptions LoggingOptions = LoggingOptions.GetValueOrDefault(null, null);
        /// <summary>
        /// Limits used when processing data: the value cap for enum variables, the delete batch
        /// size and how often load progress messages are issued.
        /// </summary>
        public int maxValuesForEnumVariable = 100;
        public int numRowsToDeleteAtATime = 2000;
        public int rowsPerDataLoadMessage = 5000;

        public const string referncePopulationKey = "REFR";
        public const string MDCTargetColumn = "Major Diagnostic Category";

        public const int MAXHOSPID = 12;
        public const int MAXHOSPNAME = 50;
        public const int MAXSTRATS = 10;

        /// <summary>
        /// Display settings.
        /// </summary>
        public int precisionForReports = 7;
        /// <summary>
        /// Standard normal z-values for two-sided 95% and 90% confidence intervals.
        /// </summary>
        public double ConfInterval_95Pct = 1.96;
        public double ConfInterval_90Pct = 1.645;

        const string IQIModuleSelectedParm = "IQI Module Selected";
        const string PSIModuleSelectedParm = "PSI Module Selected";
        const string PDIModuleSelectedParm = "PDI Module Selected";
        const string PQIModuleSelectedParm = "PQI Module Selected";
        const string PQEModuleSelectedParm = "PQE Module Selected";

        #region Module Selected
        /// <summary>
        /// Every module starts out selected on a new instance.
        /// </summary>
        public bool IQIModuleSelected = true;
        public bool PSIModuleSelected = true;
        public bool PDIModuleSelected = true;
        public bool PQIModuleSelected = true;
        public bool PQEModuleSelected = true;
        #endregion
        // settings so you can re-run mapping and validation screens

        public int numRowsToShowInDischargeReport = 250;
        /// <summary>
        /// Comma-separated code lists with no spaces, so a split on ',' yields the individual
        /// codes.
        /// </summary>
        public const string PsiPrdayWarningIndicators = "PS04,PS09,PS10,PS11,PS12,PS14,PS15";
        public const string NoCodeStratifiers = "HOSPID,M1AREA,MAREA,M2AREA,M3AREA";
        public int maxDecimals = 15;
    }
}
