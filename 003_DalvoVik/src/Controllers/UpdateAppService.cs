/*
 * Exposes HTTP endpoints that let a client find, download, unpack and switch between versions of
 * generator data. Available updates come from two downloaded JSON manifests: a list of data
 * versions, and a list of installers whose entry for the installed application version names the
 * compatible data keys. A data key joins a data type and a version with an underscore, and an
 * installed key shows up as a subfolder of the generator folder. Session services (config, options
 * repository, globals, telemetry) are looked up on every access by the session id read from the
 * request. Switching versions writes the choice to session config and, when an upload database
 * file exists, to its file-level options.
 */
using DalvoVik.Attributes;
using DalvoVik.Business;
using DalvoVik.Business.Helper;
using DalvoVik.Helpers;
using DalvoVik.Models;
using DalvoVik.Repositories; 
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Microsoft.Extensions.Configuration;

namespace DalvoVik.Controllers
{
    /// <summary>
    /// Controller for the update workflow. Downloading and unzipping are separate POSTs, and
    /// download progress is read by polling DownloadNewVersionStatus.
    /// </summary>
    [DalvoVikService]
    [Route("api/[controller]")]
    [Produces("application/json")]
    [ApiController]


    public class UpdateAppService : Controller
    {
        /// <summary>
        /// Provider that every session-scoped property below resolves through, keyed by session id.
        /// </summary>
        private readonly IAHRQServiceProvider _qualanixServiceProvider;

        public UpdateAppService(IAHRQServiceProvider qualanixServiceProvider)
        {
            _qualanixServiceProvider = qualanixServiceProvider;
        }
        /// <summary>
        /// Each property calls GetOrSet again on every access, so its value depends on the session
        /// id of the current request. These properties cannot be used outside a request.
        /// </summary>
        private string? sessionId => HttpRequestHelper.GetDalvoVikSessionId(Request);
        private SessionConfig? _sessionConfig => _qualanixServiceProvider.GetOrSet<SessionConfig>(sessionId);
        private QiOptionsRepository? _qiOptionsRepository => _qualanixServiceProvider.GetOrSet<QiOptionsRepository>(sessionId);
        private IConfiguration? _configuration => _qualanixServiceProvider.GetOrSet<IConfiguration>(sessionId);

        private Global? Global => _qualanixServiceProvider.GetOrSet<Global>(sessionId);
        /// <summary>
        /// Base folder for unzipping, read from session config. It is separate from
        /// Global.GeneratorFolderPath, which the listing and switching methods scan.
        /// </summary>
        private string? versionBaseFolder => _sessionConfig.GetConfigValue("Generator Folder");
        private TelemetryLogger? _telemetryLogger => _qualanixServiceProvider.GetOrSet<TelemetryLogger>(sessionId);


        [DalvoVikAPI(SkipRecording = true)]
        [HttpGet("GetAvailableUpdates")]
        [ProducesResponseType(200, Type = typeof(List<QiVersion>))]
        public async Task<IActionResult> GetAvailableUpdates()
        {
            // Combines both manifests. Data versions are listed only if the installer entry for
            // the installed application version names them as compatible.
            List<QiVersion> qiVersions = new List<QiVersion>();
            try
            {
                var currentversion = _sessionConfig.GetConfigValue("Installed Version");
                var skipVersion = _sessionConfig.GetConfigValue("Skip Installed Version");
                var latestVersion = skipVersion;
                string json = DownloadHelpers.GetDataUpdateJson(_configuration);
                JObject dalvovikObj = JObject.Parse(json);
                JToken versions = dalvovikObj.GetValue("DalvoVikDataVersions");

                string jsonInstaller = DownloadHelpers.GetApplicationUpdateJson(_configuration);
                var installerObj = JObject.Parse(jsonInstaller);
                // The data manifest holds its entries under "DalvoVikDataVersions", and the
                // installer manifest holds its entries under "DalvoVikInstallers".
                var installers = (JArray)installerObj["DalvoVikInstallers"];
                var currentVersion = _sessionConfig.GetConfigValue("Installed Version");
                // Takes the first installer whose version text exactly equals the installed
                // version. If none matches, the compatible list is empty and nothing passes the
                // filter below.
                var currentInstallerObj = installers.FirstOrDefault(i => i["version"].ToString() == currentVersion);
                var compatibleDataVersion = currentInstallerObj?["compatibledataversion"]?.ToObject<List<string>>() ?? new List<string>();
                foreach (var version in versions)
                {
                    // allow-upgrade is compared in lowercase, so "True" also passes. The key is
                    // datatype + "_" + version. For example, "Emergency" and "3.1" give
                    // "Emergency_3.1", which must appear in the compatible list.
                    if (version["allow-upgrade"].ToString().ToLower() == "true" &&
                        compatibleDataVersion.Contains(version["datatype"].ToString() + "_" + version["version"].ToString()))
                    {
                        latestVersion = version["version"].ToString();

                        // Copies the manifest fields into a QiVersion. Installed reports whether a
                        // matching folder already exists under the generator folder.
                        qiVersions.Add(new QiVersion
                        {
                            VersionLabel = version["versionLabel"].ToString(),
                            Version = version["version"].ToString(),
                            ReleaseDate = version["releasedate"].ToString(),
                            Type = version["type"].ToString(),
                            SupportedData = version["supporteddata"].ToString(),
                            DownloadLink = version["download-url"].ToString(),
                            ReleaseNote = version["message"].ToString(),
                            DataType = version["datatype"].ToString(),
                            Installed = CheckVersionInstalled(version["datatype"].ToString() + "_" + version["version"].ToString())
                        });
                    }
                }

                return Ok(qiVersions);
            }
            catch (Exception e)
            {
                // Any failure becomes a 400 whose body is the exception message. This includes a
                // manifest that cannot be fetched or parsed, or an entry missing a field.
                return BadRequest(e.Message);
            }

        }


        [DalvoVikAPI(SkipRecording = true)]
        [HttpGet("GetInpatientAvailableUpdates")]
        [ProducesResponseType(200, Type = typeof(List<QiVersion>))]
        public async Task<IActionResult> GetInpatientAvailableUpdates()
        {
            try
            {
                // Both per-type endpoints delegate to the static helper. Only the data-type string
                // differs between them.
                return Ok(GetAvailableUpdatesForDataType("Inpatient", _sessionConfig, _configuration));
            }
            catch (Exception e)
            {
                return BadRequest(e.Message);
            }
        }
        [DalvoVikAPI(SkipRecording = true)]
        [HttpGet("GetEmergencyAvailableUpdates")]
        [ProducesResponseType(200, Type = typeof(List<QiVersion>))]
        public async Task<IActionResult> GetEmergencyAvailableUpdates()
        {
            try
            {
                return Ok(GetAvailableUpdatesForDataType("Emergency", _sessionConfig, _configuration));
            }
            catch (Exception e)
            {
                return BadRequest(e.Message);
            }
        }

        /// <summary>
        /// Static form of the listing logic, with session config and configuration passed in. It
        /// adds one rule: the entry's datatype must equal dataType, ignoring case.
        /// </summary>
        public static List<QiVersion> GetAvailableUpdatesForDataType(string dataType, SessionConfig? _sessionConfig, IConfiguration? _configuration)
        {
            var qiVersions = new List<QiVersion>();
            var supportedDataTypes = Global.DataTypes.Select(x => x.Name);
            // An unknown data type returns an empty list without fetching either manifest. The
            // name check ignores case.
            if (supportedDataTypes.Any(x => x.Equals(dataType, StringComparison.OrdinalIgnoreCase)))
            {
                var currentversion = _sessionConfig.GetConfigValue("Installed Version");
                var skipVersion = _sessionConfig.GetConfigValue("Skip Installed Version");
                var latestVersion = skipVersion;
                string json = DownloadHelpers.GetDataUpdateJson(_configuration);
                var dalvoVikObj = JObject.Parse(json);
                var versions = dalvoVikObj.GetValue("DalvoVikDataVersions");
                string jsonInstaller = DownloadHelpers.GetApplicationUpdateJson(_configuration);
                var installerObj = JObject.Parse(jsonInstaller);
                var installers = (JArray)installerObj["DalvoVikInstallers"];

                var currentVersion = _sessionConfig.GetConfigValue("Installed Version");
                var currentInstallerObj = installers.FirstOrDefault(i =>
                    i["version"].ToString() == currentVersion);

                var compatibleDataVersion = currentInstallerObj?["compatibledataversion"]?.ToObject<List<string>>()
                                            ?? new List<string>();

                foreach (var version in versions)
                {
                    // The null check on datatype runs first, so entries without a datatype are
                    // skipped before ToString is called on them.
                    if (version["datatype"] != null &&
                        version["datatype"].ToString().Equals(dataType, StringComparison.OrdinalIgnoreCase) &&
                        version["allow-upgrade"].ToString().ToLower() == "true" &&
                        compatibleDataVersion.Contains(version["datatype"].ToString() + "_" + version["version"].ToString())
                        )
                    {
                        latestVersion = version["version"].ToString();

                        qiVersions.Add(new QiVersion
                        {
                            VersionLabel = version["versionLabel"].ToString(),
                            Version = version["version"].ToString(),
                            ReleaseDate = version["releasedate"].ToString(),
                            Type = version["type"].ToString(),
                            SupportedData = version["supporteddata"].ToString(),
                            DownloadLink = version["download-url"].ToString(),
                            ReleaseNote = version["message"].ToString(),
                            DataType = version["datatype"].ToString(),
                            Installed = CheckVersionInstalled(version["datatype"].ToString() + "_" + version["version"].ToString())
                        });
                    }
                }
            }
            // Empty when the type is unsupported, when no installer matches, or when no entry
            // passes the filter.
            return qiVersions;
        }

        [DalvoVikAPI(SkipRecording = true)]
        [HttpGet("GetAvailableDataTypes")]
        [ProducesResponseType(200, Type = typeof(List<QiDataType>))]
        public async Task<IActionResult> GetAvailableDataTypes()
        {
            try
            {
                // Returns only the names of the configured data types, as a string array.
                string[] dataTypes = Global.DataTypes.Select(x => x.Name).ToArray();
                return Ok(dataTypes);
            }
            catch (Exception e)
            {
                return BadRequest(e.Message);
            }
        }


        /// <summary>
        /// Scans only the direct subfolders of the generator folder. A version counts as installed
        /// when any subfolder's full path contains the key as a substring. Returns false when the
        /// generator folder itself is missing.
        /// </summary>
        private static bool CheckVersionInstalled(string version)
        {
            List<string> versions = new List<string>();
            if (Directory.Exists(Global.GeneratorFolderPath))
            {
                versions = Directory.GetDirectories(Global.GeneratorFolderPath).ToList();
                return versions.Any(v => v.Contains(version) && Path.Exists(v));
            }
            else
            {
                return false;
            }
        }


        [DalvoVikAPI(SkipRecording = true)]
        [HttpGet("GetVersionsToSwitchTo")]
        [ProducesResponseType(200, Type = typeof(List<QiVersion>))]
        public async Task<IActionResult> GetVersionsToSwitchTo()
        {
            // The compatible list is built first. If that step throws, the error is only logged,
            // the list stays empty, and no folder qualifies below.
            List<string> compatibleDataVersion = new List<string>();

            try
            {
                string jsonInstaller = DownloadHelpers.GetApplicationUpdateJson(_configuration);

                var installerObj = JObject.Parse(jsonInstaller);

                var installers = (JArray)installerObj["DalvoVikInstallers"];
                var currentInstallerObj = installers.FirstOrDefault(i => i["version"].ToString() == _sessionConfig.GetConfigValue("Installed Version"));
                compatibleDataVersion = currentInstallerObj != null && currentInstallerObj["compatibledataversion"] != null ? currentInstallerObj["compatibledataversion"].ToObject<List<string>>() : new List<string>();
            }
            catch (Exception e)
            {
                _telemetryLogger.LogErrorTelemetry(e);
            }

            List<QiVersion> qiVersions = new List<QiVersion>();
            try
            {
                // Each subfolder name is treated as a data key. It is offered only if it is
                // installed and also compatible with the running installer.
                List<string> versions = Directory.GetDirectories(Global.GeneratorFolderPath).ToList();
                foreach (var v in versions)
                {
                    QiVersion version = new QiVersion();
                    // Trailing backslashes are trimmed first so that GetFileName returns the last
                    // folder name and not an empty string.
                    var versionNum = Path.GetFileName(v.TrimEnd('\\'));
                    if (CheckVersionInstalled(versionNum) && compatibleDataVersion.Contains(versionNum))
                    {
                        if (System.IO.File.Exists(Path.Combine(v, "versionInfo.txt")))
                        {
                            // versionInfo.txt is parsed as JSON with PascalCase keys. A missing
                            // key makes ToString throw, and the catch below handles it.
                            var versionInfo = System.IO.File.ReadAllText(Path.Combine(v, "versionInfo.txt"));
                            var item = JObject.Parse(versionInfo);
                            version.VersionLabel = item["VersionLabel"].ToString();
                            version.Version = item["Version"].ToString();
                            version.ReleaseDate = item["ReleaseDate"].ToString();
                            version.Type = item["Type"].ToString();
                            version.SupportedData = item["SupportedData"].ToString();
                            version.ReleaseNote = item["ReleaseNote"].ToString();
                            version.DataType = item["DataType"].ToString();
                        }
                        else
                        {
                            // Without versionInfo.txt, a folder named "Inpatient_5.0" yields
                            // Version "Inpatient_5.0" and VersionLabel "vInpatient_5.0".
                            version.Version = Path.GetFileName(v.TrimEnd('\\'));
                            version.VersionLabel = "v" + version.Version;
                        }
                        qiVersions.Add(version);
                    }
                }


            }
            catch (Exception e)
            { 
                // Errors during the scan are shown and logged. The versions collected before the
                // failure are still returned with a 200.
                Logger.ShowError("", e, Global); 
                _telemetryLogger.LogErrorTelemetry(e);
            }
            return Ok(qiVersions);
        }

        /// <summary>
        /// The background attribute names DownloadNewVersionStatus as the endpoint that reports
        /// this download's progress.
        /// </summary>
        [DalvoVikAPI(SkipRecording = true)]
        [DalvoVikApiBackground(ProgressAPI = "DownloadNewVersionStatus")]
        [HttpPost("DownloadNewVersion")]
        public async Task<IActionResult> GetNewVersion([FromBody] JObject dalvoVikVersion)
        {
            DownloadNewVersion downloader = DownloadNewVersion.GetInstance();
            // The body needs DataType, Version and DownloadLink. For example, "Inpatient" and
            // "5.0" produce the key "Inpatient_5.0" and the archive name "Inpatient_5.0.zip".
            string newDataTypeVersion = dalvoVikVersion["DataType"].ToString() + "_" + dalvoVikVersion["Version"].ToString();
            // The key must be one plain folder name before it is used in a file name.
            if (!IsSingleFolderName(newDataTypeVersion))
            {
                return BadRequest("Invalid data type or version.");
            }
            return Ok(downloader.DownloadNewApp(dalvoVikVersion["DownloadLink"].ToString(), newDataTypeVersion + ".zip", _telemetryLogger));



        }


        [DalvoVikAPI(SkipRecording = true)]
        [HttpGet("[action]")]
        public async Task<IActionResult> DownloadNewVersionStatus()
        {
            // Gets the downloader through GetInstance, as GetNewVersion does, and returns its
            // current status.
            DownloadNewVersion downloader = DownloadNewVersion.GetInstance();
            return Ok(downloader.GetDownloadStatus());
        }
        [DalvoVikAPI(SkipRecording = true)]
        [HttpPost("[action]")]
        public async Task<IActionResult> UnzipNewVersion([FromBody] JObject dalvoVikVersion)
        {
            DownloadNewVersion downloader = DownloadNewVersion.GetInstance();
            // Builds and checks the same key as the download endpoint. The key then becomes the
            // target folder under the "Generator Folder" config value.
            string newDataTypeVersion = dalvoVikVersion["DataType"].ToString() + "_" + dalvoVikVersion["Version"].ToString();
            if (!IsSingleFolderName(newDataTypeVersion))
            {
                return BadRequest("Invalid data type or version.");
            }
            var result = downloader.StartUnzip(Path.Combine(versionBaseFolder, newDataTypeVersion), dalvoVikVersion, Global, _qiOptionsRepository, _telemetryLogger);
            // The session's generator cache is invalidated after StartUnzip returns. This happens
            // whatever result StartUnzip reports.
            _qualanixServiceProvider.GetOrSet<DalvoVik.Generator.GeneratorCacheProvider>(sessionId).InvalidateCache();
            return Ok(result);
        }

        /// <summary>
        /// Accepts a name only if it is non-empty, is neither "." nor "..", and contains no '/' or
        /// '\' or any invalid file-name character. It must also not be rooted. Path.Combine then
        /// treats it as one child folder.
        /// </summary>
        private static bool IsSingleFolderName(string name)
        {
            return !string.IsNullOrEmpty(name)
                && name != "." && name != ".."
                && name.IndexOfAny(new[] { '/', '\\' }) < 0
                && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
                && !Path.IsPathRooted(name);
        }

        [DalvoVikAPI(SkipRecording = true)]
        [HttpPost("ChangeCurrentVersion")]
        public IActionResult ChangeCurrentVersion([FromBody] JObject dalvoVikVersion)
        {
            // This body uses lowercase "dataType" and "version", unlike the PascalCase fields read
            // by the download and unzip endpoints.
            var version = dalvoVikVersion["dataType"].ToString() + "_" + dalvoVikVersion["version"].ToString();

            return Ok(ChangeCurrentVersion(version));

        }

        [DalvoVikAPI(SkipRecording = true)]
        [HttpPost("UseDefaultVersionIfApplicable")]
        public IActionResult UseDefaultVersionIfApplicable()
        {
            // Always answers true and changes nothing.
            return Ok(true);
        }

        /// <summary>
        /// Returns an anonymous object with Message, dataType and currentDataVersion in every case.
        /// An empty Message means the switch succeeded.
        /// </summary>
        private object ChangeCurrentVersion(string version)
        {
            try
            {
                string genFolderPath = Global.GeneratorFolderPath;
                // If the key's folder is missing under the generator folder, the method returns
                // early and writes nothing.
                if (!Directory.Exists(Path.Combine(genFolderPath, version)))
                {
                    return new { Message = "Version " + version + " is not downloaded.", dataType = QiDataVersionHelper.GetVersionDataType(version), currentDataVersion = _sessionConfig.GetConfigValue("Current Data Version") };
                }

                // File-level options are written only when an upload database path is set and the
                // file exists.
                if (Global.CurrentUploadDatabasePath != null && System.IO.File.Exists(Global.CurrentUploadDatabasePath))
                {
                    // Per-version generator settings are stored under "version_" plus the version
                    // number that QiDataVersionHelper extracts from the key.
                    string key = "version_" + QiDataVersionHelper.GetVersionNumber(version);
                    var uploadedVersionObj = _qiOptionsRepository.GetByNameFileLevel(key, Global)?.Value;
                    // Stored JSON is reused if present. Otherwise a VersionController is
                    // initialised from this version's default generator flags. It is saved back in
                    // both cases, so the key exists afterwards.
                    var uploadedVersion = uploadedVersionObj == null ?
                        VersionController.Init(_sessionConfig.DefaultGeneratorFlags(version)) :
                        JsonConvert.DeserializeObject<VersionController>(uploadedVersionObj);

                    _qiOptionsRepository.SaveFileLevel(key, JsonConvert.SerializeObject(uploadedVersion), Global);
                    _qiOptionsRepository.SaveFileLevel("Current Data Version", QiDataVersionHelper.GetVersionNumber(version), Global);
                    // The flags are copied from Generated. If Generated is null they fall back to
                    // false, 1 and -1.
                    _qiOptionsRepository.SaveFileLevel("MDCFlag", (uploadedVersion.Generated?.MDCFlag ?? false).ToString(), Global);
                    _qiOptionsRepository.SaveFileLevel("PRDAYFlag", (uploadedVersion.Generated?.PRDAYFlag ?? 1).ToString(), Global);
                    _qiOptionsRepository.SaveFileLevel("CovidFlag", (uploadedVersion.Generated?.CovidFlag ?? -1).ToString(), Global);
                }
                // Session config is updated whether or not an upload database exists.
                _sessionConfig.AddOrUpdateConfig("Current Data Version", QiDataVersionHelper.GetVersionNumber(version));
            }
            catch (Exception e)
            {
                Logger.ShowError("Error changing current version", e, Global);
                _telemetryLogger.LogErrorTelemetry(e);
                // On failure the response still carries the session's current data version, which
                // may not have changed.
                return new { Message = e.Message, dataType = QiDataVersionHelper.GetVersionDataType(version), currentDataVersion = _sessionConfig.GetConfigValue("Current Data Version") };
            }

            return new { Message = "", dataType = QiDataVersionHelper.GetVersionDataType(version), currentDataVersion = _sessionConfig.GetConfigValue("Current Data Version") };
        }


        [DalvoVikAPI(SkipRecording = true)]
        [HttpGet("[action]")]
        [HttpPost("[action]")]
        public IActionResult GetCurrentDataVersionWithDataType([FromBody(EmptyBodyBehavior = EmptyBodyBehavior.Allow)] JObject dataTypeObj)
        {
            // Session config is read first. The upload database is consulted only when the session
            // has no current data version, and then it supplies the data type as well.
            string dataType = _sessionConfig.GetConfigValue("InputFileDataType");
            string currentDataVersion = _sessionConfig.GetConfigValue("Current Data Version");
            if (string.IsNullOrWhiteSpace(currentDataVersion))
            {
                if (Global.CurrentUploadDatabasePath != null && System.IO.File.Exists(Global.CurrentUploadDatabasePath))
                {
                    dataType = _qiOptionsRepository.GetByNameFileLevel("InputFileDataType", Global)?.Value;
                    currentDataVersion = _qiOptionsRepository.GetByNameFileLevel("Current Data Version", Global)?.Value;
                }
            }

            if (string.IsNullOrWhiteSpace(currentDataVersion))
            {
                // With no version in either source, the response reports "Not Installed" with
                // enabled false.
                return Ok(new { currentDataVersion = "Not Installed", dataType, enabled = false, version = "2.0.0" }); 
            }
            else
            {
                var directories = new DirectoryInfo(Global.GeneratorFolderPath).GetDirectories();
                // enabled is true when any generator subfolder's full path contains the current
                // version string as a substring.
                var enabled = directories.Any(x => x.FullName.Contains(currentDataVersion));

                return Ok(new { currentDataVersion, dataType, enabled, version = "2.0.0" });
            }
        }
        [DalvoVikAPI(SkipRecording = true)]
        [HttpGet("[action]")]
        [HttpPost("[action]")]
        public IActionResult GetCurrentDataVersion()
        {
            // Same lookup order as GetCurrentDataVersionWithDataType.
            string dataType = _sessionConfig.GetConfigValue("InputFileDataType");
            string currentDataVersion = _sessionConfig.GetConfigValue("Current Data Version");
            if (string.IsNullOrWhiteSpace(currentDataVersion))
            {
                if (Global.CurrentUploadDatabasePath != null && System.IO.File.Exists(Global.CurrentUploadDatabasePath))
                {
                    dataType = _qiOptionsRepository.GetByNameFileLevel("InputFileDataType", Global)?.Value;
                    currentDataVersion = _qiOptionsRepository.GetByNameFileLevel("Current Data Version", Global)?.Value;
                }
            }

            if (string.IsNullOrWhiteSpace(currentDataVersion))
            {
                // Unlike GetCurrentDataVersionWithDataType, this "Not Installed" response leaves
                // out dataType.
                return Ok(new { currentDataVersion = "Not Installed", enabled = false, version = "2.0.0" });
            }
            else
            {
                var directories = new DirectoryInfo(Global.GeneratorFolderPath).GetDirectories();
                // Uses the same substring match on subfolder paths to set enabled.
                var enabled = directories.Any(x => x.FullName.Contains(currentDataVersion));

                return Ok(new { currentDataVersion, dataType, enabled, version = "2.0.0" });
            }
        }
    }
}
