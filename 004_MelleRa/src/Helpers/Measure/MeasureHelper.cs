/*
 * Loads a module's format CSV, found in the Data folder beside the running assembly, into the
 * lookup collections of a caller-supplied Operators object. Each row becomes an entry in a
 * per-variable dictionary, keyed by a single value or by a start/end list. Range-keyed and
 * comorbidity variables are also listed separately.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;

#endregion

namespace MelleRa.Helpers.Measure;

public class MeasureHelper
{
    #region public method

    /// <summary>
    /// Returns false if the file is missing or an FMT row is met, and true once every row has been
    /// read; the collections on operators are changed in place, so they must already exist.
    /// </summary>
    public static bool SetupFormatFile(string module, ref Operators operators)
    {
        string moduleAssemblyPath = Assembly.GetExecutingAssembly().Location;
        string formatFilePath = Path.Combine(Path.GetDirectoryName(moduleAssemblyPath), "Data", module + "_Formats.csv");
        if (!Environment.OSVersion.Platform.ToString().ToLower().Contains("win")) {
            formatFilePath = formatFilePath.Replace('\\', '/');
        }
        if (!File.Exists(formatFilePath)) { return false; }
        else {
            using (StreamReader sr = new StreamReader(formatFilePath))
            {
                // The first 11 lines are header and are discarded whatever they hold.
                int headerLine = 11;
                for (var j = 0; j < headerLine; j++)
                {
                     string lineContentTemp = sr.ReadLine();        
                }
                while (!sr.EndOfStream)
                {
                    string lineContent = sr.ReadLine();
                    var values = lineContent.Split(new[] { "," }, StringSplitOptions.None).ToList();
                    // Split is a plain comma split, so a comma inside a quoted field adds an extra
                    // field.
                    if (values.Count < 9) { continue; }
                    // Returning here keeps any rows already added from earlier lines.
                    if (values[0].StartsWith("FMT")) { 
                        return false; 
                    }
                    string lookupName = values[0].Replace("\"", "");
                    string lookupValue = values[2].Replace("\"", "");
                    string lookupValueEnd = values[3].Replace("\"", "");
                    string lookupVariableDesigntor = values[4].Replace("\"", "");
                    // IndexOf > 0 ignores the first column, so a row is a comorbidity only when a
                    // later field is exactly the quoted word Comorbidities.
                    string lookupType = values.IndexOf("\"Comorbidities\"") > 0 ? "Comorbidities":"Normal";
                    // A comorbidity row whose designator is not YES is keyed by that designator in
                    // upper case and given the value 1; a YES row gets 1 under its upper-case
                    // name, and any other row stores the designator text.
                    string variableName = lookupType == "Comorbidities" && lookupVariableDesigntor != "YES" ? lookupVariableDesigntor.ToUpper() : lookupName.ToUpper();
                    string variableValue = lookupVariableDesigntor;
                    if (lookupType == "Comorbidities" && lookupVariableDesigntor != "YES") variableValue = "1";
                    else if(lookupVariableDesigntor == "YES") variableValue = "1";

                    if(lookupType == "Comorbidities" && !String.IsNullOrEmpty(variableName))
                    {
                        operators.lookupComorbVars.Add(variableName);                 
                    }

                     
                    if (!operators.lookupDict.ContainsKey(variableName)) operators.lookupDict.Add(variableName, new Dictionary<object, string>());
                    List<string> lookupRange = new List<string>();
                    lookupRange.Add(lookupValue);
                    lookupRange.Add(lookupValueEnd);
                    if (!operators.lookupDict[variableName].ContainsKey(lookupRange))
                    {
                        // Example: AGE with start 18, end 64 and designator ADULT stores
                        // lookupDict[AGE][[18,64]] = ADULT and lists AGE in specialDicKey; start
                        // and end both 5 store the string key 5, and TryAdd keeps the first value
                        // if 5 repeats.
                        if (lookupValue == lookupValueEnd)
                        {
                            operators.lookupDict[variableName].TryAdd(lookupValue, variableValue);
                        }
                        else
                        {
                            operators.lookupDict[variableName].Add(lookupRange, variableValue);

                            if(!operators.specialDicKey.Contains(variableName))
                                operators.specialDicKey.Add(variableName);
                        }
                    }
                }
            }
            return true;
        }
    }
    #endregion
}
