/*
 * Keeps a list of recorded API calls keyed by URL, writes report templates as indented JSON into a
 * per-user template folder, and keeps a CSV index of those templates in step. CreateReportTemplate
 * builds the template object, refuses names that resolve outside the folder or clash with an
 * existing file, then hands off to the six-argument SaveToFile. That overload writes the JSON and
 * calls UpdateMyTemplateFiles to add or refresh the file's index row. GetFileInfo reads a saved
 * template back, reading modules, stratifiers and data type in separate try blocks so a bad one is
 * skipped. Save results come back to callers as anonymous objects with status and message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DalvoVik.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Microsoft.Extensions.Configuration;

namespace DalvoVik.Business
{
    public static class RecordAPICalls
    {

        
        /// <summary>
        /// Upserts by URL. A null list is replaced by a new one holding just this call; otherwise
        /// the first entry whose apiurl matches ignoring case gets the new parameters and the loop
        /// stops, and with no match the call is appended. Example: with entries API/A and API/B,
        /// passing api/b replaces B's apiparam and the count stays two. A non-null list is changed
        /// in place and also returned.
        /// </summary>
        public static List<ApiService> RecordtoList(List<ApiService> _serviceList, string _apiurl, JObject _apiparam)
        {

            if (_serviceList != null)
            {
                bool isUpdated = false;
                foreach (ApiService Info in _serviceList)
                {
                    if (Info.apiurl.Equals(_apiurl, StringComparison.OrdinalIgnoreCase))
                    {
                        Info.apiparam = _apiparam;
                        isUpdated = true;
                        break;
                    }
                }
                if (!isUpdated)
                    // Add the item as a new one
                    _serviceList.Add(new ApiService { apiurl = _apiurl, apiparam = _apiparam });
            }
            else
            {
                _serviceList = new List<ApiService>();
                _serviceList.Add(new ApiService { apiurl = _apiurl, apiparam = _apiparam });
            }
            
            return _serviceList;            
        }

        /// <summary>
        /// With isOverwrite false, an existing file of the same name is refused. With it true, a
        /// name that is still the file's base name is written over, so an existing template can be
        /// replaced.
        /// </summary>
        public static object CreateReportTemplate(string reportType, string _tempName, string _tempDescript, bool isOverwrite, JArray stratifiersList, List<ApiService> apiServices, string _inputFile, string dataType, string userName, string userDir)
        {
            string staticComponentsAreas = "custom";
            string releaseVersion = Global.releaseVersion;
            string FileName = _tempName.Trim() + ".ahrqtemp";

            string sourceDataFile = _inputFile;

            // These property names become the JSON keys that GetFileInfo later reads.
            // GeneratedModules is PQE when reportType is area in any case, and PSI for every other
            // type.
            var fileOrg = new
            {
                staticComponentsAreas,
                dataType,
                reportType,
                description = _tempDescript,
                releaseVersion,
                sourceDataFile,
                stratifiers = stratifiersList,
                ReportOptions = new
                {
                    GeneratedModules = reportType.Equals("area", StringComparison.CurrentCultureIgnoreCase)
                        ? new string[] { "PQE" } : new string[] { "PSI" }
                },
                apiServices
            };

            var dir = Global.ReportTemplateFolderPath(userDir);
            var outpath = Path.Combine(dir, FileName);
            // A name of ..\x gives ..\x.ahrqtemp, which resolves into the parent folder and is
            // refused here before any folder or file is created.
            if (!IsWithinFolder(dir, outpath))
            {
                return new { status = false, message = "The template name '" + _tempName.Trim() + "' is not valid. Please rename your template and try again.<br/><br/>" };
            }
            // If directory does not exist, create it
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            if (isOverwrite)
            { // Overwrite the file
                if (outpath != null && outpath != "")
                {
                    // This holds when the name has no folder part. A name such as sub\x passes the
                    // folder check, yet its base name x differs, so it is saved only if no file of
                    // that name exists.
                    if (_tempName.Trim().Equals(Path.GetFileNameWithoutExtension(outpath).Trim(), StringComparison.OrdinalIgnoreCase))
                        return SaveToFile(fileOrg, outpath, sourceDataFile, _tempDescript, reportType, userName);
                    else
                    {
                        outpath = Path.Combine(dir, FileName);
                        if (System.IO.File.Exists(outpath))
                        {
                            return new { status = false, message = "The template name '" + _tempName.Trim() + "' is already used! Please rename your template and try again.<br/><br/>" };
                        }
                        else
                        {
                            File.Delete(outpath);
                            return SaveToFile(fileOrg, outpath, sourceDataFile, _tempDescript, reportType, userName);
                        }
                    }

                }
                else
                {
                    return new { status = false, message = "The file path is missing. Please try again.<br/><br/>" };
                }

            }
            else //Keep as a new file
            {
                if (System.IO.File.Exists(outpath))
                {
                    return new { status = false, message = "The template name '" + _tempName.Trim() + "' is already used! Please rename your template and try again.<br/><br/>" };
                }
                else
                {
                    return SaveToFile(fileOrg, outpath, sourceDataFile, _tempDescript, reportType, userName);
                }
            }
        }

        private static bool IsWithinFolder(string folder, string path)
        {
            string fullFolder = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder);
            string fullPath = Path.GetFullPath(path);
            string relative = Path.GetRelativePath(fullFolder, fullPath);
            return !Path.IsPathRooted(relative)
                && relative != "."
                && relative != ".."
                && !relative.StartsWith(".." + Path.DirectorySeparatorChar)
                && !relative.StartsWith(".." + Path.AltDirectorySeparatorChar);
        }

        /// <summary>
        /// Writes data as indented JSON over t_path, creating the file if needed, without touching
        /// the template index. Any exception is caught and returned as status false with its
        /// message; on success the message is the path.
        /// </summary>
        public static object SaveToFile(object data, string t_path)
        {
            try
            {
                if (!File.Exists(t_path))
                {
                    // Create a file to write to.
                    using (File.Create(t_path))
                    {

                    }
                }
                string output = JsonConvert.SerializeObject(data, Newtonsoft.Json.Formatting.Indented);
                File.WriteAllText(t_path, output);

                return new { status = true, message = t_path };
            }
            catch (Exception ex)
            {
                return new { status = false, message = ex.Message };
            }
        }

        /// <summary>
        /// Creates the parent folder, writes the JSON, then records the file in the CSV index as
        /// new. The index update runs inside the same try, so a failure there returns status false
        /// even though the template file has already been written.
        /// </summary>
        public static object SaveToFile(object data, string t_path, string inputFile, string description, string type, string userName)
        {

            try
            {
                //check path exists or not (the new report might not overwrite the file) 
                if (!Directory.Exists(Path.GetDirectoryName(t_path)))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(t_path));
                }
                
                if (!File.Exists(t_path))
                {
                    // Create a file to write to.
                    File.Create(t_path).Close();
                }

                string output = JsonConvert.SerializeObject(data, Newtonsoft.Json.Formatting.Indented);
                File.WriteAllText(t_path, output);

                //t_path user folder
                UpdateMyTemplateFiles(t_path, true, false, inputFile, userName, description, type);

                return new { status = true, message = t_path };
            }
            catch (Exception ex)
            {
                return new { status = false, message = ex.Message };
            }

        }

        /// <summary>
        /// Rewrites the CSV index whole. Columns: name, path, type, description, modified, version,
        /// input file, deleted flag, user. The path match is exact and case-sensitive, against any
        /// column. Rows with fewer than nine fields throw on index 7 or 8. A comma inside a
        /// template name shifts later fields, because values are not quoted; commas in a
        /// description or user name are written as spaces. Always returns
        /// true; retVal only records whether a row was found.
        /// </summary>
        public static bool UpdateMyTemplateFiles(string _filePath, bool _isNew, bool _isDeleted, string inputFile, string userName, string _fileDes = "", string _fileType = "")
        {
            // Set only on the new-file path, where it decides whether a fresh row is appended
            // after the scan.
            bool retVal = false;
            string filePath = Global.MyTemplatesCsvPath;
            List<string> textLines = new List<string>();
            //In case file doesn't exist, create the file
            if (!File.Exists(filePath))
            {
                //create the file
                using (File.Create(filePath))
                {
                }
            }
            //next, started with reading the file
            using (TextReader tr = new StreamReader(filePath))
            {
                //loop through the file 
                string inputLine = string.Empty;

                // Every line goes into textLines, edited or not, so the final rewrite keeps the
                // rows it did not match.
                while ((inputLine = tr.ReadLine()) != null)
                {
                    //if the line is empty, it could be the filecreated is empty, then we don't need to split the lines
                    if (inputLine.Contains(","))
                    {
                        // Each field is compared with the path, so a match in any column edits the
                        // row, and a row matching in two columns is edited twice.
                        string[] valuesArray = inputLine.Split(',');
                        for (int i = 0; i < valuesArray.Length; i++)
                        {
                            //if _operation is delete and current file == file that need to be deleted
                            //then update the isDeleted to true (file path)
                            if (_isDeleted)
                            {
                                if (valuesArray[i] == _filePath)
                                {
                                    // Delete only flips the flag: the row stays, and a path that
                                    // has no row is not added.
                                    valuesArray[7] = "TRUE";
                                    inputLine = string.Join(",", valuesArray);
                                }
                            }

                            if (_isNew)
                            {
                                // Re-saving a listed template refreshes its timestamp, clears the
                                // deleted flag and records the user, while name, type, description
                                // and version keep their old values.
                                if (valuesArray[i] == _filePath)
                                {
                                    //update modified date
                                    valuesArray[4] = DateTime.Now.ToString("MM/dd/yyyy hh:mm:ss tt", new System.Globalization.CultureInfo("en-US"));
                                    //update deleted to false
                                    valuesArray[7] = "FALSE";
                                    //update created username
                                    valuesArray[8] = userName?.Replace(",", " ");
                                    inputLine = string.Join(",", valuesArray);
                                    retVal = true;
                                }
                            }
                        }
                    }
                    textLines.Add(inputLine);
                }
            }


            //Fixed the issue where new file input manaully to the text cannot update the timestamp to my templates
            if (_isNew && !retVal)
            {
                // Fallback name: cut at the last dot, then keep what follows the last backslash,
                // e.g. C:\t\Plan.ahrqtemp gives Plan. A path with no dot makes Substring throw,
                // and forward slashes are not split on.
                string tempName = _filePath.Substring(0, _filePath.LastIndexOf("."));
                tempName = tempName.Substring(tempName.LastIndexOf("\\") + 1);
                // When the file exists, its name comes from Path.GetFileNameWithoutExtension,
                // which splits on the platform's separators.
                string tempFileName = _filePath != null && System.IO.File.Exists(_filePath) ?
                    Path.GetFileNameWithoutExtension(_filePath) : tempName;

                // Field order must match the nine columns the loop above edits, with the modified
                // time at 4, deleted at 7 and user at 8.
                string[] itemInArray = { tempFileName, _filePath, _fileType, _fileDes?.Replace(",", " "), DateTime.Now.ToString("MM/dd/yyyy hh:mm:ss tt", new System.Globalization.CultureInfo("en-US")), Global.releaseVersion, inputFile, "FALSE", userName?.Replace(",", " ") };
                string itemInString = string.Join(",", itemInArray);
                textLines.Add(itemInString);
            }

            //At last rewrite the entire file
            using (StreamWriter sw = new StreamWriter(filePath, false))
            {
                foreach (string str in textLines)
                    sw.WriteLine(str);
            }

            return true;
        }

        /// <summary>
        /// Parsing the file and reading reportType sit outside any try, so an unreadable file or
        /// invalid JSON throws to the caller. The other three parts are each guarded and left empty
        /// or null when they fail.
        /// </summary>
        public static object GetFileInfo(string fileLoc)
        {
            JObject _data = JObject.Parse(File.ReadAllText(fileLoc));
            List<string> reportModules = new List<string>();
            List<string> stratifiers = new List<string>();
            string reportID = null;
            string dataType = null;
            string reportType = _data.GetValue("reportType", StringComparison.OrdinalIgnoreCase) != null ? _data.GetValue("reportType", StringComparison.OrdinalIgnoreCase).Value<string>() : null;
            try
            {
                // Retrieve the report options object
                JObject _reportOptions = _data.GetValue("ReportOptions", StringComparison.OrdinalIgnoreCase) != null ? _data.GetValue("ReportOptions", StringComparison.OrdinalIgnoreCase).Value<JObject>() : null;
                // Retrieve the module names from the report options json
                JArray _modules = _reportOptions != null ? _reportOptions.GetValue("GeneratedModules", StringComparison.OrdinalIgnoreCase) != null ? _reportOptions.GetValue("GeneratedModules", StringComparison.OrdinalIgnoreCase).Value<JArray>() : null : null;
                if (_modules != null)
                {
                    foreach (JToken _t in _modules)
                    {
                        string _m = _t.Value<string>();
                        // Module names are uppercased and kept once, e.g. psi, PSI, PQE give PSI,
                        // PQE.
                        if (!reportModules.Contains(_m.ToUpper()))
                        {
                            reportModules.Add(_m.ToUpper());
                        }
                    }
                }
            }
            catch
            {
                //Do nothing
            }

            try
            {
                // Retrieve the report stratifier list
                JArray? _stList = null;
                _data.TryGetValue("stratifiers", StringComparison.OrdinalIgnoreCase, out var _stList2);
                if (_stList2 != null)
                {
                    _stList = _stList2.Value<JArray>();
                }

                if (_stList != null)
                {
                    foreach (JToken _t in _stList)
                    {
                        // String entries give their plain value, while object entries give their
                        // JSON text.
                        stratifiers.Add(_t.ToString());
                    }
                }
            }
            catch
            {
                //Do nothing
            }

            try
            {
                dataType = _data.GetValue("dataType", StringComparison.OrdinalIgnoreCase) != null ? _data.GetValue("dataType", StringComparison.OrdinalIgnoreCase).Value<string>() : null;
            }
            catch
            {
                //Do nothing
            }

            // A missing dataType comes back as an empty string, while a missing reportType stays
            // null.
            return new { reportType, reportModules, stratifiers, dataType = dataType ?? "" };
        }

    }
}
