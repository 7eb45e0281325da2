/*
 * Web API controller that serves and saves per-user program options. The GET reads logging and
 * other options from session config, or from the user's stored text when the session has none,
 * raises the diagnosis and procedure limits to their minimums, caches the result back into session
 * config and returns it as JSON. The two POSTs store posted options in the user repository and in
 * session config, then read them back into the session's Global, restarting file logging or
 * rebuilding dataset columns where needed. Every collaborator is resolved through the service
 * provider, keyed by the session id taken from the current request.
 */
using Microsoft.AspNetCore.Mvc;
using DalvoVik.Attributes;
using DalvoVik.Repositories;
using DalvoVik.Models;
using Newtonsoft.Json;
using DalvoVik.Business;
using System;
using System.Collections.Generic;
using System.Linq;
using DalvoVik.Helpers;

namespace DalvoVik.Controllers
{
    [Route("api/[controller]")]
    public class ProgramOptionService : Controller
    {
        private readonly IAHRQServiceProvider _qualanixServiceProvider;
        /// <summary>
        /// Read from Request on every access, so this property and the GetOrSet properties below
        /// only work while a request is being handled.
        /// </summary>
        string sessionId => HttpRequestHelper.GetDalvoVikSessionId(Request);
        private QiOptionsRepository _qiOptionsRepository => _qualanixServiceProvider.GetOrSet<QiOptionsRepository>(sessionId);
        private SessionConfig _sessionConfig => _qualanixServiceProvider.GetOrSet<SessionConfig>(sessionId);
        private Global Global => _qualanixServiceProvider.GetOrSet<Global>(sessionId);
        private Microsoft.Extensions.Configuration.IConfiguration _configuration => _qualanixServiceProvider.GetOrSet<Microsoft.Extensions.Configuration.IConfiguration>(sessionId);
        private DataTypeSettingRepository _dataTypeSettingRepository => _qualanixServiceProvider.GetOrSet<DataTypeSettingRepository>(sessionId);
        private UsersRepository _usersRepository => _qualanixServiceProvider.GetOrSet<UsersRepository>(sessionId);
        private TelemetryLogger _telemetryLogger => _qualanixServiceProvider.GetOrSet<TelemetryLogger>(sessionId);

        public ProgramOptionService(IAHRQServiceProvider qualanixServiceProvider)
        {
            _qualanixServiceProvider = qualanixServiceProvider;
        }

        [DalvoVikAPI(SkipRecording = true)]
        [HttpGet("[action]")]
        public IActionResult GetProgramOptions()
        {
            try
            {
                // The session value wins; the stored user options are read only when the session
                // config returns null.
                var loggingOptionsText = _sessionConfig.GetConfigValue("LoggingOptions") ?? _usersRepository.GetUserLoggingOptions(this.User.GetUserName());
                var loggingOptions = LoggingOptions.GetValueOrDefault(loggingOptionsText, this.User.GetUserDir());
                PerformanceOptions performanceOptions = new PerformanceOptions()
                {
                    MaxRowsCheck = 10000,
                    IndicatorFlagQueryTimeout = 12 * 3600,
                    ShortQueryTimeout = 60,
                    LogQueryTimeout = 600
                };
                var otherOptionsText = _sessionConfig.GetConfigValue("OtherOptions") ?? _usersRepository.GetUserOtherOptions(this.User.GetUserName());
                var otherOptions = OtherOptions.GetValueOrDefault(otherOptionsText);
                // Values below the floor, including zero, are raised to it: MaxDiags 20 becomes 35
                // and 40 stays 40, and MaxProcs does the same with 30.
                if (otherOptions.MaxDiags == 0 || otherOptions.MaxDiags < 35) otherOptions.MaxDiags = 35;
                if (otherOptions.MaxProcs == 0 || otherOptions.MaxProcs < 30) otherOptions.MaxProcs = 30;

                // Writing the resolved options back means later GETs in this session take them
                // from session config instead of the repository.
                _sessionConfig.AddOrUpdateConfig("LoggingOptions", JsonConvert.SerializeObject(loggingOptions));
                _sessionConfig.AddOrUpdateConfig("OtherOptions", JsonConvert.SerializeObject(otherOptions));

                // Exactly one entry is marked selected when SelSeparator is "Comma" or "Tab"; any
                // other value leaves both unselected.
                var separatorOptions = new List<Dictionary<string, object>> { new Dictionary<string, object> { { "label", "Comma" }, { "selected", otherOptions.SelSeparator == "Comma" } }, new Dictionary<string, object> { { "label", "Tab" }, { "selected", otherOptions.SelSeparator == "Tab" } } };
                // The client keys differ from the property names, for example maxLineLength
                // carries ErrorMsg and logFrequency carries FreqMsg.
                var jsonData = new
                {
                    loggingOptions = new
                    {
                        saveLogEnabled = loggingOptions.SaveLog,
                        saveLogFilePath = loggingOptions.SaveLogFile,
                        maxLogSize = loggingOptions.MaxLogSize,
                        maxLineLength = loggingOptions.ErrorMsg,
                        maxTotalSize = loggingOptions.TotalErrorMsg,
                        logFrequency = loggingOptions.FreqMsg,
                        logLLMQuery = loggingOptions.LogQuery
                    },
                    otherOptions = new
                    {
                        separators = separatorOptions,
                        maxHospitals = otherOptions.MaxHospitals,
                        apiDocPath = "/apidoc/index.html",
                        reactUiPath = "/react-ui/index.html#",
                        maxDiags = otherOptions.MaxDiags,
                        maxProcs = otherOptions.MaxProcs
                    }
                };

                return Ok(jsonData);
            }
            catch (Exception e)
            {
                Logger.ShowError("Error getting program options", e, Global);
                _telemetryLogger.LogErrorTelemetry(e);
            }
            // Reached only after an exception, giving a 400 with no body.
            return BadRequest();
        }

        [DalvoVikAPI(SkipRecording = true)]
        [HttpPost("[action]")]
        public IActionResult SaveLoggingOptions([FromBody] dynamic postParams)
        {
            // Stays false unless the read-back options are non-null, so a failure still returns
            // 200 with success false.
            bool savedLog = false;
            try
            {
                dynamic dynamicOptions = postParams.GetValue("options", StringComparison.OrdinalIgnoreCase);
                // Snapshot of the current settings, needed for the comparisons below because
                // Global.LoggingOptions is replaced later.
                var beforeSaveLogOptions = this.Global.LoggingOptions;
                // The repository gets indented JSON and the session config gets compact JSON of
                // the same posted object.
                _usersRepository.UpdateUserLoggingOptions(this.User.GetUserName(), JsonConvert.SerializeObject(dynamicOptions, Formatting.Indented));
                _sessionConfig.AddOrUpdateConfig("LoggingOptions", JsonConvert.SerializeObject(dynamicOptions));

                // Reading back from the repository rather than using the posted object passes the
                // stored text through GetValueOrDefault with the user directory.
                var loggingOptionsText = _usersRepository.GetUserLoggingOptions(this.User.GetUserName());
                var loggingOptions = LoggingOptions.GetValueOrDefault(loggingOptionsText, this.User.GetUserDir());
                if (loggingOptions != null)
                {
                    // Fires only when SaveLog changes from true to false, and runs before Global
                    // is replaced, so it goes through the old settings.
                    if (beforeSaveLogOptions.SaveLog != loggingOptions.SaveLog && loggingOptions.SaveLog == false)
                    {
                        //Stop loggign to a file
                        Logger.Log("Stop logging to a file at " + DateTime.Now.ToString(), this.Global);
                    }

                    this.Global.LoggingOptions = loggingOptions;
                    // Logging is restarted when SaveLog turns on, or when it stays on and the file
                    // changes; for example, enabled with a.log before and b.log after gives a
                    // restart.
                    if ((beforeSaveLogOptions.SaveLog != loggingOptions.SaveLog && loggingOptions.SaveLog == true)
                        || ((loggingOptions.SaveLog == true) && (beforeSaveLogOptions.SaveLogFile.Equals(loggingOptions.SaveLogFile) == false)))
                    {
                        Logger.InitiateLogging(this.Global);
                    }
                    savedLog = true;
                }
            }
            catch (Exception e)
            {
                Logger.ShowError("Error saving logging options", e, Global);
                _telemetryLogger.LogErrorTelemetry(e);
            }

            return Ok(new { success = savedLog });
        }

        [DalvoVikAPI(SkipRecording = true)]
        [HttpPost("[action]")]
        public IActionResult SaveOtherSettings([FromBody] dynamic postParams)
        {
            try
            {
                // The posted options are turned into a typed OtherOptions so the same minimums as
                // the GET can be applied.
                dynamic dynamicOptions = postParams.GetValue("options", StringComparison.OrdinalIgnoreCase);
                string otherSettings = JsonConvert.SerializeObject(dynamicOptions);
                OtherOptions otherOptions = JsonConvert.DeserializeObject<OtherOptions>(otherSettings);
                if (otherOptions.MaxDiags == 0 || otherOptions.MaxDiags < 35) otherOptions.MaxDiags = 35;
                if (otherOptions.MaxProcs == 0 || otherOptions.MaxProcs < 30) otherOptions.MaxProcs = 30;

                // Serializing the typed object means only OtherOptions properties, with the floors
                // applied, are stored.
                dynamicOptions = otherOptions;
                _usersRepository.UpdateUserOtherOptions(this.User.GetUserName(), JsonConvert.SerializeObject(dynamicOptions, Formatting.Indented));
                _sessionConfig.AddOrUpdateConfig("OtherOptions", JsonConvert.SerializeObject(dynamicOptions));

                // Global gets the options as read back from the repository, after
                // GetValueOrDefault, not the posted object.
                var otherOptionsText = _usersRepository.GetUserOtherOptions(this.User.GetUserName());
                this.Global.OtherOptions = OtherOptions.GetValueOrDefault(otherOptionsText);

                // Cleared and refilled for each data type name, using the session config and
                // Global that were just updated.
                this.Global.datasetColumnsDictionary.Clear();
                var dataTypesNames = DalvoVik.Global.DataTypes.Select(x => x.Name).ToArray();
                foreach (var dataType in dataTypesNames)
                {
                    this.Global.datasetColumnsDictionary.Add(dataType, _dataTypeSettingRepository.GetDatasetColumns(dataType, _sessionConfig, this.Global));
                }
            }
            catch (Exception e)
            {
                Logger.ShowError("Error saving other settings", e, Global);
                _telemetryLogger.LogErrorTelemetry(e);
                // Errors here give a 200 with success false rather than an error status.
                return Ok(new { success = false });
            }

            return Ok(new { success = true });
        }
    }
}
