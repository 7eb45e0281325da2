/*
 * Scores one discharge record's coded fields against named lookup tables held by an Operators
 * instance, for PSI-style flags. put turns a code into a table label. The scan helpers walk the
 * row's DXn or PRn fields, and their POA or day companions, from dischargeRowData.Dict. They
 * return "1"/"0", a count, or an earliest or latest day, always as strings. Many also write
 * results back into the same Dict under fixed keys such as MPRCNT, ORDAY, PRCLS1 to PRCLS4, TPPS03
 * and flag_*, where later readers of the row see them. Loop bounds come from the control variables
 * &NDX., &NPR., &SITE_CNT. and &NOSITE_CNT. through GetControlVar. PSI03_SITESPEC and
 * PSI15_SiteSpec_Numer combine MDX1, MDX2, MDX2Q1 and MDX2Q2 per body-site format.
 */
namespace PSIGenerator.Macros
{
    using DalvoVik.Generator.Infrastructure.Models.Generator;
    using PSIGenerator.Helpers;
    using PSIGenerator.Measures;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Every member is static and the class has no fields, so all state lives in the Operators
    /// argument and in the row's Dict that the methods read and write.
    /// </summary>
    public static class Macro
    {

        /// <summary>
        /// Uppercases the format before delegating, so lookup tables must be keyed by uppercase
        /// names: "poaxmpt_v41fmt" looks up "POAXMPT_V41FMT", and "z3" is handled as "Z3".
        /// </summary>
        public static string put (Operators operators, string value, string FMT)
        {
            return putdefault(operators, value, FMT.ToUpper());
        }

        /// <summary>
        /// 获取指定字段码值对应的标签值
        /// </summary>
        /// <param name="value"></param>
        /// <param name="FMT"></param>
        /// <returns></returns>
        static string putdefault (
            Operators operators,
            string value,
            string FMT)
        {
            //Z_N 格式的类型的处理
            if (FMT.ToUpper().StartsWith("Z") && FMT.Length == 2 && int.TryParse(FMT[1].ToString(), out int length))
            {
                // A two-character format of Z plus one digit left-pads the value with zeros to
                // that width, so Z3 turns "5" into "005"; PadLeft never truncates, so "1234" stays
                // "1234". A Z followed by a non-digit falls through to the table lookup.
                return value.PadLeft(length, '0');
            }
            // BLANK yields "0" without consulting any table.
            if (FMT == "BLANK")
                return "0";


            // A format name absent from lookupDict yields "0", which callers that compare the
            // result with "1" treat as a non-match.
            if (!operators.lookupDict.ContainsKey(FMT))
                return "0";

            var dict = operators.lookupDict[FMT];
            string label = "";
            // Formats listed in specialDicKey are range tables: each key is a pair of bounds
            // rather than a code, so matching is numeric instead of by exact key.
            if (operators.specialDicKey.Contains(FMT))
            {
                // The value and both bounds are parsed as integers. With both bounds numeric the
                // range is inclusive: bounds ["10","20"] match "10", "15" and "20" but not "21".
                // If only the upper bound parses, the entry acts as value <= upper; if only the
                // lower bound parses, it acts as value >= lower. A non-numeric value matches no
                // entry.
                var labels = dict.Where(p =>
                {
                    // The cast and the two index reads require every key of a range table to be a
                    // List<string> with at least two elements.
                    List<string> tempKey = (List<string>)p.Key;
                    var a = int.TryParse(tempKey[0], out int v1);
                    var b = int.TryParse(tempKey[1], out int v2);
                    var c = int.TryParse(value, out int v3);
                    if (a && b && c)
                    {
                        return v1 <= v3 && v3 <= v2;
                    }

                    if (c)
                    {
                        if (!a && b)
                        {
                            return v3 <= v2;
                        }
                        else if (a && !b)
                        {
                            return v1 <= v3;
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
                // The first matching entry in the dictionary's enumeration order supplies the
                // label; when no entry matches, the label is "0".
                label = labels.Count > 0 ? labels[0] : "0";
            }
            else
            {
                // Plain tables are exact-key lookups; on a miss, label is left null, and the next
                // line turns that into "0".
                dict.TryGetValue(value, out label);
                label ??= "0";
            }

            // Numeric labels go through an int round-trip, so "01" and "1" both come back as "1"
            // and match callers comparing with "1"; non-numeric labels are returned as they are.
            int num = -1;
            if (int.TryParse(label, out num))
                return num.ToString();
            return label;
        }

        /// <summary>
        /// 截取字符串
        /// </summary>
        /// <param name="value"></param>
        /// <param name="pos"></param>
        /// <param name="len"></param>
        /// <returns></returns>
        public static string substr (string value, string pos, string len)
        {

            // Position is one-based: substr("ABCDE", "2", "3") starts at index 1 and gives "BCD".
            // If either argument is not an integer, or pos is zero or negative, the input comes
            // back unchanged.
            string val = value;
            int _pos, _len;
            if (int.TryParse(pos, out _pos) && int.TryParse(len, out _len))
            {
                if (_pos - 1 >= 0)
                    val = value.Substring(_pos - 1, _len);
            }


            return val;
        }

        /// <summary>
        /// 裁切字符串前后空格
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static string compress (string value)
        {
            // Only leading and trailing whitespace is removed; inner spaces stay.
            return value.Trim();
        }

        /// <summary>
        /// 取反的逻辑
        /// </summary>
        /// <param name="isTrue"></param>
        /// <returns></returns>
        public static bool not (bool isTrue)
        {
            return !isTrue;
        }

        /// <summary>
        /// 获取多重诊断
        /// </summary>
        /// <param name="dischargeRowData"></param>
        /// <param name="operators"></param>
        /// <param name="FMT"></param>
        /// <returns></returns>
        public static string MDX (
            DischargeRowData dischargeRowData,
            Operators operators, string FMT)
        {
            // Scans DX1 through DX{&NDX.} and returns "1" at the first diagnosis whose label under
            // FMT is "1". The bound is re-read and parsed on each pass. Every DXn key up to it
            // must exist in Dict, because the indexer throws KeyNotFoundException otherwise.
            for (int i = 1; i <= int.Parse(operators.GetControlVar("&NDX.")); i++)
            {
                if (operators.compare(put(operators, dischargeRowData.Dict[string.Format("DX{0}", i)], FMT), "1", "eq"))
                {
                    return "1";
                }

            }
            return "0";
        }

        public static string MDX1 (
            DischargeRowData dischargeRowData,
            Operators operators, string FMT)
        {

            // Checks DX1 only. When &NDX. is at least 1, MDX returns "1" exactly when MDX1 or MDX2
            // does.
            if (operators.compare(put(operators, dischargeRowData.Dict["DX1"], FMT), "1", "eq"))
            {
                return "1";
            }
            return "0";
        }

        public static string MDX2 (
            DischargeRowData dischargeRowData,
            Operators operators, string FMT)
        {
            // Starts at DX2, so with &NDX. equal to 1 the loop body never runs and the result is
            // "0".
            for (int i = 2; i <= int.Parse(operators.GetControlVar("&NDX.")); i++)
            {
                if (operators.compare(put(operators, dischargeRowData.Dict[string.Format("DX{0}", i)], FMT), "1", "eq"))
                {
                    return "1";
                }

            }

            return "0";
        }

        /// <summary>
        /// 非阳性诊断
        /// </summary>
        /// <param name="dischargeRowData"></param>
        /// <param name="operators"></param>
        /// <returns></returns>
        public static string MDX2Q1 (
            DischargeRowData dischargeRowData,
            Operators operators, string FMT)
        {

            // An empty or whitespace-only format returns "0" without reading the row.
            if (!string.IsNullOrEmpty(FMT) && !string.IsNullOrWhiteSpace(FMT))
            {
                // A secondary diagnosis DXn, with n from 2 to &NDX., counts when three checks all
                // pass. First, its label under FMT is "1". Second, DXPOAn passes operators.list
                // "in" against "N,U, ,E,1,X"; that list contains a single space as one item.
                // Third, the version table for the row's ICDVER maps the code to "0".
                for (int i = 2; i <= int.Parse(operators.GetControlVar("&NDX.")); i++)
                {
                    // Each clause pairs one ICDVER value with the table of the same number, so
                    // ICDVER "38" consults POAXMPT_V38FMT. An ICDVER outside 33 to 41 makes every
                    // clause false and nothing counts. A new version needs a clause here and in
                    // the same chains in MDX2Q2 and MDXAQ2.
                    if (operators.compare(
                        put(operators, dischargeRowData.Dict[string.Format("DX{0}", i)], FMT), "1", "eq"
                        ) &&
                    operators.list(dischargeRowData.Dict[string.Format("DXPOA{0}", i)], "N,U, ,E,1,X", "in")
                    && (
                        (operators.compare(dischargeRowData.Dict["ICDVER"], "41", "eq") && operators.compare(put(operators, dischargeRowData.Dict[string.Format("DX{0}", i)], "poaxmpt_v41fmt"), "0", "eq"))
                     || (operators.compare(dischargeRowData.Dict["ICDVER"], "40", "eq") && operators.compare(put(operators, dischargeRowData.Dict[string.Format("DX{0}", i)], "poaxmpt_v40fmt"), "0", "eq"))
                     || (operators.compare(dischargeRowData.Dict["ICDVER"], "39", "eq") && operators.compare(put(operators, dischargeRowData.Dict[string.Format("DX{0}", i)], "poaxmpt_v39fmt"), "0", "eq"))
                     || (operators.compare(dischargeRowData.Dict["ICDVER"], "38", "eq") && operators.compare(put(operators, dischargeRowData.Dict[string.Format("DX{0}", i)], "poaxmpt_v38fmt"), "0", "eq"))
                     || (operators.compare(dischargeRowData.Dict["ICDVER"], "37", "eq") && operators.compare(put(operators, dischargeRowData.Dict[string.Format("DX{0}", i)], "poaxmpt_v37fmt"), "0", "eq"))
                     || (operators.compare(dischargeRowData.Dict["ICDVER"], "36", "eq") && operators.compare(put(operators, dischargeRowData.Dict[string.Format("DX{0}", i)], "poaxmpt_v36fmt"), "0", "eq"))
                     || (operators.compare(dischargeRowData.Dict["ICDVER"], "35", "eq") && operators.compare(put(operators, dischargeRowData.Dict[string.Format("DX{0}", i)], "poaxmpt_v35fmt"), "0", "eq"))
                     || (operators.compare(dischargeRowData.Dict["ICDVER"], "34", "eq") && operators.compare(put(operators, dischargeRowData.Dict[string.Format("DX{0}", i)], "poaxmpt_v34fmt"), "0", "eq"))
                     || (operators.compare(dischargeRowData.Dict["ICDVER"], "33", "eq") && operators.compare(put(operators, dischargeRowData.Dict[string.Format("DX{0}", i)], "poaxmpt_v33fmt"), "0", "eq"))

                    ))
                    {
                        return "1";
                    }
                }
            }

            return "0";

        }

        /// <summary>
        /// Scans DX2 onward like MDX2Q1, but uses the POA list "Y,W" and adds a second path on
        /// which the version table's label alone decides.
        /// </summary>
        public static string MDX2Q2 (
            DischargeRowData dischargeRowData,
            Operators operators, string FMT)
        {
            if (!string.IsNullOrEmpty(FMT) && !string.IsNullOrWhiteSpace(FMT))
            {
                for (int i = 2; i <= int.Parse(operators.GetControlVar("&NDX.")); i++)
                {
                    // The FMT label must be "1" before either path is tried; diagnoses outside FMT
                    // are skipped.
                    if (operators.compare(
                        put(operators, dischargeRowData.Dict[string.Format("DX{0}", i)], FMT), "1", "eq"
                        ))
                    {
                        // First path: DXPOAn passes operators.list "in" against "Y,W", and the
                        // version table for ICDVER maps the code to "0".
                        if (operators.list(dischargeRowData.Dict[string.Format("DXPOA{0}", i)], "Y,W", "in")
                        && (
                            (operators.compare(dischargeRowData.Dict["ICDVER"], "41", "eq") && operators.compare(put(operators, dischargeRowData.Dict[string.Format("DX{0}", i)], "poaxmpt_v41fmt"), "0", "eq"))
                         || (operators.compare(dischargeRowData.Dict["ICDVER"], "40", "eq") && operators.compare(put(operators, dischargeRowData.Dict[string.Format("DX{0}", i)], "poaxmpt_v40fmt"), "0", "eq"))
                         || (operators.compare(dischargeRowData.Dict["ICDVER"], "39", "eq") && operators.compare(put(operators, dischargeRowData.Dict[string.Format("DX{0}", i)], "poaxmpt_v39fmt"), "0", "eq"))
                         || (operators.compare(dischargeRowData.Dict["ICDVER"], "38", "eq") && operators.compare(put(operators, dischargeRowData.Dict[string.Format("DX{0}", i)], "poaxmpt_v38fmt"), "0", "eq"))
                         || (operators.compare(dischargeRowData.Dict["ICDVER"], "37", "eq") && operators.compare(put(operators, dischargeRowData.Dict[string.Format("DX{0}", i)], "poaxmpt_v37fmt"), "0", "eq"))
                         || (operators.compare(dischargeRowData.Dict["ICDVER"], "36", "eq") && operators.compare(put(operators, dischargeRowData.Dict[string.Format("DX{0}", i)], "poaxmpt_v36fmt"), "0", "eq"))
                         || (operators.compare(dischargeRowData.Dict["ICDVER"], "35", "eq") && operators.compare(put(operators, dischargeRowData.Dict[string.Format("DX{0}", i)], "poaxmpt_v35fmt"), "0", "eq"))
                         || (operators.compare(dischargeRowData.Dict["ICDVER"], "34", "eq") && operators.compare(put(operators, dischargeRowData.Dict[string.Format("DX{0}", i)], "poaxmpt_v34fmt"), "0", "eq"))
                         || (operators.compare(dischargeRowData.Dict["ICDVER"], "33", "eq") && operators.compare(put(operators, dischargeRowData.Dict[string.Format("DX{0}", i)], "poaxmpt_v33fmt"), "0", "eq"))

                        ))
                        {
                            return "1";
                        }

                        // Second path, independent of POA: the version table maps the code to "1".
                        // For example, with ICDVER "40", DXPOA3 "N" and POAXMPT_V40FMT giving "1"
                        // for DX3, the first path fails and this one returns "1".
                        if (
                            (operators.compare(dischargeRowData.Dict["ICDVER"], "41", "eq") && operators.compare(put(operators, dischargeRowData.Dict[string.Format("DX{0}", i)], "poaxmpt_v41fmt"), "1", "eq"))
                         || (operators.compare(dischargeRowData.Dict["ICDVER"], "40", "eq") && operators.compare(put(operators, dischargeRowData.Dict[string.Format("DX{0}", i)], "poaxmpt_v40fmt"), "1", "eq"))
                         || (operators.compare(dischargeRowData.Dict["ICDVER"], "39", "eq") && operators.compare(put(operators, dischargeRowData.Dict[string.Format("DX{0}", i)], "poaxmpt_v39fmt"), "1", "eq"))
                         || (operators.compare(dischargeRowData.Dict["ICDVER"], "38", "eq") && operators.compare(put(operators, dischargeRowData.Dict[string.Format("DX{0}", i)], "poaxmpt_v38fmt"), "1", "eq"))
                         || (operators.compare(dischargeRowData.Dict["ICDVER"], "37", "eq") && operators.compare(put(operators, dischargeRowData.Dict[string.Format("DX{0}", i)], "poaxmpt_v37fmt"), "1", "eq"))
                         || (operators.compare(dischargeRowData.Dict["ICDVER"], "36", "eq") && operators.compare(put(operators, dischargeRowData.Dict[string.Format("DX{0}", i)], "poaxmpt_v36fmt"), "1", "eq"))
                         || (operators.compare(dischargeRowData.Dict["ICDVER"], "35", "eq") && operators.compare(put(operators, dischargeRowData.Dict[string.Format("DX{0}", i)], "poaxmpt_v35fmt"), "1", "eq"))
                         || (operators.compare(dischargeRowData.Dict["ICDVER"], "34", "eq") && operators.compare(put(operators, dischargeRowData.Dict[string.Format("DX{0}", i)], "poaxmpt_v34fmt"), "1", "eq"))
                         || (operators.compare(dischargeRowData.Dict["ICDVER"], "33", "eq") && operators.compare(put(operators, dischargeRowData.Dict[string.Format("DX{0}", i)], "poaxmpt_v33fmt"), "1", "eq"))
                         )
                        {

                            return "1";
                        }
                    }
                }
            }

            return "0";

        }

        /// <summary>
        /// Same two paths as MDX2Q2, but the scan starts at DX1, so the first diagnosis can also
        /// satisfy it.
        /// </summary>
        public static string MDXAQ2 (
           DischargeRowData dischargeRowData,
           Operators operators, string FMT)
        {
            // An empty or blank format again short-circuits to "0".
            if (!string.IsNullOrEmpty(FMT) && !string.IsNullOrWhiteSpace(FMT))
            {
                for (int i = 1; i <= int.Parse(operators.GetControlVar("&NDX.")); i++)
                {
                    if (operators.compare(
                        put(operators, dischargeRowData.Dict[string.Format("DX{0}", i)], FMT), "1", "eq"
                        ))
                    {
                        if (operators.list(dischargeRowData.Dict[string.Format("DXPOA{0}", i)], "Y,W", "in")
                        && (
                            (operators.compare(dischargeRowData.Dict["ICDVER"], "41", "eq") && operators.compare(put(operators, dischargeRowData.Dict[string.Format("DX{0}", i)], "poaxmpt_v41fmt"), "0", "eq"))
                         || (operators.compare(dischargeRowData.Dict["ICDVER"], "40", "eq") && operators.compare(put(operators, dischargeRowData.Dict[string.Format("DX{0}", i)], "poaxmpt_v40fmt"), "0", "eq"))
                         || (operators.compare(dischargeRowData.Dict["ICDVER"], "39", "eq") && operators.compare(put(operators, dischargeRowData.Dict[string.Format("DX{0}", i)], "poaxmpt_v39fmt"), "0", "eq"))
                         || (operators.compare(dischargeRowData.Dict["ICDVER"], "38", "eq") && operators.compare(put(operators, dischargeRowData.Dict[string.Format("DX{0}", i)], "poaxmpt_v38fmt"), "0", "eq"))
                         || (operators.compare(dischargeRowData.Dict["ICDVER"], "37", "eq") && operators.compare(put(operators, dischargeRowData.Dict[string.Format("DX{0}", i)], "poaxmpt_v37fmt"), "0", "eq"))
                         || (operators.compare(dischargeRowData.Dict["ICDVER"], "36", "eq") && operators.compare(put(operators, dischargeRowData.Dict[string.Format("DX{0}", i)], "poaxmpt_v36fmt"), "0", "eq"))
                         || (operators.compare(dischargeRowData.Dict["ICDVER"], "35", "eq") && operators.compare(put(operators, dischargeRowData.Dict[string.Format("DX{0}", i)], "poaxmpt_v35fmt"), "0", "eq"))
                         || (operators.compare(dischargeRowData.Dict["ICDVER"], "34", "eq") && operators.compare(put(operators, dischargeRowData.Dict[string.Format("DX{0}", i)], "poaxmpt_v34fmt"), "0", "eq"))
                         || (operators.compare(dischargeRowData.Dict["ICDVER"], "33", "eq") && operators.compare(put(operators, dischargeRowData.Dict[string.Format("DX{0}", i)], "poaxmpt_v33fmt"), "0", "eq"))

                        ))
                        {
                            return "1";
                        }

                        if (
                            (operators.compare(dischargeRowData.Dict["ICDVER"], "41", "eq") && operators.compare(put(operators, dischargeRowData.Dict[string.Format("DX{0}", i)], "poaxmpt_v41fmt"), "1", "eq"))
                         || (operators.compare(dischargeRowData.Dict["ICDVER"], "40", "eq") && operators.compare(put(operators, dischargeRowData.Dict[string.Format("DX{0}", i)], "poaxmpt_v40fmt"), "1", "eq"))
                         || (operators.compare(dischargeRowData.Dict["ICDVER"], "39", "eq") && operators.compare(put(operators, dischargeRowData.Dict[string.Format("DX{0}", i)], "poaxmpt_v39fmt"), "1", "eq"))
                         || (operators.compare(dischargeRowData.Dict["ICDVER"], "38", "eq") && operators.compare(put(operators, dischargeRowData.Dict[string.Format("DX{0}", i)], "poaxmpt_v38fmt"), "1", "eq"))
                         || (operators.compare(dischargeRowData.Dict["ICDVER"], "37", "eq") && operators.compare(put(operators, dischargeRowData.Dict[string.Format("DX{0}", i)], "poaxmpt_v37fmt"), "1", "eq"))
                         || (operators.compare(dischargeRowData.Dict["ICDVER"], "36", "eq") && operators.compare(put(operators, dischargeRowData.Dict[string.Format("DX{0}", i)], "poaxmpt_v36fmt"), "1", "eq"))
                         || (operators.compare(dischargeRowData.Dict["ICDVER"], "35", "eq") && operators.compare(put(operators, dischargeRowData.Dict[string.Format("DX{0}", i)], "poaxmpt_v35fmt"), "1", "eq"))
                         || (operators.compare(dischargeRowData.Dict["ICDVER"], "34", "eq") && operators.compare(put(operators, dischargeRowData.Dict[string.Format("DX{0}", i)], "poaxmpt_v34fmt"), "1", "eq"))
                         || (operators.compare(dischargeRowData.Dict["ICDVER"], "33", "eq") && operators.compare(put(operators, dischargeRowData.Dict[string.Format("DX{0}", i)], "poaxmpt_v33fmt"), "1", "eq"))
                         )
                        {

                            return "1";
                        }
                    }
                }
            }

            return "0";
        }

        /// <summary>
        /// 主DRG
        /// </summary>
        /// <param name="dischargeRowData"></param>
        /// <param name="operators"></param>
        /// <param name="FMT"></param>
        /// <returns></returns>
        public static string MDR (
            DischargeRowData dischargeRowData,
            Operators operators, string FMT)
        {
            // The DRG is zero-padded to three digits with Z3 before the FMT lookup, so "27" is
            // looked up as "027"; FMT tables are therefore matched on three-character DRG strings.
            if (operators.compare(put(operators, put(operators, dischargeRowData.Dict["DRG"], "Z3"), FMT), "1", "eq"))
            {
                return "1";
            }
            return "0";
        }



        public static string MPR (
            DischargeRowData dischargeRowData,
            Operators operators, string FMT)
        {
            // Same first-match scan as MDX, over PR1 to PR{&NPR.}; every PRn key up to that bound
            // must exist in Dict.
            for (int i = 1; i <= int.Parse(operators.GetControlVar("&NPR.")); i++)
            {
                if (operators.compare(put(operators, dischargeRowData.Dict[string.Format("PR{0}", i)], FMT), "1", "eq"))
                {
                    return "1";
                }

            }
            return "0";
        }

        public static string MPR1 (
            DischargeRowData dischargeRowData,
            Operators operators, string FMT)
        {

            // Checks PR1 only; with &NPR. at least 1, MPR returns "1" exactly when MPR1 or MPR2
            // does.
            if (operators.compare(put(operators, dischargeRowData.Dict["PR1"], FMT), "1", "eq"))
            {
                return "1";
            }
            return "0";
        }

        public static string MPR2 (
            DischargeRowData dischargeRowData,
            Operators operators, string FMT)
        {
            // Starts at PR2, so when &NPR. is 1 the result is always "0".
            for (int i = 2; i <= int.Parse(operators.GetControlVar("&NPR.")); i++)
            {
                if (operators.compare(put(operators, dischargeRowData.Dict[string.Format("PR{0}", i)], FMT), "1", "eq"))
                {
                    return "1";
                }

            }
            return "0";
        }

        public static string MPRCNT (
            DischargeRowData dischargeRowData,
            Operators operators, string FMT)
        {
            if (!dischargeRowData.Dict.ContainsKey("MPRCNT"))
            {
                dischargeRowData.Dict.Add("MPRCNT", "");
            }

            // Resetting to "0" on every call keeps repeated calls for the same row from adding to
            // an earlier count.
            dischargeRowData.Dict["MPRCNT"] = "0";
            for (int i = 1; i <= int.Parse(operators.GetControlVar("&NPR.")); i++)
            {
                // A procedure counts only when its label is "1" under both FMT and ORPROC. Each
                // hit passes the stored count and "1" to operators.add, and the result replaces
                // the count in Dict, so MPRCNT holds the running value while the loop runs.
                if (
                operators.compare(put(operators, dischargeRowData.Dict[string.Format("PR{0}", i)], FMT), "1", "eq")
                &&
                operators.compare(put(operators,
                    dischargeRowData.Dict[string.Format("PR{0}", i)],
                    "ORPROC"), "1", "eq"))
                {
                    dischargeRowData.Dict["MPRCNT"] = operators.add(dischargeRowData.Dict["MPRCNT"], "1");
                }

            }
            return dischargeRowData.Dict["MPRCNT"];
        }

        public static string MPRDAY (
            DischargeRowData dischargeRowData,
            Operators operators, string FMT)
        {
            if (!dischargeRowData.Dict.ContainsKey("MPRDAY"))
            {
                dischargeRowData.Dict.Add("MPRDAY", "");
            }

            // The result starts empty on every call, so a row with no eligible procedure returns
            // "".
            dischargeRowData.Dict["MPRDAY"] = "";
            for (int i = 1; i <= int.Parse(operators.GetControlVar("&NPR.")); i++)
            {
                // Eligible procedures have an FMT label of "1" and a PRDAYn that compares gt
                // against the token "missing".
                if (
                operators.compare(put(operators, dischargeRowData.Dict[string.Format("PR{0}", i)], FMT), "1", "eq") &&
                operators.compare(dischargeRowData.Dict[string.Format("PRDAY{0}", i)], "missing", "gt"))
                {
                    // The first eligible day is stored while the stored value compares le to
                    // "missing". After that, a later day replaces it only when the stored value is
                    // greater, so the minimum is kept: eligible days 5, 2 and 7 leave "2".
                    if (operators.compare(dischargeRowData.Dict["MPRDAY"], "missing", "le"))
                    {
                        dischargeRowData.Dict["MPRDAY"] = dischargeRowData.Dict[string.Format("PRDAY{0}", i)];
                    }
                    else
                    {
                        if (operators.compare(dischargeRowData.Dict["MPRDAY"], dischargeRowData.Dict[string.Format("PRDAY{0}", i)], "gt"))
                        {
                            dischargeRowData.Dict["MPRDAY"] = dischargeRowData.Dict[string.Format("PRDAY{0}", i)];
                        }
                    }

                }

            }
            return dischargeRowData.Dict["MPRDAY"];
        }

        public static string ORCNT (
            DischargeRowData dischargeRowData,
            Operators operators)
        {
            if (!dischargeRowData.Dict.ContainsKey("ORCNT"))
            {
                dischargeRowData.Dict.Add("ORCNT", "");
            }

            // Reset on every call; unlike MPRCNT, no FMT is involved, and the result counts every
            // PRn whose ORPROC label is "1".
            dischargeRowData.Dict["ORCNT"] = "0";
            for (int i = 1; i <= int.Parse(operators.GetControlVar("&NPR.")); i++)
            {
                if (operators.compare(put(operators, dischargeRowData.Dict[string.Format("PR{0}", i)],
                    "ORPROC"), "1", "eq"))
                {
                    dischargeRowData.Dict["ORCNT"] = operators.add(dischargeRowData.Dict["ORCNT"], "1");
                }

            }
            return dischargeRowData.Dict["ORCNT"];
        }

        public static string ORDAY (
            DischargeRowData dischargeRowData,
            Operators operators, string FMT)
        {
            if (!dischargeRowData.Dict.ContainsKey("ORDAY"))
            {
                dischargeRowData.Dict.Add("ORDAY", "");
            }

            dischargeRowData.Dict["ORDAY"] = "";
            for (int i = 1; i <= int.Parse(operators.GetControlVar("&NPR.")); i++)
            {
                // A procedure is eligible here when its ORPROC label is "1" and its FMT label is
                // "0". This is the opposite FMT test from MPRDAY: procedures outside the FMT table
                // are the ones kept.
                if (
                operators.compare(put(operators,
                    dischargeRowData.Dict[string.Format("PR{0}", i)],
                    "ORPROC"), "1", "eq")
                &&
                operators.compare(put(operators,
                    dischargeRowData.Dict[string.Format("PR{0}", i)], FMT), "0", "eq"))
                {
                    // Only days that compare gt against "missing" are considered.
                    if (operators.compare(dischargeRowData.Dict[string.Format("PRDAY{0}", i)], "missing", "gt"))
                    {
                        // The first such day is stored while the stored value compares eq to
                        // "missing". Later days replace it only when they are smaller, so eligible
                        // days 4 and 1 give "1".
                        if (operators.compare(dischargeRowData.Dict["ORDAY"], "missing", "eq"))
                        {
                            dischargeRowData.Dict["ORDAY"] = dischargeRowData.Dict[string.Format("PRDAY{0}", i)];
                        }
                        else
                        {
                            if (operators.compare(dischargeRowData.Dict["ORDAY"], dischargeRowData.Dict[string.Format("PRDAY{0}", i)], "gt"))
                            {
                                dischargeRowData.Dict["ORDAY"] = dischargeRowData.Dict[string.Format("PRDAY{0}", i)];
                            }
                        }
                    }

                }

            }
            return dischargeRowData.Dict["ORDAY"];
        }

        public static string ADDPRDAY (
            Operators operators
            )
        {
            if (operators.compare("&PRDAY", "1", "eq"))
            {
            }

            return "0";
        }


        internal static string MPRDAY_LAST (DischargeRowData dischargeRowData, Operators operators, string FMT)
        {
            // The key is created empty when absent and cleared when present, so each call starts
            // from "".
            if (!dischargeRowData.Dict.ContainsKey("MPRDAY_LAST"))
            {
                dischargeRowData.Dict.Add("MPRDAY_LAST", "");
            }
            else
            {
                dischargeRowData.Dict["MPRDAY_LAST"] = "";
            }

            for (int i = 1; i <= int.Parse(operators.GetControlVar("&NPR.")); i++)
            {
                // Same eligibility as MPRDAY, but the "lt" test keeps the largest day: eligible
                // days 5, 2 and 7 leave "7".
                if (
                operators.compare(put(operators, dischargeRowData.Dict[string.Format("PR{0}", i)], FMT), "1", "eq") &&
                operators.compare(dischargeRowData.Dict[string.Format("PRDAY{0}", i)], "missing", "gt"))
                {
                    if (operators.compare(dischargeRowData.Dict["MPRDAY_LAST"], "missing", "le"))
                        dischargeRowData.Dict["MPRDAY_LAST"] = dischargeRowData.Dict[string.Format("PRDAY{0}", i)];
                    else if (operators.compare(dischargeRowData.Dict["MPRDAY_LAST"], dischargeRowData.Dict[string.Format("PRDAY{0}", i)], "lt"))
                        dischargeRowData.Dict["MPRDAY_LAST"] = dischargeRowData.Dict[string.Format("PRDAY{0}", i)];
                }
            }
            return dischargeRowData.Dict["MPRDAY_LAST"];
        }

        /// <summary>
        /// 获取PSI15分子或者分母
        /// </summary>
        /// <param name="dischargeRowData"></param>
        /// <param name="operators"></param>
        /// <param name="FMT"></param>
        /// <returns></returns>
        internal static string PSI15_DENOM_NUMER (DischargeRowData dischargeRowData, Operators operators, string FMT)
        {
            // The procedure bound is parsed once here, unlike the scan helpers that re-read it on
            // every pass.
            int procLength = int.Parse(operators.GetControlVar("&NPR."));
            int dayCount = 0;
            int procCount = 0;
            // The flag is created as "" only when absent. An existing value is not cleared, and
            // the method itself only ever writes "1".
            if (!dischargeRowData.Dict.ContainsKey("flag_PSI15_Denom"))
            {
                dischargeRowData.Dict.Add("flag_PSI15_Denom", "");
            }

            // procCount counts procedures whose FMT label is "1"; dayCount counts those among them
            // whose PRDAYn compares ne to "missing".
            for (int i = 1; i <= procLength; i++)
            {
                if (operators.compare(put(operators, dischargeRowData.Dict[$"PR{i}"], FMT), "1", "eq"))
                {
                    procCount++;
                    if (operators.compare(dischargeRowData.Dict[$"PRDAY{i}"], "missing", "ne"))
                    {
                        dayCount++;
                    }
                }
            }
            // The flag becomes "1" when there is exactly one matching procedure and it has a day,
            // or at least two matching procedures with at least two days. Two procedures with one
            // day leave it unset, three with two days set it, and one procedure with no day leaves
            // it unset.
            if ((procCount == 1 && dayCount == 1) || (procCount >= 2 && dayCount >= 2))
            {
                dischargeRowData.Dict["flag_PSI15_Denom"] = "1";
            }
            return dischargeRowData.Dict["flag_PSI15_Denom"];
        }

        internal static string PRCLASS_m (DischargeRowData dischargeRowData, Operators operators)
        {
            // Creates the four class counters and PRCIDX when absent; the block below then zeroes
            // all five, so every call starts from zero.
            if (!dischargeRowData.Dict.ContainsKey("PRCLS1"))
                dischargeRowData.Dict.Add("PRCLS1", "0");
            if (!dischargeRowData.Dict.ContainsKey("PRCLS2"))
                dischargeRowData.Dict.Add("PRCLS2", "0");
            if (!dischargeRowData.Dict.ContainsKey("PRCLS3"))
                dischargeRowData.Dict.Add("PRCLS3", "0");
            if (!dischargeRowData.Dict.ContainsKey("PRCLS4"))
                dischargeRowData.Dict.Add("PRCLS4", "0");
            if (!dischargeRowData.Dict.ContainsKey("PRCIDX"))
                dischargeRowData.Dict.Add("PRCIDX", "0");

            dischargeRowData.Dict["PRCLS1"] = "0";
            dischargeRowData.Dict["PRCLS2"] = "0";
            dischargeRowData.Dict["PRCLS3"] = "0";
            dischargeRowData.Dict["PRCLS4"] = "0";
            dischargeRowData.Dict["PRCIDX"] = "0";
            for (int i = 1; i <= int.Parse(operators.GetControlVar("&NPR.")); i++)
            {
                // PRCIDX is overwritten with each procedure's PCLASSR label. The value returned is
                // therefore the label of PR{&NPR.}, the last procedure scanned, not an aggregate.
                dischargeRowData.Dict["PRCIDX"] = put(operators, dischargeRowData.Dict[$"PR{i}"], "PCLASSR");
                // Only procedures whose PRDAYn compares eq to PR1DAY are tallied, and a null or
                // empty PR1DAY skips all tallying. Example: PR1DAY "3", PR1 on day 3 with class
                // "4", PR2 on day 3 with class "1", PR3 on day 5 gives PRCLS4 "1" and PRCLS1 "1";
                // PR3 is not counted.
                if (!string.IsNullOrEmpty(dischargeRowData.Dict["PR1DAY"]) && operators.compare(dischargeRowData.Dict["PR1DAY"], dischargeRowData.Dict[$"PRDAY{i}"], "eq"))
                {
                    // A procedure that passes operators.list "in" against "640" goes to PRCLS2
                    // before its class is consulted. Otherwise class 1 to 4 increments the counter
                    // of the same number, and any other class is ignored.
                    if (operators.list(dischargeRowData.Dict[$"PR{i}"], "640", "in"))
                        dischargeRowData.Dict["PRCLS2"] = (int.Parse(dischargeRowData.Dict["PRCLS2"]) + 1).ToString();
                    else if (operators.compare(dischargeRowData.Dict["PRCIDX"], "1", "eq"))
                        dischargeRowData.Dict["PRCLS1"] = (int.Parse(dischargeRowData.Dict["PRCLS1"]) + 1).ToString();
                    else if (operators.compare(dischargeRowData.Dict["PRCIDX"], "2", "eq"))
                        dischargeRowData.Dict["PRCLS2"] = (int.Parse(dischargeRowData.Dict["PRCLS2"]) + 1).ToString();
                    else if (operators.compare(dischargeRowData.Dict["PRCIDX"], "3", "eq"))
                        dischargeRowData.Dict["PRCLS3"] = (int.Parse(dischargeRowData.Dict["PRCLS3"]) + 1).ToString();
                    else if (operators.compare(dischargeRowData.Dict["PRCIDX"], "4", "eq"))
                        dischargeRowData.Dict["PRCLS4"] = (int.Parse(dischargeRowData.Dict["PRCLS4"]) + 1).ToString();

                }
            }
            return dischargeRowData.Dict["PRCIDX"];
        }

        /// <summary>
        /// 判断item是否未知
        /// </summary>
        /// <param name="operators"></param>
        /// <param name="item"></param>
        /// <returns></returns>
        internal static string missing (Operators operators, string item)
        {
            // Null, empty and whitespace-only input counts as missing, giving "1".
            if (string.IsNullOrEmpty(item) || string.IsNullOrWhiteSpace(item)) return "1";

            // Integers count as missing only when they are zero: "0" and "00" both parse to 0 and
            // give "1", while "7" or "-3" give "0".
            if (int.TryParse(item, out int it_int))
            {
                return operators.compare(it_int.ToString(), "0", "ne") ? "0" : "1";
            }
            // The literal text "missing" or "." gives "1"; any other text, such as "A12", gives
            // "0".
            if (item.Equals("missing") || item.Equals(".")) return "1";
            return "0";

        }


        /// <summary>
        /// 统计PSI03 符合要求的 TP 和 Q 的数量
        /// </summary>
        /// <param name="dischargeRowData"></param>
        /// <param name="operators"></param>
        internal static void PSI03_SITESPEC (DischargeRowData dischargeRowData, Operators operators)
        {
            // The seven counters are zeroed and the three trackers emptied on every call, so
            // results from an earlier call for the same row do not carry over.
            string[] countnameArr = { "flag_T1_Q0", "flag_T0_Q0", "flag_Tm_Q0", "flag_T1_Q1", "flag_T0_Q1", "flag_Tm_Q1", "flag_T10m_Q1" };
            string[] otherVars = { "flag_LOOPSITE", "flag_SITESPEC", "flag_LOOPN" };
            foreach (var itemVar in countnameArr)
            {
                if (!dischargeRowData.Dict.ContainsKey(itemVar))
                    dischargeRowData.Dict.Add(itemVar, "0");
                else
                    dischargeRowData.Dict[itemVar] = "0";
            }
            foreach (var itemVar in otherVars)
            {
                if (!dischargeRowData.Dict.ContainsKey(itemVar))
                    dischargeRowData.Dict.Add(itemVar, "");
                else
                    dischargeRowData.Dict[itemVar] = "";
            }

            // keyw, keyq and keyq_dx are parallel: the same index names one site's target,
            // DX1-exclusion and qualifier formats. They must stay aligned and hold at least
            // &SITE_CNT. entries (18 each here); keynot needs at least &NOSITE_CNT. entries (7
            // here).
            string[] keyw = { "PIRELBOWD", "PILELBOWD", "PIRUPBACKD", "PILUPBACKD", "PIRLOBACKD", "PILLOBACKD", "PISACRALD", "PIRHIPD", "PILHIPD", "PIRBUTTD", "PILBUTTD", "PICONTIGBBHD", "PIRANKLED", "PILANKLED", "PIRHEELD", "PILHEELD", "PIHEADD", "PIOTHERD" };
            string[] keyq = { "PIRELBOEXD", "PILELBOEXD", "PIRUPBACEXD", "PILUPBACEXD", "PIRLOBACEXD", "PILLOBACEXD", "PISACRAEXD", "PIRHIPEXD", "PILHIPEXD", "PIRBUTEXD", "PILBUTEXD", "PICONTBBHEXD", "PIRANKLEXD", "PILANKLEXD", "PIRHEELEXD", "PILHEELEXD", "PIHEADEXD", "PIOTHEREXD" };
            string[] keyq_dx = { "DTIRELBOEXD", "DTILELBOEXD", "DTIRUPBACEXD", "DTILUPBACEXD", "DTIRLOBACEXD", "DTILLOBACEXD", "DTISACRAEXD", "DTIRHIPEXD", "DTILHIPEXD", "DTIRBUTEXD", "DTILBUTEXD", "DTICONTBBHEXD", "DTIRANKLEXD", "DTILANKLEXD", "DTIRHEELEXD", "DTILHEELEXD", "DTIHEADEXD", "DTIOTHEREXD" };
            string[] keynot = { "PINELBOWD", "PINBACKD", "PINHIPD", "PINBUTTD", "PINANKLED", "PINHEELD", "PIUNSPECD" };
            int num = int.Parse(operators.GetControlVar("&SITE_CNT."));
            int num2 = int.Parse(operators.GetControlVar("&NOSITE_CNT."));
            bool siteFound = false;


            // For each site, TPPS03 starts at "0" and becomes "1" when a secondary diagnosis
            // passes MDX2Q1 for the site. It is then set to "" when DX1 matches the exclusion
            // format, which overrides the "1". QPPS03 becomes "1" when MDX2Q2 finds a qualifying
            // diagnosis.
            for (int i = 1; i <= num; i++)
            {
                var keyx = keyw[i - 1];
                var keyqq = keyq[i - 1];
                var keyqdx = keyq_dx[i - 1];

                dischargeRowData.Dict["TPPS03"] = "0";
                dischargeRowData.Dict["QPPS03"] = "0";
                dischargeRowData.Dict["flag_LOOPSITE"] = $"{i}";

                if (operators.compare(MDX2Q1(dischargeRowData, operators, keyx), "1", "eq"))//非 Y/W 
                {
                    dischargeRowData.Dict["TPPS03"] = "1";
                }
                if (operators.compare(MDX1(dischargeRowData, operators, keyqq), "1", "eq"))
                {
                    dischargeRowData.Dict["TPPS03"] = "";
                }
                if (operators.compare(MDX2Q2(dischargeRowData, operators, keyqdx), "1", "eq"))
                {
                    dischargeRowData.Dict["QPPS03"] = "1";
                }


                // The first site with TPPS03 "1" and QPPS03 "0" is recorded in flag_SITESPEC, adds
                // one to flag_T1_Q0, and ends the scan. Every other combination adds one to its
                // matching counter and moves on to the next site.
                if (operators.compare(dischargeRowData.Dict["TPPS03"], "1", "eq") && operators.compare(dischargeRowData.Dict["QPPS03"], "0", "eq"))
                {
                    dischargeRowData.Dict["flag_SITESPEC"] = keyx;
                    dischargeRowData.Dict["flag_T1_Q0"] = $"{int.Parse(dischargeRowData.Dict["flag_T1_Q0"]) + 1}";
                    siteFound = true;
                    break;
                }
                else if (operators.compare(dischargeRowData.Dict["TPPS03"], "0", "eq") && operators.compare(dischargeRowData.Dict["QPPS03"], "0", "eq"))
                    dischargeRowData.Dict["flag_T0_Q0"] = $"{int.Parse(dischargeRowData.Dict["flag_T0_Q0"]) + 1}";
                else if (operators.compare(dischargeRowData.Dict["TPPS03"], "", "eq") && operators.compare(dischargeRowData.Dict["QPPS03"], "0", "eq"))
                    dischargeRowData.Dict["flag_Tm_Q0"] = $"{int.Parse(dischargeRowData.Dict["flag_Tm_Q0"]) + 1}";
                else if (operators.compare(dischargeRowData.Dict["TPPS03"], "1", "eq") && operators.compare(dischargeRowData.Dict["QPPS03"], "1", "eq"))
                    dischargeRowData.Dict["flag_T1_Q1"] = $"{int.Parse(dischargeRowData.Dict["flag_T1_Q1"]) + 1}";
                else if (operators.compare(dischargeRowData.Dict["TPPS03"], "0", "eq") && operators.compare(dischargeRowData.Dict["QPPS03"], "1", "eq"))
                    dischargeRowData.Dict["flag_T0_Q1"] = $"{int.Parse(dischargeRowData.Dict["flag_T0_Q1"]) + 1}";
                else if (operators.compare(dischargeRowData.Dict["TPPS03"], "", "eq") && operators.compare(dischargeRowData.Dict["QPPS03"], "1", "eq"))
                    dischargeRowData.Dict["flag_Tm_Q1"] = $"{int.Parse(dischargeRowData.Dict["flag_Tm_Q1"]) + 1}";

            }

            // When no site qualified, flag_T10m_Q1 sums the three Q1 counters. Every site with
            // QPPS03 "1" lands in exactly one of them, so the sum is the number of such sites.
            if (!siteFound)
            {
                dischargeRowData.Dict["flag_T10m_Q1"] = $"{int.Parse(dischargeRowData.Dict["flag_T1_Q1"]) +
                      int.Parse(dischargeRowData.Dict["flag_T0_Q1"]) + int.Parse(dischargeRowData.Dict["flag_Tm_Q1"])}";



                // QPPS03 is "1" only when every scanned site had a qualifier: with &SITE_CNT. 18,
                // all 18 must have set QPPS03, and 17 gives "0".
                if (int.TryParse(dischargeRowData.Dict["flag_T10m_Q1"], out int T10m_Q1) && T10m_Q1 == num)
                {
                    dischargeRowData.Dict["QPPS03"] = "1";
                }
                else
                {
                    dischargeRowData.Dict["QPPS03"] = "0";
                }

                // The unspecified-site formats are tried next. TPPS03 is reset to "0" on each
                // pass, and the first MDX2Q1 hit records that format in flag_SITESPEC and stops.
                // With &NOSITE_CNT. of 0, TPPS03 keeps the last site's value.
                for (int i = 1; i < num2 + 1; i++)
                {
                    var keyying = keynot[i - 1];
                    dischargeRowData.Dict["TPPS03"] = "0";
                    dischargeRowData.Dict["flag_LOOPN"] = $"{i}";
                    if (operators.compare(MDX2Q1(dischargeRowData, operators, keyying), "1", "eq"))
                    {
                        dischargeRowData.Dict["TPPS03"] = "1";
                    }

                    if (operators.compare(dischargeRowData.Dict["TPPS03"], "1", "eq"))
                    {
                        dischargeRowData.Dict["flag_SITESPEC"] = keyying;
                        break;
                    }
                }
            }

            // PSI03SITESPEC starts at "-1" only when absent. A final TPPS03 of "" or "1" is copied
            // into it, while "0" leaves the previous value in place.
            if (!dischargeRowData.Dict.ContainsKey("PSI03SITESPEC")) dischargeRowData.Dict.Add("PSI03SITESPEC", "-1");
            if (dischargeRowData.Dict["TPPS03"] == "") dischargeRowData.Dict["PSI03SITESPEC"] = "";
            if (dischargeRowData.Dict["TPPS03"] == "1") dischargeRowData.Dict["PSI03SITESPEC"] = "1";
        }



        internal static void PSI15_SiteSpec_Numer (DischargeRowData dischargeRowData, Operators operators)
        {
            // Splits the six site prefixes on spaces and drops empty pieces; each prefix plus
            // "15P" or "15D" names that site's formats.
            var siteSpecArr = "SPLEEN ADRENAL VESSEL DIAPHR GI GU".Split(' ').Where(s => !string.IsNullOrEmpty(s.Trim())).Select(s => s).ToArray();
            Dictionary<string, int?> DicTP = new();
            Dictionary<string, int?> DicQ = new();
            int? total_TP = null;
            for (int i = 0; i < siteSpecArr.Length; i++)
            {
                // Each site index gets a TP and a Q entry starting at 0. Measure.PS15 runs for the
                // site before the checks, and the next check reads Dict["MPRDAYCD"], so that key
                // must exist by then.
                DicTP.Add($"TPPS15_{i}", 0);
                DicQ.Add($"QPPS15_{i}", 0);
                Measure.PS15(dischargeRowData, operators, "ABDOMI15P", siteSpecArr[i] + "15P");


                // TP becomes 1 when a secondary diagnosis matches the site's 15D format and
                // MPRDAYCD is "1". A DX1 match, or a qualifier found by MDX2Q2, then sets it to
                // null, and null overrides the 1.
                if (Macro.MDX2(dischargeRowData, operators, siteSpecArr[i] + "15D") == "1" && dischargeRowData.Dict["MPRDAYCD"] == "1")
                {
                    DicTP[$"TPPS15_{i}"] = 1;
                }
                if (Macro.MDX1(dischargeRowData, operators, siteSpecArr[i] + "15D") == "1")
                {
                    DicTP[$"TPPS15_{i}"] = null;
                }
                if (Macro.MDX2Q2(dischargeRowData, operators, siteSpecArr[i] + "15D") == "1")
                {
                    DicQ[$"QPPS15_{i}"] = 1;
                }
                if (DicQ[$"QPPS15_{i}"] == 1)
                {
                    DicTP[$"TPPS15_{i}"] = null;
                }

            }
            // Null TP values are skipped, so total_TP stays null only when every site's TP is
            // null. For example, TP values 0, null, 1, 0, null, 0 give 1.
            foreach (var siteItem in DicTP)
            {
                if (siteItem.Value != null)
                {
                    if (total_TP == null)
                    {
                        total_TP = (int?)siteItem.Value;
                    }
                    else
                    {
                        total_TP = total_TP + (int?)siteItem.Value;
                    }
                }


            }
            // The sum key is created empty when absent and overwritten only when at least one
            // site's TP was not null.
            if (!dischargeRowData.Dict.ContainsKey("sum_TPPS15_allsite")) dischargeRowData.Dict.Add("sum_TPPS15_allsite", "");
            if (total_TP != null)
            {
                dischargeRowData.Dict["sum_TPPS15_allsite"] = total_TP.ToString();
            }

            // A total of 1 or more sets TPPS15 to "1", and an all-null total sets it to "". A
            // total of 0 matches neither branch and leaves TPPS15 unchanged.
            if (total_TP != null && total_TP >= 1) { dischargeRowData.Dict["TPPS15"] = "1"; }
            else if (total_TP == null) { dischargeRowData.Dict["TPPS15"] = ""; }
        }


    }

}
