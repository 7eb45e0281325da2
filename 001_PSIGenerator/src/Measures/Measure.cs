/*
 * Reads a comma-separated discharge file with a header row, screens each record with
 * required-field and age rules, derives ICD version, strata and PSI denominator and numerator
 * values, and writes one CSV line per accepted record plus aggregated JSON files and a summary
 * report. Generate builds an Operators instance from the "flags" argument and loads the format
 * file through MeasureHelper.SetupFormatFile. It then runs generate on a worker task, and generate
 * calls PSI_HOSP_MEASURES_OUTFILE_MEAS; delete is a separate entry that writes only rejected
 * records to a deletion file. Within a record every value is read and written as a string in
 * dischargeRowData.Dict. The measure blocks run in a fixed order because they reuse and overwrite
 * the shared ORDAY, MPRDAY, MPRDAY_LAST and MPRCNT entries that the PS4 to PS15 helpers read.
 * Errors during generation are reported through OnErrorOccurred rather than thrown, except that a
 * pending cancellation is rethrown as OperationCanceledException.
 */
using DalvoVik.Generator.Common;
using DalvoVik.Generator.Infrastructure;
using DalvoVik.Generator.Infrastructure.Models;
using DalvoVik.Generator.Infrastructure.Models.Events;
using DalvoVik.Generator.Infrastructure.Models.Generator;
using Newtonsoft.Json;
using PSIGenerator.Helpers;
using PSIGenerator.Helpers.Measure;
using PSIGenerator.Macros;
using PSIGenerator.RACalculation;
using PSIGenerator.RACalculation.Comorbs;
using PSIGenerator.RACalculation.Regvars;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using File = System.IO.File;

namespace PSIGenerator.Measures
{
    [Generator("PSI", "generate")]
    public class Measure : GeneratorBase
    {
        /// <summary>
        /// This function will generate the indicator and write the output to a disk
        /// </summary>
        public void generate(Operators operators, RADictionary raDictionary, string inputdata, string outputfolder, CancellationToken cancellationToken = default)
        {
            // A token that is already cancelled stops the run here with OperationCanceledException
            // before any file is opened; Generate awaits this method on a worker task and catches
            // that exception.
            cancellationToken.ThrowIfCancellationRequested();
            // Only the measure output is produced on this path; the deletion file comes from
            // delete. The output name is fixed, and StreamWriter truncates an existing file, so
            // each run into the same folder replaces the previous
            // PSI_HOSP_MEASURES_OUTFILE_MEAS.csv.
            PSI_HOSP_MEASURES_OUTFILE_MEAS(operators, raDictionary, inputdata, outputfolder, "PSI_HOSP_MEASURES_OUTFILE_MEAS.csv", cancellationToken);
        }

        /// <summary>
        /// This function will generate the indicator DELFILE.
        /// </summary>
        public void delete(string inputdata, string outputfolder)
        {   
            // A new Operators instance is created here, so flags parsed and set in Generate are
            // set on a different instance; whatever GetControlVar returns below, for example for
            // &MDC_PROVIDED., comes from this one.
            Operators operators = new Operators();
            PSI_HOSP_MEASURES_DELFILE(operators, inputdata, outputfolder, "PSI_HOSP_MEASURES_DELFILE.csv");
        }

        /// <summary>
        /// Writes one CSV line per input record that fails the screening rules, keeping the input
        /// line number and eight identifying fields so each rejected record can be traced back to
        /// the input. The input must begin with a header line, because values are found by column
        /// name rather than by position. Any exception, such as an empty input file, a non-numeric
        /// AGE or a row with fewer fields than the header, is reported through OnErrorOccurred and
        /// ends the scan, leaving the lines written so far in the file.
        /// </summary>
        public void PSI_HOSP_MEASURES_DELFILE(Operators operators, string inputdata, string outputfolder, string outputfile)
        {
            // The deletion file is placed in outputfolder under the name the caller passes in.
            string outfilePath = Path.Combine(outputfolder, outputfile);
            // Both streams are opened before the try, so a missing input file or an unwritable
            // folder throws to the caller instead of being reported; once execution is inside the
            // try, the finally block closes both on every path.
            StreamReader reader = new StreamReader(inputdata);
            StreamWriter writer = new StreamWriter(outfilePath);
            int irownum = 0;
            // Counts only the rejected records written to the deletion file.
            int rownum = 0;

            List<string> HH = new List<string>(); // header
            Dictionary<string, string> OLIST = new Dictionary<string, string>(); // contains all the variables to pass to the output file
            // LH2 names the columns copied from the input, and LH names the keys created in OLIST;
            // a column is filled only when its name is in both lists. Here both lists hold the
            // same eight names.
            List<string> LH2 = new List<string> { // Header Variables
            "KEY", "HOSPID", "SEX", "AGE", "DX1", "MDC", "YEAR", "DQTR"};
            List<string> LH = new List<string> { //Dictionary Variables to check the header with
            "KEY","HOSPID","SEX","AGE","DX1","MDC","YEAR","DQTR"};


            try
            {
                // Write Header
                writer.WriteLine("ROWNUM,KEY,HOSPID,SEX,AGE,DX1,MDC,YEAR,DQTR");

                // Read Header
                string inputdataheader = reader.ReadLine();
                // The header is upper-cased so that the upper-case names in LH2 match whatever
                // case the input uses; the data values themselves keep their case. Rows are split
                // on every comma in the same way, so field i of a row pairs with header name i.
                List<string> AH = inputdataheader.ToUpper().Split(new[] { "," }, StringSplitOptions.None).ToList();
                
                //Add Dictionary variables to OLIST
                foreach (string xh in LH)
                {
                    // A duplicate name in LH is skipped instead of making Dictionary.Add throw.
                    if (!OLIST.ContainsKey(xh))
                    {
                        OLIST.Add(xh, "");
                    }
                }
                // OLIST set of keys is the set of dictionary variables.
                HH = new List<string>(OLIST.Keys);

                // Loop over each row
                irownum++; // number of rows read in the file
                // The header is reported as row 1 before the loop, and the same message is raised
                // again for each data row, so listeners receive one progress event per input line.
                OnProgressChanged(new ProgressCallBackEvent() { Message = $"DELFILE Rows: {irownum}" });
                while (!reader.EndOfStream)
                {
                    // Zero Dictionary variables, in HH set
                    foreach (string xh in HH)
                    {
                        // Every value is cleared before the next row is read, so a column missing
                        // from the header yields an empty string rather than the previous row's
                        // value.
                        OLIST[xh] = string.Empty;
                    }

                    bool reject = false; // boolean for whether the row is rejected
                    string inputString = reader.ReadLine()!;
                    // Fields are taken by plain comma splitting, matching how the header was split
                    // above.
                    string[] fields = inputString.Split(',');

                    irownum++; // number of rows read in the file
                    // A progress event is raised for every record, which is the only per-row
                    // feedback while a large file is scanned.
                    OnProgressChanged(new ProgressCallBackEvent() { Message = $"DELFILE Rows: {irownum}" });


                    /*Populate OLIST with values: Takes values in fields, and it's respective column name in AH, populates OLIST with the respective
                     *value in fields
                     */
                    foreach (string xh in LH2)
                    {
                        if (OLIST.ContainsKey(xh))
                        {
                            // AH.IndexOf returns -1 for a column absent from the header, and such
                            // a column gets an empty value. A row with fewer fields than the
                            // header throws IndexOutOfRangeException here, which ends the scan
                            // through the catch below.
                            OLIST[xh] = AH.IndexOf(xh) >= 0 ? fields[AH.IndexOf(xh)] : "";
                        }
                    }

                    DischargeRowData dischargeRowData = new DischargeRowData();
                    // The nested conditions that follow keep a record only when AGE is 0 or more,
                    // AGE is at least 18 or the principal diagnosis is in MDC14PRINDX, the
                    // principal diagnosis is not in MDC15PRINDX, none of SEX, DX1, DQTR and YEAR
                    // is missing, and MDC is present when &MDC_PROVIDED. is "1". The right side of
                    // each AGE comparison always parses its literal, so AGE is compared with 0 and
                    // 18. An empty AGE is read as -1 and rejected. The measure output chain
                    // applies the same rules and also rejects DRG "999".
                    dischargeRowData.Init(OLIST, false);


                    // FILTERING THE INPUT DATA.
                    if (int.Parse(string.IsNullOrEmpty(dischargeRowData.Dict["AGE"]) ? "-1" : dischargeRowData.Dict["AGE"]) >= int.Parse(string.IsNullOrEmpty("0") ? "-1" : "0")) // >=
                        if (int.Parse(string.IsNullOrEmpty(dischargeRowData.Dict["AGE"]) ? "-1" : dischargeRowData.Dict["AGE"]) >= int.Parse(string.IsNullOrEmpty("18") ? "-1" : "18") ||
                        (Macro.MDX1(dischargeRowData, operators, "MDC14PRINDX").Equals("1")))
                            if (!Macro.MDX1(dischargeRowData, operators, "MDC15PRINDX").Equals("1") &&
                            !Macro.missing(operators, dischargeRowData.Dict["SEX"]).Equals("1")&&
                            !Macro.missing(operators, dischargeRowData.Dict["DX1"]).Equals("1") &&
                            !Macro.missing(operators, dischargeRowData.Dict["DQTR"]).Equals("1") &&
                            !Macro.missing(operators, dischargeRowData.Dict["YEAR"]).Equals("1"))
                            {
                                // When &MDC_PROVIDED. is anything other than "1", MDC is not
                                // required, and the empty branch leaves reject false.
                                if (operators.GetControlVar("&MDC_PROVIDED.") != "1" || !Macro.missing(operators, dischargeRowData.Dict["MDC"]).Equals("1"))
                                {
                                }
                                else
                                {
                                    // Reached when MDC is required and missing.
                                    reject = true;
                                }
                            }
                            else
                            {
                                // Reached when the principal diagnosis is in MDC15PRINDX or any of
                                // SEX, DX1, DQTR and YEAR is missing.
                                reject = true;
                            }
                        else
                        {
                            // Reached when AGE is under 18 and the principal diagnosis is outside
                            // MDC14PRINDX; for example AGE 17 with such a diagnosis is rejected
                            // and written.
                            reject = true;
                        }
                    else
                    {
                        // Reached when AGE is below 0, including an empty AGE read as -1; a
                        // non-numeric AGE throws instead and ends the scan.
                        reject = true;
                    }

                    // Rejected rows are written to the deletion file.
                    if (reject)
                    {
                        rownum++; // Increment rownum in location of row_write = '1'.
                        // Columns follow the header written above: the input line number, then the
                        // eight identifying fields as they were read. Values are written without
                        // quoting, so a comma inside a value would shift the later columns.
                        writer.WriteLine(string.Format("{0},{1},{2},{3},{4},{5},{6},{7},{8}",
                            irownum, dischargeRowData.Dict["KEY"], dischargeRowData.Dict["HOSPID"], dischargeRowData.Dict["SEX"], dischargeRowData.Dict["AGE"],
                            dischargeRowData.Dict["DX1"], dischargeRowData.Dict["MDC"], dischargeRowData.Dict["YEAR"], dischargeRowData.Dict["DQTR"]
                        ));
                    }

                }

                // Success is reported only when the loop reaches the end of the input without an
                // exception.
                OnProgressChanged(new ProgressCallBackEvent() { Message = $"DELFILE Success: saved as {outfilePath}" });
            }
            catch (Exception ex)
            {
                // The error is reported, not rethrown, so delete returns normally even after a
                // failure; rows written before the error remain in the file once finally closes
                // it.
                OnErrorOccurred(new ErrorCallBackEvent() { Message = $"Error: {ex.Message}" , StackTrace = ex.StackTrace ?? ""});
            }
            finally
            {
                // The writer is flushed and closed on every path, including after a reported
                // error, so the partial deletion file is complete up to the failing row.
                writer.Flush();
                writer.Close();
                writer.Dispose();
                reader.Close();
                reader.Dispose();

            }

        }
        /// <summary>
        /// Screens each input record with the same rules as the deletion file plus a DRG check,
        /// derives the PSI values for each accepted record, and appends the record both to the
        /// output CSV and to the running aggregate in data. The CSV columns are those of fieldList,
        /// which is extended by Regvar.AddRARatesVars and by &amp;NDX.; a column in fieldList that
        /// is neither copied from the input nor derived below is written empty. After the loop the
        /// aggregates are written as JSON, and a summary report is then built from the closed CSV.
        /// A non-cancellation exception is reported and returns early, which skips the summary
        /// report.
        /// </summary>
        public void PSI_HOSP_MEASURES_OUTFILE_MEAS(Operators operators, RADictionary raDictionary, string inputdata, string outputfolder, string outputfile, CancellationToken cancellationToken = default)
        {
            // The CSV lands in outputfolder, and the summary report at the end is written to the
            // same folder because it is derived from this path.
            string outfilePath = Path.Combine(outputfolder, outputfile);
            StreamReader reader = new StreamReader(inputdata);
            StreamWriter writer = new StreamWriter(outfilePath);
            // Counts input lines with the header as 1, so the first data record has ROWNUM 2; the
            // same number is passed to AggregationCalculator as currentRow and is reported with
            // any error.
            int irownum = 0;
            int rownum = 0;
            try
            {
            // Running aggregate keyed by report name. AggregationCalculator receives it with each
            // accepted record and returns the updated dictionary, which replaces it; after the
            // loop its "QuickReport" entry feeds the expected-rate calculation and each entry is
            // written to its own JSON file.
            Dictionary<string, dynamic> data = new Dictionary<string, dynamic>();

            // Output columns in write order. ROWNUM must stay first, because the record builder
            // below starts a fresh line when it meets ROWNUM and drops anything appended before
            // it.
            List<string> fieldList = "ROWNUM,KEY,HOSPID,DRG,MDC,MDRG,YEAR,DQTR,AGE,SEX,AGECAT,SEXCAT,RACECAT,PAYCAT,LOS,COVIDDX,CMR_AIDS,CMR_ALCOHOL,CMR_ANEMDEF,CMR_AUTOIMMUNE,CMR_BLDLOSS,CMR_CANCER_LYMPH,CMR_CANCER_LEUK,CMR_CANCER_METS,CMR_CANCER_NSITU,CMR_CANCER_SOLID,CMR_CBVD,CMR_COAG,CMR_DEMENTIA,CMR_DEPRESS,CMR_DIAB_CX,CMR_DIAB_UNCX,CMR_DRUG_ABUSE,CMR_HF,CMR_HTN_CX,CMR_HTN_UNCX,CMR_LIVER_MLD,CMR_LIVER_SEV,CMR_LUNG_CHRONIC,CMR_NEURO_MOVT,CMR_NEURO_OTH,CMR_NEURO_SEIZ,CMR_OBESE,CMR_PARALYSIS,CMR_PERIVASC,CMR_PSYCHOSES,CMR_PULMCIRC,CMR_RENLFL_MOD,CMR_RENLFL_SEV,CMR_THYROID_HYPO,CMR_THYROID_OTH,CMR_ULCER_PEPTIC,CMR_VALVE,CMR_WGHTLOSS,TRNSFER,DNR,MEDICDR,RegVarPS04_DVT_PE_ANY,RegVarPS04_DVT_PE_SEVERE,RegVarPS04_PNEUMONIA_ANY,RegVarPS04_PNEUMONIA_SEVERE,RegVarPS04_SEPSIS_ANY,RegVarPS04_SEPSIS_SEVERE,RegVarPS04_SHOCK_ANY,RegVarPS04_SHOCK_SEVERE,RegVarPS04_GIHEMORRHAGE_ANY,RegVarPS04_GIHEMORRHAGE_SEVERE,TPPS02,TPPS03,TPPS04,TPPS04_DVT_PE,TPPS04_PNEUMONIA,TPPS04_SEPSIS,TPPS04_SHOCK,TPPS04_GIHEMORRHAGE,TPPS05,TPPS06,TPPS07,TPPS08,TPPS08_HIP_FX,TPPS08_OTHER_FX,TPPS09,TPPS10,TPPS11,TPPS12,TPPS13,TPPS14,TPPS14_OPEN,TPPS14_NONOPEN,TPPS15,TPPS18,TPPS19,PPPS02,PPPS03,PPPS04,PPPS04_DVT_PE,PPPS04_PNEUMONIA,PPPS04_SEPSIS,PPPS04_SHOCK,PPPS04_GIHEMORRHAGE,PPPS05,PPPS06,PPPS07,PPPS08,PPPS08_HIP_FX,PPPS08_OTHER_FX,PPPS09,PPPS10,PPPS11,PPPS12,PPPS13,PPPS14,PPPS14_OPEN,PPPS14_NONOPEN,PPPS15,PPPS18,PPPS19,HPPS13,HPPS15".Split(',').Select(h => h.Trim()).ToList();
            // Diagnosis and POA columns follow in DX/DXPOA pairs, then ICDVER; further pairs are
            // appended later when &NDX. exceeds Operators.MAXDIAGS.
            fieldList.AddRange("DX1,DXPOA1,DX2,DXPOA2,DX3,DXPOA3,DX4,DXPOA4,DX5,DXPOA5,DX6,DXPOA6,DX7,DXPOA7,DX8,DXPOA8,DX9,DXPOA9,DX10,DXPOA10,DX11,DXPOA11,DX12,DXPOA12,DX13,DXPOA13,DX14,DXPOA14,DX15,DXPOA15,DX16,DXPOA16,DX17,DXPOA17,DX18,DXPOA18,DX19,DXPOA19,DX20,DXPOA20,DX21,DXPOA21,DX22,DXPOA22,DX23,DXPOA23,DX24,DXPOA24,DX25,DXPOA25,DX26,DXPOA26,DX27,DXPOA27,DX28,DXPOA28,DX29,DXPOA29,DX30,DXPOA30,DX31,DXPOA31,DX32,DXPOA32,DX33,DXPOA33,DX34,DXPOA34,DX35,DXPOA35,ICDVER".Split(',').Select(h => h.Trim()));

            // The Regvar instance is used only to extend the column list; the Comorb instance is
            // reused for every accepted record to add comorbidity flags before aggregation.
            Regvar regvar = new Regvar();
            Comorb comorb = new Comorb();

            // The returned list replaces fieldList, so any names Regvar adds become output columns
            // and, through the OLIST loops below, row keys as well.
            fieldList = regvar.AddRARatesVars(fieldList);
            // Read Header
            var headerline = reader.ReadLine().ToUpper().Split(new[] { "," }, StringSplitOptions.None);
            // Upper-cased header names. Lookups by name use the upper-case names in LH2, so a
            // header name that differs only in case still matches, while any other difference
            // leaves the column treated as absent.
            List<string> AH = headerline.ToList();
            Dictionary<string, string> OLIST = new Dictionary<string, string>(); // contains all the variables to pass to the output file

            // Every key given an empty starting value in OLIST for each record: input columns,
            // intermediate values such as ORDAY, MPRDAY, MPRCNT and the flag_ and _cd entries, and
            // the derived results. Keys that the blocks below read before assigning, for example
            // COVIDD_cd or flag_PSI15_Denom, start empty because they are listed here. Mixed-case
            // names are never matched against the upper-cased header because they are not in LH2.
            List<string> LH = new List<string> { //Dictionary Variables to check the header with
            "KEY","HOSPID","DRG","MDC","MDRG","YEAR","DQTR","AGE","SEX","AGECAT","SEXCAT",
            "RACECAT","PAYCAT","LOS","COVIDDX",
            "CMR_AIDS","CMR_ALCOHOL","CMR_ANEMDEF","CMR_AUTOIMMUNE",
            "CMR_BLDLOSS","CMR_CANCER_LYMPH","CMR_CANCER_LEUK","CMR_CANCER_METS",
            "CMR_CANCER_NSITU","CMR_CANCER_SOLID","CMR_CBVD","CMR_COAG",
            "CMR_DEMENTIA","CMR_DEPRESS","CMR_DIAB_CX","CMR_DIAB_UNCX","CMR_DRUG_ABUSE",
            "CMR_HF","CMR_HTN_CX","CMR_HTN_UNCX","CMR_LIVER_MLD",
            "CMR_LIVER_SEV","CMR_LUNG_CHRONIC","CMR_NEURO_MOVT","CMR_NEURO_OTH","CMR_NEURO_SEIZ",
            "CMR_OBESE","CMR_PARALYSIS","CMR_PERIVASC","CMR_PSYCHOSES","CMR_PULMCIRC",
            "CMR_RENLFL_MOD","CMR_RENLFL_SEV","CMR_THYROID_HYPO","CMR_THYROID_OTH",
            "CMR_ULCER_PEPTIC","CMR_VALVE","CMR_WGHTLOSS","TRNSFER","DNR","MEDICDR",
            "RegVarPS04_DVT_PE_ANY","RegVarPS04_DVT_PE_SEVERE",
            "RegVarPS04_PNEUMONIA_ANY","RegVarPS04_PNEUMONIA_SEVERE",
            "RegVarPS04_SEPSIS_ANY","RegVarPS04_SEPSIS_SEVERE",
            "RegVarPS04_SHOCK_ANY","RegVarPS04_SHOCK_SEVERE",
            "RegVarPS04_GIHEMORRHAGE_ANY","RegVarPS04_GIHEMORRHAGE_SEVERE",
            "TPPS02","TPPS03","TPPS04","TPPS04_DVT_PE","TPPS04_PNEUMONIA","TPPS04_SEPSIS",
            "TPPS04_SHOCK","TPPS04_GIHEMORRHAGE","TPPS05","TPPS06","TPPS07",
            "TPPS08","TPPS08_HIP_FX","TPPS08_OTHER_FX",
            "TPPS09","TPPS10","TPPS11","TPPS12","TPPS13",
            "TPPS14","TPPS14_OPEN","TPPS14_NONOPEN",
            "TPPS15","TPPS18","TPPS19","PPPS02","PPPS03",
            "PPPS04","PPPS04_DVT_PE","PPPS04_PNEUMONIA","PPPS04_SEPSIS","PPPS04_SHOCK",
            "PPPS04_GIHEMORRHAGE","PPPS05","PPPS06","PPPS07","PPPS08",
            "PPPS08_HIP_FX","PPPS08_OTHER_FX",
            "PPPS09","PPPS10","PPPS11","PPPS12",
            "PPPS13","PPPS14","PPPS14_OPEN","PPPS14_NONOPEN","PPPS15",
            "PPPS18","PPPS19","HPPS13","HPPS15",
            "RACE","PAY1","DISP","ASOURCE","POINTOFORIGINUB04","ATYPE","DX1","DX2",
            "DX3","DX4","DX5","DX6","DX7","DX8","DX9","DX10",
            "DX11","DX12","DX13","DX14","DX15","DX16","DX17","DX18",
            "DX19","DX20","DX21","DX22","DX23","DX24","DX25","DX26",
            "DX27","DX28","DX29","DX30","DX31","DX32","DX33","DX34",
            "DX35","PR1","PR2","PR3","PR4",
            "PR5","PR6","PR7","PR8","PR9",
            "PR10","PR11","PR12","PR13","PR14",
            "PR15","PR16","PR17","PR18","PR19",
            "PR20","PR21","PR22","PR23","PR24",
            "PR25","PR26","PR27","PR28","PR29",
            "PR30","PRDAY1","PRDAY2","PRDAY3","PRDAY4",
            "PRDAY5","PRDAY6","PRDAY7","PRDAY8","PRDAY9",
            "PRDAY10","PRDAY11","PRDAY12","PRDAY13","PRDAY14",
            "PRDAY15","PRDAY16","PRDAY17","PRDAY18","PRDAY19","PRDAY20","PRDAY21","PRDAY22","PRDAY23","PRDAY24",
            "PRDAY25","PRDAY26","PRDAY27","PRDAY28","PRDAY29","PRDAY30","DXPOA1","DXPOA2","DXPOA3","DXPOA4","DXPOA5","DXPOA6","DXPOA7","DXPOA8","DXPOA9","DXPOA10","DXPOA11","DXPOA12",
            "DXPOA13","DXPOA14","DXPOA15","DXPOA16",
            "DXPOA17","DXPOA18","DXPOA19","DXPOA20",
            "DXPOA21","DXPOA22","DXPOA23","DXPOA24",
            "DXPOA25","DXPOA26","DXPOA27","DXPOA28",
            "DXPOA29","DXPOA30","DXPOA31","DXPOA32",
            "DXPOA33","DXPOA34","DXPOA35","PR1DAY","PR2DAY","PR1INDX","MPRDAYCD","flag_PSI15_Denom","PRCLS1","PRCLS2",
            "PRCLS3","PRCLS4","CHK_FTR5PR","ICDVER",
            "SURGIDR","LOWMODR", "ORCNT", "ORDAY","COVIDD_cd","COVIDQ120D_cd","QPPS03","MPRDAY_LAST","QPPS05",
            "QPPS06",
            "QPPS07",
            "QPPS08",
            "QPPS09",
            "PS9_MPRDAY_HEMOTH2P",
            "PS9_MPRDAY_THROMBOLYTICP","MPRCNT","MPRDAY", "QPPS10","CARDIID_cd","CARDRID_cd","SHOCKID_cd","CRENLFD_cd",
            "QPPS11","QPPS12","DEEPVIB_cd","PULMOID_cd","MPRCNTV", "QPPS13","flag_IMMUNHD","flag_TRANSPP","flag_IMMUITD","flag_HEPFA2D",
            "flag_HEPFA3D","MPRDAYA","MPRDAYA2","MPRDAY_LAST_B","ABWALLCD_cd","flag_MDX_ABWALLCD", "PSI15_denom_numer","QPPS15",
            "PRCLASS_m"
            }; // HeaderList

            // Names copied from input columns when the header has them; every other key in OLIST
            // is produced by the code below. The PRDAY entries in this list may still be blanked
            // per record when &PRDAY. is "0".
            List<string> LH2 = new List<string> { // Header Variables
            "KEY",
            "HOSPID",
            "DRG",
            "MDC",
            "SEX",
            "AGE",
            "RACE",
            "YEAR",
            "DQTR",
            "PAY1",
            "DISP",
            "LOS",
            "ASOURCE",
            "POINTOFORIGINUB04",
            "ATYPE",
            "DX1",
            "DX2",
            "DX3",
            "DX4",
            "DX5",
            "DX6",
            "DX7",
            "DX8",
            "DX9",
            "DX10",
            "DX11",
            "DX12",
            "DX13",
            "DX14",
            "DX15",
            "DX16",
            "DX17",
            "DX18",
            "DX19",
            "DX20",
            "DX21",
            "DX22",
            "DX23",
            "DX24",
            "DX25",
            "DX26",
            "DX27",
            "DX28",
            "DX29",
            "DX30",
            "DX31",
            "DX32",
            "DX33",
            "DX34",
            "DX35",
            "PR1",
            "PR2",
            "PR3",
            "PR4",
            "PR5",
            "PR6",
            "PR7",
            "PR8",
            "PR9",
            "PR10",
            "PR11",
            "PR12",
            "PR13",
            "PR14",
            "PR15",
            "PR16",
            "PR17",
            "PR18",
            "PR19",
            "PR20",
            "PR21",
            "PR22",
            "PR23",
            "PR24",
            "PR25",
            "PR26",
            "PR27",
            "PR28",
            "PR29",
            "PR30",
            "PRDAY1",
            "PRDAY2",
            "PRDAY3",
            "PRDAY4",
            "PRDAY5",
            "PRDAY6",
            "PRDAY7",
            "PRDAY8",
            "PRDAY9",
            "PRDAY10",
            "PRDAY11",
            "PRDAY12",
            "PRDAY13",
            "PRDAY14",
            "PRDAY15",
            "PRDAY16",
            "PRDAY17",
            "PRDAY18",
            "PRDAY19",
            "PRDAY20",
            "PRDAY21",
            "PRDAY22",
            "PRDAY23",
            "PRDAY24",
            "PRDAY25",
            "PRDAY26",
            "PRDAY27",
            "PRDAY28",
            "PRDAY29",
            "PRDAY30",
            "DXPOA1",
            "DXPOA2",
            "DXPOA3",
            "DXPOA4",
            "DXPOA5",
            "DXPOA6",
            "DXPOA7",
            "DXPOA8",
            "DXPOA9",
            "DXPOA10",
            "DXPOA11",
            "DXPOA12",
            "DXPOA13",
            "DXPOA14",
            "DXPOA15",
            "DXPOA16",
            "DXPOA17",
            "DXPOA18",
            "DXPOA19",
            "DXPOA20",
            "DXPOA21",
            "DXPOA22",
            "DXPOA23",
            "DXPOA24",
            "DXPOA25",
            "DXPOA26",
            "DXPOA27",
            "DXPOA28",
            "DXPOA29",
            "DXPOA30",
            "DXPOA31",
            "DXPOA32",
            "DXPOA33",
            "DXPOA34",
            "DXPOA35" // HeaderList2
            }; 


            // When &NDX. parses to a count above Operators.MAXDIAGS, the extra DX and DXPOA names
            // are added to the output columns, the OLIST keys and the copied columns alike; a
            // non-numeric or smaller &NDX. leaves the fixed lists unchanged. For example, &NDX.
            // equal to MAXDIAGS plus 2 adds two DX/DXPOA pairs to each list.
            if (int.TryParse(operators.GetControlVar("&NDX."), out int ndx) && ndx > Operators.MAXDIAGS)
            {
                OnProgressChanged(new ProgressCallBackEvent() { Message = $"Updating header based on number of diagnosis codes" });

                for (int i = Operators.MAXDIAGS + 1; i <= ndx; i++)
                {
                    fieldList.Add($"DX{i}");
                    fieldList.Add($"DXPOA{i}");

                    LH.Add($"DX{i}");
                    LH.Add($"DXPOA{i}");

                    LH2.Add($"DX{i}");
                    LH2.Add($"DXPOA{i}");
                }
            }
            // Extra procedure names are added only to LH and LH2, not to fieldList, because
            // procedure codes and days are read by the measure logic but are not output columns.
            if (int.TryParse(operators.GetControlVar("&NPR."), out int npr) && npr > Operators.MAXPROCS)
            {
                OnProgressChanged(new ProgressCallBackEvent() { Message = $"Updating header based on number of procedure codes" });

                for (int i = Operators.MAXPROCS + 1; i <= npr; i++)
                {
                    LH.Add($"PR{i}");
                    LH.Add($"PRDAY{i}");

                    LH2.Add($"PR{i}");
                    LH2.Add($"PRDAY{i}");
                }
            }

            // LH keys are added first and fieldList names second; a name in both lists is added
            // once, so the second loop only adds output-only names such as ROWNUM and those
            // returned by Regvar.
            foreach (string x in LH) // Populate OLIST with variables of LH, sets the set equal to ( " ")
            {
                if (!OLIST.ContainsKey(x))
                    OLIST.Add(x, "");
            }

            foreach (string x in fieldList)
            {
                if (!OLIST.ContainsKey(x))
                    OLIST.Add(x, "");
            }

            // The header line is written once, before any record, in the same order the record
            // builder uses, so each value lines up with its header.
            writer.WriteLine(string.Join(",", fieldList.ToList()));
            List<string> HH = new List<string>(OLIST.Keys); // OLIST keys are the variables declared or set as result variables by the end of the program (LH).

            // TPPS_PREVENT_INDICATORS and PPPS_PREVENT_INDICATORS are paired by position: the
            // postprocessing loop sets the PPPS name at index i from the TPPS name at index i, so
            // a new indicator must be added to both lists at the same index. Each list has 25
            // names, and the TPPS list is also passed to AggregationCalculator as TP.
            List<string> TPPS_PREVENT_INDICATORS = new List<string>
            {
                "TPPS02", "TPPS03", "TPPS04", "TPPS04_DVT_PE", "TPPS04_PNEUMONIA", "TPPS04_SEPSIS", "TPPS04_SHOCK", "TPPS04_GIHEMORRHAGE",
                "TPPS05", "TPPS06", "TPPS07", "TPPS08",
                "TPPS08_HIP_FX", "TPPS08_OTHER_FX", "TPPS09", "TPPS10", "TPPS11", "TPPS12", "TPPS13", "TPPS14",
                "TPPS14_OPEN", "TPPS14_NONOPEN", "TPPS15", "TPPS18", "TPPS19"
            };

            List<string> PPPS_PREVENT_INDICATORS = new List<string>
            {
                "PPPS02", "PPPS03", "PPPS04", "PPPS04_DVT_PE", "PPPS04_PNEUMONIA", "PPPS04_SEPSIS", "PPPS04_SHOCK", "PPPS04_GIHEMORRHAGE",
                "PPPS05", "PPPS06","PPPS07", "PPPS08", "PPPS08_HIP_FX", "PPPS08_OTHER_FX", "PPPS09",
                "PPPS10", "PPPS11", "PPPS12", "PPPS13", "PPPS14", "PPPS14_OPEN", "PPPS14_NONOPEN", "PPPS15", "PPPS18", "PPPS19"
            };

            irownum += 1;
            // The header counts as row 1 in the progress messages, matching the numbering used for
            // ROWNUM.
            OnProgressChanged(new ProgressCallBackEvent() { Message = $"OUTFILE Rows: {irownum}" });
            // Loop over each row
            while (!reader.EndOfStream)
            {
                // A default token can never be cancelled, so the check is skipped for it. A
                // requested cancellation throws here inside the try; the catch reports it and
                // rethrows, and the finally block closes both files.
                if (cancellationToken != default && cancellationToken.IsCancellationRequested)
                    cancellationToken.ThrowIfCancellationRequested();

                // Zero variables
                foreach (string x in HH)
                {
                    // Every key is cleared before each record, so values derived for the previous
                    // record, such as CHK_FTR5PR, the _cd flags or HPPS13, cannot carry over into
                    // this one.
                    OLIST[x] = string.Empty;
                }

                // Holds "0" or "1"; only a record that still has "0" after all the checks is
                // written and aggregated.
                string reject = "0"; // boolean for whether the row is rejected
                string inputString = reader.ReadLine()!;
                // Fields are split on every comma, matching the split of the header, so field i
                // pairs with header name i.
                string[] fields = inputString.Split(',');


                irownum += 1; // number of rows read in the file
                OnProgressChanged(new ProgressCallBackEvent() { Message = $"OUTFILE Rows: {irownum}" });


                List<string> PRDAY_AH = new List<string>();
                // PRDAY1 up to PRDAY&NPR. are collected so they can be blanked when &PRDAY. is
                // "0"; int.Parse needs &NPR. to be numeric, and the list is rebuilt for every
                // record.
                for (int i = 1; i <= int.Parse(operators.GetControlVar("&NPR.")); i++)
                {
                    PRDAY_AH.Add($"PRDAY{i}");
                }
                /*Populate OLIST with values: Takes values in fields, and it's respective column name in AH, populates OLIST with the respective
                 *value in fields
                 */
                foreach (string x in LH2)
                {
                    if (OLIST.ContainsKey(x))
                    {
                        // Skip PRDAY if specified.
                        if (operators.GetControlVar("&PRDAY.").Equals("0") && PRDAY_AH.Contains(x))
                        {
                            // With day data switched off, PRDAY values stay empty even when the
                            // input has them; PS4 to PS14 also require &PRDAY. "1" before
                            // comparing days, so none of their day checks runs.
                            OLIST[x] = "";
                        }
                        else
                        {
                            // A column absent from the header gets CreateFakePAY1_RACE's value:
                            // "999" for RACE and PAY1, which later falls into category 6 of the
                            // PAYCAT and RACECAT switches, and an empty string otherwise. A row
                            // shorter than the header throws IndexOutOfRangeException, which ends
                            // the whole run through the catch below.
                            OLIST[x] = AH.IndexOf(x) >= 0 ? fields[AH.IndexOf(x)] : CreateFakePAY1_RACE(x);
                        }
                    }
                }

                DischargeRowData dischargeRowData = new DischargeRowData();
                // A fresh DischargeRowData for each record is built from the current OLIST values;
                // every derivation below reads and writes its Dict, and this Dict is what gets
                // written and aggregated.
                dischargeRowData.Init(OLIST, false);

                //SEX>'0'


                if (Macro.missing(operators, dischargeRowData.Dict["SEX"]).Equals("1"))
                {
                    // A missing SEX sets reject, and the else branch below is then skipped, so the
                    // record falls through to the end of the loop without being written or
                    // aggregated; the continue statements in the later checks have the same
                    // outcome.
                    reject = "1";
                }

                if (reject == "1") { }
                else
                {

                    // AGE>=0 AGE>=18

                    if (int.Parse(string.IsNullOrEmpty(dischargeRowData.Dict["AGE"]) ? "-1" : dischargeRowData.Dict["AGE"]) < int.Parse(string.IsNullOrEmpty("0") ? "-1" : "0"))
                    {
                        // AGE below 0 is rejected, including an empty AGE read as -1; a
                        // non-numeric AGE throws FormatException here and stops the whole run
                        // through the catch.
                        reject = "1";
                    }

                    // Each continue skips the rest of the record, so every later check runs only
                    // when all earlier checks passed.
                    if (reject == "1") { continue; }
                    else
                    {

                        if (int.Parse(string.IsNullOrEmpty(dischargeRowData.Dict["AGE"]) ? "-1" : dischargeRowData.Dict["AGE"]) < int.Parse(string.IsNullOrEmpty("18") ? "-1" : "18") &&
                            !Macro.MDX1(dischargeRowData, operators, "MDC14PRINDX").Equals("1"))
                        {
                            // Records under 18 are kept only when the principal diagnosis falls in
                            // MDC14PRINDX; AGE 17 with any other principal diagnosis is rejected.
                            reject = "1";
                        }

                        if (reject == "1") { continue; }
                        else
                        {

                            if (Macro.MDX1(dischargeRowData, operators, "MDC15PRINDX").Equals("1"))
                            {
                                // A principal diagnosis in MDC15PRINDX is rejected at every age.
                                reject = "1";
                            }

                            if (reject == "1") { continue; }
                            else
                            {

                                if (Macro.missing(operators, dischargeRowData.Dict["DX1"]).Equals("1"))
                                {
                                    // DX1, DQTR and YEAR are each required; Macro.missing decides
                                    // what counts as missing.
                                    reject = "1";
                                }

                                if (reject == "1") { continue; }
                                else
                                {

                                    if (Macro.missing(operators, dischargeRowData.Dict["DQTR"]).Equals("1"))
                                    {
                                        reject = "1";
                                    }

                                    if (reject == "1") { continue; }
                                    else
                                    {

                                        if (Macro.missing(operators, dischargeRowData.Dict["YEAR"]).Equals("1"))
                                        {
                                            reject = "1";
                                        }

                                        if (reject == "1") { continue; }
                                        else
                                        {

                                            // Check for Valid MS-DRGs.

                                            if (dischargeRowData.Dict["DRG"] == "999")
                                            {
                                                // DRG is matched as the exact string "999"; the
                                                // deletion file has no such check.
                                                reject = "1";
                                            }

                                            if (reject == "1") { continue; }
                                            else
                                            {

                                                // MDC>'0'
                                                if (operators.GetControlVar("&MDC_PROVIDED.") == "1" && Macro.missing(operators, dischargeRowData.Dict["MDC"]).Equals("1"))
                                                {
                                                    // MDC is required only when &MDC_PROVIDED. is "1".
                                                    reject = "1";
                                                }

                                                if (reject == "1") { continue; }
                                                else
                                                {

                                                    // ICDVER starts at "0" and is then set from YEAR and
                                                    // DQTR, each version covering quarter 4 of one year
                                                    // and quarters 1 to 3 of the next. For example, YEAR
                                                    // "2019" with DQTR "4" gives "37", and YEAR "2016"
                                                    // with DQTR "2" gives "33". Matching is exact string
                                                    // comparison, so DQTR "04" matches no range.
                                                    dischargeRowData.Dict["ICDVER"] = "0";

                                                    if (("2015".Split(',').ToList().Contains(dischargeRowData.Dict["YEAR"]) && "4".Split(',').ToList().Contains(dischargeRowData.Dict["DQTR"])) ||
                                                        ("2016".Split(',').ToList().Contains(dischargeRowData.Dict["YEAR"]) && "1,2,3".Split(',').ToList().Contains(dischargeRowData.Dict["DQTR"])))
                                                    {
                                                        dischargeRowData.Dict["ICDVER"] = "33";
                                                    }
                                                    else if (("2016".Split(',').ToList().Contains(dischargeRowData.Dict["YEAR"]) && "4".Split(',').ToList().Contains(dischargeRowData.Dict["DQTR"])) ||
                                                        ("2017".Split(',').ToList().Contains(dischargeRowData.Dict["YEAR"]) && "1,2,3".Split(',').ToList().Contains(dischargeRowData.Dict["DQTR"])))
                                                    {
                                                        dischargeRowData.Dict["ICDVER"] = "34";
                                                    }
                                                    else if (("2017".Split(',').ToList().Contains(dischargeRowData.Dict["YEAR"]) && "4".Split(',').ToList().Contains(dischargeRowData.Dict["DQTR"])) ||
                                                        ("2018".Split(',').ToList().Contains(dischargeRowData.Dict["YEAR"]) && "1,2,3".Split(',').ToList().Contains(dischargeRowData.Dict["DQTR"])))
                                                    {
                                                        dischargeRowData.Dict["ICDVER"] = "35";
                                                    }
                                                    else if (("2018".Split(',').ToList().Contains(dischargeRowData.Dict["YEAR"]) && "4".Split(',').ToList().Contains(dischargeRowData.Dict["DQTR"])) ||
                                                        ("2019".Split(',').ToList().Contains(dischargeRowData.Dict["YEAR"]) && "1,2,3".Split(',').ToList().Contains(dischargeRowData.Dict["DQTR"])))
                                                    {
                                                        dischargeRowData.Dict["ICDVER"] = "36";
                                                    }
                                                    else if (("2019".Split(',').ToList().Contains(dischargeRowData.Dict["YEAR"]) && "4".Split(',').ToList().Contains(dischargeRowData.Dict["DQTR"])) ||
                                                        ("2020".Split(',').ToList().Contains(dischargeRowData.Dict["YEAR"]) && "1,2,3".Split(',').ToList().Contains(dischargeRowData.Dict["DQTR"])))
                                                    {
                                                        dischargeRowData.Dict["ICDVER"] = "37";
                                                    }
                                                    else if (("2020".Split(',').ToList().Contains(dischargeRowData.Dict["YEAR"]) && "4".Split(',').ToList().Contains(dischargeRowData.Dict["DQTR"])) ||
                                                        ("2021".Split(',').ToList().Contains(dischargeRowData.Dict["YEAR"]) && "1,2,3".Split(',').ToList().Contains(dischargeRowData.Dict["DQTR"])))
                                                    {
                                                        dischargeRowData.Dict["ICDVER"] = "38";
                                                    }
                                                    else if (("2021".Split(',').ToList().Contains(dischargeRowData.Dict["YEAR"]) && "4".Split(',').ToList().Contains(dischargeRowData.Dict["DQTR"])) ||
                                                        ("2022".Split(',').ToList().Contains(dischargeRowData.Dict["YEAR"]) && "1,2,3".Split(',').ToList().Contains(dischargeRowData.Dict["DQTR"])))
                                                    {
                                                        dischargeRowData.Dict["ICDVER"] = "39";
                                                    }
                                                    else if (("2022".Split(',').ToList().Contains(dischargeRowData.Dict["YEAR"]) && "4".Split(',').ToList().Contains(dischargeRowData.Dict["DQTR"])) ||
                                                        ("2023".Split(',').ToList().Contains(dischargeRowData.Dict["YEAR"]) && "1,2,3".Split(',').ToList().Contains(dischargeRowData.Dict["DQTR"])))
                                                    {
                                                        dischargeRowData.Dict["ICDVER"] = "40";
                                                    }
                                                    else if (("2023".Split(',').ToList().Contains(dischargeRowData.Dict["YEAR"]) && "4".Split(',').ToList().Contains(dischargeRowData.Dict["DQTR"])) ||
                                                        ("2024".Split(',').ToList().Contains(dischargeRowData.Dict["YEAR"]) && "1,2,3".Split(',').ToList().Contains(dischargeRowData.Dict["DQTR"])))
                                                    {
                                                        dischargeRowData.Dict["ICDVER"] = "41";
                                                    }
                                                    else
                                                    {
                                                        // Any pair not matched above, such as 2015 quarters
                                                        // 1 to 3, 2024 quarter 4 or a later year, also gets
                                                        // "41", so ICDVER is never left at "0" and never
                                                        // empty.
                                                        dischargeRowData.Dict["ICDVER"] = "41";
                                                    }


                                                    // Major Diagnostic Category and MS-DRGs
                                                    if (Macro.MDR(dischargeRowData, operators, "MEDIC2R").Equals("1"))
                                                    {
                                                        // MEDICDR and SURGIDR are each "1" when the DRG is
                                                        // in the MEDIC2R or SURGI2R list used by Macro.MDR.
                                                        // Both can be "0", and most measure blocks below
                                                        // require at least one of them.
                                                        dischargeRowData.Dict["MEDICDR"] = "1";
                                                    }
                                                    else
                                                    {
                                                        dischargeRowData.Dict["MEDICDR"] = "0";
                                                    }

                                                    if (Macro.MDR(dischargeRowData, operators, "SURGI2R").Equals("1"))
                                                    {
                                                        dischargeRowData.Dict["SURGIDR"] = "1";
                                                    }
                                                    else
                                                    {
                                                        dischargeRowData.Dict["SURGIDR"] = "0";
                                                    }

                                                    // For ICDVER below 38, a DRG in SURGI2R_PREV is
                                                    // treated as surgical and not medical; ICDVER "37"
                                                    // with such a DRG ends with SURGIDR "1" and MEDICDR
                                                    // "0". ICDVER is always set by this point, so the -1
                                                    // fallback never applies here.
                                                    if (Macro.MDR(dischargeRowData, operators, "SURGI2R_PREV").Equals("1") &&
                                                        int.Parse(string.IsNullOrEmpty(dischargeRowData.Dict["ICDVER"]) ? "-1" : dischargeRowData.Dict["ICDVER"]) < int.Parse(string.IsNullOrEmpty("38") ? "-1" : "38"))
                                                    {
                                                        dischargeRowData.Dict["SURGIDR"] = "1";
                                                        dischargeRowData.Dict["MEDICDR"] = "0";
                                                    }



                                                    // The DRG is formatted with Z3 and that result is
                                                    // mapped through DRGF2T to give MDRG; LOWMODR is
                                                    // then looked up from MDRG, and only a LOWMODR of
                                                    // "1" admits the record to PSI 02 below.
                                                    dischargeRowData.Dict["MDRG"] = Macro.put(operators, Macro.put(operators, dischargeRowData.Dict["DRG"], "Z3")!, "DRGF2T");
                                                    dischargeRowData.Dict["LOWMODR"] = Macro.put(operators, dischargeRowData.Dict["MDRG"], "LOWMODR");


                                                    // Overall Stratum
                                                    switch (dischargeRowData.Dict["PAY1"])
                                                    {
                                                        case "1":
                                                            // PAY1 values "1" to "5" pass through unchanged;
                                                            // anything else, including an empty value and the
                                                            // "999" from CreateFakePAY1_RACE, becomes "6".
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
                                                    switch (dischargeRowData.Dict["RACE"])
                                                    {
                                                        case "1":
                                                            // RACE follows the same mapping: "1" to "5" pass
                                                            // through, everything else becomes "6".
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


                                                    // AGECAT

                                                    if (int.Parse(string.IsNullOrEmpty(dischargeRowData.Dict["AGE"]) ? "-1" : dischargeRowData.Dict["AGE"]) < int.Parse(string.IsNullOrEmpty("18") ? "-1" : "18"))
                                                    {
                                                        // Bands are "0" under 18, "1" for 18 to 39, "2" for
                                                        // 40 to 64, "3" for 65 to 74 and "4" for 75 and
                                                        // over; for example AGE 45 gives "2". Only records
                                                        // under 18 with an MDC14PRINDX principal diagnosis
                                                        // reach the "0" band, since other minors were
                                                        // rejected above.
                                                        dischargeRowData.Dict["AGECAT"] = "0";
                                                    }
                                                    else if (int.Parse(string.IsNullOrEmpty("18") ? "-1" : "18") <= int.Parse(string.IsNullOrEmpty(dischargeRowData.Dict["AGE"]) ? "-1" : dischargeRowData.Dict["AGE"]) &&
                                                        int.Parse(string.IsNullOrEmpty(dischargeRowData.Dict["AGE"]) ? "-1" : dischargeRowData.Dict["AGE"]) <
                                                        int.Parse(string.IsNullOrEmpty("40") ? "-1" : "40"))
                                                    {
                                                        dischargeRowData.Dict["AGECAT"] = "1";
                                                    }
                                                    else if (int.Parse(string.IsNullOrEmpty("40") ? "-1" : "40") <= int.Parse(string.IsNullOrEmpty(dischargeRowData.Dict["AGE"]) ? "-1" : dischargeRowData.Dict["AGE"]) &&
                                                        int.Parse(string.IsNullOrEmpty(dischargeRowData.Dict["AGE"]) ? "-1" : dischargeRowData.Dict["AGE"]) <
                                                        int.Parse(string.IsNullOrEmpty("65") ? "-1" : "65"))
                                                    {
                                                        dischargeRowData.Dict["AGECAT"] = "2";
                                                    }
                                                    else if (int.Parse(string.IsNullOrEmpty("65") ? "-1" : "65") <= int.Parse(string.IsNullOrEmpty(dischargeRowData.Dict["AGE"]) ? "-1" : dischargeRowData.Dict["AGE"]) &&
                                                        int.Parse(string.IsNullOrEmpty(dischargeRowData.Dict["AGE"]) ? "-1" : dischargeRowData.Dict["AGE"]) <
                                                        int.Parse(string.IsNullOrEmpty("75") ? "-1" : "75"))
                                                    {
                                                        dischargeRowData.Dict["AGECAT"] = "3";
                                                    }
                                                    else if (int.Parse(string.IsNullOrEmpty("75") ? "-1" : "75") <= int.Parse(string.IsNullOrEmpty(dischargeRowData.Dict["AGE"]) ? "-1" : dischargeRowData.Dict["AGE"]))
                                                    {
                                                        dischargeRowData.Dict["AGECAT"] = "4";
                                                    }
                                                    else
                                                    {
                                                        dischargeRowData.Dict["AGECAT"] = "0";
                                                    }



                                                    // SEXCAT

                                                    switch (dischargeRowData.Dict["SEX"])
                                                    {
                                                        case "1":
                                                            // SEX "1" and "2" pass through; any other
                                                            // non-missing code, such as "3", becomes "0".
                                                            dischargeRowData.Dict["SEXCAT"] = "1";
                                                            break;
                                                        case "2":
                                                            dischargeRowData.Dict["SEXCAT"] = "2";
                                                            break;
                                                        default:
                                                            dischargeRowData.Dict["SEXCAT"] = "0";
                                                            break;
                                                    }




                                                    // Operating Room
                                                    dischargeRowData.Dict["ORCNT"] = Macro.ORCNT(dischargeRowData, operators);



                                                    // COVID-19

                                                    dischargeRowData.Dict["COVIDDX"] = "0";

                                                    // PSI 02 component
                                                    if (Macro.MDX2Q2(dischargeRowData, operators, "COVIDD").Equals("1"))
                                                    {
                                                        // COVIDD_cd and COVIDQ120D_cd stay empty unless
                                                        // MDX2Q2 returns "1"; both feed the COVIDDX decision
                                                        // below.
                                                        dischargeRowData.Dict["COVIDD_cd"] = "1";
                                                    }

                                                    // PSI 03 component
                                                    if (Macro.MDX2Q2(dischargeRowData, operators, "COVIDQ120D").Equals("1"))
                                                    {
                                                        dischargeRowData.Dict["COVIDQ120D_cd"] = "1";
                                                    }

                                                    // COVIDDX depends on the discharge date: after 2020
                                                    // it uses the COVIDD list, in 2020 quarter 1 the
                                                    // COVIDQ120D list, in 2020 quarters 2 to 4 COVIDD
                                                    // again, and before 2020 it stays "0". In each case
                                                    // a principal-diagnosis match from MDX1 or the flag
                                                    // set above is enough. A non-numeric YEAR throws
                                                    // here and ends the run.
                                                    if (int.Parse(string.IsNullOrEmpty(dischargeRowData.Dict["YEAR"]) ? "-1" : dischargeRowData.Dict["YEAR"]) > int.Parse(string.IsNullOrEmpty("2020") ? "-1" : "2020"))
                                                    {
                                                        if (Macro.MDX1(dischargeRowData, operators, "COVIDD").Equals("1") || dischargeRowData.Dict["COVIDD_cd"] == "1")
                                                        {
                                                            dischargeRowData.Dict["COVIDDX"] = "1";
                                                        }
                                                    }
                                                    else
                                                    {
                                                        if ("2020".Split(',').ToList().Contains(dischargeRowData.Dict["YEAR"]))
                                                        {
                                                            if ("1".Split(',').ToList().Contains(dischargeRowData.Dict["DQTR"]))
                                                            {
                                                                if (Macro.MDX1(dischargeRowData, operators, "COVIDQ120D").Equals("1") || dischargeRowData.Dict["COVIDQ120D_cd"] == "1")
                                                                {
                                                                    dischargeRowData.Dict["COVIDDX"] = "1";
                                                                }
                                                            }
                                                            else
                                                            {
                                                                if ("2,3,4".Split(',').ToList().Contains(dischargeRowData.Dict["DQTR"]))
                                                                {
                                                                    if (Macro.MDX1(dischargeRowData, operators, "COVIDD").Equals("1") || dischargeRowData.Dict["COVIDD_cd"] == "1")
                                                                    {
                                                                        dischargeRowData.Dict["COVIDDX"] = "1";
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }

                                                    // Labeling Declared QIs
                                                    LABEL_QIS(operators, "flag=0", "qi_num=PS02", "qi_name=PSI 02 Death Rate in Low-Mortality Diagnosis Related Groups (DRGs)");
                                                    LABEL_QIS(operators, "flag=0", "qi_num=PS03", "qi_name=PSI 03 Pressure Ulcer Rate");
                                                    LABEL_QIS(operators, "flag=1", "qi_num=PS04", "qi_name=PSI 04 Death Rate among Surgical Inpatients with Serious Treatable Complications");
                                                    LABEL_QIS(operators, "flag=1", "qi_num=PS04_DVT_PE", "qi_name=PSI 04 Death Rate among Surgical Inpatients with Serious Treatable Complications Stratum: Deep Vein Thrombosis/Pulmonary Embolism (DVT/PE)");
                                                    LABEL_QIS(operators, "flag=1", "qi_num=PS04_PNEUMONIA", "qi_name=PSI 04 Death Rate among Surgical Inpatients with Serious Treatable Complications Stratum: Pneumonia");
                                                    LABEL_QIS(operators, "flag=1", "qi_num=PS04_SEPSIS", "qi_name=PSI 04 Death Rate among Surgical Inpatients with Serious Treatable Complications Stratum: Sepsis");
                                                    LABEL_QIS(operators, "flag=1", "qi_num=PS04_SHOCK", "qi_name=PSI 04 Death Rate among Surgical Inpatients with Serious Treatable Complications Stratum: Shock/Cardiac Arrest");
                                                    LABEL_QIS(operators, "flag=1", "qi_num=PS04_GIHEMORRHAGE", "qi_name=PSI 04 Death Rate among Surgical Inpatients with Serious Treatable Complications Stratum: Gastrointestinal (GI)Hemorrhage/Acute Ulcer");
                                                    LABEL_QIS(operators, "flag=0", "qi_num=PS05", "qi_name=PSI 05 Retained Surgical Item or Unretrieved Device Fragment Count");
                                                    LABEL_QIS(operators, "flag=0", "qi_num=PS06", "qi_name=PSI 06 Iatrogenic Pneumothorax Rate");
                                                    LABEL_QIS(operators, "flag=0", "qi_num=PS07", "qi_name=PSI 07 Central Venous Catheter-Related Blood Stream Infection Rate");
                                                    LABEL_QIS(operators, "flag=0", "qi_num=PS08", "qi_name=PSI 08 In-Hospital Fall-Associated Fracture Rate");
                                                    LABEL_QIS(operators, "flag=0", "qi_num=PS08_hip_fx", "qi_name=PSI 08 In-Hospital Fall with Hip Fracture Rate Component");
                                                    LABEL_QIS(operators, "flag=0", "qi_num=PS08_other_fx", "qi_name=PSI 08 In-Hospital Fall with Other Fracture Rate Component");
                                                    LABEL_QIS(operators, "flag=1", "qi_num=PS09", "qi_name=PSI 09 Postoperative Hemorrhage or Hematoma Rate");
                                                    LABEL_QIS(operators, "flag=1", "qi_num=PS10", "qi_name=PSI 10 Postoperative Acute Kidney Injury Requiring Dialysis Rate");
                                                    LABEL_QIS(operators, "flag=1", "qi_num=PS11", "qi_name=PSI 11 Postoperative Respiratory Failure Rate");
                                                    LABEL_QIS(operators, "flag=1", "qi_num=PS12", "qi_name=PSI 12 Perioperative Pulmonary Embolism or Deep Vein Thrombosis Rate");
                                                    LABEL_QIS(operators, "flag=0", "qi_num=PS13", "qi_name=PSI 13 Postoperative Sepsis Rate");
                                                    LABEL_QIS(operators, "flag=1", "qi_num=PS14", "qi_name=PSI 14 Postoperative Wound Dehiscence Rate");
                                                    LABEL_QIS(operators, "flag=1", "qi_num=PS14_OPEN", "qi_name=PSI 14 Postoperative Wound Dehiscence Rate Stratum: Open Approach");
                                                    LABEL_QIS(operators, "flag=1", "qi_num=PS14_NONOPEN", "qi_name=PSI 14 Postoperative Wound Dehiscence Rate Stratum: Non-Open Approach");
                                                    LABEL_QIS(operators, "flag=1", "qi_num=PS15", "qi_name=PSI 15 Abdominopelvic Accidental Puncture or Laceration Rate");
                                                    LABEL_QIS(operators, "flag=0", "qi_num=PS18", "qi_name=PSI 18 Obstetric Trauma Rate - Vaginal Delivery With Instrument");
                                                    LABEL_QIS(operators, "flag=0", "qi_num=PS19", "qi_name=PSI 19 Obstetric Trauma Rate - Vaginal Delivery Without Instrument");




                                                    // DNR
                                                    if (Macro.MDX2Q2(dischargeRowData, operators, "DNR").Equals("1"))
                                                    {
                                                        // DNR is "1" when MDX2Q2 matches the DNR list and
                                                        // "0" otherwise, so it is never empty for an
                                                        // accepted record.
                                                        dischargeRowData.Dict["DNR"] = "1";
                                                    }
                                                    else
                                                    {
                                                        dischargeRowData.Dict["DNR"] = "0";
                                                    }


                                                    //PSI 02
                                                    if (dischargeRowData.Dict["LOWMODR"].Equals("1"))
                                                    {
                                                        // Only LOWMODR "1" records enter PSI 02; they start
                                                        // at "0" and become "1" for DISP "20". The
                                                        // exclusions then blank the value, and an empty DISP
                                                        // or DISP "2" blanks it too, so an empty TPPS02
                                                        // marks a record outside the measure. For example,
                                                        // LOWMODR "1" and DISP "20" with no TRAUMID,
                                                        // IMMUNID, IMMUNIP or CANCEID match gives "1".
                                                        dischargeRowData.Dict["TPPS02"] = "0";

                                                        if ("20".Split(',').ToList().Contains(dischargeRowData.Dict["DISP"]))
                                                        {
                                                            dischargeRowData.Dict["TPPS02"] = "1";
                                                        }

                                                        if (Macro.MDX(dischargeRowData, operators, "TRAUMID").Equals("1") || Macro.MDX(dischargeRowData, operators, "IMMUNID").Equals("1") ||
                                                        Macro.MPR(dischargeRowData, operators, "IMMUNIP").Equals("1") || Macro.MDX(dischargeRowData, operators, "CANCEID").Equals("1"))
                                                        {
                                                            dischargeRowData.Dict["TPPS02"] = "";
                                                        }

                                                        if (string.IsNullOrEmpty(dischargeRowData.Dict["DISP"]) || dischargeRowData.Dict["DISP"] == "2")
                                                        {
                                                            dischargeRowData.Dict["TPPS02"] = "";
                                                        }
                                                    }

                                                    if (dischargeRowData.Dict["MEDICDR"].Equals("1") || dischargeRowData.Dict["SURGIDR"].Equals("1"))
                                                    {
                                                        // Macro.PSI03_SITESPEC receives the row, and
                                                        // whatever it leaves in TPPS03 is then subject to
                                                        // the exclusions below.
                                                        Macro.PSI03_SITESPEC(dischargeRowData, operators);
                                                        if (Macro.MDX(dischargeRowData, operators, "BURNDX").Equals("1"))
                                                        {
                                                            dischargeRowData.Dict["TPPS03"] = "";
                                                        }

                                                        if (Macro.MDX(dischargeRowData, operators, "EXFOLIATXD").Equals("1"))
                                                        {
                                                            dischargeRowData.Dict["TPPS03"] = "";
                                                        }

                                                        if (Macro.MDX1(dischargeRowData, operators, "MDC14PRINDX").Equals("1"))
                                                        {
                                                            dischargeRowData.Dict["TPPS03"] = "";
                                                        }

                                                        // A length of stay under 3 days excludes the record;
                                                        // an empty LOS is read as -1 and is excluded too.
                                                        if (int.Parse(string.IsNullOrEmpty(dischargeRowData.Dict["LOS"]) ? "-1" : dischargeRowData.Dict["LOS"]) < int.Parse(string.IsNullOrEmpty("3") ? "-1" : "3"))
                                                        {
                                                            dischargeRowData.Dict["TPPS03"] = "";
                                                        }

                                                        if (string.IsNullOrEmpty(dischargeRowData.Dict["TPPS03"]))
                                                        {
                                                            // QPPS03 is cleared together with TPPS03 so the two
                                                            // stay blank as a pair.
                                                            dischargeRowData.Dict["QPPS03"] = "";
                                                        }

                                                    }



                                                    // ORDAY and MPRDAY_LAST are computed for the FTR5PR
                                                    // list so PS4 can set CHK_FTR5PR, which the PSI 04
                                                    // shock conditions treat like a secondary FTR5DX
                                                    // diagnosis. PS4's return value is not used; its
                                                    // effect is the CHK_FTR5PR entry it writes.
                                                    dischargeRowData.Dict["ORDAY"] = Macro.ORDAY(dischargeRowData, operators, "FTR5PR");
                                                    dischargeRowData.Dict["MPRDAY_LAST"] = Macro.MPRDAY_LAST(dischargeRowData, operators, "FTR5PR");
                                                    PS4(dischargeRowData, operators);
                                                    // ORDAY is recomputed with "BLANK" because the PSI
                                                    // 04 denominator below needs this value: SURGIDR
                                                    // "1", ORCNT above 0, ORDAY from 0 to 2 or ATYPE
                                                    // "3", and AGE from 18 to 89 or an MDC14PRINDX
                                                    // principal diagnosis. An empty ORDAY is read as -1
                                                    // and fails the range, leaving only ATYPE "3" to
                                                    // admit the record; AGE 90 is admitted only through
                                                    // MDC14PRINDX.
                                                    dischargeRowData.Dict["ORDAY"] = Macro.ORDAY(dischargeRowData, operators, "BLANK");




                                                    // PSI 04
                                                    if (dischargeRowData.Dict["SURGIDR"].Equals("1") && int.Parse(string.IsNullOrEmpty(dischargeRowData.Dict["ORCNT"]) ? "-1" : dischargeRowData.Dict["ORCNT"]) > int.Parse(string.IsNullOrEmpty("0") ? "-1" : "0") &&
                                                        (int.Parse(string.IsNullOrEmpty("0") ? "-1" : "0") <= int.Parse(string.IsNullOrEmpty(dischargeRowData.Dict["ORDAY"]) ? "-1" : dischargeRowData.Dict["ORDAY"]) &&
                                                        int.Parse(string.IsNullOrEmpty(dischargeRowData.Dict["ORDAY"]) ? "-1" : dischargeRowData.Dict["ORDAY"]) <= int.Parse(string.IsNullOrEmpty("2") ? "-1" : "2")
                                                        || "3".Split(',').ToList().Contains(dischargeRowData.Dict["ATYPE"])) && (int.Parse(string.IsNullOrEmpty("17") ? "-1" : "17") < int.Parse(string.IsNullOrEmpty(dischargeRowData.Dict["AGE"]) ? "-1" : dischargeRowData.Dict["AGE"]) &&
                                                        int.Parse(string.IsNullOrEmpty(dischargeRowData.Dict["AGE"]) ? "-1" : dischargeRowData.Dict["AGE"]) < int.Parse(string.IsNullOrEmpty("90") ? "-1" : "90") ||
                                                        Macro.MDX1(dischargeRowData, operators, "MDC14PRINDX").Equals("1")))
                                                    {
                                                        // TPPS04 is set only when at least one stratum
                                                        // qualifies: a secondary diagnosis in that stratum's
                                                        // list (or CHK_FTR5PR for shock) that is not also
                                                        // the principal diagnosis, with none of that
                                                        // stratum's exclusions. The stratum blocks further
                                                        // down repeat these conditions one stratum at a
                                                        // time.
                                                        if ((Macro.MDX2(dischargeRowData, operators, "FTR2DXB").Equals("1") && !Macro.MDX1(dischargeRowData, operators, "FTR2DXB").Equals("1") && !Macro.MDX1(dischargeRowData, operators, "OBEMBOL").Equals("1"))
                                                            || (Macro.MDX2(dischargeRowData, operators, "FTR3DX").Equals("1") && !Macro.MDX1(dischargeRowData, operators, "FTR3DX").Equals("1") && !Macro.MDX1(dischargeRowData, operators, "FTR3EXA").Equals("1")
                                                            && !Macro.MDX(dischargeRowData, operators, "FTR3EXB").Equals("1")
                                                            && !"4".Split(',').ToList().Contains(dischargeRowData.Dict["MDC"]) && !Macro.MPR(dischargeRowData, operators, "LUNGCIP").Equals("1"))
                                                            || (Macro.MDX2(dischargeRowData, operators, "FTR4DX").Equals("1") && !Macro.MDX1(dischargeRowData, operators, "FTR4DX").Equals("1") && !Macro.MDX1(dischargeRowData, operators, "INFECID").Equals("1"))
                                                            || ((Macro.MDX2(dischargeRowData, operators, "FTR5DX").Equals("1") || dischargeRowData.Dict["CHK_FTR5PR"].Equals("1")) && !Macro.MDX1(dischargeRowData, operators, "FTR5DX").Equals("1")
                                                            && !Macro.MDX1(dischargeRowData, operators, "FTR5EX").Equals("1") && !Macro.MDX1(dischargeRowData, operators, "HEMORID").Equals("1") && !Macro.MDX1(dischargeRowData, operators, "TRAUMID").Equals("1")
                                                            && !Macro.MDX1(dischargeRowData, operators, "GASTRID").Equals("1") && (!Macro.MDX2(dischargeRowData, operators, "FTR6GV").Equals("1") || !Macro.MDX1(dischargeRowData, operators, "FTR6QD").Equals("1"))
                                                            && !"4,5".Split(',').ToList().Contains(dischargeRowData.Dict["MDC"]))
                                                            || (Macro.MDX2(dischargeRowData, operators, "FTR6DX").Equals("1") && !Macro.MDX1(dischargeRowData, operators, "FTR6DX").Equals("1") && !Macro.MDX1(dischargeRowData, operators, "FTR6EX").Equals("1")
                                                            && !Macro.MDX1(dischargeRowData, operators, "TRAUMID").Equals("1") && !Macro.MDX1(dischargeRowData, operators, "ALCHLSM").Equals("1")
                                                            && (!Macro.MDX2(dischargeRowData, operators, "FTR6GV").Equals("1") || !Macro.MDX1(dischargeRowData, operators, "FTR6QD").Equals("1")) && !"6,7".Split(',').ToList().Contains(dischargeRowData.Dict["MDC"])))
                                                        {

                                                            // TPPS04 starts at "0" and becomes "1" for DISP
                                                            // "20"; for example DISP "20" with POINTOFORIGINUB04
                                                            // "1" keeps "1".
                                                            dischargeRowData.Dict["TPPS04"] = "0";
                                                            if ("20".Split(',').ToList().Contains(dischargeRowData.Dict["DISP"]))
                                                            {
                                                                dischargeRowData.Dict["TPPS04"] = "1";
                                                            }
                                                            // The double negation reads: blank the value when
                                                            // POINTOFORIGINUB04 is "F" or DISP is empty, and
                                                            // also when DISP is "2". Every stratum block below
                                                            // applies the same test.
                                                            if (!(!"F".Split(',').ToList().Contains(dischargeRowData.Dict["POINTOFORIGINUB04"]) && !string.IsNullOrEmpty(dischargeRowData.Dict["DISP"])) || dischargeRowData.Dict["DISP"] == "2")
                                                            {
                                                                dischargeRowData.Dict["TPPS04"] = "";
                                                            }

                                                        }

                                                    }



                                                    // PSI 04 indicator component
                                                    if (dischargeRowData.Dict["SURGIDR"].Equals("1") && int.Parse(string.IsNullOrEmpty(dischargeRowData.Dict["ORCNT"]) ? "-1" : dischargeRowData.Dict["ORCNT"]) > int.Parse(string.IsNullOrEmpty("0") ? "-1" : "0") &&
                                                        (int.Parse(string.IsNullOrEmpty("0") ? "-1" : "0") <= int.Parse(string.IsNullOrEmpty(dischargeRowData.Dict["ORDAY"]) ? "-1" : dischargeRowData.Dict["ORDAY"]) &&
                                                        int.Parse(string.IsNullOrEmpty(dischargeRowData.Dict["ORDAY"]) ? "-1" : dischargeRowData.Dict["ORDAY"]) <= int.Parse(string.IsNullOrEmpty("2") ? "-1" : "2")
                                                        || "3".Split(',').ToList().Contains(dischargeRowData.Dict["ATYPE"])) && (int.Parse(string.IsNullOrEmpty("17") ? "-1" : "17") < int.Parse(string.IsNullOrEmpty(dischargeRowData.Dict["AGE"]) ? "-1" : dischargeRowData.Dict["AGE"]) &&
                                                        int.Parse(string.IsNullOrEmpty(dischargeRowData.Dict["AGE"]) ? "-1" : dischargeRowData.Dict["AGE"]) < int.Parse(string.IsNullOrEmpty("90") ? "-1" : "90") ||
                                                        Macro.MDX1(dischargeRowData, operators, "MDC14PRINDX").Equals("1")))

                                                    {
                                                        // All ten RegVar flags start at "0" for every record
                                                        // in the PSI 04 denominator and can only be raised
                                                        // to "1" by the stratum scans; records outside the
                                                        // denominator keep them empty.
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

                                                        if (Macro.MDX2(dischargeRowData, operators, "FTR2DXB").Equals("1"))
                                                        {
                                                            // Each stratum value is set only when its
                                                            // secondary-diagnosis list matches, starting at "0",
                                                            // becoming "1" for DISP "20", and then being blanked
                                                            // by that stratum's own exclusions.
                                                            dischargeRowData.Dict["TPPS04_DVT_PE"] = "0";
                                                            if ("20".Split(',').ToList().Contains(dischargeRowData.Dict["DISP"]))
                                                            {
                                                                dischargeRowData.Dict["TPPS04_DVT_PE"] = "1";
                                                            }
                                                            if (Macro.MDX1(dischargeRowData, operators, "FTR2DXB").Equals("1"))
                                                            {
                                                                dischargeRowData.Dict["TPPS04_DVT_PE"] = "";
                                                            }

                                                            if (Macro.MDX1(dischargeRowData, operators, "OBEMBOL").Equals("1")) { dischargeRowData.Dict["TPPS04_DVT_PE"] = ""; }
                                                            if (!(!"F".Split(',').ToList().Contains(dischargeRowData.Dict["POINTOFORIGINUB04"]) && !string.IsNullOrEmpty(dischargeRowData.Dict["DISP"])) || dischargeRowData.Dict["DISP"] == "2")
                                                            {
                                                                dischargeRowData.Dict["TPPS04_DVT_PE"] = "";
                                                            }

                                                            // Every diagnosis slot up to &NDX. is scanned, the
                                                            // principal one included: a code in FTR2DXB with POA
                                                            // "Y" or "W" sets the ANY flag, and a code also in
                                                            // SEVDPEDX sets the SEVERE flag whatever its POA.
                                                            // For example, DX3 in both lists with DXPOA3 "N"
                                                            // sets only SEVERE. Dict must hold DX and DXPOA keys
                                                            // up to &NDX., which the header extension above
                                                            // provides.
                                                            for (int i = 1; i <= int.Parse(operators.GetControlVar("&NDX.")); i++)
                                                            {
                                                                if (Macro.put(operators, dischargeRowData.Dict[$"DX{i}"], "FTR2DXB") == "1")
                                                                {
                                                                    if ("Y,W".Split(',').ToList().Contains(dischargeRowData.Dict[$"DXPOA{i}"]))
                                                                    {
                                                                        dischargeRowData.Dict["RegVarPS04_DVT_PE_ANY"] = "1";
                                                                    }
                                                                    if (Macro.put(operators, dischargeRowData.Dict[$"DX{i}"], "SEVDPEDX") == "1")
                                                                    {
                                                                        dischargeRowData.Dict["RegVarPS04_DVT_PE_SEVERE"] = "1";
                                                                    }
                                                                }
                                                            }
                                                        }

                                                        if (Macro.MDX2(dischargeRowData, operators, "FTR3DX").Equals("1"))
                                                        {
                                                            dischargeRowData.Dict["TPPS04_PNEUMONIA"] = "0";
                                                            if ("20".Split(',').ToList().Contains(dischargeRowData.Dict["DISP"]))
                                                            {
                                                                dischargeRowData.Dict["TPPS04_PNEUMONIA"] = "1";
                                                            }
                                                            if (Macro.MDX1(dischargeRowData, operators, "FTR3DX").Equals("1")) { dischargeRowData.Dict["TPPS04_PNEUMONIA"] = ""; }
                                                            if (Macro.MDX1(dischargeRowData, operators, "FTR3EXA").Equals("1")) { dischargeRowData.Dict["TPPS04_PNEUMONIA"] = ""; }
                                                            if (Macro.MDX(dischargeRowData, operators, "FTR3EXB").Equals("1")) { dischargeRowData.Dict["TPPS04_PNEUMONIA"] = ""; }
                                                            if ("4".Split(',').ToList().Contains(dischargeRowData.Dict["MDC"])) { dischargeRowData.Dict["TPPS04_PNEUMONIA"] = ""; }
                                                            if (Macro.MPR(dischargeRowData, operators, "LUNGCIP").Equals("1")) { dischargeRowData.Dict["TPPS04_PNEUMONIA"] = ""; }
                                                            if (!(!"F".Split(',').ToList().Contains(dischargeRowData.Dict["POINTOFORIGINUB04"]) && !string.IsNullOrEmpty(dischargeRowData.Dict["DISP"])) || dischargeRowData.Dict["DISP"] == "2")
                                                            {
                                                                dischargeRowData.Dict["TPPS04_PNEUMONIA"] = "";
                                                            }



                                                            // The pneumonia scan follows the same pattern as the
                                                            // DVT/PE scan, using FTR3DX for the ANY flag and
                                                            // SEVPNEUDX for the SEVERE flag.
                                                            for (int j = 1; j <= int.Parse(operators.GetControlVar("&NDX.")); j++)
                                                            {
                                                                if (Macro.put(operators, dischargeRowData.Dict[$"DX{j}"], "FTR3DX") == "1")
                                                                {
                                                                    if ("Y,W".Split(',').ToList().Contains(dischargeRowData.Dict[$"DXPOA{j}"]))
                                                                    {
                                                                        dischargeRowData.Dict["RegVarPS04_PNEUMONIA_ANY"] = "1";
                                                                    }
                                                                    if (Macro.put(operators, dischargeRowData.Dict[$"DX{j}"], "SEVPNEUDX") == "1")
                                                                    {
                                                                        dischargeRowData.Dict["RegVarPS04_PNEUMONIA_SEVERE"] = "1";
                                                                    }
                                                                }
                                                            }
                                                        }

                                                        if (Macro.MDX2(dischargeRowData, operators, "FTR4DX").Equals("1"))
                                                        {
                                                            dischargeRowData.Dict["TPPS04_SEPSIS"] = "0";
                                                            if ("20".Split(',').ToList().Contains(dischargeRowData.Dict["DISP"]))
                                                            {
                                                                dischargeRowData.Dict["TPPS04_SEPSIS"] = "1";
                                                            }
                                                            if (Macro.MDX1(dischargeRowData, operators, "FTR4DX").Equals("1"))
                                                            {
                                                                dischargeRowData.Dict["TPPS04_SEPSIS"] = "";
                                                            }
                                                            if (Macro.MDX1(dischargeRowData, operators, "INFECID").Equals("1"))
                                                            {
                                                                dischargeRowData.Dict["TPPS04_SEPSIS"] = "";
                                                            }
                                                            if (!(!"F".Split(',').ToList().Contains(dischargeRowData.Dict["POINTOFORIGINUB04"]) && !string.IsNullOrEmpty(dischargeRowData.Dict["DISP"])) || dischargeRowData.Dict["DISP"] == "2")
                                                            {
                                                                dischargeRowData.Dict["TPPS04_SEPSIS"] = "";
                                                            }


                                                            // The sepsis scan uses FTR4DX and SEVSEPDX in the
                                                            // same way.
                                                            for (int k = 1; k <= int.Parse(operators.GetControlVar("&NDX.")); k++)
                                                            {
                                                                if (Macro.put(operators, dischargeRowData.Dict[$"DX{k}"], "FTR4DX") == "1")
                                                                {
                                                                    if ("Y,W".Split(',').ToList().Contains(dischargeRowData.Dict[$"DXPOA{k}"]))
                                                                    {
                                                                        dischargeRowData.Dict["RegVarPS04_SEPSIS_ANY"] = "1";
                                                                    }
                                                                    if (Macro.put(operators, dischargeRowData.Dict[$"DX{k}"], "SEVSEPDX") == "1")
                                                                    {
                                                                        dischargeRowData.Dict["RegVarPS04_SEPSIS_SEVERE"] = "1";
                                                                    }
                                                                }
                                                            }
                                                        }


                                                        // Shock qualifies through a secondary FTR5DX
                                                        // diagnosis or through CHK_FTR5PR set by PS4, so a
                                                        // record with a qualifying procedure day and no
                                                        // shock diagnosis still enters this stratum.
                                                        if (Macro.MDX2(dischargeRowData, operators, "FTR5DX").Equals("1") || dischargeRowData.Dict["CHK_FTR5PR"].Equals("1"))
                                                        {
                                                            dischargeRowData.Dict["TPPS04_SHOCK"] = "0";
                                                            if ("20".Split(',').ToList().Contains(dischargeRowData.Dict["DISP"]))
                                                            {
                                                                dischargeRowData.Dict["TPPS04_SHOCK"] = "1";
                                                            }
                                                            if (Macro.MDX1(dischargeRowData, operators, "FTR5DX").Equals("1")) { dischargeRowData.Dict["TPPS04_SHOCK"] = ""; }
                                                            if (Macro.MDX1(dischargeRowData, operators, "TRAUMID").Equals("1")) { dischargeRowData.Dict["TPPS04_SHOCK"] = ""; }
                                                            if (Macro.MDX1(dischargeRowData, operators, "HEMORID").Equals("1")) { dischargeRowData.Dict["TPPS04_SHOCK"] = ""; }
                                                            if (Macro.MDX1(dischargeRowData, operators, "GASTRID").Equals("1")) { dischargeRowData.Dict["TPPS04_SHOCK"] = ""; }
                                                            if (Macro.MDX1(dischargeRowData, operators, "FTR5EX").Equals("1")) { dischargeRowData.Dict["TPPS04_SHOCK"] = ""; }
                                                            if (Macro.MDX2(dischargeRowData, operators, "FTR6GV").Equals("1") && Macro.MDX1(dischargeRowData, operators, "FTR6QD").Equals("1")) { dischargeRowData.Dict["TPPS04_SHOCK"] = ""; }
                                                            if ("4,5".Split(',').ToList().Contains(dischargeRowData.Dict["MDC"])) { dischargeRowData.Dict["TPPS04_SHOCK"] = ""; }
                                                            if (!(!"F".Split(',').ToList().Contains(dischargeRowData.Dict["POINTOFORIGINUB04"]) && !string.IsNullOrEmpty(dischargeRowData.Dict["DISP"])) || dischargeRowData.Dict["DISP"] == "2") { dischargeRowData.Dict["TPPS04_SHOCK"] = ""; }

                                                            // The shock diagnosis scan uses FTR5DX and SEVSCKDX
                                                            // in the same way as the other strata.
                                                            for (int l = 1; l <= int.Parse(operators.GetControlVar("&NDX.")); l++)
                                                            {
                                                                if (Macro.put(operators, dischargeRowData.Dict[$"DX{l}"], "FTR5DX") == "1")
                                                                {
                                                                    if ("Y,W".Split(',').ToList().Contains(dischargeRowData.Dict[$"DXPOA{l}"]))
                                                                    {
                                                                        dischargeRowData.Dict["RegVarPS04_SHOCK_ANY"] = "1";
                                                                    }
                                                                    if (Macro.put(operators, dischargeRowData.Dict[$"DX{l}"], "SEVSCKDX") == "1")
                                                                    {
                                                                        dischargeRowData.Dict["RegVarPS04_SHOCK_SEVERE"] = "1";
                                                                    }
                                                                } // put of dx var
                                                            } // loop to max diag

                                                            // Any procedure in FTR5PR also marks shock as
                                                            // severe. The loop stops as soon as SEVERE is "1",
                                                            // including when the diagnosis scan already set it,
                                                            // in which case only PR1 is examined.
                                                            for (int m = 1; m <= int.Parse(operators.GetControlVar("&NPR.")); m++)
                                                            {
                                                                if (Macro.put(operators, dischargeRowData.Dict[$"PR{m}"], "FTR5PR") == "1")
                                                                {
                                                                    dischargeRowData.Dict["RegVarPS04_SHOCK_SEVERE"] = "1";
                                                                }
                                                                if (dischargeRowData.Dict["RegVarPS04_SHOCK_SEVERE"] == "1")
                                                                { break; }
                                                            } // loop to max procedure codes
                                                        }

                                                        if (Macro.MDX2(dischargeRowData, operators, "FTR6DX").Equals("1"))
                                                        {
                                                            dischargeRowData.Dict["TPPS04_GIHEMORRHAGE"] = "0";
                                                            if ("20".Split(',').ToList().Contains(dischargeRowData.Dict["DISP"]))
                                                            {
                                                                dischargeRowData.Dict["TPPS04_GIHEMORRHAGE"] = "1";
                                                            }
                                                            if (Macro.MDX1(dischargeRowData, operators, "FTR6DX").Equals("1")) { dischargeRowData.Dict["TPPS04_GIHEMORRHAGE"] = ""; }
                                                            if (Macro.MDX1(dischargeRowData, operators, "FTR6EX").Equals("1")) { dischargeRowData.Dict["TPPS04_GIHEMORRHAGE"] = ""; }
                                                            if (Macro.MDX1(dischargeRowData, operators, "TRAUMID").Equals("1")) { dischargeRowData.Dict["TPPS04_GIHEMORRHAGE"] = ""; }
                                                            if (Macro.MDX1(dischargeRowData, operators, "ALCHLSM").Equals("1")) { dischargeRowData.Dict["TPPS04_GIHEMORRHAGE"] = ""; }
                                                            if (Macro.MDX2(dischargeRowData, operators, "FTR6GV").Equals("1") && Macro.MDX1(dischargeRowData, operators, "FTR6QD").Equals("1"))
                                                            {
                                                                dischargeRowData.Dict["TPPS04_GIHEMORRHAGE"] = "";
                                                            }
                                                            if ("6,7".Split(',').ToList().Contains(dischargeRowData.Dict["MDC"])) { dischargeRowData.Dict["TPPS04_GIHEMORRHAGE"] = ""; }

                                                            if (!(!"F".Split(',').ToList().Contains(dischargeRowData.Dict["POINTOFORIGINUB04"]) && !string.IsNullOrEmpty(dischargeRowData.Dict["DISP"])) || dischargeRowData.Dict["DISP"] == "2")
                                                            {
                                                                dischargeRowData.Dict["TPPS04_GIHEMORRHAGE"] = "";
                                                            }



                                                            // The GI hemorrhage scan uses FTR6DX and SEVGIHDX in
                                                            // the same way.
                                                            for (int n = 1; n <= int.Parse(operators.GetControlVar("&NDX.")); n++)
                                                            {
                                                                if (Macro.put(operators, dischargeRowData.Dict[$"DX{n}"], "FTR6DX") == "1")
                                                                {
                                                                    if ("Y,W".Split(',').ToList().Contains(dischargeRowData.Dict[$"DXPOA{n}"]))
                                                                    {
                                                                        dischargeRowData.Dict["RegVarPS04_GIHEMORRHAGE_ANY"] = "1";
                                                                    }
                                                                    if (Macro.put(operators, dischargeRowData.Dict[$"DX{n}"], "SEVGIHDX") == "1")
                                                                    {
                                                                        dischargeRowData.Dict["RegVarPS04_GIHEMORRHAGE_SEVERE"] = "1";
                                                                    }
                                                                }
                                                            }
                                                        }

                                                        // Only one stratum keeps a value, chosen in the
                                                        // order shock, sepsis, pneumonia, GI hemorrhage,
                                                        // DVT/PE; the others are blanked. For example, a
                                                        // record with TPPS04_SEPSIS "0" and TPPS04_DVT_PE
                                                        // "1" keeps only the sepsis value "0". The RegVar
                                                        // flags of the blanked strata are not changed.
                                                        if (!string.IsNullOrEmpty(dischargeRowData.Dict["TPPS04_SHOCK"]))
                                                        {
                                                            dischargeRowData.Dict["TPPS04_SEPSIS"] = "";
                                                            dischargeRowData.Dict["TPPS04_PNEUMONIA"] = "";
                                                            dischargeRowData.Dict["TPPS04_DVT_PE"] = "";
                                                            dischargeRowData.Dict["TPPS04_GIHEMORRHAGE"] = "";
                                                        }
                                                        else if (!string.IsNullOrEmpty(dischargeRowData.Dict["TPPS04_SEPSIS"]))
                                                        {
                                                            dischargeRowData.Dict["TPPS04_SHOCK"] = "";
                                                            dischargeRowData.Dict["TPPS04_PNEUMONIA"] = "";
                                                            dischargeRowData.Dict["TPPS04_DVT_PE"] = "";
                                                            dischargeRowData.Dict["TPPS04_GIHEMORRHAGE"] = "";
                                                        }
                                                        else if (!string.IsNullOrEmpty(dischargeRowData.Dict["TPPS04_PNEUMONIA"]))
                                                        {
                                                            dischargeRowData.Dict["TPPS04_SHOCK"] = "";
                                                            dischargeRowData.Dict["TPPS04_SEPSIS"] = "";
                                                            dischargeRowData.Dict["TPPS04_DVT_PE"] = "";
                                                            dischargeRowData.Dict["TPPS04_GIHEMORRHAGE"] = "";
                                                        }
                                                        else if (!string.IsNullOrEmpty(dischargeRowData.Dict["TPPS04_GIHEMORRHAGE"]))
                                                        {
                                                            dischargeRowData.Dict["TPPS04_SHOCK"] = "";
                                                            dischargeRowData.Dict["TPPS04_SEPSIS"] = "";
                                                            dischargeRowData.Dict["TPPS04_PNEUMONIA"] = "";
                                                            dischargeRowData.Dict["TPPS04_DVT_PE"] = "";
                                                        }
                                                        else if (!string.IsNullOrEmpty(dischargeRowData.Dict["TPPS04_DVT_PE"]))
                                                        {
                                                            dischargeRowData.Dict["TPPS04_SHOCK"] = "";
                                                            dischargeRowData.Dict["TPPS04_SEPSIS"] = "";
                                                            dischargeRowData.Dict["TPPS04_PNEUMONIA"] = "";
                                                            dischargeRowData.Dict["TPPS04_GIHEMORRHAGE"] = "";
                                                        }
                                                    }
                                                    // PSI 05
                                                    if (dischargeRowData.Dict["MEDICDR"].Equals("1") || dischargeRowData.Dict["SURGIDR"].Equals("1"))
                                                    {
                                                        // TPPS05 starts blank and can only become "1", never
                                                        // "0", so only records with a FOREIID secondary
                                                        // diagnosis keep a value. QPPS05 also starts blank
                                                        // and is "0" only when MDX2Q1 matches and "1" when
                                                        // MDX2Q2 matches.
                                                        dischargeRowData.Dict["TPPS05"] = "";
                                                        dischargeRowData.Dict["QPPS05"] = "";



                                                        if (Macro.MDX2(dischargeRowData, operators, "FOREIID").Equals("1")) { dischargeRowData.Dict["TPPS05"] = "1"; }
                                                        if (Macro.MDX2Q1(dischargeRowData, operators, "FOREIID").Equals("1")) { dischargeRowData.Dict["QPPS05"] = "0"; }
                                                        if (Macro.MDX1(dischargeRowData, operators, "FOREIID").Equals("1")) { dischargeRowData.Dict["TPPS05"] = ""; }
                                                        if (Macro.MDX2Q2(dischargeRowData, operators, "FOREIID").Equals("1")) { dischargeRowData.Dict["QPPS05"] = "1"; }


                                                        if (string.IsNullOrEmpty(dischargeRowData.Dict["TPPS05"])) { dischargeRowData.Dict["QPPS05"] = ""; }
                                                    }



                                                    // PSI 06
                                                    if (dischargeRowData.Dict["MEDICDR"].Equals("1") || dischargeRowData.Dict["SURGIDR"].Equals("1"))
                                                    {
                                                        // PSI 06 starts at "0" and is "1" for an IATROID
                                                        // secondary diagnosis. It is excluded when the
                                                        // principal diagnosis is IATPTXD, any diagnosis is
                                                        // CTRAUMD or PLEURAD, the principal diagnosis is in
                                                        // MDC14PRINDX, or a THORAIP or CARDSIP procedure is
                                                        // present. QPPS06 becomes "1" when MDX2Q2 matches
                                                        // IATPTXD.
                                                        dischargeRowData.Dict["TPPS06"] = "0";
                                                        dischargeRowData.Dict["QPPS06"] = "0";
                                                        if (Macro.MDX2(dischargeRowData, operators, "IATROID").Equals("1")) { dischargeRowData.Dict["TPPS06"] = "1"; }
                                                        if (Macro.MDX1(dischargeRowData, operators, "IATPTXD").Equals("1")) { dischargeRowData.Dict["TPPS06"] = ""; }
                                                        if (Macro.MDX2Q2(dischargeRowData, operators, "IATPTXD").Equals("1"))
                                                        {
                                                            dischargeRowData.Dict["QPPS06"] = "1";
                                                        }
                                                        if (Macro.MDX(dischargeRowData, operators, "CTRAUMD").Equals("1") ||
                                                        Macro.MDX(dischargeRowData, operators, "PLEURAD").Equals("1") ||
                                                        Macro.MDX1(dischargeRowData, operators, "MDC14PRINDX").Equals("1"))
                                                        {
                                                            dischargeRowData.Dict["TPPS06"] = "";
                                                        }
                                                        if (Macro.MPR(dischargeRowData, operators, "THORAIP").Equals("1") || Macro.MPR(dischargeRowData, operators, "CARDSIP").Equals("1"))
                                                        {
                                                            dischargeRowData.Dict["TPPS06"] = "";
                                                        }

                                                        if (string.IsNullOrEmpty(dischargeRowData.Dict["TPPS06"])) { dischargeRowData.Dict["QPPS06"] = ""; }

                                                    }





                                                    // PSI 07
                                                    if (dischargeRowData.Dict["MEDICDR"].Equals("1") || dischargeRowData.Dict["SURGIDR"].Equals("1"))
                                                    {
                                                        // PSI 07 starts at "0" and is "1" for an IDTMC3D
                                                        // secondary diagnosis. It is excluded for an IDTMC3D
                                                        // principal diagnosis, IMMUNID, IMMUNIP or CANCEID,
                                                        // or a length of stay under 2 days, where an empty
                                                        // LOS counts as -1.
                                                        dischargeRowData.Dict["TPPS07"] = "0";
                                                        dischargeRowData.Dict["QPPS07"] = "0";
                                                        if (Macro.MDX2(dischargeRowData, operators, "IDTMC3D").Equals("1"))
                                                        {
                                                            dischargeRowData.Dict["TPPS07"] = "1";
                                                        }
                                                        if (Macro.MDX1(dischargeRowData, operators, "IDTMC3D").Equals("1")) { dischargeRowData.Dict["TPPS07"] = ""; }
                                                        if (Macro.MDX2Q2(dischargeRowData, operators, "IDTMC3D").Equals("1")) { dischargeRowData.Dict["QPPS07"] = "1"; }
                                                        if (Macro.MDX(dischargeRowData, operators, "IMMUNID").Equals("1") ||
                                                            Macro.MPR(dischargeRowData, operators, "IMMUNIP").Equals("1") ||
                                                            Macro.MDX(dischargeRowData, operators, "CANCEID").Equals("1"))
                                                        {
                                                            dischargeRowData.Dict["TPPS07"] = "";
                                                        }
                                                        if (int.Parse(string.IsNullOrEmpty(dischargeRowData.Dict["LOS"]) ? "-1" : dischargeRowData.Dict["LOS"]) < int.Parse(string.IsNullOrEmpty("2") ? "-1" : "2"))
                                                        {
                                                            dischargeRowData.Dict["TPPS07"] = "";
                                                        }

                                                        if (string.IsNullOrEmpty(dischargeRowData.Dict["TPPS07"])) { dischargeRowData.Dict["QPPS07"] = ""; }

                                                    }








                                                    // PSI 08
                                                    if ((dischargeRowData.Dict["SURGIDR"].Equals("1") || dischargeRowData.Dict["MEDICDR"].Equals("1")))
                                                    {
                                                        // The hip and other-fracture components are split
                                                        // while TPPS08 is "1": a HIPFXID secondary diagnosis
                                                        // gives HIP_FX "1", otherwise OTHER_FX "1". The
                                                        // exclusions below blank only TPPS08; the components
                                                        // are blanked later, after the Q-flag step, whenever
                                                        // TPPS08 is empty. With TPPS08 "0" both components
                                                        // stay "0".
                                                        dischargeRowData.Dict["TPPS08"] = "0";
                                                        dischargeRowData.Dict["QPPS08"] = "0";
                                                        dischargeRowData.Dict["TPPS08_HIP_FX"] = "0";
                                                        dischargeRowData.Dict["TPPS08_OTHER_FX"] = "0";

                                                        if (Macro.MDX2(dischargeRowData, operators, "FXID").Equals("1")) dischargeRowData.Dict["TPPS08"] = "1";
                                                        if (dischargeRowData.Dict["TPPS08"] == "1")
                                                        {
                                                            if (Macro.MDX2(dischargeRowData, operators, "HIPFXID").Equals("1"))
                                                            {
                                                                dischargeRowData.Dict["TPPS08_HIP_FX"] = "1";
                                                            }
                                                            else
                                                            {
                                                                dischargeRowData.Dict["TPPS08_OTHER_FX"] = "1";
                                                            }
                                                        }
                                                        if (Macro.MDX1(dischargeRowData, operators, "FXID").Equals("1")) dischargeRowData.Dict["TPPS08"] = "";
                                                        if (Macro.MDX2Q2(dischargeRowData, operators, "FXID").Equals("1")) dischargeRowData.Dict["QPPS08"] = "1";
                                                        if (Macro.MDX(dischargeRowData, operators, "PROSFXID").Equals("1")) dischargeRowData.Dict["TPPS08"] = "";
                                                        if (Macro.MDX1(dischargeRowData, operators, "MDC14PRINDX").Equals("1")) dischargeRowData.Dict["TPPS08"] = "";

                                                        if (string.IsNullOrEmpty(dischargeRowData.Dict["TPPS08"])) { dischargeRowData.Dict["QPPS08"] = ""; }
                                                    }







                                                    // PSI 09 requires SURGIDR "1" and ORCNT above 0; an
                                                    // empty ORCNT counts as -1 and fails.
                                                    if (dischargeRowData.Dict["SURGIDR"].Equals("1") && int.Parse(string.IsNullOrEmpty(dischargeRowData.Dict["ORCNT"]) ? "-1" : dischargeRowData.Dict["ORCNT"]) > int.Parse(string.IsNullOrEmpty("0") ? "-1" : "0"))
                                                    {

                                                        // PSI 09
                                                        dischargeRowData.Dict["TPPS09"] = "0";
                                                        dischargeRowData.Dict["QPPS09"] = "0";
                                                        // The event needs both a POHMRI2D secondary
                                                        // diagnosis and a HEMOTH2P procedure.
                                                        if (Macro.MDX2(dischargeRowData, operators, "POHMRI2D").Equals("1") && Macro.MPR(dischargeRowData, operators, "HEMOTH2P").Equals("1"))
                                                        {
                                                            dischargeRowData.Dict["TPPS09"] = "1";
                                                        }
                                                        if (Macro.MDX1(dischargeRowData, operators, "POHMRI2D").Equals("1")) { dischargeRowData.Dict["TPPS09"] = ""; }
                                                        if (Macro.MDX2Q2(dischargeRowData, operators, "POHMRI2D").Equals("1")) { dischargeRowData.Dict["QPPS09"] = "1"; }



                                                        dischargeRowData.Dict["MPRCNT"] = Macro.MPRCNT(dischargeRowData, operators, "HEMOTH2P");
                                                        // The record is excluded when the HEMOTH2P count
                                                        // from Macro.MPRCNT equals ORCNT, compared as
                                                        // strings; for example ORCNT "2" with MPRCNT "2".
                                                        if (dischargeRowData.Dict["ORCNT"] == dischargeRowData.Dict["MPRCNT"]) { dischargeRowData.Dict["TPPS09"] = ""; }

                                                        // ORDAY and MPRDAY for HEMOTH2P feed PS9, which
                                                        // blanks TPPS09 when the HEMOTH2P day is before the
                                                        // OR day. The HEMOTH2P day is saved in
                                                        // PS9_MPRDAY_HEMOTH2P first because MPRDAY is
                                                        // overwritten with the THROMBOLYTICP day further
                                                        // down.
                                                        dischargeRowData.Dict["ORDAY"] = Macro.ORDAY(dischargeRowData, operators, "HEMOTH2P");
                                                        dischargeRowData.Dict["MPRDAY"] = Macro.MPRDAY(dischargeRowData, operators, "HEMOTH2P");
                                                        dischargeRowData.Dict["PS9_MPRDAY_HEMOTH2P"] = dischargeRowData.Dict["MPRDAY"];
                                                        PS9(dischargeRowData, operators);
                                                        if (Macro.MDX1(dischargeRowData, operators, "MDC14PRINDX").Equals("1")) { dischargeRowData.Dict["TPPS09"] = ""; }
                                                        if (Macro.MDX(dischargeRowData, operators, "COAGDID").Equals("1")) { dischargeRowData.Dict["TPPS09"] = ""; }
                                                        if (Macro.MDX1(dischargeRowData, operators, "MEDBLEEDD").Equals("1")) { dischargeRowData.Dict["TPPS09"] = ""; }
                                                        if (Macro.MDX2Q2(dischargeRowData, operators, "MEDBLEEDD").Equals("1")) { dischargeRowData.Dict["QPPS09"] = "1"; }
                                                        dischargeRowData.Dict["MPRDAY"] = Macro.MPRDAY(dischargeRowData, operators, "THROMBOLYTICP");
                                                        dischargeRowData.Dict["PS9_MPRDAY_THROMBOLYTICP"] = dischargeRowData.Dict["MPRDAY"];
                                                        // A THROMBOLYTICP day on or before the HEMOTH2P day
                                                        // excludes the record, for example days 3 and 5;
                                                        // when either day is empty, the check is skipped.
                                                        if (!string.IsNullOrEmpty(dischargeRowData.Dict["PS9_MPRDAY_THROMBOLYTICP"]) && !string.IsNullOrEmpty(dischargeRowData.Dict["PS9_MPRDAY_HEMOTH2P"])
                                                            && int.Parse(dischargeRowData.Dict["PS9_MPRDAY_THROMBOLYTICP"]) <= int.Parse(dischargeRowData.Dict["PS9_MPRDAY_HEMOTH2P"]))
                                                        {
                                                            dischargeRowData.Dict["TPPS09"] = "";
                                                        }

                                                        if (string.IsNullOrEmpty(dischargeRowData.Dict["TPPS09"])) { dischargeRowData.Dict["QPPS09"] = ""; }

                                                    }

                                                    // PSI 10 adds ATYPE "3" to the surgical and OR-count
                                                    // conditions of PSI 09.
                                                    if (dischargeRowData.Dict["SURGIDR"].Equals("1") && int.Parse(string.IsNullOrEmpty(dischargeRowData.Dict["ORCNT"]) ? "-1" : dischargeRowData.Dict["ORCNT"]) > int.Parse(string.IsNullOrEmpty("0") ? "-1" : "0") && "3".Split(',').ToList().Contains(dischargeRowData.Dict["ATYPE"]))
                                                    {
                                                        // PSI 10
                                                        dischargeRowData.Dict["TPPS10"] = "0";
                                                        dischargeRowData.Dict["QPPS10"] = "0";
                                                        // The event needs both a PHYSIDB secondary diagnosis
                                                        // and a DIALYIP procedure.
                                                        if (Macro.MDX2(dischargeRowData, operators, "PHYSIDB").Equals("1") && Macro.MPR(dischargeRowData, operators, "DIALYIP").Equals("1")) { dischargeRowData.Dict["TPPS10"] = "1"; }
                                                        if (Macro.MDX1(dischargeRowData, operators, "PHYSIDB").Equals("1") || Macro.MDX1(dischargeRowData, operators, "URINARYOBSID").Equals("1"))
                                                        {
                                                            dischargeRowData.Dict["TPPS10"] = "";
                                                        }
                                                        if (Macro.MDX2Q2(dischargeRowData, operators, "PHYSIDB").Equals("1")) { dischargeRowData.Dict["QPPS10"] = "1"; }
                                                        // PS10 runs twice, with ORDAY reset to the BLANK
                                                        // value each time: once for the DIALYIP day and once
                                                        // for the DIALY2P day. Each run blanks TPPS10 when
                                                        // that dialysis day is on or before the OR day; for
                                                        // example ORDAY 2 with dialysis day 2 blanks it,
                                                        // while day 3 keeps it.
                                                        dischargeRowData.Dict["ORDAY"] = Macro.ORDAY(dischargeRowData, operators, "BLANK");
                                                        dischargeRowData.Dict["MPRDAY"] = Macro.MPRDAY(dischargeRowData, operators, "DIALYIP");
                                                        PS10(dischargeRowData, operators);
                                                        dischargeRowData.Dict["ORDAY"] = Macro.ORDAY(dischargeRowData, operators, "BLANK");
                                                        dischargeRowData.Dict["MPRDAY"] = Macro.MPRDAY(dischargeRowData, operators, "DIALY2P");
                                                        PS10(dischargeRowData, operators);
                                                        if (Macro.MDX1(dischargeRowData, operators, "CARDIID").Equals("1") || Macro.MDX1(dischargeRowData, operators, "CARDRID").Equals("1") ||
                                                        Macro.MDX1(dischargeRowData, operators, "SHOCKID").Equals("1") || Macro.MDX1(dischargeRowData, operators, "CRENLFD").Equals("1"))
                                                        {
                                                            dischargeRowData.Dict["TPPS10"] = "";
                                                        }
                                                        // The four _cd flags record MDX2Q2 matches, and any
                                                        // one of them sets QPPS10 to "1".
                                                        if (Macro.MDX2Q2(dischargeRowData, operators, "CARDIID").Equals("1")) { dischargeRowData.Dict["CARDIID_cd"] = "1"; }
                                                        if (Macro.MDX2Q2(dischargeRowData, operators, "CARDRID").Equals("1")) { dischargeRowData.Dict["CARDRID_cd"] = "1"; }
                                                        if (Macro.MDX2Q2(dischargeRowData, operators, "SHOCKID").Equals("1")) { dischargeRowData.Dict["SHOCKID_cd"] = "1"; }
                                                        if (Macro.MDX2Q2(dischargeRowData, operators, "CRENLFD").Equals("1")) { dischargeRowData.Dict["CRENLFD_cd"] = "1"; }
                                                        if (dischargeRowData.Dict["CARDIID_cd"].Equals("1") || dischargeRowData.Dict["CARDRID_cd"].Equals("1") ||
                                                        dischargeRowData.Dict["SHOCKID_cd"].Equals("1") || dischargeRowData.Dict["CRENLFD_cd"].Equals("1"))
                                                        {
                                                            dischargeRowData.Dict["QPPS10"] = "1";
                                                        }
                                                        // A SOLKIDD diagnosis matched by MDXAQ2 together
                                                        // with a PNEPHREP procedure excludes the record.
                                                        if (Macro.MDXAQ2(dischargeRowData, operators, "SOLKIDD").Equals("1") && Macro.MPR(dischargeRowData, operators, "PNEPHREP").Equals("1")) { dischargeRowData.Dict["TPPS10"] = ""; }
                                                        if (Macro.MDX1(dischargeRowData, operators, "MDC14PRINDX").Equals("1")) { dischargeRowData.Dict["TPPS10"] = ""; }

                                                        if (string.IsNullOrEmpty(dischargeRowData.Dict["TPPS10"])) { dischargeRowData.Dict["QPPS10"] = ""; }
                                                    }

                                                    // PSI 11
                                                    if (dischargeRowData.Dict["SURGIDR"].Equals("1") && int.Parse(string.IsNullOrEmpty(dischargeRowData.Dict["ORCNT"]) ? "-1" : dischargeRowData.Dict["ORCNT"]) > int.Parse(string.IsNullOrEmpty("0") ? "-1" : "0") && "3".Split(',').ToList().Contains(dischargeRowData.Dict["ATYPE"]))
                                                    {
                                                        // PSI 11 uses the same entry conditions as PSI 10
                                                        // and starts at "0", becoming "1" for an ACURF2D
                                                        // secondary diagnosis.
                                                        dischargeRowData.Dict["TPPS11"] = "0";
                                                        dischargeRowData.Dict["QPPS11"] = "0";
                                                        if (Macro.MDX2(dischargeRowData, operators, "ACURF2D").Equals("1")) { dischargeRowData.Dict["TPPS11"] = "1"; }
                                                        dischargeRowData.Dict["ORDAY"] = Macro.ORDAY(dischargeRowData, operators, "BLANK");
                                                        // PS11N is called for three procedure lists with
                                                        // offsets of 1, 2 and 0 days; each call sets TPPS11
                                                        // to "1" when that list's last procedure day is at
                                                        // least ORDAY plus the offset. For example ORDAY 3
                                                        // and a last PR9671P day of 5 meets 3 + 2. These
                                                        // calls run before the exclusions, which can still
                                                        // blank the value, and each call overwrites
                                                        // MPRDAY_LAST.
                                                        PS11N(dischargeRowData, operators, "PR9604P", "1");
                                                        PS11N(dischargeRowData, operators, "PR9671P", "2");
                                                        PS11N(dischargeRowData, operators, "PR9672P", "0");
                                                        if (Macro.MDX1(dischargeRowData, operators, "ACURF3D").Equals("1")) { dischargeRowData.Dict["TPPS11"] = ""; }
                                                        if (Macro.MDX2Q2(dischargeRowData, operators, "ACURF3D").Equals("1")) { dischargeRowData.Dict["QPPS11"] = "1"; }
                                                        // The record is excluded when the TRACHIP count from
                                                        // Macro.MPRCNT equals ORCNT as a string.
                                                        dischargeRowData.Dict["MPRCNT"] = Macro.MPRCNT(dischargeRowData, operators, "TRACHIP");
                                                        if (dischargeRowData.Dict["ORCNT"] == dischargeRowData.Dict["MPRCNT"]) { dischargeRowData.Dict["TPPS11"] = ""; }
                                                        dischargeRowData.Dict["ORDAY"] = Macro.ORDAY(dischargeRowData, operators, "TRACHIP");
                                                        dischargeRowData.Dict["MPRDAY"] = Macro.MPRDAY(dischargeRowData, operators, "TRACHIP");
                                                        // PS11 then blanks TPPS11 when the TRACHIP day is
                                                        // before the TRACHIP-based OR day.
                                                        PS11(dischargeRowData, operators);
                                                        if (Macro.MDX(dischargeRowData, operators, "MALHYPD").Equals("1")) { dischargeRowData.Dict["TPPS11"] = ""; }
                                                        if (Macro.MDXAQ2(dischargeRowData, operators, "NEUROMD").Equals("1")) { dischargeRowData.Dict["TPPS11"] = ""; }
                                                        if (Macro.MDXAQ2(dischargeRowData, operators, "TRACHID").Equals("1")) { dischargeRowData.Dict["TPPS11"] = ""; }
                                                        if (Macro.MPR(dischargeRowData, operators, "NUCRANP").Equals("1")) { dischargeRowData.Dict["TPPS11"] = ""; }
                                                        if (Macro.MPR(dischargeRowData, operators, "PRESOPP").Equals("1")) { dischargeRowData.Dict["TPPS11"] = ""; }
                                                        if (Macro.MPR(dischargeRowData, operators, "LUNGCIP").Equals("1")) { dischargeRowData.Dict["TPPS11"] = ""; }
                                                        if (Macro.MDXAQ2(dischargeRowData, operators, "DGNEUID").Equals("1")) { dischargeRowData.Dict["TPPS11"] = ""; }
                                                        if (Macro.MPR(dischargeRowData, operators, "LUNGTRANSP").Equals("1")) { dischargeRowData.Dict["TPPS11"] = ""; }
                                                        // MDC "4" and an MDC14PRINDX principal diagnosis are
                                                        // excluded.
                                                        if (dischargeRowData.Dict["MDC"] == "4" || Macro.MDX1(dischargeRowData, operators, "MDC14PRINDX").Equals("1")) { dischargeRowData.Dict["TPPS11"] = ""; }

                                                        if (string.IsNullOrEmpty(dischargeRowData.Dict["TPPS11"])) { dischargeRowData.Dict["QPPS11"] = ""; }

                                                    }

                                                    // PSI 12
                                                    if (dischargeRowData.Dict["SURGIDR"].Equals("1") && int.Parse(string.IsNullOrEmpty(dischargeRowData.Dict["ORCNT"]) ? "-1" : dischargeRowData.Dict["ORCNT"]) > int.Parse(string.IsNullOrEmpty("0") ? "-1" : "0"))
                                                    {
                                                        // PSI 12 starts at "0" and is "1" for a DEEPVIB or
                                                        // PULMOID secondary diagnosis; a principal diagnosis
                                                        // in either list excludes it, and either _cd flag
                                                        // sets QPPS12 to "1".
                                                        dischargeRowData.Dict["TPPS12"] = "0";
                                                        dischargeRowData.Dict["QPPS12"] = "0";
                                                        if (Macro.MDX2(dischargeRowData, operators, "DEEPVIB").Equals("1") || Macro.MDX2(dischargeRowData, operators, "PULMOID").Equals("1")) { dischargeRowData.Dict["TPPS12"] = "1"; }
                                                        if (Macro.MDX1(dischargeRowData, operators, "DEEPVIB").Equals("1") || Macro.MDX1(dischargeRowData, operators, "PULMOID").Equals("1"))
                                                        {
                                                            dischargeRowData.Dict["TPPS12"] = "";
                                                        }
                                                        if (Macro.MDX2Q2(dischargeRowData, operators, "DEEPVIB").Equals("1")) { dischargeRowData.Dict["DEEPVIB_cd"] = "1"; }
                                                        if (Macro.MDX2Q2(dischargeRowData, operators, "PULMOID").Equals("1")) { dischargeRowData.Dict["PULMOID_cd"] = "1"; }
                                                        if (dischargeRowData.Dict["DEEPVIB_cd"].Equals("1") || dischargeRowData.Dict["PULMOID_cd"].Equals("1")) { dischargeRowData.Dict["QPPS12"] = "1"; }
                                                        if (Macro.MDX2(dischargeRowData, operators, "HITD").Equals("1")) { dischargeRowData.Dict["TPPS12"] = ""; }
                                                        dischargeRowData.Dict["MPRDAY"] = Macro.MPRDAY(dischargeRowData, operators, "ORPROC");
                                                        // An ORPROC day from Macro.MPRDAY of 10 or more
                                                        // excludes the record; an empty day skips this
                                                        // check.
                                                        if (!string.IsNullOrEmpty(dischargeRowData.Dict["MPRDAY"]) && int.Parse(dischargeRowData.Dict["MPRDAY"]) >= 10)
                                                        {
                                                            dischargeRowData.Dict["TPPS12"] = "";
                                                        }
                                                        // PS12 runs once for the VENACIP days and once for
                                                        // the THROMP days; each run blanks TPPS12 when that
                                                        // procedure day is on or before the OR day.
                                                        dischargeRowData.Dict["ORDAY"] = Macro.ORDAY(dischargeRowData, operators, "VENACIP");
                                                        dischargeRowData.Dict["MPRDAY"] = Macro.MPRDAY(dischargeRowData, operators, "VENACIP");
                                                        PS12(dischargeRowData, operators);
                                                        dischargeRowData.Dict["ORDAY"] = Macro.ORDAY(dischargeRowData, operators, "THROMP");
                                                        dischargeRowData.Dict["MPRDAY"] = Macro.MPRDAY(dischargeRowData, operators, "THROMP");
                                                        PS12(dischargeRowData, operators);
                                                        // The record is excluded when ORCNT equals the
                                                        // VENACIP count, the THROMP count or their sum.
                                                        // MPRCNTV keeps the VENACIP count because MPRCNT is
                                                        // reused for THROMP; for example ORCNT "3" with one
                                                        // VENACIP and two THROMP procedures is excluded by
                                                        // the sum.
                                                        dischargeRowData.Dict["MPRCNT"] = Macro.MPRCNT(dischargeRowData, operators, "VENACIP");
                                                        if (dischargeRowData.Dict["ORCNT"] == dischargeRowData.Dict["MPRCNT"])
                                                        {
                                                            dischargeRowData.Dict["TPPS12"] = "";
                                                        }
                                                        dischargeRowData.Dict["MPRCNTV"] = dischargeRowData.Dict["MPRCNT"];
                                                        dischargeRowData.Dict["MPRCNT"] = Macro.MPRCNT(dischargeRowData, operators, "THROMP");
                                                        if (dischargeRowData.Dict["ORCNT"] == dischargeRowData.Dict["MPRCNT"])
                                                        {
                                                            dischargeRowData.Dict["TPPS12"] = "";
                                                        }
                                                        // int.Parse needs both counts to be numeric, and the
                                                        // sum is turned back into a string to compare with
                                                        // ORCNT.
                                                        if (dischargeRowData.Dict["ORCNT"] == (int.Parse(dischargeRowData.Dict["MPRCNT"]) + int.Parse(dischargeRowData.Dict["MPRCNTV"])).ToString()) { dischargeRowData.Dict["TPPS12"] = ""; }
                                                        if (Macro.MDXAQ2(dischargeRowData, operators, "NEURTRAD").Equals("1")) { dischargeRowData.Dict["TPPS12"] = ""; }
                                                        if (Macro.MPR(dischargeRowData, operators, "ECMOP").Equals("1")) { dischargeRowData.Dict["TPPS12"] = ""; }
                                                        if (Macro.MDX1(dischargeRowData, operators, "MDC14PRINDX").Equals("1")) { dischargeRowData.Dict["TPPS12"] = ""; }

                                                        if (string.IsNullOrEmpty(dischargeRowData.Dict["TPPS12"])) { dischargeRowData.Dict["QPPS12"] = ""; }
                                                    }

                                                    // PSI 13
                                                    if (dischargeRowData.Dict["SURGIDR"].Equals("1") && int.Parse(string.IsNullOrEmpty(dischargeRowData.Dict["ORCNT"]) ? "-1" : dischargeRowData.Dict["ORCNT"]) > int.Parse(string.IsNullOrEmpty("0") ? "-1" : "0") && "3".Split(',').ToList().Contains(dischargeRowData.Dict["ATYPE"]))
                                                    {
                                                        // PSI 13 uses the same entry conditions as PSI 10
                                                        // and starts at "0", becoming "1" for a SEPTI2D
                                                        // secondary diagnosis. A SEPTI2D or INFECID
                                                        // principal diagnosis, an MDC14PRINDX principal
                                                        // diagnosis or an ORPROC day of 10 or more excludes
                                                        // it.
                                                        dischargeRowData.Dict["TPPS13"] = "0";
                                                        dischargeRowData.Dict["QPPS13"] = "0";
                                                        if (Macro.MDX2(dischargeRowData, operators, "SEPTI2D").Equals("1")) { dischargeRowData.Dict["TPPS13"] = "1"; }
                                                        if (Macro.MDX1(dischargeRowData, operators, "SEPTI2D").Equals("1")) { dischargeRowData.Dict["TPPS13"] = ""; }
                                                        if (Macro.MDX2Q2(dischargeRowData, operators, "SEPTI2D").Equals("1")) { dischargeRowData.Dict["QPPS13"] = "1"; }
                                                        if (Macro.MDX1(dischargeRowData, operators, "INFECID").Equals("1")) { dischargeRowData.Dict["TPPS13"] = ""; }
                                                        if (Macro.MDX2Q2(dischargeRowData, operators, "INFECID").Equals("1")) { dischargeRowData.Dict["QPPS13"] = "1"; }
                                                        if (Macro.MDX1(dischargeRowData, operators, "MDC14PRINDX").Equals("1")) { dischargeRowData.Dict["TPPS13"] = ""; }
                                                        dischargeRowData.Dict["MPRDAY"] = Macro.MPRDAY(dischargeRowData, operators, "ORPROC");
                                                        if (!string.IsNullOrEmpty(dischargeRowData.Dict["MPRDAY"]) && int.Parse(dischargeRowData.Dict["MPRDAY"]) >= 10)
                                                        {
                                                            dischargeRowData.Dict["TPPS13"] = "";
                                                        }

                                                        if (string.IsNullOrEmpty(dischargeRowData.Dict["TPPS13"])) { dischargeRowData.Dict["QPPS13"] = ""; }

                                                        // HPPS13 is set only for records still in PSI 13 and
                                                        // takes the highest tier that applies: "3" for
                                                        // HEPFA3D, "2" for IMMUNHD or TRANSPP, "1" for
                                                        // IMMUITD or HEPFA2D, otherwise "0". A record with
                                                        // both HEPFA2D and HEPFA3D gets "3".
                                                        if (!string.IsNullOrEmpty(dischargeRowData.Dict["TPPS13"]))
                                                        {
                                                            if (Macro.MDXAQ2(dischargeRowData, operators, "IMMUNHD").Equals("1"))
                                                            {
                                                                dischargeRowData.Dict["flag_IMMUNHD"] = "1";
                                                            }
                                                            if (Macro.MPR(dischargeRowData, operators, "TRANSPP").Equals("1"))
                                                            {
                                                                dischargeRowData.Dict["flag_TRANSPP"] = "1";
                                                            }
                                                            if (Macro.MDXAQ2(dischargeRowData, operators, "IMMUITD").Equals("1"))
                                                            {
                                                                dischargeRowData.Dict["flag_IMMUITD"] = "1";
                                                            }
                                                            if (Macro.MDXAQ2(dischargeRowData, operators, "HEPFA2D").Equals("1"))
                                                            {
                                                                dischargeRowData.Dict["flag_HEPFA2D"] = "1";
                                                            }
                                                            if (Macro.MDXAQ2(dischargeRowData, operators, "HEPFA3D").Equals("1"))
                                                            {
                                                                dischargeRowData.Dict["flag_HEPFA3D"] = "1";
                                                            }

                                                            if (dischargeRowData.Dict["flag_HEPFA3D"] == "1")
                                                            {
                                                                dischargeRowData.Dict["HPPS13"] = "3";
                                                            }
                                                            else if (dischargeRowData.Dict["flag_IMMUNHD"] == "1" || dischargeRowData.Dict["flag_TRANSPP"] == "1")
                                                            {
                                                                dischargeRowData.Dict["HPPS13"] = "2";
                                                            }
                                                            else if (dischargeRowData.Dict["flag_IMMUITD"] == "1" || dischargeRowData.Dict["flag_HEPFA2D"] == "1")
                                                            {
                                                                dischargeRowData.Dict["HPPS13"] = "1";
                                                            }
                                                            else { dischargeRowData.Dict["HPPS13"] = "0"; }
                                                        }

                                                    }




                                                    // PSI 14
                                                    if (Macro.MPR(dischargeRowData, operators, "ABDOMIPOPEN").Equals("1") || Macro.MPR(dischargeRowData, operators, "ABDOMIPOTHER").Equals("1"))
                                                    {
                                                        // The PSI 14 denominator is any record with an
                                                        // ABDOMIPOPEN or ABDOMIPOTHER procedure; the event
                                                        // is a RECLOIP procedure together with an ABWALLCD
                                                        // diagnosis in any position.
                                                        dischargeRowData.Dict["TPPS14"] = "0";
                                                        if (Macro.MPR(dischargeRowData, operators, "RECLOIP").Equals("1") && Macro.MDX(dischargeRowData, operators, "ABWALLCD").Equals("1"))
                                                        {
                                                            dischargeRowData.Dict["TPPS14"] = "1";
                                                        }

                                                        // MPRDAYA receives the ABDOMIPOPEN day and MPRDAYA2
                                                        // the ABDOMIPOTHER day. MPRDAY_LAST_B copies the
                                                        // last RECLOIP day only when it parses as an
                                                        // integer, so PS14 never parses a non-numeric day.
                                                        dischargeRowData.Dict["MPRDAYA"] = "";
                                                        dischargeRowData.Dict["MPRDAYA2"] = "";
                                                        dischargeRowData.Dict["MPRDAY_LAST_B"] = "";
                                                        dischargeRowData.Dict["MPRDAY"] = Macro.MPRDAY(dischargeRowData, operators, "ABDOMIPOPEN");
                                                        dischargeRowData.Dict["MPRDAYA"] = dischargeRowData.Dict["MPRDAY"];
                                                        dischargeRowData.Dict["MPRDAY"] = Macro.MPRDAY(dischargeRowData, operators, "ABDOMIPOTHER");
                                                        dischargeRowData.Dict["MPRDAYA2"] = dischargeRowData.Dict["MPRDAY"];
                                                        dischargeRowData.Dict["MPRDAY_LAST"] = Macro.MPRDAY_LAST(dischargeRowData, operators, "RECLOIP");
                                                        if (!string.IsNullOrEmpty(dischargeRowData.Dict["MPRDAY_LAST"]) && int.TryParse(dischargeRowData.Dict["MPRDAY_LAST"], out var mprDayLastMain))
                                                        {
                                                            dischargeRowData.Dict["MPRDAY_LAST_B"] = dischargeRowData.Dict["MPRDAY_LAST"];
                                                        }

                                                        // PS14 blanks TPPS14 when the reclosure happened on
                                                        // or before the abdominal procedure days.
                                                        PS14(dischargeRowData, operators);
                                                        if (Macro.MDX2Q2(dischargeRowData, operators, "ABWALLCD").Equals("1")) { dischargeRowData.Dict["ABWALLCD_cd"] = "1"; }
                                                        // An ABWALLCD principal diagnosis or an MDX2Q2 match
                                                        // through ABWALLCD_cd excludes the record.
                                                        if (Macro.MDX1(dischargeRowData, operators, "ABWALLCD").Equals("1") || dischargeRowData.Dict["ABWALLCD_cd"] == "1")
                                                        {
                                                            dischargeRowData.Dict["TPPS14"] = "";
                                                        }
                                                        // A length of stay under 2 days excludes the record,
                                                        // with an empty LOS read as -1.
                                                        if (int.Parse(string.IsNullOrEmpty(dischargeRowData.Dict["LOS"]) ? "-1" : dischargeRowData.Dict["LOS"]) < int.Parse(string.IsNullOrEmpty("2") ? "-1" : "2"))
                                                        {
                                                            dischargeRowData.Dict["TPPS14"] = "";
                                                        }
                                                        if (Macro.MDX1(dischargeRowData, operators, "MDC14PRINDX").Equals("1"))
                                                        {
                                                            dischargeRowData.Dict["TPPS14"] = "";
                                                        }
                                                        if (Macro.MDX(dischargeRowData, operators, "ABWALLCD").Equals("1")) { dischargeRowData.Dict["flag_MDX_ABWALLCD"] = "1"; }
                                                        else { dischargeRowData.Dict["flag_MDX_ABWALLCD"] = "0"; }
                                                        if (!string.IsNullOrEmpty(dischargeRowData.Dict["TPPS14"]))
                                                        {
                                                            // TPPS14's value goes to exactly one stratum. When
                                                            // the open-approach day or the reclosure day is
                                                            // empty, or no ABWALLCD diagnosis exists, an
                                                            // ABDOMIPOPEN procedure selects OPEN and otherwise
                                                            // NONOPEN. With both days present, an open procedure
                                                            // before the last reclosure selects OPEN; an open
                                                            // procedure on or after it, or any ABDOMIPOTHER
                                                            // procedure, selects NONOPEN. For example, open day
                                                            // 2 with reclosure day 5 sends TPPS14 to OPEN.
                                                            if (string.IsNullOrEmpty(dischargeRowData.Dict["MPRDAYA"]) ||
                                                                string.IsNullOrEmpty(dischargeRowData.Dict["MPRDAY_LAST"]) || dischargeRowData.Dict["flag_MDX_ABWALLCD"] == "0")
                                                            {
                                                                if (Macro.MPR(dischargeRowData, operators, "ABDOMIPOPEN").Equals("1"))
                                                                {
                                                                    dischargeRowData.Dict["TPPS14_OPEN"] = dischargeRowData.Dict["TPPS14"];
                                                                }
                                                                else if (Macro.MPR(dischargeRowData, operators, "ABDOMIPOTHER").Equals("1"))
                                                                {
                                                                    dischargeRowData.Dict["TPPS14_NONOPEN"] = dischargeRowData.Dict["TPPS14"];
                                                                }
                                                            }
                                                            else
                                                            {
                                                                if (Macro.MPR(dischargeRowData, operators, "ABDOMIPOPEN").Equals("1")
                                                                && int.Parse(string.IsNullOrEmpty(dischargeRowData.Dict["MPRDAYA"]) ? "-1" : dischargeRowData.Dict["MPRDAYA"]) < int.Parse(string.IsNullOrEmpty(dischargeRowData.Dict["MPRDAY_LAST"]) ? "-1" : dischargeRowData.Dict["MPRDAY_LAST"])
                                                                )
                                                                {
                                                                    dischargeRowData.Dict["TPPS14_OPEN"] = dischargeRowData.Dict["TPPS14"];
                                                                }
                                                                else if ((Macro.MPR(dischargeRowData, operators, "ABDOMIPOPEN").Equals("1")
                                                                    && int.Parse(string.IsNullOrEmpty(dischargeRowData.Dict["MPRDAYA"]) ? "-1" : dischargeRowData.Dict["MPRDAYA"]) >= int.Parse(string.IsNullOrEmpty(dischargeRowData.Dict["MPRDAY_LAST"]) ? "-1" : dischargeRowData.Dict["MPRDAY_LAST"]))
                                                                    || Macro.MPR(dischargeRowData, operators, "ABDOMIPOTHER").Equals("1")
                                                                    )
                                                                {
                                                                    dischargeRowData.Dict["TPPS14_NONOPEN"] = dischargeRowData.Dict["TPPS14"];
                                                                }
                                                            }
                                                        }
                                                    }

                                                    // PSI 15
                                                    dischargeRowData.Dict["PSI15_denom_numer"] = Macro.PSI15_DENOM_NUMER(dischargeRowData, operators, "ABDOMI15P");
                                                    // flag_PSI15_Denom is not assigned anywhere in this
                                                    // method, so it is "1" only when one of the Macro
                                                    // calls that receive dischargeRowData has set it;
                                                    // otherwise it stays empty and PSI 15 is skipped.
                                                    if ((dischargeRowData.Dict["MEDICDR"].Equals("1") || dischargeRowData.Dict["SURGIDR"].Equals("1")) &&
                                                    dischargeRowData.Dict["flag_PSI15_Denom"] == "1")
                                                    {
                                                        dischargeRowData.Dict["TPPS15"] = "0";
                                                        dischargeRowData.Dict["QPPS15"] = "0";
                                                        // TPPS15 and QPPS15 start at "0" and are then
                                                        // updated by Macro.PSI15_SiteSpec_Numer.
                                                        Macro.PSI15_SiteSpec_Numer(dischargeRowData, operators);
                                                        if (Macro.MDX1(dischargeRowData, operators, "MDC14PRINDX").Equals("1")) { dischargeRowData.Dict["TPPS15"] = ""; }
                                                        if (string.IsNullOrEmpty(dischargeRowData.Dict["TPPS15"])) { dischargeRowData.Dict["QPPS15"] = ""; }
                                                        dischargeRowData.Dict["PRCLASS_m"] = Macro.PRCLASS_m(dischargeRowData, operators);
                                                        if (!string.IsNullOrEmpty(dischargeRowData.Dict["TPPS15"]))
                                                        {
                                                            // HPPS15 takes the first tier that matches: "1" when
                                                            // PRCLS2 and PRCLS4 are "0"; "2" when PRCLS4 is "0"
                                                            // and PRCLS2 is above 0; "3" when PRCLS1 and PRCLS3
                                                            // are "0" and PRCLS4 is "1"; "4" when PRCLS3 is "0",
                                                            // PRCLS4 is "1" and PRCLS1 is above 0; "5" when
                                                            // PRCLS4 is "1" and PRCLS3 is above 0; "6" when
                                                            // PRCLS4 is "2"; "7" when PRCLS4 is 3 or more;
                                                            // otherwise "9". For example PRCLS1 "2", PRCLS3 "0"
                                                            // and PRCLS4 "1" give "4".
                                                            if (dischargeRowData.Dict["PRCLS2"] == "0" && dischargeRowData.Dict["PRCLS4"] == "0") { dischargeRowData.Dict["HPPS15"] = "1"; }
                                                            else if (dischargeRowData.Dict["PRCLS4"] == "0" && int.Parse(string.IsNullOrEmpty(dischargeRowData.Dict["PRCLS2"]) ? "-1" : dischargeRowData.Dict["PRCLS2"]) > int.Parse(string.IsNullOrEmpty("0") ? "-1" : "0")) { dischargeRowData.Dict["HPPS15"] = "2"; }
                                                            else if (dischargeRowData.Dict["PRCLS1"] == "0" && dischargeRowData.Dict["PRCLS3"] == "0" && dischargeRowData.Dict["PRCLS4"] == "1") { dischargeRowData.Dict["HPPS15"] = "3"; }
                                                            else if (dischargeRowData.Dict["PRCLS3"] == "0" && dischargeRowData.Dict["PRCLS4"] == "1" && int.Parse(string.IsNullOrEmpty(dischargeRowData.Dict["PRCLS1"]) ? "-1" : dischargeRowData.Dict["PRCLS1"]) > int.Parse(string.IsNullOrEmpty("0") ? "-1" : "0")) { dischargeRowData.Dict["HPPS15"] = "4"; }
                                                            else if (dischargeRowData.Dict["PRCLS4"] == "1" && int.Parse(string.IsNullOrEmpty(dischargeRowData.Dict["PRCLS3"]) ? "-1" : dischargeRowData.Dict["PRCLS3"]) > int.Parse(string.IsNullOrEmpty("0") ? "-1" : "0")) { dischargeRowData.Dict["HPPS15"] = "5"; }
                                                            else if (dischargeRowData.Dict["PRCLS4"] == "2") { dischargeRowData.Dict["HPPS15"] = "6"; }
                                                            else if (int.Parse(string.IsNullOrEmpty(dischargeRowData.Dict["PRCLS4"]) ? "-1" : dischargeRowData.Dict["PRCLS4"]) >= int.Parse(string.IsNullOrEmpty("3") ? "-1" : "3")) { dischargeRowData.Dict["HPPS15"] = "7"; }
                                                            else { dischargeRowData.Dict["HPPS15"] = "9"; }
                                                        }
                                                    }

                                                    // PSI 18
                                                    if (Macro.MDX(dischargeRowData, operators, "DELOCMD").Equals("1") && Macro.MPR(dischargeRowData, operators, "VAGDELP").Equals("1") &&
                                                        Macro.MPR(dischargeRowData, operators, "INSTRIP").Equals("1"))
                                                    {
                                                        // PSI 18 and PSI 19 share the denominator of a
                                                        // DELOCMD diagnosis with a VAGDELP procedure and are
                                                        // split by whether an INSTRIP procedure is present,
                                                        // so a record enters at most one of them; an OBTRAID
                                                        // diagnosis sets the event.
                                                        dischargeRowData.Dict["TPPS18"] = "0";
                                                        if (Macro.MDX(dischargeRowData, operators, "OBTRAID").Equals("1"))
                                                        {
                                                            dischargeRowData.Dict["TPPS18"] = "1";
                                                        }
                                                    }

                                                    // PSI 19
                                                    if (Macro.MDX(dischargeRowData, operators, "DELOCMD").Equals("1") && Macro.MPR(dischargeRowData, operators, "VAGDELP").Equals("1") &&
                                                        !Macro.MPR(dischargeRowData, operators, "INSTRIP").Equals("1"))
                                                    {
                                                        dischargeRowData.Dict["TPPS19"] = "0";
                                                        if (Macro.MDX(dischargeRowData, operators, "OBTRAID").Equals("1"))
                                                        {
                                                            dischargeRowData.Dict["TPPS19"] = "1";
                                                        }
                                                    }

                                                    // TRANSFER
                                                    if ("2".Split(',').ToList().Contains(dischargeRowData.Dict["ASOURCE"]) || "4".Split(',').ToList().Contains(dischargeRowData.Dict["POINTOFORIGINUB04"]))
                                                    { dischargeRowData.Dict["TRNSFER"] = "1"; }
                                                    else { dischargeRowData.Dict["TRNSFER"] = "0"; }

                                                    // ",1".Split(',') yields an empty string and "1", so
                                                    // each TPPS value is blanked when its QPPS flag is
                                                    // empty or "1" and kept only when the flag holds
                                                    // some other value such as "0". For PSI 05 this
                                                    // keeps TPPS05 only when MDX2Q1 set QPPS05 to "0"
                                                    // and MDX2Q2 did not raise it to "1". PSI 02, 04,
                                                    // 14, 18 and 19 have no flag step.
                                                    if (",1".Split(',').ToList().Contains(dischargeRowData.Dict["QPPS03"])) { dischargeRowData.Dict["TPPS03"] = ""; }
                                                    if (",1".Split(',').ToList().Contains(dischargeRowData.Dict["QPPS05"])) { dischargeRowData.Dict["TPPS05"] = ""; }
                                                    if (",1".Split(',').ToList().Contains(dischargeRowData.Dict["QPPS06"])) { dischargeRowData.Dict["TPPS06"] = ""; }
                                                    if (",1".Split(',').ToList().Contains(dischargeRowData.Dict["QPPS07"])) { dischargeRowData.Dict["TPPS07"] = ""; }
                                                    if (",1".Split(',').ToList().Contains(dischargeRowData.Dict["QPPS08"])) { dischargeRowData.Dict["TPPS08"] = ""; }
                                                    // The fracture components are blanked once TPPS08 is
                                                    // empty, which covers both the exclusions and the
                                                    // flag step above.
                                                    if (string.IsNullOrEmpty(dischargeRowData.Dict["TPPS08"]))
                                                    {
                                                        dischargeRowData.Dict["TPPS08_HIP_FX"] = "";
                                                        dischargeRowData.Dict["TPPS08_OTHER_FX"] = "";
                                                    }
                                                    if (",1".Split(',').ToList().Contains(dischargeRowData.Dict["QPPS09"])) { dischargeRowData.Dict["TPPS09"] = ""; }
                                                    if (",1".Split(',').ToList().Contains(dischargeRowData.Dict["QPPS10"])) { dischargeRowData.Dict["TPPS10"] = ""; }
                                                    if (",1".Split(',').ToList().Contains(dischargeRowData.Dict["QPPS11"])) { dischargeRowData.Dict["TPPS11"] = ""; }
                                                    if (",1".Split(',').ToList().Contains(dischargeRowData.Dict["QPPS12"])) { dischargeRowData.Dict["TPPS12"] = ""; }
                                                    if (",1".Split(',').ToList().Contains(dischargeRowData.Dict["QPPS13"])) { dischargeRowData.Dict["TPPS13"] = ""; }
                                                    if (",1".Split(',').ToList().Contains(dischargeRowData.Dict["QPPS15"])) { dischargeRowData.Dict["TPPS15"] = ""; }



                                                    /* POSTPROCESSING */
                                                    // replace any value below 0 to "" else "1"
                                                    int iti = 0;
                                                    // For each of the 25 positions, the paired PPPS
                                                    // value becomes "1" when the TPPS value parses to 0
                                                    // or more and empty otherwise; TPPS "0" and "1" both
                                                    // give "1", and an empty TPPS gives an empty PPPS. A
                                                    // non-numeric TPPS value would throw and end the
                                                    // run.
                                                    foreach (string i in TPPS_PREVENT_INDICATORS)
                                                    {
                                                        if (int.Parse(string.IsNullOrEmpty(dischargeRowData.Dict[i]) ? "-1" : dischargeRowData.Dict[i]) >= int.Parse(string.IsNullOrEmpty("0") ? "-1" : "0"))
                                                        {
                                                            dischargeRowData.Dict[$"{PPPS_PREVENT_INDICATORS[iti]}"] = "1";
                                                        }
                                                        else
                                                        {
                                                            dischargeRowData.Dict[$"{PPPS_PREVENT_INDICATORS[iti]}"] = "";
                                                        }
                                                        iti++;
                                                    }



                                                    /* OUTPUT PROCESSING */
                                                    if (reject == "0")
                                                    {
                                                        // Comorbidity flags are added through comorb, and
                                                        // the Dict it returns replaces the row's Dict before
                                                        // aggregation and output; the CMR_ columns are not
                                                        // assigned anywhere else in this method.
                                                        dischargeRowData.Dict = comorb.GenerateComorbidityFlags(dischargeRowData.Dict, operators, raDictionary);
                                                        // The record is folded into the running aggregate
                                                        // together with the TPPS list; PSTCO is read
                                                        // directly from the input columns when the header
                                                        // has it and is "0" otherwise.
                                                        data = operators.AggregationCalculator(dischargeRowData.Dict, data, TP: TPPS_PREVENT_INDICATORS, currentRow: irownum, pstco: AH.IndexOf("PSTCO") >= 0 ? fields[AH.IndexOf("PSTCO")] : "0");
                                                        rownum += 1;

                                                        string record = "";
                                                        foreach (string z in fieldList)
                                                        {
                                                            // ROWNUM restarts the record with irownum, and every
                                                            // other column adds a comma and its value, so the
                                                            // line matches the header written before the loop.
                                                            if (z == "ROWNUM") record = irownum.ToString();
                                                            else record += "," + dischargeRowData.Dict[z];
                                                        }

                                                        writer.WriteLine(record);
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
            }
                // Expected rates for the quick report are computed once, after every record has
                // been aggregated, from the "QuickReport" entry built by AggregationCalculator.
                operators.CalculateExpectedRateForQuickReport(data["QuickReport"]);


                // Write-out
                foreach (KeyValuePair<string, dynamic> item in data)
                {
                    // One indented JSON file is written per aggregation key, named PSI_<key>.qualanix
                    // in the output folder. An existing file of the same name is overwritten.
                    File.WriteAllText(Path.Combine(outputfolder, $"PSI_{item.Key}.qualanix"), JsonConvert.SerializeObject(data[item.Key], Formatting.Indented));
                }
            }
            catch(Exception ex)
            {
                // The exception is reported, and only a pending cancellation is rethrown. The
                // finally block still closes the files, and the summary report below is skipped.
                OnErrorOccurred(new ErrorCallBackEvent() { Message = $"Error: {ex.Message} at {irownum}." });
                cancellationToken.ThrowIfCancellationRequested();
                return;
            }
            finally
            {
                // The writer must be flushed and closed before CreateSummaryReport below reads
                // outfilePath, and the finally block does this on both the success and error
                // paths.
                writer.Flush();
                writer.Close();
                writer.Dispose();
                reader.Close();
                reader.Dispose();

            }

            #region "Create SMReport"

            // Progress<T> raises ProgressChanged through the synchronization context captured when
            // it is constructed; on a Task.Run worker that is the thread pool, so summary messages
            // can arrive on other threads and after CreateSummaryReport returns.
            var progress = new Progress<(double progress, double percentage)>();
            progress.ProgressChanged += SmReport_ProgressChanged;
            try
            {
                // The summary report is written as PSI_SummaryReport.csv next to the measure CSV;
                // an error here is reported without being rethrown, and the success messages below
                // still follow.
                ReportHelper.CreateSummaryReport(operators, outfilePath,
                    Path.Combine(Path.GetDirectoryName(outfilePath), $"PSI_SummaryReport.csv"), "PSI", "Provider", progress);
            }
            catch (Exception ex)
            {
                OnErrorOccurred(new ErrorCallBackEvent() { Message = $"Error: {ex.Message}", StackTrace = ex.StackTrace });
            }
            #endregion

            OnProgressChanged(new ProgressCallBackEvent() { Message = $"OUTFILE Success: saved as {outfilePath}" });
            // The line count read back from the finished CSV is reported alongside the row
            // progress messages.
            long outresult_lines = MeasureHelper.GetLineCountFromMeasureFile(outfilePath);
            OnProgressChanged(new ProgressCallBackEvent() { Message = $"OUTFILE Comorbidity Calculation Rows: {outresult_lines}" });
            OnProgressChanged(new ProgressCallBackEvent() { Message = $"OUTFILE Updated Success: saved as {outputfile}" });

            // A cancellation requested after the loop, while the JSON or summary report was being
            // written, surfaces here as OperationCanceledException even though every file was
            // written.
            if (cancellationToken != default && cancellationToken.IsCancellationRequested)
                cancellationToken.ThrowIfCancellationRequested();


        }

        /// <summary>
        /// Forwards each summary-report progress pair to OnProgressChanged as text, so listeners
        /// receive it through the same event as row progress.
        /// </summary>
        private void SmReport_ProgressChanged(object sender, (double progress, double percentage) e)
        {
            OnProgressChanged(new ProgressCallBackEvent() { Message = $"Summary Process: {e.progress} || {e.percentage}" });
        }

        /// <summary>
        /// Supplies the value for a column that is missing from the input header: "999" for RACE or
        /// PAY1, compared without regard to case, and an empty string for any other name. A column
        /// that exists but holds an empty cell never reaches this method.
        /// </summary>
        public string CreateFakePAY1_RACE(string var)
        {
            if (var.Equals("Race", StringComparison.OrdinalIgnoreCase) ||
                var.Equals("Pay1", StringComparison.OrdinalIgnoreCase))
            {
                return "999";
            }
            else
            {
                return "";
            }
        }

        public static string CHECK_MDC(Operators operators)
        {
            if (operators.GetControlVar("&MDC_PROVIDED.") == "1")
            {
            }

            return "0";
        }
        public static string LABEL_QIS(Operators operators, string flag, string qi_num, string qi_name)
        {
            if (Macro.substr(qi_num, "1", "4") == "PS04" && qi_num != "PS04")
            {
            }
            if (operators.GetControlVar("&PRDAY.") == "0" && flag == "1")
            {
            }

            return "0";
        }

        /// <summary>
        /// Sets CHK_FTR5PR to "1" when day data is on (&amp;PRDAY. "1"), ORDAY and MPRDAY_LAST are
        /// both present, and MPRDAY_LAST is not before ORDAY. It never resets the flag, which the
        /// per-record clearing leaves empty otherwise. Example: ORDAY "2" with MPRDAY_LAST "2" or
        /// "4" sets it, while MPRDAY_LAST "1" does not. Returns the flag, or an empty string when
        /// the key is absent.
        /// </summary>
        public static string PS4(DischargeRowData dischargeRowData, Operators operators)
        {
            if (operators.GetControlVar("&PRDAY.") == "1" && !string.IsNullOrEmpty(dischargeRowData.Dict["ORDAY"])
                && !string.IsNullOrEmpty(dischargeRowData.Dict["MPRDAY_LAST"]))
            {
                if (!(int.Parse(string.IsNullOrEmpty(dischargeRowData.Dict["MPRDAY_LAST"]) ? "-1" : dischargeRowData.Dict["MPRDAY_LAST"]) <
                    int.Parse(string.IsNullOrEmpty(dischargeRowData.Dict["ORDAY"]) ? "-1" : dischargeRowData.Dict["ORDAY"])))
                {
                    dischargeRowData.Dict["CHK_FTR5PR"] = "1";
                }
            }

            return dischargeRowData.Dict.ContainsKey("CHK_FTR5PR") ? dischargeRowData.Dict["CHK_FTR5PR"] : "";
        }

        /// <summary>
        /// Blanks TPPS09 when day data is on, both days are present and MPRDAY is strictly before
        /// ORDAY; equal days keep the value. For example MPRDAY "1" with ORDAY "2" blanks it.
        /// Returns TPPS09, or an empty string when the key is absent.
        /// </summary>
        public static string PS9(DischargeRowData dischargeRowData, Operators operators)
        {
            if (operators.GetControlVar("&PRDAY.") == "1" && !string.IsNullOrEmpty(dischargeRowData.Dict["ORDAY"])
                && !string.IsNullOrEmpty(dischargeRowData.Dict["MPRDAY"]))
            {
                if (int.Parse(string.IsNullOrEmpty(dischargeRowData.Dict["MPRDAY"]) ? "-1" : dischargeRowData.Dict["MPRDAY"]) <
                    int.Parse(string.IsNullOrEmpty(dischargeRowData.Dict["ORDAY"]) ? "-1" : dischargeRowData.Dict["ORDAY"]))
                {
                    dischargeRowData.Dict["TPPS09"] = "";
                }
            }

            return dischargeRowData.Dict.ContainsKey("TPPS09") ? dischargeRowData.Dict["TPPS09"] : "";
        }


        /// <summary>
        /// Blanks TPPS10 when day data is on, both days are present and MPRDAY is not after ORDAY,
        /// so equal days also blank it; for example MPRDAY "2" with ORDAY "2" blanks, while "3"
        /// keeps. Returns TPPS10, or an empty string when the key is absent.
        /// </summary>
        public static string PS10(DischargeRowData dischargeRowData, Operators operators)
        {
            if (operators.GetControlVar("&PRDAY.") == "1" && !string.IsNullOrEmpty(dischargeRowData.Dict["ORDAY"])
                && !string.IsNullOrEmpty(dischargeRowData.Dict["MPRDAY"]))
            {
                if (!(int.Parse(string.IsNullOrEmpty(dischargeRowData.Dict["MPRDAY"]) ? "-1" : dischargeRowData.Dict["MPRDAY"]) >
                    int.Parse(string.IsNullOrEmpty(dischargeRowData.Dict["ORDAY"]) ? "-1" : dischargeRowData.Dict["ORDAY"])))
                {
                    dischargeRowData.Dict["TPPS10"] = "";
                }
            }

            return dischargeRowData.Dict.ContainsKey("TPPS10") ? dischargeRowData.Dict["TPPS10"] : "";
        }

        /// <summary>
        /// Stores the last day of a procedure in list FMT in MPRDAY_LAST, then, when day data is on
        /// and both days are present, sets TPPS11 to "1" if that day is at least ORDAY plus DAYS.
        /// DAYS and ORDAY must be numeric. It can only raise TPPS11 and never blanks it; the return
        /// value is the MPRDAY_LAST it stored.
        /// </summary>
        public static string PS11N(DischargeRowData dischargeRowData, Operators operators, string FMT, string DAYS)
        {
            dischargeRowData.Dict["MPRDAY_LAST"] = Macro.MPRDAY_LAST(dischargeRowData, operators, FMT);
            if (operators.GetControlVar("&PRDAY.") == "1" && !string.IsNullOrEmpty(dischargeRowData.Dict["ORDAY"])
                && !string.IsNullOrEmpty(dischargeRowData.Dict["MPRDAY_LAST"]))
            {
                if (!(int.Parse(string.IsNullOrEmpty(dischargeRowData.Dict["MPRDAY_LAST"]) ? "-1" : dischargeRowData.Dict["MPRDAY_LAST"]) <
                    int.Parse(string.IsNullOrEmpty((int.Parse(dischargeRowData.Dict["ORDAY"]) + int.Parse(DAYS)).ToString()) ? "-1" :
                    (int.Parse(dischargeRowData.Dict["ORDAY"]) + int.Parse(DAYS)).ToString())))
                {
                    dischargeRowData.Dict["TPPS11"] = "1";
                }
            }

            return dischargeRowData.Dict.ContainsKey("MPRDAY_LAST") ? dischargeRowData.Dict["MPRDAY_LAST"] : "";
        }

        /// <summary>
        /// Blanks TPPS11 when day data is on, both days are present and MPRDAY is strictly before
        /// ORDAY; equal days keep the value. Returns TPPS11, or an empty string when the key is
        /// absent.
        /// </summary>
        public static string PS11(DischargeRowData dischargeRowData, Operators operators)
        {
            if (operators.GetControlVar("&PRDAY.") == "1" && !string.IsNullOrEmpty(dischargeRowData.Dict["ORDAY"])
                && !string.IsNullOrEmpty(dischargeRowData.Dict["MPRDAY"]))
            {
                if (int.Parse(string.IsNullOrEmpty(dischargeRowData.Dict["MPRDAY"]) ? "-1" : dischargeRowData.Dict["MPRDAY"]) <
                    int.Parse(string.IsNullOrEmpty(dischargeRowData.Dict["ORDAY"]) ? "-1" : dischargeRowData.Dict["ORDAY"]))
                {
                    dischargeRowData.Dict["TPPS11"] = "";
                }
            }

            return dischargeRowData.Dict.ContainsKey("TPPS11") ? dischargeRowData.Dict["TPPS11"] : "";
        }

        /// <summary>
        /// Blanks TPPS12 when day data is on, both days are present and MPRDAY is not after ORDAY,
        /// so a procedure on the OR day itself blanks it. Returns TPPS12, or an empty string when
        /// the key is absent.
        /// </summary>
        public static string PS12(DischargeRowData dischargeRowData, Operators operators)
        {
            if (operators.GetControlVar("&PRDAY.") == "1" && !string.IsNullOrEmpty(dischargeRowData.Dict["ORDAY"])
                && !string.IsNullOrEmpty(dischargeRowData.Dict["MPRDAY"]))
            {
                if (!(int.Parse(string.IsNullOrEmpty(dischargeRowData.Dict["MPRDAY"]) ? "-1" : dischargeRowData.Dict["MPRDAY"]) >
                    int.Parse(string.IsNullOrEmpty(dischargeRowData.Dict["ORDAY"]) ? "-1" : dischargeRowData.Dict["ORDAY"])))
                {
                    dischargeRowData.Dict["TPPS12"] = "";
                }
            }

            return dischargeRowData.Dict.ContainsKey("TPPS12") ? dischargeRowData.Dict["TPPS12"] : "";
        }

        /// <summary>
        /// Needs day data on, MPRDAY_LAST_B present and at least one of MPRDAYA and MPRDAYA2
        /// present. It blanks TPPS14 when MPRDAY_LAST_B is on or before each abdominal day that is
        /// present, an empty one counting as satisfied. Example: MPRDAYA "4", MPRDAYA2 empty and
        /// MPRDAY_LAST_B "3" blank the value, while MPRDAY_LAST_B "6" keeps it. Returns TPPS14, or
        /// an empty string when the key is absent.
        /// </summary>
        public static string PS14(DischargeRowData dischargeRowData, Operators operators)
        {
            if (operators.GetControlVar("&PRDAY.") == "1"
                && (!string.IsNullOrEmpty(dischargeRowData.Dict["MPRDAYA"]) || !string.IsNullOrEmpty(dischargeRowData.Dict["MPRDAYA2"]))
                && !string.IsNullOrEmpty(dischargeRowData.Dict["MPRDAY_LAST_B"]))
            {
                if ((int.Parse(string.IsNullOrEmpty(dischargeRowData.Dict["MPRDAY_LAST_B"]) ? "-1" : dischargeRowData.Dict["MPRDAY_LAST_B"]) <=
                    int.Parse(string.IsNullOrEmpty(dischargeRowData.Dict["MPRDAYA"]) ? "-1" : dischargeRowData.Dict["MPRDAYA"]) || string.IsNullOrEmpty(dischargeRowData.Dict["MPRDAYA"]))
                    && (int.Parse(string.IsNullOrEmpty(dischargeRowData.Dict["MPRDAY_LAST_B"]) ? "-1" : dischargeRowData.Dict["MPRDAY_LAST_B"]) <=
                    int.Parse(string.IsNullOrEmpty(dischargeRowData.Dict["MPRDAYA2"]) ? "-1" : dischargeRowData.Dict["MPRDAYA2"]) || string.IsNullOrEmpty(dischargeRowData.Dict["MPRDAYA2"])))
                {
                    dischargeRowData.Dict["TPPS14"] = "";
                }
            }

            return dischargeRowData.Dict.ContainsKey("TPPS14") ? dischargeRowData.Dict["TPPS14"] : "";
        }
        /// <summary>
        /// Finds PR1DAY, the earliest day of a procedure in FMT1, and PR2DAY, the latest day of a
        /// different procedure in FMT2, considering only slots whose PRDAY parses as an integer. It
        /// then sets MPRDAYCD to "1" when PR2DAY falls after PR1DAY and no more than 30 days later.
        /// PR1INDX keeps the slot number of the earliest FMT1 procedure. Returns PR1DAY, which is
        /// empty when no FMT1 procedure has a numeric day.
        /// </summary>
        public static string PS15(DischargeRowData dischargeRowData, Operators operators, string FMT1, string FMT2)
        {
            dischargeRowData.Dict["PR1DAY"] = "";
            dischargeRowData.Dict["PR2DAY"] = "";
            dischargeRowData.Dict["PR1INDX"] = "0";
            dischargeRowData.Dict["MPRDAYCD"] = "0";

            for (int i = 1; i <= int.Parse(operators.GetControlVar("&NPR.")); i++)
            {
                if (Macro.put(operators, dischargeRowData.Dict[$"PR{i}"], FMT1) == "1"
                   && !string.IsNullOrEmpty(dischargeRowData.Dict[$"PRDAY{i}"])
                   && int.TryParse(dischargeRowData.Dict[$"PRDAY{i}"], out _))
                {
                    if (string.IsNullOrEmpty(dischargeRowData.Dict["PR1DAY"]))
                    {
                        dischargeRowData.Dict["PR1DAY"] = dischargeRowData.Dict[$"PRDAY{i}"];
                        dischargeRowData.Dict["PR1INDX"] = i.ToString();
                    }
                    else
                    {
                        // Only a strictly earlier day replaces PR1DAY, so on equal days PR1INDX
                        // keeps the lower slot number.
                        if (int.Parse(string.IsNullOrEmpty(dischargeRowData.Dict["PR1DAY"]) ? "-1" : dischargeRowData.Dict["PR1DAY"]) >
                           int.Parse(string.IsNullOrEmpty(dischargeRowData.Dict[$"PRDAY{i}"]) ? "-1" : dischargeRowData.Dict[$"PRDAY{i}"]))
                        {
                            dischargeRowData.Dict["PR1DAY"] = dischargeRowData.Dict[$"PRDAY{i}"];
                            dischargeRowData.Dict["PR1INDX"] = i.ToString();
                        }
                    }
                }
            }

            for (int i = 1; i <= int.Parse(operators.GetControlVar("&NPR.")); i++)
            {
                // The slot recorded in PR1INDX is skipped, so a single procedure cannot be both
                // the first and the second event, even when it is in both lists.
                if (Macro.put(operators, dischargeRowData.Dict[$"PR{i}"], FMT2) == "1"
                   && !string.IsNullOrEmpty(dischargeRowData.Dict[$"PRDAY{i}"])
                   && int.TryParse(dischargeRowData.Dict[$"PRDAY{i}"], out _)
                   && i.ToString() != dischargeRowData.Dict["PR1INDX"])
                {
                    if (string.IsNullOrEmpty(dischargeRowData.Dict["PR2DAY"]))
                    {
                        dischargeRowData.Dict["PR2DAY"] = dischargeRowData.Dict[$"PRDAY{i}"];
                    }
                    else
                    {
                        if (int.Parse(string.IsNullOrEmpty(dischargeRowData.Dict["PR2DAY"]) ? "-1" : dischargeRowData.Dict["PR2DAY"]) <
                           int.Parse(string.IsNullOrEmpty(dischargeRowData.Dict[$"PRDAY{i}"]) ? "-1" : dischargeRowData.Dict[$"PRDAY{i}"]))
                        {
                            dischargeRowData.Dict["PR2DAY"] = dischargeRowData.Dict[$"PRDAY{i}"];
                        }
                    }
                }
            }

            // The window is PR1DAY < PR2DAY <= PR1DAY + 30; for example PR1DAY 2 with PR2DAY 20
            // gives "1", while PR2DAY 40 or PR2DAY 2 leaves "0".
            if (!string.IsNullOrEmpty(dischargeRowData.Dict["PR2DAY"]) && int.TryParse(dischargeRowData.Dict["PR2DAY"], out int pr2Day) &&
                !string.IsNullOrEmpty(dischargeRowData.Dict["PR1DAY"]) && int.TryParse(dischargeRowData.Dict["PR1DAY"], out int pr1Day) &&
                int.Parse(string.IsNullOrEmpty(dischargeRowData.Dict["PR2DAY"]) ? "-1" : dischargeRowData.Dict["PR2DAY"]) >
                int.Parse(string.IsNullOrEmpty(dischargeRowData.Dict["PR1DAY"]) ? "-1" : dischargeRowData.Dict["PR1DAY"])
                && !(int.Parse(string.IsNullOrEmpty(dischargeRowData.Dict["PR2DAY"]) ? "-1" : dischargeRowData.Dict["PR2DAY"]) >
                int.Parse(string.IsNullOrEmpty((int.Parse(dischargeRowData.Dict["PR1DAY"]) + int.Parse("30")).ToString()) ? "-1"
                : (int.Parse(dischargeRowData.Dict["PR1DAY"]) + int.Parse("30")).ToString())))
            {
                dischargeRowData.Dict["MPRDAYCD"] = "1";
            }

            return dischargeRowData.Dict.ContainsKey("PR1DAY") ? dischargeRowData.Dict["PR1DAY"] : "";
        }
        /// <summary>
        /// Validates the generator arguments, creates the output folder when needed, and adds
        /// "folder" (a copy of "saveto") and "module#" with value "1", both of which Generate
        /// reads. Each failed check throws ArgumentException.
        /// </summary>
        public override void ParseArgs(ref GenParams args)
        {
            // Exactly three parameters are expected before "folder" and "module#" are added.
            if (args.parameters.Count != 3)
            {
                throw (new ArgumentException("Error: Invalid number of arguments."));
            }

            if (!args.parameters.ContainsKey("input") && !File.Exists("input"))
            {
                throw (new ArgumentException("Error: Can not find input file"));
            }
            if (!args.parameters.ContainsKey("saveto"))
            {
                throw (new ArgumentException("Error: A valid output location was not provided"));
            }
            string outputFolder = args.parameters["saveto"];
            // A missing output folder is created here, so generation can open its output files
            // inside it.
            if (!Directory.Exists(outputFolder)) Directory.CreateDirectory(outputFolder);
            args.parameters.Add("folder", outputFolder);

            if (!args.parameters.ContainsKey("flags"))
            {
                throw (new ArgumentException("Error: Flags are not provided"));
            }

            args.parameters.Add("module#", "1");
        }

        /// <summary>
        /// Builds a fresh Operators from the "flags" argument, loads the PSI format file into it
        /// and into raDictionary, and then runs generate on a worker task with the caller's token.
        /// A missing format file is reported and the method returns without generating.
        /// Cancellation is reported as an error instead of being thrown, and HasCompleted is set
        /// once the worker task ends.
        /// </summary>
        public override async Task Generate(GenParams args, CancellationToken cancellationToken)
        {
            //args["input"] is the load file and args["folder"] is the saveto_location
            string inputFile = args.parameters["input"];
            string outputFolder = args.parameters["folder"];
            string moduleCount = args.parameters["module#"];
            string flagArgs = args.parameters["flags"];

            // Passed by reference to SetupFormatFile below together with operators, so both
            // receive what the format file provides before generation starts.
            RADictionary raDictionary = new RADictionary();



            OnProgressChanged(new ProgressCallBackEvent() { Message = $"Module #: {moduleCount}" });


            Operators operators = new Operators();
            // Both lookup tables are cleared so the format setup below begins from empty tables.
            operators.lookupDict.Clear();
            operators.specialDicKey.Clear();

            // Flags arrive as comma-separated KEY:VALUE pairs. Entries without exactly one colon,
            // or with an empty key or value, are dropped; for example "NDX:40,NPR:20,x,PRDAY:"
            // yields NDX and NPR only. ToDictionary throws ArgumentException for a repeated key.
            var flags = flagArgs.Split(',')
                    .Where(o => o.Split(':').Length == 2 && !string.IsNullOrEmpty(o.Split(':')[0].Trim()) && !string.IsNullOrEmpty(o.Split(':')[1].Trim()))
                    .Select(o => o.Trim())
                    .ToDictionary(o => o.Split(':')[0].Trim(), o => o.Split(':')[1].Trim());

            if (flags.Count > 0)
            {
                foreach (var flag in flags)
                {
                    // Each flag becomes a controller variable that the measure code reads through
                    // GetControlVar, for example the diagnosis and procedure counts and the day
                    // switch; NDX and NPR are also echoed as progress.
                    operators.SetControllerVar(flag.Key, flag.Value);
                    if (flag.Key.Equals("NDX") || flag.Key.Equals("NPR"))
                    {
                        OnProgressChanged(new ProgressCallBackEvent() { Message = $"Operator " + flag.Key + ": " + flag.Value });
                    }
                }
            }

            // A missing format file is reported and stops the run.
            if (!MeasureHelper.SetupFormatFile("PSI", ref operators, ref raDictionary, false, true))
            {
                OnErrorOccurred(new ErrorCallBackEvent() { Message = $"Error: Can not find the format file." });
                // Returning here skips the try below, so generation does not run and HasCompleted
                // is not set on this path.
                return;
            }

            try
            {
                // generate runs on a thread-pool task; if the token is already cancelled, Task.Run
                // does not start it and the await throws OperationCanceledException.
                await Task.Run(() => generate(operators, raDictionary, inputFile, outputFolder, cancellationToken), cancellationToken);
            }
            catch (OperationCanceledException)
            {
                // Cancellation from either Task.Run or the measure loop arrives here and is
                // reported through OnErrorOccurred instead of propagating to the caller.
                OnErrorOccurred(new ErrorCallBackEvent() { Message = "Generator indicator operation cencelled" });
            }
            finally
            {
                // HasCompleted is set whether generation finished, was cancelled or failed.
                HasCompleted = true;
            }
        }

    }
}
