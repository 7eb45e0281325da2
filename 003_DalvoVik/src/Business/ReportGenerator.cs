/*
 * Builds quality-indicator reports for one report target and keeps the user's report setup.
 * Subclasses supply the target-specific parts through the abstract and virtual "ByTarget" members.
 * The Set* methods load a VersionController, change that target's report selection (indicators,
 * quarters, stratifiers or options) and save the whole controller as JSON under the key "version_"
 * plus the current data version. GetReportView and GetStratifiers read that saved JSON back.
 * GetReportView loads the generated CSV output into a DataTable, optionally filters it, lays it
 * out as an indicators-in-rows or indicators-in-columns view and pages it; ExportReportView writes
 * the unpaged view to CSV or XLSX. The session config caches the indicator list and stratifier
 * codes, and _recordApi collects recorded API calls that CreateTemplate turns into a report
 * template.
 */
using DalvoVik.Generator;
using DalvoVik.Generator.Common.Indicators.Models;
using DalvoVik.Generator.Common.QIFormats;
using DalvoVik.Generator.Infrastructure.Models.Events;
using DalvoVik.Helpers;
using DalvoVik.Models;
using DalvoVik.Models.ReportModels;
using DalvoVik.Repositories;
using DalvoVik.Services;
using CsvHelper;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections;
using System.Collections.Concurrent;
using System.Data;
using System.Text;

namespace DalvoVik.Business
{
    /// <summary>
    /// Shared base for the area and provider report flows. Every abstract member ending in
    /// "ByTarget" lets a subclass choose the controller, output file, selections and column labels
    /// for its own target, while this class holds the common reading, layout and export logic.
    /// </summary>
    public abstract class ReportGenerator
    {
        private readonly QiOptionsRepository _qiOptionsRepository;
        private readonly SessionConfig _sessionconfig;
        private readonly ReportServiceProvider _reportService;
        private readonly TelemetryLogger _telemetryLogger;
        private readonly Global Global;

        /// <summary>
        /// The hooks below feed nearly every public method here: the controller supplies the saved
        /// selections and generated-file paths, and the label dictionary decides which CSV columns
        /// become report columns.
        /// </summary>
        internal abstract VersionController GetControllerByTarget();
        internal abstract string GetFileNameByTarget();
        internal abstract List<List<string>> GetSelectedIndicatorsByTarget(VersionController _controller);
        internal abstract ReportOption GetReportOptionByTarget(VersionController _controller);
        internal abstract List<string> GetSelectedStratsByTarget(VersionController _controller);
        internal abstract string GetOutputFolderByTarget(VersionController _controller);
        internal abstract List<string> GetModulesByTarget(VersionController _controller);
        internal abstract Dictionary<string, string> GetIndicatorModuleByTarget(VersionController _controller);
        internal abstract DataTable GetResultByTarget(ReportFilter reportFilter, DataTable result);
        internal abstract void FilterColumnsByTarget(ReportView report, ReportOption option, List<string>? selectedInds = null);
        internal abstract void AppendReportHeaderInfoByTarget(StringBuilder sb, ReportView report);
        internal abstract IndicatorsList GetReportServiceIndicatorsByTarget(string module);
        internal abstract Dictionary<string, ReportVariable> GetColumnsLabelsByTarget();
        internal abstract ReportMessage GetReportMessageByTarget(List<string> selectedStrats, ReportOption option, Dictionary<string, string> selectedIndModules);
        internal abstract Target GetReportTarget();
        /// <summary>
        /// Re-read from the session config on each access, so a change to "Current Data Version"
        /// changes which saved controller the methods below use.
        /// </summary>
        private string _dataVersion => _sessionconfig.GetConfigValue("Current Data Version");
        /// <summary>
        /// Repository key for the saved controller; for example, a data version value of "X" gives
        /// "version_X". Every Set* method saves under this key.
        /// </summary>
        private string _versionControlName => $"version_{_sessionconfig.GetConfigValue("Current Data Version")}";
        /// <summary>
        /// Queries the repository on every access and yields null when no controller has been saved
        /// for the current data version. GetStratifiers and GetReportView read it more than once in
        /// a single call.
        /// </summary>
        private string? _versionController => _qiOptionsRepository.GetByNameFileLevel(_versionControlName, Global)?.Value;

        /// <summary>
        /// Recorded API calls, keyed "Area" or "Provider" by RecordApis. A key can map to a null
        /// list right after an initial RecordApis call resets it, and CreateTemplate treats a null
        /// or empty list as "nothing recorded".
        /// </summary>
        protected ConcurrentDictionary<string, List<ApiService>> _recordApi = new ConcurrentDictionary<string, List<ApiService>>();

        public ReportGenerator(QiOptionsRepository qiOptionsRepository, Global global, SessionConfig sessionConfig, GenOrchestrator genOrchestrator, TelemetryLogger logger, ReportServiceProvider reportServiceProvider)
        {
            _qiOptionsRepository = qiOptionsRepository;
            _sessionconfig = sessionConfig;
            _reportService = reportServiceProvider;
            _telemetryLogger = logger;
            Global = global;
        }

        /// <summary>
        /// Returns the session-cached indicator list when one exists. Otherwise it merges the
        /// indicators, categories and modules that each generated module reports, serializes them,
        /// caches the text and returns it. If an exception is thrown, it logs the error and returns
        /// the value first read from the session config, which is null or empty at that point.
        /// </summary>
        public string GetIndicators()
        {
            var allReportIndicators = _sessionconfig.GetConfigValue("ReportIndicators");
            if (!string.IsNullOrEmpty(allReportIndicators)) return allReportIndicators;

            var _indicatorList = new IndicatorsList();
            var moduleList = new List<string>();
            try
            {
                var controller = GetControllerByTarget();
                // The module list comes from the keys of the generated-status map, not from
                // GetModulesByTarget, so it covers every module that has generation status.
                moduleList = controller.Generated.ModuleGeneratedStatus.Keys.ToList();
                // Get the indicator list based on data source
                _indicatorList = new IndicatorsList();
                foreach (var module in moduleList)
                {
                    var serviceIndicators = GetReportServiceIndicatorsByTarget(module);
                    // A module whose service result is null, or whose part is empty, adds nothing.
                    // Lists are concatenated without removing duplicates, so an indicator reported
                    // by two modules appears twice.
                    if (serviceIndicators != null && serviceIndicators.Indicators.Any())
                        _indicatorList.Indicators = _indicatorList.Indicators.Concat(serviceIndicators.Indicators).ToList();
                    if (serviceIndicators != null && serviceIndicators.Categories.Any())
                        _indicatorList.Categories = _indicatorList.Categories.Concat(serviceIndicators.Categories).ToList();
                    if (serviceIndicators != null && serviceIndicators.Modules.Any())
                        _indicatorList.Modules = _indicatorList.Modules.Concat(serviceIndicators.Modules).ToList();
                }
                // The "list:" prefix is five characters long. GetReportColumnView strips exactly
                // five characters before deserializing this text, so the prefix and that Remove
                // call must change together.
                allReportIndicators = $"list:{JsonConvert.SerializeObject(_indicatorList)}";
                _sessionconfig.AddOrUpdateConfig("ReportIndicators", allReportIndicators);
            }
            catch (Exception ex)
            {
                Logger.ShowError($"Error fetching report indicator: {ex.Message}", Global);
                _telemetryLogger.LogErrorTelemetry(ex);
            }

            return allReportIndicators;
        }

        /// <summary>
        /// Writes non-empty progress messages to the application log; empty or null messages are
        /// ignored.
        /// </summary>
        private void OutputHandler(ProgressCallBackEvent outLine)
        {
            var message = outLine.Message;
            if (!string.IsNullOrEmpty(message))
                Logger.Log(message, Global);
        }

        /// <summary>
        /// Shows a non-empty error message to the user and also sends it to telemetry with a fixed
        /// source label.
        /// </summary>
        private void OutputErrorHandler(ErrorCallBackEvent outLine)
        {
            var message = outLine.Message;
            if (!string.IsNullOrEmpty(message))
            {
                Logger.ShowError(message, Global);
                _telemetryLogger.LogErrorTelemetry("ReportGenerator, OnErrorCallBackEvent", outLine.Message, string.Empty);
            }
        }

        /// <summary>
        /// Merges one edit of indicator choices into the target's saved selection. Modules not
        /// named in the request are marked unselected but keep their stored indicator IDs.
        /// Requested modules are marked selected, or added if missing, and each listed indicator's
        /// ID is added or removed according to its selected flag. Returns false when the target has
        /// no selection or any step throws.
        /// </summary>
        public bool SetIndicators(ReportIndicator reportIndicator)
        {
            try
            {
                var controller = GetControllerByTarget();
                var reportSelectionTarget = controller.ReportSelection.GetTargetReportSelection(GetReportTarget());
                if (reportSelectionTarget == null) return false;

                //update selected indicators
                var indicators = reportIndicator.Indicators;
                var _modules = reportIndicator.Modules;
                // Only isSelected is cleared here, so a module switched off and later switched on
                // again gets its earlier indicator IDs back.
                foreach (var module in reportSelectionTarget.SelectedIndicators.Where(s => !_modules.Contains(s.module)))
                {
                    module.isSelected = false;
                }
                for (int j = 0; j < _modules.Count; j++)
                {
                    // An existing entry may have a null ID list, for example when it was
                    // deserialized from older saved JSON. It gets an empty list so the Contains
                    // and Add calls below cannot fail.
                    var selection = reportSelectionTarget.SelectedIndicators.FirstOrDefault(sel => sel.module == _modules[j]);
                    if (selection != null)
                    {
                        selection.isSelected = true;
                        if (selection.indicatorIDs == null)
                            selection.indicatorIDs = new List<string>();
                    }
                    else
                    {
                        reportSelectionTarget.SelectedIndicators.Add(new SelectedIndicator
                        {
                            module = _modules[j],
                            isSelected = true,
                            indicatorIDs = new List<string>()
                        });
                    }
                    // Looked up again after the branch above, so this finds the entry whether it
                    // already existed or was just added.
                    var selected = reportSelectionTarget.SelectedIndicators.FirstOrDefault(sel => sel.module == _modules[j]);
                    foreach (var item in indicators.Where(s => s.module == _modules[j]))
                    {
                        // Saved IDs always use a two-digit number. When indicatorNumber has one
                        // digit, a "0" is inserted at index 2 of indID; for example, "XY7" with
                        // number "7" becomes "XY07", while an ID with a two-digit number is kept
                        // as is.
                        var indid = item.indicatorNumber.Length == 1 ? item.indID.Insert(2, "0") : item.indID;
                        if (item.selected)
                        {
                            // Adding is skipped for an ID already present, so repeated selections
                            // never duplicate an entry; removing an ID that is absent does
                            // nothing.
                            if (!selected.indicatorIDs.Contains(indid))
                                selected.indicatorIDs.Add(indid);
                        }
                        else
                        {
                            if (selected.indicatorIDs.Contains(indid))
                                selected.indicatorIDs.Remove(indid);
                        }
                    }
                }

                // The whole controller is serialized, so selections for other targets held in the
                // same controller are written back unchanged.
                _qiOptionsRepository.SaveFileLevel(_versionControlName, JsonConvert.SerializeObject(controller), Global);
                return true;
            }
            catch (Exception ex)
            {
                Logger.ShowError($"Error setting report indicator: {ex.Message}", Global);
                _telemetryLogger.LogErrorTelemetry(ex);
                return false;
            }
        }

        /// <summary>
        /// Builds the year and quarter picker from the per-module "_DateRange" files stored next to
        /// each module's generated output. Each file maps year keys to quarter keys with a "count"
        /// and a "list" value. Quarters are merged across modules, labelled with their discharge
        /// counts and marked selected according to the saved date range.
        /// </summary>
        public QuarterReport GetQuarters()
        {
            var quarterReport = new QuarterReport();
            var controller = GetControllerByTarget();
            var reportSelectionTarget = controller.ReportSelection.GetTargetReportSelection(GetReportTarget());
            var curDateRange = reportSelectionTarget.SelectedDataRange;
            quarterReport.Years = new List<Year>();

            List<string> moduleList = GetModulesByTarget(controller);
            //get quarters
            var jObjList = new List<JObject>();
            var genfiles = controller.Generated.GeneratedFiles;
            foreach (var module in moduleList)
            {
                // A module with no generated-file entry, or whose date-range file does not exist
                // on disk, adds nothing, so a target with no generated files produces a report
                // with no years.
                var dateRangFilePath = genfiles.ContainsKey(module) ? SessionConfig.PathCombine(Path.GetDirectoryName(genfiles[module]), $"{module}_DateRange.qualanix") : "";
                if (!string.IsNullOrEmpty(dateRangFilePath) && File.Exists(dateRangFilePath))
                {
                    jObjList.Add(JObject.Parse(File.ReadAllText(dateRangFilePath)));
                }
            }

            var mergedObj = new Dictionary<string, Dictionary<string, object>>();
            foreach (var obj in jObjList)
            {
                foreach (var p in obj.Properties())
                {
                    if (!mergedObj.ContainsKey(p.Name))
                        mergedObj.Add(p.Name, new Dictionary<string, object>());

                    var quarterNo = (JObject)p.Value;
                    foreach (var q in quarterNo.Properties())
                    {
                        if (!mergedObj[p.Name].ContainsKey(q.Name))
                        {
                            // The merge method depends on how many files were read. With one file,
                            // the integer counts are summed. With several, the "list" values are
                            // united as sets of strings, so an entry that appears in more than one
                            // module's file is counted once.
                            if (jObjList.Count > 1)
                                mergedObj[p.Name].Add(q.Name, new HashSet<string>());
                            else
                                mergedObj[p.Name].Add(q.Name, 0);
                        }
                        var val = (JObject)q.Value;
                        // The same choice as above is made again here, so each quarter's value is
                        // always an int in the one-file case and a HashSet in the many-file case.
                        // The casts further down rely on this.
                        if (jObjList.Count > 1)
                            ((HashSet<string>)mergedObj[p.Name][q.Name]).UnionWith(val["list"].ToObject<HashSet<string>>());
                        else
                            mergedObj[p.Name][q.Name] = Convert.ToInt32(mergedObj[p.Name][q.Name]) + Convert.ToInt32(val["count"]);
                    }
                }
            }

            // Passed to the target hook below so a subclass can see every merged year while it
            // customizes the current one.
            var years = mergedObj.Keys;

            foreach (var year in mergedObj)
            {
                var yearTotal = 0;

                // A year key that does not parse as an integer gives YearID 0, and the saved-range
                // match below then looks for year 0.
                int.TryParse(year.Key, out var yearInt);

                var reportYear = new Year
                {
                    YearID = Convert.ToInt32(yearInt),
                    Name = $"Discharges from {year.Key}",
                    Quarters = new List<Quarter>(),
                    Numerator = "",
                    Denominators = new List<Denominator>()
                };

                // Runs before the quarters are filled in, and the year's Name is overwritten
                // afterwards, so the hook cannot set a lasting Name.
                CustomizeReportByTarget(years, year, reportYear);

                foreach (var month in year.Value)
                {
                    var numOfDischarges = 0;

                    int.TryParse(month.Key, out var intMth);
                    // With no saved range (null or empty) every quarter starts out selected.
                    // Otherwise a quarter is selected only when a saved range has the same year
                    // and lists that quarter; for example, a saved entry for year Y with
                    // QuarterIDs [1, 3] selects quarters 1 and 3 of Y.
                    var selected = curDateRange == null || curDateRange.Count == 0 || (curDateRange != null && curDateRange.Any(r => r.YearID == yearInt && r.QuarterIDs.Contains(intMth)));
                    if (jObjList.Count > 1)
                    {
                        // In the many-file case the discharge count is the size of the merged set,
                        // so duplicates shared between modules are not counted twice.
                        yearTotal += ((HashSet<string>)month.Value).Count;
                        numOfDischarges = ((HashSet<string>)month.Value).Count;
                    }
                    else
                    {
                        yearTotal += (int)month.Value;
                        numOfDischarges = (int)month.Value;
                    }

                    reportYear.Quarters.Add(new Quarter
                    {
                        quarterId = intMth,
                        quarter = $"Quarter {month.Key} ( {numOfDischarges} discharges)",
                        selected = selected
                    });
                }
                // The name is rebuilt here with the year's total, which is the sum of the quarter
                // counts added above.
                reportYear.Name = $"Discharges from {year.Key} ({yearTotal} discharges)";

                quarterReport.Years.Add(reportYear);
            }

            return quarterReport;
        }

        /// <summary>
        /// Empty by default; subclasses override it to adjust a year entry built by GetQuarters.
        /// </summary>
        internal virtual void CustomizeReportByTarget(Dictionary<string, Dictionary<string, object>>.KeyCollection years, KeyValuePair<string, Dictionary<string, object>> year, Year reportYear)
        {
            //only be extended
        }

        /// <summary>
        /// Saves the quarter choices posted from the picker, in the shape GetQuarters returns
        /// (Years, each with Quarters carrying a selected flag). Returns false when the target has
        /// no selection or any step throws.
        /// </summary>
        public bool SetQuarters(dynamic quarterReport)
        {
            try
            {
                var controller = GetControllerByTarget();
                var reportSelectionTarget = controller.ReportSelection.GetTargetReportSelection(GetReportTarget());
                if (reportSelectionTarget == null) return false;

                // If nothing at all is selected, or no data was sent, the saved range is set to
                // null below. GetQuarters then shows every quarter as selected again.
                if (quarterReport != null && ((IEnumerable)quarterReport["Years"]).Cast<dynamic>().Any(year => ((IEnumerable)year["Quarters"]).Cast<dynamic>().Any(q => (bool)q.selected)))
                {
                    var dateRanges = new List<SelectedDateRange>();
                    foreach (var y in quarterReport["Years"])
                    {
                        List<Quarter> quarters = y["Quarters"].ToObject<List<Quarter>>();
                        // Only years with at least one selected quarter get a range entry, so a
                        // year with every quarter cleared is left out of the saved range.
                        var selQuarter = quarters.Where(q => q.selected.Value).Select(q => Convert.ToInt32(q.quarterId)).ToList();
                        if (selQuarter.Count > 0)
                        {
                            dateRanges.Add(new SelectedDateRange
                            {
                                YearID = y["YearID"],
                                QuarterIDs = selQuarter
                            });
                        }
                    }
                    reportSelectionTarget.SelectedDataRange = dateRanges;
                }
                else
                {
                    reportSelectionTarget.SelectedDataRange = null;
                }

                _qiOptionsRepository.SaveFileLevel(_versionControlName, JsonConvert.SerializeObject(controller), Global);
                return true;
            }
            catch (Exception ex)
            {
                Logger.ShowError($"Error setting report quarter: {ex.Message}", Global);
                _telemetryLogger.LogErrorTelemetry(ex);
                return false;
            }
        }

        /// <summary>
        /// Lists every stratifier offered by the target's modules along with a message about how
        /// many distinct values each has in the data. It also returns the labels of the stratifiers
        /// saved for this target, dropping saved IDs that are no longer offered.
        /// </summary>
        public ReportStratifiers GetStratifiers()
        {
            var reportStratifier = new ReportStratifiers();
            var stratifierList = new List<Stratifier>();
            var controller = GetControllerByTarget();
            List<string> moduleList = GetModulesByTarget(controller);

            foreach (var module in moduleList)
            {
                // ReadStratifierList returns null for a module with no stratifiers, which is
                // treated as an empty list.
                stratifierList.AddRange(ReadStratifierList(module) ?? new List<Stratifier>());
            }

            var strataData = ReadStratifierData(controller);

            foreach (var stratifier in stratifierList)
            {
                // Every listed stratifier is enabled. The message includes a count only when the
                // stratifier's ID is a key in the strata-data file; Count() there is the number of
                // child tokens under that key.
                stratifier._enable = true;
                if (strataData.ContainsKey(stratifier._stratifierID))
                    stratifier._msg = $"Stratifier {stratifier._label} has {strataData[stratifier._stratifierID].Count()} distinct values in your data";
                else
                    stratifier._msg = $"Stratifier {stratifier._label} ";
            }


            //versionController read selectedStratifiers
            var selectedStrats = new List<string>();
            // The saved controller is read from the repository rather than from
            // GetControllerByTarget; when nothing is saved, the selected list stays empty.
            if (_versionController != null)
            {
                var versionCon = JsonConvert.DeserializeObject<VersionController>(_versionController);
                selectedStrats = GetSelectedStratsByTarget(versionCon);
            }
            // Saved IDs not offered by any current module are dropped; for example, saved IDs [A,
            // B] with only A available leave [A].
            if (selectedStrats != null && selectedStrats.Count > 0)
                selectedStrats = selectedStrats.Where(s => stratifierList.Any(l => l._stratifierID == s)).Select(s => s).ToList();

            reportStratifier.Stratifiers = new Stratifiers
            {
                AvailableStratifiers = stratifierList,
                SelectedStratifiers = selectedStrats == null ? new List<string>() : GetStratifierLabelsByIDs(selectedStrats, stratifierList)
            };
            return reportStratifier;
        }

        /// <summary>
        /// Returns the module's stratifiers deserialized from the report service's JSON, or null
        /// when the service returns null or an empty string.
        /// </summary>
        public List<Stratifier> ReadStratifierList(string module)
        {
            var stratificationList = _reportService.GetStratifiers(module);
            if (string.IsNullOrEmpty(stratificationList)) return null;
            return JsonConvert.DeserializeObject<List<Stratifier>>(stratificationList);
        }

        /// <summary>
        /// Saves the chosen stratifiers, which arrive as labels and are stored as IDs through
        /// GetStratifierIDsByLabels. Labels that match no offered stratifier are dropped. Returns
        /// false when any step throws.
        /// </summary>
        public bool SetStratifiers(List<string> selectedStratifiers)
        {
            try
            {
                var controller = GetControllerByTarget();
                var reportSelectionTarget = controller.ReportSelection.GetTargetReportSelection(GetReportTarget());
                List<string> moduleList = GetModulesByTarget(controller);
                var stratifierList = new List<Stratifier>();
                foreach (var module in moduleList)
                {
                    stratifierList.AddRange(ReadStratifierList(module));
                }
                reportSelectionTarget.SelectedStratifierIDs = GetStratifierIDsByLabels(selectedStratifiers, stratifierList);
                _qiOptionsRepository.SaveFileLevel(_versionControlName, JsonConvert.SerializeObject(controller), Global);
                return true;
            }
            catch (Exception ex)
            {
                Logger.ShowError($"Error setting report stratifier: {ex.Message}", Global);
                _telemetryLogger.LogErrorTelemetry(ex);
                return false;
            }
        }

        /// <summary>
        /// Returns the saved report option for the target, or a default option set when none is
        /// saved. The COVID, PRDAY and MDC flags are then set from the file-level repository
        /// values, and the title is set to the current time.
        /// </summary>
        public ReportOption GetReportOption()
        {
            var flags = _sessionconfig.DefaultGeneratorFlags(_sessionconfig.GetConfigValue("Current Data Version"));
            int covidFlag = flags["CovidFlag"];
            int prdayFlag = flags["PRDAYFlag"];
            bool mdcFlag = flags["MDCFlag"] == 1;

            var option = new ReportOption();
            var controller = GetControllerByTarget();
            // Any saved option replaces the freshly created one, so the defaults below apply only
            // when the target has never saved options.
            option = controller.ReportSelection.GetTargetReportSelection(GetReportTarget()).ReportOption;
            covidFlag = controller.Generated.CovidFlag;
            mdcFlag = controller.Generated.MDCFlag;
            prdayFlag = controller.Generated.PRDAYFlag;
            if (option == null)
            {
                option = new ReportOption
                {
                    CI_90 = false,
                    CI_95 = true,
                    CalcRiskAdjustPovcat = false,
                    CalculateTotals = true,
                    CellSuppression = false,
                    Decimals = "6",
                    ExpectedRates = false,
                    ExportTitle = true,
                    IncludeIndicatorName = false,
                    IndicatorsInColumns = false,
                    IndicatorsInRows = true,
                    NumCellsToSuppress = "20",
                    OE_Ratio = false,
                    ObservedRates = true,
                    RatesPer = "100",
                    RatesRaw = true,
                    RatesScaled = false,
                    RefPopRate = false,
                    ReportConfidenceInterval = false,
                    RiskAdjustedRates = false,
                    ShowFIPSCode = true,
                    ShowFIPSName = false,
                    SmoothedRates = false,
                    Title = "Report from " + DateTime.Now.ToString("MM/dd/yyyy hh:mm:ss tt"),
                    UseCountyPopOnly = true,
                    UseTotalPop = false,
                    cbxUsePOA = false,
                    cbxUsePOAEnabled = false,
                    CalcRiskAdjustOERefPop = true
                };
            }

            // int.TryParse sets its out value to 0 on failure, so a missing or non-numeric
            // repository value leaves CovidFlag and PRDAYFlag at 0. The values taken from the
            // defaults and the controller above are overwritten here.
            int.TryParse(_qiOptionsRepository.GetByNameFileLevel("CovidFlag", Global)?.Value, out covidFlag);
            option.CovidFlag = covidFlag;
            int.TryParse(_qiOptionsRepository.GetByNameFileLevel("PRDAYFlag", Global)?.Value, out prdayFlag);
            option.PRDAYFlag = prdayFlag;
            // The MDC flag is read as text "true" or "false"; anything else, including a missing
            // value, results in false.
            if (!bool.TryParse(_qiOptionsRepository.GetByNameFileLevel("MDCFlag", Global)?.Value, out mdcFlag))
            {
                mdcFlag = false;
            }
            option.MDCFlag = mdcFlag;

            // The title is always replaced with a new timestamp (12-hour clock with AM/PM), even
            // when an option with its own title was saved.
            option.Title = "Report from " + DateTime.Now.ToString("MM/dd/yyyy hh:mm:ss tt");
            return option;
        }
        /// <summary>
        /// Stores the option on the target's selection after the target hook has had a chance to
        /// adjust it. When the target has no selection, nothing is saved but true is still
        /// returned; false comes only from an exception.
        /// </summary>
        public bool SetReportOption(ReportOption option)
        {
            try
            {
                var controller = GetControllerByTarget();
                var reportSelectionTarget = controller.ReportSelection.GetTargetReportSelection(GetReportTarget());
                if (reportSelectionTarget != null)
                {
                    CustomizeReportOptionByTarget(option, reportSelectionTarget);
                    reportSelectionTarget.ReportOption = option;
                    _qiOptionsRepository.SaveFileLevel(_versionControlName, JsonConvert.SerializeObject(controller), Global);
                }
                return true;
            }
            catch (Exception ex)
            {
                Logger.ShowError($"Error setting report option: {ex.Message}", Global);
                _telemetryLogger.LogErrorTelemetry(ex);
                return false;
            }
        }

        /// <summary>
        /// Empty by default; subclasses override it to change an option, or the target's selection,
        /// before the option is saved.
        /// </summary>
        internal virtual void CustomizeReportOptionByTarget(ReportOption option, TargetReportSelection reportSelectionTarget)
        {
            //only be extended
        }

        /// <summary>
        /// Maps stratifier labels to IDs. When two stratifiers share a label, the first one in the
        /// list decides the ID. Unknown labels are skipped and repeated IDs are kept once, in the
        /// order of the labels given; for example, labels [L2, L1, L2] give [id2, id1].
        /// </summary>
        private List<string> GetStratifierIDsByLabels(List<string> stratifierList, List<Stratifier> list)
        {
            var label_IDDict = new Dictionary<string, string>();
            var StratifierIDs = new List<string>();
            foreach (var item in list)
            {
                if (!label_IDDict.ContainsKey(item._label))
                    label_IDDict.Add(item._label, item._stratifierID);
            }
            foreach (var strat in stratifierList)
            {
                if (label_IDDict.ContainsKey(strat))
                {
                    if (!StratifierIDs.Contains(label_IDDict[strat]))
                    {
                        StratifierIDs.Add(label_IDDict[strat]);
                    }
                }
            }
            return StratifierIDs;
        }

        /// <summary>
        /// The reverse lookup, from IDs to labels, with the same first-wins and de-duplicating
        /// rules. It produces labels only for the Provider and Area targets; any other target gets
        /// an empty list.
        /// </summary>
        private List<string> GetStratifierLabelsByIDs(List<string> stratifierList, List<Stratifier> list)
        {
            var ID_LabelDict = new Dictionary<string, string>();
            var StratifierLabels = new List<string>();
            var target = GetReportTarget();
            if (target == Target.Provider || target == Target.Area)
            {
                foreach (var item in list)
                {
                    if (!ID_LabelDict.ContainsKey(item._stratifierID))
                        ID_LabelDict.Add(item._stratifierID, item._label);
                }
                foreach (var strat in stratifierList)
                {
                    if (ID_LabelDict.ContainsKey(strat))
                    {
                        if (!StratifierLabels.Contains(ID_LabelDict[strat]))
                        {
                            StratifierLabels.Add(ID_LabelDict[strat]);
                        }
                    }
                }
            }

            return StratifierLabels;
        }

        /// <summary>
        /// Builds one page of the report. It reads the saved controller, or a default one made from
        /// the generator flags when none is saved, and fills the header fields. It loads the
        /// target's generated CSV into a table, applies the optional filter and lays out the data
        /// by columns and/or rows. A rowsPerPage of 0 or less returns every row as a single page.
        /// </summary>
        public ReportView GetReportView(int currentPage, int rowsPerPage, ReportFilter? reportFilter = null)
        {
            var controller = _versionController == null ? VersionController.Init(_sessionconfig.DefaultGeneratorFlags(_dataVersion)) : JsonConvert.DeserializeObject<VersionController>(_versionController);
            var targetOutPutFolderPath = GetOutputFolderByTarget(controller);
            var report = new ReportView();
            var reportDataTb = new DataTable();
            List<string> selectedStrats = GetSelectedStratsByTarget(controller);
            var option = GetReportOptionByTarget(controller);
            Dictionary<string, string> selectedIndModules = GetIndicatorModuleByTarget(controller);
            Dictionary<string, ReportVariable> columnLabelDict = GetColumnsLabelsByTarget();
            var dataFolderpath = _sessionconfig.GeneratorDataFolderPath.FirstOrDefault();
            List<Stratifier>? stratifierList = new List<Stratifier>();
            foreach (var module in selectedIndModules.Values.Distinct())
            {
                stratifierList.AddRange(ReadStratifierList(module) ?? new List<Stratifier>());
            }

            // A title of "<auto>", which is what CreateTemplate stores in recorded options, is
            // replaced by a new timestamp each time the report is built.
            report.ReportTitle = !option.Title.Equals("<auto>") ? option.Title :
                "Report from " + DateTime.Now.ToString("MM/dd/yyyy hh:mm:ss tt");
            report.SourceData = Path.GetFileName(_sessionconfig.GetConfigValue("InputFile"));
            report.DateCreated = DateTime.Now.ToString("MM/dd/yyyy hh:mm:ss tt");
            // RatesRaw shows rates per single case; otherwise the scale text comes from RatesPer,
            // for example "100 cases".
            report.RatePer = option.RatesRaw ? " case" : $"{option.RatesPer} cases";
            report.RowsPerPage = rowsPerPage;
            report.CurrenPage = currentPage;
            report.NumberOfPages = 1;
            report.Columns = new List<string>();
            report.ExportTitle = option.ExportTitle;

            var flags = _sessionconfig.DefaultGeneratorFlags(_sessionconfig.GetConfigValue("Current Data Version"));
            int covidFlag = flags["CovidFlag"];


            // Data versions before the threshold year use the COVID flag saved with the generated
            // output. Later versions pass -1, which GetCovidFlagText turns into that version's
            // text.
            if (Global.GetCurrentDataVersionYear(_sessionconfig) < 2024)
                covidFlag = controller.Generated.CovidFlag;
            else covidFlag = -1;

            report.CovidFlag = GenerateIndicators.GetCovidFlagText(covidFlag);
            report.MDCFlag = GenerateIndicators.GetMDCFlagText(option.MDCFlag);
            report.PRDayFlag = GenerateIndicators.GetPRDAYFlagText(option.PRDAYFlag);
            report.Referencepopulation = option.CalcRiskAdjustOERefPop ? "Yes" : "No";
            report.Population = ReportOption.GetPopulationText(option.UseCountyPopOnly);
            report.SES = option.CalcRiskAdjustPovcat ? "Yes" : "No";
            ReportMessage reportMessage = GetReportMessageByTarget(selectedStrats.ToList(), option, selectedIndModules);

            report.StratificationMessage = reportMessage.StratificationMessage;

            report.SupressCompositeMessage = reportMessage.SupressCompositeMessage;

            var selectedStratNames = new List<string>();
            // Keeps the order of the saved IDs, so the header lists stratifiers in the order they
            // were selected.
            foreach (var strat in selectedStrats)
            {
                // A saved stratifier ID no longer offered by the selected modules is not named.
                var stratifier = stratifierList.FirstOrDefault(x => x._stratifierID == strat);
                if (stratifier != null)
                    selectedStratNames.Add(stratifier._label);
            }
            report.Stratifications = string.Join(", ", selectedStratNames);

            var reportDataFile = GetFileNameByTarget();
            // The file name comes from the target hook and is resolved against that target's
            // output folder; a missing file throws here, and GetReportView does not catch it.
            using (var reader = new StreamReader(SessionConfig.PathCombine(targetOutPutFolderPath, reportDataFile)))
            using (var csv = new CsvReader(reader))
            {
                using (var dataReader = new CsvDataReader(csv))
                {
                    reportDataTb.Load(dataReader);
                }
            }
            string indicatorFilter = string.Empty;
            // A filter whose Type is "none" is the same as no filter. An indicator filter also
            // returns the indicator number, which is used below to narrow the row view.
            if (reportFilter != null && !reportFilter.Type.Equals("none"))
            {
                (reportDataTb, indicatorFilter) = FilterReportDataTable(reportDataTb, reportFilter, selectedStrats, columnLabelDict, selectedIndModules);
            }

            var countyNameList = new Dictionary<string, Dictionary<string, string>>();
            if (option.ShowFIPSName)
            {
                foreach (var module in selectedIndModules.Values.Distinct())
                {
                    // When several modules are selected, each call replaces the previous result,
                    // so the county names from the last module are the ones passed on.
                    countyNameList = _reportService.GetCountyNames(module);
                }
            }

            // Both layouts can run when both options are true. The row view then rebuilds Columns,
            // TableStyle and Data, so its output replaces the column view.
            if (option.IndicatorsInColumns)
            {
                report = GetReportColumnView(report, reportDataTb, option, selectedStrats, columnLabelDict, reportFilter, countyNameList, selectedIndModules);
            }
            if (option.IndicatorsInRows)
            {
                var indDict = GetIndDictFun();
                var removedInds = new List<string>();
                if (!string.IsNullOrEmpty(indicatorFilter))
                {
                    // Keeps only indicator keys ending with the filtered number, so the row view
                    // renders just the filtered indicator; for example, a filter "07" keeps
                    // "XY07".
                    selectedIndModules = selectedIndModules.Where(x => x.Key.EndsWith(indicatorFilter)).ToDictionary(x => x.Key, x => x.Value);
                }
                report = GetReportRowView(report, reportDataTb, option, selectedStrats, indDict, columnLabelDict, reportFilter, countyNameList, selectedIndModules);
            }

            if (rowsPerPage > 0)
            {
                // Ceiling division; for example, 45 rows at 20 per page gives 2 full pages plus a
                // remainder, so 3 pages. Page 3 then skips 40 rows and takes the last 5.
                report.NumberOfPages = report.Data.Count % rowsPerPage > 0 ? report.Data.Count / rowsPerPage + 1
                                                                            : report.Data.Count / rowsPerPage;
                report.Data = report.Data.Skip((currentPage - 1) * rowsPerPage).Take(rowsPerPage).ToList();
            }
            else
            {
                report.NumberOfPages = 1;
            }


            return report;
        }

        /// <summary>
        /// Narrows the report table for a report filter. It first works out the measure prefixes in
        /// use, two or four characters long, then passes the table to the target hook. For an
        /// indicator filter, only the stratifier columns and the columns for that indicator are
        /// kept, and empty columns are added for measures the table lacks. Returns the table and
        /// the indicator number, which is empty when the filter does not involve an indicator.
        /// </summary>
        public (DataTable, string) FilterReportDataTable(DataTable reportDataTb, ReportFilter reportFilter, List<string> selectedStrats, Dictionary<string, ReportVariable> columnLabelDict, Dictionary<string, string> selectedIndModules)
        {
            DataTable dataTableFiltered = reportDataTb;
            var indicatorFilter = string.Empty;
            //identify stratifiers and indicator measure columns
            List<string> columns =
                    reportDataTb.Columns.Cast<DataColumn>().Where(c => !selectedStrats.Contains(c.ColumnName) && c.ColumnName.ToUpper().IndexOf("TYPE") < 0 && columnLabelDict.Any(d => d.Key == c.ColumnName.Substring(0, 2))).Select(c => c.ColumnName.Substring(0, 2)).Select(x => x).
                                            GroupBy(x => x).Select(grp => grp.First()).ToList();

            // Measure codes are matched by a column name's first two characters, and also by its
            // first four when the label dictionary has four-character keys; the results are
            // combined into one distinct list.
            var columnLabelDict4Key = columnLabelDict.Where(a => a.Key.Length == 4);
            List<string> columns4Key = new List<string>();
            if (columnLabelDict4Key.Count() > 0)
            {
                columns4Key = reportDataTb.Columns.Cast<DataColumn>().Where(c => !selectedStrats.Contains(c.ColumnName) && c.ColumnName.ToUpper().IndexOf("TYPE") < 0 && columnLabelDict4Key.Any(d => d.Key == c.ColumnName.Substring(0, 4))).Select(c => c.ColumnName.Substring(0, 4)).Select(x => x).
                                            GroupBy(x => x).Select(grp => grp.First()).ToList();
                columns.AddRange(columns4Key);
            }

            // The target hook runs for every filter type, before the indicator-specific narrowing
            // below.
            dataTableFiltered = GetResultByTarget(reportFilter, dataTableFiltered);

            var reportColumns = selectedStrats.ToList();
            if (reportFilter.Type.Contains("indicator"))
            {
                indicatorFilter = reportFilter.IndicatorNumber;

                // Indicator columns are found by suffix; for example, a filter "07" keeps "PA" +
                // "XY07" and every other column ending in "07".
                reportColumns.AddRange(dataTableFiltered.Columns.Cast<DataColumn>().Where(c => c.ColumnName.EndsWith(reportFilter.IndicatorNumber)).Select(c => c.ColumnName).ToList());
                // DataView.ToTable with distinct=false builds a new table with only the listed
                // columns, in that order, keeping every row.
                dataTableFiltered = new DataView(dataTableFiltered).ToTable(false, reportColumns.ToArray());

                foreach (var reportIndicatorMeasure in columns)
                {
                    // A measure with no column for this indicator gets an empty string column, so
                    // the row view finds every expected measure column.
                    if (!reportColumns.Any(sc => sc.StartsWith(reportIndicatorMeasure)))
                    {
                        // The indicator key is found by suffix among the selected indicators, and
                        // the new column is named measure prefix plus that key, the same naming
                        // the report CSV uses.
                        string indModule = selectedIndModules.Keys.SingleOrDefault(x => x.EndsWith(reportFilter.IndicatorNumber));
                        if (!string.IsNullOrEmpty(indModule))
                        {
                            string missingCol = string.Format(reportIndicatorMeasure + indModule);
                            dataTableFiltered.Columns.Add(new DataColumn(missingCol));
                            dataTableFiltered.Columns[missingCol].DefaultValue = "";
                        }
                    }
                }
            }

            return (dataTableFiltered, indicatorFilter);
        }

        /// <summary>
        /// Reads a headerless three-column CSV of state name, FIPS code and short name, trimming
        /// each field. If reading fails, the error is logged and the rows read so far are returned.
        /// </summary>
        public List<StateFips> ReadStateFipsCSV(string absolutePath)
        {
            List<StateFips> stateFips = new List<StateFips>();
            try
            {
                using (TextReader reader = File.OpenText(absolutePath))
                {
                    var csvReader = new CsvReader(reader);
                    csvReader.Configuration.HasHeaderRecord = false;
                    while (csvReader.Read())
                    {
                        stateFips.Add(new StateFips
                        {
                            stateFullName = csvReader.GetField<string>(0).Trim(),
                            statefips = csvReader.GetField<string>(1).Trim(),
                            stateShortName = csvReader.GetField<string>(2).Trim(),
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.ShowError($"Error reading state fips csv: {ex.Message}", Global);
                _telemetryLogger.LogErrorTelemetry(ex);
            }

            return stateFips;
        }

        /// <summary>
        /// CSV field quoting: a value with a comma, double quote, CR or LF is wrapped in quotes
        /// with inner quotes doubled; for example, a,"b" becomes "a,""b""". Null becomes an empty
        /// field.
        /// </summary>
        internal static string EscapeCsvValue(string value)
        {
            if (value == null) return "";
            if (value.Contains(',') || value.Contains('"') || value.Contains('\r') || value.Contains('\n'))
                return "\"" + value.Replace("\"", "\"\"") + "\"";
            return value;
        }

        /// <summary>
        /// Joins values with commas, quoting header texts and data values that contain commas,
        /// quotes or line breaks. Header lines are written as given.
        /// </summary>
        public object ExportReportViewCSV(string fileName, List<string> HeaderLines, List<string> HeaderTextList, List<List<string>> Data)
        {
            var csv = new StringBuilder();
            // ✅ begin generate header
            foreach (string s in HeaderLines)
                csv.AppendLine(s);

            if (HeaderTextList.Count > 0)
            {
                var line = string.Join(",", HeaderTextList.Select(EscapeCsvValue));
                csv.AppendLine(line);
            }
            // ✅ end generate header
            // ✅ begin generate CSV 
            foreach (var rowValues in Data)
            {
                // Rows with fewer than four values are dropped here; ExportReportView applies the
                // same rule before calling this method.
                if (rowValues.Count < 4)
                    continue; // skip empty or incomplete rows

                // ✅ Create a cleaned-up list for exporting (to avoid modifying the original `rowValues`)
                var exportValues = new List<string>();

                // ✅ Replace null values with empty strings in the export list only
                for (var i = 0; i < rowValues.Count; i++)
                {
                    exportValues.Add(EscapeCsvValue(rowValues[i] == null ? "" :
                                     rowValues[i].Equals(string.Empty) ? "" : rowValues[i]));
                }

                // ✅ Now create the CSV line using the updated export values
                var newLine = string.Join(",", exportValues);
                csv.AppendLine(newLine);
            }
            // ✅ end generate CSV 
            // ✅ begin save file CSV 
            try
            {
                if (!System.IO.File.Exists(fileName))
                {
                    // create a new file
                    using (File.Create(fileName)) { }
                }

                // write to a file
                File.WriteAllText(fileName, csv.ToString());
                // Returns an anonymous success object instead of throwing; an I/O failure comes
                // back as success false together with the exception message.
                return new { success = true };
            }
            catch (Exception ex)
            {
                return new { success = false, message = ex.Message };
            }
            // ✅ end save file CSV 
        }

        /// <summary>
        /// Writes one worksheet named "Sheet1". Each header line goes into its own row in column A,
        /// followed by a row of column titles and then one row per data list, with every cell
        /// stored as a string. Header rows are merged across the columns computed below. Exceptions
        /// are not caught here and reach ExportReportView's handler.
        /// </summary>
        public object ExportReportViewXlsx(string fileName, List<string> HeaderLines, List<string> HeaderTextList, List<List<string>> Data)
        {
            using (SpreadsheetDocument spreadsheetDocument = SpreadsheetDocument.Create(fileName, SpreadsheetDocumentType.Workbook))
            {
                spreadsheetDocument.AddWorkbookPart();
                spreadsheetDocument.WorkbookPart.Workbook = new DocumentFormat.OpenXml.Spreadsheet.Workbook();
                DocumentFormat.OpenXml.Spreadsheet.DefinedNames definedNames1 = new DocumentFormat.OpenXml.Spreadsheet.DefinedNames();

                spreadsheetDocument.WorkbookPart.Workbook.Append(new DocumentFormat.OpenXml.OpenXmlElement[]
                {
                    new DocumentFormat.OpenXml.Spreadsheet.BookViews(new DocumentFormat.OpenXml.Spreadsheet.WorkbookView()),
                });
                // The styles part gets the fixed relationship ID "rId3", and its content is filled
                // in by ExcelHelpers.
                WorkbookStylesPart workbookStylesPart = spreadsheetDocument.WorkbookPart.AddNewPart<WorkbookStylesPart>("rId3");
                ExcelHelpers.GenerateWorkbookStylesPartContentNew(workbookStylesPart);

                DocumentFormat.OpenXml.Spreadsheet.Worksheet worksheet1 = new DocumentFormat.OpenXml.Spreadsheet.Worksheet();
                DocumentFormat.OpenXml.Spreadsheet.Columns columns = new DocumentFormat.OpenXml.Spreadsheet.Columns();
                // Fixed widths for the first six columns; other columns keep the default width.
                columns.Append(new DocumentFormat.OpenXml.OpenXmlElement[]
                {
                    new DocumentFormat.OpenXml.Spreadsheet.Column() { Min = 1U, Max = 3U, Width = 20D, CustomWidth = true },
                    new DocumentFormat.OpenXml.Spreadsheet.Column() { Min = 4U, Max = 4U, Width = 40D, CustomWidth = true },
                    new DocumentFormat.OpenXml.Spreadsheet.Column() { Min = 5U, Max = 5U, Width = 60D, CustomWidth = true },
                    new DocumentFormat.OpenXml.Spreadsheet.Column() { Min = 6U, Max = 6U, Width = 20D, CustomWidth = true }
                });

                worksheet1.Append(new DocumentFormat.OpenXml.OpenXmlElement[]
                {
                    columns
                });

                DocumentFormat.OpenXml.Spreadsheet.Sheets sheets = spreadsheetDocument.WorkbookPart.Workbook.AppendChild(new DocumentFormat.OpenXml.Spreadsheet.Sheets());

                WorksheetPart worksheetPart = spreadsheetDocument.WorkbookPart.AddNewPart<WorksheetPart>();

                DocumentFormat.OpenXml.Spreadsheet.SheetData sheetData = new DocumentFormat.OpenXml.Spreadsheet.SheetData();

                // ✅ begin generate header
                for (int i = 0; i < HeaderLines.Count; i++)
                {
                    int rowNum = i + 1;
                    DocumentFormat.OpenXml.Spreadsheet.Row row = new DocumentFormat.OpenXml.Spreadsheet.Row() { RowIndex = (uint)rowNum };
                    // Header cells carry an explicit row index and A-column reference. The title
                    // row and the data rows below get neither, which leaves their placement to
                    // spreadsheet readers, based on the order of rows and cells.
                    DocumentFormat.OpenXml.Spreadsheet.Cell cell = new DocumentFormat.OpenXml.Spreadsheet.Cell() { CellReference = $"A{rowNum}", DataType = DocumentFormat.OpenXml.Spreadsheet.CellValues.String, CellValue = new DocumentFormat.OpenXml.Spreadsheet.CellValue(HeaderLines[i]) };
                    row.AppendChild(cell);
                    sheetData.AppendChild(row);
                }
                // ✅ end generate header

                int rowIndex = HeaderLines.Count + 1;
                DocumentFormat.OpenXml.Spreadsheet.Row rowHeader = new DocumentFormat.OpenXml.Spreadsheet.Row() { RowIndex = (uint)rowIndex };
                foreach (string text in HeaderTextList)
                {

                    DocumentFormat.OpenXml.Spreadsheet.Cell cell = new DocumentFormat.OpenXml.Spreadsheet.Cell()
                    {
                        DataType = DocumentFormat.OpenXml.Spreadsheet.CellValues.String,
                        CellValue = new DocumentFormat.OpenXml.Spreadsheet.CellValue(text)
                    };
                    rowHeader.Append(new DocumentFormat.OpenXml.OpenXmlElement[]
                    {
                        cell
                    });
                }

                sheetData.AppendChild(rowHeader);

                // ✅ begin generate data rows
                rowIndex = rowIndex + 1;
                foreach (var rowValues in Data)
                {
                    DocumentFormat.OpenXml.Spreadsheet.Row row = new DocumentFormat.OpenXml.Spreadsheet.Row();
                    foreach (var cellValue in rowValues)
                    {

                        DocumentFormat.OpenXml.Spreadsheet.Cell cell = new DocumentFormat.OpenXml.Spreadsheet.Cell()
                        {
                            DataType = DocumentFormat.OpenXml.Spreadsheet.CellValues.String,
                            CellValue = new DocumentFormat.OpenXml.Spreadsheet.CellValue(cellValue)
                        };
                        row.Append(new DocumentFormat.OpenXml.OpenXmlElement[]
                        {
                            cell
                        });
                    }
                    sheetData.AppendChild(row);
                    rowIndex = rowIndex + 1;
                }

                // ✅ end generate data rows
                DocumentFormat.OpenXml.Spreadsheet.Worksheet worksheet = worksheet1;
                worksheet.Append(new DocumentFormat.OpenXml.OpenXmlElement[]
                {
                    sheetData
                });
                var ignoredErrors = new DocumentFormat.OpenXml.Spreadsheet.IgnoredErrors();
                // Turns off the "number stored as text" warning for columns A to Z, since every
                // value is written as a string.
                ignoredErrors.AppendChild(new DocumentFormat.OpenXml.Spreadsheet.IgnoredError()
                {
                    NumberStoredAsText = true,
                    SequenceOfReferences = new ListValue<StringValue>() { InnerText = "A:Z" } // or specify the range you want to ignore, e.g., "A1:G10"
                });
                worksheet1.Append(new DocumentFormat.OpenXml.OpenXmlElement[]
                {
                    ignoredErrors
                });
                worksheetPart.Worksheet = worksheet1;

                DocumentFormat.OpenXml.Spreadsheet.MergeCells mergeCells1 = new DocumentFormat.OpenXml.Spreadsheet.MergeCells();

                // Each header row j is merged from A to the letter 65 + header count; for example,
                // 7 header lines merge A1:H1 through A7:H7. The end column follows the number of
                // header lines, not the width of the data.
                for (int j = 1; j < HeaderLines.Count + 1; j++)
                {
                    mergeCells1.Append(new DocumentFormat.OpenXml.OpenXmlElement[]
                    {
                        new DocumentFormat.OpenXml.Spreadsheet.MergeCell() { Reference = new StringValue($"A{j}:{(char)(65 + HeaderLines.Count)}{j}") }
                    });
                }

                // SpreadsheetML requires mergeCells to come after sheetData and before
                // ignoredErrors, so it is inserted right after sheetData instead of appended. It
                // is added only when there is at least one header line.
                if (mergeCells1.HasChildren)
                    worksheetPart.Worksheet.InsertAfter(mergeCells1, worksheetPart.Worksheet.Elements<DocumentFormat.OpenXml.Spreadsheet.SheetData>().First());


                var sheetHosp = new DocumentFormat.OpenXml.Spreadsheet.Sheet()
                {
                    Id = spreadsheetDocument.WorkbookPart.GetIdOfPart(spreadsheetDocument.WorkbookPart.WorksheetParts.First()),
                    SheetId = 1U,
                    Name = "Sheet1"
                };
                var sheet = sheetHosp;
                sheets.Append(new DocumentFormat.OpenXml.OpenXmlElement[]
                {
                    sheet
                });
                spreadsheetDocument.WorkbookPart.Workbook.Append(new DocumentFormat.OpenXml.OpenXmlElement[]
                {
                    definedNames1
                });

                spreadsheetDocument.WorkbookPart.Workbook.Save();
                return new { success = true };
            }
        }

        /// <summary>
        /// Exports the whole report, unpaged, to a rooted file path, choosing CSV or XLSX by file
        /// extension. Header lines are built only when ExportTitle is set, and column titles are
        /// written only when there are at least four table styles. Every outcome, including an
        /// exception, comes back as an anonymous success/message object.
        /// </summary>
        public object ExportReportView(string fileName, Target reportType)
        {
            try
            {
                if (!fileName.Equals("") && Path.IsPathRooted(fileName))
                {
                    // Page 0 with 0 rows per page takes the no-paging branch of GetReportView, so
                    // every row is exported.
                    var report = GetReportView(0, 0);
                    if (report != null && report.Data != null)
                    {
                        var HeaderLines = new List<string>();

                        if (report.ExportTitle)
                        {
                            HeaderLines.Add($"QUALITY INDICATORS VERSION: v{_sessionconfig.GetConfigValue("Current Data Version")}");
                            HeaderLines.Add($"Date Exported: {DateTime.Now.ToString("MM/dd/yyyy hh:mm:ss tt")}");
                            // Any target other than Provider is labelled as an area report.
                            HeaderLines.Add("" + (reportType == Target.Provider ? "Hospital Level Report" : "Area Level Report"));
                            HeaderLines.Add("");
                            HeaderLines.Add($"Reference population based O-E ratio: {report.Referencepopulation}.");
                            if (reportType == Target.Area)
                            {
                                HeaderLines.Add($"Socioeconomic status is used in area risk adjustment (SES): {report.SES}.");
                                HeaderLines.Add($"Population: {report.Population}");
                            }
                            else
                            {
                                if (Global.GetCurrentDataVersionYear(_sessionconfig) < 2024)
                                    HeaderLines.Add($"\"Treatment of COVID Diagnoses: {report.CovidFlag}.\"");
                                HeaderLines.Add($"Indicate MDC in discharge data: {report.MDCFlag}.");
                                HeaderLines.Add($"Indicate if data available regarding number of days: {report.PRDayFlag}.");
                            }
                            // The trailing "\n" inside the appended line adds an extra blank line
                            // after it in both export formats.
                            HeaderLines.Add($"Output stratification includes: {(string.IsNullOrWhiteSpace(report.Stratifications) ? "-None-" : report.Stratifications)}.\n");

                            HeaderLines.Add("");
                            if (!string.IsNullOrEmpty(report.StratificationMessage))
                            {
                                // Stratification message lines that contain commas are quoted for
                                // the same reason as above; the message is split on CRLF only.
                                var stratifications = report.StratificationMessage.Split("\r\n");
                                foreach (var line in stratifications)
                                {
                                    if (line.Contains(","))
                                    {
                                        HeaderLines.Add("\"" + line + "\"");
                                    }
                                    else
                                    {
                                        HeaderLines.Add((line ?? ""));
                                    }
                                }
                                HeaderLines.Add("");
                            }

                        }

                        var HeaderTextList = new List<string>();
                        if (report.TableStyle != null && report.TableStyle.Count >= 4)
                        {

                            for (int i = 0; i < report.TableStyle.Count; i++)
                            {
                                HeaderTextList.Add(report.TableStyle[i].HeaderText);
                            }
                        }

                        List<List<string>> Data = new List<List<string>>();
                        foreach (var rowValues in report.Data)
                        {
                            if (rowValues.Count < 4)
                                continue; // skip empty or incomplete rows

                            var exportValues = new List<string>();

                            for (int i = 0; i < rowValues.Count; i++)
                            {
                                exportValues.Add(rowValues[i] == null ? "" :
                                                 rowValues[i].Equals(string.Empty) ? "" : rowValues[i]);
                            }

                            Data.Add(exportValues);
                        }
                        var ext = Path.GetExtension(fileName);
                        
                        // The extension match is case-sensitive, so a name ending in ".CSV" or
                        // ".XLSX" is reported as unsupported.
                        switch (ext)
                        {
                            case ".csv":
                                return ExportReportViewCSV(fileName, HeaderLines, HeaderTextList, Data);
                            case ".xlsx":
                                return ExportReportViewXlsx(fileName, HeaderLines, HeaderTextList, Data);
                            default:
                                return new { success = false, message = "Unsupported file format." };
                        }

                    }
                    else
                    {
                        return new { success = false, message = "There are no data to be saved." };
                    }
                }
                else
                {
                    return new { success = false, message = "Please specify the file name/the directory which the Provider report will be exported to." };
                }
            }
            catch (Exception ex)
            {
                Logger.ShowError($"Error exporting report{ex.Message}", Global);
                _telemetryLogger.LogErrorTelemetry(ex);
                return new { success = false, message = ex.Message };
            }
        }

        /// <summary>
        /// Turns the recorded API calls for the target into a saved report template. It rejects an
        /// empty name, and it resets the recorded report title to "&lt;auto&gt;" so that a report
        /// built from the template gets a new timestamp.
        /// </summary>
        public dynamic CreateTemplate(Target targetReport, string fName, string fDesc, bool isOverwrite, JArray stratifiersList, string dataType, string userName, string userDir)
        {
            if (fName == "" || fName == null) return new { success = false, message = "The template name can't be empty. Please enter a name of your template." };

            // RecordApis only stores the keys "Area" and "Provider", so a target mapped to
            // "Patient" finds nothing recorded and gets the error below.
            string targetReportString = targetReport switch
            {
                Target.Area => "Area",
                Target.Provider => "Provider",
                _ => "Patient",
            };

            _recordApi = ResetReportTitile(targetReport, _recordApi);
            // A target with nothing recorded gets the error message below.
            if (!_recordApi.TryGetValue(targetReportString, out var recordedApis) || recordedApis == null || recordedApis.Count == 0)
            {
                return new { success = false, message = "System Error! No report setup is saved. Please go through the process and try again." };
            }

            string inputFile = _sessionconfig.GetConfigValue("InputFile");


            return RecordAPICalls.CreateReportTemplate(targetReportString, fName, fDesc, isOverwrite, stratifiersList, _recordApi[targetReportString], inputFile, dataType, userName, userDir);
        }

        /// <summary>
        /// Finds the first recorded call to the target's SetOptions URL (case-insensitive) and sets
        /// the Title in its "Options" object to "&lt;auto&gt;". The JObject is changed in place, so
        /// the change stays in _recordApi. Non-Area targets are treated as Provider here.
        /// </summary>
        private ConcurrentDictionary<string, List<ApiService>> ResetReportTitile(Target targetReport, ConcurrentDictionary<string, List<ApiService>> _tempapiservices)
        {
            string targetTypeString = targetReport == Target.Area ? "Area" : "Provider";

            string _apiurl_report = $"API/{targetTypeString}LevelReportService/SetOptions";

            if (!_tempapiservices.TryGetValue(targetTypeString, out var apiServices) || apiServices == null)
                return _tempapiservices;
            foreach (var item in apiServices)
            {
                if (item.apiurl.Equals(_apiurl_report, StringComparison.OrdinalIgnoreCase))
                {
                    JObject? _apiparam = item.apiparam;
                    JObject? optionJOBject = _apiparam["Options"].Value<JObject>();
                    if (optionJOBject != null) optionJOBject["Title"] = "<auto>";
                    break;
                }
            }
            return _tempapiservices;
        }
        /// <summary>
        /// Row layout: for each selected indicator, one row per data row, holding the indicator
        /// label, an optional name, the stratifier values and one cell per shown measure. A data
        /// row is kept only if some non-reference measure is above zero. When no row is kept for an
        /// indicator, or the table has no rows at all, a placeholder row from
        /// GetDataForMissingIndicator is added. Errors are logged and the partly built report is
        /// returned.
        /// </summary>
        private ReportView GetReportRowView(
            ReportView report,
            DataTable reportDataTb,
            ReportOption option,
            List<string> selectedStrats,
            Dictionary<string, string> indDict,
            Dictionary<string, ReportVariable> columnLabelDict,
            ReportFilter reportFilter,
            Dictionary<string, Dictionary<string, string>> countyNameList,
            Dictionary<string, string> selectedIndModules
            )
        {
            try
            {
                var stratifierList = new List<Stratifier>();
                var stratifierCodeList = new Dictionary<string, List<QIFormat>>();
                var modules = selectedIndModules.Values.Distinct();
                var selectedIndicators = selectedIndModules.Keys.ToList();
                // Stratifier lists are merged across modules, but each GetStratifierCodeList call
                // replaces stratifierCodeList, so the last module's result is the one used.
                foreach (var module in modules)
                {
                    stratifierList.AddRange(ReadStratifierList(module));
                    stratifierCodeList = GetStratifierCodeList(module, selectedStrats);
                }
                // Rows are sorted by the selected stratifiers, numerically where the values parse
                // as integers; the same order repeats for each indicator.
                var allDataRows = GetSortedAllDataRows(reportDataTb, selectedStrats);

                var columns =
                    reportDataTb.Columns.Cast<DataColumn>().Where(c => !selectedStrats.Contains(c.ColumnName) && c.ColumnName.ToUpper().IndexOf("TYPE") < 0 && columnLabelDict.Any(d => d.Key == c.ColumnName.Substring(0, 2))).Select(c => c.ColumnName.Substring(0, 2)).Select(x => x).
                                            GroupBy(x => x).Select(grp => grp.First()).ToList();

                // Handle measure codes that are four characters
                var columnLabelDict4Key = columnLabelDict.Where(a => a.Key.Length == 4);
                var columns4Key = new List<string>();
                if (columnLabelDict4Key.Count() > 0)
                {
                    columns4Key = reportDataTb.Columns.Cast<DataColumn>().Where(c => !selectedStrats.Contains(c.ColumnName) && c.ColumnName.ToUpper().IndexOf("TYPE") < 0 && columnLabelDict4Key.Any(d => d.Key == c.ColumnName.Substring(0, 4))).Select(c => c.ColumnName.Substring(0, 4)).Select(x => x).
                                                GroupBy(x => x).Select(grp => grp.First()).ToList();
                    columns.AddRange(columns4Key);
                }

                // The resulting column order is the extra columns, then the stratifiers, then the
                // measure prefixes; the target hook may then remove columns.
                report.Columns = selectedStrats.Concat(columns).ToList();
                var extraColumns = new List<string> { "Indicator" };
                // only add a special column when option is true
                if (option.IncludeIndicatorName) extraColumns.Add("Indicator's Name");
                report.Columns = extraColumns.Concat(report.Columns).ToList(); //this will move indicator column(s) in front
                FilterColumnsByTarget(report, option);

                // Dynamically generate TableStyle
                var definedStyles = JObject.FromObject(option);

                report.TableStyle = new List<TStyle>();
                foreach (var c in report.Columns)
                {
                    // A column is shown when it is a stratifier or an extra column, or when its
                    // label's optionKey is "always" or names an option property set to true.
                    // Columns without a label, and measures whose option is off, get no style and
                    // so no cells.
                    if (selectedStrats.Contains(c) ||
                        extraColumns.Contains(c) ||
                        (columnLabelDict.ContainsKey(c) &&
                         (columnLabelDict[c].optionKey == "always" ||
                           (definedStyles[columnLabelDict[c].optionKey] != null &&
                              definedStyles[columnLabelDict[c].optionKey].Value<bool>()))))
                    {
                        report.TableStyle.Add(new TStyle()
                        {
                            MappingName = columnLabelDict.ContainsKey(c) ? columnLabelDict[c].mappingName : c,
                            HeaderText = columnLabelDict.ContainsKey(c) ? columnLabelDict[c].label : (stratifierList.Any(s => s._stratifierID == c) ? stratifierList.FirstOrDefault(s => s._stratifierID == c)._label : c),
                            Precision = columnLabelDict.ContainsKey(c) ? (columnLabelDict[c].isRate ? option.Decimals : null) : null,
                            ColumnKey = c,
                            ColumnOrder = columnLabelDict.ContainsKey(c) ? columnLabelDict[c].sortOrder : 0
                        });
                    }
                }

                var reportWithIndicator = reportFilter == null || (reportFilter != null && reportFilter.Type.Equals("none"));

                // OrderBy is stable, so the stratifier and extra columns, which have order 0
                // unless they have a label, keep their order ahead of the sorted measure columns.
                report.TableStyle = report.TableStyle.OrderBy(s => s.ColumnOrder).Select(s => s).ToList();
                report.Data = new List<List<string>>();

                // Builds a format such as "{0:F6}" from Decimals, and applies it to every measure
                // cell.
                string formatString = "{0:F" + option.Decimals + "}";

                double supressCellThreshold = 0;
                // An unparsable NumCellsToSuppress leaves the threshold at 0, so a cell is
                // suppressed only when its count value is below zero.
                double.TryParse(option.NumCellsToSuppress, out supressCellThreshold);

                if (allDataRows.Count() > 0)
                {
                    Dictionary<string, double> referenceDict = new Dictionary<string, double>();
                    foreach (var currentIndicator in selectedIndicators)
                    {
                        var currentModule = selectedIndModules[currentIndicator];
                        string indicator = currentIndicator;
                        var noOfCounties = 0;
                        foreach (DataRow row in allDataRows)
                        {
                            var isColExist = false;
                            var renderRow = new List<string>();
                            foreach (var c in extraColumns)
                            {
                                switch (c)
                                {
                                    case var value when value.Equals("Indicator"):
                                        switch (currentModule)
                                        {
                                            case "PQE":
                                                // The indicator label gets "E" inserted after its
                                                // two-character prefix for the PQE module and "I"
                                                // for all others; for example, "XY07" is shown as
                                                // "XYE07" or "XYI07".
                                                renderRow.Add(indicator.Insert(2, "E"));
                                                break;
                                            case "PSI":
                                            default:
                                                renderRow.Add(indicator.Insert(2, "I"));
                                                break;
                                        }
                                        break;
                                    case var value when value.Equals("Indicator's Name"):
                                        if (indDict.ContainsKey(indicator))
                                            renderRow.Add(indDict[indicator]);
                                        break;
                                }
                            }

                            foreach (var s in selectedStrats)
                            {
                                renderRow.Add(GetStratifierValue(stratifierCodeList, row, s, countyNameList));
                            }

                            // The count that decides suppression is read from "PP" + indicator for
                            // the Provider target and from "TA" + indicator otherwise. When it is
                            // below the threshold, the whole row is suppressed for this indicator.
                            var cellSuppressValue = Target.Provider == GetReportTarget() ? "PP" + indicator : "TA" + indicator;
                            var suppressCell =
                                option.CellSuppression &&
                                cellSuppressValue != null &&
                                (Target.Provider == GetReportTarget()
                                    ? double.TryParse(row[cellSuppressValue].ToString(), out double rateProvider) && rateProvider < supressCellThreshold
                                    : double.TryParse(row[cellSuppressValue].ToString(), out double rateArea) && rateArea < supressCellThreshold);

                            foreach (var c in report.TableStyle.Where(t => !extraColumns.Contains(t.ColumnKey) && !selectedStrats.Contains(t.ColumnKey)).Select(t => t.ColumnKey))
                            {
                                // True when c is a prefix of "REFR", so a measure key "REFR"
                                // counts as the reference-rate column; reference values never make
                                // a row count as having data.
                                var isrefr = "REFR".StartsWith(c);
                                string col = c + indicator;
                                if (row.Table.Columns[col] != null)
                                {
                                    string cellValue = row[col].ToString();
                                    double.TryParse(cellValue, out double rateVal);
                                    if (!isColExist)
                                        isColExist = !isrefr && rateVal > 0;
                                    // In a suppressed row, only reference-rate and "PA" cells keep
                                    // their values; every other measure cell is shown as "*".
                                    cellValue = suppressCell
                                        ? ((isrefr || c.StartsWith("PA")) ? string.Format(formatString, cellValue) : "*")
                                        : string.Format(formatString, cellValue);
                                    renderRow.Add(cellValue);
                                }
                                else
                                {
                                    renderRow.Add("");
                                }
                            }

                            // Counts the rows kept for this indicator; when none are kept, the
                            // placeholder branch below adds one row with reference values.
                            if (isColExist)
                            {
                                report.Data.Add(renderRow);
                                noOfCounties++;
                            }
                        }

                        if (noOfCounties == 0)
                        {
                            var refPopDict = GetReferencePopulationList();
                            var missingRow = GetDataForMissingIndicator(currentModule, report, selectedStrats, indDict, extraColumns, refPopDict, currentIndicator);
                            report.Data.Add(missingRow);
                        }
                    }
                }
                else
                {
                    // No data rows at all: each selected indicator gets one placeholder row.
                    var refPopDict = GetReferencePopulationList();
                    foreach (var currentIndicator in selectedIndicators)
                    {
                        var currentModule = selectedIndModules[currentIndicator];
                        var renderRow = GetDataForMissingIndicator(currentModule, report, selectedStrats, indDict, extraColumns, refPopDict, currentIndicator);
                        report.Data.Add(renderRow);
                    }
                }

                report.RowsInReport = report.Data.Count;
                // From here on, Columns holds display mapping names in TableStyle order, no longer
                // the raw column keys used above.
                report.Columns = report.TableStyle.Select(t => t.MappingName).ToList();
            }
            catch (Exception ex)
            {
                Logger.ShowError($"Error in report row view: {ex.Message}", Global);
                _telemetryLogger.LogErrorTelemetry(ex);
            }

            return report;
        }

        /// <summary>
        /// Turns a row's stratifier cell into display text. HOSPID and M1AREA use the raw value.
        /// MAREA, M2AREA and M3AREA use the county name when a county map is loaded and has that
        /// code. Any other stratifier shows its code description, or the raw code when none
        /// matches.
        /// </summary>
        private static string GetStratifierValue(Dictionary<string, List<QIFormat>> stratifierCodeList, DataRow row, string strat, Dictionary<string, Dictionary<string, string>> countyNameList)
        {
            string columnValue = "";
            switch (strat)
            {
                case "HOSPID":
                    columnValue = row[strat].ToString();
                    break;
                case "MAREA":
                    columnValue = (countyNameList.Count > 0 && countyNameList["MAREA"].ContainsKey(row[strat].ToString())) ?
                                                        countyNameList["MAREA"][row[strat].ToString()] : row[strat].ToString();
                    break;
                case "M1AREA":
                    columnValue = row[strat].ToString();
                    break;
                case "M2AREA":
                    columnValue = (countyNameList.Count > 0 && countyNameList["M2AREA"].ContainsKey(row[strat].ToString())) ?
                                                        countyNameList["M2AREA"][row[strat].ToString()] : row[strat].ToString();
                    break;
                case "M3AREA":
                    columnValue = (countyNameList.Count > 0 && countyNameList["M3AREA"].ContainsKey(row[strat].ToString())) ?
                                                        countyNameList["M3AREA"][row[strat].ToString()] : row[strat].ToString();
                    break;
                default:
                    columnValue = row[strat].ToString();
                    // Falls back to the raw code if no code list was loaded for this stratifier.
                    var stratifierCode = stratifierCodeList.TryGetValue(strat, out var codes) ? codes?.FirstOrDefault(c => c.Code == columnValue) : null;
                    columnValue = stratifierCode != null ? stratifierCode.Description : columnValue;
                    break;
            }

            return columnValue;
        }

        /// <summary>
        /// Builds a placeholder row for an indicator with no data, in the layout of the row view.
        /// Stratifier cells are blank, the reference-rate column shows the indicator's reference
        /// population value to six decimals (or zero), the count columns TP, PP, TA and PA are
        /// blank, and every other measure shows "0.000000". When the name column is on but indDict
        /// lacks the indicator, no name cell is added, so the row has one fewer value.
        /// </summary>
        private static List<string> GetDataForMissingIndicator(string module, ReportView report
                            , List<string> selectedStrats, Dictionary<string, string> indDict, List<string> extraColumns
                            , Dictionary<string, double> refPopDict, string ind)
        {
            var indicator = ind;
            var renderRow = new List<string>();
            foreach (var c in extraColumns)
            {
                switch (c)
                {
                    case var value when value.Equals("Indicator"):
                        switch (module)
                        {
                            case "PQE":
                                renderRow.Add(indicator.Insert(2, "E"));
                                break;
                            case "PSI":
                            default:
                                renderRow.Add(indicator.Insert(2, "I"));
                                break;
                        }
                        break;

                    case var value when value.Equals("Indicator's Name"):
                        if (indDict.ContainsKey(indicator))
                            renderRow.Add(indDict[indicator]);
                        break;
                }
            }

            if (selectedStrats.Count > 0)
            {
                for (int i = 0; i < selectedStrats.Count; i++)
                {
                    renderRow.Add("");
                }
            }

            foreach (var c in report.TableStyle.Where(t => !extraColumns.Contains(t.ColumnKey) && !selectedStrats.Contains(t.ColumnKey)).Select(t => t.ColumnKey))
            {
                if ("REFR".StartsWith(c))
                {
                    if (refPopDict.ContainsKey(ind)) renderRow.Add(refPopDict[ind].ToString("0.000000"));
                    else renderRow.Add("0.000000");  // no data for row?
                }
                else renderRow.Add((c.Equals("TP") || c.Equals("PP") || c.Equals("TA") || c.Equals("PA")) ? "" : "0.000000");
            }

            return renderRow;
        }

        /// <summary>
        /// Column layout: one report row per data row, with a column for each shown
        /// measure-and-indicator pair and each stratifier. The columns are ordered by indicator
        /// display order and then by measure sort order. Suppressed cells are masked per indicator.
        /// With no data rows, a single reference-population row is built instead. Errors are logged
        /// and the partly built report is returned.
        /// </summary>
        private ReportView GetReportColumnView(
             ReportView report
             , DataTable reportDataTb
             , ReportOption option
             , List<string> selectStrats
             , Dictionary<string, ReportVariable> columnLabelDict
             , ReportFilter reportFilter
             , Dictionary<string, Dictionary<string, string>> countyNameList
             , Dictionary<string, string> selectedIndModules
            )
        {
            try
            {
                var stratifierList = new List<Stratifier>();
                var stratifierCodeList = new Dictionary<string, List<QIFormat>>();
                var modules = selectedIndModules.Values.Distinct();
                var selectedIndicators = selectedIndModules.Keys.ToList();
                foreach (var module in modules)
                {
                    stratifierList.AddRange(ReadStratifierList(module));
                    stratifierCodeList = GetStratifierCodeList(module, selectStrats.ToList());
                }
                var allDataRows = GetSortedAllDataRows(reportDataTb, selectStrats);
                // Every CSV column is a candidate except those whose name contains "TYPE"
                // (case-insensitive); the target hook then removes columns for unselected
                // indicators.
                report.Columns = reportDataTb.Columns.Cast<DataColumn>().Where(c => c.ColumnName.ToUpper().IndexOf("TYPE") < 0).Select(c => c.ColumnName).ToList();

                // Dynamically generate TableStyle
                var definedStyles = JObject.FromObject(option);

                report.TableStyle = new List<TStyle>();

                FilterColumnsByTarget(report, option, selectedIndicators);

                //All valid columns in csv file, created internally
                var columns = report.Columns.Where(c => (columnLabelDict.ContainsKey(c.Substring(0, 2)) || columnLabelDict.ContainsKey(c.Substring(0, 4))) || selectStrats.Contains(c)).Select(c => c).ToList();
                var reportIndicatorDetails = new ReportIndicator();
                // Display orders come from the cached indicator list; the five-character "list:"
                // prefix written by GetIndicators is removed before the JSON is deserialized.
                var allReportIndicators = _sessionconfig.GetConfigValue("ReportIndicators");
                if (allReportIndicators == null)
                {
                    allReportIndicators = GetIndicators();
                    reportIndicatorDetails = JsonConvert.DeserializeObject<ReportIndicator>(allReportIndicators.Remove(0, 5));
                }
                else
                    reportIndicatorDetails = JsonConvert.DeserializeObject<ReportIndicator>(allReportIndicators.Remove(0, 5));
                foreach (var c in columns)
                {
                    // Reference-rate columns are checked first and keyed by their four-character
                    // prefix, so a column starting with "REFR" is not mistaken for the
                    // two-character measure "RE".
                    if (c.StartsWith("REFR") && definedStyles[columnLabelDict[c.Substring(0, 4)].optionKey] != null && definedStyles[columnLabelDict[c.Substring(0, 4)].optionKey].Value<bool>())
                    {
                        var columnKey = c.Substring(0, 4);
                        report.TableStyle.Add(SetReportTableStyle(option, columnLabelDict, stratifierList, reportIndicatorDetails, c, columnKey, selectedIndModules));
                    }
                    else if (selectStrats.Contains(c) ||
                       (columnLabelDict.ContainsKey(c.Substring(0, 2)) &&
                        (columnLabelDict[c.Substring(0, 2)].optionKey == "always" ||
                          (definedStyles[columnLabelDict[c.Substring(0, 2)].optionKey] != null &&
                            definedStyles[columnLabelDict[c.Substring(0, 2)].optionKey].Value<bool>()))))
                    {
                        var columnKey = c.Substring(0, 2);
                        report.TableStyle.Add(SetReportTableStyle(option, columnLabelDict, stratifierList, reportIndicatorDetails, c, columnKey, selectedIndModules));

                    }
                    else
                    if ((columnLabelDict.ContainsKey(c.Substring(0, 4)) &&
                        (columnLabelDict[c.Substring(0, 4)].optionKey == "always" ||
                          (definedStyles[columnLabelDict[c.Substring(0, 4)].optionKey] != null &&
                            definedStyles[columnLabelDict[c.Substring(0, 4)].optionKey].Value<bool>()))))
                    {
                        var columnKey = c.Substring(0, 4);
                        report.TableStyle.Add(SetReportTableStyle(option, columnLabelDict, stratifierList, reportIndicatorDetails, c, columnKey, selectedIndModules));
                    }
                }
                report.TableStyle = report.TableStyle.OrderBy(x => x.ColumnOrder).ToList();

                Dictionary<string, double> referenceDict = new Dictionary<string, double>();
                string formatString = "{0:F" + option.Decimals + "}";
                // Suppression checks only the count columns that are actually displayed: "PP" +
                // indicator for Provider, "TA" + indicator otherwise.
                var cellSuppressValidationColumns = Target.Provider == GetReportTarget() ? report.TableStyle.Select(t => t.ColumnKey).Intersect(selectedIndModules.Select(x => "PP" + x.Key)) : report.TableStyle.Select(t => t.ColumnKey).Intersect(selectedIndModules.Select(x => "TA" + x.Key));

                double supressCellThreshold = 0;
                double.TryParse(option.NumCellsToSuppress, out supressCellThreshold);

                report.Data = new List<List<string>>();
                if (allDataRows.Count() > 0)
                {
                    report.RowsInReport = reportDataTb.Rows.Count;
                    report.Data = allDataRows.Select(r =>
                    {
                        var renderRow = new List<string>();
                        // Both branches of the condition run the same query, so the list of
                        // below-threshold count columns is built for every row. It is only used
                        // when CellSuppression is on.
                        var columnsWithCellSuppression = option.CellSuppression && cellSuppressValidationColumns != null && Target.Provider == GetReportTarget() ? cellSuppressValidationColumns.Where(sc =>

                                       double.TryParse(r[sc].ToString(), out double rateValue) && rateValue < supressCellThreshold).ToList()
                                       : cellSuppressValidationColumns.Where(sc =>

                                       double.TryParse(r[sc].ToString(), out double rateValue) && rateValue < supressCellThreshold).ToList();

                        // Indicators whose count column is below the threshold in this row; for
                        // example, if "PP" + "XY07" is under it, every cell whose key contains
                        // "XY07" is masked except reference-rate and "PA" cells.
                        var measureList = selectedIndModules.Where(x => columnsWithCellSuppression.Any(t => t.Contains(x.Key))).Select(x => x.Key);

                        foreach (var c in report.TableStyle.Select(t => t.ColumnKey))
                        {
                            var v = String.Empty;
                            // Columns that match a stratifier ID are shown as display text; all
                            // others are formatted as measure values.
                            if (stratifierList.Any(x => x._stratifierID == c))
                            {
                                v = GetStratifierValue(stratifierCodeList, r, c, countyNameList);
                            }
                            else
                            {
                                v = r[c].ToString();
                                v = option.CellSuppression && measureList.Any(x => c.Contains(x)) ? (
                                   (c.StartsWith("REFR") || c.StartsWith("PA")) ? String.Format(formatString, v) : "*") : String.Format(formatString, v);
                            }
                            renderRow.Add(v);
                        }
                        return renderRow;
                    })
                    .ToList();
                }
                else
                {
                    var hasStratifier = false;
                    var referenceList = new List<string>();
                    var refPopDict = GetReferencePopulationList();
                    string refPopIndicatorMeasure = string.Empty;

                    foreach (var c in report.TableStyle.Select(t => t.ColumnKey))
                    {
                        var v = String.Empty;
                        if (stratifierList.Any(x => x._stratifierID == c))
                        {
                            // Only the first stratifier column is labelled "Total"; any later ones
                            // are left blank.
                            v = hasStratifier ? "" : "Total";
                            hasStratifier = true;
                        }
                        else
                        {
                            if (c.StartsWith("TP") || c.StartsWith("PP") || c.StartsWith("TA") || c.StartsWith("PA"))
                            {
                                v = ""; //default value
                            }
                            else if (c.StartsWith("REFR".Substring(0, 4)))
                            {
                                // Removing "REFR" from the column key leaves the indicator key
                                // used to look up the reference population value.
                                refPopIndicatorMeasure = c.Replace("REFR".Substring(0, 4), "");
                                if (refPopDict.ContainsKey(refPopIndicatorMeasure)) v = refPopDict[refPopIndicatorMeasure].ToString("0.000000");
                                else v = "0.000000";  // no data for row?
                            }
                            else v = "0.000000";
                        }
                        referenceList.Add(v);
                    }
                    report.Data.Add(referenceList);
                    report.RowsInReport = 1; // only the reference population row
                }

                report.Columns = report.TableStyle.Select(t => t.MappingName).ToList();
            }
            catch (Exception ex)
            {
                Logger.ShowError($"Error in report column view: {ex.Message}", Global);
                _telemetryLogger.LogErrorTelemetry(ex);
            }

            return report;
        }

        /// <summary>
        /// Builds the style for one column-view column. The indicator key is the part of the column
        /// name after columnKey, and the header becomes that key with "E" or "I" inserted after its
        /// prefix, plus the measure label; for example, "PA" + "XY07" becomes "XYI07
        /// &lt;label&gt;". The column order is displayOrder × 100 + sortOrder, so displayOrder 3
        /// and sortOrder 5 give 305 and keep an indicator's measures together.
        /// </summary>
        private TStyle SetReportTableStyle(ReportOption option, Dictionary<string, ReportVariable> columnLabelDict, List<Stratifier> stratifierList, ReportIndicator reportIndicatorDetails, string columnName, string columnKey, Dictionary<string, string> selectedIndsModules)
        {
            var indMeasureModuleKey = columnName.Substring(columnKey.Length, columnName.Length - columnKey.Length);
            var indMeasureModule = selectedIndsModules.ContainsKey(indMeasureModuleKey) ? selectedIndsModules[indMeasureModuleKey] : string.Empty;
            TStyle tStyle = new TStyle()
            {
                MappingName = columnLabelDict.ContainsKey(columnKey) ? columnName.Substring(columnKey.Length, columnName.Length - columnKey.Length).Insert(2, indMeasureModule.Equals("PQE") ? "E" : "I") + " " + columnLabelDict[columnKey].mappingName : columnName,
                HeaderText = columnLabelDict.ContainsKey(columnKey) ? columnName.Substring(columnKey.Length, columnName.Length - columnKey.Length).Insert(2, indMeasureModule.Equals("PQE") ? "E" : "I") + " " + columnLabelDict[columnKey].label : (stratifierList.Any(s => s._stratifierID == columnName) ? stratifierList.FirstOrDefault(s => s._stratifierID == columnName)._label : columnName),
                Precision = columnLabelDict.ContainsKey(columnKey) ? (columnLabelDict[columnKey].isRate ? option.Decimals : null) : null,
                ColumnKey = columnName,
            };
            var indicatorNumber = columnName.Substring(columnKey.Length);
            // The indicator is matched using the same two-digit ID padding as SetIndicators;
            // columns without a measure label, such as stratifiers, get order 0.
            var indOrder = reportIndicatorDetails.Indicators != null && columnLabelDict.ContainsKey(columnKey) ? reportIndicatorDetails.Indicators.SingleOrDefault(x => (x.indicatorNumber?.Length == 1 ? x.indID.Insert(2, "0") : x.indID) == indicatorNumber).displayOrder : 0;
            tStyle.ColumnOrder = columnLabelDict.ContainsKey(columnKey) ? ((indOrder) * 100) + columnLabelDict[columnKey].sortOrder : 0;
            return tStyle;
        }

        /// <summary>
        /// Sorts rows by each selected stratifier in turn: the first one with OrderBy, the rest
        /// with ThenBy. Values that do not parse as integers sort as 100000000, after ordinary
        /// numbers. With no stratifiers, the table order is kept. The result is lazy and sorts when
        /// enumerated.
        /// </summary>
        private IEnumerable<DataRow> GetSortedAllDataRows(DataTable reportDataTb, List<string> selectStrats)
        {
            var allRows = reportDataTb.Rows.Cast<DataRow>().Select(x => x);
            IOrderedEnumerable<DataRow>? orderedRow = null;

            foreach (var strat in selectStrats)
            {
                if (orderedRow == null)
                    orderedRow = allRows.OrderBy(r =>
                           {
                               var num = 100000000;
                               return int.TryParse(r[strat].ToString(), out var res) ? res : num;
                           });
                else
                    orderedRow = orderedRow.ThenBy(r =>
                           {
                               var num = 100000000;
                               return int.TryParse(r[strat].ToString(), out var res) ? res : num;
                           });
            }

            allRows = orderedRow == null ? allRows : orderedRow.Select(r => r);
            return allRows;
        }

        /// <summary>
        /// Maps indicator keys to display names. A key is the module's first two characters plus
        /// the two-digit indicator number; for example, a module "ABCD" with number "3" gives
        /// "AB03". When modules produce the same key, the first name is kept.
        /// </summary>
        private Dictionary<string, string> GetIndDictFun()
        {
            var indDict = new Dictionary<string, string>();
            var controller = GetControllerByTarget();
            var moduleList = GetModulesByTarget(controller);
            var listOfIndicatorsByModule = new Dictionary<string, List<DalvoVik.Generator.Common.Indicators.Models.Indicator>>();
            foreach (var module in moduleList)
            {
                var serviceIndicators = GetReportServiceIndicatorsByTarget(module);
                listOfIndicatorsByModule.Add(module, serviceIndicators.Indicators.ToList());
            }

            foreach (var module in moduleList)
            {
                foreach (var items in listOfIndicatorsByModule[module])
                {
                    var k = $"{module.Remove(2)}{(items.indicatorNumber.Length == 1 ? string.Format($"0{items.indicatorNumber}") : items.indicatorNumber)}";
                    if (!indDict.ContainsKey(k))
                        indDict.Add(k, items.displayName);
                }
            }

            return indDict;
        }

        /// <summary>
        /// Reads each module's "_Stratifes" file next to its generated output. Each file found
        /// replaces the previous result, so the last module with a file decides the counts; with no
        /// files, an empty object is returned.
        /// </summary>
        private JObject ReadStratifierData(VersionController controller)
        {
            List<string> moduleList = GetModulesByTarget(controller);
            JObject stratifierDataCounts = new JObject();
            var genfiles = controller.Generated.GeneratedFiles;
            foreach (var module in moduleList)
            {
                var filePath = genfiles.ContainsKey(module) ? SessionConfig.PathCombine(Path.GetDirectoryName(genfiles[module]), $"{module}_Stratifes.qualanix") : "";
                if (!string.IsNullOrEmpty(filePath) && File.Exists(filePath))
                {
                    stratifierDataCounts = JObject.Parse(File.ReadAllText(filePath));
                }
            }
            return stratifierDataCounts;
        }

        /// <summary>
        /// With isInitial set, the target's recorded list is reset to null before the call is
        /// recorded, which starts a new recording. Non-Area targets are stored under "Provider".
        /// </summary>
        public void RecordApis(Target targetReport, string _apiurl, JObject? _apiparam, bool isInitial)
        {
            if (isInitial)
            {
                string targetReportString = targetReport == Target.Area ? "Area" : "Provider";
                if (_recordApi.ContainsKey(targetReportString))
                    _recordApi[targetReportString] = null;
                else
                    _recordApi.TryAdd(targetReportString, null);
            }

            RecordApis(targetReport, _apiurl, _apiparam);
        }

        public void RecordApis(Target targetReport, string _apiurl, JObject? _apiparam)
        {
            var targetReportString = targetReport == Target.Area ? "Area" : "Provider";
            if (!_recordApi.ContainsKey(targetReportString))
                _recordApi.TryAdd(targetReportString, null);
            // RecordtoList gets the current list, which may be null after a reset, and its result
            // replaces the stored list.
            _recordApi[targetReportString] = RecordAPICalls.RecordtoList(_recordApi[targetReportString], _apiurl, _apiparam);
        }

        /// <summary>
        /// Merges the reference population rates of every module for the target. When two modules
        /// supply the same indicator, the first value is kept. Errors are only shown to the user
        /// and the entries gathered so far are returned.
        /// </summary>
        public Dictionary<string, double> GetReferencePopulationList()
        {
            var result = new Dictionary<string, double>();
            try
            {
                var controller = GetControllerByTarget();
                List<string> moduleList = GetModulesByTarget(controller);
                foreach (var module in moduleList)
                {
                    var refPopDict = _reportService.GetPopulationRef(module);
                    if (refPopDict != null)
                    {
                        foreach (var indicator in refPopDict.Keys)
                        {
                            if (!result.ContainsKey(indicator))
                                result.Add(indicator, refPopDict[indicator]);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.ShowError($"Error fetching report reference population: {ex.Message}", Global);
            }

            return result;
        }

        /// <summary>
        /// Lists the indicators offered in the indicator filter, as module, two-digit key, display
        /// name and order. An indicator is included when its module prefix plus key appears in any
        /// selected indicator list. Returns null when no generator data folder is configured.
        /// </summary>
        public List<object> GetIndicatorsFilterList()
        {
            var dataFolderPath = _sessionconfig.GeneratorDataFolderPath.FirstOrDefault();
            if (string.IsNullOrEmpty(dataFolderPath))
                return null;
            var controller = GetControllerByTarget();
            List<List<string>> indicatorModuleList = GetSelectedIndicatorsByTarget(controller);
            List<string> moduleList = GetModulesByTarget(controller);
            var indsByModule = new Dictionary<string, List<DalvoVik.Generator.Common.Indicators.Models.Indicator>>();
            foreach (var module in moduleList)
            {
                var serviceIndicators = GetReportServiceIndicatorsByTarget(module);
                indsByModule.Add(module, serviceIndicators.Indicators.ToList());
            }
            var indList = new List<object>();
            foreach (var module in indsByModule.Keys)
            {
                foreach (var ind in indsByModule[module])
                {
                    var indicator_number = ind.indicatorNumber.Length == 1 ? string.Format($"0{ind.indicatorNumber}") : ind.indicatorNumber;
                    if (indicatorModuleList.Any(x => x.Contains(module.Substring(0, 2) + indicator_number)))
                        indList.Add(new
                        {
                            module = module,
                            key = indicator_number,
                            text = ind.displayName,
                            order = ind.displayOrder
                        });
                }
            }

            // The entries are anonymous objects, so the sort reads the "order" property by
            // reflection.
            return indList.OrderBy(x => x.GetType().GetProperty("order").GetValue(x)).ToList();
        }

        /// <summary>
        /// Tells the client whether a county filter applies. The stratifier check always reads the
        /// area selection for "MAREA", while the indicators-in-columns flag comes from this
        /// target's saved option.
        /// </summary>
        public Dictionary<string, object> ShowFilterByCounty()
        {
            var controller = GetControllerByTarget();
            return new Dictionary<string, object>
            {
                { "stratifierSelected", controller.ReportSelection.AreaReportSelection.SelectedStratifierIDs.Count > 0 && controller.ReportSelection.AreaReportSelection.SelectedStratifierIDs.Any(x => x.Equals("MAREA")) },
                { "UseIndicatorsInColumns", controller.ReportSelection.GetTargetReportSelection(GetReportTarget()).ReportOption.IndicatorsInColumns },
                { "stratNo", 1 }
            };
        }

        /// <summary>
        /// Loads code descriptions for the selected stratifiers that are not one of the five with
        /// built-in handling. The remaining names are sorted and joined, for example [Z, A] gives
        /// "A,Z", and compared with the set cached in the session. A different set is fetched from
        /// the service and cached; the same set returns the cached codes, or an empty map when none
        /// are stored.
        /// </summary>
        public Dictionary<string, List<QIFormat>> GetStratifierCodeList(string module, List<string> stratifierList)
        {
            var allStratifierCodeList = new Dictionary<string, List<QIFormat>>();
            var knownStratifierList = "HOSPID,M1AREA,MAREA,M2AREA,M3AREA".Split(",", StringSplitOptions.RemoveEmptyEntries).ToList();
            var unknownStratifierCode = stratifierList.ToList();
            foreach (var knownStrat in knownStratifierList)
            {
                // List.Remove drops only the first occurrence of each known name, so a known name
                // listed twice stays once in the unknown list.
                unknownStratifierCode.Remove(knownStrat);
            }

            if (unknownStratifierCode != null && unknownStratifierCode.Count > 0)
            {
                var stratifierCode = string.Join(
                                       ',',
                                       unknownStratifierCode.OrderBy(x => x).ToArray());
                                       
                var stratifierCodesPreviousValue = _sessionconfig.GetConfigValue("WithCodeStratifiers");
                // The cache key is only the joined stratifier names, not the module, so a second
                // module with the same stratifiers gets the first module's cached codes.
                if (stratifierCodesPreviousValue == null || !stratifierCodesPreviousValue.Equals(stratifierCode))
                {
                    var codeList = _reportService.GetStratifierCodes(module, stratifierCode);
                    foreach (var stratifier in unknownStratifierCode)
                    {
                        // If the service returns no codes, no entries are added, and
                        // GetStratifierValue then shows the raw code.
                        if (codeList != null && codeList.Count > 0)
                        {
                            // The service returns codes for every requested stratifier in one
                            // list; each stratifier gets only the entries whose Name matches it.
                            allStratifierCodeList.Add(stratifier, codeList.Where(x => x.Name == stratifier).ToList());
                        }
                    }
                    // Nothing is cached when the service returns no codes, so the next call with
                    // the same stratifiers asks the service again.
                    if (codeList != null && codeList.Count > 0)
                    {
                        _sessionconfig.AddOrUpdateConfig("WithCodeStratifiers", stratifierCode);
                        _sessionconfig.AddOrUpdateConfig("StratifierCodes", JsonConvert.SerializeObject(allStratifierCodeList));
                    }
                }
                else
                {
                    var stratifierListJson = _sessionconfig.GetConfigValue("StratifierCodes");
                    if (stratifierListJson != null)
                        return JsonConvert.DeserializeObject<Dictionary<string, List<QIFormat>>>(stratifierListJson);
                }
            }

            return allStratifierCodeList;
        }
    }
}
