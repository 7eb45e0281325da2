/*
 * An ASP.NET Core MVC controller exposing four documentation lookups: GetServices over GET, and
 * GetService, GetAPIs and GetAPI over POST. Each action builds a fresh response object and returns
 * it with status 200, keeping no state between calls.
 */
using DalvoVik.Attributes;
using Microsoft.AspNetCore.Mvc;
using System.Collections.Generic;
using static DalvoVik.Models.Document.get_services;
using static DalvoVik.Models.Document.service_list;

namespace DalvoVik.Controllers
{
    /// <summary>
    /// The [controller] and [action] tokens resolve to the class and method names, giving routes
    /// such as api/DocumentationService/GetAPIs.
    /// </summary>
    [Route("api/[controller]")]
    public class DocumentationService : Controller
    {
        #region Routine

        #region GetService
        /// <summary>
        /// With no source attribute, serviceName is bound from route, query-string or form values.
        /// </summary>
        [HttpPost("[action]")]
        [DalvoVikAPI(SkipRecording = true)]
        public IActionResult GetService(string serviceName)
        {
            List<service_detail> r = new List<service_detail>();

            // Ok serializes the newly created empty list as a JSON array [].
            return Ok(r);
        }
        #endregion

        #region GetServices
        [HttpGet("[action]")]
        [DalvoVikAPI(SkipRecording = true)]
        public IActionResult GetServices()
        {
            // The response object is serialized in whatever state its constructor leaves it.
            _get_services response = new _get_services();

            return Ok(response);
        }
        #endregion

        #region GetAPIs
        [HttpPost("[action]")]
        [DalvoVikAPI(SkipRecording = true)]
        public IActionResult GetAPIs(string serviceName)
        {
            List<api_list> r = new List<api_list>();

            return Ok(r);
        }
        #endregion

        #region GetAPI
        [HttpPost("[action]")]
        [DalvoVikAPI(SkipRecording = true)]
        public IActionResult GetAPI(string serviceName, string apiName)
        {
            List<api_details> r = new List<api_details>();

            return Ok(r);
        }
        #endregion

        #endregion
    }
}
