/*
 * Builds the case-detail XML report for one discharge and one indicator code. It reads one chosen
 * line of a comma-separated file and loads its columns into a keyed row. It derives category and
 * helper variables, runs the logic that sets the TPPS, QPPS and HPPS entries, then records the
 * inclusion, exclusion and flag rules for curIndicator and writes them with the case fields,
 * diagnoses and procedures. All state lives in dischargeRowData.Dict, so step order matters: later
 * blocks and the report rules read ORDAY, MPRDAY, MPRCNT, the _cd markers and the PS04 strata left
 * by earlier blocks.
 */
using DalvoVik.Generator.Common;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using PSIGenerator.Helpers;
using PSIGenerator.RACalculation;
using DalvoVik.Generator.Infrastructure.Models.Generator;
using DalvoVik.Generator.Infrastructure.Models.Events;
using System.Xml;
using System;

namespace PSIGenerator.CaseDetails
{
    public partial class CaseDetails : GeneratorBase
    {
        public void PSI_HOSP_MEASURES_OUTFILE_MEAS(Operators operators, RADictionary raDictionary,
            string inputdata, string outputfolder, string outputfile, int row, string curIndicator)
        {
            // Everything sits inside this try: file reading, parsing, the indicator logic and XML
            // writing. A missing input line, a data line shorter than the header, or a non-numeric
            // value reaching int.Parse therefore ends the run in the catch below, and the success
            // message is not sent.
            try
            {
                var procCodeAll = new Dictionary<string, Dictionary<string, string>>();
                // GetFormats("PSI") supplies the items whose Code, Name and Description are used
                // later. They describe the DRG, mark procedures that belong to the ORPROC set, and
                // list matching codes in the inclusion and exclusion tables.
                var formats = GetFormats("PSI");

                // Path.Combine joins the folder and file name. The XML writer at the end creates
                // the file at this path, or replaces it if it exists.
                var simoutputPath = Path.Combine(outputfolder, outputfile);
                // Counts the file lines consumed, header included. After the read it equals the
                // line number of the chosen record, and that number is shown as the report's Row
                // value.
                int dataDslcount = 0;
                string temp = "0";
                // Concept is the name-to-value map handed to DischargeRowData.Init. Every name in
                // pvarlist starts as an empty string, and the checks below treat an empty string
                // as a missing value.
                var Concept = new Dictionary<string, string>();

                // pvarlist names every variable the row carries before the logic runs, inputs and
                // outputs alike: TPPS, PPPS, QPPS and HPPS entries, the _cd markers, and the
                // helper day and count values. Names outside this list, such as PSI03SITESPEC and
                // sum_TPPS15_allsite, are read by the PS03 and PS15 report rules only after a
                // ContainsKey test.
                var pvarlist = new List<string> { "KEY", "HOSPID", "DRG", "MDC", "MDRG", "YEAR", "DQTR", "AGE", "SEX", "AGECAT", "SEXCAT", "RACECAT", "PAYCAT", "LOS", "COVIDDX", "CMR_AIDS", "CMR_ALCOHOL", "CMR_ANEMDEF", "CMR_AUTOIMMUNE", "CMR_BLDLOSS", "CMR_CANCER_LYMPH", "CMR_CANCER_LEUK", "CMR_CANCER_METS", "CMR_CANCER_NSITU", "CMR_CANCER_SOLID", "CMR_CBVD", "CMR_COAG", "CMR_DEMENTIA", "CMR_DEPRESS", "CMR_DIAB_CX", "CMR_DIAB_UNCX", "CMR_DRUG_ABUSE", "CMR_HF", "CMR_HTN_CX", "CMR_HTN_UNCX", "CMR_LIVER_MLD", "CMR_LIVER_SEV", "CMR_LUNG_CHRONIC", "CMR_NEURO_MOVT", "CMR_NEURO_OTH", "CMR_NEURO_SEIZ", "CMR_OBESE", "CMR_PARALYSIS", "CMR_PERIVASC", "CMR_PSYCHOSES", "CMR_PULMCIRC", "CMR_RENLFL_MOD", "CMR_RENLFL_SEV", "CMR_THYROID_HYPO", "CMR_THYROID_OTH", "CMR_ULCER_PEPTIC", "CMR_VALVE", "CMR_WGHTLOSS", "TRNSFER", "DNR", "MEDICDR", "RegVarPS04_DVT_PE_ANY", "RegVarPS04_DVT_PE_SEVERE", "RegVarPS04_PNEUMONIA_ANY", "RegVarPS04_PNEUMONIA_SEVERE", "RegVarPS04_SEPSIS_ANY", "RegVarPS04_SEPSIS_SEVERE", "RegVarPS04_SHOCK_ANY", "RegVarPS04_SHOCK_SEVERE", "RegVarPS04_GIHEMORRHAGE_ANY", "RegVarPS04_GIHEMORRHAGE_SEVERE", "TPPS02", "TPPS03", "TPPS04", "TPPS04_DVT_PE", "TPPS04_PNEUMONIA", "TPPS04_SEPSIS", "TPPS04_SHOCK", "TPPS04_GIHEMORRHAGE", "TPPS05", "TPPS06", "TPPS07", "TPPS08", "TPPS08_HIP_FX", "TPPS08_OTHER_FX", "TPPS09", "TPPS10", "TPPS11", "TPPS12", "TPPS13", "TPPS14", "TPPS14_OPEN", "TPPS14_NONOPEN", "TPPS15", "TPPS18", "TPPS19", "PPPS02", "PPPS03", "PPPS04", "PPPS04_DVT_PE", "PPPS04_PNEUMONIA", "PPPS04_SEPSIS", "PPPS04_SHOCK", "PPPS04_GIHEMORRHAGE", "PPPS05", "PPPS06", "PPPS07", "PPPS08", "PPPS08_HIP_FX", "PPPS08_OTHER_FX", "PPPS09", "PPPS10", "PPPS11", "PPPS12", "PPPS13", "PPPS14", "PPPS14_OPEN", "PPPS14_NONOPEN", "PPPS15", "PPPS18", "PPPS19", "HPPS13", "HPPS15", "RACE", "PAY1", "DISP", "ASOURCE", "POINTOFORIGINUB04", "ATYPE", "DX1", "DX2", "DX3", "DX4", "DX5", "DX6", "DX7", "DX8", "DX9", "DX10", "DX11", "DX12", "DX13", "DX14", "DX15", "DX16", "DX17", "DX18", "DX19", "DX20", "DX21", "DX22", "DX23", "DX24", "DX25", "DX26", "DX27", "DX28", "DX29", "DX30", "DX31", "DX32", "DX33", "DX34", "DX35", "PR1", "PR2", "PR3", "PR4", "PR5", "PR6", "PR7", "PR8", "PR9", "PR10", "PR11", "PR12", "PR13", "PR14", "PR15", "PR16", "PR17", "PR18", "PR19", "PR20", "PR21", "PR22", "PR23", "PR24", "PR25", "PR26", "PR27", "PR28", "PR29", "PR30", "PR31", "PRDAY1", "PRDAY2", "PRDAY3", "PRDAY4", "PRDAY5", "PRDAY6", "PRDAY7", "PRDAY8", "PRDAY9", "PRDAY10", "PRDAY11", "PRDAY12", "PRDAY13", "PRDAY14", "PRDAY15", "PRDAY16", "PRDAY17", "PRDAY18", "PRDAY19", "PRDAY20", "PRDAY21", "PRDAY22", "PRDAY23", "PRDAY24", "PRDAY25", "PRDAY26", "PRDAY27", "PRDAY28", "PRDAY29", "PRDAY30", "PRDAY31", "DXPOA1", "DXPOA2", "DXPOA3", "DXPOA4", "DXPOA5", "DXPOA6", "DXPOA7", "DXPOA8", "DXPOA9", "DXPOA10", "DXPOA11", "DXPOA12", "DXPOA13", "DXPOA14", "DXPOA15", "DXPOA16", "DXPOA17", "DXPOA18", "DXPOA19", "DXPOA20", "DXPOA21", "DXPOA22", "DXPOA23", "DXPOA24", "DXPOA25", "DXPOA26", "DXPOA27", "DXPOA28", "DXPOA29", "DXPOA30", "DXPOA31", "DXPOA32", "DXPOA33", "DXPOA34", "DXPOA35", "PR1DAY", "PR2DAY", "PR1INDX", "MPRDAYCD", "flag_PSI15_Denom", "PRCLS1", "PRCLS2", "PRCLS3", "PRCLS4", "CHK_FTR5PR", "ICDVER", "SURGIDR", "LOWMODR", "ORCNT", "ORDAY", "COVIDD_cd", "COVIDQ120D_cd", "QPPS03", "MPRDAY_LAST", "QPPS05", "QPPS06", "QPPS07", "QPPS08", "QPPS09", "PS9_MPRDAY_HEMOTH2P", "PS9_MPRDAY_THROMBOLYTICP", "MPRCNT", "MPRDAY", "QPPS10", "CARDIID_cd", "CARDRID_cd", "SHOCKID_cd", "CRENLFD_cd", "QPPS11", "QPPS12", "DEEPVIB_cd", "PULMOID_cd", "MPRCNTV", "QPPS13", "flag_IMMUNHD", "flag_TRANSPP", "flag_IMMUITD", "flag_HEPFA2D", "flag_HEPFA3D", "MPRDAYA", "MPRDAYA2", "MPRDAY_LAST_B", "ABWALLCD_cd", "flag_MDX_ABWALLCD", "PSI15_denom_numer", "QPPS15", "PRCLASS_m" };
                // ovarlist names the columns copied from the input row. Each name is also in
                // pvarlist, so the ContainsKey test in the loop below passes for every one of
                // them.
                var ovarlist = new List<string> { "KEY", "HOSPID", "DRG", "MDC", "SEX", "AGE", "RACE", "YEAR", "DQTR", "PAY1", "DISP", "LOS", "ASOURCE", "POINTOFORIGINUB04", "ATYPE", "DX1", "DX2", "DX3", "DX4", "DX5", "DX6", "DX7", "DX8", "DX9", "DX10", "DX11", "DX12", "DX13", "DX14", "DX15", "DX16", "DX17", "DX18", "DX19", "DX20", "DX21", "DX22", "DX23", "DX24", "DX25", "DX26", "DX27", "DX28", "DX29", "DX30", "DX31", "DX32", "DX33", "DX34", "DX35", "PR1", "PR2", "PR3", "PR4", "PR5", "PR6", "PR7", "PR8", "PR9", "PR10", "PR11", "PR12", "PR13", "PR14", "PR15", "PR16", "PR17", "PR18", "PR19", "PR20", "PR21", "PR22", "PR23", "PR24", "PR25", "PR26", "PR27", "PR28", "PR29", "PR30", "PR31", "PRDAY1", "PRDAY2", "PRDAY3", "PRDAY4", "PRDAY5", "PRDAY6", "PRDAY7", "PRDAY8", "PRDAY9", "PRDAY10", "PRDAY11", "PRDAY12", "PRDAY13", "PRDAY14", "PRDAY15", "PRDAY16", "PRDAY17", "PRDAY18", "PRDAY19", "PRDAY20", "PRDAY21", "PRDAY22", "PRDAY23", "PRDAY24", "PRDAY25", "PRDAY26", "PRDAY27", "PRDAY28", "PRDAY29", "PRDAY30", "PRDAY31", "DXPOA1", "DXPOA2", "DXPOA3", "DXPOA4", "DXPOA5", "DXPOA6", "DXPOA7", "DXPOA8", "DXPOA9", "DXPOA10", "DXPOA11", "DXPOA12", "DXPOA13", "DXPOA14", "DXPOA15", "DXPOA16", "DXPOA17", "DXPOA18", "DXPOA19", "DXPOA20", "DXPOA21", "DXPOA22", "DXPOA23", "DXPOA24", "DXPOA25", "DXPOA26", "DXPOA27", "DXPOA28", "DXPOA29", "DXPOA30", "DXPOA31", "DXPOA32", "DXPOA33", "DXPOA34", "DXPOA35" };
                foreach (var pvarName in pvarlist)
                {
                    // The ContainsKey guard means a name listed twice is skipped rather than
                    // making Dictionary.Add throw.
                    if (!Concept.ContainsKey(pvarName)) Concept.Add(pvarName, "");
                }

                var prlist = new List<string> { "PR1", "PR&NPR." };
                var dxlist = new List<string> { "DX1", "DX&NDX." };
                var dxPoalist = new List<string> { "DXPOA1", "DXPOA&NDX." };
                var tcodes = new List<string> { "TPPS02", "TPPS03", "TPPS04", "TPPS04_DVT_PE", "TPPS04_PNEUMONIA", "TPPS04_SEPSIS", "TPPS04_SHOCK", "TPPS04_GIHEMORRHAGE", "TPPS05", "TPPS06", "TPPS07", "TPPS08", "TPPS08_HIP_FX", "TPPS08_OTHER_FX", "TPPS09", "TPPS10", "TPPS11", "TPPS12", "TPPS13", "TPPS14", "TPPS14_OPEN", "TPPS14_NONOPEN", "TPPS15", "TPPS18", "TPPS19" };
                var pcodes = new List<string> { "PPPS02", "PPPS03", "PPPS04", "PPPS04_DVT_PE", "PPPS04_PNEUMONIA", "PPPS04_SEPSIS", "PPPS04_SHOCK", "PPPS04_GIHEMORRHAGE", "PPPS05", "PPPS06", "PPPS07", "PPPS08", "PPPS08_HIP_FX", "PPPS08_OTHER_FX", "PPPS09", "PPPS10", "PPPS11", "PPPS12", "PPPS13", "PPPS14", "PPPS14_OPEN", "PPPS14_NONOPEN", "PPPS15", "PPPS18", "PPPS19" };

                string dataString;
                List<string> headerData;
                string[] data;
                #region 3 - Open data
                using (var sr = new StreamReader(inputdata))
                {
                    // Header names are upper-cased before splitting, so the upper-case names in
                    // ovarlist find their columns whatever casing the file uses. Data values keep
                    // their original case.
                    headerData = sr.ReadLine().ToUpper().Split(',').ToList();
                    dataDslcount++;
                    for (var i = 0; i < row - 2; i++)
                    {
                        sr.ReadLine();
                        dataDslcount++;
                    }
                    // Fields are split on every comma, so field n of data belongs to header column
                    // n. If the file ends before this line, ReadLine returns null and the Split
                    // call throws; the catch reports that exception.
                    dataString = sr.ReadLine();
                    data = dataString.Split(',');
                    sr.Close();
                }

                dataDslcount++;
                // The message carries the record's file line number, the same number later shown
                // as Row, not a count of processed records.
                OnProgressChanged(new ProgressCallBackEvent { Message = $"OUTFILE Rows: {dataDslcount}" });

                // fillPRDAY holds PRDAY1 to PRDAY30. PRDAY31 is not in it, so the blanking below
                // leaves PRDAY31 to the normal column lookup.
                var fillPRDAY = new List<string>();
                for (var i = 1; i <= 30; i++)
                {
                    fillPRDAY.Add($"PRDAY{i}");
                }
                foreach (var ovarName in ovarlist)
                {
                    if (Concept.ContainsKey(ovarName))
                    {
                        // When the control variable &PRDAY. is "0", the procedure day fields in
                        // fillPRDAY are forced empty even if the file carries them. The PS10, PS11
                        // and PS12 report rules that compare procedure days also require &PRDAY.
                        // to be "1" on their own.
                        if (operators.GetControlVar("&PRDAY.") == "0" && fillPRDAY.Contains(ovarName))
                        {
                            Concept[ovarName] = "";
                        }
                        else
                        {
                            // A name with no matching header column gets CreateFakePAY1_RACE(name)
                            // instead of a file value. A data line with fewer fields than the
                            // header throws here, when the column index lies past the end of data.
                            Concept[ovarName] = headerData.IndexOf(ovarName) >= 0 ? data[headerData.IndexOf(ovarName)] : CreateFakePAY1_RACE(ovarName);
                        }
                    }
                }

                // ovarlist2 re-reads these fields and replaces whatever the loop above stored. A
                // present column wins; an absent one becomes "-", not the CreateFakePAY1_RACE
                // value and not an empty string. AGEDAY enters the row only here, since it is not
                // in pvarlist.
                var ovarlist2 = new List<string> { "KEY", "LOS", "SEX", "AGE", "DISP", "AGEDAY", "ATYPE", "YEAR", "ASOURCE", "DQTR", "PAY1", "DRG", "MDC", "MDRG" };
                foreach (var ovarName in ovarlist2)
                {
                    // A "-" in AGE is not an empty string, so the int.Parse age checks below throw
                    // on it. A file without an AGE column therefore ends in the catch before any
                    // report is written.
                    Concept[ovarName] = headerData.IndexOf(ovarName) >= 0 ? data[headerData.IndexOf(ovarName)] : "-";
                }

                // DXPOA1 to DXPOA31 are read again with an empty string as the fallback, replacing
                // any CreateFakePAY1_RACE value from the first loop. DXPOA32 to DXPOA35 keep what
                // that loop gave them.
                for (var i = 1; i <= 31; i++)
                {
                    var varName = "DXPOA" + i.ToString();
                    Concept[varName] = headerData.IndexOf(varName) >= 0 ? data[headerData.IndexOf(varName)] : "";
                }
                #endregion

                
                // From here on, every read and write goes through dischargeRowData.Dict, which
                // Init fills from Concept. The indicator blocks below pass results to each other
                // only through the values they leave in it.
                var dischargeRowData = new DischargeRowData();
                dischargeRowData.Init(Concept, true);
                // inclusions, exclusions, flags and tempVars are filled further down, and each
                // becomes one table in the XML. A table is written only when its list has at least
                // one entry.
                var globalRules = new List<globalRule>();
                var inclusions = new List<inclusion>();
                var exclusions = new List<exclusion>();
                var flags = new List<flag>();
                var tempVars = new List<tempVar>();
                #region 4 - Case Detail Logic 
                if (Macros.Macro.missing(operators, dischargeRowData.Dict["SEX"]).Equals("1"))
                {
                    // Skipping Case
                    temp = "1";
                }

                if (int.Parse(string.IsNullOrEmpty(dischargeRowData.Dict["AGE"]) ? "-1" : dischargeRowData.Dict["AGE"]) <
                    int.Parse(string.IsNullOrEmpty("0") ? "-1" : "0"))
                {
                    // Skipping Case
                    temp = "1";
                }

                if (int.Parse(string.IsNullOrEmpty(dischargeRowData.Dict["AGE"]) ? "-1" : dischargeRowData.Dict["AGE"]) <
                    int.Parse(string.IsNullOrEmpty("18") ? "-1" : "18") && !Macros.Macro.MDX1(dischargeRowData, operators, "MDC14PRINDX").Equals("1"))
                {
                    // Skipping Case
                    temp = "1";
                }

                if (Macros.Macro.MDX1(dischargeRowData, operators, "MDC15PRINDX").Equals("1"))
                {
                    // Skipping Case
                    temp = "1";
                }

                if (Macros.Macro.missing(operators, dischargeRowData.Dict["DX1"]).Equals("1"))
                {
                    // Skipping Case
                    temp = "1";
                }

                if (Macros.Macro.missing(operators, dischargeRowData.Dict["DQTR"]).Equals("1"))
                {
                    // Skipping Case
                    temp = "1";
                }

                if (Macros.Macro.missing(operators, dischargeRowData.Dict["YEAR"]).Equals("1"))
                {
                    // Skipping Case
                    temp = "1";
                }

                if (dischargeRowData.Dict["DRG"] == "999")
                {
                    // Skipping Case
                    temp = "1";
                }

                if (operators.GetControlVar("&MDC_PROVIDED.") == "1" && Macros.Macro.missing(operators, dischargeRowData.Dict["MDC"]).Equals("1"))
                {
                    // Skipping Case
                    temp = "1";
                }

                // ICDVER starts at "0", but every path through the ladder below assigns a value,
                // ending at "41" when nothing matches.
                dischargeRowData.Dict["ICDVER"] = "0";
                // Each code version spans the fourth quarter of one YEAR plus quarters 1 to 3 of
                // the next. YEAR 2019 with DQTR 4 gives 37, and YEAR 2020 with DQTR 2 also gives
                // 37. Branches are tried from the top and the first match wins.
                if (operators.list(dischargeRowData.Dict["YEAR"], "2015", "in") && operators.list(dischargeRowData.Dict["DQTR"], "4", "in"))
                {
                    dischargeRowData.Dict["ICDVER"] = "33";
                }
                else if (operators.list(dischargeRowData.Dict["YEAR"], "2016", "in") &&
                         operators.list(dischargeRowData.Dict["DQTR"], "1,2,3", "in"))
                {
                    dischargeRowData.Dict["ICDVER"] = "33";
                }
                else if (operators.list(dischargeRowData.Dict["YEAR"], "2016", "in") &&
                         operators.list(dischargeRowData.Dict["DQTR"], "4", "in"))
                {
                    dischargeRowData.Dict["ICDVER"] = "34";
                }
                else if (operators.list(dischargeRowData.Dict["YEAR"], "2017", "in") &&
                         operators.list(dischargeRowData.Dict["DQTR"], "1,2,3", "in"))
                {
                    dischargeRowData.Dict["ICDVER"] = "34";
                }
                else if (operators.list(dischargeRowData.Dict["YEAR"], "2017", "in") &&
                         operators.list(dischargeRowData.Dict["DQTR"], "4", "in"))
                {
                    dischargeRowData.Dict["ICDVER"] = "35";
                }
                else if (operators.list(dischargeRowData.Dict["YEAR"], "2018", "in") &&
                         operators.list(dischargeRowData.Dict["DQTR"], "1,2,3", "in"))
                {
                    dischargeRowData.Dict["ICDVER"] = "35";
                }
                else if (operators.list(dischargeRowData.Dict["YEAR"], "2018", "in") &&
                         operators.list(dischargeRowData.Dict["DQTR"], "4", "in"))
                {
                    dischargeRowData.Dict["ICDVER"] = "36";
                }
                else if (operators.list(dischargeRowData.Dict["YEAR"], "2019", "in") &&
                         operators.list(dischargeRowData.Dict["DQTR"], "1,2,3", "in"))
                {
                    dischargeRowData.Dict["ICDVER"] = "36";
                }
                else if (operators.list(dischargeRowData.Dict["YEAR"], "2019", "in") &&
                         operators.list(dischargeRowData.Dict["DQTR"], "4", "in"))
                {
                    dischargeRowData.Dict["ICDVER"] = "37";
                }
                else if (operators.list(dischargeRowData.Dict["YEAR"], "2020", "in") &&
                         operators.list(dischargeRowData.Dict["DQTR"], "1,2,3", "in"))
                {
                    dischargeRowData.Dict["ICDVER"] = "37";
                }
                else if (operators.list(dischargeRowData.Dict["YEAR"], "2020", "in") &&
                         operators.list(dischargeRowData.Dict["DQTR"], "4", "in"))
                {
                    dischargeRowData.Dict["ICDVER"] = "38";
                }
                else if (operators.list(dischargeRowData.Dict["YEAR"], "2021", "in") &&
                         operators.list(dischargeRowData.Dict["DQTR"], "1,2,3", "in"))
                {
                    dischargeRowData.Dict["ICDVER"] = "38";
                }
                else if (operators.list(dischargeRowData.Dict["YEAR"], "2021", "in") &&
                         operators.list(dischargeRowData.Dict["DQTR"], "4", "in"))
                {
                    dischargeRowData.Dict["ICDVER"] = "39";
                }
                else if (operators.list(dischargeRowData.Dict["YEAR"], "2022", "in") &&
                         operators.list(dischargeRowData.Dict["DQTR"], "1,2,3", "in"))
                {
                    dischargeRowData.Dict["ICDVER"] = "39";
                }
                else if (operators.list(dischargeRowData.Dict["YEAR"], "2022", "in") &&
                         operators.list(dischargeRowData.Dict["DQTR"], "4", "in"))
                {
                    dischargeRowData.Dict["ICDVER"] = "40";
                }
                else if (operators.list(dischargeRowData.Dict["YEAR"], "2023", "in") &&
                         operators.list(dischargeRowData.Dict["DQTR"], "1,2,3", "in"))
                {
                    dischargeRowData.Dict["ICDVER"] = "40";
                }
                else if (operators.list(dischargeRowData.Dict["YEAR"], "2023", "in") &&
                         operators.list(dischargeRowData.Dict["DQTR"], "4", "in"))
                {
                    dischargeRowData.Dict["ICDVER"] = "41";
                }
                else if (operators.list(dischargeRowData.Dict["YEAR"], "2024", "in") &&
                         operators.list(dischargeRowData.Dict["DQTR"], "1,2,3", "in"))
                {
                    dischargeRowData.Dict["ICDVER"] = "41";
                }
                else
                {
                    // The else branch gives 41 to years before 2015 Q4, to 2024 Q4 and later, and
                    // to rows whose YEAR or DQTR match no branch, such as empty values.
                    dischargeRowData.Dict["ICDVER"] = "41";
                }

                // MEDICDR and SURGIDR become "1" or "0" from the MDR results for MEDIC2R and
                // SURGI2R, and both can be "1" for the same row. The PS03, PS05 to PS08 and PS15
                // blocks accept either flag, while PS04 and PS09 to PS13 require SURGIDR.
                if (operators.isTrue(Macros.Macro.MDR(dischargeRowData, operators, "MEDIC2R")))
                    dischargeRowData.Dict["MEDICDR"] = "1";
                else
                    dischargeRowData.Dict["MEDICDR"] = "0";

                if (operators.isTrue(Macros.Macro.MDR(dischargeRowData, operators, "SURGI2R")))
                    dischargeRowData.Dict["SURGIDR"] = "1";
                else
                    dischargeRowData.Dict["SURGIDR"] = "0";

                // A SURGI2R_PREV match overrides both flags, but only while ICDVER is below 38. By
                // the ladder above, that covers discharges from 2015 Q4 through 2020 Q3; YEAR 2020
                // with DQTR 4 gives ICDVER 38, so the override no longer applies.
                if (operators.isTrue(Macros.Macro.MDR(dischargeRowData, operators, "SURGI2R_PREV")) && operators.compare(dischargeRowData.Dict["ICDVER"], "38", "lt"))
                {
                    dischargeRowData.Dict["SURGIDR"] = "1";
                    dischargeRowData.Dict["MEDICDR"] = "0";
                }

                // MDRG is rebuilt from DRG by formatting it with Z3 and then mapping that result
                // through DRGF2T; this replaces any MDRG read from the file. LOWMODR is looked up
                // from the derived MDRG, so this line must run first.
                dischargeRowData.Dict["MDRG"] = Macros.Macro.put(operators, (Macros.Macro.put(operators, dischargeRowData.Dict["DRG"], "Z3")), "DRGF2T");

                dischargeRowData.Dict["LOWMODR"] = Macros.Macro.put(operators, dischargeRowData.Dict["MDRG"], "LOWMODR");

                // PAY1 values "1" to "5" pass through to PAYCAT unchanged. Any other value,
                // including an empty string or the "-" stored for a missing column, becomes "6".
                switch (dischargeRowData.Dict["PAY1"])
                {
                    case "1":
                        dischargeRowData.Dict["PAYCAT"] = "1";
                        break;
                    case "2":
                        dischargeRowData.Dict["PAYCAT"] = "2";
                        break;
                    case "3":
                        dischargeRowData.Dict["PAYCAT"] = "3";
                        break;
                    case "4":
                        dischargeRowData.Dict["PAYCAT"] = "4";
                        break;
                    case "5":
                        dischargeRowData.Dict["PAYCAT"] = "5";
                        break;
                    default:
                        dischargeRowData.Dict["PAYCAT"] = "6";
                        break;
                }

                // RACECAT follows the same rule: the exact strings "1" to "5" are copied, and
                // every other RACE value maps to "6". The match is on the string, so "01" also
                // gives "6".
                switch (dischargeRowData.Dict["RACE"])
                {
                    case "1":
                        dischargeRowData.Dict["RACECAT"] = "1";
                        break;
                    case "2":
                        dischargeRowData.Dict["RACECAT"] = "2";
                        break;
                    case "3":
                        dischargeRowData.Dict["RACECAT"] = "3";
                        break;
                    case "4":
                        dischargeRowData.Dict["RACECAT"] = "4";
                        break;
                    case "5":
                        dischargeRowData.Dict["RACECAT"] = "5";
                        break;
                    default:
                        dischargeRowData.Dict["RACECAT"] = "6";
                        break;
                }

                // AGECAT bands: 0 below 18, 1 for 18 to 39, 2 for 40 to 64, 3 for 65 to 74, and 4
                // from 75 up. AGE 64 gives 2 and AGE 65 gives 3. The last else gives 0 when none
                // of the comparisons hold.
                if (operators.compare(dischargeRowData.Dict["AGE"], "18", "lt")) dischargeRowData.Dict["AGECAT"] = "0";
                else if (operators.compare("18", dischargeRowData.Dict["AGE"], "le") &&
                         operators.compare(dischargeRowData.Dict["AGE"], "40", "lt")) dischargeRowData.Dict["AGECAT"] = "1";
                else if (operators.compare("40", dischargeRowData.Dict["AGE"], "le") &&
                         operators.compare(dischargeRowData.Dict["AGE"], "65", "lt")) dischargeRowData.Dict["AGECAT"] = "2";
                else if (operators.compare("65", dischargeRowData.Dict["AGE"], "le") &&
                         operators.compare(dischargeRowData.Dict["AGE"], "75", "lt")) dischargeRowData.Dict["AGECAT"] = "3";
                else if (operators.compare("75", dischargeRowData.Dict["AGE"], "le")) dischargeRowData.Dict["AGECAT"] = "4";
                else dischargeRowData.Dict["AGECAT"] = "0";

                // SEXCAT keeps "1" and "2" and turns every other SEX value, empty included, into
                // "0".
                switch (dischargeRowData.Dict["SEX"])
                {
                    case "1":
                        dischargeRowData.Dict["SEXCAT"] = "1";
                        break;
                    case "2":
                        dischargeRowData.Dict["SEXCAT"] = "2";
                        break;
                    default:
                        dischargeRowData.Dict["SEXCAT"] = "0";
                        break;
                }

                // ORCNT is stored as the string the ORCNT helper returns. The gates below compare
                // it with "0" through operators.compare. The has_or_proc temp variable runs the
                // helper again and int.Parse-s its result.
                dischargeRowData.Dict["ORCNT"] = Macros.Macro.ORCNT(dischargeRowData, operators);

                // COVIDDX is reset to "0" and can only become "1" below. COVIDD_cd and
                // COVIDQ120D_cd are set to "1" on an MDX2Q2 match; otherwise they keep their
                // initial empty value.
                dischargeRowData.Dict["COVIDDX"] = "0";

                // %MDX2Q2(COVIDD); 
                if (operators.isTrue(Macros.Macro.MDX2Q2(dischargeRowData, operators, "COVIDD")))
                    dischargeRowData.Dict["COVIDD_cd"] = "1";

                // %MDX2Q2(COVIDQ120D); 
                if (operators.isTrue(Macros.Macro.MDX2Q2(dischargeRowData, operators, "COVIDQ120D")))
                    dischargeRowData.Dict["COVIDQ120D_cd"] = "1";

                // The COVID set depends on the period. YEAR after 2020 uses COVIDD. YEAR 2020 uses
                // COVIDQ120D for DQTR 1 and COVIDD for DQTR 2 to 4. Earlier years leave COVIDDX at
                // "0". For YEAR 2020 DQTR 1, a COVIDD match alone does not set COVIDDX.
                if (operators.compare(dischargeRowData.Dict["YEAR"], "2020", "gt"))
                {
                    // %MDX1(COVIDD); 
                    if (operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "COVIDD")) ||
                        operators.compare(dischargeRowData.Dict["COVIDD_cd"], "1", "eq")) dischargeRowData.Dict["COVIDDX"] = "1";
                }
                else
                {
                    if (operators.list(dischargeRowData.Dict["YEAR"], "2020", "in"))
                    {
                        if (operators.list(dischargeRowData.Dict["DQTR"], "1", "in"))
                        {
                            // %MDX1(COVIDQ120D); 
                            if (operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "COVIDQ120D")) ||
                                operators.compare(dischargeRowData.Dict["COVIDQ120D_cd"], "1", "eq"))
                                dischargeRowData.Dict["COVIDDX"] = "1";
                        }
                        else if (operators.list(dischargeRowData.Dict["DQTR"], "2,3,4", "in"))
                        {
                            // %MDX1(COVIDD); 
                            if (operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "COVIDD")) ||
                                operators.compare(dischargeRowData.Dict["COVIDD_cd"], "1", "eq"))
                                dischargeRowData.Dict["COVIDDX"] = "1";
                        }
                    }
                }

                // The 25 LABEL_QIS calls pass flag=1 for 14 of them: PS04 and its five strata,
                // PS09 to PS12, PS14 and its two strata, and PS15. The other 11 pass flag=0. Every
                // call sends the qi_num and qi_name strings unchanged.
                LABEL_QIS(operators, "flag=0", "qi_num=PS02",
                    "qi_name=PSI 02 Death Rate in Low-Mortality Diagnosis Related Groups (DRGs)");
                LABEL_QIS(operators, "flag=0", "qi_num=PS03", "qi_name=PSI 03 Pressure Ulcer Rate");
                LABEL_QIS(operators, "flag=1", "qi_num=PS04",
                    "qi_name=PSI 04 Death Rate among Surgical Inpatients with Serious Treatable Complications");
                LABEL_QIS(operators, "flag=1", "qi_num=PS04_DVT_PE",
                    "qi_name=PSI 04 Death Rate among Surgical Inpatients with Serious Treatable Complications Stratum: Deep Vein Thrombosis/Pulmonary Embolism (DVT/PE)");
                LABEL_QIS(operators, "flag=1", "qi_num=PS04_PNEUMONIA",
                    "qi_name=PSI 04 Death Rate among Surgical Inpatients with Serious Treatable Complications Stratum: Pneumonia");
                LABEL_QIS(operators, "flag=1", "qi_num=PS04_SEPSIS",
                    "qi_name=PSI 04 Death Rate among Surgical Inpatients with Serious Treatable Complications Stratum: Sepsis");
                LABEL_QIS(operators, "flag=1", "qi_num=PS04_SHOCK",
                    "qi_name=PSI 04 Death Rate among Surgical Inpatients with Serious Treatable Complications Stratum: Shock/Cardiac Arrest");
                LABEL_QIS(operators, "flag=1", "qi_num=PS04_GIHEMORRHAGE",
                    "qi_name=PSI 04 Death Rate among Surgical Inpatients with Serious Treatable Complications Stratum: Gastrointestinal (GI)Hemorrhage/Acute Ulcer");
                LABEL_QIS(operators, "flag=0", "qi_num=PS05",
                    "qi_name=PSI 05 Retained Surgical Item or Unretrieved Device Fragment Count");
                LABEL_QIS(operators, "flag=0", "qi_num=PS06", "qi_name=PSI 06 Iatrogenic Pneumothorax Rate");
                LABEL_QIS(operators, "flag=0", "qi_num=PS07",
                    "qi_name=PSI 07 Central Venous Catheter-Related Blood Stream Infection Rate");
                LABEL_QIS(operators, "flag=0", "qi_num=PS08", "qi_name=PSI 08 In-Hospital Fall-Associated Fracture Rate");
                LABEL_QIS(operators, "flag=0", "qi_num=PS08_hip_fx",
                    "qi_name=PSI 08 In-Hospital Fall with Hip Fracture Rate Component");
                LABEL_QIS(operators, "flag=0", "qi_num=PS08_other_fx",
                    "qi_name=PSI 08 In-Hospital Fall with Other Fracture Rate Component");
                LABEL_QIS(operators, "flag=1", "qi_num=PS09",
                    "qi_name=PSI 09 Postoperative Hemorrhage or Hematoma Rate");
                LABEL_QIS(operators, "flag=1", "qi_num=PS10",
                    "qi_name=PSI 10 Postoperative Acute Kidney Injury Requiring Dialysis Rate");
                LABEL_QIS(operators, "flag=1", "qi_num=PS11", "qi_name=PSI 11 Postoperative Respiratory Failure Rate");
                LABEL_QIS(operators, "flag=1", "qi_num=PS12",
                    "qi_name=PSI 12 Perioperative Pulmonary Embolism or Deep Vein Thrombosis Rate");
                LABEL_QIS(operators, "flag=0", "qi_num=PS13", "qi_name=PSI 13 Postoperative Sepsis Rate");
                LABEL_QIS(operators, "flag=1", "qi_num=PS14",
                    "qi_name=PSI 14 Postoperative Wound Dehiscence Rate");
                LABEL_QIS(operators, "flag=1", "qi_num=PS14_OPEN",
                    "qi_name=PSI 14 Postoperative Wound Dehiscence Rate Stratum: Open Approach");
                LABEL_QIS(operators, "flag=1", "qi_num=PS14_NONOPEN",
                    "qi_name=PSI 14 Postoperative Wound Dehiscence Rate Stratum: Non-Open Approach");
                LABEL_QIS(operators, "flag=1", "qi_num=PS15",
                    "qi_name=PSI 15 Abdominopelvic Accidental Puncture or Laceration Rate");
                LABEL_QIS(operators, "flag=0", "qi_num=PS18",
                    "qi_name=PSI 18 Obstetric Trauma Rate - Vaginal Delivery With Instrument");
                LABEL_QIS(operators, "flag=0", "qi_num=PS19",
                    "qi_name=PSI 19 Obstetric Trauma Rate - Vaginal Delivery Without Instrument");

                // %MDX2Q2(&DNR.);
                if (operators.isTrue(Macros.Macro.MDX2Q2(dischargeRowData, operators, dischargeRowData.Dict["DNR"]))) dischargeRowData.Dict["DNR"] = "1";
                else dischargeRowData.Dict["DNR"] = "0";

                // TPPS02 gets a value only when LOWMODR is true: "0" first, then "1" when DISP is
                // 20. An empty value marks a row dropped from the indicator, the convention the
                // later T values share, and the final QPPS pass leaves TPPS02 alone because it has
                // no QPPS partner.
                if (operators.isTrue(dischargeRowData.Dict["LOWMODR"]))
                {
                    dischargeRowData.Dict["TPPS02"] = "0";
                    if (operators.list(dischargeRowData.Dict["DISP"], "20", "in")) dischargeRowData.Dict["TPPS02"] = "1";

                    //if(MDX(TRAUMID) OR MDX(IMMUNID) OR MPR(IMMUNIP) OR MDX(CANCEID)) TPPS02=;
                    if (!(!operators.isTrue(Macros.Macro.MDX(dischargeRowData, operators, "TRAUMID")) &&
                          !operators.isTrue(Macros.Macro.MDX(dischargeRowData, operators, "IMMUNID")) &&
                          !operators.isTrue(Macros.Macro.MPR(dischargeRowData, operators, "IMMUNIP"))) ||
                        operators.isTrue(Macros.Macro.MDX(dischargeRowData, operators, "CANCEID")))
                        dischargeRowData.Dict["TPPS02"] = "";

                    // The negated condition just above reduces to a match on TRAUMID, IMMUNID,
                    // IMMUNIP or CANCEID. After it, a DISP at or below missing, as
                    // operators.compare judges it, or a DISP of 2 also clears TPPS02, even when
                    // DISP 20 had set it to "1".
                    if(operators.compare(dischargeRowData.Dict["DISP"], "missing", "le") ||
                       operators.compare(dischargeRowData.Dict["DISP"], "2", "eq")) dischargeRowData.Dict["TPPS02"] = "";
                }

                // PSI03_SITESPEC runs first for rows with either DRG flag. The BURNDX, EXFOLIATXD,
                // MDC14PRINDX and LOS < 3 checks after it can only clear TPPS03, never set it.
                // Whatever value the helper left survives only when none of them match; LOS 2
                // clears it and LOS 3 does not.
                if (operators.isTrue(dischargeRowData.Dict["MEDICDR"]) ||
                    operators.isTrue(dischargeRowData.Dict["SURGIDR"]))
                {
                    // %PSI03_SITESPEC; // site specific
                    Macros.Macro.PSI03_SITESPEC(dischargeRowData, operators);

                    //if(MDX(BURNDX)) TPPS03=;
                    if (operators.isTrue(Macros.Macro.MDX(dischargeRowData, operators, "BURNDX"))) dischargeRowData.Dict["TPPS03"] = "";
                    //if(MDX(EXFOLIATXD)) TPPS03=;
                    if (operators.isTrue(Macros.Macro.MDX(dischargeRowData, operators, "EXFOLIATXD"))) dischargeRowData.Dict["TPPS03"] = "";
                    //if(MDX1(MDC14PRINDX)) TPPS03=;
                    if (operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "MDC14PRINDX")))
                        dischargeRowData.Dict["TPPS03"] = "";

                    //if (LOS < 3) TPPS03=;
                    if (operators.compare(dischargeRowData.Dict["LOS"], "3", "lt")) dischargeRowData.Dict["TPPS03"] = "";
                    
                    // QPPS03 is cleared whenever TPPS03 ended empty, keeping the pair aligned
                    // before the QPPS pass near the end and the PS03 report exclusion that reads
                    // QPPS03.
                    if (operators.compare(dischargeRowData.Dict["TPPS03"], "missing", "eq")) dischargeRowData.Dict["QPPS03"] = "";
                }

                // ORDAY and MPRDAY_LAST are computed against FTR5PR just before PS4 runs. PS4
                // receives the row with both values in place, so moving either line after the call
                // would change what PS4 sees.
                dischargeRowData.Dict["ORDAY"] = Macros.Macro.ORDAY(dischargeRowData, operators, "FTR5PR");
                dischargeRowData.Dict["MPRDAY_LAST"] = Macros.Macro.MPRDAY_LAST(dischargeRowData, operators, "FTR5PR");
                
                // PS4 runs between the two ORDAY computations. The shock stratum and its report
                // inclusion later read CHK_FTR5PR, which this method never assigns itself, so any
                // value it has comes from the row as it stands after this call.
                PS4(dischargeRowData, operators);
                // ORDAY is recomputed with BLANK straight after PS4, so the PS04 gates below test
                // the BLANK-based day, not the FTR5PR one. MPRDAY_LAST keeps its FTR5PR value
                // until the PS14 block overwrites it.
                dischargeRowData.Dict["ORDAY"] = Macros.Macro.ORDAY(dischargeRowData, operators, "BLANK");

                // The PS04 gate needs four things: SURGIDR, ORCNT above 0, ORDAY from 0 to 2
                // inclusive or ATYPE 3, and AGE strictly between 17 and 90 or an MDC14PRINDX MDX1
                // match. In C#, && binds tighter than ||, so each parenthesised group reads as
                // (range test) || alternative. AGE 18 passes; AGE 17 or 90 fails unless
                // MDC14PRINDX matches.
                if (operators.isTrue(dischargeRowData.Dict["SURGIDR"]) && operators.compare(dischargeRowData.Dict["ORCNT"], "0", "gt") &&
                    (operators.compare("0", dischargeRowData.Dict["ORDAY"], "le") &&
                     operators.compare(dischargeRowData.Dict["ORDAY"], "2", "le") || operators.list(dischargeRowData.Dict["ATYPE"], "3", "in")) &&
                    (operators.compare("17", dischargeRowData.Dict["AGE"], "lt") &&
                     operators.compare(dischargeRowData.Dict["AGE"], "90", "lt") ||
                     operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "MDC14PRINDX"))))
                {
                    // This is the union of the five stratum conditions that the next block checks
                    // one by one. A case gets TPPS04 if any single stratum's MDX2 match holds with
                    // none of that stratum's own exclusions. The GI clause writes the
                    // FTR6GV/FTR6QD test as (!a || !b), which by De Morgan equals the !(a && b)
                    // used in the shock clause.
                    if (operators.isTrue(Macros.Macro.MDX2(dischargeRowData, operators, "FTR2DXB")) &&
                        !operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "FTR2DXB")) &&
                        !operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "OBEMBOL")) ||
                        operators.isTrue(Macros.Macro.MDX2(dischargeRowData, operators, "FTR3DX")) &&
                        !operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "FTR3DX")) &&
                        !operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "FTR3EXA")) &&
                        !operators.isTrue(Macros.Macro.MDX(dischargeRowData, operators, "FTR3EXB")) &&
                        !operators.list(dischargeRowData.Dict["MDC"], "4", "in") &&
                        !operators.isTrue(Macros.Macro.MPR(dischargeRowData, operators, "LUNGCIP")) ||
                        operators.isTrue(Macros.Macro.MDX2(dischargeRowData, operators, "FTR4DX")) &&
                        !operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "FTR4DX")) &&
                        !operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "INFECID")) ||
                        (operators.isTrue(Macros.Macro.MDX2(dischargeRowData, operators, "FTR5DX")) ||
                         operators.isTrue(dischargeRowData.Dict["CHK_FTR5PR"])) &&
                        !operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "FTR5DX")) &&
                        !operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "FTR5EX")) &&
                        !operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "HEMORID")) &&
                        !operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "TRAUMID")) &&
                        !operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "GASTRID")) &&
                        !(operators.isTrue(Macros.Macro.MDX2(dischargeRowData, operators, "FTR6GV")) &&
                          operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "FTR6QD"))) &&
                        !operators.list(dischargeRowData.Dict["MDC"], "4,5", "in") ||
                        operators.isTrue(Macros.Macro.MDX2(dischargeRowData, operators, "FTR6DX")) &&
                        !operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "FTR6DX")) &&
                        !operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "FTR6EX")) &&
                        !operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "TRAUMID")) &&
                        !operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "ALCHLSM")) &&
                        (!operators.isTrue(Macros.Macro.MDX2(dischargeRowData, operators, "FTR6GV")) ||
                         !operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "FTR6QD"))) &&
                        !operators.list(dischargeRowData.Dict["MDC"], "6,7", "in"))
                    {
                        // TPPS04 follows the TPPS02 pattern: "0" for a case in the denominator,
                        // and "1" when DISP is 20.
                        dischargeRowData.Dict["TPPS04"] = "0";

                        if (operators.list(dischargeRowData.Dict["DISP"], "20", "in"))
                            dischargeRowData.Dict["TPPS04"] = "1";
                        
                        // This clearing runs last, so POINTOFORIGINUB04 F, a DISP at or below
                        // missing, or DISP 2 also removes a "1" that DISP 20 had just set.
                        if (operators.list(dischargeRowData.Dict["POINTOFORIGINUB04"], "F", "in") ||
                            operators.compare(dischargeRowData.Dict["DISP"], "missing", "le") ||
                            operators.compare(dischargeRowData.Dict["DISP"], "2", "eq"))
                            dischargeRowData.Dict["TPPS04"] = "";
                    }
                }

                // The same gate is evaluated a second time. The strata are therefore filled for
                // exactly the rows that pass the PS04 gate, whether or not the combined condition
                // gave TPPS04 a value.
                if (operators.isTrue(dischargeRowData.Dict["SURGIDR"]) && operators.compare(dischargeRowData.Dict["ORCNT"], "0", "gt") &&
                    (operators.compare("0", dischargeRowData.Dict["ORDAY"], "le") &&
                     operators.compare(dischargeRowData.Dict["ORDAY"], "2", "le") || operators.list(dischargeRowData.Dict["ATYPE"], "3", "in")) &&
                    (operators.compare("17", dischargeRowData.Dict["AGE"], "lt") &&
                     operators.compare(dischargeRowData.Dict["AGE"], "90", "lt") ||
                     operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "MDC14PRINDX"))))
                {
                    // The ten RegVarPS04 entries are set to "0" for every row inside the gate,
                    // replacing their initial empty value; rows outside the gate keep them empty.
                    dischargeRowData.Dict["RegVarPS04_DVT_PE_ANY"] = "0";
                    dischargeRowData.Dict["RegVarPS04_DVT_PE_SEVERE"] = "0";
                    dischargeRowData.Dict["RegVarPS04_PNEUMONIA_ANY"] = "0";
                    dischargeRowData.Dict["RegVarPS04_PNEUMONIA_SEVERE"] = "0";
                    dischargeRowData.Dict["RegVarPS04_SEPSIS_ANY"] = "0";
                    dischargeRowData.Dict["RegVarPS04_SEPSIS_SEVERE"] = "0";
                    dischargeRowData.Dict["RegVarPS04_SHOCK_ANY"] = "0";
                    dischargeRowData.Dict["RegVarPS04_SHOCK_SEVERE"] = "0";
                    dischargeRowData.Dict["RegVarPS04_GIHEMORRHAGE_ANY"] = "0";
                    dischargeRowData.Dict["RegVarPS04_GIHEMORRHAGE_SEVERE"] = "0";

                    // Each stratum below follows one shape. A secondary-style MDX2 match on its
                    // set gives "0", DISP 20 lifts it to "1", its own MDX1, MDX, MDC or MPR
                    // exclusions clear it, and the POINTOFORIGINUB04 and DISP checks clear it
                    // last. Several strata can hold values at this point; the priority step after
                    // them keeps one.
                    if (operators.isTrue(Macros.Macro.MDX2(dischargeRowData, operators, "FTR2DXB")))
                    {
                        dischargeRowData.Dict["TPPS04_DVT_PE"] = "0";

                        if (operators.list(dischargeRowData.Dict["DISP"], "20", "in"))
                            dischargeRowData.Dict["TPPS04_DVT_PE"] = "1";

                        if (operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "FTR2DXB"))) dischargeRowData.Dict["TPPS04_DVT_PE"] = "";
                        if (operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "OBEMBOL"))) dischargeRowData.Dict["TPPS04_DVT_PE"] = "";
                        
                        if (operators.list(dischargeRowData.Dict["POINTOFORIGINUB04"], "F", "in") ||
                            operators.compare(dischargeRowData.Dict["DISP"], "missing", "le") ||
                            operators.compare(dischargeRowData.Dict["DISP"], "2", "eq"))
                            dischargeRowData.Dict["TPPS04_DVT_PE"] = "";
                    }

                    // The pneumonia stratum clears on more than its MDX1 checks: an MDX match for
                    // FTR3EXB, an MDC of 4, or an LUNGCIP procedure also clears it.
                    if (operators.isTrue(Macros.Macro.MDX2(dischargeRowData, operators, "FTR3DX")))
                    {
                        dischargeRowData.Dict["TPPS04_PNEUMONIA"] = "0";
                        if (operators.list(dischargeRowData.Dict["DISP"], "20", "in"))
                            dischargeRowData.Dict["TPPS04_PNEUMONIA"] = "1";

                        if (operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "FTR3DX"))) dischargeRowData.Dict["TPPS04_PNEUMONIA"] = "";
                        if (operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "FTR3EXA"))) dischargeRowData.Dict["TPPS04_PNEUMONIA"] = "";
                        //if(MDX(FTR3EXB)) TPPS04_PNEUMONIA=;
                        if (operators.isTrue(Macros.Macro.MDX(dischargeRowData, operators, "FTR3EXB"))) dischargeRowData.Dict["TPPS04_PNEUMONIA"] = "";
                        //if(MDC in(4)) TPPS04_PNEUMONIA=;
                        if (operators.list(dischargeRowData.Dict["MDC"], "4", "in")) dischargeRowData.Dict["TPPS04_PNEUMONIA"] = "";
                        //if(MPR(LUNGCIP)) TPPS04_PNEUMONIA=;
                        if (operators.isTrue(Macros.Macro.MPR(dischargeRowData, operators, "LUNGCIP"))) dischargeRowData.Dict["TPPS04_PNEUMONIA"] = "";

                        if (operators.list(dischargeRowData.Dict["POINTOFORIGINUB04"], "F", "in") ||
                            operators.compare(dischargeRowData.Dict["DISP"], "missing", "le") ||
                            operators.compare(dischargeRowData.Dict["DISP"], "2", "eq"))
                            dischargeRowData.Dict["TPPS04_PNEUMONIA"] = "";
                    }

                    // The sepsis stratum is cleared by an MDX1 match on FTR4DX or INFECID, then by
                    // the shared POINTOFORIGINUB04 and DISP checks.
                    if (operators.isTrue(Macros.Macro.MDX2(dischargeRowData, operators, "FTR4DX")))
                    {
                        dischargeRowData.Dict["TPPS04_SEPSIS"] = "0";
                        if (operators.list(dischargeRowData.Dict["DISP"], "20", "in"))
                            dischargeRowData.Dict["TPPS04_SEPSIS"] = "1";
                        if (operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "FTR4DX"))) dischargeRowData.Dict["TPPS04_SEPSIS"] = "";
                        if (operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "INFECID"))) dischargeRowData.Dict["TPPS04_SEPSIS"] = "";

                        if (operators.list(dischargeRowData.Dict["POINTOFORIGINUB04"], "F", "in") ||
                            operators.compare(dischargeRowData.Dict["DISP"], "missing", "le") ||
                            operators.compare(dischargeRowData.Dict["DISP"], "2", "eq"))
                            dischargeRowData.Dict["TPPS04_SEPSIS"] = "";
                    }

                    // The shock stratum also opens when operators.isTrue accepts CHK_FTR5PR, even
                    // with no FTR5DX match. MDC 4 or 5, the FTR6GV-with-FTR6QD pairing, and MDX1
                    // matches on FTR5DX, TRAUMID, HEMORID, GASTRID or FTR5EX each clear it.
                    if (operators.isTrue(Macros.Macro.MDX2(dischargeRowData, operators, "FTR5DX")) ||
                        operators.isTrue(dischargeRowData.Dict["CHK_FTR5PR"]))
                    {
                        dischargeRowData.Dict["TPPS04_SHOCK"] = "0";
                        if (operators.list(dischargeRowData.Dict["DISP"], "20", "in"))
                            dischargeRowData.Dict["TPPS04_SHOCK"] = "1";

                        if (operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "FTR5DX"))) dischargeRowData.Dict["TPPS04_SHOCK"] = "";
                        if (operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "TRAUMID"))) dischargeRowData.Dict["TPPS04_SHOCK"] = "";
                        if (operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "HEMORID"))) dischargeRowData.Dict["TPPS04_SHOCK"] = "";
                        if (operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "GASTRID"))) dischargeRowData.Dict["TPPS04_SHOCK"] = "";
                        if (operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "FTR5EX"))) dischargeRowData.Dict["TPPS04_SHOCK"] = "";
                        if (operators.isTrue(Macros.Macro.MDX2(dischargeRowData, operators, "FTR6GV")) &&
                            operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "FTR6QD"))) dischargeRowData.Dict["TPPS04_SHOCK"] = "";
                        //if (MDC in (4,5)) TPPS04_SHOCK=;
                        if (operators.list(dischargeRowData.Dict["MDC"], "4,5", "in")) dischargeRowData.Dict["TPPS04_SHOCK"] = "";
                        
                        if (operators.list(dischargeRowData.Dict["POINTOFORIGINUB04"], "F", "in") ||
                            operators.compare(dischargeRowData.Dict["DISP"], "missing", "le") ||
                            operators.compare(dischargeRowData.Dict["DISP"], "2", "eq"))
                            dischargeRowData.Dict["TPPS04_SHOCK"] = "";
                    }

                    // The GI stratum clears on MDX1 matches for FTR6DX, FTR6EX, TRAUMID and
                    // ALCHLSM, on the FTR6GV-with-FTR6QD pairing it shares with the shock stratum,
                    // and on MDC 6 or 7.
                    if (operators.isTrue(Macros.Macro.MDX2(dischargeRowData, operators, "FTR6DX")))
                    {
                        dischargeRowData.Dict["TPPS04_GIHEMORRHAGE"] = "0";
                        if (operators.list(dischargeRowData.Dict["DISP"], "20", "in"))
                            dischargeRowData.Dict["TPPS04_GIHEMORRHAGE"] = "1";
                        if(operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "FTR6DX"))) dischargeRowData.Dict["TPPS04_GIHEMORRHAGE"] = "";
                        if(operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "FTR6EX"))) dischargeRowData.Dict["TPPS04_GIHEMORRHAGE"] = "";
                        if(operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "TRAUMID"))) dischargeRowData.Dict["TPPS04_GIHEMORRHAGE"] = "";
                        if(operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "ALCHLSM"))) dischargeRowData.Dict["TPPS04_GIHEMORRHAGE"] = "";
                        if (operators.isTrue(Macros.Macro.MDX2(dischargeRowData, operators, "FTR6GV")) &&
                            operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "FTR6QD")))
                            dischargeRowData.Dict["TPPS04_GIHEMORRHAGE"] = "";
                        //if(MDC in (6,7)) TPPS04_GIHEMORRHAGE=;
                        if (operators.list(dischargeRowData.Dict["MDC"], "6,7", "in")) dischargeRowData.Dict["TPPS04_GIHEMORRHAGE"] = "";

                        if (operators.list(dischargeRowData.Dict["POINTOFORIGINUB04"], "F", "in") ||
                            operators.compare(dischargeRowData.Dict["DISP"], "missing", "le") ||
                            operators.compare(dischargeRowData.Dict["DISP"], "2", "eq"))
                            dischargeRowData.Dict["TPPS04_GIHEMORRHAGE"] = "";
                    }

                    // At most one stratum survives. The first non-missing one in the order SHOCK,
                    // SEPSIS, PNEUMONIA, GIHEMORRHAGE, DVT_PE keeps its value, and the other four
                    // are cleared. Example: SHOCK empty, SEPSIS "0" and DVT_PE "1" keeps SEPSIS at
                    // "0" and clears DVT_PE, even though DVT_PE held the "1". The stratum report
                    // rules later exclude a row when a higher-ranked stratum is non-missing.
                    if (operators.compare(dischargeRowData.Dict["TPPS04_SHOCK"], "missing", "ne"))
                    {
                        dischargeRowData.Dict["TPPS04_SEPSIS"] = "";
                        dischargeRowData.Dict["TPPS04_PNEUMONIA"] = "";
                        dischargeRowData.Dict["TPPS04_DVT_PE"] = "";
                        dischargeRowData.Dict["TPPS04_GIHEMORRHAGE"] = "";
                    }
                    else if (operators.compare(dischargeRowData.Dict["TPPS04_SEPSIS"], "missing", "ne"))
                    {
                        dischargeRowData.Dict["TPPS04_SHOCK"] = "";
                        dischargeRowData.Dict["TPPS04_PNEUMONIA"] = "";
                        dischargeRowData.Dict["TPPS04_DVT_PE"] = "";
                        dischargeRowData.Dict["TPPS04_GIHEMORRHAGE"] = "";
                    }
                    else if (operators.compare(dischargeRowData.Dict["TPPS04_PNEUMONIA"], "missing", "ne"))
                    {
                        dischargeRowData.Dict["TPPS04_SHOCK"] = "";
                        dischargeRowData.Dict["TPPS04_SEPSIS"] = "";
                        dischargeRowData.Dict["TPPS04_DVT_PE"] = "";
                        dischargeRowData.Dict["TPPS04_GIHEMORRHAGE"] = "";
                    }
                    else if (operators.compare(dischargeRowData.Dict["TPPS04_GIHEMORRHAGE"], "missing", "ne"))
                    {
                        dischargeRowData.Dict["TPPS04_SHOCK"] = "";
                        dischargeRowData.Dict["TPPS04_SEPSIS"] = "";
                        dischargeRowData.Dict["TPPS04_PNEUMONIA"] = "";
                        dischargeRowData.Dict["TPPS04_DVT_PE"] = "";
                    }
                    else if (operators.compare(dischargeRowData.Dict["TPPS04_DVT_PE"], "missing", "ne")) 
                    {
                        dischargeRowData.Dict["TPPS04_SHOCK"] = "";
                        dischargeRowData.Dict["TPPS04_SEPSIS"] = "";
                        dischargeRowData.Dict["TPPS04_PNEUMONIA"] = "";
                        dischargeRowData.Dict["TPPS04_GIHEMORRHAGE"] = "";
                    }
                }

                // Unlike the other blocks, TPPS05 and QPPS05 start empty instead of "0". TPPS05 is
                // therefore either "1", from an MDX2 FOREIID match not cleared by an MDX1 match,
                // or empty. QPPS05 goes to "0" on an MDX2Q1 match and to "1" on an MDX2Q2 match;
                // the later assignment wins when both match.
                if (operators.isTrue(dischargeRowData.Dict["MEDICDR"]) ||
                    operators.isTrue(dischargeRowData.Dict["SURGIDR"]))
                {
                    dischargeRowData.Dict["TPPS05"] = "";
                    dischargeRowData.Dict["QPPS05"] = "";
                    if (operators.isTrue(Macros.Macro.MDX2(dischargeRowData, operators, "FOREIID"))) dischargeRowData.Dict["TPPS05"] = "1";
                    if (operators.isTrue(Macros.Macro.MDX2Q1(dischargeRowData, operators, "FOREIID")))
                        dischargeRowData.Dict["QPPS05"] = "0";
                    if (operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "FOREIID"))) dischargeRowData.Dict["TPPS05"] = "";
                    if (operators.isTrue(Macros.Macro.MDX2Q2(dischargeRowData, operators, "FOREIID")))
                        dischargeRowData.Dict["QPPS05"] = "1";
                    // Combined with the QPPS pass near the end, TPPS05 survives only when QPPS05
                    // is "0". A row whose MDX2Q1 test failed keeps QPPS05 empty and loses TPPS05
                    // in that pass. This holds if operators.list matches an empty value against
                    // the leading empty entry of ",1", which the "missing or equal to 1" labels
                    // describe.
                    if (operators.compare(dischargeRowData.Dict["TPPS05"], "missing", "eq")) dischargeRowData.Dict["QPPS05"] = "";
                }

                // PS06 sets "1" on an MDX2 match for IATROID, while the MDX1 clearing and the
                // QPPS06 test use IATPTXD. CTRAUMD, PLEURAD, an MDC14PRINDX MDX1 match, THORAIP
                // and CARDSIP each clear TPPS06 after that.
                if (operators.isTrue(dischargeRowData.Dict["MEDICDR"]) ||
                    operators.isTrue(dischargeRowData.Dict["SURGIDR"]))
                {
                    dischargeRowData.Dict["TPPS06"] = "0";
                    dischargeRowData.Dict["QPPS06"] = "0";
                    if (operators.isTrue(Macros.Macro.MDX2(dischargeRowData, operators, "IATROID"))) dischargeRowData.Dict["TPPS06"] = "1";
                    if (operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "IATPTXD"))) dischargeRowData.Dict["TPPS06"] = "";
                    if (operators.isTrue(Macros.Macro.MDX2Q2(dischargeRowData, operators, "IATPTXD")))
                        dischargeRowData.Dict["QPPS06"] = "1";
                    if (operators.isTrue(Macros.Macro.MDX(dischargeRowData, operators, "CTRAUMD")) ||
                        operators.isTrue(Macros.Macro.MDX(dischargeRowData, operators, "PLEURAD")) ||
                        operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "MDC14PRINDX")))
                        dischargeRowData.Dict["TPPS06"] = "";
                    if (operators.isTrue(Macros.Macro.MPR(dischargeRowData, operators, "THORAIP")) ||
                        operators.isTrue(Macros.Macro.MPR(dischargeRowData, operators, "CARDSIP")))
                        dischargeRowData.Dict["TPPS06"] = "";
                    // As in every block that tracks a QPPS value, QPPS06 is cleared when TPPS06
                    // ends empty, so the pair stays consistent before the final QPPS pass.
                    if (operators.compare(dischargeRowData.Dict["TPPS06"], "missing", "eq")) dischargeRowData.Dict["QPPS06"] = "";
                }

                // PS07 sets "1" on an MDX2 IDTMC3D match and clears it on an MDX1 match, on
                // IMMUNID, IMMUNIP or CANCEID, and on a short stay.
                if (operators.isTrue(dischargeRowData.Dict["MEDICDR"]) ||
                    operators.isTrue(dischargeRowData.Dict["SURGIDR"]))
                {
                    dischargeRowData.Dict["TPPS07"] = "0";
                    dischargeRowData.Dict["QPPS07"] = "0";
                    if (operators.isTrue(Macros.Macro.MDX2(dischargeRowData, operators, "IDTMC3D"))) dischargeRowData.Dict["TPPS07"] = "1";
                    if (operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "IDTMC3D"))) dischargeRowData.Dict["TPPS07"] = "";
                    if (operators.isTrue(Macros.Macro.MDX2Q2(dischargeRowData, operators, "IDTMC3D")))
                        dischargeRowData.Dict["QPPS07"] = "1";
                    if (operators.isTrue(Macros.Macro.MDX(dischargeRowData, operators, "IMMUNID")) ||
                        operators.isTrue(Macros.Macro.MPR(dischargeRowData, operators, "IMMUNIP")) ||
                        operators.isTrue(Macros.Macro.MDX(dischargeRowData, operators, "CANCEID")))
                        dischargeRowData.Dict["TPPS07"] = "";
                    // LOS 1 clears TPPS07; LOS 2 keeps it.
                    if (operators.compare(dischargeRowData.Dict["LOS"], "2", "lt")) dischargeRowData.Dict["TPPS07"] = "";
                    if (operators.compare(dischargeRowData.Dict["TPPS07"], "missing", "eq")) dischargeRowData.Dict["QPPS07"] = "";
                }

                // PS08 resets the total and both components to "0" before testing. A row inside
                // this gate therefore carries values for all three until exclusions clear them.
                if (operators.isTrue(dischargeRowData.Dict["SURGIDR"]) || operators.isTrue(dischargeRowData.Dict["MEDICDR"]))
                {
                    dischargeRowData.Dict["TPPS08"] = "0";
                    dischargeRowData.Dict["QPPS08"] = "0";
                    dischargeRowData.Dict["TPPS08_HIP_FX"] = "0";
                    dischargeRowData.Dict["TPPS08_OTHER_FX"] = "0";
                    if (operators.isTrue(Macros.Macro.MDX2(dischargeRowData, operators, "FXID"))) dischargeRowData.Dict["TPPS08"] = "1";

                    // Each flagged fracture goes to exactly one component: HIP_FX when an MDX2
                    // HIPFXID match also holds, and OTHER_FX otherwise. Both components stay "0"
                    // when TPPS08 is "0".
                    if (operators.compare(dischargeRowData.Dict["TPPS08"], "1", "eq"))
                    {
                        if (operators.isTrue(Macros.Macro.MDX2(dischargeRowData, operators, "HIPFXID")))
                        {
                            dischargeRowData.Dict["TPPS08_HIP_FX"] = "1";
                        }
                        else
                        {
                            dischargeRowData.Dict["TPPS08_OTHER_FX"] = "1";
                        }
                    }

                    // These exclusions clear only TPPS08, not the components. The components are
                    // cleared later, after the QPPS08 pass, whenever TPPS08 has ended empty.
                    if (operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "FXID"))) dischargeRowData.Dict["TPPS08"] = "";
                    if (operators.isTrue(Macros.Macro.MDX2Q2(dischargeRowData, operators, "FXID")))
                        dischargeRowData.Dict["QPPS08"] = "1";
                    if (operators.isTrue(Macros.Macro.MDX(dischargeRowData, operators, "PROSFXID"))) dischargeRowData.Dict["TPPS08"] = "";
                    if (operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "MDC14PRINDX"))) dischargeRowData.Dict["TPPS08"] = "";
                    if (operators.compare(dischargeRowData.Dict["TPPS08"], "missing", "eq")) dischargeRowData.Dict["QPPS08"] = "";
                }

                // PS09 needs SURGIDR with ORCNT above 0. Its "1" needs both an MDX2 POHMRI2D match
                // and a HEMOTH2P procedure.
                if (operators.isTrue(dischargeRowData.Dict["SURGIDR"]) &&
                    operators.compare(dischargeRowData.Dict["ORCNT"], "0", "gt"))
                {
                    dischargeRowData.Dict["TPPS09"] = "0";
                    dischargeRowData.Dict["QPPS09"] = "0";
                    if (operators.isTrue(Macros.Macro.MDX2(dischargeRowData, operators, "POHMRI2D")) &&
                        operators.isTrue(Macros.Macro.MPR(dischargeRowData, operators, "HEMOTH2P"))) dischargeRowData.Dict["TPPS09"] = "1";
                    if (operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "POHMRI2D"))) dischargeRowData.Dict["TPPS09"] = "";
                    // QPPS09 can rise to "1" here and again on the MEDBLEEDD MDX2Q2 test below,
                    // and nothing resets it to "0" except the clearing when TPPS09 ends empty.
                    // Between these steps, TPPS09 is cleared when ORCNT equals the HEMOTH2P count,
                    // for example ORCNT 1 with one HEMOTH2P procedure. MPRCNT stores that count,
                    // but the comparison calls the helper again.
                    if (operators.isTrue(Macros.Macro.MDX2Q2(dischargeRowData, operators, "POHMRI2D")))
                        dischargeRowData.Dict["QPPS09"] = "1";
                    // %MPRCNT(HEMOTH2P_CNT); 
                    dischargeRowData.Dict["MPRCNT"] = Macros.Macro.MPRCNT(dischargeRowData, operators, "HEMOTH2P");
                    //if (ORCNT = &MPRCNT.) TPPS09= ; 
                    if (operators.compare(dischargeRowData.Dict["ORCNT"], Macros.Macro.MPRCNT(dischargeRowData, operators, "HEMOTH2P"), "eq"))
                        dischargeRowData.Dict["TPPS09"] = "";
                    // %ORDAY(); %MPRDAY(HEMOTH2P_DAY); 
                    dischargeRowData.Dict["ORDAY"] = Macros.Macro.ORDAY(dischargeRowData, operators, "HEMOTH2P");
                    // ORDAY, set just above, and this MPRDAY both use HEMOTH2P. The day is copied
                    // into PS9_MPRDAY_HEMOTH2P because MPRDAY is overwritten with the
                    // THROMBOLYTICP day a few lines later.
                    dischargeRowData.Dict["MPRDAY"] = Macros.Macro.MPRDAY(dischargeRowData, operators, "HEMOTH2P");
                    dischargeRowData.Dict["PS9_MPRDAY_HEMOTH2P"] = dischargeRowData.Dict["MPRDAY"];
                    // PS9 runs with the HEMOTH2P ORDAY and MPRDAY in place; the MDC14PRINDX,
                    // COAGDID and MEDBLEEDD checks that follow can only clear TPPS09.
                    PS9(dischargeRowData, operators);
                    if (operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "MDC14PRINDX"))) dischargeRowData.Dict["TPPS09"] = "";
                    if (operators.isTrue(Macros.Macro.MDX(dischargeRowData, operators, "COAGDID"))) dischargeRowData.Dict["TPPS09"] = "";
                    // MEDBLEEDD is tested with Equals("1") on the raw helper result, not through
                    // operators.isTrue, so only the exact string "1" clears TPPS09 here.
                    if (Macros.Macro.MDX1(dischargeRowData, operators, "MEDBLEEDD").Equals("1")) dischargeRowData.Dict["TPPS09"] = "";
                    if (Macros.Macro.MDX2Q2(dischargeRowData, operators, "MEDBLEEDD").Equals("1")) dischargeRowData.Dict["QPPS09"] = "1";
                    // %MPRDAY(THROMBOLYTICP_DAY); 
                    dischargeRowData.Dict["MPRDAY"] = Macros.Macro.MPRDAY(dischargeRowData, operators, "THROMBOLYTICP");
                    // The THROMBOLYTICP day is kept in its own entry because the PS09 report
                    // exclusion reads both stored days later. The check after it clears TPPS09
                    // when both days are non-empty and the thrombolytic day is on or before the
                    // HEMOTH2P day: days 3 and 3 clear it, days 4 and 3 do not. A non-empty day
                    // that is not an integer makes int.Parse throw.
                    dischargeRowData.Dict["PS9_MPRDAY_THROMBOLYTICP"] = dischargeRowData.Dict["MPRDAY"];
                    //if (&PS9_MPRDAY_THROMBOLYTICP. ^= &MISSING. and &PS9_MPRDAY_HEMOTH2P. ^= &MISSING. and &PS9_MPRDAY_THROMBOLYTICP. <= &PS9_MPRDAY_HEMOTH2P.)TPPS09= ; 
                    if (!string.IsNullOrEmpty(dischargeRowData.Dict["PS9_MPRDAY_THROMBOLYTICP"]) &&
                        !string.IsNullOrEmpty(dischargeRowData.Dict["PS9_MPRDAY_HEMOTH2P"]) &&
                        int.Parse(dischargeRowData.Dict["PS9_MPRDAY_THROMBOLYTICP"]) <= int.Parse(dischargeRowData.Dict["PS9_MPRDAY_HEMOTH2P"]))
                        dischargeRowData.Dict["TPPS09"] = "";
                    if (operators.compare(dischargeRowData.Dict["TPPS09"], "missing", "eq")) dischargeRowData.Dict["QPPS09"] = "";
                }

                //if (&SURGIDR. = 1 and &ORCNT. > 0 and ATYPE in (3)) 
                if (operators.isTrue(dischargeRowData.Dict["SURGIDR"]) && operators.compare(dischargeRowData.Dict["ORCNT"], "0", "gt") && 
                    operators.list(dischargeRowData.Dict["ATYPE"], "3", "in"))
                {
                    // PS10 adds ATYPE 3 to the surgical gate. Its "1" needs an MDX2 PHYSIDB match
                    // together with a DIALYIP procedure, and an MDX1 match on PHYSIDB or
                    // URINARYOBSID clears it.
                    dischargeRowData.Dict["TPPS10"] = "0";
                    dischargeRowData.Dict["QPPS10"] = "0";
                    if (operators.isTrue(Macros.Macro.MDX2(dischargeRowData, operators, "PHYSIDB")) &&
                        operators.isTrue(Macros.Macro.MPR(dischargeRowData, operators, "DIALYIP"))) dischargeRowData.Dict["TPPS10"] = "1";
                    if (operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "PHYSIDB")) ||
                        operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "URINARYOBSID")))
                        dischargeRowData.Dict["TPPS10"] = "";
                    if (operators.isTrue(Macros.Macro.MDX2Q2(dischargeRowData, operators, "PHYSIDB")))
                        dischargeRowData.Dict["QPPS10"] = "1";
                    // PS10 runs twice: once with MPRDAY holding the DIALYIP day and once with the
                    // DIALY2P day, each after ORDAY is reset with BLANK. Dropping either pair
                    // would leave PS10 seeing only one of the two procedure sets.
                    dischargeRowData.Dict["ORDAY"] = Macros.Macro.ORDAY(dischargeRowData, operators, "BLANK");
                    dischargeRowData.Dict["MPRDAY"] = Macros.Macro.MPRDAY(dischargeRowData, operators, "DIALYIP");
                    PS10(dischargeRowData, operators);
                    dischargeRowData.Dict["ORDAY"] = Macros.Macro.ORDAY(dischargeRowData, operators, "BLANK");
                    dischargeRowData.Dict["MPRDAY"] = Macros.Macro.MPRDAY(dischargeRowData, operators, "DIALY2P");
                    PS10(dischargeRowData, operators);
                    // An MDX1 match on any of CARDIID, CARDRID, SHOCKID or CRENLFD clears TPPS10.
                    // MDX2Q2 matches on the same four sets only mark their _cd entries, which then
                    // raise QPPS10 to "1" and later feed the PS10 report exclusion.
                    if (operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "CARDIID")) ||
                        operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "CARDRID")) ||
                        operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "SHOCKID")) ||
                        operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "CRENLFD"))) dischargeRowData.Dict["TPPS10"] = "";

                    //If MDX2Q2(CARDIID) Then  CARDIID_cd=1;
                    if (operators.isTrue(Macros.Macro.MDX2Q2(dischargeRowData, operators, "CARDIID")))
                        dischargeRowData.Dict["CARDIID_cd"] = "1";
                    //If MDX2Q2(CARDRID) Then  CARDRID_cd=1;
                    if (operators.isTrue(Macros.Macro.MDX2Q2(dischargeRowData, operators, "CARDRID")))
                        dischargeRowData.Dict["CARDRID_cd"] = "1";
                    //If MDX2Q2(SHOCKID) Then  SHOCKID_cd=1;
                    if (operators.isTrue(Macros.Macro.MDX2Q2(dischargeRowData, operators, "SHOCKID")))
                        dischargeRowData.Dict["SHOCKID_cd"] = "1";
                    //If MDX2Q2(CRENLFD) Then  CRENLFD_cd=1;
                    if (operators.isTrue(Macros.Macro.MDX2Q2(dischargeRowData, operators, "CRENLFD")))
                        dischargeRowData.Dict["CRENLFD_cd"] = "1";
                    //If CARDIID_cd > 0 OR CARDRID_cd > 0 OR SHOCKID_cd > 0 OR CRENLFD_cd > 0 Then QPPS10=1;
                    if (operators.isTrue(dischargeRowData.Dict["CARDIID_cd"]) ||
                        operators.isTrue(dischargeRowData.Dict["CARDRID_cd"]) ||
                        operators.isTrue(dischargeRowData.Dict["SHOCKID_cd"]) ||
                        operators.isTrue(dischargeRowData.Dict["CRENLFD_cd"]))
                        dischargeRowData.Dict["QPPS10"] = "1";
                    // TPPS10 is cleared when an MDXAQ2 SOLKIDD match and a PNEPHREP procedure both
                    // hold; neither alone clears it.
                    if (operators.isTrue(Macros.Macro.MDXAQ2(dischargeRowData, operators, "SOLKIDD")) &&
                        operators.isTrue(Macros.Macro.MPR(dischargeRowData, operators, "PNEPHREP")))
                        dischargeRowData.Dict["TPPS10"] = "";
                    //if (MDX1(MDC14PRINDX)) TPPS10= ; 
                    if (operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "MDC14PRINDX")))
                        dischargeRowData.Dict["TPPS10"] = "";
                    //if(TPPS10 = MISSING) QPPS10=;
                    if (operators.compare(dischargeRowData.Dict["TPPS10"], "missing", "eq"))
                        dischargeRowData.Dict["QPPS10"] = "";
                        
                }

                //if (&SURGIDR. = 1 and &ORCNT. > 0 and ATYPE in (3)) 
                if (operators.isTrue(dischargeRowData.Dict["SURGIDR"]) && operators.compare(dischargeRowData.Dict["ORCNT"], "0", "gt") && 
                    operators.list(dischargeRowData.Dict["ATYPE"], "3", "in"))
                {
                    // PS11 shares the PS10 gate (SURGIDR, ORCNT above 0, ATYPE 3) and sets "1" on
                    // an MDX2 ACURF2D match.
                    dischargeRowData.Dict["TPPS11"] = "0";
                    dischargeRowData.Dict["QPPS11"] = "0";
                    if (operators.isTrue(Macros.Macro.MDX2(dischargeRowData, operators, "ACURF2D"))) dischargeRowData.Dict["TPPS11"] = "1";

                    // %ORDAY(); %PS11N(9604P,1); %PS11N(9671P,2); %PS11N(9672P,0); 
                    dischargeRowData.Dict["ORDAY"] = Macros.Macro.ORDAY(dischargeRowData, operators, "BLANK");
                    // The last argument of each PS11N call matches the offsets used by the PS11
                    // report flags. Those flags test the PR9604P day against ORDAY + 1, PR9671P
                    // against ORDAY + 2 and PR9672P against ORDAY itself, the values "1", "2" and
                    // "0" passed here.
                    PS11N(dischargeRowData, operators, "PR9604P", "1");
                    PS11N(dischargeRowData, operators, "PR9671P", "2");
                    PS11N(dischargeRowData, operators, "PR9672P", "0");
                    
                    // An MDX1 ACURF3D match clears TPPS11, and an MDX2Q2 ACURF3D match raises
                    // QPPS11. After this, TPPS11 is also cleared when ORCNT equals the TRACHIP
                    // count, for example ORCNT 2 with two TRACHIP procedures.
                    if (operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "ACURF3D"))) dischargeRowData.Dict["TPPS11"] = "";
                    if (operators.isTrue(Macros.Macro.MDX2Q2(dischargeRowData, operators, "ACURF3D")))
                        dischargeRowData.Dict["QPPS11"] = "1";
                    
                    // %MPRCNT(TRACHIP_CNT); 
                    dischargeRowData.Dict["MPRCNT"] = Macros.Macro.MPRCNT(dischargeRowData, operators, "TRACHIP");
                    // if(ORCNT = &MPRCNT.) TPPS11=;
                    if (operators.compare(dischargeRowData.Dict["ORCNT"], Macros.Macro.MPRCNT(dischargeRowData, operators, "TRACHIP"), "eq"))
                        dischargeRowData.Dict["TPPS11"] = "";

                    // %ORDAY(); %MPRDAY(TRACHIP_DAY); 
                    dischargeRowData.Dict["ORDAY"] = Macros.Macro.ORDAY(dischargeRowData, operators, "TRACHIP");
                    // ORDAY and MPRDAY are both recomputed for TRACHIP, so PS11 runs with
                    // TRACHIP-based days rather than the BLANK ORDAY used for the PS11N calls.
                    dischargeRowData.Dict["MPRDAY"] = Macros.Macro.MPRDAY(dischargeRowData, operators, "TRACHIP");
                    PS11(dischargeRowData, operators);

                    // The remaining PS11 checks only clear TPPS11: MALHYPD on MDX; NEUROMD,
                    // TRACHID and DGNEUID on MDXAQ2; and NUCRANP, PRESOPP, LUNGCIP and LUNGTRANSP
                    // procedures. The same list reappears in the PS11 report rules.
                    if (operators.isTrue(Macros.Macro.MDX(dischargeRowData, operators, "MALHYPD"))) dischargeRowData.Dict["TPPS11"] = "";
                    if (operators.isTrue(Macros.Macro.MDXAQ2(dischargeRowData, operators, "NEUROMD"))) dischargeRowData.Dict["TPPS11"] = "";
                    if (operators.isTrue(Macros.Macro.MDXAQ2(dischargeRowData, operators, "TRACHID"))) dischargeRowData.Dict["TPPS11"] = "";
                    if (operators.isTrue(Macros.Macro.MPR(dischargeRowData, operators, "NUCRANP"))) dischargeRowData.Dict["TPPS11"] = "";
                    if (operators.isTrue(Macros.Macro.MPR(dischargeRowData, operators, "PRESOPP"))) dischargeRowData.Dict["TPPS11"] = "";
                    if (operators.isTrue(Macros.Macro.MPR(dischargeRowData, operators, "LUNGCIP"))) dischargeRowData.Dict["TPPS11"] = "";
                    if (operators.isTrue(Macros.Macro.MDXAQ2(dischargeRowData, operators, "DGNEUID"))) dischargeRowData.Dict["TPPS11"] = "";
                    if (operators.isTrue(Macros.Macro.MPR(dischargeRowData, operators, "LUNGTRANSP"))) dischargeRowData.Dict["TPPS11"] = "";
                    // An MDC equal to 4 or an MDC14PRINDX MDX1 match clears TPPS11, and QPPS11
                    // follows it on the next test.
                    if (operators.compare(dischargeRowData.Dict["MDC"], "4", "eq") ||
                        operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "MDC14PRINDX")))
                        dischargeRowData.Dict["TPPS11"] = "";
                    if (operators.compare(dischargeRowData.Dict["TPPS11"], "missing", "eq"))
                        dischargeRowData.Dict["QPPS11"] = "";
                }

                if (operators.isTrue(dischargeRowData.Dict["SURGIDR"]) && operators.compare(dischargeRowData.Dict["ORCNT"], "0", "gt"))
                {
                    // PS12 uses the surgical gate without the ATYPE 3 requirement that PS10, PS11
                    // and PS13 add. Its "1" comes from an MDX2 match on DEEPVIB or PULMOID, and an
                    // MDX1 match on either clears it.
                    dischargeRowData.Dict["TPPS12"] = "0";
                    dischargeRowData.Dict["QPPS12"] = "0";
                    if (operators.isTrue(Macros.Macro.MDX2(dischargeRowData, operators, "DEEPVIB")) ||
                        operators.isTrue(Macros.Macro.MDX2(dischargeRowData, operators, "PULMOID"))) dischargeRowData.Dict["TPPS12"] = "1";
                    if (operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "DEEPVIB")) ||
                        operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "PULMOID")))
                        dischargeRowData.Dict["TPPS12"] = "";
                    // Each MDX2Q2 match marks its own _cd entry, and either mark raises QPPS12 to
                    // "1". The PS12 report rule repeats this test on the same _cd values.
                    if (operators.isTrue(Macros.Macro.MDX2Q2(dischargeRowData, operators, "DEEPVIB")))
                        dischargeRowData.Dict["DEEPVIB_cd"] = "1";
                    if (operators.isTrue(Macros.Macro.MDX2Q2(dischargeRowData, operators, "PULMOID")))
                        dischargeRowData.Dict["PULMOID_cd"] = "1";
                    // If DEEPVIB_cd > 0 OR PULMOID_cd > 0 Then QPPS12=1; 
                    if (operators.isTrue(dischargeRowData.Dict["DEEPVIB_cd"]) ||
                        operators.isTrue(dischargeRowData.Dict["PULMOID_cd"]))
                        dischargeRowData.Dict["QPPS12"] = "1";

                    // An MDX2 HITD match clears TPPS12. So does a first ORPROC day of 10 or more:
                    // day 10 clears it, day 9 keeps it, and an empty day skips the test.
                    if (operators.isTrue(Macros.Macro.MDX2(dischargeRowData, operators, "HITD"))) dischargeRowData.Dict["TPPS12"] = "";
                    // %MPRDAY(ORPROC_DAY); 
                    dischargeRowData.Dict["MPRDAY"] = Macros.Macro.MPRDAY(dischargeRowData, operators, "ORPROC");
                    // if (MPRDAY >= 10) TPPS12=;
                    if (!string.IsNullOrEmpty(dischargeRowData.Dict["MPRDAY"]) && int.Parse(dischargeRowData.Dict["MPRDAY"]) >= 10)
                        dischargeRowData.Dict["TPPS12"] = "";

                    // %ORDAY(); %MPRDAY(VENACIP_DAY); 
                    dischargeRowData.Dict["ORDAY"] = Macros.Macro.ORDAY(dischargeRowData, operators, "VENACIP");
                    // VENACIP and THROMP each get their own ORDAY and MPRDAY before a PS12 call,
                    // so PS12 runs twice with different procedure days.
                    dischargeRowData.Dict["MPRDAY"] = Macros.Macro.MPRDAY(dischargeRowData, operators, "VENACIP");
                    PS12(dischargeRowData, operators);
                    
                    // %ORDAY(); %MPRDAY(THROMP_DAY); 
                    dischargeRowData.Dict["ORDAY"] = Macros.Macro.ORDAY(dischargeRowData, operators, "THROMP");
                    dischargeRowData.Dict["MPRDAY"] = Macros.Macro.MPRDAY(dischargeRowData, operators, "THROMP");
                    // Three count checks follow this call. TPPS12 is cleared when ORCNT equals the
                    // VENACIP count, the THROMP count, or their sum. MPRCNTV keeps the VENACIP
                    // count before MPRCNT is overwritten with the THROMP count: ORCNT 3 with one
                    // VENACIP and two THROMP procedures clears through the sum. The PS12 report
                    // rule reads both stored counts again.
                    PS12(dischargeRowData, operators);

                    // %MPRCNT(VENACIP_CNT); 
                    dischargeRowData.Dict["MPRCNT"] = Macros.Macro.MPRCNT(dischargeRowData, operators, "VENACIP");
                    // if (ORCNT = &MPRCNT.) TPPS12=;
                    if (operators.compare(dischargeRowData.Dict["ORCNT"], Macros.Macro.MPRCNT(dischargeRowData, operators, "VENACIP"), "eq"))
                        dischargeRowData.Dict["TPPS12"] = "";
                    
                    // %ptemp(MPRCNT, MPRCNTV)
                    dischargeRowData.Dict["MPRCNTV"] = dischargeRowData.Dict["MPRCNT"];
                    
                    // %MPRCNT(THROMP_CNT); 
                    dischargeRowData.Dict["MPRCNT"] = Macros.Macro.MPRCNT(dischargeRowData, operators, "THROMP");
                    // %if (ORCNT = &MPRCNT.) TPPS12=;
                    if (operators.compare(dischargeRowData.Dict["ORCNT"], Macros.Macro.MPRCNT(dischargeRowData, operators, "THROMP"), "eq"))
                        dischargeRowData.Dict["TPPS12"] = "";

                    // %if (ORCNT = (&MPRCNT. + &MPRCNTV.)) TPPS12= ;
                    if (operators.compare(dischargeRowData.Dict["ORCNT"], operators.add(dischargeRowData.Dict["MPRCNT"], dischargeRowData.Dict["MPRCNTV"]), "eq"))
                        dischargeRowData.Dict["TPPS12"] = "";

                    // NEURTRAD is tested with MDXAQ2, ECMOP as a procedure, and MDC14PRINDX with
                    // MDX1; each can only clear TPPS12.
                    if (operators.isTrue(Macros.Macro.MDXAQ2(dischargeRowData, operators, "NEURTRAD"))) dischargeRowData.Dict["TPPS12"] = "";
                    if (operators.isTrue(Macros.Macro.MPR(dischargeRowData, operators, "ECMOP"))) dischargeRowData.Dict["TPPS12"] = "";
                    if (operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "MDC14PRINDX"))) dischargeRowData.Dict["TPPS12"] = "";
                    // Clearing QPPS12 when TPPS12 ends empty keeps the pair aligned for the final
                    // QPPS pass.
                    if (operators.compare(dischargeRowData.Dict["TPPS12"], "missing", "eq"))
                        dischargeRowData.Dict["QPPS12"] = "";
                }

                //if (&SURGIDR. = 1 and &ORCNT. > 0 and ATYPE in (3)) 
                if (operators.isTrue(dischargeRowData.Dict["SURGIDR"]) && operators.compare(dischargeRowData.Dict["ORCNT"], "0", "gt") && 
                    operators.list(dischargeRowData.Dict["ATYPE"], "3", "in"))
                {
                    // PS13 shares the PS10 gate and sets "1" on an MDX2 SEPTI2D match. MDX1
                    // matches on SEPTI2D, INFECID or MDC14PRINDX clear it, and MDX2Q2 matches on
                    // SEPTI2D or INFECID raise QPPS13.
                    dischargeRowData.Dict["TPPS13"] = "0";
                    dischargeRowData.Dict["QPPS13"] = "0";
                    if (operators.isTrue(Macros.Macro.MDX2(dischargeRowData, operators, "SEPTI2D"))) dischargeRowData.Dict["TPPS13"] = "1";
                    if (operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "SEPTI2D"))) dischargeRowData.Dict["TPPS13"] = "";
                    if (operators.isTrue(Macros.Macro.MDX2Q2(dischargeRowData, operators, "SEPTI2D")))
                        dischargeRowData.Dict["QPPS13"] = "1";
                    if (operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "INFECID"))) dischargeRowData.Dict["TPPS13"] = "";
                    if (operators.isTrue(Macros.Macro.MDX2Q2(dischargeRowData, operators, "INFECID")))
                        dischargeRowData.Dict["QPPS13"] = "1";
                    // After this, the ORPROC day rule from PS12 applies again: a first ORPROC day
                    // of 10 or more clears TPPS13.
                    if (operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "MDC14PRINDX"))) dischargeRowData.Dict["TPPS13"] = "";
                    // %MPRDAY(ORPROC_DAY); 
                    dischargeRowData.Dict["MPRDAY"] = Macros.Macro.MPRDAY(dischargeRowData, operators, "ORPROC");
                    // if (MPRDAY >= 10) TPPS13=;
                    if (!string.IsNullOrEmpty(dischargeRowData.Dict["MPRDAY"]) && int.Parse(dischargeRowData.Dict["MPRDAY"]) >= 10)
                        dischargeRowData.Dict["TPPS13"] = "";
                    // if (TPPS13 = MISSING ) QPPS13=; 
                    if (operators.compare(dischargeRowData.Dict["TPPS13"], "missing", "eq"))
                        dischargeRowData.Dict["QPPS13"] = "";
                    
                    // HPPS13 is assigned only for rows still counted in PS13. Each flag starts
                    // empty from pvarlist and is set to "1" only on its own match.
                    if (operators.compare(dischargeRowData.Dict["TPPS13"], "missing", "ne"))
                    {
                        if (operators.isTrue(Macros.Macro.MDXAQ2(dischargeRowData, operators, "IMMUNHD"))) dischargeRowData.Dict["flag_IMMUNHD"] = "1";
                        if (operators.isTrue(Macros.Macro.MPR(dischargeRowData, operators, "TRANSPP"))) dischargeRowData.Dict["flag_TRANSPP"] = "1";
                        if (operators.isTrue(Macros.Macro.MDXAQ2(dischargeRowData, operators, "IMMUITD"))) dischargeRowData.Dict["flag_IMMUITD"] = "1";
                        if (operators.isTrue(Macros.Macro.MDXAQ2(dischargeRowData, operators, "HEPFA2D"))) dischargeRowData.Dict["flag_HEPFA2D"] = "1";
                        if (operators.isTrue(Macros.Macro.MDXAQ2(dischargeRowData, operators, "HEPFA3D"))) dischargeRowData.Dict["flag_HEPFA3D"] = "1";
                        // HPPS13 takes the first matching level from the top: HEPFA3D gives 3,
                        // IMMUNHD or TRANSPP gives 2, IMMUITD or HEPFA2D gives 1, and otherwise 0.
                        // A row with both HEPFA3D and TRANSPP gets 3.
                        if (operators.compare(dischargeRowData.Dict["flag_HEPFA3D"], "1", "eq")) dischargeRowData.Dict["HPPS13"] = "3";
                        else if (operators.compare(dischargeRowData.Dict["flag_IMMUNHD"], "1", "eq") ||
                                 operators.compare(dischargeRowData.Dict["flag_TRANSPP"], "1", "eq")) dischargeRowData.Dict["HPPS13"] = "2";
                        else if (operators.compare(dischargeRowData.Dict["flag_IMMUITD"], "1", "eq") ||
                                 operators.compare(dischargeRowData.Dict["flag_HEPFA2D"], "1", "eq")) dischargeRowData.Dict["HPPS13"] = "1";
                        else dischargeRowData.Dict["HPPS13"] = "0";
                    }
                }

                // PS14 applies to any row with an ABDOMIPOPEN or ABDOMIPOTHER procedure, with no
                // DRG gate.
                if (operators.isTrue(Macros.Macro.MPR(dischargeRowData, operators, "ABDOMIPOPEN")) ||
                    operators.isTrue(Macros.Macro.MPR(dischargeRowData, operators, "ABDOMIPOTHER")))
                {
                    // TPPS14 becomes "1" only when a RECLOIP procedure and an MDX ABWALLCD match
                    // both hold.
                    dischargeRowData.Dict["TPPS14"] = "0";
                    if (operators.isTrue(Macros.Macro.MPR(dischargeRowData, operators, "RECLOIP")) &&
                        operators.isTrue(Macros.Macro.MDX(dischargeRowData, operators, "ABWALLCD")))
                        dischargeRowData.Dict["TPPS14"] = "1";
                    // The three day holders are emptied before they are filled, so after this
                    // block an empty entry means the helper returned no day.
                    dischargeRowData.Dict["MPRDAYA"] = "";
                    dischargeRowData.Dict["MPRDAYA2"] = "";
                    dischargeRowData.Dict["MPRDAY_LAST_B"] = "";
                    // MPRDAY is a shared scratch entry. The first ABDOMIPOPEN day is copied into
                    // MPRDAYA, and the ABDOMIPOTHER day into MPRDAYA2, before the next call
                    // overwrites MPRDAY.
                    dischargeRowData.Dict["MPRDAY"] = Macros.Macro.MPRDAY(dischargeRowData, operators, "ABDOMIPOPEN");
                    dischargeRowData.Dict["MPRDAYA"] = dischargeRowData.Dict["MPRDAY"];
                    dischargeRowData.Dict["MPRDAY"] = Macros.Macro.MPRDAY(dischargeRowData, operators, "ABDOMIPOTHER");
                    dischargeRowData.Dict["MPRDAYA2"] = dischargeRowData.Dict["MPRDAY"];
                    // MPRDAY_LAST now holds the last RECLOIP day, replacing the FTR5PR value
                    // stored before PS4. The helper is called again on the next line for the
                    // missing test, and MPRDAY_LAST_B is set only when that result compares above
                    // missing.
                    dischargeRowData.Dict["MPRDAY_LAST"] = Macros.Macro.MPRDAY_LAST(dischargeRowData, operators, "RECLOIP");
                    if (operators.compare(Macros.Macro.MPRDAY_LAST(dischargeRowData, operators, "RECLOIP"), "missing", "gt"))
                        dischargeRowData.Dict["MPRDAY_LAST_B"] = dischargeRowData.Dict["MPRDAY_LAST"];
                    // PS14 runs with MPRDAYA, MPRDAYA2, MPRDAY_LAST and MPRDAY_LAST_B in place.
                    // The PS14 report exclusion later calls PS14 again and counts an empty return
                    // as an exclusion.
                    PS14(dischargeRowData, operators);
                    // ABWALLCD_cd marks an MDX2Q2 match. It and an MDX1 match both clear TPPS14,
                    // as do LOS below 2 and an MDC14PRINDX MDX1 match.
                    if (operators.isTrue(Macros.Macro.MDX2Q2(dischargeRowData, operators, "ABWALLCD"))) dischargeRowData.Dict["ABWALLCD_cd"] = "1";
                    if (operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "ABWALLCD")) ||
                        operators.compare(dischargeRowData.Dict["ABWALLCD_cd"], "1", "eq")) dischargeRowData.Dict["TPPS14"] = "";

                    if (operators.compare(dischargeRowData.Dict["LOS"], "2", "lt")) dischargeRowData.Dict["TPPS14"] = "";
                    if (operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "MDC14PRINDX"))) dischargeRowData.Dict["TPPS14"] = "";
                    
                    // flag_MDX_ABWALLCD records whether ABWALLCD matches on any diagnosis, as "1"
                    // or "0", for the stratum choice below.
                    if (operators.isTrue(Macros.Macro.MDX(dischargeRowData, operators, "ABWALLCD"))) dischargeRowData.Dict["flag_MDX_ABWALLCD"] = "1";
                    else dischargeRowData.Dict["flag_MDX_ABWALLCD"] = "0";

                    // The stratum choice copies TPPS14 into TPPS14_OPEN or TPPS14_NONOPEN, never
                    // both. Rows whose TPPS14 is empty leave both strata at their initial empty
                    // value.
                    if (operators.compare(dischargeRowData.Dict["TPPS14"], "missing", "ne"))
                    {
                        // When either day is missing or no ABWALLCD diagnosis is present, the
                        // procedure type alone decides, and an open procedure wins over an
                        // other-approach one.
                        if(operators.compare(dischargeRowData.Dict["MPRDAYA"], "missing", "eq") ||
                           operators.compare(dischargeRowData.Dict["MPRDAY_LAST"], "missing", "eq") ||
                           operators.compare(dischargeRowData.Dict["flag_MDX_ABWALLCD"], "0", "eq"))
                        {
                            // With both procedure types present and this branch taken, only
                            // TPPS14_OPEN receives the value, because of the else.
                            if(operators.isTrue(Macros.Macro.MPR(dischargeRowData, operators, "ABDOMIPOPEN"))) dischargeRowData.Dict["TPPS14_OPEN"] = dischargeRowData.Dict["TPPS14"];
                            else if(operators.isTrue(Macros.Macro.MPR(dischargeRowData, operators, "ABDOMIPOTHER"))) dischargeRowData.Dict["TPPS14_NONOPEN"] = dischargeRowData.Dict["TPPS14"];
                        }
                        else
                        {
                            // With both days and an ABWALLCD diagnosis present, the open stratum
                            // needs the first open day strictly before the last RECLOIP day;
                            // otherwise the row goes to non-open. && binds before ||, so the
                            // second test reads (open and day on or after) or any ABDOMIPOTHER
                            // procedure. Example: open day 2 with last RECLOIP day 5 gives OPEN;
                            // open day 6 with last day 5 gives NONOPEN.
                            if(operators.isTrue(Macros.Macro.MPR(dischargeRowData, operators, "ABDOMIPOPEN")) && operators.compare(dischargeRowData.Dict["MPRDAYA"], dischargeRowData.Dict["MPRDAY_LAST"], "lt")) dischargeRowData.Dict["TPPS14_OPEN"] = dischargeRowData.Dict["TPPS14"];
                            else if(operators.isTrue(Macros.Macro.MPR(dischargeRowData, operators, "ABDOMIPOPEN")) && operators.compare(dischargeRowData.Dict["MPRDAYA"], dischargeRowData.Dict["MPRDAY_LAST"], "ge") || operators.isTrue(Macros.Macro.MPR(dischargeRowData, operators, "ABDOMIPOTHER"))) dischargeRowData.Dict["TPPS14_NONOPEN"] = dischargeRowData.Dict["TPPS14"];
                        }
                    }
                }

                // PSI15_denom_numer stores the helper's result for ABDOMI15P. The gate below then
                // reads flag_PSI15_Denom, which this method never assigns itself, after this call
                // has run.
                dischargeRowData.Dict["PSI15_denom_numer"] = Macros.Macro.PSI15_DENOM_NUMER(dischargeRowData, operators, "ABDOMI15P");
                // PS15 needs either DRG flag and flag_PSI15_Denom equal to "1"; a row failing this
                // keeps TPPS15, QPPS15 and HPPS15 empty.
                if((operators.isTrue(dischargeRowData.Dict["MEDICDR"]) || operators.isTrue(dischargeRowData.Dict["SURGIDR"])) && operators.compare(dischargeRowData.Dict["flag_PSI15_Denom"], "1", "eq"))
                {
                    // After the site-specific numerator helper runs, only an MDC14PRINDX MDX1
                    // match can clear TPPS15 in this block. QPPS15 follows TPPS15 as in the other
                    // blocks, and PRCLASS_m is stored before the HPPS15 level is chosen.
                    dischargeRowData.Dict["TPPS15"] = "0";
                    dischargeRowData.Dict["QPPS15"] = "0";
                    
                    // %PSI15_SiteSpec_Numer; 
                    Macros.Macro.PSI15_SiteSpec_Numer(dischargeRowData, operators);

                    if (operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "MDC14PRINDX"))) dischargeRowData.Dict["TPPS15"] = "";
                    if (operators.compare(dischargeRowData.Dict["TPPS15"], "missing", "eq")) dischargeRowData.Dict["QPPS15"] = "";
                    
                    dischargeRowData.Dict["PRCLASS_m"] = Macros.Macro.PRCLASS_m(dischargeRowData, operators);
                    if (operators.compare(dischargeRowData.Dict["TPPS15"], "missing", "ne"))
                    {
                        // HPPS15 takes the first matching level from the PRCLS counts. PRCLS2 and
                        // PRCLS4 both 0 gives 1. PRCLS4 0 with PRCLS2 above 0 gives 2. PRCLS4 1
                        // gives 3, 4 or 5 depending on PRCLS1 and PRCLS3. PRCLS4 2 gives 6, and 3
                        // or more gives 7; anything else gives 9. Example: PRCLS1 2, PRCLS2 0,
                        // PRCLS3 0, PRCLS4 1 fails the first three tests and gets 4.
                        if (operators.compare(dischargeRowData.Dict["PRCLS2"], "0", "eq") && operators.compare(dischargeRowData.Dict["PRCLS4"], "0", "eq"))
                            dischargeRowData.Dict["HPPS15"] = "1";

                        else if (operators.compare(dischargeRowData.Dict["PRCLS4"], "0", "eq") && operators.compare(dischargeRowData.Dict["PRCLS2"], "0", "gt"))
                            dischargeRowData.Dict["HPPS15"] = "2";

                        else if (operators.compare(dischargeRowData.Dict["PRCLS1"], "0", "eq") && operators.compare(dischargeRowData.Dict["PRCLS3"], "0", "eq") && operators.compare(dischargeRowData.Dict["PRCLS4"], "1", "eq"))
                            dischargeRowData.Dict["HPPS15"] = "3";

                        else if (operators.compare(dischargeRowData.Dict["PRCLS3"], "0", "eq") && operators.compare(dischargeRowData.Dict["PRCLS4"], "1", "eq") && operators.compare(dischargeRowData.Dict["PRCLS1"], "0", "gt"))
                            dischargeRowData.Dict["HPPS15"] = "4";

                        else if (operators.compare(dischargeRowData.Dict["PRCLS4"], "1", "eq") && operators.compare(dischargeRowData.Dict["PRCLS3"], "0", "gt"))
                            dischargeRowData.Dict["HPPS15"] = "5";

                        else if (operators.compare(dischargeRowData.Dict["PRCLS4"], "2", "eq"))
                            dischargeRowData.Dict["HPPS15"] = "6";

                        else if (operators.compare(dischargeRowData.Dict["PRCLS4"], "3", "ge"))
                            dischargeRowData.Dict["HPPS15"] = "7";

                        else dischargeRowData.Dict["HPPS15"] = "9";
                    }
                }

                //if (MDX(DELOCMD) AND MPR(VAGDELP) AND MPR(INSTRIP)) TPPS18=0; 
                if (operators.isTrue(Macros.Macro.MDX(dischargeRowData, operators, "DELOCMD")) &&
                    operators.isTrue(Macros.Macro.MPR(dischargeRowData, operators, "VAGDELP")) &&
                    operators.isTrue(Macros.Macro.MPR(dischargeRowData, operators, "INSTRIP")))
                {
                    // TPPS18 needs a DELOCMD diagnosis with both VAGDELP and INSTRIP procedures,
                    // then becomes "1" on any OBTRAID match. Neither PS18 nor PS19 has a QPPS
                    // entry or a DRG gate.
                    dischargeRowData.Dict["TPPS18"] = "0";
                    if (operators.isTrue(Macros.Macro.MDX(dischargeRowData, operators, "OBTRAID"))) dischargeRowData.Dict["TPPS18"] = "1";
                }

                //if (MDX(DELOCMD) AND MPR(VAGDELP)) TPPS19=0;
                if (operators.isTrue(Macros.Macro.MDX(dischargeRowData, operators, "DELOCMD")) &&
                    operators.isTrue(Macros.Macro.MPR(dischargeRowData, operators, "VAGDELP")))
                {
                    // INSTRIP is not tested here, so a row meeting the TPPS18 condition also meets
                    // this one and gets a TPPS19 value too.
                    dischargeRowData.Dict["TPPS19"] = "0";
                    if (operators.isTrue(Macros.Macro.MDX(dischargeRowData, operators, "OBTRAID"))) dischargeRowData.Dict["TPPS19"] = "1";
                }

                // TRNSFER is "1" when ASOURCE is 2 or POINTOFORIGINUB04 is 4, and "0" otherwise,
                // including for empty values.
                if (operators.list(dischargeRowData.Dict["ASOURCE"], "2", "in") ||
                    operators.list(dischargeRowData.Dict["POINTOFORIGINUB04"], "4", "in")) dischargeRowData.Dict["TRNSFER"] = "1";
                else dischargeRowData.Dict["TRNSFER"] = "0";

                // This final pass clears each TPPS value whose QPPS partner is in the list ",1",
                // which the exclusion labels describe as missing or equal to 1. A QPPS left empty
                // because its block never ran therefore also clears its TPPS. PS02, PS04 and its
                // strata, PS14 and its strata, PS18 and PS19 have no QPPS partner and pass through
                // unchanged.
                if (operators.list(dischargeRowData.Dict["QPPS03"], ",1", "in")) dischargeRowData.Dict["TPPS03"] = "";
                if (operators.list(dischargeRowData.Dict["QPPS05"], ",1", "in")) dischargeRowData.Dict["TPPS05"] = "";
                if (operators.list(dischargeRowData.Dict["QPPS06"], ",1", "in")) dischargeRowData.Dict["TPPS06"] = "";
                if (operators.list(dischargeRowData.Dict["QPPS07"], ",1", "in")) dischargeRowData.Dict["TPPS07"] = "";
                if (operators.list(dischargeRowData.Dict["QPPS08"], ",1", "in")) dischargeRowData.Dict["TPPS08"] = "";
                // The PS08 components are cleared only after TPPS08 has had its QPPS08 check. A
                // TPPS08 cleared either by its block's exclusions or by QPPS08 takes both
                // components with it.
                if (operators.compare(dischargeRowData.Dict["TPPS08"], "missing", "eq"))
                {
                    dischargeRowData.Dict["TPPS08_HIP_FX"] = "";
                    dischargeRowData.Dict["TPPS08_OTHER_FX"] = "";
                }
                if (operators.list(dischargeRowData.Dict["QPPS09"], ",1", "in")) dischargeRowData.Dict["TPPS09"] = "";
                if (operators.list(dischargeRowData.Dict["QPPS10"], ",1", "in")) dischargeRowData.Dict["TPPS10"] = "";
                if (operators.list(dischargeRowData.Dict["QPPS11"], ",1", "in")) dischargeRowData.Dict["TPPS11"] = "";
                if (operators.list(dischargeRowData.Dict["QPPS12"], ",1", "in")) dischargeRowData.Dict["TPPS12"] = "";
                if (operators.list(dischargeRowData.Dict["QPPS13"], ",1", "in")) dischargeRowData.Dict["TPPS13"] = "";
                if (operators.list(dischargeRowData.Dict["QPPS15"], ",1", "in")) dischargeRowData.Dict["TPPS15"] = "";

                // These general exclusions are added for every curIndicator, before any
                // indicator-specific rule, so they always head the exclusion table. Each
                // recomputes its test from the row at this point.
                exclusions.Add(new exclusion("With missing gender (SEX=missing),",
                    operators.isTrue(Macros.Macro.missing(operators, dischargeRowData.Dict["SEX"])), "", null, null, null));
                exclusions.Add(new exclusion("AGE < 0", 
                    operators.compare(dischargeRowData.Dict["AGE"], "0", "lt"), "", null, null, null));
                exclusions.Add(new exclusion("AGE < 18 AND Primary Diagnosis is not in set MDC14PRINDX", 
                    operators.compare(dischargeRowData.Dict["AGE"], "18", "lt") &&
                    !operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "MDC14PRINDX")), GetDescription("MDC14PRINDX"), "",
                    "MDC14PRINDX"));
                exclusions.Add(new exclusion("Primary Diagnosis is not in set MDC15PRINDX",
                    operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "MDC15PRINDX")), GetDescription("MDC15PRINDX"), "", "MDC15PRINDX"));
                exclusions.Add(new exclusion("With missing Primary Diagnosis (DX1=missing),", 
                    operators.isTrue(Macros.Macro.missing(operators, dischargeRowData.Dict["DX1"])), "", null, null, null));
                exclusions.Add(new exclusion("With missing quarter (DQTR=missing),", 
                    operators.isTrue(Macros.Macro.missing(operators, dischargeRowData.Dict["DQTR"])), "", null, null, null));
                exclusions.Add(new exclusion("With missing year (YEAR=missing),",
                    operators.isTrue(Macros.Macro.missing(operators, dischargeRowData.Dict["YEAR"])), "", null, null, null));
                exclusions.Add(new exclusion("DRG = 999",
                    operators.compare(dischargeRowData.Dict["DRG"], "999", "eq"), "", null, null, null));
                // The control variable "&MDC_PROVIDED." is read through GetControlVar and
                // compared with "1", as in the skip check above.
                exclusions.Add(new exclusion("With missing MDC (MDC=missing) when the user indicates that MDC is provided",
                    operators.compare(operators.GetControlVar("&MDC_PROVIDED."), "1", "eq") &&
                    operators.isTrue(Macros.Macro.missing(operators, dischargeRowData.Dict["MDC"])), "", null, null, null));
                // Every indicator code handled below starts with "PS", so the three temp variables
                // are listed for all of them. Each pairs a boolean with the name of the set it was
                // derived from.
                if (curIndicator.StartsWith("PS"))
                {
                    tempVars.Add(new tempVar("has_medical_drg", operators.isTrue(dischargeRowData.Dict["MEDICDR"]),
                        "MEDIC2R"));
                    tempVars.Add(new tempVar("has_surgical_drg", operators.isTrue(dischargeRowData.Dict["SURGIDR"]),
                        "SURGI2R"));
                    // ORPROC is added as an empty entry only when the row lacks the key; an
                    // existing value is kept.
                    if (!dischargeRowData.Dict.ContainsKey("ORPROC"))
                    {
                        dischargeRowData.Dict.Add("ORPROC", "");
                    }

                    // has_or_proc calls the ORCNT helper again rather than reading the stored
                    // ORCNT, and int.Parse throws if the helper returns a string that is not an
                    // integer.
                    tempVars.Add(new tempVar("has_or_proc", (int.Parse(Macros.Macro.ORCNT(dischargeRowData, operators)) > 0),
                        "ORPROC"));
                } 

                // Exactly one of the indicator sections below runs, chosen by exact string
                // equality on curIndicator. An unknown code adds nothing beyond the general
                // exclusions and, for codes starting with "PS", the temp variables.
                if (curIndicator == "PS02")
                {
                    // The PS02 set exclusion mirrors the TPPS02 logic: a match on TRAUMID,
                    // IMMUNID, IMMUNIP or CANCEID excludes the case. Only the TRAUMID description
                    // is fetched for its comment.
                    exclusions.Add(new exclusion("Any Diagnosis above matches a Diagnosis in set TRAUMID OR Any Diagnosis above matches a Diagnosis in set IMMUNID OR Any Procedure above matches a Procedure in set IMMUNIP OR Any Diagnosis above matches a Diagnosis in set CANCEID",
                        (operators.isTrue(Macros.Macro.MDX(dischargeRowData, operators, "TRAUMID")) ||
                         operators.isTrue(Macros.Macro.MDX(dischargeRowData, operators, "IMMUNID")) ||
                         operators.isTrue(Macros.Macro.MPR(dischargeRowData, operators, "IMMUNIP"))) ||
                        operators.isTrue(Macros.Macro.MDX(dischargeRowData, operators, "CANCEID")), GetDescription("TRAUMID"), "", "TRAUMID,IMMUNID,IMMUNIP,CANCEID"));
                    // The DISP rule repeats the clearing that followed the set test in the TPPS02
                    // logic.
                    exclusions.Add(new exclusion("DISP <= missing OR DISP = 2", 
                        operators.compare(dischargeRowData.Dict["DISP"], "missing", "le") ||  
                        operators.compare(dischargeRowData.Dict["DISP"], "2", "eq"), GetDescription(""), "", ""));
                    // PS02 has a single inclusion, so the inclusion verdict in the report is
                    // positive exactly when LOWMODR is true.
                    inclusions.Add(new inclusion("LOWMODR > 0", 
                        operators.isTrue(dischargeRowData.Dict["LOWMODR"]), GetDescription(""), "", ""));

                    // The flag repeats the DISP 20 test that set TPPS02 to "1".
                    flags.Add(new flag("DISP in (20)",
                        operators.list(dischargeRowData.Dict["DISP"], "20", "in"), GetDescription("")));
                }

                // The report ORs all inclusion results, so for PS03 either inclusion being true
                // marks the case as included.
                if (curIndicator == "PS03")
                {
                    inclusions.Add(new inclusion("has_medical_drg=1 OR has_surgical_drg=1", operators.isTrue(dischargeRowData.Dict["MEDICDR"]) || operators.isTrue(dischargeRowData.Dict["SURGIDR"]), GetDescription(""), "", ""));
                    // PSI03SITESPEC is not in pvarlist. This exclusion holds only when that key
                    // exists and its value is empty; a row without the key is not excluded by it.
                    exclusions.Add(new exclusion(
                        "With a principal diagnosis code  for site-specific pressure ulcer stage 3 or 4 (or unstageable) or deep tissue injury at the same anatomic site (PI~EXD)",
                        dischargeRowData.Dict.ContainsKey("PSI03SITESPEC") && string.IsNullOrEmpty(dischargeRowData.Dict["PSI03SITESPEC"])
                         , "", "", "", null));
                    
                    exclusions.Add(new exclusion("Any Diagnosis above matches a Diagnosis in set BURNDX",
                        operators.isTrue(Macros.Macro.MDX(dischargeRowData, operators, "BURNDX")), GetDescription("BURNDX"), "", "BURNDX"));
                    exclusions.Add(new exclusion("Any Diagnosis above matches a Diagnosis in set EXFOLIATXD",
                        operators.isTrue(Macros.Macro.MDX(dischargeRowData, operators, "EXFOLIATXD")), GetDescription("EXFOLIATXD"), "", "EXFOLIATXD"));
                    exclusions.Add(new exclusion("Primary Diagnosis above matches a Diagnosis in set MDC14PRINDX",
                        operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "MDC14PRINDX")), GetDescription("MDC14PRINDX"), "", "MDC14PRINDX"));
                    exclusions.Add(new exclusion("LOS < 3", operators.compare(dischargeRowData.Dict["LOS"], "3", "lt"), GetDescription(""), "", ""));
                    exclusions.Add(new exclusion("QPPS03 is missing or equal to 1",
                        operators.list(dischargeRowData.Dict["QPPS03"], ",1", "in"), "", null, null, null));
                    
                    // This inclusion is true only for a PSI03SITESPEC value of exactly "1", and
                    // false when the key is absent.
                    inclusions.Add(new inclusion("Discharges, among cases meeting the inclusion and exclusion rules for the denominator, with any secondary diagnosis code not present on admission for stage 3 or 4 (or unstageable) pressure ulcer (PI~D), in the absence of a secondary diagnosis code present on admission for deep tissue injury or unstageable pressure injury (DTI~EXD) at the same anatomic site.", dischargeRowData.Dict.ContainsKey("PSI03SITESPEC") && dischargeRowData.Dict["PSI03SITESPEC"] == "1", "", "", null));
                }

                // PS04 lists one inclusion per stratum, each the shared gate plus that stratum's
                // own condition. Because the report ORs inclusions, meeting any one stratum marks
                // the case as included, matching the union used for TPPS04.
                if (curIndicator == "PS04")
                {
                    // ORDAY is recomputed with BLANK and parsed with TryParse. An empty or
                    // non-integer result fails the 0 to 2 range, so only ATYPE equal to the exact
                    // string "3" can then satisfy that part of the gate.
                    inclusions.Add(new inclusion(
                        "(has_surgical_drg=1 AND has_or_proc=1 AND (0 <= ORDAY <=2 or ATYPE in (3)) AND (17 < AGE < 90 OR (Primary Diagnosis above matches a Diagnosis in set MDC14PRINDX))) AND (Secondary Diagnosis codes above matches a Diagnosis in set FTR2DXB AND NOT (Primary Diagnosis matches a Diagnosis in set FTR2DXB OR Primary Diagnosis matches a Diagnosis in set OBEMBOL))",
                        operators.isTrue(dischargeRowData.Dict["SURGIDR"]) && operators.compare(dischargeRowData.Dict["ORCNT"], "0", "gt") &&
                        (int.TryParse(Macros.Macro.ORDAY(dischargeRowData, operators, "BLANK"), out var orday2) && 0 <= orday2 && orday2 <= 2 ||
                         dischargeRowData.Dict["ATYPE"] == "3") && ((operators.compare("17", dischargeRowData.Dict["AGE"], "lt") &&
                                                                     operators.compare(dischargeRowData.Dict["AGE"], "90", "lt")) ||
                                                                    operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "MDC14PRINDX"))) &&
                        operators.isTrue(Macros.Macro.MDX2(dischargeRowData, operators, "FTR2DXB")) &&
                        (!operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "FTR2DXB")) && !operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "OBEMBOL")))
                        , "", "", ""));
                    
                    inclusions.Add(new inclusion(
                        "(has_surgical_drg=1 AND has_or_proc=1 AND (0 <= ORDAY <=2 or ATYPE in (3)) AND (17 < AGE < 90 OR (Primary Diagnosis above matches a Diagnosis in set MDC14PRINDX))) AND (Secondary Diagnosis codes above matches a Diagnosis in set FTR3DX AND NOT (Primary Diagnosis matches a Diagnosis in set FTR3DX OR Primary Diagnosis matches a Diagnosis in set FTR3EXA OR Primary Diagnosis matches a Diagnosis in set FTR3EXB OR MDC in (4) OR Any Procedure codes above match a Procedure in set LUNGCIP))",
                        operators.isTrue(dischargeRowData.Dict["SURGIDR"]) && operators.compare(dischargeRowData.Dict["ORCNT"], "0", "gt") &&
                        (int.TryParse(Macros.Macro.ORDAY(dischargeRowData, operators, "BLANK"), out var orday3) && 0 <= orday3 && orday3 <= 2 ||
                         dischargeRowData.Dict["ATYPE"] == "3") && ((operators.compare("17", dischargeRowData.Dict["AGE"], "lt") &&
                                                                     operators.compare(dischargeRowData.Dict["AGE"], "90", "lt")) ||
                                                                    operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "MDC14PRINDX"))) &&
                        operators.isTrue(Macros.Macro.MDX2(dischargeRowData, operators, "FTR3DX")) &&
                        (!operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "FTR3DX")) && !operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "FTR3EXA"))
                         && !operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "FTR3EXB")) && !(dischargeRowData.Dict["MDC"] == "4")
                         && !operators.isTrue(Macros.Macro.MPR(dischargeRowData, operators, "LUNGCIP")))
                        , "", "", ""));
                    
                    inclusions.Add(new inclusion(
                        "(has_surgical_drg=1 AND has_or_proc=1 AND (0 <= ORDAY <=2 or ATYPE in (3)) AND (17 < AGE < 90 OR (Primary Diagnosis above matches a Diagnosis in set MDC14PRINDX))) AND (Secondary Diagnosis codes above matches a Diagnosis in set FTR4DX AND NOT (Primary Diagnosis matches a Diagnosis in set FTR4DX OR in set INFECID))",
                        operators.isTrue(dischargeRowData.Dict["SURGIDR"]) && operators.compare(dischargeRowData.Dict["ORCNT"], "0", "gt") &&
                        (int.TryParse(Macros.Macro.ORDAY(dischargeRowData, operators, "BLANK"), out var orday4) && 0 <= orday4 && orday4 <= 2 ||
                         dischargeRowData.Dict["ATYPE"] == "3") && ((operators.compare("17", dischargeRowData.Dict["AGE"], "lt") &&
                                                                     operators.compare(dischargeRowData.Dict["AGE"], "90", "lt")) ||
                                                                    operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "MDC14PRINDX"))) &&
                        operators.isTrue(Macros.Macro.MDX2(dischargeRowData, operators, "FTR4DX")) &&
                        (!operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "FTR4DX")) && !operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "INFECID")))
                        , "", "", ""));
                    
                    // Here CHK_FTR5PR counts only as the exact string "1", compared directly
                    // rather than through operators.isTrue.
                    inclusions.Add(new inclusion(
                        "(has_surgical_drg=1 AND has_or_proc=1 AND (0 <= ORDAY <=2 or ATYPE in (3)) AND (17 < AGE < 90 OR (Primary Diagnosis above matches a Diagnosis in set MDC14PRINDX))) AND ((Secondary Diagnosis codes above matches a Diagnosis in set FTR5DX OR CHK_FTR5PR = 1) AND NOT (Primary Diagnosis matches a Diagnosis in set FTR5DX OR Primary Diagnosis matches a Diagnosis in set FTR5EX OR Primary Diagnosis matches a Diagnosis in set HEMORID OR Primary Diagnosis matches a Diagnosis in set TRAUMID OR Primary Diagnosis matches a Diagnosis in set GASTRID OR (Secondary Diagnosis codes above matches a Diagnosis in set FTR6GV AND Primary Diagnosis matches a Diagnosis in set FTR6QD) OR MDC in (4,5)))",
                        operators.isTrue(dischargeRowData.Dict["SURGIDR"]) && operators.compare(dischargeRowData.Dict["ORCNT"], "0", "gt") &&
                        (int.TryParse(Macros.Macro.ORDAY(dischargeRowData, operators, "BLANK"), out var orday5) && 0 <= orday5 && orday5 <= 2 ||
                         dischargeRowData.Dict["ATYPE"] == "3") && ((operators.compare("17", dischargeRowData.Dict["AGE"], "lt") &&
                                                                     operators.compare(dischargeRowData.Dict["AGE"], "90", "lt")) ||
                                                                    operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "MDC14PRINDX"))) &&
                        (operators.isTrue(Macros.Macro.MDX2(dischargeRowData, operators, "FTR5DX")) ||
                         dischargeRowData.Dict["CHK_FTR5PR"] == "1") && (!operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "FTR5DX"))
                                                                         && !operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "FTR5EX"))
                                                                         && !operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "HEMORID"))
                                                                         && !operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "TRAUMID"))
                                                                         && !operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "GASTRID"))
                                                                         && !(operators.isTrue(Macros.Macro.MDX2(dischargeRowData, operators, "FTR6GV"))
                                                                              && operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "FTR6QD")))
                                                                         && !operators.list(dischargeRowData.Dict["MDC"], "4,5", "in"))
                        , "", "", ""));
                    
                    inclusions.Add(new inclusion(
                        "(has_surgical_drg=1 AND has_or_proc=1 AND (0 <= ORDAY <=2 or ATYPE in (3)) AND (17 < AGE < 90 OR (Primary Diagnosis above matches a Diagnosis in set MDC14PRINDX))) AND (Secondary Diagnosis codes above matches a Diagnosis in set FTR6DX AND NOT (Primary Diagnosis matches a Diagnosis in set FTR6DX OR Primary Diagnosis matches a Diagnosis in set FTR6EX OR Primary Diagnosis matches a Diagnosis in set TRAUMID OR Primary Diagnosis matches a Diagnosis in set ALCHLSM OR (Secondary Diagnosis codes above matches a Diagnosis in set FTR6GV AND Primary Diagnosis matches a Diagnosis in set FTR6QD) OR MDC in (6,7)))",
                        operators.isTrue(dischargeRowData.Dict["SURGIDR"]) && operators.compare(dischargeRowData.Dict["ORCNT"], "0", "gt") &&
                        (int.TryParse(Macros.Macro.ORDAY(dischargeRowData, operators, "BLANK"), out var orday6) && 0 <= orday6 && orday6 <= 2 ||
                         dischargeRowData.Dict["ATYPE"] == "3") && ((operators.compare("17", dischargeRowData.Dict["AGE"], "lt") &&
                                                                     operators.compare(dischargeRowData.Dict["AGE"], "90", "lt")) ||
                                                                    operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "MDC14PRINDX"))) &&
                        operators.isTrue(Macros.Macro.MDX2(dischargeRowData, operators, "FTR6DX")) &&
                        (!operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "FTR6DX")) && !operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "FTR6EX"))
                         && !operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "TRAUMID")) && !operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "ALCHLSM"))
                         && !(operators.isTrue(Macros.Macro.MDX2(dischargeRowData, operators, "FTR6GV"))
                              && operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "FTR6QD"))) && !operators.list(dischargeRowData.Dict["MDC"], "6,7", "in"))
                        , "", "", ""));
                    
                    // PS04 excludes on the same POINTOFORIGINUB04 F and DISP tests that cleared
                    // TPPS04, and flags DISP 20 as TPPS04 did.
                    exclusions.Add(new exclusion("POINTOFORIGINUB04 in (F) OR DISP <= missing OR DISP = 2", operators.list(dischargeRowData.Dict["POINTOFORIGINUB04"], "F", "in") || operators.compare(dischargeRowData.Dict["DISP"], "missing", "le") || operators.compare(dischargeRowData.Dict["DISP"], "2", "eq"), GetDescription(""), "", "", null));
                    flags.Add(new flag("DISP in (20)",
                        operators.list(dischargeRowData.Dict["DISP"], "20", "in"), GetDescription("")));
                }

                // Each stratum section adds an exclusion for every stratum ranked ahead of it in
                // the priority order SHOCK, SEPSIS, PNEUMONIA, GIHEMORRHAGE, DVT_PE. DVT_PE, last
                // in that order, lists all four others; SHOCK lists none.
                if (curIndicator == "PS04_DVT_PE")
                {
                    // The stratum inclusion holds only the shared gate and the MDX2 test; the
                    // stratum's MDX1 exclusions appear as separate rows so each shows its own
                    // result.
                    inclusions.Add(new inclusion(
                        "(has_surgical_drg=1 AND has_or_proc=1 AND (0 <= ORDAY <=2 or ATYPE in (3)) AND (17 < AGE < 90 OR (Primary Diagnosis above matches a Diagnosis in set MDC14PRINDX))) AND Secondary Diagnosis codes above matches a Diagnosis in set FTR2DXB",
                        operators.isTrue(dischargeRowData.Dict["SURGIDR"]) && operators.compare(dischargeRowData.Dict["ORCNT"], "0", "gt") &&
                        (int.TryParse(Macros.Macro.ORDAY(dischargeRowData, operators, "BLANK"), out var orday) && 0 <= orday && orday <= 2 || dischargeRowData.Dict["ATYPE"] == "3") &&
                        ((operators.compare("17", dischargeRowData.Dict["AGE"], "lt") && operators.compare(dischargeRowData.Dict["AGE"], "90", "lt")) ||
                         operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "MDC14PRINDX"))) &&
                        operators.isTrue(Macros.Macro.MDX2(dischargeRowData, operators, "FTR2DXB")), "", "FTR2DXB", ""));

                    exclusions.Add(new exclusion("Primary Diagnosis above matches a Diagnosis in set FTR2DXB",
                        operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "FTR2DXB")), GetDescription("FTR2DXB"), "", "FTR2DXB"));
                    exclusions.Add(new exclusion("Primary Diagnosis above matches a Diagnosis in set OBEMBOL",
                        operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "OBEMBOL")), GetDescription("OBEMBOL"), "", "OBEMBOL"));
                    exclusions.Add(new exclusion("POINTOFORIGINUB04 in (F) OR DISP <= missing OR DISP = 2",
                        operators.list(dischargeRowData.Dict["POINTOFORIGINUB04"], "F", "in") ||
                        operators.compare(dischargeRowData.Dict["DISP"], "missing", "le") ||
                        operators.compare(dischargeRowData.Dict["DISP"], "2", "eq"), GetDescription(""), "", "", null));
                    // After the priority step, a non-missing PNEUMONIA means DVT_PE was cleared,
                    // and this row shows why. With PNEUMONIA "0" and DVT_PE's own tests passing,
                    // the case is still reported as excluded from DVT_PE.
                    exclusions.Add(new exclusion("TPPS04_PNEUMONIA != missing",
                        operators.compare(dischargeRowData.Dict["TPPS04_PNEUMONIA"], "missing", "ne"), GetDescription(""), "", "", null));
                    exclusions.Add(new exclusion("TPPS04_SEPSIS != missing",
                        operators.compare(dischargeRowData.Dict["TPPS04_SEPSIS"], "missing", "ne"), GetDescription(""), "", "", null));
                    exclusions.Add(new exclusion("TPPS04_SHOCK != missing",
                        operators.compare(dischargeRowData.Dict["TPPS04_SHOCK"], "missing", "ne"), GetDescription(""), "", "", null));
                    exclusions.Add(new exclusion("TPPS04_GIHEMORRHAGE != missing",
                        operators.compare(dischargeRowData.Dict["TPPS04_GIHEMORRHAGE"], "missing", "ne"), GetDescription(""), "", "", null));
                    flags.Add(new flag("DISP in (20)",
                        operators.list(dischargeRowData.Dict["DISP"], "20", "in"), GetDescription("")));
                }

                // The pneumonia inclusion tests only the shared gate and FTR3DX; its FTR3EXB, MDC
                // 4 and LUNGCIP conditions appear below as separate exclusions.
                if (curIndicator == "PS04_PNEUMONIA")
                {
                    inclusions.Add(new inclusion(
                        "(has_surgical_drg=1 AND has_or_proc=1 AND (0 <= ORDAY <=2 or ATYPE in (3)) AND (17 < AGE < 90 OR (Primary Diagnosis above matches a Diagnosis in set MDC14PRINDX))) AND Secondary Diagnosis above matches a Diagnosis in set FTR3DX",
                        operators.isTrue(dischargeRowData.Dict["SURGIDR"]) && operators.compare(dischargeRowData.Dict["ORCNT"], "0", "gt") &&
                        (int.TryParse(Macros.Macro.ORDAY(dischargeRowData, operators, "BLANK"), out var orday) && 0 <= orday && orday <= 2 || dischargeRowData.Dict["ATYPE"] == "3") &&
                        ((operators.compare("17", dischargeRowData.Dict["AGE"], "lt") && operators.compare(dischargeRowData.Dict["AGE"], "90", "lt")) ||
                         operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "MDC14PRINDX"))) &&
                        operators.isTrue(Macros.Macro.MDX2(dischargeRowData, operators, "FTR3DX")), "", "FTR3DX", ""));
                    
                    exclusions.Add(new exclusion("Primary Diagnosis above matches a Diagnosis in set FTR3DX",
                        operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "FTR3DX")), GetDescription("FTR3DX"), "", "FTR3DX"));
                    exclusions.Add(new exclusion("Primary Diagnosis above matches a Diagnosis in set FTR3EXA",
                        operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "FTR3EXA")), GetDescription("FTR3EXA"), "", "FTR3EXA"));
                    exclusions.Add(new exclusion("Any Diagnosis above matches a Diagnosis in set FTR3EXB",
                        operators.isTrue(Macros.Macro.MDX(dischargeRowData, operators, "FTR3EXB")), GetDescription("FTR3EXB"), "", "FTR3EXB"));
                    exclusions.Add(new exclusion("MDC in (4)",
                        operators.list(dischargeRowData.Dict["MDC"], "4", "in"), GetDescription(""), "", ""));
                    exclusions.Add(new exclusion("Any Procedure above matches a Procedure in set LUNGCIP",
                        operators.isTrue(Macros.Macro.MPR(dischargeRowData, operators, "LUNGCIP")), GetDescription("LUNGCIP"), "", "LUNGCIP"));
                    exclusions.Add(new exclusion("POINTOFORIGINUB04 in (F) OR DISP <= missing OR DISP = 2",
                        operators.list(dischargeRowData.Dict["POINTOFORIGINUB04"], "F", "in") ||
                        operators.compare(dischargeRowData.Dict["DISP"], "missing", "le") ||
                        operators.compare(dischargeRowData.Dict["DISP"], "2", "eq"), GetDescription(""), "", "", null));
                    // SEPSIS and SHOCK are the two strata ranked ahead of PNEUMONIA, so they are
                    // the only stratum exclusions listed here.
                    exclusions.Add(new exclusion("TPPS04_SEPSIS != missing",
                        operators.compare(dischargeRowData.Dict["TPPS04_SEPSIS"], "missing", "ne"), GetDescription(""), "", "", null));
                    exclusions.Add(new exclusion("TPPS04_SHOCK != missing",
                        operators.compare(dischargeRowData.Dict["TPPS04_SHOCK"], "missing", "ne"), GetDescription(""), "", "", null));
                    flags.Add(new flag("DISP in (20)",
                        operators.list(dischargeRowData.Dict["DISP"], "20", "in"), GetDescription("")));
                }

                // The sepsis section excludes on FTR4DX and INFECID MDX1 matches and on a
                // non-missing SHOCK, the only stratum ranked ahead of it.
                if (curIndicator == "PS04_SEPSIS")
                {
                    inclusions.Add(new inclusion(
                        "(has_surgical_drg=1 AND has_or_proc=1 AND (0 <= ORDAY <=2 or ATYPE in (3)) AND (17 < AGE < 90 OR (Primary Diagnosis above matches a Diagnosis in set MDC14PRINDX))) AND Secondary Diagnosis above matches a Diagnosis in set FTR4DX",
                        operators.isTrue(dischargeRowData.Dict["SURGIDR"]) && operators.compare(dischargeRowData.Dict["ORCNT"], "0", "gt") &&
                        (int.TryParse(Macros.Macro.ORDAY(dischargeRowData, operators, "BLANK"), out var orday) && 0 <= orday && orday <= 2 || dischargeRowData.Dict["ATYPE"] == "3") &&
                        ((operators.compare("17", dischargeRowData.Dict["AGE"], "lt") && operators.compare(dischargeRowData.Dict["AGE"], "90", "lt")) ||
                         operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "MDC14PRINDX"))) &&
                        operators.isTrue(Macros.Macro.MDX2(dischargeRowData, operators, "FTR4DX")), "", "FTR4DX", ""));
                    
                    exclusions.Add(new exclusion("Primary Diagnosis above matches a Diagnosis in set FTR4DX",
                        operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "FTR4DX")), GetDescription("FTR4DX"), "", "FTR4DX"));
                    exclusions.Add(new exclusion("Primary Diagnosis above matches a Diagnosis in set INFECID",
                        operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "INFECID")), GetDescription("INFECID"), "", "INFECID"));
                    exclusions.Add(new exclusion("POINTOFORIGINUB04 in (F) OR DISP <= missing OR DISP = 2",
                        operators.list(dischargeRowData.Dict["POINTOFORIGINUB04"], "F", "in") ||
                        operators.compare(dischargeRowData.Dict["DISP"], "missing", "le") ||
                        operators.compare(dischargeRowData.Dict["DISP"], "2", "eq"), GetDescription(""), "", "", null));
                    exclusions.Add(new exclusion("TPPS04_SHOCK != missing",
                        operators.compare(dischargeRowData.Dict["TPPS04_SHOCK"], "missing", "ne"), GetDescription(""), "", "", null));
                    flags.Add(new flag("DISP in (20)",
                        operators.list(dischargeRowData.Dict["DISP"], "20", "in"), GetDescription("")));
                }

                // SHOCK is first in the priority order, so its section has no exclusion for other
                // strata. Its inclusion accepts CHK_FTR5PR equal to "1" in place of an MDX2 FTR5DX
                // match.
                if (curIndicator == "PS04_SHOCK")
                {
                    inclusions.Add(new inclusion(
                        "(has_surgical_drg=1 AND has_or_proc=1 AND (0 <= ORDAY <=2 or ATYPE in (3)) AND (17 < AGE < 90 OR (Primary Diagnosis above matches a Diagnosis in set MDC14PRINDX))) AND (Secondary Diagnosis above matches a Diagnosis in set FTR5DX OR CHK_FTR5PR > 0)",
                        operators.isTrue(dischargeRowData.Dict["SURGIDR"]) && operators.compare(dischargeRowData.Dict["ORCNT"], "0", "gt") &&
                        (int.TryParse(Macros.Macro.ORDAY(dischargeRowData, operators, "BLANK"), out var orday) && 0 <= orday && orday <= 2 || dischargeRowData.Dict["ATYPE"] == "3") &&
                        ((operators.compare("17", dischargeRowData.Dict["AGE"], "lt") && operators.compare(dischargeRowData.Dict["AGE"], "90", "lt")) ||
                         operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "MDC14PRINDX"))) &&
                        (operators.isTrue(Macros.Macro.MDX2(dischargeRowData, operators, "FTR5DX")) || dischargeRowData.Dict["CHK_FTR5PR"] == "1")
                        , "", "FTR5DX", ""));
                    
                    exclusions.Add(new exclusion("Primary Diagnosis above matches a Diagnosis in set FTR5DX",
                        operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "FTR5DX")), GetDescription("FTR5DX"), "", "FTR5DX"));
                    exclusions.Add(new exclusion("Primary Diagnosis above matches a Diagnosis in set TRAUMID",
                        operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "TRAUMID")), GetDescription("TRAUMID"), "", "TRAUMID"));
                    exclusions.Add(new exclusion("Primary Diagnosis above matches a Diagnosis in set HEMORID",
                        operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "HEMORID")), GetDescription("HEMORID"), "", "HEMORID"));
                    exclusions.Add(new exclusion("Primary Diagnosis above matches a Diagnosis in set GASTRID",
                        operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "GASTRID")), GetDescription("GASTRID"), "", "GASTRID"));
                    exclusions.Add(new exclusion("Primary Diagnosis above matches a Diagnosis in set FTR5EX",
                        operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "FTR5EX")), GetDescription("FTR5EX"), "", "FTR5EX"));
                    exclusions.Add(new exclusion("Secondary Diagnosis above matches a Diagnosis in set FTR6GV AND Primary Diagnosis above matches a Diagnosis in set FTR6QD",
                        operators.isTrue(Macros.Macro.MDX2(dischargeRowData, operators, "FTR6GV")) && operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "FTR6QD")),
                        GetDescription("FTR6GV"), "", "FTR6GV"));
                    exclusions.Add(new exclusion("MDC in (4,5)",
                        operators.list(dischargeRowData.Dict["MDC"], "4,5", "in"), GetDescription(""), "", ""));
                    exclusions.Add(new exclusion("POINTOFORIGINUB04 in (F) OR DISP <= missing OR DISP = 2",
                        operators.list(dischargeRowData.Dict["POINTOFORIGINUB04"], "F", "in") ||
                        operators.compare(dischargeRowData.Dict["DISP"], "missing", "le") ||
                        operators.compare(dischargeRowData.Dict["DISP"], "2", "eq"), GetDescription(""), "", "", null));
                    flags.Add(new flag("DISP in (20)", 
                        operators.list(dischargeRowData.Dict["DISP"], "20", "in"), GetDescription("")));
                }

                // The GI section excludes on FTR6DX, FTR6EX, TRAUMID and ALCHLSM MDX1 matches, on
                // the FTR6GV-with-FTR6QD pairing, on MDC 6 or 7, and on a non-missing SHOCK,
                // SEPSIS or PNEUMONIA.
                if (curIndicator == "PS04_GIHEMORRHAGE")
                {
                    inclusions.Add(new inclusion(
                        "(has_surgical_drg=1 AND has_or_proc=1 AND (0 <= ORDAY <=2 or ATYPE in (3)) AND (17 < AGE < 90 OR (Primary Diagnosis above matches a Diagnosis in set MDC14PRINDX))) AND Secondary Diagnosis above matches a Diagnosis in set FTR6DX",
                        operators.isTrue(dischargeRowData.Dict["SURGIDR"]) && operators.compare(dischargeRowData.Dict["ORCNT"], "0", "gt") &&
                        (int.TryParse(Macros.Macro.ORDAY(dischargeRowData, operators, "BLANK"), out var orday) && 0 <= orday && orday <= 2 || dischargeRowData.Dict["ATYPE"] == "3") &&
                        ((operators.compare("17", dischargeRowData.Dict["AGE"], "lt") && operators.compare(dischargeRowData.Dict["AGE"], "90", "lt")) ||
                         operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "MDC14PRINDX"))) &&
                        operators.isTrue(Macros.Macro.MDX2(dischargeRowData, operators, "FTR6DX")) , "", "FTR6DX", ""));
                    
                    exclusions.Add(new exclusion("Primary Diagnosis above matches a Diagnosis in set FTR6DX",
                        operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "FTR6DX")), GetDescription("FTR6DX"), "", "FTR6DX"));
                    exclusions.Add(new exclusion("Primary Diagnosis above matches a Diagnosis in set FTR6EX",
                        operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "FTR6EX")), GetDescription("FTR6EX"), "", "FTR6EX"));
                    exclusions.Add(new exclusion("Primary Diagnosis above matches a Diagnosis in set TRAUMID",
                        operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "TRAUMID")), GetDescription("TRAUMID"), "", "TRAUMID"));
                    exclusions.Add(new exclusion("Primary Diagnosis above matches a Diagnosis in set ALCHLSM",
                        operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "ALCHLSM")), GetDescription("ALCHLSM"), "", "ALCHLSM"));
                    exclusions.Add(new exclusion("Secondary Diagnosis above matches a Diagnosis in set FTR6GV AND Primary Diagnosis above matches a Diagnosis in set FTR6QD",
                        operators.isTrue(Macros.Macro.MDX2(dischargeRowData, operators, "FTR6GV")) && operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "FTR6QD")),
                        GetDescription("FTR6GV"), "", "FTR6GV"));
                    exclusions.Add(new exclusion("MDC in (6,7)",
                        operators.list(dischargeRowData.Dict["MDC"], "6,7", "in"), GetDescription(""), "", ""));
                    exclusions.Add(new exclusion("POINTOFORIGINUB04 in (F) OR DISP <= missing OR DISP = 2",
                        operators.list(dischargeRowData.Dict["POINTOFORIGINUB04"], "F", "in") ||
                        operators.compare(dischargeRowData.Dict["DISP"], "missing", "le") ||
                        operators.compare(dischargeRowData.Dict["DISP"], "2", "eq"), GetDescription(""), "", "", null));
                    exclusions.Add(new exclusion("TPPS04_PNEUMONIA != missing",
                        operators.compare(dischargeRowData.Dict["TPPS04_PNEUMONIA"], "missing", "ne"), GetDescription(""), "", "", null));
                    exclusions.Add(new exclusion("TPPS04_SEPSIS != missing",
                        operators.compare(dischargeRowData.Dict["TPPS04_SEPSIS"], "missing", "ne"), GetDescription(""), "", "", null));
                    exclusions.Add(new exclusion("TPPS04_SHOCK != missing",
                        operators.compare(dischargeRowData.Dict["TPPS04_SHOCK"], "missing", "ne"), GetDescription(""), "", "", null));
                    flags.Add(new flag("DISP in (20)", 
                        operators.list(dischargeRowData.Dict["DISP"], "20", "in"), GetDescription("")));
                }

                // The PS05 rules restate the FOREIID tests from its logic block. The flag uses
                // MDX2, the same test that set TPPS05 to "1".
                if (curIndicator == "PS05")
                {
                    inclusions.Add(new inclusion("has_medical_drg=1 OR has_surgical_drg=1", 
                        operators.isTrue(dischargeRowData.Dict["MEDICDR"]) || operators.isTrue(dischargeRowData.Dict["SURGIDR"]), GetDescription(""), "", ""));

                    exclusions.Add(new exclusion("Secondary Diagnosis above matches a Diagnosis in set FOREIID", 
                        operators.isTrue(Macros.Macro.MDX2Q1(dischargeRowData, operators, "FOREIID")), 
                        GetDescription("FOREIID"), "", "FOREIID"));
                    exclusions.Add(new exclusion("Primary Diagnosis above matches a Diagnosis in set FOREIID", 
                        operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "FOREIID")), 
                        GetDescription("FOREIID"), "", "FOREIID"));
                    exclusions.Add(new exclusion("Secondary Diagnosis that is POA in set FOREIID", 
                        operators.isTrue(Macros.Macro.MDX2Q2(dischargeRowData, operators, "FOREIID")), 
                        GetDescription("FOREIID"), "", "FOREIID"));
                    // This row shows the QPPS05 value left after the logic block, the same value
                    // the final QPPS pass used to clear TPPS05.
                    exclusions.Add(new exclusion("QPPS05 is missing or equal to 1", 
                        operators.list(dischargeRowData.Dict["QPPS05"], ",1", "in"), "", null, null, null));
                    flags.Add(new flag("Secondary Diagnosis above matches a Diagnosis in set FOREIID", 
                        operators.isTrue(Macros.Macro.MDX2(dischargeRowData, operators, "FOREIID")), 
                        GetDescription("FOREIID"), "FOREIID"));
                }

                // PS06 reports the IATPTXD exclusions and the IATROID flag as separate rows,
                // following the split between clearing and numerator sets in its logic block.
                if (curIndicator == "PS06")
                {
                    inclusions.Add(new inclusion("has_medical_drg=1 OR has_surgical_drg=1", 
                        operators.isTrue(dischargeRowData.Dict["MEDICDR"]) || operators.isTrue(dischargeRowData.Dict["SURGIDR"]), GetDescription(""), "", ""));
                    exclusions.Add(new exclusion("Primary Diagnosis above matches a Diagnosis in set IATPTXD", 
                        operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "IATPTXD")), 
                        GetDescription("IATPTXD"), "", "IATPTXD"));
                    exclusions.Add(new exclusion("Secondary Diagnosis that is POA in set IATPTXD", 
                        operators.isTrue(Macros.Macro.MDX2Q2(dischargeRowData, operators, "IATPTXD")), 
                        GetDescription("IATPTXD"), "", "IATPTXD"));
                    // The three set tests are combined into one row, whose comment uses only the
                    // CTRAUMD description while its tag lists all three names.
                    exclusions.Add(new exclusion("Any Diagnosis above matches a Diagnosis in set CTRAUMD OR Any Diagnosis above matches a Diagnosis in set PLEURAD OR Primary Diagnosis above matches a Diagnosis in set MDC14PRINDX", 
                        operators.isTrue(Macros.Macro.MDX(dischargeRowData, operators, "CTRAUMD")) ||
                        operators.isTrue(Macros.Macro.MDX(dischargeRowData, operators, "PLEURAD")) ||
                        operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "MDC14PRINDX")), 
                        GetDescription("CTRAUMD"), "", "CTRAUMD,PLEURAD,MDC14PRINDX", null));
                    exclusions.Add(new exclusion("Any Procedure above matches a Procedure in set THORAIP OR Any Procedure above matches a Procedure in set CARDSIP", 
                        operators.isTrue(Macros.Macro.MPR(dischargeRowData, operators, "THORAIP")) ||
                        operators.isTrue(Macros.Macro.MPR(dischargeRowData, operators, "CARDSIP")), GetDescription("THORAIP"), "", "THORAIP,CARDSIP"));
                    exclusions.Add(new exclusion("QPPS06 is missing or equal to 1", 
                        operators.list(dischargeRowData.Dict["QPPS06"], ",1", "in"), "", null, null, null));
                    flags.Add(new flag("Secondary Diagnosis above matches a Diagnosis in set IATROID", 
                        operators.isTrue(Macros.Macro.MDX2(dischargeRowData, operators, "IATROID")), GetDescription("IATROID"), "IATROID"));
                }

                // PS07 reports the same conditions its logic block used, including LOS < 2, so LOS
                // 1 shows this exclusion as true.
                if (curIndicator == "PS07")
                {
                    inclusions.Add(new inclusion("has_medical_drg=1 OR has_surgical_drg=1", operators.isTrue(dischargeRowData.Dict["MEDICDR"]) || operators.isTrue(dischargeRowData.Dict["SURGIDR"]), GetDescription(""), "", ""));
                    exclusions.Add(new exclusion("Primary Diagnosis above matches a Diagnosis in set IDTMC3D", 
                        operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "IDTMC3D")), GetDescription("IDTMC3D"), "", "IDTMC3D"));
                    exclusions.Add(new exclusion("Secondary Diagnosis that is POA in set IDTMC3D", 
                        operators.isTrue(Macros.Macro.MDX2Q2(dischargeRowData, operators, "IDTMC3D")), GetDescription("IDTMC3D"), "", "IDTMC3D"));
                    exclusions.Add(new exclusion("Any Diagnosis above matches a Diagnosis in set IMMUNID OR Any Procedure above matches a Procedure in set IMMUNIP OR Any Diagnosis above matches a Diagnosis in set CANCEID", 
                        operators.isTrue(Macros.Macro.MDX(dischargeRowData, operators, "IMMUNID")) ||
                        operators.isTrue(Macros.Macro.MPR(dischargeRowData, operators, "IMMUNIP")) ||
                        operators.isTrue(Macros.Macro.MDX(dischargeRowData, operators, "CANCEID")), GetDescription("IMMUNID"), "", "IMMUNID,IMMUNIP,CANCEID"));
                    exclusions.Add(new exclusion("LOS < 2", 
                        operators.compare(dischargeRowData.Dict["LOS"], "2", "lt"), GetDescription(""), "", ""));
                    exclusions.Add(new exclusion("QPPS07 is missing or equal to 1", 
                        operators.list(dischargeRowData.Dict["QPPS07"], ",1", "in"), "", null, null, null));
                    flags.Add(new flag("Secondary Diagnosis above matches a Diagnosis in set IDTMC3D", 
                        operators.isTrue(Macros.Macro.MDX2(dischargeRowData, operators, "IDTMC3D")), GetDescription("IDTMC3D"), "IDTMC3D"));
                }

                // PS08 reports the total indicator. Its components have their own sections, which
                // exclude on TPPS08 being empty rather than repeating these rules.
                if (curIndicator == "PS08")
                {
                    inclusions.Add(new inclusion("has_surgical_drg=1 OR has_medical_drg=1", operators.isTrue(dischargeRowData.Dict["SURGIDR"]) || operators.isTrue(dischargeRowData.Dict["MEDICDR"]), GetDescription(""), "", ""));
                    exclusions.Add(new exclusion("Primary Diagnosis above matches a Diagnosis in set FXID", 
                        operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "FXID")), GetDescription("FXID"), "", "FXID"));
                    exclusions.Add(new exclusion("Secondary Diagnosis that is POA in set FXID", 
                        operators.isTrue(Macros.Macro.MDX2Q2(dischargeRowData, operators, "FXID")), GetDescription("FXID"), "", "FXID"));
                    exclusions.Add(new exclusion("Any Diagnosis above matches a Diagnosis in set PROSFXID", 
                        operators.isTrue(Macros.Macro.MDX(dischargeRowData, operators, "PROSFXID")), GetDescription("PROSFXID"), "", "PROSFXID"));
                    exclusions.Add(new exclusion("Primary Diagnosis above matches a Diagnosis in set MDC14PRINDX", 
                        operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "MDC14PRINDX")), GetDescription("MDC14PRINDX"), "", "MDC14PRINDX"));
                    exclusions.Add(new exclusion("QPPS08 is missing or equal to 1", 
                        operators.list(dischargeRowData.Dict["QPPS08"], ",1", "in"), "", null, null, null));
                    flags.Add(new flag("Secondary Diagnosis above matches a Diagnosis in set FXID", 
                        operators.isTrue(Macros.Macro.MDX2(dischargeRowData, operators, "FXID")), GetDescription("FXID"), "FXID"));
                }

                // The component sections exclude on TPPS08 being exactly empty, which by this
                // point includes rows cleared in the QPPS08 pass. HIP_FX flags FXID with HIPFXID,
                // and OTHER_FX flags FXID without HIPFXID, as in the split in the logic block.
                if (curIndicator == "PS08_HIP_FX")
                {
                    inclusions.Add(new inclusion("has_surgical_drg=1 OR has_medical_drg=1", operators.isTrue(dischargeRowData.Dict["SURGIDR"]) || operators.isTrue(dischargeRowData.Dict["MEDICDR"]), GetDescription(""), "", ""));
                    exclusions.Add(new exclusion("TPPS08 is excluded", 
                        dischargeRowData.Dict["TPPS08"] == "", "", null, null, null));
                    flags.Add(new flag("Secondary Diagnosis above matches a Diagnosis in set FXID AND Secondary Diagnosis above matches a Diagnosis in set HIPFXID", 
                        operators.isTrue(Macros.Macro.MDX2(dischargeRowData, operators, "FXID")) && operators.isTrue(Macros.Macro.MDX2(dischargeRowData, operators, "HIPFXID")), GetDescription("HIPFXID"), "FXID,HIPFXID"));
                }

                if (curIndicator == "PS08_OTHER_FX")
                {
                    inclusions.Add(new inclusion("has_surgical_drg=1 OR has_medical_drg=1", operators.isTrue(dischargeRowData.Dict["SURGIDR"]) || operators.isTrue(dischargeRowData.Dict["MEDICDR"]), GetDescription(""), "", ""));
                    exclusions.Add(new exclusion("TPPS08 is excluded", 
                        dischargeRowData.Dict["TPPS08"] == "", "", null, null, null));
                    flags.Add(new flag("Secondary Diagnosis above matches a Diagnosis in set FXID AND All Secondary Diagnosis above do not match a Diagnosis in set HIPFXID", operators.isTrue(Macros.Macro.MDX2(dischargeRowData, operators, "FXID")) && !operators.isTrue(Macros.Macro.MDX2(dischargeRowData, operators, "HIPFXID")), GetDescription("HIPFXID"), "FXID,HIPFXID"));
                }

                // PS09 includes on the surgical gate alone, the same gate as its logic block.
                if (curIndicator == "PS09")
                {
                    inclusions.Add(new inclusion("has_surgical_drg=1 AND has_or_proc=1", operators.isTrue(dischargeRowData.Dict["SURGIDR"]) && operators.compare(dischargeRowData.Dict["ORCNT"], "0", "gt"), GetDescription(""), "", ""));
                    exclusions.Add(new exclusion("Primary Diagnosis above matches a Diagnosis in set POHMRI2D", 
                        operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "POHMRI2D")), GetDescription("POHMRI2D"), "", "POHMRI2D"));
                    exclusions.Add(new exclusion("Secondary Diagnosis that is POA in set POHMRI2D", 
                        operators.isTrue(Macros.Macro.MDX2Q2(dischargeRowData, operators, "POHMRI2D")), GetDescription("POHMRI2D"), "", "POHMRI2D"));
                    // ORCNT equal to the HEMOTH2P count is how the report expresses that the only
                    // operating-room procedure is in HEMOTH2P.
                    exclusions.Add(new exclusion("Where the only operating room procedure above is in set HEMOTH2P", 
                        operators.compare(dischargeRowData.Dict["ORCNT"], Macros.Macro.MPRCNT(dischargeRowData, operators, "HEMOTH2P"), "eq"), GetDescription("HEMOTH2P"), "", "HEMOTH2P"));
                    exclusions.Add(new exclusion("Primary Diagnosis above matches a Diagnosis in set MDC14PRINDX", 
                        operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "MDC14PRINDX")), GetDescription("MDC14PRINDX"), "", "MDC14PRINDX"));
                    exclusions.Add(new exclusion("Any Diagnosis above matches a Diagnosis in set COAGDID", 
                        operators.isTrue(Macros.Macro.MDX(dischargeRowData, operators, "COAGDID")), GetDescription("COAGDID"), "", "COAGDID"));
                    exclusions.Add(new exclusion("Primary Diagnosis above matches a Diagnosis in set MEDBLEEDD", 
                        operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "MEDBLEEDD")), GetDescription("MEDBLEEDD"), "", "MEDBLEEDD"));
                    exclusions.Add(new exclusion("Secondary Diagnosis that is POA in set MEDBLEEDD", 
                        operators.isTrue(Macros.Macro.MDX2Q2(dischargeRowData, operators, "MEDBLEEDD")), GetDescription("MEDBLEEDD"), "", "MEDBLEEDD"));
                    // This exclusion reads the two days stored by the PS09 logic block. When that
                    // block did not run, both are still empty and the test is false.
                    exclusions.Add(new exclusion("Administration of thrombolytic(THROMBOLYTICP) ccurs before or on the same day as the first procedure for treatment of hemorrhage or hematoma(HEMOTH2P)", (!string.IsNullOrEmpty(dischargeRowData.Dict["PS9_MPRDAY_THROMBOLYTICP"])) && !string.IsNullOrEmpty(dischargeRowData.Dict["PS9_MPRDAY_HEMOTH2P"]) &&
                        int.Parse(dischargeRowData.Dict["PS9_MPRDAY_THROMBOLYTICP"]) <=
                        int.Parse(dischargeRowData.Dict["PS9_MPRDAY_HEMOTH2P"]), GetDescription(""), "", "", null));
                    exclusions.Add(new exclusion("QPPS09 is missing or equal to 1", 
                        operators.list(dischargeRowData.Dict["QPPS09"], ",1", "in"), "", null, null, null));
                    flags.Add(new flag("Secondary Diagnosis above matches a Diagnosis in set POHMRI2D AND Any Procedure above matches a Procedure in set HEMOTH2P", 
                        operators.isTrue(Macros.Macro.MDX2(dischargeRowData, operators, "POHMRI2D")) && operators.isTrue(Macros.Macro.MPR(dischargeRowData, operators, "HEMOTH2P")), GetDescription("POHMRI2D"), "POHMRI2D,HEMOTH2P"));
                }

                // PS10 includes on SURGIDR, ORCNT above 0 and ATYPE 3, matching the gate of its
                // logic block.
                if (curIndicator == "PS10")
                {
                    inclusions.Add(new inclusion("has_surgical_drg=1 AND has_or_proc=1 AND ATYPE in (3)", operators.isTrue(dischargeRowData.Dict["SURGIDR"]) && operators.compare(dischargeRowData.Dict["ORCNT"], "0", "gt") && operators.list(dischargeRowData.Dict["ATYPE"], "3", "in"), GetDescription(""), "", ""));
                    exclusions.Add(new exclusion("Primary Diagnosis above matches a Diagnosis in set PHYSIDB OR Primary Diagnosis above matches a Diagnosis in set URINARYOBSID", 
                        operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "PHYSIDB")) ||
                        operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "URINARYOBSID")), GetDescription("PHYSIDB"), "", "PHYSIDB,URINARYOBSID,PHYSIDB", null));
                    exclusions.Add(new exclusion("Secondary Diagnosis that is POA in set PHYSIDB", 
                        operators.isTrue(Macros.Macro.MDX2Q2(dischargeRowData, operators, "PHYSIDB")), GetDescription("PHYSIDB"), "", "PHYSIDB"));
                    exclusions.Add(new exclusion("Primary Diagnosis above matches a Diagnosis in set CARDIID OR Primary Diagnosis above matches a Diagnosis in set CARDRID OR Primary Diagnosis above matches a Diagnosis in set SHOCKID OR Primary Diagnosis above matches a Diagnosis in set CRENLFD", 
                        operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "CARDIID")) ||
                        operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "CARDRID")) || 
                        operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "SHOCKID")) ||
                        operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "CRENLFD")), GetDescription("CARDIID"), "", "CARDIID,CARDRID,SHOCKID,CRENLFD", null));
                    // Both dialysis day rules need &PRDAY. to be "1" and both days to parse as
                    // integers. A dialysis day on or before ORDAY excludes: ORDAY 2 with DIALYIP
                    // day 2 does, and day 3 does not. The second rule does the same for DIALY2P
                    // under the same label text.
                    exclusions.Add(new exclusion("Any Procedure above matches a Procedure in set DIALYIP that occurs before or on the same day as the first operating room procedure", operators.GetControlVar("&PRDAY.") == "1" && int.TryParse(Macros.Macro.ORDAY(dischargeRowData, operators, "BLANK"), out var orday) && int.TryParse(Macros.Macro.MPRDAY(dischargeRowData, operators, "DIALYIP"), out var mprday) && mprday <= orday, GetDescription("DIALYIP"), "", "DIALYIP"));
                    exclusions.Add(new exclusion("Any Procedure above matches a Procedure in set DIALYIP that occurs before or on the same day as the first operating room procedure", operators.GetControlVar("&PRDAY.") == "1" && int.TryParse(Macros.Macro.ORDAY(dischargeRowData, operators, "BLANK"), out var orday2) && int.TryParse(Macros.Macro.MPRDAY(dischargeRowData, operators, "DIALY2P"), out var mprday2) && mprday2 <= orday2, GetDescription("DIALY2P"), "", "DIALY2P"));
                    // This exclusion reads the _cd markers that the PS10 logic block set; they
                    // stay empty when that block's gate failed.
                    exclusions.Add(new exclusion("CARDIID_cd > 0 OR CARDRID_cd > 0 OR SHOCKID_cd > 0 OR CRENLFD_cd > 0", 
                        operators.isTrue(dischargeRowData.Dict["CARDIID_cd"]) || operators.isTrue(dischargeRowData.Dict["CARDRID_cd"]) || operators.isTrue(dischargeRowData.Dict["SHOCKID_cd"]) || operators.isTrue(dischargeRowData.Dict["CRENLFD_cd"]), GetDescription(""), "", "", null));
                    exclusions.Add(new exclusion("Any Diagnosis above matches a Diagnosis in set SOLKIDD AND Any Procedure above matches a Procedure in set PNEPHREP", 
                        operators.isTrue(Macros.Macro.MDXAQ2(dischargeRowData, operators, "SOLKIDD")) && operators.isTrue(Macros.Macro.MPR(dischargeRowData, operators, "PNEPHREP")), GetDescription("SOLKIDD"), "", "SOLKIDD"));
                    exclusions.Add(new exclusion("Primary Diagnosis above matches a Diagnosis in set MDC14PRINDX", 
                        operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "MDC14PRINDX")), GetDescription("MDC14PRINDX"), "", "MDC14PRINDX"));
                    exclusions.Add(new exclusion("QPPS10 is missing or equal to 1", 
                        operators.list(dischargeRowData.Dict["QPPS10"], ",1", "in"), "", null, null, null));
                    flags.Add(new flag("Secondary Diagnosis above matches a Diagnosis in set PHYSIDB AND Any Procedure above matches a Procedure in set DIALYIP", 
                        operators.isTrue(Macros.Macro.MDX2(dischargeRowData, operators, "PHYSIDB")) && operators.isTrue(Macros.Macro.MPR(dischargeRowData, operators, "DIALYIP")), GetDescription("PHYSIDB"), "PHYSIDB,DIALYIP"));
                }

                // PS11 includes on the same three-part gate as PS10.
                if (curIndicator == "PS11")
                {
                    inclusions.Add(new inclusion("has_surgical_drg=1 AND has_or_proc=1 AND ATYPE in (3)", operators.isTrue(dischargeRowData.Dict["SURGIDR"]) && operators.compare(dischargeRowData.Dict["ORCNT"], "0", "gt") && operators.list(dischargeRowData.Dict["ATYPE"], "3", "in"), GetDescription(""), "", ""));
                    exclusions.Add(new exclusion("Primary Diagnosis above matches a Diagnosis in set ACURF3D", 
                        operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "ACURF3D")), GetDescription("ACURF3D"), "", "ACURF3D"));
                    exclusions.Add(new exclusion("Secondary Diagnosis that is POA in set ACURF3D", 
                        operators.isTrue(Macros.Macro.MDX2Q2(dischargeRowData, operators, "ACURF3D")), GetDescription("ACURF3D"), "", "ACURF3D"));
                    exclusions.Add(new exclusion("Where the only operating room procedure above is in set TRACHIP", 
                        operators.compare(dischargeRowData.Dict["ORCNT"], Macros.Macro.MPRCNT(dischargeRowData, operators, "TRACHIP"), "eq"), GetDescription("TRACHIP"), "", "TRACHIP"));
                    // The TRACHIP day rule excludes only when the TRACHIP day is strictly before
                    // ORDAY, both computed for TRACHIP: ORDAY 3 with TRACHIP day 2 excludes, and
                    // day 3 does not.
                    exclusions.Add(new exclusion("Any Procedure above matches a Procedure in set TRACHIP that occurs before the first or procedure", operators.GetControlVar("&PRDAY.") == "1" && int.TryParse(Macros.Macro.ORDAY(dischargeRowData, operators, "TRACHIP"), out var orday) && int.TryParse(Macros.Macro.MPRDAY(dischargeRowData, operators, "TRACHIP"), out var mprday) && mprday < orday, GetDescription("TRACHIP"), "", "TRACHIP"));
                    exclusions.Add(new exclusion("Any Diagnosis above matches a Diagnosis in set MALHYPD", 
                        operators.isTrue(Macros.Macro.MDX(dischargeRowData, operators, "MALHYPD")), GetDescription("MALHYPD"), "", "MALHYPD"));
                    exclusions.Add(new exclusion("Any Diagnosis above that is POA in set NEUROMD", 
                        operators.isTrue(Macros.Macro.MDXAQ2(dischargeRowData, operators, "NEUROMD")), GetDescription("NEUROMD"), "", "NEUROMD"));
                    exclusions.Add(new exclusion("Any Diagnosis above that is POA  in set TRACHID", 
                        operators.isTrue(Macros.Macro.MDXAQ2(dischargeRowData, operators, "TRACHID")), GetDescription("TRACHID"), "", "TRACHID"));
                    exclusions.Add(new exclusion("Any Procedure above matches a Procedure in set NUCRANP", 
                        operators.isTrue(Macros.Macro.MPR(dischargeRowData, operators, "NUCRANP")), GetDescription("NUCRANP"), "", "NUCRANP"));
                    exclusions.Add(new exclusion("Any Procedure above matches a Procedure in set PRESOPP", 
                        operators.isTrue(Macros.Macro.MPR(dischargeRowData, operators, "PRESOPP")), GetDescription("PRESOPP"), "", "PRESOPP"));
                    exclusions.Add(new exclusion("Any Procedure above matches a Procedure in set LUNGCIP", 
                        operators.isTrue(Macros.Macro.MPR(dischargeRowData, operators, "LUNGCIP")), GetDescription("LUNGCIP"), "", "LUNGCIP"));
                    exclusions.Add(new exclusion("Any Diagnosis above that is POA in set DGNEUID", 
                        operators.isTrue(Macros.Macro.MDXAQ2(dischargeRowData, operators, "DGNEUID")), GetDescription("DGNEUID"), "", "DGNEUID"));
                    exclusions.Add(new exclusion("Any Procedure above matches a Procedure in set LUNGTRANSP", 
                        operators.isTrue(Macros.Macro.MPR(dischargeRowData, operators, "LUNGTRANSP")), GetDescription("LUNGTRANSP"), "", "LUNGTRANSP"));
                    exclusions.Add(new exclusion("MDC = 4 OR Primary Diagnosis above matches a Diagnosis in set MDC14PRINDX", 
                        operators.compare(dischargeRowData.Dict["MDC"], "4", "eq") || operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "MDC14PRINDX")),
                        GetDescription("MDC"), "", "MDC"));
                    exclusions.Add(new exclusion("QPPS11 is missing or equal to 1", 
                        operators.list(dischargeRowData.Dict["QPPS11"], ",1", "in"), "", null, null, null));
                    flags.Add(new flag("Secondary Diagnosis above matches a Diagnosis in set ACURF2D", 
                        operators.isTrue(Macros.Macro.MDX2(dischargeRowData, operators, "ACURF2D")), GetDescription("ACURF2D"), "ACURF2D"));
                    // These flags use the BLANK ORDAY and succeed when the procedure day is at
                    // least ORDAY plus the offset. With ORDAY 2, a PR9604P day of 3 or later sets
                    // the first flag, PR9671P needs day 4 or later, and PR9672P needs day 2 or
                    // later.
                    flags.Add(new flag("Procedure in set PR9604P occurs on the same day or 1 days after the first orproc", 
                        operators.GetControlVar("&PRDAY.") == "1" && int.TryParse(Macros.Macro.ORDAY(dischargeRowData, operators, "BLANK"), out var orday2) && int.TryParse(Macros.Macro.MPRDAY(dischargeRowData, operators, "PR9604P"), out var mprday2) && mprday2 >=
                        orday2 + 1, GetDescription("PR9604P"), "PR9604P"));
                    flags.Add(new flag("Procedure in set PR9671P occurs on the same day or 2 days after the first orproc", 
                        operators.GetControlVar("&PRDAY.") == "1" && int.TryParse(Macros.Macro.ORDAY(dischargeRowData, operators, "BLANK"), out var orday3) && int.TryParse(Macros.Macro.MPRDAY(dischargeRowData, operators, "PR9671P"), out var mprday3) && mprday3 >=
                        orday3 + 2, GetDescription("PR9671P"), "PR9671P"));
                    flags.Add(new flag("Procedure in set PR9672P occurs on the same day or 0 days after the first orproc", operators.GetControlVar("&PRDAY.") == "1" && int.TryParse(Macros.Macro.ORDAY(dischargeRowData, operators, "BLANK"), out var orday4) && int.TryParse(Macros.Macro.MPRDAY(dischargeRowData, operators, "PR9672P"), out var mprday4) && mprday4 >=
                        orday4, GetDescription("PR9672P"), "PR9672P"));
                }

                // PS12 includes on SURGIDR and ORCNT above 0, without ATYPE.
                if (curIndicator == "PS12")
                {
                    inclusions.Add(new inclusion("has_surgical_drg=1 AND has_or_proc=1", operators.isTrue(dischargeRowData.Dict["SURGIDR"]) && operators.compare(dischargeRowData.Dict["ORCNT"], "0", "gt"), GetDescription(""), "", ""));
                    exclusions.Add(new exclusion("Primary Diagnosis above matches a Diagnosis in set DEEPVIB OR Primary Diagnosis above matches a Diagnosis in set PULMOID", 
                        operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "DEEPVIB")) ||
                        operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "PULMOID")), GetDescription("DEEPVIB"), "", "DEEPVIB,PULMOID", null));
                    exclusions.Add(new exclusion("DEEPVIB_cd > 0 OR PULMOID_cd > 0", 
                        operators.isTrue(dischargeRowData.Dict["DEEPVIB_cd"]) || 
                        operators.isTrue(dischargeRowData.Dict["PULMOID_cd"]), GetDescription(""), "", "", null));
                    exclusions.Add(new exclusion("Secondary Diagnosis above matches a Diagnosis in set HITD", 
                        operators.isTrue(Macros.Macro.MDX2(dischargeRowData, operators, "HITD")), GetDescription("HITD"), "", "HITD"));
                    // The ORPROC day is fetched twice, once for the empty test and once for
                    // int.Parse; a non-integer day makes int.Parse throw and ends the run in the
                    // catch.
                    exclusions.Add(new exclusion("The first OR procedure occurs after or on 10th day from the admission", (!string.IsNullOrEmpty(Macros.Macro.MPRDAY(dischargeRowData, operators, "ORPROC"))) &&
                        int.Parse(Macros.Macro.MPRDAY(dischargeRowData, operators, "ORPROC")) >= 10, GetDescription(""), "", null, null));
                    // The VENACIP and THROMP day rules each compute ORDAY against their own set,
                    // exclude a procedure day on or before it, and need &PRDAY. to be "1".
                    exclusions.Add(new exclusion("Any Procedure above matches a Procedure in set VENACIP that occurs before or on the same day as the first OR procedure", operators.GetControlVar("&PRDAY.") == "1" && int.TryParse(Macros.Macro.ORDAY(dischargeRowData, operators, "VENACIP"), out var orday) && int.TryParse(Macros.Macro.MPRDAY(dischargeRowData, operators, "VENACIP"), out var mprday) && mprday <= orday, GetDescription("VENACIP"), "", "VENACIP"));
                    exclusions.Add(new exclusion("Any Procedure above matches a Procedure in set THROMP that occurs before or on the same day as the first OR procedure", operators.GetControlVar("&PRDAY.") == "1" && int.TryParse(Macros.Macro.ORDAY(dischargeRowData, operators, "THROMP"), out var orday2) && int.TryParse(Macros.Macro.MPRDAY(dischargeRowData, operators, "THROMP"), out var mprday2) && mprday2 <=orday2, GetDescription("THROMP"), "", "THROMP"));
                    exclusions.Add(new exclusion("Where the only operating room procedure above is in set VENACIP", 
                        operators.compare(dischargeRowData.Dict["ORCNT"], Macros.Macro.MPRCNT(dischargeRowData, operators, "VENACIP"), "eq"), GetDescription("VENACIP"), "", "VENACIP"));
                    exclusions.Add(new exclusion("Where the only operating room procedure above is in set THROMP", 
                        operators.compare(dischargeRowData.Dict["ORCNT"], Macros.Macro.MPRCNT(dischargeRowData, operators, "THROMP"), "eq"), GetDescription("THROMP"), "", "THROMP"));
                    // This reads MPRCNT and MPRCNTV as the PS12 logic block left them. That block
                    // has the same gate as this inclusion, and the PS09 and PS11 blocks that also
                    // write MPRCNT share or narrow it. When the gate fails, both entries are
                    // therefore still empty.
                    exclusions.Add(new exclusion("ORCNT  =  MPRCNT + MPRCNTV ", 
                        operators.compare(dischargeRowData.Dict["ORCNT"], operators.add(dischargeRowData.Dict["MPRCNT"], dischargeRowData.Dict["MPRCNTV"]), "eq"), GetDescription(""), "", "", null));
                    exclusions.Add(new exclusion("Any Diagnosis above that is POA in set NEURTRAD", 
                        operators.isTrue(Macros.Macro.MDXAQ2(dischargeRowData, operators, "NEURTRAD")), GetDescription("NEURTRAD"), "", "NEURTRAD"));
                    exclusions.Add(new exclusion("Any Procedure above matches a Procedure in set ECMOP", 
                        operators.isTrue(Macros.Macro.MPR(dischargeRowData, operators, "ECMOP")), GetDescription("ECMOP"), "", "ECMOP"));
                    exclusions.Add(new exclusion("Primary Diagnosis above matches a Diagnosis in set MDC14PRINDX", 
                        operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "MDC14PRINDX")), GetDescription("MDC14PRINDX"), "", "MDC14PRINDX"));
                    exclusions.Add(new exclusion("QPPS12 is missing or equal to 1", 
                        operators.list(dischargeRowData.Dict["QPPS12"], ",1", "in"), "", null, null, null));
                    flags.Add(new flag("Secondary Diagnosis above matches a Diagnosis in set DEEPVIB OR Secondary Diagnosis above matches a Diagnosis in set PULMOID", 
                        operators.isTrue(Macros.Macro.MDX2(dischargeRowData, operators, "DEEPVIB")) || 
                        operators.isTrue(Macros.Macro.MDX2(dischargeRowData, operators, "PULMOID")), GetDescription("DEEPVIB"), "DEEPVIB,PULMOID"));
                }

                // PS13 includes on the three-part gate with ATYPE 3; its exclusions restate the
                // SEPTI2D, INFECID and MDC14PRINDX tests from its logic block.
                if (curIndicator == "PS13")
                {
                    inclusions.Add(new inclusion("has_surgical_drg=1 AND has_or_proc=1 AND ATYPE in (3)", operators.isTrue(dischargeRowData.Dict["SURGIDR"]) && operators.compare(dischargeRowData.Dict["ORCNT"], "0", "gt") && operators.list(dischargeRowData.Dict["ATYPE"], "3", "in"), GetDescription(""), "", ""));
                    exclusions.Add(new exclusion("Primary Diagnosis above matches a Diagnosis in set SEPTI2D", 
                        operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "SEPTI2D")), GetDescription("SEPTI2D"), "", "SEPTI2D"));
                    exclusions.Add(new exclusion("Secondary Diagnosis that is POA in set SEPTI2D", 
                        operators.isTrue(Macros.Macro.MDX2Q2(dischargeRowData, operators, "SEPTI2D")), GetDescription("SEPTI2D"), "", "SEPTI2D"));
                    exclusions.Add(new exclusion("Primary Diagnosis above matches a Diagnosis in set INFECID", 
                        operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "INFECID")), GetDescription("INFECID"), "", "INFECID"));
                    exclusions.Add(new exclusion("Secondary Diagnosis that is POA in set INFECID", 
                        operators.isTrue(Macros.Macro.MDX2Q2(dischargeRowData, operators, "INFECID")), GetDescription("INFECID"), "", "INFECID"));
                    exclusions.Add(new exclusion("Primary Diagnosis above matches a Diagnosis in set MDC14PRINDX", 
                        operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "MDC14PRINDX")), GetDescription("MDC14PRINDX"), "", "MDC14PRINDX"));
                    // This is the same ORPROC day rule as PS12's: day 10 or later excludes, an
                    // empty day does not, and a non-integer day throws.
                    exclusions.Add(new exclusion("The first OR procedure occurs after or on 10th day from the admission", (!string.IsNullOrEmpty(Macros.Macro.MPRDAY(dischargeRowData, operators, "ORPROC"))) && int.Parse(Macros.Macro.MPRDAY(dischargeRowData, operators, "ORPROC")) >= 10, GetDescription(""), "", "", null));
                    exclusions.Add(new exclusion("QPPS13 is missing or equal to 1", 
                        operators.list(dischargeRowData.Dict["QPPS13"], ",1", "in"), "", null, null, null));
                    flags.Add(new flag("Secondary Diagnosis above matches a Diagnosis in set SEPTI2D", 
                        operators.isTrue(Macros.Macro.MDX2(dischargeRowData, operators, "SEPTI2D")), GetDescription("SEPTI2D"), "SEPTI2D"));
                }

                // PS14 has one inclusion per approach. Because inclusions are ORed, either
                // procedure type marks the case as included.
                if (curIndicator == "PS14")
                {
                    inclusions.Add(new inclusion("Any Procedure above matches a Procedure in set ABDOMIPOPEN", 
                        operators.isTrue(Macros.Macro.MPR(dischargeRowData, operators, "ABDOMIPOPEN")), GetDescription("ABDOMIPOPEN"), "", "ABDOMIPOPEN"));
                    inclusions.Add(new inclusion("Any Procedure above matches a Procedure in set ABDOMIPOTHER", 
                        operators.isTrue(Macros.Macro.MPR(dischargeRowData, operators, "ABDOMIPOTHER")), GetDescription("ABDOMIPOTHER"), "", "ABDOMIPOTHER"));
                    // PS14 is called again here, and an empty returned string marks the case as
                    // excluded.
                    exclusions.Add(new exclusion("The last date of a procedure for abdominal wall reclosure (RECLOIP) occurs on or before the date of the first open abdominopelvic surgery procedure (ABDOMIPOPEN), if any, and on or before the date of the first abdominopelvic surgery, other than open approach (ABDOMIPOTHER), if any", string.IsNullOrEmpty(PS14(dischargeRowData, operators)), "", null, null, null));
                    exclusions.Add(new exclusion("Primary Diagnosis above matches a Diagnosis in set ABWALLCD OR ABWALLCD_cd = 1", 
                        operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "ABWALLCD")) || operators.compare(dischargeRowData.Dict["ABWALLCD_cd"], "1", "eq"), GetDescription("ABWALLCD"), "", "ABWALLCD", null));
                    exclusions.Add(new exclusion("LOS < 2", 
                        operators.compare(dischargeRowData.Dict["LOS"], "2", "lt"), GetDescription(""), "", ""));
                    exclusions.Add(new exclusion("Primary Diagnosis above matches a Diagnosis in set MDC14PRINDX", 
                        operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "MDC14PRINDX")), GetDescription("MDC14PRINDX"), "", "MDC14PRINDX"));
                    flags.Add(new flag("Any Procedure above matches a Procedure in set RECLOIP AND Any Diagnosis above matches a Diagnosis in set ABWALLCD", operators.isTrue(Macros.Macro.MPR(dischargeRowData, operators, "RECLOIP")) && operators.isTrue(Macros.Macro.MDX(dischargeRowData, operators, "ABWALLCD")), GetDescription("RECLOIP"), "RECLOIP,ABWALLCD"));
                }

                // The non-open section has four ORed inclusions built from the same day
                // comparisons as the stratum choice. Each recomputes MPRDAY or MPRDAY_LAST and
                // parses it with TryParse, so a value that does not parse counts as missing.
                if (curIndicator == "PS14_NONOPEN")
                {
                    inclusions.Add(new inclusion("Any Procedure above matches a Procedure in set ABDOMIPOTHER And The first populated date for any procedure code for abdominopelvic surgery, open approach (ABDOMIPOPEN) occurs on or after the last populated date of any repair of abdominal wall (RECLOIP) procedure",
                        operators.isTrue(Macros.Macro.MPR(dischargeRowData, operators, "ABDOMIPOPEN")) && int.TryParse(Macros.Macro.MPRDAY(dischargeRowData, operators, "ABDOMIPOPEN"), out var mprday) &&  int.TryParse(Macros.Macro.MPRDAY_LAST(dischargeRowData, operators, "RECLOIP"), out var mprday_last) && mprday >= mprday_last, "", "", ""));
                    inclusions.Add(new inclusion("Any Procedure above matches a Procedure in set ABDOMIPOTHER And All procedure dates for any procedure code for abdominopelvic surgery, open approach (ABDOMIPOPEN) are missing", operators.isTrue(Macros.Macro.MPR(dischargeRowData, operators, "ABDOMIPOTHER")) && !int.TryParse(Macros.Macro.MPRDAY(dischargeRowData, operators, "ABDOMIPOPEN"), out var mprday2), GetDescription("ABDOMIPOPEN"), "", "ABDOMIPOPEN"));
                    inclusions.Add(new inclusion("Any Procedure above matches a Procedure in set ABDOMIPOTHER And All procedure dates for any repair of abdominal wall (RECLOIP) are missing", operators.isTrue(Macros.Macro.MPR(dischargeRowData, operators, "ABDOMIPOTHER")) && !int.TryParse(Macros.Macro.MPRDAY(dischargeRowData, operators, "RECLOIP"), out var mprday3), GetDescription("RECLOIP"), "", "RECLOIP"));
                    inclusions.Add(new inclusion("Any Procedure above matches a Procedure in set ABDOMIPOTHER And No diagnosis codes for disruption of internal surgical wound (ABWALLCD) ", operators.isTrue(Macros.Macro.MPR(dischargeRowData, operators, "ABDOMIPOTHER")) && !operators.isTrue(Macros.Macro.MDX(dischargeRowData, operators, "ABWALLCD")), GetDescription("RECLOIP"), "", "RECLOIP"));
                    // Both stratum sections exclude on TPPS14 being exactly empty, so a case
                    // dropped from the total is reported as dropped from either stratum.
                    exclusions.Add(new exclusion("TPPS14 is excluded", 
                        dischargeRowData.Dict["TPPS14"] == "", "", null, null, null));
                    flags.Add(new flag("Any Procedure above matches a Procedure in set RECLOIP AND Any Diagnosis above matches a Diagnosis in set ABWALLCD", operators.isTrue(Macros.Macro.MPR(dischargeRowData, operators, "RECLOIP")) && operators.isTrue(Macros.Macro.MDX(dischargeRowData, operators, "ABWALLCD")), GetDescription("RECLOIP"), "RECLOIP,ABWALLCD"));
                }

                // The open section mirrors the non-open one with the day test reversed: the first
                // ABDOMIPOPEN day must be strictly before the last RECLOIP day, for example day 2
                // before day 5.
                if (curIndicator == "PS14_OPEN")
                {
                    inclusions.Add(new inclusion("Any Procedure above matches a Procedure in set ABDOMIPOPEN And The first populated date for any procedure code for abdominopelvic surgery, open approach (ABDOMIPOPEN) occurs before the last populated date of any repair of abdominal wall (RECLOIP) procedures", operators.isTrue(Macros.Macro.MPR(dischargeRowData, operators, "ABDOMIPOPEN")) && int.TryParse(Macros.Macro.MPRDAY(dischargeRowData, operators, "ABDOMIPOPEN"), out var mprday) && int.TryParse(Macros.Macro.MPRDAY_LAST(dischargeRowData, operators, "RECLOIP"), out var mprday_last) && mprday < mprday_last, "", "", ""));
                    inclusions.Add(new inclusion("Any Procedure above matches a Procedure in set ABDOMIPOPEN And All procedure dates for any procedure code for abdominopelvic surgery, open approach (ABDOMIPOPEN) are missing", operators.isTrue(Macros.Macro.MPR(dischargeRowData, operators, "ABDOMIPOPEN")) && !int.TryParse(Macros.Macro.MPRDAY(dischargeRowData, operators, "ABDOMIPOPEN"), out var mprday2), GetDescription("ABDOMIPOPEN"), "", "ABDOMIPOPEN"));
                    inclusions.Add(new inclusion("Any Procedure above matches a Procedure in set ABDOMIPOPEN And All procedure dates for any repair of abdominal wall (RECLOIP) are missing", operators.isTrue(Macros.Macro.MPR(dischargeRowData, operators, "ABDOMIPOPEN")) && !int.TryParse(Macros.Macro.MPRDAY(dischargeRowData, operators, "RECLOIP"), out var mprday3) , GetDescription("RECLOIP"), "", "RECLOIP"));
                    inclusions.Add(new inclusion("Any Procedure above matches a Procedure in set ABDOMIPOPEN And No diagnosis codes for disruption of internal surgical wound (ABWALLCD) ", operators.isTrue(Macros.Macro.MPR(dischargeRowData, operators, "ABDOMIPOPEN")) && !operators.isTrue(Macros.Macro.MDX(dischargeRowData, operators, "ABWALLCD")), GetDescription("RECLOIP"), "", "RECLOIP"));
                    exclusions.Add(new exclusion("TPPS14 is excluded", 
                        dischargeRowData.Dict["TPPS14"] == "", "", null, null, null));
                    flags.Add(new flag("Any Procedure above matches a Procedure in set RECLOIP AND Any Diagnosis above matches a Diagnosis in set ABWALLCD", operators.isTrue(Macros.Macro.MPR(dischargeRowData, operators, "RECLOIP")) && operators.isTrue(Macros.Macro.MDX(dischargeRowData, operators, "ABWALLCD")), GetDescription("RECLOIP"), "RECLOIP,ABWALLCD"));
                }

                // The PS15 inclusion repeats the gate of the PS15 logic block.
                if (curIndicator == "PS15")
                {
                    inclusions.Add(new inclusion("(has_medical_drg=1 OR has_surgical_drg=1) AND flag_PSI15_Denom = 1", (operators.isTrue(dischargeRowData.Dict["MEDICDR"]) || operators.isTrue(dischargeRowData.Dict["SURGIDR"])) && operators.compare(dischargeRowData.Dict["flag_PSI15_Denom"], "1", "eq"), GetDescription(""), "", ""));
                    exclusions.Add(new exclusion("Primary Diagnosis above matches a Diagnosis in set MDC14PRINDX", 
                        operators.isTrue(Macros.Macro.MDX1(dischargeRowData, operators, "MDC14PRINDX")), GetDescription("MDC14PRINDX"), "", "MDC14PRINDX"));
                    // The site exclusion holds when sum_TPPS15_allsite is absent or empty. That
                    // key is not in pvarlist, and this method never writes it.
                    exclusions.Add(new exclusion("~15D Accidental puncture or laceration of a specific organ or structure during an abdominopelvic procedure diagnosis code lists: SPLEEN15D, ADRENAL15D, VESSEL15D, DIAPHR15D, GI15D, GU15D;<br/><br/>~15P Potentially related procedures for evaluation or treatment of accidental puncture or laceration of specific organ or structure code lists: SPLEEN15P, ADRENAL15P, VESSEL15P, DIAPHR15P, GI15P, GU15P", !dischargeRowData.Dict.ContainsKey("sum_TPPS15_allsite") || 
                        string.IsNullOrEmpty(dischargeRowData.Dict["sum_TPPS15_allsite"])
                        , "", null, null, null));
                    exclusions.Add(new exclusion("QPPS15 is missing or equal to 1", 
                        operators.list(dischargeRowData.Dict["QPPS15"], ",1", "in"), "", null, null, null));
                    // The flag needs sum_TPPS15_allsite to parse as an integer of 1 or more; "0"
                    // or a non-number leaves it false.
                    flags.Add(new flag("Any secondary ICD-10-CM diagnosis code for accidental puncture or laceration of a specific organ or structure during an abdominopelvic procedure (~15D);<br/><br/>and a potentially related procedure for evaluation or treatment (~15P) performed, one to 30 days after the index abdominopelvic procedure (ABDOMI15P), on an organ or structure related to where the reported accidental puncture or laceration (~15D) occurred;<br/><br/>and without a principal ICD-10-CM diagnosis code (or secondary diagnosis present on admission) for accidental puncture or laceration of a specific organ or structure (~15D) that matches the organ or structure of the potentially related subsequent procedure (~15P) described above.", dischargeRowData.Dict.ContainsKey("sum_TPPS15_allsite")
                        && int.TryParse(dischargeRowData.Dict["sum_TPPS15_allsite"], out var sum_TPPS15_allsite)
                        && sum_TPPS15_allsite >= 1, "", null)); 
                }

                // PS18 and PS19 have no exclusions of their own, so only the general exclusions
                // appear for them.
                if (curIndicator == "PS18")
                {
                    flags.Add(new flag("Any Diagnosis above matches a Diagnosis in set OBTRAID", operators.isTrue(Macros.Macro.MDX(dischargeRowData, operators, "OBTRAID")), GetDescription("OBTRAID"), "OBTRAID"));
                    inclusions.Add(new inclusion("Any Diagnosis above matches a Diagnosis in set DELOCMD AND Any Procedure above matches a Procedure in set VAGDELP AND Any Procedure above matches a Procedure in set INSTRIP", operators.isTrue(Macros.Macro.MDX(dischargeRowData, operators, "DELOCMD")) && operators.isTrue(Macros.Macro.MPR(dischargeRowData, operators, "VAGDELP")) && operators.isTrue(Macros.Macro.MPR(dischargeRowData, operators, "INSTRIP")), GetDescription("DELOCMD"), "", "DELOCMD,VAGDELP,INSTRIP"));
                }

                // The PS19 inclusion requires that no INSTRIP procedure matches, which keeps PS18
                // and PS19 cases apart in the report.
                if (curIndicator == "PS19")
                {
                    flags.Add(new flag("Any Diagnosis above matches a Diagnosis in set OBTRAID", operators.isTrue(Macros.Macro.MDX(dischargeRowData, operators, "OBTRAID")), GetDescription("OBTRAID"), "OBTRAID"));
                    inclusions.Add(new inclusion("Any Diagnosis above matches a Diagnosis in set DELOCMD AND Any Procedure above matches a Procedure in set VAGDELP AND No Procedure above matches a Procedure in set INSTRIP", operators.isTrue(Macros.Macro.MDX(dischargeRowData, operators, "DELOCMD")) && operators.isTrue(Macros.Macro.MPR(dischargeRowData, operators, "VAGDELP")) && !operators.isTrue(Macros.Macro.MPR(dischargeRowData, operators, "INSTRIP")), GetDescription("DELOCMD"), "", "DELOCMD,VAGDELP,INSTRIP"));
                }
                #endregion
                
                // Output is indented with two spaces and uses CRLF line breaks.
                // NewLineHandling.Replace turns line breaks inside element text into that same
                // sequence.
                XmlWriterSettings settings = new XmlWriterSettings();
                settings.Indent = true;
                settings.IndentChars = ("  ");
                settings.NewLineChars = "\r\n";
                settings.NewLineHandling = NewLineHandling.Replace;
                // XmlWriter.Create with a path creates the file, or overwrites one that exists.
                // The using block disposes the writer even when an exception leaves the document
                // unfinished.
                using (XmlWriter xmlOut = XmlWriter.Create(simoutputPath, settings))
                {
                    // Write Case Detail header
                    xmlOut.WriteStartDocument();
                    xmlOut.WriteStartElement("report");

                    // boxTitle drops the leading zero: "PS03" becomes "PSI 3", "PS12" becomes "PSI
                    // 12", and "PS04_DVT_PE" becomes "PSI 4_DVT_PE".
                    string boxTitle = curIndicator.Contains("PS0") ? curIndicator.Replace("PS0", "PSI ") : curIndicator.Replace("PS", "PSI ");
                    // The title repeats boxTitle twice, then adds the description that
                    // GetIndicatorDesc returns for the code with the zero kept, such as "PSI 03".
                    xmlOut.WriteAttributeString("title", $"{boxTitle} - {boxTitle} - {GetIndicatorDesc(curIndicator.Replace("PS", "PSI "))}");
                    // boxtitle keeps the zero and removes the space, so "PS03" becomes "PSI03".
                    xmlOut.WriteAttributeString("boxtitle", curIndicator.Replace("PS", "PSI ").Replace(" ", ""));
                    // Write Case Detail body
                    xmlOut.WriteStartElement("casedetails");
                    // Each summary row is an item element with an attr label and a value, taken
                    // straight from the row except where a fallback is shown.
                    xmlOut.WriteAttributeString("header", "Case Details");
                    // writing case detail summary results
                    xmlOut.WriteStartElement("item");
                    xmlOut.WriteElementString("attr", "Key:");
                    xmlOut.WriteElementString("value", dischargeRowData.Dict["KEY"]);
                    xmlOut.WriteEndElement();
                    xmlOut.WriteStartElement("item");
                    xmlOut.WriteElementString("attr", "LOS:");
                    xmlOut.WriteElementString("value", dischargeRowData.Dict["LOS"]);
                    xmlOut.WriteEndElement();
                    xmlOut.WriteStartElement("item");
                    xmlOut.WriteElementString("attr", "Row:");
                    // Row shows dataDslcount, the record's line number in the input file, header
                    // included.
                    xmlOut.WriteElementString("value", (dataDslcount).ToString());
                    xmlOut.WriteEndElement();
                    xmlOut.WriteStartElement("item");
                    xmlOut.WriteElementString("attr", "Sex:");
                    xmlOut.WriteElementString("value", dischargeRowData.Dict["SEX"]);
                    xmlOut.WriteEndElement();
                    xmlOut.WriteStartElement("item");
                    xmlOut.WriteElementString("attr", "Age:");
                    xmlOut.WriteElementString("value", dischargeRowData.Dict["AGE"]);
                    xmlOut.WriteEndElement();
                    xmlOut.WriteStartElement("item");
                    xmlOut.WriteElementString("attr", "Disposition:");
                    xmlOut.WriteElementString("value", dischargeRowData.Dict["DISP"]);
                    xmlOut.WriteEndElement();
                    xmlOut.WriteStartElement("item");
                    xmlOut.WriteElementString("attr", "Age in Days:");
                    // AGEDAY shows "-" when empty; the column loop had already stored "-" when
                    // AGEDAY was absent from the file.
                    xmlOut.WriteElementString("value", string.IsNullOrEmpty(dischargeRowData.Dict["AGEDAY"]) ? "-" : dischargeRowData.Dict["AGEDAY"]);
                    xmlOut.WriteEndElement();
                    xmlOut.WriteStartElement("item");
                    xmlOut.WriteElementString("attr", "Admission Type:");
                    xmlOut.WriteElementString("value", dischargeRowData.Dict["ATYPE"]);
                    xmlOut.WriteEndElement();
                    xmlOut.WriteStartElement("item");
                    xmlOut.WriteElementString("attr", "Year:");
                    xmlOut.WriteElementString("value", dischargeRowData.Dict["YEAR"]);
                    xmlOut.WriteEndElement();
                    xmlOut.WriteStartElement("item");
                    xmlOut.WriteElementString("attr", "Admission Source:");
                    // ASOURCE falls back to "0" when empty. The other fields are written as
                    // stored, so an empty value gives an empty element.
                    xmlOut.WriteElementString("value", string.IsNullOrEmpty(dischargeRowData.Dict["ASOURCE"]) ? "0" : dischargeRowData.Dict["ASOURCE"]);
                    xmlOut.WriteEndElement();
                    xmlOut.WriteStartElement("item");
                    xmlOut.WriteElementString("attr", "Quarter:");
                    xmlOut.WriteElementString("value", dischargeRowData.Dict["DQTR"]);
                    xmlOut.WriteEndElement();
                    xmlOut.WriteStartElement("item");
                    xmlOut.WriteElementString("attr", "Primary Payer:");
                    xmlOut.WriteElementString("value", dischargeRowData.Dict["PAY1"]);
                    xmlOut.WriteEndElement();
                    // The DRG description is the first format item whose Code equals DRG, whatever
                    // its Name, and it is appended after ": " only when found. A DRG with no
                    // matching item prints the bare code.
                    var format = formats.Where(wh => wh.Code == dischargeRowData.Dict["DRG"]).Select(sl => sl.Description).FirstOrDefault();
                    format = !string.IsNullOrEmpty(format) ? (": " + format) : "";
                    xmlOut.WriteStartElement("item");
                    xmlOut.WriteElementString("attr", "MS DRG:");
                    xmlOut.WriteElementString("value", dischargeRowData.Dict["DRG"] + format);
                    xmlOut.WriteEndElement();
                    xmlOut.WriteStartElement("item");
                    xmlOut.WriteElementString("attr", "MDC:");
                    xmlOut.WriteElementString("value", dischargeRowData.Dict["MDC"]);
                    xmlOut.WriteEndElement();
                    xmlOut.WriteStartElement("item");
                    xmlOut.WriteElementString("attr", "MDRG:");
                    xmlOut.WriteElementString("value", dischargeRowData.Dict["MDRG"]);
                    xmlOut.WriteEndElement();


                    // writing case detail diagnosis list table
                    xmlOut.WriteEndElement();
                    // The WriteEndElement just above closes casedetails, so diagnoses is its
                    // sibling under report. The first tr is the column header row.
                    xmlOut.WriteStartElement("diagnoses");
                    xmlOut.WriteAttributeString("header", "Diagnoses");
                    xmlOut.WriteStartElement("tr");
                    xmlOut.WriteElementString("td", "#");
                    xmlOut.WriteElementString("td1", "Diagnosis");
                    xmlOut.WriteElementString("td2", "POA");
                    xmlOut.WriteEndElement();
                    // At most 31 diagnosis rows are written, so DX32 to DX35 never appear in this
                    // table.
                    for (var i = 1; i <= 31; i++)
                    {
                        var chkDX = "DX" + i.ToString();
                        var chkPOA = "DXPOA" + i.ToString();
                        // The table stops at the first position where both DX and DXPOA are empty,
                        // so a gap hides every later entry. With DX1 and DX3 filled but DX2 and
                        // DXPOA2 empty, only row 1 appears.
                        if (dischargeRowData.Dict[chkDX] == "" &&
                            dischargeRowData.Dict[chkPOA] == "") break;
                        xmlOut.WriteStartElement("tr");
                        xmlOut.WriteElementString("td", (i).ToString());
                        xmlOut.WriteElementString("td1", dischargeRowData.Dict[chkDX]);
                        xmlOut.WriteElementString("td2", dischargeRowData.Dict[chkPOA]);
                        xmlOut.WriteEndElement();
                    }

                    // writing case detail procedure list table
                    xmlOut.WriteEndElement();
                    // As with diagnoses, the WriteEndElement above closes the previous table
                    // first. Procedures stop at the first position where both PR and PRDAY are
                    // empty; with &PRDAY. = "0", PRDAY1 to PRDAY30 are empty, so the first empty
                    // PR ends the table.
                    xmlOut.WriteStartElement("procedures");
                    xmlOut.WriteAttributeString("header", "Procedures");
                    xmlOut.WriteStartElement("tr");
                    xmlOut.WriteElementString("td", "#");
                    xmlOut.WriteElementString("td1", "Day");
                    xmlOut.WriteElementString("td2", "Procedure");
                    xmlOut.WriteEndElement();
                    for (var i = 1; i <= 31; i++)
                    {
                        var chkPR = "PR" + i.ToString();
                        var chkPRDAY = "PRDAY" + i.ToString();
                        if (dischargeRowData.Dict[chkPR] == ""
                            && dischargeRowData.Dict[chkPRDAY] == "") break;
                        xmlOut.WriteStartElement("tr");
                        xmlOut.WriteElementString("td", (i).ToString());
                        xmlOut.WriteElementString("td1", dischargeRowData.Dict[chkPRDAY]);
                        
                        // A procedure is marked " (ORPROC)" in td3 when a format item named ORPROC
                        // has its code. Otherwise td3 is written empty, so every row has the same
                        // four columns.
                        var ORPROCs = formats.Where(w => w.Name == "ORPROC").Where(w => w.Code == dischargeRowData.Dict[chkPR]).FirstOrDefault();
                        if (ORPROCs != null && ORPROCs.Name.Equals("ORPROC", StringComparison.OrdinalIgnoreCase))
                        {
                            xmlOut.WriteElementString("td2", dischargeRowData.Dict[chkPR]);
                            xmlOut.WriteElementString("td3", " (ORPROC)");
                        }
                        else
                        {
                            xmlOut.WriteElementString("td2", dischargeRowData.Dict[chkPR]);
                            xmlOut.WriteElementString("td3", "");
                        }

                        xmlOut.WriteEndElement();
                    }

                    // writing case detail temp variable list table
                    xmlOut.WriteEndElement();
                    // The temp-variable table is written only when tempVars has entries, which
                    // happens for curIndicator values starting with "PS". _result is a bool, so it
                    // prints as True or False.
                    if (tempVars.Count > 0)
                    {
                        xmlOut.WriteStartElement("tempvars");
                        xmlOut.WriteAttributeString("header", "PSI Temp Variables");
                        xmlOut.WriteStartElement("tr");
                        xmlOut.WriteElementString("td", "Temp Variable");
                        xmlOut.WriteElementString("td1", "Result");
                        xmlOut.WriteElementString("td2", "Format");
                        xmlOut.WriteEndElement();
                        foreach (tempVar tv in tempVars)
                        {
                            xmlOut.WriteStartElement("tr");
                            xmlOut.WriteElementString("td", tv._name);
                            xmlOut.WriteElementString("td1", tv._result.ToString());
                            xmlOut.WriteElementString("td2", tv._macro);
                            xmlOut.WriteEndElement();
                        }

                        xmlOut.WriteEndElement();
                    }

                    // writing case detail indicator logic result table
                    var temp1 = true;
                    // temp1 tracks inclusion, temp2 exclusion, and temp3, in the flag section,
                    // flagging. temp1 starts true, so an indicator section that adds no inclusions
                    // counts as included in the verdicts below.
                    var temp2 = false;
                    xmlOut.WriteStartElement("indicatorDataSetGroup");
                    xmlOut.WriteAttributeString("name", "Indicator Logic");
                    if (globalRules.Count > 0)
                    {
                        xmlOut.WriteStartElement("rulesGlobal");
                        xmlOut.WriteAttributeString("header", "Global Rules");
                        xmlOut.WriteStartElement("tr");
                        xmlOut.WriteElementString("td", "Global Rule");
                        xmlOut.WriteElementString("td1", "Logic");
                        xmlOut.WriteElementString("td2", "Result");
                        xmlOut.WriteEndElement();
                        var i = 1;
                        foreach (globalRule gr in globalRules)
                        {
                            xmlOut.WriteStartElement("tr");
                            xmlOut.WriteElementString("td", "Global Rule " + i.ToString());
                            xmlOut.WriteElementString("td1", gr._clause);
                            xmlOut.WriteElementString("td2", "Result = " + gr._result);
                            xmlOut.WriteEndElement();
                            i++;
                        }

                        xmlOut.WriteEndElement();
                    }

                    // Inclusion rows are combined with OR. temp1 is reset to false and becomes
                    // true as soon as any inclusion result is true, which is why PS04 and PS14,
                    // with several inclusions, read as included when one stratum or approach
                    // applies.
                    if (inclusions.Count > 0)
                    {
                        xmlOut.WriteStartElement("rulesInclusion");
                        xmlOut.WriteAttributeString("header", "Inclusion (Denominator Inclusions)");
                        xmlOut.WriteStartElement("tr");
                        xmlOut.WriteElementString("td", "Inclusion");
                        xmlOut.WriteElementString("td1", "Logic");
                        xmlOut.WriteElementString("td2", "Result");
                        xmlOut.WriteEndElement();
                        var i = 1;
                        temp1 = false;
                        foreach (inclusion incl in inclusions)
                        {
                            xmlOut.WriteStartElement("tr");
                            xmlOut.WriteElementString("td", "Inclusion Rule " + i.ToString());
                            xmlOut.WriteElementString("td1", incl._clause);
                            xmlOut.WriteElementString("td2", "Result = " + incl._result);
                            // GetTag() is split on commas, and each part becomes one links entry.
                            // An empty tag still produces one empty linkText, because splitting an
                            // empty string yields a single empty part.
                            var quotedStrings = incl.GetTag().Split(',').ToArray();
                            foreach (string qs in quotedStrings)
                            {
                                xmlOut.WriteStartElement("links");
                                xmlOut.WriteElementString("linkText", qs);
                                xmlOut.WriteEndElement();
                            }

                            xmlOut.WriteElementString("comment", incl._comment);
                            // getMatchCodes receives the clause text and the tag parts. Each
                            // returned key is written as a td4 element followed by its values as
                            // td3 elements, with null written as an empty string.
                            var matchingCodes = getMatchCodes(dischargeRowData, incl._clause, quotedStrings, formats);
                            foreach (var kv in matchingCodes)
                            {
                                var td1 = kv.Key;
                                xmlOut.WriteElementString("td4", td1 ?? "");
                                foreach (var item in kv.Value)
                                {
                                    xmlOut.WriteElementString("td3", item ?? "");
                                }
                            }

                            // A non-empty _allOrProc that starts with ABDOMI lists the row's codes
                            // belonging to the format set of that name, with descriptions. Any
                            // other non-empty value lists the row's codes belonging to the ORPROC
                            // set.
                            if (incl._allOrProc != "")
                            {
                                if (incl._allOrProc.StartsWith("ABDOMI"))
                                {
                                    // The set name is matched ignoring case, unlike the exact
                                    // "ORPROC" name used in the other branch.
                                    var arrABDOMI = formats.Where(w => w.Name.Equals(incl._allOrProc, StringComparison.OrdinalIgnoreCase)).Select(sl => sl.Code).ToList();
                                    // arrPR takes the value of every key beginning with "PR".
                                    // Besides PR1 to PR31, that includes PRDAYn, PRCLSn, PR1DAY,
                                    // PR2DAY, PR1INDX and PRCLASS_m, but only values that are also
                                    // codes in the chosen set survive the intersection.
                                    var arrPR = dischargeRowData.Dict
                                        .Where(sl => sl.Key.StartsWith("PR"))
                                        .Where(sl => sl.Key != "")
                                        .Select(sl => sl.Value)
                                        .ToList();
                                    // Intersect removes duplicates and keeps the first-seen order,
                                    // so a code present in both PR2 and PR5 is listed once.
                                    var matcharr = arrPR.Intersect(arrABDOMI).ToList();
                                    if (matcharr.Count() > 0)
                                    {
                                        foreach (var orp in matcharr)
                                        {
                                            xmlOut.WriteStartElement("orprocs");
                                            // The description is the first format item with that
                                            // code, whatever its Name. A code with no item gets
                                            // nothing after the trailing space, since a null
                                            // string adds nothing to the concatenation.
                                            xmlOut.WriteElementString("orproc",
                                                " " + orp + " " +
                                                formats.Where(wh => wh.Code == orp).Select(sl => sl.Description)
                                                    .FirstOrDefault());
                                            xmlOut.WriteEndElement();
                                        }
                                    }
                                }
                                else
                                {
                                    var arrOrproc = formats.Where(w => w.Name == "ORPROC").Select(sl => sl.Code).ToList();
                                    var arrPR = dischargeRowData.Dict
                                        .Where(sl => sl.Key.StartsWith("PR"))
                                        .Where(sl => sl.Key != "")
                                        .Select(sl => sl.Value)
                                        .ToList();
                                    var matcharr = arrPR.Intersect(arrOrproc).ToList();
                                    if (matcharr.Count() > 0)
                                    {
                                        foreach (var orp in matcharr)
                                        {
                                            xmlOut.WriteStartElement("orprocs");
                                            xmlOut.WriteElementString("orproc",
                                                " " + orp + " (" + "ORPROC" + ")");
                                            xmlOut.WriteEndElement();
                                        }
                                    }
                                }
                            }

                            xmlOut.WriteEndElement();
                            i++;
                            // The inclusion result is ORed into temp1 only after its row has been
                            // written.
                            temp1 = temp1 || incl._result;
                        }

                        // The inclusion verdict is written inside rulesInclusion, after the last
                        // rule row.
                        if (temp1) xmlOut.WriteElementString("caseresult", "Case meets denominator inclusion criteria before exclusion");
                        else xmlOut.WriteElementString("caseresult", "Case is not included");
                        xmlOut.WriteEndElement();
                    }

                    // writing case detail exclusion logic result table
                    if (exclusions.Count > 0)
                    {
                        // Exclusion rows are combined with OR into temp2; the verdict at the end
                        // of this section also uses temp1 from the inclusion table.
                        xmlOut.WriteStartElement("rulesExclusion");
                        xmlOut.WriteAttributeString("header", "Exclusion (Num/Denom Exclusions)");
                        xmlOut.WriteStartElement("tr");
                        xmlOut.WriteElementString("td", "Exclusion");
                        xmlOut.WriteElementString("td1", "Logic");
                        xmlOut.WriteElementString("td2", "Result");
                        xmlOut.WriteEndElement();
                        var i = 1;
                        foreach (exclusion excl in exclusions)
                        {
                            xmlOut.WriteStartElement("tr");
                            xmlOut.WriteElementString("td", "Exclusion Rule " + i.ToString());
                            xmlOut.WriteElementString("td1", excl._clause);
                            xmlOut.WriteElementString("td2", "Result = " + excl._result.ToString());
                            var quotedStrings = excl.GetTag().Split(',').ToArray();
                            foreach (string qs in quotedStrings)
                            {
                                xmlOut.WriteStartElement("links");
                                xmlOut.WriteElementString("linkText", qs);
                                xmlOut.WriteEndElement();
                            }

                            xmlOut.WriteElementString("comment", excl._comment);
                            var matchingCodes = getMatchCodes(dischargeRowData, excl._clause, quotedStrings, formats);
                            foreach (var kv in matchingCodes)
                            {
                                var td1 = kv.Key;
                                xmlOut.WriteElementString("td4", td1 ?? "");
                                foreach (var item in kv.Value)
                                {
                                    xmlOut.WriteElementString("td3", item ?? "");
                                }
                            }

                            // Exclusions list ORPROC codes whenever _allOrProc is non-empty; they
                            // have no ABDOMI branch like the one in the inclusion table.
                            if (excl._allOrProc != "")
                            {
                                var arrOrproc = formats.Where(w => w.Name == "ORPROC").Select(sl => sl.Code).ToList();
                                var arrPR = dischargeRowData.Dict
                                    .Where(sl => sl.Key.StartsWith("PR"))
                                    .Where(sl => sl.Key != "")
                                    .Select(sl => sl.Value)
                                    .ToList();
                                var matcharr = arrPR.Intersect(arrOrproc).ToList();
                                if (matcharr.Count() > 0)
                                {
                                    foreach (var orp in matcharr)
                                    {
                                        xmlOut.WriteStartElement("orprocs");
                                        xmlOut.WriteElementString("orproc", " " + orp + " (" + "ORPROC" + ")");
                                        xmlOut.WriteEndElement();
                                    }
                                }
                            }

                            // Only exclusion rows carry a condition element; inclusion and flag
                            // rows have no counterpart.
                            if (excl._condition != "")
                            {
                                xmlOut.WriteElementString("condition", excl._condition);
                            }

                            xmlOut.WriteEndElement();
                            i++;
                            // A single true exclusion makes temp2 true for the rest of the report.
                            temp2 = temp2 || excl._result;
                        }

                        // Included with no exclusion gives "not excluded", included with an
                        // exclusion gives "excluded", and not included gives "never included". The
                        // single & is a non-short-circuit AND on two booleans, with the same
                        // result as &&.
                        if(temp1 && !temp2) xmlOut.WriteElementString("caseresult", "Case is not excluded");
                        else if(temp1 & temp2) xmlOut.WriteElementString("caseresult", "Case is excluded from the numerator and denominator");
                        else if(!temp1) xmlOut.WriteElementString("caseresult", "Case was never included");
                        xmlOut.WriteEndElement();
                    }

                    // writing case detail flagging logic result table
                    if (flags.Count > 0)
                    {
                        // Flag rows are combined with OR into temp3, but the flag verdict also
                        // depends on the inclusion and exclusion results.
                        xmlOut.WriteStartElement("rulesFlag");
                        xmlOut.WriteAttributeString("header", "Flags (Numerator Inclusions)");
                        xmlOut.WriteStartElement("tr");
                        xmlOut.WriteElementString("td", "Flag");
                        xmlOut.WriteElementString("td1", "Logic");
                        xmlOut.WriteElementString("td2", "Result");
                        xmlOut.WriteEndElement();
                        var i = 1;
                        var temp3 = false;
                        foreach (flag flg in flags)
                        {
                            xmlOut.WriteStartElement("tr");
                            xmlOut.WriteElementString("td", "Flag Rule " + i.ToString());
                            xmlOut.WriteElementString("td1", flg._clause);
                            xmlOut.WriteElementString("td2", "Result = " + flg._result);
                            var quotedStrings = flg.GetTag().Split(',').ToArray();
                            foreach (string qs in quotedStrings)
                            {
                                xmlOut.WriteStartElement("links");
                                xmlOut.WriteElementString("linkText", qs);
                                xmlOut.WriteEndElement();
                            }

                            xmlOut.WriteElementString("comment", flg._comment);
                            var matchingCodes = getMatchCodes(dischargeRowData, flg._clause, quotedStrings, formats);
                            foreach (var kv in matchingCodes)
                            {
                                var td1 = kv.Key;
                                xmlOut.WriteElementString("td4", td1 ?? "");
                                foreach (var item in kv.Value)
                                {
                                    xmlOut.WriteElementString("td3", item ?? "");
                                }
                            }

                            xmlOut.WriteEndElement();
                            i++;
                            temp3 = temp3 || flg._result;
                        }

                        // The flag verdict needs inclusion, no exclusion, and at least one true
                        // flag. If temp1 is false or temp2 is true, the case is reported as
                        // outside the denominator whatever the flags say. The single | is a
                        // non-short-circuit OR with the same result as ||.
                        if(temp1 && !temp2 && temp3) xmlOut.WriteElementString("caseresult", "Case is flagged for the numerator");
                        else if(!temp1 | temp2) xmlOut.WriteElementString("caseresult", "Case is not in the denominator so it can not be flagged");
                        else if(temp1 && !temp2 && !temp3) xmlOut.WriteElementString("caseresult", "Case is not flagged for the numerator");
                        xmlOut.WriteEndElement();
                    }

                    // Closes indicatorDataSetGroup. The unconditional close after the
                    // procedure-code section then ends the report element opened at the start.
                    xmlOut.WriteEndElement();

                    // writing case detail variable list table
                    if (procCodeAll.Count > 0)
                    {
                        xmlOut.WriteStartElement("procedureCode");
                        xmlOut.WriteAttributeString("header", "Procedure Codes");
                        foreach (var procCode in procCodeAll)
                        {
                            xmlOut.WriteStartElement("set");
                            xmlOut.WriteAttributeString("name", procCode.Key.ToString());
                            foreach (var proc in procCode.Value)
                            {
                                xmlOut.WriteStartElement("item");
                                xmlOut.WriteAttributeString("code", proc.Key.ToString());
                                xmlOut.WriteAttributeString("description", proc.Value.ToString());
                                xmlOut.WriteEndElement();
                            }

                            xmlOut.WriteEndElement();
                        }

                        xmlOut.WriteEndElement();
                    }

                    // Close the case detail xml file
                    xmlOut.WriteEndElement();
                    xmlOut.WriteEndDocument();
                    // Flush and Close write out the buffered document before the using block
                    // disposes the writer.
                    xmlOut.Flush();
                    xmlOut.Close();
                }

                // The success message is sent only when every step above finished without an
                // exception.
                OnProgressChanged(new ProgressCallBackEvent { Message = "OUTFILE Success: saved as " + simoutputPath });
            }
            catch (Exception ex)
            {
                // Any exception in the method is reported with its message and stack trace and
                // then swallowed. The caller carries on, and the output file may be missing or
                // incomplete.
                OnErrorOccurred(new ErrorCallBackEvent { Message = ex.Message, StackTrace = ex.StackTrace });
            }
        }
    }
}
