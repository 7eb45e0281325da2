/*
 * Exposes a POST endpoint that takes generation options from the posted JSON and hands them to a
 * GenerateAutomation fetched from the service provider by session id, then returns its reply.
 */
using System.Collections.Generic; 
using Microsoft.AspNetCore.Mvc;
using DalvoVik.Business;
using DalvoVik.Attributes;

namespace DalvoVik.Controllers
{
    [Route("api/[controller]")]
    public class GenerateAutomationService : Controller
    {
        private readonly IAHRQServiceProvider _qualanixServiceProvider;
        private string sessionId => Helpers.HttpRequestHelper.GetDalvoVikSessionId(Request);
        /// <summary>
        /// Evaluated on every access, so it reads the session id from the current Request and calls
        /// the provider each time.
        /// </summary>
        private GenerateAutomation _generateAutomation => _qualanixServiceProvider.GetOrSet<GenerateAutomation>(sessionId);

        public GenerateAutomationService(IAHRQServiceProvider qualanixServiceProvider)
        {
            _qualanixServiceProvider = qualanixServiceProvider;
        }

        [DalvoVikAPI(SkipRecording = true)]
        [HttpPost("[action]")]
        public IActionResult RunGenerate([FromBody] dynamic postParams)
        {
            // The body must carry an Options member that converts to a string-keyed dictionary.
            var Options = postParams["Options"].ToObject<Dictionary<string, object>>();

            var responseMsg = _generateAutomation.RunGenerate(Options, User.GetUserDir());

            return Ok(responseMsg);
        }
    }
}
