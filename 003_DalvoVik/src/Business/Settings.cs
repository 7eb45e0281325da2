/*
 * Gives the application's settings-related operations over uploaded input files, update checks,
 * blank templates, shutdown and support email. Upload records come from the repositories passed in
 * by the caller, while folder size, existence and deletion are checked directly on disk. The
 * shared Global object carries the currently selected upload folder and data type, and the
 * file-level option lookups read it, so it must be updated before those lookups run. The update
 * check compares the installed version from the session config against update JSON fetched by a
 * helper, and the mail methods each start a separate thread that opens a mail dialog or client.
 */
using DalvoVik.Constants;
using DalvoVik.Database.Models;
using DalvoVik.Models;
using DalvoVik.Repositories;
using Microsoft.Extensions.Configuration;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using SendFileTo;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Reflection;
using System.Threading;

namespace DalvoVik.Business
{
    public class Settings
    {
        /// <summary>
        /// Shared application state passed in at construction; the field name matches its type, so
        /// inside this class Global means this instance unless a parameter of the same name hides
        /// it.
        /// </summary>
        private readonly Global Global;
        private readonly QiOptionsRepository _qiOptionsRepository;
        private readonly TelemetryLogger _telemetryLogger;

        public Settings(Global global, QiOptionsRepository qiOptionsRepository, TelemetryLogger logger)
        {
            Global = global;
            _qiOptionsRepository = qiOptionsRepository;
            _telemetryLogger = logger;
        }

        /// <summary>
        /// Callers with the exact, case-sensitive role "Admin" get access without a repository
        /// lookup; everyone else is checked by file key and user name.
        /// </summary>
        public bool HasAccess(InputFilesRepository inputFilesRepository, int key, UserData userData)
        {
            if (userData.Role == "Admin") return true;
            return inputFilesRepository.HasAccess(key, userData.UserName);
        }

        public DalvoVik.Models.InputFileModel[] GetUserFiles(InputFilesRepository inputFilesRepository, string userNameFilter)
        {
            // Uploads not marked complete are dropped before mapping, so partial uploads never
            // reach the caller.
            var files = inputFilesRepository.GetAll(userNameFilter).Where(x => x.IsComplete);
            // Each remaining record triggers a recursive walk of its folder on disk, so the cost
            // grows with the total number of files under all listed folders.
            var inputFiles = files.Select(GetUpdatedInputFileModel).ToArray();

            return inputFiles;
        }

        /// <summary>
        /// Maps a record and adds its on-disk size in MB and its folder name; a missing or
        /// unreadable folder is logged and the model is still returned.
        /// </summary>
        private InputFileModel GetUpdatedInputFileModel(InputFile inputFile)
        {
            var inputFileModel = InputFileModel.Map(inputFile);
            try
            {
                // Bytes are divided by 1024 twice and rounded to two decimals, e.g. 1,572,864
                // bytes gives 1.5 and 5,242,880 gives 5.00.
                inputFileModel.SizeInMb = Math.Round(DirSize(new System.IO.DirectoryInfo(inputFileModel.Path)) / 1024m / 1024m, 2);
                // This runs only after the size succeeds, so if the size lookup throws, FolderKey
                // also keeps its mapped value.
                inputFileModel.FolderKey = new System.IO.DirectoryInfo(inputFileModel.Path).Name;
            }
            catch (Exception ex)
            {
                Logger.ShowError("Error in getting file size", ex, Global);
                _telemetryLogger.LogErrorTelemetry(ex);
            }
            return inputFileModel;
        }

        /// <summary>
        /// Sums the lengths of all files in the folder and, recursively, in every subfolder; an
        /// inaccessible folder throws up to the caller.
        /// </summary>
        long DirSize(System.IO.DirectoryInfo d)
        {
            long size = 0;
            d.GetFiles().ToList().ForEach(f => size += f.Length);
            d.GetDirectories().ToList().ForEach(id => size += DirSize(id));

            return size;
        }

        /// <summary>
        /// The Global parameter hides the field, so the delete uses the instance passed in rather
        /// than the one from the constructor.
        /// </summary>
        public bool DeleteUploadedInputFile(InputFilesRepository inputFilesRepository, int key, Global Global)
        {
            // The record is read before deletion because its folder path is needed afterwards.
            var inputFile = inputFilesRepository.Get(key);
            // Delete is called even when no record was found; the return value then reports false.
            inputFilesRepository.Delete(key, Global);

            if (inputFile != null)
            {
                // Pooled SQLite connections are closed before the recursive delete, since a file
                // still held open by one would make Directory.Delete fail.
                Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();

                // A record whose folder is already gone still counts as deleted and returns true.
                if (System.IO.Directory.Exists(inputFile.Path))
                    System.IO.Directory.Delete(inputFile.Path, true);
                return true;
            }
            return false;
        }

        public bool SwitchUploadedInputFile(int key, InputFilesRepository inputFilesRepository, SessionConfig? _sessionConfig, string? userName)
        {
            var inputFile = inputFilesRepository.Get(key);
            // A switch is refused unless the record exists, its folder exists and the folder holds
            // at least one file whose name contains "xwalked".
            if (inputFile == null || !System.IO.Directory.Exists(inputFile.Path) || !new System.IO.DirectoryInfo(inputFile.Path).GetFiles().Any(x => x.Name.Contains("xwalked")))
            {
                return false;
            }

            // The file becomes current for the user who added it, taken from the record rather
            // than from the caller's user name.
            var result = inputFilesRepository.MakeCurrentForUser(key, inputFile.AddedBy, Global);
            if (!result)
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Makes the file current, then copies its stored file-level options into Global and the
        /// session config, returning false if the record is missing or the switch fails.
        /// </summary>
        public bool SwitchUploadedInputFileOld(int key, InputFilesRepository inputFilesRepository, SessionConfig? _sessionConfig, string? userName)
        {
            var inputFile = inputFilesRepository.Get(key);
            if (inputFile == null)
            {
                return false;
            }

            var result = inputFilesRepository.MakeCurrentForUser(key, inputFile.AddedBy, Global);
            if (!result)
            {
                return false;
            }

            // Global is updated before any option lookup because GetByNameFileLevel receives
            // Global and reads options for the file it points at.
            Global.CurrentUploadFileFolderName = new System.IO.DirectoryInfo(inputFile.Path).Name;
            Global.FileUploadDataType = inputFile.DataType;
            Global.LastFileUploadDataType = inputFile.DataType;


            // IsMDCMapped changes only when the stored value parses as a boolean; a missing or
            // non-boolean value leaves the previous setting in place.
            if (Boolean.TryParse(_qiOptionsRepository.GetByNameFileLevel("Indicate MDC is Mapped", Global)?.Value, out bool mdc))
            {
                Global.IsMDCMapped = mdc;
            }



            // Most options are stored twice, under a current key and a "Last" key, both set from
            // the same stored value.
            _sessionConfig.AddOrUpdateConfig("PreviousAppendConfigs", _qiOptionsRepository.GetByNameFileLevel("PreviousAppendConfigs", Global)?.Value);
            _sessionConfig.AddOrUpdateConfig("LastPreviousAppendConfigs", _qiOptionsRepository.GetByNameFileLevel("PreviousAppendConfigs", Global)?.Value);

            _sessionConfig.AddOrUpdateConfig("MapFile", _qiOptionsRepository.GetByNameFileLevel("MapFile", Global)?.Value);

            _sessionConfig.AddOrUpdateConfig("MappedInputFile", _qiOptionsRepository.GetByNameFileLevel("MappedInputFile", Global)?.Value);

            _sessionConfig.AddOrUpdateConfig("MappedXWalkedInputFile", _qiOptionsRepository.GetByNameFileLevel("MappedXWalkedInputFile", Global)?.Value);

            // The key carries the data type as a suffix, e.g. "FileOptionsInpatient" when the data
            // type is "Inpatient".
            _sessionConfig.AddOrUpdateConfig("FileOptions" + Global.FileUploadDataType, _qiOptionsRepository.GetByNameFileLevel("FileOptions", Global)?.Value);
            _sessionConfig.AddOrUpdateConfig("LastFileOptions" + Global.LastFileUploadDataType, _qiOptionsRepository.GetByNameFileLevel("FileOptions", Global)?.Value);

            _sessionConfig.AddOrUpdateConfig("InputFile", _qiOptionsRepository.GetByNameFileLevel("InputFile", Global)?.Value);
            _sessionConfig.AddOrUpdateConfig("LastInputFile", _qiOptionsRepository.GetByNameFileLevel("InputFile", Global)?.Value);

            _sessionConfig.AddOrUpdateConfig("UploadedIsAppend", _qiOptionsRepository.GetByNameFileLevel("UploadedIsAppend", Global)?.Value);
            _sessionConfig.AddOrUpdateConfig("LastUploadedIsAppend", _qiOptionsRepository.GetByNameFileLevel("UploadedIsAppend", Global)?.Value);

            _sessionConfig.AddOrUpdateConfig("InputFileDataType", _qiOptionsRepository.GetByNameFileLevel("InputFileDataType", Global)?.Value);
            _sessionConfig.AddOrUpdateConfig("LastInputFileDataType", _qiOptionsRepository.GetByNameFileLevel("InputFileDataType", Global)?.Value);

            _sessionConfig.AddOrUpdateConfig("LastSelectedInputFileFolderName", Global.CurrentUploadFileFolderName);
            var currentFileDataVersion = _qiOptionsRepository.GetByNameFileLevel("Current Data Version", Global)?.Value;
            _sessionConfig.AddOrUpdateConfig("Current Data Version", currentFileDataVersion);

            // These session entries are removed so values chosen for the previously selected file
            // do not carry over to the new one.
            _sessionConfig.Remove("ReportIndicators");
            _sessionConfig.Remove("WithCodeStratifiers");
            _sessionConfig.Remove("StratifierCodes");

            return true;
        }

        /// <summary>
        /// Thin pass-throughs to the repository, keyed by data type and setting name.
        /// </summary>
        public object GetDataTypeSetting(DataTypeSettingRepository dataTypeSettingRepository, string dataType, string settingKey)
        {
            return dataTypeSettingRepository.GetValue(dataType, settingKey);
        }

        public bool SetCurrentUploadDataTypeSetting(DataTypeSettingRepository dataTypeSettingRepository, string dataType, string settingKey, string value)
        {
            return dataTypeSettingRepository.UpdateValue(dataType, settingKey, value);
        }
        /// <summary>
        /// Returns an anonymous object with Show and Message; Message is an object with version
        /// details when an update is newer, and an HTML string otherwise or on error.
        /// </summary>
        public object ShowUpgrade(SessionConfig? _sessionConfig, IConfiguration _configuration)
        {
            bool show = false;
            try
            {
                var installedVersion = _sessionConfig.GetConfigValue("Installed Version");
                // The stored skip version is the comparison baseline if no installer entry allows
                // an upgrade.
                var serverVersion = _sessionConfig.GetConfigValue("Skip Installed Version");
                serverVersion = _sessionConfig.GetConfigValue("Skip Installed Version");
                string downloadUrl = "";
                string message = "";
                List<string> compatibleDataVersions = new List<string>();
                // Download URLs are keyed by OS bit version, with "/apr" appended when
                // Global.AprEnabled is set.
                var system = $"{QiConstants.OSBitVersion}{(Global.AprEnabled ? "/apr" : "")}";

                string json = Helper.DownloadHelpers.GetApplicationUpdateJson(_configuration);

                JObject parsedJson = JObject.Parse(json);
                var installersJson = parsedJson.GetValue("DalvoVikInstallers");
                // Only the first installer whose "allow-upgrade" text is "true" in any letter case
                // is used; the loop stops there.
                foreach (var installer in installersJson)
                {
                    if (installer["allow-upgrade"].ToString().ToLower() == "true")
                    {
                        serverVersion = installer["version"].ToString();
                        message = installer["message"].ToString();
                        // A missing "compatibledataversion" entry gives an empty list rather than
                        // null.
                        compatibleDataVersions = installer["compatibledataversion"] != null ? installer["compatibledataversion"].ToObject<List<string>>() : new List<string>();
                        var systemList = installer["download-url"].Value<JArray>();
                        // Takes the URL from the first download entry holding a key that matches
                        // the system string, ignoring case; if none matches, downloadUrl stays
                        // empty.
                        foreach (JObject system1 in systemList)
                        {
                            downloadUrl = system1.GetValue(system, StringComparison.OrdinalIgnoreCase) != null ? system1.GetValue(system, StringComparison.OrdinalIgnoreCase).Value<string>() : "";
                            if (downloadUrl != "")
                            {
                                break;
                            }
                        }
                        break;
                    }
                }
                // A version part that is not an integer throws inside the comparison and ends up
                // in the catch block below.
                if (isLaterVersion(installedVersion, serverVersion))
                {
                    show = true;
                    var jsonResult = new
                    {
                        serverVersion = serverVersion,
                        installedVersion = _sessionConfig.GetConfigValue("Installed Version"),
                        compatibleDataVersions = compatibleDataVersions,
                        Message = message,
                        DownloadUrl = downloadUrl,
                        SkipInstalledVersion = _sessionConfig.GetConfigValue("Save Skip Installed Version")
                    };
                    return new
                    {
                        Show = show,
                        Message = jsonResult
                    };
                }
                else
                {
                    return new
                    {
                        Show = show,
                        Message = "<br/>No new update found! You are using the latest version.<br/><br/>"
                    };
                }
            }
            catch (Exception ex)
            {
                _telemetryLogger.LogErrorTelemetry(ex);
                // Failures from the download, JSON parsing or missing JSON fields all land here,
                // and the exception message is shown to the user inside the HTML text.
                return new
                {
                    Show = show,
                    Message = String.Format("<br/>{0}<br/>Please check your internet connection.<br/><br/>", ex.Message)
                };
            }
        }
        /// <summary>
        /// Returns true only when version2 is newer than version1, comparing dot-separated parts
        /// left to right; for example "2.1.0" against "2.3" is true at the second part. Parts must
        /// parse as integers; a part missing from version1 counts as zero.
        /// </summary>
        private bool isLaterVersion(string version1, string version2)
        {
            bool show = false;
            List<int> num1 = version1.Split('.').Select(int.Parse).ToList();
            List<int> num2 = version2.Split('.').Select(int.Parse).ToList();
            // The loop runs only over version2's parts, so extra parts in version1 are ignored;
            // "2.1.1" against "2.1" returns false.
            for (int i = 0; i < num2.Count; i++)
            {
                int part1 = i < num1.Count ? num1[i] : 0;
                if (num2[i] > part1)
                {
                    show = true;
                    break;
                }
                else if (num2[i] < part1)
                {
                    break;
                }
            }
            return show;
        }

        public void ExitApplication()
        {
            // The exit runs on a background thread, so ExitApplication returns to its caller at
            // once and the new thread does not keep the process alive by itself.
            Thread exitThread = new Thread(CloseApp);
            exitThread.IsBackground = true;
            exitThread.Start();
        }

        private void CloseApp()
        {
            Environment.Exit(0);
        }

        public object GetBlankTemplateFiledata(string dataType)
        {
            var csvData = string.Empty;
            try
            {
                // Any data type other than "Inpatient" gets the Emergency template.
                var filename = dataType == "Inpatient" ? "Inpatient_Input_File_Template.csv" : "Emergency_Input_File_Template.csv";
                // Templates are read from a Templatefile folder next to the executing assembly,
                // not from the working directory.
                string currentDir = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Templatefile", filename);
                // A missing template gives an empty Success string with no error, so callers
                // cannot tell it apart from an empty file.
                if (File.Exists(currentDir))
                {
                    csvData = File.ReadAllText(currentDir);
                }
                // The suggested download name differs from the source template name.
                var modulefilename = dataType == "Inpatient" ? "PSI_Input_Data_Template.csv" : "PQE_Input_Data_Template.csv";
                return new
                {
                    Success = csvData,
                    Error = "",
                    filename = modulefilename
                };

            }
            catch (Exception ex)
            {
                _telemetryLogger.LogErrorTelemetry(ex);
                // The error result has no filename property, unlike the success result.
                return new
                {
                    Success = csvData,
                    Error = ex.Message
                };
            }
        }

        public void SendContactUsMessage(string key)
        {
            var mapi = new MAPI(key);
            var thread = new Thread(() => DoSendContactUsMessage(mapi));
            // Apartment state must be set before Start; setting it afterwards throws.
            if (OperatingSystem.IsWindows()) thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }
        public void SendContactUsMessageWithFile(string downloadFolderPath)
        {
            var thread = new Thread(() => DoSendContactUsMessageWithFile(downloadFolderPath));
            if (OperatingSystem.IsWindows()) thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }
        private void DoSendContactUsMessageWithFile(string downloadFolderPath)
        {
            // Failures here are swallowed without telemetry, unlike in the session-log variant.
            try
            {
                MAPI.StartEmailClient("support@helpdesk.example", "QI Contact Us", "[Please type your message here]", null, downloadFolderPath);
            }
            catch
            {
            }
        }
        private void DoSendContactUsMessage(MAPI mapi)
        {
            mapi.AddRecipientTo("support@helpdesk.example");
            mapi.SendMailPopup("QI Contact Us", "[Please type your message here]");
        }
        public void SendAdvancedSessionLog(string path, string key, string userDir)
        {
            var mapi = new MAPI(key);
            var thread = new Thread(() => DoSendSessionLog(path, mapi, userDir));
            if (OperatingSystem.IsWindows()) thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }
        public void SendAdvancedSessionLogWithFile(string path, string downloadFolderPath, string userDir)
        {
            var thread = new Thread(() => DoSendSessionLogWithFile(path, downloadFolderPath, userDir));
            if (OperatingSystem.IsWindows()) thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }
        private void DoSendSessionLog(string filepath, MAPI mapi, string userDir)
        {
            // Each file is attached only if it exists, so a missing log is skipped rather than
            // stopping the send.
            if (File.Exists(filepath)) mapi.AddAttachment(filepath);
            if (File.Exists(Global.AdvSessionLogFilePath(userDir))) mapi.AddAttachment(Global.AdvSessionLogFilePath(userDir));

            mapi.AddRecipientTo("support@helpdesk.example");
            mapi.SendMailPopup("QI Session log attached", "[Please type your message here]");
        }
        private void DoSendSessionLogWithFile(string filepath, string downloadFolderPath, string userDir)
        {
            try
            {
                // Both paths are passed without checking that they exist; any failure, including
                // one about a missing file, is logged to telemetry and not reported to the caller.
                MAPI.StartEmailClient("support@helpdesk.example", "QI Session log attached", "[Please type your message here]", new String[] { filepath, Global.SessionLogFilePath(userDir) }, downloadFolderPath);
            }
            catch (Exception e)
            {
                _telemetryLogger.LogErrorTelemetry(e);
            }

        }
    }
}
