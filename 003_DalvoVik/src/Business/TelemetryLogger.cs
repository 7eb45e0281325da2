/*
 * Turns events from report generation, indicator generation, file upload, patient reports,
 * automation runs, exports and errors into diagnostic model objects. Each one is written as a
 * single structured Serilog information entry through the shared logger. Most event methods build
 * a payload, sometimes from the current data version's stored options JSON, and pass it to
 * LogTelemetry, which drops it unless the instance's Global reports opt-in. Event methods catch
 * failures and send them to the exception overload of LogErrorTelemetry, whose own failures end in
 * debug output. Payload property names are short codes, and booleans are sent as "t" or "f".
 */
using Serilog.Context;
using DalvoVik.Models;
using Microsoft.Extensions.Logging;
using DalvoVik.Models.Diagnostics;
using DalvoVik.Models.ReportModels;
using DalvoVik.Repositories;

namespace DalvoVik.Business
{
    public class TelemetryLogger
    {
        /// <summary>
        /// Static, so every instance shares it; each constructor call replaces it for all existing
        /// instances as well.
        /// </summary>
        private static ILogger _logger;
        /// <summary>
        /// Only its opt-in flag is read here, by LogTelemetry, even in methods that also receive a
        /// separate Global argument.
        /// </summary>
        private readonly Global Global;

        public TelemetryLogger(ILogger logger, Global global)
        {
            _logger = logger;
            Global = global;
        }

        /// <summary>
        /// Every payload in this class goes out through this method; when the instance is opted
        /// out, the payload is discarded without any log entry.
        /// </summary>
        internal void LogTelemetry(Telemetry telemtry)
        {
            if(Global.IsOptedInForTelemetry)
            {
                // Pushes a "telemetry" = 1 property onto the Serilog log context for this one
                // entry, so sinks or filters can tell telemetry apart from ordinary log lines; the
                // using scope removes it right after the call so later entries don't carry it.
                using (LogContext.PushProperty("telemetry", 1))
                {
                    // The @ operator makes Serilog destructure the payload into structured
                    // properties instead of logging its ToString text.
                    _logger.LogInformation("{@Telemetry}", telemtry);
                }
            }
            
        }

        /// <summary>
        /// Logs a provider or area report run. Execution time, status and target come from the
        /// caller, while the options and selections are read back from the stored options for the
        /// current data version. Nothing is logged when no stored options exist, and any exception,
        /// including one from JSON that deserializes to null, becomes error telemetry.
        /// </summary>
        internal void LogReportGeneratorTelemetry(SessionConfig sessionConfig, QiOptionsRepository qiOptionsRepository, Global global, Target reportTarget, GeneratorStatus status, long executionTime)
        {
            try
            {
                // The lookup key is "version_" plus the session's current data version, e.g.
                // version 5 gives "version_5".
                string versionNumber = "version_" + sessionConfig.GetConfigValue("Current Data Version");
                // The global argument, not the instance field, scopes this file-level lookup; a
                // missing entry yields null through ?. and skips logging.
                string? kvpOptions = qiOptionsRepository.GetByNameFileLevel(versionNumber, global)?.Value;
                if (kvpOptions != null)
                {
                    var versionController = Newtonsoft.Json.JsonConvert.DeserializeObject<VersionController>(kvpOptions);
                    // Missing selection or option sections fall back to newly constructed
                    // defaults, so the payload below needs no null checks on these objects.
                    var providerReportOptions = versionController.ReportSelection?.ProviderReportSelection?.ReportOption ?? new ReportOption();
                    var areaReportOptions = versionController.ReportSelection?.AreaReportSelection?.ReportOption ?? new ReportOption();
                    var providerReportSelection = versionController.ReportSelection?.ProviderReportSelection ?? new ProviderReportSelection();
                    var areaReportSelection = versionController.ReportSelection?.AreaReportSelection ?? new AreaReportSelection();
                    var info = new Models.Diagnostics.ReportGenerator();
                    // Execution time is sent as text with a unit, e.g. 1200 becomes "1200 ms".
                    info.et = $"{executionTime} ms";
                    info.st = status;
                    info.tp = reportTarget;
                    // Both payloads share the op block, but area adds ageOERef, year and a states
                    // count, while provider adds hospitals, years and quaters counts. indicators
                    // flattens the IDs of selected indicators only, e.g. selected [a,b] and [c]
                    // give "a,b,c". years counts range entries with YearID above 0, while quaters
                    // counts every range entry whatever its quarter IDs are. states counts
                    // comma-separated parts, so "CA,NY" gives 2.
                    info.info = reportTarget == Target.Provider ? new
                    {
                        op = new
                        {
                            ci_90 = providerReportOptions.CI_90 ? "t" : "f",
                            ci_95 = providerReportOptions.CI_95 ? "t" : "f",
                            suppression = providerReportOptions.CellSuppression ? "t" : "f",
                            er = providerReportOptions.ExpectedRates ? "t" : "f",
                            iinc = providerReportOptions.IncludeIndicatorName ? "t" : "f",
                            iic = providerReportOptions.IndicatorsInColumns ? "t" : "f",
                            iir = providerReportOptions.IndicatorsInRows ? "t" : "f",
                            csn = providerReportOptions.NumCellsToSuppress,
                            oer = providerReportOptions.OE_Ratio ? "t" : "f",
                            or = providerReportOptions.ObservedRates ? "t" : "f",
                            rr = providerReportOptions.RatesRaw ? "t" : "f",
                            rar = providerReportOptions.RiskAdjustedRates ? "t" : "f",
                            fc = providerReportOptions.ShowFIPSCode ? "t" : "f",
                            pr = providerReportOptions.SmoothedRates ? "t" : "f",
                            adj = providerReportOptions.CalcRiskAdjustOERefPop ? "t" : "f",
                            ageOE = providerReportOptions.PRDAYFlag,
                            MDC = providerReportOptions.MDCFlag ? "t" : "f",
                            covid = providerReportOptions.CovidFlag
                        },
                        stratifiers = string.Join(",", providerReportSelection.SelectedStratifierIDs ?? new List<string>()),
                        indicators = string.Join(",", (providerReportSelection.SelectedIndicators ?? new List<SelectedIndicator>())
                        .Where(i => i.isSelected).Select(i => string.Join(',', i.indicatorIDs)).ToArray()),
                        hospitals = providerReportSelection.SelectedHosipitals?.Count ?? 0,
                        years = providerReportSelection.SelectedDataRange?.Count(x => x.YearID > 0) ?? 0,
                        quaters = providerReportSelection.SelectedDataRange?.Select(x => x.QuarterIDs).Count() ?? 0,
                    }
                    : new
                    {
                        op = new
                        {
                            ci_90 = areaReportOptions.CI_90 ? "t" : "f",
                            ci_95 = areaReportOptions.CI_95 ? "t" : "f",
                            suppression = areaReportOptions.CellSuppression ? "t" : "f",
                            er = areaReportOptions.ExpectedRates ? "t" : "f",
                            iinc = areaReportOptions.IncludeIndicatorName ? "t" : "f",
                            iic = areaReportOptions.IndicatorsInColumns ? "t" : "f",
                            iir = areaReportOptions.IndicatorsInRows ? "t" : "f",
                            csn = areaReportOptions.NumCellsToSuppress,
                            oer = areaReportOptions.OE_Ratio ? "t" : "f",
                            or = areaReportOptions.ObservedRates ? "t" : "f",
                            rr = areaReportOptions.RatesRaw ? "t" : "f",
                            rar = areaReportOptions.RiskAdjustedRates ? "t" : "f",
                            fc = areaReportOptions.ShowFIPSCode ? "t" : "f",
                            pr = areaReportOptions.SmoothedRates ? "t" : "f",
                            adj = areaReportOptions.CalcRiskAdjustOERefPop ? "t" : "f",
                            ageOE = areaReportOptions.PRDAYFlag,
                            ageOERef = areaReportOptions.UseCountyPopOnly ? "t" : "f",
                            MDC = areaReportOptions.MDCFlag ? "t" : "f",
                            covid = areaReportOptions.CovidFlag
                        },
                        stratifiers = string.Join(",", areaReportSelection.SelectedStratifierIDs ?? new List<string>()),
                        indicators = string.Join(",", (areaReportSelection.SelectedIndicators ?? new List<SelectedIndicator>())
                        .Where(i => i.isSelected).Select(i => string.Join(',', i.indicatorIDs)).ToArray()),
                        year = areaReportOptions.PopulationYear,
                        states = areaReportOptions.SelectedStates?.Split(',').Length ?? 0,

                    };
                    LogTelemetry(info);
                }

            }
            catch (Exception exp)
            {
                // The error entry takes the place of the report entry; no partial report payload
                // is logged.
                LogErrorTelemetry(exp);
            }
        }

        /// <summary>
        /// Logs an indicator generation run from the same version-keyed stored options as the
        /// report method. Nothing is logged when those options are absent, and a missing Generated
        /// section throws and is turned into error telemetry.
        /// </summary>
        internal void LogIndicatorGeneratorTelemetry(SessionConfig sessionConfig, QiOptionsRepository qiOptionsRepository, Global global, GeneratorStatus status, long executionTime)
        {
            try
            {
                string versionNumber = "version_" + sessionConfig.GetConfigValue("Current Data Version");
                string? kvpOptions = qiOptionsRepository.GetByNameFileLevel(versionNumber, global)?.Value;
                if (kvpOptions != null)
                {
                    var versionController = Newtonsoft.Json.JsonConvert.DeserializeObject<VersionController>(kvpOptions);
                    var inidicator = new Models.Diagnostics.IndicatorGenerator();
                    inidicator.et = $"{executionTime} ms";
                    // There are three payload shapes. For any upload type other than "Inpatient",
                    // only the data type and the generated module names (keys of
                    // ModuleGeneratedStatus) are sent. For Inpatient the age and MDC flags are
                    // added, and covid is added only when CovidFlag is not -1. datatype is read
                    // from the session config, not from the Global field tested here.
                    inidicator.info = global.FileUploadDataType != "Inpatient" ? new
                    {
                        datatype = sessionConfig.GetConfigValue("InputFileDataType"),
                        indicators = versionController.Generated.ModuleGeneratedStatus.Keys
                    }
                    : versionController.Generated.CovidFlag == -1 ? new
                    {
                        datatype = sessionConfig.GetConfigValue("InputFileDataType"),
                        ageoe = versionController.Generated.PRDAYFlag,
                        MDC = versionController.Generated.MDCFlag ? "t" : "f",
                        indicators = versionController.Generated.ModuleGeneratedStatus.Keys
                    }
                    : new
                    {
                        datatype = sessionConfig.GetConfigValue("InputFileDataType"),
                        ageoe = versionController.Generated.PRDAYFlag,
                        MDC = versionController.Generated.MDCFlag ? "t" : "f",
                        covid = versionController.Generated.CovidFlag,
                        indicators = versionController.Generated.ModuleGeneratedStatus.Keys
                    };
                    inidicator.st = status;
                    LogTelemetry(inidicator);
                }
            }
            catch (Exception exp)
            {
                LogErrorTelemetry(exp);
            }
        }
        /// <summary>
        /// Summarises one file import: row and size counts come from the import result, and column
        /// statistics come from the input variable list and the crosswalk variables.
        /// </summary>
        internal void LogFileUploadTelemetry(List<DataMappingInputColumn> inputVarList, List<DataErrorItem> dataErrors, ImportProgressModel result, Global global, List<CrosswalkVariables> crosswalkVars)
        {
            try
            {
                var info = new Models.Diagnostics.FileUpload();

                // procodeVars counts variables whose QI name begins with "Procedure Code";
                // blankVars counts only empty-string names, since a null name gives null, not 0.
                // The crosswalk counts look for any input value that is null with a given
                // QiMapping. For "Emergency", blankColumn uses -2 and blankColAge uses -1; for
                // other types they use -1 and 0. mappedColumn counts variables with at least one
                // non-null value.
                info.info = new
                {
                    datatype = global.FileUploadDataType,
                    rowsProcessed = result.RowsProcessed,
                    kbProcessed = result.KiloBytesProcessed,
                    excludedRows = result.TotalRowsExcluded,
                    loadedRows = result.TotalRowsLoaded,
                    missingDateVar = global.MDCAllRecordsMissing ? "t" : "f",
                    totalVars = inputVarList.Count,
                    procodeVars = inputVarList.Where(x => x.QiVariableName?.StartsWith("Procedure Code") == true).Count(),
                    blankVars = inputVarList.Where(x => x.QiVariableName?.Length == 0).Count(),
                    blankColumn = (global.FileUploadDataType == "Emergency" ? crosswalkVars.Count(x => x.InputValues.Any(iv => iv.Value == null && iv.QiMapping == -2))
                    : crosswalkVars.Count(x => x.InputValues.Any(iv => iv.Value == null && iv.QiMapping == -1))),
                    mappedColumn = crosswalkVars.Count(x => x.InputValues.Any(iv => iv.Value != null)),
                    blankColAge = (global.FileUploadDataType == "Emergency" ? crosswalkVars.Count(x => x.InputValues.Any(iv => iv.Value == null && iv.QiMapping == -1))
                    : crosswalkVars.Count(x => x.InputValues.Any(iv => iv.Value == null && iv.QiMapping == 0)))
                };

                LogTelemetry(info);
            }
            catch (Exception exp)
            {
                LogErrorTelemetry(exp);
            }

        }

        /// <summary>
        /// Patient reports are always logged as complete with the Patient target; the row and
        /// options strings are passed through unchanged.
        /// </summary>
        internal void LogPatientReportTelemetry(string fileName, string rowInFile, string options, long executionTime)
        {
            try
            {

                LogTelemetry(new Models.Diagnostics.ReportGenerator
                {
                    et = $"{executionTime} ms",
                    st = GeneratorStatus.Complete,
                    tp = Target.Patient,
                    info = new { row = rowInFile, options }
                });
            }
            catch (Exception exp)
            {
                LogErrorTelemetry(exp);
            }
        }

        /// <summary>
        /// Automation entries carry only elapsed time and status.
        /// </summary>
        internal void LogAutomationTelemetry(GeneratorStatus status, long elapsedMilliseconds)
        {
            try
            {
                var info = new Automation();
                info.et = $"{elapsedMilliseconds} ms";
                info.st = status;
                LogTelemetry(info);
            }
            catch (Exception exp)
            {
                LogErrorTelemetry(exp);
            }
        }

        /// <summary>
        /// Wraps a caller-supplied message and stack trace in the same exception payload shape the
        /// Exception overload uses.
        /// </summary>
        internal void LogErrorTelemetry(string source, string message, string stackTrace)
        {
            try
            {
                LogTelemetry(new Models.Diagnostics.TException { info = new { message, stackTraceString = stackTrace } });
            }
            catch (Exception exp)
            {
                LogErrorTelemetry(exp);
            }
        }

        /// <summary>
        /// Last-resort error path: it reports the exception's message and stack trace, and if that
        /// logging throws, it writes to debug output instead of calling itself, so an error while
        /// logging cannot recurse.
        /// </summary>
        internal void LogErrorTelemetry(Exception exp)
        {
            try
            {
                LogTelemetry(new Models.Diagnostics.TException { info = new { message = exp.Message, stackTraceString = exp.StackTrace } });
            }
            catch (Exception e)
            {
                System.Diagnostics.Debug.WriteLine(e.Message);
            }
        }

        /// <summary>
        /// Export entries carry only the export type.
        /// </summary>
        internal void LogExportTelemetry(ExportType dataExportType)
        {
            try
            {
                LogTelemetry(new Models.Diagnostics.ExportReport { tp = dataExportType });
            }
            catch (Exception exp)
            {
                LogErrorTelemetry(exp);
            }
        }
    }
}
