using DalvoVik.Models;
using Newtonsoft.Json;
using System;
using System.IO;

namespace DalvoVik.Business.FileImportProcess
{
    /// <summary>
    /// Stores the chosen .qim mapping file in the session's file options and makes it the current
    /// mapping for the import.
    /// </summary>
    public class SelectFileOptions
    {
        private readonly TelemetryLogger _telemetryLogger;
        public SelectFileOptions(TelemetryLogger logger)
        {
            _telemetryLogger = logger;
        }
        /// <summary>
        /// Failures come back as an Error result with a message. An exception is logged and ends
        /// in an Error result with its message.
        /// </summary>
        public object SelectMappingFile(string filePath, SessionConfig _sessionConfig, Global Global)
        {
            try
            {
                // Options are kept per upload data type, so inpatient and emergency settings do
                // not overwrite each other.
                var configOptions = _sessionConfig.GetConfigValue($"FileOptions{Global.FileUploadDataType}");
                Options options = new Options();
                if (configOptions != null)
                    options = JsonConvert.DeserializeObject<Options>(configOptions);

                // The extension check runs only for a non-empty path. An empty path is then
                // rejected by ValidFile.
                if(filePath.Length > 0)
                if (!IsFileTypeValid(filePath))
                    return new QIBase(EResultCode.Error, "File not a .qim file.");

                if (!ValidFile(filePath))
                    return new QIBase(EResultCode.Error, "Please select a valid file.");


                Mapping aMapping = new Mapping(filePath, Global);
                if (!aMapping.IsValid)
                    return new QIBase(EResultCode.Error, "Please select a valid file.");

                // If the mapping changes the file type, change the options correspondingly
                // but only if the original format (in Options) is the same as the FileType in effect now.
                if (Mapping.GetFileType(_sessionConfig.GetConfigValue("InputFile")) == aMapping.FileType)
                {
                    switch (aMapping.FileType)
                    {
                        case FileType.CommaSeparatedText:  // Use UI Text File options to handle mapping file options
                            options.ValuesAreEnclosedInQuotes = aMapping.quoteDelimitedStrings;
                            options.FirstRowContainsNames = aMapping.firstRowIsColumnHeadings;
                            break;
                        default:            // Excel and Access have their own way of assigning name based upon position in spreadsheet.
                            break;
                    }
                }
                // The current mapping is set before the options are saved. Readers later take
                // quoting and header settings from it.
                Global.CurrentMapping = aMapping;
                options.UseMappingFile = true;
                options.UnknownFormatOption = false;
                options.MappingFilename = filePath;
                _sessionConfig.AddOrUpdateConfig($"FileOptions{Global.FileUploadDataType}", JsonConvert.SerializeObject(options, Formatting.Indented));
            }
            catch (Exception objEx)
            {
                Logger.ShowError(string.Empty, objEx,Global);
                _telemetryLogger.LogErrorTelemetry(objEx);
                return new QIBase(EResultCode.Error, objEx.Message);
            }
            return new QIBase(EResultCode.OK, "");
        }
        /// <summary>
        /// The extension check ignores case, so ".QIM" is accepted.
        /// </summary>
        public bool IsFileTypeValid(string fileName)
        {
            bool tmpFileType = false;
            FileInfo origFile = new FileInfo(fileName);
            string strExt = origFile.Extension.ToLower();
            if (strExt == ".qim")
            {
                tmpFileType = true;
            }
            return tmpFileType;
        }
        /// <summary>
        /// A path that is null, blank, ends in a backslash or does not exist is rejected.
        /// </summary>
        public bool ValidFile(string fn)
        {
            if (fn == null)
                return false;
            fn = fn.Trim();
            if (fn.Equals("") || fn.EndsWith("\\") || !File.Exists(fn))
                return false;
            return true;
        }
    }
}
