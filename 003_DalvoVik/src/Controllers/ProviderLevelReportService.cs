/*
 * ASP.NET Core API controller for setting up the provider-level report: it reads and saves
 * indicators, hospitals, quarters, composite measures and stratifiers, and returns report options.
 * On every access, each helper object is fetched from the injected service provider under the
 * session id taken from the current request, so selections carry across calls in the same session.
 * Most setters first log the call through RecordApis with Target.Provider and a JObject of
 * parameters. They then hand the work to ProviderLevelReportGenerator and wrap its result in Ok.
 * GetIndicators also parses a prefixed result string and matches indicator flags against the saved
 * selection.
 */
using DalvoVik.Attributes;
using DalvoVik.Business;
using DalvoVik.Generator;
using DalvoVik.Helpers;
using DalvoVik.Models;
using DalvoVik.Models.ReportModels;
using DalvoVik.Repositories;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace DalvoVik.Controllers
{
    /// <summary>
    /// Provider Level Report Service
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    [DalvoVikService]
    public partial class ProviderLevelReportService : Controller
    {
        /// <summary>
        /// The only stored field; every other member below is resolved again through this provider
        /// whenever it is read.
        /// </summary>
        private readonly IAHRQServiceProvider _qualanixServiceProvider;
        /// <summary>
        /// Read from Request on each access, so these properties only work while a request is being
        /// handled.
        /// </summary>
        private string sessionId => HttpRequestHelper.GetDalvoVikSessionId(Request);
        /// <summary>
        /// Each property calls GetOrSet keyed by sessionId, so the controller keeps no per-session
        /// objects of its own between requests.
        /// </summary>
        private QiOptionsRepository _qiOptionsRepository => _qualanixServiceProvider.GetOrSet<QiOptionsRepository>(sessionId);
        private SessionConfig _sessionconfig => _qualanixServiceProvider.GetOrSet<SessionConfig>(sessionId);
        private Global Global => _qualanixServiceProvider.GetOrSet<Global>(sessionId);
        private GenOrchestrator _genOrchestrator => _qualanixServiceProvider.GetOrSet<GenOrchestrator>(sessionId);
        private ProviderLevelReportGenerator _reportGenerator => _qualanixServiceProvider.GetOrSet<ProviderLevelReportGenerator>(sessionId);
        private CompositeReport _compositeReport => _qualanixServiceProvider.GetOrSet<CompositeReport>(sessionId);
        private TelemetryLogger _telemetryLogger => _qualanixServiceProvider.GetOrSet<TelemetryLogger>(sessionId);

        private RunReport _runReport => _qualanixServiceProvider.GetOrSet<RunReport>(sessionId);
        /// <summary>
        /// Receives the service provider through constructor injection.
        /// </summary>
        public ProviderLevelReportService(IAHRQServiceProvider qualanixServiceProvider)
        {
            _qualanixServiceProvider = qualanixServiceProvider;
        }

        /// <summary>
        /// Used for returning the indcators.
        /// </summary>
        /// <returns></returns>
        [DalvoVikAPI(SkipRecording = true)]
        [HttpGet("[action]")]
        public ActionResult<ReportIndicator> GetIndicators()
        {
            // The generator returns one string whose text before the first colon is a tag, such as
            // "error" or "list".
            string observation = _reportGenerator.GetIndicators();
            string apiName = $"API/{this.GetType().Name}/{MethodBase.GetCurrentMethod().Name}";
            // The call is recorded before the result is checked, so failed lookups are logged too.
            _reportGenerator.RecordApis(Target.Provider, apiName, null, true);
            if (!string.IsNullOrEmpty(observation))
            {
                // Only messages[0] is used, so colons inside the JSON payload do no harm;
                // "list:{...}" yields "list".
                var messages = observation.Split(":").ToList();
                switch (messages[0].ToLower())
                {
                    case "error":
                        Logger.ShowError(observation, Global);
                        return BadRequest(new { summarystatus = "false", observation = observation });
                    case "list":
                        // Remove(0, 5) strips the five characters of "list:" and leaves only the
                        // JSON for deserialization.
                        ReportIndicator reportIndicatorList = JsonConvert.DeserializeObject<ReportIndicator>(observation.Remove(0, 5));
                        var controllerByTarget = _reportGenerator.GetControllerByTarget();
                        var targetReportSelection = controllerByTarget.ReportSelection.GetTargetReportSelection(Target.Provider);
                        List<SelectedIndicator> selectedIndicators = targetReportSelection?.SelectedIndicators;
                        // If nothing has been saved for the provider target, every indicator
                        // starts out selected.
                        if (selectedIndicators == null || selectedIndicators.Count == 0)
                        {
                            foreach (var ind in reportIndicatorList.Indicators)
                            {
                                ind.selected = true;
                            }
                        }
                        else
                        {
                            foreach (var ind in reportIndicatorList.Indicators)
                            {
                                // A one-character indicatorNumber gets a zero inserted at index 2
                                // of indID, so an id shaped like "AB1" becomes "AB01" and matches
                                // the saved indicatorIDs; indID must have at least two characters
                                // or Insert throws.
                                string indicatorId = ind.indicatorNumber.Length == 1 ? ind.indID.Insert(2, "0") : ind.indID;
                                // The indicator is selected when its module has a saved entry that
                                // lists its id.
                                if (selectedIndicators.Any(r => r.module == ind.module && r.indicatorIDs.Contains(indicatorId)))
                                {
                                    ind.selected = true;
                                }
                                else if (selectedIndicators.Any(r => r.module == ind.module && !r.indicatorIDs.Contains(indicatorId)))
                                {
                                    // Deselected only when its module has saved entries and none
                                    // of them lists this id.
                                    ind.selected = false;
                                }
                                else
                                {
                                    // Modules with no saved entry at all default to selected.
                                    ind.selected = true;
                                }
                            }
                        }
                // Reached from both selection branches and returns the list with its adjusted
                // flags.
                return Ok(reportIndicatorList);
                    // Any other tag is treated like an error: it is logged and returns BadRequest.
                    default:
                        Logger.ShowError(observation, Global);
                        return BadRequest(new { summarystatus = "false", observation = observation });
                }
            }

            // A null or empty result from the generator lands here.
            return BadRequest(new { summarystatus = "false", observation = "Do not get output."});
        }

        /// <summary>
        /// Used for saving the indicators back onto the server.
        /// </summary>
        /// <param name="postParams"></param>
        /// <returns></returns>
        [DalvoVikAPI]
        [HttpPost("[action]")]
        public IActionResult SetSelectedIndicators([FromBody] ReportIndicator postParams)
        {
            string apiName = $"API/{this.GetType().Name}/{MethodBase.GetCurrentMethod().Name}";
            // The typed body is converted to a JObject only so it can be recorded; SetIndicators
            // still receives the original object.
            JObject postParametes = JObject.FromObject(postParams);
            _reportGenerator.RecordApis(Target.Provider, apiName, postParametes);
            return Ok(_reportGenerator.SetIndicators(postParams));
        }

        /// <summary>
        /// Used for getting the hospitals which are available for reporting.
        /// </summary>
        /// <returns></returns>
        [DalvoVikAPI(SkipRecording = true)]
        [HttpGet("[action]")]
        public IActionResult GetHospitals()
        {
            return Ok(_reportGenerator.GetHospitals());
        }

        /// <summary>
        /// Used for setting the selected hospitals.
        /// </summary>
        /// <param name="postParams"></param>
        /// <returns></returns>
        [DalvoVikAPI]
        [HttpPost("[action]")]
        public IActionResult SetSelectedHospitals([FromBody] SelectedHospital postParams)
        {
            string apiName = $"API/{this.GetType().Name}/{MethodBase.GetCurrentMethod().Name}";
            // The recorded parameters are an empty hospital list with showList false, not the
            // posted body; only SetHospitals sees the real selection.
            var postParameters = new SelectedHospital
            {
                Hospitals = new List<Hospital>(),
                showList = false
            };
            // This recorded placeholder is the same on every call.
            JObject postParamater = JObject.FromObject(postParameters);
            _reportGenerator.RecordApis(Target.Provider, apiName, postParamater);
            return Ok(_reportGenerator.SetHospitals(postParams));
        }

        /// <summary>
        /// Used for getting the quarters.
        /// </summary>
        /// <returns></returns>
        [DalvoVikAPI(SkipRecording = true)]
        [HttpGet("[action]")]
        public ActionResult<QuarterReport> GetQuarters()
        {
            string apiName = $"API/{this.GetType().Name}/{MethodBase.GetCurrentMethod().Name}";
            // Recorded with a null parameter object because a GET has no body.
            _reportGenerator.RecordApis(Target.Provider, apiName, null);
            return Ok(_reportGenerator.GetQuarters());
        }

        /// <summary>
        /// Used for selecting the quarter.
        /// </summary>
        /// <param name="postParams"></param>
        /// <returns></returns>
        [DalvoVikAPI(ReplaceParam = null)]
        [HttpPost("[action]")]
        public IActionResult SetSelectedQuarters([FromBody] dynamic postParams)
        {
            // This call is recorded under the name SelectAllQuarters, not under this method's
            // name.
            string apiName = $"API/ProviderLevelReportService/SelectAllQuarters";
            _reportGenerator.RecordApis(Target.Provider, apiName, null);
            // The dynamic body goes to SetQuarters unchanged.
            return Ok(_reportGenerator.SetQuarters(postParams));
        }

        /// <summary>
        /// Used for selecting all the quarters.
        /// </summary>
        /// <returns></returns>
        [DalvoVikAPI(SkipRecording = true)]
        [HttpPost("[action]")]
        public IActionResult SelectAllQuarters()
        {
            string apiName = $"API/{this.GetType().Name}/{MethodBase.GetCurrentMethod().Name}";
            _reportGenerator.RecordApis(Target.Provider, apiName, null);
            // Passes null to SetQuarters instead of a posted selection.
            return Ok(_reportGenerator.SetQuarters(null));
        }

        /// <summary>
        /// Used for getting the composite measures.
        /// </summary>
        /// <returns></returns>
        [DalvoVikAPI]
        [HttpGet("[action]")]
        public ActionResult<MeasureReport> GetCompositeMeasures()
        {
            // Unlike the setters, this getter records nothing through RecordApis.
            return Ok(_reportGenerator.GetCompositeMeasures());
        }

        /// <summary>
        /// Used for selecting the composite measures.
        /// </summary>
        /// <returns></returns>
        [DalvoVikAPI]
        [HttpPost("[action]")]
        public IActionResult SetCompositeMeasures([FromBody] dynamic postParams)
        {
            string apiName = $"API/{this.GetType().Name}/{MethodBase.GetCurrentMethod().Name}";
            // Assigning the dynamic body to JObject is resolved at run time, so a body that is not
            // a JSON object fails here before anything is recorded.
            JObject postParameters = postParams;
            _reportGenerator.RecordApis(Target.Provider, apiName, postParameters);
            return Ok(_reportGenerator.SetCompositeMeasures(postParams));
        }
        /// <summary>
        /// Used for getting the stratifiers.
        /// </summary>
        /// <returns></returns>
        [DalvoVikAPI(SkipRecording = true)]
        [HttpGet("[action]")]
        public IActionResult GetStratifiers()
        {
            return Ok(_reportGenerator.GetStratifiers());
        }

        /// <summary>
        /// Used for selecting the stratifiers.
        /// </summary>
        /// <param name="postParams"></param>
        /// <returns></returns>
        [DalvoVikAPI(SkipRecording = true)]
        [HttpPost("[action]")]
        public IActionResult SetSelectedStratifiers([FromBody] dynamic postParams)
        {
            string apiName = $"API/{this.GetType().Name}/{MethodBase.GetCurrentMethod().Name}";
            JObject postParameters = postParams;
            _reportGenerator.RecordApis(Target.Provider, apiName, postParameters);
            // A missing SelectedStratifiers key produces an empty list, so the generator always
            // receives a non-null list.
            List<string> stratifiers = postParams["SelectedStratifiers"] != null ? postParams["SelectedStratifiers"].ToObject<List<string>>() : new List<string>();
            return Ok(_reportGenerator.SetStratifiers(stratifiers));
        }

        /// <summary>
        /// Gets the report options.
        /// </summary>
        /// <returns></returns>
        [DalvoVikAPI(SkipRecording = true)]
        [HttpGet("[action]")]
        public IActionResult GetOptions()
        {
            // Wrapped in an anonymous object so the client gets a JSON object with a dbSuppression
            // property, not a bare value.
            var param = new { 
                dbSuppression = _reportGenerator.GetReportOption()
            };
            return Ok(param);
        }

    }
}
