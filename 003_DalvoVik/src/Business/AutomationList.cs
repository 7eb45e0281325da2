/*
 * Manages a per-user folder of .qualanix JSON automation scripts. It lists them with filtering,
 * sorting and paging, turns a recording into a new script, imports uploaded scripts and starts
 * runs. A run goes from RunAutomationScript onto a background thread in RunScriptFromUI, which
 * writes the UI's paths into the script, hands it to AutomationRunner and sends the outcome to
 * telemetry. Run progress is stored as HTML text in a static dictionary keyed by session id and
 * shared by all instances, and the two log getters read it back. The parsed script list is cached
 * in autoFullList and cleared after a run rewrites a script file.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Security.Claims;
using DalvoVik.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DalvoVik.Business
{
    /// <summary>
    /// Lists, saves, imports and runs automation scripts stored as .qualanix files in a per-user
    /// folder. The cached script list is an instance field, so its lifetime follows however this
    /// class is registered.
    /// </summary>
    public class AutomationList
    {
        /// <summary>
        /// Cache of parsed scripts built by GetAutomationObjectFromFile. It is reused while its
        /// count matches the number of .qualanix files on disk, and RunScriptFromUI sets it to null
        /// after rewriting a script so the next listing rereads the metadata.
        /// </summary>
        private List<AutomationScript> autoFullList;
        private readonly AutomationRunner _runAutomation;
        private readonly Global Global;
        /// <summary>
        /// Shared by RunAutomationScript, which starts it, and the run thread in RunScriptFromUI,
        /// which stops it and reports ElapsedMilliseconds to telemetry.
        /// </summary>
        private readonly Stopwatch stopwatch;
        private readonly TelemetryLogger _telemetryLogger;

        //create a dictionary to store output log for each run of the automation script
        public static ConcurrentDictionary<string, string> AutomationRunLogDictionary = new ConcurrentDictionary<string, string>();

        /// <summary>
        /// The add value is an empty string, so on the first call for a key the value passed in is
        /// dropped and only later calls append. This is why RunScriptFromUI seeds the key with an
        /// empty string before it writes its banner.
        /// </summary>
        public static void AddToLogDictionary(string dalvoVikSessionId, string value)
        {
            AutomationRunLogDictionary.AddOrUpdate(dalvoVikSessionId, "", (key, oldValue) => oldValue + value);
        }
        /// <summary>
        /// Replaces the session's log with newValue when the key exists; when it does not, the key
        /// is created with an empty string and newValue is not stored.
        /// </summary>
        public static void ClearLogDictionary(string dalvoVikSessionId, string newValue = "")
        {
            AutomationRunLogDictionary.AddOrUpdate(dalvoVikSessionId, "", (key, oldValue) => newValue);
        }

        public AutomationList(AutomationRunner runAutomation, Global global, SessionConfig sessionConfig, TelemetryLogger telemetryLogger)
        {
            Global = global;
            _runAutomation = runAutomation;
            _telemetryLogger = telemetryLogger;
            stopwatch = new Stopwatch();
        }

        /// <summary>
        /// Runs the script on a background STA thread and returns at once. Progress reaches the
        /// caller only through AutomationRunLogDictionary, keyed by dalvoVikSessionId.
        /// </summary>
        public void RunAutomationScript(string fileLoc, string automationInput, string automationMapping, string automationExportLoc, string automationDataVersion, string dalvoVikSessionId, ClaimsPrincipal claimsPrincipal)
        {
            Thread newThread = new Thread(() => RunScriptFromUI(fileLoc, automationInput, automationMapping, automationExportLoc, automationDataVersion, dalvoVikSessionId, claimsPrincipal));
            newThread.IsBackground = true;
            // SetApartmentState is supported only on Windows, so on other platforms the thread
            // keeps its default apartment state.
            if (OperatingSystem.IsWindows()) newThread.SetApartmentState(ApartmentState.STA);
            // Timing starts before the thread starts, and RunScriptFromUI stops it on both the
            // success and the failure path.
            stopwatch.Start();
            newThread.Start();
        }

        /// <summary>
        /// Writes a batch file into the user's script folder and starts it through cmd. The batch
        /// file ends every running dalvovik.exe process, including this one, and then relaunches
        /// dalvovik.exe in automation mode with the given script.
        /// </summary>
        public void RunAutomationScriptCMD(string fileLoc, string userDir)
        {
            try
            {
                string batFileName = "tempautoscript.bat";
                // Double quotes and line breaks are removed so the path cannot close the quoted
                // argument or start a new batch line, and % is doubled so cmd reads it as a
                // literal percent sign. Example: C:\a%b.qualanix becomes C:\a%%b.qualanix.
                string safeFileLoc = (fileLoc ?? "").Replace("\"", "").Replace("\r", "").Replace("\n", "").Replace("%", "%%");
                // The batch lines run in order: delete the dalvovik.exe processes, change to the
                // directory of the executing assembly so the bare dalvovik.exe name resolves
                // there, then start it with -automationfile and the quoted script path.
                string batfilestr = "wmic process where name='dalvovik.exe' delete " //Bat file to kill dalvovik to clear memory before running automation
                                        + "\ncd " + Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location)
                                        + "\ndalvovik.exe -automationfile \"" + safeFileLoc + "\"";

                if (!Directory.Exists(Global.AutoScriptFolder(userDir))) Directory.CreateDirectory(Global.AutoScriptFolder(userDir));
                // The batch file always has the same name, so each call overwrites the previous
                // one in the script folder.
                System.IO.File.WriteAllText(Path.Combine(Global.AutoScriptFolder(userDir), batFileName) ?? "", batfilestr);
                var processInfo = new ProcessStartInfo
                {
                    WorkingDirectory = Global.AutoScriptFolder(userDir),
                    FileName = @"C:\Windows\System32\cmd.exe",
                    Arguments = "/c " + batFileName,
                    UseShellExecute = true
                };
                // Process.Start returns without waiting for cmd, so this method gets no result or
                // exit code from the batch file.
                Process.Start(processInfo);
            }
            catch (Exception ex)
            {
                // Failures while writing or launching the batch file are shown through
                // Logger.ShowError and are not rethrown to the caller.
                Logger.ShowError(ex.Message, Global);
            }
        }

        /// <summary>
        /// Body of the background thread. It logs banners, writes the UI's paths into the script
        /// file, runs the script through AutomationRunner, then reports the outcome to the console,
        /// the file log, the session log and telemetry.
        /// </summary>
        private void RunScriptFromUI(string fileLoc, string automationInput, string automationMapping, string automationExportLoc, string automationDataVersion, string dalvoVikSessionId, ClaimsPrincipal claimsPrincipal)
        {
            Logger.Log("-----Automation Run from UI at: " + DateTime.Now.ToString() + "-----", Global);
            Logger.Log("------ Please note that when running automation scripts for Provider and Area reports, that by default all years and quarters associated with the current data file will be selected.  This behavior can be overridden when recording the script. ------ ",Global);
            // Creates the session's entry if it is missing so that the next append is kept. If an
            // earlier run used the same session id, its text stays and new lines are added after
            // it.
            AddToLogDictionary(dalvoVikSessionId, "");

            Console.WriteLine("\n-----DalvoVik Automation Mode-----");
            Console.WriteLine("");
            AddToLogDictionary(dalvoVikSessionId, "<p>-----DalvoVik Automation Mode-----</p>");
            ReturnCode returnCode;

            //set the automation file manualy from UI ui
            try
            {
                // Writes the UI's input, mapping and output values back into the script file so
                // later listings show them. Any failure here, such as a missing file or invalid
                // JSON, is swallowed by the empty catch, and the run goes ahead with the same
                // arguments.
                var json = JObject.Parse(File.ReadAllText(fileLoc));
                json["inputFile"] = automationInput;
                json["mappingFile"] = automationMapping;
                json["outputFolder"] = automationExportLoc;
                var output = JsonConvert.SerializeObject(json, Formatting.Indented);
                File.WriteAllText(fileLoc, output);
                // Cached entries hold inputFile, mappingFile and outputFolder, so the cache is
                // dropped to make GetAutomationObjectFromFile reread every file.
                autoFullList = null;
            }
            catch { }
            // The append argument is passed as null, and the returned code picks the outcome
            // branch below.
            returnCode = _runAutomation.StartAutomation(fileLoc, automationInput, automationMapping, automationExportLoc, null, automationDataVersion, dalvoVikSessionId, claimsPrincipal);

            // Only ReturnCode.Success counts as success; every other code takes the failure
            // branch, which prints in red on the console and reports GeneratorStatus.Failure.
            if (returnCode == ReturnCode.Success)
            {
                Console.WriteLine("Automation Process completed successfully.");
                Logger.Log("-----Automation Process completed successfully.-----\n\n", Global);
                AddToLogDictionary(dalvoVikSessionId, "Automation Process completed successfully.<br/>");
                stopwatch.Stop();
                _telemetryLogger.LogAutomationTelemetry(GeneratorStatus.Complete, stopwatch.ElapsedMilliseconds);
            }
            else
            {
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine("Automation Process Failed.");
                Console.ForegroundColor = ConsoleColor.White;
                Logger.Log("-----Automation Process Failed.-----\n\n", Global);
                stopwatch.Stop();
                AddToLogDictionary(dalvoVikSessionId, "Automation Process Failed.<br/>");
                _telemetryLogger.LogAutomationTelemetry(GeneratorStatus.Failure, stopwatch.ElapsedMilliseconds);
            }


        }

        /// <summary>
        /// Returns one page of scripts as an anonymous object. It makes sure the folder exists,
        /// rebuilds the cache if needed, filters by name or description, sorts, clamps the page and
        /// takes up to 20 items.
        /// </summary>
        public object GetAutomationObjectFromFile(string filter, string sortType, int page, string userDir)
        {
            int objPerPage = 20; // number of items per page
            int totalItems = 0;
            int totalResult = 0; // filtered results
            int totalpages = 1;

#nullable enable
            if (!Directory.Exists(Global.AutoScriptFolderPath(userDir))) Directory.CreateDirectory(Global.AutoScriptFolderPath(userDir));
            string[] files = Directory.GetFiles(Global.AutoScriptFolderPath(userDir), "*.qualanix");
            // The cache is rebuilt only when it is missing or the file count differs. An edit that
            // keeps the count, such as changing a description on disk, appears only after the
            // cache is cleared.
            if (autoFullList == null || autoFullList.Count() != files.Count())
            {
                // GetFileInfo returns an anonymous type, so its fields are read back by
                // reflection; the property names looked up here must match those in both of
                // GetFileInfo's return statements.
                autoFullList = files.Select(filePath => new
                {
                    filePath = filePath,
                    fileName = UppercaseWords(Path.GetFileNameWithoutExtension(filePath)),
                    fileInfo = GetFileInfo(filePath),
                    fileModified = System.IO.File.GetLastWriteTime(filePath).ToString("yyyyMMddHHmm")
                })
                    .Select(item => new AutomationScript
                    {
                        fileName = UppercaseWords(item.fileName.ToString()),
                        filePath = item.filePath,
                        fileDescript = item.fileInfo.GetType().GetProperty("automationDesc").GetValue(item.fileInfo, null).ToString(),
                        fileType = item.fileInfo.GetType().GetProperty("automationType").GetValue(item.fileInfo, null).ToString(),
                        exportDate = item.fileModified,
                        createdBy = item.fileInfo.GetType().GetProperty("createdBy").GetValue(item.fileInfo, null).ToString(),
                        version = item.fileInfo.GetType().GetProperty("version").GetValue(item.fileInfo, null).ToString(),
                        dataType = item.fileInfo.GetType().GetProperty("dataType").GetValue(item.fileInfo, null).ToString(),
                        inputFile = item.fileInfo.GetType().GetProperty("inputFile").GetValue(item.fileInfo, null).ToString(),
                        mappingFile = item.fileInfo.GetType().GetProperty("mappingFile").GetValue(item.fileInfo, null).ToString(),
                        outputFolder = item.fileInfo.GetType().GetProperty("outputFolder").GetValue(item.fileInfo, null).ToString()
                    }).ToList();
            }
            IEnumerable<AutomationScript> query = autoFullList.AsEnumerable();
            // With no scripts this block is skipped: totalItems and totalResult stay 0, totalPages
            // stays 1 and page is returned as given.
            if (query != null && query.Any())
            {
                totalItems = autoFullList.Count;
                if (filter != null && filter != "")
                {
                    // Case-insensitive substring match on either the file name or the description.
                    query = query.Where(item => item.fileName.ToString().ToLower().Contains(filter.ToLower()) || item.fileDescript.ToString().ToLower().Contains(filter.ToLower()));

                }
                // A null or unrecognised sortType takes the default, newest first, the same as
                // most_recent.
                switch (sortType)
                {
                    case "A-Z":
                        query = query.OrderBy(x => x.fileName);
                        break;
                    case "Z-A":
                        query = query.OrderByDescending(x => x.fileName);
                        break;
                    case "most_recent":
                        query = query.OrderByDescending(x => x.exportDate);
                        break;
                    case "least_recent":
                        query = query.OrderBy(x => x.exportDate);
                        break;
                    default:
                        query = query.OrderByDescending(x => x.exportDate);
                        break;
                }

                totalResult = query.Count();
                // Ceiling division: 45 results give 45 % 20 = 5 > 0, so 45 / 20 + 1 = 3 pages,
                // while 40 results give exactly 2.
                totalpages = totalResult % objPerPage > 0 ? totalResult / objPerPage + 1 : totalResult / objPerPage;
                // A page past the end is clamped to the last page, so page 5 of 3 becomes 3 and
                // the query skips 40 and takes the remaining 5. When the filter matches nothing,
                // totalpages is 0, a positive page becomes 0, and the negative skip on an empty
                // sequence gives an empty list.
                if (totalpages < page) page = totalpages;
                query = query.Skip((page - 1) * objPerPage).Take(objPerPage);


            }
            List<AutomationScript> fullList = query.ToList();
            // itemInPage carries the unfiltered script count, while totalResult is the count after
            // filtering.
            return new
            {
                fullList = fullList,
                page = page,
                itemInPage = totalItems,
                totalResult = totalResult,
                totalPages = totalpages,
                itemPerPage = objPerPage
            };

        }

        /// <summary>
        /// Turns the recorded API-call text at Global.AutomationFilePath into a new .qualanix
        /// script named fName. Returns an anonymous object with success and, on failure, a message.
        /// </summary>
        public object SaveRecordingFile(string fName, string fDescription, string userDir)
        {
            if (!Directory.Exists(Global.AutoScriptFolderPath(userDir))) Directory.CreateDirectory(Global.AutoScriptFolderPath(userDir));
            if (fName == "")
            {
                return new { success = false, message = "You did not enter a file name. Please enter a file name and try again." };
            }

            string fileName = fName.Trim() + ".qualanix";
            string filePath = System.IO.Path.Combine(Global.AutoScriptFolderPath(userDir), fileName);
            // Rejects names whose combined path resolves outside the script folder, such as
            // ..\other\x.
            if (!IsInsideFolder(Global.AutoScriptFolderPath(userDir), filePath))
                return new { success = false, message = "The file name is not valid. Please enter a different file name and try again." };
            // Existing scripts are never overwritten; the user must pick another name.
            if (System.IO.File.Exists(filePath))
                return new { success = false, message = "The name of automation script file is already exist! Please rename your script file name and try again." };
            else
            {
                try
                {
                    var jsonStr = System.IO.File.ReadAllText(Global.AutomationFilePath(userDir));
                    if (jsonStr.Length == 0) { return new { success = false, message = "Unable to save the file. No API Service was recorded. Please record some action before saving the script." }; }
                    jsonStr = jsonStr.TrimEnd(); //remove space in the end if the
                    var lastChar = jsonStr[jsonStr.Length - 1];
                    // The recorded text is placed inside a JSON array, so trailing commas are
                    // trimmed first. Example: {a},{b}, becomes {a},{b}.
                    var cleanStr = lastChar == ',' ? jsonStr.TrimEnd(lastChar) : jsonStr;
                    // Doubled braces are literal braces for string.Format, and {0} to {3} take the
                    // description, release version, data type and recorded services. The key
                    // dateType is the one GetFileInfo reads back as dataType.
                    var tempTxt = @"{{""automation"": ""record and play"",
                                                                ""createdBy"": ""System recorded"",
                                                                ""automationDesc"": ""{0}"",
                                                                ""version"": ""{1}"",
                                                                ""dateType"": ""{2}"",
                                                                ""apiServices"": [{3}]
                                                              }}";

                    // JsonConvert.ToString returns the description as a quoted JSON string with
                    // escapes, and the Substring drops the outer quotes so it fits inside the
                    // template's own quotes. Example: He said "hi" becomes He said \"hi\".
                    string safeDescription = JsonConvert.ToString(fDescription ?? "");
                    safeDescription = safeDescription.Substring(1, safeDescription.Length - 2);
                    string outStr = string.Format(tempTxt, safeDescription, Global.ReleaseVersion, this.Global.FileUploadDataType, cleanStr);
                    // Parsing checks that the assembled text is valid JSON before anything is
                    // written; a malformed recording throws here, and the catch returns its
                    // message.
                    var formattedJSON = JObject.Parse(outStr);
                    System.IO.File.WriteAllText(filePath, JsonConvert.SerializeObject(formattedJSON, Formatting.Indented));
                    return new { success = true };
                }
                catch (Exception ex)
                {
                    return new { success = false, message = ex.Message };
                }
            }
        }

        /// <summary>
        /// Returns the accumulated HTML log for one session, or an empty log when the session has
        /// none yet.
        /// </summary>
        public object GetRunAutomationScriptLog(string sessionId)
        {
            string dicValue;

            // Check if the key exists in the dictionary and get the corresponding value
            if (AutomationRunLogDictionary.TryGetValue(sessionId, out dicValue))
            {
                return new { log = dicValue };
            }
            else
            {
                return new { log = "" };
            }
        }

        /// <summary>
        /// Builds a plain-text log for every session whose id starts with prefix: each log's markup
        /// is stripped, it is split into lines at each br tag, and every line is prefixed with its
        /// session id. Example: key s1 holding Start, br, Done, br gives s1 -&gt; Start, s1 -&gt;
        /// Done and a trailing s1 -&gt; from the empty piece after the last break.
        /// </summary>
        public object GetCurlRunAutomationScriptLog(string prefix)
        {
            // Get all the key start with prefix
            string[] keys = AutomationRunLogDictionary.Keys.Where(x => x.StartsWith(prefix)).ToArray();

            string[] logs = keys.Select(key => new {
                            Key = key,
                            Logs = CleanCurlLog(AutomationRunLogDictionary[key])  
                        }).SelectMany(x => x.Logs.Select(y => x.Key + " -> " + y)).ToArray();
            return string.Join("\n", logs);
        }

        /// <summary>
        /// Removes the span, div and nbsp markup that the run log carries and splits the text at
        /// each br tag; a null or blank log gives no lines.
        /// </summary>
        private string[] CleanCurlLog(string text)
        {
            if(string.IsNullOrWhiteSpace(text)) return new string[0];
            // Remove <span> and <span class="textRight"> tags
            string cleanText = text.Replace("<span>", "").Replace("<span class=\"textRight\">", "").Replace("</span>", "").Replace("<div class=\"progressBar\">", "").Replace("</div>", "").Replace("&nbsp;", " ");
            return cleanText.Split("<br/>");
        }

        /// <summary>
        /// Reads a script's metadata with case-insensitive key lookup. A missing key becomes an
        /// empty string, except createdBy, which becomes unknown, and a JSON null is mapped to the
        /// same defaults by the ?? operators.
        /// </summary>
        private static object GetFileInfo(string fileLoc)
        {
            string fileType = "unknown";
            string fileDescript = "";
            string createdBy = "unknown";
            string version = "unknown";
            string dataType = "unknown";
            string inputFile = "";
            string mappingFile = "";
            string outputFolder = "";

            try
            {
                var json = JObject.Parse(File.ReadAllText(fileLoc));
                createdBy = (json.GetValue("createdBy", StringComparison.OrdinalIgnoreCase) != null) ? json.GetValue("createdBy", StringComparison.OrdinalIgnoreCase).Value<string>() : "unknown";
                fileType = (json.GetValue("automation", StringComparison.OrdinalIgnoreCase) != null) ? json.GetValue("automation", StringComparison.OrdinalIgnoreCase).Value<string>() : "";
                fileDescript = (json.GetValue("automationDesc", StringComparison.OrdinalIgnoreCase) != null) ? json.GetValue("automationDesc", StringComparison.OrdinalIgnoreCase).Value<string>() : "";
                version = (json.GetValue("version", StringComparison.OrdinalIgnoreCase) != null) ? json.GetValue("version", StringComparison.OrdinalIgnoreCase).Value<string>() : "";
                dataType = (json.GetValue("dateType", StringComparison.OrdinalIgnoreCase) != null) ? json.GetValue("dateType", StringComparison.OrdinalIgnoreCase).Value<string>() : "";
                inputFile = (json.GetValue("inputFile", StringComparison.OrdinalIgnoreCase) != null) ? json.GetValue("inputFile", StringComparison.OrdinalIgnoreCase).Value<string>() : "";
                mappingFile = (json.GetValue("mappingFile", StringComparison.OrdinalIgnoreCase) != null) ? json.GetValue("mappingFile", StringComparison.OrdinalIgnoreCase).Value<string>() : "";
                outputFolder = (json.GetValue("outputFolder", StringComparison.OrdinalIgnoreCase) != null) ? json.GetValue("outputFolder", StringComparison.OrdinalIgnoreCase).Value<string>() : "";
                return new { automationType = fileType ?? "", automationDesc = fileDescript ?? "", createdBy = createdBy ?? "unknown", version = version ?? "", dataType = dataType ?? "", inputFile = inputFile ?? "", mappingFile= mappingFile ?? "", outputFolder= outputFolder ?? "" };
            }
            catch (Exception)
            {
                // If reading or parsing fails, fields set before the failure keep their values and
                // the rest keep their initial defaults, which are unknown for type, author,
                // version and data type. The property names match the success branch, so
                // reflection in GetAutomationObjectFromFile still finds them.
                return new { automationType = fileType, automationDesc = fileDescript, createdBy = createdBy, version = version, dataType = dataType, inputFile = inputFile, mappingFile= mappingFile, outputFolder= outputFolder };
            }

        }

        /// <summary>
        /// Both paths go through Path.GetFullPath so .. segments are resolved before comparing, and
        /// the separator added to the base stops a sibling folder such as scripts2 from matching
        /// base scripts. An empty folder means the current directory, and case is ignored.
        /// </summary>
        private static bool IsInsideFolder(string folder, string filePath)
        {
            string baseFull = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder);
            if (!baseFull.EndsWith(Path.DirectorySeparatorChar.ToString())) baseFull += Path.DirectorySeparatorChar;
            return Path.GetFullPath(filePath).StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Capitalises the first character and every lowercase letter that follows a space; other
        /// separators do not count. Example: daily report-run becomes Daily Report-run.
        /// </summary>
        private string UppercaseWords(string value)
        {
            char[] array = value.ToCharArray();
            // Handle the first letter in the string.
            if (array.Length >= 1)
            {
                if (char.IsLower(array[0]))
                {
                    array[0] = char.ToUpper(array[0]);
                }
            }
            // Scan through the letters, checking for spaces.
            // ... Uppercase the lowercase letters following spaces.
            for (int i = 1; i < array.Length; i++)
            {
                if (array[i - 1] == ' ')
                {
                    if (char.IsLower(array[i]))
                    {
                        array[i] = char.ToUpper(array[i]);
                    }
                }
            }
            return new string(array);
        }

        /// <summary>
        /// Copies an uploaded script into the user's folder under newFileName or the source file's
        /// own name. It replaces automationDesc with fDescription and createdBy with User Imported
        /// where those keys exist. With isDelete set, the source file is deleted on each exit after
        /// the target name is resolved.
        /// </summary>
        public object UploadAutoScript(string oriFilePath, string fDescription, string userDir, string? newFileName = null, bool isDelete = false)
        {

            if (!Directory.Exists(Global.AutoScriptFolderPath(userDir))) Directory.CreateDirectory(Global.AutoScriptFolderPath(userDir));
            if (oriFilePath == "")
            {
                return new { success = false, message = "You did not select a file. Please select a file and try again." };
            }
            string usefileName = newFileName == null ? Path.GetFileName(oriFilePath) : newFileName;
            // The name is used as given with no extension added, so the copy shows up in listings
            // only if it ends in .qualanix.
            string filePath = System.IO.Path.Combine(Global.AutoScriptFolderPath(userDir), usefileName.Trim());
            if (!IsInsideFolder(Global.AutoScriptFolderPath(userDir), filePath))
            {
                //delete the temporary script file 
                if (isDelete && System.IO.File.Exists(oriFilePath)) System.IO.File.Delete(oriFilePath);
                return new { success = false, message = "The file name is not valid. Please rename your script file or select another file and try again." };
            }
            if (System.IO.File.Exists(filePath))
            {
                //delete the temporary script file 
                if (isDelete && System.IO.File.Exists(oriFilePath)) System.IO.File.Delete(oriFilePath);
                return new { success = false, message = "An automation script file with the same name already exists. Please rename your script file or select another file and try again." };
            }
            else
            {
                try
                {
                    // Invalid JSON throws here, so no file is written and the catch returns the
                    // parser's message.
                    var json = JObject.Parse(System.IO.File.ReadAllText(oriFilePath));
                    // These keys are only replaced, never added, so a script without
                    // automationDesc or createdBy still lacks them after import.
                    if (json.GetValue("automationDesc", StringComparison.OrdinalIgnoreCase) != null) json["automationDesc"] = fDescription;
                    if (json.GetValue("createdBy", StringComparison.OrdinalIgnoreCase) != null) json["createdBy"] = "User Imported";
                    System.IO.File.WriteAllText(filePath, json.ToString());
                    //delete the temporary script file 
                    if (isDelete && System.IO.File.Exists(oriFilePath)) System.IO.File.Delete(oriFilePath);
                    return new { success = true };
                }
                catch (Exception ex)
                {
                    //delete the temporary script file 
                    if (isDelete && System.IO.File.Exists(oriFilePath)) System.IO.File.Delete(oriFilePath);
                    return new { success = false, message = ex.Message };
                }
            }
        }
    }
}
