/*
 * Builds an XML case-detail report for one row of a sorted visit CSV, showing how that row is
 * scored under one of the indicators QE01 to QE05. Generate checks that format lookups can be set
 * up, then runs generate on a worker task. generate names the output file and calls
 * PQE_AREA_MEASURES_OUTFILE_MEAS, which reads the header and the chosen row, fills a column
 * dictionary, derives exclusion codes and target values, lists the current indicator's exclusion
 * and flag rules, and writes them out as XML. getMatchCodes adds the matching diagnosis codes
 * under each rule, GetDescription supplies set descriptions and caches them in descriptionDic, and
 * GetRetainVariables loads two back-pain counters for QE05. descriptionDic is the only instance
 * state, and generate clears it at the start of each run.
 */
using System;
using System.IO;
using System.Reflection;
using DalvoVik.Generator.Common;
using DalvoVik.Generator.Infrastructure;
using DalvoVik.Generator.Infrastructure.Models;
using DalvoVik.Generator.Infrastructure.Models.Events;
using DalvoVik.Generator.Infrastructure.Models.Generator;
using MelleRa.Macros;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System.ComponentModel;
using MelleRa.Helpers;
using MelleRa.Helpers.Report.Services;
using CsvHelper;
using DalvoVik.Generator.Common.QIFormats;
using System.Xml;

namespace MelleRa.CaseDetails
{
    [GeneratorAttribute("PQE", "casedetail")]
    public class CaseDetails : GeneratorBase
    {
        /// <summary>
        /// Cache of set name to description, filled from Set_Name_Description.csv by
        /// GetDescription. Keys are stored exactly as the file spells them, and lookups use the
        /// upper-cased name.
        /// </summary>
        IDictionary<string,string> descriptionDic = new Dictionary<string, string>();
    

        /// <summary>
        /// Entry point used by Generate. Row 2 means the first data line under the header, so the
        /// default picks the first case.
        /// </summary>
        public void generate(Operators operators, string inputdata, string outputfolder = null, int row = 2, string curIndicator = "", string caseDetailColumns = "")
        {

            // Clears the description cache so each run reloads descriptions from the file and
            // keeps nothing from an earlier run.
            descriptionDic.Clear();

            // When no folder is given, both the sorted input and the XML output are resolved
            // against the folder of the running assembly.
            outputfolder = outputfolder == null ? Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) : outputfolder;

            // For example, curIndicator "QE03" with row 7 gives the file name
            // CaseDetail_QE03_row7.xml in outputfolder.
            PQE_AREA_MEASURES_OUTFILE_MEAS(operators, inputdata, outputfolder, string.Format("CaseDetail_{0}_row{1}.xml", curIndicator, row.ToString()), row, curIndicator, caseDetailColumns);
        }

        /// <summary>
        /// Does all the work for one case: it loads the row, derives values, evaluates the
        /// indicator's rules and writes the XML. Any exception thrown here ends in the catch at the
        /// bottom, which reports it through OnErrorOccurred. In that case the success progress
        /// message is never sent.
        /// </summary>
        public void PQE_AREA_MEASURES_OUTFILE_MEAS(Operators operators, string inputdata, string outputfolder, string outputfile, int row, string curIndicator, string caseDetailColumns = "")
        {
            // The service is used only to load the QIFormat list. That list supplies codes, set
            // names and descriptions for the diagnosis, DRG and procedure lookups further down.
            ReportService service = new ReportService();
            try
            {
                // Only the file name of inputdata is kept. For example, "C:\in\ed.csv" with
                // outputfolder "D:\out" reads "D:\out\ed.sorted.csv", so the sorted file must
                // already exist in the output folder.
                inputdata = Path.Combine(outputfolder, string.Concat(Path.GetFileNameWithoutExtension(inputdata),".sorted.csv"));
                // Every QIFormat row here has Code, Name and Description. The DRG text, procedure
                // matches and getMatchCodes all filter this one list.
                List<QIFormat> csvdefins = service.GetCSVResource();

                // Full path of the XML report. XmlWriter.Create replaces any file of the same
                // name.
                string outputdata = Path.Combine(outputfolder, outputfile);
                // Counts the lines consumed, including the header. It is shown as the "Row:" item
                // and in progress messages.
                int rows = 0;
                // Every key the derivations below may read or write. Each key gets an entry up
                // front so that dictionary reads of derived fields such as SEXCAT or TAQE01 find a
                // value.
                List<string> tempcols =new List<string>() {
                    "KEY","PSTCO","FIPST","FIPSTCO","YEAR","DQTR","POPCAT","SEXCAT","HOSPST","VISITLINK","RESIDENT","TAQE:","EXCLUDE:","DAYSTOEVENT","LOS",
                    "DX1","FEMALE","AGE","AGEMONTH","HOSPID","DX2","DX3","DX4","DX5","DX6","DX7","DX8","DX9","DX10","DX11","DX12","DX13","DX14","DX15","DX16","DX17","DX18","DX19","DX20","DX21","DX22","DX23","DX24","DX25","DX26","DX27","DX28","DX29","DX30","DX31","DX32","DX33","DX34","DX35",
                    "EDADMIT","DAYSTOEVENT","DIED_VISIT","PR1DAY","PR2DAY","PR1INDX","MPRDAYCD","FLAG_PSI15_DENOM","PRCLS1","PRCLS2","PRCLS3","PRCLS4",
                    "CHK_FTR5PR","BACKPAINVISIT1","BACKPAINVISIT2",
                    "EXCLUDEQE01","TAQE01","EXCLUDEQE02","TAQE02","EXCLUDEQE03","TAQE03","EXCLUDEQE04","TAQE04","EXCLUDEQE05","TAQE05"
                };
                Dictionary<string, string> ParamRightColumns = new Dictionary<string, string>();
                // The list repeats DAYSTOEVENT, so the ContainsKey check keeps Add from throwing
                // on the second copy. Every entry starts as an empty string.
                foreach (string c in tempcols)
                {
                    if (!ParamRightColumns.ContainsKey(c)) ParamRightColumns.Add(c, "");
                }
                // Columns copied from the CSV row into the dictionary. A column missing from the
                // file leaves its value as an empty string.
                List<string> rightcols = new List<string>() { 
                    "KEY","FEMALE","AGE","AGEMONTH","HOSPID","PSTCO","HOSPST","YEAR","DQTR",
                    "DX1","DX2","DX3","DX4","DX5","DX6","DX7","DX8","DX9","DX10","DX11","DX12","DX13","DX14","DX15","DX16","DX17","DX18","DX19","DX20","DX21","DX22","DX23","DX24","DX25","DX26","DX27","DX28","DX29","DX30","DX31","DX32","DX33","DX34","DX35",
                    "RESIDENT","EDADMIT","VISITLINK","DAYSTOEVENT","LOS","DIED_VISIT"
                };
                // header and firstData are parallel: header.IndexOf(name) gives the position of
                // that column's value in firstData.
                List<string> header = null;
                string[] firstData = null;
                using (StreamReader sr = new StreamReader(inputdata))
                {
                    // Each header name is trimmed and then renamed through
                    // operators.MapInputHeaderColumn when a mapping exists. Every later IndexOf
                    // call therefore uses the mapped names, not the raw ones in the file.
                    header = sr.ReadLine().Split(new string[] { "," }, StringSplitOptions.None).Select(h => operators.MapInputHeaderColumn.ContainsKey(h.Trim()) ? operators.MapInputHeaderColumn[h.Trim()] : h.Trim()).ToList() ;
                    rows++;
                    OnProgressChanged(new ProgressCallBackEvent() { Message = $"OUTFILE Rows: {rows}" });
                    // Skips the data lines before the wanted one. With row = 5, three lines (rows
                    // 2, 3 and 4) are skipped and rows reaches 4. With row 1 or 2, nothing is
                    // skipped and the first data line is used.
                    for (int i = 0; i < row - 2; i++)
                    {
                        var temp = sr.ReadLine();
                        rows++;
                    }
                    // If the file has fewer lines than row, ReadLine returns null and the Split
                    // below throws. That exception goes to the catch and is reported as an error
                    // event.
                    string stRow = sr.ReadLine();
                    // Fields are split on every comma with no quote handling, so positions line up
                    // with the header only when no field contains a comma.
                    firstData = stRow.Split(new string[] { "," }, StringSplitOptions.None);
                    sr.Close();
                }
                // Counts the target line itself, so rows now equals row when row is 2 or more. For
                // example, row 5 gives rows 5.
                rows++;
                OnProgressChanged(new ProgressCallBackEvent() { Message = $"OUTFILE Rows: {rows}" });

                // Copies each listed column from the row, or an empty string when the header lacks
                // it. The ContainsKey guard limits writes to keys created from tempcols.
                foreach (string key in rightcols)
                {
                    if (ParamRightColumns.ContainsKey(key))
                    {
                        ParamRightColumns[key] = header.IndexOf(key) >= 0 ? firstData[header.IndexOf(key)] : "";
                    }
                }

                // For any indicator other than QE05 this call changes nothing. For QE05 it loads
                // BACKPAINVISIT1 and BACKPAINVISIT2 plus their PRESET. copies before dataRow is
                // built, so those values reach dataRow through Init.
                GetRetainVariables(ParamRightColumns, curIndicator, outputfolder, row);
                // These keys are overwritten with "-" rather than an empty string when the column
                // is absent. EXCLUDE is not one of the prepared keys, so it is added here.
                var leftkeys = new List<string> { "KEY", "LOS", "FEMALE", "AGE", "AGEMONTH", "PSTCO", "RESIDENT", "EXCLUDE", "YEAR", "DQTR" };
                foreach (string key in leftkeys)
                {
                    ParamRightColumns[key] = header.IndexOf(key) >= 0 ? firstData[header.IndexOf(key)] : "-";
                }
              
                // Adds DXPOA1 to DXPOA31, using an empty string when absent. The diagnoses section
                // later pairs these with DX1 to DX31 to decide where the list ends.
                for (int i = 1; i <= 31; i++)
                {
                    string dxStr = "DXPOA" + i.ToString();
                    ParamRightColumns[dxStr] = header.IndexOf(dxStr) >= 0 ? firstData[header.IndexOf(dxStr)] : "";
                }

                DischargeRowData dataRow = new DischargeRowData();
                // From here on, every read and write goes through dataRow.Dict, not
                // ParamRightColumns.
                dataRow.Init(ParamRightColumns, true);

                // The report sections are written only for lists that hold entries. Below, entries
                // are added only to exclusions and flags, and only for the indicator named by
                // curIndicator.
                var globalRules = new List<globalRule>();
                var inclusions = new List<inclusion>();
                var exclusions = new List<exclusion>();
                var flags = new List<flag>();
                var tempVars = new List<tempVar>();

                // When operators reports FIRST.VisitLink as true, both back-pain counters are
                // blanked before the QE05 counting below reads them.
                if (operators.IsTrue("FIRST.VisitLink"))
                {
                    dataRow.Dict["BACKPAINVISIT1"] = "";
                    dataRow.Dict["BACKPAINVISIT2"] = "";
                }

                // FIPSTCO is derived only when PSTCO is present. Otherwise it keeps its starting
                // empty string.
                if (operators.IsTrue(Macro.MISSING(dataRow.Dict["PSTCO"])) == false)
                {
                   dataRow.Dict["FIPSTCO"] = Macro.PUT(operators, dataRow.Dict["PSTCO"], "Z5");

                }

                // FIPST is taken from FIPSTCO with SUBSTR arguments "1" and "2", so it follows
                // FIPSTCO and is derived even when PSTCO was missing.
                dataRow.Dict["FIPST"] = Macro.SUBSTR(dataRow.Dict["FIPSTCO"], "1", "2");

                // Maps FEMALE to SEXCAT: "0" gives "1" and "1" gives "2". Any other value,
                // including an empty one, gives "0".
                switch (dataRow.Dict["FEMALE"])
                {
                    case "0":
                        dataRow.Dict["SEXCAT"] = "1";
                        break;
                    case "1":
                        dataRow.Dict["SEXCAT"] = "2";
                        break;
                    default:
                        dataRow.Dict["SEXCAT"] = "0";
                        break;
                }

                // All POPCAT, EXCLUDEQE and TAQE derivations run only when AGE is present. For a
                // row with no AGE these keys keep the values they had when dataRow was built.
                if (operators.IsTrue(Macro.MISSING(dataRow.Dict["AGE"])) == false)
                {
                    // POPCAT is AGE passed through the AGEFMT format and read back with the 2.0
                    // informat.
                    dataRow.Dict["POPCAT"] = Macro.INPUT(Macro.PUT(operators, dataRow.Dict["AGE"], "AGEFMT"), "2.0");
                        
                    // QE01 exclusion code. The first condition that holds wins: 1 for missing
                    // fields or RESIDENT not 1, 2 for age, 3 for the TraumaToFace set, and 0 when
                    // none apply.
                    if (operators.IsTrue(Macro.MISSING(dataRow.Dict["AGE"])) || operators.IsTrue(Macro.MISSING(dataRow.Dict["FEMALE"])) || operators.IsTrue(Macro.MISSING(dataRow.Dict["DX1"])) || operators.Compare(dataRow.Dict["RESIDENT"], "1", "ne") || operators.IsTrue(Macro.MISSING(dataRow.Dict["PSTCO"])))
                    {
                        dataRow.Dict["EXCLUDEQE01"] = "1";
                    }
                    else
                    {
                        // For example, AGE 3 gives code 2 even if a TraumaToFace diagnosis is also
                        // present, because the age test comes first.
                        if (operators.Compare(dataRow.Dict["AGE"], "5", "lt"))
                        {
                            dataRow.Dict["EXCLUDEQE01"] = "2";
                        }
                        else
                        {
                            if (operators.IsTrue(Macro.MDX(dataRow, operators, "TraumaToFace")))
                            {
                                dataRow.Dict["EXCLUDEQE01"] = "3";
                            }
                            else
                            {
                                dataRow.Dict["EXCLUDEQE01"] = "0";
                            }
                        }
                    }
                    // TAQE01 is set to 1 only for an unexcluded case whose DentalVisit test
                    // passes. Otherwise it is left unchanged, not reset to 0.
                    if (operators.Compare(dataRow.Dict["EXCLUDEQE01"], "0", "eq"))
                    {
                        if (operators.IsTrue(Macro.MDX1(dataRow, operators, "DentalVisit")))
                        {
                            dataRow.Dict["TAQE01"] = "1";
                        }
                    }

                    // QE02 uses the same missing-field test as QE01 and then a single age cut-off.
                    if (operators.IsTrue(Macro.MISSING(dataRow.Dict["AGE"])) || operators.IsTrue(Macro.MISSING(dataRow.Dict["FEMALE"])) || operators.IsTrue(Macro.MISSING(dataRow.Dict["DX1"])) || operators.Compare(dataRow.Dict["RESIDENT"], "1", "ne") || operators.IsTrue(Macro.MISSING(dataRow.Dict["PSTCO"])))
                    {
                        dataRow.Dict["EXCLUDEQE02"] = "1";
                    }
                    else
                    {
                        // AGE 39 gives code 2 and AGE 40 gives code 0, because the comparison is
                        // "le".
                        if (operators.Compare(dataRow.Dict["AGE"], "39", "le"))
                        {
                            dataRow.Dict["EXCLUDEQE02"] = "2";
                        }
                        else
                        {
                            dataRow.Dict["EXCLUDEQE02"] = "0";
                        }
                    }
                    if (operators.Compare(dataRow.Dict["EXCLUDEQE02"], "0", "eq"))
                    {
                        // Any one of the five single-set tests qualifies. LowerRespInfection
                        // qualifies only when COPD or Asthma also passes the MDX2 test.
                        if (operators.IsTrue(Macro.MDX1(dataRow, operators, "HeartFailure")) || operators.IsTrue(Macro.MDX1(dataRow, operators, "COPD")) || operators.IsTrue(Macro.MDX1(dataRow, operators, "Asthma")) || operators.IsTrue(Macro.MDX1(dataRow, operators, "DMSTCX")) || operators.IsTrue(Macro.MDX1(dataRow, operators, "CKD")) || (operators.IsTrue(Macro.MDX1(dataRow, operators, "LowerRespInfection")) && (operators.IsTrue(Macro.MDX2(dataRow, operators, "COPD")) || operators.IsTrue(Macro.MDX2(dataRow, operators, "Asthma")))))
                        {
                            dataRow.Dict["TAQE02"] = "1";
                        }
                    }
                    // QE03 exclusion cascade: codes 1 to 7 are tried in order, and 0 is assigned
                    // only when every test fails.
                    if (operators.IsTrue(Macro.MISSING(dataRow.Dict["AGE"])) || operators.IsTrue(Macro.MISSING(dataRow.Dict["FEMALE"])) || operators.IsTrue(Macro.MISSING(dataRow.Dict["DX1"])) || operators.Compare(dataRow.Dict["RESIDENT"], "1", "ne") || operators.IsTrue(Macro.MISSING(dataRow.Dict["PSTCO"])))
                    {
                        dataRow.Dict["EXCLUDEQE03"] = "1";
                    }
                    else {
                        // AGE 65 or more gives code 2 before any diagnosis test runs.
                        if (operators.Compare(dataRow.Dict["AGE"], "65", "ge"))
                        {
                            dataRow.Dict["EXCLUDEQE03"] = "2";
                        }
                        else
                        {
                            if (operators.IsTrue(Macro.MDX1(dataRow, operators, "Cellulitis")) && operators.IsTrue(Macro.MDX2(dataRow, operators, "diabetes")))
                            {
                                dataRow.Dict["EXCLUDEQE03"] = "3";
                            }
                            else {
                                if (operators.IsTrue(Macro.MDX(dataRow, operators, "immunocompromised"))) 
                                {
                                    dataRow.Dict["EXCLUDEQE03"] = "4";
                                }
                                else 
                                {
                                    // Code 5 needs both AGEMONTH up to 3 and AGE equal to 0, so a
                                    // three-month-old gets code 5 but a one-year-old does not.
                                    if (operators.Compare(dataRow.Dict["AGEMONTH"], "3", "le") && operators.Compare(dataRow.Dict["AGE"], "0", "eq"))
                                    {
                                        dataRow.Dict["EXCLUDEQE03"] = "5";
                                    }
                                    else 
                                    {
                                        if (operators.Compare(dataRow.Dict["EDADMIT"], "1", "eq"))
                                        {
                                            dataRow.Dict["EXCLUDEQE03"] = "6";
                                        }
                                        else 
                                        {
                                            // Compare("18", AGE, "le") puts the constant first, so
                                            // it reads 18 <= AGE. For example, a female aged 25
                                            // passing both the QE03EXC_UTI and QE03EXC_UTM tests
                                            // gets code 7.
                                            if (operators.IsTrue(Macro.MDX1(dataRow, operators, "QE03EXC_UTI")) && operators.IsTrue(Macro.MDX2(dataRow, operators, "QE03EXC_UTM")) && operators.Compare(dataRow.Dict["FEMALE"], "1","eq") && operators.Compare("18", dataRow.Dict["AGE"], "le") && operators.Compare(dataRow.Dict["AGE"], "34", "le"))
                                            {
                                                dataRow.Dict["EXCLUDEQE03"] = "7";
                                            }
                                            else
                                            {
                                                dataRow.Dict["EXCLUDEQE03"] = "0";
                                            }
                                        }
                                    }                                
                                }
                            }
                        }

                    }
                    if (operators.Compare(dataRow.Dict["EXCLUDEQE03"], "0", "eq"))
                    {
                        // UTI_NonCx counts only for females aged 18 to 34 inclusive. Cellulitis,
                        // UpperRespInfection and Influenza count for any unexcluded case.
                        if (operators.IsTrue(Macro.MDX1(dataRow, operators, "Cellulitis")) || (operators.IsTrue(Macro.MDX1(dataRow, operators, "UTI_NonCx")) && operators.Compare(dataRow.Dict["FEMALE"], "1", "eq") && operators.Compare("18", dataRow.Dict["AGE"], "le") && operators.Compare(dataRow.Dict["AGE"], "34", "le")) || operators.IsTrue(Macro.MDX1(dataRow, operators, "UpperRespInfection")) || operators.IsTrue(Macro.MDX1(dataRow, operators, "Influenza")))
                        {
                            dataRow.Dict["TAQE03"] = "1";
                        }
                    }

                    // QE04 allows ages 5 to 39 inclusive. AGE 4 or AGE 40 gives code 2, and AGE 39
                    // moves on to the diagnosis-set tests.
                    if (operators.IsTrue(Macro.MISSING(dataRow.Dict["AGE"])) || operators.IsTrue(Macro.MISSING(dataRow.Dict["FEMALE"])) || operators.IsTrue(Macro.MISSING(dataRow.Dict["DX1"])) || operators.Compare(dataRow.Dict["RESIDENT"], "1", "ne") || operators.IsTrue(Macro.MISSING(dataRow.Dict["PSTCO"])))
                    {
                        dataRow.Dict["EXCLUDEQE04"] = "1";
                    }
                    else
                    {
                        if (operators.Compare(dataRow.Dict["AGE"], "5", "lt") || operators.Compare(dataRow.Dict["AGE"], "40", "ge") )
                        {
                            dataRow.Dict["EXCLUDEQE04"] = "2";
                        }
                        else
                        {
                            if (operators.IsTrue(Macro.MDX(dataRow, operators, "CysticFibrosis")) || operators.IsTrue(Macro.MDX(dataRow, operators, "RespiratoryAnomalies")) || operators.IsTrue(Macro.MDX(dataRow, operators, "QE4EXC_PNEUMONIA")))
                            {
                                dataRow.Dict["EXCLUDEQE04"] = "3";
                            }
                            else
                            {
                                dataRow.Dict["EXCLUDEQE04"] = "0";
                            }
                        }
                    }
                    if (operators.Compare(dataRow.Dict["EXCLUDEQE04"], "0", "eq"))
                    {
                        // QE4Bronchitis qualifies only together with an Asthma MDX2 match. An
                        // Asthma match in the MDX1 test qualifies on its own.
                        if (operators.IsTrue(Macro.MDX1(dataRow, operators, "Asthma")) || (operators.IsTrue(Macro.MDX1(dataRow, operators, "QE4Bronchitis")) && operators.IsTrue(Macro.MDX2(dataRow, operators, "Asthma"))))
                        {
                            dataRow.Dict["TAQE04"] = "1";
                        }
                    }

                    // QE05 uses an else-if chain with codes 1 to 10. Missing VISITLINK or
                    // DAYSTOEVENT (code 2) is checked before AGE under 18 (code 3) and before each
                    // diagnosis set.
                    if (operators.IsTrue(Macro.MISSING(dataRow.Dict["AGE"])) || operators.IsTrue(Macro.MISSING(dataRow.Dict["FEMALE"])) || operators.IsTrue(Macro.MISSING(dataRow.Dict["DX1"])) || operators.Compare(dataRow.Dict["RESIDENT"], "1", "ne") || operators.IsTrue(Macro.MISSING(dataRow.Dict["PSTCO"])))
                    {
                        dataRow.Dict["EXCLUDEQE05"] = "1";
                    }
                    else if (operators.IsTrue(Macro.MISSING(dataRow.Dict["VISITLINK"])) || operators.IsTrue(Macro.MISSING(dataRow.Dict["DAYSTOEVENT"])))
                    {
                        dataRow.Dict["EXCLUDEQE05"] = "2";
                    }
                    else if (operators.Compare(dataRow.Dict["AGE"], "18", "lt"))
                    {
                        dataRow.Dict["EXCLUDEQE05"] = "3";
                    }
                    else if (operators.IsTrue(Macro.MDX(dataRow, operators, "TRAUMAF")))
                    {
                        dataRow.Dict["EXCLUDEQE05"] = "4";
                    }
                    else if (operators.IsTrue(Macro.MDX(dataRow, operators, "BPExcludeCancer")))
                    {
                        dataRow.Dict["EXCLUDEQE05"] = "5";
                    }
                    else if (operators.IsTrue(Macro.MDX(dataRow, operators, "BPExcludeUTI")))
                    {
                        dataRow.Dict["EXCLUDEQE05"] = "6";
                    }
                    else if (operators.IsTrue(Macro.MDX(dataRow, operators, "BPExcludeFever")))
                    {
                        dataRow.Dict["EXCLUDEQE05"] = "7";
                    }
                    else if (operators.IsTrue(Macro.MDX(dataRow, operators, "BPExcludeCES")))
                    {
                        dataRow.Dict["EXCLUDEQE05"] = "8";
                    }
                    else if (operators.IsTrue(Macro.MDX(dataRow, operators, "BPEXCLUDEGALLSTONE")))
                    {
                        dataRow.Dict["EXCLUDEQE05"] = "9";
                    }
                    else if (operators.IsTrue(Macro.MDX(dataRow, operators, "BPEXCLUDEKIDNEYSTONE")))
                    {
                        dataRow.Dict["EXCLUDEQE05"] = "10";
                    }
                    else {
                        dataRow.Dict["EXCLUDEQE05"] = "0";
                    }
                    // Counts qualifying back-pain visits through the two counters. The first such
                    // visit sets BACKPAINVISIT1. A later one, with BACKPAINVISIT1 at 1 and
                    // BACKPAINVISIT2 still unset, sets BACKPAINVISIT2 and TAQE05.
                    if (operators.Compare(dataRow.Dict["EXCLUDEQE05"], "0", "eq") && operators.IsTrue(Macro.MDX1(dataRow, operators, "BACKPAIN")))
                    {
                        // "missing" is passed to operators.Compare as the value to compare
                        // against. That comparison decides whether the counter counts as unset.
                        if (operators.Compare(dataRow.Dict["BACKPAINVISIT1"], "missing", "eq"))
                        {
                            dataRow.Dict["BACKPAINVISIT1"] = "1";
                        }
                        else if (operators.Compare(dataRow.Dict["BACKPAINVISIT1"], "1", "eq") && operators.Compare(dataRow.Dict["BACKPAINVISIT2"], "missing", "eq"))
                        {
                            // TAQE05 becomes 1 only on this branch, so a case is a QE05 target
                            // only when it is the second counted visit.
                            dataRow.Dict["BACKPAINVISIT2"] = "1";
                            dataRow.Dict["TAQE05"] = "1";
                        }
                    }
                }

                // IndicatorRule
                if (curIndicator == "QE01")
                {
                    // These QE01 rules recompute every condition directly rather than reading
                    // EXCLUDEQE01. As a result, several rules can show true at once, even though
                    // EXCLUDEQE01 records only the first cause that matched.
                    exclusions.Add(new exclusion("Any Diagnosis above matches a Diagnosis in set TraumaToFace", operators.IsTrue(Macro.MDX(dataRow, operators, "TraumaToFace")), GetDescription("TraumaToFace"), "","TraumaToFace",null));

                    // Rules that name no diagnosis set pass an empty string, and GetDescription
                    // returns an empty string for it without reading any file.
                    exclusions.Add(new exclusion("AGE < 5",operators.Compare(dataRow.Dict["AGE"], "5", "lt"),GetDescription(""),""));

                    exclusions.Add(new exclusion("The record is missing AGE",operators.IsTrue(Macro.MISSING(dataRow.Dict["AGE"])),GetDescription(""),""));

                    exclusions.Add(new exclusion("The record is missing FEMALE",operators.IsTrue(Macro.MISSING(dataRow.Dict["FEMALE"])),GetDescription(""),""));

                    exclusions.Add(new exclusion("The record is missing Primary Diagnosis",operators.IsTrue(Macro.MISSING(dataRow.Dict["DX1"])),GetDescription(""),""));

                    exclusions.Add(new exclusion("RESIDENT != 1",operators.Compare(dataRow.Dict["RESIDENT"], "1", "ne"),GetDescription(""),""));

                    exclusions.Add(new exclusion("The record is missing PSTCO",operators.IsTrue(Macro.MISSING(dataRow.Dict["PSTCO"])),GetDescription(""),""));

                    // The flag result combines the stored EXCLUDEQE01 code with a fresh
                    // DentalVisit test. It therefore matches how TAQE01 was set above.
                    flags.Add(new flag("EXCLUDEQE01 = 0 AND (Primary Diagnosis above matches a Diagnosis in set DentalVisit)", operators.Compare(dataRow.Dict["EXCLUDEQE01"], "0", "eq") && operators.IsTrue(Macro.MDX1(dataRow, operators, "DentalVisit")), GetDescription("DentalVisit"), "DentalVisit"));
                }
                if (curIndicator == "QE02")
                {
                    // QE02 gives no diagnosis-set exclusion here. Only the age rule and the five
                    // missing-field or residence rules are listed.
                    exclusions.Add(new exclusion("AGE <= 39",operators.Compare(dataRow.Dict["AGE"], "39", "le"),GetDescription(""),""));

                    exclusions.Add(new exclusion("The record is missing AGE",operators.IsTrue(Macro.MISSING(dataRow.Dict["AGE"])),GetDescription(""),""));

                    exclusions.Add(new exclusion("The record is missing FEMALE",operators.IsTrue(Macro.MISSING(dataRow.Dict["FEMALE"])),GetDescription(""),""));

                    exclusions.Add(new exclusion("The record is missing Primary Diagnosis",operators.IsTrue(Macro.MISSING(dataRow.Dict["DX1"])),GetDescription(""),""));

                    exclusions.Add(new exclusion("RESIDENT != 1",operators.Compare(dataRow.Dict["RESIDENT"], "1", "ne"),GetDescription(""),""));

                    exclusions.Add(new exclusion("The record is missing PSTCO",operators.IsTrue(Macro.MISSING(dataRow.Dict["PSTCO"])),GetDescription(""),""));

                    // Each qualifying diagnosis set gets its own flag row, so the report shows
                    // which set matched rather than only the combined result held in TAQE02.
                    flags.Add(new flag("EXCLUDEQE02 = 0 AND (Primary Diagnosis above matches a Diagnosis in set HeartFailure)", operators.Compare(dataRow.Dict["EXCLUDEQE02"], "0", "eq") && operators.IsTrue(Macro.MDX1(dataRow, operators, "HeartFailure")), GetDescription("HeartFailure"), "HeartFailure"));
                    flags.Add(new flag("EXCLUDEQE02 = 0 AND (Primary Diagnosis above matches a Diagnosis in set COPD)", operators.Compare(dataRow.Dict["EXCLUDEQE02"], "0", "eq") && operators.IsTrue(Macro.MDX1(dataRow, operators, "COPD")), GetDescription("COPD"), "COPD"));
                    flags.Add(new flag("EXCLUDEQE02 = 0 AND (Primary Diagnosis above matches a Diagnosis in set Asthma)", operators.Compare(dataRow.Dict["EXCLUDEQE02"], "0", "eq") && operators.IsTrue(Macro.MDX1(dataRow, operators, "Asthma")), GetDescription("Asthma"), "Asthma"));
                    flags.Add(new flag("EXCLUDEQE02 = 0 AND (Primary Diagnosis above matches a Diagnosis in set DMSTCX)", operators.Compare(dataRow.Dict["EXCLUDEQE02"], "0", "eq") && operators.IsTrue(Macro.MDX1(dataRow, operators, "DMSTCX")), GetDescription("DMSTCX"), "DMSTCX"));
                    flags.Add(new flag("EXCLUDEQE02 = 0 AND (Primary Diagnosis above matches a Diagnosis in set CKD)", operators.Compare(dataRow.Dict["EXCLUDEQE02"], "0", "eq") && operators.IsTrue(Macro.MDX1(dataRow, operators, "CKD")), GetDescription("CKD"), "CKD"));
                    // Two sets are passed joined by a comma. The comma-split tag gives
                    // getMatchCodes one name for each diagnosis part, and GetDescription looks up
                    // the joined string as a single key.
                    flags.Add(new flag("EXCLUDEQE02 = 0 AND (Primary Diagnosis above matches a Diagnosis in set LowerRespInfection AND Secondary Diagnosis above matches a Diagnosis in set COPD)", operators.Compare(dataRow.Dict["EXCLUDEQE02"], "0", "eq") && (operators.IsTrue(Macro.MDX1(dataRow, operators, "LowerRespInfection")) && operators.IsTrue(Macro.MDX2(dataRow, operators, "COPD"))), GetDescription("LowerRespInfection,COPD"), "LowerRespInfection,COPD"));
                    flags.Add(new flag("EXCLUDEQE02 = 0 AND (Primary Diagnosis above matches a Diagnosis in set LowerRespInfection AND Secondary Diagnosis above matches a Diagnosis in set Asthma)", operators.Compare(dataRow.Dict["EXCLUDEQE02"], "0", "eq") && (operators.IsTrue(Macro.MDX1(dataRow, operators, "LowerRespInfection")) && operators.IsTrue(Macro.MDX2(dataRow, operators, "Asthma"))), GetDescription("LowerRespInfection,Asthma"), "LowerRespInfection,Asthma"));
                }
                if (curIndicator == "QE03")
                {
                    // The clause text names "Primary" and "Secondary" diagnosis parts, and
                    // getMatchCodes uses these words to choose whether DX1 or the other DX fields
                    // are matched against each set.
                    exclusions.Add(new exclusion("Primary Diagnosis above matches a Diagnosis in set QE03EXC_UTI AND Secondary Diagnosis above matches a Diagnosis in set QE03EXC_UTM AND FEMALE = 1 AND 18 <= AGE AND AGE <= 34",operators.IsTrue(Macro.MDX1(dataRow, operators, "QE03EXC_UTI")) && operators.IsTrue(Macro.MDX2(dataRow, operators, "QE03EXC_UTM")) && operators.Compare(dataRow.Dict["FEMALE"], "1", "eq") && operators.Compare("18", dataRow.Dict["AGE"], "le") && operators.Compare(dataRow.Dict["AGE"], "34", "le"),GetDescription("QE03EXC_UTI,QE03EXC_UTM"),"","QE03EXC_UTI,QE03EXC_UTM"));
                    
                    exclusions.Add(new exclusion("EDADMIT = 1",operators.Compare(dataRow.Dict["EDADMIT"], "1", "eq"),GetDescription(""),""));
                    
                    exclusions.Add(new exclusion("AGEMONTH <= 3 AND AGE = 0",operators.Compare(dataRow.Dict["AGEMONTH"], "3", "le") && operators.Compare(dataRow.Dict["AGE"], "0", "eq"),GetDescription(""),""));
                    
                    exclusions.Add(new exclusion("Any Diagnosis above matches a Diagnosis in set immunocompromised",operators.IsTrue(Macro.MDX(dataRow, operators, "immunocompromised")),GetDescription("immunocompromised"),"","immunocompromised"));

                    exclusions.Add(new exclusion("Primary Diagnosis above matches a Diagnosis in set Cellulitis AND Secondary Diagnosis above matches a Diagnosis in set diabetes",operators.IsTrue(Macro.MDX1(dataRow, operators, "Cellulitis")) && operators.IsTrue(Macro.MDX2(dataRow, operators, "diabetes")),GetDescription("Cellulitis,diabetes"),"","Cellulitis,diabetes"));

                    exclusions.Add(new exclusion("AGE >= 65",operators.Compare(dataRow.Dict["AGE"], "65", "ge"),GetDescription(""),""));

                    exclusions.Add(new exclusion("The record is missing AGE",operators.IsTrue(Macro.MISSING(dataRow.Dict["AGE"])),GetDescription(""),""));

                    exclusions.Add(new exclusion("The record is missing FEMALE",operators.IsTrue(Macro.MISSING(dataRow.Dict["FEMALE"])),GetDescription(""),""));

                    exclusions.Add(new exclusion("The record is missing Primary Diagnosis",operators.IsTrue(Macro.MISSING(dataRow.Dict["DX1"])),GetDescription(""),""));

                    exclusions.Add(new exclusion("RESIDENT != 1",operators.Compare(dataRow.Dict["RESIDENT"], "1", "ne"),GetDescription(""),""));

                    exclusions.Add(new exclusion("The record is missing PSTCO",operators.IsTrue(Macro.MISSING(dataRow.Dict["PSTCO"])),GetDescription(""),""));

                    // The four QE03 flag rows mirror the four alternatives tested when TAQE03 was
                    // set.
                    flags.Add(new flag("EXCLUDEQE03 = 0 AND (Primary Diagnosis above matches a Diagnosis in set Cellulitis)", operators.Compare(dataRow.Dict["EXCLUDEQE03"], "0", "eq") && operators.IsTrue(Macro.MDX1(dataRow, operators, "Cellulitis")), GetDescription("Cellulitis"), "Cellulitis"));
                    
                    flags.Add(new flag("EXCLUDEQE03 = 0 AND (Primary Diagnosis above matches a Diagnosis in set UTI_NonCx AND FEMALE = 1 AND 18 <= AGE AND AGE <= 34)", operators.Compare(dataRow.Dict["EXCLUDEQE03"], "0", "eq") && (operators.IsTrue(Macro.MDX1(dataRow, operators, "UTI_NonCx")) && operators.Compare(dataRow.Dict["FEMALE"], "1", "eq") && operators.Compare("18", dataRow.Dict["AGE"], "le") && operators.Compare(dataRow.Dict["AGE"], "34", "le")), GetDescription("UTI_NonCx"), "UTI_NonCx"));

                    flags.Add(new flag("EXCLUDEQE03 = 0 AND (Primary Diagnosis above matches a Diagnosis in set UpperRespInfection)", operators.Compare(dataRow.Dict["EXCLUDEQE03"], "0", "eq") && operators.IsTrue(Macro.MDX1(dataRow, operators, "UpperRespInfection")), GetDescription("UpperRespInfection"), "UpperRespInfection"));

                    flags.Add(new flag("EXCLUDEQE03 = 0 AND (Primary Diagnosis above matches a Diagnosis in set Influenza)", operators.Compare(dataRow.Dict["EXCLUDEQE03"], "0", "eq") && operators.IsTrue(Macro.MDX1(dataRow, operators, "Influenza")), GetDescription("Influenza"), "Influenza"));
                }
                if (curIndicator == "QE04")
                {
                    // Each "Any Diagnosis" rule has its set name as its tag, so getMatchCodes
                    // searches every DX-prefixed field for codes in that set.
                    exclusions.Add(new exclusion("Any Diagnosis above matches a Diagnosis in set CysticFibrosis",operators.IsTrue(Macro.MDX(dataRow, operators, "CysticFibrosis")),GetDescription("CysticFibrosis"),"","CysticFibrosis"));

                    exclusions.Add(new exclusion("Any Diagnosis above matches a Diagnosis in set RespiratoryAnomalies",operators.IsTrue(Macro.MDX(dataRow, operators, "RespiratoryAnomalies")),GetDescription("RespiratoryAnomalies"),"","RespiratoryAnomalies"));

                    exclusions.Add(new exclusion("Any Diagnosis above matches a Diagnosis in set QE4EXC_PNEUMONIA",operators.IsTrue(Macro.MDX(dataRow, operators, "QE4EXC_PNEUMONIA")),GetDescription("QE4EXC_PNEUMONIA"),"","QE4EXC_PNEUMONIA"));

                    exclusions.Add(new exclusion("AGE < 5",operators.Compare(dataRow.Dict["AGE"], "5", "lt"),GetDescription(""),""));

                    exclusions.Add(new exclusion("AGE >= 40",operators.Compare(dataRow.Dict["AGE"], "40", "ge"),GetDescription(""),""));

                    exclusions.Add(new exclusion("The record is missing AGE",operators.IsTrue(Macro.MISSING(dataRow.Dict["AGE"])),GetDescription(""),""));

                    exclusions.Add(new exclusion("The record is missing FEMALE",operators.IsTrue(Macro.MISSING(dataRow.Dict["FEMALE"])),GetDescription(""),""));

                    exclusions.Add(new exclusion("The record is missing Primary Diagnosis",operators.IsTrue(Macro.MISSING(dataRow.Dict["DX1"])),GetDescription(""),""));

                    exclusions.Add(new exclusion("RESIDENT != 1",operators.Compare(dataRow.Dict["RESIDENT"], "1", "ne"),GetDescription(""),""));

                    exclusions.Add(new exclusion("The record is missing PSTCO",operators.IsTrue(Macro.MISSING(dataRow.Dict["PSTCO"])),GetDescription(""),""));

                    flags.Add(new flag("EXCLUDEQE04 = 0 AND (Primary Diagnosis above matches a Diagnosis in set Asthma)", operators.Compare(dataRow.Dict["EXCLUDEQE04"], "0", "eq") && operators.IsTrue(Macro.MDX1(dataRow, operators, "Asthma")), GetDescription("Asthma"), "Asthma"));

                    flags.Add(new flag("EXCLUDEQE04 = 0 AND (Primary Diagnosis above matches a Diagnosis in set QE4Bronchitis AND Secondary Diagnosis above matches a Diagnosis in set Asthma)", operators.Compare(dataRow.Dict["EXCLUDEQE04"], "0", "eq") && (operators.IsTrue(Macro.MDX1(dataRow, operators, "QE4Bronchitis")) && operators.IsTrue(Macro.MDX2(dataRow, operators, "Asthma"))), GetDescription("QE4Bronchitis,Asthma"), "QE4Bronchitis,Asthma"));
                }
                if(curIndicator == "QE05")
                {
                    // This second QE05 call finds the PRESET. keys already present and does not
                    // reread the file. It copies the preset values back into BACKPAINVISIT1 and
                    // BACKPAINVISIT2 of ParamRightColumns.
                    GetRetainVariables(ParamRightColumns, curIndicator, outputfolder, row);

                    exclusions.Add(new exclusion("Any Diagnosis above matches a Diagnosis in set BPExcludeCES",operators.IsTrue(Macro.MDX(dataRow, operators, "BPExcludeCES")),GetDescription("BPExcludeCES"),"","BPExcludeCES"));

                    exclusions.Add(new exclusion("Any Diagnosis above matches a Diagnosis in set BPExcludeFever",operators.IsTrue(Macro.MDX(dataRow, operators, "BPExcludeFever")),GetDescription("BPExcludeFever"),"","BPExcludeFever"));

                    exclusions.Add(new exclusion("Any Diagnosis above matches a Diagnosis in set BPExcludeUTI",operators.IsTrue(Macro.MDX(dataRow, operators, "BPExcludeUTI")),GetDescription("BPExcludeUTI"),"","BPExcludeUTI"));

                    exclusions.Add(new exclusion("Any Diagnosis above matches a Diagnosis in set BPExcludeCancer",operators.IsTrue(Macro.MDX(dataRow, operators, "BPExcludeCancer")),GetDescription("BPExcludeCancer"),"","BPExcludeCancer"));

                    exclusions.Add(new exclusion("Any Diagnosis above matches a Diagnosis in set BPEXCLUDEGALLSTONE",operators.IsTrue(Macro.MDX(dataRow, operators, "BPEXCLUDEGALLSTONE")),GetDescription("BPEXCLUDEGALLSTONE"),"","BPEXCLUDEGALLSTONE"));

                    exclusions.Add(new exclusion("Any Diagnosis above matches a Diagnosis in set BPEXCLUDEKIDNEYSTONE",operators.IsTrue(Macro.MDX(dataRow, operators, "BPEXCLUDEKIDNEYSTONE")),GetDescription("BPEXCLUDEKIDNEYSTONE"),"","BPEXCLUDEKIDNEYSTONE"));

                    exclusions.Add(new exclusion("Any Diagnosis above matches a Diagnosis in set TRAUMAF",operators.IsTrue(Macro.MDX(dataRow, operators, "TRAUMAF")),GetDescription("TRAUMAF"),"","TRAUMAF"));

                    exclusions.Add(new exclusion("AGE < 18",operators.Compare(dataRow.Dict["AGE"], "18", "lt"),GetDescription(""),""));

                    exclusions.Add(new exclusion("The record is missing VISITLINK",operators.IsTrue(Macro.MISSING(dataRow.Dict["VISITLINK"])),GetDescription(""),""));

                    exclusions.Add(new exclusion("The record is missing DAYSTOEVENT",operators.IsTrue(Macro.MISSING(dataRow.Dict["DAYSTOEVENT"])),GetDescription(""),""));

                    exclusions.Add(new exclusion("The record is missing AGE",operators.IsTrue(Macro.MISSING(dataRow.Dict["AGE"])),GetDescription(""),""));

                    exclusions.Add(new exclusion("The record is missing FEMALE",operators.IsTrue(Macro.MISSING(dataRow.Dict["FEMALE"])),GetDescription(""),""));

                    exclusions.Add(new exclusion("The record is missing Primary Diagnosis",operators.IsTrue(Macro.MISSING(dataRow.Dict["DX1"])),GetDescription(""),""));

                    exclusions.Add(new exclusion("RESIDENT != 1",operators.Compare(dataRow.Dict["RESIDENT"], "1", "ne"),GetDescription(""),""));

                    exclusions.Add(new exclusion("The record is missing PSTCO",operators.IsTrue(Macro.MISSING(dataRow.Dict["PSTCO"])),GetDescription(""),""));

                    // The flag tests the back-pain counters as they stand after the counting block
                    // above has run on this row.
                    flags.Add(new flag("EXCLUDEQE05 = 0 AND Primary Diagnosis above matches a Diagnosis in set BACKPAIN AND BACKPAINVISIT1 = 1 AND BACKPAINVISIT2 is missing", operators.Compare(dataRow.Dict["EXCLUDEQE05"], "0", "eq") && operators.IsTrue(Macro.MDX1(dataRow, operators, "BACKPAIN")) && operators.Compare(dataRow.Dict["BACKPAINVISIT1"], "1", "eq") && operators.Compare(dataRow.Dict["BACKPAINVISIT2"], "missing", "eq"), GetDescription("BACKPAIN"), "BACKPAIN"));
                }


                //构造xml节点和选定的CSV属性值

                XmlWriterSettings settings = new XmlWriterSettings
                {
                    Indent = true,
                    IndentChars = "  ",
                    NewLineChars = "\r\n",
                    NewLineHandling = NewLineHandling.Replace
                };
                // The writer stays open for the whole report. An exception thrown while writing
                // leaves the file only partly written and is reported by the outer catch.
                using (XmlWriter writer = XmlWriter.Create(outputdata, settings))
                {
                    writer.WriteStartDocument();
                    writer.WriteStartElement("report");
                    // Labels for the title. For example, "QE03" becomes "PQE 3", while a name
                    // without "QE0", such as "QE12", becomes "PQE 12".
                    string indicator = curIndicator.Contains("QE0") ? curIndicator.Replace("QE0", "PQE ") : curIndicator.Replace("QE", "PQE ");


                    // GetIndicatorDesc receives "PQE 03" style keys, because the full QE is
                    // replaced here and the zero is kept. That form matches its table.
                    writer.WriteAttributeString("title", $"{indicator} - {indicator} - {GetIndicatorDesc(curIndicator.Replace("QE", "PQE ")) }");
                    // The box title drops the space, so "QE03" becomes "PQE03".
                    writer.WriteAttributeString("boxtitle", curIndicator.Replace("QE", "PQE ").Replace(" ", ""));

                    writer.WriteStartElement("casedetails");
                    writer.WriteAttributeString("header", "Case Details");
                    // Requested columns are upper-cased and renamed through the same header
                    // mapping as the CSV, so a request for "pstco" matches the PSTCO check. The
                    // query is lazy and runs again for each Contains call below.
                    IEnumerable<string> parmarr = caseDetailColumns.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(x => operators.MapInputHeaderColumn.ContainsKey(x.ToUpper()) ? operators.MapInputHeaderColumn[x.ToUpper()] : x.ToUpper());

                    // Each requested column becomes one item with a label and the value from
                    // dataRow.Dict, written in the fixed order of these checks rather than the
                    // order of the request.
                    if (parmarr.Contains("KEY"))
                    {
                        writer.WriteStartElement("item");
                        writer.WriteElementString("attr", "Key:");
                        writer.WriteElementString("value", dataRow.Dict["KEY"]);
                        writer.WriteEndElement();
                    }
                    if (parmarr.Contains("LOS"))
                    {
                        writer.WriteStartElement("item");
                        writer.WriteElementString("attr", "LOS:");
                        writer.WriteElementString("value", dataRow.Dict["LOS"]);
                        writer.WriteEndElement();
                    }

                    // ROW shows the count of lines consumed, not a CSV column. For example, row 5
                    // normally shows 5.
                    if (parmarr.Contains("ROW"))
                    {
                        writer.WriteStartElement("item");
                        writer.WriteElementString("attr", "Row:");
                        writer.WriteElementString("value", rows.ToString());
                        writer.WriteEndElement();
        
                    }

                    if (parmarr.Contains("SEX"))
                    {
                        writer.WriteStartElement("item");
                        writer.WriteElementString("attr", "Sex:");
                        writer.WriteElementString("value", dataRow.Dict["SEX"]);
                        writer.WriteEndElement();
                    }

                    if (parmarr.Contains("FEMALE"))
                    {
                        writer.WriteStartElement("item");
                        writer.WriteElementString("attr", "Female:");
                        writer.WriteElementString("value", dataRow.Dict["FEMALE"]);
                        writer.WriteEndElement();
                    }
                    if (parmarr.Contains("AGE"))
                    {
                        writer.WriteStartElement("item");
                        writer.WriteElementString("attr", "Age:");
                        writer.WriteElementString("value", dataRow.Dict["AGE"]);
                        writer.WriteEndElement();
                    }

                    if (parmarr.Contains("AGEMONTH"))
                    {
                        writer.WriteStartElement("item");
                        writer.WriteElementString("attr", "Age Month:");
                        writer.WriteElementString("value", dataRow.Dict["AGEMONTH"]);
                        writer.WriteEndElement();
                    }

                    if (parmarr.Contains("PSTCO"))
                    {
                        writer.WriteStartElement("item");
                        writer.WriteElementString("attr", "PSTCO:");
                        writer.WriteElementString("value", dataRow.Dict["PSTCO"]);
                        writer.WriteEndElement();
                    }

                    if (parmarr.Contains("RESIDENT"))
                    {
                        writer.WriteStartElement("item");
                        writer.WriteElementString("attr", "RESIDENT:");
                        writer.WriteElementString("value", dataRow.Dict["RESIDENT"]);
                        writer.WriteEndElement();
                    }
                    // For QE05 the four visit items are always written, whether or not they were
                    // requested in caseDetailColumns.
                    if (curIndicator == "QE05")
                    {
                        writer.WriteStartElement("item");
                        writer.WriteElementString("attr", "VisitLink:");
                        writer.WriteElementString("value", dataRow.Dict["VISITLINK"]);
                        writer.WriteEndElement();

                        writer.WriteStartElement("item");
                        writer.WriteElementString("attr", "DaysToEvent:");
                        writer.WriteElementString("value", dataRow.Dict["DAYSTOEVENT"]);
                        writer.WriteEndElement();

                        writer.WriteStartElement("item");
                        writer.WriteElementString("attr", "BackPainVisit1:");
                        // The PRESET. copies hold the counters as loaded from the visit-level
                        // file, before the counting block updated BACKPAINVISIT1 and
                        // BACKPAINVISIT2 for this row.
                        writer.WriteElementString("value", dataRow.Dict["PRESET.BACKPAINVISIT1"]);
                        writer.WriteEndElement();

                        writer.WriteStartElement("item");
                        writer.WriteElementString("attr", "BackPainVisit2:");
                        writer.WriteElementString("value", dataRow.Dict["PRESET.BACKPAINVISIT2"]);
                        writer.WriteEndElement();
                    }
                    // The item uses the indicator-specific code. For "QE03", for example, it is
                    // labelled EXCLUDEQE03: and shows dataRow.Dict["EXCLUDEQE03"].
                    if (parmarr.Contains("EXCLUDE"))
                    {
                        writer.WriteStartElement("item");
                        writer.WriteElementString("attr", "EXCLUDE"+ curIndicator +":");
                        writer.WriteElementString("value", dataRow.Dict["EXCLUDE"+ curIndicator]);
                        writer.WriteEndElement();
                    }
                    if (parmarr.Contains("DISP"))
                    {
                        writer.WriteStartElement("item");
                        writer.WriteElementString("attr", "Disposition:");
                        writer.WriteElementString("value", dataRow.Dict["DISP"]);
                        writer.WriteEndElement();
                    }
                    // An empty AGEDAY is shown as "-".
                    if (parmarr.Contains("AGEDAY"))
                    {
                        writer.WriteStartElement("item");
                        writer.WriteElementString("attr", "Age in Days:");
                        writer.WriteElementString("value", String.IsNullOrEmpty(dataRow.Dict["AGEDAY"]) ? "-" : dataRow.Dict["AGEDAY"]);
                        writer.WriteEndElement();
                    }
                    if (parmarr.Contains("ATYPE"))
                    {
                        writer.WriteStartElement("item");
                        writer.WriteElementString("attr", "Admission Type:");
                        writer.WriteElementString("value", dataRow.Dict["ATYPE"]);
                        writer.WriteEndElement();
                    }
                    if (parmarr.Contains("YEAR"))
                    {
                        writer.WriteStartElement("item");
                        writer.WriteElementString("attr", "Year:");
                        writer.WriteElementString("value", dataRow.Dict["YEAR"]);
                        writer.WriteEndElement();
                    }
                    // An empty ASOURCE is shown as "0".
                    if (parmarr.Contains("ASOURCE"))
                    {
                        writer.WriteStartElement("item");
                        writer.WriteElementString("attr", "Admission Source:");
                        writer.WriteElementString("value", String.IsNullOrEmpty(dataRow.Dict["ASOURCE"])? "0": dataRow.Dict["ASOURCE"]);
                        writer.WriteEndElement();
                    }
                    if (parmarr.Contains("DQTR"))
                    {
                        writer.WriteStartElement("item");
                        writer.WriteElementString("attr", "Quarter:");
                        writer.WriteElementString("value", dataRow.Dict["DQTR"]);
                        writer.WriteEndElement();
                    }
                    if (parmarr.Contains("PAY1"))
                    {
                        writer.WriteStartElement("item");
                        writer.WriteElementString("attr", "Primary Payer:");
                        writer.WriteElementString("value", dataRow.Dict["PAY1"]);
                        writer.WriteEndElement();
                    }
                    if (parmarr.Contains("DRG"))
                    {
                        // Finds the first QIFormat row whose Code equals the DRG value, across all
                        // sets, and appends its description after ": ".
                        string drgdesc = csvdefins.Where(w => w.Code == dataRow.Dict["DRG"]).Select(sl => sl.Description).FirstOrDefault();
                        drgdesc = drgdesc != "" ? ": "+ drgdesc : drgdesc;
                        writer.WriteStartElement("item");
                        writer.WriteElementString("attr", "MS DRG:");
                        writer.WriteElementString("value", dataRow.Dict["DRG"] + drgdesc);
                        writer.WriteEndElement();
                    }
                    if (parmarr.Contains("MDC"))
                    {
                        writer.WriteStartElement("item");
                        writer.WriteElementString("attr", "MDC:");
                        writer.WriteElementString("value", dataRow.Dict["MDC"]);
                        writer.WriteEndElement();
                    }
                    if (parmarr.Contains("MDRG"))
                    {
                        writer.WriteStartElement("item");
                        writer.WriteElementString("attr", "MDRG:");
                        writer.WriteElementString("value", dataRow.Dict["MDRG"]);
                        writer.WriteEndElement();
                    }
                    // Closes casedetails before the diagnoses and rule sections, which are written
                    // as sibling elements under report.
                    writer.WriteEndElement();

                    //the 1st group
                    writer.WriteStartElement("diagnoses");
                    // Lists diagnoses with their position numbers in a table with a header row.
                    writer.WriteAttributeString("header", "Diagnoses");
                    writer.WriteStartElement("tr");
                    writer.WriteElementString("td", "#");
                    writer.WriteElementString("td1", "Diagnosis");
                    writer.WriteEndElement();
                    // Only DX1 to DX31 can be listed, matching the DXPOA range built earlier. DX32
                    // to DX35 are read from the row but never shown.
                    for (int i = 1; i <= 31; i++)
                    {
                        string dxStr = "DX" + i.ToString();
                        string poaStr = "DXPOA" + i.ToString();
                        // Listing stops at the first position where both the diagnosis and its POA
                        // value are empty. For example, DX1 to DX3 filled and position 4 empty
                        // lists three rows, even if DX6 is filled.
                        if (dataRow.Dict[dxStr] == "" && dataRow.Dict[poaStr] == "") break;
                        writer.WriteStartElement("tr");
                        writer.WriteElementString("td", i.ToString());
                        writer.WriteElementString("td1", dataRow.Dict[dxStr]);
                        writer.WriteEndElement();
                    }
                    writer.WriteEndElement();
                   

                    //The 2nd group
                    bool flagResult = true, exclusionResult = false;
                    // flagResult starts true and becomes false only when an inclusion section
                    // exists. With no inclusions, the exclusion and flag summaries treat the case
                    // as included in the denominator.
                    writer.WriteStartElement("indicatorDataSetGroup");
                    writer.WriteAttributeString("name", "Indicator Logic");
                    //4.1 --rulesGlobal
                    if (globalRules.Count > 0)
                    {
                        // Global rules are listed in order with their results, and no combined
                        // result is written for this section.
                        writer.WriteStartElement("rulesGlobal");
                        writer.WriteAttributeString("header", "Global Rules");
                        writer.WriteStartElement("tr");
                        writer.WriteElementString("td", "Global Rule");
                        writer.WriteElementString("td1", "Logic");
                        writer.WriteElementString("td2", "Result");
                        writer.WriteEndElement();
                        int i = 1;
                        foreach (globalRule rule in globalRules)
                        {
                            writer.WriteStartElement("tr");
                            writer.WriteElementString("td", "Global Rule " + i.ToString());
                            writer.WriteElementString("td1", rule._clause);
                            writer.WriteElementString("td2", "Result = " + rule._result.ToString());
                            writer.WriteEndElement();
                            i++;
                        }
                        writer.WriteEndElement();
                    }

                    //4.2 --rulesInclusion    
                    if (inclusions.Count > 0)
                    {
                        // Inclusions combine with OR: the case counts as included when any one
                        // inclusion result is true.
                        writer.WriteStartElement("rulesInclusion");
                        writer.WriteAttributeString("header", "Inclusion (Denominator Inclusions)");
                        writer.WriteStartElement("tr");
                        writer.WriteElementString("td", "Inclusion");
                        writer.WriteElementString("td1", "Logic");
                        writer.WriteElementString("td2", "Result");
                        writer.WriteEndElement();
                        int i = 1;
                        // Resetting to false lets the loop's OR start from nothing, so the result
                        // reflects only the inclusion rules listed.
                        flagResult = false;
                        foreach (inclusion inclusion in inclusions)
                        {
                            writer.WriteStartElement("tr");
                            writer.WriteElementString("td", "Inclusion Rule " + i.ToString());
                            writer.WriteElementString("td1", inclusion._clause);
                            writer.WriteElementString("td2", "Result = " + inclusion._result.ToString());
                            writer.WriteElementString("comment", inclusion._comment);
                            // A tag holding several sets separated by commas becomes one links
                            // element per set.
                            string[] tags = inclusion.GetTag().Split(',').ToArray();
                            foreach (string tag in tags)
                            {
                                writer.WriteStartElement("links");
                                writer.WriteElementString("linkText", tag);
                                writer.WriteEndElement();
                            }
                            // An empty _allOrProc means the rule has no procedure list, so no
                            // orprocs elements are written.
                            if (inclusion._allOrProc != "")
                            {
                                // A procedure list starting with "ABDOMI" is matched by its own
                                // name, ignoring case, and each hit is written with its
                                // description. Any other name falls back to the ORPROC set and a
                                // fixed "(ORPROC)" label.
                                if (inclusion._allOrProc.StartsWith("ABDOMI"))
                                {
                                    List<string> codes ;

                                     codes =
                                            csvdefins.Where(w => w.Name.Equals(inclusion._allOrProc, StringComparison.OrdinalIgnoreCase))
                                                .Select(sl => sl.Code).ToList();
                                    // Every key beginning with PR supplies its value, including
                                    // PR1DAY, PRCLS1 to PRCLS4 and PRESET. entries. Intersect
                                    // gives each matching code once.
                                    var matches = dataRow.Dict.Where(sl=>sl.Key.StartsWith("PR")).Where(sl=>sl.Key!="")
                                        .Select(sl=>sl.Value).Intersect(codes).ToList();
                                    if (matches.Count() > 0)
                                    {
                                        foreach (var item in matches)
                                        {
                                            writer.WriteStartElement("orprocs");
                                            writer.WriteElementString("orproc", $" {item} {csvdefins.Where(w => w.Code == item).Select(sl => sl.Description).FirstOrDefault()}");
                                            writer.WriteEndElement();
                                        }
                                    }
                                }
                                else
                                {
                                    // The ORPROC set name is compared with exact case here, unlike
                                    // the case-insensitive name match above.
                                    List<string> codes =
                                            csvdefins.Where(w => w.Name == "ORPROC")
                                                .Select(sl => sl.Code).ToList();
                                    var matches = dataRow.Dict.Where(sl => sl.Key.StartsWith("PR")).Where(sl => sl.Key != "")
                                        .Select(sl => sl.Value).Intersect(codes).ToList();
                                    if (matches.Count() > 0)
                                    {
                                        foreach (var item in matches)
                                        {
                                            writer.WriteStartElement("orprocs");
                                            writer.WriteElementString("orproc", $" {item} (ORPROC)");
                                            writer.WriteEndElement();
                                        }
                                    }
                                }
                            }
                            writer.WriteEndElement();
                            // Each inclusion result is ORed into flagResult after its row is
                            // written.
                            flagResult = flagResult || inclusion._result;
                        }
                        // The summary appears once, after all inclusion rows.
                        if (flagResult)
                            writer.WriteElementString("caseresult", "Case meets denominator inclusion criteria before exclusion");
                        else
                            writer.WriteElementString("caseresult", "Case is not included");
                        writer.WriteEndElement();
                    }

                    //4.3 --rulesExclusions
                    if (exclusions.Count > 0)
                    {
                        // Exclusions also combine with OR. A single true exclusion excludes the
                        // case.
                        writer.WriteStartElement("rulesExclusion");
                        writer.WriteAttributeString("header", "Exclusion (Num/Denom Exclusions)");
                        writer.WriteStartElement("tr");
                        writer.WriteElementString("td", "Exclusion");
                        writer.WriteElementString("td1", "Logic");
                        writer.WriteElementString("td2", "Result");
                        writer.WriteEndElement();
                        int i = 1;
                        foreach (exclusion exclusion in exclusions)
                        {
                            writer.WriteStartElement("tr");
                            writer.WriteElementString("td", "Exclusion Rule " + i.ToString());
                            writer.WriteElementString("td1", exclusion._clause);
                            writer.WriteElementString("td2", "Result = " + exclusion._result.ToString());
                            // An empty tag becomes one empty links element, because splitting ""
                            // on commas yields a single empty string.
                            string[] tags = exclusion.GetTag().Split(',').ToArray();
                            foreach (string tag in tags)
                            {
                                writer.WriteStartElement("links");
                                writer.WriteElementString("linkText", tag);
                                writer.WriteEndElement();
                            }
                            writer.WriteElementString("comment", exclusion._comment);

                            // Shows, under the exclusion row, the diagnosis codes that matched
                            // each set named in the clause, grouped by set name.
                            Dictionary<string, List<string>> codeArr = getMatchCodes(dataRow, exclusion._clause, tags, csvdefins);
                            foreach (KeyValuePair<string, List<string>> codes in codeArr)
                            {
                                string format = codes.Key; 
                                writer.WriteElementString("td4", format);
                                foreach (string diag in codes.Value)
                                {
                                    writer.WriteElementString("td3", diag);
                                }
                            }
                          

                            // Any non-empty _allOrProc here uses the ORPROC set, whatever the name
                            // holds.
                            if (exclusion._allOrProc != "")
                            {
                                List<string> codes =
                                        csvdefins.Where(w => w.Name  == "ORPROC")
                                            .Select(sl => sl.Code).ToList();
                                var matches = dataRow.Dict.Where(sl => sl.Key.StartsWith("PR")).Where(sl => sl.Key != "")
                                    .Select(sl => sl.Value).Intersect(codes).ToList();
                                if (matches.Count() > 0)
                                {
                                    foreach (var item in matches)
                                    {
                                        writer.WriteStartElement("orprocs");
                                        writer.WriteElementString("orproc", $" {item} (ORPROC)");
                                        writer.WriteEndElement();
                                    }
                                }
                            }
                            // The condition element is written only when the rule carries a
                            // condition text.
                            if (exclusion._condition != "")
                            {
                                writer.WriteElementString("condition", exclusion._condition);
                            }
                            writer.WriteEndElement();
                            i++;
                            // The result is ORed in only after the row is fully written, so
                            // exclusionResult reflects all rows once the loop ends.
                            exclusionResult = exclusionResult || exclusion._result;
                        }
                        // Summary cases: included and not excluded, included and excluded, or
                        // never included. With no inclusion section, the first two cases are the
                        // only ones possible.
                        if (flagResult && exclusionResult == false)
                            writer.WriteElementString("caseresult",  "Case is not excluded");
                        else if (flagResult && exclusionResult == true)
                            writer.WriteElementString("caseresult", "Case is excluded from the numerator and denominator");
                        else if (flagResult == false)
                            writer.WriteElementString("caseresult", "Case was never included");
                        writer.WriteEndElement();
                    }
                    //4.4 --rulesFlag
                    if (flags.Count > 0)
                    {
                        // Flags mark numerator membership, and any single true flag counts.
                        writer.WriteStartElement("rulesFlag");
                        writer.WriteAttributeString("header", "Flags (Numerator Inclusions)");
                        writer.WriteStartElement("tr");
                        writer.WriteElementString("td", "Flag");
                        writer.WriteElementString("td1", "Logic");
                        writer.WriteElementString("td2", "Result");
                        writer.WriteEndElement();
                        int i = 1;
                        // This result is local to the flag section and is combined with flagResult
                        // and exclusionResult in the summary below.
                        bool flags0Result = false;
                        foreach (flag flag in flags)
                        {
                            writer.WriteStartElement("tr");
                            writer.WriteElementString("td", "Flag Rule " + i.ToString());
                            writer.WriteElementString("td1", flag._clause);
                            writer.WriteElementString("td2", "Result = " + flag._result.ToString());
                            string[] tags = flag.GetTag().Split(',').ToArray();
                            foreach (string tag in tags)
                            {
                                writer.WriteStartElement("links");
                                writer.WriteElementString("linkText", tag);
                                writer.WriteEndElement();
                            }
                            writer.WriteElementString("comment", flag._comment);
                            // Same code-matching step as for exclusions, so the wording and tags
                            // of flag clauses decide which DX fields are searched.
                            Dictionary<string, List<string>> codeArr = getMatchCodes(dataRow, flag._clause, tags, csvdefins);

                            foreach (KeyValuePair<string, List<string>> codes in codeArr)
                            {
                                string format = codes.Key;
                                writer.WriteElementString("td4", format);

                                foreach (string diag in codes.Value)
                                {
                                    writer.WriteElementString("td3", diag);
                                }
                            }
                      

                            writer.WriteEndElement();
                            i++;
                            flags0Result = flags0Result || flag._result;
                        }
                        // For a flag to count, the case must be included and not excluded. For
                        // example, an excluded case with a true flag gets the "can not be flagged"
                        // message.
                        if (flagResult && exclusionResult == false && flags0Result == true)
                            writer.WriteElementString("caseresult", "Case is flagged for the numerator");
                        else if ((flagResult == false || exclusionResult == true) )
                            writer.WriteElementString("caseresult", "Case is not in the denominator so it can not be flagged");
                        else if (flagResult && exclusionResult == false && flags0Result == false)
                            writer.WriteElementString("caseresult", "Case is not flagged for the numerator");
                        writer.WriteEndElement();
                    }
                    writer.WriteEndElement();
                    writer.WriteEndElement(); //<report></report>
                    writer.WriteEndDocument();
                    writer.Flush();
                    writer.Close();
                }

                // Sent only after the writer has closed without an exception.
                OnProgressChanged(new ProgressCallBackEvent() { Message = "OUTFILE Success: saved as " + outputdata });

            }
            catch (Exception ex)
            {
                // The error text carries only the exception message, and nothing is rethrown to
                // the caller.
                OnErrorOccurred(new ErrorCallBackEvent() { Message= " Error: " + ex.Message });
            }
        }

        /// <summary>
        /// Returns set name to list of "code - description" strings for the diagnoses in the row
        /// that belong to sets named in the clause. The clause is split into parts, and each part
        /// is tied to a tag and then searched in DX1, in the other DX fields, or in all DX fields
        /// according to its wording.
        /// </summary>
        private Dictionary<string, List<string>> getMatchCodes(DischargeRowData dischargeRowData, string _clause, string[] tags, List<QIFormat> qIFormats)
        {
            var formatConditionMatches = new Dictionary<string, List<string>>();
    

            // The clause is split on the upper-case words " AND " and " OR ". Each part is tied to the
            // first tag whose name appears in it. A clause with neither word is handled as one
            // part.
            if (!string.IsNullOrEmpty(_clause))
            {
                // For example, "EXCLUDEQE02 = 0 AND (Primary Diagnosis ... set LowerRespInfection
                // AND Secondary Diagnosis ... set COPD)" splits into three parts. The first names
                // no tag and is skipped.
                List<string> arr = _clause.Split(new string[] { " AND ", " OR " }, StringSplitOptions.None).Select(c => c.Trim()).ToList();
                foreach (string item in arr)
                {
                    // The name test is a case-sensitive substring search. An empty tag, which
                    // rules without a set produce, matches every part but is then dropped by the
                    // empty check below.
                    string set = tags.FirstOrDefault(t => item.IndexOf(t) >= 0);

                    if (!string.IsNullOrEmpty(set))
                    {

                        // Set membership is found by comparing QIFormat names with the tag, both
                        // upper-cased.
                        List<QIFormat> setFormat = qIFormats.Where(w => w.Name.ToUpper() == set.ToUpper()).ToList();

                        var codes = new List<string>();
                        // Parts without the word "diagnosis" add nothing. Age, sex and EDADMIT
                        // terms in a clause therefore never produce codes.
                        if (item.ToLower().IndexOf("diagnosis") >= 0)
                        {
                            // "primary" is tested before "secondary" and "any", so a part naming
                            // more than one scope is treated as primary only.
                            if (item.ToLower().IndexOf("primary")>=0)
                            {
                                codes = dischargeRowData.Dict
                                    .Where(w => w.Key.Equals("DX1", StringComparison.OrdinalIgnoreCase))
                                    .Select(sel => sel.Value).ToList();
                                foreach (var item2 in codes)
                                {
                                    var desc = setFormat.Where(wr => wr.Code == item2).Select(sl =>sl.Code +" - "+ sl.Description).FirstOrDefault();
                                    if (!string.IsNullOrEmpty(desc))
                                    {
                                        if (!formatConditionMatches.ContainsKey(set))
                                        {
                                            formatConditionMatches.Add(set, new List<string>());
                                        }
                                        formatConditionMatches[set].Add(desc);
                                    }

                                }
                            }
                            else if(item.ToLower().IndexOf("secondary") >= 0)
                            {
                                // Secondary means every key starting with DX except DX1. That
                                // includes DX2 to DX35 and also the DXPOA keys, whose values are
                                // matched against the set too.
                                codes = dischargeRowData.Dict
                                    .Where(w => w.Key.StartsWith("DX") &&
                                                !w.Key.Equals("DX1", StringComparison.OrdinalIgnoreCase))
                                    .Select(sel => sel.Value).ToList();
                                foreach (var item2 in codes)
                                {
                                    var desc = setFormat.Where(wr => wr.Code == item2).Select(sl => sl.Code + " - " + sl.Description).FirstOrDefault();
                                    if (!string.IsNullOrEmpty(desc))
                                    {
                                        if (!formatConditionMatches.ContainsKey(set))
                                        {
                                            formatConditionMatches.Add(set, new List<string>());
                                        }
                                        formatConditionMatches[set].Add(desc);
                                    }
                                }
                            }
                            else if(item.ToLower().IndexOf("any") >= 0)
                            {
                                // "Any" covers every key starting with DX, DX1 included. A code
                                // repeated across fields is added once per field.
                                codes = dischargeRowData.Dict
                                    .Where(w => w.Key.StartsWith("DX"))
                                    .Select(sel => sel.Value).ToList();
                                foreach (var item2 in codes)
                                {
                                    var desc = setFormat.Where(wr => wr.Code == item2).Select(sl => sl.Code + " - " + sl.Description).FirstOrDefault();
                                    if (!string.IsNullOrEmpty(desc))
                                    {
                                        if (!formatConditionMatches.ContainsKey(set))
                                        {
                                            formatConditionMatches.Add(set, new List<string>());
                                        }
                                        formatConditionMatches[set].Add(desc);
                                    }
                                }
                            }
                        }

                    }
                }
            }

            // An empty result means no part produced a match. The caller then writes no td4 or td3
            // elements.
            return formatConditionMatches;
        }

        /// <summary>
        /// Reads Data/&lt;indicator&gt;_Formats.csv next to the assembly and returns value to
        /// description for rows whose first field, with quotes removed, equals fmtName ignoring
        /// case. The default indicator reads PQE_Formats.csv.
        /// </summary>
        public Dictionary<string, string> getProcedureCodes(string fmtName, string indicator = "PQE")
        {
            Dictionary<string, string> csvRows = new Dictionary<string, string>();
            string csvFile = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Data", indicator + "_Formats.csv");

            string line = null;
            string fmt = null;
            string value = null;
            string desc = null;
            string[] items = null;
            using (StreamReader sr = new StreamReader(csvFile))
            {
                while ((line = sr.ReadLine()) != null)
                {
                    items = line.Split(',');
                    // Lines with fewer than six comma-separated fields are ignored. Fields are
                    // taken by position: 0 is the format name, 2 the value and 5 the description.
                    if (items.Count() > 5)
                    {
                        fmt = items[0];
                        value = items[2];
                        desc = items[5];
                        if (fmt.Trim().ToUpper() != null && value.Trim().ToUpper() != null && desc.Trim().ToUpper() != null)
                        {
                            if (fmt.Replace("\"", "").ToUpper().Equals(fmtName.ToUpper()))
                            {
                                // Dictionary.Add throws if the same value appears twice under one
                                // format name, so each value must be unique within a format.
                                csvRows.Add(value.Replace("\"", ""), desc.Replace("\"", ""));
                            }
                            
                        }
                    }
                }
            }

            return csvRows;
        }

        /// <summary>
        /// Keys use the "PQE 0n" form that the title line passes in. Any other name gives an empty
        /// description.
        /// </summary>
        public string GetIndicatorDesc(string Indicator)
        {
            var indicatorDescs = new Dictionary<string, string>()
            {
                { "PQE 01", "Visits for Non-Traumatic Dental Conditions in ED" },
                { "PQE 02", "Visits for Chronic Ambulatory Care Sensitive Conditions in ED" },
                { "PQE 03", "Visits for Acute Ambulatory Care Sensitive Conditions in ED" },
                { "PQE 04", "Visits for Asthma in ED" },
                { "PQE 05", "Visits for Back Pain in ED" }
            };

            // Check if the indicator is in the dictionary
            if (indicatorDescs.ContainsKey(Indicator))
            {
                return indicatorDescs[Indicator];
            }
            else
            {
                return "";
            }
        }

        /// <summary>
        /// Scans the same formats file and returns the format name of the first line whose value,
        /// with quotes removed, equals code ignoring case. It returns an empty string when none
        /// does.
        /// </summary>
        public string GetSingleFormatByCode(string indicator, string code)
        {
            Dictionary<string, string> csvRows = new Dictionary<string, string>();
            string csvFile = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Data", indicator + "_Formats.csv");

            string line = null;
            string fmt = null;
            string value = null;
            string[] items = null;
            using (StreamReader sr = new StreamReader(csvFile))
            {
                while ((line = sr.ReadLine()) != null)
                {
                    items = line.Split(',');
                    if (items.Count() > 5)
                    {
                        fmt = items[0];
                        value = items[2];
                        if (fmt.Trim().ToUpper() != null && value.Trim().ToUpper() != null)
                        {
                            if (value.Replace("\"", "").ToUpper().Equals(code.ToUpper()))
                            {
                                // The name is returned as read, so any quotes around it in the
                                // file remain.
                                return fmt;
                            }
                        }
                    }
                }
            }
            return "";
        }
        /// <summary>
        /// Like GetSingleFormatByCode, but it returns the sixth field, the description, of the
        /// first matching line, also without removing quotes.
        /// </summary>
        public string GetSingleDescByCode(string indicator, string code )
        {
            string csvFile = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Data", indicator + "_Formats.csv");

            string line = null;
            string desc = null;
            string value = null;
            string[] items = null;
            StreamReader sr = new StreamReader(csvFile);
            while ((line = sr.ReadLine()) != null)
            {
                items = line.Split(',');
                if (items.Count() > 5)
                {
                    desc = items[5];
                    value = items[2];
                    if (desc.Trim().ToUpper() != null && value.Trim().ToUpper() != null)
                    {
                        if (value.Replace("\"", "").ToUpper().Equals(code.ToUpper()) )
                        {
                            return desc;
                        }
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// Returns the description of a set name, or of a comma-joined list of names, taken from
        /// Set_Name_Description.csv, or an empty string when it is not found.
        /// </summary>
        public string GetDescription(string cd)
        {
            // An empty name is answered at once, so the many rules without a set never touch the
            // file.
            if (cd == "") return "";

            // A name not yet cached causes the whole file to be read again. The lookup is repeated
            // on every call for a name the file lacks.
            if (descriptionDic.Count == 0 || !descriptionDic.ContainsKey(cd.ToUpper()))
            {
                string csvFile = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Data", "Set_Name_Description.csv");

                string line = null;
                string fmt = null;
                string desc = null;

                using (StreamReader sr = new StreamReader(csvFile))
                {
                    using (var csvDefin = new CsvReader(sr))
                    {
                        // With MissingFieldFound set to null, CsvHelper does not throw on short
                        // rows.
                        csvDefin.Configuration.MissingFieldFound = null;

                        while (csvDefin.Read())
                        {
               
                            fmt = csvDefin.GetField<string>(0);
                            desc = csvDefin.GetField<string>(1);
                            // The first description for each name is kept. Names are stored as
                            // written, so a name is found by its upper-cased form only if the file
                            // spells it in upper case.
                            if(!descriptionDic.ContainsKey(fmt))
                                descriptionDic.Add(fmt, desc);  
         
                        }

                        // After a reload, the lookup uses the upper-cased name. For example,
                        // "Asthma" is found only under the key "ASTHMA".
                        if (descriptionDic.ContainsKey(cd.ToUpper()))
                            return descriptionDic[cd.ToUpper()];
                    }
                }

            }
            else
            {
                // A cache hit returns without reading the file.
                return descriptionDic[cd.ToUpper()];
            }
            return "";

        }

        /// <summary>
        /// Validates the arguments before generation and throws ArgumentException with a message
        /// for the first check that fails.
        /// </summary>
        public override void ParseArgs(ref GenParams args)
        {
            // Exactly five parameters are needed: input, output, row, indicator and columns. Any
            // extra key makes the count fail, even if all five are present.
            if (args.parameters.Count != 5)
            {
                throw new ArgumentException("Error: Invalid number of arguments.");
            }
            if (!args.parameters.ContainsKey("input") || !File.Exists(args.parameters["input"]))
            {
                throw new ArgumentException("Error: Can not find the input file.");
            }
            if (!args.parameters.ContainsKey("output") || !Directory.Exists(args.parameters["output"]))
            {
                throw new ArgumentException("Error: Can not find the output folder.");
            }
            int row;
            // Row must parse as an integer, but its range is not checked here. Values below 2 read
            // the first data line.
            if (!args.parameters.ContainsKey("row") || !int.TryParse(args.parameters["row"], out row))
            {
                throw new ArgumentException("Error: Invalid row number or row number not provided.");
            }
            if (!args.parameters.ContainsKey("indicator") || String.IsNullOrEmpty(args.parameters["indicator"]))
            {
                throw new ArgumentException("Error: A valid indicator not provided.");
            }
            if (!args.parameters.ContainsKey("columns") || String.IsNullOrEmpty(args.parameters["columns"]))
            {
                throw new ArgumentException("Error: Valid case detail columns not provided.");
            }
        }
        /// <summary>
        /// Prepares the Operators lookup state, then runs generate on a thread-pool task.
        /// </summary>
        public override async Task Generate(GenParams args, CancellationToken cancellationToken)
        {
            Operators operators = new Operators();
            // Both lookup collections are cleared before SetupFormatFile fills them for PQE.
            operators.lookupDict.Clear();
            operators.specialDicKey.Clear();
            // If the format file cannot be set up, an error is reported and generation never
            // starts.
            if (!MelleRa.Helpers.Measure.MeasureHelper.SetupFormatFile("PQE", ref operators))
            {
                OnErrorOccurred(new ErrorCallBackEvent() { Message = "Error: Can not find the format file." });
                return;
            }
            var input = args.parameters["input"];
            var output = args.parameters["output"];
            var row = int.Parse(args.parameters["row"]);
            var indicator = args.parameters["indicator"];
            var caseDetailColumns = args.parameters["columns"];

            // The token is passed only to Task.Run. It can stop the task from starting but is not
            // checked inside generate once it runs.
            await Task.Run(() => generate(operators, input, output, row, indicator, caseDetailColumns), cancellationToken);
        }

        /// <summary>
        /// Retains the back pain visit variables from the visit-level output file for the case detail row
        /// </summary>
        public IDictionary<string, string> GetRetainVariables(Dictionary<string, string> Dict, string curIndicator, string outputfolder, int rowNum)
        {
            // Only QE05 uses these variables. For any other indicator the dictionary is returned
            // unchanged.
            if (curIndicator == "QE05")
            {
                // The PRESET. copies keep the values loaded from the file, so a later call can
                // restore them into the plain keys after other code has changed those keys.
                string[] retainedVariables = new string[] { "BACKPAINVISIT1", "BACKPAINVISIT2" };

                // The file is read only when fewer than two PRESET. keys for these variables
                // exist. A second call on the same dictionary therefore skips the read.
                if (Dict.Keys.Where(key => key.StartsWith("PRESET.") && retainedVariables.Any(r => key.Contains(r))).Count() < retainedVariables.Length)
                {
                    // Reads the visit-level file PQE_AREA_MEASURES_OUTFILE_MEAS.csv from the same
                    // output folder.
                    string csvFile = Path.Combine(outputfolder, "PQE_AREA_MEASURES_OUTFILE_MEAS.csv");

                    // The header names here are not trimmed or mapped, so the variable names must
                    // appear in the file exactly as written.
                    List<string> header = File.ReadLines(csvFile).First().Split(new string[] { "," }, StringSplitOptions.None).ToList();
                    // Picks the first line whose first field, trimmed, equals rowNum. For example,
                    // rowNum 5 selects the line starting with "5".
                    string stRow = File.ReadLines(csvFile).FirstOrDefault(l => l.Split(',')[0].Trim() == rowNum.ToString());
                    if (stRow != null)
                    {
                        List<string> firstData = stRow.Split(new string[] { "," }, StringSplitOptions.None).ToList();

                        foreach (string key in retainedVariables)
                        {
                            // A value is taken from the matching column, or an empty string when
                            // the header lacks the column.
                            if (Dict.ContainsKey(key))
                                Dict[key] = header.IndexOf(key) >= 0 ? firstData[header.IndexOf(key)] : "";
                            else
                                Dict.Add(key, "");


                            // Each variable is copied to its PRESET. key right after it is loaded,
                            // creating the key if needed.
                            if (Dict.ContainsKey("PRESET." + key))
                                Dict["PRESET." + key] = Dict[key];
                            else
                                Dict.Add("PRESET." + key, Dict[key]);
                        }
                    }
                }
                // If no line matched rowNum on the first call, the PRESET. keys were never added,
                // so this indexer throws and the caller's catch reports the error.
                foreach (string key in retainedVariables)
                {
                    Dict[key] = Dict["PRESET." + key];
                }

            }
            return Dict;
        }


    }
}
