/*
 * Exposes per-session HTTP endpoints that choose quality-indicator modules, run the external
 * generator, track its progress and store its results. Each request resolves its services from the
 * provider by session id. A version record, saved as JSON under "version_" plus the current data
 * version, is the state these endpoints share: generation, status polling, cancellation and the
 * module-status reads all load or rewrite it. SetSelectedModule must run before StartGeneration,
 * because generation reads the module flags it stores on Global. SetGeneratorOptions stores the
 * flags that generation later copies into the version record. GetStatus records which modules were
 * generated once the run reports 100 percent without error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using DalvoVik.Attributes;
using DalvoVik.Helpers;
using DalvoVik.Models;
using DalvoVik.Repositories;
using DalvoVik.Business;
using System.IO;
using DalvoVik.Constants;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DalvoVik.Generator;
using DalvoVik.Models.ReportModels;
using Microsoft.EntityFrameworkCore;
using DalvoVik.Database;
using static DalvoVik.Business.GenerateIndicators;
using ThreadingTask = System.Threading.Tasks.Task;


namespace DalvoVik.Controllers
{
    [DalvoVikService]
    [Route("api/[controller]")]
    [ApiController]
    public class GenerateIndicatorsService : Controller
    {
        /// <summary>
        /// Provider from which every per-session service below is fetched; the controller keeps no
        /// other service references.
        /// </summary>
        private readonly IAHRQServiceProvider _qualanixServiceProvider;
        /// <summary>
        /// Set only when generation runs on a worker thread, so the properties below resolve the
        /// same session without going through Request.
        /// </summary>
        private string _capturedSessionId;
        /// <summary>
        /// Prefers the captured id and otherwise reads the session id from the current Request.
        /// </summary>
        private string sessionId => _capturedSessionId ?? HttpRequestHelper.GetDalvoVikSessionId(Request);
        /// <summary>
        /// These properties call GetOrSet on every access, so each use goes back to the provider
        /// for the current session's instance.
        /// </summary>
        private QiOptionsRepository _qiOptionsRepository => _qualanixServiceProvider.GetOrSet<QiOptionsRepository>(sessionId);
        private SessionConfig _sessionconfig => _qualanixServiceProvider.GetOrSet<SessionConfig>(sessionId);
        private PatientLevelReport _patientLevelReport => _qualanixServiceProvider.GetOrSet<PatientLevelReport>(sessionId);
        private GenOrchestrator _genOrchestrator => _qualanixServiceProvider.GetOrSet<GenOrchestrator>(sessionId);
        private GenerateIndicators _generateIndicators => _qualanixServiceProvider.GetOrSet<GenerateIndicators>(sessionId);
        private Global Global => _qualanixServiceProvider.GetOrSet<Global>(sessionId);
        private TelemetryLogger _telemetryLogger => _qualanixServiceProvider.GetOrSet<TelemetryLogger>(sessionId);

        public GenerateIndicatorsService(IAHRQServiceProvider qualanixServiceProvider)
        {
            _qualanixServiceProvider = qualanixServiceProvider;
        }

        [DalvoVikAPI(SkipRecording = true)]
        [HttpGet("[action]")]
        /// <summary>
        /// Get module generatted status (IQI/PQI/PDI/PSI/PQE)
        /// </summary>
        /// <returns>ModuleGeneratedStatus</returns>
        public IActionResult GetModuleStatus()
        {
            // Loads the version record for the current configuration before deciding whether to
            // seed it.
            VersionController versionController = _generateIndicators.GetVersionController(_sessionconfig);
            string key = "version_" + GetCurrentDataVersion();
            // Seeds only when a data version is configured and no module status exists yet. An
            // existing status is returned as it is.
            if (!string.IsNullOrEmpty(GetCurrentDataVersion()) && (versionController.Generated.ModuleGeneratedStatus == null || versionController.Generated.ModuleGeneratedStatus.Count == 0))
            {
                // Replaces the whole Generated section, so any generated-file entries are cleared
                // along with the status.
                versionController.Generated = new Generated();
                versionController.Generated.ModuleGeneratedStatus = new Dictionary<string, bool>();
                versionController.Generated.GeneratedFiles = new Dictionary<string, string>();
                // Every module available for the uploaded data type starts as not generated. If
                // the type is neither Inpatient nor Emergency, the status stays an empty
                // dictionary.
                if ("Inpatient".Equals(Global.FileUploadDataType, StringComparison.OrdinalIgnoreCase))
                    versionController.Generated.ModuleGeneratedStatus = QiConstants.InpatientAvaliableModules.ToDictionary(m => m, m => false);
                else if ("Emergency".Equals(Global.FileUploadDataType, StringComparison.OrdinalIgnoreCase))
                    versionController.Generated.ModuleGeneratedStatus = QiConstants.EmergencyAvaliableModules.ToDictionary(m => m, m => false);

                // Persists the seeded record under the versioned key, so later reads find a
                // non-empty status and skip seeding.
                _qiOptionsRepository.SaveFileLevel(key, JsonConvert.SerializeObject(versionController), Global);
            }

            // Renames each key for the client, e.g. "IQI" with value false becomes
            // "IQIModuleGenerated": false.
            var listOfStatus = versionController.Generated.ModuleGeneratedStatus.ToDictionary(m => m.Key + "ModuleGenerated", m => m.Value);

            return Ok(listOfStatus);
        }

        private string GetCurrentDataVersion()
        {
            return _sessionconfig.GetConfigValue("Current Data Version");
        }

        [DalvoVikAPI(SkipRecording = true)]
        [HttpGet("[action]")]
        /// <summary>
        /// Get module generatted status (IQI/PQI/PDI/PSI/PQE)
        /// </summary>
        /// <returns>ModuleGeneratedStatusReact</returns>
        public IActionResult GetModuleStatusReact()
        {
            // Same load-and-seed steps as GetModuleStatus. Only the response shape differs.
            VersionController versionController = _generateIndicators.GetVersionController(_sessionconfig);
            string key = "version_" + GetCurrentDataVersion();
            if (!string.IsNullOrEmpty(GetCurrentDataVersion()) && (versionController.Generated.ModuleGeneratedStatus == null || versionController.Generated.ModuleGeneratedStatus.Count == 0))
            {
                versionController.Generated = new Generated();
                versionController.Generated.ModuleGeneratedStatus = new Dictionary<string, bool>();
                versionController.Generated.GeneratedFiles = new Dictionary<string, string>();
                if ("Inpatient".Equals(Global.FileUploadDataType, StringComparison.OrdinalIgnoreCase))
                    versionController.Generated.ModuleGeneratedStatus = QiConstants.InpatientAvaliableModules.ToDictionary(m => m, m => false);
                else if ("Emergency".Equals(Global.FileUploadDataType, StringComparison.OrdinalIgnoreCase))
                    versionController.Generated.ModuleGeneratedStatus = QiConstants.EmergencyAvaliableModules.ToDictionary(m => m, m => false);

                _qiOptionsRepository.SaveFileLevel(key, JsonConvert.SerializeObject(versionController), Global);
            }

            // Keeps the module name as the key and wraps its flag with the report scope, e.g.
            // "PSI" becomes { enable, reportType = Hospital, reportText = "Hospital Only" }.
            var listOfStatus = versionController.Generated.ModuleGeneratedStatus.ToDictionary(m => m.Key, m =>
            {
                var typeAndText = GetReportTypeAndText(m.Key);
                return new
                {
                    enable = m.Value,
                    reportType = typeAndText.Item1,
                    reportText = typeAndText.Item2
                };
            });

            return Ok(listOfStatus);
        }

        /// <summary>
        /// Flags enum, so a module can have both scopes: Hospital | Area gives 0b_0011.
        /// </summary>
        [Flags]
        private enum ReportTypeEnum
        {
            Hospital = 0b_0001,
            Area = 0b_0010,
        }

        private (ReportTypeEnum, string) GetReportTypeAndText(string indicator)
        {
            // Lower-casing first makes "PSI", "psi" and "Psi" all map to the same case.
            switch (indicator.ToLowerInvariant())
            {
                case "psi":
                    return (ReportTypeEnum.Hospital, "Hospital Only");
                case "pqe":
                    return (ReportTypeEnum.Area, "Area Only");
                default:
                    // Any module other than PSI and PQE, such as IQI, PDI or PQI, gets both
                    // scopes.
                    return (ReportTypeEnum.Hospital | ReportTypeEnum.Area, "Area & Hospital");
            }
        }

        [DalvoVikAPI]
        [HttpPost("[action]")]
        /// <summary>
        /// Save indicator types
        /// </summary>
        /// <returns>result</returns>
        public IActionResult SetSelectedModule([FromBody] MeasuresModel postParams)
        {
            // A flag left out of the body counts as false.
            var hasIqi = postParams.IQIModuleSelected.GetValueOrDefault();
            var hasPsi = postParams.PSIModuleSelected.GetValueOrDefault();
            var hasPdi = postParams.PDIModuleSelected.GetValueOrDefault();
            var hasPqi = postParams.PQIModuleSelected.GetValueOrDefault();
            var hasPqe = postParams.PQEModuleSelected.GetValueOrDefault();

            // When no module is chosen, the call returns false and leaves Global and the stored
            // selection untouched.
            if (!hasIqi & !hasPsi && !hasPdi && !hasPqi && !hasPqe)
            {
                return Ok(false);
            }

            // These Global flags are what StartGenerationInternal reads to build its module list.
            Global.IQIModuleSelected = hasIqi;
            Global.PSIModuleSelected = hasPsi;
            Global.PDIModuleSelected = hasPdi;
            Global.PQIModuleSelected = hasPqi;
            Global.PQEModuleSelected = hasPqe;

            // Also stores the selection as JSON under "SelectedIndicatorModules", with every flag
            // written out as true or false.
            _qiOptionsRepository.SaveFileLevel("SelectedIndicatorModules", JsonConvert.SerializeObject(new MeasuresModel
            {
                IQIModuleSelected = hasIqi,
                PSIModuleSelected = hasPsi,
                PDIModuleSelected = hasPdi,
                PQIModuleSelected = hasPqi,
                PQEModuleSelected = hasPqe
            }), Global);
            return Ok(true);
        }

        //This is for Automation to allow the generation holds off until the file complete
        private static bool _isAutomationIsPostGenerationCompleted = false;
        /// <summary>
        /// Second progress endpoint for automation. It reports 99 until the shared static flag is
        /// set at the end of StartGenerationInternal, and 100 after that. The flag is static, so
        /// all sessions see the same value.
        /// </summary>
        [DalvoVikAPI(SkipRecording = true)]
        [DalvoVikApiProgressStatus(PercentProcessed = "PercentProcessed")]
        [HttpGet("[action]")]
        [HttpPost("[action]")]
        public ActionResult<MeasuresStatus> StartGenerationHoldProgressForAutomationUntilFileComplete()
        {
            return Ok(new MeasuresStatus
            {
                PercentProcessed = _isAutomationIsPostGenerationCompleted ? 100 : 99
            });
        }

        [DalvoVikAPI]
        [DalvoVikApiBackground(ProgressAPI = "GetStatus", ProgressAPI2 = "StartGenerationHoldProgressForAutomationUntilFileComplete")]
        [HttpPost("[action]")]
        [HttpGet("[action]")]
        public IActionResult StartGeneration([FromBody] object postParams)
        {
            // Under automation, generation runs on a background thread and the request returns at
            // once; progress is then polled through GetStatus and the hold endpoint. Otherwise the
            // request blocks until generation ends.
            if (Global.AutomationIsRunning)
            {
                //need to set off another thread for background processing
                _capturedSessionId = sessionId;
                Thread newThread = new Thread(new ThreadStart(() => StartGenerationInternal()))
                {
                    IsBackground = true
                };
                newThread.Start();
            }
            else
            {
                StartGenerationInternal();
            }

            // Always reports success. Generation failures are handed to SuspendGeneratorByError
            // and never reach this response.
            return Ok(new { result = true, message = "" });
        }

        private void StartGenerationInternal()
        {
            // Reset first, so the automation progress endpoint holds at 99 for this run.
            _isAutomationIsPostGenerationCompleted = false;
            // Prepares the generator's process state for the "-generate" mode passed again to
            // CallGenerator below.
            _generateIndicators.InitializeProcessVariables("-generate");
            var optionsBuilder = new DbContextOptionsBuilder<QIContext>()
                .UseSqlite(Global.ConnectionString);
            DbContextOptions<QIContext> options = optionsBuilder.Options;
            // The SQLite context on Global.ConnectionString is disposed when the method returns.
            using var context = new QIContext(options);
            try
            {
                List<IndicatorItem> indicatorsolist = new List<IndicatorItem>();
                Logger.Log("Start Generation", Global);
                List<string> modules = new List<string>();

                void addModule(string moduleName)
                {
                    Logger.Log("Adding module: " + moduleName, Global);
                    modules.Add(moduleName);
                }

                // Modules are added in the fixed order IQI, PSI, PDI, PQI, PQE, and the generator
                // receives them in that order.
                if (Global.IQIModuleSelected)
                { addModule("IQI"); };
                if (Global.PSIModuleSelected)
                { addModule("PSI"); };
                if (Global.PDIModuleSelected)
                { addModule("PDI"); };
                if (Global.PQIModuleSelected)
                { addModule("PQI"); };
                if (Global.PQEModuleSelected)
                { addModule("PQE"); };

                Logger.Log("Call Generator: ", Global);
                // Input file and data version come from stored options and session config, not
                // from the request body.
                string mapfile = _qiOptionsRepository.GetByNameFileLevel("MappedXWalkedInputFile", Global).Value;
                string dataVersion = _sessionconfig.GetConfigValue("Current Data Version");
                string generatorPath = _sessionconfig.GetGeneratorPath();

                Logger.Log("    Map File: " + mapfile, Global);
                Logger.Log("    Generator Loc: " + generatorPath, Global);
                Logger.Log("    Data Version: " + dataVersion, Global);
                string outputfolder;

                // Deletes files directly in the output folder, leaving subfolders, so stale
                // results are not read as new output. A delete failure is rethrown with the folder
                // path and lands in the outer catch.
                if (Directory.Exists(_sessionconfig.OutputFolderPath))
                {
                    try
                    {
                        Array.ForEach(Directory.GetFiles(_sessionconfig.OutputFolderPath), System.IO.File.Delete);
                    }
                    catch (Exception e)
                    {
                        throw new Exception("Error deleting existing data: " + _sessionconfig.OutputFolderPath + " Error: " + e.Message);
                    }
                } else {
                    Directory.CreateDirectory(_sessionconfig.OutputFolderPath);
                    // Short pause after creating the folder, before the generator writes into it.
                    Thread.Sleep(100);
                }

                (bool result, string log) result = default;
                // Runs the generator on the thread pool and blocks on Wait. A thrown exception
                // comes back wrapped by Wait and is handled by the outer catch.
                ThreadingTask.Run(() => result = _generateIndicators.CallGenerator(dataVersion, mapfile, modules,
                                                                            "-generate", Global.GetCurrentDataVersionYear(_sessionconfig))).Wait();
                outputfolder = _sessionconfig.OutputFolderPath;
                string measureFile = SessionConfig.PathCombine(outputfolder, Global.MeasuresOuputFileName);
                // A false result sends the generator's log text to the catch block as the
                // exception message.
                if (result.result)
                {
                    // Only a PSI run has a fallback for counts. Any other run saves whatever the
                    // quick reports supplied.
                    if (modules.IndexOf("PSI") > -1)
                    {
                        //Summary of QuickReport output
                        indicatorsolist = GeneratingIndicatorListReport(outputfolder, modules, _patientLevelReport);

                        //update num and den count from measure.txt
                        if (!indicatorsolist.Any(i => i.NumeratorCount.HasValue))
                        {
                            if (indicatorsolist.Count > 0)
                            {
                                indicatorsolist.ForEach(i =>
                                {
                                    var lables = new string[] { "Denominator", "Numerator" };
                                    // Counts come back in label order, so index 0 is the
                                    // denominator and index 1 the numerator.
                                    int[] countArry = _patientLevelReport.GetCoputPerIndicator(i.Indicator, lables, measureFile);
                                    i.DenumeratorCount = countArry[0];
                                    i.NumeratorCount = countArry[1];
                                });
                            }
                        }

                        //Save counts to Indicator table
                        bool saveFileSuccess = _patientLevelReport.SaveIndicatorsWithNumAndDenCounts(indicatorsolist);
                        // A failed save becomes an error, so the generator is suspended instead of
                        // completing.
                        if (!saveFileSuccess)
                        {
                            throw new Exception("Error saving indicator count");
                        }
                    }
                    else
                    {
                        indicatorsolist = GeneratingIndicatorListReport(outputfolder, modules, _patientLevelReport);
                        
                        bool saveFileSuccess = _patientLevelReport.SaveIndicatorsWithNumAndDenCounts(indicatorsolist);
                        if (!saveFileSuccess)
                        {
                            throw new Exception("Error saving indicator count");
                        }
                    }
                }
                else
                {
                    if (!result.result)
                    {
                        throw new Exception(result.log);
                    }
                }
            }
            catch (Exception e)
            {

                // Errors are logged and suspend the generator with the message, which is how
                // GetStatus callers learn of failure; nothing is rethrown.
                _telemetryLogger.LogErrorTelemetry(e);
                _generateIndicators.SuspendGeneratorByError(e.Message);
            }
            finally
            {
                // Runs after success or failure, copying the current generator options into the
                // version record if one exists.
                string key = "version_" + _sessionconfig.GetConfigValue("Current Data Version");
                string jsonVersionController = _qiOptionsRepository.GetByNameFileLevel(key, Global)?.Value;
                if (jsonVersionController != null)
                {
                    VersionController versionController = JsonConvert.DeserializeObject<VersionController>(jsonVersionController);
                    if(versionController.Generated == null)
                    {
                        versionController.Generated = new Generated();
                    }
                    // Each flag is copied only when its stored text parses. For example, MDCFlag
                    // "true" sets true, while "1" fails bool parsing and leaves the earlier value.
                    if(int.TryParse(_qiOptionsRepository.GetByNameFileLevel("PRDAYFlag", Global)?.Value, out int PRDAYFlag))
                    {
                        versionController.Generated.PRDAYFlag = PRDAYFlag;
                    }
                    if (bool.TryParse(_qiOptionsRepository.GetByNameFileLevel("MDCFlag", Global)?.Value, out bool MDCFlag))
                    {
                        versionController.Generated.MDCFlag = MDCFlag;
                    }
                    if (int.TryParse(_qiOptionsRepository.GetByNameFileLevel("CovidFlag", Global)?.Value, out int covidFlag))
                    {
                        versionController.Generated.CovidFlag = covidFlag;
                    }
                    // Saved before the completion flag below is set.
                    _qiOptionsRepository.SaveFileLevel(key, JsonConvert.SerializeObject(versionController), Global);
                }

                // Set last, so automation reaches 100 only after the version record is written.
                _isAutomationIsPostGenerationCompleted = true; //for automation only
            }
        }

        //Summary of QuickReport output
        private static List<IndicatorItem> GeneratingIndicatorListReport(string outputfolder, List<string> modules, PatientLevelReport _patientLevelReport)
        {
            // Builds the list for every given module, adding each module's indicators even when
            // its quick report file is missing; those keep whatever counts they already had.
            var indicatorsolist = new List<IndicatorItem>();
            foreach (var module in modules)
            {
                List<IndicatorItem> indicatorolist = _patientLevelReport.GetIndicatorsForGenIndService(module);
                if (indicatorolist.Count > 0)
                {
                    //get num and den counts
                    string subPath = Path.Combine(outputfolder, $"{module}_QuickReport.qualanix");
                    // Quick reports are JSON files named "<module>_QuickReport.qualanix" in the
                    // output folder.
                    if (System.IO.File.Exists(subPath))
                    {

                        var qr = Newtonsoft.Json.Linq.JObject.Parse(System.IO.File.ReadAllText(subPath));
                        indicatorolist.ForEach(i =>
                        {
                            // Indicators that belong to another module are skipped, so one report
                            // never fills another module's counts.
                            if (i.Module == module)
                            {
                                // The report key is the first two letters of the module plus the
                                // indicator, matched case-insensitively. For example, module "PSI"
                                // and indicator "03" look up "PS03".
                                var prefix = i.Module.Substring(0, 2);
                                var indBody = qr.Property(prefix + i.Indicator, StringComparison.OrdinalIgnoreCase)?.Value;
                                if (indBody != null)
                                {
                                    // "Dem" fills the denominator and "Num" the numerator. A
                                    // missing field leaves that count as it was.
                                    if (indBody["Dem"] != null) i.DenumeratorCount = indBody["Dem"].Value<int>();
                                    if (indBody["Num"] != null) i.NumeratorCount = indBody["Num"].Value<int>();
                                }
                            }
                        });
                    }
                }
                indicatorsolist.AddRange(indicatorolist);
            }
            return indicatorsolist;
        }

        [DalvoVikAPI]
        [HttpGet("[action]")]
        [HttpPost("[action]")]
        public IActionResult CancelGeneration()
        {
            try
            {
                // Stops the running process, then records a Cancelled telemetry entry with the
                // orchestrator's execution time.
                _generateIndicators.CancelGeneratorProcess();
                _telemetryLogger.LogIndicatorGeneratorTelemetry(_sessionconfig, _qiOptionsRepository, Global, GeneratorStatus.Cancelled, _genOrchestrator.ExecutionTime);
            }
            catch (Exception e)
            {
                // Failures are logged and suspend the generator, but the endpoint still returns
                // Ok.
                _telemetryLogger.LogErrorTelemetry(e);
                _generateIndicators.SuspendGeneratorByError(e.Message);
            }
            finally
            {
                // Whether cancellation succeeded or not, the module status and file list are
                // cleared when a data version is set. The cancelled run then shows no generated
                // modules.
                VersionController versionController = _generateIndicators.GetVersionController(_sessionconfig);
                string key = "version_" + GetCurrentDataVersion();
                if (!string.IsNullOrEmpty(GetCurrentDataVersion()))
                {
                    versionController.Generated = new Generated();
                    versionController.Generated.ModuleGeneratedStatus = new Dictionary<string, bool>();
                    versionController.Generated.GeneratedFiles = new Dictionary<string, string>();

                    _qiOptionsRepository.SaveFileLevel(key, JsonConvert.SerializeObject(versionController), Global);
                }
            }
            return Ok();
        }

        [DalvoVikAPI(SkipRecording = true)]
        [DalvoVikApiProgressStatus(PercentProcessed = "PercentProcessed")]
        [HttpGet("[action]")]
        [HttpPost("[action]")]
        public ActionResult<MeasuresStatus> GetStatus()
        {
            // Progress comes from the generator. Only a finished run without error changes stored
            // state.
            GeneratorProgressModel generatorProgressModel = _generateIndicators.GetGeneratorStatus();

            if (generatorProgressModel.PercentProcessed == 100 && !generatorProgressModel.HasError)
            {
                // The "module" and "outputfiles" lists are read by matching index, so module i
                // produced output file i.
                Dictionary<string, List<string>> generatedOutput = _generateIndicators.GetGeneratedOutput();
                List<string> modules = generatedOutput["module"];
                List<string> outputFiles = generatedOutput["outputfiles"];
                var listOfStatus = new Dictionary<string, bool>();
                var listOfGeneratedFileList = new Dictionary<string, string>();

                for (int i = 0; i < modules.Count; i++)
                {
                    // Keys are upper-cased and the first entry for a module wins. For example,
                    // "psi" then "PSI" keeps only the first file.
                    if (!listOfStatus.ContainsKey(modules[i].ToUpper())) listOfStatus.Add(modules[i].ToUpper(), true);
                    if (!listOfGeneratedFileList.ContainsKey(modules[i].ToUpper())) listOfGeneratedFileList.Add(modules[i].ToUpper(), outputFiles[i]);

                }

                VersionController versionController = _generateIndicators.GetVersionController(_sessionconfig);
                string key = "version_" + GetCurrentDataVersion();
                if (!string.IsNullOrEmpty(GetCurrentDataVersion()))
                {
                    // Replaces the stored status entirely, so modules not produced by this run no
                    // longer appear as generated.
                    versionController.Generated.ModuleGeneratedStatus = listOfStatus;
                    versionController.Generated.GeneratedFiles = listOfGeneratedFileList;

                    _qiOptionsRepository.SaveFileLevel(key, JsonConvert.SerializeObject(versionController), Global);
                }
                // Each poll that sees 100 percent without error saves again and logs Complete
                // telemetry again.
                _telemetryLogger.LogIndicatorGeneratorTelemetry(_sessionconfig, _qiOptionsRepository, Global, GeneratorStatus.Complete, _genOrchestrator.ExecutionTime);
            }
            return Ok(generatorProgressModel);
        }

        [DalvoVikAPI(SkipRecording = true)]
        [HttpGet("[action]")]
        [HttpPost("[action]")]
        public object GetGenerateOptionFlags()
        {
            // Reads the option flags from the version record's Generated section together with the
            // data version year.
            VersionController versionController = _generateIndicators.GetVersionController(_sessionconfig);
            return _generateIndicators.GetGenerateOptionFlags(versionController.Generated, Global.GetCurrentDataVersionYear(_sessionconfig), _sessionconfig);
        }

        [DalvoVikAPI]
        [HttpPost("[action]")]
        public bool SetGeneratorOptions([FromBody] dynamic postParams)
        {
            // The body is read dynamically by key. A key that is absent gives null here.
            var covidFlag = postParams["CovidFlag"] != null ? postParams["CovidFlag"] : null;
            var prdayFlag = postParams["PRDAYFlag"] != null ? postParams["PRDAYFlag"] : null;
            var mdcFlag = postParams["MDCFlag"] != null ? postParams["MDCFlag"] : null;

            // All three flags are required. If any is missing, the call returns false and none is
            // saved.
            if (covidFlag == null || prdayFlag == null || mdcFlag == null)
            {
                return false;
            }

            // Stored as text. StartGenerationInternal later parses PRDAYFlag and CovidFlag as int
            // and MDCFlag as bool, so other text is ignored there.
            _qiOptionsRepository.SaveFileLevel("CovidFlag", covidFlag.ToString(), Global);
            _qiOptionsRepository.SaveFileLevel("PRDAYFlag", prdayFlag.ToString(), Global);
            _qiOptionsRepository.SaveFileLevel("MDCFlag", mdcFlag.ToString(), Global);
            return true;
        }


        [DalvoVikAPI(SkipRecording = true)]
        [HttpGet("[action]")]
        [HttpPost("[action]")]
        public object GetMissingRequiredFields()
        {
            VersionController versionController = _generateIndicators.GetVersionController(_sessionconfig);
            // Delegates to the generator using the current data version year and session config.
            return _generateIndicators.GetMissingRequiredFields(Global.GetCurrentDataVersionYear(_sessionconfig), _sessionconfig);
        }

    }

}
