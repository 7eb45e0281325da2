/*
 * Builds a saved automation script from a set of user options. RunGenerate checks that the chosen
 * name stays inside the user's script folder and that no file of that name exists yet. It then
 * calls GenerateObject, which reads a JSON template of recorded API calls and walks its
 * "apiServices" array. GenerateObject drops the calls for report types the user did not pick and
 * writes the user's files, flags and output folder into the parameters of the calls it recognises.
 * The entries it keeps, plus the input, mapping and output paths it stores in fields, are handed
 * to an Automation object that RecordAPICalls.SaveToFile writes out.
 */
using DalvoVik.Utilities;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace DalvoVik.Business
{
    /// <summary>
    /// Fields are filled by the constructor and GenerateObject and then read by RunGenerate, so
    /// GenerateObject must run before the Automation object is built.
    /// </summary>
    public class GenerateAutomation
    {
        /// <summary>
        /// Maps a short key to the API URL it stands for. GenerateObject compares each template
        /// entry's "apiurl" to the values, case-insensitively, and switches on the key of the
        /// match. The values are all distinct, so an entry matches at most one key.
        /// </summary>
        private Dictionary<string, string> modifyDicionary;
        /// <summary>
        /// Provider-level report API URLs, kept alongside the area list below.
        /// </summary>
        private List<string> providerApis;
        private List<string> areaApis;
        /// <summary>
        /// Template entries kept by GenerateObject, in template order, later passed to the
        /// Automation constructor.
        /// </summary>
        private List<object> apiServices = new List<object>();
        /// <summary>
        /// These three paths start empty and are set from the options by GenerateObject, then
        /// passed to the Automation constructor.
        /// </summary>
        private string inputFile = "";
        private string mappingFile = "";
        private string outputFolder = "";
        public GenerateAutomation()
        {
            modifyDicionary = new Dictionary<string,string>();
            modifyDicionary.Add("UploadSelectedFileAutomation", "API/FileUploadService/UploadSelectedFileAutomation");
            modifyDicionary.Add("SelectFile", "API/SelectInputFileService/SelectFile");
            modifyDicionary.Add("MappingFile", "API/SelectFileOptionsService/SelectMappingFile");
            modifyDicionary.Add("SetOptions", "API/SelectFileOptionsService/SetOptions");
            modifyDicionary.Add("SetGeneratorOptions", "API/GenerateIndicatorsService/SetGeneratorOptions");
            modifyDicionary.Add("SetSelectedModule", "API/GenerateIndicatorsService/SetSelectedModule");
            modifyDicionary.Add("ProviderIndicator", "API/ProviderLevelReportService/SetSelectedIndicators");
            modifyDicionary.Add("ProviderSetOptions", "API/ProviderLevelReportService/SetOptions");
            modifyDicionary.Add("ExportProvider", "API/ProviderLevelReportService/ExportReport");
            modifyDicionary.Add("ExportCompositeProvider", "API/ProviderLevelReportService/ExportCompositeReport");
            modifyDicionary.Add("AreaIndicator", "API/AreaLevelReportService/SetSelectedIndicators");
            modifyDicionary.Add("ExportArea", "API/AreaLevelReportService/ExportReport");
            modifyDicionary.Add("ExportRawData", "API/ExportFuncServices/ExportDataReact");
            modifyDicionary.Add("ExportAllPatient", "API/PatientLevelReportService/ExportAllPatientReportsReact");
            modifyDicionary.Add("StartGeneration", "API/GenerateIndicatorsService/StartGeneration");
            modifyDicionary.Add("SaveMyExportList", "API/MyExportService/SaveMyExportList");
            modifyDicionary.Add("SaveLatestSavedFile", "API/SettingsService/SaveLatestSavedFile");
            modifyDicionary.Add("SaveSessionLog", "API/SessionLogService/SaveSessionLogReact");

            // Provider-level report endpoints; list order follows the Add calls.
            providerApis = new List<string>();
            providerApis.Add("API/ProviderLevelReportService/GetIndicators");
            providerApis.Add("API/ProviderLevelReportService/SetSelectedIndicators");
            providerApis.Add("API/ProviderLevelReportService/SetCompositeMeasures");
            providerApis.Add("API/ProviderLevelReportService/SetSelectedStratifiers");
            providerApis.Add("API/ProviderLevelReportService/SetSelectedHospitals");
            providerApis.Add("API/ProviderLevelReportService/GetQuarters");
            providerApis.Add("API/ProviderLevelReportService/SelectAllQuarters");
            providerApis.Add("API/ProviderLevelReportService/SetOptions");
            providerApis.Add("API/ProviderLevelReportService/StartGeneration");
            providerApis.Add("API/ProviderLevelReportService/GetGenerationStatus");
            providerApis.Add("API/ProviderLevelReportService/ExportReport");
            providerApis.Add("API/ProviderLevelReportService/ShowFilterByHospital");
            providerApis.Add("API/ProviderLevelReportService/GetHospitalsFilterList");
            providerApis.Add("API/ProviderLevelReportService/GetIndicatorsFilterList");
            providerApis.Add("API/ProviderLevelReportService/IsCompositeAvailable");
            providerApis.Add("API/ProviderLevelReportService/ExportCompositeReport");
            providerApis.Add("API/ProviderLevelReportService/GetCompositeReport");
            providerApis.Add("API/ProviderLevelReportService/SetSelectedQuarters");

            // Area-level report endpoints.
            areaApis = new List<string>();
            areaApis.Add("API/AreaLevelReportService/SetSelectedIndicators");
            areaApis.Add("API/AreaLevelReportService/GetDenominators");
            areaApis.Add("API/AreaLevelReportService/GetRevisitStates");
            areaApis.Add("API/AreaLevelReportService/SetSelectedDenominator");
            areaApis.Add("API/AreaLevelReportService/SetSelectedStates");
            areaApis.Add("API/AreaLevelReportService/GetStratifiers");
            areaApis.Add("API/AreaLevelReportService/SetSelectedStratifiers");
            areaApis.Add("API/AreaLevelReportService/GetOptions");
            areaApis.Add("API/AreaLevelReportService/SetOptions");
            areaApis.Add("API/AreaLevelReportService/StartGeneration");
            areaApis.Add("API/AreaLevelReportService/GetGenerationStatus");
            areaApis.Add("API/AreaLevelReportService/ExportReport");
        }


        /// <summary>
        /// Returns either an anonymous object with status false and a message, or whatever
        /// RecordAPICalls.SaveToFile returns. The keys read from options include "fileTitle",
        /// "fileDescription" and the four module flags, plus every key GenerateObject reads; a
        /// missing key throws from the dictionary indexer.
        /// </summary>
        public object RunGenerate(Dictionary<string, object> options,string userDir)
        {
            // The script folder is created first so the later existence check and save have a
            // place to work in.
            if (!Directory.Exists(Global.AutoScriptFolderPath(userDir)))
                Directory.CreateDirectory(Global.AutoScriptFolderPath(userDir));
            // Remove surrounding spaces from the file name

            string fileTitle = (string)options["fileTitle"] + ".qualanix";

            // The check runs on the combined path so that a title holding separators or ".."
            // cannot place the script outside the user's script folder. Trim runs after ".qualanix" is
            // appended, so only leading spaces of the title are removed; trailing spaces before
            // the extension stay.
            string filePath = Path.Combine(Global.AutoScriptFolderPath(userDir), fileTitle.Trim());
            // A title such as "..\x" would resolve outside the script folder and is rejected here
            // before any file is touched.
            if (!IsInsideFolder(Global.AutoScriptFolderPath(userDir), filePath))
            {
                return new { status = false, message = "The name of automation script file is invalid! Please rename your script file name and try again." };
            }
            string description = (string)options["fileDescription"];
            // An existing script is never overwritten; the caller must pick a new name.
            if (File.Exists(filePath))
            {
                return new { status = false, message = "The name of automation script file is already exist! Please rename your script file name and try again." };
            }
            // Must run before the Automation is built, because it fills apiServices, inputFile,
            // mappingFile and outputFolder.
            this.GenerateObject(options);
            // The module type is "Inpatient" when any of the PSI, IQI, PDI or PQI flags is true,
            // and "Emergency" otherwise. A null flag counts as false here. The same test picks the
            // template in GenerateObject, so the two always agree.
            Automation automation = new Automation("basic", "System Generated", description, Global.ReleaseVersion, (options["SelectPSI"] != null && (bool)options["SelectPSI"] || (options["SelectIQI"] != null && (bool)options["SelectIQI"]) || (options["SelectPDI"] != null && (bool)options["SelectPDI"]) || (options["SelectPQI"] != null && (bool)options["SelectPQI"])) ? "Inpatient" : "Emergency", apiServices, inputFile, mappingFile, outputFolder);
            var rs = RecordAPICalls.SaveToFile(automation,filePath);
            return rs;
        }

        /// <summary>
        /// Resolves both paths to full form and tests whether the path starts with the folder.
        /// Ordinal comparison makes the test case-sensitive.
        /// </summary>
        private static bool IsInsideFolder(string folder, string path)
        {
            string baseFull = Path.GetFullPath(folder);
            // The trailing separator stops a sibling with a longer name from passing. For example,
            // "C:\scripts2\a" would otherwise match the folder "C:\scripts", but it fails against
            // "C:\scripts\".
            if (!baseFull.EndsWith(Path.DirectorySeparatorChar.ToString()))
                baseFull += Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(baseFull, StringComparison.Ordinal);
        }

        /// <summary>
        /// Reads the options, loads the template and adds its entries to apiServices, edited for
        /// this run. Unlike RunGenerate, the flags are cast here without a null check, so each flag
        /// key must hold a boolean.
        /// </summary>
        private void GenerateObject(Dictionary<string, object> options)
        {
            // The raw input path is kept both in the field and locally, because several API
            // parameters below need it.
            string _inputFile = (string)options["InputFile"];
            inputFile = _inputFile;
            string _fileName = "";
            // With an empty or blank input path the file name stays empty.
            if (!string.IsNullOrWhiteSpace(inputFile))
            {
                FileInfo fi = new FileInfo((string)options["InputFile"]);
                // FileInfo.Name already includes the extension.
                // For example, "data.csv" stays "data.csv".
                _fileName = fi.Name;
            }
            string _mappingFile = (string)options["MappingFile"];
            mappingFile = _mappingFile;
            // The key is spelled "paitentTypes" and must match the caller's spelling exactly.
            string _patientType = (string)options["paitentTypes"];
            bool _selectPSI = (bool)options["SelectPSI"];

            bool _appendFile = (bool)options["AppendFile"];
            bool _mdcFlag = (bool)options["mdcFlag"];
            bool _selectProvider = (bool)options["SelectProvider"];
            bool _selectComposite = (bool)options["selectComposite"];
            bool _selectArea = (bool)options["SelectArea"];
            bool _selectRawData = (bool)options["SelectRawData"];
            bool _selectPatient = (bool)options["SelectPatient"];
            string _selectedFolder = (string)options["SelectedFolder"];
            outputFolder = _selectedFolder;
            // Convert.ToInt32 accepts the numeric types a JSON deserialiser may produce, such as
            // long, as well as numeric strings.
            int _covidFlag = Convert.ToInt32(options["covidFlagIndex"]);
            int _prDayFlag = Convert.ToInt32(options["prdayFlagIndex"]);

            // The "automation.qualanix" template is used when any inpatient module is selected, and
            // "automation_pqe.qualanix" otherwise. Both are read from the folder of the executing
            // assembly.
            string filePath = (options["SelectPSI"] != null && (bool)options["SelectPSI"] || (options["SelectIQI"] != null && (bool)options["SelectIQI"]) || (options["SelectPDI"] != null && (bool)options["SelectPDI"]) || (options["SelectPQI"] != null && (bool)options["SelectPQI"])) ? Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "automation.qualanix") : Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "automation_pqe.qualanix");
            // A missing template file makes ReadAllText throw, and nothing is added to
            // apiServices.
            string jsonContent = File.ReadAllText(filePath);
            JObject jsonData = JObject.Parse(jsonContent);

            // The "apiServices" property name is matched case-insensitively.
            JArray entries = jsonData.GetValue("apiServices", StringComparison.OrdinalIgnoreCase).Value<JArray>();

            // Each entry is expected to be an object whose "apiurl", "apiparam", "apidescript",
            // "category" and "repeatCall" properties are read by exact, case-sensitive name. Any
            // of them may be absent, in which case its value is null.
            foreach (var entry in entries.Children())
            {
                var itemProperties = entry.Children<JProperty>();
                var item = itemProperties.FirstOrDefault(x => x.Name == "apiurl");
                var itemValue = item?.Value;
                var item2 = itemProperties.FirstOrDefault(x => x.Name == "apiparam");
                var itemValue2 = item2?.Value;

                // The parameters are edited through obj2 below. Entries with no "apiparam" object
                // leave obj2 null and are kept unedited.
                var obj2 = itemValue2?.Value<JObject>();
                var item3 = itemProperties.FirstOrDefault(x => x.Name == "apidescript");
                var itemValue3 = item3?.Value;

                var item4 = itemProperties.FirstOrDefault(x => x.Name == "category");
                var itemValue4 = item4?.Value?.Value<string>();

                var item5 = itemProperties.FirstOrDefault(x => x.Name == "repeatCall");
                var itemValue5 = item5?.Value;

                // Base export names shared by the export calls and the saved-path calls below, so
                // each recorded path names the file the export writes. With folder "C:\out", the
                // hospital report path is "C:\out\hospital_level_report_AutomationAddDate.csv".
                var providerFileName = "hospital_level_report_AutomationAddDate";
                var providerCompositeFileName = "hospital_composite_report_AutomationAddDate";
                var rawDataFileName = "qi_data_v2.0.0_AutomationAddDate";
                var patientFileName = "Multiple_patient_reports_AutomationAddDate";
                var areaFileName = "area_level_report_AutomationAddDate";

                // Entries without an "apiurl" skip all filtering and editing but are still added
                // at the end.
                if (itemValue != null)
                {
                    // Each `continue` drops an entry whose category, compared case-insensitively,
                    // belongs to a report type that was not selected. Entries with no category are
                    // never dropped. Composite entries have their own category and flag, so they
                    // can be dropped while plain provider entries stay.
                    if (!_selectPatient) {
                        if (itemValue4 != null && itemValue4.Equals("PatientLevelReport", StringComparison.OrdinalIgnoreCase))
                            continue;
                    }
                        
                    if (!_selectRawData)
                    {
                        if (itemValue4 != null && itemValue4.Equals("RawData", StringComparison.OrdinalIgnoreCase))
                            continue;
                    }

                    if (!_selectProvider) {
                        if (itemValue4 != null && itemValue4.Equals("ProviderLevelReport", StringComparison.OrdinalIgnoreCase))
                            continue;
                    }
                        
                    if (!_selectComposite)
                    {
                        if (itemValue4 != null && itemValue4.Equals("ProviderLevelReportComposite", StringComparison.OrdinalIgnoreCase))
                            continue;
                    }
                        
                    if (!_selectArea) {
                        if (itemValue4 != null && itemValue4.Equals("AreaLevelReport", StringComparison.OrdinalIgnoreCase))
                            continue;
                    }

                   
                    // The first dictionary value equal to the entry's URL decides which switch
                    // case runs.
                    foreach (KeyValuePair<string, string> value in modifyDicionary)
                    {
                        // Value<string>() reads "apiurl" as a string.
                        if (itemValue.Value<string>().Equals(value.Value, StringComparison.OrdinalIgnoreCase))
                        {
                            // A matching URL with no parameter object is accepted as is.
                            if (obj2 != null)
                            {
                                switch (value.Key)
                                {
                                    // The file selector is set to the literal "Automation" rather
                                    // than a path. The actual input path goes into the upload and
                                    // generation calls.
                                    case "SelectFile":
                                        obj2["selectFile"] = "Automation";
                                        obj2["appendFile"] = _appendFile;
                                        break;
                                    case "MappingFile":
                                        obj2["selectFile"] = _mappingFile;
                                        break;
                                    // The generation call receives the full input path, not just
                                    // the file name.
                                    case "StartGeneration":
                                        obj2["filename"] = _inputFile;
                                        break;                                   
                                    // The indicator filter runs only when provider reports are
                                    // selected. It is called with only PSI kept, so IQI, PDI, PQI
                                    // and NQI are stripped from the modules and their indicators
                                    // are deselected.
                                    case "ProviderIndicator":
                                        if(_selectProvider)
                                        {
                                            obj2 = UpdateIndicators(false, true, false, false, obj2);
                                        }
                                        break;
                                    // Requires an "Options" object inside the parameters; without
                                    // one, indexing into null throws.
                                    case "ProviderSetOptions":                                      
                                            obj2["Options"]["CovidFlag"] = _covidFlag;
                                            obj2["Options"]["PRDAYFlag"] = _prDayFlag;
                                            obj2["Options"]["MDCFlag"] = _mdcFlag;
                                        break;
                                    case "ExportProvider":
                                        obj2["name"] = providerFileName;
                                        obj2["automationExportPath"] = _selectedFolder;
                                        break;
                                    case "ExportCompositeProvider":
                                        obj2["name"] = providerCompositeFileName;
                                        obj2["automationExportPath"] = _selectedFolder;
                                        break;
                                    // The entry's "apidescript" text picks the export whose file
                                    // path is recorded, compared case-insensitively. A description
                                    // matching none of the listed texts leaves "filePath" as the
                                    // template had it, and a missing description throws.
                                    case "SaveMyExportList":
                                        if (itemValue3.Value<string>().Equals("Patient Level Report Export", StringComparison.OrdinalIgnoreCase))
                                            obj2["filePath"] = Path.Combine(_selectedFolder, "patientLevelReports.zip");
                                        else if (itemValue3.Value<string>().Equals("Hospital Level Report Export", StringComparison.OrdinalIgnoreCase))
                                            obj2["filePath"] = Path.Combine(_selectedFolder, providerFileName + ".csv");
                                        else if (itemValue3.Value<string>().Equals("Hospital Composite Report Export", StringComparison.OrdinalIgnoreCase))
                                            obj2["filePath"] = Path.Combine(_selectedFolder, providerCompositeFileName + ".csv");
                                        else if (itemValue3.Value<string>().Equals("Export Data Report", StringComparison.OrdinalIgnoreCase))
                                            obj2["filePath"] = Path.Combine(_selectedFolder, rawDataFileName + ".csv");
                                        else if (itemValue3.Value<string>().Equals("Patient Level Report - My Export", StringComparison.OrdinalIgnoreCase))
                                            obj2["filePath"] = Path.Combine(_selectedFolder, patientFileName + ".zip");
                                        else if (itemValue3.Value<string>().Equals("Area Level Report Export", StringComparison.OrdinalIgnoreCase))
                                            obj2["filePath"] = Path.Combine(_selectedFolder, areaFileName + ".csv");
                                        break;
                                    // Same pattern as above, but the path is written to "_path"
                                    // and the descriptions carry a "SaveLatestSavedFile" suffix.
                                    case "SaveLatestSavedFile":
                                        if (itemValue3.Value<string>().Equals("Hospital Level Report Export SaveLatestSavedFile", StringComparison.OrdinalIgnoreCase))
                                            obj2["_path"] = Path.Combine(_selectedFolder, providerFileName + ".csv");
                                        else if (itemValue3.Value<string>().Equals("Hospital Composite Report Export SaveLatestSavedFile", StringComparison.OrdinalIgnoreCase))
                                            obj2["_path"] = Path.Combine(_selectedFolder, providerCompositeFileName + ".csv");
                                        else if (itemValue3.Value<string>().Equals("Export Data Report SaveLatestSavedFile", StringComparison.OrdinalIgnoreCase))
                                            obj2["_path"] = Path.Combine(_selectedFolder, rawDataFileName + ".csv");
                                        else if (itemValue3.Value<string>().Equals("Patient Level Report - SaveLatestSavedFile", StringComparison.OrdinalIgnoreCase))
                                            obj2["_path"] = Path.Combine(_selectedFolder, patientFileName + ".zip");
                                        else if (itemValue3.Value<string>().Equals("Area Level Report Export SaveLatestSavedFile", StringComparison.OrdinalIgnoreCase))
                                            obj2["_path"] = Path.Combine(_selectedFolder, areaFileName + ".csv");
                                        break;
                                    case "ExportRawData":
                                        obj2["name"] = rawDataFileName;
                                        obj2["automationExportPath"] = _selectedFolder;
                                        break;
                                    case "ExportAllPatient":
                                        obj2["name"] = patientFileName;
                                        obj2["automationExportPath"] = _selectedFolder;
                                        obj2["type"] = _patientType;
                                        break;
                                    case "ExportArea":
                                        obj2["name"] = areaFileName;
                                        obj2["automationExportPath"] = _selectedFolder;
                                        break;
                                    // The upload call gets the full path, the append flag and the
                                    // bare file name computed above. The file name is empty when
                                    // no input path was given.
                                    case "UploadSelectedFileAutomation":
                                        obj2["AutomationInputFilePath"] = _inputFile;
                                        obj2["IsAppend"] = _appendFile;
                                        obj2["FileName"] = _fileName;
                                        break;
                                    case "SetGeneratorOptions":
                                        obj2["CovidFlag"] = _covidFlag;
                                        obj2["PRDAYFlag"] = _prDayFlag;
                                        obj2["MDCFlag"] = _mdcFlag;
                                        break;
                                    // Only the PSI flag is written; the other module flags are not
                                    // passed to this call.
                                    case "SetSelectedModule":
                                        obj2["PSIModuleSelected"] = _selectPSI;
                                        break;
                                    case "SaveSessionLog":
                                        obj2["automationExportPath"] = _selectedFolder;
                                        break;
                                }
                            }
                            // Stops at the first matching key, whether or not its parameters were
                            // edited.
                            break;
                        }
                    }
                }
              
              
                    // Reached by every entry that survived the category filters, edited or not, so
                    // apiServices keeps template order.
                    apiServices.Add(entry);
            }
        }


        /// <summary>
        /// Edits the "Modules" and "Indicators" arrays of the given parameters and returns the same
        /// object. Nothing happens when "Modules" is absent. NQI follows the PDI flag.
        /// </summary>
        private JObject UpdateIndicators(bool SelectIQI, bool SelectPSI, bool SelectPDI, bool SelectPQI, JObject _param)
        {
            if (_param["Modules"] != null)
            {
                // The block is skipped only when all four flags are true.
                if ((!SelectIQI || SelectPSI == false || SelectPDI == false) || SelectPQI == false)
                {
                    // remove dependent modules
                    JArray _modules = _param["Modules"].Value<JArray>();
                    // The loop walks backwards so that RemoveAt does not shift entries not yet
                    // visited. For example, ["IQI","PSI","PDI"] with only PSI kept loses index 2
                    // and then index 0, leaving ["PSI"].
                    for (int i = _modules.Count - 1; i >= 0; i--)
                    {
                        if (!SelectIQI && _modules[i].Value<string>() == "IQI")
                            _param["Modules"].Value<JArray>().RemoveAt(i);
                        else if (!SelectPSI && _modules[i].Value<string>() == "PSI")
                            _param["Modules"].Value<JArray>().RemoveAt(i);
                        else if (!SelectPQI && _modules[i].Value<string>() == "PQI")
                            _param["Modules"].Value<JArray>().RemoveAt(i);
                        else if (!SelectPDI && _modules[i].Value<string>() == "PDI")
                            _param["Modules"].Value<JArray>().RemoveAt(i);
                        else if (!SelectPDI && _modules[i].Value<string>() == "NQI")
                            _param["Modules"].Value<JArray>().RemoveAt(i);
                    }
                    // Indicators are kept but marked unselected rather than removed. Each
                    // indicator must be an object with a string "module" property.
                    if (_param["Indicators"] != null)
                    {
                        // remove indicator of dependent modules
                        JArray _indicators = _param["Indicators"].Value<JArray>();
                        foreach (JObject _indicator in _indicators)
                        {
                            if (!SelectIQI && _indicator["module"].Value<string>() == "IQI")
                                _indicator["selected"] = false;
                            if (!SelectPQI && _indicator["module"].Value<string>() == "PQI")
                                _indicator["selected"] = false;
                            if (!SelectPSI && _indicator["module"].Value<string>() == "PSI")
                                _indicator["selected"] = false;
                            if (!SelectPDI && _indicator["module"].Value<string>() == "PDI")
                                _indicator["selected"] = false;
                            if (!SelectPDI && _indicator["module"].Value<string>() == "NQI")
                                _indicator["selected"] = false;

                        }
                    }
                }
            }

            // The caller assigns the result back to its own variable.
            return _param;
        }
    }
}
