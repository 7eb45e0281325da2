/*
 * Serves the input-file step through two HTTP endpoints. One returns a default path for the
 * current OS. The other checks a posted path with SelectInputFile and saves the accepted path in
 * the session config. SessionConfig and Global are looked up from the service provider by the
 * session id in the request, so each request works on its own session's state. While automation is
 * running, values stored in Global replace the posted path and append flag before the path is
 * checked.
 */
#nullable disable
using DalvoVik.Attributes;
using DalvoVik.Business;
using DalvoVik.Business.FileImportProcess;
using DalvoVik.Repositories;
using Microsoft.AspNetCore.Mvc;
using DalvoVik.Helpers;
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace DalvoVik.Controllers
{
    [Route("api/[controller]")]
    [DalvoVikService]
    public class SelectInputFileService : Controller
    {
        private readonly IAHRQServiceProvider _qualanixServiceProvider;
        private string sessionId => HttpRequestHelper.GetDalvoVikSessionId(Request);
        /// <summary>
        /// This is looked up again on each access through GetOrSet, keyed by the request's session
        /// id, so it can only be used while a request is being handled.
        /// </summary>
        private SessionConfig _sessionConfig => _qualanixServiceProvider.GetOrSet<SessionConfig>(sessionId);
        private QiOptionsRepository _qiOptionsRepository => _qualanixServiceProvider.GetOrSet<QiOptionsRepository>(sessionId);
        private Global Global => _qualanixServiceProvider.GetOrSet<Global>(sessionId);

        public SelectInputFileService(IAHRQServiceProvider qualanixServiceProvider)
        {
            _qualanixServiceProvider = qualanixServiceProvider;
        }

        // InputFile Page
        [DalvoVikAPI(SkipRecording = true)]
        [HttpGet("[action]")]
        public ActionResult<DalvoVik.Models.ReportModels.InputFile> LoadPage()
        {
            // Default selectedPath
            string selectedPath = RuntimeInformation.IsOSPlatform(OSPlatform.Linux) ? "/" : "C:\\";
            // The default path is the filesystem root: "/" on Linux, otherwise the C drive root.
            // The page opens with Next enabled and no warning.
            var inputFile = new DalvoVik.Models.ReportModels.InputFile()
            {
                inputFileName = selectedPath,
                nextBtnEnable = true,
                warningMsg = ""
            };
            return Ok(inputFile);
        }

        [DalvoVikAPI]
        [HttpPost("[action]")]
        public ActionResult<DalvoVik.Models.ReportModels.InputFile> SelectFile([FromBody] dynamic postParams)
        {
            //Getting selectedPath value from html
            string selectedPath = postParams.GetValue("selectFile", StringComparison.OrdinalIgnoreCase);
            //getting isAppending value from html
            var appendVal = postParams.GetValue("appendFile", StringComparison.OrdinalIgnoreCase);
            bool isAppend = Convert.ToBoolean(appendVal);
            if (Global.AutomationIsRunning)
            {
                if (!String.IsNullOrWhiteSpace(Global.AutomationInputFilePath))
                {
                    selectedPath = Global.AutomationInputFilePath;
                }
                if (!String.IsNullOrWhiteSpace(Global.AutomationIsAppend))
                {
                    // Only the exact lowercase string "true" turns append on; any other text,
                    // including "True", turns it off.
                    isAppend = Global.AutomationIsAppend == "true" ? true : false;
                }

            }
            SelectInputFile selectInputFile = new SelectInputFile();
            if (selectedPath != null)
            {
                // A posted value of exactly "Automation" is replaced by
                // Global.AutomationInputFilePath, even when AutomationIsRunning is false.
                if (selectedPath == "Automation")
                {
                    selectedPath = Global.AutomationInputFilePath;
                }
                DalvoVik.Models.ReportModels.InputFile inputFile = selectInputFile.SelectFile(selectedPath);
                // The session config is written only when SelectInputFile accepted the path. When
                // it rejects the path, its result is still returned with any previous uploads
                // attached.
                if (inputFile.nextBtnEnable)
                {
                    if (isAppend)
                    {
                        // Only CSV files can be appended. The check is a case-sensitive suffix
                        // test, so "data.CSV" is rejected with a warning and nothing is saved.
                        if (IsFileAppendable(selectedPath))
                        {
                            Global.TempAppendFileCreated = false;
                        }
                        else
                        {
                            return Ok(new DalvoVik.Models.ReportModels.InputFile()
                            {
                                inputFileName = "",
                                nextBtnEnable = false,
                                warningMsg = "Cannot append non-csv file."
                            });
                        }

                    }
                    // The chosen path and the append mode are stored as strings, with the mode as
                    // "True" or "False". Global's max-column state is reset along with them.
                    _sessionConfig.AddOrUpdateConfig("InputFile", selectedPath);
                    _sessionConfig.AddOrUpdateConfig("UploadedIsAppend", isAppend ? "True" : "False");
                    Global.ResetMaxColumns();
                }
                // PreviousAppendConfigs holds a JSON list of earlier uploads. Each entry becomes a
                // string array of [path, row count, size, name] for the client. If the JSON
                // deserializes to null, the list stays null.
                var previousAppendConfigsJson = _sessionConfig.GetConfigValue("PreviousAppendConfigs");
                if (previousAppendConfigsJson != null)
                {
                    var previousAppendConfigs = JsonConvert.DeserializeObject<List<PreviousAppendConfig>>(previousAppendConfigsJson);
                    inputFile.previousUploadsForCompare = previousAppendConfigs?.Select(x => new string[] { x.FilePath, x.RowCount.ToString(), x.FileSize.ToString(), x.FileName }).ToList();

                }

                return Ok(inputFile);
            }
            else
            {
                // A missing selectFile value returns a normal OK response with Next disabled and a
                // prompt, not an error status.
                return Ok(new DalvoVik.Models.ReportModels.InputFile()
                {
                    inputFileName = "",
                    nextBtnEnable = false,
                    warningMsg = "Please select a file path."
                });
            }
        }

        private static bool IsFileAppendable(string fileName)
        {
            return fileName.EndsWith(".csv");
        }
    }
}
