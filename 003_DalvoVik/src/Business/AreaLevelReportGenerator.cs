/*
 * Builds the area-level variant of a report: it reads and saves the area report selection and
 * supplies the area-specific pieces the base ReportGenerator asks for. The selection lives in a
 * VersionController serialized as JSON under a file-level option named "version_" plus the current
 * data version. GetControllerByTarget loads that JSON, or builds defaults when nothing is stored,
 * and fills in missing selection objects. The getters then read that fresh copy, and
 * SetDenominator and SetStates change it and write the whole controller back under the same name.
 * Nothing is cached between calls, so every call sees what was last saved.
 */
using DalvoVik.Repositories;
using DalvoVik.Models;
using DalvoVik.Services;
using System.Data;
using System.Reflection;
using Newtonsoft.Json;
using DalvoVik.Models.ReportModels;
using DalvoVik.Generator;
using DalvoVik.Generator.Common.Indicators.Models;

namespace DalvoVik.Business
{
    public class AreaLevelReportGenerator : ReportGenerator
    {
        private readonly QiOptionsRepository _qiOptionsRepository;
        private readonly SessionConfig _sessionconfig;
        private readonly Global Global;
        private readonly ReportServiceProvider _reportService;
        private readonly TelemetryLogger _telemetryLogger;
        /// <summary>
        /// Read from the session config on every access, so a change of data version is picked up
        /// without rebuilding this object.
        /// </summary>
        private string _dataVersion
        {
            get { return _sessionconfig.GetConfigValue("Current Data Version"); }
        }

        /// <summary>
        /// Option name under which the serialized VersionController for the current data version is
        /// stored; for data version "v7" it is "version_v7".
        /// </summary>
        private string _versionControlName
        {
            get { return "version_" + _sessionconfig.GetConfigValue("Current Data Version"); }
        }

        /// <summary>
        /// Raw stored JSON, or null when no option of that name exists; null makes callers fall
        /// back to VersionController.Init with the default generator flags.
        /// </summary>
        private string _versionController
        {
            get { return _qiOptionsRepository.GetByNameFileLevel(_versionControlName, Global)?.Value; }
        }

        /// <summary>
        /// Keeps its own references to the same services it hands to the base constructor, because
        /// the members below use them directly.
        /// </summary>
        public AreaLevelReportGenerator(QiOptionsRepository qiOptionsRepository, Global global, SessionConfig sessionConfig, GenOrchestrator genOrchestrator, TelemetryLogger logger, ReportServiceProvider reportServiceProvider) : base(qiOptionsRepository, global, sessionConfig, genOrchestrator, logger, reportServiceProvider)
        {
            _qiOptionsRepository = qiOptionsRepository;
            _sessionconfig = sessionConfig;
            Global = global;
            _reportService = reportServiceProvider;
            _telemetryLogger = logger;
        }

        /// <summary>
        /// Lists one denominator year per year reported for each selected module and marks which
        /// one is selected. "-1" means no denominator was stored, and then the first entry added
        /// becomes selected. With stored value "-1" and years ["A","B"], the count is still 0 when
        /// "A" is added, so only "A" is selected. If two modules report the same year, it appears
        /// twice. On any exception the list built so far is returned.
        /// </summary>
        public List<Denominator> GetDenominators()
        {
            List<Denominator> denominators = new List<Denominator>();
            string selectedDenominator = "-1";
            try
            {
                VersionController _targetReportSelection = GetControllerByTarget();

                // If the area entry is not an AreaReportSelection, the cast below throws, and the
                // catch returns whatever was collected.
                TargetReportSelection trs = _targetReportSelection.ReportSelection.GetTargetReportSelection(GetReportTarget());
                if (trs != null)
                {
                    selectedDenominator = ((AreaReportSelection)trs).SelectedDenominator;
                }

                GetModulesByTarget(_targetReportSelection).ForEach(m =>
                {
                    _reportService.GetDenominators(m).ForEach(d =>
                    {
                        denominators.Add(new Denominator()
                        {
                            Year = d,
                            Selected = (selectedDenominator == "-1" && denominators.Count == 0) || d == selectedDenominator,
                            Description = "Population from " + d
                        });
                    });
                });
            }
            catch (Exception e)
            {
                Logger.ShowError(e.Message, Global);
                _telemetryLogger.LogErrorTelemetry(e);
            }
            return denominators;
        }

        /// <summary>
        /// Stores the year of the first selected denominator, or the first entry's year when none
        /// is selected. An empty list makes First() throw, which is caught and yields false. True
        /// is returned even when nothing was saved because the entry was not an AreaReportSelection
        /// or the list was null.
        /// </summary>
        public bool SetDenominator(List<Denominator> denominators)
        {
            try
            {
                VersionController _targetReportSelection = GetControllerByTarget();

                if (_targetReportSelection.ReportSelection.GetTargetReportSelection(GetReportTarget()) is AreaReportSelection trs && denominators != null)
                {
                    trs.SelectedDenominator = denominators.Any(x => x.Selected) ? denominators.FirstOrDefault(x => x.Selected).Year : denominators.First().Year;
                    // The whole controller is serialized again, so the other selections loaded
                    // with it are written back unchanged.
                    _qiOptionsRepository.SaveFileLevel(_versionControlName, JsonConvert.SerializeObject(_targetReportSelection), Global);
                }
                return true;
            }
            catch (Exception e)
            {
                Logger.ShowError(e.Message, Global);
                _telemetryLogger.LogErrorTelemetry(e);
                return false;
            }
        }
        /// <summary>
        /// Lists states that have visit links in any selected module, matched against the state
        /// FIPS resource file. Each state is marked selected if it is in the stored selection, or
        /// marked selected in every case when no states are stored. Loading the controller happens
        /// outside the try, so failures there reach the caller.
        /// </summary>
        public List<State> GetRevisitStates()
        {
            List<DalvoVik.Models.ReportModels.State> states = new List<DalvoVik.Models.ReportModels.State>();
            VersionController _controller = GetControllerByTarget();

            TargetReportSelection _targetReportSelection = _controller.ReportSelection.GetTargetReportSelection(GetReportTarget());
            List<string> selectedStates = null;
            try
            {
                if (_targetReportSelection != null)
                {
                    selectedStates = ((AreaReportSelection)_targetReportSelection).SelectedStates;
                }
            }
            catch (Exception e)
            {
                Logger.ShowError(e.Message, Global);
                _telemetryLogger.LogErrorTelemetry(e);
            }
            // An empty stored list is treated like no list: with [] every state comes back
            // selected, and with ["X"] only state X does.
            selectedStates = (selectedStates != null && selectedStates.Count > 0) ? selectedStates : null;

            List<string> selectedInd = GetModulesByTarget(_controller);
            Dictionary<string, string> validStates = _controller.Generated.GeneratedFiles;
            var exeLocation = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            // The resource file is looked up in a "resources" folder next to the entry assembly,
            // not the working directory.
            string stateFileName = Path.Combine(Path.Combine(exeLocation, "resources"), "usstatefips.txt");
            List<StateFips> exStates = ReadStateFipsCSV(stateFileName);
            foreach (string ind in selectedInd)
            {
                // The service returns a comma-separated list; a null result or empty entries are
                // dropped, so such a module adds nothing.
                List<string> existingStates = _reportService.GetStatesWithVisitLinks(ind)?.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
                if (existingStates != null && existingStates.Count > 0)
                {
                    foreach (string state in existingStates)
                    {
                        // Matching is case-insensitive on the short name; codes not found in the
                        // resource file are skipped. A state listed by several modules is added
                        // once per module.
                        StateFips state1 = exStates.FirstOrDefault(s => s.stateShortName.ToLower() == state.ToLower());
                        if (state1 != null)
                        {
                            states.Add(new DalvoVik.Models.ReportModels.State() { id = state1.stateShortName, name = state1.stateFullName, selected = (selectedStates == null || selectedStates.Contains(state1.stateShortName)) });
                        }
                    }
                }
            }

            return states;
        }
        /// <summary>
        /// Builds county filter entries from each selected module's
        /// "&lt;module&gt;_County.qualanix" output file. It keeps only the lines that are keys in
        /// uspstco.json and pairs each FIPS code with a display description. The controller is
        /// deserialized here directly rather than through GetControllerByTarget.
        /// </summary>
        internal List<Dictionary<string, object>> GetCountiesFilterList()
        {
            List<Dictionary<string, object>> contiesList = new List<Dictionary<string, object>>();
            var exeLocation = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            string countyFileName = Path.Combine(Path.Combine(exeLocation, "resources"), "uspstco.json");
            Dictionary<string, Dictionary<string, string>> countyDictionary = new Dictionary<string, Dictionary<string, string>>();
            VersionController _controller = _versionController == null ? VersionController.Init(_sessionconfig.DefaultGeneratorFlags(_dataVersion)) : JsonConvert.DeserializeObject<VersionController>(_versionController);
            ReportOption _reportOption = _controller.ReportSelection.AreaReportSelection.ReportOption;
            Dictionary<string, Dictionary<string, string>> FipsMappings = new Dictionary<string, Dictionary<string, string>>();
            TargetReportSelection _targetReportSelection = _controller.ReportSelection.GetTargetReportSelection(GetReportTarget());
            List<string> SelectedInd = _targetReportSelection?.SelectedIndicators.Where(h => h.isSelected).Select(h => h.module).ToList();
            if (SelectedInd == null)
            {
                SelectedInd = new List<string>();
            }

            string countyName;
            // Each module's mapping replaces the previous one, so the names come from the last
            // selected module.
            if (_reportOption.ShowFIPSName)
            {
                foreach (string module in SelectedInd)
                {
                    FipsMappings = _reportService.GetCountyNames(module);
                }
            }
            countyName = "";
            using (StreamReader r = new StreamReader(countyFileName))
            {
                string json = r.ReadToEnd();
                countyDictionary = JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, string>>>(json);
            }
            foreach (string module in SelectedInd)
            {
                string filepath = Path.Combine(_sessionconfig.OutputFolderPath, module + "_County.qualanix");
                if (File.Exists(filepath))
                {
                    string[] allLines = File.ReadAllLines(filepath);
                    if (allLines.Length > 0)
                    {
                        foreach (string line in allLines)
                        {
                            {
                                // Lines that are not county keys in the resource file are skipped;
                                // a county present in several modules' files is listed once per
                                // file.
                                if (countyDictionary.ContainsKey(line))
                                {
                                    // The description is the FIPS code itself unless names are
                                    // shown, a mapping was loaded and its "MAREA" entry has this
                                    // code. For example, code "01001" with MAREA {"01001":"N"}
                                    // gives "N". The dictionary keys "FIPS" and "Discription" are
                                    // used as they stand.
                                    countyName = !_reportOption.ShowFIPSName || FipsMappings.Count == 0 || !FipsMappings["MAREA"].ContainsKey(line) ? line : FipsMappings["MAREA"][line];
                                    contiesList.Add(new Dictionary<string, object> { { "FIPS", line }, { "Discription", countyName } });
                                }
                            }
                        }
                    }
                }
            }
            return contiesList;
        }
        /// <summary>
        /// Stores the ids of the states flagged selected, replacing the previous list. Any
        /// exception is swallowed and gives false. True is returned even when nothing was saved.
        /// </summary>
        public bool SetStates(List<State> selectedStates)
        {
            try
            {
                VersionController _controller = GetControllerByTarget();

                TargetReportSelection _targetReportSelection = _controller.ReportSelection.GetTargetReportSelection(GetReportTarget());
                if (_targetReportSelection != null && _targetReportSelection is AreaReportSelection && selectedStates != null)
                {
                    ((AreaReportSelection)_targetReportSelection).SelectedStates = selectedStates.Where(s => s.selected).Select(s => s.id).ToList();
                    _qiOptionsRepository.SaveFileLevel(_versionControlName, JsonConvert.SerializeObject(_controller), Global);
                }
                return true;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Returns a fresh controller on each call, from stored JSON or from defaults. It ensures
        /// ReportSelection and AreaReportSelection are non-null so the other members can
        /// dereference them. A newly created area selection has empty indicator and stratifier
        /// lists and a null ReportOption and data range.
        /// </summary>
        internal override VersionController GetControllerByTarget()
        {
            VersionController _controller = _versionController == null ? VersionController.Init(_sessionconfig.DefaultGeneratorFlags(_dataVersion)) : JsonConvert.DeserializeObject<VersionController>(_versionController);
            if (_controller.ReportSelection == null)
            {
                _controller.ReportSelection = new DalvoVik.Models.ReportSelection();
            }
            if (_controller.ReportSelection.AreaReportSelection == null)
            {
                _controller.ReportSelection.AreaReportSelection = new AreaReportSelection
                {
                    SelectedIndicators = new List<SelectedIndicator>(),
                    SelectedDataRange = null,
                    SelectedStratifierIDs = new List<string>(),
                    ReportOption = null
                };
            }
            return _controller;
        }
        internal override void FilterColumnsByTarget(ReportView report, ReportOption option, List<string> selectedInds = null)
        {
            // ToList makes a separate list, so removing from report.Columns inside the loop does
            // not disturb the iteration. A name containing both "90A" and "95A" is handled by the
            // 90 branch only.
            List<string> Cis = report.Columns.Where(c => c.Contains("90A") || c.Contains("95A")).ToList();
            if (Cis.Count() > 0)
            {
                Cis.ForEach((lc) =>
                {
                    if (lc.Contains("90A"))
                    {
                        if (!option.CI_90)
                        {
                            // Find returns the equal string, and Remove deletes its first
                            // occurrence.
                            string column = report.Columns.Find(cl => cl.Equals(lc));
                            report.Columns.Remove(column);
                        }
                    }
                    else
                    {
                        if (!option.CI_95)
                        {
                            string column = report.Columns.Find(cl => cl.Equals(lc));
                            report.Columns.Remove(column);
                        }
                    }
                });
            }

            // For each selected indicator id, columns ending with it are dropped unless they start
            // with "TA", but only when one to three such columns exist. With
            // ["OAI1","RAI1","TAI1"] for "I1", OAI1 and RAI1 go and TAI1 stays; with four matches
            // none is removed.
            if (selectedInds != null)
            {
                foreach (string ind in selectedInds)
                {
                    List<string> othCis = report.Columns.Where(x => x.EndsWith(ind)).ToList();
                    if (othCis.Count() > 0 && othCis.Count() <= 3)
                    {
                        foreach (string othInd in othCis)
                        {
                            if (!othInd.StartsWith("TA"))
                                report.Columns.Remove(othInd);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Expects ReportSelection and AreaReportSelection to be set, as GetControllerByTarget
        /// guarantees; no selected indicators yields an empty list.
        /// </summary>
        internal override List<string> GetModulesByTarget(VersionController _controller)
        {
            if (_controller == null || !_controller.ReportSelection.AreaReportSelection.SelectedIndicators.Any())
                return new List<string>();

            return _controller.ReportSelection.AreaReportSelection.SelectedIndicators.Where(s => s.isSelected).Select(s => s.module).ToList();
        }
        /// <summary>
        /// Maps each indicator id of every selected indicator to its module; an id appearing under
        /// two selected indicators makes Add throw.
        /// </summary>
        internal override Dictionary<string, string> GetIndicatorModuleByTarget(VersionController _controller)
        {
            if (_controller == null || !_controller.ReportSelection.AreaReportSelection.SelectedIndicators.Any())
                return new Dictionary<string, string>();

            Dictionary<string, string> indModDictionary = new();
            foreach (var ind in _controller.ReportSelection.AreaReportSelection.SelectedIndicators)
            {
                if (ind.isSelected)
                {
                    foreach (string item in ind.indicatorIDs)
                        indModDictionary.Add(item, ind.module);
                }
            }

            return indModDictionary;
        }
        /// <summary>
        /// Uses the directory of the "PQE" generated file; when files exist but none is keyed
        /// "PQE", the indexer throws.
        /// </summary>
        internal override string GetOutputFolderByTarget(VersionController _controller)
        {
            if (_controller == null || _controller.Generated == null || !_controller.Generated.GeneratedFiles.Any())
                return null;

            return Path.GetDirectoryName(_controller.Generated.GeneratedFiles["PQE"]);
        }

        /// <summary>
        /// Returns the stored list itself, so changes to it affect the controller, and it is null
        /// if the stored value was null.
        /// </summary>
        internal override List<string> GetSelectedStratsByTarget(VersionController _controller)
        {
            if (_controller == null || _controller.ReportSelection == null || _controller.ReportSelection.AreaReportSelection == null)
                return new List<string>();

            return _controller.ReportSelection.AreaReportSelection.SelectedStratifierIDs;
        }
        /// <summary>
        /// Each module's non-empty variable JSON replaces the previous one, so the last such module
        /// wins. The entry whose key equals the target name ("area", case-insensitive) is then
        /// returned. With no match the default pair's Value, null, is returned.
        /// </summary>
        internal override Dictionary<string, ReportVariable> GetColumnsLabelsByTarget()
        {
            Dictionary<string, Dictionary<string, ReportVariable>> report = new Dictionary<string, Dictionary<string, ReportVariable>>();

            VersionController _controller = GetControllerByTarget();

            TargetReportSelection _targetReportSelection = _controller.ReportSelection.GetTargetReportSelection(GetReportTarget());

            List<string> SelectedInd = _targetReportSelection.SelectedIndicators.Where(h => h.isSelected).Select(h => h.module).ToList();

            foreach (string module in SelectedInd)
            {
                string columnsVariableDic = _reportService.GetReportVariable(module);
                if (!string.IsNullOrEmpty(columnsVariableDic))
                {
                    report = JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, ReportVariable>>>(columnsVariableDic);
                }
            }
            KeyValuePair<string, Dictionary<string, ReportVariable>> report1 = report.Where(l => l.Key.ToLower() == GetReportTarget().ToString().ToLower()).FirstOrDefault();
            Dictionary<string, ReportVariable> columnsVariableDic1 = report1.Value;

            return columnsVariableDic1;
        }
        /// <summary>
        /// Adds denominator choices in a fixed order: raw then annualized for the report's own
        /// year, then raw for each other year, then annualized for each other year. With years
        /// {A,B,C} and year B the order is B, B adjusted, A, C, A adjusted, C adjusted.
        /// </summary>
        internal override void CustomizeReportByTarget(Dictionary<string, Dictionary<string, object>>.KeyCollection years, KeyValuePair<string, Dictionary<string, object>> year, Year reportYear)
        {
            reportYear.Numerator = "Count of Flagged " + year.Key + " Discharges";
            reportYear.Denominators.Add(new Denominator()
            {
                Year = year.Key,
                Annualize = false,
                Description = "County population(s) from " + year.Key
            });
            reportYear.Denominators.Add(new Denominator()
            {
                Year = year.Key,
                Annualize = true,
                Description = "Adjusted " + year.Key + " population (annulize rates for selected quarters)"
            });
            foreach (string y in years)
                if (y != year.Key)
                    reportYear.Denominators.Add(new Denominator()
                    {
                        Year = y,
                        Annualize = false,
                        Description = "Population from " + y + "  (a different year)"
                    });
            foreach (string y in years)
                if (y != year.Key)
                    reportYear.Denominators.Add(new Denominator()
                    {
                        Year = y,
                        Annualize = true,
                        Description = "Adjusted " + y + " population (annualize rates for selected quarters)"
                    });
        }
        internal override ReportOption GetReportOptionByTarget(VersionController _controller)
        {
            return _controller.ReportSelection.AreaReportSelection.ReportOption;
        }
        internal override List<List<string>> GetSelectedIndicatorsByTarget(VersionController _controller)
        {
            return _controller.ReportSelection.AreaReportSelection.SelectedIndicators.Where(ind => ind.isSelected).Select(ind => ind.indicatorIDs).ToList();
        }
        /// <summary>
        /// The risk-adjusted note needs a module named "pqe" (any case), the risk-adjusted option
        /// and a POPCAT or SEXCAT stratifier. The suppression note depends only on CellSuppression.
        /// Notes are joined with CRLF.
        /// </summary>
        internal override ReportMessage GetReportMessageByTarget(List<string> selectedStrats, ReportOption option, Dictionary<string, string> selectedIndModules)
        {
            List<string> StratComps = new List<string>();
            List<string> CommonComps = new List<string>();

            List<string> selectedIndModulesVals = selectedIndModules.Values.Distinct().ToList();
            bool isPqeIndsSelected = selectedIndModulesVals.Any(x => x.ToLowerInvariant() == "pqe");
            bool IsStrat = selectedStrats != null;
            if (isPqeIndsSelected)
            {
                if (option.RiskAdjustedRates && selectedStrats.Count > 0 && (selectedStrats.FindIndex(x => x == "POPCAT") != -1 || ((selectedStrats.FindIndex(x => x == "SEXCAT") != -1))))
                {
                    StratComps.Add("Risk-adjusted rates are reported as observed-to-expected ratios for report stratification that includes variables other than county.");
                }
            }



            if (option.CellSuppression)
            {
                StratComps.Add("Asterisks (*) indicates suppression due to small cells.");
            }
            return new ReportMessage() { StratificationMessage = string.Join("\r\n", StratComps), SupressCompositeMessage = string.Join("\r\n", CommonComps) };
        }
        /// <summary>
        /// Target.Area's enum name gives "Area_Combined.csv".
        /// </summary>
        internal override string GetFileNameByTarget()
        {
            return $"{GetReportTarget()}_Combined.csv";
        }
        internal override IndicatorsList GetReportServiceIndicatorsByTarget(string module)
        {
            return _reportService.GetIndicators(GetReportTarget().ToString(), module);
        }
        /// <summary>
        /// Adds the SES and population lines to the report header.
        /// </summary>
        internal override void AppendReportHeaderInfoByTarget(System.Text.StringBuilder sb, DalvoVik.Models.ReportModels.ReportView report)
        {
            sb.AppendLine($"Socioeconomic status is used in area risk adjustment (SES): {report.SES}.");
            sb.AppendLine($"Population: {report.Population}");
        }
        internal override Target GetReportTarget()
        {
            return Target.Area;
        }
        /// <summary>
        /// Copies the stored states as a comma-joined string and the stored denominator year into
        /// the option used for generation.
        /// </summary>
        internal override void CustomizeReportOptionByTarget(ReportOption option, TargetReportSelection reportSelectionTarget)
        {
            option.SelectedStates = String.Join(",", ((AreaReportSelection)reportSelectionTarget).SelectedStates);
            option.PopulationYear = ((AreaReportSelection)reportSelectionTarget).SelectedDenominator;
        }
        internal override System.Data.DataTable GetResultByTarget(ReportFilter reportFilter, System.Data.DataTable result)
        {
            // The "county" test is case-sensitive. CopyToDataTable throws on an empty sequence,
            // which is why the match is checked with Any first.
            if (reportFilter.Type.Contains("county") && result.Rows.Count > 0)
            {
                // When no row matches the county FIPS, an empty table with the same columns is
                // returned.
                var countyRows = result.AsEnumerable().Where(row => row.Field<string>("MAREA") == reportFilter.CountyFIPS);
                result = countyRows.Any() ? countyRows.CopyToDataTable() : result.Clone();
            }
            return result;
        }
    }
}
