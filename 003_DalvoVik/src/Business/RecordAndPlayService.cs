/*
 * Toggles recording of an automation script and of an advanced session log, each held as a
 * StreamWriter plus a flag on the shared Global instance. StopRecording closes the writer that
 * StartRecording opened, and StopAdvancedLog closes the one StartAdvancedLog opened. Each Stop
 * method returns the file path for the given user folder, or null when no folder is given.
 */
using System;
using System.Net.Mail;
using DalvoVik;
using DalvoVik.Business;
using DalvoVik.Business.Helper;
using Microsoft.Extensions.Options;
using Newtonsoft.Json.Linq;
using System.Dynamic;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System.IO;
using DalvoVik.Models;
using CsvHelper;
using Microsoft.AspNetCore.Http;
using System.Net.Mime;


namespace DalvoVik.Business
{
    public class RecordAndPlayService
    {
        private readonly Global Global;
        /// <summary>
        /// Every script starts with this LoadPage call with null parameters.
        /// AutomationScriptHasActions measures it to tell a header-only script from one with
        /// recorded actions.
        /// </summary>
        private const string LoadPageEntry = "{  \"apiurl\": \"API/LandingService/LoadPage\",\r\n" +
                                             "                                                \"apiparam\":null\r\n" +
                                             "                                            },";
        public RecordAndPlayService(Global global)
        {
            Global = global;
        }
        public bool StartRecording(string userDir)
        {
            Global.automationFile = new StreamWriter(Global.AutomationFilePath(userDir));
            Global.isRecording = true;
            Global.automationFile.WriteLine(LoadPageEntry);
            return true;
        }

        public string StopRecording(string userDir)
        {
            Global.isRecording = false;
            Global.automationFile.Close();
            if(userDir != null)
            return Global.AutomationFilePath(userDir);
            return null;
        }

        public bool GetRecordingStatus()
        {
            return Global.isRecording;
        }

        public bool AutomationScriptHasActions()
        {
            if (Global.automationFile == null || Global.automationFile.BaseStream == null)
                return false;

            // The LoadPage entry written at start is not counted as an action.
            var writer = Global.automationFile;
            // Flush pushes buffered text to the stream so its Length counts everything written so
            // far.
            writer.Flush();
            // Header bytes are the encoding's preamble, if any, plus the entry and one newline.
            // Any longer stream holds at least one recorded action.
            var headerLength = writer.Encoding.GetPreamble().Length + writer.Encoding.GetByteCount(LoadPageEntry + writer.NewLine);
            var isNotEmpty = writer.BaseStream.Length > headerLength;
            return isNotEmpty;
        }


        public bool StartAdvancedLog(string userDir)
        {
            Global.advLogFile = new StreamWriter(Global.AdvSessionLogFilePath(userDir));
            Global.isLogging = true;
            Logger.Log(String.Format("-----Start Advanced Logging at: {0}-----", DateTime.Now.ToString()), Global);
            return true;
        }

        public string StopAdvancedLog(string userDir)
        {
            Global.isLogging = false;
            Global.advLogFile.Close();
            Logger.Log("-----Stop Advanced Logging-----", Global);
            if (userDir != null)
            return Global.AdvSessionLogFilePath(userDir);
            return null;
        }

    }
    
    
}
