/*
 * Runs one indicator-generation job and reports its progress. CallGenerator resets a shared status
 * object, reads the input file's header to count DX and PR columns, builds a flags string from
 * stored file-level options, and hands the job to GenOrchestrator, blocking until it returns.
 * Progress and error lines from the orchestrator come back through OutputHandler and
 * OutputErrorHandler, which parse them into _currentGeneratorStatus. GetGeneratorStatus turns that
 * shared state into a GeneratorProgressModel for display. Other helpers turn stored option values
 * into display texts, load version settings and check the mapped input file for required columns.
 */
using DalvoVik.Generator;
using DalvoVik.Generator.Infrastructure.Models;
using DalvoVik.Generator.Infrastructure.Models.Events;
using DalvoVik.Models;
using DalvoVik.Repositories;
using CsvHelper;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Text.RegularExpressions;

namespace DalvoVik.Business
{
    public class GenerateIndicators
    {
        private readonly QiOptionsRepository _qiOptionsRepository;
        private readonly Global Global;
        private readonly GenOrchestrator _genOrchestrator;
        private readonly TelemetryLogger _telemetryLogger;
        /// <summary>
        /// Single mutable status shared by the run, the callbacks and the polling methods. It stays
        /// null until InitializeProcessVariables runs, and every method that reads it dereferences
        /// it without a check.
        /// </summary>
        private GenerateIndicatorStatus _currentGeneratorStatus;

        public GenerateIndicators(QiOptionsRepository qiOptionsRepository, Global global, GenOrchestrator genOrchestrator, TelemetryLogger logger)
        {
            this._qiOptionsRepository = qiOptionsRepository;
            Global = global;
            _genOrchestrator = genOrchestrator;
            _telemetryLogger = logger;
        }

        /// <summary>
        /// Replaces any previous status with a fresh object in the "Processing" state. The output
        /// list and the row, summary and sorting counters are set here only when action is exactly
        /// "-generate". OutputHandler adds paths to OutputFilePath, so it relies on that list
        /// having been created.
        /// </summary>
        public void InitializeProcessVariables(string action)
        {
            _currentGeneratorStatus = new GenerateIndicatorStatus
            {
                ActionParam = action,
                StartGenerator = false,
                ComorbidityPercent = 0,
                ComorbidityTotal = 0,
                ComorbidityCurrent = 0,
                ComorbidityModuleNo = 0,
                IsGeneratorComplete = false,
                IsComorbidityComplete = false,
                Status = "Processing"
            };

            if (_currentGeneratorStatus.ActionParam == "-generate")
            {
                _currentGeneratorStatus.OutputFilePath = new List<string>();
                _currentGeneratorStatus.GenerateCurrent = 0;
                _currentGeneratorStatus.GenerateTotal = 0;
                _currentGeneratorStatus.GenerateModuleNo = 0;
                _currentGeneratorStatus.Percent = 0;
                _currentGeneratorStatus.SummaryPercent = 0;
                _currentGeneratorStatus.SummaryProcess = 0;
                _currentGeneratorStatus.SortingStatusCurrent = 0;
            }
        }
        /// <summary>
        /// After this call, the status, cancel, query-list and output methods throw until
        /// InitializeProcessVariables runs again.
        /// </summary>
        public void ClearProcessVariables() { _currentGeneratorStatus = null; }
        /// <summary>
        /// Returns (success, message). A failure anywhere inside the try block, including an empty
        /// mlist or an orchestrator exception, is turned into (false, "Error executing the
        /// generator: ...") rather than thrown.
        /// </summary>
        public (bool, string) CallGenerator(string dataVersion, string inputfile, List<string> mlist, string action, int YrVersion)
        {
            bool result = false;
            InitializeProcessVariables(action);
            QIBase qibase = new();
            // Earlier results are cleared before anything new is written, so a failed run does not
            // leave the previous run's results behind.
            qibase.ClearResults(this.Global);

            // Output is placed beside the input file. The null-forgiving operator assumes
            // inputfile includes a directory part.
            string output_location = Path.GetDirectoryName(inputfile)!;
            if (!Directory.Exists(output_location))
            {
                Directory.CreateDirectory(output_location);
                Thread.Sleep(100);
            }

            Logger.Log("input file: " + inputfile, this.Global);

            string ae_output_location = string.Empty;
            // Results go to an Output\<dataVersion> subfolder of the input folder, joined by
            // SessionConfig.PathCombine. For example, input C:\data\in.csv with version v1 gives
            // C:\data\Output\v1.
            ae_output_location = SessionConfig.PathCombine(output_location, "Output\\" + dataVersion);
            if (!Directory.Exists(ae_output_location)) { Directory.CreateDirectory(ae_output_location); }

            int covidflag = 0;
            int prday_flag = 0;

            Logger.Log("ae-outputlocationGenerator: " + ae_output_location, this.Global);

            if (_currentGeneratorStatus.StartGenerator) return (false, "Generator is already in progress");

            try
            {
                _currentGeneratorStatus.StartGenerator = true;
                Logger.Log("---Start generating indicators---", this.Global);
                _currentGeneratorStatus.ModuleList = mlist;
                int ndxCnt = 0, nprCnt = 0;
                // Only the exact option value "Comma" selects a comma; any other value, including
                // a missing one, selects tab.
                char[] sepData = this.Global.OtherOptions.SelSeparator == "Comma" ? new char[] { ',' } : new char[] { '\t' };
                // File.ReadLines is lazy. Count() reads the whole file once, and FirstOrDefault
                // opens it again to read just the header.
                var lineStrData = File.ReadLines(inputfile);
                // GenerateTotal counts every line including the header, so a file of 1000 records
                // plus a header gives 1001.
                _currentGeneratorStatus.GenerateTotal = lineStrData.Count();
                var csvHeader = lineStrData.FirstOrDefault();
                if (csvHeader != null)
                {
                    var csvHeaderArray = csvHeader.Split(sepData);
                    // Counts header columns whose names begin with DX or PR followed by a digit.
                    // For example, DX1 through DX30 gives ndxCnt = 30. The counts are passed to
                    // the generator as NDX and NPR flags.
                    ndxCnt = csvHeaderArray.Count(x => new Regex("^DX\\d+").IsMatch(x));
                    nprCnt = csvHeaderArray.Count(x => new Regex("^PR\\d+").IsMatch(x));
                    // Counts above 35 diagnoses or 30 procedures are only logged; the run still
                    // continues.
                    if (ndxCnt > 35 || nprCnt > 30)
                    {
                        Logger.Log($"Number of Diagnosis code: {ndxCnt} and Number of procedure code: {nprCnt}.", this.Global);
                    }
                }
                // A missing or non-numeric CovidFlag stops the run only for Inpatient data. For
                // other data types TryParse leaves covidflag at 0 and generation goes on.
                if (!int.TryParse(_qiOptionsRepository.GetByNameFileLevel("CovidFlag", this.Global)?.Value, out covidflag))
                {
                    if (this.Global.FileUploadDataType.Equals("Inpatient", StringComparison.OrdinalIgnoreCase))
                    {
                        _currentGeneratorStatus.StartGenerator = false;
                        _currentGeneratorStatus.GenerateError += string.Format("Error: Can not find generation options.<br/>");
                        Logger.ShowError(string.Format("Error: Can not find generation options."), this.Global);
                        Logger.Log("---End of generating indicators---", this.Global);
                        return (false, "Error executing the generator: Can not find generation options.");
                    }
                }

                // A missing or non-numeric PRDAYFlag is treated as 0.
                if (!int.TryParse(_qiOptionsRepository.GetByNameFileLevel("PRDAYFlag", this.Global)?.Value, out prday_flag))
                {
                    prday_flag = 0;
                }

                string? mdcProvidedOptionValue = _qiOptionsRepository.GetByNameFileLevel("FileOptions", this.Global)?.Value;
                bool MDCProvided = true;
                // MDCProvided stays true only when the FileOptions option is absent; any stored
                // value, even an empty one, turns it off.
                if (mdcProvidedOptionValue != null) { MDCProvided = false; }
                // Example: PRDAY 1, COVID 2, MDC provided, 30 DX and 25 PR columns gives
                // "PRDAY:1,COVID_19:2,MDC_PROVIDED:1,NDX:30,NPR:25". From 2024 onward the COVID_19
                // entry is dropped and the rest is unchanged.
                var flags = $"PRDAY:{prday_flag},COVID_19:{covidflag},MDC_PROVIDED:{(MDCProvided ? "1" : "0")}";

                if (YrVersion >= 2024)
                    flags = $"PRDAY:{prday_flag},MDC_PROVIDED:{(MDCProvided ? "1" : "0")}";

                if (ndxCnt > 0)
                    flags += $",NDX:{ndxCnt}";

                if (nprCnt > 0)
                    flags += $",NPR:{nprCnt}";

                // Only the first module is sent to the orchestrator, while ModuleList keeps the
                // full list for progress reporting. An empty mlist throws here and is reported
                // through the outer catch.
                var module = mlist[0];
                GenParams genParams = new GenParams
                {
                    action = OperationType.generate.ToString(),
                    module = module,
                    version = dataVersion,
                };
                genParams.parameters.Add("saveto", ae_output_location);
                genParams.parameters.Add("input", inputfile);
                genParams.parameters.Add("flags", flags);
                try
                {
                    // Task.Run(...).Wait() blocks the calling thread until the orchestrator
                    // finishes. Any exception arrives wrapped in an AggregateException. The first
                    // callback stores the run's Guid so CancelGeneratorProcess can target this
                    // run; the others route progress and error messages to the handlers below.
                    Task.Run(async () =>
                    {
                        await _genOrchestrator.Run(genParams, x => _currentGeneratorStatus.CurrentGenerationGuid = x, progress => OutputHandler(progress), error => OutputErrorHandler(error));
                    }).Wait();
                }
                catch (Exception ex)
                {
                    // Logs and rethrows so the outer catch records the failure and returns false.
                    _telemetryLogger.LogErrorTelemetry(ex);
                    Logger.ShowError("Error starting process: " + ex.Message, this.Global);
                    throw;
                }

                // A failure in the run is passed on to the outer catch, so only a finished run is
                // marked complete. Errors reported through callbacks reach the caller only through
                // GenerateError and the log.
                _currentGeneratorStatus.ComorbidityPercent = 100;
                _currentGeneratorStatus.IsGeneratorComplete = true;
                result = _currentGeneratorStatus.IsGeneratorComplete;
            }
            catch (Exception ex)
            {
                // Clears the running flag and appends the message with an HTML line break, because
                // GenerateError is shown as HTML by the status view.
                _currentGeneratorStatus.StartGenerator = false;
                _currentGeneratorStatus.GenerateError += string.Format("Error: {0}<br/>", ex.Message);
                _telemetryLogger.LogErrorTelemetry(ex);
                Logger.ShowError(string.Format("Error: {0}", ex.Message), this.Global);
                Logger.Log("---End of generating indicators---", this.Global);
                return (false, "Error executing the generator: " + ex.Message);
            }

            return (result, result ? "Completed" : "Unknown error executing generator");
        }

        /// <summary>
        /// Each message is split on ':' and its first segment, lowercased, selects the action. For
        /// example, "Outfile Rows: 5000" sets GenerateCurrent to 5000 and logs it, because 5000 %
        /// 5000 == 0. Numeric cases use int.Parse, which throws FormatException on a non-numeric
        /// value.
        /// </summary>
        private void OutputHandler(ProgressCallBackEvent outLine)
        {
            var outputResult = outLine.Message;
            if (!string.IsNullOrEmpty(outputResult))
            {
                var outputResults = outputResult.Split(':').ToList();
                switch (outputResults[0].ToLower())
                {
                    case "outfile success":
                        // The path is the trimmed text after the first "saved as" in the unsplit
                        // message, so the colon in a Windows path survives. For example, "Outfile
                        // Success: saved as C:\out\r.csv" gives C:\out\r.csv. With no colon or no
                        // "saved as" the path is empty and an error is recorded instead.
                        var outfilepath = outputResults.Count >= 2 ? outputResult.Split(new[] { "saved as" }, StringSplitOptions.None).ToList().Count >= 2 ? outputResult.Split(new[] { "saved as" }, StringSplitOptions.None).ToList()[1].Trim() : "" : "";
                        // Success means every row was scanned, so the row counter jumps to the
                        // total.
                        _currentGeneratorStatus.GenerateCurrent = _currentGeneratorStatus.GenerateTotal;
                        Logger.Log($"Generator Output: Total {_currentGeneratorStatus.GenerateCurrent} rows scanned", this.Global);
                        if (!string.IsNullOrEmpty(outfilepath))
                        {
                            // A saved output file clears any error text gathered earlier in the
                            // run.
                            _currentGeneratorStatus.GenerateError = "";
                            Global.MeasuresOuputFileName = Path.GetFileName(outfilepath);
                            _currentGeneratorStatus.OutputFilePath.Add(outfilepath);
                            Logger.Log("Generator Output: " + outputResult, this.Global);
                        }
                        else
                        {
                            _currentGeneratorStatus.GenerateError += string.Format("No output file is generated.<br/>");
                            Logger.ShowError(string.Format("No output file is generated"), this.Global);
                        }

                        // Emergency runs are marked Completed here. Other data types stay
                        // "Processing" until an "outfile updated success" message arrives.
                        if (this.Global.FileUploadDataType.Equals("Emergency", StringComparison.OrdinalIgnoreCase))
                        {
                            _currentGeneratorStatus.Status = "Completed";
                            _currentGeneratorStatus.ComorbidityCurrent = _currentGeneratorStatus.ComorbidityTotal;
                            _currentGeneratorStatus.ComorbidityPercent = 100;
                        }
                        

                        _currentGeneratorStatus.StartGenerator = false;
                        break;
                    // Uses the same path extraction as above, but does not change
                    // MeasuresOuputFileName; the updated file is simply added to the output list.
                    case "outfile updated success":
                        //MeasureMaker updated the output file with comorbidity calculation lines
                        _currentGeneratorStatus.Status = "Completed";
                        _currentGeneratorStatus.ComorbidityCurrent = _currentGeneratorStatus.ComorbidityTotal;
                        _currentGeneratorStatus.ComorbidityPercent = 100;
                        var outfilepath2 = outputResults.Count >= 2 ? outputResult.Split(new[] { "saved as" }, StringSplitOptions.None).ToList().Count >= 2 ? outputResult.Split(new[] { "saved as" }, StringSplitOptions.None).ToList()[1].Trim() : "" : "";
                        if (!string.IsNullOrEmpty(outfilepath2))
                        {
                            _currentGeneratorStatus.GenerateError = "";
                            _currentGeneratorStatus.OutputFilePath.Add(outfilepath2);
                            Logger.Log("Generator Output: " + outputResult, this.Global);
                        }
                        else
                        {
                            _currentGeneratorStatus.GenerateError += string.Format("No output file is generated.<br/>");
                            Logger.ShowError(string.Format("No output file is generated"), this.Global);
                        }

                        _currentGeneratorStatus.StartGenerator = false;
                        break;
                    case "sorting status":
                        _currentGeneratorStatus.SortingStatusCurrent = int.Parse(outputResults[1].Trim());
                        break;
                    case "outfile rows":
                        // Row progress is attributed to the module number taken from the most
                        // recent "module #" message.
                        _currentGeneratorStatus.GenerateModuleNo = _currentGeneratorStatus.CurrentModuleCount;
                        _currentGeneratorStatus.GenerateCurrent = int.Parse(outputResults[1].Trim());
                        if (_currentGeneratorStatus.GenerateCurrent % 5000 == 0)
                        {
                            Logger.Log($"Generator Output: Total {_currentGeneratorStatus.GenerateCurrent} rows scanned", this.Global);
                        }
                        break;
                    case "outfile comorbidity calculation rows":
                        _currentGeneratorStatus.ComorbidityModuleNo = _currentGeneratorStatus.CurrentModuleCount;
                        _currentGeneratorStatus.ComorbidityCurrent = int.Parse(outputResults[1].Trim());
                        break;
                    case "module #":
                        _currentGeneratorStatus.CurrentModuleCount = int.Parse(outputResults[1].Trim());
                        break;
                    // Records the error and clears the running flag, but does not stop the
                    // orchestrator itself.
                    case "error":
                        _currentGeneratorStatus.GenerateError += $"{outputResult}<br/>";
                        Logger.ShowError(outputResult, this.Global);
                        _currentGeneratorStatus.StartGenerator = false;
                        break;
                    case "current indiciator":
                        
                        break;
                    case "delfile rows":
                    case "delfile success":
                        // Delete messages move the module number back to one below the current
                        // count, never below zero.
                        _currentGeneratorStatus.GenerateModuleNo = _currentGeneratorStatus.CurrentModuleCount > 0 ? _currentGeneratorStatus.CurrentModuleCount - 1 : 0;
                        break;
                    case "summary process":
                        // The value has the form "percent || process". For example, "Summary
                        // Process: 40 || 2" sets SummaryPercent to 40 and SummaryProcess to 2.
                        // Without "||", or without a colon, both become 0.
                        _currentGeneratorStatus.SummaryPercent = int.Parse(outputResults.Count >= 2 ? outputResults[1].Split(new[] { "||" }, StringSplitOptions.None).ToList().Count >= 2 ? outputResults[1].Split(new[] { "||" }, StringSplitOptions.None).ToList()[0].Trim() : "0" : "0");
                        _currentGeneratorStatus.SummaryProcess = int.Parse(outputResults.Count >= 2 ? outputResults[1].Split(new[] { "||" }, StringSplitOptions.None).ToList().Count >= 2 ? outputResults[1].Split(new[] { "||" }, StringSplitOptions.None).ToList()[1].Trim() : "0" : "0");
                        break;
                    // Messages with any other prefix are only logged.
                    default:
                        Logger.Log("Generator Output: " + outputResult, this.Global);
                        break;
                }
            }
        }
        /// <summary>
        /// Empty messages are ignored. Otherwise the message goes into GenerateError, the stack
        /// trace is shown on its own line, the running flag is cleared and telemetry is sent.
        /// </summary>
        private void OutputErrorHandler(ErrorCallBackEvent outLine)
        {
            var outputResult = outLine.Message;
            if (!string.IsNullOrEmpty(outputResult))
            {
                _currentGeneratorStatus.GenerateError += $"{outputResult}<br/>";
                Logger.ShowError(outputResult, this.Global);
                if (!string.IsNullOrEmpty(outLine.StackTrace))
                {
                    Logger.ShowError(outLine.StackTrace, this.Global);
                }
                _currentGeneratorStatus.StartGenerator = false;
                _telemetryLogger.LogErrorTelemetry("GenerateIndictors", outputResult, string.Empty);
            }
        }
        /// <summary>
        /// The orchestrator is called only once the run has reported its Guid; before that there is
        /// nothing to cancel. The running flag is cleared in every case, even when cancelling
        /// throws.
        /// </summary>
        public void CancelGeneratorProcess()
        {
            try
            {
                if (_currentGeneratorStatus.CurrentGenerationGuid != Guid.Empty)
                {
                    _genOrchestrator.CancelGeneratorProcess(_currentGeneratorStatus.CurrentGenerationGuid);
                    _currentGeneratorStatus.GenerateError += "Cancel Generator Process.<br/>";
                    Logger.ShowError("Cancel Generator Process.", this.Global);
                }
            }
            catch (Exception ex)
            {
                _currentGeneratorStatus.GenerateError += $"{ex.Message}<br/>";
                Logger.ShowError(ex.Message, this.Global);
                _telemetryLogger.LogErrorTelemetry(ex);
            }

            _currentGeneratorStatus.StartGenerator = false;
        }

        /// <summary>
        /// The while loop always breaks after one pass, so this builds one snapshot. Percent uses
        /// integer arithmetic. For example, 500 of 1000 rows, 2 modules and module 1, without
        /// sorting: 500*100/1000/2*1 = 25. With sorting at 20: 20 + 500*80/1000/2*1 = 40.
        /// </summary>
        public GeneratorProgressModel GetGeneratorStatus()
        {
            GeneratorProgressModel gpm = new GeneratorProgressModel();

            while (true)
            {

                int numberModuleItems = _currentGeneratorStatus.ModuleList.Count();
                _currentGeneratorStatus.Percent = _currentGeneratorStatus.SortingStatusCurrent > 0 ? _currentGeneratorStatus.SortingStatusCurrent + (_currentGeneratorStatus.GenerateTotal != 0 && numberModuleItems != 0 ? ((_currentGeneratorStatus.GenerateCurrent * (100 - _currentGeneratorStatus.SortingStatusCurrent)) / _currentGeneratorStatus.GenerateTotal / numberModuleItems) * _currentGeneratorStatus.GenerateModuleNo : 0) : (_currentGeneratorStatus.GenerateTotal != 0 && numberModuleItems != 0 ? (_currentGeneratorStatus.GenerateCurrent * 100 / _currentGeneratorStatus.GenerateTotal / numberModuleItems) * _currentGeneratorStatus.GenerateModuleNo : 0);
                
                // 100 is shown as 99 until Status becomes "Completed", so the display cannot reach
                // full before the final output message.
                if (_currentGeneratorStatus.Status == "Processing" && _currentGeneratorStatus.Percent == 100)//99% when generating more files
                {
                    _currentGeneratorStatus.Percent = 99;
                }
                string current_module = "";
                if (_currentGeneratorStatus.ModuleList.Count != 0)
                {
                    // Module numbers are 1-based; 0 means none has been reported yet, so the first
                    // module is shown.
                    current_module = _currentGeneratorStatus.GenerateModuleNo == 0 ? _currentGeneratorStatus.ModuleList[0] : _currentGeneratorStatus.ModuleList[_currentGeneratorStatus.GenerateModuleNo - 1];
                }

                gpm = new GeneratorProgressModel
                {
                    Status = _currentGeneratorStatus.Status,
                    CurrentTask = "Generate indicators...",
                    CurrentIndicator = current_module,
                    CurrentRule = "",
                    NumberOfQueries = _currentGeneratorStatus.GenerateTotal * _currentGeneratorStatus.ModuleList.Count(),
                    CurrentQueryNumber = _currentGeneratorStatus.GenerateModuleNo - 1 >= 0 ? (_currentGeneratorStatus.GenerateModuleNo - 1) * _currentGeneratorStatus.GenerateTotal + _currentGeneratorStatus.GenerateCurrent : _currentGeneratorStatus.GenerateCurrent,
                    CurrentNumberOfErrors = 0
                };
                // Emergency data with no rows scanned yet shows "Sorting Input Records". Otherwise
                // an active summary is named, and if neither applies the query counts are shown.
                gpm.CurrentMessage = this.Global.FileUploadDataType == "Emergency" && _currentGeneratorStatus.SortingStatusCurrent >= 0 && _currentGeneratorStatus.GenerateCurrent == 0 ? "Sorting Input Records" :
                    (_currentGeneratorStatus.SummaryProcess > 0 ? "Summary " + current_module + " Output" : gpm.CurrentQueryNumber.ToString() + " of " + gpm.NumberOfQueries.ToString() + " queries completed");
                gpm.IsSortExecuting = this.Global.FileUploadDataType == "Emergency" && _currentGeneratorStatus.SortingStatusCurrent >= 0 && _currentGeneratorStatus.GenerateCurrent == 0;
                gpm.QueriesList = "";
                gpm.PercentProcessed = _currentGeneratorStatus.Percent;
                gpm.Progress2CurrentStep = _currentGeneratorStatus.ComorbidityCurrent;
                gpm.Progress2NumberOfSteps = _currentGeneratorStatus.ComorbidityTotal;
                gpm.Progress2Percent = _currentGeneratorStatus.ComorbidityPercent;
                // HasError is true whenever any error text has been gathered, even if the run
                // later completed.
                gpm.HasError = (string.IsNullOrEmpty(_currentGeneratorStatus.GenerateError) ? 0 : 1) != 0;
                gpm.ErrorMsg = _currentGeneratorStatus.GenerateError;
                gpm.Outputfilepath = _currentGeneratorStatus.OutputFilePath;
                // The read percentage is shown only while a summary is running and overall
                // progress is below 100.
                gpm.Progress2Message = (_currentGeneratorStatus.SummaryProcess > 0 && _currentGeneratorStatus.Percent < 100) ? $"Read {_currentGeneratorStatus.SummaryPercent}%" : null;
                gpm.IsDataRequiredPreprocessing = this.Global.FileUploadDataType == "Emergency";
                gpm.ProcessResults(this.Global);
                break;
            }

            return gpm;
        }
        /// <summary>
        /// Builds the option values and texts for display as an anonymous object. A missing,
        /// non-numeric or -1 CovidFlag becomes 2 ("No Exclusions for COVID"). From 2024 onward it
        /// is forced to -1, whose text is "Not Select". MDCFlag defaults to true but is reported as
        /// false unless MDC is mapped.
        /// </summary>
        public object GetGenerateOptionFlags(Generated generated, int YrVersion, SessionConfig _sessionconfig)
        {
            List<string> OptionalItems = _sessionconfig.CovidOptionText(YrVersion);
            
            if (!int.TryParse(_qiOptionsRepository.GetByNameFileLevel("CovidFlag", this.Global)?.Value, out int GeneratedCovidFlag) || GeneratedCovidFlag == -1)
            {
                GeneratedCovidFlag =2;
            }

            if (YrVersion >= 2024) GeneratedCovidFlag = -1;

            if (!int.TryParse(_qiOptionsRepository.GetByNameFileLevel("PRDAYFlag", this.Global)?.Value, out int GeneratedPRDAYFlag))
            {
                GeneratedPRDAYFlag = 0;
            }

            if (!bool.TryParse(_qiOptionsRepository.GetByNameFileLevel("MDCFlag", this.Global)?.Value, out bool GeneratedMDCFlag))
            {
                GeneratedMDCFlag = true;
            }

            return new
            {
                GeneratedCovidFlag,
                GeneratedCovidText = GetCovidFlagText(GeneratedCovidFlag),
                GeneratedPRDAYFlag,
                GeneratedPRDAYText = GetPRDAYFlagText(GeneratedPRDAYFlag),
                PRDAYCheckFlag = GeneratedPRDAYFlag == 1,
                GeneratedMDCFlag = this.Global.IsMDCMapped ? GeneratedMDCFlag : false,
                MDCAllRecordsMissing = this.Global.MDCAllRecordsMissing,
                IsMDCMapped = this.Global.IsMDCMapped,
                OptionalItems
            };
        }
        /// <summary>
        /// Only 1, 2 and 3 have texts; any other value gives "Not Select".
        /// </summary>
        public static string GetCovidFlagText(int flag)
        {
            var covidFlag = "Not Select";
            switch (flag)
            {
                case 1: covidFlag = "Exclude COVID Discharges"; break;
                case 2: covidFlag = "No Exclusions for COVID"; break;
                case 3: covidFlag = "Exclude Non-COVID Discharges"; break;
            }
            return covidFlag;
        }
        /// <summary>
        /// Only 0 and 1 have texts; any other value gives "Not Select".
        /// </summary>
        public static string GetPRDAYFlagText(int flag)
        {
            var flagText = "Not Select";
            switch (flag)
            {
                case 0: flagText = "PRDAY is not included"; break;
                case 1: flagText = "PRDAY is included"; break;
            }
            return flagText;
        }

        /// <summary>
        /// Maps whether the data carries MDC values to its display text.
        /// </summary>
        public static string GetMDCFlagText(bool flag)
        {
            var flagText = "Not Select";
            switch (flag)
            {
                case true: flagText = "Data has MDC from MS-DRG Grouper"; break;
                case false: flagText = "Data does not have MDC"; break;
            }
            return flagText;
        }
        /// <summary>
        /// Cancelling first clears the running flag before the "-Error:"-prefixed message is
        /// appended. The method always returns true.
        /// </summary>
        public bool SuspendGeneratorByError(string errorMsg)
        {
            this.CancelGeneratorProcess();
            _currentGeneratorStatus.GenerateError += string.Format("-Error: {0}<br/>", errorMsg);
            Logger.ShowError(string.Format("-Error: {0}", errorMsg), this.Global);
            Logger.Log("---End of generating indicators - suspending ---", this.Global);
            _telemetryLogger.LogErrorTelemetry("GenerateIndicator: Suspended", errorMsg, string.Empty);
            return true;
        }
        /// <summary>
        /// Produces a tab-separated header line plus one line per module. For example, modules A
        /// and B give "Task\tIndicator\nIndicators\tA\nIndicators\tB".
        /// </summary>
        public string getQueriesList()
        {
            string result = "Task\tIndicator";
            foreach (var item in _currentGeneratorStatus.ModuleList)
            {
                result += "\nIndicators\t" + item;
            }

            return result;
        }
        /// <summary>
        /// The dictionary holds the status object's own lists, so later changes to the status show
        /// through it.
        /// </summary>
        public Dictionary<string, List<string>> GetGeneratedOutput()
        {
            Dictionary<string, List<string>> keyValues = new Dictionary<string, List<string>>();
            keyValues.Add("module", _currentGeneratorStatus.ModuleList);
            keyValues.Add("outputfiles", _currentGeneratorStatus.OutputFilePath);
            return keyValues;
        }
        /// <summary>
        /// Settings are stored as JSON under "version_" plus the current data version, for example
        /// "version_v2024". When nothing is stored, defaults from SessionConfig are used instead.
        /// </summary>
        public VersionController GetVersionController(SessionConfig _sessionConfig)
        {
            string currentDataVersion = _sessionConfig.GetConfigValue("Current Data Version");
            string configKey = "version_" + currentDataVersion;
            string val = _qiOptionsRepository.GetByNameFileLevel(configKey, this.Global)?.Value;
            VersionController versionController = val == null ? VersionController.Init(_sessionConfig.DefaultGeneratorFlags(currentDataVersion)) : JsonConvert.DeserializeObject<VersionController>(val);
            return versionController;
        }
        /// <summary>
        /// Each subfolder of the generator path may hold Data\defaultFlags.json. A later folder
        /// overwrites RequiredFields and WarningText from an earlier one, and
        /// Directory.GetDirectories does not guarantee any order.
        /// </summary>
        public object GetMissingRequiredFields(int YrVersion,SessionConfig _sessionconfig)
        {
            string genPath = _sessionconfig.GetGeneratorPath();
            string msg = string.Empty;
            // JSON path to RequiredFields
            JArray requiredFields = new JArray();
            if (System.IO.Path.Exists(genPath)) {  
                // Get all version folders under genPath
                string[] versionDirs = Directory.GetDirectories(genPath);
                foreach (var directory in versionDirs)
                {
                    string flagPath = Path.Combine(directory, "Data", "defaultFlags.json");
                    if (File.Exists(flagPath))
                    {
                        JObject json = JObject.Parse(File.ReadAllText(flagPath));
                        // Check if "RequiredFields" exists
                        if (json != null && json["RequiredFields"] != null)
                        {
                            // The cast throws InvalidCastException if RequiredFields is not a JSON
                            // array.
                            requiredFields = (JArray)json["RequiredFields"];
                        }
                        if(json != null && json["WarningText"] != null)
                        {
                            msg = json["WarningText"].ToString();
                        }
                    }
                }
            }
           

            // Path to your source file
            string? mdcProvidedOptionValue = _qiOptionsRepository.GetByNameFileLevel("MappedXWalkedInputFile", this.Global)?.Value;

            List<Object> missing_required_fields_list = new();
            // Read header of the source file
            if(requiredFields != null && requiredFields.Count>0 && !string.IsNullOrEmpty(mdcProvidedOptionValue) && File.Exists(mdcProvidedOptionValue))
            {
                using (var reader = new StreamReader(mdcProvidedOptionValue))
                using (var csv = new CsvReader(reader))
                {
                    // The first record read is taken as the header row. Names are compared in
                    // upper case, so the match ignores case.
                    csv.Read();
                    string[] headers = csv.Context.Record;

                    if (headers != null && headers.Any())
                    {
                        var headerSet = new HashSet<string>(headers.Select(h => h.ToUpperInvariant()));

                        // Compare each required field
                        foreach (JToken item in requiredFields)
                        {
                            // Each required entry needs a "Column" property; without one, ToString
                            // is called on null and throws. The whole entry is added to the result
                            // so the caller sees all of its fields.
                            string value = item["Column"].ToString().ToUpperInvariant();
                            if (!headerSet.Contains(value))
                            {
                                missing_required_fields_list.Add(item);
                            }
                        }
                    }
                }
            }

          
            // YrVersion is not used in the check and is only returned alongside the results.
            return new { missing_required_fields_list, msg, YrVersion };
        }
    }
}
