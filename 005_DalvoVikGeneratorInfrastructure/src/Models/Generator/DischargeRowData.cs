/*
 * Holds one row as a string-keyed dictionary and reads a few named columns from it.
 */
using DalvoVik.Generator.Infrastructure.Models.Generator;
using System.Collections.Generic;

namespace DalvoVik.Generator.Infrastructure.Models.Generator
{
    public class DischargeRowData
    {

        /// <summary>
        /// Dict then refers to allVars itself, not to a copy. With clearDict true, the previous
        /// dictionary is emptied first, and any other holder of that dictionary also sees it empty.
        /// </summary>
        public void Init(Dictionary<string, string> allVars, bool clearDict = true)
        {
            if (clearDict)
                Dict.Clear();

            Dict = allVars;
        }

        public void Init()
        {
        }

        public int GetICDVER()
        {
            // Throws KeyNotFoundException if ICDVER is absent and FormatException if its value is
            // not an integer. The other getters throw only when their key is missing.
            return int.Parse(Dict["ICDVER"]);
        }

        public string GetRACECAT()
        {
            return Dict["RACECAT"];
        }

        public string GetPAYCAT()
        {
            return Dict["PAYCAT"];
        }

        public string GetSEXCAT()
        {
            return Dict["SEXCAT"];
        }

        public Dictionary<string, string> Dict = new Dictionary<string, string>();
    }
}
