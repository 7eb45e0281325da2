/*
 * Serves the polling, cancellation and filter-data endpoints for provider-level report generation.
 * Status and cancel calls go to _runReport and record telemetry with _genOrchestrator's execution
 * time, while the filter endpoints read the current selection through _reportGenerator.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Mvc;
using DalvoVik.Attributes;
using DalvoVik.Business;
using Newtonsoft.Json;
using DalvoVik.Generator;
using DalvoVik.Models;

namespace DalvoVik.Controllers
{
    public partial class ProviderLevelReportService : Controller
    {
        [DalvoVikAPI(SkipRecording = true)]
        [DalvoVikApiProgressStatus]
        [HttpGet("[action]")]
        public ActionResult<RunReportProcessModel> GetGenerationStatus()
        {
            var runReportProcessStatus = _runReport.GetRunReportStatus();
            // Completion telemetry is written only when processing reaches 100 with no error, and
            // again on every poll that sees that state; the status itself is returned either way.
            if (runReportProcessStatus.PercentProcessed == 100 && !runReportProcessStatus.hasError)
            {
                _telemetryLogger.LogReportGeneratorTelemetry(_sessionconfig, _qiOptionsRepository, Global, Target.Provider, GeneratorStatus.Complete, _genOrchestrator.ExecutionTime);
            }
            return Ok(runReportProcessStatus);
        }

        [DalvoVikAPI()]
        [HttpGet("[action]")]
        [HttpPost("[action]")]

        public IActionResult CancelGeneration()
        {
            // Any exception from cancelling or from telemetry is logged, and the client still gets
            // true, so the response does not say whether cancellation succeeded.
            try
            {
                _runReport.CancelRunReportProcess();
                _telemetryLogger.LogReportGeneratorTelemetry(_sessionconfig, _qiOptionsRepository, Global, Target.Provider, GeneratorStatus.Cancelled, _genOrchestrator.ExecutionTime);
            }
            catch (Exception ex)
            {
                _telemetryLogger.LogErrorTelemetry(ex);
            }
            return Ok(true);
        }

        [DalvoVikAPI()]
        [HttpGet("[action]")]
        public IActionResult ShowFilterByHospital()
        {
            var vController = _reportGenerator.GetControllerByTarget();
            var reportSelection = vController.ReportSelection.GetTargetReportSelection(Target.Provider);
            // StratifierSelected is true only when a selected stratifier ID equals "HOSPID", and
            // stratNo is fixed at 1.
            var result = new Dictionary<string, object>
            {
                {"StratifierSelected", (reportSelection.SelectedStratifierIDs.Count>0 &&  reportSelection.SelectedStratifierIDs.Any(x=>x.Equals("HOSPID")))},
                {"UseIndicatorsInColumns", reportSelection.ReportOption.IndicatorsInColumns},
                {"stratNo", 1}
            };

            // The dictionary is serialized here, so the response body carries a JSON string rather
            // than an object.
            return Ok(JsonConvert.SerializeObject(result));
        }

        [DalvoVikAPI()]
        [HttpGet("[action]")]
        public IActionResult GetHospitalsFilterList()
        {
            // Only hospitals marked selected are returned, each with the fixed hosptype 1043,
            // ordered by id.
            var hospList = _reportGenerator.GetHospitals().Hospitals
                .Where(sel => sel.selected)
                .Select(h => new { hospid = h.id, hosptype = 1043, hospname = h.name })
                .OrderBy(h => h.hospid);
            return Ok(hospList);
        }
        [DalvoVikAPI()]
        [HttpGet("[action]")]
        public IActionResult GetIndicatorsFilterList()
        {
            // The list from _reportGenerator is returned unchanged.
            var list = _reportGenerator.GetIndicatorsFilterList();
            return Ok(list);
        }
        
        [DalvoVikAPI()]
        [HttpGet("[action]")]
        public IActionResult IsCompositeAvailable()
        {
            return Ok(_reportGenerator.IsCompositeAvailable());
        }
    }
}
