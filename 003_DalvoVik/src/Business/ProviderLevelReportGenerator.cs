/*
 * Builds provider-level report data on top of ReportGenerator. State lives in a VersionController,
 * stored as JSON in a file-level option whose name is built from the current data version. The
 * class reads and writes the provider hospital selection and composite-measure choices, and
 * overrides the base class's target hooks for row filtering, columns, labels, messages and file
 * names. GetHospitals merges the per-module hospital files the generator wrote and groups
 * hospitals by state; SetHospitals saves the chosen IDs back into the same stored controller. Most
 * public methods start from GetControllerByTarget, which deserializes a fresh object, so edits
 * last only once saved through SaveFileLevel.
 */
using DalvoVik.Models;
using DalvoVik.Models.ReportModels;
using DalvoVik.Generator;
using DalvoVik.Repositories;
using DalvoVik.Services;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace DalvoVik.Business
{
    public class ProviderLevelReportGenerator : ReportGenerator
    {
        private readonly QiOptionsRepository _qiOptionsRepository;
        private readonly SessionConfig _sessionconfig;
        private readonly DalvoVik.Global Global;
        private readonly ReportServiceProvider _reportService;
        private readonly TelemetryLogger _telemetryLogger;

        /// <summary>
        /// Each access reads the session config again, so a change to the current data version is
        /// picked up at once.
        /// </summary>
        private string _dataVersion { get { return _sessionconfig.GetConfigValue("Current Data Version"); } }
        /// <summary>
        /// Option name under which the serialized VersionController is saved and loaded, for
        /// example "version_" followed by the current data version.
        /// </summary>
        private string _versionControlName { get { return "version_" + _sessionconfig.GetConfigValue("Current Data Version"); } }
        /// <summary>
        /// Null when no controller has been saved yet for this version; GetControllerByTarget then
        /// builds one from the default generator flags.
        /// </summary>
        private string _versionController { get { return _qiOptionsRepository.GetByNameFileLevel(_versionControlName, Global)?.Value; } }


        public ProviderLevelReportGenerator(QiOptionsRepository qiOptionsRepository, DalvoVik.Global global, SessionConfig sessionConfig, GenOrchestrator genOrchestrator, TelemetryLogger logger, ReportServiceProvider reportServiceProvider) : base(qiOptionsRepository, global, sessionConfig, genOrchestrator, logger, reportServiceProvider)
        {
            _qiOptionsRepository = qiOptionsRepository;
            _sessionconfig = sessionConfig;
            Global = global;
            _reportService = new ReportServiceProvider(sessionConfig, genOrchestrator, Global);
            _telemetryLogger = logger;
        }

        /// <summary>
        /// Returns every hospital found in the generated hospital files for the selected modules,
        /// with a discharge count and a selected flag, grouped into per-state categories. When
        /// there are more hospitals than MaxHospitals, showList is false and both collections stay
        /// empty.
        /// </summary>
        public HospitalOptions GetHospitals()
        {
            HospitalOptions hospitals = new HospitalOptions();
            VersionController controller = GetControllerByTarget();

            TargetReportSelection trs = controller.ReportSelection.GetTargetReportSelection(Target.Provider);
            // A null or empty list means no explicit choice; the loop further down then marks
            // every hospital as selected.
            List<string> selectedHospitalIds= (trs as ProviderReportSelection).SelectedHosipitals;

            var _filePath = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            var _fileName = Path.Combine(Path.Combine(_filePath, "resources"), "usstatefips.txt");

            hospitals.Hospitals = new List<Hospital>();
            hospitals.Categories = new Dictionary<string, List<string>>();

            // Modules come from the ProviderReportSelection directly, which GetControllerByTarget
            // guarantees is non-null.
            List<string> indList = controller.ReportSelection.ProviderReportSelection.SelectedIndicators.Where(h => h.isSelected == true).Select(h => h.module).ToList();
            List<JObject> qualanixFiles = new List<JObject>();
            Dictionary<string, string> generatedFiles = controller.Generated.GeneratedFiles;
            foreach (string ind in indList)
            {
                // The hospital file sits next to the module's generated output, named after the
                // module. Modules with no generated entry, or whose file does not exist, are
                // skipped without error.
                string af = generatedFiles.ContainsKey(ind) ? SessionConfig.PathCombine(Path.GetDirectoryName(generatedFiles[ind]), ind + "_Hospital.qualanix") : "";
                if (!string.IsNullOrEmpty(af) && File.Exists(af))
                {
                    qualanixFiles.Add(JObject.Parse(File.ReadAllText(af)));
                }
            }

            // Keyed by hospital ID; each inner dictionary holds "pstco", "name" and "listorcount",
            // merged across all module files.
            Dictionary<string, Dictionary<string, object>> allHospitals = new Dictionary<string, Dictionary<string, object>>();

            foreach (JObject f in qualanixFiles)
            {
                foreach (JProperty p in f.Properties())
                {
                    if (!allHospitals.ContainsKey(p.Name)) allHospitals.Add(p.Name, new Dictionary<string, object>());
                    JObject hov = (JObject)p.Value;
                    // The first file that mentions a hospital supplies its pstco and name; later
                    // files can only replace pstco through the rule on the next line.
                    if (!allHospitals[p.Name].ContainsKey("pstco")) allHospitals[p.Name].Add("pstco", ((object)hov["pstco"]).ToString());
                    if (!allHospitals[p.Name].ContainsKey("name")) allHospitals[p.Name].Add("name", ((object)hov["name"]).ToString());
                    // Keeps the smallest non-zero pstco seen. With a stored "0" and a new "12345",
                    // 12345 replaces it; with a stored "36061" and a new "12001", 12001 wins. A
                    // new value of 0 or a non-numeric value never replaces the stored one.
                    if (int.TryParse(allHospitals[p.Name]["pstco"].ToString(), out int currentPstco) && int.TryParse(((object)hov["pstco"]).ToString(), out int newPstco) && newPstco != 0 && (currentPstco == 0 || currentPstco > newPstco)) allHospitals[p.Name]["pstco"] = ((object)hov["pstco"]).ToString();
                    if (!allHospitals[p.Name].ContainsKey("listorcount"))
                    {
                        // With several files, discharges are counted as distinct IDs from each
                        // file's "list", so a record that appears in two modules counts once. With
                        // one file, the file's "count" is used as is.
                        if (qualanixFiles.Count > 1) allHospitals[p.Name].Add("listorcount", new HashSet<string>());
                        else allHospitals[p.Name].Add("listorcount", 0);
                    }
                    // The type stored under "listorcount" depends on qualanixFiles.Count, and that
                    // count does not change inside the loop. Every reader must branch on the same
                    // condition or the casts fail.
                    if (qualanixFiles.Count > 1) ((HashSet<string>)allHospitals[p.Name]["listorcount"]).UnionWith(hov["list"].ToObject<HashSet<string>>());
                    else allHospitals[p.Name]["listorcount"] = Convert.ToInt32(allHospitals[p.Name]["listorcount"]) + Convert.ToInt32((object)hov["count"]);
                }
            }

            // A null MaxHospitals means no limit, so the list is always shown.
            if ((Global.OtherOptions.MaxHospitals ?? int.MaxValue) >= allHospitals.Count)
            {
                List<StateFips> stateFips = ReadStateFipsCSV(_fileName);
                // The state key is the first two characters of pstco, or "0" plus its first
                // character when it is shorter than five. For example, "36061" gives "36" and
                // "6037" gives "06". An empty pstco would throw here.
                foreach (var state in allHospitals.Select(ho => ((string)ho.Value["pstco"]).Length >= 5 ? ((string)ho.Value["pstco"]).Substring(0, 2) : "0" + ((string)ho.Value["pstco"])[0]).Distinct().OrderBy(s => s).ToList())
                {
                    var stateName = stateFips.FirstOrDefault(s => s.statefips == state)?.stateFullName;
                    stateName = string.IsNullOrEmpty(stateName) ? "Unknown State Hospitals" : stateName + " Hospitals";
                    // Creating every category first lets the loop below index Categories directly.
                    // TryAdd ignores a second key that maps to the same state name, such as
                    // several unknown ones.
                    hospitals.Categories.TryAdd(stateName, new List<string>());
                }

                foreach (var h in allHospitals)
                {
                    // A hospital counts as selected when nothing was saved or when its ID is in
                    // the saved list.
                    bool selected = selectedHospitalIds == null || selectedHospitalIds.Count == 0 || selectedHospitalIds.Any(r => r == h.Key);
                    // Reads "listorcount" with the same branch on file count that stored it. With
                    // two files whose lists are ["a","b"] and ["b","c"], the count is 3.
                    int count = qualanixFiles.Count>1 ? ((HashSet<string>)h.Value["listorcount"]).Count : (int)h.Value["listorcount"];
                    var state = ((string)h.Value["pstco"]).Length >= 5 ? ((string)h.Value["pstco"]).Substring(0, 2) : "0" + ((string)h.Value["pstco"])[0];
                    var stateName = stateFips.FirstOrDefault(s => s.statefips == state)?.stateFullName;
                    stateName = string.IsNullOrEmpty(stateName) ? "Unknown State Hospitals" : stateName + " Hospitals";
                    var n = (string)h.Value["name"];
                    // Hospitals without a name get a label built from their ID, so every entry has
                    // a display text.
                    if (n == "" || n == null) n = $"Hospital #{h.Key}";
                    hospitals.Categories[stateName].Add($"{n} ({count} discharges)");
                    hospitals.Hospitals.Add(new Hospital { id = h.Key, name= $"{n} ({count} discharges)", selected=selected});
                }

                hospitals.showList = true;
            }
            else
            {
                hospitals.showList = false;
            }
            return hospitals;
        }

        /// <summary>
        /// Stores the IDs of the checked hospitals in the provider selection and persists the
        /// controller. Returns false, after logging, when any step throws.
        /// </summary>
        public bool SetHospitals(SelectedHospital selHospital)
        {
            try
            {
                VersionController controller = GetControllerByTarget();
                TargetReportSelection controllerTargetRS = controller.ReportSelection.GetTargetReportSelection(GetReportTarget());
                ProviderReportSelection controllerProviderRS = controllerTargetRS as ProviderReportSelection;

                // When the list was hidden, nothing is checked, or no input was given, the
                // selection is cleared to null; GetHospitals reads null as "all hospitals".
                bool selectHospitals = selHospital != null && selHospital.showList && selHospital.Hospitals.Any(h => h.selected);
                if (selectHospitals)
                    controllerProviderRS.SelectedHosipitals = selHospital.Hospitals.Where(h => h.selected).Select(h => h.id).ToList();
                else
                    controllerProviderRS.SelectedHosipitals = null;


                // The whole controller is serialized, so this write also stores any defaults that
                // GetControllerByTarget filled in.
                _qiOptionsRepository.SaveFileLevel(_versionControlName, JsonConvert.SerializeObject(controller), Global);

                return true;
            }
            catch (Exception ex)
            {
                Logger.ShowError("Error setting hospitals:" + ex.Message, Global);
                _telemetryLogger.LogErrorTelemetry(ex);
                return false;
            }
        }

        /// <summary>
        /// Collects composite definitions from the report service for each selected module and
        /// marks each indicator as selected when its ID appears in the module's saved indicatorIDs.
        /// On an exception it logs and returns whatever was collected so far.
        /// </summary>
        public object GetCompositeMeasures()
        {
            MeasureReport compositeList = new MeasureReport();

            try
            {
                VersionController controller = GetControllerByTarget();
                TargetReportSelection controllerTargetRS = controller.ReportSelection.GetTargetReportSelection(GetReportTarget());
                List<string> selectedModules = GetModulesByTarget(controller);

                foreach (string module in selectedModules)
                {
                    string compositeInfo = _reportService.GetCompositeIndicatorList(module);

                    // Composites is set even when every module returns nothing, so callers get an
                    // empty list rather than null.
                    if (compositeList.Composites == null)
                        compositeList.Composites = new List<Composite>();

                    if (!string.IsNullOrEmpty(compositeInfo))
                    {
                        MeasureReport compIndList = JsonConvert.DeserializeObject<MeasureReport>(compositeInfo);
                        compositeList.Composites = compositeList.Composites.Concat(compIndList.Composites).ToList();
                    }
                }

                List<SelectedIndicator> modList = controllerTargetRS.SelectedIndicators;

                foreach (var composite in compositeList.Composites)
                {
                    // A composite belongs to the module named by its first three characters. A
                    // name shorter than three characters throws, and the catch below handles it.
                    var mod = modList.Find(mod => mod.module == composite.Name[0..3]);

                    if (mod != null)
                    {
                        foreach (MeasureIndicator indicator in composite.Indicators)
                        {
                            if (mod.indicatorIDs.Contains(indicator.Indicator))
                                indicator.Selected = true;
                            else
                                indicator.Selected = false;
                        }
                    }
                    else
                    {
                        // Composites of unselected modules are switched off as a whole. For
                        // matched composites, the composite-level Selected stays as the service
                        // returned it.
                        composite.Selected = false;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.ShowError("Error getting composite measures:" + ex.Message, Global);
                _telemetryLogger.LogErrorTelemetry(ex);
            }

            return compositeList;
        }

        /// <summary>
        /// Overwrites composite_indicators.json in the first generator data folder with the text of
        /// the given object. Returns false only when no folder is configured; write errors are
        /// logged and still return true.
        /// </summary>
        public bool SetCompositeMeasures(object measures)
        {
            try
            {
                var filePath = _sessionconfig.GeneratorDataFolderPath.FirstOrDefault();
                if (string.IsNullOrEmpty(filePath))
                    return false;

                var jsonFile = SessionConfig.PathCombine(filePath, "composite_indicators.json");

                // The false argument truncates any existing file instead of appending.
                using (var sw = new StreamWriter(jsonFile, false))
                {
                    sw.Write(measures.ToString());
                }
            }
            catch (Exception ex)
            {
                Logger.ShowError("Error setting composite measures:" + ex.Message, Global);
                _telemetryLogger.LogErrorTelemetry(ex);
            }

            return true;
        }

        /// <summary>
        /// True only when a selected module's service data contains a composite flagged Selected
        /// and the file-level "MDCFlag" option parses as true.
        /// </summary>
        public bool IsCompositeAvailable()
        {
            VersionController controller = GetControllerByTarget();
            TargetReportSelection controllerTargetRS = controller.ReportSelection.GetTargetReportSelection(GetReportTarget());
            List<string> selectedModules = GetModulesByTarget(controller);
            MeasureReport compositeList = new MeasureReport();

            foreach (var module in selectedModules)
            {
                string compositeInfo = _reportService.GetCompositeIndicatorList(module);

                if (compositeList.Composites == null)
                    compositeList.Composites = new List<Composite>();

                if (!string.IsNullOrEmpty(compositeInfo))
                {
                    MeasureReport compIndList = JsonConvert.DeserializeObject<MeasureReport>(compositeInfo);
                    compositeList.Composites = compositeList.Composites.Concat(compIndList.Composites).ToList();
                }
            }

            bool isAnySelected = compositeList.Composites != null && compositeList.Composites.Count > 0 && compositeList.Composites.Any(c => c.Selected == true);
            bool configValue = false;
            // A missing option (null Value) or a non-boolean text makes TryParse fail, and the
            // flag then counts as false.
            if (!bool.TryParse(_qiOptionsRepository.GetByNameFileLevel("MDCFlag", Global)?.Value, out configValue))
            {
                bool def = false;
                configValue = def;
            }

            // Selection here is the Selected value from the service data; the saved indicator
            // choices that GetCompositeMeasures applies are not consulted.
            return isAnySelected && configValue;
        }

        /// <summary>
        /// Loads the saved controller, or builds one from the default generator flags for the
        /// current data version. Missing ReportSelection and ProviderReportSelection parts are
        /// filled with empty defaults so callers can dereference them. Each call returns a new
        /// object.
        /// </summary>
        internal override VersionController GetControllerByTarget()
        {
            var versionController =
                _versionController == null ?
                VersionController.Init(_sessionconfig.DefaultGeneratorFlags(_dataVersion)) :
                 JsonConvert.DeserializeObject<VersionController>(_versionController);

            if (versionController.ReportSelection == null)
            {
                versionController.ReportSelection = new ReportSelection();
            }

            if (versionController.ReportSelection.ProviderReportSelection == null)
            {
                // New selections start with empty lists for indicators and stratifiers, and null
                // for hospitals, data range and report option.
                versionController.ReportSelection.ProviderReportSelection = new ProviderReportSelection
                {
                    SelectedIndicators = new List<SelectedIndicator>(),
                    SelectedDataRange = null,
                    SelectedHosipitals = null,
                    SelectedStratifierIDs = new List<string>(),
                    ReportOption = null
                };
            }

            return versionController;
        }

        /// <summary>
        /// For hospital-type filters, keeps only the rows whose HOSPID equals the filter's
        /// HospitalID. When no row matches, CopyToDataTable throws.
        /// </summary>
        internal override System.Data.DataTable GetResultByTarget(ReportFilter reportFilter, System.Data.DataTable result)
        {
            if (reportFilter.Type.Contains("hospital") && result.Rows.Count > 0)
            {
                result = result.AsEnumerable().Where(row => row.Field<string>("HOSPID") == reportFilter.HospitalID).CopyToDataTable();
            }

            return result;
        }

        /// <summary>
        /// Drops confidence-interval columns the option turns off, and for PS05 keeps only the
        /// columns that start with "TP".
        /// </summary>
        internal override void FilterColumnsByTarget(ReportView report, ReportOption option, List<string> selectedInds = null)
        {
            // A column name containing both markers is handled by the 90P branch only.
            List<string> listcolumns = report.Columns.Where(c => c.Contains("90P") || c.Contains("95P")).ToList();

            if (listcolumns.Count() > 0)
            {
                // The loop runs over a separate list, which lets report.Columns be changed inside
                // it.
                listcolumns.ForEach(lc =>
                {
                    if (lc.Contains("90P"))
                    {
                        if (!option.CI_90)
                        {
                            var removecol90 = report.Columns.Find(cl => cl.Equals(lc));
                            report.Columns.Remove(removecol90);
                        }
                    }
                    else
                    {
                        if (!option.CI_95)
                        {
                            var removecol95 = report.Columns.Find(cl => cl.Equals(lc));
                            report.Columns.Remove(removecol95);
                        }
                    }
                });
            }
            if (selectedInds != null)
            {
                foreach (var ind in selectedInds)
                {
                    List<string> indCol = report.Columns.Where(x => x.EndsWith(ind)).ToList();

                    // Matching is case-insensitive for the indicator ID, but the column's ending
                    // is checked against the ID as given.
                    if (indCol.Count() > 0 && ind.Equals("PS05", StringComparison.OrdinalIgnoreCase))
                    {
                        foreach (var col in indCol)
                        {
                            if (!col.StartsWith("TP"))
                                report.Columns.Remove(col);
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Returns the module names of the selected indicator groups, or an empty list when there
        /// is no controller or no indicator groups. A non-null controller must have ReportSelection
        /// and ProviderReportSelection set, which GetControllerByTarget guarantees.
        /// </summary>
        internal override List<string> GetModulesByTarget(VersionController _controller)
        {
            if (_controller == null || !_controller.ReportSelection.ProviderReportSelection.SelectedIndicators.Any())
                return new List<string>();
            return _controller.ReportSelection.ProviderReportSelection.SelectedIndicators.Where(s => s.isSelected).Select(s => s.module).ToList();
        }

        /// <summary>
        /// Maps each indicator ID of a selected module to that module's name. An ID listed under
        /// two selected modules makes Add throw.
        /// </summary>
        internal override Dictionary<string, string> GetIndicatorModuleByTarget(VersionController _controller)
        {
            if (_controller == null || !_controller.ReportSelection.ProviderReportSelection.SelectedIndicators.Any())
                return new Dictionary<string, string>();
            Dictionary<string, string> res = new Dictionary<string, string>();
            foreach (SelectedIndicator mod in _controller.ReportSelection.ProviderReportSelection.SelectedIndicators)
            {
                if (mod.isSelected)
                {
                    foreach (var ind in mod.indicatorIDs)
                        res.Add(ind, mod.module);
                }
            }
            return res;
        }

        internal override string GetOutputFolderByTarget(VersionController _controller)
        {
            // The output folder is the directory of the generated "PSI" file; when other files
            // exist but no "PSI" entry does, the indexer throws.
            if (_controller == null || _controller.Generated == null || !_controller.Generated.GeneratedFiles.Any()) return null;
            return Path.GetDirectoryName(_controller.Generated.GeneratedFiles["PSI"]);
        }

        internal override List<string> GetSelectedStratsByTarget(VersionController _controller)
        {
            if (_controller == null || _controller.ReportSelection == null || _controller.ReportSelection.ProviderReportSelection == null)
                return new List<string>();
            // Returns the stored list itself, so changes the caller makes go into the controller.
            return _controller.ReportSelection.ProviderReportSelection.SelectedStratifierIDs;
        }

        /// <summary>
        /// Returns the report variables for the provider target from the report service, matching
        /// the category key without regard to case.
        /// </summary>
        internal override Dictionary<string, ReportVariable> GetColumnsLabelsByTarget()
        {
            Dictionary<string, Dictionary<string, ReportVariable>> rv = new Dictionary<string, Dictionary<string, ReportVariable>>();
            VersionController controller = GetControllerByTarget();
            List<string> selectedModules = GetModulesByTarget(controller);

            foreach (string module in selectedModules)
            {
                string reportVarStr = _reportService.GetReportVariable(module);

                if (!string.IsNullOrEmpty(reportVarStr))
                {
                    // Each non-empty result replaces rv, so the labels come from the last selected
                    // module that returned data.
                    rv = JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, ReportVariable>>>(reportVarStr);
                }
            }

            var rvCategory = rv.Where(l => l.Key.ToLower() == GetReportTarget().ToString().ToLower()).FirstOrDefault();

            // When no category matches, FirstOrDefault yields a default pair and the result is
            // null.
            Dictionary<string, ReportVariable> columns = rvCategory.Value;

            return columns;
        }

        internal override ReportOption GetReportOptionByTarget(VersionController _controller)
        {
            return _controller.ReportSelection.ProviderReportSelection.ReportOption;
        }

        internal override List<List<string>> GetSelectedIndicatorsByTarget(VersionController _controller)
        {
            return _controller.ReportSelection.ProviderReportSelection.SelectedIndicators
                .Where(ind => ind.isSelected).Select(ind => ind.indicatorIDs).ToList();
        }

        /// <summary>
        /// Builds the stratification notice shown with the report by checking the selected
        /// stratifiers, the input data header and the report options, and joins the messages with
        /// CRLF. Step 6 removes RACECAT, PAYCAT and HOSPID from the caller's selectedStrats list.
        /// </summary>
        internal override ReportMessage GetReportMessageByTarget(List<string> selectedStrats, ReportOption option, Dictionary<string, string> selectedIndModules)
        {
            var config = _sessionconfig.DefaultGeneratorFlags(_sessionconfig.GetConfigValue("Current Data Version"));
            List<string> messageList = new List<string>();
            List<string> compositeMessageList = new List<string>();

            // The module flags ignore case, so "PSI" and "psi" both set psi.
            List<string> selectedModules = selectedIndModules.Values.Distinct().ToList();
            bool pqi = selectedModules.Any(x => x.ToLowerInvariant() == "pqi");
            bool iqi = selectedModules.Any(x => x.ToLowerInvariant() == "iqi");
            bool pdi = selectedModules.Any(x => x.ToLowerInvariant() == "pdi");
            bool psi = selectedModules.Any(x => x.ToLowerInvariant() == "psi");


            // 1. Race/Ethnicity & Expected Primary payer messages
            // This applies to discharge data for 2024 that does not contain RACE
            // Or does not contain PAYER1
            bool suppressRiskMessages = false;
            if (selectedStrats != null && (selectedStrats.FindIndex(x => x == "RACECAT") > -1 || selectedStrats.FindIndex(x => x == "PAYCAT") > -1))
            {
                var version = _sessionconfig.GetConfigValue("Current Data Version");
                // A version whose first four characters are not a number is handled as if it were
                // in the year range that gets the header check below.
                int year = (version != null && version.Length >= 4 && int.TryParse(version.Substring(0, 4), out int tempyear)) ? int.Parse(version.Substring(0, 4)) : 2024;

                if (year >= 2024)
                {
                    var fileName = _sessionconfig.GetConfigValue("MappedXWalkedInputFile");

                    // Only the header line of the mapped input file is read. A missing file, or
                    // one with no lines, throws here.
                    var topline = File.ReadLines(fileName).First();
                    if (topline is not null)
                    {
                        // Header names are trimmed and compared without case, so " race " matches
                        // RACE.
                        var variables = topline.Split(",").Where(h => h.Trim().ToUpper() == "RACE" || h.Trim().ToUpper() == "PAY1").Select(h => h.Trim().ToUpper());
                        if (selectedStrats.FindIndex(x => x == "RACECAT") > -1 && !variables.Any(h => h.Trim().ToUpper() == "RACE"))
                        {
                            messageList.Add("The input data does not contain RACE. The software assigns all records to the \"other\" race category.");
                        }

                        if (selectedStrats.FindIndex(x => x == "PAYCAT") > -1 && !variables.Any(h => h.Trim().ToUpper() == "PAY1"))
                        {
                            messageList.Add("The input data does not contain PAY1. The software assigns all records to the \"other\" primary payer category.");
                        }
                    }
                }
            }
            // 2. COVID-19 treatment flag messages
            if (option.CovidFlag != config["CovidFlag"])
            {
                // The warning is added whenever the chosen COVID treatment differs from the
                // version's default flag.
                messageList.Add(_sessionconfig.CovidWarningText(_sessionconfig.GetConfigValue("Current Data Version")));
            }
            else
            {
                suppressRiskMessages = true;
            }

            // 3. MDC messages
            if (!option.MDCFlag)
            {
                // The MDC message needs both risk-adjusted rates and a selected PSI or IQI module.
                if (option.RiskAdjustedRates && (psi || iqi))
                {
                    messageList.Add("Risk-adjusted rates are suppressed because MDC data values are not provided in your input discharge file.  Records should have an MDC between 01 and 25 as calculated by the CMS MS-DRG grouper. MDC should not be imputed or mapped from MS-DRGs.");
                }
                else
                {
                    suppressRiskMessages = true;
                }
            }
            else
            {
                suppressRiskMessages = true;
            }

            // 4. Stratification
            bool stratified = (selectedStrats != null && selectedStrats.Count != 0 && !(selectedStrats.Count == 1 && (selectedStrats.FindIndex(x => x == "HOSPID") > -1 || selectedStrats.FindIndex(x => x == "COUNTY") > -1)));

            // Overwrites the value set in steps 2 and 3: from here on the flag is true when there
            // are no stratifiers or the report is not stratified. Steps 5 and 6 can still set it
            // to true.
            suppressRiskMessages = (selectedStrats == null || (selectedStrats != null && !stratified));

            // 5. PRDAY messages for PSI04, PSI09, PSI10, PSI11, PSI12, PSI14, PSI15
            if (option.PRDAYFlag != 1)
            {
                if (psi)
                {
                    bool psiPRDAYunavailable = false;

                    var prdayFreeInds = "PS04,PS09,PS10,PS11,PS12,PS14,PS15".Split(",", StringSplitOptions.RemoveEmptyEntries).ToList();

                    // The match is exact, so indicator keys must use the same "PS" spelling and
                    // case as this list.
                    psiPRDAYunavailable = selectedIndModules.Keys.Select(x => x).Intersect(prdayFreeInds).Any();

                    if (option.RiskAdjustedRates && psiPRDAYunavailable)
                    {
                        messageList.Add("Risk-adjusted rates for PSI 04, PSI 09, PSI 10, PSI 11, PSI 12, PSI 14, and PSI 15 are suppressed because data regarding the number of days from admission to procedures (PRDAY) is not available in your input discharge file. These indicators require PRDAY for calculation.");
                    }
                }
            }
            else
            {
                suppressRiskMessages = true;
            }

            // 6. Expected Ratio messages.
            bool suppressExpectedRatioMessages = (selectedStrats != null && (selectedStrats.FindIndex(x => x == "RACECAT") != -1 || selectedStrats.FindIndex(x => x == "PAYCAT") != -1));
            if (suppressExpectedRatioMessages)
            {
                selectedStrats.Remove("RACECAT");
                selectedStrats.Remove("PAYCAT");
                selectedStrats.Remove("HOSPID");
                suppressExpectedRatioMessages = (selectedStrats.Count == 0);
            }

            if (option.RiskAdjustedRates && suppressExpectedRatioMessages)
            {
                messageList.Add("Risk-adjusted rates are reported as observed-to-expected ratios for report stratification that includes variables other than age and/or sex.");
                suppressRiskMessages = true;
            }
            // 7.Other stratifiers limitations
            if ((option.RiskAdjustedRates && selectedStrats != null && !suppressExpectedRatioMessages) && stratified)
            {
                messageList.Add("Risk-adjusted rates are suppressed because report stratification includes age and/or sex. Stratification by age and/or sex is not supported as these variables are used as covariates in risk adjustment.");
            }

            // 8.Based on QUALANIX reference population
            if(!option.CalcRiskAdjustOERefPop && suppressRiskMessages)
            {
                // Insert at index 0 places this message ahead of all the others.
                messageList.Insert(0,"Observed-to-expected ratios are not based on the QUALANIX QI reference population. The observed-to-expected ratios are based on your input data and are used in the calculation of risk-adjusted rates.");
            }

            // 9. Cell-suppression messages
            if (option.CellSuppression)
            {
                messageList.Add("Asterisks (*) indicates suppression due to small cells.");
            }

            var reportMessage = new ReportMessage()
            {
                StratificationMessage = string.Join("\r\n", messageList),
                SupressCompositeMessage = string.Join("\r\n", compositeMessageList)
            };

            return reportMessage;
        }

        internal override string GetFileNameByTarget()
        {
            // The enum name forms the file name, giving "Provider_Combined.csv".
            return $"{GetReportTarget()}_Combined.csv";
        }

        internal override Generator.Common.Indicators.Models.IndicatorsList GetReportServiceIndicatorsByTarget(string module)
        {
            return _reportService.GetIndicators(GetReportTarget().ToString(), module);
        }

        /// <summary>
        /// Adds three quoted header lines that state the COVID, MDC and PRDAY settings used for the
        /// report.
        /// </summary>
        internal override void AppendReportHeaderInfoByTarget(StringBuilder sb, ReportView report)
        {
            sb.AppendLine($"\"Treatment of COVID Diagnoses: {report.CovidFlag}.\"");
            sb.AppendLine($"\"Indicate MDC in discharge data: {report.MDCFlag}.\"");
            sb.AppendLine($"\"Indicate if data available regarding number of days: {report.PRDayFlag}.\"");
        }

        internal override Target GetReportTarget()
        {
            // Fixes every target-based lookup in this class to the provider selection.
            return Target.Provider;
        }


    }
}
