/*
 * Builds the PQE output for a discharge CSV in three file-based passes. PreprocessInputFile keeps
 * rows whose HCUP_ED is above zero, derives RESIDENT and DIED_VISIT, and writes a temp CSV beside
 * the input. CustomSorter sorts that file into the output folder on the columns in sortColumns.
 * The main pass then reads the sorted rows, sets the five EXCLUDEQE codes and the TAQE flags,
 * writes one output line per row, and stores Operators totals as JSON .qualanix files at the end.
 * ParseArgs must run before Generate, because Generate reads the folder and module# entries that
 * ParseArgs adds.
 */
using DalvoVik.Generator.Infrastructure;
using DalvoVik.Generator.Infrastructure.Models;
using DalvoVik.Generator.Infrastructure.Models.Events;
using DalvoVik.Generator.Infrastructure.Models.Generator;
using Newtonsoft.Json;
using MelleRa.Helpers;
using MelleRa.Helpers.Measure;
using MelleRa.Helpers.Sorter;
using MelleRa.Macros;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace MelleRa.Measures
{
    [GeneratorAttribute("PQE", "generate")]
    public class Measure : DalvoVik.Generator.Common.GeneratorBase
    {
        /// <summary>
        /// Entry method named in the attribute above. It only fixes the file name, so the main CSV
        /// is always PQE_AREA_MEASURES_OUTFILE_MEAS.csv inside outputfolder.
        /// </summary>
        public void generate(Operators operators, string inputdata, string outputfolder)
        {
            PQE_AREA_MEASURES_OUTFILE_MEAS(operators, inputdata, outputfolder, "PQE_AREA_MEASURES_OUTFILE_MEAS.csv");
        }

        /// <summary>
        /// Runs preprocessing, sorting and the measure pass in that order, and each step reads the
        /// file the previous one wrote. Errors in preprocessing and sorting are reported through
        /// OnErrorOccurred and not rethrown, so the later steps run on whatever file was left.
        /// Errors in the measure pass are reported with the row count reached, and HasCompleted is
        /// set in its finally.
        /// </summary>
        public void PQE_AREA_MEASURES_OUTFILE_MEAS(Operators operators, string inputdata, string outputfolder, string outputfile)
        {
            var outputDataLocation = Path.Combine(outputfolder, outputfile);
            // The temp file sits beside the input, not in outputfolder: for data/disch.csv it is
            // data/disch.temp.csv.
            var processedInputFile = Path.Combine(Path.GetDirectoryName(inputdata), $"{Path.GetFileNameWithoutExtension(inputdata)}.temp.csv");

            PreprocessInputFile(operators, inputdata, processedInputFile);

            // The sort order for the measure pass. The same list names the FIRST.* keys added
            // below and is passed to EvaluateVisitLinkOrder. VISITLINK has to stay in it, because
            // FIRST.VISITLINK is read for every row.
            var sortColumns = new List<string>
            {
                "HOSPST",
                "PSTCO",
                "VISITLINK",
                "DAYSTOEVENT",
                "DIED_VISIT",
                "EDADMIT",
                "LOS",
                "KEY"
            };

            // The sorted file lands in outputfolder and becomes the input of the measure pass, for
            // example disch.sorted.csv.
            var outputFilePath = Path.Combine(outputfolder, $"{Path.GetFileNameWithoutExtension(inputdata)}.sorted.csv");
            try
            {
                // SortData is awaited on a pool thread while the caller blocks on the result. This
                // keeps the method synchronous and means the sorted file is finished before it is
                // opened below. The sorter's progress reports are forwarded as Sorting Status
                // messages.
                Task.Run(async () =>
                {
                    var progress = new Progress<double>();
                    progress.ProgressChanged += Progress_ProgressChanged;
                    await CustomSorter.SortData(processedInputFile, outputFilePath, sortColumns, progress, operators.MapInputHeaderColumn);
                }).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                // A failed sort is only reported; execution continues to the open below.
                OnErrorOccurred(new ErrorCallBackEvent { Message = $"Error: {ex.Message}", StackTrace = ex.StackTrace });
            }

            Thread.Sleep(1000);
            inputdata = outputFilePath;
            // This open is outside any try, and from here on inputdata names the sorted file. If
            // no sorted file exists, FileMode.Open throws FileNotFoundException, which leaves the
            // method without passing through the catch blocks here.
            using var inFile = new FileStream(inputdata, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var reader = new StreamReader(inFile);
            using var outFile = new StreamWriter(outputDataLocation);

            // Counts lines read, including the header, so the first data row has rowCount 2. The
            // same value is written as ROWNUM and appears in error messages, where it matches the
            // line number in the sorted file.
            int rowCount = 0;
            try
            {
                // measureData holds the running aggregates returned by AggregationCalculator,
                // visitLinkDict groups keys by visit link, and areaMeasureDict holds per-area
                // numerator counts. All three are serialized after the loop.
                var measureData = new Dictionary<string, object>();
                var visitLinkDict = new Dictionary<string, List<string>>();
                var areaMeasureDict = new Dictionary<string, Dictionary<string, double>>();

                // Holds the BACKPAINVISIT1 and BACKPAINVISIT2 values left by the previous row.
                // These are the only row fields carried from one row to the next.
                var backpainPreset = new Dictionary<string, string>();
                string[] presetVs = { "BACKPAINVISIT1", "BACKPAINVISIT2" };
                var localvisitlinks = 0;

                // Column order of the output CSV. ROWNUM has to stay first, because the writer
                // loop starts each line from it. Every other name is looked up in rowData.Dict.
                var hdrs = "ROWNUM,KEY,PSTCO,FIPST,FIPSTCO,YEAR,DQTR,POPCAT,SEXCAT,HOSPST,VISITLINK,RESIDENT,DAYSTOEVENT,LOS,DX1,TAQE01,TAQE02,TAQE03,TAQE04,TAQE05,EXCLUDEQE01,EXCLUDEQE02,EXCLUDEQE03,EXCLUDEQE04,EXCLUDEQE05"
                    .Split(',')
                    .Select(x => x.Trim())
                    .ToList();

                // Appended after the exclusion columns, so these four are the last columns of each
                // output line.
                hdrs.AddRange("BACKPAINVISIT1,BACKPAINVISIT2,FEMALE,AGE"
                    .Split(',')
                    .Select(x => x.Trim())
                    .ToList());

                outFile.WriteLine(string.Join(",", hdrs.Select(x => x.Trim()).ToList()));

                // Header names of the sorted file, trimmed and renamed through
                // MapInputHeaderColumn but not uppercased as in PreprocessInputFile. A name's
                // position in this list is the field index used for every data row.
                var header = reader.ReadLine().Split(new string[] { "," }, StringSplitOptions.None)
                    .Select(x => operators.MapInputHeaderColumn.ContainsKey(x.Trim()) ? operators.MapInputHeaderColumn[x.Trim()] : x.Trim())
                    .ToList();

                // Created once and reused for every row. Its key set, fixed before the loop,
                // decides which fields DischargeRowData receives.
                Dictionary<string, string> rowValues = new Dictionary<string, string>();
                // outFileHDRs only seeds the keys of rowValues, while inFileHDRs lists the keys
                // filled from the sorted file. Keys found only in outFileHDRs, such as
                // BACKPAINVISIT1 or FLAG_PSI15_DENOM, start every row empty.
                var outFileHDRs = new List<string> { "KEY", "PSTCO", "FIPST", "FIPSTCO", "YEAR", "DQTR", "POPCAT", "SEXCAT", "HOSPST", "VISITLINK", "RESIDENT", "DAYSTOEVENT", "LOS", "DX1", "HOSPID", "AGE", "AGEMONTH", " DIED_VISIT", "DSHOSPID", "EDADMIT", "FEMALE", "ZCTA", "DX2", "DX3", "DX4", "DX5", "DX6", "DX7", "DX8", "DX9", "DX10", "DX11", "DX12", "DX13", "DX14", "DX15", "DX16", "DX17", "DX18", "DX19", "DX20", "DX21", "DX22", "DX23", "DX24", "DX25", "DX26", "DX27", "DX28", "DX29", "DX30", "DX31", "DX32", "DX33", "DX34", "DX35", "PR1DAY", "PR2DAY", "PR1INDX", "MPRDAYCD", "FLAG_PSI15_DENOM", "PRCLS1", "PRCLS2", "PRCLS3", "PRCLS4", "CHK_FTR5PR", "BACKPAINVISIT1", "BACKPAINVISIT2", "EXCLUDEQE01", "TAQE01", "EXCLUDEQE02", "TAQE02", "EXCLUDEQE03", "TAQE03", "EXCLUDEQE04", "TAQE04", "EXCLUDEQE05", "TAQE05" };
                var inFileHDRs = new List<string> { "KEY", "HOSPID", "AGE", "AGEMONTH", "DAYSTOEVENT", " DIED_VISIT", "DSHOSPID", "EDADMIT", "FEMALE", "HOSPST", "PSTCO", "RESIDENT", "VISITLINK", "ZCTA", "YEAR", "DQTR", "LOS", "DX1", "DX2", "DX3", "DX4", "DX5", "DX6", "DX7", "DX8", "DX9", "DX10", "DX11", "DX12", "DX13", "DX14", "DX15", "DX16", "DX17", "DX18", "DX19", "DX20", "DX21", "DX22", "DX23", "DX24", "DX25", "DX26", "DX27", "DX28", "DX29", "DX30", "DX31", "DX32", "DX33", "DX34", "DX35", "FIPST", "FIPSTCO", "POPCAT", "SEXCAT", "TAQE01", "TAQE02", "TAQE03", "TAQE04", "TAQE05", "EXCLUDEQE01", "EXCLUDEQE02", "EXCLUDEQE03", "EXCLUDEQE04", "EXCLUDEQE05" };

                int ndx = 0;
                // Widens both lists past Operators.MAXDIAGS when the &NDX. control variable asks
                // for more diagnoses. With ndx 40, the names DX{MAXDIAGS+1} through DX40 are
                // appended. A missing or non-numeric value leaves the lists unchanged.
                if (Int32.TryParse(operators.GetControlVar("&NDX."), out ndx) && ndx > Operators.MAXDIAGS)
                {
                    OnProgressChanged(new ProgressCallBackEvent { Message = $"Updating header based on number of diagnosis codes" });
                    for (int i = Operators.MAXDIAGS + 1; i <= ndx; i++)
                    {
                        outFileHDRs.Add($"DX{i}");
                        inFileHDRs.Add($"DX{i}");
                    }
                }

                // Adds one FIRST.<column> key per sort column, such as FIRST.VISITLINK. These keys
                // are also in inFileHDRs, so each is read from the sorted file when that header
                // exists there and is empty otherwise.
                if (sortColumns.Count > 0)
                {
                    outFileHDRs.AddRange(sortColumns.Select(x => $"FIRST.{x}"));
                    inFileHDRs.AddRange(sortColumns.Select(x => $"FIRST.{x}"));
                }

                // The ContainsKey guard keeps Dictionary.Add from rejecting a repeated name; a
                // name listed twice becomes a single key.
                foreach (var key in outFileHDRs)
                {
                    if (!rowValues.ContainsKey(key)) rowValues.Add(key, "");
                }

                // PRESET.* keys hold the carried-forward back-pain values. Their presence in
                // mappedColumns also makes the writer take those two output columns from the
                // PRESET.* key.
                foreach (string preset in presetVs)
                {
                    if (!rowValues.ContainsKey($"PRESET.{preset}")) rowValues.Add($"PRESET.{preset}", "");
                }

                // A snapshot of every key. It is used to blank all fields at the start of each row
                // and to detect PRESET.* twins when writing.
                var mappedColumns = new List<string>(rowValues.Keys);

                // Counts the header line, so this message reports 1 before any data row.
                rowCount++;
                OnProgressChanged(new ProgressCallBackEvent { Message = $"OUTFILE Rows: {rowCount}" });

                // if there are presets, initialize them
                if (presetVs.Length != 0)
                {
                    foreach (string preset in presetVs)
                    {
                        backpainPreset[preset] = string.Empty;
                    }
                }
                var visitLinkObservedKeys = new HashSet<string>();

                while (!reader.EndOfStream)
                {
                    // Blanks every field so nothing leaks from the previous row; only
                    // backpainPreset carries values forward.
                    foreach (string key in mappedColumns)
                    {
                        rowValues[key] = string.Empty;
                    }

                    // first is "0" for every row, so the aggregation and output block further down
                    // runs once per row.
                    string first = "0";
                    string line = reader.ReadLine();
                    string[] row = line.Split(new string[] { "," }, StringSplitOptions.None);

                    rowCount++;
                    OnProgressChanged(new ProgressCallBackEvent { Message = $"OUTFILE Rows: {rowCount}" });

                    foreach (string col in inFileHDRs)
                    {
                        if (rowValues.ContainsKey(col))
                        {
                            // Copies a field by the position of its name in the header, and names
                            // absent from the header give "". If a line has fewer fields than the
                            // needed index, this throws. The outer catch then reports it with
                            // rowCount, and the pass ends.
                            rowValues[col] = header.IndexOf(col) >= 0 ? row[header.IndexOf(col)] : "";
                        }
                    }
                    // From here on the row is read and written only through rowData.Dict.
                    var rowData = new DischargeRowData();
                    rowData.Init(rowValues, false);
                    // initialize presets from last row data
                    if (presetVs.Length != 0)
                    {
                        // Restores the previous row's back-pain values under both the plain key
                        // and the PRESET.* key.
                        foreach (string preset in presetVs)
                        {
                            rowData.Dict[preset] = backpainPreset[preset];
                            rowData.Dict[$"PRESET.{preset}"] = backpainPreset[preset];
                        }
                    }

                    // The same visitLinkObservedKeys set is passed for every row, so anything it
                    // records persists for the whole pass.
                    operators.EvaluateVisitLinkOrder(rowData.Dict, sortColumns, visitLinkObservedKeys);

                    // When this row starts a new visit link, the carried counts are cleared, so
                    // back-pain visits are counted per visit link. The PRESET.* keys still hold
                    // the carried values.
                    if (rowData.Dict["FIRST.VISITLINK"].Equals("1"))
                    {
                        rowData.Dict["BACKPAINVISIT1"] = "";
                        rowData.Dict["BACKPAINVISIT2"] = "";
                    }

                    // FIPSTCO is derived from PSTCO with the Z5 format only when PSTCO is present.
                    // Otherwise it keeps the value read from the file.
                    if (!Macro.MISSING(rowData.Dict["PSTCO"]).Equals("1"))
                    {
                        rowData.Dict["FIPSTCO"] = Macro.PUT(operators, rowData.Dict["PSTCO"], "Z5");
                    }
                    // FEMALE "0" gives SEXCAT 1 and FEMALE "1" gives SEXCAT 2. Anything else,
                    // including empty, gives 0.
                    switch (rowData.Dict["FEMALE"])
                    {
                        case "0":
                            rowData.Dict["SEXCAT"] = "1";
                            break;
                        case "1":
                            rowData.Dict["SEXCAT"] = "2";
                            break;
                        default:
                            rowData.Dict["SEXCAT"] = "0";
                            break;
                    }

                    // Every exclusion and numerator step sits inside this block. A row with
                    // missing AGE therefore gets no POPCAT, EXCLUDEQE or TAQE values beyond those
                    // it had after Init.
                    if (!Macro.MISSING(rowData.Dict["AGE"]).Equals("1"))
                    {
                        // POPCAT is the AGEFMT format of AGE, read back as a number with the 2.0
                        // informat.
                        rowData.Dict["POPCAT"] = Macro.INPUT(Macro.PUT(operators, rowData.Dict["AGE"], "AGEFMT"), "2.0");
                        // Code 1 means AGE, FEMALE, DX1 or PSTCO is missing, or RESIDENT is not
                        // "1". QE02 through QE05 open with the same five tests and the same code.
                        if (Macro.MISSING(rowData.Dict["AGE"]).Equals("1") || Macro.MISSING(rowData.Dict["FEMALE"]).Equals("1") || Macro.MISSING(rowData.Dict["DX1"]).Equals("1") || rowData.Dict["RESIDENT"] != "1" || Macro.MISSING(rowData.Dict["PSTCO"]).Equals("1"))
                        {
                            rowData.Dict["EXCLUDEQE01"] = "1";
                        }
                        else
                        {
                            // Ages are parsed with int.Parse, so a non-integer AGE such as 4.5
                            // throws and ends the pass through the outer catch; the literal side
                            // always evaluates to 5. Age 4 gets code 2, and age 5 moves on to the
                            // trauma test.
                            if (int.Parse(string.IsNullOrEmpty(rowData.Dict["AGE"]) ? "-1" : rowData.Dict["AGE"]) < int.Parse(string.IsNullOrEmpty("5") ? "-1" : "5"))
                            {
                                rowData.Dict["EXCLUDEQE01"] = "2";
                            }
                            else
                            {
                                // Code 3 comes from the MDX test on TraumaToFace; a row passing
                                // every test gets code 0.
                                if (Macro.MDX(rowData, operators, "TraumaToFace").Equals("1"))
                                {
                                    rowData.Dict["EXCLUDEQE01"] = "3";
                                }
                                else
                                {
                                    rowData.Dict["EXCLUDEQE01"] = "0";
                                }
                            }
                        }
                        // TAQE01 is only ever set to "1". When the row is excluded or the
                        // DentalVisit test fails, it keeps its value from Init.
                        if (rowData.Dict["EXCLUDEQE01"] == "0")
                        {
                            if (Macro.MDX1(rowData, operators, "DentalVisit").Equals("1"))
                            {
                                rowData.Dict["TAQE01"] = "1";
                            }
                        }

                        // QE02 uses the same missing-data gate. Ages up to and including 39 get
                        // code 2, so age 40 is the first age kept.
                        if (Macro.MISSING(rowData.Dict["AGE"]).Equals("1") || Macro.MISSING(rowData.Dict["FEMALE"]).Equals("1") || Macro.MISSING(rowData.Dict["DX1"]).Equals("1") || rowData.Dict["RESIDENT"] != "1" || Macro.MISSING(rowData.Dict["PSTCO"]).Equals("1"))
                        {
                            rowData.Dict["EXCLUDEQE02"] = "1";
                        }
                        else
                        {
                            if (int.Parse(string.IsNullOrEmpty(rowData.Dict["AGE"]) ? "-1" : rowData.Dict["AGE"]) <= int.Parse(string.IsNullOrEmpty("39") ? "-1" : "39"))
                            {
                                rowData.Dict["EXCLUDEQE02"] = "2";
                            }
                            else
                            {
                                rowData.Dict["EXCLUDEQE02"] = "0";
                            }
                        }
                        if (rowData.Dict["EXCLUDEQE02"] == "0")
                        {


                            // The row counts if MDX1 matches any of the first five sets, or if
                            // MDX1 LowerRespInfection is paired with MDX2 COPD or Asthma.
                            if (Macro.MDX1(rowData, operators, "HeartFailure").Equals("1") || Macro.MDX1(rowData, operators, "COPD").Equals("1") || Macro.MDX1(rowData, operators, "Asthma").Equals("1") || Macro.MDX1(rowData, operators, "DMSTCX").Equals("1") || Macro.MDX1(rowData, operators, "CKD").Equals("1") || (Macro.MDX1(rowData, operators, "LowerRespInfection").Equals("1") && (Macro.MDX2(rowData, operators, "COPD").Equals("1") || Macro.MDX2(rowData, operators, "Asthma").Equals("1"))))
                            {
                                rowData.Dict["TAQE02"] = "1";
                            }

                        }


                        if (Macro.MISSING(rowData.Dict["AGE"]).Equals("1") || Macro.MISSING(rowData.Dict["FEMALE"]).Equals("1") || Macro.MISSING(rowData.Dict["DX1"]).Equals("1") || rowData.Dict["RESIDENT"] != "1" || Macro.MISSING(rowData.Dict["PSTCO"]).Equals("1"))
                        {
                            rowData.Dict["EXCLUDEQE03"] = "1";
                        }
                        else
                        {
                            // QE03 is a chain where the first match wins: 2 for age 65 and over, 3
                            // for Cellulitis with diabetes, 4 for immunocompromised, 5 for the
                            // infant test, 6 for EDADMIT "1", 7 for the UTI pair in women 18 to
                            // 34, and 0 otherwise.
                            if (int.Parse(string.IsNullOrEmpty(rowData.Dict["AGE"]) ? "-1" : rowData.Dict["AGE"]) >= int.Parse(string.IsNullOrEmpty("65") ? "-1" : "65"))
                            {
                                rowData.Dict["EXCLUDEQE03"] = "2";
                            }
                            else
                            {
                                if (Macro.MDX1(rowData, operators, "Cellulitis").Equals("1") && Macro.MDX2(rowData, operators, "diabetes").Equals("1"))
                                {
                                    rowData.Dict["EXCLUDEQE03"] = "3";
                                }
                                else
                                {
                                    if (Macro.MDX(rowData, operators, "immunocompromised").Equals("1"))
                                    {
                                        rowData.Dict["EXCLUDEQE03"] = "4";
                                    }
                                    else
                                    {
                                        // An empty AGEMONTH parses as -1, which passes the <= 3
                                        // test. Any row with AGE "0" and no AGEMONTH therefore
                                        // gets code 5, while AGEMONTH 4 with AGE 0 falls through
                                        // to the EDADMIT test.
                                        if (int.Parse(string.IsNullOrEmpty(rowData.Dict["AGEMONTH"]) ? "-1" : rowData.Dict["AGEMONTH"]) <= int.Parse(string.IsNullOrEmpty("3") ? "-1" : "3") && rowData.Dict["AGE"] == "0")
                                        {
                                            rowData.Dict["EXCLUDEQE03"] = "5";
                                        }
                                        else
                                        {
                                            if (rowData.Dict["EDADMIT"] == "1")
                                            {
                                                rowData.Dict["EXCLUDEQE03"] = "6";
                                            }
                                            else
                                            {
                                                // Both age bounds are inclusive, so ages 18 and 34
                                                // qualify and 17 and 35 do not.
                                                if (Macro.MDX1(rowData, operators, "QE03EXC_UTI").Equals("1") && Macro.MDX2(rowData, operators, "QE03EXC_UTM").Equals("1") && rowData.Dict["FEMALE"] == "1" && int.Parse(string.IsNullOrEmpty("18") ? "-1" : "18") <= int.Parse(string.IsNullOrEmpty(rowData.Dict["AGE"]) ? "-1" : rowData.Dict["AGE"]) && int.Parse(string.IsNullOrEmpty(rowData.Dict["AGE"]) ? "-1" : rowData.Dict["AGE"]) <= int.Parse(string.IsNullOrEmpty("34") ? "-1" : "34"))
                                                {
                                                    rowData.Dict["EXCLUDEQE03"] = "7";
                                                }
                                                else
                                                {
                                                    rowData.Dict["EXCLUDEQE03"] = "0";
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        if (rowData.Dict["EXCLUDEQE03"] == "0")
                        {
                            // Any of four conditions counts. The UTI_NonCx branch also needs
                            // FEMALE "1" and an age of 18 to 34 inclusive.
                            if (Macro.MDX1(rowData, operators, "Cellulitis").Equals("1") || (Macro.MDX1(rowData, operators, "UTI_NonCx").Equals("1") && rowData.Dict["FEMALE"] == "1" && int.Parse(string.IsNullOrEmpty("18") ? "-1" : "18") <= int.Parse(string.IsNullOrEmpty(rowData.Dict["AGE"]) ? "-1" : rowData.Dict["AGE"]) && int.Parse(string.IsNullOrEmpty(rowData.Dict["AGE"]) ? "-1" : rowData.Dict["AGE"]) <= int.Parse(string.IsNullOrEmpty("34") ? "-1" : "34")) || Macro.MDX1(rowData, operators, "UpperRespInfection").Equals("1") || Macro.MDX1(rowData, operators, "Influenza").Equals("1"))
                            {
                                rowData.Dict["TAQE03"] = "1";
                            }
                        }

                        if (Macro.MISSING(rowData.Dict["AGE"]).Equals("1") || Macro.MISSING(rowData.Dict["FEMALE"]).Equals("1") || Macro.MISSING(rowData.Dict["DX1"]).Equals("1") || rowData.Dict["RESIDENT"] != "1" || Macro.MISSING(rowData.Dict["PSTCO"]).Equals("1"))
                        {
                            rowData.Dict["EXCLUDEQE04"] = "1";
                        }
                        else
                        {
                            // Kept ages are 5 through 39; both 4 and 40 get code 2.
                            if (int.Parse(string.IsNullOrEmpty(rowData.Dict["AGE"]) ? "-1" : rowData.Dict["AGE"]) < int.Parse(string.IsNullOrEmpty("5") ? "-1" : "5") || int.Parse(string.IsNullOrEmpty(rowData.Dict["AGE"]) ? "-1" : rowData.Dict["AGE"]) >= int.Parse(string.IsNullOrEmpty("40") ? "-1" : "40"))
                            {
                                rowData.Dict["EXCLUDEQE04"] = "2";
                            }
                            else
                            {
                                // Code 3 comes from an MDX match on any of the three sets.
                                if (Macro.MDX(rowData, operators, "CysticFibrosis").Equals("1") || Macro.MDX(rowData, operators, "RespiratoryAnomalies").Equals("1") || Macro.MDX(rowData, operators, "QE4EXC_PNEUMONIA").Equals("1"))
                                {
                                    rowData.Dict["EXCLUDEQE04"] = "3";
                                }
                                else
                                {
                                    rowData.Dict["EXCLUDEQE04"] = "0";
                                }
                            }
                        }
                        if (rowData.Dict["EXCLUDEQE04"] == "0")
                        {
                            // Counts MDX1 Asthma, or MDX1 QE4Bronchitis together with MDX2 Asthma.
                            if (Macro.MDX1(rowData, operators, "Asthma").Equals("1") || (Macro.MDX1(rowData, operators, "QE4Bronchitis").Equals("1") && Macro.MDX2(rowData, operators, "Asthma").Equals("1")))
                            {
                                rowData.Dict["TAQE04"] = "1";
                            }
                        }

                        if (Macro.MISSING(rowData.Dict["AGE"]).Equals("1") || Macro.MISSING(rowData.Dict["FEMALE"]).Equals("1") || Macro.MISSING(rowData.Dict["DX1"]).Equals("1") || rowData.Dict["RESIDENT"] != "1" || Macro.MISSING(rowData.Dict["PSTCO"]).Equals("1"))
                        {
                            rowData.Dict["EXCLUDEQE05"] = "1";
                        }
                        else
                        {
                            // The back-pain count below is kept per visit link, so a missing
                            // VISITLINK or DAYSTOEVENT gives code 2. After that, age under 18
                            // gives 3, and the seven MDX sets give 4 through 10 in the order
                            // tested, with the first match winning.
                            if (Macro.MISSING(rowData.Dict["VISITLINK"]).Equals("1") || Macro.MISSING(rowData.Dict["DAYSTOEVENT"]).Equals("1"))
                            {
                                rowData.Dict["EXCLUDEQE05"] = "2";
                            }
                            else
                            {
                                if (int.Parse(string.IsNullOrEmpty(rowData.Dict["AGE"]) ? "-1" : rowData.Dict["AGE"]) < int.Parse(string.IsNullOrEmpty("18") ? "-1" : "18"))
                                {
                                    rowData.Dict["EXCLUDEQE05"] = "3";
                                }
                                else
                                {
                                    if (Macro.MDX(rowData, operators, "TRAUMAF").Equals("1"))
                                    {
                                        rowData.Dict["EXCLUDEQE05"] = "4";
                                    }
                                    else
                                    {
                                        if (Macro.MDX(rowData, operators, "BPExcludeCancer").Equals("1"))
                                        {
                                            rowData.Dict["EXCLUDEQE05"] = "5";
                                        }
                                        else
                                        {
                                            if (Macro.MDX(rowData, operators, "BPExcludeUTI").Equals("1"))
                                            {
                                                rowData.Dict["EXCLUDEQE05"] = "6";
                                            }
                                            else
                                            {
                                                if (Macro.MDX(rowData, operators, "BPExcludeFever").Equals("1"))
                                                {
                                                    rowData.Dict["EXCLUDEQE05"] = "7";
                                                }
                                                else
                                                {
                                                    if (Macro.MDX(rowData, operators, "BPExcludeCES").Equals("1"))
                                                    {
                                                        rowData.Dict["EXCLUDEQE05"] = "8";
                                                    }
                                                    else
                                                    {
                                                        if (Macro.MDX(rowData, operators, "BPEXCLUDEGALLSTONE").Equals("1"))
                                                        {
                                                            rowData.Dict["EXCLUDEQE05"] = "9";
                                                        }
                                                        else
                                                        {
                                                            if (Macro.MDX(rowData, operators, "BPEXCLUDEKIDNEYSTONE").Equals("1"))
                                                            {
                                                                rowData.Dict["EXCLUDEQE05"] = "10";
                                                            }
                                                            else
                                                            {
                                                                rowData.Dict["EXCLUDEQE05"] = "0";
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        // Back-pain visits within one visit link are counted across rows. The
                        // first qualifying row sets BACKPAINVISIT1, the second sets BACKPAINVISIT2
                        // and TAQE05, and later rows change nothing. For rows A, B and C of one
                        // link, all with BACKPAIN, TAQE05 is set only on B.
                        if (rowData.Dict["EXCLUDEQE05"] == "0" && Macro.MDX1(rowData, operators, "BACKPAIN").Equals("1"))
                        {
                            if (string.IsNullOrEmpty(rowData.Dict["BACKPAINVISIT1"]))
                            {
                                rowData.Dict["BACKPAINVISIT1"] = "1";
                            }
                            else
                            {
                                if (rowData.Dict["BACKPAINVISIT1"] == "1" && string.IsNullOrEmpty(rowData.Dict["BACKPAINVISIT2"]))
                                {
                                    rowData.Dict["BACKPAINVISIT2"] = "1";
                                    rowData.Dict["TAQE05"] = "1";
                                }
                            }
                        }

                    }

                    if (first == "0")
                    {
                        // Running totals for the TA-prefixed hdrs columns are handed in and
                        // returned. measureData must always hold the value from the latest call.
                        measureData = operators.AggregationCalculator(rowData.Dict, measureData, hdrs.Where(h => h.StartsWith("TA")).ToList(), rowCount);

                        // Numerator counts are gathered per area under the PQE prefix and written
                        // to PQE_NumeratorCount.qualanix at the end.
                        operators.CountAreaNumerator(rowData.Dict, areaMeasureDict, "PQE");

                        // localkey groups the row. An empty currkey adds no entry but still
                        // creates the group, so a link can appear with an empty list.
                        var (localkey, currkey) = operators.GetVisitLink(rowData.Dict);

                        if (!visitLinkDict.ContainsKey(localkey)) visitLinkDict.Add(localkey, new List<string>());
                        if (!string.IsNullOrEmpty(currkey)) visitLinkDict[localkey].Add(currkey);

                        localvisitlinks += 1;
                        // Builds the line in hdrs order. The ROWNUM branch assigns instead of
                        // appending, so it must come first or the earlier columns would be lost.
                        // Every other column is prefixed with a comma.
                        var line2 = "";
                        foreach (var hdr in hdrs)
                        {
                            if (hdr == "ROWNUM") //<<<< Column 1 is a row number variable
                                line2 = rowCount.ToString();
                            else if (mappedColumns.Any(preset => preset == "PRESET." + hdr))
                                line2 += ("," + rowData.Dict["PRESET." + hdr]);
                            else
                                line2 += ("," + rowData.Dict[hdr]);
                        }

                        outFile.WriteLine(line2);
                    }
                    // update presets
                    if (presetVs.Length != 0)
                    {
                        foreach (string preset in presetVs)
                        {
                            // Runs for every row, so the next row always starts from the back-pain
                            // values this row left, including values cleared for a new visit link.
                            backpainPreset[preset] = rowData.Dict[preset];
                        }
                    }
                }
                // write all measures to .qualanix        
                foreach (var dict in measureData)
                {
                    // Writes one JSON file per aggregate key, named PQE_<key>.qualanix in
                    // outputfolder; File.WriteAllText overwrites any existing file.
                    File.WriteAllText(Path.Combine(outputfolder, $"PQE_{dict.Key}.qualanix"), JsonConvert.SerializeObject(measureData[dict.Key], Formatting.Indented));
                }

                // write visitLinks .qualanix        
                if (visitLinkDict.Count > 0)
                {
                    // Each processed row adds its localkey, so this file is written whenever at
                    // least one data row was read.
                    File.WriteAllText(Path.Combine(outputfolder, $"PQE_VisitLinks.qualanix"), JsonConvert.SerializeObject(visitLinkDict, Formatting.Indented));
                }


                // PQE_AREA_MEASURES 
                if (areaMeasureDict.Count > 0)
                {
                    // Skipped when CountAreaNumerator recorded no area.
                    File.WriteAllText(Path.Combine(outputfolder, $"PQE_NumeratorCount.qualanix"), JsonConvert.SerializeObject(areaMeasureDict, Formatting.Indented));
                }

                OnProgressChanged(new ProgressCallBackEvent { Message = $"OUTFILE Success: saved as {outputDataLocation}" });
            }
            catch (Exception ex)
            {
                // The pass stops at the first exception. The output CSV keeps the lines written
                // before it, and no .qualanix files are produced.
                OnErrorOccurred(new ErrorCallBackEvent { Message = $"Error: {ex.Message} at {rowCount}", StackTrace = ex.StackTrace });
            }
            finally
            {
                // Runs on success and on error, so buffered lines reach the CSV and HasCompleted
                // is set either way.
                outFile.Flush();
                outFile.Close();
                outFile.Dispose();

                reader.Close();
                reader.Dispose();
                base.HasCompleted = true;
            }
        }

        /// <summary>
        /// Keeps only input rows with HCUP_ED above zero and writes them to outdata in the fixed
        /// outfileHDR column order, adding RESIDENT and DIED_VISIT. Errors are reported and
        /// swallowed, so outdata holds the rows written up to the failure and the caller goes on to
        /// sort it.
        /// </summary>
        private void PreprocessInputFile(Operators operators, string inputdata, string outdata)
        {
            var inFile = new FileStream(inputdata, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var reader = new StreamReader(inputdata);
            using var outFile = new StreamWriter(outdata);

            try
            {
                Dictionary<string, string> rowValues = new Dictionary<string, string>();
                // outfileHDR fixes the temp file's columns. RESIDENT and DIED_VISIT appear only
                // here, because they are computed rather than read from the input.
                var outfileHDR = new List<string> { "KEY", "HOSPID", "AGE", "AGEMONTH", "DAYSTOEVENT", "DIED_VISIT", "EDADMIT", "FEMALE", "HOSPST", "PSTCO", "RESIDENT", "VISITLINK", "YEAR", "DQTR", "LOS", "DIED", "HCUP_ED", "DX1", "DX2", "DX3", "DX4", "DX5", "DX6", "DX7", "DX8", "DX9", "DX10", "DX11", "DX12", "DX13", "DX14", "DX15", "DX16", "DX17", "DX18", "DX19", "DX20", "DX21", "DX22", "DX23", "DX24", "DX25", "DX26", "DX27", "DX28", "DX29", "DX30", "DX31", "DX32", "DX33", "DX34", "DX35" };
                var inFileHDR = new List<string> { "KEY", "HOSPID", "AGE", "AGEMONTH", "DAYSTOEVENT", "EDADMIT", "FEMALE", "HOSPST", "PSTCO", "VISITLINK", "YEAR", "DQTR", "LOS", "DIED", "HCUP_ED", "DX1", "DX2", "DX3", "DX4", "DX5", "DX6", "DX7", "DX8", "DX9", "DX10", "DX11", "DX12", "DX13", "DX14", "DX15", "DX16", "DX17", "DX18", "DX19", "DX20", "DX21", "DX22", "DX23", "DX24", "DX25", "DX26", "DX27", "DX28", "DX29", "DX30", "DX31", "DX32", "DX33", "DX34", "DX35" };

                int ndx = 0;
                if (Int32.TryParse(operators.GetControlVar("&NDX."), out ndx) && ndx > Operators.MAXDIAGS)
                {
                    OnProgressChanged(new ProgressCallBackEvent { Message = $"Updating header based on number of diagnosis codes" });
                    for (int i = Operators.MAXDIAGS + 1; i <= ndx; i++)
                    {
                        inFileHDR.Add($"DX{i}");
                        outfileHDR.Add($"DX{i}");
                    }
                }

                // Input header names are uppercased before mapping, so matching here ignores the
                // case used in the raw file.
                var header = reader.ReadLine().ToUpper().Split(new string[] { "," }, StringSplitOptions.None)
                    .Select(h => operators.MapInputHeaderColumn.ContainsKey(h.Trim()) ? operators.MapInputHeaderColumn[h.Trim()] : h.Trim())
                    .ToList();
                outFile.WriteLine(string.Join(",", outfileHDR.Select(x => x.Trim()).ToList()));

                // Only the keys in inFileHDR are blanked for each row. RESIDENT is set for every
                // kept row, and DIED_VISIT is set by whichever DIED branch below matches.
                var intFCOLS = inFileHDR;
                while (!reader.EndOfStream)
                {
                    foreach (string key in intFCOLS)
                    {
                        rowValues[key] = string.Empty;
                    }

                    string first = "0";
                    string line = reader.ReadLine();
                    string[] row = line.Split(new string[] { "," }, StringSplitOptions.None);
                    foreach (string col in intFCOLS)
                    {
                        if (rowValues.ContainsKey(col))
                        {
                            rowValues[col] = header.IndexOf(col) >= 0 ? row[header.IndexOf(col)] : "";
                        }
                    }

                    // An empty HCUP_ED becomes -1 and the row is dropped, so only values of 1 or
                    // more are kept. A non-integer value throws into the catch below, which ends
                    // preprocessing.
                    if (int.Parse(string.IsNullOrEmpty(rowValues["HCUP_ED"]) ? "-1" : rowValues["HCUP_ED"]) > int.Parse(string.IsNullOrEmpty("0") ? "-1" : "0"))
                    {
                        // RESIDENT is 1 when the first two characters of the Z5-formatted PSTCO,
                        // passed through FPSTCO, equal HOSPST. A missing HOSPST or PSTCO gives 0.
                        if (!Macro.MISSING(rowValues["HOSPST"]).Equals("1") && !Macro.MISSING(rowValues["PSTCO"]).Equals("1") && Macro.FPSTCO(Macro.SUBSTR(Macro.PUT(operators, rowValues["PSTCO"], "Z5"), "1", "2")) == rowValues["HOSPST"])
                        {
                            rowValues["RESIDENT"] = "1";
                        }
                        else
                        {
                            rowValues["RESIDENT"] = "0";
                        }

                        // DIED_VISIT is 0 when DIED is missing or "0", and 1 when DIED is "1" with
                        // EDADMIT missing or "0". It is 2 when DIED is "1" with any other EDADMIT.
                        if (Macro.MISSING(rowValues["DIED"]).Equals("1") || rowValues["DIED"] == "0")
                        {
                            rowValues["DIED_VISIT"] = "0";
                        }
                        else if (rowValues["DIED"] == "1" && (Macro.MISSING(rowValues["EDADMIT"]).Equals("1") || rowValues["EDADMIT"] == "0"))
                        {
                            rowValues["DIED_VISIT"] = "1";
                        }
                        else if (rowValues["DIED"] == "1" && !Macro.MISSING(rowValues["EDADMIT"]).Equals("1") && rowValues["EDADMIT"] != "0")
                        {
                            rowValues["DIED_VISIT"] = "2";
                        }

                        // Every value gets a leading comma, and Substring(1) removes the first
                        // one, leaving one field per outfileHDR name.
                        string values = string.Empty;
                        foreach (string key in outfileHDR)
                        {
                            values += $",{rowValues[key]}";
                        }

                        outFile.WriteLine(values.Substring(1));
                    }
                }
            }
            catch (Exception ex)
            {
                OnErrorOccurred(new ErrorCallBackEvent { Message = $"Error: {ex.Message}", StackTrace = ex.StackTrace });
            }
            finally
            {
                outFile.Flush();
                outFile.Close();
                outFile.Dispose();

                reader.Close();
                reader.Dispose();
            }
        }

        /// <summary>
        /// Rounds the sort progress up, so 42.1 is reported as 43.
        /// </summary>
        private void Progress_ProgressChanged(object sender, double e)
        {
            OnProgressChanged(new ProgressCallBackEvent { Message = $"Sorting Status: {Math.Ceiling(e)}" });
        }

        /// <summary>
        /// Requires exactly three parameters, including saveto and flags. It then adds folder and
        /// module#, which Generate reads, so Generate depends on this running first.
        /// </summary>
        public override void ParseArgs(ref GenParams args)
        {
            if (args.parameters.Count != 3)
            {
                throw new ArgumentException($"Error: Invalid number of arguments.");
            }
            if (!args.parameters.ContainsKey("input") && !File.Exists("input"))
            {
                throw new ArgumentException($"Error: Can not find input file");
            }
            if (!args.parameters.ContainsKey("saveto"))
            {
                throw new ArgumentException("Error: A valid output location was not provided");
            }

            // The saveto folder is created here if it is absent. This happens before the flags
            // check, so a run rejected for missing flags still leaves the folder behind.
            var folder = args.parameters["saveto"];
            if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);

            args.parameters.Add("folder", folder);

            if (!args.parameters.ContainsKey("flags"))
            {
                throw new ArgumentException("Error: Flags are not provided");
            }


            // module# is always "1" and is only echoed by Generate in its first progress message.
            args.parameters.Add("module#", "1");
        }

        /// <summary>
        /// Turns the flags string into control variables on a new Operators, loads the PQE format
        /// file, and then runs generate on a pool thread.
        /// </summary>
        public override async Task Generate(GenParams args, CancellationToken cancellationToken = default)
        {
            var inputFile = args.parameters["input"];
            var outputFile = args.parameters["folder"];
            var moduleCount = args.parameters["module#"];
            var flagArgs = args.parameters["flags"];

            OnProgressChanged(new ProgressCallBackEvent { Message = $"Module #: {moduleCount}" });

            var operators = new Operators();
            operators.lookupDict.Clear();
            operators.specialDicKey.Clear();

            // Parses comma-separated KEY:VALUE pairs. "NDX:40,X:1" gives two entries, while
            // "A:B:C", "A:" and ":B" are dropped. A key given twice makes ToDictionary throw,
            // outside the try below.
            var flags = flagArgs
                .Split(',')
                .Where(o => o.Split(':').Length == 2 && !string.IsNullOrEmpty(o.Split(':')[0].Trim()) && !string.IsNullOrEmpty(o.Split(':')[1].Trim()))
                .Select(o => o.Trim())
                .ToDictionary(
                    o => o.Split(':')[0].Trim(),
                    o => o.Split(':')[1].Trim());

            if (flags.Count > 0)
            {
                foreach (var flag in flags)
                {
                    operators.SetControllerVar(flag.Key, flag.Value);

                    // Every flag becomes a control variable, but only NDX is echoed as a progress
                    // message.
                    if (flag.Key.Equals("NDX"))
                    {
                        OnProgressChanged(new ProgressCallBackEvent { Message = $"Operator " + flag.Key + ": " + flag.Value });
                    }
                }
            }
            // Cleared again after the flags are applied, so SetupFormatFile fills empty lookupDict
            // and specialDicKey tables.
            operators.lookupDict.Clear();
            operators.specialDicKey.Clear();

            // A missing format file is reported and stops the run.
            if (!MeasureHelper.SetupFormatFile("PQE", ref operators))
            {
                OnErrorOccurred(new ErrorCallBackEvent { Message = "Error: Can not find the format file." });
                return;
            }
            try
            {
                // The token can only keep the task from starting. generate takes no token, so a
                // pass that is already running is not cancelled.
                await Task.Run(() => generate(operators, inputFile, outputFile), cancellationToken);
            }
            finally
            {
                // Set even if generate throws; generate also sets it in its own finally.
                base.HasCompleted = true;
            }
        }
    }
}
