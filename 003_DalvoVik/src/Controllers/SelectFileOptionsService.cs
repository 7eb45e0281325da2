/*
 * Stores and reads the file import options for a session, per data type, and applies them to the
 * session's current mapping. Options are kept as indented JSON in SessionConfig under
 * "FileOptions" plus Global.FileUploadDataType, so each data type has its own saved set.
 * SetOptions is the main path: it saves the options, rebuilds Global.CurrentMapping, handles
 * appended uploads and loads a mapping file when requested. When both the mapping and crosswalk
 * screens are to be skipped, it also runs the mapping, crosswalk preparation and crosswalk save
 * steps itself. While automation runs with a mapping file path, that path replaces the one the
 * client supplies.
 */
using DalvoVik.Repositories;
using DalvoVik.Business;
using DalvoVik.Helpers;
using DalvoVik.Attributes;
using DalvoVik.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;

namespace DalvoVik.Controllers
{
    /// <summary>
    /// API controller that reads and sets the file import options.
    /// </summary>
    /// <seealso cref="Microsoft.AspNetCore.Mvc.Controller" />
    [DalvoVikService]
    [Route("api/[controller]")]
    public class SelectFileOptionsService : Controller
    {
        /// <summary>
        /// Each process property below is resolved from this provider by session id on every
        /// access, so they all share whatever instances the provider holds for that session.
        /// </summary>
        private readonly IAHRQServiceProvider _qualanixServiceProvider;

        /// <summary>
        /// Gets <see cref="P:SessionId" />.
        /// </summary>
        /// <value>
        /// The <see cref="P:SessionId" />.
        /// </value>
        private string sessionId
        {
            get
            {
                return HttpRequestHelper.GetDalvoVikSessionId(this.Request);
            }
        }
        /// <summary>
        /// Gets the qi options repository.
        /// </summary>
        /// <value>
        /// The qi options repository.
        /// </value>
        private QiOptionsRepository _qiOptionsRepository
        {
            get
            {
                return _qualanixServiceProvider.GetOrSet<QiOptionsRepository>(sessionId);
            }
        }
        private SessionConfig _sessionConfig
        {
            get
            {
                return _qualanixServiceProvider.GetOrSet<SessionConfig>(sessionId);
            }
        }
        private MappingProcess _mappingProcess
        {
            get
            {
                return _qualanixServiceProvider.GetOrSet<MappingProcess>(sessionId);
            }
        }
        private PrepareCrosswalkProcess _preparePrepareCrosswalkProcess
        {
            get
            {
                return _qualanixServiceProvider.GetOrSet<PrepareCrosswalkProcess>(sessionId);
            }
        }
        private CrosswalksProcess _crosswalkProcess
        {
            get
            {
                return _qualanixServiceProvider.GetOrSet<CrosswalksProcess>(sessionId);
            }
        }
        /// <summary>
        /// Gets the global.
        /// </summary>
        /// <value>
        /// The global.
        /// </value>
        private Global Global
        {
            get
            {
                return _qualanixServiceProvider.GetOrSet<Global>(sessionId);
            }
        }
        private TelemetryLogger _telemetryLogger
        {
            get
            {
                return _qualanixServiceProvider.GetOrSet<TelemetryLogger>(sessionId);
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SelectFileOptionsService" /> class.
        /// </summary>
        /// <param name="qualanixServiceProvider">The qualanix service provider.</param>
        public SelectFileOptionsService(IAHRQServiceProvider qualanixServiceProvider)
        {
            _qualanixServiceProvider = qualanixServiceProvider;
        }

        /// <summary>
        /// Gets the file options.
        /// </summary>
        /// <returns></returns>
        [DalvoVikAPI]
        [HttpGet("[action]")]
        public ActionResult<Options> GetOptions()
        {
            Options options = new Options();

            try
            {
                // The key joins the fixed prefix with the data type, so a data type "X" reads
                // "FileOptionsX".
                string? answer = _sessionConfig.GetConfigValue("FileOptions" + this.Global.FileUploadDataType);

                if (answer != null)
                {
                    options = Newtonsoft.Json.JsonConvert.DeserializeObject<Options>(answer);
                    // A saved mapping file that fails ValidFile is cleared and UseMappingFile set
                    // to false in the returned options only; the stored JSON is left unchanged.
                    if (!string.IsNullOrEmpty(options.MappingFilename) && !Business.FileImportProcess.SelectInputFile.ValidFile(options.MappingFilename))
                    {
                        options.MappingFilename = string.Empty;
                        options.UseMappingFile = false;
                    }

                    options.ResultCode = EResultCode.OK;
                    options.Message = String.Empty;
                }
                else
                {
                    // When no options are stored, default Options are returned with an OK result.
                    options = new Options();
                    options.ResultCode = EResultCode.OK;
                    options.Message = String.Empty;
                }
            }
            catch (Exception ex)
            {
                // Errors here go only to telemetry, not to Logger.ShowError, and the client
                // receives an Error result carrying the exception message.
                string str = "An error occurred when trying to get File Option information: " + ex.Message;
                _telemetryLogger.LogErrorTelemetry(ex);

                options = new Options() { Message = str, ResultCode = EResultCode.Error };
            }

            return Ok(options);
        }
        /// <summary>
        /// Gets the default file options.
        /// </summary>
        /// <returns></returns>
        [DalvoVikAPI]
        [HttpGet("[action]")]
        public ActionResult<Options> GetDefaultOptions()
        {

            // Returns the same stored options as GetOptions, not a reset set.
            return GetOptions();
        }
        /// <summary>
        /// Saves the options.
        /// </summary>
        /// <returns></returns>
        [DalvoVikAPI]
        [HttpPost("[action]")]
        public IActionResult SaveOptions()
        {
            // Stores nothing; options are saved only by SetOptions.
            return Ok(true);
        }
        /// <summary>
        /// Sets the options.
        /// </summary>
        /// <returns></returns>
        [DalvoVikAPI]
        [HttpPost("[action]")]
        public IActionResult SetOptions([FromBody] Options postParams)
        {
            Options o = (Options)postParams;
            try
            {
                // The options are saved first and ImportStepsSkipped is reset to false; it becomes
                // true again only at the end of the skip-screens branch.
                _sessionConfig.AddOrUpdateConfig("FileOptions" + Global.FileUploadDataType, Newtonsoft.Json.JsonConvert.SerializeObject(o, Newtonsoft.Json.Formatting.Indented));
                _sessionConfig.AddOrUpdateConfig("ImportStepsSkipped", "false");
                // A new Mapping replaces the session's current one, so every setting below is
                // applied to a fresh object.
                this.Global.CurrentMapping = new Mapping(_sessionConfig, Global);

                bool isAppendedFile = _sessionConfig.GetConfigValue("UploadedIsAppend") == "True";

                // Append configs are updated before the mapping file is selected and before the
                // append itself is handled.
                new AppendFile(Global).UpdateLastAppendConfigsIfApplicable(_sessionConfig, isAppendedFile);

                bool useMappingFile = o.UseMappingFile ?? false;

                // The mapping filename comes from the options only when UseMappingFile is true; a
                // null flag counts as false.
                this.Global.CurrentMapping.Filename = useMappingFile ? o.MappingFilename : null;

                // Automation overrides the filename, but the file is loaded below only if
                // UseMappingFile is also true.
                if (this.Global.AutomationIsRunning && !string.IsNullOrWhiteSpace(this.Global.AutomationMappingFilePath))
                {
                    this.Global.CurrentMapping.Filename = this.Global.AutomationMappingFilePath;
                }

                var selectFileOptions = new Business.FileImportProcess.SelectFileOptions(_telemetryLogger);
                if (this.Global.CurrentMapping.Filename != null && useMappingFile)
                {
                    selectFileOptions.SelectMappingFile(this.Global.CurrentMapping.Filename, _sessionConfig, Global);
                }
                // A null checkbox value keeps the fresh Mapping's setting; for example,
                // FirstRowContainsNames = null leaves firstRowIsColumnHeadings as constructed.
                this.Global.CurrentMapping.firstRowIsColumnHeadings = o.FirstRowContainsNames ?? this.Global.CurrentMapping.firstRowIsColumnHeadings;
                this.Global.CurrentMapping.quoteDelimitedStrings = o.ValuesAreEnclosedInQuotes ?? this.Global.CurrentMapping.quoteDelimitedStrings;

                // HandleAppend runs only while Global.TempAppendFileCreated is false.
                if (isAppendedFile && !Global.TempAppendFileCreated)
                {
                    new AppendFile(Global).HandleAppend(_sessionConfig);
                }

                string filename = _sessionConfig.GetConfigValue("InputFile");

                // Both flags must be exactly true; null counts as false.
                if (o.UseMappingFile == true && o.SkipMappingScreens == true)
                {
                    //have to quick map and prepare crosswalks if mapping process or crosswalks have been skipped before
                    //only do when both mapping screen and crosswalk screen are skipped
                    var mappingScres = _mappingProcess.GetMapping();
                    // SetMapping receives the InputVars part of the current mapping, serialized
                    // back to JSON.
                    _mappingProcess.SetMapping(Newtonsoft.Json.JsonConvert.SerializeObject(mappingScres["InputVars"]));

                    //wait fo a generous 3 seconds
                    System.Threading.Thread.Sleep(3000);

                    // StartPrepare reports whether preparation began; if it did not, the crosswalk
                    // save is skipped but ImportStepsSkipped is still set to true below.
                    bool started = _preparePrepareCrosswalkProcess.StartPrepare();
                    if (started)
                    {
                        ImportProgressModel p = _preparePrepareCrosswalkProcess.GetPrepareCrosswalkProgress();
                        // Polls every 100 ms while below 100 percent and ResultCode is non-zero; a
                        // zero ResultCode ends the loop at once, and the loop has no time limit.
                        while (p.PercentProcessed < 100 && p.ResultCode != 0)
                        {
                            System.Threading.Thread.Sleep(100);
                            p = _preparePrepareCrosswalkProcess.GetPrepareCrosswalkProgress();
                        }

                        // Default crosswalk variables are saved only when preparation reached 100
                        // percent with a non-zero ResultCode.
                        if (p.PercentProcessed >= 100 && p.ResultCode != 0)
                        {
                            System.Threading.Thread.Sleep(100);
                            _crosswalkProcess.SaveCrossWalkVariables(_crosswalkProcess.GetCrosswalkVariables().ToList<CrosswalkVariables>()); //Default Save Crosswalk
                        }
                    }


                    _sessionConfig.AddOrUpdateConfig("ImportStepsSkipped", "true");
                }
            }
            catch (Exception ex)
            {
                // Errors are logged, but the client receives the same acknowledgement either way,
                // so failures do not show in the response.
                Logger.ShowError("", ex, Global);
                _telemetryLogger.LogErrorTelemetry(ex);
            }
            return Ok(new { something = 1, other = "" });
        }
        [DalvoVikAPI]
        [HttpPost("[action]")]
        public IActionResult SetAutoOptions([FromBody] object UseMappingFile, [FromBody] object SkipMappingScreens)
        {
            // Returns the same fixed acknowledgement as SetOptions and changes no state.
            return Ok(new { something = 1, other = "" });
        }
        /// <summary>
        /// Selects the mapping file.
        /// </summary>
        /// <returns></returns>
        [DalvoVikAPI]
        [HttpPost("[action]")]
        public IActionResult SelectMappingFile([FromBody] dynamic postParams)
        {
            // The selectFile property is looked up ignoring case.
            string? mappingFilename = postParams.GetValue("selectFile", StringComparison.OrdinalIgnoreCase);
            if (this.Global.AutomationIsRunning && !string.IsNullOrWhiteSpace(this.Global.AutomationMappingFilePath))
            {
                mappingFilename = this.Global.AutomationMappingFilePath;
            }
            // With no filename from the body or from automation, an Error result asks for a
            // mapping file; otherwise the SelectMappingFile result is returned as it is.
            if (mappingFilename != null)
            {
                var selectFileOptions = new Business.FileImportProcess.SelectFileOptions(_telemetryLogger);
                return Ok(selectFileOptions.SelectMappingFile(mappingFilename, _sessionConfig, this.Global));
            }
            else
            {
                return Ok(new { result = EResultCode.Error, message = "Please select a mapping file." });
            }
        }
    }
}
