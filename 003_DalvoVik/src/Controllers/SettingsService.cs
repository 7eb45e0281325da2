/*
 * Serves the application's settings, upgrade, logging, input-file and telemetry HTTP endpoints
 * under api/SettingsService, reading and writing per-session state. Every helper this controller
 * uses is fetched through the injected provider's GetOrSet, keyed by the session id taken from the
 * current request. Most write endpoints follow one pattern: store the value through the options
 * repository with the Global object, then mirror it into SessionConfig, so that later reads in the
 * session can go to SessionConfig alone. Upgrade download, unzip and progress calls all go through
 * DownloadNewVersion.GetInstance instead of the session provider. Telemetry consent is stored per
 * user name and copied into Global.
 */
using Microsoft.AspNetCore.Authorization;
using DalvoVik.Attributes;
using DalvoVik.Business;
using DalvoVik.Database.Models;
using DalvoVik.Helpers;
using DalvoVik.Models;
using DalvoVik.Models.ReportModels;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Microsoft.AspNetCore.Authentication;
using DalvoVik.Repositories;
using System.Collections.Generic;

namespace DalvoVik.Controllers
{
    [Route("api/[controller]")]
    [DalvoVikService()]
    public class SettingsService : Controller
    {

        /// <summary>
        /// The only field set by the constructor; every other member below is a computed property
        /// that goes back to this provider on each access.
        /// </summary>
        private readonly IAHRQServiceProvider _qualanixServiceProvider;

        /// <summary>
        /// Read from Request on every access, so none of the session-keyed properties below can be
        /// used outside a request.
        /// </summary>
        string sessionId => HttpRequestHelper.GetDalvoVikSessionId(Request);

        /// <summary>
        /// Each property re-resolves its object through GetOrSet with the session id, so requests
        /// that carry the same session id ask the provider for the same key.
        /// </summary>
        private SessionConfig _sessionConfig => _qualanixServiceProvider.GetOrSet<SessionConfig>(sessionId);

        private RecordAndPlayService _recordAndPlay => _qualanixServiceProvider.GetOrSet<RecordAndPlayService>(sessionId);
        private InputFilesRepository _inputFilesRepository => _qualanixServiceProvider.GetOrSet<InputFilesRepository>(sessionId);
        private DataTypeSettingRepository _dataTypeSettingRepository => _qualanixServiceProvider.GetOrSet<DataTypeSettingRepository>(sessionId);
        IConfiguration _configuration => _qualanixServiceProvider.GetOrSet<IConfiguration>(sessionId);

        private Global Global => _qualanixServiceProvider.GetOrSet<Global>(sessionId);
        private QiOptionsRepository _qiOptionsRepository => _qualanixServiceProvider.GetOrSet<QiOptionsRepository>(sessionId);
        /// <summary>
        /// A new Settings is built on each access from the session's Global, options repository and
        /// telemetry logger, so two uses inside one action get two separate instances.
        /// </summary>
        private Settings _settings => new Settings(Global, _qiOptionsRepository, _telemetryLogger);

        private TelemetryLogger _telemetryLogger => _qualanixServiceProvider.GetOrSet<TelemetryLogger>(sessionId);
        private UserTelemetryStatusRepository _userTelemetryStatusRepository => _qualanixServiceProvider.GetOrSet<UserTelemetryStatusRepository>(sessionId);


        public SettingsService(IAHRQServiceProvider qualanixServiceProvider)
        {
            this._qualanixServiceProvider = qualanixServiceProvider;
        }

        [DalvoVikAPI(SkipRecording = true)]
        [HttpGet, Route("[action]")]
        public IActionResult GetSelectedInputFile()
        {
            // Returns the raw "InputFile" value as the full path; GetSelectedMappedInputFile reads
            // the same key, and GetSelectedInputFileReact returns only its file name.
            return Ok(_sessionConfig.GetConfigValue("InputFile"));
        }

        [DalvoVikAPI(SkipRecording = true)]
        [HttpGet, Route("[action]")]
        public IActionResult GetTimeoutSettings()
        {
            // TryParse leaves 0 when a key is missing or not an integer, and Math.Max then raises
            // 0 or a negative value to 1.
            Int32.TryParse(_configuration.GetSection("Timeouts")["LastActiveTimeoutMinutes"], out int lastActiveTimeoutMinutes);
            Int32.TryParse(_configuration.GetSection("Timeouts")["PromptBeforeIdleTimeout"], out int promptBeforeIdleTimeout);
            lastActiveTimeoutMinutes = Math.Max(lastActiveTimeoutMinutes, 1);
            promptBeforeIdleTimeout = Math.Max(promptBeforeIdleTimeout, 1);
            // Adds 1 minute when the idle limit is not above the prompt time. With both keys
            // missing, the values become 1 and 1, so the result is 2 and 1. With 5 and 10, the
            // result is 6 and 10, because the step is applied only once.
            if (lastActiveTimeoutMinutes <= promptBeforeIdleTimeout)
            {
                lastActiveTimeoutMinutes = lastActiveTimeoutMinutes + 1;
            }
            return Ok(new
            {
                LastActiveTimeoutMinutes = lastActiveTimeoutMinutes,
                PromptBeforeIdleTimeout = promptBeforeIdleTimeout
            });
        }

        [DalvoVikAPI(SkipRecording = true)]
        [HttpGet, Route("[action]")]
        public IActionResult GetSelectedMappedInputFile()
        {
            return Ok(_sessionConfig.GetConfigValue("InputFile"));
        }

        [DalvoVikAPI(SkipRecording = true)]
        [HttpPost, Route("[action]")]
        public IActionResult LogUIError([FromBody] JObject postParams)
        {
            // Expects a "log" property in the body and writes its text through Logger with the
            // session's Global.
            Logger.Log("UI ERROR: " + postParams["log"].ToString(), Global);
            return Ok();
        }

        [DalvoVikAPI(SkipRecording = true)]
        [HttpGet, Route("[action]")]
        public IActionResult GetUploadedInputFiles()
        {

            var currentUser = User.GetUserData();
            // The "systemadmin" account passes an empty user name to GetUserFiles, while every
            // other user passes their own name.
            string userNameParam = currentUser.UserName == "systemadmin" ? "" : currentUser.UserName;
            InputFileModel[] getUserFiles = _settings.GetUserFiles(_inputFilesRepository, userNameParam);
            return Ok(getUserFiles);
        }

        [DalvoVikAPI(SkipRecording = true)]
        [HttpPost, Route("[action]")]
        public IActionResult GetCurrentUploadDataType()
        {
            // A POST that returns the data type currently set on Global for uploads, with no body
            // read.
            return Ok(Global.FileUploadDataType);
        }

        [DalvoVikAPI(SkipRecording = true)]
        [HttpGet, Route("[action]")]
        public IActionResult GetIfRequiredDataTypeInstalled()
        {
            // True only when "Current Data Version" has a non-empty value and the generator path
            // from SessionConfig exists on disk.
            return Ok(!string.IsNullOrEmpty(_sessionConfig.GetConfigValue("Current Data Version")) && System.IO.Path.Exists(_sessionConfig.GetGeneratorPath()));
        }

        [DalvoVikAPI(SkipRecording = true)]
        [HttpPost, Route("[action]")]
        public IActionResult GetCurrentUploadDataTypeSetting([FromBody] JObject postParams)
        {
            // settingKey is looked up case-sensitively, unlike settingValue in the setters below,
            // which matches any casing.
            string settingKey = postParams.GetValue("settingKey").Value<string>();
            return Ok(
                _settings.GetDataTypeSetting(_dataTypeSettingRepository, Global.FileUploadDataType, settingKey)
            );
        }

        [DalvoVikAPI(SkipRecording = true)]
        [HttpPost, Route("[action]")]
        public IActionResult GetDataTypeSetting([FromBody] JObject postParams)
        {
            string settingKey = postParams.GetValue("settingKey").Value<string>();
            string dataType = postParams.GetValue("dataType").Value<string>();
            return Ok(
                _settings.GetDataTypeSetting(_dataTypeSettingRepository, dataType, settingKey)
            );
        }


        [DalvoVikAPI(SkipRecording = true)]
        [HttpPost, Route("[action]")]
        public IActionResult SetCurrentUploadDataTypeSetting([FromBody] JObject postParams)
        {

            string settingKey = postParams.GetValue("settingKey").Value<string>();
            // The value is kept as a JToken and serialized as indented JSON. A string "abc" is
            // therefore stored with its quotes as "\"abc\"", and an absent settingValue is stored
            // as the text null.
            var settingValue = postParams.GetValue("settingValue", StringComparison.OrdinalIgnoreCase);
            return Ok(
                _settings.SetCurrentUploadDataTypeSetting(_dataTypeSettingRepository, Global.FileUploadDataType, settingKey, JsonConvert.SerializeObject(
                    settingValue, Formatting.Indented)
                )
            );
        }


        [DalvoVikAPI(SkipRecording = true)]
        [HttpPost, Route("[action]")]
        public IActionResult SetDataTypeSetting([FromBody] JObject postParams)
        {

            string settingKey = postParams.GetValue("settingKey").Value<string>();
            string dataType = postParams.GetValue("dataType").Value<string>();
            var settingValue = postParams.GetValue("settingValue", StringComparison.OrdinalIgnoreCase);
            // Uses the same Settings call as SetCurrentUploadDataTypeSetting, but with the data
            // type supplied by the caller instead of Global.FileUploadDataType.
            return Ok(
                _settings.SetCurrentUploadDataTypeSetting(_dataTypeSettingRepository, dataType, settingKey, JsonConvert.SerializeObject(
                    settingValue, Formatting.Indented)
                )
            );
        }

        [DalvoVikAPI(SkipRecording = true)]
        [HttpGet, Route("[action]")]
        [HttpPost]
        public IActionResult GetSupportedDataTypes()
        {
            // Answers both GET and POST with just the Name of each entry in Global.DataTypes.
            var dataTypes = Global.DataTypes.Select(x => x.Name).ToArray();
            return Ok(dataTypes);
        }

        [DalvoVikAPI(SkipRecording = true)]
        [HttpGet, Route("[action]")]
        [HttpPost]
        public IActionResult GetSupportedAutomationVersion()
        {
            // ConfigurationBinder.Get returns null when the "SupportAutomationVersion" section is
            // absent, so the response body is then null.
            string[] versions = _configuration.GetSection("SupportAutomationVersion").Get<string[]>();
            return Ok(versions);
        }

        /// <summary>
        /// The only action in this class marked AllowAnonymous; it returns the configured contact
        /// address string.
        /// </summary>
        [AllowAnonymous]
        [DalvoVikAPI(SkipRecording = true)]
        [HttpGet, Route("[action]")]
        public IActionResult GetAHRQQIContact()
        {
            var QUALANIXContactEmail = _configuration.GetSection("QUALANIXContactEmail").Get<string>();
            return Ok(QUALANIXContactEmail);
        }

        [DalvoVikAPI(SkipRecording = true)]
        [HttpPost, Route("[action]")]
        public IActionResult OpenDalvoVikDataFolder()
        {
            // Starts explorer.exe on the machine hosting this service, with the user app-data
            // folder as its argument; nothing is sent back but an empty 200.
            ProcessStartInfo info = new ProcessStartInfo
            {
                Arguments = Global.UserAppDataFolderPath,
                FileName = "explorer.exe"
            };
            Process.Start(info);
            return Ok();
        }

        [DalvoVikAPI(SkipRecording = true)]
        [HttpPost, Route("[action]")]
        public IActionResult GetLatestSavedFile()
        {
            // Returns the value last stored by SaveLatestSavedFile under the same key.
            return Ok(_sessionConfig.GetConfigValue("Latest Export Dirctory"));
        }

        [DalvoVikAPI(SkipRecording = true)]
        [HttpGet, Route("[action]")]
        [HttpPost]
        public IActionResult OpenReadMe()
        {
            // The release notes are found relative to the entry assembly's folder, under
            // resources/DalvoVik_Release_Notes.txt.
            var parentPath = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            var readMeFilePath = Path.Combine(parentPath, "resources", "DalvoVik_Release_Notes.txt");
            var FileInfo = new FileInfo(readMeFilePath);

            if (FileInfo.Exists)
            {
                var contentType = FileHelper.GetFormatToDownloadContentType(FileInfo.Extension);
                // The "fileName" header carries the file name for the client, alongside the name
                // given to File().
                Response.Headers.Add("fileName", FileInfo.Name);
                return File(System.IO.File.ReadAllBytes(FileInfo.FullName), contentType, FileInfo.Name);
                
            }

            else
            {

                // When the notes file is missing, the action returns null instead of a result
                // object.
                return null;
            }



        }


        [DalvoVikAPI(SkipRecording = true)]
        [HttpPost, Route("[action]")]
        public IActionResult SaveLatestSavedFile([FromBody] JObject postParams)
        {

            // Without a body, newPath stays "", so an empty path is saved and mirrored.
            string newPath = "";
            if (postParams != null)
            {
                newPath = postParams.GetValue("_path").Value<string>();
                // Replaces the literal token AutomationAddDate with a timestamp. The automation
                // date format is used while automation runs; otherwise null is passed to
                // GetDateTimeFileFormat.
                newPath = newPath.Replace("AutomationAddDate", Global.GetDateTimeFileFormat((Global.AutomationIsRunning ? Global.AutomationDateTimeFormat : null)));
                // During automation with an export folder set, only the file name is kept and
                // placed in that folder. For example, "out/report_AutomationAddDate.csv" becomes
                // "<AutomationExportFolderPath>/report_<date>.csv".
                if (Global.AutomationIsRunning && !string.IsNullOrWhiteSpace(Global.AutomationExportFolderPath))
                {
                    newPath = System.IO.Path.Combine(Global.AutomationExportFolderPath, System.IO.Path.GetFileName(newPath));
                }

            }

            // The session copy is updated only when the repository save reports success, so
            // SessionConfig does not get ahead of the stored option.
            var result = _qiOptionsRepository.Save("Latest Export Dirctory", newPath, Global);
            if (result)
            {
                _sessionConfig.AddOrUpdateConfig("Latest Export Dirctory", newPath);
            }
            return Ok();
        }

        [DalvoVikAPI(SkipRecording = true)]
        [HttpPost, Route("[action]")]
        public void SaveLandingApp([FromBody] object postParams)
        {
        }

        [DalvoVikAPI(SkipRecording = true)]
        [HttpPost, Route("[action]")]
        public IActionResult SaveSkipVersion([FromBody] JObject postParams)
        {

            if (postParams != null)
            {

                // When "_version" is absent, the session's "Installed Version" is skipped instead.
                // Unlike SaveLatestSavedFile, both session keys are written whatever the save
                // returns.
                string version = postParams.GetValue("_version", StringComparison.OrdinalIgnoreCase) != null ? postParams.GetValue("_version", StringComparison.OrdinalIgnoreCase).Value<string>() : _sessionConfig.GetConfigValue("Installed Version");
                _qiOptionsRepository.Save("Skip Installed Version", version, Global);
                _sessionConfig.AddOrUpdateConfig("Skip Installed Version", version);
                _sessionConfig.AddOrUpdateConfig("Save Skip Installed Version", version);
                // "_canAutoUpgradeCheck" is optional; when present, it is turned into "Y" or "N"
                // and written only if it differs from the current session value.
                if (postParams.GetValue("_canAutoUpgradeCheck", StringComparison.OrdinalIgnoreCase) != null)
                {
                    string autoCheckVersionUpgrade = (bool)postParams.GetValue("_canAutoUpgradeCheck", StringComparison.OrdinalIgnoreCase).Value<bool>() ? "Y" : "N";
                    if (autoCheckVersionUpgrade != _sessionConfig.GetConfigValue("Auto Check For Updates"))
                    {
                        _qiOptionsRepository.Save("Auto Check For Updates", autoCheckVersionUpgrade, Global);
                        _sessionConfig.AddOrUpdateConfig("Auto Check For Updates", autoCheckVersionUpgrade);
                    }
                }
            }

            return Ok();
        }

        [DalvoVikAPI(SkipRecording = true)]
        [HttpPost, Route("[action]")]
        public void SaveUserCustomSetting([FromBody] object postParams)
        {
        }

        [DalvoVikAPI(SkipRecording = true)]
        [HttpPost, Route("[action]")]
        public IActionResult CheckUpdates([FromBody] JObject postParams)
        {
            // isLocalhost comes from the request body. Only that flag or the "systemadmin" user
            // name reaches the real upgrade check; every other caller gets the fixed no-update
            // message.
            bool isLocalhost = postParams.GetValue("isLocalhost").Value<bool>();
            var isSystemAdmin = @User.GetUserName() == "systemadmin";
            if (isSystemAdmin || isLocalhost)
            {
                // Unlike ShowUpgrade, this first sets the session's "Skip Installed Version" to
                // the installed version, in the session only and not in the repository, before
                // asking Settings.ShowUpgrade.
                _sessionConfig.AddOrUpdateConfig("Skip Installed Version", _sessionConfig.GetConfigValue("Installed Version"));
                return Ok(_settings.ShowUpgrade(_sessionConfig, _configuration));
            }
            return Ok(new
            {
                show = false,
                message = "<br/>No new update found! You are using the latest version.<br/><br/>"
            });

        }

        [DalvoVikAPI(SkipRecording = true)]
        [HttpPost, Route("[action]")]
        public IActionResult ShowUpgrade([FromBody] JObject postParams)
        {
            bool isLocalhost = postParams.GetValue("isLocalhost").Value<bool>();
            var isSystemAdmin = @User.GetUserName() == "systemadmin";
            if (isSystemAdmin || isLocalhost)
            {
                return Ok(_settings.ShowUpgrade(_sessionConfig, _configuration));
            }
            return Ok(new
            {
                show = false,
                message = "<br/>No new update found! You are using the latest version.<br/><br/>"
            });

        }

        [DalvoVikAPI(SkipRecording = true)]
        [HttpGet, Route("[action]")]
        [HttpPost]
        public IActionResult CanAutoShowUpgrade([FromBody] JObject postParams)
        {
            bool isLocalhost = postParams.GetValue("isLocalhost").Value<bool>();
            var isSystemAdmin = @User.GetUserName() == "systemadmin";

            // True only for the admin or a localhost caller, and only when the session's "Auto
            // Check For Updates" is exactly "Y".
            var canAutoShowUpgrade = (isSystemAdmin || isLocalhost) && _sessionConfig.GetConfigValue("Auto Check For Updates") == "Y";

            return Ok(canAutoShowUpgrade);



        }

        [DalvoVikAPI(SkipRecording = true)]
        [HttpPost, Route("[action]")]
        public IActionResult SaveCanAutoCheckForUpgrades([FromBody] JObject postParams)
        {
            // The Y/N flag is saved and mirrored only when it differs from the session value, the
            // same rule SaveSkipVersion uses.
            string autoCheckVersionUpgrade = (bool)postParams.GetValue("autoCheckForUpgrades", StringComparison.OrdinalIgnoreCase).Value<bool>() ? "Y" : "N";
            if (autoCheckVersionUpgrade != _sessionConfig.GetConfigValue("Auto Check For Updates"))
            {
                _qiOptionsRepository.Save("Auto Check For Updates", autoCheckVersionUpgrade, Global);
                _sessionConfig.AddOrUpdateConfig("Auto Check For Updates", autoCheckVersionUpgrade);
            }
            return Ok();
        }

        [DalvoVikAPI(SkipRecording = true)]
        [DalvoVikApiBackground(ProgressAPI = "GetDownloadStatus")]
        [HttpPost, Route("[action]")]
        public IActionResult DownloadNewApp([FromBody] object postParams)
        {
            var Params = (JObject)postParams;
            // A missing body or a missing "filePath" both yield "", which returns success false
            // without starting a download.
            string filePath = Params != null && Params["filePath"] != null ? Params["filePath"].ToString() : "";
            if (filePath == "")
            {
                return Ok(new
                {
                    success = false,
                    message = "Can not get download link."
                });
            }
            // Takes the text after the last '/' as the file name, so "a/b/setup.zip" gives
            // "setup.zip". A path without '/' gives LastIndexOf -1, and the whole string is kept.
            string fileName = filePath.Substring(filePath.LastIndexOf('/') + 1, (filePath.Length - (filePath.LastIndexOf('/') + 1)));
            // The background attribute names GetDownloadStatus as the progress call; that call,
            // this one and UnzipFile all reach the downloader through GetInstance.
            var downloadNewVersion = DownloadNewVersion.GetInstance();
            return Ok(downloadNewVersion.DownloadNewApp(filePath, fileName, _telemetryLogger));
        }



        [DalvoVikAPI(SkipRecording = true)]
        [HttpPost, Route("[action]")]
        public IActionResult UnzipFile()
        {
            var task = DownloadNewVersion.GetInstance();
            return Ok(task.StartUnzip(Global, _qiOptionsRepository, _telemetryLogger));
        }



        [DalvoVikAPI(SkipRecording = true)]
        [HttpPost, Route("[action]")]
        public IActionResult SetAdvancedLogStatus([FromBody] dynamic postParams)
        {
            // Defaults to false, so a missing body or a missing "isLogging" property stops
            // advanced logging instead of leaving it unchanged.
            var isLogging = false;
            if (postParams != null)
            {
                if (postParams.GetValue("isLogging", StringComparison.OrdinalIgnoreCase) != null)
                {
                    var value = postParams.GetValue("isLogging", StringComparison.OrdinalIgnoreCase)?.Value;

                    // Convert.ToBoolean turns the token's underlying value into a bool, so true
                    // and "true" both start logging.
                    isLogging = Convert.ToBoolean(value);
                }
            }

            if (isLogging)
            {
                _recordAndPlay.StartAdvancedLog(User.GetUserDir());
            }
            else
            {
                _recordAndPlay.StopAdvancedLog(User.GetUserDir());
            }
            return Ok(new
            {
                isLogging = isLogging
            });
        }

        [DalvoVikAPI(SkipRecording = true)]
        [HttpPost, Route("[action]")]
        public IActionResult GetAdvancedLogStatus()
        {
            // Reports the flag held on Global for this session, not a value asked of the recorder.
            return Ok(new
            {
                isLogging = Global.isLogging
            });
        }

        [DalvoVikAPI(SkipRecording = true)]
        [HttpPost, Route("[action]")]
        public IActionResult SaveAdvancedLogReact([FromBody] dynamic postParams)
        {
            try
            {
                // The ".log" suffix is added to whatever "name" holds before any checks;
                // "description" becomes the comment written with the log.
                string path = (string)(postParams.GetValue("name", StringComparison.OrdinalIgnoreCase).Value + ".log");
                string comment = (string)postParams.GetValue("description", StringComparison.OrdinalIgnoreCase).Value;

                var downloadName = string.IsNullOrWhiteSpace(path) ? $"advanced_session_log{DateTime.Now.ToString("MMddyyyy")}.log" : path;
                // Both the folder and the target are made absolute, so names with ".." are
                // resolved before the prefix test.
                string downloadFolder = System.IO.Path.GetFullPath(Global.DownloadFolderPath(User.GetUserDir()));
                string downloadablePath = System.IO.Path.GetFullPath(System.IO.Path.Combine(downloadFolder, downloadName));
                // The trailing separator stops a sibling folder from passing. With the folder
                // "C:\dl", the prefix is "C:\dl\", so "C:\dl2\x.log" fails, and a name like "..\x"
                // resolving to "C:\x.log" fails too.
                string downloadFolderPrefix = downloadFolder.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar;
                if (!downloadablePath.StartsWith(downloadFolderPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    return Ok(new
                    {
                        success = false,
                        message = "Invalid log file name."
                    });
                }
                // An existing file with the same name is deleted, followed by a 100 ms pause
                // before Logger writes the new log.
                if (System.IO.File.Exists(downloadablePath))
                {
                    System.IO.File.Delete(downloadablePath);
                    System.Threading.Thread.Sleep(100);
                }

                return Ok(Logger.SaveAdvancedSessionLog(downloadablePath, Global, User.GetUserDir(), comment));
            }
            catch (Exception ex)
            {
                return Ok(new
                {
                    success = false,
                    message = ex.Message
                });
            }



        }

        [DalvoVikAPI(SkipRecording = true)]
        [HttpPost, Route("[action]")]
        public IActionResult SaveAdvancedLog([FromBody] object postParams)
        {
            return Ok(new
            {
                success = true
            });

        }

        [DalvoVikAPI(SkipRecording = true)]
        [HttpPost, Route("[action]")]
        public void SendAdvancedSessionLog([FromBody] dynamic postParams)
        {
            string path = "";
            if (postParams != null)
            {
                // Without a body, path stays "" and is still passed on with the user's download
                // folder and user directory.
                path = postParams.GetValue("path", StringComparison.OrdinalIgnoreCase);
            }

            _settings.SendAdvancedSessionLogWithFile(path, Global.DownloadFolderPath(User.GetUserDir()), User.GetUserDir());
        }

        [DalvoVikAPI(SkipRecording = true)]
        [HttpPost, Route("[action]")]
        public IActionResult GetDownloadStatus()
        {
            var task = DownloadNewVersion.GetInstance();
            return Ok(task.GetDownloadStatus());

        }

        [DalvoVikAPI(SkipRecording = true)]
        [HttpGet, Route("[action]")]
        public ActionResult<CurrentFile> GetNotNullHeader()
        {
            var dataTypes = Global.DataTypes;
            var lastUploaded = _sessionConfig.GetConfigValue("InputFile");
            // File.Exists is false for a missing path and for null alike; in that case only the
            // supported data types are filled in and lastUploaded is "".
            if (!System.IO.File.Exists(lastUploaded))
            {
                return Ok(new DalvoVik.Models.ReportModels.CurrentFile()
                {
                    lastUploaded = "",
                    currentDataFile = null,
                    currentDataFileName = null,
                    currentDataFileExtension = null,
                    dataType = null,
                    supportedDataTypes = dataTypes.Select(x => x.Name).ToArray(),
                    lastAppendedFiles = null
                });
            }
            var lastAppendedFiles = _sessionConfig.GetConfigValue("PreviousAppendConfigs");
            List<PreviousAppendConfig> previousConfig = null;
            // "PreviousAppendConfigs" holds a JSON list. Each entry becomes a two-item array of
            // its FilePath and its RowCount as text, and the list stays null when the key is
            // unset.
            if (lastAppendedFiles != null)
            {
                previousConfig = JsonConvert.DeserializeObject<List<PreviousAppendConfig>>(lastAppendedFiles);
            }
            return Ok(new DalvoVik.Models.ReportModels.CurrentFile()
            {
                lastUploaded = _sessionConfig.GetConfigValue("FileLastUploaded") ?? "less than one day ago on xx/xx/xxx hh:mm pm - xxxx rows",
                currentDataFile = lastUploaded,
                currentDataFileName = Path.GetFileName(lastUploaded),
                currentDataFileExtension = Path.GetExtension(lastUploaded),
                lastAppendedFiles = previousConfig?.Select(x => new[] { x.FilePath, x.RowCount.ToString() }).ToList(),
                dataType = Global.FileUploadDataType,
                supportedDataTypes = dataTypes.Select(x => x.Name).ToArray()

            });
        }

        [DalvoVikAPI(SkipRecording = true)]
        [HttpGet, Route("[action]")]
        public ActionResult<DalvoVik.Models.ReportModels.InputFile> ResetSelectFileAndOptions()
        {
            // Restores the map, statistics and cross-walk file paths from the stored options into
            // the session; each one is copied only when a stored value exists.
            var currentMapFile = _qiOptionsRepository.GetByName("DataErrorFile");
            if (currentMapFile?.Value != null)
            {
                _sessionConfig.AddOrUpdateConfig("MapFile", currentMapFile.Value);
            }
            var currentMappedInputFile = _qiOptionsRepository.GetByName("DataStatisticsFile");
            if (currentMappedInputFile?.Value != null)
            {
                _sessionConfig.AddOrUpdateConfig("MappedInputFile", currentMappedInputFile.Value);
            }
            var currentMappedXWalkedInput = _qiOptionsRepository.GetByName("MappedXWalkedInputFile");
            if (currentMappedXWalkedInput?.Value != null)
            {
                _sessionConfig.AddOrUpdateConfig("MappedXWalkedInputFile", currentMappedXWalkedInput.Value);
            }
            DalvoVik.Database.Models.InputFile inputFile = _inputFilesRepository.GetByKey(Global.CurrentUploadFileDbKey);
            // Captured before "InputFile" is overwritten below, because the folder of the file
            // being discarded is deleted at the end.
            var currentUploadFilePath = _sessionConfig.GetConfigValue("InputFile");
            // Each active key is put back from its "Last" counterpart, which undoes the pending
            // upload selection for this session.
            _sessionConfig.AddOrUpdateConfig("FileOptions" + Global.LastFileUploadDataType, _sessionConfig.GetConfigValue("LastFileOptions" + Global.LastFileUploadDataType));
            _sessionConfig.AddOrUpdateConfig("InputFile", _sessionConfig.GetConfigValue("LastInputFile"));
            _sessionConfig.AddOrUpdateConfig("UploadedIsAppend", _sessionConfig.GetConfigValue("LastUploadedIsAppend"));
            _sessionConfig.AddOrUpdateConfig("PreviousAppendConfigs", _sessionConfig.GetConfigValue("LastPreviousAppendConfigs"));
            _sessionConfig.AddOrUpdateConfig("InputFileDataType", _sessionConfig.GetConfigValue("LastInputFileDataType"));
            Global.FileUploadDataType = _sessionConfig.GetConfigValue("InputFileDataType");
            // Prefers the saved folder name and otherwise falls back to the name of the stored
            // input file's directory; it is null when neither exists.
            Global.CurrentUploadFileFolderName = _sessionConfig.GetConfigValue("LastSelectedInputFileFolderName") ?? (inputFile != null ? new DirectoryInfo(inputFile.Path).Name : null);
            if (inputFile != null)
            {
                // The data version is refreshed from the file-level option only when the input
                // file record for Global.CurrentUploadFileDbKey was found.
                QiOption currentVersionDb = _qiOptionsRepository.GetByNameFileLevel("Current Data Version", Global);
                _sessionConfig.AddOrUpdateConfig("Current Data Version", currentVersionDb?.Value);
            }

            _sessionConfig.Remove("Data Column Errors Prepare XWalk");
            _sessionConfig.Remove("Data Column Statistics Data Load");

            // Collection and finalizers run before the delete, so finalizers of unreferenced
            // objects still holding those files have run before Directory.Delete.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            if (currentUploadFilePath != null)
            {
                try
                {
                    Directory.Delete(Path.GetDirectoryName(Path.GetDirectoryName(currentUploadFilePath)), true);
                }
                catch
                {
                    Logger.Log("Error deleting folder for file: " + currentUploadFilePath, Global);
                }
            }

            return Ok(new { success = true });
        }

        [DalvoVikAPI(SkipRecording = true)]
        [HttpGet, Route("[action]")]
        public IActionResult GetCurrentVersionLabel()
        {
            var currentVersionDb = _sessionConfig.GetConfigValue("Current Data Version");
            // A null or unset version gives just "v".
            return Ok("v" + currentVersionDb);
        }

        [DalvoVikAPI(SkipRecording = true)]
        [HttpGet, Route("[action]")]
        public IActionResult GetCurrentReportType()
        {
            return Ok(new
            {
                success = true,
                message = "placeholder"
            });
        }

        [DalvoVikAPI(SkipRecording = true)]
        [HttpPost, Route("[action]")]
        public IActionResult OpenProgramOptions([FromBody] object postParams)
        {
            return Ok(true);
        }

        [DalvoVikAPI(SkipRecording = true)]
        [HttpPost, Route("[action]")]
        public IActionResult clearDefaultAppInSession()
        {
            return Ok(true);
        }

        [DalvoVikAPI(SkipRecording = true)]
        [HttpGet, Route("[action]")]
        public IActionResult OpenHospitalTable()
        {
            return Ok(true);
        }

        [DalvoVikAPI(SkipRecording = true)]
        [HttpGet, Route("[action]")]
        public void checkToRunCommandLine()
        {
        }

        [DalvoVikAPI(SkipRecording = true)]
        [HttpPost, Route("[action]")]
        public IActionResult ExitApplication([FromBody] bool shouldExit)
        {
            // Environment.Exit ends the whole hosting process, with every session in it, so no
            // response is returned on that path.
            if (shouldExit)
                Environment.Exit(0);
            return Ok(true);
        }

        [DalvoVikAPI(SkipRecording = true)]
        [HttpGet, Route("[action]")]
        public object GetBlankTemplateFileData([FromQuery] string dataType)
        {
            // Returns the Settings result object directly, and MVC serializes it as the response.
            var result = _settings.GetBlankTemplateFiledata(dataType);
            return result;
        }

        [DalvoVikAPI(SkipRecording = true)]
        [HttpPost, Route("[action]")]
        public IActionResult GetSelectedInputFileReact()
        {
            // Sends only the file name part of the session's "InputFile", not its directory.
            return Ok(System.IO.Path.GetFileName(_sessionConfig.GetConfigValue("InputFile")));
        }

        [DalvoVikAPI(SkipRecording = true)]
        [HttpPost, Route("[action]")]
        public void SendContactUsMessage([FromBody] object postParams)
        {
            _settings.SendContactUsMessageWithFile(Global.DownloadFolderPath(User.GetUserDir()));
        }
        [DalvoVikAPI(SkipRecording = true)]
        [HttpPost, Route("[action]")]
        public SendFileTo.MAPIStatus GetMapiStatus([FromBody] object postParams)
        {
            // Returns a fixed status built from null, "DONE" and null, without reading the body.
            return new SendFileTo.MAPIStatus(null, "DONE", null);
        }

        #region Telemetry



        [DalvoVikAPI(SkipRecording = true)]
        [HttpGet, Route("[action]")]
        public IActionResult IsUserTelemetryAcknowledged()
        {

            // Telemetry acknowledgement and status are keyed by the signed-in user's name, not by
            // session.
            return Ok(_userTelemetryStatusRepository.IsAcknowledged(User.GetUserName()));
        }

        [DalvoVikAPI(SkipRecording = true)]
        [HttpGet, Route("[action]")]
        public IActionResult GetUserTelemetryStatus()
        {
            return Ok(_userTelemetryStatusRepository.Get(User.GetUserName()));
        }

        [DalvoVikAPI(SkipRecording = true)]
        [HttpPost, Route("[action]")]
        public IActionResult ChangeOptInUserSettings([FromBody] JObject postParams)
        {
            // Missing flags count as false. The repository is updated first, then the session's
            // Global, and the values are echoed back in the response.
            bool isOptedIn = postParams["isOptedIn"] != null ? (bool)postParams["isOptedIn"] : false;
            bool isAcknowledged = postParams["isAcknowledged"] != null ? (bool)postParams["isAcknowledged"] : false;
            _userTelemetryStatusRepository.ChangeOptInUserSettings(User.GetUserName(), isOptedIn, isAcknowledged);
            //Update Global also
            Global.IsOptedInForTelemetry = isOptedIn;
            
            return Ok(new
            {
                success = true,
                isOptedIn,
                isAcknowledged
            });
        }

        #endregion Telemetry

    }
}
