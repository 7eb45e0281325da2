/*
 * Turns a record's secondary diagnosis codes into "0"/"1" comorbidity flags and writes them back
 * into the record before passing it to Regvar. GenerateComorbidityFlags resets the shared
 * CalValues map and classifies each DXn with the Macro.put lookups taken from Operators. It sets
 * flags through index-paired name lists and applies the rules that depend on DXPOA and EXEMPTPOA.
 * It then resolves hierarchies in which a more severe flag clears a milder one. Only keys that the
 * incoming dictionary already holds are overwritten, and the dictionary returned by
 * Regvar.GenerateRegVars is what the caller receives.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PSIGenerator.RACalculation.Regvars;
using PSIGenerator.Helpers;
using PSIGenerator.Macros;

namespace PSIGenerator.RACalculation.Comorbs
{
    public class Comorb
    {
        /// <summary>
        /// Flags set whenever a diagnosis maps to the VALANYPOA entry at the same index, whatever
        /// its DXPOA value; both lists hold 20 entries in matching order, so VALANYPOA[i] drives
        /// COMANYPOA[i].
        /// </summary>
        private List<string> COMANYPOA = new List<string>() { "CMR_AIDS","CMR_ALCOHOL","CMR_AUTOIMMUNE","CMR_LUNG_CHRONIC","CMR_DEMENTIA","CMR_DEPRESS","CMR_DIAB_UNCX","CMR_DIAB_CX","CMR_DRUG_ABUSE","CMR_HTN_UNCX","CMR_HTN_CX",
            "CMR_THYROID_HYPO","CMR_THYROID_OTH","CMR_CANCER_LYMPH","CMR_CANCER_LEUK","CMR_CANCER_METS","CMR_OBESE","CMR_PERIVASC","CMR_CANCER_SOLID","CMR_CANCER_NSITU"};
        /// <summary>
        /// Flags set only when the diagnosis is exempt or its DXPOA is Y or W; paired by index with
        /// VALPOA (19 entries each), so reordering one list without the other sets the wrong flag.
        /// </summary>
        private List<string> COMPOA = new List<string>() { "CMR_ANEMDEF","CMR_BLDLOSS","CMR_HF","CMR_COAG","CMR_LIVER_MLD","CMR_LIVER_SEV",
            "CMR_NEURO_MOVT","CMR_NEURO_SEIZ","CMR_NEURO_OTH","CMR_PARALYSIS","CMR_PSYCHOSES","CMR_PULMCIRC","CMR_RENLFL_MOD","CMR_RENLFL_SEV",
            "CMR_ULCER_PEPTIC", "CMR_WGHTLOSS","CMR_CBVD_POA","CMR_CBVD_SQLA","CMR_VALVE" };
        private List<string> VALANYPOA = new List<string>() {"AIDS","ALCOHOL","AUTOIMMUNE","LUNG_CHRONIC","DEMENTIA","DEPRESS","DIAB_UNCX","DIAB_CX","DRUG_ABUSE","HTN_UNCX","HTN_CX","THYROID_HYPO","THYROID_OTH","CANCER_LYMPH",
            "CANCER_LEUK","CANCER_METS","OBESE","PERIVASC","CANCER_SOLID","CANCER_NSITU"};
        private List<string> VALPOA = new List<string>() { "ANEMDEF","BLDLOSS","HF","COAG","LIVER_MLD","LIVER_SEV","NEURO_MOVT","NEURO_SEIZ","NEURO_OTH","PARALYSIS",
            "PSYCHOSES","PULMCIRC","RENLFL_MOD","RENLFL_SEV","ULCER_PEPTIC","WGHTLOSS","CBVD_POA","CBVD_SQLA","VALVE" };

        /// <summary>
        /// Working map reused across calls on the same instance; it is cleared at the start of each
        /// call, so values never carry over from one record to the next.
        /// </summary>
        private Dictionary<string, string> CalValues = new Dictionary<string, string>();
        /// <summary>
        /// Chooses between the branches that seed and use the POA flags and the branch that blanks
        /// the two CBVD flags; only this initializer assigns it.
        /// </summary>
        private bool isPOA = true;

        public Dictionary<string, string> GenerateComorbidityFlags(Dictionary<string, string> Dict, Operators operators, RADictionary raDictionary)
        {
            CalValues.Clear();
            // Snapshot of the record's keys taken before any writes, so the copy-back loop
            // iterates this list rather than Dict's own key collection while assigning into Dict.
            List<string> keys = new List<string>(Dict.Keys);

            // Every flag starts at "0" so later code can index CalValues directly without a
            // missing-key exception.
            foreach (var w in COMANYPOA)
            {
                if (CalValues.ContainsKey(w))
                    CalValues[w] = "0";
                else
                    CalValues.Add(w, "0");
            }

            if (isPOA)
            {
                foreach (var com in COMPOA)
                {
                    if (CalValues.ContainsKey(com))
                        CalValues[com] = "0";
                    else
                        CalValues.Add(com, "0");
                }
                // CMR_CBVD_NPOA and CMR_CBVD appear in neither paired list and are derived later,
                // so they are seeded here; EXEMPTPOA1 is seeded even though the diagnosis loop
                // starts at DX2.
                if (CalValues.ContainsKey("CMR_CBVD_NPOA"))
                    CalValues["CMR_CBVD_NPOA"] = "0";
                else
                    CalValues.Add("CMR_CBVD_NPOA", "0");
                if (CalValues.ContainsKey("CMR_CBVD"))
                    CalValues["CMR_CBVD"] = "0";
                else
                    CalValues.Add("CMR_CBVD", "0");
                if (CalValues.ContainsKey("EXEMPTPOA1"))
                    CalValues["EXEMPTPOA1"] = "0";
                else
                    CalValues.Add("EXEMPTPOA1", "0");
            }
            else
            {
                // On this path these two flags become empty strings instead of "0", and the COMPOA
                // flags are not added at all.
                if (CalValues.ContainsKey("CMR_CBVD_NPOA"))
                    CalValues["CMR_CBVD_NPOA"] = "";
                else
                    CalValues.Add("CMR_CBVD_NPOA", "");
                if (CalValues.ContainsKey("CMR_CBVD"))
                    CalValues["CMR_CBVD"] = "";
                else
                    CalValues.Add("CMR_CBVD", "");
            }
            // Scans DX2 through DXk, where k is the &NDX. control variable, reparsed on each pass;
            // DX1 is never examined, and a missing DXn key or a non-numeric control value throws.
            for (int n = 2; n <= int.Parse(operators.GetControlVar("&NDX.")); n++)
            {
                // Blank or whitespace-only codes are skipped and leave every flag unchanged.
                if (!string.IsNullOrEmpty(Dict[$"DX{n}"]) && !string.IsNullOrWhiteSpace(Dict[$"DX{n}"]))
                {
                    string cs = "";


                    // Each lookup format is applied to the code; when several return "1", the last
                    // one in lookupComorbVars wins because cs is overwritten, and cs stays empty
                    // if none match.
                    foreach (var cd in operators.lookupComorbVars)
                    {

                        if (operators.compare(Macro.put(operators, Dict[$"DX{n}"], cd), "1", "eq"))
                        {

                            cs = cd;
                        }
                    }
                    for (int i = 0; i < VALANYPOA.Count(); i++)
                    {
                        if (cs == VALANYPOA[i])
                            CalValues[COMANYPOA[i]] = "1";
                    }

                    // Combined categories set their DXPOA-independent part here; their dependent
                    // part, such as CMR_PSYCHOSES for DRUG_ABUSEPSYCHOSES, is set only inside the
                    // exemption check below.
                    if (cs == "DRUG_ABUSEPSYCHOSES")
                        CalValues["CMR_DRUG_ABUSE"] = "1";
                    if (cs == "HFHTN_CX")
                        CalValues["CMR_HTN_CX"] = "1";
                    if (cs == "HTN_CXRENLFL_SEV")
                        CalValues["CMR_HTN_CX"] = "1";
                    if (cs == "HFHTN_CXRENLFL_SEV")
                        CalValues["CMR_HTN_CX"] = "1";
                    if (cs == "ALCOHOLLIVER_MLD")
                        CalValues["CMR_ALCOHOL"] = "1";
                    if (cs == "VALVE_AUTOIMMUNE")
                        CalValues["CMR_AUTOIMMUNE"] = "1";

                    if (isPOA)
                    {
                        // Each diagnosis gets its own EXEMPTPOA{n} entry, reset to "0" before the
                        // version-specific lookup.
                        if (CalValues.ContainsKey($"EXEMPTPOA{n}"))
                            CalValues[$"EXEMPTPOA{n}"] = "0";
                        else
                            CalValues.Add($"EXEMPTPOA{n}", "0");

                        // Only ICDVER values "33" through "41" select a poaxmpt format; any other
                        // version leaves EXEMPTPOA{n} at "0", so the diagnosis then depends solely
                        // on its DXPOA value.
                        if ((Dict["ICDVER"] == "41" && operators.compare(Macro.put(operators, Dict[$"DX{n}"], "poaxmpt_v41fmt"), "1", "eq"))
                            ||
                           (Dict["ICDVER"] == "40" && operators.compare(Macro.put(operators, Dict[$"DX{n}"], "poaxmpt_v40fmt"), "1", "eq"))
                            ||
                           (Dict["ICDVER"] == "39" && operators.compare(Macro.put(operators, Dict[$"DX{n}"], "poaxmpt_v39fmt"), "1", "eq"))
                            ||
                           (Dict["ICDVER"] == "38" && operators.compare(Macro.put(operators, Dict[$"DX{n}"], "poaxmpt_v38fmt"), "1", "eq"))
                            ||
                           (Dict["ICDVER"] == "37" && operators.compare(Macro.put(operators, Dict[$"DX{n}"], "poaxmpt_v37fmt"), "1", "eq"))
                            ||
                            (Dict["ICDVER"] == "36" && operators.compare(Macro.put(operators, Dict[$"DX{n}"], "poaxmpt_v36fmt"), "1", "eq"))
                            ||
                            (Dict["ICDVER"] == "35" && operators.compare(Macro.put(operators, Dict[$"DX{n}"], "poaxmpt_v35fmt"), "1", "eq"))
                            ||
                            (Dict["ICDVER"] == "34" && operators.compare(Macro.put(operators, Dict[$"DX{n}"], "poaxmpt_v34fmt"), "1", "eq"))
                            ||
                            (Dict["ICDVER"] == "33" && operators.compare(Macro.put(operators, Dict[$"DX{n}"], "poaxmpt_v33fmt"), "1", "eq")))
                            CalValues[$"EXEMPTPOA{n}"] = "1";

                        // Example: cs "HFHTN_CX" with DXPOA "N" and no exemption sets CMR_HTN_CX
                        // above but not CMR_HF; with DXPOA "Y" both are set.
                        if (CalValues[$"EXEMPTPOA{n}"] == "1" || (CalValues[$"EXEMPTPOA{n}"] == "0" && operators.list(Dict[$"DXPOA{n}"], "Y,W", "in")))
                        {
                            for (int i = 0; i < VALPOA.Count; i++)
                            {
                                if (cs == VALPOA[i])
                                {
                                    CalValues[COMPOA[i]] = "1";
                                }
                            }
                            if (cs == "DRUG_ABUSEPSYCHOSES")
                                CalValues["CMR_PSYCHOSES"] = "1";
                            if (cs == "HFHTN_CX")
                                CalValues["CMR_HF"] = "1";
                            if (cs == "HTN_CXRENLFL_SEV")
                                CalValues["CMR_RENLFL_SEV"] = "1";
                            if (cs == "HFHTN_CXRENLFL_SEV")
                            {
                                CalValues["CMR_HF"] = "1";
                                CalValues["CMR_RENLFL_SEV"] = "1";
                            }

                            // CBVD_SQLAPARALYSIS and LIVER_MLD_NEURO have no DXPOA-independent
                            // part, so a non-exempt code with DXPOA N or U sets nothing for them.
                            if (cs == "CBVD_SQLAPARALYSIS")
                            {
                                CalValues["CMR_PARALYSIS"] = "1";
                                CalValues["CMR_CBVD_SQLA"] = "1";
                            }

                            if (cs == "ALCOHOLLIVER_MLD")
                                CalValues["CMR_LIVER_MLD"] = "1";
                            if (cs == "VALVE_AUTOIMMUNE")
                                CalValues["CMR_VALVE"] = "1";
                            if (cs == "LIVER_MLD_NEURO")
                            {
                                CalValues["CMR_LIVER_MLD"] = "1";
                                CalValues["CMR_NEURO_OTH"] = "1";
                            }
                        }
                        // Non-exempt diagnoses with DXPOA N or U are recorded only for CBVD_POA,
                        // which feeds the CMR_CBVD rule at the end.
                        if ((CalValues[$"EXEMPTPOA{n}"] == "0" && operators.list(Dict[$"DXPOA{n}"], "N,U", "in")))
                        {

                            if (cs == "CBVD_POA")
                                CalValues["CMR_CBVD_NPOA"] = "1";
                        }
                    }
                }
            }

            // Hierarchy rules run once, after every diagnosis is processed; CANCER_METS is checked
            // before CANCER_SOLID, so metastases clear both CANCER_SOLID and CANCER_NSITU.
            if (CalValues["CMR_DIAB_CX"] == "1")
                CalValues["CMR_DIAB_UNCX"] = "0";
            if (CalValues["CMR_HTN_CX"] == "1")
                CalValues["CMR_HTN_UNCX"] = "0";
            if (CalValues["CMR_CANCER_METS"] == "1")
            {

                CalValues["CMR_CANCER_SOLID"] = "0";
                CalValues["CMR_CANCER_NSITU"] = "0";
            }
            if (CalValues["CMR_CANCER_SOLID"] == "1")
                CalValues["CMR_CANCER_NSITU"] = "0";

            if (isPOA)
            {
                if (CalValues["CMR_LIVER_SEV"] == "1")
                    CalValues["CMR_LIVER_MLD"] = "0";
                if (CalValues["CMR_RENLFL_SEV"] == "1")
                    CalValues["CMR_RENLFL_MOD"] = "0";

                // Example: CBVD_SQLA=1, CBVD_POA=0 and CBVD_NPOA=0 give CMR_CBVD=1, but
                // CBVD_SQLA=1 with CBVD_NPOA=1 leaves it "0".
                if ((CalValues["CMR_CBVD_POA"] == "1") || (CalValues["CMR_CBVD_POA"] == "0" && CalValues["CMR_CBVD_NPOA"] == "0" && CalValues["CMR_CBVD_SQLA"] == "1"))
                    CalValues["CMR_CBVD"] = "1";
            }

            // Only keys that the record already contains receive values; flags and EXEMPTPOA{n}
            // entries absent from the record are discarded.
            foreach (var key in keys)
            {
                if (!CalValues.ContainsKey(key))
                    continue;
                if (Dict.ContainsKey(key) && CalValues.ContainsKey(key))
                    Dict[key] = CalValues[key];
            }

            // The updated record is handed to Regvar, and its returned dictionary, not necessarily
            // the same object, is what this method returns.
            Regvar regvar = new Regvar();
            Dict = regvar.GenerateRegVars(Dict, raDictionary);
            return Dict;

        }
    }
}
