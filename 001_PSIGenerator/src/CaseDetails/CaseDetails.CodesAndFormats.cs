/*
 * Looks up indicator code lists and descriptions for case details, and validates and starts a
 * case-detail run. Lookups read CSV files from a Data folder beside the executing assembly:
 * {indicator}_Formats.csv for format rows, and Set_Name_Description.csv for set names, which are
 * cached in descriptionDic between calls. getMatchCodes splits a clause into fragments and, for
 * each fragment that names a tag, matches the discharge row's DX or PR values against a supplied
 * QIFormat list. ParseArgs checks the six parameters. Generate then loads the PSI format file into
 * fresh Operators and RADictionary objects, applies option flags as controller variables and runs
 * generate on a worker thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Threading;
using PSIGenerator.Helpers.Measure;
using DalvoVik.Generator.Common;
using DalvoVik.Generator.Infrastructure.Models;
using DalvoVik.Generator.Infrastructure.Models.Events;
using DalvoVik.Generator.Infrastructure.Models.Generator;
using PSIGenerator.Helpers;
using PSIGenerator.RACalculation;


namespace PSIGenerator.CaseDetails
{
    public partial class CaseDetails : GeneratorBase
    {
        private Dictionary<string, Dictionary<string, string>> allSetProcedures = new Dictionary<string, Dictionary<string, string>>();


        /// <summary>
        /// Maps each tag found in the clause to "code - description" strings, one for each DX or PR
        /// value of the row whose code is listed under that tag's format name. A tag with no
        /// matching code gets no key, so a null or empty clause, or one that names no tag, yields
        /// an empty dictionary.
        /// </summary>
        private Dictionary<string, List<string>> getMatchCodes(DischargeRowData dischargeRowData, string _clause, string[] tags, List<QIFormat> qIFormats)
        {
            var result = new Dictionary<string, List<string>>();
            // A clause with a single condition is one fragment. The clause is split on the whole
            // words AND and OR in any case, so a lower-case "and" splits too and words that
            // contain AND or OR stay whole.
            if (!string.IsNullOrEmpty(_clause))
            {
                var subClause = Regex.Split(_clause, @"\b(?:AND|OR)\b", RegexOptions.IgnoreCase).ToList().Select(c => c.Trim()).ToList();
                foreach (var subc in subClause)
                {
                    // Only the first tag in array order whose text occurs in the fragment is used,
                    // and Contains is case-sensitive. If one tag is contained in another, the one
                    // earlier in tags wins. A fragment that contains no tag is skipped.
                    var tag1 = tags.FirstOrDefault(t => subc.Contains(t));
                    if (!string.IsNullOrEmpty(tag1))
                    {
                        // Format names are compared with surrounding quotes trimmed and both sides
                        // upper-cased, so a quoted name "ABC" matches the tag abc.
                        var fmts = qIFormats.Where(w => w.Name.Trim('"').ToUpper() == tag1.ToUpper()).ToList();
                        var codes = new List<string>();
                        //diagnosis
                        if (subc.ToLower().Contains("diagnosis"))
                        {
                            //primary
                            if (subc.ToLower().Contains("primary"))
                            {
                                // Primary diagnosis is the one DX1 entry, matched ignoring case. A
                                // key such as DX10 is not equal to DX1, so it falls under
                                // secondary.
                                codes = dischargeRowData.Dict.Where(w => w.Key.Equals("DX1", StringComparison.OrdinalIgnoreCase)).Select(sel => sel.Value).ToList();
                                foreach (var code in codes)
                                {
                                    // The row's value must equal the quote-trimmed format code
                                    // exactly, with case and spacing kept. Only the first matching
                                    // format row supplies the text.
                                    var desc = fmts.Where(wr => wr.Code.Trim('"') == code).Select(sl => sl.Code.Trim('"') + " - " + sl.Description.Trim('"')).FirstOrDefault();
                                    if (!string.IsNullOrEmpty(desc))
                                    {
                                        if (!result.ContainsKey(tag1))
                                        {
                                            // The list is created on the first match. A code held
                                            // in several slots, or a tag repeated in a later
                                            // fragment, is added again, so a list can hold
                                            // duplicates.
                                            result.Add(tag1, new List<string>() { });
                                        }
                                        result[tag1].Add(desc);
                                    }
                                }
                            }
                            //secondary
                            else if (subc.ToLower().Contains("secondary"))
                            {
                                // With keys DX1, DX2, DX10 and DXPOA1, secondary keeps DX2 and
                                // DX10. The DX prefix test is case-sensitive, while the DX1 and
                                // DXPOA tests ignore case, so a key written as dx2 is not read.
                                codes = dischargeRowData.Dict.Where(w => w.Key.StartsWith("DX") && !w.Key.Equals("DX1", StringComparison.OrdinalIgnoreCase) && !w.Key.ToUpper().StartsWith("DXPOA")).Select(sel => sel.Value).ToList();
                                foreach (var code in codes)
                                {
                                    var desc = fmts.Where(wr => wr.Code.Trim('"') == code).Select(sl => sl.Code.Trim('"') + " - " + sl.Description.Trim('"')).FirstOrDefault();
                                    if (!string.IsNullOrEmpty(desc))
                                    {
                                        if (!result.ContainsKey(tag1))
                                        {
                                            result.Add(tag1, new List<string>() { });
                                        }
                                        result[tag1].Add(desc);
                                    }
                                }
                            }
                            else
                            {
                                // With neither primary nor secondary, every DX value except the
                                // DXPOA entries is checked, DX1 included.
                                codes = dischargeRowData.Dict.Where(w => w.Key.StartsWith("DX") && !w.Key.ToUpper().StartsWith("DXPOA")).Select(sel => sel.Value).ToList();
                                foreach (var code in codes)
                                {
                                    var desc = fmts.Where(wr => wr.Code.Trim('"') == code).Select(sl => sl.Code.Trim('"') + " - " + sl.Description.Trim('"')).FirstOrDefault();
                                    if (!string.IsNullOrEmpty(desc))
                                    {
                                        if (!result.ContainsKey(tag1))
                                        {
                                            result.Add(tag1, new List<string>() { });
                                        }
                                        result[tag1].Add(desc);
                                    }
                                }
                            }
                        }
                        //procedure
                        else if (subc.ToLower().Contains("procedure"))
                        {
                            //primary
                            if (subc.ToLower().Contains("primary"))
                            {
                                // Procedures follow the diagnosis rules: PR1 alone is primary,
                                // matched ignoring case.
                                codes = dischargeRowData.Dict.Where(w => w.Key.Equals("PR1", StringComparison.OrdinalIgnoreCase)).Select(sel => sel.Value).ToList();
                                foreach (var code in codes)
                                {
                                    var desc = fmts.Where(wr => wr.Code.Trim('"') == code).Select(sl => sl.Code.Trim('"') + " - " + sl.Description.Trim('"')).FirstOrDefault();
                                    if (!string.IsNullOrEmpty(desc))
                                    {
                                        if (!result.ContainsKey(tag1))
                                        {
                                            result.Add(tag1, new List<string>() { });
                                        }
                                        result[tag1].Add(desc);
                                    }
                                }
                            }
                            //secondary
                            else if (subc.ToLower().Contains("secondary"))
                            {
                                // With keys PR1, PR2 and PRDAY1, secondary keeps only PR2. PRDAY
                                // entries are excluded by prefix, ignoring case.
                                codes = dischargeRowData.Dict.Where(w => w.Key.StartsWith("PR") && !w.Key.Equals("PR1", StringComparison.OrdinalIgnoreCase) && !w.Key.ToUpper().StartsWith("PRDAY")).Select(sel => sel.Value).ToList();
                                foreach (var code in codes)
                                {
                                    var desc = fmts.Where(wr => wr.Code.Trim('"') == code).Select(sl => sl.Code.Trim('"') + " - " + sl.Description.Trim('"')).FirstOrDefault();
                                    if (!string.IsNullOrEmpty(desc))
                                    {
                                        if (!result.ContainsKey(tag1))
                                        {
                                            result.Add(tag1, new List<string>() { });
                                        }
                                        result[tag1].Add(desc);
                                    }
                                }
                            }
                            else
                            {
                                // All PR values except the PRDAY entries are checked, PR1
                                // included.
                                codes = dischargeRowData.Dict.Where(w => w.Key.StartsWith("PR") && !w.Key.ToUpper().StartsWith("PRDAY")).Select(sel => sel.Value).ToList();
                                foreach (var code in codes)
                                {
                                    var desc = fmts.Where(wr => wr.Code.Trim('"') == code).Select(sl => sl.Code.Trim('"') + " - " + sl.Description.Trim('"')).FirstOrDefault();
                                    if (!string.IsNullOrEmpty(desc))
                                    {
                                        if (!result.ContainsKey(tag1))
                                        {
                                            result.Add(tag1, new List<string>() { });
                                        }
                                        result[tag1].Add(desc);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Returns code-to-description pairs, with quotes stripped, for each row whose first column
        /// equals fmtName ignoring case and quotes.
        /// </summary>
        public Dictionary<string, string> getProcedureCodes(string fmtName, string indicator = "PSI")
        {
            var result = new Dictionary<string, string>();
            // The path is built from the executing assembly's folder, not the working directory.
            // If the file is absent, the StreamReader constructor throws FileNotFoundException.
            var formatFile = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), @"Data", $@"{indicator}_Formats.csv");
            var line = string.Empty;
            string fmt = null;
            string code = null;
            string desc = null;
            var data = new string[] { };
            using (var reader = new StreamReader(formatFile))
            {
                while ((line = reader.ReadLine()) != null)
                {
                    // Each line is split on every comma with no quote handling, so positions count
                    // raw pieces: 0 is the format name, 2 the code and 5 the description. A line
                    // with fewer than six pieces is skipped.
                    data = line.Split(',');
                    if (data.Count() > 5)
                    {
                        fmt = data[0];
                        code = data[2];
                        desc = data[5];
                        if (fmt.Trim().ToUpper() != null && code.Trim().ToUpper() != null && desc.Trim().ToUpper() != null)
                        {
                            if (fmt.Replace("\"", "").ToUpper().Equals(fmtName.ToUpper()))
                            {
                                // Add throws ArgumentException if the same code appears twice
                                // under this format name.
                                result.Add(code.Replace("\"", ""), desc.Replace("\"", ""));
                            }
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// The lookup is exact and case-sensitive, space included. "PSI 03" returns "Pressure Ulcer
        /// Rate", while "PSI03" or "psi 03" returns an empty string.
        /// </summary>
        public string GetIndicatorDesc(string Indicator)
        {
            var result = "";
            var dict = new Dictionary<string, string>();
            dict.Add("PSI 02", "Death Rate in Low-Mortality Diagnosis Related Groups (DRGs)");
            dict.Add("PSI 03", "Pressure Ulcer Rate");
            dict.Add("PSI 04", "Death Rate among Surgical Inpatients with Serious Treatable Complications");
            dict.Add("PSI 05", "Retained Surgical Item or Unretrieved Device Fragment Count");
            dict.Add("PSI 06", "Iatrogenic Pneumothorax Rate");
            dict.Add("PSI 07", "Central Venous Catheter-Related Blood Stream Infection Rate");
            dict.Add("PSI 08", "In Hospital Fall with Hip Fracture Rate");
            dict.Add("PSI 09", "Perioperative Hemorrhage or Hematoma Rate");
            dict.Add("PSI 10", "Postoperative Acute Kidney Injury Requiring Dialysis");
            dict.Add("PSI 11", "Postoperative Respiratory Failure Rate");
            dict.Add("PSI 12", "Perioperative Pulmonary Embolism or Deep Vein Thrombosis Rate");
            dict.Add("PSI 13", "Postoperative Sepsis Rate");
            dict.Add("PSI 14", "Postoperative Wound Dehiscence Rate");
            dict.Add("PSI 15", "Unrecognized Abdominopelvic Accidental Puncture or Laceration Rate");
            dict.Add("PSI 16", "Transfusion Reaction Count");
            dict.Add("PSI 17", "Birth Trauma Rate-Injury to Neonate");
            dict.Add("PSI 18", "Obstetric Trauma Rate-Vaginal Delivery With Instrument");
            dict.Add("PSI 19", "Obstetric Trauma Rate-Vaginal Delivery Without Instrument");
            if (dict.ContainsKey(Indicator))
            {
                return dict[Indicator];
            }
            return result;
        }
        /// <summary>
        /// A CSV parser is used here, so quoted fields that hold commas stay whole and positions
        /// are true columns. Each row with at least seven fields becomes a QIFormat built from
        /// columns 0, 1, 2, 4, 5 and 6; column 3 is not read. A header row that long is kept like
        /// any other row.
        /// </summary>
        public List<QIFormat> GetFormats(string indicator = "PSI")
        {
            var result = new List<QIFormat> { };

            var formatFile = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), @"Data", $@"{indicator}_Formats.csv");
            var data = new string[] { };
            using (var reader = new StreamReader(formatFile))
            using (var parser = new CsvHelper.CsvParser(reader))
            {
                // Quoted fields may hold commas; malformed quoting is tolerated instead of throwing.
                parser.Configuration.BadDataFound = null;
                while ((data = parser.Read()) != null)
                {
                    if (data.Count() > 6)
                    {
                        result.Add(new QIFormat(data[0].Replace("\"", ""), data[1].Replace("\"", ""), data[2].Replace("\"", ""), data[4].Replace("\"", ""), data[5].Replace("\"", ""), data[6].Replace("\"", "")));
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// Rows are split on raw commas, as in getProcedureCodes. The method returns the first
        /// column of the first row whose code matches ignoring case and quotes, with that column's
        /// own quotes kept, or an empty string if no row matches.
        /// </summary>
        public string GetSingleFormatByCode(string indicator, string code)
        {
            var result = new Dictionary<string, string>();

            var formatFile = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), @"Data", $@"{indicator}_Formats.csv");
            var line = string.Empty;
            string fmt = null;
            string _code = null;
            var data = new string[] { };
            using (var reader = new StreamReader(formatFile))
            {
                while ((line = reader.ReadLine()) != null)
                {
                    data = line.Split(',');
                    if (data.Count() > 5)
                    {
                        fmt = data[0];
                        _code = data[2];
                        if (fmt.Trim().ToUpper() != null && _code.Trim().ToUpper() != null)
                        {
                            if (_code.Replace("\"", "").ToUpper().Equals(code.ToUpper()))
                            {
                                return fmt;
                            }
                        }
                    }
                }
            }
            return "";
        }
        /// <summary>
        /// Same scan as GetSingleFormatByCode, but it returns column 5, the description, with its
        /// quotes kept, or an empty string when no code matches.
        /// </summary>
        public string GetSingleDescByCode(string indicator, string code)
        {
            var formatFile = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), @"Data", $@"{indicator}_Formats.csv");
            var line = string.Empty;
            string desc = null;
            string _code = null;
            var data = new string[] { };
            StreamReader reader = new StreamReader(formatFile);
            while ((line = reader.ReadLine()) != null)
            {
                data = line.Split(',');
                if (data.Count() > 5)
                {
                    desc = data[5];
                    _code = data[2];
                    if (desc.Trim().ToUpper() != null && _code.Trim().ToUpper() != null)
                    {
                        if (_code.Replace("\"", "").ToUpper().Equals(code.ToUpper()))
                        {
                            return desc;
                        }
                    }
                }
            }
            return "";
        }
        /// <summary>
        /// Looks up a set description from Data/Set_Name_Description.csv, cached in descriptionDic.
        /// A cache miss rereads the whole file each time, so a code that is absent from the file
        /// costs a full read on every call.
        /// </summary>
        public string GetDescription(string cd)
        {
            if (cd == "")
                return "";
            else
            {
                if (descriptionDic.Count == 0 || !descriptionDic.ContainsKey(cd.ToUpper()))
                {
                    var data = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Data", "Set_Name_Description.csv");
                    string line = null;
                    string name = null;
                    string desc = null;

                    using (var reader = new StreamReader(data))
                    using (var csv = new CsvHelper.CsvReader(reader))
                    {
                        // With MissingFieldFound cleared, a row without a second field does not
                        // raise an error while it is read.
                        csv.Configuration.MissingFieldFound = null;
                        while (csv.Read())
                        {
                            name = csv.GetField(0);
                            desc = csv.GetField(1);
                            // A name already cached keeps its first description. A reread after a
                            // miss therefore adds only new names, and a name listed twice in the
                            // file keeps the text from its first row.
                            if (!descriptionDic.ContainsKey(name))
                                descriptionDic.Add(name, desc);
                        }
                        if (descriptionDic.ContainsKey(cd.ToUpper()))
                            return descriptionDic[cd.ToUpper()];
                    }
                }
                else
                {
                    return descriptionDic[cd.ToUpper()];
                }
                // Reached only when the file has no entry for cd even after the reread.
                return "";
            }
        }
        /// <summary>
        /// Exactly six parameters are required, each present and valid.
        /// </summary>
        public override void ParseArgs(ref GenParams args)
        {
            // Exactly six entries, together with the six required keys below, leave no room for
            // any extra key.
            if (args.parameters.Count != 6)
                throw new ArgumentException("Error: Invalid number of arguments.");

            if (!args.parameters.ContainsKey("input")
                || !File.Exists(args.parameters["input"]))
                throw new ArgumentException("Error: Can not find the input file.");

            if (!args.parameters.ContainsKey("output")
                || !Directory.Exists(args.parameters["output"]))
                throw new ArgumentException("Error: Can not find the output folder.");

            // row only has to parse as an int. Zero and negative values pass, and the parsed value
            // is not kept; Generate parses it again.
            int row = 0;
            if (!args.parameters.ContainsKey("row")
                || !int.TryParse(args.parameters["row"], out row))
                throw new ArgumentException("Error: Invalid row number or row number not provided.");

            if (!args.parameters.ContainsKey("indicator")
                || string.IsNullOrEmpty(args.parameters["indicator"]))
                throw new ArgumentException("Error: A valid indicator not provided.");

            if (!args.parameters.ContainsKey("columns")
                || string.IsNullOrEmpty(args.parameters["columns"]))
                throw new ArgumentException("Error: Valid case detail columns not provided.");

            if (!args.parameters.ContainsKey("options")
               || string.IsNullOrEmpty(args.parameters["options"]))
                throw new ArgumentException("Error: Valid case detail columns not provided.");
        }

        public override async Task Generate(GenParams args, CancellationToken cancellationToken)
        {
            // Both lookup tables are emptied before format setup, so entries already in them do
            // not carry into this run.
            var operators = new Operators();
            operators.lookupDict.Clear();
            operators.specialDicKey.Clear();
            var raDictionary = new RADictionary();

            // A missing format file is reported through the event, and no case detail is written.
            if (!MeasureHelper.SetupFormatFile("PSI", ref operators, ref raDictionary, false, false))
            {
                this.OnErrorOccurred(new ErrorCallBackEvent { Message = "Error: Can not find the format file." });
                return;
            }

            // These reads assume ParseArgs has passed. A missing key throws KeyNotFoundException,
            // and a non-numeric row makes int.Parse throw FormatException.
            var input = args.parameters["input"];
            var output = args.parameters["output"];
            var row = int.Parse(args.parameters["row"]);
            var indicator = @args.parameters["indicator"];
            var caseDetailColumns = args.parameters["columns"];
            var flagsArg = args.parameters["options"];
            var flags = new Dictionary<string, string>();
            // options is a list of comma-separated key:value pairs. A piece without exactly one
            // colon, or with an empty side, is dropped, and both sides are trimmed. For "a:1, b
            // :2,c,d:" the result is {a:1, b:2}. A repeated key makes ToDictionary throw
            // ArgumentException.
            flags = flagsArg.Split(',').Where(o => (o.Split(':').Length == 2 && !string.IsNullOrEmpty(o.Split(':')[0].Trim()) && !string.IsNullOrEmpty(o.Split(':')[1].Trim()))).Select(o => o.Trim()).ToDictionary(o => o.Split(':')[0].Trim(), o => o.Split(':')[1].Trim());

            if (flags.Count > 0)
            {
                foreach (var flag in flags)
                {
                    // Every flag is set on operators before the worker starts.
                    operators.SetControllerVar(flag.Key, flag.Value);
                }
            }

            // The token is given only to Task.Run. It can stop the work from starting, but it is
            // not passed to generate once that is running.
            await Task.Run(() => generate(operators, raDictionary, input, output, row, indicator), cancellationToken);
        }

    }
}
