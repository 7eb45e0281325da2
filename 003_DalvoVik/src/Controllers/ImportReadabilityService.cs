/*
 * Drives a readability check of import files for the current session. PerformReadabilityValidation
 * starts the run on the session's ImportReadabilityProcess. The client then polls
 * GetStatusReadabilityValidation for progress, may call CancelReadabilityValidation, and reads
 * totals from GetReadabilityValidationStats. All four endpoints act on the process object looked
 * up from the request's session id on each call.
 */
using DalvoVik.Attributes;
using DalvoVik.Business;
using DalvoVik.Helpers;
using DalvoVik.Models;
using Microsoft.AspNetCore.Mvc;

namespace DalvoVik.Controllers
{
    [DalvoVikService()]
    [Route("api/[controller]")]
    public class ImportReadabilityService : Controller
    {
        private readonly IAHRQServiceProvider _qualanixServiceProvider;
        string sessionId { get => HttpRequestHelper.GetDalvoVikSessionId(Request); }
        private ImportReadabilityProcess _readabilityProcess { get => _qualanixServiceProvider.GetOrSet<ImportReadabilityProcess>(sessionId); }

        public ImportReadabilityService(IAHRQServiceProvider qualanixServiceProvider)
        {
            _qualanixServiceProvider = qualanixServiceProvider;
        }

        [DalvoVikAPI]
        [DalvoVikApiBackground(ProgressAPI = "GetStatusReadabilityValidation")]
        [HttpGet("[action]")]
        public IActionResult PerformReadabilityValidation()
        {
            // Answers with the start result; the DalvoVikApiBackground attribute names
            // GetStatusReadabilityValidation as the endpoint that reports this run's progress.
            QIBase response = _readabilityProcess.StartFileReadabilityValidation(true);
            return Ok(response);
        }

        [DalvoVikAPI(SkipRecording = true)]
        [DalvoVikApiProgressStatus(PercentProcessed = nameof(ImportProgressModel.PercentProcessed))]
        [HttpGet("[action]")]
        public ActionResult<ImportProgressModel> GetStatusReadabilityValidation()
        {
            // Takes the process's current progress; its fields are copied into the new model
            // below.
            ImportProgressModel p = _readabilityProcess.GetReadabilityProgress();
            // A new model is returned and hasError is filled from the result code, so it is true
            // when the code is Error.
            return Ok(new ImportProgressModel
            {
                PercentProcessed = p.PercentProcessed,
                RowsProcessed = p.RowsProcessed,
                RowsTotal = p.RowsTotal,
                KiloBytesProcessed = p.KiloBytesProcessed,
                KiloBytesTotal = p.KiloBytesTotal,
                Message = p.Message,
                ResultCode = p.ResultCode,
                hasError = p.ResultCode == EResultCode.Error
            });
        }

        [DalvoVikAPI]
        [HttpPost("[action]")]
        public IActionResult CancelReadabilityValidation()
        {
            _readabilityProcess.CancelReadabilityValidation();
            // Cancel answers OK with an empty message whatever the process did.
            return Ok(new QIBase(EResultCode.OK, ""));
        }

        [DalvoVikAPI]
        [HttpGet("[action]")]
        public IActionResult GetReadabilityValidationStats()
        {
            ImportReadabilityStatsModel stats = _readabilityProcess.GetReadabilityStats();
            // The stats object is stamped OK here before it is sent back.
            stats.ResultCode = EResultCode.OK;
            return Ok(stats);
        }
    }
}
