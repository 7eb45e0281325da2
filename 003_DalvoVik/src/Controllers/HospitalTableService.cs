/*
 * Exposes endpoints that read, load and save a hospital table tied to the caller's session. Each
 * request takes its session id from the request, and the service provider's GetOrSet returns the
 * HospitalTable object for that id, so calls made in one session reach the same object. Request
 * bodies are passed on as dynamic values without checks here.
 */
using DalvoVik.Attributes;
using DalvoVik.Business;
using DalvoVik.Helpers;
using DalvoVik.Repositories;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System.Collections.Generic;

namespace DalvoVik.Controllers
{
    [Route("api/[controller]")]
    public class HospitalTableService : Controller
    {

        private readonly IAHRQServiceProvider _qualanixServiceProvider;
        string sessionId { get => HttpRequestHelper.GetDalvoVikSessionId(Request); }
        private QiOptionsRepository _qiOptionsRepository { get => _qualanixServiceProvider.GetOrSet<QiOptionsRepository>(sessionId); }
        private SessionConfig _sessionConfig { get => _qualanixServiceProvider.GetOrSet<SessionConfig>(sessionId); }
        private Global Global { get => _qualanixServiceProvider.GetOrSet<Global>(sessionId); }
        /// <summary>
        /// Resolved again on every access, so the object returned depends on the session id of the
        /// current Request.
        /// </summary>
        private HospitalTable hospitalTable { get => _qualanixServiceProvider.GetOrSet<HospitalTable>(sessionId); }

        public HospitalTableService(IAHRQServiceProvider qualanixServiceProvider)
        {
            _qualanixServiceProvider = qualanixServiceProvider;
        }

        [DalvoVikAPI(SkipRecording = true)]
        [HttpGet("[action]")]
        public IActionResult GetHospitalTable()
        {
            return Ok(new { success = true, options = hospitalTable.GetHospitalTable() });
        }

        [DalvoVikAPI(SkipRecording = true)]
        [HttpPost("[action]")]
        public IActionResult LoadFile([FromBody] dynamic postParams)
        {
            // Expects the body to hold an "options" object, which is turned into a string-keyed
            // dictionary before LoadFile gets it.
            dynamic form = postParams["options"].ToObject<Dictionary<string, dynamic>>();

            return Ok(hospitalTable.LoadFile(form));
        }

        [DalvoVikAPI(SkipRecording = true)]
        [HttpPost("[action]")]
        public IActionResult SaveHospitalTable([FromBody] dynamic postParams)
        {
            return Ok(hospitalTable.SaveHospitalTable(postParams));
        }
    }
}
