/*
 * Serves HTTP endpoints that list, save, delete and download a user's exported files, and that
 * open a script or the folder holding a file on the machine running this service. Each request
 * rebuilds its state from the session id in the request. SessionConfig and Global come from the
 * injected provider through GetOrSet, and a new MyExport is built from the configured InputFile
 * and that Global. Listing and saving pass the user name on to MyExport. Deleting and downloading
 * first resolve the user's download folder through Global and require the target to lie inside it
 * before touching the disk.
 */
using DalvoVik.Attributes;
using DalvoVik.Business;
using DalvoVik.Helpers;
using DalvoVik.Models.ReportModels;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Web;

namespace DalvoVik.Controllers
{
    [Route("api/[controller]")]
    [DalvoVikService]
    [ApiController]
    public class MyExportService : Controller
    {
        private readonly IAHRQServiceProvider _qualanixServiceProvider;
        public MyExportService(IAHRQServiceProvider qualanixServiceProvider)
        {
            _qualanixServiceProvider = qualanixServiceProvider;
        }

        /// <summary>
        /// These properties are evaluated on every access, so each use re-reads the session id from
        /// the current Request and fetches the state again instead of caching it.
        /// </summary>
        private string sessionId { get => HttpRequestHelper.GetDalvoVikSessionId(Request); }
        private SessionConfig _sessionConfig { get => _qualanixServiceProvider.GetOrSet<SessionConfig>(sessionId); }
        private Global _global { get => _qualanixServiceProvider.GetOrSet<Global>(sessionId); }

        /// <summary>
        /// A fresh MyExport is built on every access, from the session's InputFile config value and
        /// its Global.
        /// </summary>
        private MyExport _myExport { get => new MyExport(_sessionConfig.GetConfigValue("InputFile"), _global); }

        [DalvoVikAPI(SkipRecording = true)]
        [HttpGet("[action]")]
        [HttpPost("[action]")]
        public ActionResult<List<ExportFile>> GetMyExportList()
        {
            return Ok(_myExport.GetMyExportedFiles(User.GetUserName()));
        }

        [DalvoVikAPI()]
        [HttpPost("[action]")]
        public IActionResult SaveMyExportList([FromBody] dynamic postParams)
        {
            // A null body still returns 200, with Success false, so callers must check the payload
            // rather than the status code.
            if (postParams != null)
            {
                return Ok(_myExport.SaveToFile(postParams, User.GetUserName()));
            }
            else
            {
                return Ok(new
                {
                    Success = false,
                    Result = "Missing Parameters!"
                });
            }
        }

        [DalvoVikAPI(SkipRecording = true)]
        [HttpPost("[action]")]
        public IActionResult DeleteFromFile([FromBody] dynamic postParams)
        {
            // The file is removed from disk only when it exists and sits inside the user's
            // download folder.
            string filePath = postParams.GetValue("filePath", StringComparison.OrdinalIgnoreCase);
            if (System.IO.File.Exists(filePath) && Global.IsInsideFolder(_global.DownloadFolderPath(User.GetUserDir()), filePath))
            {
                System.IO.File.Delete(filePath);
            }
            // UpdateMyExportedFiles runs whether or not the delete above happened, and the
            // response reports Success true either way.
            _myExport.UpdateMyExportedFiles(filePath, false, true, User.GetUserName());
            return Ok(new
            {
                Success = true,
                Result = "Deleted"
            });
        }
        [DalvoVikAPI(SkipRecording = true)]
        [HttpPost("[action]")]
        public IActionResult DeleteFromFileReact([FromBody] dynamic postParams)
        {
            string filePath = "";
            // A null body or a missing filePath leaves filePath empty, which fails File.Exists and
            // leads to the Not Deleted reply.
            if ((postParams != null) && (postParams.GetValue("filePath", StringComparison.OrdinalIgnoreCase) != null))
            {
                filePath = postParams.GetValue("filePath", StringComparison.OrdinalIgnoreCase).Value;
            }

            if (System.IO.File.Exists(filePath) && Global.IsInsideFolder(_global.DownloadFolderPath(User.GetUserDir()), filePath))
            {
                System.IO.File.Delete(filePath);
                // Here the list is updated only after a file was actually deleted.
                _myExport.UpdateMyExportedFiles(filePath, false, true, User.GetUserName());
                return Ok(new
                {
                    Success = true,
                    Result = "Deleted Deleted Deleted"
                });
            }
            else
            {
                return Ok(new
                {
                    Success = false,
                    Result = "Not Deleted"
                });
            }


        }
        [DalvoVikAPI(SkipRecording = true)]
        [HttpPost("[action]")]
        public IActionResult OpenFile([FromBody] string _filePath)
        {
            System.IO.FileInfo myFile = new System.IO.FileInfo(_filePath);
            // FullName is the absolute, normalized path, so the containment check runs on the
            // resolved location rather than on the raw input.
            if (myFile.Exists && Global.IsInsideFolder(_global.DownloadFolderPath(User.GetUserDir()), myFile.FullName))
            {
                string contentType = myFile.Extension.GetFormatToDownloadContentType();
                // The fileName header repeats the bare name next to the Content-Disposition header
                // that File sets from its third argument.
                Response.Headers.Add("fileName", myFile.Name);
                return File(System.IO.File.ReadAllBytes(myFile.FullName), contentType, myFile.Name);
            }
            return null;
        }
        [DalvoVikAPI(SkipRecording = true)]
        [HttpPost("[action]")]
        public IActionResult DownloadFileByName([FromBody] string fileName)
        {
            string folder = _global.DownloadFolderPath(User.GetUserDir());
            string _filePath = System.IO.Path.GetFullPath(System.IO.Path.Combine(folder, fileName));
            string root = System.IO.Path.GetFullPath(folder).TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar;
            if (!_filePath.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            System.IO.FileInfo myFile = new System.IO.FileInfo(_filePath);
            if (myFile.Exists)
            {
                string contentType = myFile.Extension.GetFormatToDownloadContentType();
                Response.Headers.Add("fileName", myFile.Name);
                return File(System.IO.File.ReadAllBytes(myFile.FullName), contentType, myFile.Name);
            }
            return null;
        }

        [DalvoVikAPI(SkipRecording = true)]
        [HttpPost("[action]")]
        public IActionResult OpenAutomationScript([FromBody] string _filePath)
        {
            var _file = _filePath;
            if (System.IO.File.Exists(_file))
            {
                _myExport.OpenFile(_file);
                // Success reflects only that the file existed; nothing from MyExport.OpenFile's
                // outcome is returned.
                return Ok(new { Success = true });
            }
            return Ok(new { Success = false });
        }

        [DalvoVikAPI(SkipRecording = true)]
        [HttpPost("[action]")]
        public IActionResult OpenFolder([FromBody] string _filePath)
        {
            var _file = _filePath;
            if (System.IO.File.Exists(_file))
            {
                // Explorer's /select switch opens the containing folder with the file highlighted,
                // and the quotes keep a path with spaces as one argument.
                var path = "/select, \"" + _file + "\"";
                System.Diagnostics.Process.Start("explorer.exe", path);
                return Ok(new { Success = true });
            }
            return Ok(new { Success = false });
        }
    }
}
