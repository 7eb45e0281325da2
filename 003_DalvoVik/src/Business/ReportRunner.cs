/*
 * Runs report generation in the background and tracks its progress, alongside helpers for session
 * settings and generator paths. RunTemplate either returns a parsed template of the Patient type
 * or runs the API calls that the template lists. RunReport.StartRunReport resets one shared status
 * object, loads the version controller from a stored option and starts a worker thread. That
 * thread builds a riskadjust request and waits on GenOrchestrator.Run, while the progress, error
 * and generation-id callbacks update the same status. GetRunReportStatus turns that status into a
 * percent model, and CancelRunReportProcess uses it to stop the run. SessionConfig is a string
 * dictionary of session values from which generator paths, output paths and default flags are
 * derived, the flags coming from defaultFlags.json files or from year-based defaults.
 */
#nullable enable
using DalvoVik.Constants;
using DalvoVik.Generator;
using DalvoVik.Generator.Infrastructure.Models;
using DalvoVik.Generator.Infrastructure.Models.Events;
using DalvoVik.Helpers;
using DalvoVik.Models;
using DalvoVik.Models.ReportModels;
using DalvoVik.Repositories;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Runtime.InteropServices;
using System.Security.Claims;

namespace DalvoVik.Business
{
    public class ReportMessage
    {
        public string? StratificationMessage { get; set; }
        public string? SupressCompositeMessage { get; set; }
    }

    public static class ReportTemplateRunner
    {
        /// <summary>
        /// Returns an anonymous object typed dynamic. A template whose reportType is exactly
        /// "Patient" comes back parsed under template. Any other template has its apiServices
        /// entries run through ClientApiHttpCaller, and the result only reports that they ran.
        /// </summary>
        public static dynamic RunTemplate(string filePath, string dalvoVikSessionId, ClaimsPrincipal claimsPrincipal, IServiceProvider serviceProvider)
        {
            // A missing file throws before anything is read, and the exception carries no path.
            if (!File.Exists(filePath))
                throw new FileNotFoundException();

            var reportjson = File.ReadAllText(filePath);
            var reportjsonobj = JObject.Parse(reportjson);
            // This property lookup is case-sensitive, and a missing reportType yields null, which
            // sends the template down the API branch.
            if (reportjsonobj["reportType"]?.ToString() == "Patient")
            {
                return new { success = true, template = reportjsonobj };
            }
            else
            {
                // Unlike reportType, apiServices is matched ignoring case, so "ApiServices" also
                // counts; if it is absent, apis is null and that null is passed on.
                var apis = reportjsonobj.GetValue("apiServices", StringComparison.OrdinalIgnoreCase)?.Value<JArray>();
                ClientApiHttpCaller.ExecuteAPIs(apis!, dalvoVikSessionId, claimsPrincipal, serviceProvider);
                return new { success = true, apis = "Apis Ran" };
            }
        }
    }

    public class RunReport
    {
        /// <summary>
        /// Static, so it is shared by every RunReport instance; the list-taking StartRunReport sets
        /// it and the worker reads it when it builds the options string.
        /// </summary>
        private static ReportOption? reportOption = null;
        private readonly GenOrchestrator _genOrchestrator;
        /// <summary>
        /// Assigned from the stored version option at each start and read by the worker for the
        /// selected hospitals.
        /// </summary>
        private VersionController _controller = null!;
        private readonly QiOptionsRepository _qiOptionsRepository;
        private readonly SessionConfig _sessionConfig;
        private readonly Global Global;
        /// <summary>
        /// The one status record that the starting call, the worker thread, the generator callbacks
        /// and the polling and cancel methods all read and change; StartRun is the flag that blocks
        /// a second start.
        /// </summary>
        private ReportGeneratorStatus CurrentReportGeneratorStatus = new ReportGeneratorStatus();

        public RunReport(QiOptionsRepository qiOptionsRepository, SessionConfig sessionConfig, Global global,
            GenOrchestrator genOrchestrator)
        {
            _qiOptionsRepository = qiOptionsRepository;
            _sessionConfig = sessionConfig;
            _genOrchestrator = genOrchestrator;
            Global = global;
        }
        /// <summary>
        /// This swaps in a fresh status object, which drops any progress, errors and generation id
        /// from the previous run. A run still generating keeps its status.
        /// </summary>
        public void ClearProcessVariables()
        {
            if (CurrentReportGeneratorStatus?.StartRun == true) return;
            CurrentReportGeneratorStatus = new ReportGeneratorStatus();
        }

        /// <summary>
        /// Prepares the status for a new run and hands the first module of mlist to a background
        /// worker, returning true once the thread starts; it returns false while another run is
        /// active or when mlist is empty.
        /// </summary>
        public bool StartRunReport(Dictionary<string, string> inputfiles, List<string> mlist, string generatorLoc, string dataVersion, List<string> indList, List<string> stratList, ReportOption typeOfReportOption, Target target, List<SelectedDateRange> selectedDateRange, int YrVersion)
        {
            try
            {
                // A run already in progress is left untouched, so a second caller gets false
                // instead of resetting live progress.
                if (CurrentReportGeneratorStatus?.StartRun == true)
                    return false;
                CurrentReportGeneratorStatus = new ReportGeneratorStatus();
                CurrentReportGeneratorStatus.StatusReport = "Not Started...";
                // The option name is "version_" followed by the session's current data version, for
                // example "version_2023". The stored JSON value becomes the controller that supplies
                // hospital selections; it is read at each start.
                var optionKey = "version_" + _sessionConfig.GetConfigValue("Current Data Version");

                var qi_option = _qiOptionsRepository.GetByNameFileLevel(optionKey, Global);
                var jsonValue = qi_option?.Value;
                // If no option exists under that name, jsonValue is null and Json.NET throws,
                // which lands in the catch below.
                _controller = JsonConvert.DeserializeObject<VersionController>(jsonValue)!;

                CurrentReportGeneratorStatus.StartRun = true;
                CurrentReportGeneratorStatus.RunError = "";
                CurrentReportGeneratorStatus.RunStatus = "";
                CurrentReportGeneratorStatus.StatusReport = "";
                CurrentReportGeneratorStatus.CurrentIndicator = "";
                CurrentReportGeneratorStatus.TargetReport = target.ToString();

                // Stored before the thread starts so the worker sees this run's options.
                reportOption = typeOfReportOption;

                CurrentReportGeneratorStatus.SelectedIndicatorCommaList = "";
                CurrentReportGeneratorStatus.SelectedStratCommaList = "";

                CurrentReportGeneratorStatus.AllInputFiles.Clear();
                CurrentReportGeneratorStatus.AllmList.Clear();
                CurrentReportGeneratorStatus.ProcessCount.Clear();

                Logger.Log($"---Start generating a report ({DateTime.Now})---", Global);

                CurrentReportGeneratorStatus.GenerateCount = 0;
                CurrentReportGeneratorStatus.GenerateBase = 0;

                // GenerateBase is the module count, and progress values from the generator are
                // divided by it: with two modules a reported 50 counts as 25.
                CurrentReportGeneratorStatus.GenerateBase = mlist.Count;
                if (CurrentReportGeneratorStatus.GenerateBase == 0)
                {
                    CurrentReportGeneratorStatus.StartRun = false;
                    CurrentReportGeneratorStatus.RunError += $"Error: {"Missing module list."}<br/>";
                    Logger.ShowError($"Error: {"Missing module list."}", Global);
                    Logger.Log($"---End of generating a report with an error ({DateTime.Now})---", Global);
                    return false;
                }

                // One progress slot per module, each starting at zero; the callbacks write to the
                // slot at GenerateCount - 1.
                for (int i = 0; i < CurrentReportGeneratorStatus.GenerateBase; i++)
                {
                    CurrentReportGeneratorStatus.ProcessCount.Add(0);
                }

                CurrentReportGeneratorStatus.AllInputFiles = inputfiles;
                CurrentReportGeneratorStatus.AllmList = mlist;

                CurrentReportGeneratorStatus.SelectedIndicatorCommaList = string.Join(",", indList);
                CurrentReportGeneratorStatus.SelectedStratCommaList = string.Join(",", stratList);

                // Only the first module is handed to the worker. Its input file is looked up by
                // module name, and a name missing from inputfiles throws KeyNotFoundException into
                // the catch.
                CurrentReportGeneratorStatus.StatusReport = "Generating " + CurrentReportGeneratorStatus.AllmList[0].ToString() + " Report...";
                string inputfile = CurrentReportGeneratorStatus.AllInputFiles[CurrentReportGeneratorStatus.AllmList[0]];
                // The output goes next to the input file and is named after the module: for input
                // /data/in.csv and module M1 the worker writes /data/M1_ProvObserved.csv.
                Thread TReportProcessing = new
                    (() => StartRunReport(
                        dataVersion,
                        inputfile,
                        Path.Combine(Path.GetDirectoryName(inputfile)!, CurrentReportGeneratorStatus.AllmList[0] + "_ProvObserved.csv"),
                        CurrentReportGeneratorStatus.SelectedIndicatorCommaList,
                        CurrentReportGeneratorStatus.SelectedStratCommaList,
                        selectedDateRange,
                        YrVersion
                        ));
                // A background thread does not keep the process alive if the host shuts down
                // mid-run.
                TReportProcessing.IsBackground = true;
                TReportProcessing.Start();
                return true;
            }
            catch (Exception ex)
            {
                // Any failure while preparing clears the running flag and appends the message, so
                // pollers see the error through RunError.
                CurrentReportGeneratorStatus.StartRun = false;
                CurrentReportGeneratorStatus.RunError += $"Error: {ex.Message}<br/>";
                Logger.ShowError($"Error: {ex.Message}", Global);
                Logger.Log($"---End of generating a report with an error ({DateTime.Now})---", Global);
            }
            return true;
        }

        /// <summary>
        /// Runs on the worker thread. It builds the generator options and the hospital and date
        /// filters, sends a riskadjust request to GenOrchestrator and blocks until that run
        /// finishes, feeding progress into the shared status through the callback methods.
        /// </summary>
        public void StartRunReport(string dataVersion, string inputfile, string outputfile, string indList, string stratList, List<SelectedDateRange> selectedDateRange, int YrVersion)
        {
            try
            {
                // Both branches below overwrite this starting value.
                string oe_count_notes = "-riskadjust";
                // Data versions before 2024 also carry a COVID_19 entry. With
                // CalcRiskAdjustOERefPop true, MDCFlag false, PRDAYFlag 1, PopulationYear 2022, no
                // states, CalcRiskAdjustPovcat false and YrVersion 2024, the string is
                // Calibration_OE:1|MDC_PROVIDED:0|PRDAY:1|POPYEAR:2022|StatesWithVisitlink:|USE_SES:0.
                // A null reportOption turns each flag into 0 and leaves POPYEAR empty.
                if (YrVersion < 2024)
                {
                    oe_count_notes = $@"Calibration_OE:{(reportOption?.CalcRiskAdjustOERefPop ?? false ? "1" : "0")}|MDC_PROVIDED:{(reportOption?.MDCFlag ?? false ? "1" : "0")}|COVID_19:{reportOption?.CovidFlag ?? 0}|PRDAY:{reportOption?.PRDAYFlag ?? 0}|POPYEAR:{reportOption?.PopulationYear}|StatesWithVisitlink:{reportOption?.SelectedStates ?? ""}|USE_SES:{(reportOption?.CalcRiskAdjustPovcat ?? false ? "1" : "0")}";
                }
                else
                {
                    oe_count_notes = $@"Calibration_OE:{(reportOption?.CalcRiskAdjustOERefPop ?? false ? "1" : "0")}|MDC_PROVIDED:{(reportOption?.MDCFlag ?? false ? "1" : "0")}|PRDAY:{reportOption?.PRDAYFlag ?? 0}|POPYEAR:{reportOption?.PopulationYear}|StatesWithVisitlink:{reportOption?.SelectedStates ?? ""}|USE_SES:{(reportOption?.CalcRiskAdjustPovcat ?? false ? "1" : "0")}";
                }

                string? hosp = null;
                string? dateqrt = null;
                Logger.Log(oe_count_notes!, Global);

                // Selected hospitals are joined with commas; with none selected, hosp stays null
                // and no hospitals parameter is sent.
                if (_controller.ReportSelection.ProviderReportSelection?.SelectedHosipitals != null
                                            && _controller.ReportSelection.ProviderReportSelection.SelectedHosipitals.Count > 0)
                {
                    hosp = string.Join(",", _controller.ReportSelection.ProviderReportSelection.SelectedHosipitals);
                }

                // Each range adds one year-quarter entry per quarter, or just the year when it has
                // no quarters: {2022, [1,2]} and {2023, none} give 2022-1,2022-2,2023.
                if (selectedDateRange != null
                        && selectedDateRange.Count > 0)
                {
                    List<string> allDates = new();

                    foreach (SelectedDateRange dateRange in selectedDateRange)
                    {
                        if (dateRange.QuarterIDs != null
                                && dateRange.QuarterIDs.Count > 0)
                        {
                            foreach (int quarterID in dateRange.QuarterIDs)
                            {
                                allDates.Add($"{dateRange.YearID}-{quarterID}");
                            }
                        }
                        else
                        {
                            allDates.Add($"{dateRange.YearID}");
                        }
                    }

                    dateqrt = string.Join(",", allDates);
                }

                // Incremented before the run starts, so the callbacks write progress for the first
                // module into slot 0.
                CurrentReportGeneratorStatus.GenerateCount++;
                // TargetReport holds the target's enum name; Area selects the PQE module and every
                // other target selects PSI.
                var moduleKey = CurrentReportGeneratorStatus.TargetReport == "Area" ? "PQE" : ("PSI");
                GenParams passingData = new()
                {
                    action = "riskadjust",
                    module = moduleKey,
                    version = dataVersion
                };
                passingData.parameters.Add("input", inputfile);
                passingData.parameters.Add("output", outputfile);
                passingData.parameters.Add(@"indicators", indList);
                passingData.parameters.Add(@"stratifiers", stratList);
                passingData.parameters.Add("options", oe_count_notes);

                // Hospital and date filters are sent only for the Provider target, and only when
                // they are non-empty.
                if (CurrentReportGeneratorStatus.TargetReport == "Provider" && !string.IsNullOrEmpty(hosp))
                {
                    passingData.parameters.Add("hospitals", hosp);
                }
                if (CurrentReportGeneratorStatus.TargetReport == "Provider" && !string.IsNullOrEmpty(dateqrt))
                {
                    passingData.parameters.Add("dateqrt", dateqrt);
                }

                // Wait blocks this worker thread until the orchestrator finishes, while
                // GenerationId, OutputHandler and OutputErrorHandler receive the run id, the
                // progress lines and the error lines. A failure inside the run comes back from
                // Wait wrapped in an AggregateException, whose message is what the catch records.
                Task.Run(async () => await _genOrchestrator.Run(passingData, GenerationId, OutputHandler, OutputErrorHandler)).Wait();
                // The run has ended, whatever its last progress line said.
                CurrentReportGeneratorStatus.StartRun = false;
            }
            catch (Exception ex)
            {
                CurrentReportGeneratorStatus.StartRun = false;
                CurrentReportGeneratorStatus.RunError += $"Error: {ex.Message}<br/>";
                Logger.ShowError($"Error starting process to generate report: {ex.Message}", Global);
            }
        }

        /// <summary>
        /// Keeps the orchestrator's id for this run; CancelRunReportProcess can act only once this
        /// has been set.
        /// </summary>
        private void GenerationId(Guid generationId)
        {
            CurrentReportGeneratorStatus.CurrentGenerationGuid = generationId;
        }

        /// <summary>
        /// Each progress line is split on ':' and its first piece, lowercased, picks the handling.
        /// Progress kinds carry a second piece in the form percent || text: Report Process: 40 ||
        /// 1200 gives 40 percent and the status 1200 rows are being read.
        /// </summary>
        private void OutputHandler(ProgressCallBackEvent outLine)
        {
            var Message = outLine.Message;

            if (!string.IsNullOrEmpty(Message))
            {
                var messObj = Message.Split(':').ToList();
                switch (messObj[0].ToLower())
                {
                    // An error line records the message and clears the running flag, so a new run
                    // can start.
                    case "error":
                        CurrentReportGeneratorStatus.RunError += Message + "<br/>";
                        Logger.ShowError(Message, Global);
                        CurrentReportGeneratorStatus.StartRun = false;
                        break;

                    case "pqe report process":
                        var m1reportStatus = messObj[1].Trim().Split("||").ToList();
                        var m1report_i = 0;
                        // A percent that fails to parse counts as 0. Integer division by
                        // GenerateBase drops the fraction: 75 with three modules gives 25, and 50
                        // with three gives 16.
                        Int32.TryParse(m1reportStatus[0].Trim(), out m1report_i);
                        CurrentReportGeneratorStatus.ProcessCount[CurrentReportGeneratorStatus.GenerateCount - 1] = (m1report_i / CurrentReportGeneratorStatus.GenerateBase);
                        CurrentReportGeneratorStatus.RunStatus = m1reportStatus[1].Trim();
                        // Reaching 100 marks the run completed and no longer active. Any lower
                        // value, such as a progress line that arrives after the end, leaves the
                        // status text and the running flag as they were.
                        CurrentReportGeneratorStatus.StatusReport = m1report_i == 100 ? "Completed" : CurrentReportGeneratorStatus.StatusReport;
                        CurrentReportGeneratorStatus.StartRun = m1report_i == 100 ? false : CurrentReportGeneratorStatus.StartRun;
                        break;

                    // Observed and report progress share one handler; unlike the PQE case, the
                    // text is read as a row count.
                    case "observed process":
                    case "report process":

                        var mreportStatus = messObj[1].Trim().Split("||").ToList();
                        var report_i = 0;
                        Int32.TryParse(mreportStatus[0].Trim(), out report_i);
                        CurrentReportGeneratorStatus.ProcessCount[CurrentReportGeneratorStatus.GenerateCount - 1] = (report_i / CurrentReportGeneratorStatus.GenerateBase);
                        CurrentReportGeneratorStatus.RunStatus = mreportStatus[1].Trim() + " rows are being read.";
                        CurrentReportGeneratorStatus.StatusReport = report_i == 100 ? "Completed" : CurrentReportGeneratorStatus.StatusReport;
                        CurrentReportGeneratorStatus.StartRun = report_i == 100 ? false : CurrentReportGeneratorStatus.StartRun;
                        break;

                    // Flag-setting progress updates the percent and row text but never marks
                    // completion.
                    case "set ra flags":
                        var mflags = messObj[1].Trim().Split("||").ToList();
                        var flag_i = 0;
                        Int32.TryParse(mflags[0].Trim(), out flag_i);
                        CurrentReportGeneratorStatus.ProcessCount[CurrentReportGeneratorStatus.GenerateCount - 1] = (flag_i / CurrentReportGeneratorStatus.GenerateBase);
                        CurrentReportGeneratorStatus.RunStatus = mflags[1].Trim() + " rows are being read.";
                        break;

                    // Unrecognised lines are only logged.
                    default:
                        Logger.Log(Message, Global);
                        break;
                }
            }
        }
        /// <summary>
        /// Every non-empty error line is appended to RunError and clears the running flag, which
        /// also makes GetRunReportStatus report hasError.
        /// </summary>
        private void OutputErrorHandler(ErrorCallBackEvent outLine)
        {
            var Message = outLine.Message;
            if (!string.IsNullOrEmpty(Message))
            {
                CurrentReportGeneratorStatus.RunError += Message + "<br/>";
                CurrentReportGeneratorStatus.StartRun = false;
                Logger.ShowError(outLine.Message, Global);
            }
        }

        /// <summary>
        /// Stops the orchestrator run by its stored id and records the cancellation as an error, so
        /// pollers see hasError; until the id arrives it does nothing. A failure while cancelling
        /// is appended to RunError rather than thrown.
        /// </summary>
        public void CancelRunReportProcess()
        {
            try
            {
                if (CurrentReportGeneratorStatus.CurrentGenerationGuid != Guid.Empty)
                {
                    _genOrchestrator.CancelGeneratorProcess(CurrentReportGeneratorStatus.CurrentGenerationGuid);
                    CurrentReportGeneratorStatus.StartRun = false;
                    CurrentReportGeneratorStatus.RunError += @"Cancel Generating a Report Process.<br/>";
                    Logger.ShowError(@"Cancel Generating a Report Process.", Global);
                }
            }
            catch (Exception ex)
            {
                CurrentReportGeneratorStatus.RunError += $@"{ex.Message}<br/>";
                Logger.ShowError(ex.Message, Global);
            }
        }

        /// <summary>
        /// Builds the polling model from the shared status. Completion needs both the Completed
        /// text and an empty RunError. Otherwise the percent is the sum of the slots minus one,
        /// floored at 0, so a single module at 100 shows 99 until Completed is set, and a sum of 50
        /// shows 49.
        /// </summary>
        public RunReportProcessModel GetRunReportStatus()
        {
            RunReportProcessModel model = new RunReportProcessModel();

            bool completed = CurrentReportGeneratorStatus.StatusReport == "Completed" && string.IsNullOrEmpty(CurrentReportGeneratorStatus.RunError);

            try
            {
                model.PercentProcessed = completed ? 100 : (CurrentReportGeneratorStatus.ProcessCount.Sum() < 1 ? 0 : CurrentReportGeneratorStatus.ProcessCount.Sum() - 1);
                // catchError and hasError carry the same value.
                model.catchError = string.IsNullOrEmpty(CurrentReportGeneratorStatus.RunError) ? false : true;
                model.hasError = string.IsNullOrEmpty(CurrentReportGeneratorStatus.RunError) ? false : true;
                model.Report = CurrentReportGeneratorStatus.StatusReport;
                model.percentCount = completed ? 100 : (CurrentReportGeneratorStatus.ProcessCount.Sum() < 1 ? 0 : CurrentReportGeneratorStatus.ProcessCount.Sum() - 1);
                model.percentBase = 100;
                model.Status = CurrentReportGeneratorStatus.RunStatus;
                model.currentIndicator = completed ? "" : CurrentReportGeneratorStatus.CurrentIndicator;
            }
            catch
            {

            }
            finally
            {
                // Once a poll has seen Completed the text is reset, so the next poll reports Not
                // Started... and no longer counts the run as completed. The reset happens even if
                // building the model failed.
                CurrentReportGeneratorStatus.StatusReport = CurrentReportGeneratorStatus.StatusReport == "Completed" ? "Not Started..." : CurrentReportGeneratorStatus.StatusReport;
            }

            return model;
        }

        /// <summary>
        /// Cancels the current run, then appends the given message as an error and logs an end
        /// marker; it returns true in every case.
        /// </summary>
        public bool SuspendGeneratorByError(string errorMsg)
        {
            CancelRunReportProcess();
            CurrentReportGeneratorStatus.RunError += $"Error: {errorMsg}<br/>";
            Logger.ShowError($"Error: {errorMsg}", Global);
            Logger.Log($"---End of generating indicators---", Global);
            return true;
        }

    }

    /// <summary>
    /// Session values keyed by name, from which the generator, data and output paths and the
    /// default generator flags are derived. Keys read here include Current Data Version and
    /// InputFileDataType.
    /// </summary>
    public class SessionConfig : Dictionary<string, string>
    {
        /// <summary>
        /// Keys of the mapping step, named through nameof.
        /// </summary>
        public enum configs { MapFile, MapInputVarList, MappedInputFile }

        private readonly Global Global;

        public SessionConfig(Global global)
        {
            Global = global;
        }

        /// <summary>
        /// Sets the value for key whether or not the key is already present.
        /// </summary>
        public void AddOrUpdateConfig(string key, string val)
        {
            if (!ContainsKey(key))
            {
                Add(key, val);
            }
            else
            {
                this[key] = val;
            }
        }

        /// <summary>
        /// A linear search; for a missing key FirstOrDefault returns the default pair, so the
        /// result is null.
        /// </summary>
        public string GetConfigValue(string key) => this.FirstOrDefault(c => c.Key == key).Value;

        /// <summary>
        /// Returns the key itself when present, or null when it is not.
        /// </summary>
        public string GetConfigKey(string key) => this.FirstOrDefault(c => c.Key == key).Key;

        /// <summary>
        /// Returns null when either part is null. On Linux every backslash becomes a forward slash,
        /// including any inside the parts, so a\b combined with c gives a/b/c.
        /// </summary>
        public static string PathCombine(string firstbath, string secondepath)
        {
            if (firstbath == null || secondepath == null) return null;

            var path = Path.Combine(firstbath, secondepath);

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                path = path.Replace("\\", "/");
            }

            return path;
        }

        /// <summary>
        /// Same as the two-part version but without the null check, so a null part makes
        /// Path.Combine throw.
        /// </summary>
        public static string PathCombine(string firstbath, string secondepath, string thirdpath)
        {
            var path = Path.Combine(firstbath, secondepath, thirdpath);

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                path = path.Replace("\\", "/");
            }

            return path;
        }

        public string MappedFileName => "input_mapped.csv";
        public string MappedAndCrosswalkedFileName => "input_mapped_crosswalked.csv";

        /// <summary>
        /// The executable inside the version folder: GeneratorFolderPath/&lt;Current Data
        /// Version&gt;/MeasuresGenerator.exe.
        /// </summary>
        public string GeneratorExePath => Path.Combine(
            Global.GeneratorFolderPath,
            GetConfigValue("Current Data Version")!,
            "MeasuresGenerator.exe");

        /// <summary>
        /// One Data path per subfolder of the generator path; GetDirectories throws if that folder
        /// does not exist.
        /// </summary>
        public List<string> GeneratorDataFolderPath => new DirectoryInfo(GetGeneratorPath())
            .GetDirectories()
            .Select(x => Path.Combine(x.FullName, "Data"))
            .ToList();

        public string OutputFolderPath => Path.Combine(
            Global.CurrentUploadFilePath,
            "Output",
            GetConfigValue("Current Data Version")!);

        /// <summary>
        /// Returns PRDAYFlag, MDCFlag and CovidFlag as integers, with MDCFlag as 1 or 0. Each
        /// defaultFlags.json found in a generator subfolder's Data folder overwrites the values
        /// from the one before, so the last folder listed wins. A flag missing from a file takes
        /// the year default, and when no file is found all three take it.
        /// </summary>
        public Dictionary<string, int> DefaultGeneratorFlags(string dataVersion)
        {
            dataVersion = QiDataVersionHelper.GetVersionNumber(dataVersion);

            // The year is the first four characters of the normalised version, so a version
            // starting 2023 gives 2023. An empty, short or non-numeric version falls back to 2024,
            // and every year from 2024 on shares the 2024 defaults.
            int year = (string.IsNullOrEmpty(dataVersion) || dataVersion.Length < 4)
                ? 2024
                : (!Int32.TryParse(dataVersion.Substring(0, 4), out var tempver)) ? 2024
                : Int32.Parse(dataVersion.Substring(0, 4));

            //Use last
            var defaultQIOption = year >= 2024 ? QiConstants.DefaultOptionsByYear[2024] : QiConstants.DefaultOptionsByYear[year];

            Dictionary<string, int> flags = new();
            var dataType = GetConfigValue("InputFileDataType");

            var generatorPath = GetGeneratorPath();

            if (Path.Exists(generatorPath))
            {
                string[] allfolders = Directory.GetDirectories(generatorPath);
                foreach (string directory in allfolders)
                {
                    var dir = Path.Combine(directory, "Data", $"defaultFlags.json");
                    if (File.Exists(dir))
                    {
                        var obj = JObject.Parse(File.ReadAllText(dir));
                        flags["PRDAYFlag"] = obj != null && obj["PRDAYFlag"] != null ? obj["PRDAYFlag"].Value<int>() : defaultQIOption.PRDAYFlag;
                        flags["MDCFlag"] = obj != null && obj["MDCFlag"] != null ? obj["MDCFlag"].Value<bool>() ? 1 : 0 : defaultQIOption.MDCFlag ? 1 : 0;
                        flags["CovidFlag"] = obj != null && obj["CovidFlag"] != null ? obj["CovidFlag"].Value<int>() : defaultQIOption.CovidFlag;
                    }
                }
            }

            if (flags.Keys.Count == 0)
            {
                flags.Add("PRDAYFlag", defaultQIOption.PRDAYFlag);
                flags.Add("MDCFlag", defaultQIOption.MDCFlag ? 1 : 0);
                flags.Add("CovidFlag", defaultQIOption.CovidFlag);
            }

            return flags;
        }

        /// <summary>
        /// Returns the COVID option texts from the last defaultFlags.json that has a CovidOptionTxt
        /// array. When no such file is found or the array is empty, the year's defaults are used,
        /// and years from 2024 on use the 2024 defaults.
        /// </summary>
        public List<string> CovidOptionText(int YrVersion) 
        {
            var defaultQIOption = new DefaultOption();
            if (YrVersion >= 2024)
                defaultQIOption = QiConstants.DefaultOptionsByYear[2024];
            else
                defaultQIOption = QiConstants.DefaultOptionsByYear[YrVersion];

            List<string> covidText = new List<string>();

            var generatorPath = GetGeneratorPath();
            if (Path.Exists(generatorPath))
            {
                string[] allfolders = Directory.GetDirectories(generatorPath);
                foreach (string directory in allfolders)
                {
                    var dir = Path.Combine(directory, "Data", $"defaultFlags.json");
                    if (File.Exists(dir))
                    {
                        var obj = JObject.Parse(File.ReadAllText(dir));
                        if (obj != null && obj["CovidOptionTxt"] != null)
                        {
                            covidText = ((JArray)obj["CovidOptionTxt"]!).ToObject<List<string>>();
                        }
                    }
                }
            }

            if (covidText.Count == 0) {
                covidText = defaultQIOption.CovidOptionTxt;
            }
            return covidText;
        }

        /// <summary>
        /// Picks the year the same way as DefaultGeneratorFlags, but on the raw dataVersion without
        /// normalising it first. The last defaultFlags.json found decides the text, falling back to
        /// the year default when it lacks CovidWarningTxt; an empty text after the loop also falls
        /// back.
        /// </summary>
        public string CovidWarningText(string? dataVersion) {
            int year = (string.IsNullOrEmpty(dataVersion) || dataVersion.Length < 4)
                ? 2024
                : (!Int32.TryParse(dataVersion.Substring(0, 4), out var tempver)) ? 2024
                : Int32.Parse(dataVersion.Substring(0, 4));

            DefaultOption defaultQIOption = new DefaultOption();
            if (year >= 2024)
                defaultQIOption = QiConstants.DefaultOptionsByYear[2024];
            else
                defaultQIOption = QiConstants.DefaultOptionsByYear[year];

            DirectoryInfo dirInfo = new DirectoryInfo(Global.GeneratorFolderPath);
            DirectoryInfo[] array = dirInfo.GetDirectories();
            var covidwarningText = "";
            var generatorPath = GetGeneratorPath();

            if (Path.Exists(generatorPath))
            {
                string[] allfolders = Directory.GetDirectories(generatorPath);
                foreach (string directory in allfolders)
                {
                    var dir = Path.Combine(directory, "Data" , $"defaultFlags.json");
                    if (File.Exists(dir))
                    {
                        JObject obj = JObject.Parse(File.ReadAllText(dir));
                        covidwarningText = obj != null && obj["CovidWarningTxt"] != null ? obj["CovidWarningTxt"].Value<string>() : defaultQIOption.CovidWarningTxt;
                    }
                }
            }
            if (string.IsNullOrEmpty(covidwarningText)) covidwarningText = defaultQIOption.CovidWarningTxt;
            return covidwarningText;
        }

        /// <summary>
        /// The folder for the current data type and version: with InputFileDataType X and version
        /// 2023 it is GeneratorFolderPath/X_2023. A missing setting leaves its side of the
        /// underscore empty.
        /// </summary>
        public string GetGeneratorPath()
        {
            var dataType = GetConfigValue("InputFileDataType");
            var foldername = dataType + "_" + GetConfigValue("Current Data Version");
            return Path.Combine(Global.GeneratorFolderPath, foldername);
        }

    }
}
