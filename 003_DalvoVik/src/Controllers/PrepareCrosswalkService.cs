/*
 * Exposes HTTP endpoints that start, poll and cancel a crosswalk preparation for the caller's
 * session. Each action reads a session id from the request and uses it as the key to fetch a
 * PrepareCrosswalkProcess from the injected provider, then calls that object. Progress is returned
 * as a fresh model with an error flag derived from the result code.
 */
using DalvoVik.Attributes;
using DalvoVik.Business;
using DalvoVik.Helpers;
using Microsoft.AspNetCore.Mvc;

namespace DalvoVik.Controllers
{
    [DalvoVikService]
    [Route("api/[controller]")]
    public class PrepareCrosswalkService : Controller
    {
        private readonly IAHRQServiceProvider _qualanixServiceProvider;

        /// <summary>
        /// Read from the current Request on every access, so it is only usable inside a request.
        /// </summary>
        private string sessionId { get => HttpRequestHelper.GetDalvoVikSessionId(Request); }

        /// <summary>
        /// Evaluated again on each use, with no cached field.
        /// </summary>
        private PrepareCrosswalkProcess _preparePrepareCrosswalkProcess { get => _qualanixServiceProvider.GetOrSet<PrepareCrosswalkProcess>(sessionId); }

        public PrepareCrosswalkService(IAHRQServiceProvider qualanixServiceProvider)
        {
            _qualanixServiceProvider = qualanixServiceProvider;
        }

        [DalvoVikAPI]
        [DalvoVikApiBackground(ProgressAPI = nameof(GetPrepareCrosswalkProgress))]
        [HttpPost("[action]")]
        public IActionResult StartPrepare()
        {
            return Ok(_preparePrepareCrosswalkProcess.StartPrepare());
        }

        [DalvoVikAPI(SkipRecording = true)]
        [DalvoVikApiProgressStatus]
        [HttpGet("[action]")]
        public ActionResult<Models.ImportProgressModel> GetPrepareCrosswalkProgress()
        {
            Models.ImportProgressModel userProgress = _preparePrepareCrosswalkProcess.GetPrepareCrosswalkProgress();

            return Ok(new Models.ImportProgressModel
            {
                PercentProcessed = userProgress.PercentProcessed,
                RowsProcessed = userProgress.RowsProcessed,
                RowsTotal = userProgress.RowsTotal,
                KiloBytesProcessed = userProgress.KiloBytesProcessed,
                KiloBytesTotal = userProgress.KiloBytesTotal,
                Message = userProgress.Message,
                ResultCode = userProgress.ResultCode,
                hasError = (userProgress.ResultCode == Models.EResultCode.Error)? true : false
            });
        }

        [DalvoVikAPI]
        [HttpPost("[action]")]
        public object Cancel()
        {
            // Returned without Ok(), so MVC serializes whatever object Cancel produces.
            return _preparePrepareCrosswalkProcess.Cancel();
        }
    }
}
