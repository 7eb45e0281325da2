/*
 * Exposes the automation and recording endpoints over HTTP and hands each request to the session's
 * automation list or record-and-play service. The private properties fetch those services from the
 * provider on every access, keyed by the session id read from the current request, so the
 * controller itself holds only the provider. Most actions pull optional fields from a JSON body by
 * case-insensitive key, substitute defaults for missing ones, and forward them with the caller's
 * user directory. The form-based endpoints instead check an email and password, create a fresh
 * timestamped session with its own folder, run a script there and return its output or log.
 */
using DalvoVik.Attributes;
using DalvoVik.Business;
using DalvoVik.Helpers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace DalvoVik.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    public class AutomationListService : Controller
    {
        private readonly IAHRQServiceProvider _qualanixServiceProvider;

        /// <summary>
        /// Re-read on each access rather than stored, so every property below resolves against the
        /// session of the request being served.
        /// </summary>
        private string sessionId
        {
            get => HttpRequestHelper.GetDalvoVikSessionId(Request);
        }

        /// <summary>
        /// Like the properties that follow, this asks the provider for the instance stored under
        /// the request's session id, so two requests carrying the same session id get the same
        /// instance.
        /// </summary>
        private RecordAndPlayService _recordAndPlay
        {
            get => _qualanixServiceProvider.GetOrSet<RecordAndPlayService>(sessionId);
        }

        private AutomationList _automationList
        {
            get => _qualanixServiceProvider.GetOrSet<AutomationList>(sessionId);
        }

        private Global Global
        {
            get => _qualanixServiceProvider.GetOrSet<Global>(sessionId);
        }

        private Repositories.UsersRepository _usersRepository
        {
            get => _qualanixServiceProvider.GetOrSet<Repositories.UsersRepository>(sessionId);
        }

        private IConfiguration _configuration
        {
            get => _qualanixServiceProvider.GetOrSet<IConfiguration>(sessionId);
        }

        private TelemetryLogger _telemetryLogger
        {
            get => _qualanixServiceProvider.GetOrSet<TelemetryLogger>(sessionId);
        }

        public AutomationListService(IAHRQServiceProvider qualanixServiceProvider)
        {
            _qualanixServiceProvider = qualanixServiceProvider;
        }

        [HttpPost("[action]")]
        [ProducesResponseType(typeof(object), 200)]
        [DalvoVikAPI(SkipRecording = true)]
        public IActionResult GetAutoFiles([FromBody] dynamic postParams)
        {
            // A missing body or key leaves the empty string, and the call then passes it through
            // unchanged.
            string filter = "";
            if (postParams != null)
            {
                if (postParams.GetValue("filter", StringComparison.OrdinalIgnoreCase) != null)
                {
                    filter = (string)(postParams.GetValue("filter", StringComparison.OrdinalIgnoreCase).Value);
                }
            }
            string sortType = "";
            if (postParams != null)
            {
                if (postParams.GetValue("sortType", StringComparison.OrdinalIgnoreCase) != null)
                {
                    sortType = (string)(postParams.GetValue("sortType", StringComparison.OrdinalIgnoreCase).Value);
                }
            }
            // Defaults to the first page; Convert.ToInt16 throws for a value outside
            // -32768..32767, for example 40000.
            int page = 1;
            if (postParams != null)
            {
                if (postParams.GetValue("page", StringComparison.OrdinalIgnoreCase) != null)
                {
                    page = Convert.ToInt16(postParams.GetValue("page", StringComparison.OrdinalIgnoreCase).Value);
                }
            }
            return Ok(_automationList.GetAutomationObjectFromFile(filter, sortType, page, User.GetUserDir()));
        }

        [HttpPost("[action]")]
        [DalvoVikAPI(SkipRecording = true)]
        public IActionResult UploadAutoScript([FromBody] dynamic postParams)
        {
            string filePath = "";
            if (postParams != null)
            {
                if (postParams.GetValue("filePath", StringComparison.OrdinalIgnoreCase) != null)
                {
                    filePath = (string)(postParams.GetValue("filePath", StringComparison.OrdinalIgnoreCase).Value);
                }
            }

            string fileDescript = "";
            if (postParams != null)
            {
                if (postParams.GetValue("fileDescript", StringComparison.OrdinalIgnoreCase) != null)
                {
                    fileDescript = (string)(postParams.GetValue("fileDescript", StringComparison.OrdinalIgnoreCase).Value);
                }
            }

            // Stays null unless both name and format are sent; they are joined without a
            // separator, so "login" and ".json" become "login.json".
            string name = null;
            bool isDelete = false;
            if (postParams != null)
            {
                // "description" is used only when "fileDescript" is missing or empty, so a
                // non-empty "fileDescript" wins when both are sent.
                if (string.IsNullOrEmpty(fileDescript))
                {
                    fileDescript = postParams.GetValue("description", StringComparison.OrdinalIgnoreCase) != null
                        ? postParams.GetValue("description", StringComparison.OrdinalIgnoreCase).Value
                        : "";
                }

                if (postParams.GetValue("name", StringComparison.OrdinalIgnoreCase) != null
                    && postParams.GetValue("format", StringComparison.OrdinalIgnoreCase) != null)
                {
                    name = postParams.GetValue("name", StringComparison.OrdinalIgnoreCase).Value
                        + postParams.GetValue("format", StringComparison.OrdinalIgnoreCase).Value;
                }

                if (postParams.GetValue("isDelete", StringComparison.OrdinalIgnoreCase) != null)
                {
                    isDelete = Convert.ToBoolean(postParams.GetValue("isDelete", StringComparison.OrdinalIgnoreCase).Value);
                }
            }
            object data = _automationList.UploadAutoScript(
                                                        filePath,
                                                        fileDescript,
                                                        User.GetUserDir(),
                                                        name,
                                                        isDelete);
            return Ok(data);
        }

        [HttpPost("[action]")]
        [DalvoVikAPI(SkipRecording = true)]
        public IActionResult RunAutomationScript([FromBody] dynamic postParams)
        {
            // Unlike the other JSON actions, a null body is rejected here instead of falling back
            // to defaults.
            if (postParams == null)
            {
                return BadRequest();
            }

            string filePath = "";
            if (postParams.GetValue("filePath", StringComparison.OrdinalIgnoreCase) != null)
            {
                filePath = (string)(postParams.GetValue("filePath", StringComparison.OrdinalIgnoreCase).Value);
            }

            string inputFilePath = "";
            if (postParams.GetValue("inputFile", StringComparison.OrdinalIgnoreCase) != null)
            {
                inputFilePath = (string)(postParams.GetValue("inputFile", StringComparison.OrdinalIgnoreCase).Value);
            }

            string mappingFilePath = "";
            if (postParams.GetValue("mappingFile", StringComparison.OrdinalIgnoreCase) != null)
            {
                mappingFilePath = (string)(postParams.GetValue("mappingFile", StringComparison.OrdinalIgnoreCase).Value);
            }

            string outputFolderPath = "";
            if (postParams.GetValue("outputFolder", StringComparison.OrdinalIgnoreCase) != null)
            {
                outputFolderPath = (string)(postParams.GetValue("outputFolder", StringComparison.OrdinalIgnoreCase).Value);
            }

            string dataVersion = "";
            if (postParams.GetValue("dataVersion", StringComparison.OrdinalIgnoreCase) != null)
            {
                dataVersion = (string)(postParams.GetValue("dataVersion", StringComparison.OrdinalIgnoreCase).Value);
            }

            // Clears the log kept under this session before the run starts, so
            // GetAutomationRunLog, which reads by the same session id, returns entries for the new
            // run.
            AutomationList.ClearLogDictionary(sessionId, "");
            _automationList.RunAutomationScript(
                    filePath,
                    inputFilePath,
                    mappingFilePath,
                    outputFolderPath,
                    dataVersion,
                    sessionId,
                    User);

            return Ok();
        }

        /// <summary>
        /// Every form-triggered run's session id begins with this prefix, for example "CA-team1-"
        /// for directory "team1", which lets the log endpoint find those runs by user directory
        /// alone.
        /// </summary>
        private string GetCurlAutomationSessionIdPrefix(string dirName) => $"CA-{dirName}-";

        [HttpPost("[action]")]
        [AllowAnonymous]
        [DalvoVikAPI(SkipRecording = true)]
        [ApiExplorerSettings(IgnoreApi = true)]
        public IActionResult RunAutomationScriptWithData(
            [FromForm] IFormFile automationFile,
            [FromForm] IFormFile inputFile,
            [FromForm] IFormFile mappingFile,
            [FromForm] string outputFolder,
            [FromForm] string dataVersion,
            [FromForm] string email,
            [FromForm] string password)
        {
            // With login enabled, the credentials must pass; otherwise any supplied email is
            // replaced by "systemadmin" and the run uses that account.
            if (UserLoginService.IsLoginEnabled(_configuration))
            {
                var loginIsSuccess = UserLoginService.IsValidLogin(email, password, _usersRepository);
                if (!loginIsSuccess)
                {
                    return Unauthorized("Password and Username not found");
                }
            }
            else
            {
                email = "systemadmin";
            }

            // Builds the identity the script runs under from the stored user record, taking the
            // place of the cookie identity that anonymous callers lack.
            var user = _usersRepository.GetUser(email);
            var userData = UserLoginService.GetUserData(user);
            var claimsPrincipal = Program.GetClaimsPrincipal(userData);

            // This local shadows the sessionId property only inside this method; the Global,
            // _configuration and _usersRepository properties still resolve with the request's own
            // session id, while the explicit lookups further down use this new id.
            string sessionId = $"{GetCurlAutomationSessionIdPrefix(userData.DirName)}{DateTime.Now:MMddyyyy_HHmmssff}";

            // Each run gets a folder named after its session id, so uploaded files from separate
            // runs land in separate folders.
            var automationScriptFolderPath = Path.Combine(Global.CurlAutomationFolderPath, sessionId);
            Directory.CreateDirectory(automationScriptFolderPath);

            // Path.GetFileName keeps only the last segment of the client's file name, so the copy
            // is written inside the run folder; FileMode.Create overwrites a file of the same
            // name.
            var automationScriptFilePath = Path.Combine(automationScriptFolderPath ,Path.GetFileName(automationFile.FileName));
            using (Stream stream = new FileStream(automationScriptFilePath, FileMode.Create))
            {
                automationFile.CopyTo(stream);
            }

            var automationInputFilePath = Path.Combine(automationScriptFolderPath, Path.GetFileName(inputFile.FileName));
            using (Stream stream = new FileStream(automationInputFilePath, FileMode.Create))
            {
                inputFile.CopyTo(stream);
            }

            var automationMappingFilePath = Path.Combine(automationScriptFolderPath, Path.GetFileName(mappingFile.FileName));
            using (Stream stream = new FileStream(automationMappingFilePath, FileMode.Create))
            {
                mappingFile.CopyTo(stream);
            }

            // A caller's output folder is used only when it is non-blank, exists, and lies inside
            // the user's folder under the default download path; in every other case results go to
            // a new "output" subfolder of the run folder.
            bool useExistingOutputFolder = !string.IsNullOrWhiteSpace(outputFolder) && Directory.Exists(outputFolder)
                && Global.IsInsideFolder(Path.Combine(Global.DefaultDownloadFolderPath, userData.DirName), outputFolder);
            string automationOutputFolderPath = outputFolder;

            if (!useExistingOutputFolder)
            {
                automationOutputFolderPath = Path.Combine(automationScriptFolderPath, "output");
                Directory.CreateDirectory(automationOutputFolderPath);
            }

            // Fetched with the new session id, not through the Global property, so the running
            // flag is set on the state of this run's session.
            Global global = _qualanixServiceProvider.GetOrSet<Global>(sessionId);
            global.AutomationIsRunning = true;

            var serviceProvider = _qualanixServiceProvider.GetOrSet<IServiceProvider>(sessionId);

            Program.RunAutomationScript(
                automationScriptFilePath,
                automationInputFilePath,
                automationMappingFilePath,
                automationOutputFolderPath,
                null, 
                dataVersion,
                sessionId,
                claimsPrincipal,
                global,
                serviceProvider);

            // Only a freshly created output folder is zipped and streamed back as download.zip;
            // when the caller's folder was used, the results stay there and the response is an
            // empty 200.
            if (!useExistingOutputFolder)
            {
                string zipPath = Path.Combine(automationScriptFolderPath, "download.zip");
                ZipFile.CreateFromDirectory(automationOutputFolderPath, zipPath);
                return File(System.IO.File.ReadAllBytes(zipPath), "application/zip", "download.zip");
            }
            else
            {
                return Ok();
            }
        }

        [HttpPost("[action]")]
        [DalvoVikAPI(SkipRecording = true)]
        public IActionResult GetAutomationRunLog()
        {
            // Returns the log recorded under the caller's current session id, the same key
            // RunAutomationScript cleared before starting.
            return Ok(_automationList.GetRunAutomationScriptLog(sessionId));
        }

        [HttpPost("[action]")]
        [DalvoVikAPI(SkipRecording = true)]
        [AllowAnonymous]
        public IActionResult GetCurlAutomationRunLog(
            [FromForm] string email,
            [FromForm] string password)
        {
            if (UserLoginService.IsLoginEnabled(_configuration))
            {
                var loginIsSuccess = UserLoginService.IsValidLogin(email, password, _usersRepository);
                if (!loginIsSuccess)
                {
                    return Unauthorized("Password and Username not found");
                }
            }
            else
            {
                email = "systemadmin";
            }
            // Passes only the "CA-{dirName}-" prefix, not a full session id, so the log is looked
            // up by the user's directory rather than by one timestamped run.
            return Ok(_automationList.GetCurlRunAutomationScriptLog($"{GetCurlAutomationSessionIdPrefix(UserLoginService.GetDirName(email))}"));
        }

        [HttpPost("[action]")]
        [DalvoVikAPI(SkipRecording = true)]
        public void RunAutomationScriptCMD([FromBody] dynamic postParams)
        {
            string filePath = "";
            if (postParams != null)
            {
                // Read by dynamic member access rather than case-insensitive GetValue, so the key
                // must match "filePath" exactly.
                filePath = (string)(postParams.filePath);
            }
            _automationList.RunAutomationScriptCMD(filePath, User.GetUserDir());
        }

        [HttpPost("[action]")]
        [DalvoVikAPI(SkipRecording = true)]
        public IActionResult SetRecordingStatus([FromBody] dynamic postParams)
        {
            // A missing body or key counts as false, so such a request stops recording instead of
            // starting it.
            bool recordingStatus = false;
            if (postParams != null)
            {
                if (postParams.GetValue("isRecording", StringComparison.OrdinalIgnoreCase) != null)
                {
                    // The direct bool cast expects a JSON boolean.
                    recordingStatus = (bool)(postParams.GetValue("isRecording", StringComparison.OrdinalIgnoreCase).Value);
                }
            }

            if(recordingStatus)
            {
                _recordAndPlay.StartRecording(User.GetUserDir());
            }
            else
            {
                _recordAndPlay.StopRecording(User.GetUserDir());
            }
            // Echoes the requested status rather than re-reading it from the service;
            // GetRecordingStatus reports the service's own value.
            return Ok(new
            {
                status = recordingStatus
            });
        }

        [HttpGet("[action]")]
        [DalvoVikAPI(SkipRecording = true)]
        public object GetRecordingStatus()
        {
            return new
            {
                status = _recordAndPlay.GetRecordingStatus()
            };
        }

        [HttpGet("[action]")]
        [DalvoVikAPI(SkipRecording = true)]
        public object RecordingHasActions()
        {
            // Lets the client see whether the current recording has captured any actions.
            return new
            {
                hasActions = _recordAndPlay.AutomationScriptHasActions()
            };
        }

        [HttpPost("[action]")]
        [DalvoVikAPI(SkipRecording = true)]
        public IActionResult SaveRecordingFile([FromBody] dynamic postParams)
        {
            // Missing fields default to empty strings, which are passed on as is.
            string fileName = "";
            if (postParams != null)
            {
                if (postParams.GetValue("fileName", StringComparison.OrdinalIgnoreCase) != null)
                {
                    fileName = (string)(postParams.GetValue("fileName", StringComparison.OrdinalIgnoreCase).Value);
                }
            }

            string fileDescript = "";
            if (postParams != null)
            {
                if (postParams.GetValue("fileDescript", StringComparison.OrdinalIgnoreCase) != null)
                {
                    fileDescript = (string)(postParams.GetValue("fileDescript", StringComparison.OrdinalIgnoreCase).Value);
                }
            }

            object data = _automationList.SaveRecordingFile(fileName, fileDescript, User.GetUserDir());
            return Ok(data);
        }
    }
}
