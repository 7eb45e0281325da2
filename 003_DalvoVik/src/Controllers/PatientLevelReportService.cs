/*
 * Serves the patient-level report screen over HTTP. The caller's report state (module, indicator,
 * filter type, exclusion flag, search keyword, page size and page number) is kept on the session's
 * Global object. Each UI event endpoint changes part of that state and then rebuilds the report
 * through GetPatientLevelReport. That method looks up the release type for the current data
 * version, asks PatientLevelReport for one page of records, and passes them to ToReactReport,
 * which shapes rows, headers and option lists for the front end. Other endpoints export one or all
 * reports, report background export progress, save the state as a template, and run the
 * generator's "casedetail" action to build case-detail XML that is rendered as HTML.
 */
using System.Xml.Serialization;
using DalvoVik.Business;
using DalvoVik.Generator;
using DalvoVik.Generator.Infrastructure.Models.Events;
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DalvoVik.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    [Attributes.DalvoVikService]
    public class PatientLevelReportService : Controller
    {
        /// <summary>
        /// The only state held by the controller itself. Every service below is fetched through
        /// this provider on each access.
        /// </summary>
        private readonly IAHRQServiceProvider _qualanixServiceProvider;

        /// <summary>
        /// Read from the current request on every access, so each property below resolves to the
        /// instance kept for the caller's session rather than one shared by all callers.
        /// </summary>
        private string sessionId => Helpers.HttpRequestHelper.GetDalvoVikSessionId(Request);
        /// <summary>
        /// GetOrSet is keyed by the session id, so the same session gets the same SessionConfig
        /// across requests. That is why report state set in one call is still there in the next.
        /// </summary>
        private Business.SessionConfig _sessionconfig => _qualanixServiceProvider.GetOrSet<Business.SessionConfig>(sessionId);
        private PatientLevelReport _patientLevelReport => _qualanixServiceProvider.GetOrSet<PatientLevelReport>(sessionId);
        private Repositories.QiOptionsRepository _qiOptionsRepository => _qualanixServiceProvider.GetOrSet<Repositories.QiOptionsRepository>(sessionId);
        private Microsoft.Extensions.Configuration.IConfiguration _configuration => _qualanixServiceProvider.GetOrSet<Microsoft.Extensions.Configuration.IConfiguration>(sessionId);
        private Repositories.DataTypeSettingRepository _dataTypeSettingRepository => _qualanixServiceProvider.GetOrSet<Repositories.DataTypeSettingRepository>(sessionId);
        /// <summary>
        /// Holds the PatientLevelReport* selection fields that every endpoint here reads or writes.
        /// It also holds the CaseLevelReport* fields that link GetCaseDetailsXml to
        /// ExportCaseDetailsReportReact.
        /// </summary>
        private Global Global => _qualanixServiceProvider.GetOrSet<Global>(sessionId);
        private GenOrchestrator _genOrchestrator => _qualanixServiceProvider.GetOrSet<GenOrchestrator>(sessionId);
        private TelemetryLogger _telemetryLogger => _qualanixServiceProvider.GetOrSet<TelemetryLogger>(sessionId);


        public PatientLevelReportService(IAHRQServiceProvider qualanixServiceProvider)
        {
            _qualanixServiceProvider = qualanixServiceProvider;
        }

        #region Patient Level Report Events

        /// <summary>
        /// Changes the selected indicator and returns the rebuilt report. With a null body or no
        /// Indicator key, the state is left as it was and the current report is returned again.
        /// </summary>
        [Attributes.DalvoVikAPI(SkipRecording = true)]
        [HttpPost("[action]")]
        public object SelectIndicator_Change([FromBody] Newtonsoft.Json.Linq.JObject postParams)
        {
            if (postParams != null)
            {
                // The OrdinalIgnoreCase lookup accepts "Indicator", "indicator" or any other
                // casing of the key.
                var indicator = postParams.GetValue("Indicator", StringComparison.OrdinalIgnoreCase);

                if (indicator != null)
                {
                    Global.PatientLevelReportSelectedIndicator = indicator.Value<string>();
                    // A new indicator has a different record set, so paging restarts at page 1
                    // instead of keeping an old page that may no longer exist.
                    Global.PatientLevelReportPageNumber = 1;
                }
            }

            return GetPatientLevelReport(false);
        }

        /// <summary>
        /// Sets or clears the keyword that ProcessReportRequest receives as Search, then rebuilds
        /// the report.
        /// </summary>
        [Attributes.DalvoVikAPI(SkipRecording = true)]
        [HttpPost("[action]")]
        public object SearchByKey([FromBody] Newtonsoft.Json.Linq.JObject postParams)
        {
            if (postParams != null)
            {
                var keyword = postParams.GetValue("keyword", StringComparison.OrdinalIgnoreCase);

                if (keyword != null)
                {
                    Global.PatientLevelReportSelectedKeyword = keyword.Value<string>();
                    // Blank or whitespace-only input, for example "   ", is stored as null, so it
                    // is treated the same as having no search at all.
                    Global.PatientLevelReportSelectedKeyword = string.IsNullOrWhiteSpace(Global.PatientLevelReportSelectedKeyword) ? null : Global.PatientLevelReportSelectedKeyword;
                    Global.PatientLevelReportPageNumber = 1;
                }
                else
                {
                    // A body without a keyword key clears the search. In this branch the page
                    // number is kept as it was.
                    Global.PatientLevelReportSelectedKeyword = null;
                }
            }

            return GetPatientLevelReport(false);
        }

        /// <summary>
        /// Sets the record filter and the show-excluded flag together, then rebuilds the report.
        /// </summary>
        [Attributes.DalvoVikAPI(SkipRecording = true)]
        [HttpPost("[action]")]
        public object SelectRadioCheckBox([FromBody] Newtonsoft.Json.Linq.JObject postParams)
        {
            if (postParams != null)
            {
                var radio = postParams.GetValue("Radio", StringComparison.OrdinalIgnoreCase);
                var checkBox = postParams.GetValue("CheckBox", StringComparison.OrdinalIgnoreCase);

                // Both keys must be present. If either one is missing, neither value changes.
                if (radio != null && checkBox != null)
                {
                    Global.PatientLevelReportSelectedExclusion = checkBox.Value<bool>();
                    // The UI sends a display label. ToReactFilter turns it into the matching key
                    // of PatientReportTypeDictionary, which is the form stored and later sent as
                    // Filter.
                    Global.PatientLevelReportSelectedRadio = ToReactFilter(radio.Value<string>());
                    Global.PatientLevelReportPageNumber = 1;
                }
            }

            return GetPatientLevelReport(false);
        }

        /// <summary>
        /// Changes how many rows each page shows and goes back to page 1.
        /// </summary>
        [Attributes.DalvoVikAPI(SkipRecording = true)]
        [HttpPost("[action]")]
        public object SelectRowsPerPage_Change([FromBody] Newtonsoft.Json.Linq.JObject postParams)
        {
            if (postParams != null)
            {
                var rows = postParams.GetValue("Rows", StringComparison.OrdinalIgnoreCase);
                if (rows != null)
                {
                    // This value is later the divisor for NumberOfPages in ToReactReport, so it
                    // must be positive. A value that cannot be converted makes Value<int> throw.
                    Global.PatientLevelReportPageSize = rows.Value<int>();
                    Global.PatientLevelReportPageNumber = 1;
                }
            }

            return GetPatientLevelReport(false);
        }

        /// <summary>
        /// Jumps to a page. The number is stored as given and sent to ProcessReportRequest as
        /// CurrentPage.
        /// </summary>
        [Attributes.DalvoVikAPI(SkipRecording = true)]
        [HttpPost("[action]")]
        public object GoToPage([FromBody] Newtonsoft.Json.Linq.JObject postParams)
        {
            if (postParams != null)
            {
                var rows = postParams.GetValue("page", StringComparison.OrdinalIgnoreCase);
                if (rows != null)
                {
                    Global.PatientLevelReportPageNumber = rows.Value<int>();
                }
            }

            return GetPatientLevelReport(false);
        }

        [Attributes.DalvoVikAPI(SkipRecording = true)]
        [HttpPost("[action]")]
        public IActionResult GetReportFromFile([FromBody] Newtonsoft.Json.Linq.JObject postParams)
        {
            // getting string from JToken string
            string filePath = postParams.GetValue("filePath", StringComparison.InvariantCultureIgnoreCase).Value<string>();
            // Returns BadRequest, without reading anything, when Global.IsInsideFolder does not
            // place filePath inside the user's report template folder.
            if (!Global.IsInsideFolder(Global.ReportTemplateFolderPath(User.GetUserDir()), filePath))
                return BadRequest(new { success = false, errormsg = "The file is not in the report template folder." });
            // The file is the JSON that CreateTemplate writes. The "contents" property names read
            // below match the ones CreateTemplate saves.
            dynamic jsonResult = JsonConvert.DeserializeObject(System.IO.File.ReadAllText(filePath));
            // The ?. keeps a missing indicator as null. The other fields are assigned straight
            // from dynamic values, so a missing or mistyped one fails at runtime.
            Global.PatientLevelReportSelectedIndicator = jsonResult.contents.SideBarSelectedIndicator?.ToString();
            Global.PatientLevelReportSelectedModule = jsonResult.contents.SideBarSelectedModule;
            Global.PatientLevelReportSelectedExclusion = jsonResult.contents.ShowExcludedRecords;
            Global.PatientLevelReportSelectedRadio = jsonResult.contents.ReportTypeValue;
            Global.PatientLevelReportPageSize = jsonResult.contents.SideBarPageSize;
            Global.PatientLevelReportPageNumber = jsonResult.contents.CurrentPage;
            Global.PatientLevelReportSelectedKeyword = jsonResult.contents.SearchedKeyword;
            // The report is rebuilt against the session's current data version, not against the
            // version field stored in the template.
            string version = _sessionconfig.GetConfigValue("Current Data Version");
            return GetPatientLevelReport(false, version);
        }

        /// <summary>
        /// Shortcut that fills in the session's "Current Data Version" before calling the main
        /// overload.
        /// </summary>
        private IActionResult GetPatientLevelReport(bool isFirstLoad, Dictionary<string, bool> modulestatus = null)
        {
            return GetPatientLevelReport(isFirstLoad, _sessionconfig.GetConfigValue("Current Data Version"), modulestatus);
        }

        /// <summary>
        /// Builds the report response. It resolves the module, finds that module's release type for
        /// the given version, resets the selection on first load, and then asks for one page of
        /// records.
        /// </summary>
        private IActionResult GetPatientLevelReport(bool isFirstLoad, string version, Dictionary<string, bool> modulestatus = null)
        {
            // The module comes from one of three places, in this order: a non-empty modulestatus
            // passed by the caller, then the module already selected on the screen, then
            // getModuleSelected with no input.
            if (modulestatus == null || modulestatus.Count == 0)
            {
                if (Global.PatientLevelReportSelectedModule == null)
                {
                    modulestatus = Global.getModuleSelected(null, _sessionconfig, _qiOptionsRepository);
                }
                else
                {
                    modulestatus = new Dictionary<string, bool>();
                    modulestatus.Add(Global.PatientLevelReportSelectedModule, true);
                }
            }

            // Takes the first module whose value is true. If none is true, FirstOrDefault gives a
            // default pair, so module is null.
            string module = modulestatus
                .Where(m => m.Value)
                .FirstOrDefault()
                .Key;

            // Fetched before the first-load reset below, because that reset takes its module and
            // indicator from the first item of this list.
            List<Models.IndicatorItem> indicatorItems = _patientLevelReport.GetIndicators(module);



            // Taking Release from CurrentVersion
            string configKey = "version_" + version;
            // Example: version "X" gives the key "version_X". The stored value is JSON for a
            // VersionController.
            string configData = _qiOptionsRepository.GetByNameFileLevel(configKey, Global)?.Value;

            var versionController = JsonConvert.DeserializeObject<Models.VersionController>(configData);
            // GeneratedFiles is indexed by module name. The value found is the release type that
            // is passed to ProcessReportRequest.
            var releaseType = versionController.Generated.GeneratedFiles[module];

            // On first load the selection goes back to the first indicator of the list, the
            // "Numerator" filter and no keyword. First() throws if the module has no indicators.
            // Page size, page number and the exclusion flag are not reset.
            if (isFirstLoad)
            {
                Global.PatientLevelReportSelectedModule = indicatorItems.First().Module;
                Global.PatientLevelReportSelectedIndicator = indicatorItems.First().Indicator;
                Global.PatientLevelReportSelectedRadio = "Numerator";
                Global.PatientLevelReportSelectedKeyword = null;
            }

            string checkModule = Global.PatientLevelReportSelectedModule;
            string checkIndicator = Global.PatientLevelReportSelectedIndicator;
            bool showException = Global.PatientLevelReportSelectedExclusion;
            string filterType = Global.PatientLevelReportSelectedRadio;
            string searchKey = Global.PatientLevelReportSelectedKeyword;



            // Built from the session state at the time of the call, so every event endpoint only
            // needs to update Global before calling this method.
            var reportRequest = new Models.PatientReportRequest
            {
                Module = checkModule,
                Indicator = checkIndicator,
                ShowExclusions = showException,
                RowsPerPage = Global.PatientLevelReportPageSize, 
                CurrentPage = Global.PatientLevelReportPageNumber,
                SinglePage = true,
                Filter = filterType,
                Search = searchKey
            };
            

            // With SinglePage set, the service returns just the requested page together with the
            // total RecordCount. The other branch pages a full list in memory.
            var result = _patientLevelReport.ProcessReportRequest(reportRequest, releaseType);
            if (reportRequest.SinglePage)
            {
                var report = new Models.PatientReport
                {
                    PageNumber = reportRequest.CurrentPage,
                    Records = result.Records,
                    RecordCount = result.RecordCount
                };

                return Ok(ToReactReport(report, indicatorItems));
            }
            else
            {
                // Integer ceiling division. For example, 45 records at 20 rows per page give (45 +
                // 19) / 20 = 3 pages, and page 3 skips 40 records and takes 5.
                var report = new Models.PatientReport
                {
                    PageNumber = reportRequest.CurrentPage,
                    PageCount = (result.Records.Count + reportRequest.RowsPerPage - 1) / reportRequest.RowsPerPage,
                    RecordCount = result.Records.Count,
                    Records = result.Records
                        .Skip((reportRequest.CurrentPage - 1) * reportRequest.RowsPerPage)
                        .Take(reportRequest.RowsPerPage)
                        .ToList()
                };
                return Ok(ToReactReport(report, indicatorItems));
            }
        }


        /// <summary>
        /// Returns the first dictionary key that appears as a substring of the UI text, so the
        /// order of the dictionary decides the result when one key is contained in another. If no
        /// key matches, the result is null.
        /// </summary>
        private string ToReactFilter(string filterFromUI)
        {
            return _patientLevelReport.PatientReportTypeDictionary()
                .FirstOrDefault(r => filterFromUI.Contains(r.Key)).Key;
        }

        /// <summary>
        /// Turns a page of records into the front end's shape. Each record becomes a string array
        /// in a fixed column order, and the module, page-size, indicator and filter lists are built
        /// with the current selection marked.
        /// </summary>
        private object ToReactReport(Models.PatientReport report, List<Models.IndicatorItem> indicatorItems)
        {
            var units = _patientLevelReport.GetIndicatorsForGenIndService(Global.PatientLevelReportSelectedModule);
            // "A" for an Area indicator and "P" for any other report type. The result is "" when
            // the selected indicator is not in the list. This letter chooses the column set, the
            // indicator name format and the filter options.
            var moduleType = units.Where(i => Global.PatientLevelReportSelectedIndicator == i.Indicator).Select(i => i.ReportType == "Area" ? "A" : "P").DefaultIfEmpty("").First();
            // get selected column Name
            var colDic = Constants.QiConstants.PatientLevelReportColumns.Where(m => m.Key == Global.FileUploadDataType + "-" + moduleType).Select(m => m.Value).FirstOrDefault();
            // colDic is found under a key such as "Emergency-P" (data type, a dash and the type
            // letter). Its keys are column headers and its values are record field names.
            var selectedColumnDic = new Dictionary<string, string>();
            List<string> columnHeaders = new List<string>();
            // Entries with an empty field name do not read record data. They become link columns
            // whose cells show "View Case Details".
            var placeHolderColumn = colDic.Where(m => string.IsNullOrEmpty(m.Value)).Select(m => m.Key).ToList();

            var result = new List<string[]>();
            // PSI indicators other than 05, 18 and 19 keep every data column. All others drop the
            // "Expected Age Sex" column. The dictionary is flipped to map field name to header, so
            // two headers with the same field name would make ToDictionary throw.
            if (Global.PatientLevelReportSelectedModule == "PSI" && !(Global.PatientLevelReportSelectedIndicator == "05" || Global.PatientLevelReportSelectedIndicator == "18" || Global.PatientLevelReportSelectedIndicator == "19"))
            {
                selectedColumnDic = colDic.Where(m => !string.IsNullOrEmpty(m.Value)).ToDictionary(m => m.Value, m => m.Key);
            }
            else
            {
                selectedColumnDic = colDic.Where(m => !string.IsNullOrEmpty(m.Value) && m.Key != "Expected Age Sex").ToDictionary(m => m.Value, m => m.Key);
            }
            // Column order is the order of selectedColumnDic followed by the placeholder columns.
            // Headers are collected while rows are mapped, so a page with no records returns no
            // column headers.
            result = report.Records.Select(x =>
            {
                var list = new List<string>();
                foreach (var item in selectedColumnDic)
                {
                    if (!columnHeaders.Contains(item.Value)) columnHeaders.Add(item.Value);
                    // Numeric values are formatted with six decimals. For example, 0.1234567
                    // becomes "0.123457". A missing or non-numeric value becomes an empty cell.
                    if (item.Key == "ExpectedAgeSex")
                    {
                        // check if value can be converted to double
                        list.Add(x.ContainsKey(item.Key) ? double.TryParse(x[item.Key]?.ToString(), out double asdouble) ? $"{asdouble:N6}" : "" : "");
                    }
                    else
                    {
                        // A missing key and a null value both become "", so every row has one cell
                        // per header.
                        list.Add(x.ContainsKey(item.Key) ? x[item.Key] != null ? x[item.Key].ToString() : "" : "");
                    }
                }
                foreach (var item in placeHolderColumn)
                {
                    if ( !columnHeaders.Contains(item))  columnHeaders.Add(item);
                    // The same fixed text goes in every placeholder cell, whatever the record
                    // holds.
                    list.Add("View Case Details");
                }

                return list.ToArray();
            }).ToList();

            // The link dictionary is keyed by module plus indicator code, for example "PSI" + "05"
            // = "PSI05". This matches linkk below.
            var linkDictionary = new Business.SpecificationDownloadLinkRepository().GetAllSpecificationLinksDictionary(_configuration);
            // NumberOfPages uses decimal ceiling, so 45 records at 20 per page give 2.25, rounded
            // up to 3. FilterTypes leaves out the "Denominator" option when moduleType is "A".
            return new
            {
                IsReady = true,
                Report = new
                {
                    Modules = indicatorItems
                        .Select(x => x.Module)
                        .Distinct()
                        .Select(x => new { Text = x, Selected = x == Global.PatientLevelReportSelectedModule })
                        .ToArray(),
                    PageSize = new object[]
                    {
                        new { Text = "10", Selected = Global.PatientLevelReportPageSize == 10 },
                        new { Text = "20", Selected = Global.PatientLevelReportPageSize == 20 },
                        new { Text = "100", Selected = Global.PatientLevelReportPageSize == 100 },
                        new { Text = "200", Selected = Global.PatientLevelReportPageSize == 200 },
                        new { Text = "500", Selected = Global.PatientLevelReportPageSize == 500 },
                    },
                    Indicators = indicatorItems.Select(x =>
                    {
                        // A null indicator adds nothing, so the key is just the module name.
                        string linkk = x.Module + (x.Indicator != null ? x.Indicator : "");
                        // The count format follows the type letter of the selected indicator and
                        // is applied to every item in the list, not worked out per item.
                        return new
                        {
                            Module = x.Module,
                            Indicator = x.Indicator,
                            // replace numeratorCount and denominator count based on type
                            Name = moduleType == "P" ? $"{x.Module} {x.Indicator} {x.Description} ({x.NumeratorCount}/{x.DenumeratorCount})" : $"{x.Module} {x.Indicator} {x.Description} ({x.NumeratorCount})",
                            FullName = $"{x.Module} {x.Indicator} {x.Description}",
                            Code = x.Indicator,
                            NumeratorCount = x.NumeratorCount,
                            DenominatorCount = x.DenumeratorCount,
                            Selected = Global.PatientLevelReportSelectedIndicator == x.Indicator,
                            SpecificationVersionLink = (linkDictionary.ContainsKey(linkk)) ? linkDictionary[linkk] : null
                        };
                    }).ToArray(),
                    InputFileName = _sessionconfig.GetConfigValue("InputFile"),
                    FilterTypes = new
                    {
                        FilterTypes =
                            _patientLevelReport.PatientReportTypeDictionary().
                            Where(p => (moduleType == "A" && p.Key != "Denominator" || moduleType == "P"))
                            .Select(p => new { Name = p.Value["UILabel"], Selected = Global.PatientLevelReportSelectedRadio == p.Key })
                            .ToArray(),
                        Exclude = new { Checked = Global.PatientLevelReportSelectedExclusion }
                    },
                    CurrentPageNuber = Global.PatientLevelReportPageNumber,
                    NumberOfPages = (int)Math.Ceiling((decimal)report.RecordCount / (decimal)Global.PatientLevelReportPageSize),
                    RecordCount = report.RecordCount,
                    ReportFile = new { Columns = columnHeaders.ToArray(), Key = "Key", Match = 1, Data = result },
                    Records = new object[] { }
                }
            };
        }
        #endregion

        #region QUALANIX API Calls

        /// <summary>
        /// Takes a full report request from the body and does not touch the session's selection
        /// state. In single-page mode only the page number and records are returned, without a
        /// count.
        /// </summary>
        [Attributes.DalvoVikAPI(SkipRecording = true)]
        [HttpPost("[action]")]
        public IActionResult GetReportData([FromBody] Models.PatientReportRequest postParams)
        {
            string version = _sessionconfig.GetConfigValue("Current Data Version");
            string configKey = "version_" + version;
            string configData = _qiOptionsRepository.GetByNameFileLevel(configKey, Global)?.Value;
            var versionController = JsonConvert.DeserializeObject<Models.VersionController>(configData);
            // The module is upper-cased before the lookup, so "psi" finds the "PSI" entry.
            var releaseType = versionController.Generated.GeneratedFiles[postParams.Module.ToUpper()];

            var result = _patientLevelReport.ProcessReportRequest(postParams, releaseType);
            if (postParams.SinglePage)
            {
                var report = new Models.PatientReport
                {
                    PageNumber = postParams.CurrentPage,
                    Records = result.Records
                };
                return Ok(report);
            }
            else
            {
                // Same in-memory paging as in GetPatientLevelReport, applied to the records the
                // service returned.
                var report = new Models.PatientReport
                {
                    PageNumber = postParams.CurrentPage,
                    PageCount = (result.Records.Count + postParams.RowsPerPage - 1) / postParams.RowsPerPage,
                    RecordCount = result.Records.Count,
                    Records = result.Records
                        .Skip((postParams.CurrentPage - 1) * postParams.RowsPerPage)
                        .Take(postParams.RowsPerPage)
                        .ToList()
                };
                return Ok(report);
            }
        }

        /// <summary>
        /// Writes the report currently selected on screen to a file in the user's download folder.
        /// Every record is included (page 1, int.MaxValue rows), and ShowExclusions is false
        /// whatever the checkbox says.
        /// </summary>
        [Attributes.DalvoVikAPI]
        [HttpPost("[action]")]
        public IActionResult ExportReportReact([FromBody] Newtonsoft.Json.Linq.JObject postParams)
        {
            try
            {
                string version = _sessionconfig.GetConfigValue("Current Data Version");
                string configKey = "version_" + version;
                string configData = _qiOptionsRepository.GetByNameFileLevel(configKey, Global)?.Value;
                var versionController = JsonConvert.DeserializeObject<Models.VersionController>(configData);
                string module = Global.PatientLevelReportSelectedModule;
                // When nothing is selected on screen, the module comes from the "selectedModules"
                // value in the body, using the same first-true rule as GetPatientLevelReport.
                if (string.IsNullOrEmpty(module))
                {
                    var selectedModules = postParams.GetValue("selectedModules", StringComparison.OrdinalIgnoreCase);
                    Dictionary<string, bool> moduleStatus = Global.getModuleSelected(selectedModules != null ? selectedModules.Value<dynamic>() : null, _sessionconfig, _qiOptionsRepository);
                    module = moduleStatus
                        .Where(m => m.Value)
                        .FirstOrDefault()
                        .Key;
                }

                var releaseType = versionController.Generated.GeneratedFiles[module];
                string reportFormat = postParams.GetValue("format", StringComparison.OrdinalIgnoreCase).Value<string>();
                // The format is appended with no separator, so "Report" with ".csv" gives
                // "Report.csv". Path.GetFileName then drops any directory part, so the file is
                // written into fileBaseLocation.
                string outputFileName = Path.GetFileName(postParams.GetValue("name", StringComparison.OrdinalIgnoreCase).Value<string>() + reportFormat);
                string outputFileDescription = postParams.GetValue("description", StringComparison.OrdinalIgnoreCase).Value<string>();
                string fileBaseLocation = Global.DownloadFolderPath(User.GetUserDir());
                // Creates the download folder on first use.
                if (!Directory.Exists(fileBaseLocation))
                {
                    Directory.CreateDirectory(fileBaseLocation);
                }

                string outputFilePath = Path.Combine(fileBaseLocation, outputFileName);
                var postReq = new DalvoVik.Models.WritePatientReportFileRequest
                {
                    CurrentPage = 1,
                    FileName = outputFilePath,
                    Indicator = Global.PatientLevelReportSelectedIndicator,
                    Module = Global.PatientLevelReportSelectedModule,
                    RowsPerPage = int.MaxValue, // Record count of all
                    ShowExclusions = false,
                    Filter = Global.PatientLevelReportSelectedRadio,
                    Search = Global.PatientLevelReportSelectedKeyword,
                    SinglePage = true
                };
                var result = _patientLevelReport.ExportOneReport(postReq, releaseType);
                // Telemetry is logged only after ExportOneReport returns. Failures go to the catch
                // block below.
                _telemetryLogger.LogExportTelemetry(ExportType.PatientReport);
                return Ok(new { Result = new { success = result }, OutputFileName = outputFileName, OutputPath = Path.Combine(fileBaseLocation, outputFileName), Description = outputFileDescription });
            }
            catch (Exception ex)
            {
                // Any failure above, including a missing key in the body or a missing module in
                // GeneratedFiles, is logged and returned as BadRequest with the exception message.
                _telemetryLogger.LogErrorTelemetry(ex);
                return BadRequest(new { Result = new { success = false, errormsg = ex.Message } });
            }
        }

        /// <summary>
        /// Runs in the background. The attribute names ExportAllPatientStatus as the endpoint the
        /// client polls for progress.
        /// </summary>
        [Attributes.DalvoVikAPI]
        [HttpPost("[action]")]
        [Attributes.DalvoVikApiBackground(ProgressAPI = "ExportAllPatientStatus")]
        public object ExportAllPatientReportsReact([FromBody] Newtonsoft.Json.Linq.JObject postParams)
        {
            string reportFormat = postParams.GetValue("format", StringComparison.OrdinalIgnoreCase).Value<string>();
            string outputFileName = Path.GetFileName(postParams.GetValue("name", StringComparison.OrdinalIgnoreCase).Value<string>() + reportFormat);
            // This value is optional. It is passed to DownloadFolderPath along with the user
            // directory.
            var defaultPath = postParams.GetValue("automationExportPath", StringComparison.OrdinalIgnoreCase)?.Value<string>();
            string fileBaseLocation = Global.DownloadFolderPath(defaultPath, User.GetUserDir());
            if (!Directory.Exists(fileBaseLocation))
            {
                Directory.CreateDirectory(fileBaseLocation);
            }
            string outputFilePath = Path.Combine(fileBaseLocation, outputFileName);
            // Replace part with current Datetime
            outputFilePath = outputFilePath.Replace("AutomationAddDate", Global.GetDateTimeFileFormat(Global.AutomationIsRunning ? Global.AutomationDateTimeFormat : null));
            // The same version lookup as the other endpoints, but the release type is chosen
            // further down, once the module list is known.
            string version = _sessionconfig.GetConfigValue("Current Data Version");
            string configKey = "version_" + version;
            string configData = _qiOptionsRepository.GetByNameFileLevel(configKey, Global)?.Value;
            var versionController = JsonConvert.DeserializeObject<Models.VersionController>(configData);
            List<string> types = new List<string>();
            List<string> modules = new List<string>();
            var withExclusions = false;
            if (postParams != null)
            {
                // "type" and "modules" are comma-separated lists. For example, "PSI,IQI" becomes
                // ["PSI", "IQI"], and the lists are joined back into the same form for the
                // request.
                var importType = postParams.GetValue("type", StringComparison.OrdinalIgnoreCase) != null ? postParams.GetValue("type", StringComparison.OrdinalIgnoreCase).Value<string>() : null;
                if (importType != null)
                {
                    types = importType.Split(',').ToList();
                }
                var importModule = postParams.GetValue("modules", StringComparison.OrdinalIgnoreCase) != null ? postParams.GetValue("modules", StringComparison.OrdinalIgnoreCase).Value<string>() : null;
                if (importModule != null)
                {
                    modules = importModule.Split(',').ToList();
                }
                // The exclusions flag defaults to false when the key is absent.
                withExclusions = postParams.GetValue("withExclusions", StringComparison.OrdinalIgnoreCase) != null ? postParams.GetValue("withExclusions", StringComparison.OrdinalIgnoreCase).Value<bool>() : false;
            }



            // Only the order of the modules are used to determine the generator directory to use when generating
            string releaseType = (modules.Count > 0) ? versionController.Generated.GeneratedFiles[modules[0]] : "";
            // Sent to the service as a plain comma-joined list, with the output path already
            // resolved and the date placeholder filled in.
            var postReq = new DalvoVik.Models.ExportPatientReportsRequest
            {
                CurrentPage = 1,
                FileName = outputFilePath,
                Module = string.Join(",", modules),
                Type = string.Join(",", types),
                WithExclusions = withExclusions
            };

            // The result goes back as it is. Progress is then read through ExportAllPatientStatus.
            return _patientLevelReport.ExportAllPatientReports(postReq, releaseType);
        }

        /// <summary>
        /// Opens the report for the modules in the body as a first load, which resets the selection
        /// to that module's first indicator.
        /// </summary>
        [Attributes.DalvoVikAPI]
        [HttpPost("[action]")]
        public IActionResult StartReportByModule([FromBody] dynamic postParams)
        {
            Dictionary<string, bool> module = Global.getModuleSelected(postParams, _sessionconfig, _qiOptionsRepository);
            return GetPatientLevelReport(true, module);
        }

        /// <summary>
        /// Returns the indicator list for a module without changing any session state.
        /// </summary>
        [Attributes.DalvoVikAPI(SkipRecording = true)]
        [HttpGet("[action]")]
        public IActionResult GetIndicatorsList([FromQuery] string module)
        {
            var indicator = _patientLevelReport.GetIndicators(module);
            return Ok(indicator);
        }

        /// <summary>
        /// Returns a fixed table from QiConstants.
        /// </summary>
        [Attributes.DalvoVikAPI(SkipRecording = true)]
        [HttpGet("[action]")]
        public IActionResult GetModuleReportType()
        {
            return Ok(DalvoVik.Constants.QiConstants.ModuleReportType);
        }

        /// <summary>
        /// Exports one report from a complete request in the body. Like GetReportData, it does not
        /// use the session's selection state.
        /// </summary>
        [Attributes.DalvoVikAPI]
        [HttpPost("[action]")]
        public IActionResult ExportReport([FromBody] Models.WritePatientReportFileRequest postParams)
        {
            string version = _sessionconfig.GetConfigValue("Current Data Version");
            string configKey = "version_" + version;
            string configData = _qiOptionsRepository.GetByNameFileLevel(configKey, Global)?.Value;
            var versionController = JsonConvert.DeserializeObject<Models.VersionController>(configData);
            var releaseType = versionController.Generated.GeneratedFiles[postParams.Module.ToUpper()];
            var result = _patientLevelReport.ExportOneReport(postParams, releaseType);
            return Ok(new { success = result });
        }

        /// <summary>
        /// Has no [FromBody]. Under [ApiController] a complex parameter is bound from the body
        /// anyway. The module value is upper-cased and used as one GeneratedFiles key.
        /// </summary>
        [Attributes.DalvoVikAPI]
        [Attributes.DalvoVikApiBackground(ProgressAPI = "ExportAllPatientStatus")]
        [HttpPost("[action]")]
        public IActionResult ExportAllPatientReports(Models.ExportPatientReportsRequest postParams)
        {
            string version = _sessionconfig.GetConfigValue("Current Data Version");
            string configKey = "version_" + version;
            string configData = _qiOptionsRepository.GetByNameFileLevel(configKey, Global)?.Value;
            var versionController = JsonConvert.DeserializeObject<Models.VersionController>(configData);
            var releaseType = versionController.Generated.GeneratedFiles[postParams.Module.ToUpper()];
            var result = _patientLevelReport.ExportAllPatientReports(postParams, releaseType);
            return Ok(result);
        }

        /// <summary>
        /// The attribute tells the background framework which response fields hold the percent and
        /// the error flag.
        /// </summary>
        [Attributes.DalvoVikAPI(SkipRecording = true)]
        [Attributes.DalvoVikApiProgressStatus(PercentProcessed = "Percent", hasError = "Success")]
        [HttpPost("[action]")]
        public ActionResult<Models.ExportAllPatientStatus> ExportAllPatientStatus()
        {
            var response = _patientLevelReport.ExportAllPatientStatus();

            // Once exporting is done, both Remain and Percent report 100, whatever
            // PercentProcessed holds. Success carries the value of HasError.
            return Ok(new
            {
                Status = response.IsExportingDone,
                Progress = response.SavedStatusText,
                Remain = response.IsExportingDone ? 100 : response.PercentProcessed,
                Percent = response.IsExportingDone ? 100 : response.PercentProcessed,
                Success = response.HasError,
                FileName = Path.GetFileName(response.FilePath),
                FilePath = response.FilePath
            });
        }

        /// <summary>
        /// Checks only that the body has a "rowinfile" key. If it is missing, the response is still
        /// 200 with success false. Otherwise it returns {"result":true}.
        /// </summary>
        [Attributes.DalvoVikAPI]
        [HttpPost("[action]")]
        public IActionResult GetCaseDetailsInfo([FromBody] Newtonsoft.Json.Linq.JObject postParams)
        {
            var indicator = "";
            if (postParams != null)
            {
                var row = postParams.GetValue("rowinfile", StringComparison.OrdinalIgnoreCase);

                if (row != null)
                {
                    var rowValue = row.Value<int>();
                }
                else
                {
                    return Ok(new { success = false, errormsg = "Can not find row in file value." });
                }
            }
            else
            {
                return Ok(new { success = false, errormsg = "Can not find row in file value." });
            }

            indicator = "{\"result\":true}";
            var serializedData = Newtonsoft.Json.Linq.JObject.Parse(indicator);
            return Ok(serializedData);

        }

        /// <summary>
        /// Runs the generator's "casedetail" action for one input row and indicator, then turns the
        /// XML it writes into HTML and JSON for the case-detail view.
        /// </summary>
        [Attributes.DalvoVikAPI]
        [HttpPost("[action]")]
        public IActionResult GetCaseDetailsXml([FromBody] Newtonsoft.Json.Linq.JObject postParamsJObject)
        {
            string indicator = postParamsJObject.GetValue("indicator", StringComparison.InvariantCultureIgnoreCase).Value<string>();
            // Strips every leading 'P' and then every leading 'S'. So "PS05" becomes "05", and
            // "PS3" becomes "3" and then "03" after the padding below.
            indicator = indicator.TrimStart('P').TrimStart('S');
            indicator = indicator.Length > 1 ? indicator : "0" + indicator; // Make sure all new number types have two digits
            string rowinfile = postParamsJObject.GetValue("rowinfile", StringComparison.InvariantCultureIgnoreCase).Value<string>();
            // Saved so that ExportCaseDetailsReportReact can rebuild the same XML file name later
            // in the session.
            Global.CaseLevelReportIndicator = indicator;
            Global.CaseLevelReportRowInFile = rowinfile;

            string module = "";
            // Maps the selected module to the two-letter prefix used in flags and file names: PSI
            // gives "PS", PQE gives "QE", and any other value gives "".
            switch (Global.PatientLevelReportSelectedModule)
            {
                case "PSI":
                case "PQI":
                case "IQI":
                case "PDI":
                    module = Global.PatientLevelReportSelectedModule.Substring(0, 2);
                    break;
                case "PQE":
                    module = "QE";  // for the flags
                    break;
            }


            string filePath = _sessionconfig.OutputFolderPath;

            var mappedxwalkedInputFile = _sessionconfig.GetConfigValue("MappedXWalkedInputFile");

            // Building Flags
            var flags = "";
            var currentDataVersion = _sessionconfig.GetConfigValue("Current Data Version");
            string configKey = "version_" + currentDataVersion;
            // Unlike the other endpoints, this uses GetByName rather than GetByNameFileLevel. When
            // no stored config exists, a VersionController is built from the default generator
            // flags.
            string configData = _qiOptionsRepository.GetByName(configKey)?.Value;
            Models.VersionController versionController = configData == null ?
                            Models.VersionController.Init(_sessionconfig.DefaultGeneratorFlags(_sessionconfig.GetConfigValue("Current Data Version")))
                            : JsonConvert.DeserializeObject<Models.VersionController>(configData);

            // These defaults are used unless the version config has a Generated section, which
            // overrides all three.
            Dictionary<string, int> flagsDic = _sessionconfig.DefaultGeneratorFlags(_sessionconfig.GetConfigValue("Current Data Version"));
            int covidFlag = flagsDic["CovidFlag"];
            int prdayFlag = flagsDic["PRDAYFlag"];
            bool mdcFlag = flagsDic["MDCFlag"] == 1 ? true : false;

            if (versionController.Generated != null)
            {
                covidFlag = versionController.Generated.CovidFlag;
                prdayFlag = versionController.Generated.PRDAYFlag;
                mdcFlag = versionController.Generated.MDCFlag;
            }

            // For example, PRDAY 1, COVID 0 and MDC true give "PRDAY:1,COVID_19:0,MDC_PROVIDED:1".
            flags = $"PRDAY:{prdayFlag},COVID_19:{covidFlag},MDC_PROVIDED:{(mdcFlag ? "1" : "0")}";

            // The columns the generator includes in the case detail depend on the uploaded data
            // type.
            var columns = _dataTypeSettingRepository.GetValue(Global.FileUploadDataType, "PatientLevelCaseDetailRows").Value;
            // Build QUALANIX api Params
            Generator.Infrastructure.Models.GenParams genParams = new Generator.Infrastructure.Models.GenParams
            {
                action = "casedetail",
                // For Emergency, the module is really the PQE
                module = Global.FileUploadDataType == "Emergency" ? "PQE" : "PSI"
            };
            // The version and the input and output paths all come from the session config, so the
            // generator reads the same mapped input file the report was built from.
            genParams.version = _sessionconfig.GetConfigValue("Current Data Version");
            genParams.parameters.Add("output", _sessionconfig.OutputFolderPath);
            genParams.parameters.Add("input", mappedxwalkedInputFile);
            genParams.parameters.Add("row", rowinfile);
            // For example, "PS" + "05" gives "PS05".
            genParams.parameters.Add("indicator", module + indicator);
            // Only PSI case details receive the flags string.
            if (module.Equals("PS"))
                genParams.parameters.Add("options", flags);
            genParams.parameters.Add("columns", columns);

            Guid currentGenerationGuid = Guid.Empty;

            try
            {
                // Blocks the request until the generator finishes, because the XML file has to
                // exist before it is read below. An exception thrown in the task comes out of Wait
                // and is handled by the catch block.
                Task.Run(async () =>
                {
                    await _genOrchestrator.Run(
                        genParams,
                        (generationId) => { currentGenerationGuid = generationId; },
                        (progress) =>
                        {
                            // Progress and error messages from the generator go to the session's
                            // log.
                            OutputHandler(progress);
                        },
                        (error) =>
                        {
                            OutputErrorHandler(error);
                        }
                    );
                }).Wait();

                string tempPath = filePath;
                // Must match the name the generator writes and the name ExportReport builds, for
                // example CaseDetail_PS05_row12.xml in the output folder.
                string pathToFile = Path.Combine(tempPath, $"CaseDetail_{module}{indicator}_row{rowinfile}.xml");

                _telemetryLogger.LogPatientReportTelemetry(mappedxwalkedInputFile, rowinfile, flags, _genOrchestrator.ExecutionTime);

                // Both renderings read the same XML file. The HTML form is for display and the
                // classic form is for the client data.
                return Ok(new
                {
                    success = "true",
                    htmlcontent = CaseLevelHtml.GenerateCaseLevelHtml(pathToFile, Global.FileUploadDataType),
                    JsonData = CaseLevelHtml.GenerateCaseLevelHtmlClassic(pathToFile, Global.FileUploadDataType)
                });
            }
            catch (Exception ex)
            {
                // Failures are logged and returned with status 200 and success "false", not as an
                // error status.
                Logger.ShowError(ex.Message, Global);
                _telemetryLogger.LogErrorTelemetry(ex);
                return Ok(new { success = "false", errormsg = "Output was not generated." });
            }
        }

        /// <summary>
        /// Returns a fixed {"result":true} without reading the body.
        /// </summary>
        [HttpPost("[action]")]
        public IActionResult ExportCaseDetailsReport(Newtonsoft.Json.Linq.JObject postParams)
        {
            var isSuccess = "{\"result\":true}";
            var serializedData = Newtonsoft.Json.Linq.JObject.Parse(isSuccess);
            return Ok(serializedData);
        }

        /// <summary>
        /// Saves the current report state as a .ahrqtemp file in the user's template folder. The
        /// "contents" fields are the ones GetReportFromFile reads back.
        /// </summary>
        [Attributes.DalvoVikAPI]
        [HttpPost("[action]")]
        public IActionResult CreateTemplate([FromBody] Newtonsoft.Json.Linq.JObject postParams)
        {
            if (postParams == null)
            {
                return BadRequest(new { success = false, errormsg = "There was error creating the template. Error: No File" });
            }
            // These reads pass no StringComparison, unlike most reads here. A missing key makes
            // Value<string> fail on null. GetFileName keeps only the last path part of the name.
            string templateName = Path.GetFileName(postParams.GetValue("tempName").Value<string>());
            string templateTitle = postParams.GetValue("tempDesc").Value<string>();
            string templateFilePath = _sessionconfig.GetConfigValue("InputFile");
            string templateFileLocation = Path.Combine(Global.ReportTemplateFolderPath(User.GetUserDir()), templateName + ".ahrqtemp");
            //request params
            bool showExcludedRecords = Global.PatientLevelReportSelectedExclusion;
            string reportTypeValue = Global.PatientLevelReportSelectedRadio;
            string sideBarSelectedIndicator = Global.PatientLevelReportSelectedIndicator;
            int sideBarPageSize = Global.PatientLevelReportPageSize;
            int sideBarCurrentPage = Global.PatientLevelReportPageNumber;
            string searchedKeyword = Global.PatientLevelReportSelectedKeyword;

            var selectedModules = postParams.GetValue("selectedModules", StringComparison.OrdinalIgnoreCase);
            // Only the modules marked true are stored in CheckedModuleList.
            Dictionary<string, bool> moduleStatus = Global.getModuleSelected(selectedModules != null ? selectedModules.Value<dynamic>() : null, _sessionconfig, _qiOptionsRepository);
            var jsonobj = new
            {
                type = "custom",
                reportType = "Patient",
                description = templateTitle,
                version = _sessionconfig.GetConfigValue("Current Data Version"),
                inputFile = templateFilePath,
                outputFile = "",
                contents = new
                {
                    CheckedModuleList = moduleStatus.Where(m => m.Value).Select(m => m.Key).ToArray(),
                    SideBarSelectedModule = Global.PatientLevelReportSelectedModule,
                    SideBarSelectedIndicator = sideBarSelectedIndicator,
                    SideBarPageSize = sideBarPageSize,
                    ReportTypeValue = reportTypeValue,
                    ShowExcludedRecords = showExcludedRecords,
                    CurrentPage = sideBarCurrentPage,
                    SearchedKeyword = searchedKeyword
                }
            };
            // The service gets the object, target path, name, input file, description and current
            // user name, and its result goes back to the client as it is.
            var result = _patientLevelReport.CreateTemplatePatientReport(jsonobj, templateFileLocation, templateName, templateFilePath, jsonobj.description, User.GetUserName());
            return Ok(result);
        }

        /// <summary>
        /// Reads the case indicator and row saved by GetCaseDetailsXml, so it only works after that
        /// call in the same session, once the generator has written its XML file.
        /// </summary>
        [Attributes.DalvoVikAPI]
        [HttpPost("[action]")]
        public object ExportCaseDetailsReportReact([FromBody] Newtonsoft.Json.Linq.JObject postParams)
        {
            string reportFormat = postParams.GetValue("format", StringComparison.OrdinalIgnoreCase).Value<string>();
            // As in ExportReportReact, the format is appended directly to the name, and any
            // directory part is removed.
            string outputFileName = Path.GetFileName(postParams.GetValue("name", StringComparison.OrdinalIgnoreCase).Value<string>() + reportFormat);
            string outputFileDescription = postParams.GetValue("description", StringComparison.OrdinalIgnoreCase).Value<string>();
            string fileBaseLocation = Global.DownloadFolderPath(User.GetUserDir());
            if (!Directory.Exists(fileBaseLocation))
            {
                Directory.CreateDirectory(fileBaseLocation);
            }
            string outputFilePath = Path.Combine(fileBaseLocation, outputFileName);
            string filePath = _sessionconfig.OutputFolderPath;
            var indicator = Global.CaseLevelReportIndicator;
            var rowinfile = Global.CaseLevelReportRowInFile;
            var outResult = ExportReport(filePath, indicator, rowinfile, outputFilePath);

            return new
            {
                Result = outResult,
                OutputFileName = outputFileName,
                OutputPath = outputFilePath,
                Description = outputFileDescription
            };
        }

        /// <summary>
        /// Rebuilds the case-detail XML name, renders it with the classic HTML generator, and
        /// writes a stylesheet followed by that HTML to outputFilePath.
        /// </summary>
        private object ExportReport(string fileBaseLocation, string indicator, string rowinfile, string outputFilePath)
        {
            string module = "";
            // The same module-to-prefix mapping as in GetCaseDetailsXml. It must stay the same, or
            // the file name will not match.
            switch (Global.PatientLevelReportSelectedModule)
            {
                case "PSI":
                case "PQI":
                case "IQI":
                case "PDI":
                    module = Global.PatientLevelReportSelectedModule.Substring(0, 2);
                    break;
                case "PQE":
                    module = "QE";  // for the flags
                    break;
            }
            string pathToFile = Path.Combine(fileBaseLocation, $"CaseDetail_{module}{indicator}_row{rowinfile}.xml");
            string htmlBody = CaseLevelHtml.GenerateCaseLevelHtmlClassic(pathToFile, Global.FileUploadDataType);
            // The relative "resources" path is resolved against the process's current directory.
            string html = System.IO.File.ReadAllText(Path.Combine("resources", "ExportCaseReportStyle.txt")); //read some css file that you need to have in variable

            // WriteAllText replaces any existing file at that path.
            System.IO.File.WriteAllText(outputFilePath, (html + htmlBody)); //Writing to file on path
            return new { success = true };
        }
        #endregion

        #region Private methods

        /// <summary>
        /// Logs generator progress messages and skips empty ones.
        /// </summary>
        private void OutputHandler(ProgressCallBackEvent outLine)
        {
            string progressMessage = outLine.Message;
            if (!string.IsNullOrEmpty(progressMessage))
            {
                Logger.Log(progressMessage, Global);
            }

        }

        /// <summary>
        /// Shows generator error messages through Logger.ShowError and skips empty ones.
        /// </summary>
        private void OutputErrorHandler(ErrorCallBackEvent outLine)
        {
            string errorMessage = outLine.Message;
            if (!string.IsNullOrEmpty(errorMessage))
            {
                Logger.ShowError(errorMessage, Global);
            }
        }

        #endregion
    }
}
