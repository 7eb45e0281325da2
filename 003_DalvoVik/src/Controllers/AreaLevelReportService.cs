/*
 * Serves the HTTP endpoints for the area-level report workflow. They read and set indicators,
 * denominators, quarters, stratifiers, states and options, then start, poll and cancel generation,
 * and page through or export the result. The controller keeps no state of its own: every
 * collaborator is looked up by the request's session id through the injected provider. Most setter
 * actions record the call and its body with RecordApis under Target.Area before handing off to the
 * report generator. StartGeneration clears the run state and starts a background run,
 * GetGenerationStatus is polled for progress, and CancelGeneration stops the run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using DalvoVik.Business;
using DalvoVik.Models;
using DalvoVik.Models.ReportModels;
using DalvoVik.Generator;
using DalvoVik.Repositories;
using DalvoVik.Attributes;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using static DalvoVik.Global;
using System.IO;
using DalvoVik.Helpers;

namespace DalvoVik.Controllers
{
    /// <summary>
    /// The class name has no "Controller" suffix, so the [controller] token keeps the full name and
    /// routes look like "api/AreaLevelReportService/GetIndicators".
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    [DalvoVikService]
    public class AreaLevelReportService : Controller
    {
        private readonly IAHRQServiceProvider _qualanixServiceProvider;
        /// <summary>
        /// Read from the current Request, so this and every property built on it works only while a
        /// request is being handled.
        /// </summary>
        private string sessionId { get { return HttpRequestHelper.GetDalvoVikSessionId(Request); } }
        /// <summary>
        /// Each of these properties calls GetOrSet with the session id every time it is read, so
        /// everything below is bound to the caller's session.
        /// </summary>
        private QiOptionsRepository _qiOptionsRepository { get { return _qualanixServiceProvider.GetOrSet<QiOptionsRepository>(sessionId); } }
        private LookupCountyRepository _lookupCountyRepository { get { return _qualanixServiceProvider.GetOrSet<LookupCountyRepository>(sessionId); } }
        private SessionConfig _sessionconfig { get { return _qualanixServiceProvider.GetOrSet<SessionConfig>(sessionId); } }
        private AreaLevelReportGenerator reportGenerator { get { return _qualanixServiceProvider.GetOrSet<AreaLevelReportGenerator>(sessionId); } }
        private GenOrchestrator _genOrchestrator { get { return _qualanixServiceProvider.GetOrSet<GenOrchestrator>(sessionId); } }
        private Global Global { get { return _qualanixServiceProvider.GetOrSet<Global>(sessionId); } }
        private TelemetryLogger _telemetryLogger { get { return _qualanixServiceProvider.GetOrSet<TelemetryLogger>(sessionId); } }
        private RunReport _runReport{ get { return _qualanixServiceProvider.GetOrSet<RunReport>(sessionId); } }

        /// <summary>
        /// Only the provider is stored here; nothing session-scoped is resolved until an action
        /// runs.
        /// </summary>
        public AreaLevelReportService(IAHRQServiceProvider qualanixServiceProvider)
        {
            _qualanixServiceProvider = qualanixServiceProvider;
        }

        [DalvoVikAPI(SkipRecording = true)]
        [HttpGet("[action]")]
        [HttpPost("[action]")]
        public IActionResult GetRevisitStates()
        {
            return Ok(reportGenerator.GetRevisitStates());
        }

        /// <summary>
        /// The attribute turns off automatic recording, but this action records itself explicitly
        /// below.
        /// </summary>
        [DalvoVikAPI(SkipRecording = true)]
        [HttpGet("[action]")]
        public ActionResult<ReportIndicator> GetIndicators()
        {
            var result = reportGenerator.GetIndicators();
            // Built from the runtime type and method names, e.g.
            // "API/AreaLevelReportService/GetIndicators".
            string api = "API/" + GetType().Name + "/" + System.Reflection.MethodBase.GetCurrentMethod().Name;
            // The call is recorded before the result is checked, so it is recorded even when the
            // generator returns an error.
            reportGenerator.RecordApis(Target.Area, api, null, true); // Recording
            if (!String.IsNullOrEmpty(result))
            {
                // The result is expected as "prefix:payload". Only the first colon-separated piece
                // picks the case, and it is lowercased, so "LIST" also matches. A result with no
                // colon falls into the default branch.
                List<string> retList = result.Split(new string[] { ":" }, StringSplitOptions.None).ToList();
                switch (retList[0].ToLower())
                {
                    case "error":
                        Logger.ShowError(result, Global);
                        return BadRequest(new { success = "false", message = result });
                    case "list":
                        break;
                    default:
                        Logger.ShowError(result, Global);
                        return BadRequest(new { success = "false", message = result });
                };
                // Remove(0, 5) strips the five-character "list:" prefix, e.g. "list:{...}" becomes
                // "{...}" before deserialisation.
                ReportIndicator report = JsonConvert.DeserializeObject<ReportIndicator>(result.Remove(0, 5));
                VersionController loadedController = reportGenerator.GetControllerByTarget();
                var targetReport = loadedController.ReportSelection.GetTargetReportSelection(Target.Area);
                // A null target selection propagates to null here and is treated like an empty
                // selection.
                var selectedIndicators = targetReport?.SelectedIndicators;
                // With no saved selection, every indicator comes back selected.
                if (selectedIndicators == null || selectedIndicators.Count == 0)
                {
                    foreach (var ind in report.Indicators)
                    {
                        ind.selected = true;
                    }
                }
                else
                {
                    foreach (var ind in report.Indicators)
                    {
                        // Single-digit indicators are matched against zero-padded ids: "0" is
                        // inserted at index 2 of indID, e.g. "AB1" becomes "AB01". indID must have
                        // at least two characters.
                        var indicatorId = ind.indicatorNumber.Length == 1 ? ind.indID.Insert(2,"0") : ind.indID;
                        // Three cases apply. If a saved entry for the module lists the id, the
                        // indicator is selected. If the module has saved entries but none lists
                        // it, it is deselected. If the module has no saved entry, it is selected
                        // by default.
                        if (selectedIndicators.Any(r => r.module == ind.module && r.indicatorIDs.Contains(indicatorId)))
                        {
                            ind.selected = true;
                        }
                        else if (selectedIndicators.Any(r => r.module == ind.module && !r.indicatorIDs.Contains(indicatorId)))
                        {
                            ind.selected = false;
                        }
                        else
                        {
                            ind.selected = true;
                        }
                    }
                }
                return Ok(report);
            }
            else
            {
                // Reached for a null or empty generator result.
                return BadRequest(new { success = "false", message = "Do not get output." });
            }
        }

        [DalvoVikAPI]
        [HttpGet("[action]")]
        public IActionResult GetIndicatorsFilterList()
        {
            return Ok(reportGenerator.GetIndicatorsFilterList());
        }

        [DalvoVikAPI]
        [HttpGet("[action]")]
        public IActionResult GetCountiesFilterList()
        {
            return Ok(reportGenerator.GetCountiesFilterList());
        }

        [DalvoVikAPI]
        [HttpPost("[action]")]
        public IActionResult SetSelectedIndicators([FromBody] ReportIndicator postParams)
        {
            string api = "API/" + GetType().Name + "/" + System.Reflection.MethodBase.GetCurrentMethod().Name;
            // The typed body is converted to a JObject so it is recorded in the same shape as the
            // actions that take JObject bodies.
            JObject postParamsObj = JObject.FromObject(postParams);
            reportGenerator.RecordApis(Target.Area, api, postParamsObj);
            return Ok(reportGenerator.SetIndicators(postParams));
        }

        [DalvoVikAPI]
        [HttpGet("[action]")]
        [HttpPost("[action]")]
        public IActionResult GetDenominators()
        {
            string api = "API/" + GetType().Name + "/" + System.Reflection.MethodBase.GetCurrentMethod().Name;
            reportGenerator.RecordApis(Target.Area, api, null);
            return Ok(reportGenerator.GetDenominators());
        }

        [DalvoVikAPI]
        [HttpPost("[action]")]
        public IActionResult SetSelectedDenominator([FromBody] JObject postParams)
        {
            // The body must carry a "SelectedDenominator" array.
            List<Denominator> selectedDenominators = postParams.GetValue("SelectedDenominator").ToObject<List<Denominator>>();

            // This applies only while automation runs and the configured data version contains
            // "2023". A missing config value counts as no match.
            if (Global.AutomationIsRunning)
            {
                var ddv = _sessionconfig.GetConfigValue("Current Data Version");
                if (ddv?.Contains("2023") ?? false)
                {
                    // Denominators whose Year parses to 2023 or later are dropped, and unparsable
                    // years are kept. Then the 2022 entry is forced to selected. Example: years
                    // "2021", "2022", "2023" and "n/a" become "2021", "2022" (selected) and "n/a".
                    selectedDenominators.RemoveAll(x => { return int.TryParse(x.Year, out int parsedValue) ? !(parsedValue < 2023) : false; });
                    var year2022 = selectedDenominators.FirstOrDefault(x => { return int.TryParse(x.Year, out int parsedValue) && parsedValue == 2022; });
                    if (year2022 != null)
                    {
                        year2022.Selected = true;
                    }
                }
            }
            // A literal path that equals what the reflection-based form would produce.
            string api = "API/AreaLevelReportService/SetSelectedDenominator";
            // The original body is recorded, not the list filtered above.
            reportGenerator.RecordApis(Target.Area, api, postParams);
            return Ok(reportGenerator.SetDenominator(selectedDenominators));
        }

        [DalvoVikAPI]
        [HttpPost("[action]")]
        public IActionResult SetSelectedQuarters([FromBody] JObject postParams)
        {
            string api = "API/AreaLevelReportService/SetSelectedQuarters";
            reportGenerator.RecordApis(Target.Area, api, postParams);
            // SelectAllQuarters makes the same generator call with null in place of a body.
            return Ok(reportGenerator.SetQuarters(postParams));
        }

        [DalvoVikAPI]
        [HttpPost("[action]")]
        [HttpGet("[action]")]
        public bool SelectAllQuarters()
        {
            string api = "API/AreaLevelReportService/SelectAllQuarters";
            reportGenerator.RecordApis(Target.Area, api, null);
            // The bool is returned directly rather than wrapped in Ok.
            return reportGenerator.SetQuarters(null);
        }

        [DalvoVikAPI]
        [HttpGet("[action]")]
        public IActionResult GetStratifiers()
        {
            return Ok(reportGenerator.GetStratifiers());
        }

        [DalvoVikAPI]
        [HttpGet("[action]")]
        public IActionResult ShowFilterByCounty()
        {
            // The value is serialised to a JSON string here, so Ok receives text rather than an
            // object.
            return Ok(JsonConvert.SerializeObject(reportGenerator.ShowFilterByCounty()));
        }

        [DalvoVikAPI]
        [HttpPost("[action]")]
        public IActionResult SetSelectedStratifiers([FromBody] JObject postParams)
        {
            List<string> selectedStratifiers = postParams.GetValue("SelectedStratifiers").ToObject<List<string>>();
            string api = "API/" + GetType().Name + "/" + System.Reflection.MethodBase.GetCurrentMethod().Name;
            JObject postParamsObj = postParams;
            reportGenerator.RecordApis(Target.Area, api, postParamsObj);
            return Ok(reportGenerator.SetStratifiers(selectedStratifiers));
        }

        [DalvoVikAPI]
        [HttpPost("[action]")]
        public IActionResult SetSelectedStates([FromBody] JObject postParams)
        {
            List<State> selectedStates = postParams.GetValue("SelectedStates").ToObject<List<State>>();
            string api = "API/" + GetType().Name + "/" + System.Reflection.MethodBase.GetCurrentMethod().Name;
            JObject postParamsObj = postParams;
            reportGenerator.RecordApis(Target.Area, api, postParamsObj);
            return Ok(reportGenerator.SetStates(selectedStates));
        }

        [DalvoVikAPI]
        [HttpGet("[action]")]
        public IActionResult GetOptions()
        {
            // Wrapped under "Options", the same key that SetOptions reads back.
            return Ok(new { Options = reportGenerator.GetReportOption() });
        }

        [DalvoVikAPI]
        [HttpPost("[action]")]
        public IActionResult SetOptions([FromBody] JObject postParams)
        {
            // A body without "Options" passes null to SetReportOption.
            ReportOption RO = ((postParams["Options"] != null) ? postParams["Options"].ToObject<ReportOption>() : null);
            string api = "API/" + GetType().Name + "/" + System.Reflection.MethodBase.GetCurrentMethod().Name;
            JObject postParamsObj = postParams;
            reportGenerator.RecordApis(Target.Area, api, postParamsObj);
            return Ok(reportGenerator.SetReportOption(RO));
        }

        [DalvoVikAPI]
        [DalvoVikApiBackground(ProgressAPI = "GetGenerationStatus")]
        [HttpPost("[action]")]
        public IActionResult StartGeneration([FromBody] dynamic postParams)
        {
            string tempType = "";
            // The body binds as dynamic. GetValue with a StringComparison means it must be a
            // JObject at runtime. A missing or null body gives an empty tempType.
            if (postParams != null)
                tempType = postParams.GetValue("tempType", StringComparison.OrdinalIgnoreCase) != null ? postParams.GetValue("tempType", StringComparison.OrdinalIgnoreCase).Value : "";
            // Cleared before either branch, so status polls do not see the previous run's
            // progress.
            _runReport.ClearProcessVariables();
            // Without a template, the saved options for the session's data version are loaded,
            // e.g. version "X" is looked up as "version_X".
            if (string.IsNullOrEmpty(tempType))
            {
                string ddv = "version_" + _sessionconfig.GetConfigValue("Current Data Version");
                Logger.Log("    Data version (no template): " + ddv, Global);
                var options = _qiOptionsRepository.GetByNameFileLevel(ddv, Global);
                string options_value = options?.Value;
                // A stored entry must exist for that version. With none, options_value is null and
                // deserialisation throws.
                VersionController loadedController = JsonConvert.DeserializeObject<VersionController>(options_value);
                var targetReport = loadedController.ReportSelection.GetTargetReportSelection(Target.Area);
                List<SelectedDateRange> dates = targetReport.SelectedDataRange;
                // modulesList and indicators come from the same filtered sequence in the same
                // order, so position i in each describes the same selection. Indicator ids are
                // comma-joined, e.g. ["A01","A02"] becomes "A01,A02".
                List<string> modulesList = loadedController.ReportSelection.AreaReportSelection.SelectedIndicators.Where(i => i.isSelected).Select(i => i.module).ToList();
                List<string> indicators = loadedController.ReportSelection.AreaReportSelection.SelectedIndicators.Where(i => i.isSelected).Select(i => String.Join(',', i.indicatorIDs)).ToList();
                return Ok(_runReport.StartRunReport(loadedController.Generated.GeneratedFiles, modulesList, _sessionconfig.GetConfigValue("Generator Folder"),
                    _sessionconfig.GetConfigValue("Current Data Version"), indicators, targetReport.SelectedStratifierIDs, targetReport.ReportOption, Target.Area, dates, Global.GetCurrentDataVersionYear(_sessionconfig)));
            }
            else
            {
                // Repeats the read done above; the value is the same.
                tempType = postParams.GetValue("tempType", StringComparison.OrdinalIgnoreCase) != null ? postParams.GetValue("tempType", StringComparison.OrdinalIgnoreCase).Value : "";
                // The posted version is only logged; the run still uses the session's "Current
                // Data Version".
                string dataversion = postParams.GetValue("version", StringComparison.OrdinalIgnoreCase) != null ? postParams.GetValue("version", StringComparison.OrdinalIgnoreCase).Value : "";
                Logger.Log("    Template Type: " + tempType, Global);
                Logger.Log("    Data version: " + dataversion, Global);
                // The template's options are round-tripped through JSON into a VersionController,
                // so the run uses the posted selection instead of the stored one.
                var options_value = postParams["options"];
                var jsonString = JsonConvert.SerializeObject(options_value);
                VersionController loadedController = JsonConvert.DeserializeObject<VersionController>(jsonString);

                var targetReport = loadedController.ReportSelection.GetTargetReportSelection(Target.Area);
                List<SelectedDateRange> dates = targetReport.SelectedDataRange;
                List<string> modulesList = targetReport.SelectedIndicators.Where(i => i.isSelected).Select(i => i.module).ToList();
                List<string> indicators = targetReport.SelectedIndicators.Where(i => i.isSelected).Select(i => String.Join(',', i.indicatorIDs)).ToList();
                // Stratifiers and report option come from AreaReportSelection, while dates and
                // indicators come from targetReport.
                return Ok(_runReport.StartRunReport(loadedController.Generated.GeneratedFiles, modulesList, _sessionconfig.GetConfigValue("Generator Folder"),
                    _sessionconfig.GetConfigValue("Current Data Version"), indicators, loadedController.ReportSelection.AreaReportSelection.SelectedStratifierIDs, loadedController.ReportSelection.AreaReportSelection.ReportOption, Target.Area, dates, Global.GetCurrentDataVersionYear(_sessionconfig)));
            }
        }

        [DalvoVikAPI(SkipRecording = true)]
        [DalvoVikApiProgressStatus]
        [HttpGet("[action]")]
        [HttpPost("[action]")]
        public ActionResult<RunReportProcessModel> GetGenerationStatus()
        {
            var status = _runReport.GetRunReportStatus();
            // Completion telemetry is written on every poll that sees 100 percent without an
            // error, not only the first one.
            if(status.PercentProcessed == 100 && !status.hasError){
                _telemetryLogger.LogReportGeneratorTelemetry(_sessionconfig, _qiOptionsRepository, Global, Target.Area, GeneratorStatus.Complete, _genOrchestrator.ExecutionTime);
            }
            return Ok(status);
        }
        
        [DalvoVikAPI]
        [HttpPost("[action]")]
        public IActionResult CancelGeneration()
        {
            // Cancellation and its telemetry share one try block. Any exception is logged as error
            // telemetry, and the response is true either way.
            try
            {
                _runReport.CancelRunReportProcess();
                _telemetryLogger.LogReportGeneratorTelemetry(_sessionconfig, _qiOptionsRepository, Global, Target.Area, GeneratorStatus.Cancelled, _genOrchestrator.ExecutionTime);
            }
            catch (Exception ex)
            {
                _telemetryLogger.LogErrorTelemetry(ex);
            }
            return Ok(true);
        }

        [DalvoVikAPI]
        [HttpPost("[action]")]
        public IActionResult CreateTemplate([FromBody] JObject postParams)
        {
            if (postParams != null)
            {
                // A missing tempName, like a null body, falls through to the call with null name,
                // description and stratifiers.
                string tempName = (postParams["tempName"] != null) ? postParams["tempName"].Value<string>() : null;
                string tempDesc = (postParams["tempDesc"] != null) ? postParams["tempDesc"].Value<string>() : "";
                bool isOverwrite = (postParams["isOverwrite"] != null) ? postParams["isOverwrite"].Value<bool>() : false;
                JArray stratifiers = (postParams["stratifiers"] != null) ? postParams["stratifiers"].Value<JArray>() : null;
                if (tempName != null)
                    return Ok(reportGenerator.CreateTemplate(Target.Area, tempName, tempDesc, isOverwrite, stratifiers, Global.FileUploadDataType, User.GetUserName(), User.GetUserDir()));
            }
            return Ok(reportGenerator.CreateTemplate(Target.Area, null, null, false, null, Global.FileUploadDataType, User.GetUserName(), User.GetUserDir()));

        }

        [DalvoVikAPI]
        [HttpPost("[action]")]
        public IActionResult GetReport([FromBody] dynamic postParams)
        {
            // The body must contain an "AreaLevelReport" object.
            var reportjson = postParams["AreaLevelReport"];
            int pageno = 1;
            int n1 = 0;
            // The page defaults to 1 and keeps that value when CurrentPage is missing or
            // unparsable, e.g. "3" gives 3 and "abc" gives 1. No range check is applied.
            if (reportjson["CurrentPage"] != null && Int32.TryParse(reportjson["CurrentPage"].ToString(), out n1))
            {
                pageno = n1;
            }
            // Page size defaults to 20 and follows the same parsing rule with RowsPerPage.
            int pagesize = 20;
            int n2 = 0;
            if (reportjson["RowsPerPage"] != null && Int32.TryParse(reportjson["RowsPerPage"].ToString(), out n2))
            {
                pagesize = n2;
            }

            ReportFilter filter;
            if(reportjson["Filter"] != null)
            {
                JToken filterjson = (JToken)reportjson["Filter"];
                // The filter must contain "Type", since the indexer below has no fallback. The
                // other keys are optional.
                Dictionary<string, object> jsonSets = filterjson.ToObject<Dictionary<string, object>>();

                filter = new ReportFilter()
                {
                    Type = (string)jsonSets["Type"]
                };
                if (jsonSets.Keys.Contains("Module"))
                {
                    filter.Module = (string)jsonSets["Module"];
                }
                if (jsonSets.Keys.Contains("IndicatorNumber"))
                {
                    filter.IndicatorNumber = (string)jsonSets["IndicatorNumber"];
                }
                if (jsonSets.Keys.Contains("CountyFIPS"))
                {
                    filter.CountyFIPS = (string)jsonSets["CountyFIPS"];
                }
                if (jsonSets.Keys.Contains("stratNo"))
                {
                    // Json.NET boxes whole numbers as Int64 in an object dictionary, so the value
                    // is unboxed as long before narrowing, e.g. 2 becomes 2L and then int 2.
                    filter.StratNo = (int)(Int64)jsonSets["stratNo"];
                }
            }
            else
            {
                // With no filter, Type is "none".
                filter = new ReportFilter()
                {
                    Type = "none"
                };
            }

            return Ok(reportGenerator.GetReportView(pageno, pagesize, filter));
        }

        [DalvoVikAPI]
        [HttpPost("[action]")]
        public IActionResult ExportReport([FromBody] dynamic postParams)
        {
            string exportFilePath="";
            if (postParams != null)
            {
                // The format is appended to the name, and Path.GetFileName drops any directory
                // part, e.g. name "sub/report" with format ".xlsx" gives "report.xlsx".
                var format = postParams.format != null ? postParams.format : "";
                string fileInfo = postParams.name != null ? Path.GetFileName((string)(postParams.name + format)) : "";
                string desc = postParams.description != null ? postParams.description : "";

                // The folder comes from the optional automation path and the user's directory, and
                // it is created if missing.
                string exportFolderPath = Global.DownloadFolderPath(postParams["automationExportPath"]?.ToString(), JwtExtensions.GetUserDir(User));
                if (!Directory.Exists(exportFolderPath))
                {

                    Directory.CreateDirectory(exportFolderPath);
                }
                // FileFullName wins over name plus format. Only its file name is kept, placed in
                // the export folder. If it has an extension, a yyMMdd stamp goes before it, e.g.
                // "out.csv" becomes "out" plus six digits plus ".csv".
                string FileFullName = postParams.FileFullName;
                if (FileFullName != null)
                {
                    FileFullName = Path.Combine(exportFolderPath, Path.GetFileName(FileFullName));
                    var ext = Path.GetExtension(FileFullName);
                    if (!string.IsNullOrEmpty(ext))
                        FileFullName = Path.Combine(exportFolderPath, Path.GetFileNameWithoutExtension(FileFullName) + DateTime.Now.ToString("yyMMdd") + ext);
                }
                // Without FileFullName and without a name, fileInfo is empty and the path is just
                // the folder.
                exportFilePath = FileFullName != null ? FileFullName : Path.Combine(exportFolderPath,fileInfo);

                // The "AutomationAddDate" placeholder is replaced by a timestamp. The automation
                // format is used only while automation runs; otherwise null is passed.
                exportFilePath = exportFilePath.Replace("AutomationAddDate", GetDateTimeFileFormat(Global.AutomationIsRunning ? Global.AutomationDateTimeFormat : null));
                
                if (exportFilePath != null)
                {
                    var data = reportGenerator.ExportReportView(exportFilePath, Target.Area);
                    _telemetryLogger.LogExportTelemetry(ExportType.AreaReport);
                    // The returned name is fileInfo even when FileFullName decided the actual
                    // path.
                    return Ok(new { data = data, name = fileInfo, path = exportFilePath , type = desc});
                }
            }

            // Reached only when the body is null.
            return Ok(new { success = false, message = "Please specify the file name/the directory which the Provider report will be exported to."});
        }

    }
}
