/*
 * Implements the named row functions used in rule evaluation, including format lookup, substring,
 * missing-value tests, number formatting and diagnosis scans, all on string values. PUT is the
 * core routine: it upper-cases the format name and either pads, truncates or looks the value up in
 * the tables on the given Operators. The MDX routines run PUT over the DX columns of a discharge
 * row and report "1" as soon as one of them maps to "1". Results are returned as strings, with "1"
 * and "0" used as flags.
 */
using DalvoVik.Generator.Infrastructure.Models.Generator;
using MelleRa.Helpers;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace MelleRa.Macros
{
    public static class Macro
    {
        public static string PUT(Operators operators,string value, string FMT)
        {
           return PutDefault(operators,value, FMT.ToUpper()); 
        }

        private static string PutDefault(Operators operators,string value, string FMT)
        {


            // Handles "Z" and a single digit, so "Z5" turns "42" into "00042". A format like "Z10"
            // has three characters and is not handled here.
            if (FMT.ToUpper().StartsWith("Z") && FMT.Length == 2 )
            {
                if (int.TryParse(FMT[1].ToString(), out int result))
                {
                    return value.PadLeft(result,'0');
                }
            }

            if(FMT == "BLANK")
            {
                return "0";
            }

            int testResult = 0;
            if (int.TryParse(FMT, out testResult))
            {
                // A purely numeric format returns the value unchanged when it is shorter than that
                // number, and otherwise only its first that many characters.
                return value.Length<testResult? value : value.Substring(0,testResult);
            }


            // An unknown format name maps every value to "0".
            if (!operators.lookupDict.ContainsKey(FMT))
            {
                return "0";
            }


            Dictionary<object, string> tempDict= operators.lookupDict[FMT];
            string outPut;

            // Range formats: each key is a [min, max] pair, and a bound that is not an integer
            // leaves that side open. The value must be an integer. For example, the key ["1","5"]
            // matches "3", and the first matching entry in dictionary order wins.
            if (operators.specialDicKey.Contains(FMT))
            {
                var result = tempDict.Where(p =>
                {
                    if (!(p.Key is IList))
                    {
                        return false;
                    }
                    List<string> itemKeys = (List<string>)p.Key;
                    int rangeMin, rangeMax, test;
                    var leftFlag =
                        int.TryParse(itemKeys[0].ToString(), out rangeMin);
                    var rightFlag =
                        int.TryParse(itemKeys[1].ToString(), out rangeMax);
                    var testFlag =
                        int.TryParse(value, out test);

                    if (leftFlag && rightFlag && testFlag)
                    {
                        return rangeMin <= test && !(test > rangeMax);
                    }

                    if (testFlag)
                    {
                        if (!leftFlag && rightFlag)
                        {
                            return test <= rangeMax;
                        }
                        else if (leftFlag && !rightFlag)
                        {
                            return rangeMin <= test;
                        }
                        else
                        {
                            return false;
                        }
                    }
                    else
                    {
                        return false;
                    }

                }).Select(p => p.Value).ToList();

                outPut = result.Count > 0 ? result[0] : "0";
            }
            else
            {
                // Plain formats need an exact key match, and a miss gives "0".
                tempDict.TryGetValue(value, out outPut);
                outPut = outPut ?? "0";
            }

            int outPutResult=-1;
            // A result that parses as an integer is written back in canonical form, so "007"
            // becomes "7". Any other result is returned as it is.
            return int.TryParse(outPut, out outPutResult) ? outPutResult.ToString() : outPut;


        }

        /// <summary>
        /// pos is 1-based, so SubStr("12345","2","3") gives "234". A position below 1, or an
        /// argument that is not an integer, returns the value unchanged.
        /// </summary>
        public static string SubStr(string  value, string pos, string len)
        {
            string result = value;
            if (int.TryParse(pos, out int str_pos) && int.TryParse(len, out int str_len))
            {
                if (str_pos - 1 >= 0)
                {
                    // When the position plus the length runs past the end of the value, the rest
                    // of the value from the position is returned.
                    result = value.Substring(str_pos - 1, Math.Min(str_len, value.Length - str_pos + 1));
                }
            }
            return result;
        }

        /// <summary>
        /// Only removes leading and trailing whitespace; inner spaces are kept.
        /// </summary>
        public static string Compress(string value)
        {
            return value.Trim();
        }

        public static bool Not(bool isTrue) {
            return !isTrue;  
        }

        public static string MDX(DischargeRowData dischargeRowData, Operators operators, string FMT)
        {
            // NDX is read again from the control variables on every pass, and it defaults to 35.
            // The row's Dict must contain every key from DX1 up to that count.
            for (int index = 1; index <= int.Parse(operators.GetControlVar("&NDX.")); index++)
            {
                if (PUT(operators,dischargeRowData.Dict[$"DX{index}"], FMT.ToUpper()).Equals("1"))
                {
                    return "1";
                }
            }
            return "0";
        }

        public static string MDX1(DischargeRowData dischargeRowData, Operators operators, string FMT)
        {
            if (PUT(operators,dischargeRowData.Dict["DX1"], FMT.ToUpper()).Equals("1"))
            {
                return "1";
            }

            return "0";
        }

        public static string MDX2(DischargeRowData dischargeRowData, Operators operators, string FMT)
        {
            // Same scan as MDX, but it starts at DX2 and ignores DX1.
            for (int index = 2; index <= int.Parse(operators.GetControlVar("&NDX.")); index++)
            {
                if (PUT(operators,dischargeRowData.Dict[$"DX{index}"], FMT.ToUpper()).Equals("1"))
                {
                    return "1";
                }
            }
            return "0";
        }

        internal static string Missing(string item)
        {
            // Null, empty, whitespace-only, "missing" and "." all count as missing and give "1".
            if( string.IsNullOrEmpty(item) || string.IsNullOrWhiteSpace(item) )
                return "1";
            else if (item.Equals("missing") || item.Equals("."))
                return "1";
            else
                return "0";
        }

        internal static string MISSING(string item)
        {
            return Missing(item);
        }

        internal static string SUBSTR(string item, string startPosition, string length)
        {
            // Null or empty input is returned as it is, before any position is parsed.
            if(string.IsNullOrEmpty(item))
                return item;

            return SubStr(item, startPosition, length);
        }

        internal static string INPUT(string item, string FMT)
        {
            return InputDefault(item, FMT);
        }

        internal static string InputDefault(string item, string FMT)
        {
            //This function in this Format 3.2
            
            if (string.IsNullOrEmpty(FMT))
                return item;

             // A format like "3.2" formats the value with two decimals; an item that does not
             // parse as a double, such as a blank one, is returned unchanged.
             if(FMT.Contains(".") && double.TryParse(FMT, out _))
            {
             string[] args = FMT.Split('.');
                if (int.TryParse(args[1], out int pattern))
                {
                    // Builds a format such as "{0:N2}". N formatting uses the current culture, so
                    // 1234.5 can come out as "1,234.50", with a group separator.
                    string replacement = $"{{0:N{pattern}}}";
                    if (double.TryParse(item, out double number))
                        return string.Format(replacement,number);
                }
            }

            return item;
        }

        internal static string FPSTCO(string prefix)
        {
            if (string.IsNullOrEmpty(prefix))
                return null;

            // Looks up the code in RADictionary.FIPSTATE. A code that is not there gives null,
            // just as an empty input does.
            if (RACalculation.RADictionary.FIPSTATE.Keys.Contains(prefix.ToString()))
                return RACalculation.RADictionary.FIPSTATE[prefix.ToString()];
            else
                return null;
        }
    }
}
