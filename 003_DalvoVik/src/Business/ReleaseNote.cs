/*
 * Looks up the release notes for the installed version in the update JSON fetched by
 * DownloadHelpers. Each installer's version string is compared exactly with the session's
 * Installed Version value. When no installer matches, or the match has no notes, an empty object
 * is returned instead of null.
 */
using System.Linq;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json.Linq;
using DalvoVik.Business.Helper;

namespace DalvoVik.Business
{
    public class ReleaseNote
    {
        public ReleaseNote() { }

        public object GetReleaseNoteInfo(SessionConfig _sessionConfig, IConfiguration _configuration)
        {
            string releaseNotesJson = null;

            releaseNotesJson = DownloadHelpers.GetApplicationUpdateJson(_configuration);


            // Parse the string as a JObject.
            JObject notesJson = JObject.Parse(releaseNotesJson);
            // Extract the DalvoVikInstallers array from our JObject.
            var _jArray = (JArray)notesJson["DalvoVikInstallers"];
            var currentVersion = _sessionConfig.GetConfigValue("Installed Version");

            //Extract note details for current version
            var installerInfo = _jArray
                .FirstOrDefault(i => i["version"].ToString() == currentVersion);
            var releaseNotes = installerInfo?["releaseNotes"]?.ToObject<object>();

            if (releaseNotes == null)
            {
                releaseNotes = new object();
            }

            return releaseNotes;
        }
    }
}
