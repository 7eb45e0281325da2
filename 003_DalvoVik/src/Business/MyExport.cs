/*
 * Keeps a per-user record of exported report files in one shared CSV at Global.MyExportsCsvPath.
 * Each row has nine fields by index: name, path, type, description, export date, version, input
 * file, deleted flag and user name. SaveToFile turns a JSON request into a call to
 * UpdateMyExportedFiles, which rewrites the whole CSV to refresh, add or soft-delete rows.
 * GetMyExportedFiles reads the rows back for one user, newest first, and OpenFile opens a listed
 * file in Notepad. Reader and writer rely on the same fixed field positions.
 */
using DalvoVik.Models.ReportModels;
using CsvHelper;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;

namespace DalvoVik.Business
{
    public class MyExport
    {
        /// <summary>
        /// Written as the input-file field of each newly added row.
        /// </summary>
        public readonly string _selectedinputfile;
        public readonly Global Global;

        public MyExport(string selectedinputfile, Global global)
        {
            _selectedinputfile = selectedinputfile;
            Global = global;
        }

        //csv will be read every time user clicks on the review list export option.
        public List<ExportedFile> GetMyExportedFiles(string userName)
        {
            // Creates the export folder if needed. It returns an empty list when no user name is
            // given or the CSV does not exist yet.
            List<ExportedFile> myFilesList = new List<ExportedFile>();

            if (Global.ReportExportFolderPath != null)
            {
                if (!Directory.Exists(Global.ReportExportFolderPath))
                {
                    Directory.CreateDirectory(Global.ReportExportFolderPath);
                }
            }

            var myExportCsvPath = DalvoVik.Global.MyExportsCsvPath;
            if (string.IsNullOrEmpty(userName) || !File.Exists(myExportCsvPath))
            {
                return myFilesList;
            }

            using (TextReader fileReader = new StreamReader(myExportCsvPath))
            {
                using (var csv = new CsvReader(fileReader))
                {
                    while (csv.Read())
                    {
                        // Rows are filtered on field 8, the user name, compared
                        // case-insensitively. Rows flagged deleted are then left out.
                        if (csv.GetField(8).ToString().Equals(userName, StringComparison.OrdinalIgnoreCase))
                        {
                            ExportedFile file = new ExportedFile
                            {
                                FileName = csv.GetField(0),
                                FilePath = csv.GetField(1),
                                FileType = csv.GetField(2),
                                FileDescription = csv.GetField(3),
                                ExportDate = csv.GetField(4),
                                Version = csv.GetField(5),
                                InputFile = csv.GetField(6),
                                IsDeleted = bool.Parse(csv.GetField(7))
                            };
                            if (!file.IsDeleted)
                            {
                                myFilesList.Add(file);
                            }
                        }
                    }
                }
            }
            // Dates are written in the en-US format and are parsed here with the same culture.
            return myFilesList.OrderByDescending(x => Convert.ToDateTime(x.ExportDate, new CultureInfo("en-US"))).ToList(); ;
        }

        //when user takes an action (like open folder or open file or export) then this method is fired on that
        //particular file to update the last export date.
        public bool UpdateMyExportedFiles(string _filePath, bool _isNew, bool _isDeleted, string userName, string _fileDes = "", string _fileType = "")
        {
            bool isFound = false;
            var myExportCsvPath = DalvoVik.Global.MyExportsCsvPath;
            List<string> content = new List<string>();
            //create the file if it doesn't exist yet
            if (!File.Exists(myExportCsvPath))
            {
                // The handle from File.Create is closed at once so the StreamReader below can open
                // the empty file.
                File.Create(myExportCsvPath).Close();
            }

            //make sure csv file is opened in final step and all reads are finished before this.
            using (TextReader fileReader = new StreamReader(myExportCsvPath))
            {
                string line = string.Empty;
                while ((line = fileReader.ReadLine()) != null)
                {
                    // Lines without a comma are kept unchanged and are never matched.
                    if (line.Contains(","))
                    {
                        // Parsing each line with CsvParser keeps a quoted field containing commas
                        // as one field, so the fixed indexes stay correct.
                        string[] split = new CsvParser(new StringReader(line)).Read();
                        for (int i = 0; i < split.Length; i++)
                        {
                            //only change if the file is found in the list
                            if (_isDeleted)
                            {
                                if (split[i] == _filePath && split[8].Equals(userName, StringComparison.OrdinalIgnoreCase))
                                {
                                    split[7] = "TRUE";
                                    line = String.Join(",", split.Select(ReportGenerator.EscapeCsvValue));
                                }
                            }
                            if (_isNew)
                            {
                                if (split[i] == _filePath && split[8].Equals(userName, StringComparison.OrdinalIgnoreCase))
                                {
                                    // The date uses a 12-hour clock with an AM/PM marker in en-US
                                    // form, matching how GetMyExportedFiles parses it.
                                    split[4] = DateTime.Now.ToString("yyyy/MM/dd hh:mm:ss tt", new CultureInfo("en-US"));
                                    split[7] = "FALSE";
                                    split[8] = userName;
                                    line = String.Join(",", split.Select(ReportGenerator.EscapeCsvValue));
                                    isFound = true;
                                }
                            }
                        }
                    }
                    content.Add(line);
                }

                //Means if the files doesn't exist in last export list then its a new one so just add it to the list and save the file.
                if (_isNew && !isFound)
                {
                    // The fallback name strips the extension and everything up to the last
                    // backslash, so "C:\out\report.csv" gives "report". It is used only when the
                    // file is not on disk.
                    var defaultName = _filePath.Substring(0, _filePath.LastIndexOf("."));
                    defaultName = defaultName.Substring(defaultName.LastIndexOf("\\") + 1);
                    var filename = _filePath == null || !File.Exists(_filePath) ? defaultName : Path.GetFileNameWithoutExtension(_filePath);

                    string[] fileDetails = { filename, _filePath, _fileType, _fileDes,
                        DateTime.Now.ToString("yyyy/MM/dd hh:mm:ss tt", new CultureInfo("en-US")), DalvoVik.Global.releaseVersion, _selectedinputfile, "FALSE", userName};

                    line = String.Join(",", fileDetails.Select(ReportGenerator.EscapeCsvValue));
                    content.Add(line);
                }
            }

            //overwrite the old file using the stream writer                        
            using (var writer = new StreamWriter(myExportCsvPath, false))
            {
                foreach (var line in content)
                    writer.WriteLine(line);
            }

            return true;
        }

        /// <summary>
        /// Reads filePath, fileDescript and fileType with case-insensitive keys. Any
        /// "AutomationAddDate" text in the path becomes the current date-time, using the automation
        /// format while automation is running. During automation with an export folder set, the
        /// file name is moved into that folder. The path is then recorded as a new export.
        /// </summary>
        public object SaveToFile(JObject item, string userName)
        {
            string _filePath = item.GetValue("filePath", StringComparison.OrdinalIgnoreCase) != null ? item.GetValue("filePath", StringComparison.OrdinalIgnoreCase).Value<string>() : null;
            _filePath = _filePath.Replace("AutomationAddDate", DalvoVik.Global.GetDateTimeFileFormat(Global.AutomationIsRunning ? Global.AutomationDateTimeFormat : null));

            string _fileDes = item.GetValue("fileDescript", StringComparison.OrdinalIgnoreCase) != null ? item.GetValue("fileDescript", StringComparison.OrdinalIgnoreCase).Value<string>() : null;
            string _fileType = item.GetValue("fileType", StringComparison.OrdinalIgnoreCase) != null ? item.GetValue("fileType", StringComparison.OrdinalIgnoreCase).Value<string>() : null;
            if (Global.AutomationIsRunning && !string.IsNullOrWhiteSpace(Global.AutomationExportFolderPath) && !string.IsNullOrEmpty(_filePath))
            {
                _filePath = Path.Combine(Global.AutomationExportFolderPath, Path.GetFileName(_filePath));
            }
            var result = UpdateMyExportedFiles(_filePath, true, false, userName, _fileDes, _fileType);
            return new { success = result };
        }

        /// <summary>
        /// Returns an anonymous object with success and, on failure, a message. An existing file is
        /// opened in Notepad.
        /// </summary>
        public object OpenFile(string filePath)
        {
            if (filePath == null)
            {
                return new { success = false, message = "File Path is missing." };
            }

            if (File.Exists(filePath))
            {
                Process.Start("notepad.exe", filePath);
                return new { success = true };
            }
            else
            {
                return new { success = false, message = "The file does not exist." };
            }
        }
    }
}
