/*
 * Builds a "quick report" of indicator numerators, denominators and rates from result files that
 * already sit in the session's output folder. GetQReport returns the report as JSON, and
 * SaveQuickReportReact writes it as comma-separated text into the user's download folder. Both
 * count the records in the configured input file the same way, then call GetQuickReportResult to
 * collect the indicator rows. That method reads indicators_list.qualanix and, for each selected
 * module, a <MODULE>_QuickReport.qualanix file. All per-session objects are resolved through the
 * injected provider, keyed by the request's session id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using DalvoVik.Attributes;
using DalvoVik.Business;
using DalvoVik.Constants;
using DalvoVik.Helpers;
using DalvoVik.Models;
using DalvoVik.Models.ReportModels;
using DalvoVik.Repositories;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using File = System.IO.File;
using System.Reflection;
using SIO = System.IO;
using Newtonsoft.Json.Linq;

namespace DalvoVik.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    [DalvoVikService]
    public class QuickReportService : Controller
    {
        /// <summary>
        /// Source of every per-session object below; the controller keeps no session state of its
        /// own.
        /// </summary>
        private readonly IAHRQServiceProvider _qualanixServiceProvider;
        /// <summary>
        /// Read from the current Request on each access, so the session-keyed properties below only
        /// work while a request is being handled.
        /// </summary>
        private string sessionId => HttpRequestHelper.GetDalvoVikSessionId(Request);

        /// <summary>
        /// GetOrSet is called with the session id on every property access, so each session gets
        /// its own SessionConfig rather than one shared by all requests.
        /// </summary>
        private SessionConfig _sessionConfig =>
            _qualanixServiceProvider.GetOrSet<SessionConfig>(sessionId);

        private QiOptionsRepository _qiOptionsRepository =>
            _qualanixServiceProvider.GetOrSet<QiOptionsRepository>(sessionId);

        private Global Global => _qualanixServiceProvider.GetOrSet<Global>(sessionId);

        private TelemetryLogger _telemetryLogger => _qualanixServiceProvider.GetOrSet<TelemetryLogger>(sessionId);


        /// <summary>
        /// QUI-1102
        /// </summary>
        /// <param name="qualanixServiceProvider"></param>
        public QuickReportService(IAHRQServiceProvider qualanixServiceProvider)
        {
            // Only the provider is stored; config, options, Global and telemetry are looked up
            // lazily per request.
            _qualanixServiceProvider = qualanixServiceProvider;
        }

        [HttpPost("[action]")]
        [DalvoVikAPI(SkipRecording = true)]
        public ActionResult<ReportResult> GetQReport([FromBody] dynamic postParams)
        {
            // Path of the uploaded data file; only its extension and existence decide whether
            // records are counted.
            var inputPath = _sessionConfig.GetConfigValue("InputFile");
            int numberOfRecords = 0;

            // Records are counted only for an existing .csv or .txt file; any other input leaves
            // numberOfRecords at 0.
            if ((inputPath.ToLower().EndsWith(".csv") || inputPath.ToLower().EndsWith(".txt")) && System.IO.File.Exists(inputPath))
            {
                bool firstRowContainsNames = false;
                // Upload options are stored as JSON under "FileOptions" plus the upload data type;
                // when none are stored, the first row is counted as data.
                string reader = _sessionConfig.GetConfigValue("FileOptions" + Global.FileUploadDataType);
                if (reader != null)
                {
                    Options opt = JsonConvert.DeserializeObject<DalvoVik.Models.Options>(reader);
                    firstRowContainsNames = opt.FirstRowContainsNames.GetValueOrDefault();

                }
                // Every line in the file counts, blank ones included. For example, 101 lines with
                // a header row give 100 records, and 101 lines without a header give 101.
                numberOfRecords = System.IO.File.ReadAllLines(inputPath).Length - (firstRowContainsNames ? 1 : 0);
            }


            // The whole request body is passed here, whereas SaveQuickReportReact passes only its
            // selectedModules member.
            Dictionary<string, bool> moduleStatus = Global.getModuleSelected(postParams, _sessionConfig, _qiOptionsRepository);

            var (hasGeneratedResult, providerSections, areaSections) = GetQuickReportResult(moduleStatus);
            // A false result carries no data at all, even when records were counted, because no
            // module's quick report file was found. On success has_poa_flags is always "N" and
            // empty section lists are sent as empty arrays.
            if (hasGeneratedResult == true)
                return Ok(new ReportResult
                {
                    result = true,
                    resultData = new ReportResultData
                    {
                        has_poa_flags = "N",
                        filename = inputPath,
                        number_of_records = numberOfRecords,
                        Providerfooter =
                            "Provider indicator population rates used in risk adjustment are based on the pooled discharges from the 2001-2003 SID database. Population rates are only included for those indicators that use these rates in risk adjustment. One year empirical rates for indicators that are not risk adjusted may be found in the QI documentation.",
                        Areafooter =
                            "Area indicator population rates used in risk adjustment are based on the pooled discharges from the 2012 SID database. Population rates are only provided for those indicators that use these rates for risk adjustment. One year empirical rates for indicators that are not risk adjusted may be found in the QI documentation. The rates displayed are without SES decile adjustment. You may view observed rates for Area-level indicators by selecting the appropriate population and stratification options in the Report Wizard.",
                        provider_section = providerSections.Count > 0 ? providerSections.ToArray() : new ProviderSection[0],
                        area_section = areaSections.Count > 0 ? areaSections.ToArray() : new AreaSection[0]
                    }
                });
            else
                return Ok(new ReportResult { result = false });
        }

        //From this method the quick report is created from indicators report generated after running Discharge
        [DalvoVikAPI]
        [HttpPost("[action]")]
        public IActionResult SaveQuickReportReact([FromBody] dynamic postParams)
        {
            // A null body skips all work and falls through to return null.
            if (postParams != null)
                try
                {
                    // Name and extension are joined, then GetFileName drops any directory part, so
                    // "sub/q" + ".csv" becomes "q.csv" and the file stays inside the download
                    // folder.
                    string strPath = postParams.name + postParams.format;
                    strPath = Path.GetFileName(strPath);
                    // The per-user download folder is created on first save.
                    if (!Directory.Exists(Global.DownloadFolderPath(User.GetUserDir())))
                    {
                        Directory.CreateDirectory(Global.DownloadFolderPath(User.GetUserDir()));
                    }
                    // A file with the same name in that folder is overwritten by WriteAllText
                    // below.
                    var ApplicationReportPath = SessionConfig.PathCombine(this.Global.DownloadFolderPath(User.GetUserDir()), strPath);
                    var inputPath = _sessionConfig.GetConfigValue("InputFile");
                    int numberOfRecords = 0;

                    if ((inputPath.ToLower().EndsWith(".csv") || inputPath.ToLower().EndsWith(".txt")) && System.IO.File.Exists(inputPath))
                    {
                        bool firstRowContainsNames = false;
                        string reader = _sessionConfig.GetConfigValue("FileOptions" + Global.FileUploadDataType);
                        if (reader != null)
                        {
                            Options opt = JsonConvert.DeserializeObject<DalvoVik.Models.Options>(reader);
                            firstRowContainsNames = opt.FirstRowContainsNames.GetValueOrDefault();

                        }
                        numberOfRecords = System.IO.File.ReadAllLines(inputPath).Length - (firstRowContainsNames ? 1 : 0);
                    }
                    // Module selection comes from the selectedModules member of the body.
                    Dictionary<string, bool> moduleStatus = Global.getModuleSelected(postParams.selectedModules, _sessionConfig, _qiOptionsRepository);
                    var (hasGeneratedResult, providerSections, areaSections) = GetQuickReportResult(moduleStatus);

                    // Output is a CSV-style text. It starts with header lines, then a hospital
                    // block and an area block, and each block appears only when it has rows.
                    var strigBuilder = new StringBuilder();
                    strigBuilder.AppendLine(
                        $"QUALITY INDICATORS VERSION: v{_sessionConfig.GetConfigValue("Current Data Version")}");
                    // Local server time in 12-hour format with AM/PM.
                    strigBuilder.AppendLine($"Date Exported: {DateTime.Now.ToString("MM/dd/yyyy hh:mm:ss tt")}");
                    strigBuilder.AppendLine("Quick Report");
                    strigBuilder.AppendLine("");
                    strigBuilder.AppendLine(
                        "This is a summary of the numerators, denominators and observed rates for your currently loaded data.");
                    strigBuilder.AppendLine("");
                    // Only the input file's name is written, not its folder, and it is quoted for
                    // the CSV reader.
                    strigBuilder.AppendLine("File Name:," + $"\"{Path.GetFileName(inputPath)}\"");
                    strigBuilder.AppendLine("Number of records:," + $"\"{numberOfRecords.ToString()}\"");
                    strigBuilder.AppendLine("");

                    // Provider rows have six columns, including denominator and observed rate.
                    if (providerSections.Count > 0)
                    {
                        strigBuilder.AppendLine("Hospital Level Indicators");
                        strigBuilder.AppendLine("");
                        strigBuilder.AppendLine("Indicator,Name,Num.,Den.,Rate,Reference Pop Rate");

                        foreach (var item in providerSections)
                        {
                            // Indicator and name are quoted and numbers are not. Quotes in a name
                            // are escaped with a backslash rather than doubled, and a null name
                            // gives an empty quoted field.
                            strigBuilder.AppendLine(
                                $"\"{item.indicator}\",\"{item.name?.Replace("\"", "\\\"")}\",{item.numerator},{item.denominator},{item.rate},{item.pop_rate}");
                        }

                        strigBuilder.AppendLine("");
                        strigBuilder.AppendLine("");
                    }

                    if (areaSections.Count > 0)
                    {
                        strigBuilder.AppendLine("Area Level Indicators");
                        strigBuilder.AppendLine("");
                        // Area rows have four columns, with no denominator or observed rate.
                        strigBuilder.AppendLine("Indicator,Name,Num.,Reference Pop Rate");
                        foreach (var item in areaSections)
                        {
                            strigBuilder.AppendLine(
                                $"\"{item.indicator}\",\"{item.name?.Replace("\"", "\\\"")}\",{item.numerator},{item.pop_rate}");
                        }

                        strigBuilder.AppendLine("");
                    }
                    // The whole report is built in memory and written in one call.
                    System.IO.File.WriteAllText(ApplicationReportPath, strigBuilder.ToString());
                    // The client receives the bare file name and the full server path of the
                    // written file.
                    return Ok(new
                    {
                        rstatus = new { success = 1 },
                        name = strPath,
                        filepath = ApplicationReportPath,
                    });
                }
                catch (Exception ex)
                {
                    // Any failure, including in file access or JSON parsing, is logged and
                    // swallowed, and the method then returns null.
                    _telemetryLogger.LogErrorTelemetry(ex);
                }




            return null;
        }
        //GetQuickReportResult used to get generated provider indicatores by application
        private (bool hasGeneratedResult, List<ProviderSection> providerSections, List<AreaSection> areaSections) GetQuickReportResult(
            Dictionary<string, bool> moduleStatus)
        {
            // These defaults are returned unchanged when the output folder or indicator list is
            // missing or no module is selected.
            var providerSections = new List<ProviderSection>();
            var areaSections = new List<AreaSection>();
            var hasGeneratedResult = false;

            string str = _sessionConfig.OutputFolderPath;
            if (Directory.Exists(str))
            {
                string indicatorListPath = SessionConfig.PathCombine(str, "indicators_list.qualanix");
                if (System.IO.File.Exists(indicatorListPath))
                {
                    string indicatorListJson = System.IO.File.ReadAllText(indicatorListPath);
                    // Each item gives a module, an indicator code, counts and a description;
                    // counts may be null and become 0 below.
                    var indiLsit = JsonConvert.DeserializeObject<List<IndicatorItem>>(indicatorListJson);

                    if (moduleStatus.Any(m => m.Value == true))
                    {
                        foreach (var m in moduleStatus)
                        {
                            if (m.Value)
                            {
                                // Module names from the list match selection keys
                                // case-insensitively.
                                var moduleIndiLsit = indiLsit
                                    .Where(i => i.Module.ToLower() == m.Key.ToLower()).ToList();
                                if (moduleIndiLsit.Count > 0)
                                {
                                    // The file name uses the upper-cased key, so "psi" looks for
                                    // "PSI_QuickReport.qualanix". This uses Path.Combine rather
                                    // than SessionConfig.PathCombine.
                                    var quickReportPath = Path.Combine(str, m.Key.ToUpper() + "_QuickReport.qualanix");
                                    if (System.IO.File.Exists(quickReportPath))
                                    {
                                        // Set as soon as one module file exists, even if none of
                                        // its indicators are found inside it.
                                        hasGeneratedResult = true;
                                        var qr = JObject.Parse(System.IO.File.ReadAllText(quickReportPath));
                                        foreach (var module in moduleIndiLsit)
                                        {
                                            // The JSON key is the first two letters of the module
                                            // plus the indicator code, found case-insensitively;
                                            // Module "PSI" with Indicator "05" looks up "PS05".
                                            var ind = qr.Property(module.Module.Substring(0, 2) + module.Indicator,
                                                StringComparison.OrdinalIgnoreCase)?.Value;
                                            if (ind != null)
                                            {
                                                // The report type comes from a case-insensitive scan
                                                // of ModuleReportType. An unknown module gives the
                                                // default pair with a null Value, so neither branch
                                                // runs and the indicator is skipped.
                                                var mr = QiConstants.ModuleReportType.Where(mr => mr.Key.ToUpper() == m.Key.ToUpper()).FirstOrDefault().Value;

                                                if (mr == "Hospital")
                                                {
                                                    // "Exp" feeds the observed rate column and "Pop" the
                                                    // reference population rate.
                                                    var npsIndicatorExp = ind["Exp"].Value<string>();
                                                    var npsIndicatorPop = ind["Pop"].Value<string>();
                                                    // PSI05 shows "-" for both denominator and rate.
                                                    // Rates are formatted with 8 decimals and population
                                                    // rates with 6, using the current culture, so
                                                    // 0.00123 gives "0.00123000". Any value that does
                                                    // not parse as a double becomes "-".
                                                    providerSections.Add(new ProviderSection
                                                    {
                                                        indicator = module.Module + module.Indicator,
                                                        name = module.Description,
                                                        numerator = module.NumeratorCount.GetValueOrDefault(),
                                                        denominator = module.Module + module.Indicator == "PSI05" ? "-" : module.DenumeratorCount.GetValueOrDefault().ToString(),
                                                        rate = double.TryParse(npsIndicatorExp, out var _expRate) && (module.Module + module.Indicator != "PSI05") ? string.Format("{0:N8}", _expRate) : "-",
                                                        pop_rate = double.TryParse(npsIndicatorPop, out var _popRate) ? string.Format("{0:N6}", _popRate) : "-",
                                                    });
                                                }
                                                else if (mr == "Area")
                                                {
                                                    // Area rows keep only the numerator and the
                                                    // reference rate; "Exp" is not read.
                                                    var npsIndicatorPop = ind["Pop"].Value<string>();
                                                    areaSections.Add(new AreaSection
                                                    {
                                                        indicator = module.Module + module.Indicator,
                                                        name = module.Description,
                                                        numerator = module.NumeratorCount.GetValueOrDefault(),
                                                        pop_rate = double.TryParse(npsIndicatorPop, out var _popRate)
                                                            ? string.Format("{0:N6}", _popRate)
                                                            : "-",
                                                    });
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // Both lists keep the order of the selection dictionary, then the order of the
            // indicator list within each module.
            return (hasGeneratedResult, providerSections, areaSections);
        }
    }
}
