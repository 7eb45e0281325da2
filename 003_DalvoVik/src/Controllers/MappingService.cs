/*
 * Reads and replaces the column mapping held by the caller's session, through a MappingProcess
 * looked up by session id on each access. Input is serialized to JSON before it is passed to
 * SetMapping.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Threading.Tasks;
using Microsoft.Win32;
using Microsoft.AspNetCore.Cors;
using System.Net.Mail;
using DalvoVik.Business;
using DalvoVik.Attributes;
using DalvoVik.Helpers;
using DalvoVik.Models;


namespace DalvoVik.Controllers
{
    [DalvoVikService]
    [Route("api/[controller]")]
    public class MappingService : Controller
    {
        private readonly IAHRQServiceProvider _qualanixServiceProvider;
        private string sessionId => HttpRequestHelper.GetDalvoVikSessionId(Request);
        private MappingProcess _mappingProcess => _qualanixServiceProvider.GetOrSet<MappingProcess>(sessionId);

        private Global Global => _qualanixServiceProvider.GetOrSet<Global>(sessionId);

        public MappingService(IAHRQServiceProvider qualanixServiceProvider)
        {
            _qualanixServiceProvider = qualanixServiceProvider;
        }

        [DalvoVikAPI]
        [HttpGet("[action]")]
        public ActionResult<Dictionary<string, object>> GetMapping()
        {
            return Ok(_mappingProcess.GetMapping());
        }


        [DalvoVikAPI]
        [HttpPost("[action]")]
        public async Task<IActionResult> SetMapping([FromBody] List<DataMappingInputColumn> postParams)
        {
            // While automation is running with a mapping file set, the posted columns are ignored
            // and the current mapping's "InputVars" entry is serialized and set again. The
            // Dictionary indexer throws if that key is absent.
            if (Global.AutomationIsRunning && !string.IsNullOrWhiteSpace(Global.AutomationMappingFilePath))
            {
                var TemplateMapping = _mappingProcess.GetMapping();
                _mappingProcess.SetMapping(JsonConvert.SerializeObject(TemplateMapping["InputVars"]));
                // Unlike the normal branch, this branch returns no body, so SetMapping's result is
                // not passed back.
                return Ok();
            }
            else
            {
                // The bound column list is turned back into JSON text, because SetMapping takes a
                // string.
                var inputVars = JsonConvert.SerializeObject(postParams);
                return Ok(_mappingProcess.SetMapping(inputVars));
            }
        }
    }
}
