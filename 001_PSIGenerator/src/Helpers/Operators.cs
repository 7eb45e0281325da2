/*
 * Evaluates text-valued expressions over record fields and accumulates per-row report totals. The
 * operator methods (list, compare, compareDate, add, isTrue) take raw strings and return booleans
 * or numeric strings. Tokens written as "&NAME." in compare and GetControlVar are replaced by
 * values from the instance's ControllerVars table, which SetControllerVar can change between
 * calls. AggregationCalculator is called once per input row with the same aggregate dictionary. It
 * threads that row through four builders that create their section on first use and update it in
 * place afterwards. CalculateExpectedRateForQuickReport runs after all rows to derive each
 * measure's rate from the accumulated counts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;

namespace PSIGenerator.Helpers
{
    public class Operators
    {
        /// <summary>
        /// Per-instance table of control variables, resolved by compare and GetControlVar. Values
        /// are strings, so a control used as a number must parse as an int inside compare. Missing
        /// keys resolve to the empty string rather than throwing.
        /// </summary>
        Dictionary<string, string> ControllerVars = new Dictionary<string, string>()
        {
            {"TXTCOMP","0" },{"PRDAY","1" },
            {"NDX", "35"},
            {"NPR", "30" },{"MDC_PROVIDED","1"},{"Calibration_OE","1" },
            {"SITE_CNT","18" },{"NOSITE_CNT", "7"}
        };
        /// <summary>
        /// These static limits are separate from the NDX and NPR dictionary entries, so
        /// SetControllerVar does not change them.
        /// </summary>
        public static int MAXDIAGS = 35;
        public static int MAXPROCS = 30;

        public Dictionary<string, Dictionary<object, string>> lookupDict = new Dictionary<string, Dictionary<object, string>>();
        public HashSet<string> lookupComorbVars = new HashSet<string>();
        public List<string> specialDicKey = new List<string>();

        /// <summary>
        /// Tests whether left appears in a comma-separated list, with both sides trimmed. For
        /// example, left " B" against "A, B" gives true for "in" and false for "notin". Since Split
        /// on "" yields one empty item, "in" with an empty right matches only a blank left. Any key
        /// other than in or notin returns false.
        /// </summary>
        public bool list(string left, string right, string key)  
        {
            var rightList = right.Split(',').ToList();
            var result = false;
            switch (key.ToLower())
            {
                case "notin":
                    result = rightList.Count > 0 ? !rightList.Any(l => l.Trim() == left.Trim()) : !String.IsNullOrEmpty(left.Trim());
                    break;
                case "in":
                    result = rightList.Count > 0 ? rightList.Any(l => l.Trim() == left.Trim()) : String.IsNullOrEmpty(left.Trim());
                    break;
                default:
                    break;
            }
            return result;
        }

        public bool compare(string leftValue, string rightValue, string key)
        {
            // A side wrapped as '...'d marks a date literal, so both sides are stripped of the
            // quote marks and the trailing d and compared as dates. A null on the other side
            // throws at Replace.
            if ((!string.IsNullOrEmpty(rightValue) && rightValue.StartsWith("'") && rightValue.EndsWith("'d")) || (!string.IsNullOrEmpty(leftValue) && leftValue.StartsWith("'") && leftValue.EndsWith("'d")))
            {
                return this.compareDate(leftValue.Replace("'d", "").Replace("'", ""), rightValue.Replace("'d", "").Replace("'", ""), key);
            }
            else {
                var leftValueTemp = leftValue;
                var rightValueTemp = rightValue;

                // A "&NAME." token drops its first and last characters to form the lookup key, so
                // "&NDX." resolves to "35". An unknown name becomes "".
                if (!string.IsNullOrEmpty(leftValueTemp) && leftValue.StartsWith("&") && leftValue.EndsWith("."))
                {
                    var controlVarKey = leftValue.Substring(1, leftValueTemp.ToCharArray().Length - 2);
                    leftValueTemp = ControllerVars.ContainsKey(controlVarKey) ? ControllerVars[controlVarKey] : "";
                }

                if (!string.IsNullOrEmpty(rightValueTemp) && rightValue.StartsWith("&") && rightValue.EndsWith("."))
                {
                    var controlVarKey = rightValue.Substring(1, rightValueTemp.ToCharArray().Length - 2);
                    rightValueTemp = ControllerVars.ContainsKey(controlVarKey) ? ControllerVars[controlVarKey] : "";
                }

                var result = false;
                int vRight = 0;
                var isRigthInt = int.TryParse(rightValueTemp, out vRight);

                int vLeft = 0;

                var isLeftInt= int.TryParse(leftValueTemp, out vLeft);
                // A left side that is not an integer, including "" from an unknown control,
                // becomes -1. For example, left "" with "lt" against "0" is true, and with "ge"
                // against "0" it is false.
                vLeft = isLeftInt?vLeft:-1;

                if (isRigthInt)
                {
                    switch (key.ToLower())
                    {
                        case "lt":
                            result = vLeft < vRight;
                            break;
                        case "le":
                            result = vLeft <= vRight;
                            break;
                        case "gt":
                            result = vLeft > vRight;
                            break;
                        case "ge":
                            result = vLeft >= vRight;
                            break;
                        case "eq":
                            result = vLeft == vRight;
                            break;
                        case "ne":
                            result = vLeft != vRight;
                            break;
                        default:
                            break;
                    }
                }
                else if (rightValueTemp == "missing") {
                    switch (key.ToLower())
                    {
                        case "le":  
                        case "eq":
                            result = String.IsNullOrEmpty(leftValueTemp);
                            break;
                        case "gt":
                            result = isLeftInt;
                            break;
                        case "ne":
                            result = !String.IsNullOrEmpty(leftValueTemp);
                            break;
                        default:
                            result = false;
                            break;
                    }
                }
                    
                return result;
            }
        }

        /// <summary>
        /// Both strings must match one of the listed formats under the invariant culture; if either
        /// fails, the result is false. Only "ge" (left on or after right) and "le" (left on or
        /// before right) are answered, and any other key yields false.
        /// </summary>
        public bool compareDate(string leftValue, string rightValue, string key)
        {
            string[] formats = {"MM.dd.yyyy", "MM-dd-yyyy", "MM/dd/yyyy", "M/d/yyyy", "MM/d/yyyy","ddMMMyyyy"};

            CultureInfo provider = CultureInfo.InvariantCulture;

            DateTime ProcDate;
            DateTime DEATH_DATE;
            if (DateTime.TryParseExact(leftValue, formats, provider, DateTimeStyles.None, out ProcDate) && DateTime.TryParseExact(rightValue, formats, provider, DateTimeStyles.None, out DEATH_DATE))
            {
                // DateTime.Compare returns a negative, zero or positive value, so negating "< 0"
                // makes equal dates pass "ge", and negating "> 0" makes them pass "le".
                var diff = DateTime.Compare(ProcDate, DEATH_DATE);
                    switch (key.ToLower())
                    {
                        case "ge":
                            return !(diff < 0);

                        case "le":
                            return !(diff > 0);
                        default:
                            return false;
                    }
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Adds two integer strings. If only one side parses, that side is returned alone, so "4"
        /// plus "" gives "4". If neither side parses, the result is "-1".
        /// </summary>
        public string add(string leftValue, string rightValue)
        {
            int vl = 0;
            int vr = 0;
            if (int.TryParse(leftValue, out vl) && int.TryParse(rightValue, out vr))
            {
                return (vl + vr).ToString();
            }
            else if (int.TryParse(leftValue, out vl))
            {
                return vl.ToString();
            }
            else if (int.TryParse(rightValue, out vr))
            {
                return vr.ToString();
            }
            else
                return "-1";
        }

        /// <summary>
        /// Only the exact string "1" counts as true; "true", " 1" and "01" are all false.
        /// </summary>
        public bool isTrue(string value)
        {
            return (value == "1");
        }
        public bool isTrue(bool trueValue)
        {
            return trueValue;
        }

        /// <summary>
        /// Accepts either a "&amp;NAME." token or a bare NAME and returns the stored value, or ""
        /// if the name is unknown. An empty argument throws IndexOutOfRangeException at the
        /// first-character check.
        /// </summary>
        public string GetControlVar(string var){

            var varNameLocal = var;
            
            if (var.ToCharArray()[0] == '&' && var.ToCharArray().Last() == '.')
            {
                var controlVarKey = var.Substring(1, var.ToCharArray().Length - 2);
                varNameLocal = ControllerVars.ContainsKey(controlVarKey) ? ControllerVars[controlVarKey] : "";
            }
            else {
                varNameLocal = ControllerVars.ContainsKey(var) ? ControllerVars[var] : "";
            }
            return varNameLocal;
        }

        /// <summary>
        /// Inserts or overwrites a control. The change affects later compare and GetControlVar
        /// calls on this same instance only.
        /// </summary>
        public void SetControllerVar(string key, string value) { 
            if(ControllerVars.ContainsKey(key))
            {
                ControllerVars[key] = value;
            }
            else
                ControllerVars.Add(key, value);
        }

        /// <summary>
        /// Each section is created on the first row and passed back on later rows, so the caller
        /// must reuse the same aggregatedDict across all rows. The values are dynamic, so each
        /// builder receives the section's runtime dictionary type. The key "Stratifes" is spelled
        /// as shown, and readers must use that exact spelling.
        /// </summary>
        public Dictionary<string, dynamic> AggregationCalculator(Dictionary<string, string> Row, Dictionary<string, dynamic> aggregatedDict, List<string> TP, int currentRow, string pstco)
        {
            if (aggregatedDict.ContainsKey("QuickReport"))
            {
                aggregatedDict["QuickReport"] = this.AggregationQuickReport(Row, aggregatedDict["QuickReport"], TP);
            }
            else
                aggregatedDict.Add("QuickReport", this.AggregationQuickReport(Row, new Dictionary<string, Dictionary<string, string>>(), TP));

            if (aggregatedDict.ContainsKey("DateRange"))
            {
                aggregatedDict["DateRange"] = this.DateRangeDischarge(Row, aggregatedDict["DateRange"], currentRow);
            }
            else
                aggregatedDict.Add("DateRange", this.DateRangeDischarge(Row, new Dictionary<string, Dictionary<string, Dictionary<string, object>>>(), currentRow));

            if (aggregatedDict.ContainsKey("Hospital"))
            {
                aggregatedDict["Hospital"] = this.HospitalDischarge(Row, aggregatedDict["Hospital"], currentRow, pstco);
            }
            else
                aggregatedDict.Add("Hospital", this.HospitalDischarge(Row, new Dictionary<string, Dictionary<string, object>>(), currentRow, pstco));

            if (aggregatedDict.ContainsKey("Stratifes"))
            {
                aggregatedDict["Stratifes"] = this.StratifiesDischarge(Row, aggregatedDict["Stratifes"], currentRow);
            }
            else
                aggregatedDict.Add("Stratifes", this.StratifiesDischarge(Row, new Dictionary<string, List<string>>(), currentRow));

            return aggregatedDict;
        }

        /// <summary>
        /// Each TP entry is a column name whose first two characters are dropped to form the
        /// measure key. For example, "TPPS03" gives e01 "PS", tempName "03" and key "PS03". Names
        /// shorter than four characters throw in Substring, and Row must contain every TP column or
        /// the indexer throws.
        /// </summary>
        public Dictionary<string, Dictionary<string, string>> AggregationQuickReport(Dictionary<string, string> Row, Dictionary<string, Dictionary<string, string>> QuickReport, List<string> TP)
        {
            foreach (string tempTP in TP)
            {
                string e01 = tempTP.Substring(2, 2) ?? "";
                string tempName = tempTP.Substring(4, tempTP.Length - 4);
                string name = e01 + tempName;
                if (!QuickReport.ContainsKey(name))
                {
                    // A measure's entry is created even if the row's value is skipped, so every
                    // listed measure appears in the report. Pop is filled from RADictionary.ARRYP3
                    // when that key exists, otherwise it is left blank.
                    QuickReport.Add(name, new Dictionary<string, string>() { 
                      {"Num","0" },
                      {"Dem","0" },
                      {"Exp","" },
                      {"Pop",(PSIGenerator.RACalculation.RADictionary.ARRYP3.ContainsKey(e01 + tempName) ? PSIGenerator.RACalculation.RADictionary.ARRYP3[e01 + tempName].ToString() : "")},
                      {"EHAT","" }
                    });
                }

                // Only "1" and "0" count. A "1" adds to both Num and Dem, a "0" adds only to Dem,
                // and any other value, such as blank, leaves the counts unchanged.
                if (Row[tempTP] != "1" && Row[tempTP] != "0") continue;

                if (Row[tempTP] == "1")
                    QuickReport[name]["Num"] = Convert.ToString(int.Parse(QuickReport[name]["Num"]) + 1);
                if (Row[tempTP] == "0" || Row[tempTP] == "1")
                    QuickReport[name]["Dem"] = Convert.ToString(int.Parse(QuickReport[name]["Dem"]) + 1);

                // Measures ending in the listed suffixes get no EHAT sum; for every other measure,
                // the row's EHAT column named "EHAT"+key is added to the running total.
                if (!tempName.EndsWith("05") && !tempName.Trim().ToUpper().EndsWith("08_HIP_FX") && !tempName.Trim().ToUpper().EndsWith("08_OTHER_FX") && !tempName.Trim().ToUpper().EndsWith("14_NONOPEN") && !tempName.Trim().ToUpper().EndsWith("14_OPEN") && !tempName.EndsWith("18") && !tempName.EndsWith("19") && (Row[tempTP] == "0" || Row[tempTP] == "1"))
                {
                    var doubleEHAT = 0d;
                    var doubleEHATTemp = 0d;
                    double EHAT = 0d;

                    var isParsedEHAT2 = double.TryParse(QuickReport[name]["EHAT"], out doubleEHAT);
                    var isParsedEHAT = Row.ContainsKey("EHAT" + e01 + tempName) && double.TryParse(Row["EHAT" + e01 + tempName], out doubleEHATTemp);

                    // If the row's EHAT is missing or not numeric, the running sum is carried over
                    // unchanged for that row.
                    if (isParsedEHAT2 && isParsedEHAT)
                        EHAT = doubleEHAT + doubleEHATTemp;
                    else if (isParsedEHAT)
                        EHAT = doubleEHATTemp;
                    else if (isParsedEHAT2)
                        EHAT = doubleEHAT;

                    QuickReport[name]["EHAT"] = Convert.ToString(EHAT);
                }                
            }

            return QuickReport;
        }

        /// <summary>
        /// Sets Exp to Num divided by Dem; for example, Num "3" and Dem "12" give "0.25". A Dem of
        /// "" or "0", or an empty Num, gives "-". Only the inner dictionaries are written, so
        /// looping over the outer Keys is allowed. The double is formatted with the current
        /// culture's decimal separator.
        /// </summary>
        public void CalculateExpectedRateForQuickReport(Dictionary<string, Dictionary<string, string>> quickreport) { 
            foreach(var key in quickreport.Keys)
            {
                if ((quickreport[key]["Dem"] == "" || int.Parse(quickreport[key]["Dem"])==0) || quickreport[key]["Num"] == "")
                {
                    quickreport[key]["Exp"] = "-";
                    continue;
                }
                    

                if (int.Parse(quickreport[key]["Dem"]) > 0)
                {
                    double average = (double)int.Parse(quickreport[key]["Num"]) / int.Parse(quickreport[key]["Dem"]);
                    quickreport[key]["Exp"] = average.ToString();
                }
            }
        }

        /// <summary>
        /// Groups rows by YEAR and then DQTR, with blank values falling into "Unknown". Each
        /// bucket's count is kept as a string and incremented by parsing. Row must have YEAR and
        /// DQTR keys, or the indexer throws.
        /// </summary>
        public Dictionary<string, Dictionary<string, Dictionary<string, dynamic>>> DateRangeDischarge(Dictionary<string, string> Row, Dictionary<string, Dictionary<string, Dictionary<string, dynamic>>> dateRangeDict, int currentRow)
        {
            var year = (!string.IsNullOrEmpty(Row["YEAR"]) && !string.IsNullOrWhiteSpace(Row["YEAR"])) ? Row["YEAR"] : "Unknown";
            var dqtr = (!string.IsNullOrEmpty(Row["DQTR"]) && !string.IsNullOrWhiteSpace(Row["DQTR"])) ? Row["DQTR"] : "Unknown";

            if (dateRangeDict.ContainsKey(year))
            {
                if (dateRangeDict[year].ContainsKey(dqtr))
                {
                    dateRangeDict[year][dqtr]["count"] = Convert.ToString(int.Parse(dateRangeDict[year][dqtr]["count"]) + 1);
                }
                else
                {
                    dateRangeDict[year].Add(dqtr, new Dictionary<string, dynamic>(){
                          {"list",new HashSet<string>()},
                          {"count","1" }
                        });
                }
            }
            else
            { 
                dateRangeDict.Add(year, new Dictionary<string, Dictionary<string, dynamic>>() { 
                    {  dqtr,new Dictionary<string, dynamic>(){
                          {"list",new HashSet<string>{Convert.ToString(currentRow)}},
                          {"count","1" }
                        }} 
                });
            }

            return dateRangeDict;
        }

        /// <summary>
        /// Collects the distinct HOSPID, RACECAT and PAYCAT values, in first-seen order, under the
        /// keys "HOSPID", "RACE" and "PAYER", with blanks recorded as "Unknown". Contains is a
        /// linear scan, so each check grows with the number of distinct values.
        /// </summary>
        public Dictionary<string, List<string>> StratifiesDischarge(Dictionary<string, string> Row, Dictionary<string, List<string>> stratifesDischargeDict, int currentRow)
        {
            string hospid = (!string.IsNullOrEmpty(Row["HOSPID"]) && !string.IsNullOrWhiteSpace(Row["HOSPID"])) ? Row["HOSPID"] : "Unknown";
            if (!stratifesDischargeDict.ContainsKey("HOSPID"))
                stratifesDischargeDict.Add("HOSPID", new List<string>());
            if (!stratifesDischargeDict["HOSPID"].Contains(hospid))
                stratifesDischargeDict["HOSPID"].Add(hospid);

            string race = (!string.IsNullOrEmpty(Row["RACECAT"]) && !string.IsNullOrWhiteSpace(Row["RACECAT"])) ? Row["RACECAT"] : "Unknown";
            if (!stratifesDischargeDict.ContainsKey("RACE"))
                stratifesDischargeDict.Add("RACE", new List<string>());
            if (!stratifesDischargeDict["RACE"].Contains(race))
                stratifesDischargeDict["RACE"].Add(race);

            var payer = (!string.IsNullOrEmpty(Row["PAYCAT"]) && !string.IsNullOrWhiteSpace(Row["PAYCAT"])) ? Row["PAYCAT"] : "Unknown";
            if (!stratifesDischargeDict.ContainsKey("PAYER"))
                stratifesDischargeDict.Add("PAYER", new List<string>());
            if (!stratifesDischargeDict["PAYER"].Contains(payer))
                stratifesDischargeDict["PAYER"].Add(payer);

            return stratifesDischargeDict;
        }

        /// <summary>
        /// Counts rows per hospital, with a blank HOSPID counted as "Unknown". On a new hospital, a
        /// non-numeric pstco is stored as "0".
        /// </summary>
        public Dictionary<string, Dictionary<string, dynamic>> HospitalDischarge(Dictionary<string, string> Row, Dictionary<string, Dictionary<string, dynamic>> hospitalDischargeDict, int currentRow, string pstco)
        {
            var hospId = (!string.IsNullOrEmpty(Row["HOSPID"]) && !string.IsNullOrWhiteSpace(Row["HOSPID"])) ? Row["HOSPID"] : "Unknown";

            int TPSTCOtemp = 0;
            var isValidConversion = int.TryParse(pstco, out TPSTCOtemp);

            if (hospitalDischargeDict.ContainsKey(hospId))
            {
                hospitalDischargeDict[hospId]["count"] = Convert.ToString(int.Parse(hospitalDischargeDict[hospId]["count"]) + 1);
                int currentPstcoInt = 0;
                // The stored pstco is replaced when it is 0 or larger than a valid incoming value.
                // For example, stored "12" and incoming "5" give "5", stored "0" and incoming "7"
                // give "7", and stored "5" with incoming "9" stays "5".
                if (isValidConversion && int.TryParse((string)hospitalDischargeDict[hospId]["pstco"], out currentPstcoInt) && (currentPstcoInt == 0 || currentPstcoInt > TPSTCOtemp))
                    hospitalDischargeDict[hospId]["pstco"] = pstco;
            }
            else
            {
                hospitalDischargeDict.Add(hospId, new Dictionary<string, dynamic>(){
                          {"name",""},
                          {"list",new HashSet<string>()},
                          {"count","1" },
                          {"pstco",isValidConversion?pstco:"0"}
                });
            }

            return hospitalDischargeDict;
        }
    }
}
