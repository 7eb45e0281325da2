/*
 * Exposes endpoints for the calling user's saved report templates: listing them from a CSV
 * registry, running one by path and deleting one. Each registry row describes one exported file.
 * Column 0 holds the name and column 1 the path; columns 2 to 6 hold the type, description, export
 * date, version and input file. Column 7 holds a deleted flag and column 8 the owning user name.
 * Listing and deletion both read this registry and accept only rows whose owner matches the user
 * name from the request's JWT; deletion then updates the registry through RecordAPICalls. Session
 * services such as Global and TelemetryLogger are looked up per access in the injected provider,
 * keyed by the request's session id.
 */
using DalvoVik.Repositories;
using DalvoVik.Business;
using DalvoVik.Helpers;
using DalvoVik.Attributes;
using DalvoVik.Models.ReportModels;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using CsvHelper;
namespace DalvoVik.Controllers
{
    /// <summary>
    /// API controller that lists, runs and deletes the user's report templates.
    /// </summary>
    /// <seealso cref="Microsoft.AspNetCore.Mvc.Controller" />
    [Route("api/[controller]")]
    public class ReportTemplateService : Controller
    {
        /// <summary>
        /// The only stored state; every other dependency is looked up through it by session id.
        /// </summary>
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
        /// <summary>
        /// Gets the qi options repository.
        /// </summary>
        /// <value>
        /// The qi options repository.
        /// </value>
        private QiOptionsRepository _qiOptionsRepository
        {
            get
            {
                return _qualanixServiceProvider.GetOrSet<QiOptionsRepository>(sessionId);
            }
        }
        private SessionConfig _sessionconfig
        {
            get
            {
                return _qualanixServiceProvider.GetOrSet<SessionConfig>(sessionId);
            }
        }
        /// <summary>
        /// Gets the global.
        /// </summary>
        /// <value>
        /// The global.
        /// </value>
        private Global Global
        {
            get
            {
                return _qualanixServiceProvider.GetOrSet<Global>(sessionId);
            }
        }
        private TelemetryLogger _telemetryLogger
        {
            get
            {
                return _qualanixServiceProvider.GetOrSet<TelemetryLogger>(sessionId);
            }
        }
        private IServiceProvider _serviceProvider
        {
            get
            {
                return _qualanixServiceProvider.GetOrSet<IServiceProvider>(sessionId);
            }
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="ReportTemplateService" /> class.
        /// </summary>
        /// <param name="qualanixServiceProvider">The qualanix service provider.</param>
        public ReportTemplateService(IAHRQServiceProvider qualanixServiceProvider)
        {
            _qualanixServiceProvider = qualanixServiceProvider;
        }

        /// <summary>
        /// Gets the template list keys.
        /// </summary>
        /// <returns></returns>
        [DalvoVikAPI(SkipRecording = true)]
        [HttpPost("[action]")]
        public ActionResult<TemplateListKey> GetTemplateListKeys([FromBody] ReportTemplate reportTemplate)
        {
            // Returns a fixed empty paging shell for both the cmspsi and custom lists: page 1 of
            // 1, zero records, five per page. The request body does not change the result.
            var templateNameList = new TemplateListKey()
            {
                cmspsi = new CmspsiTemplate()
                {
                    tempFiles = new List<dynamic>(),
                    currentPage = 1,
                    totoalRecords = 0,
                    totoalFilterRecords = 0,
                    totoalPages = 1,
                    recordPerPage = 5

                },
                custom = new CustomTemplate()
                {
                    tempFiles = new List<dynamic>(),
                    currentPage = 1,
                    totoalFilterRecords = 0,
                    totoalPages = 1,
                    recordPerPage = 5

                },
            };

            return Ok(templateNameList);
        }

        /// <summary>
        /// Gets the template lists.
        /// </summary>
        /// <returns></returns>
        [DalvoVikAPI(SkipRecording = true)]
        [HttpPost("[action]")]
        public ActionResult<List<ExportedFile>> GetTemplateLists([FromBody] ReportTemplate reportTemplate)
        {
            // The list from GetMyExportedFiles is returned directly; most errors are caught inside
            // it and yield a partial list rather than a failed response.
            return this.GetMyExportedFiles(reportTemplate);
        }
        /// <summary>
        /// Builds the user's template list. It ensures the export folder exists, reads every
        /// registry row and keeps those that pass the ownership, deleted and name filters. It then
        /// attaches file details, drops Sys_ files of another data type and sorts newest first.
        /// </summary>
        private List<ExportedFile> GetMyExportedFiles(ReportTemplate reportTemplate)
        {
            List<ExportedFile> TempFiles = new List<ExportedFile>();
            try
            {
                // Creating the export folder when it is missing is a side effect of listing; a
                // null path skips this step.
                if (this.Global.ReportExportFolderPath != null)
                {
                    if (!System.IO.Directory.Exists(this.Global.ReportExportFolderPath))
                    {
                        System.IO.Directory.CreateDirectory(this.Global.ReportExportFolderPath);
                    }
                }
                // Read through the Global type rather than the session's Global instance, so every
                // session reads the same registry file.
                string reportFilteringFilePath = DalvoVik.Global.MyTemplatesCsvPath;

                // No registry file means no templates: an empty list is returned before any
                // parsing.
                if (!System.IO.File.Exists(reportFilteringFilePath))
                {
                    return TempFiles;
                }
                // A whitespace-only filter counts as no filter, so " " behaves like a null body
                // for name filtering.
                bool setFilterValue = reportTemplate != null && !string.IsNullOrWhiteSpace(reportTemplate.filter);
                using (var reader = new StreamReader(reportFilteringFilePath))
                {
                    using (var csv = new CsvReader(reader))
                    {
                        while (csv.Read())
                        {
                            string filePath = csv.GetField(1);
                            string loggedInUser = "";
                            // Rows with fewer than nine fields leave loggedInUser empty, and the
                            // check below then skips them.
                            if (csv.TryGetField(8, out loggedInUser))
                                loggedInUser = csv.GetField(8);

                            // A row is skipped when its file is gone from disk or it belongs to
                            // another user; the user comparison ignores case, so "USER1" matches
                            // "user1".
                            if (!System.IO.File.Exists(filePath) || string.IsNullOrEmpty(loggedInUser) || !loggedInUser.Equals(JwtExtensions.GetUserName(this.User),
                                System.StringComparison.OrdinalIgnoreCase))

                            {
                                continue;
                            }
                            // bool.Parse accepts only "True" or "False" (any case) in column 7;
                            // any other text throws, and the catch below then returns the rows
                            // gathered so far.
                            var tempFile = new ExportedFile
                            {
                                FileName = csv.GetField(0),
                                FilePath = filePath,
                                FileType = csv.GetField(2),
                                FileDescription = csv.GetField(3),
                                ExportDate = csv.GetField(4),
                                Version = csv.GetField(5),
                                InputFile = csv.GetField(6),
                                IsDeleted = bool.Parse(csv.GetField(7))
                            };

                            if (!tempFile.IsDeleted)
                            {
                                if (reportTemplate != null)
                                {
                                    // With a filter, only names containing it are kept, matched
                                    // case-sensitively; Sys_ files pass if they match and are
                                    // checked by data type further down. Without a filter, or with
                                    // no body at all, Sys_ files are left out.
                                    if (setFilterValue)
                                    {
                                        if (tempFile.FileName.Contains(reportTemplate.filter))
                                            TempFiles.Add(tempFile);
                                    }
                                    else
                                    {
                                        if (!tempFile.FileName.Contains("Sys_"))
                                            TempFiles.Add(tempFile);
                                    }
                                }
                                else
                                {
                                    if (!tempFile.FileName.Contains("Sys_"))
                                    {
                                        TempFiles.Add(tempFile);
                                    }
                                }
                            }

                        } //while

                        //Add file information to each file
                        foreach (ExportedFile fle in TempFiles)
                        {
                            // File details are attached only after the CSV loop, because the
                            // data-type check below reads them.
                            fle.FileInfo = RecordAPICalls.GetFileInfo(fle.FilePath);
                        }
                    }
                }


                // Remove system files whose data type differs from the uploaded data type
                TempFiles.RemoveAll(f => f.FileName.Contains("Sys_") && !(((f.FileInfo as dynamic).dataType as string) ?? "").Equals(Global.FileUploadDataType, StringComparison.OrdinalIgnoreCase));

            }
            catch (Exception e)
            {
                // On failure the error is logged and TempFiles is returned as built so far:
                // unsorted, and possibly without file details or the Sys_ pruning.
                Logger.ShowError("", e, Global);
                _telemetryLogger.LogErrorTelemetry(e);
                return TempFiles;
            }


            // Sorting runs outside the try, so an ExportDate that Convert.ToDateTime cannot parse
            // throws to the caller instead of being logged.
            return TempFiles.OrderByDescending(x => Convert.ToDateTime(x.ExportDate)).ToList();
        }
        /// <summary>
        /// Runs the specified template form.
        /// </summary>
        /// <returns>IActionResult.</returns>
        [DalvoVikAPI(SkipRecording = true)]
        [HttpPost("[action]")]
        public IActionResult RunByTemplate([FromBody] dynamic param)
        {
            // A null body or an empty path returns result false without running anything.
            string templateString = param?.path;
            if (string.IsNullOrEmpty(templateString))
            {
                return Ok(new { result = false });
            }
            try
            {
                // The runner receives the session id, the caller's principal and the session's
                // IServiceProvider; its return value is passed back unchanged.
                dynamic rn = ReportTemplateRunner.RunTemplate(templateString, sessionId, User, _serviceProvider);
                return Ok(rn);
            }
            catch (System.IO.FileNotFoundException e)
            {
                // A missing file gets a fixed message, and any other exception returns its own
                // message. Every outcome is a 200 response, with result false on failure.
                Logger.ShowError("", e, Global);
                _telemetryLogger.LogErrorTelemetry(e);

                return Ok(new { result = false, message = "File does not exist." });
            }
            catch (Exception e)
            {
                Logger.ShowError("", e, Global);
                _telemetryLogger.LogErrorTelemetry(e);
                return Ok(new { result = false, message = e.Message });
            }
        }

        /// <summary>
        /// Deletes the template.
        /// </summary>
        /// <returns></returns>
        [DalvoVikAPI(SkipRecording = true)]
        [HttpPost("[action]")]
        public IActionResult DeleteTemplate([FromBody] string path)
        {
            try
            {
                string filePath = path;
                // The session's current input file is recorded against the deleted row in the
                // registry.
                string inputFile = _sessionconfig.GetConfigValue("InputFile");

                // The path from the body is deleted only if the registry lists it for the calling
                // user; any other path is refused with result false.
                if (IsUserTemplate(filePath) && System.IO.File.Exists(filePath))
                {
                    System.IO.File.Delete(filePath);
                    // The registry is updated after the file is removed; if this update throws,
                    // the file is already gone and the catch reports an error.
                    RecordAPICalls.UpdateMyTemplateFiles(filePath, _isNew: false, _isDeleted: true, inputFile: inputFile, userName: JwtExtensions.GetUserName(this.User));
                    return Ok(new { result = true, message = "Deleted Deleted Deleted" });
                }
                return Ok(new { result = false, message = "Not Deleted" });
            }
            catch (Exception e)
            {
                Logger.ShowError("", e, Global);
                _telemetryLogger.LogErrorTelemetry(e);

                return Ok(new { result = false, message = "Error occurred deleting file" });
            }
        }

        /// <summary>
        /// Returns true only when a registry row lists the same file for the calling user. Rows
        /// with no path or no owner in column 8 are skipped. Owners compare ignoring case, while
        /// paths compare case-sensitively after GetFullPath, so relative and absolute forms of the
        /// same path match.
        /// </summary>
        private bool IsUserTemplate(string filePath)
        {
            string templatesCsvPath = DalvoVik.Global.MyTemplatesCsvPath;
            // With no path or no registry file, nothing can belong to the user.
            if (string.IsNullOrEmpty(filePath) || !System.IO.File.Exists(templatesCsvPath))
            {
                return false;
            }
            string fullPath = System.IO.Path.GetFullPath(filePath);
            string userName = JwtExtensions.GetUserName(this.User);
            using (var reader = new StreamReader(templatesCsvPath))
            {
                using (var csv = new CsvReader(reader))
                {
                    while (csv.Read())
                    {
                        string listedPath = csv.GetField(1);
                        string owner;
                        if (string.IsNullOrEmpty(listedPath) || !csv.TryGetField(8, out owner) || string.IsNullOrEmpty(owner))
                        {
                            continue;
                        }
                        if (owner.Equals(userName, System.StringComparison.OrdinalIgnoreCase)
                            && string.Equals(System.IO.Path.GetFullPath(listedPath), fullPath, System.StringComparison.Ordinal))
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }
    }
}
