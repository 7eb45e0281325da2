/*
 * Runs a data file import for the current session and reports on it over a web API. StartDataLoad
 * saves file-level options, version data and the input file row, then hands off to
 * DataLoaderProcess. The client polls GetStatus, which at 100 percent marks the file complete,
 * saves MDC flags and both export maps, and logs telemetry. Each collaborator is looked up through
 * the injected service provider by session id, so state passes between requests through those
 * session objects and Global. StartDataLoad must run before GetStatus, which uses the
 * CurrentUploadFileDbKey it sets.
 */
using DalvoVik.Attributes;
using DalvoVik.Business;
using DalvoVik.Database;
using DalvoVik.Helpers;
using DalvoVik.Models;
using DalvoVik.Repositories;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DalvoVik.Controllers
{
    /// <summary>
    /// The [controller] token takes the full class name here, so routes look like
    /// api/DataLoaderService/StartDataLoad.
    /// </summary>
    [DalvoVikService]
    [Route("api/[controller]")]
    public class DataLoaderService : Controller
    {
        /// <summary>
        /// This is the only constructor dependency. Every other collaborator below is resolved from
        /// it.
        /// </summary>
        private readonly IAHRQServiceProvider _qualanixServiceProvider;
        /// <summary>
        /// Read from the current Request on every access, so these properties only work inside a
        /// request.
        /// </summary>
        private string sessionId { get { return this.Request.GetDalvoVikSessionId(); } }
        /// <summary>
        /// Each of these properties calls GetOrSet with the session id on every access. Nothing is
        /// held in fields of the controller.
        /// </summary>
        private SessionConfig _sessionconfig => _qualanixServiceProvider.GetOrSet<SessionConfig>(sessionId);
        private DataCheck _dataCheck => _qualanixServiceProvider.GetOrSet<DataCheck>(sessionId);
        private QiOptionsRepository _qiOptionsRepository => _qualanixServiceProvider.GetOrSet<QiOptionsRepository>(sessionId);
        private InputFilesRepository _inputFilesRepository => _qualanixServiceProvider.GetOrSet<InputFilesRepository>(sessionId);
        private IConfiguration _configuration => _qualanixServiceProvider.GetOrSet<IConfiguration>(sessionId);
        private ExportFuncProcess _exportFuncProcess => _qualanixServiceProvider.GetOrSet<ExportFuncProcess>(sessionId);

        private DataLoaderProcess _dataLoaderProcess => _qualanixServiceProvider.GetOrSet<DataLoaderProcess>(sessionId);

        private Global Global { get { return _qualanixServiceProvider.GetOrSet<Global>(sessionId); } }

        private TelemetryLogger _telemetryLogger => _qualanixServiceProvider.GetOrSet<TelemetryLogger>(sessionId);

        public DataLoaderService(IAHRQServiceProvider qualanixServiceProvider)
        {
            _qualanixServiceProvider = qualanixServiceProvider;
        }


        /// <summary>
        /// The background attribute names GetStatus as the progress endpoint the client polls after
        /// this call returns.
        /// </summary>
        [DalvoVikAPI]
        [DalvoVikApiBackground(ProgressAPI = "GetStatus")]
        [HttpPost("[action]")]
        public IActionResult StartDataLoad()
        {
            //mark file status as loading
            _qiOptionsRepository.Save("Import File Status", "N", Global);
            // Reads the saved value back rather than writing "N" directly, so the session copy
            // matches what the repository holds.
            _sessionconfig.AddOrUpdateConfig("Import File Status", _qiOptionsRepository.GetByName("Import File Status")?.Value);


            //Version additions
            var userConfigs = _qiOptionsRepository.GetBySimilarNameFileLevel("version_", Global);
            // Only keys with text after the prefix are rewritten. For example, "version_abc" is
            // handled, while "version_" and "version_abc_" are skipped.
            foreach(var val in userConfigs)
            {
                if(val.Key.StartsWith("version_") && !val.Key.EndsWith("_"))
                {
                    var currentVersionText = val.Value?.Value;
                    // No stored JSON: a new VersionController is initialised from the default
                    // generator flags for the session's current data version.
                    if (currentVersionText == null)
                    {
                        _qiOptionsRepository.SaveFileLevel(val.Key,
                            JsonConvert.SerializeObject(VersionController.Init(_sessionconfig.DefaultGeneratorFlags(_sessionconfig.GetConfigKey("Current Data Version")))), Global);
                    }
                    else
                    {
                        // Existing JSON keeps its other fields, but the generated-module status
                        // and generated-file maps are emptied before it is saved back.
                        var version = JsonConvert.DeserializeObject<VersionController>(currentVersionText);
                        version.Generated.ModuleGeneratedStatus = new Dictionary<string, bool>();
                        version.Generated.GeneratedFiles = new Dictionary<string, string>();
                        _qiOptionsRepository.SaveFileLevel(val.Key, JsonConvert.SerializeObject(version), Global);
                    }
                }
            }

            // This is a case-sensitive match on "True", the text bool.ToString produces.
            var appendResult = _sessionconfig.GetConfigValue("UploadedIsAppend");
            if (appendResult == "True")
            {
                new AppendFile(Global).MoveToNewFilePath(_sessionconfig);
            }


            // Snapshots the upload settings under "Last..." keys. FileLastUploaded is local time
            // text, and it is reused as AddedDate on the input file row below.
            _sessionconfig.AddOrUpdateConfig("FileLastUploaded", DateTime.Now.ToString());
            _sessionconfig.AddOrUpdateConfig("LastInputFile", _sessionconfig.GetConfigValue("InputFile"));
            _sessionconfig.AddOrUpdateConfig("LastUploadedIsAppend", _sessionconfig.GetConfigValue("UploadedIsAppend"));
            _sessionconfig.AddOrUpdateConfig("LastPreviousAppendConfigs", _sessionconfig.GetConfigValue("PreviousAppendConfigs"));
            _sessionconfig.AddOrUpdateConfig("LastInputFileDataType", _sessionconfig.GetConfigValue("InputFileDataType"));


            // PRDAYFlag becomes "1" if any mapped column's QiVariableName starts with "Days to
            // Procedure", otherwise "0". A missing or unparsable MapInputVarList throws inside the
            // try, and then no flag is saved.
            try
            {
                bool has = JsonConvert.DeserializeObject<List<DataMappingInputColumn>>(_sessionconfig.GetConfigValue("MapInputVarList")).Where(x => x.QiVariableName?.StartsWith("Days to Procedure") ?? false)?.Any() ?? false;
                _qiOptionsRepository.SaveFileLevel("PRDAYFlag", has ? "1" : "0", Global);
            }
            catch
            {

            }

            // Options are stored per upload data type. For type "X" the key is "FileOptionsX", and
            // a copy is kept as "LastFileOptionsX".
            var fileOption = _sessionconfig.GetConfigValue("FileOptions" + Global.FileUploadDataType);
            if (fileOption != null)
            {
                var options = JsonConvert.DeserializeObject<Models.Options>(fileOption);
                _sessionconfig.AddOrUpdateConfig("LastFileOptions" + Global.FileUploadDataType, fileOption);

                _qiOptionsRepository.SaveFileLevel("FileOptions", JsonConvert.SerializeObject(options, Formatting.Indented), Global);

                // When the file is taken as is, or a mapping file is used with its screens
                // skipped, the mapped and crosswalked file name is worked out now.
                if (options.AsIs == true || (options.UseMappingFile == true && options.SkipMappingScreens == true))
                {
                    var fileName = Global.GetMappedXWalkedFileName(_sessionconfig);
                    _qiOptionsRepository.SaveFileLevel("MappedXWalkedInputFile", fileName, Global);
                    _sessionconfig.AddOrUpdateConfig("MappedXWalkedInputFile", fileName);
                }

                // Copies the session's upload settings into file-level storage so they stay with
                // this file.
                _qiOptionsRepository.SaveFileLevel("InputFile", _sessionconfig.GetConfigValue("InputFile"), Global);
                _qiOptionsRepository.SaveFileLevel("InputFileDataType", _sessionconfig.GetConfigValue("InputFileDataType"), Global);
                _qiOptionsRepository.SaveFileLevel("PreviousAppendConfigs", _sessionconfig.GetConfigValue("PreviousAppendConfigs"), Global);
                _qiOptionsRepository.SaveFileLevel("UploadedIsAppend", _sessionconfig.GetConfigValue("UploadedIsAppend"), Global);

                var mapValue = _sessionconfig.GetConfigValue("MapFile");
                // Null values are not written, so any existing file-level value for MapFile,
                // MappedInputFile or MappedXWalkedInputFile stays in place.
                if (mapValue != null) _qiOptionsRepository.SaveFileLevel("MapFile", mapValue, Global);

                var mapInput = _sessionconfig.GetConfigValue("MappedInputFile");
                if (mapInput != null) _qiOptionsRepository.SaveFileLevel("MappedInputFile", mapInput, Global);

                var mapXW = _sessionconfig.GetConfigValue("MappedXWalkedInputFile");
                if (mapXW != null) _qiOptionsRepository.SaveFileLevel("MappedXWalkedInputFile", mapXW, Global);
            }

            // Reads back from file level. If no session options existed above, this takes whatever
            // FileOptions the file already had, which may be null.
            var fileOptions = _qiOptionsRepository.GetByNameFileLevel("FileOptions", Global)?.Value;
            _sessionconfig.AddOrUpdateConfig("FileOptions" + Global.FileUploadDataType, fileOptions);


            //Set current Data version for file
            var dataVersion = GetDataVersionToUse(_sessionconfig.GetConfigValue("InputFileDataType"), this.User.GetUserName());


            // The version comes from GetDataVersionToUse and is kept in both stores so later steps
            // agree.
            _qiOptionsRepository.SaveFileLevel("Current Data Version", dataVersion, Global);
            _sessionconfig.AddOrUpdateConfig("Current Data Version", dataVersion);

            //Add Input File
            var FilePath = _sessionconfig.GetConfigValue("InputFile");
            // -1 means no input file row was added. It stays -1 when InputFile is null or empty,
            // and GetStatus later passes this key to MarkIsComplete.
            Global.CurrentUploadFileDbKey = -1;
            if (FilePath != "" && FilePath != null)
            {
                var fileName = Path.GetFileName(FilePath);
                var userName = this.User.GetUserName();
                // Path is the file's grandparent folder. For /root/up1/in/a.csv it is /root/up1,
                // which is where GetDataVersionToUse later looks for QIFileOptions.db.
                var inputFile = new Database.Models.InputFile
                {
                    Name = fileName,
                    Path = new FileInfo(FilePath).Directory.Parent.FullName,
                    DataType = Global.FileUploadDataType,
                    AddedDate = _sessionconfig.GetConfigValue("FileLastUploaded"),
                    AddedBy = userName,
                    IsCurrent = true,
                    IsComplete = false
                };
                // Add returns the new row's key. It is kept in Global so GetStatus can mark the
                // row complete.
                Global.CurrentUploadFileDbKey = _inputFilesRepository.Add(inputFile, Global);
            }

            //rest reports
            _sessionconfig.Remove("ReportIndicators");
            // These removals happen before the load starts, so report settings from the previous
            // file do not stay in the session.
            _sessionconfig.Remove("WithCodeStratifiers");
            _sessionconfig.Remove("StratifierCodes");

            // The load runs from here on, and its progress is read through GetStatus.
            return Ok(
                _dataLoaderProcess.StartDataLoad()
            );
        }



        /// <summary>
        /// Does something only while automation is running. A blank AutomationDataVersion falls
        /// back to the same lookup StartDataLoad uses, and the response is Ok either way.
        /// </summary>
        [DalvoVikAPI]
        [HttpPost("[action]")]
        public IActionResult SetDataVersionAutomation()
        {
            if (Global.AutomationIsRunning)
            {
                var dataVersion = Global.AutomationDataVersion;
                if (string.IsNullOrWhiteSpace(dataVersion))
                {
                    dataVersion = GetDataVersionToUse(_sessionconfig.GetConfigValue("InputFileDataType"), this.User.GetUserName());
                }

                _qiOptionsRepository.SaveFileLevel("Current Data Version", dataVersion, Global);
                _sessionconfig.AddOrUpdateConfig("Current Data Version", dataVersion);
            }
            return Ok();

        }
     
        /// <summary>
        /// Lists installed data versions for a data type, newest first, and flags the one saved as
        /// "Current Data Version" for the user's last input file of that type.
        /// </summary>
        [DalvoVikAPI]
        [HttpPost("[action]")]
        public IActionResult GetDataVersionsForRunningAutomation([FromBody] dynamic postParams)
        {
            try
            {
                string defaultVersion = "";
                // postParams is dynamic, so a missing dataType fails at run time and ends in the
                // catch below.
                var dataType = postParams.dataType.ToString();

                List<QiVersion> allUpdates = UpdateAppService.GetAvailableUpdatesForDataType(dataType, _sessionconfig, _configuration);
                var lastFile = _inputFilesRepository.GetLastInputFile(this.User.GetUserName(), dataType);
                if (lastFile != null)
                {
                    //check last file if it has a current dataversion 
                    string filePath = System.IO.Path.Combine(lastFile.Path, "QIFileOptions.db");
                    // Opens the previous file's own options database by path, the same way
                    // GetDataVersionToUse does.
                    var connectionString = $"Data Source={filePath}";
                    using (var qiFileContext = new FileQIContext(QiOptionsRepository.GetDBContext(connectionString)))
                    {
                        var currentDataVersion = qiFileContext.QiOptions.Where(x => x.Name == "Current Data Version").FirstOrDefault();
                        if (!string.IsNullOrWhiteSpace(currentDataVersion?.Value))
                        {
                            defaultVersion = currentDataVersion.Value;
                        }
                    }
                }

                // A null Installed counts as installed. Versions are ordered as strings, and if no
                // previous version was found, defaultVersion stays "" and no entry is marked
                // default.
                var list = allUpdates
                    .Where(x => x.Installed ?? true)
                    .OrderByDescending(x => x.Version)
                    .Select(x => new { version = x.Version, isDefault = x.Version == defaultVersion })
                    .ToList();
                return Ok(list);
            }
            catch (Exception e)
            {
                _telemetryLogger.LogErrorTelemetry(e);
            }
            // Reached only after an exception has been logged.
            return null;

        }

        /// <summary>
        /// Prefers the version saved in the user's last input file of this type. Otherwise it takes
        /// the highest generator folder suffix. For dataType "ab" and folders ab_v1, ab_v2 and
        /// cd_v1, the prefix match keeps two, "ab_" is stripped and "v2" wins. The prefix test
        /// ignores case but Replace does not, so AB_v1 would stay AB_v1. Returns null when nothing
        /// matches or on an exception.
        /// </summary>
        private string GetDataVersionToUse(string dataType, string userName)
        {
            try
            {
                var lastFile = _inputFilesRepository.GetLastInputFile(userName, dataType);
                if (lastFile != null)
                {

                    //check last file if it has a current dataversion 
                    string filePath = Path.Combine(lastFile.Path, "QIFileOptions.db");
                    var connectionString = $"Data Source={filePath}";
                    using (var qiFileContext = new FileQIContext(QiOptionsRepository.GetDBContext(connectionString)))
                    {
                        var currentDataVersion = qiFileContext.QiOptions.Where(x => x.Name == "Current Data Version").FirstOrDefault();
                        if (!string.IsNullOrWhiteSpace(currentDataVersion?.Value))
                        {
                            return currentDataVersion.Value;
                        }
                    }
                }

                //otherwise use default data version
                var version = new DirectoryInfo(Global.GeneratorFolderPath)
                    .GetDirectories()
                    .Where(x => x.Name.StartsWith(dataType, StringComparison.OrdinalIgnoreCase))
                    .Select(x => x.Name.Replace(dataType + "_", ""))
                    .OrderByDescending(x => x)
                    .FirstOrDefault();
                return version;
            }
            catch (Exception e)
            {
                _telemetryLogger.LogErrorTelemetry(e);
            }
            return null;

        }







        /// <summary>
        /// Polled repeatedly while loading. The completion block runs on every poll that sees 100
        /// percent, not just the first one.
        /// </summary>
        [DalvoVikAPI(SkipRecording = true)]
        [DalvoVikApiProgressStatus(PercentProcessed = "PercentProcessed")]
        [HttpGet("[action]")]
        public ActionResult<ImportProgressModel> GetStatus()
        {
            var progress = _dataLoaderProcess.GetProcessStatus();
            if(progress.PercentProcessed == 100)
            {
                // Uses the key set in StartDataLoad, which is -1 if no input file row was added.
                _inputFilesRepository.MarkIsComplete(Global.CurrentUploadFileDbKey);
                _qiOptionsRepository.Save("Import File Status", "Y", Global);
                _sessionconfig.AddOrUpdateConfig("Import File Status", _qiOptionsRepository.GetByName("Import File Status")?.Value);

                // All records count as missing when the missing count equals the total. An empty
                // file (0 == 0) therefore sets the flag true.
                if (Global.MDCMissingRecords == Global.totalFileRecords)
                    Global.MDCAllRecordsMissing = true;
                else
                    Global.MDCAllRecordsMissing = false;

                _qiOptionsRepository.SaveFileLevel("Indicate MDC Missing in All input File", Global.MDCAllRecordsMissing.ToString(), Global);
                _qiOptionsRepository.SaveFileLevel("Indicate MDC is Mapped", Global.IsMDCMapped.ToString(), Global);

                //Reset values
                Global.MDCMissingRecords = 0;


                //update maps for automation export
                var mapParamsByPosition = new Dictionary<string, object>();
                // One dictionary is reused: first the by-position map is saved, then its entries
                // are switched for the by-name map.
                mapParamsByPosition.Add("ByPosition", true);
                mapParamsByPosition.Add("ByName", false);
                mapParamsByPosition.Add("FileFullName", Global.CurrentMapByPositionFilePath);
                var result = _exportFuncProcess.SaveMap(mapParamsByPosition);
                var savedResult = new { result = true, message = "" };
                // Global.Cast gets the anonymous savedResult template and SaveMap's result. Its
                // result field decides whether the map path is recorded.
                var savedResultReturned = Global.Cast(savedResult, result);
                if (savedResultReturned.result) _qiOptionsRepository.SaveFileLevel("mapFileByPosition", mapParamsByPosition["FileFullName"].ToString(), Global);

                mapParamsByPosition["ByPosition"] = false;
                mapParamsByPosition["ByName"] = true;
                mapParamsByPosition["FileFullName"] = Global.CurrentMapByNameFilePath;
                result = _exportFuncProcess.SaveMap(mapParamsByPosition);
                savedResultReturned = Global.Cast(savedResult, result);
                // The by-name map path is stored under "mapFileByPositionName".
                if (savedResultReturned.result) _qiOptionsRepository.SaveFileLevel("mapFileByPositionName", mapParamsByPosition["FileFullName"].ToString(), Global);
                

                // Reads the column mapping, warnings and crosswalk list for the upload telemetry.
                // A missing list in session config makes the JSON call throw.
                var mapInputVarList = JsonConvert.DeserializeObject<List<DataMappingInputColumn>>(_sessionconfig.GetConfigValue("MapInputVarList"));
                var warnings = GetDataErrorStatistics();
                var crosswalkVarList = JsonConvert.DeserializeObject<List<CrosswalkVariables>>(_sessionconfig.GetConfigValue("CrosswalkVarList"));

                _telemetryLogger.LogFileUploadTelemetry(mapInputVarList, warnings, progress, Global, crosswalkVarList);
            }

            // A ResultCode of 0 reports "ERROR" and hasError true even at 100 percent. Otherwise
            // it reports "Finish" at 100 or more, else "Loading Rows".
            return Ok(new ImportProgressModel()
            {
                Status = ((int)progress.ResultCode == 0) ? "ERROR" : (progress.PercentProcessed >= 100) ? "Finish" : "Loading Rows",
                PercentProcessed = progress.PercentProcessed,
                RowsProcessed = progress.RowsProcessed,
                RowsTotal = progress.RowsTotal,
                KiloBytesProcessed = progress.KiloBytesProcessed,
                KiloBytesTotal = progress.KiloBytesTotal,
                Message = progress.Message,
                ResultCode = progress.ResultCode,
                hasError = ((int)progress.ResultCode == 0 ? 1 : 0) != 0,
                ErrorMsg = ((int)progress.ResultCode == 0)
                        ? (string?)null
                        : progress.Message,
                TotalRowsExcluded = progress.TotalRowsExcluded,
                TotalRowsLoaded = progress.TotalRowsLoaded
            });
        }

        [DalvoVikAPI]
        [HttpPost("[action]")]
        public IActionResult Cancel()
        {
            // Resolves the session's DataLoaderFile and returns its CancelThreadProcess result as
            // the message.
            return Ok(new { result = true, message = _qualanixServiceProvider.GetOrSet<Business.FileImportProcess.DataLoaderFile>(sessionId).CancelThreadProcess() });
        }

        /// <summary>
        /// Failures come back as 200 with an error flag and the exception message, not as an error
        /// status.
        /// </summary>
        [DalvoVikAPI]
        [HttpGet("[action]")]
        public ActionResult<Models.ReportModels.DataLoaderReport> GetDataLoadReport()
        {
            try
            {
                var warnings = GetDataErrorStatistics();
                var results = GetDataLoadStatistics();
                var res = results.OrderBy(x => x.QiVariable).ToList();

                var show = _sessionconfig.GetConfigValue("ImportStepsSkipped") == "true";

                return Ok(new Models.ReportModels.DataLoaderReport()
                {
                    Warnings = warnings,
                    DataLoadStatistics = res,
                    ShowMessageBox = ""
                });
            }
            catch (Exception ex)
            {
                return Ok(new { error = true, message = ex.Message });
            }

        }


        /// <summary>
        /// The source depends on a session key. Without "Data Column Errors Prepare XWalk" the
        /// warnings come from DataCheck; with it they come from the loader process. Both use
        /// Global.DataLoadPass.
        /// </summary>
        private List<DataErrorItem> GetDataErrorStatistics()
        {
            List<DataErrorItem> warnings;
            if (_sessionconfig.GetConfigValue("Data Column Errors Prepare XWalk") == null)
            {
                warnings = _dataCheck.GetReport(Global.DataLoadPass, WarningLevelsToDisplay.AllWarnings);
            }
            else
            {
                warnings = _dataLoaderProcess.GetErrors(Global.DataLoadPass, WarningLevelsToDisplay.AllWarnings);
            }

            return warnings;
        }

        private List<DataColumnsStatistics> GetDataLoadStatistics()
        {

            List<DataColumnsStatistics> results;
            // Picks the statistics source the same way, keyed on "Data Column Statistics Data
            // Load".
            if (_sessionconfig.GetConfigValue("Data Column Statistics Data Load") == null)
            {
                results = _dataCheck.GetColumnsStatistics(Global.DataLoadPass);
            }
            else
            {
                results = _dataLoaderProcess.GetColumnsStatistics();
            }
            return results;
        }



        /// <summary>
        /// With a filterType, the filter type and filter value (or "" if the value is null) go to
        /// DataCheck. Otherwise both filters are empty.
        /// </summary>
        [DalvoVikAPI]
        [HttpPost("[action]")]
        public IActionResult GetDataLoadAdvancedReport([FromBody] dynamic postParams)
        {
            if (postParams != null)
            {
                dynamic filterType = postParams.filterType;
                dynamic filterValue = postParams.filterValue;
                if (filterType != null)
                {
                    string filter = filterValue != null ? filterValue : "";
                    return Ok(_dataCheck.GetDataLoadAdvancedReport(Convert.ToString(filterType), filter));
                }
            }

            return Ok(_dataCheck.GetDataLoadAdvancedReport("", ""));
        }


        [DalvoVikAPI]
        [HttpPost("[action]")]
        public IActionResult SaveDataLoadAdvancedReport([FromBody] dynamic postParams)
        {

            if (postParams != null)
            {
                // An absent FileFullName falls through to saving with an empty file name.
                string fileName = postParams.FileFullName;
                if (fileName != null)
                {
                    return Ok(_dataCheck.SaveAdvancedReport(fileName));
                }
            }
            return Ok(_dataCheck.SaveAdvancedReport(""));

        }

        [DalvoVikAPI]
        [HttpPost("[action]")]
        public IActionResult SaveDataLoadAdvancedReportReact([FromBody] dynamic postParams)
        {

            if (postParams != null)
            {
                // The file name is the name followed by the format, for example "report" plus
                // ".csv". It is placed in the user's download folder, which is created if it does
                // not exist.
                string format = (string)postParams["format"];
                String generatedFileName = ((string)postParams["name"]) + format;

                string description = (string)postParams["description"];
                String downloadFolder = Global.DownloadFolderPath(this.User.GetUserDir());
                if (!Directory.Exists(downloadFolder))
                {
                    Directory.CreateDirectory(downloadFolder);
                }
                string fileName = Path.Combine(downloadFolder, generatedFileName);
                // A name that resolves outside the download folder, such as "../x", gets
                // BadRequest before anything is written.
                if (!IsInsideFolder(downloadFolder, fileName))
                {
                    return BadRequest();
                }

                object result = null;
                if (fileName != null)
                {
                    // The format must be one of these five extensions exactly. Any other format
                    // leaves result null.
                    if (format == ".csv")
                        result = _dataCheck.SaveAdvancedReportCsv(fileName);
                    else if (format == ".xlsx")
                        result = _dataCheck.SaveAdvancedReportExcel(fileName);
                    else if (format == ".pdf")
                        result = _dataCheck.SaveAdvancedReportPDF(fileName);
                    else if (format == ".json")
                        result = _dataCheck.SaveAdvancedReportJson(fileName);
                    else if (format == ".tsv")
                        result = _dataCheck.SaveAdvancedReportTsv(fileName);
                }
                // Reads the saved file back so its bytes are returned with a content type chosen
                // by format.
                return Ok(new
                {
                    result = result,
                    name = generatedFileName,
                    path = fileName,
                    description = description,
                    data = System.IO.File.ReadAllBytes(fileName),
                    mimetype = FileHelper.GetFormatToDownloadContentType(format)
                });
            }
            // A missing body returns null instead of a result.
            return null;
        }

        /// <summary>
        /// Resolves both paths to full form and compares ordinally, so case differences count. The
        /// appended separator stops "/dl" from matching "/dl2/x" while "/dl/x" still matches.
        /// </summary>
        private static bool IsInsideFolder(string folder, string path)
        {
            var baseFull = Path.GetFullPath(folder);
            if (!baseFull.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                baseFull += Path.DirectorySeparatorChar;
            }
            return Path.GetFullPath(path).StartsWith(baseFull, StringComparison.Ordinal);
        }
    }
}
