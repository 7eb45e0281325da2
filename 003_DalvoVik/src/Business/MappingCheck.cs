/*
 * Reads a comma-separated mapping file whose rows pair a QI variable with an input variable name,
 * matches each row against the lookup variables for the current upload data type, and builds a
 * sorted list of check entries with module impacts and warnings. GetMappingCheckVariables must run
 * first: it fills VarsList and the four counters, which both save methods read to write either an
 * RTF summary of all variables or a CSV of recommended variables that have no input. getInfo runs
 * once per entry and records mapped diagnosis and procedure codes in two shared lists, so a
 * Present on Admission or Days to Procedure entry's status depends on entries handled before it.
 * Read errors are logged and rethrown as FileImportException, while the save methods return an
 * anonymous object with result and message instead of throwing.
 */
using System.Text;
using System.Text.RegularExpressions;
using DalvoVik.Database.Models;
using DalvoVik.Models;
using DalvoVik.Models.ReportModels;
using DalvoVik.Repositories;

namespace DalvoVik.Business
{
    public class MappingCheck
    {
        /// <summary>
        /// Stays null until GetMappingCheckVariables completes; both save methods refuse to write
        /// while it is null.
        /// </summary>
        private List<MapCheckVariable>? VarsList; // List of checked variables
        private SessionConfig _sessionConfig;

        private string? _filename; // Mapping file name
        /// <summary>
        /// Holds names such as "Present on Admission 2" for each mapped diagnosis, and
        /// _daystoprocedureList holds "Days to Procedure N" for each mapped procedure; both are
        /// recreated on every GetMappingCheckVariables call.
        /// </summary>
        private List<string>? _presentonadminList;
        private List<string>? _daystoprocedureList;
        /// <summary>
        /// InputVariables counts data rows in the map file, excluding the header, and
        /// MappedInputVariables counts rows whose QI variable matched a lookup and had a non-empty
        /// input. The two Unused counters count lookup variables left without a mapped row, so one
        /// variable can add to both.
        /// </summary>
        private int InputVariables = 0;
        private int MappedInputVariables = 0;
        private int UnusedRequiredQIVariables = 0;
        private int UnusedWarningQIVariables = 0;
        private DataTypeSettingRepository _dataTypeSettingRepository;
        private Global Global;
        private readonly TelemetryLogger _telemetryLogger;

        public MappingCheck(SessionConfig sessionConfig, Global global, DataTypeSettingRepository dataTypeSettingRepository, TelemetryLogger telemetryLogger)
        {
            _sessionConfig = sessionConfig;
            _dataTypeSettingRepository = dataTypeSettingRepository;
            Global = global;
            _telemetryLogger = telemetryLogger;
        }
        /// <summary>
        /// Reads the map file named by the "MapFile" config value, adds an entry for each mapped
        /// row, then adds one for each lookup variable that got no mapping, and returns the whole
        /// set ordered by dataset sort order.
        /// </summary>
        public MapCheck GetMappingCheckVariables()
        {
            List<MapCheckVariable> _checkVars = new List<MapCheckVariable>();
            _presentonadminList = new List<string>();
            _daystoprocedureList = new List<string>();
            // Counts data rows from 1 and keeps counting for unmatched lookup variables, so those
            // get positions after the last row; with a 5-row file the first unmatched variable
            // gets column 6.
            int input_column = 0;
            _filename = _sessionConfig.GetConfigValue("MapFile");

            try
            {
                if (!File.Exists(_filename))
                {
                    throw new FileImportProcess.FileImportException("The file: \"" + _filename + "\" does not exist.");
                }
                // Get lookup variables (all QI variables)
                List<LookupVariable> lookupVars = _dataTypeSettingRepository.GetLookupVariables(Global.FileUploadDataType, Global);
                using (var reader = new StreamReader(File.OpenRead(_filename)))
                {
                    // The header row is read here and skipped, so it is never counted or matched.
                    string? line = reader.ReadLine(); //this is header line

                    // added to get all input vars into list (iterate through file content from top)
                    InputVariables = 0;
                    MappedInputVariables = 0;
                    UnusedRequiredQIVariables = 0;
                    UnusedWarningQIVariables = 0;
                    while ((line = reader.ReadLine()) != null)
                    {
                        InputVariables++;
                        // Split is on plain commas with no quote handling; only the first two
                        // cells are used, and an empty cell becomes null.
                        var columns = line.Split(',');
                        var qi_variable = columns[0] == "" ? null : columns[0];
                        var input_variable = columns[1] == "" ? null : columns[1];
                        input_column++;

                        // find exact QI variable match
                        List<LookupVariable> matches = lookupVars.Where(item => item.QI_Variable == qi_variable).ToList();
                        var found = matches.Count > 0 ? matches[0] : null;

                        if (found != null && input_variable != null)
                        {
                            MappedInputVariables++;
                            _checkVars.Add(getInfo(found, input_variable, input_column));
                        }
                    }
                    reader.Close();
                }
                // Added to capture all vars that were not matched
                var list = lookupVars.Where(x => !_checkVars.Exists(y => y.qi_variable == x.QI_Variable)).ToList();
                foreach (var item in list)
                {
                    input_column++;
                    _checkVars.Add(getInfo(item, null, input_column));
                    // Is_Required and IS_Recommended are checked separately, so a variable flagged
                    // both ways raises both counters.
                    if (item.Is_Required) UnusedRequiredQIVariables++;
                    if (item.IS_Recommended) UnusedWarningQIVariables++;
                }

                // sort list
                VarsList = _checkVars.OrderBy(x => x.sort_order).ToList();
                MapCheck result = new MapCheck
                {
                    result = true,
                    resultData = VarsList
                };
                return result;
            }
            catch (IOException ex)
            {
                // IOException is logged and wrapped with a read-specific message; every other
                // exception falls to the general handler below.
                _telemetryLogger.LogErrorTelemetry(ex);
                throw new FileImportProcess.FileImportException("Error reading Mapped file.", ex);
            }
            catch (Exception ex)
            {
                _telemetryLogger.LogErrorTelemetry(ex);
                throw new FileImportProcess.FileImportException("Unexpected error reading Mapped.", ex);
            }
        }

        /// <summary>
        /// Builds one check entry for a lookup variable, with input_variable null when it is
        /// unmapped. It derives modules, impacts and warnings, then clears them for diagnosis,
        /// procedure, Present on Admission and Days to Procedure entries whose dependency is not
        /// mapped.
        /// </summary>
        private MapCheckVariable getInfo(LookupVariable crrvariable, string? input_variable, int input_column)
        {
            // getting column sort order data
            IEnumerable<DatasetColumn> columns = _dataTypeSettingRepository.GetDatasetColumns(Global.FileUploadDataType, _sessionConfig, Global);

            // Default warning settings
            string? indicatorLogicWarning = crrvariable.Comments == null || crrvariable.Comments == "" ? "No Warning." : crrvariable.Comments;
            if (!crrvariable.Indicator_Logic) indicatorLogicWarning = null;

            string? riskAdjustmentWarning = null;
            if (crrvariable.Risk_Adjustment) riskAdjustmentWarning = "This variable impacts Risk Adjustment for the corresponding indicators.";

            // Constructing modules and the corresponding telling the rule for including any specific module
            bool is_recommended = crrvariable.IS_Recommended;
            List<string>? modules = new List<string>() { };
            ModuleImpacts? module_impacts = new ModuleImpacts() { };

            // Each module field is a comma-separated list of indicators that is trimmed with
            // blanks dropped, so "PSI 03, PSI 09," becomes ["PSI 03","PSI 09"]. Modules are added
            // in the fixed order PQE, IQI, PDI, PQI, PSI.
            var PQE = crrvariable.PQE;
            if (PQE != null && PQE != "") { modules.Add("PQE"); module_impacts.PQE = PQE.Split(',').Select(x => x.Trim()).Where(x => !string.IsNullOrWhiteSpace(x)).ToList(); }
            var IQI = crrvariable.IQI;
            if (IQI != null && IQI != "") { modules.Add("IQI"); module_impacts.IQI = IQI.Split(',').Select(x => x.Trim()).Where(x => !string.IsNullOrWhiteSpace(x)).ToList(); }
            var PDI = crrvariable.PDI;
            if (PDI != null && PDI != "") { modules.Add("PDI"); module_impacts.PDI = PDI.Split(',').Select(x => x.Trim()).Where(x => !string.IsNullOrWhiteSpace(x)).ToList(); }
            var PQI = crrvariable.PQI;
            if (PQI != null && PQI != "") { modules.Add("PQI"); module_impacts.PQI = PQI.Split(',').Select(x => x.Trim()).Where(x => !string.IsNullOrWhiteSpace(x)).ToList(); }
            var PSI = crrvariable.PSI;
            if (PSI != null && PSI != "") { modules.Add("PSI"); module_impacts.PSI = PSI.Split(',').Select(x => x.Trim()).Where(x => !string.IsNullOrWhiteSpace(x)).ToList(); }

            // No module impact is stored as null rather than as empty collections, and the
            // no_module_impact check below relies on that.
            if (modules.Count == 0) { modules = null; module_impacts = null; }

            if (String.Equals(crrvariable.QI_Variable, "Principal Diagnosis", StringComparison.OrdinalIgnoreCase)
                || crrvariable.QI_Variable.IndexOf("Diagnosis Code") > -1)
            {
                // POA exists
                if (input_variable != null)
                {
                    // Takes the first run of digits in the name and falls back to 1, so "Diagnosis
                    // Code 12" records "Present on Admission 12" and "Principal Diagnosis" records
                    // "Present on Admission 1". The IndexOf tests are case-sensitive, unlike the
                    // Equals tests.
                    var number = Regex.Match(crrvariable.QI_Variable, @"\d+").Value;
                    int? diagnosis_number = number == null || number == "" ? 1 : Int32.Parse(number); // number is 1 if:  number == null || number == ""

                    var tmp = "Present on Admission " + diagnosis_number.ToString();
                    _presentonadminList.Add(tmp);
                }
            }
            else if (String.Equals(crrvariable.QI_Variable, "Principal Procedure", StringComparison.OrdinalIgnoreCase)
                || crrvariable.QI_Variable.IndexOf("Procedure Code") > -1)
            {
                // Days To Procedure exists
                if (input_variable != null)
                {
                    var number = Regex.Match(crrvariable.QI_Variable, @"\d+").Value;
                    int? procedure_number = number == "" || number == null ? 1 : Int32.Parse(number); // number is 1 if:  number == null || number == ""

                    var tmp = "Days to Procedure " + procedure_number.ToString();
                    _daystoprocedureList.Add(tmp);
                }
            }

            // Modify module impact and warnings of Present on Admission x
            if (crrvariable.QI_Variable.IndexOf("Present on Admission") > -1)
            {
                // This overrides the lookup's IS_Recommended flag either way: the entry is
                // recommended only if its diagnosis was recorded by an earlier getInfo call, and
                // otherwise its modules and warnings are cleared.
                is_recommended = _presentonadminList.Contains(crrvariable.QI_Variable);
                if (!is_recommended)
                {
                    modules = null;
                    module_impacts = null;
                    indicatorLogicWarning = null;
                    riskAdjustmentWarning = null;
                }
            }
            // Modify module impact and warnings of Days to Procedure x
            else if (crrvariable.QI_Variable.IndexOf("Days to Procedure") > -1)
            {
                is_recommended = _daystoprocedureList.Contains(crrvariable.QI_Variable);
                if (!is_recommended)
                {
                    modules = null;
                    module_impacts = null;
                    indicatorLogicWarning = null;
                    riskAdjustmentWarning = null;
                }
            }
            // Modify module impact and warnings of Principal Diagnosis xx and Principal Procedure xx
            if (String.Equals(crrvariable.QI_Variable, "Principal Diagnosis", StringComparison.OrdinalIgnoreCase)
                || crrvariable.QI_Variable.IndexOf("Diagnosis Code") > -1)
            {
                // POA not exists
                if (input_variable == null)
                {
                    // An unmapped diagnosis or procedure code loses its modules and warnings but
                    // keeps the is_recommended value taken from the lookup.
                    modules = null;
                    module_impacts = null;
                    indicatorLogicWarning = null;
                    riskAdjustmentWarning = null;
                }
            }
            else if (String.Equals(crrvariable.QI_Variable, "Principal Procedure", StringComparison.OrdinalIgnoreCase)
                || crrvariable.QI_Variable.IndexOf("Procedure Code") > -1)
            {
                // Days To Procedure not exists
                if (input_variable == null)
                {
                    modules = null;
                    module_impacts = null;
                    indicatorLogicWarning = null;
                    riskAdjustmentWarning = null;
                }
            }

            bool? no_module_impact = null;
            if (modules == null || modules.Count == 0)
            {
                // Stays null while modules remain; otherwise it is true for these identifier and
                // date variables, which get the "not used for QI analysis" text, and false for all
                // others, which get the "report stratification" text.
                no_module_impact = (new[] { "Key", "Patient ID", "APR-DRG Severity of Illness", "Birth Date", "Admission Date", "Discharge Date" }).Contains(crrvariable.QI_Variable);
            }

            // sort_order comes from the first dataset column whose TargetColumn equals the QI
            // variable name exactly.
            MapCheckVariable result = new MapCheckVariable
            {
                is_recommended = is_recommended,
                modules = modules,
                module_impacts = module_impacts,
                qi_variable = crrvariable.QI_Variable,
                input_variable = input_variable,
                input_column = input_column,
                sort_order = columns.FirstOrDefault(x => x.TargetColumn == crrvariable.QI_Variable).SortOrder,
                warnings = new Warnings
                {
                    indicator_logic = indicatorLogicWarning,
                    risk_adjustment = riskAdjustmentWarning,
                    no_modules_impacted = no_module_impact == null ? null : no_module_impact == true ? "None. Variable is not used for QI analysis." : "None. Variable only used for report stratification (grouping)."
                }
            };
            return result;
        }

        /// <summary>
        /// Writes an RTF report of every entry in VarsList to a rooted, non-empty path. Success and
        /// failure are both returned as an anonymous { result, message } object, and exceptions are
        /// logged rather than thrown.
        /// </summary>
        public object SaveMappingCheckAllVars(string fileName)
        {
            try
            {
                if (VarsList == null)
                {
                    return new { result = false, message = "No report is found." };
                }

                if (!fileName.Equals("") && Path.IsPathRooted(fileName))
                {
                    if (!File.Exists(fileName))
                    {
                        // A missing file is created empty first, and the WriteAllText call below
                        // then replaces its whole content.
                        using (var f = File.Create(fileName)) { }
                    }

                    StringBuilder file = new StringBuilder();
                    /// Add version, date and title
                    /// 
                    file.Append("{\\rtf1\\ansi\\ansicpg1252\\deff0\\deflang1033{\\fonttbl{\\f0\\fnil Microsoft Sans Serif;}{\\f1\\fnil\\fcharset0 Microsoft Sans Serif;}}\r\n{\\colortbl;\\red0\\green0\\blue0;\\red0\\green0\\blue128;\\red0\\green128\\blue0; }");

                    // Each header line opens a new paragraph with the same tab stops; the version
                    // and timestamp text come from Global.
                    file.Append(@"\viewkind4\uc1\pard\tx75\tx4500\cf1\f0\fs16 " + Global.AddSoftwareVersion(_sessionConfig.GetConfigValue("Current Data Version")) + "\\par");
                    file.Append(@"\viewkind4\uc1\pard\tx75\tx4500\cf1\f0\fs16 " + Global.AddDateTime() + "\\par");
                    file.Append(@"\viewkind4\uc1\pard\tx75\tx4500\cf1\b\f0\fs24 Summary of Variables\par");
                    file.Append(@"\par");
                    /// Add note part
                    /// 
                    file.Append(@"\cf2\b0\i\fs22This report summarizes the Data Mapping between the input file and the QI Dataset that you assigned on the previous screen.  Certain variables are required to continue with the data analysis.  See the Host User Guide for more detailed information.\par \par Values for Present on Admission (POA) will be automatically mapped as follows:\par");
                    file.Append(@"\i0\fs20      \f1\lquote Y\rquote  or \lquote W\rquote map to \lquote 1\rquote (Present);\tab\par      \lquote N\rquote , \lquote U\rquote ,  \lquote E\rquote , ,\lquote 1\rquote , \lquote 0\rquote  or blank value map to \lquote 0\rquote  (Not Present);\par");
                    file.AppendLine(" See the QUALANIX QI Software Documentation for details.\\par \\par");
                    /// Add count part
                    /// 
                    int UnusedInputVariables = InputVariables - MappedInputVariables;
                    // Unused input variables are derived as rows minus mapped rows, so 40 rows
                    // with 33 mapped gives 7. This includes rows with an empty input cell or an
                    // unknown QI name.
                    file.Append(@"\cf1\i0\fs20\tab Variables in Input File:\tab " + InputVariables.ToString() + "\\par");
                    file.Append(@"\tab Input Variables Mapped to QI Variables:\tab " + MappedInputVariables.ToString() + "\\par");
                    file.Append(@"\tab Unused Input Variables:\tab " + UnusedInputVariables.ToString() + "\\par");
                    file.Append(@"\tab Unmapped Required QI Variables:\tab " + UnusedRequiredQIVariables.ToString() + "\\par");
                    file.Append(@"\tab Unmapped QI Variable Warnings:\tab " + UnusedWarningQIVariables.ToString() + "\\par");
                    /// Add variables part
                    /// 
                    file.AppendLine(@"\pard\tx75\tx3300\tx5250\b\fs24\par Variables\par");
                    // The \tx stops set above line up the QI name and input columns for the list
                    // that follows.
                    file.Append(@"\fs20 QI Variable\tab Input Variable(column #)\par");
                    file.AppendLine(@"\b0");
                    /// QI variable list
                    /// 
                    foreach (var item in VarsList)
                    {
                        var var = item.qi_variable;
                        // Entries named "MS DRG" are left out of the listing only; they still
                        // count in the summary figures.
                        if (var == "MS DRG")
                        {
                            continue;
                        }

                        var variable = " ";
                        if (item.input_variable == null)
                        {
                            // Unmapped entries use color table index 3, which is green, while
                            // mapped entries use index 1, which is black.
                            variable = @"\cf3  " + item.qi_variable + @"\tab ";
                            variable += "No Input Variable";
                        }
                        else
                        {
                            variable = @"\cf1 " + item.qi_variable + @"\tab ";
                            variable += item.input_variable;
                            // Mapped lines get an extra leading tab and end with the 1-based row
                            // position, for example "Age\tab AGE(4)".
                            variable = @"\tab " + variable + "(" + item.input_column.ToString() + ")";
                        }

                        file.Append(@"\par ");
                        file.Append(variable);
                    }
                    // Closes the RTF group that was opened by the font table header.
                    file.Append(@"\par\cf0\f1\fs17\par}");
                    try
                    {
                        // Write failures are returned in the result object with the exception
                        // message rather than being rethrown.
                        File.WriteAllText(fileName, file.ToString());
                        return new { result = true, message = "" };
                    }
                    catch (Exception e)
                    {
                        _telemetryLogger.LogErrorTelemetry(e);
                        return new { result = false, message = e.Message };
                    }
                }
                else
                {
                    return new { result = false, message = "Please specify the file name/the directory which the mapping quick check report will be exported to." };
                }
            }
            catch (Exception e)
            {
                _telemetryLogger.LogErrorTelemetry(e);
                return new { result = false, message = e.Message };
            }

        }

        /// <summary>
        /// Checks that a report exists and that the path is rooted and non-empty, creating the file
        /// if it is missing, then delegates the CSV writing to RunSave.
        /// </summary>
        public object SaveMappingCheckRecommandVars(string fileName)
        {
            if (VarsList == null)
            {
                return new { result = false, message = "No report is found." };
            }

            try
            {
                if (!fileName.Equals("") && Path.IsPathRooted(fileName))
                {
                    if (!File.Exists(fileName))
                    {
                        using (var f = File.Create(fileName)) { }
                    }

                    return RunSave(fileName);
                }
                else
                {
                    return new { result = false, message = "Please specify the file name/the directory which the mapping quick check report will be exported to." };
                }
            }
            catch (Exception e)
            {
                _telemetryLogger.LogErrorTelemetry(e);
                return new { result = false, message = e.Message };
            }
        }

        /// <summary>
        /// Writes a comma-separated report listing only entries that are recommended but have no
        /// mapped input, placed after fixed title lines and a column header.
        /// </summary>
        private object RunSave(string fileName)
        {
            try
            {
                StringBuilder file = new StringBuilder();
                file.AppendLine($"QUALITY INDICATORS VERSION: {_sessionConfig.GetConfigValue("Current Data Version")}");
                // Uses local time in 12-hour format with an AM/PM marker.
                file.AppendLine($"Date Exported: {DateTime.Now.ToString("MM/dd/yyyy hh:mm:ss tt")}");
                file.AppendLine("Unmapped Variables Report");
                file.AppendLine("");
                // The embedded "\n" plus AppendLine's own newline leaves a blank line after this
                // title.
                file.AppendLine("Recommended Variables\n");
                file.AppendLine("");
                file.AppendLine("QI Variable,Modules Impacted,Indicator Logic");
                file.AppendLine("");

                foreach (var item in VarsList)
                {
                    var variable = item.qi_variable;
                    var modules = item.modules;
                    var impactedmodules_str = "";
                    if (modules != null)
                    {
                        // Modules are joined with commas and then wrapped in quotes so they stay
                        // one CSV field; ["PQI","PSI"] becomes "PQI,PSI", and null modules give an
                        // empty quoted field.
                        for (int i = 0; i < modules.Count; i++)
                        {
                            if (i == 0)
                            {
                                impactedmodules_str = modules[i];
                            }
                            else
                            {
                                impactedmodules_str = impactedmodules_str + "," + modules[i];
                            }
                        }
                    }
                    impactedmodules_str = "\"" + impactedmodules_str + "\"";
                    // Curly quotes are turned into doubled straight quotes inside a quoted field,
                    // and a null warning leaves the third field empty.
                    var logic = item.warnings.indicator_logic != null ? ("\"" + item.warnings.indicator_logic.Replace("“", "\"\"").Replace("”", "\"\"") + "\"") : "";
                    var line = variable + "," + impactedmodules_str + "," + logic;

                    // The line is built for every entry, but only entries that are recommended and
                    // unmapped are written.
                    if (item.is_recommended == true && item.input_variable == null)
                        file.AppendLine(line);
                }

                // Replaces the whole file content, including the empty file created by the caller.
                File.WriteAllText(fileName, file.ToString());

                return new { result = true, message = "" };
            }
            catch (Exception e)
            {
                _telemetryLogger.LogErrorTelemetry(e);
                return new { result = false, message = e.Message };
            }
        }
    }
}
