/*
 * Reads and writes the plain-text mapping file that says how input columns map to dataset columns
 * and how input values translate to numeric dataset codes. The filename constructor loads a
 * mapping through ReadMappingFromFile and sets IsValid. The session-config constructor builds one
 * from session settings, which SaveMapping writes in the same format the reader parses. The file
 * holds NAME = value settings, "input -> target" column lines and "column : value -> code"
 * crosswalk lines, with # starting a comment. After loading, callers check IsValidForFile and
 * apply the crosswalk to stage values with MergeValuesMapInWithDatabase.
 */
using System;
using System.Collections;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using DalvoVik.Models;
using Newtonsoft.Json;


namespace DalvoVik.Business
{
    public class Mapping
    {
        /// <summary>
        /// Holds one column line. By-position files fill inputColPosition and by-name files fill
        /// inputColumn; -1 or null marks the one not in use. A null targetColumn means the input
        /// column is not used.
        /// </summary>
        public class ColEntry
        {
            public string targetColumn;
            
            public int inputColPosition = -1;
            public String inputColumn = null;
        }

        /// <summary>
        /// Supplies the JSON settings that SaveMapping reads; only the session-config constructor
        /// sets it.
        /// </summary>
        SessionConfig _sessionConfig;

        /// <summary>
        /// Holds one crosswalk line. inputValue is null when the line left it blank, and
        /// targetValue is the code as text.
        /// </summary>
        public class ValEntry
        {
            public string targetColumn;
            public string inputValue;
            public string targetValue;
        }

        private readonly Global Global;

        
        /// <summary>
        /// Set only by the filename constructor, from the result of ReadMappingFromFile.
        /// </summary>
        public bool IsValid = false;

        public bool quoteDelimitedStrings = false;
        public string AccessTableName = null;
        public string ExcelSheetName = null;
        public bool Use3MGrouper = true;
        public string Filename = null;
        public FileType FileType;
        public MappingType MappingType = DalvoVik.Business.MappingType.ByName;
        /// <summary>
        /// IsValidForFile requires qimversion to equal this text exactly.
        /// </summary>
        public const string currentQIMVersion = "3.1";

        public List<ColEntry> cols;
        /// <summary>
        /// Holds ValEntry objects; MergeValuesMapInWithDatabase casts each element to ValEntry.
        /// </summary>
        public ArrayList vals;

        public string qimversion = null;



        /// <summary>
        /// Setting names as they appear left of '=', matched after the line's key is upper-cased.
        /// </summary>
        const String MAPPINGTYPEVAR = "MAPPINGTYPE";
        const String FILETYPEVAR = "FILETYPE";
        const String QIMVERSIONVAR = "QIMVERSION";
        const String COLUMNHEADINGSVAR = "COLUMNHEADINGS";
        const String EXCELSHEETVAR = "EXCELSHEET";
        const String ACCESSTABLEVAR = "ACCESSTABLE";
        const String QUOTEDSTRINGSVAR = "QUOTEDSTRINGS";
        const String GROUPERVAR = "GROUPER";
        const String BIRTHWEIGHTVAR = "BIRTHWEIGHT OPTION";

        /// <summary>
        /// Setting values, matched after upper-casing; SaveMapping also writes the FILETYPE and
        /// MAPPINGTYPE values back out.
        /// </summary>
        const String MAPPINGTYPEBYPOSITION = "BY POSITION";
        const String MAPPINGTYPEBYNAME = "BY NAME";
        const String FILETYPECSV = "CSV";
        const String FILETYPEEXECL = "EXCEL";
        const String FILETYPEACCESS = "MSACCESS";
        const String GROUPER3M = "INTERNAL 3M GROUPER";
        const String GROUPERFILE = "APRDRG FROM FILE";
        
        public bool firstRowIsColumnHeadings { get; set; }
        

        /// <summary>
        /// Leaves IsValid false and cols and vals null, so NumCols returns -1 for a mapping built
        /// this way.
        /// </summary>
        public Mapping(SessionConfig sessionConfig, Global global)
        {
            IsValid = false;
            _sessionConfig = sessionConfig;
            this.Global = global;
        }

        /// <summary>
        /// Global is assigned first because Logger.Log needs it. A missing file leaves IsValid
        /// false without logging an error.
        /// </summary>
        public Mapping(String filename, Global global)
        {
            this.Global = global;
            Logger.Log("    Reading mapping file " + filename, this.Global);
            this.Filename = filename;
            this.IsValid = false;
            if (!File.Exists(filename)) return;
            this.IsValid = ReadMappingFromFile();
        }

        /// <summary>
        /// Counts every column line, including those mapped to "Not Used"; -1 means no valid
        /// mapping was read.
        /// </summary>
        public int NumCols()
        {
            if (!this.IsValid) return -1;
            return this.cols.Count;
        }

        /// <summary>
        /// Returns true if any stage_columns heading contains ':'. Such a name could not be written
        /// as a by-name column line, because ReadMappingFromFile treats any left side containing
        /// ':' as a crosswalk entry. A SqlException is logged and reported as false.
        /// </summary>
        public bool ColumnsContainUnmappableCharacters(SqlConnection conn)
        {
            bool unmappableCharactersPresent = false;
            try
            {
                String sql = "select column_heading from stage_columns where column_heading like '%:%'";
                SqlCommand cmd = new SqlCommand(sql, conn);

                SqlDataReader reader = cmd.ExecuteReader();
                unmappableCharactersPresent = reader.Read();
                reader.Close();
            }
            catch (SqlException e)
            {

                Logger.ShowError("Checking columns", e, this.Global);
            }
            return unmappableCharactersPresent;
        }

        /// <summary>
        /// The suffix checks are case-sensitive, so "data.XLSX" is classed as comma-separated text.
        /// An empty name, or one ending in a backslash, is Error; any other name, with or without
        /// an extension, is text.
        /// </summary>
        public static FileType GetFileType(string filename)
        {
            if (filename is null || filename.Equals("") || filename.EndsWith("\\"))
            {
                return DalvoVik.Business.FileType.Error;
            }
            else if (filename.EndsWith(".xls") || filename.EndsWith(".xlsx"))
            {
                return DalvoVik.Business.FileType.Excel;
            }
            else if (filename.EndsWith(".mdb") || filename.EndsWith(".accdb"))
            {
                return DalvoVik.Business.FileType.MSAccess;
            }
            else
            {
                return DalvoVik.Business.FileType.CommaSeparatedText;
            }
        }

        /// <summary>
        /// By-position mappings are refused for MSAccess inputs without any log entry. Otherwise
        /// QIMVERSION must equal "3.1" exactly, so a missing version or "3.10" is rejected with an
        /// error.
        /// </summary>
        public bool IsValidForFile(string filename)
        {
            if (!this.IsValid) return false;
            FileType type = Mapping.GetFileType(filename);
            
            if (this.MappingType == MappingType.ByPosition && type == DalvoVik.Business.FileType.MSAccess) return false;
            if (qimversion != currentQIMVersion)
            {
                Logger.ShowError("Rejecting mapping file version " + qimversion + " is older than 3.1 in file " + this.Filename, this.Global);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Uses the FileType read from the mapping file, not the input file's name; text files have
        /// neither a table nor a sheet.
        /// </summary>
        public string GetInputFileTable()
        {
            if (this.FileType == DalvoVik.Business.FileType.MSAccess)
                return this.AccessTableName;
            else if (this.FileType == DalvoVik.Business.FileType.Excel)
                return this.ExcelSheetName;
            else
                return null;
        }

        /// <summary>
        /// Resets the per-file options before reading: column headings on, quoted strings off, text
        /// file type and by-position mapping. A file without MAPPINGTYPE is therefore read by
        /// position. Use3MGrouper is not reset here. Returns false when no column lines were read,
        /// so a crosswalk-only file is not a valid mapping.
        /// </summary>
        public bool ReadMappingFromFile()
        {
            this.firstRowIsColumnHeadings = true;
            this.quoteDelimitedStrings = false;
            this.AccessTableName = null;
            this.ExcelSheetName = null;
            this.FileType = DalvoVik.Business.FileType.CommaSeparatedText;
            this.MappingType = DalvoVik.Business.MappingType.ByPosition;

            using (System.IO.StreamReader reader = new System.IO.StreamReader(this.Filename))
            {
                this.vals = new ArrayList();
                this.cols = new List<ColEntry>();
                String str;

                while ((str = reader.ReadLine()) != null)
                {
                    // Everything after the first '#' is dropped, so a name or value cannot contain
                    // '#'.
                    if (str.IndexOf("#") > -1) str = str.Substring(0, str.IndexOf("#"));
                    str = str.Trim();
                    if (str.Equals("")) continue;

                    // Setting lines are recognised first, so a line containing '=' is never read
                    // as a column or crosswalk line.
                    if (str.IndexOf("=") > -1)
                    {
                        string var = str.Substring(0, str.IndexOf("=")).Trim().ToUpper();
                        string val = str.Substring(str.IndexOf("=") + 1).Trim();
                        switch (var)
                        {
                            case QIMVERSIONVAR:
                                this.qimversion = val;
                                break;
                            case FILETYPEVAR:
                                switch (val.ToUpper())
                                {
                                    case FILETYPEEXECL: this.FileType = DalvoVik.Business.FileType.Excel; break;
                                    case FILETYPEACCESS: this.FileType = DalvoVik.Business.FileType.MSAccess; break;
                                    case FILETYPECSV: this.FileType = DalvoVik.Business.FileType.CommaSeparatedText; break;
                                    default: Logger.ShowError("Unknown file type: " + val, this.Global); break;
                                }
                                break;
                            case COLUMNHEADINGSVAR:
                                this.firstRowIsColumnHeadings = val.ToUpper().Equals("Y");
                                break;
                            case QUOTEDSTRINGSVAR:
                                this.quoteDelimitedStrings = val.ToUpper().Equals("Y");
                                break;
                            case EXCELSHEETVAR:
                                this.ExcelSheetName = val;
                                break;
                            case ACCESSTABLEVAR:
                                this.AccessTableName = val;
                                break;
                            // Only "BY NAME" selects by-name matching; any other value means by
                            // position.
                            case MAPPINGTYPEVAR:
                                this.MappingType = val.ToUpper().Equals(MAPPINGTYPEBYNAME) ? MappingType.ByName : MappingType.ByPosition;
                                break;
                            case GROUPERVAR:
                                // Only the GROUPER3M text sets Use3MGrouper; any other value
                                // clears it.
                                this.Use3MGrouper = val.ToUpper().Equals(GROUPER3M);
                                break;
                            default:
                                Logger.ShowError("Unrecognized variable in mapping file ignored: " + str, this.Global);
                                break;
                        }
                        continue;
                    }

                    // Lines with neither '=' nor '->' are logged and skipped.
                    if (str.IndexOf("->") <= -1)
                    {
                        Logger.ShowError("Unrecognized line in mapping file ignored: " + str, this.Global);
                        continue;
                    }

                    String xs = str.Substring(0, str.IndexOf("->"));
                    String ys = str.Substring(str.IndexOf("->") + 2);

                    // A ':' on the left side makes this a crosswalk line. Example: "SEX : M -> 1"
                    // gives targetColumn "SEX", inputValue "M" and targetValue "1", while "SEX :
                    // -> 0" gives a null inputValue.
                    if (xs.IndexOf(":") > -1)
                    { // crosswalk table entry
                        ValEntry v = new ValEntry();
                        v.targetColumn = xs.Substring(0, xs.IndexOf(":")).Trim();
                        v.inputValue = xs.Substring(xs.IndexOf(":") + 1).Trim();
                        v.targetValue = ys.Trim();
                        if (v.inputValue.Equals("")) v.inputValue = null;
                        int target;
                        // Accepted codes are whole numbers from -1 to 255, plus 1099. Anything
                        // else, such as "-2" or "300", is logged and dropped.
                        if (!Int32.TryParse(v.targetValue, out target))
                            Logger.ShowError("Invalid mapping file crosswalk entry: " + v.inputValue + " -> " + v.targetValue + ". Target value must be a number.", this.Global);
                        else if (target < -1)
                            Logger.ShowError("Invalid mapping file crosswalk: " + v.inputValue + " -> " + v.targetValue + ". Target value must be -1 or higher.  Perhaps this is an old mapping file?", this.Global);
                        else if (target > 255 && target != 1099)
                            Logger.ShowError("Invalid mapping file crosswalk entry: " + v.inputValue + " -> " + v.targetValue + ". Target value cannot exceed 255.  Perhaps this is an old mapping file?", this.Global);
                        else
                            this.vals.Add(v);
                    }
                    else
                    { // field mapping table entry
                        ColEntry c = new ColEntry();
                        String s = xs.Trim();
                        
                        // Column lines are parsed with the MappingType in force at that point, so
                        // MAPPINGTYPE must come before them. Under the by-position default, a name
                        // such as "Age" fails to parse and its line is skipped.
                        if (this.MappingType == MappingType.ByName)
                            c.inputColumn = s;
                        else
                        {
                            try { c.inputColPosition = Int32.Parse(s); }
                            catch { Logger.ShowError("Error with mapping file; could not parse number: " + s, this.Global); continue; }
                        }

                        c.targetColumn = ys.Trim();
                        // "Not Used" is what SaveMapping writes for an unmapped column, so it
                        // reads back as a null target.
                        if (c.targetColumn.Equals("") || c.targetColumn.Equals("Not Used")) c.targetColumn = null;
                        this.cols.Add(c);
                    }
                }
                reader.Close();

            }
            if (this.cols.Count == 0)
            {
                Logger.ShowError("No columns in mapping file ", this.Global);
                return false;
            }
            return true;
        }

        public bool MatchColumnMappingWithColumnsInDatabase(SqlConnection conn)
        {
            return true;
        }

        /// <summary>
        /// Returns true when the lower-cased text is one of the four listed names followed by a
        /// number from 26 to 35. For example, "Procedure Code 30" is true and "procedure code 36"
        /// is false.
        /// </summary>
        private bool CheckOldMappingFile(string str)
        {
            string c1 = "diagnosis code ";
            string c2 = "procedure code ";
            string c3 = "present on admission ";
            string c4 = "days to procedure ";
            for (int i = 26; i < 36; i++)
            {
                if (str.ToLower() == (c1 + i) || str.ToLower() == (c2 + i) || str.ToLower() == (c3 + i) || str.ToLower() == (c4 + i))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// For each crosswalk entry, sets QiMappedId on every stage value with the same target
        /// column and value, using case-sensitive comparison where null matches null. If nothing
        /// matches and the target column is non-empty, a new StageValue with zero occurrences is
        /// appended. Example: entry SEX : M -&gt; 1 with two SEX/M stage values sets both to 1 and
        /// counts one match. Returns false when any entry's code failed to parse; those entries are
        /// skipped.
        /// </summary>
        public bool MergeValuesMapInWithDatabase(ref List<StageValue> stagevalues)
        {
            int dataset_value_id;
            Boolean valid = true;
            int matches = 0;
            int inserted = 0;

            string target_column = null;
            string input_value = null;

            // for each map in value
            foreach (Mapping.ValEntry val_entry in this.vals)
            {
                target_column = val_entry.targetColumn;

                if (val_entry.inputValue == null || val_entry.inputValue.Equals("")) input_value = null; 
                else input_value = val_entry.inputValue;

                // Codes kept by ReadMappingFromFile lie between -1 and 1099, well within the Int16
                // range.
                try { dataset_value_id = Convert.ToInt16(val_entry.targetValue); }
                catch (FormatException e)
                {
                    Logger.ShowError("Parsing target column \"" + val_entry.targetColumn + "\", Input: \"" + val_entry.inputValue + "\", value id \"" + val_entry.targetValue + "\"", e, this.Global);
                    valid = false;
                    continue;
                }
                
                // The second FindAll repeats the same search only to learn whether anything
                // matched.
                stagevalues.FindAll(x => x.TargetColumn == target_column && x.Value == input_value).ForEach(y => y.QiMappedId = dataset_value_id);
                if (stagevalues.FindAll(x => x.TargetColumn == target_column && x.Value == input_value).Count > 0)
                {
                    matches++;
                    continue;
                }

                // else insert
                if (string.IsNullOrEmpty(target_column) == false)
                {
                    inserted++;
                    stagevalues.Add(new StageValue { TargetColumn = target_column, Value = input_value, QiMappedId = dataset_value_id, NumberOfOccurences = 0 });
                }
               
            }
            Logger.Log($"The saved crosswalk matched {matches} values and inserted {inserted}", Global);



            return valid;
        }

        /// <summary>
        /// Rebuilds the mapping from the session settings "MapInputVarList" and "Crosswalk
        /// Histogram" and writes it to fn, overwriting any existing file, in the format
        /// ReadMappingFromFile parses. If either setting fails to deserialize, nothing is written.
        /// </summary>
        public void SaveMapping(string fn, Boolean byPosition)
        {
            string temp;


            List<DataMappingInputColumn> InputVariables = new List<DataMappingInputColumn>();
            List<StageValue> Crosswalks = new List<StageValue>();
            try {
                InputVariables =
                    JsonConvert.DeserializeObject<List<DataMappingInputColumn>>(
                        _sessionConfig.GetConfigValue("MapInputVarList"));
                Crosswalks = JsonConvert.DeserializeObject<List<StageValue>>(
                    _sessionConfig.GetConfigValue("Crosswalk Histogram"));
            }
            catch (Exception e)
            {
                Logger.ShowError("Error in map saving: " + e.Message, this.Global);
                return;
            }

            // Left sides are padded to 3 characters for column numbers, or 30 for names, so the
            // arrows line up.
            int colwidth = byPosition ? 3 : 30;
            StringWriter sw = new StringWriter();
            sw.WriteLine("# QUALITY INDICATORS VERSION " + DalvoVik.Global.ReleaseVersion);
            sw.WriteLine("# Date Exported: " + DateTime.Now.ToString());
            sw.WriteLine("# Quality Indicators Mapping file"); sw.WriteLine("#");
            sw.WriteLine("QIMVERSION = 3.1");
            // FILETYPE is taken from the input file's extension and written as one of the names
            // ReadMappingFromFile accepts: EXCEL, MSACCESS or CSV.
            string inputExt = Path.GetExtension(_sessionConfig.GetConfigValue("InputFile")).Replace(".", "").ToUpper();
            sw.WriteLine("FILETYPE = " + ((inputExt == "XLS" || inputExt == "XLSX") ? FILETYPEEXECL : (inputExt == "MDB" || inputExt == "ACCDB") ? FILETYPEACCESS : FILETYPECSV));

            // When no options exist for the current upload type, COLUMNHEADINGS and QUOTEDSTRINGS
            // are left out, and the reader falls back to Y and N.
            var t = _sessionConfig.GetConfigValue("FileOptions" + this.Global.FileUploadDataType);

            if (t != null)
            {
                var opttemp = JsonConvert.DeserializeObject<Options>(t);

                sw.Write("COLUMNHEADINGS = ");
                sw.WriteLine((opttemp.FirstRowContainsNames == true) ? "Y" : "N");
                sw.Write("QUOTEDSTRINGS = ");
                sw.WriteLine((opttemp.ValuesAreEnclosedInQuotes == true) ? "Y" : "N");
            }

            // MAPPINGTYPE is written before the column lines, which the reader requires.
            sw.Write("MAPPINGTYPE = "); sw.WriteLine((byPosition ? MAPPINGTYPEBYPOSITION : MAPPINGTYPEBYNAME));

            sw.WriteLine(""); sw.WriteLine("");
            sw.WriteLine("######################");
            sw.WriteLine("# Variable Mapping");
            sw.WriteLine("######################");

            sw.WriteLine(""); sw.WriteLine("# Input Column -> Dataset Column"); sw.WriteLine("");
            foreach (var x in InputVariables)
            {
                // An empty dataset variable is written as "Not Used", which the reader turns back
                // into a null target.
                temp = string.IsNullOrEmpty(x.QiVariableName) ? "Not Used" : x.QiVariableName;
                var colnum = x.ColumnNumber;
                var columnName = string.IsNullOrEmpty(x.ColumnName) ? string.Empty : x.ColumnName;
                String str = (byPosition ? colnum.ToString() : columnName);
                string comment = "";
                // Uses this object's firstRowIsColumnHeadings property, not the option just
                // written; the trailing '#' comment is stripped when the file is read back.
                // Example: column 3 mapped to AGE with heading "Age" writes "3  -> " then AGE
                // padded to 30 characters, then "  #  Age".
                if (byPosition && firstRowIsColumnHeadings) comment = "  #  " + columnName;
                sw.WriteLine(str.PadRight(colwidth, ' ') + " -> " + temp.PadRight(30, ' ') + comment);
            }

            sw.WriteLine(""); sw.WriteLine("");
            sw.WriteLine("######################");
            sw.WriteLine("# Crosswalk ");
            sw.WriteLine("######################");

            sw.WriteLine(""); sw.WriteLine("# Dataset column : Input Value -> Dataset Value");
            // Sorted by target column and then by code, so each column's values appear together.
            var x1 = Crosswalks
                .OrderBy(x => x.TargetColumn)
                .ThenBy(x => x.QiMappedId)
                .ToList();
            foreach (var x in x1)
            {
                string comment = "";
                string val;
                string targCol = x.TargetColumn;
                int mapid = x.QiMappedId;
                // An empty or null value is written as nothing after the colon and is read back as
                // null.
                if (string.IsNullOrEmpty(x.Value))
                {
                    val = "";
                }
                else
                {
                    val = x.Value;
                }

                var temp2 = targCol + " : " + val + " -> " + mapid;
                // The special codes -1, 0 and 1099 get an explanatory trailing comment, which the
                // reader ignores.
                switch (mapid)
                {
                    case -1:
                        comment += "# Exclude from dataset"; break;
                    case 0:
                        comment += "# Map to missing"; break;
                    case 1099:
                        comment += "# Retain Value"; break;
                }
                // Pads the entry to 30 characters before the comment.
                sw.WriteLine("{0,-30}{1}", temp2, comment);
            }





            try
            {
                using (StreamWriter outfile = new StreamWriter(fn, false))
                {
                    // Writing the StringWriter outputs all of its accumulated text followed by one
                    // more line break.
                    outfile.WriteLine(sw);
                    outfile.Close();
                }
            }
            catch (Exception e)
            {
                Logger.ShowError("Error in map saving: " + e.Message, this.Global);
                return;
            }
        }
    }
}
