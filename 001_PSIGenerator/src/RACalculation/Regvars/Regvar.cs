/*
 * Builds 0/1 indicator variables for one record held as a string dictionary, then scores each risk
 * model in an RADictionary against them. The indicators cover age bands, sex, age by sex, MDC,
 * MDRG, HPPS13 and HPPS15 levels, year and COVID quarter, comorbidity-count bands and PS14s
 * interaction terms. GenerateRegVars fills a fresh dictionary of indicators and passes it, with
 * the record, to AssignRARates. AssignRARates sums matching model coefficients, applies the
 * logistic function, scales by an observed/expected factor and writes EHAT, EHATCALOE and
 * PHATCALOE values into the record itself, which is returned rather than copied. AddRARatesVars
 * adds those three column names to an output header for each TP column.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PSIGenerator.RACalculation.Regvars
{
    /// <summary>
    /// Holds the fixed lists of indicator names; each GenerateRegVars call builds a new result
    /// dictionary, so no per-record state is kept between calls.
    /// </summary>
    public class Regvar
    {
        #region Clinical Categories
        /// <summary>
        /// The 14 five-year bands from Age_LT30 to Age_90Plus are mutually exclusive; the last
        /// three names overlap them and are set separately, so one age can raise up to three flags.
        /// </summary>
        private List<string> ageonly_ = new List<string>
            {
                "Age_LT30",
                "Age_30_34",
                "Age_35_39",
                "Age_40_44",
                "Age_45_49",
                "Age_50_54",
                "Age_55_59",
                "Age_60_64",
                "Age_65_69",
                "Age_70_74",
                "Age_75_79",
                "Age_80_84",
                "Age_85_89",
                "Age_90Plus",
                "Age_85Plus",
                "Age_LT60",
                "Age_70Plus"
            };

        /// <summary>
        /// Only the first entry is read, as genderonly_[0]; female records are represented by MALE
        /// = 0 rather than by a separate key.
        /// </summary>
        private List<string> genderonly_ = new List<string>
            {
                "MALE"
            };
        private List<string> agesx_ = new List<string>
            {
                "Age_LT30_MALE",
                "Age_30_34_MALE",
                "Age_35_39_MALE",
                "Age_40_44_MALE",
                "Age_45_49_MALE",
                "Age_50_54_MALE",
                "Age_55_59_MALE",
                "Age_60_64_MALE",
                "Age_70_74_MALE",
                "Age_75_79_MALE",
                "Age_80_84_MALE",
                "Age_85_89_MALE",
                "Age_90Plus_MALE",
                "Age_85Plus_MALE",
                "Age_LT60_MALE",
                "Age_70Plus_MALE"
            };

        /// <summary>
        /// Used only to count how many of these comorbidity keys the record marks "1"; that count
        /// drives the NonWt bands further down.
        /// </summary>
        private List<string> comorb_ = new List<string>
            {
                "CMR_AIDS",
                "CMR_ALCOHOL",
                "CMR_ANEMDEF",
                "CMR_AUTOIMMUNE",
                "CMR_BLDLOSS",
                "CMR_CANCER_LYMPH",
                "CMR_CANCER_LEUK",
                "CMR_CANCER_METS",
                "CMR_CANCER_NSITU",
                "CMR_CANCER_SOLID",
                "CMR_CBVD",
                "CMR_COAG",
                "CMR_DEMENTIA",
                "CMR_DEPRESS",
                "CMR_DIAB_CX",
                "CMR_DIAB_UNCX",
                "CMR_DRUG_ABUSE",
                "CMR_HF",
                "CMR_HTN_CX",
                "CMR_HTN_UNCX",
                "CMR_LIVER_MLD",
                "CMR_LIVER_SEV",
                "CMR_LUNG_CHRONIC",
                "CMR_NEURO_MOVT",
                "CMR_NEURO_OTH",
                "CMR_NEURO_SEIZ",
                "CMR_OBESE",
                "CMR_PARALYSIS",
                "CMR_PERIVASC",
                "CMR_PSYCHOSES",
                "CMR_PULMCIRC",
                "CMR_RENLFL_MOD",
                "CMR_RENLFL_SEV",
                "CMR_THYROID_HYPO",
                "CMR_THYROID_OTH",
                "CMR_ULCER_PEPTIC",
                "CMR_VALVE",
                "CMR_WGHTLOSS"};

        /// <summary>
        /// One-hot MDC targets; the record's MDC value is prefixed with "MDC_" and compared against
        /// these names exactly as strings.
        /// </summary>
        private List<string> mdc_ = new List<string>
            {
            "MDC_1",
            "MDC_2",
            "MDC_3",
            "MDC_4",
            "MDC_5",
            "MDC_6",
            "MDC_7",
            "MDC_8",
            "MDC_9",
            "MDC_10",
            "MDC_11",
            "MDC_12",
            "MDC_13",
            "MDC_14",
            "MDC_15",
            "MDC_16",
            "MDC_17",
            "MDC_18",
            "MDC_19",
            "MDC_20",
            "MDC_21",
            "MDC_22",
            "MDC_23",
            "MDC_24",
            "MDC_25"
         };
        #endregion

        #region Regvar Functions
        /// <summary>
        /// Expects Dict to hold TPPS14_NONOPEN, TPPS14_OPEN, TRNSFER and the CMR keys used in the
        /// PS14s block as integer strings, because those are read with the indexer and int.Parse
        /// and throw otherwise. Returns the result of AssignRARates, which is Dict itself with rate
        /// columns filled; the indicator dictionary built here is used only for scoring.
        /// </summary>
        public Dictionary<string, string> GenerateRegVars(Dictionary<string, string> Dict, RADictionary raDictionary)
        {
            Dictionary<string, string> Regvars = new Dictionary<string, string>();
            // Any SEX value other than the exact string "1", including a missing key, sets MALE to
            // "0".
            if (Dict.ContainsKey("SEX") && Dict["SEX"] == "1")
            {
                if (!Regvars.ContainsKey(genderonly_[0])) Regvars.Add(genderonly_[0], "1"); else Regvars[genderonly_[0]] = "1";
            }
            else
            {
                if (!Regvars.ContainsKey(genderonly_[0])) Regvars.Add(genderonly_[0], "0"); else Regvars[genderonly_[0]] = "0";
            }

            // Every age flag starts at "0" so that, after the band checks, only the matched bands
            // read "1"; a missing or non-numeric AGE leaves them all at "0".
            foreach (var dr in ageonly_)
            {
                if (!Regvars.ContainsKey(dr)) Regvars.Add(dr, "0"); else Regvars[dr] = "0";
            }

            int agenum;
            if (Dict.ContainsKey("AGE") && int.TryParse(Dict["AGE"], out agenum)) //we cannot make any assumptions about the AGE because of synthetic data generation paid by providers
            {
                // The chain picks exactly one five-year band, for example age 47 fails every test
                // down to "< 50" and sets only Age_45_49.
                if (agenum < 30) Regvars["Age_LT30"] = "1";
                else if (agenum < 35) Regvars["Age_30_34"] = "1";
                else if (agenum < 40) Regvars["Age_35_39"] = "1";
                else if (agenum < 45) Regvars["Age_40_44"] = "1";
                else if (agenum < 50) Regvars["Age_45_49"] = "1";
                else if (agenum < 55) Regvars["Age_50_54"] = "1";
                else if (agenum < 60) Regvars["Age_55_59"] = "1";
                else if (agenum < 65) Regvars["Age_60_64"] = "1";
                else if (agenum < 70) Regvars["Age_65_69"] = "1";
                else if (agenum < 75) Regvars["Age_70_74"] = "1";
                else if (agenum < 80) Regvars["Age_75_79"] = "1";
                else if (agenum < 85) Regvars["Age_80_84"] = "1";
                else if (agenum < 90) Regvars["Age_85_89"] = "1";
                else if (agenum >= 90) Regvars["Age_90Plus"] = "1";

                // if age < 85     age_85plus = 0
                // if age >= 85    age_85plus = 1
                if (agenum >= 85) Regvars["Age_85Plus"] = "1";
                // Runs after the band chain, so Age_65_69 ends as "0" for every age; for age 67
                // the chain sets it, this line clears it, and neither Age_LT60 nor Age_70Plus is
                // set, leaving every age flag at "0".
                Regvars["Age_65_69"] = "0";

                // if age < 60     age_lt60 = 1  age_65_69 = age_70plus = 0
                // if age >= 70     age_70plus = 1   age_65_69 = age_lt60 = 0
                if (agenum < 60) Regvars["Age_LT60"] = "1";
                else if (agenum >= 70) Regvars["Age_70Plus"] = "1";
            }

            // Age-by-sex terms are the product of the age flag and MALE, e.g. a male aged 52 gets
            // Age_50_54_MALE = 1 * 1 = 1 and a female gets 1 * 0 = 0.
            foreach (var agex in agesx_)
            {
                string key1 = agex.Replace("_MALE", "");
                string key2 = "MALE";
                if (!Regvars.ContainsKey(agex)) Regvars.Add(agex, (int.Parse(Regvars[key1]) * int.Parse(Regvars[key2])).ToString()); else Regvars[agex] = (int.Parse(Regvars[key1]) * int.Parse(Regvars[key2])).ToString();
            }

            // A missing MDC becomes "MDC_00", which matches no name in mdc_, so every MDC flag
            // stays "0".
            string currentMdc = Dict.ContainsKey("MDC") ? "MDC_" + Dict["MDC"] : "MDC_00";
            foreach (var sr in mdc_)
            {
                if (!Regvars.ContainsKey(sr)) Regvars.Add(sr, currentMdc == sr ? "1" : "0"); else Regvars[sr] = currentMdc == sr ? "1" : "0";
            }
            // MDC_25 is forced to "0" after the loop, so even a record with MDC 25 has no MDC flag
            // set.
            Regvars["MDC_25"] = "0";

            // The MDRG codes are split on single spaces and blank pieces are dropped, so doubled
            // spaces in the literal cannot create an empty code.
            var mdrgs = "101 102 103 104 105 106 107 108 109 110 111 112 113 114 115 116 117 118 119 120 121 122 123 124 125 126 127 128 129 201 202 203 204 205 206 301 302 303 304 305 306 307 308 309 310 311 401 402 403 404 405 406 407 408 409 410 411 412 413 414 415 416 501 503 505 506 507 508 509 510 511 512 513 514 515 516 517 518 519 520 522 523 524 525 526 527 528 529 530 531 532 533 534 535 536 540 541 542 543 544 601 602 603 604 607 608 609 610 611 612 613 614 615 616 617 618 619 620 621 622 701 702 703 704 705 706 707 708 709 710 711 712 801 802 803 804 805 806 807 808 809 810 811 812 813 814 815 816 817 818 819 820 821 822 823 824 825 826 827 828 829 830 831 832 833 834 835 836 837 838 839 840 841 901 902 903 904 905 906 907 908 909 910 911 912 913 1001 1002 1003 1004 1005 1006 1007 1008 1009 1010 1101 1102 1103 1104 1105 1106 1107 1108 1109 1110 1112 1113 1115 1116 1117 1118 1201 1202 1203 1204 1205 1206 1207 1208 1209 1210 1301 1302 1303 1304 1305 1306 1307 1308 1309 1310 1311 1401 1402 1403 1404 1405 1406 1409 1411 1413 1414 1601 1602 1603 1604 1605 1606 1707 1708 1709 1710 1711 1712 1713 1714 1715 1716 1801 1802 1803 1804 1805 1806 1807 1808 1909 1910 1911 1912 1913 1914 1915 1916 1917 2018 2101 2102 2103 2104 2105 2106 2107 2108 2109 2201 2210 2212 2213 2214 2301 2302 2303 2304 2305 2406 2407 2408 2409 2501 2502 2503 7701 7702 7703 7704 7705 7706 7707".Split(' ').Where((m) => !String.IsNullOrEmpty(m.Trim())).Select((m) => m.Trim()).ToList();
            // A missing MDRG becomes "0", which is not in the list, so all MDRG flags end as "0".
            var currentMdrg = Dict.ContainsKey("MDRG") ? Dict["MDRG"] : "0";

            for (int x = 0; x < mdrgs.Count; x++)
            {
                if (!Regvars.ContainsKey("MDRG_" + mdrgs[x])) Regvars.Add("MDRG_" + mdrgs[x], currentMdrg == mdrgs[x] ? "1" : "0"); else Regvars["MDRG_" + mdrgs[x]] = currentMdrg == mdrgs[x] ? "1" : "0";
                // The last code in the list, 7707, is always set back to "0" after its one-hot
                // value is written.
                if (x == mdrgs.Count - 1) Regvars["MDRG_" + mdrgs[x]] = "0";
            }

            // HPPS13 levels 1 to 3 each get a flag; any other value, or a missing key, leaves all
            // three at "0".
            if (!Regvars.ContainsKey("HPPS13_1")) Regvars.Add("HPPS13_1", "0"); else Regvars["HPPS13_1"] = "0";
            if (!Regvars.ContainsKey("HPPS13_2")) Regvars.Add("HPPS13_2", "0"); else Regvars["HPPS13_2"] = "0";
            if (!Regvars.ContainsKey("HPPS13_3")) Regvars.Add("HPPS13_3", "0"); else Regvars["HPPS13_3"] = "0";
            if (Dict.ContainsKey("HPPS13"))
            {
                if (Dict["HPPS13"] == "1") Regvars["HPPS13_1"] = "1";
                else if (Dict["HPPS13"] == "2") Regvars["HPPS13_2"] = "1";
                else if (Dict["HPPS13"] == "3") Regvars["HPPS13_3"] = "1";
            }

            // HPPS15 has flags only for levels 2 to 7, so a value of 1 leaves all six flags at
            // "0".
            if (!Regvars.ContainsKey("HPPS15_2")) Regvars.Add("HPPS15_2", "0"); else Regvars["HPPS15_2"] = "0";
            if (!Regvars.ContainsKey("HPPS15_3")) Regvars.Add("HPPS15_3", "0"); else Regvars["HPPS15_3"] = "0";
            if (!Regvars.ContainsKey("HPPS15_4")) Regvars.Add("HPPS15_4", "0"); else Regvars["HPPS15_4"] = "0";
            if (!Regvars.ContainsKey("HPPS15_5")) Regvars.Add("HPPS15_5", "0"); else Regvars["HPPS15_5"] = "0";
            if (!Regvars.ContainsKey("HPPS15_6")) Regvars.Add("HPPS15_6", "0"); else Regvars["HPPS15_6"] = "0";
            if (!Regvars.ContainsKey("HPPS15_7")) Regvars.Add("HPPS15_7", "0"); else Regvars["HPPS15_7"] = "0";
            if (Dict.ContainsKey("HPPS15"))
            {
                if (Dict["HPPS15"] == "2") Regvars["HPPS15_2"] = "1";
                else if (Dict["HPPS15"] == "3") Regvars["HPPS15_3"] = "1";
                else if (Dict["HPPS15"] == "4") Regvars["HPPS15_4"] = "1";
                else if (Dict["HPPS15"] == "5") Regvars["HPPS15_5"] = "1";
                else if (Dict["HPPS15"] == "6") Regvars["HPPS15_6"] = "1";
                else if (Dict["HPPS15"] == "7") Regvars["HPPS15_7"] = "1";
            }

            // YEAR_2019 starts at "0" and becomes "1" only when YEAR parses to 2019 or earlier.
            if (!Regvars.ContainsKey("YEAR_2019")) Regvars.Add("YEAR_2019", "0");


            var year_ = 0;
            var dqtr_ = 0;
            // If YEAR or DQTR is missing or non-numeric, the matching out variable keeps its
            // starting value of 0, so no year flag or quarter is set.
            var yearconverted = Dict.ContainsKey("YEAR") && int.TryParse(Dict["YEAR"], out year_);
            var quarterconverted = Dict.ContainsKey("DQTR") && int.TryParse(Dict["DQTR"], out dqtr_);

            // Q1 to Q4 stand for the quarters of 2020 and Q5 to Q8 for those of 2021; all eight
            // start at 0 so the later lookups by name never miss.
            var covidqs = new Dictionary<string, int>();

            for (int i = 1; i <= 8; i++)
            {
                if (!covidqs.ContainsKey($"Q{i}")) covidqs[$"Q{i}"] = 0;
            }

            if (yearconverted)
            {
                if (year_ <= 2019)
                {
                    Regvars["YEAR_2019"] = "1";
                }
                else if (year_ == 2020)
                {
                    // A DQTR outside 1 to 4 matches none of these tests, so no quarter flag is set
                    // for 2020 or 2021.
                    if (dqtr_ == 1) covidqs["Q1"] = 1;
                    if (dqtr_ == 2) covidqs["Q2"] = 1;
                    if (dqtr_ == 3) covidqs["Q3"] = 1;
                    if (dqtr_ == 4) covidqs["Q4"] = 1;
                }
                else if (year_ == 2021)
                {
                    if (dqtr_ == 1) covidqs["Q5"] = 1;
                    if (dqtr_ == 2) covidqs["Q6"] = 1;
                    if (dqtr_ == 3) covidqs["Q7"] = 1;
                    if (dqtr_ == 4) covidqs["Q8"] = 1;
                }

                else if (year_ >= 2022)
                {
                    // Every year from 2022 onward is folded into Q8 regardless of DQTR.
                    covidqs["Q8"] = 1;
                }
            }

            for (int i = 1; i <= 8; i++)
            {
                if (!Regvars.ContainsKey($"COVIDDX_Q{i}")) Regvars.Add($"COVIDDX_Q{i}", "0");
                // Each COVIDDX_Qn is COVIDDX times the quarter flag, e.g. YEAR 2021, DQTR 3 and
                // COVIDDX "1" give COVIDDX_Q7 = 1 and every other quarter 0; without a numeric
                // COVIDDX all eight stay "0".
                if (Dict.ContainsKey("COVIDDX") && int.TryParse(Dict["COVIDDX"], out var _COVIDDX))
                {
                    Regvars[$"COVIDDX_Q{i}"] = (_COVIDDX * covidqs[$"Q{i}"]).ToString();
                }
            }

            // also add them on its own for QPPS models for 2020 & 2021
            foreach (var key in covidqs)
            {
                // The bare Q1 to Q8 keys hold the quarter flags themselves, independent of
                // COVIDDX.
                if (!Regvars.ContainsKey(key.Key)) Regvars.Add(key.Key, key.Value.ToString()); else Regvars[key.Key] = key.Value.ToString();
            }


            // Keys are matched to comorb_ case-sensitively and only an exact value of "1" counts,
            // so "01" or "Y" are not counted.
            var cnt_ = Dict
                    .Where((row) => comorb_.Any((c) => c == row.Key) && row.Value == "1")
                    .Count();

            // Each measure has two count bands: _1 for a middle range of cnt_ and _2 for the top
            // range, with both "0" below the lower bound.
            var mednames_ = new List<string>
                {
                    "PS02_NonWt_1",
                    "PS02_NonWt_2",
                    "PS03_NonWt_1",
                    "PS03_NonWt_2",
                    "PS04_DVT_PE_NonWt_1",
                    "PS04_DVT_PE_NonWt_2",
                    "PS04_GIHEMORRHAGE_NonWt_1",
                    "PS04_GIHEMORRHAGE_NonWt_2",
                    "PS04_PNEUMONIA_NonWt_1",
                    "PS04_PNEUMONIA_NonWt_2",
                    "PS04_SEPSIS_NonWt_1",
                    "PS04_SEPSIS_NonWt_2",
                    "PS04_SHOCK_NonWt_1",
                    "PS04_SHOCK_NonWt_2",
                    "PS06_NonWt_1",
                    "PS06_NonWt_2",
                    "PS07_NonWt_1",
                    "PS07_NonWt_2",
                    "PS08_NonWt_1",
                    "PS08_NonWt_2",
                    "PS09_NonWt_1",
                    "PS09_NonWt_2",
                    "PS10_NonWt_1",
                    "PS10_NonWt_2",
                    "PS11_NonWt_1",
                    "PS11_NonWt_2",
                    "PS12_NonWt_1",
                    "PS12_NonWt_2",
                    "PS13_NonWt_1",
                    "PS13_NonWt_2",
                    "PS14_NONOPEN_NonWt_1",
                    "PS14_NONOPEN_NonWt_2",
                    "PS14_OPEN_NonWt_1",
                    "PS14_OPEN_NonWt_2",
                    "PS15_NonWt_1",
                    "PS15_NonWt_2"
                };

            #region Setting qppsvars NonWt and ps14s 
            // All band flags are cleared first so that a measure whose thresholds are never met
            // still has both keys present for scoring.
            foreach (var key in mednames_)
            {
                if (!Regvars.ContainsKey(key)) Regvars.Add(key, "0"); else Regvars[key] = "0";
            }
            if (!Regvars.ContainsKey("PS14s")) Regvars.Add("PS14s", "0");
            // PS14s is "0" when TPPS14_NONOPEN is "0" or "1"; only when it is neither does a "0"
            // or "1" in TPPS14_OPEN set PS14s to "1", and if neither key holds those values it
            // keeps its starting "0".
            if (Dict["TPPS14_NONOPEN"] == "0" || Dict["TPPS14_NONOPEN"] == "1")
                Regvars["PS14s"] = "0";
            else
                if (Dict["TPPS14_OPEN"] == "0" || Dict["TPPS14_OPEN"] == "1")
                Regvars["PS14s"] = "1";

            // With cnt_ = 4 this sets PS02_NonWt_1 = 1 and PS02_NonWt_2 = 0; with cnt_ = 6 the
            // reverse; with cnt_ = 0 to 3 both are 0.
            if (cnt_ > 3 && cnt_ <= 5)
                Regvars["PS02_NonWt_1"] = "1";
            else
                Regvars["PS02_NonWt_1"] = "0";
            if (cnt_ >= 6)
                Regvars["PS02_NonWt_2"] = "1";
            else
                Regvars["PS02_NonWt_2"] = "0";

            // Here the lower band is 2 to 3 and the upper 4 or more, so cnt_ = 4 gives
            // PS03_NonWt_1 = 0 and PS03_NonWt_2 = 1.
            if (cnt_ > 1 && cnt_ <= 3)
                Regvars["PS03_NonWt_1"] = "1";
            else
                Regvars["PS03_NonWt_1"] = "0";
            if (cnt_ >= 4)
                Regvars["PS03_NonWt_2"] = "1";
            else
                Regvars["PS03_NonWt_2"] = "0";

            if (cnt_ > 3 && cnt_ <= 5)
                Regvars["PS04_DVT_PE_NonWt_1"] = "1";
            else
                Regvars["PS04_DVT_PE_NonWt_1"] = "0";
            if (cnt_ >= 6)
                Regvars["PS04_DVT_PE_NonWt_2"] = "1";
            else
                Regvars["PS04_DVT_PE_NonWt_2"] = "0";

            // For GI hemorrhage the bands are 3 to 4 and 5 or more.
            if (cnt_ > 2 && cnt_ <= 4)
                Regvars["PS04_GIHEMORRHAGE_NonWt_1"] = "1";
            else
                Regvars["PS04_GIHEMORRHAGE_NonWt_1"] = "0";
            if (cnt_ >= 5)
                Regvars["PS04_GIHEMORRHAGE_NonWt_2"] = "1";
            else
                Regvars["PS04_GIHEMORRHAGE_NonWt_2"] = "0";

            if (cnt_ > 2 && cnt_ <= 4)
                Regvars["PS04_PNEUMONIA_NonWt_1"] = "1";
            else
                Regvars["PS04_PNEUMONIA_NonWt_1"] = "0";
            if (cnt_ >= 5)
                Regvars["PS04_PNEUMONIA_NonWt_2"] = "1";
            else
                Regvars["PS04_PNEUMONIA_NonWt_2"] = "0";

            // Sepsis and the shock stratum below use bands of 2 to 3 and 4 or more.
            if (cnt_ > 1 && cnt_ <= 3)
                Regvars["PS04_SEPSIS_NonWt_1"] = "1";
            else
                Regvars["PS04_SEPSIS_NonWt_1"] = "0";
            if (cnt_ >= 4)
                Regvars["PS04_SEPSIS_NonWt_2"] = "1";
            else
                Regvars["PS04_SEPSIS_NonWt_2"] = "0";

            if (cnt_ > 1 && cnt_ <= 3)
                Regvars["PS04_SHOCK_NonWt_1"] = "1";
            else
                Regvars["PS04_SHOCK_NonWt_1"] = "0";
            if (cnt_ >= 4)
                Regvars["PS04_SHOCK_NonWt_2"] = "1";
            else
                Regvars["PS04_SHOCK_NonWt_2"] = "0";

            // PS06 has a wider lower band of 3 to 6 and an upper band of 7 or more.
            if (cnt_ > 2 && cnt_ <= 6)
                Regvars["PS06_NonWt_1"] = "1";
            else
                Regvars["PS06_NonWt_1"] = "0";
            if (cnt_ >= 7)
                Regvars["PS06_NonWt_2"] = "1";
            else
                Regvars["PS06_NonWt_2"] = "0";

            if (cnt_ > 1 && cnt_ <= 3)
                Regvars["PS07_NonWt_1"] = "1";
            else
                Regvars["PS07_NonWt_1"] = "0";
            if (cnt_ >= 4)
                Regvars["PS07_NonWt_2"] = "1";
            else
                Regvars["PS07_NonWt_2"] = "0";

            // PS08 uses 4 to 6 and 7 or more.
            if (cnt_ > 3 && cnt_ <= 6)
                Regvars["PS08_NonWt_1"] = "1";
            else
                Regvars["PS08_NonWt_1"] = "0";
            if (cnt_ >= 7)
                Regvars["PS08_NonWt_2"] = "1";
            else
                Regvars["PS08_NonWt_2"] = "0";

            if (cnt_ > 1 && cnt_ <= 3)
                Regvars["PS09_NonWt_1"] = "1";
            else
                Regvars["PS09_NonWt_1"] = "0";
            if (cnt_ >= 4)
                Regvars["PS09_NonWt_2"] = "1";
            else
                Regvars["PS09_NonWt_2"] = "0";

            if (cnt_ > 3 && cnt_ <= 5)
                Regvars["PS10_NonWt_1"] = "1";
            else
                Regvars["PS10_NonWt_1"] = "0";
            if (cnt_ >= 6)
                Regvars["PS10_NonWt_2"] = "1";
            else
                Regvars["PS10_NonWt_2"] = "0";

            if (cnt_ > 2 && cnt_ <= 4)
                Regvars["PS11_NonWt_1"] = "1";
            else
                Regvars["PS11_NonWt_1"] = "0";
            if (cnt_ >= 5)
                Regvars["PS11_NonWt_2"] = "1";
            else
                Regvars["PS11_NonWt_2"] = "0";

            if (cnt_ > 1 && cnt_ <= 3)
                Regvars["PS12_NonWt_1"] = "1";
            else
                Regvars["PS12_NonWt_1"] = "0";
            if (cnt_ >= 4)
                Regvars["PS12_NonWt_2"] = "1";
            else
                Regvars["PS12_NonWt_2"] = "0";

            if (cnt_ > 2 && cnt_ <= 4)
                Regvars["PS13_NonWt_1"] = "1";
            else
                Regvars["PS13_NonWt_1"] = "0";
            if (cnt_ >= 5)
                Regvars["PS13_NonWt_2"] = "1";
            else
                Regvars["PS13_NonWt_2"] = "0";

            // PS15 uses a single comorbidity for the lower band and 2 or more for the upper band,
            // so any count above zero sets exactly one of the two.
            if (cnt_ > 0 && cnt_ <= 1)
                Regvars["PS15_NonWt_1"] = "1";
            else
                Regvars["PS15_NonWt_1"] = "0";
            if (cnt_ >= 2)
                Regvars["PS15_NonWt_2"] = "1";
            else
                Regvars["PS15_NonWt_2"] = "0";


            // Each PS14s_ term is PS14s times another indicator, so all of them are "0" unless
            // PS14s is "1"; a record with PS14s = 1 and MDC 11 gets PS14s_MDC_11 = 1.
            if (!Regvars.ContainsKey("PS14s_Age_50_54_MALE")) Regvars.Add("PS14s_Age_50_54_MALE", "0");
            Regvars["PS14s_Age_50_54_MALE"] = (int.Parse(Regvars["PS14s"]) * int.Parse(Regvars["Age_50_54_MALE"])).ToString();
            if (!Regvars.ContainsKey("PS14s_Age_55_59")) Regvars.Add("PS14s_Age_55_59", "0");
            Regvars["PS14s_Age_55_59"] = (int.Parse(Regvars["PS14s"]) * int.Parse(Regvars["Age_55_59"])).ToString();
            if (!Regvars.ContainsKey("PS14s_CMR_ALCOHOL")) Regvars.Add("PS14s_CMR_ALCOHOL", "0");
            // The CMR factors come straight from Dict, not from the indicator dictionary, so their
            // values there must parse as integers; a value of 2 would make the product 2.
            Regvars["PS14s_CMR_ALCOHOL"] = (int.Parse(Regvars["PS14s"]) * int.Parse(Dict["CMR_ALCOHOL"])).ToString();
            if (!Regvars.ContainsKey("PS14s_CMR_ANEMDEF")) Regvars.Add("PS14s_CMR_ANEMDEF", "0");
            Regvars["PS14s_CMR_ANEMDEF"] = (int.Parse(Regvars["PS14s"]) * int.Parse(Dict["CMR_ANEMDEF"])).ToString();
            if (!Regvars.ContainsKey("PS14s_CMR_BLDLOSS")) Regvars.Add("PS14s_CMR_BLDLOSS", "0");
            Regvars["PS14s_CMR_BLDLOSS"] = (int.Parse(Regvars["PS14s"]) * int.Parse(Dict["CMR_BLDLOSS"])).ToString();
            if (!Regvars.ContainsKey("PS14s_CMR_CANCER_METS")) Regvars.Add("PS14s_CMR_CANCER_METS", "0");
            Regvars["PS14s_CMR_CANCER_METS"] = (int.Parse(Regvars["PS14s"]) * int.Parse(Dict["CMR_CANCER_METS"])).ToString();
            if (!Regvars.ContainsKey("PS14s_CMR_CANCER_SOLID")) Regvars.Add("PS14s_CMR_CANCER_SOLID", "0");
            Regvars["PS14s_CMR_CANCER_SOLID"] = (int.Parse(Regvars["PS14s"]) * int.Parse(Dict["CMR_CANCER_SOLID"])).ToString();
            if (!Regvars.ContainsKey("PS14s_CMR_DIAB_UNCX")) Regvars.Add("PS14s_CMR_DIAB_UNCX", "0");
            Regvars["PS14s_CMR_DIAB_UNCX"] = (int.Parse(Regvars["PS14s"]) * int.Parse(Dict["CMR_DIAB_UNCX"])).ToString();
            if (!Regvars.ContainsKey("PS14s_CMR_HTN_CX")) Regvars.Add("PS14s_CMR_HTN_CX", "0");
            Regvars["PS14s_CMR_HTN_CX"] = (int.Parse(Regvars["PS14s"]) * int.Parse(Dict["CMR_HTN_CX"])).ToString();
            if (!Regvars.ContainsKey("PS14s_CMR_HTN_UNCX")) Regvars.Add("PS14s_CMR_HTN_UNCX", "0");
            Regvars["PS14s_CMR_HTN_UNCX"] = (int.Parse(Regvars["PS14s"]) * int.Parse(Dict["CMR_HTN_UNCX"])).ToString();
            if (!Regvars.ContainsKey("PS14s_CMR_OBESE")) Regvars.Add("PS14s_CMR_OBESE", "0");
            Regvars["PS14s_CMR_OBESE"] = (int.Parse(Regvars["PS14s"]) * int.Parse(Dict["CMR_OBESE"])).ToString();
            if (!Regvars.ContainsKey("PS14s_CMR_RENLFL_MOD")) Regvars.Add("PS14s_CMR_RENLFL_MOD", "0");
            Regvars["PS14s_CMR_RENLFL_MOD"] = (int.Parse(Regvars["PS14s"]) * int.Parse(Dict["CMR_RENLFL_MOD"])).ToString();
            if (!Regvars.ContainsKey("PS14s_CMR_RENLFL_SEV")) Regvars.Add("PS14s_CMR_RENLFL_SEV", "0");
            Regvars["PS14s_CMR_RENLFL_SEV"] = (int.Parse(Regvars["PS14s"]) * int.Parse(Dict["CMR_RENLFL_SEV"])).ToString();
            if (!Regvars.ContainsKey("PS14s_CMR_VALVE")) Regvars.Add("PS14s_CMR_VALVE", "0");
            Regvars["PS14s_CMR_VALVE"] = (int.Parse(Regvars["PS14s"]) * int.Parse(Dict["CMR_VALVE"])).ToString();
            if (!Regvars.ContainsKey("PS14s_MDC_11")) Regvars.Add("PS14s_MDC_11", "0");
            Regvars["PS14s_MDC_11"] = (int.Parse(Regvars["PS14s"]) * int.Parse(Regvars["MDC_11"])).ToString();
            if (!Regvars.ContainsKey("PS14s_MDC_13")) Regvars.Add("PS14s_MDC_13", "0");
            Regvars["PS14s_MDC_13"] = (int.Parse(Regvars["PS14s"]) * int.Parse(Regvars["MDC_13"])).ToString();
            if (!Regvars.ContainsKey("PS14s_MDC_18")) Regvars.Add("PS14s_MDC_18", "0");
            Regvars["PS14s_MDC_18"] = (int.Parse(Regvars["PS14s"]) * int.Parse(Regvars["MDC_18"])).ToString();
            if (!Regvars.ContainsKey("PS14s_MDC_24")) Regvars.Add("PS14s_MDC_24", "0");
            Regvars["PS14s_MDC_24"] = (int.Parse(Regvars["PS14s"]) * int.Parse(Regvars["MDC_24"])).ToString();
            if (!Regvars.ContainsKey("PS14s_MDC_4")) Regvars.Add("PS14s_MDC_4", "0");
            Regvars["PS14s_MDC_4"] = (int.Parse(Regvars["PS14s"]) * int.Parse(Regvars["MDC_4"])).ToString();
            if (!Regvars.ContainsKey("PS14s_MDC_8")) Regvars.Add("PS14s_MDC_8", "0");
            Regvars["PS14s_MDC_8"] = (int.Parse(Regvars["PS14s"]) * int.Parse(Regvars["MDC_8"])).ToString();
            if (!Regvars.ContainsKey("PS14s_MDRG_1103")) Regvars.Add("PS14s_MDRG_1103", "0");
            // The MDRG factors read the one-hot flags built above, so the code must be in the
            // mdrgs list or the indexer throws.
            Regvars["PS14s_MDRG_1103"] = (int.Parse(Regvars["PS14s"]) * int.Parse(Regvars["MDRG_1103"])).ToString();
            if (!Regvars.ContainsKey("PS14s_MDRG_1304")) Regvars.Add("PS14s_MDRG_1304", "0");
            Regvars["PS14s_MDRG_1304"] = (int.Parse(Regvars["PS14s"]) * int.Parse(Regvars["MDRG_1304"])).ToString();
            if (!Regvars.ContainsKey("PS14s_MDRG_542")) Regvars.Add("PS14s_MDRG_542", "0");
            Regvars["PS14s_MDRG_542"] = (int.Parse(Regvars["PS14s"]) * int.Parse(Regvars["MDRG_542"])).ToString();
            if (!Regvars.ContainsKey("PS14s_MDRG_602")) Regvars.Add("PS14s_MDRG_602", "0");
            Regvars["PS14s_MDRG_602"] = (int.Parse(Regvars["PS14s"]) * int.Parse(Regvars["MDRG_602"])).ToString();
            if (!Regvars.ContainsKey("PS14s_MDRG_604")) Regvars.Add("PS14s_MDRG_604", "0");
            Regvars["PS14s_MDRG_604"] = (int.Parse(Regvars["PS14s"]) * int.Parse(Regvars["MDRG_604"])).ToString();
            if (!Regvars.ContainsKey("PS14s_TRNSFER")) Regvars.Add("PS14s_TRNSFER", "0");
            Regvars["PS14s_TRNSFER"] = (int.Parse(Regvars["PS14s"]) * int.Parse(Dict["TRNSFER"])).ToString();
            if (!Regvars.ContainsKey("PS14s_YEAR_2019")) Regvars.Add("PS14s_YEAR_2019", "0");
            Regvars["PS14s_YEAR_2019"] = (int.Parse(Regvars["PS14s"]) * int.Parse(Regvars["YEAR_2019"])).ToString();

            #endregion


            // Indicators are computed before scoring because AssignRARates looks up each model
            // covariate in this dictionary as well as in Dict.
            Dictionary<string, string> full = AssignRARates(Dict, Regvars, raDictionary);
            return full;
        }

        /// <summary>
        /// Keys of Dict that start with TP select the measures to report; each model in GEEDict is
        /// scored only when its TP column holds "0" or "1". Results reach Dict only for rate keys
        /// Dict already contains, and Dict is modified in place and returned.
        /// </summary>
        public Dictionary<string, string> AssignRARates(Dictionary<string, string> Dict, Dictionary<string, string> CalValues, RADictionary raDictionary)
        {
            // The key list is copied so that Dict can be written in the final loop without
            // changing the collection being enumerated.
            var originalkeys = new List<string>(Dict.Keys);

            // As written, no key can end with all of these suffixes at once, so the bracketed test
            // is false and every key starting with TP is kept; the text after "TP" becomes the
            // measure name, e.g. TPPS03 gives PS03.
            List<string> tps = Dict
               .Where(row => row.Key.StartsWith("TP") &&
                          (!(
                          (row.Key.EndsWith("05"))
                       && (row.Key.Trim().ToUpper().EndsWith("08_HIP_FX"))
                       && (row.Key.Trim().ToUpper().EndsWith("08_OTHER_FX"))
                       && (row.Key.Trim().ToUpper().EndsWith("14_NONOPEN"))
                       && (row.Key.Trim().ToUpper().EndsWith("14_OPEN"))
                       && (row.Key.EndsWith("18"))
                        )
                       || !(row.Key.EndsWith("19")))
                         ).Select(row => row.Key.Substring(2, row.Key.Length - 2)).ToList();

            //add tphatvars to the dictionary so that the array gets the full list
            Dictionary<string, string> pair = new Dictionary<string, string>();
            foreach (var tp in tps)
            {
                // Every measure gets three empty slots; slots for measures that are not scored
                // stay "" and overwrite any existing value in Dict during the copy-back.
                pair.Add("EHAT" + tp, "");
                pair.Add("EHATCALOE" + tp, "");
                pair.Add("PHATCALOE" + tp, "");
            }

            // Each GEEDict entry pairs a measure name with its coefficients, keyed by covariate
            // name plus an "Intercept" entry.
            foreach (var rd in raDictionary.GEEDict)
            {
                string tpname = "TP" + rd.Key;


                // A TP value other than "0" or "1", such as a blank, skips the model and leaves
                // its three slots as "".
                if (Dict.ContainsKey(tpname) && (Dict[tpname] == "1" || Dict[tpname] == "0"))
                {
                    double EHAT_ = 0;
                    foreach (KeyValuePair<string, double> rate in rd.Value)
                    {
                        if (rate.Key == "Intercept")
                        {
                            EHAT_ += rate.Value;
                        }
                        else
                        {
                            // Covariate names are matched without regard to case, first among the
                            // computed indicators and then among the raw record fields; a
                            // covariate found in neither place adds nothing.
                            var keyFromCalValue = CalValues.Keys.FirstOrDefault(key => key.Equals(rate.Key, StringComparison.OrdinalIgnoreCase));
                            var KeyFromDict = Dict.Keys.FirstOrDefault(key => key.Equals(rate.Key, StringComparison.OrdinalIgnoreCase));
                            // A coefficient is added only when its covariate reads exactly "1", so
                            // the linear predictor is the intercept plus the sum of coefficients
                            // for present indicators.
                            if ((!string.IsNullOrEmpty(keyFromCalValue) && CalValues[keyFromCalValue] == "1") ||
                                (!string.IsNullOrEmpty(KeyFromDict) && Dict[KeyFromDict] == "1"))
                            {
                                EHAT_ += rate.Value;
                            }

                        }
                    }
                    // Logistic transform of the linear predictor: EHAT_ = 0 gives 0.5, EHAT_ = 2
                    // gives about 0.881.
                    var EORP = ((Math.Exp(EHAT_) / (1 + Math.Exp(EHAT_))));

                    //Add rates for PPS models
                    if (pair.ContainsKey("EHAT" + rd.Key)) pair["EHAT" + rd.Key] = EORP.ToString();
                    //Add rates so that these can be observed
                    if (pair.ContainsKey("EHATCALOE" + rd.Key))
                    {
                        // The predicted rate is scaled by the measure's O/E factor and capped at
                        // 0.99, e.g. 0.6 * 1.8 = 1.08 becomes 0.99.
                        var rate_ = EORP * RADictionary.OE[rd.Key];
                        if (rate_ > 0.99) rate_ = 0.99;
                        pair["EHATCALOE" + rd.Key] = rate_.ToString();

                        //variance
                        pair["PHATCALOE" + rd.Key] = (rate_ * (1 - rate_)).ToString();
                    }

                    //if PS4 has gone through Equations then save the rate in the EHATPS04 and EHATCALOE04 for imputation
                    if (rd.Key.StartsWith("PS04") && (pair.ContainsKey("EHATPS04")))
                    {
                        if (pair.ContainsKey("EHATPS04")) pair["EHATPS04"] = EORP.ToString();
                        if (pair.ContainsKey("EHATCALOEPS04"))
                        {
                            // The stratum's EHATCALOE and PHATCALOE slots exist here because its
                            // TP column was found in Dict above.
                            pair["EHATCALOEPS04"] = pair["EHATCALOE" + rd.Key];
                            pair["PHATCALOEPS04"] = pair["PHATCALOE" + rd.Key];
                        }
                    }
                }
            }

            // Only keys already present in the record are written back; rate slots the record has
            // no column for are dropped.
            foreach (var item in originalkeys)
            {
                if (!pair.ContainsKey(item)) continue;
                Dict[item] = pair[item];
            }
            return Dict;
        }


        /// <summary>
        /// For each header entry starting with TP, appends EHAT, EHATCALOE and PHATCALOE columns
        /// for the same measure if absent. Columns added here give a record the keys that
        /// AssignRARates' copy-back needs in order to keep its rates. The list passed in is
        /// modified and returned.
        /// </summary>
        public List<string> AddRARatesVars(List<string> outputheader)
        {
            // The suffix test has the same form as in AssignRARates, so every header starting with
            // TP is kept and the measure name is the text after "TP".
            List<string> tps = outputheader
                .Where(h => h.StartsWith("TP") &&
                (!(
                (h.EndsWith("05"))
             && (h.Trim().ToUpper().EndsWith("08_HIP_FX"))
             && (h.Trim().ToUpper().EndsWith("08_OTHER_FX"))
             && (h.Trim().ToUpper().EndsWith("14_NONOPEN"))
             && (h.Trim().ToUpper().EndsWith("14_OPEN"))
             && (h.EndsWith("18"))
                )
             || !(h.EndsWith("19"))))
                .Select(h => h.Substring(2, h.Length - 2)).ToList();
            // Iterates the separate list built by ToList, so appending to outputheader inside the
            // loop is allowed; the Contains checks keep repeated calls from adding duplicate
            // columns.
            foreach (var t in tps)
            {
                if (!outputheader.Contains("EHAT" + t)) outputheader.Add("EHAT" + t);
                if (!outputheader.Contains("EHATCALOE" + t)) outputheader.Add("EHATCALOE" + t);
                if (!outputheader.Contains("PHATCALOE" + t)) outputheader.Add("PHATCALOE" + t);
            }

            return outputheader;
        }

        #endregion

    }
}
