/*
 * Serves the mapping-check variables of the caller's session and saves them to files, either all
 * variables or only the recommended ones. Each request reads a session id from the request and
 * uses it to fetch that session's MappingCheck and Global objects from the injected provider.
 * Paths given by the client or built from a name and format are tested with IsInsideFolder against
 * the user's download folder before any save. The React variants build the path themselves, save,
 * and then return the written file's bytes with descriptive response headers.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Microsoft.Win32;
using Microsoft.AspNetCore.Cors;
using System.Net.Mail;
using DalvoVik.Models.ReportModels;
using DalvoVik.Business;
using DalvoVik.Attributes;
using DalvoVik.Helpers;


namespace DalvoVik.Controllers
{
    [DalvoVikService]
    [Route("api/[controller]")]
    public class MappingCheckService : Controller
    {
        private readonly IAHRQServiceProvider _qualanixServiceProvider;
        private string sessionId => HttpRequestHelper.GetDalvoVikSessionId(Request);
        /// <summary>
        /// Evaluated again on every access, so each use looks up the object stored under the
        /// current request's session id.
        /// </summary>
        private MappingCheck _MappingCheckProcess => _qualanixServiceProvider.GetOrSet<MappingCheck>(sessionId);

        private Global Global => _qualanixServiceProvider.GetOrSet<Global>(sessionId);

        public MappingCheckService(IAHRQServiceProvider qualanixServiceProvider)
        {
            _qualanixServiceProvider = qualanixServiceProvider;
        }

        [DalvoVikAPI]
        [HttpGet("[action]")]
        public ActionResult<MapCheck> GetMappingCheckVars()
        {
            return Ok(_MappingCheckProcess.GetMappingCheckVariables());
        }

        [DalvoVikAPI]
        [HttpPost("[action]")]
        public IActionResult SaveMappingCheckAllVars([FromBody] dynamic postParams)
        {
            if (postParams != null)
            {
                // The key is matched ignoring case, so "filefullname" also works; a missing key
                // yields null and leads to the empty-string save below.
                var FileFullName = ((string)postParams.GetValue("FileFullName", StringComparison.OrdinalIgnoreCase));
                // A path that resolves outside the user's download folder ends the request with
                // 400 before anything is written.
                if (FileFullName != null && !IsInsideFolder(Global.DownloadFolderPath(User.GetUserDir()), FileFullName))
                    return BadRequest();
                if (FileFullName != null)
                    return Ok(_MappingCheckProcess.SaveMappingCheckAllVars((string)FileFullName));
            }
            // Reached when the body is null or has no FileFullName; an empty string is passed, and
            // what that means is left to SaveMappingCheckAllVars.
            return Ok(_MappingCheckProcess.SaveMappingCheckAllVars((string)""));
        }

        [HttpGet("[action]")]
        public FileContentResult SaveMappingCheckAllVarsReact(string format, string name, string description)
        {
            // The folder is created first so that the save below has somewhere to write.
            if (!Directory.Exists(Global.DownloadFolderPath(User.GetUserDir())))
                Directory.CreateDirectory(Global.DownloadFolderPath(User.GetUserDir()));
            // Name and format are joined directly, so format must carry its own dot: name "report"
            // and format ".csv" give "<download folder>/report.csv".
            var path = Path.Combine(Global.DownloadFolderPath(User.GetUserDir()), name + format);
            // A name such as "../x" resolves outside the folder; in that case nothing is saved and
            // a null result is returned.
            if (!IsInsideFolder(Global.DownloadFolderPath(User.GetUserDir()), path))
                return null;

            string FileFullName = path;
            if (FileFullName != null)
            {
                var defaultResult = new { result = true, message = "" };
                var saveResult = _MappingCheckProcess.SaveMappingCheckAllVars(FileFullName);
                // defaultResult supplies the shape { result, message } into which the save result
                // is cast, so its result flag can be read.
                var result = Global.Cast(defaultResult, saveResult);
                if (result.result)
                {
                    // These headers pass the description, the file name and the server-side path
                    // to the client along with the raw bytes.
                    Response.Headers.Add("Description", description);
                    Response.Headers.Add("fileName", name + format);
                    Response.Headers.Add("filePath", FileFullName);
                    // The whole file is read into memory and sent as a generic binary download.
                    return File(System.IO.File.ReadAllBytes(FileFullName), "application/octet-stream");
                }
                else
                    return null;
            }
            return null;
        }

        [DalvoVikAPI]
        [HttpPost("[action]")]
        public IActionResult SaveMappingCheckRecommendedVars([FromBody] dynamic postParams)
        {
            if (postParams != null)
            {
                var FileFullName = ((string)postParams.GetValue("FileFullName", StringComparison.OrdinalIgnoreCase));
                if (FileFullName != null && !IsInsideFolder(Global.DownloadFolderPath(User.GetUserDir()), FileFullName))
                    return BadRequest();
                if (FileFullName != null)
                    return Ok(_MappingCheckProcess.SaveMappingCheckRecommandVars((string)FileFullName));
            }
            return Ok(_MappingCheckProcess.SaveMappingCheckRecommandVars((string)""));
        }

        [DalvoVikAPI]
        [HttpPost("[action]")]
        public IActionResult SaveMappingCheckRecommendedVarsReact([FromBody] dynamic postParams)
        {


            // Same inputs as the GET variant, but read from the JSON body, with keys matched
            // ignoring case.
            string format = (string)postParams.GetValue("format", StringComparison.OrdinalIgnoreCase);
            string name = (string)postParams.GetValue("name", StringComparison.OrdinalIgnoreCase);
            string description = (string)postParams.GetValue("description", StringComparison.OrdinalIgnoreCase);

            if (!Directory.Exists(Global.DownloadFolderPath(User.GetUserDir())))
                Directory.CreateDirectory(Global.DownloadFolderPath(User.GetUserDir()));
            var path = Path.Combine(Global.DownloadFolderPath(User.GetUserDir()), name + format);
            if (!IsInsideFolder(Global.DownloadFolderPath(User.GetUserDir()), path))
                return null;

            string FileFullName = path;
            if (FileFullName != null)
            {
                var defaultResult = new { result = true, message = "" };
                var saveResult = _MappingCheckProcess.SaveMappingCheckRecommandVars((string)FileFullName);
                var result = Global.Cast(defaultResult, saveResult);
                // Headers are set before the save result is checked, and a null description is
                // sent as an empty string.
                if (Response != null)
                {
                    Response.Headers.Add("Description", (string)(description ?? ""));
                    Response.Headers.Add("fileName", name + format);
                    Response.Headers.Add("filePath", FileFullName);
                }
                if (result.result)
                {
                    return File(System.IO.File.ReadAllBytes(FileFullName), "application/octet-stream");
                }
                else
                    return null;
            }
            return null;
        }

        /// <summary>
        /// Both paths go through Path.GetFullPath, which resolves ".." segments and makes relative
        /// paths absolute against the current directory. An empty or null base stands for the
        /// current directory.
        /// </summary>
        private static bool IsInsideFolder(string baseFolder, string path)
        {
            var baseFull = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder);
            // The trailing separator stops "/data/u1" from matching "/data/u10/f": the prefix
            // "/data/u1/" does not match it.
            if (!Path.EndsInDirectorySeparator(baseFull))
                baseFull += Path.DirectorySeparatorChar;
            var full = Path.GetFullPath(path);
            // An ordinal, case-sensitive prefix test, so a path that differs from the base only in
            // letter case counts as outside.
            return full.StartsWith(baseFull, StringComparison.Ordinal);
        }

    }
}
