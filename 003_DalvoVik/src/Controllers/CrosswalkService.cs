using Microsoft.AspNetCore.Mvc;
using DalvoVik.Attributes;
using DalvoVik.Business;
using DalvoVik.Models.ReportModels;
using DalvoVik.Models;
using System.Collections.Generic;

namespace DalvoVik.Controllers
{
    /// <summary>
    /// This controller will provide all the related opereations on data-load-crosswalk
    /// </summary>
    [DalvoVikService]
    [Route("api/[controller]")]
    public class CrosswalkService : Controller
    {
        
        /// <summary>
        /// The provider keeps one instance of each process type per session id, so all state read
        /// here is scoped to the caller's session.
        /// </summary>
        private readonly IAHRQServiceProvider _qualanixServiceProvider;
        
        /// <summary>
        /// Read from the current request each time, so it is only valid while a request is being
        /// handled.
        /// </summary>
        private string sessionId
        {
            get { return DalvoVik.Helpers.HttpRequestHelper.GetDalvoVikSessionId(Request); }
        }

        /// <summary>
        /// Resolved on every access rather than cached in a field, because the controller may serve
        /// requests from different sessions.
        /// </summary>
        private CrosswalksProcess _crosswalkProcess
        {
            get { return _qualanixServiceProvider.GetOrSet<CrosswalksProcess>(sessionId); }
        }

        /// <summary>
        /// Constructor of the controller to inject QUALANIXServiceProvider into it
        /// </summary>
        /// <param name="qualanixServiceProvider"></param> 
        public CrosswalkService(IAHRQServiceProvider qualanixServiceProvider)
        {
            _qualanixServiceProvider = qualanixServiceProvider;
        }

        /// <summary>
        /// To get a list of crosswalk variables
        /// </summary>
        [DalvoVikAPI]
        [HttpGet("[action]")]
        #pragma warning disable 1591
        public ActionResult<Crosswalk> GetCrossWalkVars()
        #pragma warning restore 1591
        {
            // The result is always wrapped with result set to true; an empty list still returns
            // success.
            IEnumerable<CrosswalkVariables> vars = _crosswalkProcess.GetCrosswalkVariables();
            return Ok(new Crosswalk()
            {
                result = true,
                resultData = vars
            });
        }

        /// <summary>
        /// To save csosswalk variables
        /// </summary>
        [DalvoVikAPI]
        [HttpPost("[action]")]
        #pragma warning disable 1591
        public IActionResult SaveCrossWalkVars([FromBody]List<CrosswalkVariables> postParams)
        #pragma warning restore 1591
        {
            // The posted list goes straight to the session's process; a missing or malformed body
            // arrives here as null.
            List<CrosswalkVariables> vars = postParams;
            return Ok(_crosswalkProcess.SaveCrossWalkVariables(vars));
        }
    }
}
