/*
 * Builds per-row case-detail XML for the PSI generator and evaluates procedure-day rules for
 * individual discharge rows. Both generate overloads reset descriptionDic and pass the operators,
 * the risk-adjustment dictionary and the input to PSI_HOSP_MEASURES_OUTFILE_MEAS, which writes
 * CaseDetail_{indicator}_row{row}.xml. The PS methods each read day values from a row's Dict and
 * act only when the control variable "&PRDAY." is "1". They compare a procedure day against ORDAY,
 * set or clear a flag entry in the same Dict, and return that entry's current value. PS4 reads
 * MPRDAY_LAST, a key that PS11N stores in the row.
 */
using DalvoVik.Generator.Common;
using DalvoVik.Generator.Infrastructure;
using DalvoVik.Generator.Infrastructure.Models.Generator;
using PSIGenerator.Helpers;
using PSIGenerator.Macros;
using PSIGenerator.RACalculation;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace PSIGenerator.CaseDetails
{
    [Generator("PSI", "casedetail")]
    public partial class CaseDetails : GeneratorBase
    {
        /// <summary>
        /// Recreated at the start of each generate call, so entries from an earlier run do not
        /// carry into the next.
        /// </summary>
        Dictionary<string, string> descriptionDic;

        public void generate(Operators operators, RADictionary raDictionary, string inputdata, string outputfolder = null, int row = 2, string curIndicator = "")
        {
            descriptionDic = new Dictionary<string, string>();

            // A null folder falls back to the directory of the executing assembly.
            outputfolder = outputfolder ?? Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // The file name comes from the indicator and row: indicator "PS04" with row 2 gives
            // CaseDetail_PS04_row2.xml, and a later call with the same pair overwrites that file.
            PSI_HOSP_MEASURES_OUTFILE_MEAS(operators, raDictionary, inputdata, outputfolder, string.Format("CaseDetail_{0}_row{1}.xml", curIndicator, row.ToString()), row, curIndicator);
        }

        /// <summary>
        /// Writes the XML to the assembly directory with a new Operators instance, then reads the
        /// same file back and returns its text. The write must finish before the read.
        /// </summary>
        public string generate(string inputdata, RADictionary raDictionary, int row, string curIndicator)
        {
            descriptionDic = new Dictionary<string, string>();

            var psi = new PSIGenerator.Helpers.Operators();
            PSI_HOSP_MEASURES_OUTFILE_MEAS(psi, raDictionary, inputdata, Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), string.Format("CaseDetail_{0}_row{1}.xml", curIndicator, row.ToString()), row, curIndicator);
            // The read rebuilds the file name with the same format string as the write, so the two
            // must stay in step.
            var res = File.ReadAllText(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), string.Format("CaseDetail_{0}_row{1}.xml", curIndicator, row.ToString())));
            return res;
        }

        /// <summary>
        /// Returns "999" when the name is "Race" or "Pay1" in any letter case, and an empty string
        /// for any other name.
        /// </summary>
        public string CreateFakePAY1_RACE(string var)
        {
            if (var.Equals("Race", StringComparison.OrdinalIgnoreCase) || var.Equals("Pay1", StringComparison.OrdinalIgnoreCase))
            {
                return "999";
            }
            else
            {
                return "";
            }

        }

        /// <summary>
        /// Returns "0" whatever the inputs are, because both conditional blocks are empty.
        /// </summary>
        public string LABEL_QIS(Operators operators, string flag, string qi_num, string qi_name)
        {
            if (operators.compare(Macro.substr(qi_num, "1", "4"), "PS04", "eq") && operators.compare(qi_num, "PS04", "ne"))
            {
            }

            if (operators.compare("&PRDAY.", "0", "eq") && operators.compare(flag, "1", "eq"))
            {
            }

            return "0";
        }

        public string PS4(DischargeRowData dischargeRowData, Operators operators)
        {
            // The guard requires both days to be non-empty, so the "-1" fallbacks inside the
            // comparison never take effect. A value that is not numeric makes int.Parse throw a
            // FormatException.
            if (operators.GetControlVar("&PRDAY.") == "1"
                && !string.IsNullOrEmpty(dischargeRowData.Dict["ORDAY"])
                && !string.IsNullOrEmpty(dischargeRowData.Dict["MPRDAY_LAST"]))
            {
                // If MPRDAY_LAST is 5 and ORDAY is 3, then 5 >= 3 and CHK_FTR5PR becomes "1". A
                // procedure on the same day also sets the flag.
                if (int.Parse(string.IsNullOrEmpty(dischargeRowData.Dict["MPRDAY_LAST"]) ? "-1" : dischargeRowData.Dict["MPRDAY_LAST"]) >= int.Parse(string.IsNullOrEmpty(dischargeRowData.Dict["ORDAY"]) ? "-1" : dischargeRowData.Dict["ORDAY"]))
                {
                    dischargeRowData.Dict["CHK_FTR5PR"] = "1";
                }
            }

            // Returns an empty string if neither this call nor earlier code set the key.
            return dischargeRowData.Dict.ContainsKey("CHK_FTR5PR") ? dischargeRowData.Dict["CHK_FTR5PR"] : "";
        }

        public string PS9(DischargeRowData dischargeRowData, Operators operators)
        {
            if (operators.GetControlVar("&PRDAY.") == "1"
                && !string.IsNullOrEmpty(dischargeRowData.Dict["ORDAY"])
                && !string.IsNullOrEmpty(dischargeRowData.Dict["MPRDAY"]))
            {
                // The strict < clears TPPS09 only when the procedure falls before ORDAY: MPRDAY 2
                // and ORDAY 4 clear it, while equal days keep it.
                if (int.Parse(string.IsNullOrEmpty(dischargeRowData.Dict["MPRDAY"]) ? "-1" : dischargeRowData.Dict["MPRDAY"]) < int.Parse(string.IsNullOrEmpty(dischargeRowData.Dict["ORDAY"]) ? "-1" : dischargeRowData.Dict["ORDAY"]))
                {
                    dischargeRowData.Dict["TPPS09"] = "";
                }
            }

            return dischargeRowData.Dict.ContainsKey("TPPS09") ? dischargeRowData.Dict["TPPS09"] : "";
        }

        public string PS10(DischargeRowData dischargeRowData, Operators operators)
        {
            if (operators.GetControlVar("&PRDAY.") == "1"
                && !string.IsNullOrEmpty(dischargeRowData.Dict["ORDAY"])
                && !string.IsNullOrEmpty(dischargeRowData.Dict["MPRDAY"]))
            {
                // Unlike PS9, <= also clears TPPS10 when MPRDAY equals ORDAY.
                if (int.Parse(string.IsNullOrEmpty(dischargeRowData.Dict["MPRDAY"]) ? "-1" : dischargeRowData.Dict["MPRDAY"]) <= int.Parse(string.IsNullOrEmpty(dischargeRowData.Dict["ORDAY"]) ? "-1" : dischargeRowData.Dict["ORDAY"]))
                {
                    dischargeRowData.Dict["TPPS10"] = "";
                }
            }

            return dischargeRowData.Dict.ContainsKey("TPPS10") ? dischargeRowData.Dict["TPPS10"] : "";
        }


        public string PS11N(DischargeRowData dischargeRowData, Operators operators, string FMT, string DAYS)
        {
            // Stores MPRDAY_LAST first, because the guard and the comparison below read it from
            // the Dict.
            dischargeRowData.Dict["MPRDAY_LAST"] = Macro.MPRDAY_LAST(dischargeRowData, operators, FMT);

            if (operators.GetControlVar("&PRDAY.") == "1"
                && !string.IsNullOrEmpty(dischargeRowData.Dict["ORDAY"])
                && !string.IsNullOrEmpty(dischargeRowData.Dict["MPRDAY_LAST"]))
            {
                // The threshold is ORDAY plus DAYS: with ORDAY 3 and DAYS 2 it is 5, so an
                // MPRDAY_LAST of 6 sets TPPS11 to "1". DAYS is parsed here without a guard.
                if (int.Parse(string.IsNullOrEmpty(dischargeRowData.Dict["MPRDAY_LAST"]) ? "-1" : dischargeRowData.Dict["MPRDAY_LAST"]) >= int.Parse(string.IsNullOrEmpty((int.Parse(dischargeRowData.Dict["ORDAY"]) + int.Parse(DAYS)).ToString()) ? "-1" : (int.Parse(dischargeRowData.Dict["ORDAY"]) + int.Parse(DAYS)).ToString()))
                {
                    dischargeRowData.Dict["TPPS11"] = "1";
                }
            }

            // Returns the computed MPRDAY_LAST, not TPPS11.
            return dischargeRowData.Dict.ContainsKey("MPRDAY_LAST") ? dischargeRowData.Dict["MPRDAY_LAST"] : "";
        }

        public string PS11(DischargeRowData dischargeRowData, Operators operators)
        {
            if (operators.GetControlVar("&PRDAY.") == "1"
                && !string.IsNullOrEmpty(dischargeRowData.Dict["ORDAY"])
                && !string.IsNullOrEmpty(dischargeRowData.Dict["MPRDAY"]))
            {
                // Clears TPPS11 only when MPRDAY is strictly before ORDAY, so this method can undo
                // a "1" that PS11N set.
                if (int.Parse(string.IsNullOrEmpty(dischargeRowData.Dict["MPRDAY"]) ? "-1" : dischargeRowData.Dict["MPRDAY"]) < int.Parse(string.IsNullOrEmpty(dischargeRowData.Dict["ORDAY"]) ? "-1" : dischargeRowData.Dict["ORDAY"]))
                {
                    dischargeRowData.Dict["TPPS11"] = "";
                }
            }

            return dischargeRowData.Dict.ContainsKey("TPPS11") ? dischargeRowData.Dict["TPPS11"] : "";
        }

        public string PS12(DischargeRowData dischargeRowData, Operators operators)
        {
            if (operators.GetControlVar("&PRDAY.") == "1"
                && !string.IsNullOrEmpty(dischargeRowData.Dict["ORDAY"])
                && !string.IsNullOrEmpty(dischargeRowData.Dict["MPRDAY"]))
            {
                // Uses <= like PS10, so a procedure on ORDAY itself also clears TPPS12.
                if (int.Parse(string.IsNullOrEmpty(dischargeRowData.Dict["MPRDAY"]) ? "-1" : dischargeRowData.Dict["MPRDAY"]) <= int.Parse(string.IsNullOrEmpty(dischargeRowData.Dict["ORDAY"]) ? "-1" : dischargeRowData.Dict["ORDAY"]))
                {
                    dischargeRowData.Dict["TPPS12"] = "";
                }
            }

            return dischargeRowData.Dict.ContainsKey("TPPS12") ? dischargeRowData.Dict["TPPS12"] : "";
        }

        public string PS14(DischargeRowData dischargeRowData, Operators operators)
        {
            // At least one of MPRDAYA and MPRDAYA2 must be present, along with MPRDAY_LAST_B.
            if (operators.GetControlVar("&PRDAY.") == "1"
                && (!string.IsNullOrEmpty(dischargeRowData.Dict["MPRDAYA"])
                || !string.IsNullOrEmpty(dischargeRowData.Dict["MPRDAYA2"]))
                && !string.IsNullOrEmpty(dischargeRowData.Dict["MPRDAY_LAST_B"]))
            {
                // MPRDAY_LAST_B must be no later than each present MPRDAYA value, and an empty one
                // counts as satisfied. With LAST_B 4, MPRDAYA 6 and MPRDAYA2 empty, TPPS14 is
                // cleared.
                if ((int.Parse(string.IsNullOrEmpty(dischargeRowData.Dict["MPRDAY_LAST_B"]) ? "-1" : dischargeRowData.Dict["MPRDAY_LAST_B"]) <= int.Parse(string.IsNullOrEmpty(dischargeRowData.Dict["MPRDAYA"]) ? "-1" : dischargeRowData.Dict["MPRDAYA"])
                    || string.IsNullOrEmpty(dischargeRowData.Dict["MPRDAYA"])
                    )
                    &&
                    (int.Parse(string.IsNullOrEmpty(dischargeRowData.Dict["MPRDAY_LAST_B"]) ? "-1" : dischargeRowData.Dict["MPRDAY_LAST_B"]) <= int.Parse(string.IsNullOrEmpty(dischargeRowData.Dict["MPRDAYA2"]) ? "-1" : dischargeRowData.Dict["MPRDAYA2"])
                    || string.IsNullOrEmpty(dischargeRowData.Dict["MPRDAYA2"])
                    )
                    )
                {
                    dischargeRowData.Dict["TPPS14"] = "";
                }
            }

            return dischargeRowData.Dict.ContainsKey("TPPS14") ? dischargeRowData.Dict["TPPS14"] : "";
        }
    }
}
