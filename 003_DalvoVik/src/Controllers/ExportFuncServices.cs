/*
 * An ASP.NET Core API controller writes exported raw data, QI mapping files and data error or load
 * reports into a per-user download folder, and reports on their status. Each collaborator is
 * fetched from the injected provider with the session id taken from the current request, so every
 * endpoint works against the objects of the caller's session. The raw-data export endpoints record
 * the written file path, and in the React variant its description, in the session config.
 * GetExportDataStatus later reads those entries back, so an export call must come before any
 * status poll for the status to describe it.
 */
using DalvoVik.Attributes;
using DalvoVik.Business;
using DalvoVik.Helpers;
using DalvoVik.Models;
using DalvoVik.Repositories;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;

namespace DalvoVik.Controllers
{
    /// <summary>
    /// Controller of exporting functions
    /// </summary>
    [DalvoVikService]
    [Route("api/[controller]")]
    public class ExportFuncServices : Controller
    {
        #region Parameters

        /// <summary>
        /// Provider from which every session-scoped object below is resolved; it is the only state
        /// the controller keeps between property accesses.
        /// </summary>
        private readonly IAHRQServiceProvider _qualanixServiceProvider;

        #endregion

        #region Properties

        /// <summary>
        /// Read from the request on every access, so the properties that key on it can only be used
        /// while a request is being handled.
        /// </summary>
        private String sessionId { get { return HttpRequestHelper.GetDalvoVikSessionId(Request); } }

        /// <summary>
        /// Get or set the instance of Validation 
        /// </summary>
        private DataCheck _dataCheck
        {
            // Looked up again on each access instead of being held in a field, so every use goes
            // back through the provider with the current session id.
            get { return _qualanixServiceProvider.GetOrSet<DataCheck>(sessionId); }
        }

        /// <summary>
        /// Get or set the instance of ExportFunProcess object
        /// </summary>
        private ExportFuncProcess _exportFuncProcess
        {
            get
            {
                return _qualanixServiceProvider.GetOrSet<ExportFuncProcess>(sessionId);
            }
        }

        /// <summary>
        /// Get or set the instance of SessionConfig object
        /// </summary>
        private SessionConfig _sessionConfig
        {
            get { return _qualanixServiceProvider.GetOrSet<SessionConfig>(sessionId); }
        }

        /// <summary>
        /// /// Get or set the instance of QiOptionsRepository object
        /// </summary>
        private QiOptionsRepository _qiOptionsRepository
        {
            get
            {
                return _qualanixServiceProvider.GetOrSet<QiOptionsRepository>(sessionId);
            }
        }

        /// <summary>
        /// Get or set the instance of DataLoaderProcess object
        /// </summary>
        private DataLoaderProcess _dataLoaderProcess
        {
            get { return _qualanixServiceProvider.GetOrSet<DataLoaderProcess>(sessionId); }
        }

        /// <summary>
        /// Get global string from Global Context
        /// </summary>
        private Global Global
        {
            get { return _qualanixServiceProvider.GetOrSet<Global>(sessionId); }
        }

        /// <summary>
        /// Session-scoped logger; only ExportDataReact records telemetry through it.
        /// </summary>
        private TelemetryLogger _telemetryLogger
        {
            get { return _qualanixServiceProvider.GetOrSet<TelemetryLogger>(sessionId); }
        }

        #endregion

        #region Export

        /// <summary>
        /// Only the provider is stored here, because session objects are resolved lazily through
        /// the properties once the request, and with it the session id, is available.
        /// </summary>
        public ExportFuncServices(IAHRQServiceProvider qualanixServiceProvider)
        {
            _qualanixServiceProvider = qualanixServiceProvider;
        }

        /// <summary>
        /// Get Export data Options
        /// </summary>
        /// <returns></returns>
        [DalvoVikAPI]
        [HttpGet("[action]")]
        public IActionResult GetExportDataOptions()
        {
            RawDataOptions exportOptions = new RawDataOptions();

            try
            {
                // The upload data type selects which stored options apply; for a data type "abc"
                // the key read below is "ExportRawDataOptions_abc".
                String exportDataType = Global.FileUploadDataType;

                var optionsStr = _sessionConfig.GetConfigValue("ExportRawDataOptions_" + exportDataType);
                // Stored JSON is restored, but both lock flags are recomputed from the current
                // mapping on every call, so stale values in the saved JSON are overwritten.
                if (optionsStr != null)
                {
                    // Exists already
                    exportOptions = JsonConvert.DeserializeObject<RawDataOptions>(optionsStr);
                    exportOptions.isPOALocked = this.Global.IsPOANotMapped(this._sessionConfig);
                    exportOptions.isPatientLocked = this.Global.IsPatientDataNotMapped(this._sessionConfig);
                }
                else
                {
                    // Without saved options the defaults are returned, with lock flags computed
                    // the same way and an OK result.
                    exportOptions = new RawDataOptions();
                    exportOptions.isPOALocked = this.Global.IsPOANotMapped(this._sessionConfig);
                    exportOptions.isPatientLocked = this.Global.IsPatientDataNotMapped(this._sessionConfig);
                    exportOptions.ResultCode = EResultCode.OK;
                    exportOptions.Message = string.Empty;
                }
            }
            catch (Exception e)
            {
                // Failures still answer with HTTP 200; the client has to inspect ResultCode to
                // notice the error.
                var message = "An error occurred when trying to get Export Raw Data Option information: " + e.Message;
                exportOptions = new RawDataOptions { Message = message, ResultCode = EResultCode.Error };
            }

            return Ok(exportOptions);
        }

        /// <summary>
        /// Export Data with react version
        /// </summary>
        /// <param name="postParams"></param>
        /// <returns></returns>
        [DalvoVikAPI]
        [DalvoVikApiBackground(ProgressAPI = "GetExportDataStatus")]
        [HttpPost("[action]")]
        public IActionResult ExportDataReact([FromBody] dynamic postParams)
        {
            // The target folder is built from the optional automation export path and the user's
            // directory, and is created when it does not exist yet.
            var savePath = this.Global.DownloadFolderPath(postParams["automationExportPath"]?.ToString(), JwtExtensions.GetUserDir(User));

            if (!Directory.Exists(savePath))
            {
                Directory.CreateDirectory(savePath);
            }

            // Retrieve options from posted parameters
            var options = postParams["Options"].ToObject<Dictionary<string, object>>();
            // The user's own download folder is ensured separately, since savePath can differ from
            // it when an automation path is posted.
            string userDownloadFolderPath = this.Global.DownloadFolderPath(JwtExtensions.GetUserDir(User));

            if (!Directory.Exists(userDownloadFolderPath))
            {
                Directory.CreateDirectory(userDownloadFolderPath);
            }

            var format = (string)postParams["format"];
            var exportDataType = this.Global.FileUploadDataType;
            // GetFileName drops any directory part of the posted name, so the file always lands
            // directly in savePath; name "sub/report" with format ".csv" gives "report.csv".
            string fileName = Path.GetFileName(((string)postParams["name"]) + format);
            string description = (string)postParams["description"];

            string fullExportPath = Path.Combine(savePath, fileName);
            // The "AutomationAddDate" placeholder in the path is replaced by a timestamp, using
            // the automation date format while automation is running and the default format
            // otherwise; Dictionary.Add throws if the posted options already contain
            // "FileFullName".
            options.Add("FileFullName", fullExportPath.Replace("AutomationAddDate", Global.GetDateTimeFileFormat(this.Global.AutomationIsRunning ? this.Global.AutomationDateTimeFormat : null)));
            // Options are persisted for the current data type before the export runs, so they are
            // kept even if the export itself then fails.
            _exportFuncProcess.SaveExportOptions(exportDataType, options, _qiOptionsRepository);

            // The export reads the mapped, crosswalked input file recorded in the session and
            // returns the path of the file it wrote.
            string exportFile = _exportFuncProcess.ExportData(options, _sessionConfig.GetConfigValue("MappedXWalkedInputFile"));

            // Save export record to Session Config
            if (!string.IsNullOrEmpty(_sessionConfig.GetConfigKey("ExportedRawDataFile")))
            {
                _sessionConfig["ExportedRawDataFile"] = exportFile;
            }
            else
            {
                _sessionConfig.Add("ExportedRawDataFile", exportFile);
            }

            if (!string.IsNullOrEmpty(_sessionConfig.GetConfigKey("ExportedRawDataFileDescription")))
            {
                _sessionConfig["ExportedRawDataFileDescription"] = description;
            }
            else
            {
                _sessionConfig.Add("ExportedRawDataFileDescription", description);
            }

            // Telemetry is logged only after the export and both session entries succeed, because
            // any exception earlier skips this line.
            _telemetryLogger.LogExportTelemetry(ExportType.RawDataReport);

            return Ok(new { success = true, data = exportFile });
        }

        /// <summary>
        /// Export data in CSV
        /// </summary>
        /// <param name="postParams">Dynamic data with "options" property</param>
        /// <returns>New exported file name</returns>
        [DalvoVikAPI]
        [DalvoVikApiBackground(ProgressAPI = "GetExportDataStatus")]
        [HttpPost("[action]")]
        public IActionResult ExportData([FromBody] dynamic postParams)
        {
            // Retrieve options from posted parameters
            var rawDataOptions = postParams["Options"].ToObject<Dictionary<string, object>>();
            string inputFile = _sessionConfig.GetConfigValue("InputFile");
            string newFilePath = _exportFuncProcess.ExportData(rawDataOptions, _sessionConfig.GetConfigValue("MappedXWalkedInputFile"));

            // Save export record to Session Config
            if (!string.IsNullOrEmpty(_sessionConfig.GetConfigKey("ExportedRawDataFile")))
            {
                _sessionConfig["ExportedRawDataFile"] = newFilePath;
            }
            else
            {
                _sessionConfig.Add("ExportedRawDataFile", newFilePath);
            }

            return Ok(new { success = true, data = newFilePath });
        }

        /// <summary>
        /// Get status of Exporting data process
        /// </summary>
        /// <returns></returns>
        [DalvoVikAPI(SkipRecording = true)] // Will be called by progress handler ignoring record
        [DalvoVikApiProgressStatus]
        [HttpGet("[action]")]
        public ActionResult<ExportProgressModel> GetExportDataStatus()
        {
            // Status is derived only from whether the recorded export file exists on disk, not
            // from any progress counter.
            string exportFile = _sessionConfig.GetConfigValue("ExportedRawDataFile");
            ExportProgressModel exportStatusModel = new ExportProgressModel();
            // A missing entry becomes an empty path, for which File.Exists returns false, so the
            // error branch below is taken.
            if (string.IsNullOrEmpty(exportFile))
            {
                exportFile = "";
            }

            if (System.IO.File.Exists(exportFile))
            {
                // The whole file is read just to count its lines, and every line counts as a
                // record, header included; a 101-line file reports "Saved 101 records".
                var rowCount = System.IO.File.ReadAllLines(exportFile);
                exportStatusModel.IsExportingDone = true;
                exportStatusModel.SavedStatusTxt = "Saved " + rowCount.Length.ToString() + " records to '" + exportFile + "'";
                exportStatusModel.PercentProcessed = 100;
                exportStatusModel.HasError = false;
                exportStatusModel.FileName = Path.GetFileName(exportFile);
                exportStatusModel.FilePath = exportFile;
                exportStatusModel.Description = _sessionConfig.GetConfigValue("ExportedRawDataFileDescription");
                return Ok(exportStatusModel);
            }

            // No intermediate progress is reported: the percentage is either 0 with HasError set
            // or 100 once the file exists, and a file left from an earlier export also reads as
            // done.
            exportStatusModel.IsExportingDone = false;
            exportStatusModel.SavedStatusTxt = "Failed to save records to '" + exportFile + "'";
            exportStatusModel.PercentProcessed = 0;
            exportStatusModel.HasError = true;
            return Ok(exportStatusModel);
        }

        #endregion

        #region "Export QI Mapping"

        /// <summary>
        /// Show export Mapping window and active the progress bar
        /// </summary>
        [DalvoVikAPI(SkipRecording = true)]
        [HttpGet("[action]")]
        public IActionResult GetExportMappingOptions()
        {
            // Fixed dialog settings: the header row is always included and cannot be unchecked,
            // while quoting for leading zeros starts checked and stays editable.
            var result = new
            {
                data = new
                {
                    includeHeaderRow = new { isDisable = true, isChecked = true },
                    quotedForLeadingZeros = new { isDisable = false, isChecked = true }
                }
            };

            return Ok(result);
        }

        /// <summary>
        /// Export Option to Save QI Mapping
        /// </summary>
        /// <param name="postParams"></param>
        /// <returns></returns>
        [DalvoVikAPI]
        [HttpPost("[action]")]
        public IActionResult ExportMap([FromBody] dynamic postParams)
        {
            // Retrieve options from posted parameters
            dynamic options = postParams["Options"].ToObject<Dictionary<string, object>>();

            // The posted options, including FileFullName, are handed to SaveMap unchanged.
            var result = _exportFuncProcess.SaveMap(options);
            return Ok(result);
        }

        //Export Option to Save QI Mapping in react app
        [DalvoVikAPI]
        [HttpPost("[action]")]
        public IActionResult ExportMapReact([FromBody] dynamic postParams)
        {
            // Retrieve options from posted parameters
            dynamic options = postParams["Options"].ToObject<Dictionary<string, object>>();

            // The user's download folder is created if needed, because the map file is forced into
            // it below.
            if (!Directory.Exists(this.Global.DownloadFolderPath(JwtExtensions.GetUserDir(User))))
            {
                Directory.CreateDirectory(this.Global.DownloadFolderPath(JwtExtensions.GetUserDir(User)));
            }

            // Only the file name of the posted path is kept and re-rooted in the user's download
            // folder; "dir/map.csv" becomes "<download folder>/map.csv".
            string fileName = Path.GetFileName((string)options["FileFullName"]);
            string filePath = Path.Combine(this.Global.DownloadFolderPath(JwtExtensions.GetUserDir(User)), fileName);

            string description = (string)options["Description"];

            options["FileFullName"] = filePath;

            var result = _exportFuncProcess.SaveMap(options);
            var succeed = new { result = true, message = "" };
            // The success template gives the converted value the result and message members that
            // are read below.
            var saveMapResultResult = this.Global.Cast(succeed, result);

            // Description, name and path travel as response headers, since on success the body
            // carries only the file bytes.
            if (this.Response != null)
            {
                Response.Headers.Add("Description", description);
                Response.Headers.Add("fileName", fileName);
                Response.Headers.Add("filePath", filePath);
            }

            // On success the saved file is read back and streamed as binary; otherwise the result
            // object is returned as JSON.
            if (saveMapResultResult.result)
            {
                return File(System.IO.File.ReadAllBytes(filePath), "application/octet-stream");
            }
            else
            {
                return Ok(saveMapResultResult);
            }
        }


        /// <summary>
        /// Get status of Save QI Mapping process
        /// </summary>
        /// <returns></returns>
        [DalvoVikAPI(SkipRecording = true)]
        [HttpGet("[action]")]
        public IActionResult GetSaveMapStatus()
        {
            // The session key is read with its stored spelling, and the reply always reports
            // success, whether or not a directory was recorded.
            string exportFolderPath = _sessionConfig.GetConfigValue("Latest Export Dirctory");
            var result = new { success = true, data = "Saved QI Mapping to '" + exportFolderPath + "'" };
            return Ok(result);
        }

        #endregion

        #region SaveErrorsReport

        /// <summary>
        /// Get Document "Load Report" react version
        /// </summary>
        /// <param name="postParams"></param>
        /// <returns></returns>
        [DalvoVikAPI]
        [HttpPost("[action]")]
        public IActionResult SaveDataErrorsReport([FromBody] dynamic postParams)
        {
            // Defaults used when the body or its properties are absent: an empty path and pass 1.
            string fullExportPath = "";
            int pass = 1;
            if (postParams != null)
            {
                // Property names are matched case-insensitively, so "FullExportFilePath" and
                // "fullexportfilepath" both resolve.
                fullExportPath = postParams.GetValue("fullExportFilePath", StringComparison.OrdinalIgnoreCase) != null ? postParams.GetValue("fullExportFilePath", StringComparison.OrdinalIgnoreCase) : "";
                pass = postParams.GetValue("pass", StringComparison.OrdinalIgnoreCase) != null ? postParams.GetValue("pass", StringComparison.OrdinalIgnoreCase) : 1;
            }

            // A path that is not inside the user's download folder is replaced by an empty string
            // before it reaches DataCheck.
            if (!Global.IsInsideFolder(this.Global.DownloadFolderPath(JwtExtensions.GetUserDir(User)), fullExportPath))
                fullExportPath = "";
            var result = _dataCheck.SaveDataErrorsReport(fullExportPath, pass);
            return Ok(result);
        }

        /// <summary>
        /// Get Document "Load Report" react version
        /// </summary>
        /// <param name="postParams"></param>
        /// <returns></returns>
        [DalvoVikAPI]
        [HttpPost("[action]")]
        public IActionResult SaveDataErrorsReportReact([FromBody] dynamic postParams)
        {
            try
            {
                // A missing or non-numeric "pass" makes the cast throw, which is turned into an
                // Error result by the catch below.
                var format = (string)postParams["format"];
                string fileName = Path.GetFileName(((string)postParams["name"]) + format);
                string description = (string)postParams["description"];
                int pass = (int)postParams["pass"];

                string savePath = this.Global.DownloadFolderPath(JwtExtensions.GetUserDir(User));
                if (!Directory.Exists(savePath))
                {
                    Directory.CreateDirectory(savePath);
                }
                string filePath = System.IO.Path.Combine(savePath, fileName);

                QIBase result = null;

                // Which writer produces the report depends on the session: without the "Data
                // Column Errors Prepare XWalk" entry DataCheck writes it, otherwise
                // DataLoaderProcess writes it.
                if (_sessionConfig.GetConfigValue("Data Column Errors Prepare XWalk") == null)
                {
                    result = _dataCheck.SaveDataErrorsReport(filePath, pass);
                }
                else
                {
                    // The CSV flag comes from a case-insensitive match of the format, so ".CSV"
                    // also counts; this call yields no result, so OK is assumed.
                    _dataLoaderProcess.SaveDataErrorsReport(filePath, pass, format.Equals(".csv", StringComparison.OrdinalIgnoreCase));
                    result = new QIBase() { ResultCode = EResultCode.OK };
                }

                // On failure the name and path are blanked so the client is not pointed at a file
                // that may not exist.
                if (result.ResultCode == EResultCode.OK)
                {
                    return Ok(new { result = result, fileName = fileName, filePath = filePath, description = description });
                }
                else
                {
                    return Ok(new { result = result, fileName = "", filePath = "" });
                }
            }
            catch (Exception ex)
            {
                // ToString includes the stack trace in the message, while SaveDataLoadReportReact
                // returns only ex.Message.
                return Ok(new { result = new QIBase() { ResultCode = EResultCode.Error, Message = ex.ToString() } });
            }
        }

        #endregion

        #region SaveDataLoadReport

        /// <summary>
        /// Save Data Load Report
        /// </summary>
        /// <param name="postParams"></param>
        /// <returns></returns>
        [DalvoVikAPI]
        [HttpPost("[action]")]
        public IActionResult SaveDataLoadReport([FromBody] dynamic postParams)
        {
            string fullExportPath = "";
            if (postParams != null)
            {
                // Only the path is read from the body; the pass comes from Global.DataLoadPass
                // rather than from the request.
                fullExportPath = postParams.GetValue("fullExportFilePath", StringComparison.OrdinalIgnoreCase) != null ? postParams.GetValue("fullExportFilePath", StringComparison.OrdinalIgnoreCase) : "";
            }

            // As in SaveDataErrorsReport, a path outside the user's download folder is cleared
            // before the report is saved.
            if (!Global.IsInsideFolder(this.Global.DownloadFolderPath(JwtExtensions.GetUserDir(User)), fullExportPath))
                fullExportPath = "";
            var result = _dataCheck.SaveDataLoadReport(fullExportPath, this.Global.DataLoadPass);
            return Ok(result);
        }

        /// <summary>
        /// Get Document "Load Report" react version
        /// </summary>
        /// <param name="postParams"></param>
        /// <returns></returns>
        [DalvoVikAPI]
        [HttpPost("[action]")]
        public IActionResult SaveDataLoadReportReact([FromBody] dynamic postParams)
        {
            try
            {
                var format = (string)postParams["format"];
                // The name is reduced to a bare file name, so the report is always written
                // directly into the user's download folder.
                string fileName = Path.GetFileName(((string)postParams["name"]) + format);
                string description = (string)postParams["description"];
                
                string savePath = this.Global.DownloadFolderPath(JwtExtensions.GetUserDir(User));
                if (!Directory.Exists(savePath))
                {
                    Directory.CreateDirectory(savePath);
                }
                string filePath = System.IO.Path.Combine(savePath, fileName);
                // The data-load pass stored in Global is used, so the report reflects the most
                // recently recorded load pass.
                var result = _dataCheck.SaveDataLoadReport(filePath, this.Global.DataLoadPass);

                if (result.ResultCode == EResultCode.OK)
                {
                    return Ok(new { result = result, fileName = fileName, filePath = filePath, description = description });
                }
                else
                {
                    return Ok(new { result = result, fileName = "", filePath = "" });
                }
            }
            catch (Exception ex)
            {
                // Errors are returned with HTTP 200 and an Error code, and without the fileName
                // and filePath fields of the other branches.
                return Ok(new { result = new QIBase() { ResultCode = EResultCode.Error, Message = ex.Message } });
            }
        }

        #endregion

        #region GetFileData

        /// <summary>
        /// Read file data
        /// </summary>
        /// <param name="postParams"></param>
        /// <returns></returns>
        [DalvoVikAPI(SkipRecording = true)]
        [HttpPost("[action]")]
        public IActionResult GetFileData([FromBody] dynamic postParams)
        {
            // The posted path is handed directly to GetFileData, and its result is returned as the
            // body.
            return Ok(_exportFuncProcess.GetFileData((string)postParams["filePath"]));
        }

        #endregion

        #region [Quick QI Report] 

        /// <summary>
        /// Save Quick Report to a file 
        /// </summary>
        /// <param name="postParams"></param>
        /// <returns></returns>
        [DalvoVikAPI]
        [HttpPost("[action]")]
        public IActionResult SaveQuickReport([FromBody] dynamic postParams)
        {
            // A fixed reply with state 1 and empty data; the posted parameters are not read.
            return Ok(new { state = 1, data = "" });
        }

        #endregion

        #region [Quick QI Report] 

        /// <summary>
        /// Save CodeSet Report to a file 
        /// </summary>
        /// <param name="postParams"></param>
        /// <returns></returns>
        [DalvoVikAPI]
        [HttpPost("[action]")]
        public IActionResult SaveCodeSetReport([FromBody] dynamic postParams)
        {
            // Same fixed reply as SaveQuickReport, with no file written and the body ignored.
            return Ok(new { state = 1, data = "" });
        }
        #endregion
    }
}
