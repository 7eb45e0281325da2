/*
 * Records program messages both in the shared in-memory list on Global and, one line each, in the
 * file named by Global.LoggingOptions. It later exports that list as plain text, paged HTML or a
 * combined normal-plus-API JSON file. InitiateLogging starts things off: through OpenLogFile it
 * rotates an oversized log file and makes sure the folder exists, then it records system details.
 * Log, ShowWarning and ShowError all go through WriteLog, which does nothing unless SaveLog is
 * set. The export methods report results as anonymous objects with a success flag rather than
 * throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DalvoVik.Helpers;
using DalvoVik.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DalvoVik.Business
{
    public class Logger
    {
        /// <summary>
        /// Shared by all callers, so appends to the log file happen one at a time.
        /// </summary>
        static object logLock = new object();

        /// <summary>
        /// Returns false for a null or blank path. No file handle is kept: this only rotates the
        /// file and prepares the folder, and WriteLog appends on each call.
        /// </summary>
        public static bool OpenLogFile(Global Global)
        {
            string logFilePath = Global.LoggingOptions.SaveLogFile;
                                        
            if (logFilePath is null)
                return false;
            else if (logFilePath.Trim().Equals(""))
                return false;
            
            try
            {
                if (System.IO.File.Exists(logFilePath))
                {
                    System.IO.FileInfo logFile = new System.IO.FileInfo(logFilePath);
                    // When the file exceeds MaxLogSize bytes it is renamed to a backup. The backup
                    // name is the log path followed by month, day, year, hour and minute digits
                    // and ".bak". The messages logged here are appended before the move, so they
                    // end up in the backup.
                    if (logFile.Length > Global.LoggingOptions.MaxLogSize)
                    {
                        Log("Resetting log file because it is " + logFile.Length + " bytes", Global);
                        string backupName = logFilePath + DateTime.Now.ToString("MMddyyyyhhmm") + ".bak";
                        Log("Moving old file to " + backupName, Global);
                        // MoveTo fails if the target already exists, so a backup made in the same
                        // minute is deleted first.
                        if (System.IO.File.Exists(backupName))
                        {
                            Log("Deleting previous version of " + backupName, Global);
                            System.IO.File.Delete(backupName);
                        }
                        
                        logFile.MoveTo(backupName);
                    }
                }
            }
            catch (Exception e)
            {
                // A failed rotation is logged, and the method still goes on to prepare the folder.
                Log("An error occurred while check to see if log file exists.", Global);
                ShowError(e.Message, Global);
                Log("Attempting to open a new file of the same name anyway.", Global);
            }

            try
            {
                // Creates the parent folder if it is missing. The file itself is created by the
                // first append.
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(logFilePath));
                return true;
            }
            catch (Exception e)
            {
                Log("Could not open log file", Global);
                ShowError(e.Message, Global);
                return false;
            }
        }

        public static void ShowError(String logText, Global Global)
        {
            WriteLog(new DalvoVik.Models.Log { timeStamp = DateTime.Now, logTxt = logText, logType = DalvoVik.Business.LogType.Error }, Global);
        }

        /// <summary>
        /// Writes two entries: the text as Error and the exception message as Normal, so the newest
        /// entry is not the error.
        /// </summary>
        public static void ShowError(String logText, Exception e, Global Global)
        {
            WriteLog(new DalvoVik.Models.Log { timeStamp = DateTime.Now, logTxt = logText, logType = DalvoVik.Business.LogType.Error },Global);
            WriteLog(new DalvoVik.Models.Log { timeStamp = DateTime.Now, logTxt = e.Message, logType = DalvoVik.Business.LogType.Normal },Global);
        }

        public static void Log(String logText, Global Global)
        {
            WriteLog(new DalvoVik.Models.Log{ timeStamp = DateTime.Now, logTxt = logText, logType = DalvoVik.Business.LogType.Normal },Global);
        }
        public static void ShowWarning(String logText, Global Global)
        {
            WriteLog(new DalvoVik.Models.Log { timeStamp = DateTime.Now, logTxt = logText, logType = DalvoVik.Business.LogType.Warning },Global);
        }


        /// <summary>
        /// Adds the entry to Global.logMsg and appends it to the file only when SaveLog is true;
        /// otherwise the message is dropped, and LogMsgHandler sees nothing either. The file line
        /// uses the current time rather than log.timeStamp and leaves out the type. Any failure is
        /// printed to the console and swallowed, so logging never throws to callers.
        /// </summary>
        static void WriteLog(DalvoVik.Models.Log log, Global Global)
        {
            try
            {
                if (Global.LoggingOptions.SaveLog)
                {
                    Global.logMsg.Add(log);

                    // Only the file append is inside the lock; the list Add happens before it.
                    lock (logLock)
                    {
                        System.IO.File.AppendAllLines(Global.LoggingOptions.SaveLogFile, new string[] { $"{DateTime.Now} {log.logTxt}" });
                    }

                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
            }
        }

       
        /// <summary>
        /// Pages are zero-based with 1000 lines each, read from sessionLogPath when that file
        /// exists and otherwise from the in-memory list. Example: with 2500 lines, page 2 skips
        /// 2000 and returns 500 lines, and IsLastPage is true because 3 × 1000 ≥ 2500. Page 1
        /// returns 1000 lines with IsLastPage false, since 2000 &lt; 2500.
        /// </summary>
        public static SessionLogPageModel GetSessionLogHtml(Int32 pageNumber, Global Global,string sessionLogPath)
        {
            int pageSize = 1000;
            IEnumerable<string> log;
            
            if (System.IO.File.Exists(sessionLogPath))
            {
                log = System.IO.File.ReadLines(sessionLogPath)
                    .Skip(pageNumber * pageSize)
                    .Take(pageSize);
            }
            else
            {                  
                log = Global.logMsg
                    .Skip(pageNumber * pageSize)
                    .Take(pageSize)                    
                    .Select(x => x.logTxt);
            }
            
            // The lines are HTML-encoded before being inserted into the HTML. An empty page still gives
            // "<p></p>".
            var html = "<p>" +
                string.Join("</p><p>", log.Select(x => System.Net.WebUtility.HtmlEncode(x))) +
                "</p>";
            // The file is read a second time just to count its lines for IsLastPage.
            var logCount =
                System.IO.File.Exists(sessionLogPath) ? System.IO.File.ReadLines(sessionLogPath).Count() : Global.logMsg.Count;
            return new SessionLogPageModel() { Page = pageNumber, Html = html, IsLastPage = (pageNumber + 1) * pageSize >= logCount };
        }

        /// <summary>
        /// Overwrites fName with the text of each in-memory entry, one per line. Returns {success =
        /// true}, or {success = false, error} on failure.
        /// </summary>
        public static Object SaveSessionLog(string fName, Global Global)
        {
            Object ret;
            try
            {
                System.IO.File.WriteAllLines(fName, Global.logMsg.Select(x => x.logTxt));

                ret = new
                {
                    success = true
                };
            }
            catch (Exception e)
            {
                ret = new
                {
                    success = false,
                    error = e.Message
                };
            }
            return ret;
        }
        /// <summary>
        /// Writes each entry's text as a plain line. On failure the message is added straight to
        /// the list as a MessageBox entry, bypassing WriteLog, so it has no timestamp and does not
        /// reach the log file.
        /// </summary>
        static void SaveRTF(string filename, Global Global)
        {
            try
            {
                StringBuilder rtf = new StringBuilder();
                foreach (Models.Log logmsg in Global.logMsg)
                {
                    rtf.AppendLine(logmsg.logTxt);
                }
                System.IO.File.WriteAllText(filename, rtf.ToString());
            }
            catch (Exception e)
            {
                Global.logMsg.Add(new DalvoVik.Models.Log { logType = DalvoVik.Business.LogType.MessageBox, logTxt = e.Message });
            }
        }

        /// <summary>
        /// Only an exactly empty path is rejected here. A null path reaches saveSessionLogToFile,
        /// where the first write throws and the catch returns the error object.
        /// </summary>
        public static object SaveAdvancedSessionLog(string path, Global Global ,string userDir,  string description = null)
        {
            if (path == "")
            {
                return new
                {
                    success = false,
                    error = "You did not select a path."
                };
            }            
            return saveSessionLogToFile(path, Global,userDir, description);
        }

        /// <summary>
        /// Builds the file in this order: a normal-section header that overwrites any existing
        /// file, each in-memory entry's text, an advanced-section header, and finally a JSON object
        /// wrapping the advanced API log. If the API log is empty the method returns failure, but
        /// the file already holds both headers and the normal section. A missing API log file
        /// throws, and its message is returned.
        /// </summary>
        static object saveSessionLogToFile(string filepath, Global Global, string userDir, string description = null)
        {
            object ret;

            try
            {
			
                string outputStrings = filepath;
                // The format places a line break, a space, a second line break and a space before
                // the heading text, and a line break after it.
                System.IO.File.WriteAllText(outputStrings, string.Format("{0} {0} -----Normal Logging Section---- - {0}", Environment.NewLine));
                foreach (Models.Log logmsg in Global.logMsg)
                {
                    System.IO.File.AppendAllText(filepath, logmsg.logTxt + " "+ Environment.NewLine);
                }
				
				string outputApiStrings = filepath;
                System.IO.File.AppendAllText(outputApiStrings, string.Format("{0} {0} -----Advanced Logging Section---- - {0}", Environment.NewLine));

                string apiLog = System.IO.File.ReadAllText(Global.AdvSessionLogFilePath(userDir));
                if (apiLog.Length == 0)
                {
                    return new
                    {
                        success = false,
                        error = "No API Service was logged. No advanced session log is saved."                    };
                }
                // Trailing whitespace is removed first so the last character checked can be the
                // comma. TrimEnd with that character strips every trailing comma; for example
                // "{\"a\":1},\r\n" becomes "{\"a\":1}".
                apiLog = apiLog.TrimEnd();
                //remove the last comma
                string trimmedApiLog = apiLog[apiLog.Length - 1] == ',' ? apiLog.TrimEnd(apiLog[apiLog.Length - 1]) : apiLog;

                // Wraps the entries in an object with the keys "created at", "dalvovik version"
                // and "apiServices", e.g. "apiServices": [{"a":1}].
                string logContent = $"{{\"created at\": \"{DateTime.Now.ToString("yyyy/MM/dd HH:mm")}\"," +
                                    $"\"dalvovik version\": \"{Global.ReleaseVersion}\"," +
                                    $"\"apiServices\": [{trimmedApiLog}]" +
                                    $"}}";

                //formatting
                try
                {
                    // The text is re-serialized with indentation only if it parses; on a parse
                    // error the unindented text is written as it is.
                    JObject parsedJson = JObject.Parse(logContent);
                    logContent = JsonConvert.SerializeObject(parsedJson, Formatting.Indented);
                }
                catch { }
			
                System.IO.File.AppendAllText(filepath, logContent); 
                ret = new
                {
                    success = true,
                    filename = System.IO.Path.GetFileName(filepath),
                    path = filepath,
                    description = description
                };
            }
            catch (Exception e)
            {
                ret = new
                {
                    success = false,
                    error = e.Message
                };
            }
            return ret;
        }
        /// <summary>
        /// OpenLogFile runs first, so rotation happens before the startup lines are written. Those
        /// lines are logged whether or not it returned true, and still reach the list and file only
        /// when SaveLog is set. An exception while gathering system information is logged rather
        /// than thrown.
        /// </summary>
        public static void InitiateLogging(Global Global)
        {
            try
            {
                OpenLogFile(Global);
                SystemInfo systemInfo = SystemInfoHelper.GetSystemInfo();
                Log("Quality Indicators Version " + systemInfo.ReleaseVersionLabel, Global);
                Log("Release Date: (" +systemInfo.ReleaseDate + ")",Global);
                Log("\n\nStarting program at " + systemInfo.StartTime, Global);
                Log("OSVersion: " + systemInfo.OSVersion, Global);
                Log("Number of Processors: " + systemInfo.ProcessorCount, Global);
                Log(String.Format("Total System Memory {0}", systemInfo.TotalMemory), Global);
                Log(String.Format("Available Memory: {0}", systemInfo.AvailableMemory), Global);
                Log("Windows User: " + systemInfo.DomainUserName, Global);
                Log(String.Format("Permission: {0}", (systemInfo.IsAdmin ? "Running as Administrator" : "Not Running as Administrator")), Global);
            }
            catch (Exception e)
            {
                Log("An error occurred while initiating the logging process.", Global);
                ShowError(e.Message,Global);
            }
        }
    }
}
