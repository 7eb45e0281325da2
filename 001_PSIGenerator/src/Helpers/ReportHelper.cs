/*
 * Builds indicator reports from a comma-separated discharge file and writes them as CSV.
 * CreateSummaryReport gets the indicator and stratifier lists from ReportService, loads
 * per-indicator ratios with GetOERates, and streams the file through
 * GeneratorProviderReportOutput. That method filters rows with isInclude and, for each output
 * variable of each kept row, calls AssignValues to add to running sums or recompute derived
 * ratios. Results sit in a nested dictionary keyed first by the joined stratum values and then by
 * variable name, with every value stored as a string and parsed again on each update, so the order
 * of the variable list decides what each derived value sees. Composite turns one finished row into
 * a weighted composite with a confidence interval. PostProcessingReport reloads a provider CSV
 * through CsvHelper into a DataTable and writes it out again.
 */
using System.Data;
using Newtonsoft.Json.Linq;
using System.IO;
using PSIGenerator.Helpers.Report.Services;
using PSIGenerator.RACalculation;
using CsvHelper;
using DalvoVik.Generator.Common.Indicators.Models;

namespace PSIGenerator.Helpers
{
    /// <summary>
    /// Has only static members. The single piece of shared state is the timestamp field, which
    /// persists across every call in the process.
    /// </summary>
    class ReportHelper
    {
        /// <summary>
        /// Static, so all callers share it; AssignValues resets it to the current time whenever
        /// more than half a second has passed since the last reset.
        /// </summary>
        private static DateTime lastUpdat = DateTime.Now;

        /// <summary>
        /// Returns a ratio for each top-level property of a JSON quick-report file kept in the same
        /// directory as outputfile. The file name is the first two characters of indlist followed
        /// by a fixed suffix, so indlist "PS03,PS06" looks for a name starting "PSI_QuickReport".
        /// If the file does not exist, the result is an empty dictionary. An indlist shorter than
        /// two characters makes Substring throw ArgumentOutOfRangeException.
        /// </summary>
        public static Dictionary<string, double> GetOERates(string outputfile, string indlist)
        {
            Dictionary<string, double> results = new Dictionary<string, double>();
            // Only the directory part of outputfile is kept. The quick-report file name is built
            // from indlist alone.
            string QReportFile = Path.Combine(Path.GetDirectoryName(outputfile), indlist.Substring(0, 2) + "I_QuickReport.qualanix");
            if (File.Exists(QReportFile))
            {
                // The whole file is read and parsed in one step. Each top-level property name
                // becomes a key of the result.
                JObject contents = JObject.Parse(File.ReadAllText(QReportFile));

                // iterate through all of the properties
                foreach (JProperty x in contents.Properties())
                {
                    // Each property value must be a JSON object, because the explicit cast throws
                    // InvalidCastException for any other token type.
                    JObject contentObj = (JObject)x.Value;

                    double tmpEHAT = 0, tmpNUM = 0;
                    // Going through ToString lets a value stored either as a JSON number or as a
                    // numeric string parse the same way.
                    bool numok = double.TryParse(contentObj["Num"].ToString(), out tmpNUM);
                    bool ehatok = double.TryParse(contentObj["EHAT"].ToString(), out tmpEHAT);
                    // TryParse already sets its out value to 0 when it fails, so these two lines
                    // only make that default explicit.
                    if (!numok) tmpNUM = 0;
                    if (!ehatok) tmpEHAT = 0;

                    // JObject keys are unique, so each name is added once. The assignment below
                    // then overwrites the placeholder.
                    if (!results.ContainsKey(x.Name)) results.Add(x.Name, 0);
                    // Num divided by EHAT. For example, Num 12 and EHAT 8 give 1.5. An EHAT that
                    // is zero or unparsable gives 0 instead of a division by zero.
                    results[x.Name] = tmpEHAT == 0 ? 0 : tmpNUM / tmpEHAT;
                }
            }
            return results;
        }
        /// <summary>
        /// Reads the header line from reader, then every data line until the end of the stream. It
        /// maps each line to a header-keyed dictionary, drops rows rejected by the hospital or
        /// year-quarter filters, and groups kept rows by their stratifier values. For each variable
        /// in varHeader it makes sure a blank entry exists and lets AssignValues update it. The
        /// reader must be positioned at the header line. inputRowCount is passed by value, so the
        /// caller's counter is not advanced.
        /// </summary>
        public static Dictionary<string, Dictionary<string, string>> GeneratorProviderReportOutput(Operators operators, StreamReader reader, int inputRowCount, int totalLine, List<string> stratHeader, List<string> varHeader, string hosplist, string yrqrtlist, IProgress<(double, double)> progress = null, bool generateSummaryFile = false, bool hospitalOnly = true, bool hasagesex = false, Dictionary<string, double> OERates = null, string outputpref = "Report")
        {
            // Outer key is the comma-joined stratum values, "All" when there are no stratifiers,
            // or the total key. Inner key is a variable name, with its value held as a string.
            Dictionary<string, Dictionary<string, string>> report = new Dictionary<string, Dictionary<string, string>>();

            // Reused for every line and cleared at the top of each pass. AssignValues reads it
            // only during the call for the current line.
            Dictionary<string, string> dischargeRow = new Dictionary<string, string>();
            // True means the current line is included in the report. It is reset to true for every
            // line before the filters run.
            bool faultToleranted = false;
            List<string> stratValues = new List<string>();

            // The header is split on every comma, with no quote handling. Column positions are
            // therefore taken literally and data lines must be split the same way.
            List<string> dataHeader = reader.ReadLine().Split(new string[] { "," }, StringSplitOptions.None).ToList();

            // With one stratifier the key is "Total". Each further stratifier appends a comma, so
            // three stratifiers give "Total,,". That key splits into as many fields as an ordinary
            // stratum key. No total row is built in summary mode or when there are no stratifiers.
            string totalKey = "";
            bool addTotal = false;
            if (!generateSummaryFile && stratHeader.Count > 0)
            {
                foreach (var stratifier in stratHeader)
                {
                    if (string.IsNullOrEmpty(totalKey))
                        totalKey = "Total";
                    else
                        totalKey += ",";
                }
                addTotal = true;

                // The dictionary was created just above, so this always adds the total row.
                if (!report.ContainsKey(totalKey))
                    report.Add(totalKey, new Dictionary<string, string>());
            }

            while (!reader.EndOfStream)
            {
                // Both buffers are shared across iterations and must be emptied before the new
                // line fills them.
                dischargeRow.Clear();
                stratValues.Clear();
                var line = reader.ReadLine();
                // Fields are matched to header names by position.
                string[] dischargeRowArray = line.Split(new string[] { "," }, StringSplitOptions.None);

                // IndexOf returns the first match, so a header name that occurs twice always takes
                // the value of its first column. Because dischargeRow was cleared, ContainsKey is
                // true only for such a repeated name.
                foreach (string h in dataHeader)
                {
                    if (dischargeRow.ContainsKey(h))
                        dischargeRow[h] = dataHeader.IndexOf(h) >= 0 ? dischargeRowArray[dataHeader.IndexOf(h)] : "";
                    else
                        dischargeRow.Add(h, dataHeader.IndexOf(h) >= 0 ? dischargeRowArray[dataHeader.IndexOf(h)] : "");
                }

                // With no filter lists, every line is included.
                faultToleranted = true;

                // The filter applies only when hosplist or yrqrtlist has at least one entry that
                // is not blank after trimming. The kept entries themselves are not trimmed and are
                // compared as they stand against trimmed row values in isInclude.
                if ((string.IsNullOrEmpty(hosplist) == false && hosplist.Split(',', StringSplitOptions.None).Where(h => string.IsNullOrEmpty(h.Trim()) == false && string.IsNullOrEmpty(h.Trim()) == false).ToList().Count > 0) || (string.IsNullOrEmpty(yrqrtlist) == false && yrqrtlist.Split(',', StringSplitOptions.None).Where(y => string.IsNullOrEmpty(y.Trim()) == false && string.IsNullOrEmpty(y.Trim()) == false).ToList().Count > 0))
                {
                    // Both lists are rebuilt for every line. Each is null when its source string
                    // is null or empty, which isInclude treats as "no restriction" for that list.
                    var hosptarr = string.IsNullOrEmpty(hosplist) ? null : hosplist.Split(',', StringSplitOptions.None).Where(h => string.IsNullOrEmpty(h.Trim()) == false && string.IsNullOrEmpty(h.Trim()) == false).Select(h => h).ToList();
                    var yrqrtarr = string.IsNullOrEmpty(yrqrtlist) ? null : yrqrtlist.Split(',', StringSplitOptions.None).Where(y => string.IsNullOrEmpty(y.Trim()) == false && string.IsNullOrEmpty(y.Trim()) == false).Select(y => y).ToList();

                    faultToleranted = isInclude(dischargeRow, hosptarr, yrqrtarr);
                }
                if (faultToleranted)
                {
                    // A stratifier missing from the header contributes an empty string. For
                    // example, values 1, 2 and 3 give the key "1,2,3".
                    foreach (var stratifier in stratHeader)
                    {
                        stratValues.Add(dischargeRow.ContainsKey(stratifier) ? dischargeRow[stratifier] : "");
                    }
                    // With no stratifiers, every kept line lands in the single "All" row.
                    var outputKey = stratValues.Count > 0 ? String.Join(",", stratValues) : "All";
                    if (!report.ContainsKey(outputKey))
                        report.Add(outputKey, new Dictionary<string, string>());

                    // For each variable, the row and the total row each get an empty entry before
                    // AssignValues runs. Derived variables read sibling variables from the same
                    // dictionary, so they see whatever the earlier variables in varHeader have
                    // already written for this line.
                    foreach (string v in varHeader)
                    {
                        if (!report[outputKey].ContainsKey(v))
                            report[outputKey].Add(v, "");
                        if (addTotal && !report[totalKey].ContainsKey(v))
                            report[totalKey].Add(v, "");

                        // Strips the variable's prefix, so "OPPS03" yields "PS03". AssignValues
                        // uses that to build the names of sibling variables.
                        var indicator = GetIndicator(v);

                        // AssignValues changes the dictionary in place and returns the same
                        // instance.
                        report = AssignValues(operators, report, dischargeRow, outputKey, v, indicator, addTotal, totalKey, hospitalOnly, hasagesex, OERates);
                    }
                }

                // Counts every line read, whether or not the filters kept it.
                inputRowCount++;
                if (progress != null)
                {
                    // Integer percent of totalLine. For example, 250 of 1000 gives 25. A totalLine
                    // of 0 reports 0 instead of dividing by zero.
                    progress.Report(((totalLine == 0 ? 0 : inputRowCount * 100 / totalLine), inputRowCount));
                }
            }
            return report;
        }

        /// <summary>
        /// Removes the variable-type prefix and returns the indicator code. For example,
        /// "EHATCALOENOTPS03" gives "PS03" at offset 12, "PHATCALOEPS06" gives "PS06" at offset 9,
        /// "L95PPS08" gives "PS08" at offset 4, "SNPPS09" gives "PS09" at offset 3, and "TPPS03"
        /// gives "PS03" with the default offset 2. The longer prefixes are tested first because
        /// "EHATCALOENOT" also starts with "EHATCALOE" and "EHAT". A name shorter than its offset
        /// makes Substring throw.
        /// </summary>
        public static string GetIndicator(string v)
        {
            var startPosition = 2;
            if (v.StartsWith("EHATCALOENOT") || v.StartsWith("PHATCALOENOT"))
                startPosition = 12;
            else if (v.StartsWith("EHATCALOE") || v.StartsWith("PHATCALOE"))
                startPosition = 9;
            else if (v.StartsWith("EHAT") || v.StartsWith("PHAT") || v.StartsWith("L90P") || v.StartsWith("L95P") || v.StartsWith("U90P") || v.StartsWith("U95P") || v.StartsWith("REFR"))
                startPosition = 4;
            else if (v.StartsWith("SNP"))
                startPosition = 3;

            // Taking length minus start is the same as taking the rest of the string from
            // startPosition.
            return v.Substring(startPosition, v.Length - startPosition);
        }

        /// <summary>
        /// Updates one variable v in the stratum row, and in the total row when addTotal is set.
        /// The TP, PP and EHAT/PHAT families add the current line's value to a running sum. Every
        /// other prefix recomputes its value from the current sums of sibling variables for the
        /// same indicator. Derived values are therefore recalculated after every line, and whatever
        /// the last line leaves is final. Any name matching no case stays as the empty string it
        /// was given.
        /// </summary>
        public static Dictionary<string, Dictionary<string, string>> AssignValues(Operators operators, Dictionary<string, Dictionary<string, string>> report, Dictionary<string, string> dischargeRow, string outputKey, string v, string indicator, bool addTotal, string totalKey, bool hospitalOnly, bool hasagesex, Dictionary<string, double> OERates = null)
        {
            // Nothing else in this method depends on the timestamp.
            if ((System.DateTime.Now - lastUpdat).TotalSeconds > 0.5)
            {
                lastUpdat = System.DateTime.Now;
            }
            // "L90P" and "U90P" use 1.645; every other prefix, including "LP", "UP", "L95P" and
            // "U95P", uses 1.96. Only the LP and UP families read z.
            double z = v.StartsWith("L90P") || v.StartsWith("U90P") ? 1.645 : 1.96; // 90% vs 95% significance
            // Sibling names for the same indicator. For example, "PS03" gives "TPPS03", "PPPS03",
            // "EHATPS03", "SNPPS03" and so on.
            string TP = $"TP{indicator}";
            string PP = $"PP{indicator}";
            string EHAT = $"EHAT{indicator}";
            string PHAT = $"PHAT{indicator}";
            string OP = $"OP{indicator}";
            string EP = $"EP{indicator}";
            string SE = $"SE{indicator}";
            string VP = $"VP{indicator}";
            string SN = $"SNP{indicator}";
            string RP = $"RP{indicator}";
            double tmp_tp, tmp_pp, tmp_ehat, tmp_phat, tmp_op, tmp_ep, tmp_se, tmp_rp, tmp_vp, tmp_sn;
            // A flag stays true unless the current denominator sum PP parses and is at least 3.
            // For example, PP "2" keeps it true and PP "3" clears it. When true, the flag blanks
            // the EP, OE, RP, VP, SNP, SP, XP, LP and UP outputs.
            bool indicatorDenomLess3 = true;
            bool indicatorDenomLess3Total = true;
            // PP is read as it stands at this moment. If PP comes after v in the variable list,
            // the value seen here does not yet include the current line.
            if (report[outputKey].ContainsKey(PP) && double.TryParse(report[outputKey][PP], out double tmp) && tmp >= 3)
            {
                indicatorDenomLess3 = false;
            }
            // The total row has its own flag, based on the total's denominator sum.
            if (addTotal && report[totalKey].ContainsKey(PP) && double.TryParse(report[totalKey][PP], out double tmp3) && tmp3 >= 3)
            {
                indicatorDenomLess3Total = false;
            }
        // Because && binds tighter than ||, this is read as (either flag cleared and control
        // variable "&MDC_PROVIDED." equal to "0") or ("&PRDAY." equal to "0" and the indicator
        // starting with one of the listed codes). Either condition forces both flags back to true,
        // which blanks every suppressible output for this call.
        if ((!indicatorDenomLess3 || !indicatorDenomLess3Total) && operators.GetControlVar("&MDC_PROVIDED.") == "0" || (operators.GetControlVar("&PRDAY.") == "0" && (indicator.StartsWith("PS04") || indicator.StartsWith("PS09") || indicator.StartsWith("PS10") || indicator.StartsWith("PS11") || indicator.StartsWith("PS12") || indicator.StartsWith("PS14") || indicator.StartsWith("PS15"))))
            {
                indicatorDenomLess3 = true;
                indicatorDenomLess3Total = true;
            }

            // Cases are tested from top to bottom and the first match wins. That order sends
            // "EHATCALOENOT..." and "EHATCALOE..." names to their own cases before the general
            // "EHAT" case.
            switch (v)
            {
                // If the running sum is "4" and this line has "1", the sum becomes "5". An empty
                // sum, as on the first line, takes the line's value. An unparsable line value
                // leaves the sum as it was.
                case var TPPP when v.StartsWith("TP") || v.StartsWith("PP"): //row["TP"] = sum of discharge num
                    if (dischargeRow.ContainsKey(v))
                    {
                        // Because PPPS05 stays blank, the denominator check for indicator PS05
                        // never reaches 3, so its suppressible outputs are always blank.
                        if(v.Equals("PPPS05")) // PPPS05 is always left empty
                        {
                            report[outputKey][v] = "";
                            if (addTotal)
                            {
                                report[totalKey][v] = "";
                            }
                        } else
                        {
                            var dischargeOk = double.TryParse(dischargeRow[v], out double discharge);
                            var reportOk = double.TryParse(report[outputKey][v], out double report_num);
                            if (dischargeOk && reportOk)
                                report[outputKey][v] = (discharge + report_num).ToString();
                            else if (dischargeOk)
                                report[outputKey][v] = discharge.ToString();
                            // The total row adds the same line value, following the same parse
                            // rules as the stratum row.
                            if (addTotal)
                            {
                                var totalOk = double.TryParse(report[totalKey][v], out double total);
                                if (dischargeOk && totalOk)
                                    report[totalKey][v] = (discharge + total).ToString();
                                else if (dischargeOk)
                                    report[totalKey][v] = discharge.ToString();
                            }
                        }
                    }
                    break;
                // For non-PS04 indicators, the line's EHAT column is multiplied by the indicator's
                // rate from OERates and capped at 0.99. The PHAT variant then turns p into p(1-p).
                // For example, EHAT 0.02 with rate 1.5 gives 0.03, and PHAT adds 0.03 times 0.97,
                // which is 0.0291. OERates must not be null whenever such variables are in the
                // list.
                case var EHATCALOENOT when v.StartsWith("EHATCALOENOT") || v.StartsWith("PHATCALOENOT"): //row[v] = row[v] * OE_rates(v)
                    if(indicator != "PS04")
                    {
                        if (dischargeRow.ContainsKey(EHAT) && OERates.ContainsKey(indicator))
                        {
                            if (OERates.ContainsKey(indicator))
                            {
                                // When the line's EHAT does not parse, the product below is still
                                // formed from 0 but not stored, because dischargeOk is false.
                                var dischargeOk = double.TryParse(dischargeRow[EHAT], out double discharge);
                                var reportOk = double.TryParse(report[outputKey][v], out double report_num);

                                var tmpEHATOE = discharge * OERates[indicator];
                                // Example of the cap: EHAT 0.8 with rate 1.5 gives 1.2, which is
                                // cut to 0.99, so the PHAT variant adds 0.99 times 0.01, which is
                                // 0.0099.
                                if (tmpEHATOE > 0.99) tmpEHATOE = 0.99;

                                if (v.StartsWith("PHATCALOENOT"))
                                {
                                    tmpEHATOE = tmpEHATOE * (1 - tmpEHATOE);
                                }

                                if (dischargeOk && reportOk)
                                    report[outputKey][v] = (tmpEHATOE + report_num).ToString();
                                else if (dischargeOk)
                                    report[outputKey][v] = tmpEHATOE.ToString();
                                // The total row receives the same capped product, following the
                                // same parse rules.
                                if (addTotal)
                                {
                                    var totalOk = double.TryParse(report[totalKey][v], out double total);
                                    if (dischargeOk && totalOk)
                                        report[totalKey][v] = (tmpEHATOE + total).ToString();
                                    else if (dischargeOk)
                                        report[totalKey][v] = tmpEHATOE.ToString();
                                }
                            }
                        }
                    }
                    else if (indicator == "PS04")
                    {
                        // PS04 has no rate of its own. Its value is the sum of the row's non-empty
                        // entries whose names start with the same prefix followed by "PS04_",
                        // which are its sub-indicators. The sum is recomputed, not added to, so it
                        // reflects the sub-indicator sums at the time this variable is visited.
                        var variable = string.Empty;
                        if (v.StartsWith("PHATCALOENOT"))
                        {
                            variable = "PHATCALOENOT";
                        }
                        else if (v.StartsWith("EHATCALOENOT"))
                        {
                            variable = "EHATCALOENOT";
                        }
                        if (string.IsNullOrEmpty(variable) == false)
                        {
                            var variables = report[outputKey].Where(row => row.Key.StartsWith($"{variable}PS04_") && string.IsNullOrEmpty(row.Value) == false).Select(row => row.Value);
                            // If no sub-indicator entry is filled yet, the value is left
                            // unchanged. Entries that do not parse are skipped. For example, 0.5
                            // and 0.25 give 0.75.
                            if (variables.Count() > 0)
                            {
                                var varSum = 0.0;
                                foreach (var varValue in variables)
                                {
                                    if (double.TryParse(varValue, out double singleVar))
                                    {
                                        varSum += singleVar;
                                    }
                                }
                                report[outputKey][v] = varSum.ToString();
                            }
                            // The same sum over the total row's sub-indicator entries.
                            if (addTotal)
                            {
                                variables = report[totalKey].Where(row => row.Key.StartsWith($"{variable}PS04_") && string.IsNullOrEmpty(row.Value) == false).Select(row => row.Value);
                                if (variables.Count() > 0)
                                {
                                    var varSum = 0.0;
                                    foreach (var varValue in variables)
                                    {
                                        if (double.TryParse(varValue, out double singleVar))
                                        {
                                            varSum += singleVar;
                                        }
                                    }
                                    report[totalKey][v] = varSum.ToString();
                                }
                            }
                        }
                    }
                    break;
                // Plain running sum of the line's column with the same name.
                case var EHATCALOE when v.StartsWith("EHATCALOE") || v.StartsWith("PHATCALOE"):
                    if (dischargeRow.ContainsKey(v))
                    {
                        var dischargeOk = double.TryParse(dischargeRow[v], out double discharge);
                        var reportOk = double.TryParse(report[outputKey][v], out double report_num);
                        if (dischargeOk && reportOk)
                            report[outputKey][v] = (discharge + report_num).ToString();
                        else if(dischargeOk)
                            report[outputKey][v] = discharge.ToString();
                        // The total row follows the same rules.
                        if (addTotal)
                        {
                            var totalOk = double.TryParse(report[totalKey][v], out double total);
                            if (dischargeOk && totalOk)
                                report[totalKey][v] = (discharge + total).ToString();
                            else if (dischargeOk)
                                report[totalKey][v] = discharge.ToString();
                        }
                    }
                    break;
                //if v is EHAT{indicator}, on discharge file(report data) dischargerow[v]
                case var _ when v.StartsWith("EHAT") || v.StartsWith("PHAT"):
                    if (!v.StartsWith("EHATCALOENOT") && !v.StartsWith("PHATCALOENOT") && !v.StartsWith("EHATCALOE") && !v.StartsWith("PHATCALOE"))
                    {
                        // When control variable "Calibration_OE" is "0", "CALOENOT" is inserted
                        // after the first four characters, so "EHATPS03" reads "EHATCALOENOTPS03".
                        // Otherwise "CALOE" is inserted, giving "EHATCALOEPS03". The value is
                        // added into v, not into returnVariable.
                        var returnVariable = operators.GetControlVar("Calibration_OE") == "0" ? v.Insert(4, "CALOENOT") : v.Insert(4, "CALOE");
                        //row[v] = row[v] => row[OEnotcalibrated]
                        if (dischargeRow.ContainsKey(returnVariable))
                        {
                            if (dischargeRow.ContainsKey(returnVariable))
                            {
                                // Sums the line's calibrated or uncalibrated column into the plain
                                // EHAT or PHAT entry.
                                var dischargeOk = double.TryParse(dischargeRow[returnVariable], out double discharge);
                                var reportOk = double.TryParse(report[outputKey][v], out double report_num);
                                if (dischargeOk && reportOk)
                                    report[outputKey][v] = (discharge + report_num).ToString();
                                else if (dischargeOk)
                                    report[outputKey][v] = discharge.ToString();
                                // The total row follows the same rules.
                                if (addTotal)
                                {
                                    var totalOk = double.TryParse(report[totalKey][v], out double total);
                                    if (dischargeOk && totalOk)
                                        report[totalKey][v] = (discharge + total).ToString();
                                    else if (dischargeOk)
                                        report[totalKey][v] = discharge.ToString();
                                }
                            }
                        }
                        //row[v] = row[v] * OE_rates(v), row is report[outputKey] || report[totalKey]
                        else if (operators.GetControlVar("Calibration_OE") == "0")
                        {
                            // Used only when the line lacks the chosen column and calibration is
                            // off. The value is built from the line's EHAT column and the rate,
                            // like the EHATCALOENOT case. OERates must not be null here.
                            if (indicator != "PS04")
                            {
                                if (dischargeRow.ContainsKey(EHAT) && OERates.ContainsKey(indicator))
                                {
                                    if (OERates.ContainsKey(indicator))
                                    {
                                        // Even for a PHAT variable, this reads the EHAT column.
                                        var dischargeOk = double.TryParse(dischargeRow[EHAT], out double discharge);
                                        var reportOk = double.TryParse(report[outputKey][v], out double report_num);

                                        var tmpEHATOE = discharge * OERates[indicator];

                                        // Same cap at 0.99 as in the EHATCALOENOT case.
                                        if (tmpEHATOE > 0.99) tmpEHATOE = 0.99;

                                        // For a PHAT variable, the capped expected value p becomes
                                        // p(1-p) before it is added.
                                        if (v.StartsWith("PHAT"))
                                        {
                                            tmpEHATOE = tmpEHATOE * (1 - tmpEHATOE);
                                        }

                                        if (dischargeOk && reportOk)
                                            report[outputKey][v] = (tmpEHATOE + report_num).ToString();
                                        else if (dischargeOk)
                                            report[outputKey][v] = tmpEHATOE.ToString();
                                        // The total row adds the same value.
                                        if (addTotal)
                                        {
                                            var totalOk = double.TryParse(report[totalKey][v], out double total);
                                            if (dischargeOk && totalOk)
                                                report[totalKey][v] = (tmpEHATOE + total).ToString();
                                            else if (dischargeOk)
                                                report[totalKey][v] = tmpEHATOE.ToString();
                                        }
                                    }
                                }
                            }
                            else if (indicator == "PS04")
                            {
                                // PS04 again takes the sum of its sub-indicator entries, here
                                // those starting with "EHATPS04_" or "PHATPS04_".
                                var variable = string.Empty;
                                if (v.StartsWith("PHAT"))
                                {
                                    variable = "PHAT";
                                }
                                else if (v.StartsWith("EHAT"))
                                {
                                    variable = "EHAT";
                                }
                                if (string.IsNullOrEmpty(variable) == false)
                                {
                                    // Only non-empty entries are considered. If there are none,
                                    // the value is left unchanged.
                                    var variables = report[outputKey].Where(row => row.Key.StartsWith($"{variable}PS04_") && string.IsNullOrEmpty(row.Value) == false).Select(row => row.Value);
                                    if (variables.Count() > 0)
                                    {
                                        var varSum = 0.0;
                                        foreach (var varValue in variables)
                                        {
                                            if (double.TryParse(varValue, out double singleVar))
                                            {
                                                varSum += singleVar;
                                            }
                                        }
                                        report[outputKey][v] = varSum.ToString();
                                    }
                                    // The same sum over the total row.
                                    if (addTotal)
                                    {
                                        variables = report[totalKey].Where(row => row.Key.StartsWith($"{variable}PS04_") && string.IsNullOrEmpty(row.Value) == false).Select(row => row.Value);
                                        if (variables.Count() > 0)
                                        {
                                            var varSum = 0.0;
                                            foreach (var varValue in variables)
                                            {
                                                if (double.TryParse(varValue, out double singleVar))
                                                {
                                                    varSum += singleVar;

                                                }
                                            }
                                            report[totalKey][v] = varSum.ToString();
                                        }

                                    }
                                }
                            }
                        }
                    }
                    break;
                // Observed rate is TP divided by PP. For example, TP 4 and PP 200 give 0.02. 0
                // divided by 0 yields NaN, which the final step blanks.
                case var _ when v.StartsWith("OP"):
                    if (report[outputKey].Any(rr => rr.Key == TP) && report[outputKey].Any(rr => rr.Key == PP)
                        && double.TryParse(report[outputKey][TP], out tmp_tp) && double.TryParse(report[outputKey][PP], out tmp_pp))
                        report[outputKey][v] = (tmp_tp / tmp_pp).ToString();

                    // The total row's rate comes from the total sums.
                    if (addTotal)
                    {
                        if (report[totalKey].Any(rr => rr.Key == TP) && report[totalKey].Any(rr => rr.Key == PP) &&
                            double.TryParse(report[totalKey][TP], out double tmp_tp2) && double.TryParse(report[totalKey][PP], out double tmp_pp2))
                            report[totalKey][v] = (tmp_tp2 / tmp_pp2).ToString();
                    }
                    break;
                // Expected rate is EHAT divided by PP. It is blank when suppressed or when
                // hasagesex is set.
                case var _ when v.StartsWith("EP"):
                    if (indicatorDenomLess3 || hasagesex)
                    {
                        report[outputKey][v] = "";
                    }
                    else
                    {
                        if (report[outputKey].Any(rr => rr.Key == PP) && report[outputKey].Any(rr => rr.Key == EHAT)
                            && double.TryParse(report[outputKey][PP], out tmp_pp) && double.TryParse(report[outputKey][EHAT], out tmp_ehat))
                            report[outputKey][v] = (tmp_ehat / tmp_pp).ToString();
                    }
                    // For the total row, only the total's suppression flag applies; hasagesex does
                    // not blank it.
                    if (addTotal)
                    {
                        if (indicatorDenomLess3Total)
                        {
                            report[totalKey][v] = "";
                        }
                        else
                        {
                            if (report[totalKey].Any(rr => rr.Key == PP) && report[totalKey].Any(rr => rr.Key == EHAT) &&
                                double.TryParse(report[totalKey][PP], out double tmp_pp2) && double.TryParse(report[totalKey][EHAT], out double tmp_ehat2))
                                report[totalKey][v] = (tmp_ehat2 / tmp_pp2).ToString();
                        }
                    }
                    break;
                // Ratio of observed to expected rate, OP divided by EP, using the rates already
                // stored in the row. For example, 0.02 and 0.01 give 2.
                case var OE when v.StartsWith("OE"):
                    if (indicatorDenomLess3 || hasagesex)
                    {
                        report[outputKey][v] = "";
                    }
                    else
                    {
                        if (report[outputKey].Any(rr => rr.Key == OP) && report[outputKey].Any(rr => rr.Key == EP)
                            && double.TryParse(report[outputKey][OP], out tmp_op) && double.TryParse(report[outputKey][EP], out tmp_ep))
                            report[outputKey][v] = (tmp_op / tmp_ep).ToString();
                    }
                    // Same ratio for the total row, gated only by the total's flag.
                    if (addTotal)
                    {
                        if (indicatorDenomLess3Total)
                        {
                            report[totalKey][v] = "";
                        }
                        else
                        {
                            if (report[totalKey].Any(rr => rr.Key == OP) && report[totalKey].Any(rr => rr.Key == EP) &&
                                double.TryParse(report[totalKey][OP], out double tmp_op2) && double.TryParse(report[totalKey][EP], out double tmp_ep2))
                                report[totalKey][v] = (tmp_op2 / tmp_ep2).ToString();
                        }
                    }
                    break;
                // With hospitalOnly set, the value is OP divided by EP, multiplied by
                // RADictionary.ARRYP3 for the indicator. For example, if that entry held 0.004,
                // then 0.02 over 0.01 gives 0.008. Otherwise the value is the bare ratio. ARRYP3
                // must contain the indicator, or the lookup throws KeyNotFoundException.
                case var _ when v.StartsWith("RP"):
                    if (indicatorDenomLess3 || hasagesex)
                    {
                        report[outputKey][v] = "";
                    }
                    else
                    {
                        if (report[outputKey].Any(rr => rr.Key == OP) && report[outputKey].Any(rr => rr.Key == EP)
                            && double.TryParse(report[outputKey][OP], out tmp_op) && double.TryParse(report[outputKey][EP], out tmp_ep))
                        {
                            if (hospitalOnly)
                            {
                                var RAOBS = tmp_op / tmp_ep * RADictionary.ARRYP3[indicator];
                                report[outputKey][v] = (RAOBS).ToString();
                            }
                            else if (!hasagesex)
                                report[outputKey][v] = (tmp_op / tmp_ep).ToString();
                            else
                            {
                                report[outputKey][v] = "";
                            }
                        }
                    }
                    // The total row always applies the ARRYP3 factor, whatever hospitalOnly is,
                    // and caps the result at 1.
                    if (addTotal)
                    {
                        if (indicatorDenomLess3Total)
                        {
                            report[totalKey][v] = "";
                        }
                        else
                        {
                            if (report[totalKey].Any(rr => rr.Key == OP) && report[totalKey].Any(rr => rr.Key == EP) &&
                                double.TryParse(report[totalKey][OP], out double tmp_op2) && double.TryParse(report[totalKey][EP], out double tmp_ep2))
                            {
                                var RAOBS = tmp_op2 / tmp_ep2 * RADictionary.ARRYP3[indicator];
                                report[totalKey][v] = (RAOBS).ToString();
                                if (RAOBS > 1)
                                    report[totalKey][v] = "1";
                            }
                        }
                    }
                    break;
                // With hospitalOnly set, the value is ARRYP3 divided by EP, times 1 over PP, times
                // the square root of PHAT. Otherwise the ARRYP3 factor becomes 1. For example,
                // ARRYP3 0.004, EP 0.01, PP 100 and PHAT 4 give 0.4 times 0.01 times 2, which is
                // 0.008. Only hasagesex blanks this value; the denominator flags do not.
                case var _ when v.StartsWith("SE"):
                    if (hasagesex)
                    {
                        report[outputKey][v] = "";
                    }
                    else
                    {
                        if (report[outputKey].Any(rr => rr.Key == EP) && report[outputKey].Any(rr => rr.Key == PP) && report[outputKey].Any(rr => rr.Key == PHAT)
                            && double.TryParse(report[outputKey][EP], out tmp_ep) && double.TryParse(report[outputKey][PP], out tmp_pp) && double.TryParse(report[outputKey][PHAT], out tmp_phat))
                        {
                            if (hospitalOnly)
                                report[outputKey][v] = ((RADictionary.ARRYP3[indicator] / tmp_ep) * (1 / tmp_pp) * Math.Sqrt(tmp_phat)).ToString();
                            else
                                report[outputKey][v] = ((1 / tmp_ep) * (1 / tmp_pp) * Math.Sqrt(tmp_phat)).ToString();
                        }
                    }
                    // The total row is always computed with the ARRYP3 factor and has no blanking
                    // condition.
                    if (addTotal)
                    {
                        if (report[totalKey].Any(rr => rr.Key == EP) && report[totalKey].Any(rr => rr.Key == PP) && report[totalKey].Any(rr => rr.Key == PHAT) &&
                                double.TryParse(report[totalKey][EP], out double tmp_ep2) && double.TryParse(report[totalKey][PP], out double tmp_pp2) && double.TryParse(report[totalKey][PHAT], out double tmp_phat2))
                            report[totalKey][v] = ((RADictionary.ARRYP3[indicator] / tmp_ep2) * (1 / tmp_pp2) * Math.Sqrt(tmp_phat2)).ToString();
                    }
                    break;
                // Variance is SE squared. For example, 0.003 gives 0.000009.
                case var _ when v.StartsWith("VP"):
                    if (indicatorDenomLess3 || hasagesex)
                    {
                        report[outputKey][v] = "";
                    }
                    else
                    {
                        if (report[outputKey].Any(rr => rr.Key == SE)
                            && double.TryParse(report[outputKey][SE], out tmp_se))
                        {
                            report[outputKey][v] = (Math.Pow(tmp_se, 2)).ToString();
                        }
                    }
                    // The total row squares the total's SE.
                    if (addTotal)
                    {
                        if (indicatorDenomLess3Total)
                        {
                            report[totalKey][v] = "";
                        }
                        else
                        {
                            if (report[totalKey].Any(rr => rr.Key == SE) &&
                                double.TryParse(report[totalKey][SE], out double tmp_se2))
                            {
                                report[totalKey][v] = (Math.Pow(tmp_se2, 2)).ToString();
                            }
                        }
                    }
                    break;
                // SNP is ARRYP2 divided by (ARRYP2 plus VP). For example, ARRYP2 0.0001 and VP
                // 0.0001 give 0.5. It stays between 0 and 1 while VP is not negative. Without
                // hospitalOnly the row value is blank.
                case var SNP when v.StartsWith("SNP"):
                    if (indicatorDenomLess3 || hasagesex)
                    {
                        report[outputKey][v] = "";
                    }
                    else
                    {
                        if (report[outputKey].Any(rr => rr.Key == VP) && double.TryParse(report[outputKey][VP], out tmp_vp))
                        {
                            if (hospitalOnly)
                                report[outputKey][v] = (RADictionary.ARRYP2[indicator] / (RADictionary.ARRYP2[indicator] + tmp_vp)).ToString();
                            else
                                report[outputKey][v] = "";
                        }
                    }
                    // The total row is computed whether or not hospitalOnly is set.
                    if (addTotal)
                    {
                        if (indicatorDenomLess3Total)
                        {
                            report[totalKey][v] = "";
                        }
                        else
                        {
                            if (report[totalKey].Any(rr => rr.Key == VP) &&
                                double.TryParse(report[totalKey][VP], out double tmp_vp2))
                            {
                                report[totalKey][v] = (RADictionary.ARRYP2[indicator] / (RADictionary.ARRYP2[indicator] + tmp_vp2)).ToString();
                            }
                        }
                    }
                    break;
                // SP blends the risk-adjusted rate with the ARRYP3 value: RP times SN, plus (1
                // minus SN) times ARRYP3. For example, RP 0.008, SN 0.5 and ARRYP3 0.004 give
                // 0.006. Sub-indicators of PS04 and PS14 are always blank.
                case var _ when v.StartsWith("SP"):
                    if (indicatorDenomLess3 || hasagesex || indicator.StartsWith("PS04_") || indicator.StartsWith("PS14_"))
                    {
                        report[outputKey][v] = "";
                    }
                    else
                    {
                        if (report[outputKey].Any(rr => rr.Key == RP) && report[outputKey].Any(rr => rr.Key == SN)
                            && double.TryParse(report[outputKey][RP], out tmp_rp) && double.TryParse(report[outputKey][SN], out tmp_sn))
                        {
                            if (hospitalOnly)
                            {
                                var SP = tmp_rp * tmp_sn + (1 - tmp_sn) * RADictionary.ARRYP3[indicator];
                                report[outputKey][v] = (SP).ToString();
                            }
                            else
                                report[outputKey][v] = "";
                        }
                    }
                    // The total row uses the same formula and caps the result at 1.
                    if (addTotal)
                    {
                        if (indicatorDenomLess3Total || indicator.StartsWith("PS04_") || indicator.StartsWith("PS14_"))
                        {
                            report[totalKey][v] = "";
                        }
                        else
                        {
                            if (report[totalKey].Any(rr => rr.Key == RP) && report[totalKey].Any(rr => rr.Key == SN) &&
                                double.TryParse(report[totalKey][RP], out double tmp_rp2) && double.TryParse(report[totalKey][SN], out double tmp_sn2))
                            {
                                var SP = tmp_rp2 * tmp_sn2 + (1 - tmp_sn2) * RADictionary.ARRYP3[indicator];
                                report[totalKey][v] = (SP).ToString();
                                if (SP > 1)
                                    report[totalKey][v] = "1";
                            }
                        }
                    }
                    break;
                // XP is the square root of ARRYP2 times (1 minus SN). For example, ARRYP2 0.0001
                // and SN 0.5 give about 0.00707. If SN exceeded 1 the square root would be NaN,
                // which the final step blanks.
                case var XP when v.StartsWith("XP"):
                    if (indicatorDenomLess3 || hasagesex || indicator.StartsWith("PS04_") || indicator.StartsWith("PS14_"))
                    {
                        report[outputKey][v] = "";
                    }
                    else
                    {
                        if (report[outputKey].Any(rr => rr.Key == SN)
                            && double.TryParse(report[outputKey][SN], out tmp_sn))
                        {
                            if (hospitalOnly)
                                report[outputKey][v] = (Math.Sqrt(RADictionary.ARRYP2[indicator] - tmp_sn * RADictionary.ARRYP2[indicator])).ToString();
                            else
                                report[outputKey][v] = "";
                        }
                    }
                    // The total row uses the same formula, with the same PS04 and PS14
                    // sub-indicator exclusion.
                    if (addTotal)
                    {
                        if (indicatorDenomLess3Total || indicator.StartsWith("PS04_") || indicator.StartsWith("PS14_"))
                        {
                            report[totalKey][v] = "";
                        }
                        else
                        {
                            if (report[totalKey].Any(rr => rr.Key == SN) &&
                                double.TryParse(report[totalKey][SN], out double tmp_sn2))
                            {
                                report[totalKey][v] = (Math.Sqrt(RADictionary.ARRYP2[indicator] - tmp_sn2 * RADictionary.ARRYP2[indicator])).ToString();
                            }
                        }
                    }
                    break;
                // Lower bound is RP minus z times SE, floored at 0. For example, RP 0.008, SE
                // 0.003 and z 1.96 give 0.00212. The z value comes from the prefix of v.
                case var LP when v.StartsWith("LP") || v.StartsWith("L95P") || v.StartsWith("L90P"):
                    if (indicatorDenomLess3 || hasagesex)
                    {
                        report[outputKey][v] = "";
                    }
                    else
                    {
                        if (report[outputKey].Any(rr => rr.Key == RP) && report[outputKey].Any(rr => rr.Key == SE)
                            && double.TryParse(report[outputKey][SE], out tmp_se) && double.TryParse(report[outputKey][RP], out tmp_rp))
                        {
                            var rpPlus = tmp_rp - z * tmp_se;
                            if (rpPlus < 0)
                                rpPlus = 0;
                            report[outputKey][v] = rpPlus.ToString();
                        }
                    }
                    // The total row is also capped at 1.
                    if (addTotal)
                    {
                        if (indicatorDenomLess3Total)
                        {
                            report[totalKey][v] = "";
                        }
                        else
                        {
                            if (report[totalKey].Any(rr => rr.Key == RP) && report[totalKey].Any(rr => rr.Key == SE) &&
                                double.TryParse(report[totalKey][RP], out double tmp_rp2) && double.TryParse(report[totalKey][SE], out double tmp_se2))
                            {
                                var rpPlus = tmp_rp2 - z * tmp_se2;
                                if (rpPlus < 0)
                                    rpPlus = 0;
                                report[totalKey][v] = rpPlus.ToString();
                                if (rpPlus > 1)
                                {
                                    report[totalKey][v] = "1";
                                }
                            }
                        }
                    }
                    break;
                // Upper bound is RP plus z times SE. The row value has no cap; the total row's
                // value is capped at 1.
                case var UP when v.StartsWith("UP") || v.StartsWith("U95P") || v.StartsWith("U90P"):
                    if (indicatorDenomLess3 || hasagesex)
                    {
                        report[outputKey][v] = "";
                    }
                    else
                    {
                        if (report[outputKey].Any(rr => rr.Key == RP) && report[outputKey].Any(rr => rr.Key == SE)
                            && double.TryParse(report[outputKey][SE], out tmp_se) && double.TryParse(report[outputKey][RP], out tmp_rp))
                        {
                            // For example, RP 0.008, SE 0.003 and z 1.96 give 0.01388.
                            var rpMinus = tmp_rp + z * tmp_se;
                            report[outputKey][v] = rpMinus.ToString();
                        }
                    }
                    if (addTotal)
                    {
                        if (indicatorDenomLess3Total)
                        {
                            report[totalKey][v] = "";
                        }
                        else
                        {
                            if (report[totalKey].Any(rr => rr.Key == RP) && report[totalKey].Any(rr => rr.Key == SE) &&
                                double.TryParse(report[totalKey][RP], out double tmp_rp2) && double.TryParse(report[totalKey][SE], out double tmp_se2))
                            {
                                var rpPlus = tmp_rp2 + z * tmp_se2;
                                report[totalKey][v] = rpPlus.ToString();
                                if (rpPlus > 1)
                                    report[totalKey][v] = "1";
                            }
                        }
                    }
                    break;
                // Once PP parses, the row gets the indicator's ARRYP3 value, or blank if ARRYP3
                // lacks the indicator. It is the one case here that checks the key before reading
                // ARRYP3.
                case var REFR when v.StartsWith("REFR"):
                    if (report[outputKey].Any(rr => rr.Key == PP) && double.TryParse(report[outputKey][PP], out tmp_pp))
                        report[outputKey][v] = RADictionary.ARRYP3.ContainsKey(indicator) ? RADictionary.ARRYP3[indicator].ToString(): "";
                    if (addTotal)
                    {
                        if (report[totalKey].Any(rr => rr.Key == PP) && double.TryParse(report[totalKey][PP], out double tmp_pp2))
                            report[totalKey][v] = RADictionary.ARRYP3.ContainsKey(indicator) ? RADictionary.ARRYP3[indicator].ToString() : "";
                    }
                    break;
            }

            // Division by zero inside a case, such as 0/0 or 0 times infinity, stores the text
            // "NaN". This step turns it back into an empty cell for both rows.
            if (report[outputKey].ContainsKey(v) && report[outputKey][v] == "NaN")
            {
                report[outputKey][v] = "";
            }
            if (addTotal)
            {
                if (report[totalKey].ContainsKey(v) && report[totalKey][v] == "NaN")
                {
                    report[totalKey][v] = "";
                }
            }
            return report;
        }

        /// <summary>
        /// With both lists non-empty, a row must match a hospital and a year or quarter. With only
        /// one list, only that one is checked. With neither, the row is included. Comparisons are
        /// exact and case-sensitive against trimmed row values. The row must have HOSPID, YEAR and
        /// DQTR columns, or the dictionary lookup throws.
        /// </summary>
        private static bool isInclude(Dictionary<string, string> dischargeRow, List<string> hosplist = null, List<string> yrqrtlist = null)
        {
            bool inc = false;
            if ((null != hosplist && hosplist.Count > 0) || (yrqrtlist != null && yrqrtlist.Count > 0))
            {
                if (null != hosplist && hosplist.Count > 0 && yrqrtlist != null && yrqrtlist.Count > 0)
                {
                    // True if any listed hospital equals the row's trimmed HOSPID.
                    bool h = hosplist.Any(h => h == dischargeRow["HOSPID"].Trim());
                    bool y = false;
                    foreach (var yrqrt in yrqrtlist)
                    {
                        // An entry with a dash is matched against "YEAR-DQTR", so "2021-3" matches
                        // YEAR 2021 with DQTR 3. An entry without a dash, such as "2021", matches
                        // any quarter of that year.
                        if (yrqrt.Contains("-") && yrqrt == dischargeRow["YEAR"].Trim() + "-" + dischargeRow["DQTR"].Trim())
                        {
                            y = true;
                            break;
                        }
                        else if (!yrqrt.Contains("-") && yrqrt == dischargeRow["YEAR"].Trim())
                        {
                            y = true;
                            break;
                        }
                    }
                    // Both parts are already computed, so the non-short-circuit & gives the same
                    // result as &&.
                    inc = h & y;
                }
                else if (null != hosplist && hosplist.Count > 0)
                {
                    // Only the hospital list is set.
                    inc = hosplist.Any(h => h == dischargeRow["HOSPID"].Trim());
                }
                else if (yrqrtlist != null && yrqrtlist.Count > 0)
                {
                    // Only the year or quarter list is set; the first match stops the loop.
                    foreach (var yrqrt in yrqrtlist)
                    {
                        if (yrqrt.Contains("-") && yrqrt == dischargeRow["YEAR"].Trim() + "-" + dischargeRow["DQTR"].Trim())
                        {
                            inc = true;
                            break;
                        }
                        else if (!yrqrt.Contains("-") && yrqrt == dischargeRow["YEAR"].Trim())
                        {
                            inc = true;
                            break;
                        }
                    }
                }
            }
            else
            {
                inc = true;
            }
            return inc;
        }

        /// <summary>
        /// Builds the variable list from the service's indicators, loads the rates from the
        /// quick-report file next to outputfile, and aggregates the whole input in summary mode.
        /// Summary mode means no hospital or year filter and no total row. It then writes one CSV
        /// row per stratum that has at least one numeric value. The input file is read twice: once
        /// to count lines and once through reader.
        /// </summary>
        public static void CreateSummaryReport(Operators operators, string inputfile, string outputfile, string module, string reportTarget = "Provider", IProgress<(double, double)> smReport = null)
        {
            Dictionary<string, Dictionary<string, string>> report = new Dictionary<string, Dictionary<string, string>>();

            List<string> dataRow = new List<string>();

            // The indicator IDs come from ReportService as a comma-joined string, with PS04 placed
            // last when present.
            string outputCols = GetAllIndicators(reportTarget, module);
            string stratCols = GetAllStrats();
            using (StreamReader reader = new StreamReader(inputfile))
            using (StreamWriter writer = new StreamWriter(outputfile))
            {
                try
                {
                    int inputRowCount = 0;
                    // Counts every line, including the header.
                    int totalLinesCount = File.ReadLines(inputfile).Count();
                    // Stratifier IDs are trimmed. An empty list means each line falls into the
                    // "All" row.
                    List<string> stratifiers = !string.IsNullOrEmpty(stratCols) ? stratCols.Split(',', StringSplitOptions.None).ToList().Select(s => s.Trim()).ToList() : new List<string>();
                    // The list holds all TP names first, then all PP names, then all OP names.
                    // Union also drops duplicates. Because of this order, OP for each line is
                    // computed after that line's TP and PP have been added.
                    List<string> variables = outputCols.Split(',', StringSplitOptions.None).Select(i => "TP" + i.Trim()).Union(outputCols.Split(',', StringSplitOptions.None).Select(i => "PP" + i.Trim())).Union(outputCols.Split(',', StringSplitOptions.None).Select(i => "OP" + i.Trim())).ToList();
                    // Keeps trimmed PS-prefixed IDs, minus those with the listed endings. The
                    // "05", "18" and "19" tests are case-sensitive; the other endings are compared
                    // in upper case. A trimmed ID shorter than two characters makes Substring
                    // throw.
                    List<string> CombinedIndicators = outputCols.Split(',', StringSplitOptions.None).Where(i => i.Trim().Substring(0, 2) == "PS" &&
                                                                                            i.Trim().EndsWith("05") == false &&
                                                                                            i.Trim().ToUpper().EndsWith("08_HIP_FX") == false &&
                                                                                            i.Trim().ToUpper().EndsWith("08_OTHER_FX") == false &&
                                                                                            i.Trim().ToUpper().EndsWith("14_NONOPEN") == false &&
                                                                                            i.Trim().ToUpper().EndsWith("14_OPEN") == false &&
                                                                                            i.Trim().EndsWith("18") == false &&
                                                                                            i.Trim().EndsWith("19") == false).Select(i => i.Trim()).ToList();
                    // The calibrated and uncalibrated EHAT/PHAT families come after TP, PP and OP,
                    // one group per prefix. Because PS04 is last in the indicator list, each
                    // group's PS04 total follows its PS04_ sub-indicators. It can therefore sum
                    // them after they have been updated for the current line.
                    List<string> outVarList = variables.Union(CombinedIndicators.Select(i => "EHATCALOE" + i)).Union(CombinedIndicators.Select(i => "PHATCALOE" + i)).Union(CombinedIndicators.Select(i => "EHATCALOENOT" + i)).Union(CombinedIndicators.Select(i => "PHATCALOENOT" + i)).ToList();
                    // The rate file is chosen by the first two characters of the indicator list.
                    Dictionary<string, double> OERates = GetOERates(outputfile, outputCols);
                    // Sends an initial 0 percent before reading starts.
                    if (smReport != null) smReport.Report((0, inputRowCount));
                    // hosplist and yrqrtlist are null and generateSummaryFile is true, so every
                    // line is included and no total row is made. hospitalOnly keeps its default of
                    // true.
                    report = GeneratorProviderReportOutput(operators, reader, inputRowCount, totalLinesCount, stratifiers, outVarList, null, null, smReport, true, OERates: OERates, outputpref: "Summary");
                    // The header row is the stratifier names followed by every output variable, in
                    // list order.
                    List<string> row4CSV = new List<string>();
                    if (stratifiers.Count > 0)
                    {
                        foreach (string s in stratifiers)
                        {
                            row4CSV.Add(s);
                        }
                    }
                    foreach (string v in outVarList)
                    {
                        row4CSV.Add(v);
                    }
                    writer.WriteLine(String.Join(",", row4CSV));
                    // A stratum row is written only if at least one of its values parses as a
                    // number. Rows are sorted by key with the default string comparer, so "10"
                    // sorts before "2".
                    foreach (KeyValuePair<string, Dictionary<string, string>> re in report.Where(re => re.Value.Any(reV => { bool rd_ok = double.TryParse(reV.Value, out double rd_num); return rd_ok; })).OrderBy(re => re.Key))
                    {
                        dataRow.Clear();
                        if (stratifiers.Count > 0)
                        {
                            // The key is split back into stratum values. This relies on no stratum
                            // value containing a comma.
                            foreach (string s in re.Key.Split(',', StringSplitOptions.None))
                            {
                                dataRow.Add(s);
                            }
                        }

                        foreach (string v in outVarList)
                        {
                            // A variable missing from the row gives null. Null and whitespace
                            // values are written as empty cells.
                            string val = re.Value.Where(x => x.Key == v).Select(x => x.Value).FirstOrDefault();
                            dataRow.Add(!string.IsNullOrEmpty(val) && !string.IsNullOrWhiteSpace(val) ? val : "");
                        }
                        writer.WriteLine(String.Join(",", dataRow));
                    }
                    // Sends 100 percent at the end whenever the file had any lines.
                    if (smReport != null) smReport.Report(((totalLinesCount == 0 ? 0 : totalLinesCount * 100 / totalLinesCount), totalLinesCount));
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }
        }

        /// <summary>
        /// Parses the JSON array from ReportService.GetStratifiers and joins each element's
        /// _stratifierID with commas. An empty array gives an empty string, which
        /// CreateSummaryReport treats as "no stratifiers".
        /// </summary>
        private static string GetAllStrats()
        {
            ReportService rs = new ReportService();
            string p = rs.GetStratifiers();
            JArray header = JArray.Parse(p);
            string stratCols = "";
            foreach (var t in header)
            {
                if (string.IsNullOrEmpty(stratCols))
                {
                    stratCols = t["_stratifierID"].ToString();
                }
                else
                {
                    stratCols = stratCols + "," + t["_stratifierID"].ToString();
                }
            }

            return stratCols;
        }
        /// <summary>
        /// When "PS04" is among the indicator IDs, it is moved to the end and all IDs are trimmed.
        /// The PS04 totals built in AssignValues then come after their PS04_ sub-indicators.
        /// Otherwise the IDs are returned untrimmed, in service order.
        /// </summary>
        private static string GetAllIndicators(string target = "Provider", string modules = "PSI")
        {
            ReportService rs = new ReportService();
            IndicatorsList p = rs.GetIndicators(target, modules);
            if (p.Indicators.Select(i => i.indID).ToList().Any(i => i.Trim() == "PS04"))
            {
                // Every ID equal to "PS04" in upper case is dropped here, then a single "PS04" is
                // appended.
                List<string> tmprslt = p.Indicators.Select(i => i.indID).Where(i => i.Trim().ToUpper() != "PS04").Select(i => i.Trim()).ToList();
                tmprslt.Add("PS04");
                return string.Join(',', tmprslt);
            }
            else
                return String.Join(",", p.Indicators.Select(i => i.indID).ToList());
        }

        /// <summary>
        /// Combines ten indicators from one finished report row: PS03, PS06 and PS08 to PS15. It
        /// reads their RP, VP, AP and PP values and builds a weighted composite, its variance, a
        /// standard error and a 95 percent interval. It returns the stratum values, then six
        /// summary figures, then six figures per indicator. Missing or unparsable cells count as 0.
        /// Any exception during the calculation makes it return null.
        /// </summary>
        public static List<string> Composite(Dictionary<string, string> row, string stratifers)
        {
            double d;

            // Index i in this array refers to the same indicator as index i in num, rseq, SW,
            // denom and W.
            var arry10 = RADictionary.COMP_ARRYP3() as double[];

            // Risk-adjusted rates, in the fixed indicator order listed above.
            double[] num =
               new double[] {
                   row.ContainsKey("RPPS03") && double.TryParse(row["RPPS03"], out d) ? d : 0,
                   row.ContainsKey("RPPS06") && double.TryParse(row["RPPS06"], out d) ? d : 0,
                   row.ContainsKey("RPPS08") && double.TryParse(row["RPPS08"], out d) ? d : 0,
                   row.ContainsKey("RPPS09") && double.TryParse(row["RPPS09"], out d) ? d : 0,
                   row.ContainsKey("RPPS10") && double.TryParse(row["RPPS10"], out d) ? d : 0,
                   row.ContainsKey("RPPS11") && double.TryParse(row["RPPS11"], out d) ? d : 0,
                   row.ContainsKey("RPPS12") && double.TryParse(row["RPPS12"], out d) ? d : 0,
                   row.ContainsKey("RPPS13") && double.TryParse(row["RPPS13"], out d) ? d : 0,
                   row.ContainsKey("RPPS14") && double.TryParse(row["RPPS14"], out d) ? d : 0,
                   row.ContainsKey("RPPS15") && double.TryParse(row["RPPS15"], out d) ? d : 0
               };
            // Variances. The loop below rescales them for indicators with a denominator of at
            // least 3.
            double[] rseq =
            new double[] {
                row.ContainsKey("VPPS03") && double.TryParse(row["VPPS03"], out d) ? d : 0,
                row.ContainsKey("VPPS06") && double.TryParse(row["VPPS06"], out d) ? d : 0,
                row.ContainsKey("VPPS08") && double.TryParse(row["VPPS08"], out d) ? d : 0,
                row.ContainsKey("VPPS09") && double.TryParse(row["VPPS09"], out d) ? d : 0,
                row.ContainsKey("VPPS10") && double.TryParse(row["VPPS10"], out d) ? d : 0,
                row.ContainsKey("VPPS11") && double.TryParse(row["VPPS11"], out d) ? d : 0,
                row.ContainsKey("VPPS12") && double.TryParse(row["VPPS12"], out d) ? d : 0,
                row.ContainsKey("VPPS13") && double.TryParse(row["VPPS13"], out d) ? d : 0,
                row.ContainsKey("VPPS14") && double.TryParse(row["VPPS14"], out d) ? d : 0,
                row.ContainsKey("VPPS15") && double.TryParse(row["VPPS15"], out d) ? d : 0
            };
            // Starts from the AP cells, but the first loop below assigns SW[i] for every index.
            double[] SW =
            new double[] {
                row.ContainsKey("APPS03") && double.TryParse(row["APPS03"], out d) ? d : 0,
                row.ContainsKey("APPS06") && double.TryParse(row["APPS06"], out d) ? d : 0,
                row.ContainsKey("APPS08") && double.TryParse(row["APPS08"], out d) ? d : 0,
                row.ContainsKey("APPS09") && double.TryParse(row["APPS09"], out d) ? d : 0,
                row.ContainsKey("APPS10") && double.TryParse(row["APPS10"], out d) ? d : 0,
                row.ContainsKey("APPS11") && double.TryParse(row["APPS11"], out d) ? d : 0,
                row.ContainsKey("APPS12") && double.TryParse(row["APPS12"], out d) ? d : 0,
                row.ContainsKey("APPS13") && double.TryParse(row["APPS13"], out d) ? d : 0,
                row.ContainsKey("APPS14") && double.TryParse(row["APPS14"], out d) ? d : 0,
                row.ContainsKey("APPS15") && double.TryParse(row["APPS15"], out d) ? d : 0
            };
            // Denominator sums. An indicator below 3 gets weight 0 and counts as 1 in the
            // composite.
            double[] denom =
            new double[] {
                row.ContainsKey("PPPS03") && double.TryParse(row["PPPS03"], out d) ? d : 0,
                row.ContainsKey("PPPS06") && double.TryParse(row["PPPS06"], out d) ? d : 0,
                row.ContainsKey("PPPS08") && double.TryParse(row["PPPS08"], out d) ? d : 0,
                row.ContainsKey("PPPS09") && double.TryParse(row["PPPS09"], out d) ? d : 0,
                row.ContainsKey("PPPS10") && double.TryParse(row["PPPS10"], out d) ? d : 0,
                row.ContainsKey("PPPS11") && double.TryParse(row["PPPS11"], out d) ? d : 0,
                row.ContainsKey("PPPS12") && double.TryParse(row["PPPS12"], out d) ? d : 0,
                row.ContainsKey("PPPS13") && double.TryParse(row["PPPS13"], out d) ? d : 0,
                row.ContainsKey("PPPS14") && double.TryParse(row["PPPS14"], out d) ? d : 0,
                row.ContainsKey("PPPS15") && double.TryParse(row["PPPS15"], out d) ? d : 0
            };
            // Takes the weights in the dictionary's enumeration order. Position i must correspond
            // to the i-th indicator in the arrays above.
            double[] W = (RADictionary.SetWeights("PSI90") as Dictionary<string, double>).Select(sl => sl.Value).ToArray();
            double[] arry9 = RADictionary.COMP_ARRY1();
            // Entries of this table, minus 1 and floored at 0, index into arry9. A stored 0 or 1
            // both select the first element.
            int[,] arry8 = RADictionary.COMP_ARRY10();
            try
            {
                // For a denominator of at least 3, the variance is divided by arry10[i] squared,
                // and SW[i] becomes arry9[Z] over (arry9[Z] plus that rescaled variance), with Z
                // taken from arry8[i,i]. For example, arry9[Z] 0.5 and a rescaled variance of 0.5
                // give SW 0.5. The inner loops act only when j equals i.
                for (int i = 0; i < denom.Length; i++)
                {
                    if (denom[i] >= 3)
                    {
                        rseq[i] = rseq[i] / (arry10[i] * arry10[i]);

                        for (int j = i; j < denom.Length; j++)
                        {
                            int Z = arry8[i, j] - 1 < 0 ? 0 : arry8[i, j] - 1;
                            if (i == j)
                            {
                                SW[i] = arry9[Z] / (arry9[Z] + rseq[i]);
                            }
                        }
                    }
                    else
                    {
                        // A denominator below 3 gives the indicator a shrinkage weight of 0.
                        for (int j = i; j < denom.Length; j++)
                        {
                            if (i == j)
                            {
                                SW[i] = 0;
                            }
                        }
                    }
                }

                double psi90 = 0;
                double psiadj = 0;
                double stderr = 0;
                double psirarr = 0;

                // Each indicator adds W[i] times ((RP over arry10[i]) times SW[i] plus (1 minus
                // SW[i])) to the composite. For example, W 0.1, SW 0.5 and a scaled rate of 1.2
                // add 0.11. psirarr sums W[i] times the denominator.
                for (int i = 0; i < denom.Length; i++)
                {
                    if (denom[i] >= 3)
                    {
                        psi90 = psi90 + W[i] * ((num[i] / arry10[i]) * SW[i] + (1 - SW[i]));
                        psirarr = psirarr + W[i] * denom[i];
                    }
                    else
                    {
                        // An indicator with too small a denominator contributes its full weight
                        // times 1 and adds nothing to psirarr.
                        psi90 = psi90 + W[i] * 1;
                        psirarr = psirarr + 0;
                    }

                    // Covers the upper triangle j from i onward. Diagonal terms are W[i] squared
                    // times arry9[Z] times (1 minus SW[i]). Each off-diagonal pair is counted
                    // once, with both shrinkage factors applied.
                    for (int j = i; j < denom.Length; j++)
                    {
                        int Z = arry8[i, j] - 1 < 0 ? 0 : arry8[i, j] - 1;
                        if (i == j)
                        {
                            psiadj = psiadj + W[i] * (arry9[Z] * (1 - SW[i])) * W[j];
                        }
                        else
                        {
                            psiadj = psiadj + W[i] * (arry9[Z] * (1 - SW[i]) * (1 - SW[j])) * W[j];
                        }
                    }
                }

                // The interval is the composite plus or minus 1.96 standard errors. For example,
                // psi90 1.0 and psiadj 0.0004 give a standard error of 0.02 and bounds of 0.9608
                // and 1.0392.
                stderr = Math.Sqrt(psiadj);
                double psi90lo = psi90 - 1.96 * stderr;
                double psi90hi = psi90 + 1.96 * stderr;
                Dictionary<string, double> dict_arry10 = RADictionary.ARRYP3;
                Dictionary<string, double> weights = RADictionary.SetWeights("PSI90") as Dictionary<string, double>;
                List<string> generatedRow = new List<string>();
                // Copies as many leading row values as there are non-empty stratifier names. The
                // row's first entries must therefore be the stratum values, in order.
                if (stratifers.Length > 0)
                {
                    var a = stratifers.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    var rv = row.Values.ToArray();
                    int x = 0;
                    foreach (var s in a)
                    {
                        generatedRow.Add(rv[x++]);
                    }

                }
                // After the six summary figures, each indicator contributes six values: its RP,
                // its PP, its rescaled variance, its shrinkage weight, its weight from keys W03 to
                // W15, and its ARRYP3 value. A missing key throws, and the method returns null.
                generatedRow.AddRange(new List<string>()
                {
                    psi90.ToString(),psiadj.ToString(),stderr.ToString(),psirarr.ToString(),psi90lo.ToString(),psi90hi.ToString(),
                    (row.ContainsKey("RPPS03") && double.TryParse(row["RPPS03"],out d) ? d : 0).ToString(),(row.ContainsKey("PPPS03") && double.TryParse(row["PPPS03"],out d) ? d : 0).ToString(),rseq[0].ToString(),SW[0].ToString(),weights["W03"].ToString(),dict_arry10["PS03"].ToString(),
                    (row.ContainsKey("RPPS06") && double.TryParse(row["RPPS06"],out d) ? d : 0).ToString(),(row.ContainsKey("PPPS06") && double.TryParse(row["PPPS06"],out d) ? d : 0).ToString(),rseq[1].ToString(),SW[1].ToString(),weights["W06"].ToString(),dict_arry10["PS06"].ToString(),
                    (row.ContainsKey("RPPS08") && double.TryParse(row["RPPS08"],out d) ? d : 0).ToString(),(row.ContainsKey("PPPS08") && double.TryParse(row["PPPS08"],out d) ? d : 0).ToString(),rseq[2].ToString(),SW[2].ToString(),weights["W08"].ToString(),dict_arry10["PS08"].ToString(),
                    (row.ContainsKey("RPPS09") && double.TryParse(row["RPPS09"],out d) ? d : 0).ToString(),(row.ContainsKey("PPPS09") && double.TryParse(row["PPPS09"],out d) ? d : 0).ToString(),rseq[3].ToString(),SW[3].ToString(),weights["W09"].ToString(),dict_arry10["PS09"].ToString(),
                    (row.ContainsKey("RPPS10") && double.TryParse(row["RPPS10"],out d) ? d : 0).ToString(),(row.ContainsKey("PPPS10") && double.TryParse(row["PPPS10"],out d) ? d : 0).ToString(),rseq[4].ToString(),SW[4].ToString(),weights["W10"].ToString(),dict_arry10["PS10"].ToString(),
                    (row.ContainsKey("RPPS11") && double.TryParse(row["RPPS11"],out d) ? d : 0).ToString(),(row.ContainsKey("PPPS11") && double.TryParse(row["PPPS11"],out d) ? d : 0).ToString(),rseq[5].ToString(),SW[5].ToString(),weights["W11"].ToString(),dict_arry10["PS11"].ToString(),
                    (row.ContainsKey("RPPS12") && double.TryParse(row["RPPS12"],out d) ? d : 0).ToString(),(row.ContainsKey("PPPS12") && double.TryParse(row["PPPS12"],out d) ? d : 0).ToString(),rseq[6].ToString(),SW[6].ToString(),weights["W12"].ToString(),dict_arry10["PS12"].ToString(),
                    (row.ContainsKey("RPPS13") && double.TryParse(row["RPPS13"],out d) ? d : 0).ToString(),(row.ContainsKey("PPPS13") && double.TryParse(row["PPPS13"],out d) ? d : 0).ToString(),rseq[7].ToString(),SW[7].ToString(),weights["W13"].ToString(),dict_arry10["PS13"].ToString(),
                    (row.ContainsKey("RPPS14") && double.TryParse(row["RPPS14"],out d) ? d : 0).ToString(),(row.ContainsKey("PPPS14") && double.TryParse(row["PPPS14"],out d) ? d : 0).ToString(),rseq[8].ToString(),SW[8].ToString(),weights["W14"].ToString(),dict_arry10["PS14"].ToString(),
                    (row.ContainsKey("RPPS15") && double.TryParse(row["RPPS15"],out d) ? d : 0).ToString(),(row.ContainsKey("PPPS15") && double.TryParse(row["PPPS15"],out d) ? d : 0).ToString(),rseq[9].ToString(),SW[9].ToString(),weights["W15"].ToString(),dict_arry10["PS15"].ToString(),
                });

                return generatedRow;
            }
            catch (Exception ex)
            {
                // Any failure, including a missing key or a failed cast, comes back as null, so
                // callers must check the result.
                return null;
            }
        }


        #region Post Processing Report

        /// <summary>
        /// To be called after the Provider Reports are created
        /// Writes the Provider_Observed or Provider_RA report to Provider_Combined.csv
        /// </summary>
        internal static void PostProcessingReport(string outputLocation, string stratList, bool isRA)
        {
            // Keyed by a report label. This method only ever adds one table.
            Dictionary<string, DataTable> dts = new Dictionary<string, DataTable>();

            // isRA chooses between PSI_ProvRA.csv and PSI_ProvObserved.csv in outputLocation.
            string obce = isRA ? "RA" : "Observed";
            var fileName = $"PSI_Prov{obce}.csv";

            using (StreamReader tr = new StreamReader(Path.Combine(outputLocation, fileName)))
            using (var rdr = new CsvReader(tr))
            using (var dr = new CsvDataReader(rdr))
            {
                DataTable dt = new DataTable();
                // CsvDataReader takes the column names from the file's first line.
                dt.Load(dr);
                dts.Add($"PSI_{obce}", dt);
            }

            DataTable _data = new DataTable();
            // dts always holds one table here, so CombineDataTables returns that same table
            // unchanged.
            if (dts.Count >= 1)
            {
                // stratList is used only when more than one table is combined.
                _data = CombineDataTables(dts, stratList.Split(",", StringSplitOptions.None).ToList());
            }

            using (StreamWriter writer = new StreamWriter(Path.Combine(outputLocation, "Provider_Combined.csv")))
            {

                // Column names and values are joined with bare commas, without quoting.
                writer.WriteLine(String.Join(",", _data.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToList()));
                foreach (var dataRow in _data.Rows.Cast<DataRow>().Select(x => x).ToList())
                {
                    List<string> row = new List<string>();
                    foreach (DataColumn dc in _data.Columns)
                    {
                        // Empty cells load as DBNull, whose ToString is an empty string.
                        row.Add(dataRow[dc].ToString());
                    }
                    writer.WriteLine(String.Join(",", row));
                }
            }
        }

        /// <summary>
        /// Combine Datables.
        /// Requires columns of the second dataTable to match the first
        /// </summary>
        /// <param name="reportData">Dictionary of keyname & table data</param>
        /// <returns>1 combined table</returns>
        private static DataTable CombineDataTables(Dictionary<string, DataTable> reportData, List<string> selectStrats)
        {
            // A single table is returned as the same instance, with no copy made. With several
            // tables, the output has the non-empty stratifier columns first and then the other
            // column names, sorted, leaving out any name containing "TYPE". Rows of the first
            // table in enumeration order are copied in. Rows of later tables fill the empty cells
            // of the first row with equal stratifier values, or are appended when no row matches.
            DataTable dt = new DataTable();
            if (reportData.Count == 1)
            {
                dt = reportData.FirstOrDefault().Value;
            }
            else
            {
                List<string> allcolumns = new List<string>();
                foreach (KeyValuePair<string, DataTable> r in reportData)
                {
                    // Adds only names not yet collected. The "TYPE" test here is case-sensitive;
                    // the copy loops below compare in upper case.
                    var columns = r.Value.Columns.Cast<DataColumn>().Where(x => allcolumns.Contains(x.ColumnName) == false && selectStrats.Contains(x.ColumnName) == false && x.ColumnName.IndexOf("TYPE") < 0).Select(x => x.ColumnName).ToList();
                    // The whole list is sorted again after each table is added.
                    allcolumns = allcolumns.Concat(columns).OrderBy(c => c).ToList();
                }
                // Blank stratifier names are dropped, so an empty stratList adds no leading
                // columns.
                allcolumns = selectStrats.Where(wh => wh != "").Concat(allcolumns).ToList();
                //add combined column heading from dts
                foreach (string colstr in allcolumns)
                {
                    dt.Columns.Add(colstr);
                }
                int m = 0;
                foreach (var data in reportData.Select(r => r.Value))
                {
                    m++;
                    foreach (var x in data.Rows.Cast<DataRow>().Select(x => x))
                    {
                        // m counts tables, so only the first table's rows are added without
                        // looking for a match.
                        if (m == 1)
                        {
                            DataRow dr = dt.NewRow();
                            foreach (DataColumn c in data.Columns)
                            {
                                if (c.ColumnName.ToUpper().IndexOf("TYPE") < 0) dr[c.ColumnName] = x[c.ColumnName];
                            }
                            dt.Rows.Add(dr);
                        }
                        else
                        {
                            // Narrows all existing rows, one stratifier at a time, to those whose
                            // text equals this row's value in that column.
                            List<DataRow> rows = dt.Rows.Cast<DataRow>().Select(x => x).ToList();
                            foreach (string strat in selectStrats.Where(wh=>wh!=""))
                                rows = rows.Where(existing => { return existing[strat].ToString() == x[strat].ToString(); }).Select(existing => existing).ToList();

                            // Only the first match is updated, and only in empty cells. Where two
                            // tables disagree, the earlier table's value stays.
                            if (rows.Count() > 0)
                            {
                                var rowToAdd = rows.FirstOrDefault();
                                foreach (DataColumn c in data.Columns)
                                {
                                    if ((c.ColumnName.ToUpper().IndexOf("TYPE") < 0) && (rowToAdd[c.ColumnName] == null || string.IsNullOrEmpty(rowToAdd[c.ColumnName].ToString())))
                                        rowToAdd[c.ColumnName] = x[c.ColumnName];
                                }
                            }
                            else
                            {
                                // A stratum not yet present becomes a new row holding this table's
                                // values.
                                DataRow dr = dt.NewRow();
                                foreach (DataColumn c in data.Columns)
                                {
                                    if (c.ColumnName.ToUpper().IndexOf("TYPE") < 0) dr[c.ColumnName] = x[c.ColumnName];
                                }
                                dt.Rows.Add(dr);
                            }
                        }
                    }
                }
            }
            return dt;
        }
        #endregion
    }
}
