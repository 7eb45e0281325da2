/*
 * Loads CSV format tables from the Data folder beside the executing assembly into the lookup
 * dictionaries on Operators. It can also load GEE and logistic coefficient files into
 * RADictionary.GEEDict. SetupFormatFile is the entry point: it reads the module's main format
 * file, then calls SetupComorbFormat only when asked, and SetupGEEFile only when asked and the
 * previous step did not fail. Each format row maps a label to a value, keyed either by a single
 * code string or by a two-element list holding a range start and end. Labels that have range keys
 * are recorded in specialDicKey. GetLineCountFromMeasureFile separately counts newline bytes in a
 * measure file.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using PSIGenerator.RACalculation;

namespace PSIGenerator.Helpers.Measure
{
    public class MeasureHelper
    {
        /// <summary>
        /// Returns false when the format file is missing or when a data row's first column starts
        /// with "FMT". Entries added before such a row stay in operators. The dictionaries live on
        /// the caller's objects, so repeated calls add to what is already there.
        /// </summary>
        internal static Boolean SetupFormatFile(string module, ref Operators operators, ref RADictionary raDicationary, Boolean isLoadComorb = false, Boolean isLoadGEE = false)
        {
            var measfmtfname = Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "Data", module + "_Formats.csv");
            // On platforms whose name does not contain "win", backslashes in the path are turned
            // into forward slashes.
            if (Environment.OSVersion.Platform.ToString().ToLower().Contains("win"))
            {
            }
            else
            {
                measfmtfname = measfmtfname.Replace('\\', '/');
            }
            if (!File.Exists(measfmtfname))
            {
                return false;
            }

            using (var rdr2 = new StreamReader(measfmtfname))
            {
                // The first 11 lines are treated as header and skipped. Rows with fewer than 9
                // fields are ignored. Fields are split on every comma, so a quoted field that
                // contains a comma shifts the later columns.
                int nskip = 11;
                int i = 0;
                for (i = 0; i < nskip; i++)
                {
                    rdr2.ReadLine();
                }
                string par0, par2, par3, par4, dictnm, dicvarlabel;
                while (!rdr2.EndOfStream)
                {
                    var line1 = rdr2.ReadLine().Split(new string[] { "," }, StringSplitOptions.None).ToList();
                    if (line1.Count < 9)
                    {
                        continue;
                    }

                    if (line1[0].StartsWith("FMT"))
                    {
                        return false;
                    }

                    par0 = line1[0].Replace("\"", "");
                    par2 = line1[2].Replace("\"", "");
                    par3 = line1[3].Replace("\"", "");
                    par4 = line1[4].Replace("\"", "");

                    // A row counts as comorbidity when a field exactly equal to "Comorbidities",
                    // with its quotes, appears at any position other than the first.
                    dictnm = line1.IndexOf("\"Comorbidities\"") > 0 ? "Comorbidities" : "Normal";
                    // Example: a comorbidity row with par0 "x" and par4 "abc" gets label "ABC" and
                    // value "1". A normal row with par4 "YES" gets label par0 uppercased and value
                    // "1". Any other normal row keeps par4 as its value.
                    dicvarlabel = (((dictnm == "Comorbidities") && (par4 != "YES")) ? par4.ToUpper() : par0.ToUpper());
                    var par4val = par4;
                    if (dictnm == "Comorbidities" && par4 != "YES")
                        par4val = "1";
                    else if (par4 == "YES")
                        par4val = "1";

                    if (dictnm == "Comorbidities" && !string.IsNullOrEmpty(dicvarlabel))
                    {
                        operators.lookupComorbVars.Add(dicvarlabel);
                    }

                    // Ex. TRMSPTYPO
                    if (!operators.lookupDict.ContainsKey(dicvarlabel))
                        operators.lookupDict.Add(dicvarlabel, new Dictionary<object, string>());

                    // Example: par2 "100" and par3 "100" give the plain string key "100". par2
                    // "100" and par3 "199" give a list key, and the label is marked as having
                    // range keys.
                    List<string> keys = new List<string>();
                    keys.Add(par2);
                    keys.Add(par3);
                    if (!operators.lookupDict[dicvarlabel].ContainsKey(keys))
                    {
                        if (par2 == par3)
                        {
                            operators.lookupDict[dicvarlabel].Add(par2, par4val);
                        }
                        else
                        {
                            operators.lookupDict[dicvarlabel].Add(keys, par4val);

                            // Have a special key range
                            if (!operators.specialDicKey.Contains(dicvarlabel))
                                operators.specialDicKey.Add(dicvarlabel);
                        }
                    }


                }
            }

            // load additional _Comorbidities_Formats.csv file
            var isLoaded = isLoadComorb ? SetupComorbFormat(module, ref operators) : true;
            // The GEE files are loaded only when requested and only if the comorbidity step, when
            // requested, returned true.
            if (isLoaded)
                isLoaded = isLoadGEE ? SetupGEEFile(module, ref raDicationary) : true;

            return isLoaded;
        }

        /// <summary>
        /// set up dictionary for comorbidity vars
        /// </summary>
        /// <param name="module"></param>
        /// <param name="operators"></param>
        private static bool SetupComorbFormat(string module, ref Operators operators)
        {
            // Uses the same header skip, column checks and key scheme as SetupFormatFile. Here,
            // however, labels keep their case and are not added to lookupComorbVars.
            var measfmtfname = Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "Data", module + "_Comorbidities_Formats.csv");
            if (Environment.OSVersion.Platform.ToString().ToLower().Contains("win"))
            {
            }
            else
            {
                measfmtfname = measfmtfname.Replace('\\', '/');
            }
            if (!File.Exists(measfmtfname))
            {
                return false;
            }

            using (var rdr2 = new StreamReader(measfmtfname))
            {
                int nskip = 11;
                int i = 0;
                for (i = 0; i < nskip; i++)
                {
                    rdr2.ReadLine();
                }
                string par0, par2, par3, par4, inpfile, dictnm;
                while (!rdr2.EndOfStream)
                {
                    var line1 = rdr2.ReadLine().Split(new string[] { "," }, StringSplitOptions.None).ToList();
                    if (line1.Count < 9)
                    {
                        continue;
                    }

                    if (line1[0].StartsWith("FMT"))
                    {
                        return false;
                    }

                    par0 = line1[0].Replace("\"", "");
                    par2 = line1[2].Replace("\"", "");
                    par3 = line1[3].Replace("\"", "");
                    par4 = line1[4].Replace("\"", "");
                    inpfile = line1[6].Replace("\"", "");


                    // The group is chosen by the seventh column containing "Comorbidites". Such
                    // rows take par4 as the label unless par4 is "YES", and then their value
                    // becomes "1".
                    dictnm = (((inpfile.Contains("Comorbidites")) && (par4 != "YES")) ? par4 : par0);

                    var par4val = par4;
                    if (inpfile.Contains("Comorbidites") && par4 != "YES")
                        par4val = "1";
                    else if (par4 == "YES")
                        par4val = "1";

                    // Ex. TRMSPTYPO
                    if (!operators.lookupDict.ContainsKey(dictnm))
                        operators.lookupDict.Add(dictnm, new Dictionary<object, string>());


                    List<string> keys = new List<string>();
                    keys.Add(par2);
                    keys.Add(par3);
                    if (!operators.lookupDict[dictnm].ContainsKey(keys))
                    {
                        if (par2 == par3)
                        {
                            operators.lookupDict[dictnm].Add(par2, par4val);
                        }
                        else
                        {
                            operators.lookupDict[dictnm].Add(keys, par4val);

                            // Have a special key range
                            if (!operators.specialDicKey.Contains(dictnm))
                                operators.specialDicKey.Add(dictnm);
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Reads every file in Data/GEE whose name starts with "GEE_" or "Logistic_" followed by
        /// the first two characters of module, so module needs at least two characters. Returns
        /// true even when no file matches.
        /// </summary>
        private static Boolean SetupGEEFile(string module, ref RADictionary raDictionary)
        {
            var geeFolderPath = Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "Data", "GEE");
            if (!Environment.OSVersion.Platform.ToString().ToLower().Contains("win"))
            {
                geeFolderPath = geeFolderPath.Replace('\\', '/');
            }
            List<string> geeFileNameList = Directory.GetFiles(geeFolderPath, "GEE_" + module.Substring(0, 2) + "*").ToList().Union(Directory.GetFiles(geeFolderPath, "Logistic_" + module.Substring(0, 2) + "*").ToList()).ToList();
            if (geeFileNameList.Count > 0)
            {
                foreach (string geefileName in geeFileNameList)
                {
                    // ex. "Logistic_" starts at 9, "GEE_" starts at 4
                    int sTIdx = Path.GetFileName(geefileName).StartsWith("Logistic_") ? 9 : 4;
                    // The key is the part of the file name between the prefix and "_age_sex",
                    // found case-insensitively. Example: "GEE_PS03_Age_Sex.csv" gives "PS03".
                    string geeKeyString = Path.GetFileName(geefileName).Substring(sTIdx, Path.GetFileName(geefileName).ToLower().IndexOf("_age_sex") - sTIdx);
                    // An existing key is cleared, so a reload replaces its coefficients instead of
                    // merging them. If two files yield the same key, the later file wins.
                    if (!raDictionary.GEEDict.ContainsKey(geeKeyString))
                        raDictionary.GEEDict.Add(geeKeyString, new Dictionary<string, double>());
                    else
                        raDictionary.GEEDict[geeKeyString].Clear();

                    // Lines before the header row starting with "Variable," (in any case) are
                    // ignored, and the header itself is skipped.
                    bool foundIdx = false;


                    foreach (string geeFileLine in File.ReadLines(geefileName))
                    {
                        if (geeFileLine.StartsWith("Variable,", StringComparison.InvariantCultureIgnoreCase))
                        {
                            foundIdx = true;
                            continue;
                        }

                        // Proceed only if foundIdx is true
                        if (foundIdx)
                        {
                            string[] splitGEEFileLines = geeFileLine.Split(',');

                            // Check if parsing is successful before adding to the dictionary
                            double gvalue;
                            // Rows with fewer than three columns or a third column that is not
                            // numeric are skipped. The parse uses the invariant culture.
                            if (splitGEEFileLines.Length >= 3 && double.TryParse(splitGEEFileLines[2], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out gvalue))
                            {

                                // The first column, the variable name, is the key. A duplicate
                                // name overwrites the earlier value.
                                string gKey = splitGEEFileLines[0];
                                if (!raDictionary.GEEDict[geeKeyString].ContainsKey(gKey))
                                    raDictionary.GEEDict[geeKeyString].Add(gKey, gvalue);
                                else
                                    raDictionary.GEEDict[geeKeyString][gKey] = gvalue;
                            }
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Get count of lines in the input file
        /// </summary>
        /// <param name="measureFilePath"></param>
        /// <returns></returns>
        internal static long GetLineCountFromMeasureFile(string measureFilePath)
        {
            // Counts '\n' bytes in 1 MiB chunks, so a last line with no trailing newline is not
            // counted. Example: "a\nb\n" gives 2, "a\nb" gives 1, and an empty file gives 0.
            long lineCount = 0;

            using (FileStream stream = new FileStream(measureFilePath, FileMode.Open, FileAccess.Read))
            {
                byte[] buffer = new byte[1048576];
                int bytesRead;
                do
                {
                    bytesRead = stream.Read(buffer, 0, buffer.Length);
                    for (int i = 0; i < bytesRead; i++)
                        if (buffer[i] == 10) // 10 is the ASCII value for '\n')
                            lineCount++;
                } while (bytesRead > 0);
            }

            return lineCount;
        }
    }
}
