/*
 * Exports a provider composite report as CSV into a per-user download folder. The action reads
 * optional fields from a dynamic JSON body and builds a target path under the export folder. It
 * rejects any path that resolves outside that folder, then loads the current data version's
 * settings from the options repository and passes them to the composite report generator. A thrown
 * exception is logged and, like a null body or rejected path, falls through to the same failure
 * response.
 */
using DalvoVik.Attributes;
using DalvoVik.Business;
using DalvoVik.Models.ReportModels;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using System;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml.Spreadsheet;
using Microsoft.Extensions.Primitives;
using DalvoVik.Models;
using System.Security.Cryptography;
using Serilog;
using System.Text.Json;
using Newtonsoft.Json;

namespace DalvoVik.Controllers
{
    public partial class ProviderLevelReportService : Controller
    {
        #region Export

        /// <summary>
        /// Export Composite report in CSV
        /// </summary>
        [DalvoVikAPI]
        [HttpPost("[action]")]
        public IActionResult ExportCompositeReport([FromBody] dynamic postParams)
        {
            // Failures still return HTTP 200, with result false, so callers must inspect the
            // result field.
            try
            {
                ReportOption reportOption = _reportGenerator.GetReportOption();

                if (postParams != null)
                {
                    string billingYear = postParams?.description!= null ? postParams?.description : "";
                    // A missing reportType defaults to "all", which later selects the CompositeAll
                    // telemetry type.
                    string reportType = postParams?.reportType != null ? postParams?.reportType : "all";
                    var format = postParams?.format!= null ? postParams?.format.ToString() : "";
                    // Name and format are concatenated, e.g. "Composite" and ".csv" give
                    // "Composite.csv". A missing name yields an empty string, so folderPath equals
                    // the export folder itself.
                    string folderName = postParams?.name != null ? postParams?.name.ToString() + format : "";
                    var exportPath = Global.DownloadFolderPath(postParams?.automationExportPath?.ToString(), JwtExtensions.GetUserDir(User));
                    if (!Directory.Exists(exportPath))
                        Directory.CreateDirectory(exportPath);
                    var folderPath = Path.Combine(exportPath, folderName);
                    // The placeholder is replaced anywhere in the combined path, using the
                    // automation format only while automation is running.
                    folderPath = folderPath.Replace("AutomationAddDate", DalvoVik.Global.GetDateTimeFileFormat(this.Global.AutomationIsRunning ? this.Global.AutomationDateTimeFormat : null));
                    // Validation runs after the placeholder replacement, so the final path is what
                    // gets checked.
                    if (!IsPathWithinExportFolder(exportPath, folderPath))
                        folderPath = null;
                    string fileName = DalvoVik.Business.SessionConfig.PathCombine(this._sessionconfig.OutputFolderPath, String.Format("{0}_Provider_Composite.csv", "PSI"));
                    string version = "version_" + this._sessionconfig.GetConfigValue("Current Data Version");
                    var data = _qiOptionsRepository.GetByNameFileLevel(version, Global)?.Value;
                    VersionController versionModel = JsonConvert.DeserializeObject<VersionController>(data);
                    // Selected stratifier IDs are sent as one comma-separated string, e.g. 3 and 7
                    // become "3,7".
                    var stratifierIDs = String.Join(",", versionModel.ReportSelection.ProviderReportSelection.SelectedStratifierIDs);
                    if (folderPath != null)
                    {
                        // The report option's CI_90 flag picks the confidence level string, "90"
                        // or "95".
                        var reportGenerate = _compositeReport.ExportCompositeView(versionModel, fileName, folderPath, reportType, reportOption.CI_90 ? "90" : "95", billingYear, stratifierIDs);
                        _telemetryLogger.LogExportTelemetry(reportType == "all" ? ExportType.CompositeAll : ExportType.CompositeIndividual);
                        return Ok(new { result = reportGenerate, format = folderName, path = folderPath, billingYear = billingYear });
                    }
                }
            }
            catch (Exception exception)
            {
                Logger.ShowError("", exception, Global);
                _telemetryLogger.LogErrorTelemetry(exception);
            }
            return Ok(new { result = false, message = "Please specify the file name/the directory which the Provider report will be exported to." });
        }

        /// <summary>
        /// Returns true only when path resolves to baseFolder or somewhere beneath it.
        /// </summary>
        private static bool IsPathWithinExportFolder(string baseFolder, string path)
        {
            // GetFullPath resolves ".." segments first. A relative result that starts with ".."
            // escapes the base, and a rooted result means a different root, e.g. base C:\exp and
            // path D:\x.
            string relative = Path.GetRelativePath(Path.GetFullPath(baseFolder), Path.GetFullPath(path));
            return relative != ".."
                && !relative.StartsWith(".." + Path.DirectorySeparatorChar)
                && !relative.StartsWith(".." + Path.AltDirectorySeparatorChar)
                && !Path.IsPathRooted(relative);
        }
        #endregion
    }
}
