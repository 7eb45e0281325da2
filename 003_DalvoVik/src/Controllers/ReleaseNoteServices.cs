/*
 * Serves release note information over a GET endpoint: each call builds a fresh ReleaseNote and
 * hands it the session's SessionConfig and IConfiguration. Both are looked up in the injected
 * provider using the session id read from the current request. The controller keeps nothing per
 * request besides the provider, so every property is resolved again on each access.
 */
using DalvoVik.Business;
using DalvoVik.Helpers;
using DalvoVik.Attributes;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using DalvoVik.Repositories;
namespace DalvoVik.Controllers
{
    /// <summary>
    /// API controller that provides release note information.
    /// </summary>
    /// <seealso cref="Microsoft.AspNetCore.Mvc.Controller" />
    [Route("api/[controller]")]
    [DalvoVikService]
    public class ReleaseNoteServices : Controller
    {
        private readonly IAHRQServiceProvider _qualanixServiceProvider;

        /// <summary>
        /// Gets <see cref="P:SessionId" />.
        /// </summary>
        /// <value>
        /// The <see cref="P:SessionId" />.
        /// </value>
        private string sessionId
        {
            get
            {
                return HttpRequestHelper.GetDalvoVikSessionId(this.Request);
            }
        }
        private SessionConfig _sessionConfig
        {
            get
            {
                // Looked up by session id on every access rather than stored, so it belongs to
                // whichever session the current request carries.
                return _qualanixServiceProvider.GetOrSet<SessionConfig>(sessionId);
            }
        }
        private IConfiguration _configuration
        {
            get
            {
                return _qualanixServiceProvider.GetOrSet<IConfiguration>(sessionId);
            }
        }
        private ReleaseNote _releaseNote
        {
            get
            {
                // A new instance on each access; nothing carries over between calls.
                return new ReleaseNote();
            }
        }
        public ReleaseNoteServices(IAHRQServiceProvider qualanixServiceProvider)
        {
            _qualanixServiceProvider = qualanixServiceProvider;
        }

        /// <summary>
        /// Gets the release note information.
        /// </summary>
        /// <returns></returns>
        [DalvoVikAPI(SkipRecording = true)]
        [HttpGet("[action]")]
        public IActionResult GetReleaseNoteInfo()
        {
            // Reading _sessionConfig and _configuration needs Request to be set, since both depend
            // on the session id taken from it.
            return Ok(this._releaseNote.GetReleaseNoteInfo(this._sessionConfig, this._configuration));
        }
    }
}
