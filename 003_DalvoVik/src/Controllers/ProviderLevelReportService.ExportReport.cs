/*
 * Handles a POST that exports the provider-level report: it builds a file path from the posted
 * name, format and optional automation folder, rejects paths outside the export folder, has the
 * report generator write the file and then logs export telemetry.
 */
using DalvoVik.Attributes;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Dynamic;
using Microsoft.AspNetCore.StaticFiles;
using System.IO;
using iTextSharp.text.pdf;
using iTextSharp.text;
using CsvHelper;
using System.Data.SQLite;
using Microsoft.Extensions.Configuration;
using CsvHelper.Configuration;
using CsvHelper.Expressions;
using DalvoVik.Business;

namespace DalvoVik.Controllers
{
    public partial class ProviderLevelReportService : Controller
    {
        [DalvoVikAPI]
        [HttpPost("[action]")]
        public IActionResult ExportReport([FromBody] dynamic postParams)
        {
            if (postParams != null)
            {
                // The posted description is echoed back as errorMsg in the success response.
                string errorMsg = postParams.description != null ? postParams.description : "";
                var format = postParams.format != null ? postParams.format.ToString() : "";
                // The format is appended directly to the name, so name "summary" with format
                // ".csv" gives "summary.csv".
                var fileName = postParams.name != null ? postParams.name.ToString() + format : "";
                var exportFolderPath = this.Global.DownloadFolderPath(postParams.automationExportPath?.ToString(), JwtExtensions.GetUserDir(this.User));
                if (!Directory.Exists(exportFolderPath))
                    Directory.CreateDirectory(exportFolderPath);
                string fullPath = Path.Combine(exportFolderPath, fileName);
                // Every "AutomationAddDate" token in the path is replaced with a formatted
                // date-time; the automation format is used only while automation is running.
                fullPath = fullPath.Replace("AutomationAddDate", Global.GetDateTimeFileFormat(this.Global.AutomationIsRunning ? this.Global.AutomationDateTimeFormat : null));
                // A combined path that escapes the export folder is nulled and falls through to
                // the failure response.
                if (!IsPathWithinExportFolder(exportFolderPath, fullPath))
                    fullPath = null;
                if (fullPath != null)
                {

                    var result = _reportGenerator.ExportReportView(fullPath, Target.Provider);
                    _telemetryLogger.LogExportTelemetry(ExportType.ProviderReport);
                    return Ok(new
                    {
                        incomingdata = result,
                        description = fileName,
                        name = fullPath,
                        errorMsg = errorMsg
                    });
                }

            }
            // A missing body or a rejected path still returns HTTP 200, with status false.
            return Ok(new
            {
                status = false,
                description = "Please specify the file name/the directory which the Provider report will be exported to."
            });
        }

    }
}
