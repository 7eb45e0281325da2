/*
 * Holds shared state and helpers for per-row processing: a table of control variables, format
 * lookup tables and header renames, plus the routines that read each data row. Comparisons and the
 * Macro helpers resolve "&NAME." references through the control-variable table, which starts with
 * defaults and can be changed with SetControllerVar. AggregationCalculator and CountAreaNumerator
 * are called once per row and add counts into dictionaries the caller keeps between rows.
 * EvaluateVisitLinkOrder flags the first row of each group of sort-column values, so it needs rows
 * already sorted on those columns and one HashSet kept across all of them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection.Metadata.Ecma335;
using System.Transactions;
using MelleRa.RACalculation;

namespace MelleRa.Helpers
{
    public class Operators
    {
        /// <summary>
        /// Static and writable, so every instance shares one value.
        /// </summary>
        public static int MAXDIAGS = 35;

        /// <summary>
        /// Default control variables, keyed by the exact case-sensitive name without the "&amp;"
        /// and "." wrapper. SetControllerVar replaces or adds entries, and GetControlVar and
        /// Compare read them.
        /// </summary>
        private  Dictionary<string, string> ControllerVars = new Dictionary<string, string>()
        {
            {"TXTCOMP","0"},
            {"PRDAY","1"},
            {"NDX","35"},
            {"NPR","30"},
            {"MDC_PROVIDED","1"},
            {"Calibration_OE","1"},
            {"SITE_CNT","18"},
            {"NOSITE_CNT","7"},
            {"MALEVL", "0"},  // default value of MALEVL as 0
            {"POPYEAR", "2023"},
            {"StatesWithVisitlink", "AK,AR,CA,CO,FL,GA,HI,IA,IN,MA,MD,ME,MO,MS,NE,NY,OR,SC,SD,TN,UT,VT,WI,WY"},
            {"TYPELVLA", "0,4"},
            {"USE_SES", "0"},
        };

        /// <summary>
        /// Format name to a table of value-to-result entries, read by Macro.PutDefault. For formats
        /// listed in specialDicKey, the keys are two-item List&lt;string&gt; ranges rather than
        /// plain values.
        /// </summary>
        public Dictionary<string, Dictionary<object, string>> lookupDict = new Dictionary<string, Dictionary<object, string>>();

        public HashSet<string> lookupComorbVars = new HashSet<string>();

        /// <summary>
        /// Renames header columns, keyed by upper-case name; CustomSorter.GetHeaderColumns applies
        /// it after upper-casing each header.
        /// </summary>
        public Dictionary<string, string> MapInputHeaderColumn = new Dictionary<string, string>()
        {
            {"PSTCO2", "PSTCO"}
        };

        /// <summary>
        /// Accepts either a bare name or the "&amp;NAME." form. For example, "&amp;NDX." is cut to
        /// "NDX" and gives "35" with the defaults. An unknown name gives "". var must be non-empty,
        /// because its first character is read.
        /// </summary>
        public string GetControlVar(string var)
        {
            string resultFromControlVar = var;
            char[] varChars = var.ToCharArray();

            if (varChars[0] == '&' && varChars[varChars.Length-1] =='.')
            {
                string varName = var.Substring(1, varChars.Length - 2);
                resultFromControlVar= ControllerVars.ContainsKey(varName) ? ControllerVars[varName] : "";
            }
            else
            {
                resultFromControlVar = ControllerVars.ContainsKey(var) ? ControllerVars[var] : "";
            }
            
            return resultFromControlVar;
        }

        /// <summary>
        /// Inserts or overwrites, so a later value for the same key replaces the earlier one.
        /// </summary>
        public void SetControllerVar(string key, string value)
        {
            if (ControllerVars.ContainsKey(key))
            {
                ControllerVars[key] = value;
            }
            else
            {
                ControllerVars.Add(key, value);
            }
        }

        /// <summary>
        /// Aggregation calculator to extend aggregated dictinary ...
        /// </summary>
        /// <param name="Row"> data awth all eneery types</param>
       public Dictionary<string,object> AggregationCalculator(Dictionary<string, string> Row , Dictionary<string, object> aggregatedDict, List<string> TP, int currentRow)
        {
            // The first two letters of this module name, "PQ", become the prefix of every rate key
            // built in AggregationQuickReport.
            string module = "PQE";
            if (aggregatedDict.ContainsKey("QuickReport"))
            {
                // The running report is stored as object, so it is cast back through dynamic
                // before it is passed in. The same dictionary is updated and returned.
                aggregatedDict["QuickReport"] = AggregationQuickReport(Row, (dynamic)aggregatedDict["QuickReport"], TP, module) ;
            }
            else {
                aggregatedDict.Add("QuickReport", AggregationQuickReport(Row, new Dictionary<string, Dictionary<string, string>>(), TP, module));
            }

            return aggregatedDict;
        }
        public Dictionary<string, Dictionary<string, string>> AggregationQuickReport(Dictionary<string, string> Row, Dictionary<string, Dictionary<string, string>> QuickReport, List<string> TP, string module)
        {
            // Each condition name must be at least four characters long and must be a key in Row,
            // because Row[condition] is read without a check. For example, a condition "ABCD01"
            // with module "PQE" gives rateValue "01" and rateKey "PQ01".
            foreach (string condition in TP)
            {
                string rateValue = condition.Substring(4);
                string rateKey = module.Substring(0,2) + rateValue;
                // The entry is created on first sight, even for rows that are skipped later. Pop
                // comes from RADictionary.ARRYA3, or "" when the key is absent there.
                if (!QuickReport.ContainsKey(rateKey))
                {
                    QuickReport.Add(rateKey, new Dictionary<string, string>() { { "Num", "0" }, { "Pop", RADictionary.ARRYA3.ContainsKey(rateKey) ? RADictionary.ARRYA3[rateKey].ToString() : "" } });
                }

                // Values other than "1" and "0", such as blanks, leave the count unchanged. Only
                // "1" adds one to Num, which is kept as a string.
                if (Row[condition] != "1" && Row[condition] != "0")
                {
                    continue;
                }
                if (Row[condition] == "1")
                {
                    QuickReport[rateKey]["Num"] = Convert.ToString(int.Parse(QuickReport[rateKey]["Num"]) + 1);
                }
            }
            return QuickReport;
        }

        public (string hospst, string visitlink) GetVisitLink(Dictionary<string, string> Row)
        {
            // HOSPST must be present. A missing or null VISITLINK gives "".
            return (Row["HOSPST"], Row.TryGetValue("VISITLINK", out string visitlink) && visitlink != null ? visitlink : "");
        }

        /// <summary>
        /// Builds a running key from the sort-column values in order, such as "$A" and then "$A$B",
        /// and sets FIRST.&lt;column&gt; to "1" the first time that prefix appears and "0"
        /// afterwards. Columns absent from the row are skipped and add nothing to the key.
        /// </summary>
        public void EvaluateVisitLinkOrder(Dictionary<string, string> dict, List<string> sortColumns, HashSet<string> firstRecordDeterminer)
        {
            string value = string.Empty;
            string firstValueIdentifier = string.Empty;

            foreach (string key in sortColumns)
            {
                if (dict.ContainsKey(key))
                {
                    value = dict[key];
                    firstValueIdentifier = string.Format(firstValueIdentifier + "$" + value).Trim();
                }
                else
                {
                    continue;
                }

                if (!firstRecordDeterminer.Contains(firstValueIdentifier))
                {
                    dict["FIRST." + key] = "1";
                    firstRecordDeterminer.Add(firstValueIdentifier);
                }
                else
                {
                    dict["FIRST." + key] = "0";
                }
            }
        }



        public List<string> specialDicKey = new List<string>();

        internal void CountAreaNumerator(Dictionary<string, string> dict, Dictionary<string, Dictionary<string, double>> numeratorCount, string module)
        {
            int excludeOutput = 0;
            // Every EXCLUDE* value is parsed, and anything that does not parse counts as 0. With
            // no EXCLUDE* column the result is null, and nothing is counted for the row.
            var excludeCountPerHospital = dict.Keys.Count(x => x.StartsWith("EXCLUDE")) > 0 ? dict.Where(x => x.Key.StartsWith("EXCLUDE")).Select(x => int.TryParse(x.Value, out excludeOutput) ? excludeOutput : 0) : null;
            string residentValue = dict.ContainsKey("RESIDENT") ? dict["RESIDENT"] : "";
            string countyFipsValue = dict.ContainsKey("FIPSTCO") ? dict["FIPSTCO"] : "";
            string sexCategory = dict.ContainsKey("SEXCAT") ? dict["SEXCAT"] : "";
            string populationCategory = dict.ContainsKey("POPCAT") ? dict["POPCAT"] : "";


            // The row counts only when at least one EXCLUDE* value is 0.
            if (excludeCountPerHospital != null && excludeCountPerHospital.Min() == 0)
            {
               
                double numeratorOutput = 0;
                // Each TAQE* column becomes a number, with unparsable text counted as 0.
                var numeratorValueCount = dict.Keys.Count(x => x.StartsWith("TAQE")) > 0 ? dict.Where(x => x.Key.StartsWith("TAQE")).ToDictionary(x => x.Key, x => double.TryParse(x.Value, out numeratorOutput) ? numeratorOutput : 0) : null;



                #region New Calculation

                // Only rows with RESIDENT "1" and non-empty FIPSTCO, POPCAT and SEXCAT are
                // counted.
                if (!string.IsNullOrEmpty(residentValue) && residentValue == "1")
                {
                    if (!string.IsNullOrEmpty(countyFipsValue) && !string.IsNullOrEmpty(sexCategory) && !string.IsNullOrEmpty(populationCategory))
                    {
                        // One bucket per county, population category and sex, for example
                        // "01001,3,1".
                        var compositKey = $"{countyFipsValue},{populationCategory},{sexCategory}";
                        if (numeratorValueCount != null)
                        {
                            foreach (var keys in numeratorValueCount)
                            {
                                // Takes the last two characters of the column name, so with module
                                // "PQE" the column "TAQE05" is summed under "TAPQ05".
                                var parsedPopCatgoryKey = $"TA{module.Substring(0, 2)}{keys.Key.Substring(keys.Key.Length - 2)}";
                                if (!numeratorCount.ContainsKey(compositKey))
                                {
                                    Dictionary<string, double> resultsDict = new Dictionary<string, double>();
                                    resultsDict.Add(parsedPopCatgoryKey, keys.Value);

                                    numeratorCount.Add(compositKey, resultsDict);
                                }
                                else
                                {
                                    // Adds to the existing total, or starts it with this row's
                                    // value.
                                    if (numeratorCount[compositKey].ContainsKey(parsedPopCatgoryKey))
                                        numeratorCount[compositKey][parsedPopCatgoryKey] += keys.Value;
                                    else
                                        numeratorCount[compositKey][parsedPopCatgoryKey] = keys.Value;
                                }
                            }
                        }
                    }
                }
                #endregion
            }
        }

        /// <summary>
        /// Only the exact string "1" counts as true.
        /// </summary>
        public bool IsTrue(string value)
        {
            return value == "1";
        }

        public bool IsTrue(bool trueValue)
        {
            return trueValue;
        }

        /// <summary>
        /// Both values must parse with one of the listed invariant-culture formats, or the result
        /// is false. Only "ge" and "le" are handled, in any case; every other key gives false.
        /// </summary>
        public bool CompareDate(string leftValue, string rightValue, string key)
        {
            string[] dateFormats = { "MM.dd.yyyy", "MM-dd-yyyy", "MM/dd/yyyy", "M/d/yyyy", "MM/d/yyyy", "ddMMMyyyy" };
            CultureInfo culture = CultureInfo.InvariantCulture;

            if (DateTime.TryParseExact(leftValue, dateFormats, culture, DateTimeStyles.None, out DateTime leftDate)
                && DateTime.TryParseExact(rightValue, dateFormats, culture, DateTimeStyles.None, out DateTime rightDate))
            {
                int comparison = DateTime.Compare(leftDate, rightDate);
                switch (key.ToLower())
                {
                    case "ge":
                        return comparison >= 0;
                    case "le":
                        return comparison <= 0;
                    default:
                        return false;
                }
            }

            return false;
        }

        public bool Compare(string leftValue, string rightValue, string key)
        {
            // A value such as "'01/31/2020'd" marks a date literal. If either side has this form,
            // both sides have their quotes and "d" removed and are compared as dates.
            bool rightIsDate = !string.IsNullOrEmpty(rightValue) && rightValue.StartsWith("'") && rightValue.EndsWith("'d");
            bool leftIsDate = !string.IsNullOrEmpty(leftValue) && leftValue.StartsWith("'") && leftValue.EndsWith("'d");
            if (rightIsDate || leftIsDate)
            {
                return CompareDate(leftValue.Replace("'d", "").Replace("'", ""), rightValue.Replace("'d", "").Replace("'", ""), key);
            }

            string leftResolved = leftValue;
            string rightResolved = rightValue;

            // A "&NAME." operand is replaced by its control variable, or by "" when the name is
            // unknown.
            if (!string.IsNullOrEmpty(leftResolved) && leftValue.StartsWith("&") && leftValue.EndsWith("."))
            {
                string varName = leftValue.Substring(1, leftResolved.ToCharArray().Length - 2);
                leftResolved = ControllerVars.ContainsKey(varName) ? ControllerVars[varName] : "";
            }

            if (!string.IsNullOrEmpty(rightResolved) && rightValue.StartsWith("&") && rightValue.EndsWith("."))
            {
                string varName = rightValue.Substring(1, rightResolved.ToCharArray().Length - 2);
                rightResolved = ControllerVars.ContainsKey(varName) ? ControllerVars[varName] : "";
            }

            bool result = false;
            bool rightIsNumber = int.TryParse(rightResolved, out int rightNumber);
            bool leftIsNumber = int.TryParse(leftResolved, out int leftNumber);
            // A left side that is not an integer is compared as -1. For example, left "" with
            // right "0" and "lt" gives true.
            leftNumber = leftIsNumber ? leftNumber : -1;

            // With an integer right side, the left side is compared numerically, for example
            // "&NDX." "gt" "30" gives 35 > 30, which is true. Unknown keys leave the result false.
            if (rightIsNumber)
            {
                switch (key.ToLower())
                {
                    case "lt":
                        result = leftNumber < rightNumber;
                        break;
                    case "le":
                        result = leftNumber <= rightNumber;
                        break;
                    case "gt":
                        result = leftNumber > rightNumber;
                        break;
                    case "ge":
                        result = leftNumber >= rightNumber;
                        break;
                    case "eq":
                        result = leftNumber == rightNumber;
                        break;
                    case "ne":
                        result = leftNumber != rightNumber;
                        break;
                }
            }
            else if (rightResolved == "missing")
            {
                // With the right side "missing", "le" and "eq" test for an empty left side, "gt"
                // tests for an integer left side, and "ne" tests for a non-empty left side. Any
                // other right side that is not an integer gives false.
                switch (key.ToLower())
                {
                    case "le":
                    case "eq":
                        result = string.IsNullOrEmpty(leftResolved);
                        break;
                    case "gt":
                        result = leftIsNumber;
                        break;
                    case "ne":
                        result = !string.IsNullOrEmpty(leftResolved);
                        break;
                }
            }

            return result;
        }
    }
}
