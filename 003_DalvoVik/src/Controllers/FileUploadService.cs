/*
 * Exposes HTTP endpoints for uploading, tracking and downloading files, and resolves each
 * collaborator per session through the service provider. Upload actions send files ending in .qim
 * to the mapping-file save and all other files to the general save, which gets the current user's
 * name. Failures are logged and returned as an object with success false and the exception
 * message, not as an error status. Download reads files only from inside the current upload folder
 * and returns them as Base64 strings.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Web;
using Microsoft.AspNetCore.Mvc;
using System.Net.Http;
using DalvoVik.Business;
using DalvoVik.Models;
using System.IO;
using DalvoVik.Business.Helper; 
using Microsoft.AspNetCore.Authorization; 
using DalvoVik.Attributes;
using DalvoVik.Helpers;

namespace DalvoVik.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    [DalvoVikService]
    public class FileUploadService : Controller
    {
        private readonly IAHRQServiceProvider _qualanixServiceProvider;
        /// <summary>
        /// These are expression-bodied properties, so each access reads the session id from the
        /// current request again and repeats the provider lookup keyed by that id.
        /// </summary>
        private string sessionId => HttpRequestHelper.GetDalvoVikSessionId(Request);
        private SessionConfig _sessionconfig => _qualanixServiceProvider.GetOrSet<SessionConfig>(sessionId);
        private DataLoaderProcess _dataLoaderProcess => _qualanixServiceProvider.GetOrSet<DataLoaderProcess>(sessionId);
        private Global Global => _qualanixServiceProvider.GetOrSet<Global>(sessionId);
        private FileUploadProcess _fileUploadProcess => _qualanixServiceProvider.GetOrSet<FileUploadProcess>(sessionId);
        private TelemetryLogger _telemetryLogger => _qualanixServiceProvider.GetOrSet<TelemetryLogger>(sessionId);

        public FileUploadService(IAHRQServiceProvider qualanixServiceProvider)
        {
            _qualanixServiceProvider = qualanixServiceProvider;
        }

        [DalvoVikAPI(SkipRecording = true, SkipLogging = true)]
        [DalvoVikApiBackground(ProgressAPI = "GetFileUploadProgress")]
        [HttpPost("[action]")]
        [RequestFormLimits(MultipartBodyLengthLimit = 2804192040)]
        [RequestSizeLimit(2804192040)]
        public async Task<Object> UploadSelectedFile([FromForm] FileModel postParams)
        {
            try
            {
                // The comparison ignores case, so "map.QIM" gives ".qim" and goes to the mapping
                // save. A null fileName makes GetExtension return null, and ToLower then throws
                // into the catch below.
                if (Path.GetExtension(postParams.fileName).ToLower() == ".qim")
                    return _fileUploadProcess.SaveMappingFile(postParams, _sessionconfig);
                else
                    return await _fileUploadProcess.SaveFile(postParams, _sessionconfig, User.GetUserName());
            }
            catch (Exception ex)
            {
                Logger.ShowError(ex.Message, Global);
                _telemetryLogger.LogErrorTelemetry(ex);
                // Clients get a result with the same shape as a normal upload result, with empty
                // UploadType and Md5 and the error text in DisplayMessage.
                return new { success = false, UploadType = "", Md5 = "", DisplayMessage = ex.Message };
            }

            
        }

        [DalvoVikAPI(SkipRecording = true, SkipLogging = true)]
        [HttpPost("[action]")]
        [RequestFormLimits(MultipartBodyLengthLimit = 2804192040)]
        [RequestSizeLimit(2804192040)]
        public Object UploadHospitalFile([FromForm] FileModel postParams)
        {
            try
            {
                return _fileUploadProcess.UploadHospitalFileIntoServer(postParams);
            }
            catch (Exception ex)
            {
                Logger.ShowError(ex.Message, Global);
                return new { success = false, UploadType = "", Md5 = "", DisplayMessage = ex.Message };
            }
        }

        [DalvoVikAPI]
        [HttpPost("[action]")]
        public async Task<object> UploadSelectedFileAutomation([FromBody] FileModel postParams)
        {
            // When automation is not running, the call reports success without saving anything.
            if (!Global.AutomationIsRunning)
                return new { Success = true };

            try
            {
                if (Path.GetExtension(postParams.fileName).ToLower() == ".qim")
                    return _fileUploadProcess.SaveMappingFile(postParams, _sessionconfig);
                else
                    return await _fileUploadProcess.SaveFile(postParams, _sessionconfig, User.GetUserName());
            }
            catch (Exception ex)
            {
                Logger.ShowError(ex.Message, Global);
                _telemetryLogger.LogErrorTelemetry(ex);
                return new { success = false, UploadType = "", Md5 = "", DisplayMessage = ex.Message };
            }
        }

        [DalvoVikAPI(SkipRecording = true)]
        [DalvoVikApiProgressStatus(PercentProcessed = "PercentProcessed")]
        [HttpPost("[action]")]
        public Object GetFileUploadProgress()
        {
            // The progress attribute on this action reads the PercentProcessed value from the
            // returned object.
            return _fileUploadProcess.GetFileUploadProgress();
        }

        [DalvoVikAPI(SkipRecording = true)]        
        [HttpPost("[action]")]
        public Object UploadFile()
        {
            // The HttpResponseMessage only holds a status and a phrase; it is turned into an
            // ordinary status-code result at the end.
            var result = new HttpResponseMessage();
            try
            {
                // The charset from Content-Type is used when one is given, and UTF-8 otherwise.
                var encoding = Microsoft.Net.Http.Headers.MediaTypeHeaderValue.Parse(Request.ContentType).Encoding ?? System.Text.Encoding.UTF8;
                string content = Helper.SaveFile(encoding, Helper.GetBoundary(Request.ContentType), Request.Body);
                result.StatusCode = System.Net.HttpStatusCode.OK;
                result.ReasonPhrase = content;
            }
            catch (Exception ex)
            {
                _telemetryLogger.LogErrorTelemetry(ex);
                Console.WriteLine("Error: " + ex.Message);
                result.StatusCode = System.Net.HttpStatusCode.InternalServerError;
                result.ReasonPhrase = ex.Message;
            }
            // On success this is 200 with the string from Helper.SaveFile as the body; on failure
            // it is 500 with the exception message.
            return StatusCode((int)result.StatusCode, result.ReasonPhrase);
        }

        [DalvoVikAPI(SkipRecording = true)]
        [HttpPost("[action]")]
        public IActionResult DownloadFile([FromBody] dynamic postParams)
        {
            List<string> fileBase64 = new List<string>();
            try
            {
                // The body must carry a "path" member, matched ignoring case, whose items are each
                // cast to a file path string.
                var rjPath = postParams.GetValue("path", StringComparison.OrdinalIgnoreCase);
                foreach (var path in rjPath)
                {
                    string filePath = (string)path;
                    // A path outside the current upload folder throws, and the catch below ends
                    // the loop at that point.
                    if (!Global.IsInsideFolder(Global.CurrentBasedUploadFilePath, filePath))
                        throw new UnauthorizedAccessException("The file is not in the upload folder: " + filePath);
                    Byte[] bytes = System.IO.File.ReadAllBytes(filePath);
                    fileBase64.Add(Convert.ToBase64String(bytes));
                }
            }
            catch (Exception ex)
            {
                _telemetryLogger.LogErrorTelemetry(ex);
                Console.WriteLine("Error: " + ex.Message);
            }

            // Any error is only logged, so the reply still reports success and holds the Base64
            // strings read before the failure, in request order. It is empty if the first path
            // fails.
            return Ok(new { success = fileBase64 });
        }

    }

}
