/*
 * Serves the landing-page API, which builds and refreshes the per-session configuration from
 * stored user options and QI options. Every service property looks up its object from the provider
 * by the session id read from the current request, so all of them share that session's state.
 * LoadPage fills the configuration the first time for a session, then reuses it while the
 * "PopulateSessionConfig" flag is set. Switching or deleting an input file first checks access,
 * changes the stored files, calls Clear for the session and then fills the configuration again.
 * PopulateSessionConfig writes defaults back to storage where values are missing and copies the
 * results into both SessionConfig and Global.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DalvoVik.Attributes;
using DalvoVik.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System.Data;
using DalvoVik.Models.ReportModels;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using DalvoVik.Repositories;
using DalvoVik.Helpers;
using DalvoVik.Business;
using DalvoVik.Database.Models;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json.Linq;

namespace DalvoVik.Controllers
{
    [DalvoVikService]
    [Route("api/[controller]")]
    public class LandingService : Controller
    {
        /// <summary>
        /// Session-keyed provider that every expression-bodied property below resolves through; it
        /// is the only state the controller holds between property accesses.
        /// </summary>
        private readonly IAHRQServiceProvider _qualanixServiceProvider;

        /// <summary>
        /// Computed again on every access from the current Request, so all lookups within one
        /// request use the same session key.
        /// </summary>
        private string sessionId => HttpRequestHelper.GetDalvoVikSessionId(Request);
        /// <summary>
        /// The properties resolve through GetOrSet on each access and cache nothing in the
        /// controller, so after Clear(sessionId) later accesses receive whatever the provider then
        /// holds for the session.
        /// </summary>
        private QiOptionsRepository _qiOptionsRepository => _qualanixServiceProvider.GetOrSet<QiOptionsRepository>(sessionId);
        private InputFilesRepository _inputFileRepository => _qualanixServiceProvider.GetOrSet<InputFilesRepository>(sessionId);
        private SessionConfig _sessionConfig => _qualanixServiceProvider.GetOrSet<SessionConfig>(sessionId);
        private Global Global => _qualanixServiceProvider.GetOrSet<Global>(sessionId);
        private IConfiguration _configuration => _qualanixServiceProvider.GetOrSet<IConfiguration>(sessionId);
        private DataTypeSettingRepository _dataTypeSettingRepository => _qualanixServiceProvider.GetOrSet<DataTypeSettingRepository>(sessionId);
        private UserTelemetryStatusRepository _userTelemetryStatusRepository => _qualanixServiceProvider.GetOrSet<UserTelemetryStatusRepository>(sessionId);
        private UsersRepository _usersRepository => _qualanixServiceProvider.GetOrSet<UsersRepository>(sessionId);
        private TelemetryLogger _telemetryLogger => _qualanixServiceProvider.GetOrSet<TelemetryLogger>(sessionId); 
        /// <summary>
        /// Builds a new Settings object on each access, wired to the session's Global, options
        /// repository and telemetry logger.
        /// </summary>
        private Settings _settings => new Settings(Global, _qiOptionsRepository, _telemetryLogger);
        /// <summary>
        /// Resolves the same type with the same key as _inputFileRepository; the switch and delete
        /// actions use this one and PopulateSessionConfig uses the other.
        /// </summary>
        private InputFilesRepository _inputFilesRepository => _qualanixServiceProvider.GetOrSet<InputFilesRepository>(sessionId);
        private RecordAndPlayService _recordAndPlay => _qualanixServiceProvider.GetOrSet<RecordAndPlayService>(sessionId);

        public LandingService(IAHRQServiceProvider qualanixServiceProvider)
        {
            _qualanixServiceProvider = qualanixServiceProvider;
        }

        // Only used once after login to populating the session config
        private static object lockLoadPage = new object();
        /// <summary>
        /// The lock object is static, so concurrent LoadPage calls are serialized across all
        /// sessions, not just within one session.
        /// </summary>
        [DalvoVikAPI(SkipRecording = true)]
        [HttpGet("[action]")]
        public ActionResult<Report> LoadPage()
        {
            lock (lockLoadPage)
            {
                // The short-circuit skips repopulation only when all three hold: a SessionConfig
                // exists, no automation is running, and the flag written at the end of a
                // successful PopulateSessionConfig is "true". While automation runs, every
                // LoadPage repopulates.
                if (_qualanixServiceProvider.Exists<SessionConfig>(sessionId)
                    && !Global.AutomationIsRunning
                    && _sessionConfig.GetConfigValue("PopulateSessionConfig") == "true")
                {

                    // firstRun is true when "Import File Status" is "N", the default
                    // PopulateSessionConfig saves when no status is stored.
                    return Ok(new Report
                    {
                        result = true,
                        resultData = new ResultData { firstRun = _sessionConfig.GetConfigValue("Import File Status") == "N" }
                    });
                }

                // Runs inside the lock; if it fails partway, the flag is not set and the next
                // LoadPage tries again.
                PopulateSessionConfig(this.User.GetUserName(), this.User.GetUserDir());

                return Ok(new Report
                {
                    result = true,
                    resultData = new ResultData { firstRun = _sessionConfig.GetConfigValue("Import File Status") == "N" }
                });
            }
        }

        [DalvoVikAPI(SkipRecording = true)]
        [HttpPost("[action]")]
        public IActionResult SwitchUploadedInputFile([FromBody] JObject postParams)
        {
            // The JSON body must carry an integer "key" that identifies the stored input file.
            var key = postParams.GetValue("key").Value<int>();

            // Recording and advanced logging are stopped before the input file changes.
            if (Global.isRecording)
                _recordAndPlay.StopRecording(null);

            if (Global.isLogging)
                _recordAndPlay.StopAdvancedLog(null);
            
            // Check permission
            var hasAccess = _settings.HasAccess(_inputFilesRepository, key, this.User.GetUserData());
            // A denied request still gets HTTP 200, with false as the body, so clients must check
            // the value and not the status.
            if (!hasAccess)
                return Ok(false);

            // Update Session Files
            bool success = _settings.SwitchUploadedInputFile(key, _inputFilesRepository, _sessionConfig, this.User.GetUserName());

            // Clear cached _sessionConfig
            _qualanixServiceProvider.Clear(sessionId);
            // Runs outside LoadPage's lock and rebuilds the configuration for the newly selected
            // file; its errors are logged, not thrown, so success reflects only the switch itself.
            PopulateSessionConfig(this.User.GetUserName(), this.User.GetUserDir());


            return Ok(success);
        }
        

        [DalvoVikAPI(SkipRecording = true)]
        [HttpPost("[action]")]
        public IActionResult DeleteUploadedInputFile([FromBody] JObject postParams)
        {
            // Same body contract as SwitchUploadedInputFile: an integer "key".
            var key = postParams.GetValue("key").Value<int>();

            // Check permission
            var hasAccess = _settings.HasAccess(_inputFilesRepository, key, this.User.GetUserData());
            if (!hasAccess)
                return Ok(false);

            // Update Session Files
            bool success = _settings.DeleteUploadedInputFile(_inputFilesRepository, key, Global);

            // Clear cached _sessionConfig
            _qualanixServiceProvider.Clear(sessionId);
            // Rebuilds the configuration after the delete; the current file is then whatever
            // GetCurrentInputFileAndFixCurrentForInCompleteFilesIfNeeded returns, or all
            // input-file keys are set to null.
            PopulateSessionConfig(this.User.GetUserName(), this.User.GetUserDir());

            return Ok(success);
        }

        /// <summary>
        /// Reads the user's stored options and the QI options, saves defaults where values are
        /// missing, and writes the results into sessionConfig and Global. The order matters: the
        /// input-file values set Global's data types before the file-level options and dataset
        /// columns are read.
        /// </summary>
        private void PopulateSessionConfig(string userName, string userDir)
        {
            try
            {
                var sessionConfig = this._sessionConfig;
                var options = this._qiOptionsRepository;
                var inputFile = this._inputFileRepository;
                // When the user has no stored logging options, defaults derived from userDir are
                // saved in indented form, while the compact string is kept for the session.
                string logFeatures = this._usersRepository.GetUserLoggingOptions(userName);
                if (string.IsNullOrEmpty(logFeatures))
                {
                    var logOptions = LoggingOptions.GetValueOrDefault(null, userDir: userDir);
                    logFeatures = JsonConvert.SerializeObject(logOptions);
                    this._usersRepository.UpdateUserLoggingOptions(userName, JsonConvert.SerializeObject(logOptions, Formatting.Indented));
                }

                Global.LoggingOptions = JsonConvert.DeserializeObject<LoggingOptions>(logFeatures);
                // Forces SaveLogFile to this session's log path. If the stored value differs, it
                // is replaced and persisted, and logFeatures is reserialized so the session copy
                // matches.
                if (!string.IsNullOrEmpty(userDir) && !Global.LoggingOptions.SaveLogFile.Equals(Global.SessionLogFilePath(userDir)))
                {
                    Global.LoggingOptions.SaveLogFile = Global.SessionLogFilePath(userDir);
                    logFeatures = JsonConvert.SerializeObject(Global.LoggingOptions);
                    this._usersRepository.UpdateUserLoggingOptions(userName, JsonConvert.SerializeObject(Global.LoggingOptions, Formatting.Indented));
                }

                sessionConfig.AddOrUpdateConfig("LoggingOptions", logFeatures);
                // Old messages are cleared before logging starts again with the options just set
                // on Global.
                Global.logMsg.Clear();
                Logger.InitiateLogging(Global);

                var selectedInputFile = inputFile.GetCurrentInputFileAndFixCurrentForInCompleteFilesIfNeeded(userName);
                if (selectedInputFile != null)
                {
                    Global.CurrentUploadFileFolderName = new DirectoryInfo(selectedInputFile.Path).Name;
                    Global.FileUploadDataType = selectedInputFile.DataType;
                    Global.LastFileUploadDataType = selectedInputFile.DataType;
                    string selectedInputFileOldName = Path.Combine(selectedInputFile.Path, "Temp", selectedInputFile.Name);
                    sessionConfig.AddOrUpdateConfig("InputFile", selectedInputFileOldName);
                    sessionConfig.AddOrUpdateConfig("LastInputFile", selectedInputFileOldName);
                    sessionConfig.AddOrUpdateConfig("FileLastUploaded", selectedInputFile.AddedDate);
                    sessionConfig.AddOrUpdateConfig("InputFileDataType", selectedInputFile.DataType);
                    sessionConfig.AddOrUpdateConfig("LastInputFileDataType", selectedInputFile.DataType);
                    sessionConfig.AddOrUpdateConfig("LastSelectedInputFileFolderName", Global.CurrentUploadFileFolderName);
                }
                else
                {
                    // With no current file, every input-file key and Global field is set to null,
                    // so values from an earlier population do not remain.
                    Global.CurrentUploadFileFolderName = null;
                    Global.FileUploadDataType = null;
                    Global.LastFileUploadDataType = null;
                    sessionConfig.AddOrUpdateConfig("InputFile", null);
                    sessionConfig.AddOrUpdateConfig("LastInputFile", null);
                    sessionConfig.AddOrUpdateConfig("FileLastUploaded", null);
                    sessionConfig.AddOrUpdateConfig("InputFileDataType", null);
                    sessionConfig.AddOrUpdateConfig("LastInputFileDataType", null);
                    sessionConfig.AddOrUpdateConfig("LastSelectedInputFileFolderName", null);
                }
                // File-level lookups take Global and yield null through ?. when the option is
                // absent, and that null is stored as the session value.
                var prevAppendConfigs = options.GetByNameFileLevel("PreviousAppendConfigs", Global)?.Value;
                sessionConfig.AddOrUpdateConfig("PreviousAppendConfigs", prevAppendConfigs);
                sessionConfig.AddOrUpdateConfig("LastPreviousAppendConfigs", prevAppendConfigs);

                var performanceOptions = options.GetByName("PerformanceOptions")?.Value;
                sessionConfig.AddOrUpdateConfig("PerformanceOptions", performanceOptions);

                var uploadedIsAppend = options.GetByNameFileLevel("UploadedIsAppend", Global)?.Value;
                sessionConfig.AddOrUpdateConfig("UploadedIsAppend", uploadedIsAppend);
                sessionConfig.AddOrUpdateConfig("LastUploadedIsAppend", uploadedIsAppend);

                string otherOptionsString = this._usersRepository.GetUserOtherOptions(userName);
                // if there are no other options for this user insert user level defaults 
                if (string.IsNullOrEmpty(otherOptionsString))
                {
                    var otherOptions = OtherOptions.GetValueOrDefault(null);
                    otherOptionsString = JsonConvert.SerializeObject(otherOptions);
                    this._usersRepository.UpdateUserOtherOptions(userName, JsonConvert.SerializeObject(otherOptions, Formatting.Indented));
                }

                var otherOptions2 = JsonConvert.DeserializeObject<OtherOptions>(otherOptionsString);

                // avoid 0 value or low values
                if (otherOptions2.MaxDiags == 0 || otherOptions2.MaxDiags < 35)
                    otherOptions2.MaxDiags = 35;

                if (otherOptions2.MaxProcs == 0 || otherOptions2.MaxProcs < 30)
                    otherOptions2.MaxProcs = 30;

                this.Global.OtherOptions = otherOptions2;
                sessionConfig.AddOrUpdateConfig("OtherOptions", JsonConvert.SerializeObject(otherOptions2));

                // Cleared first so a repeat population does not Add a data type that is already
                // present. It runs after the input-file keys are written because GetDatasetColumns
                // receives sessionConfig and Global.
                this.Global.datasetColumnsDictionary.Clear();
                var allDataTypes = Global.DataTypes.Select(x => x.Name).ToArray();
                foreach (var dataType in allDataTypes)
                {
                    Global.datasetColumnsDictionary.Add(dataType, _dataTypeSettingRepository.GetDatasetColumns(dataType, sessionConfig, Global));
                }

                var fileOptions = options.GetByNameFileLevel("FileOptions", Global)?.Value;
                if (Global.FileUploadDataType != null)
                {
                    sessionConfig.AddOrUpdateConfig("FileOptions" + Global.FileUploadDataType, fileOptions);
                    // The other type is "Inpatient" when the last type is "Emergency", and
                    // "Emergency" for any other value. Its FileOptions come from that type's last
                    // input file, looked up by path, and are skipped when there is none.
                    var otherDaType = Global.LastFileUploadDataType == "Emergency" ? "Inpatient" : "Emergency";
                    var lastInputFile = inputFile.GetLastInputFile(userName, otherDaType);
                    if (lastInputFile != null)
                    {
                        var lastFileOptions = options.GetByNameFileLevel("FileOptions", lastInputFile.Path)?.Value;
                        sessionConfig.AddOrUpdateConfig("FileOptions" + otherDaType, lastFileOptions);
                    }
                }
                if (Global.LastFileUploadDataType != null)
                {
                    // At this point LastFileUploadDataType equals FileUploadDataType, since both
                    // were set from the same selected file.
                    sessionConfig.AddOrUpdateConfig("LastFileOptions" + Global.LastFileUploadDataType, fileOptions);
                }

                var uploadedPath = options.GetByNameFileLevel("MappedXWalkedInputFile", Global)?.Value;
                sessionConfig.AddOrUpdateConfig("MappedXWalkedInputFile", uploadedPath);

                var latestExportPath = options.GetByName("Latest Export Dirctory")?.Value;
                sessionConfig.AddOrUpdateConfig("Latest Export Dirctory", latestExportPath);

                var dataErrorFile = options.GetByNameFileLevel("DataErrorFile", Global)?.Value;
                sessionConfig.AddOrUpdateConfig("DataErrorFile", dataErrorFile);

                var dataStatisticsFile = options.GetByNameFileLevel("DataStatisticsFile", Global)?.Value;
                sessionConfig.AddOrUpdateConfig("DataStatisticsFile", dataStatisticsFile);

                var advancedDataLoadValidationPath = options.GetByName("advancedDataLoadValidationFilePath")?.Value;
                sessionConfig.AddOrUpdateConfig("advancedDataLoadValidationFilePath", advancedDataLoadValidationPath);

                // A missing status is saved as "N", which makes LoadPage report firstRun as true.
                var updateStatus = options.GetByName("Import File Status")?.Value;
                if (updateStatus == null)
                {
                    updateStatus = "N";
                    options.Save("Import File Status", updateStatus, Global);
                }
                sessionConfig.AddOrUpdateConfig("Import File Status", updateStatus);

                // The data version is read only when a file is selected. When it is empty, the
                // session key is not written, so any earlier value stays.
                string dataVersion = string.Empty;
                if (selectedInputFile != null)
                {
                    dataVersion = _qiOptionsRepository.GetByNameFileLevel("Current Data Version", Global)?.Value;
                }
                if (!string.IsNullOrEmpty(dataVersion))
                {
                    _sessionConfig.AddOrUpdateConfig("Current Data Version", dataVersion);
                }

                var installedVersion = options.GetByName("Installed Version")?.Value;

                // for older installs use 200
                if (installedVersion == null || (installedVersion != null && installedVersion != "2.0.0"))
                {
                    installedVersion = "2.0.0";
                    options.Save("Installed Version", installedVersion, Global);
                }

                sessionConfig.AddOrUpdateConfig("Installed Version", installedVersion);

                if (!string.IsNullOrEmpty(dataVersion))
                {
                    // Per-version state is keyed as "version_" plus the data version. If it is
                    // absent, a fresh VersionController is saved, built from the default generator
                    // flags for the version just written to sessionConfig.
                    var key = "version_" + dataVersion;
                    var val = options.GetByNameFileLevel(key, Global)?.Value;
                    if (val == null)
                    {
                        options.Save(key, JsonConvert.SerializeObject(VersionController.Init(sessionConfig.DefaultGeneratorFlags(sessionConfig.GetConfigValue("Current Data Version")))), Global);
                    }
                    else
                    {
                        // Takes the measures output file from the generated files, preferring a
                        // non-empty "PSI" entry over "PQE". If neither has a value,
                        // MeasuresOuputFileName is left unchanged.
                        var controller = JsonConvert.DeserializeObject<VersionController>(val);
                        var files = controller.Generated?.GeneratedFiles;
                        if (files != null)
                        {
                            if (files.ContainsKey("PSI") && !string.IsNullOrEmpty(files["PSI"]))
                            {
                                this.Global.MeasuresOuputFileName = files["PSI"];
                            }
                            else if (files.ContainsKey("PQE") && !string.IsNullOrEmpty(files["PQE"]))
                            {
                                this.Global.MeasuresOuputFileName = files["PQE"];
                            }
                        }
                    }
                }

                var skipInstalledVersion = options.GetByName("Skip Installed Version")?.Value;

                // for older installs use 0.0.0
                if (skipInstalledVersion == null)
                {
                    // The same default is stored under both the current key and the "Save" key, so
                    // the two start equal.
                    skipInstalledVersion = "0.0.0";
                    options.Save("Skip Installed Version", skipInstalledVersion, Global);
                }

                sessionConfig.AddOrUpdateConfig("Skip Installed Version", skipInstalledVersion);
                sessionConfig.AddOrUpdateConfig("Save Skip Installed Version", skipInstalledVersion);

                var autoUpdateChecker = options.GetByName("Auto Check For Updates")?.Value;
                if (autoUpdateChecker == null)
                {
                    // A missing setting defaults to "Y" and is persisted.
                    autoUpdateChecker = "Y";
                    options.Save("Auto Check For Updates", autoUpdateChecker, Global);
                }

                sessionConfig.AddOrUpdateConfig("Auto Check For Updates", autoUpdateChecker);

                var generatorFolder = options.GetByName("Generator Folder")?.Value;
                if (generatorFolder == null)
                {
                    // A missing generator folder falls back to Global's path and is persisted.
                    generatorFolder = Global.GeneratorFolderPath;
                    options.Save("Generator Folder", generatorFolder, Global);
                }

                sessionConfig.AddOrUpdateConfig("Generator Folder", generatorFolder);

                string indicatorModules = this._qiOptionsRepository.GetByNameFileLevel("SelectedIndicatorModules", Global)?.Value;
                // When no modules are stored, an empty model is used, and every null flag becomes
                // false.
                MeasuresModel model = string.IsNullOrEmpty(indicatorModules) ? new MeasuresModel() : JsonConvert.DeserializeObject<MeasuresModel>(indicatorModules);
                this.Global.IQIModuleSelected = model.IQIModuleSelected ?? false;
                this.Global.PQIModuleSelected = model.PQIModuleSelected ?? false;
                this.Global.PQEModuleSelected = model.PQEModuleSelected ?? false;
                this.Global.PDIModuleSelected = model.PDIModuleSelected ?? false;
                this.Global.PSIModuleSelected = model.PSIModuleSelected ?? false;

                // Overwritten only when the stored value parses as a bool; otherwise Global keeps
                // whatever value it already had.
                if (bool.TryParse(this._qiOptionsRepository.GetByNameFileLevel("Indicate MDC Missing in All input File", Global)?.Value, out var value))
                {
                    Global.MDCAllRecordsMissing = value;
                }

                if (bool.TryParse(this._qiOptionsRepository.GetByNameFileLevel("Indicate MDC is Mapped", Global)?.Value, out var value2))
                {
                    Global.IsMDCMapped = value2;
                }

                Global.IsOptedInForTelemetry = this._userTelemetryStatusRepository.IsTelemetrySharingEnabled(userName);

                // Set last so that it marks a complete run; LoadPage tests this flag to skip
                // repopulation.
                sessionConfig.AddOrUpdateConfig("PopulateSessionConfig", "true");

            }
            catch (Exception ex)
            {
                // Exceptions are logged and reported to telemetry but not rethrown, so callers
                // still return success responses.
                Logger.ShowError("Error processing session", ex, Global);
                _telemetryLogger.LogErrorTelemetry(ex);
            }
        }

        /// <summary>
        /// Always reports firstRun as false without reading any configuration, unlike LoadPage.
        /// </summary>
        [DalvoVikAPI(SkipRecording = true)]
        [HttpGet("[action]")]
        public ActionResult<Report> checkFirstRun()
        {
            return Ok(new Report
            {
                result = true,
                resultData = new ResultData { firstRun = false }
            });
        }

        /// <summary>
        /// Returns the same fixed response as checkFirstRun and does not repopulate the session
        /// configuration.
        /// </summary>
        [DalvoVikAPI(SkipRecording = true)]
        [HttpGet("[action]")]
        public ActionResult<Report> ReLoadPage()
        {
            return Ok(new Report
            {
                result = true,
                resultData = new ResultData { firstRun = false }
            });
        }
    }
}
