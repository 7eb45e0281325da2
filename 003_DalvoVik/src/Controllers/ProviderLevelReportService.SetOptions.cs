/*
 * Handles a POST that reads an "Options" object from the JSON body, records the call under the
 * provider target, and passes those options to the report generator, answering with its result or
 * with false.
 */
using DalvoVik.Attributes;
using DalvoVik.Business;
using DalvoVik.Models.ReportModels;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json.Linq;
using System.Reflection;

namespace DalvoVik.Controllers
{
    public partial class ProviderLevelReportService : Controller
    {
        [DalvoVikAPI]
        [HttpPost("[action]")]
        public IActionResult SetOptions([FromBody] dynamic postParams)
        {
            // The indexer yields null when the body has no "Options" key, which sends the request
            // to the false branch.
            ReportOption options = postParams["Options"] != null ? postParams["Options"].ToObject<ReportOption>() : null;
            if(options != null)
            {
                //Record API...
                var api = "API/" + GetType().Name + "/" + MethodBase.GetCurrentMethod().Name;
                JObject jOBject = postParams;
                // The whole request body is recorded, not just the options.
                _reportGenerator.RecordApis(Target.Provider, api, jOBject);

                return Ok(_reportGenerator.SetReportOption(options));
            }
            else
            {
                // A missing Options key still answers 200 OK, with false as the body.
                return Ok(false);
            }
        }
    }
}
