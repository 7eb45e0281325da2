/*
 * Builds two fixed catalogs of input variables, one for inpatient discharge records and one for
 * emergency-department visit records, and returns each as a JSON array string. Each catalog is a
 * List<LookupVariable> filled first with hand-written entries for single-valued fields and then
 * with numbered series appended in loops, so the order of the JSON array is exactly the order of
 * the code below. Every entry carries a display name, whether it feeds indicator logic and risk
 * adjustment, whether it is required or recommended, free-text guidance, and comma-separated
 * indicator codes in the IQI, PQI, PDI, PSI and PQE fields. The two builders share no state and
 * create a new list on every call, so they can run in any order and as often as needed. Being
 * private, they are reached only from other members of QIContextExtension.
 */
using DalvoVik.Database.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DalvoVik.Database
{
    public static partial class QIContextExtension
    {
        /// <summary>
        /// Produces the inpatient catalog: 28 fixed entries followed by five loop-built series,
        /// giving 157 entries in all (28 + 34 diagnosis codes + 29 procedure codes + 29
        /// days-to-procedure values + 3 custom stratifiers + 34 present-on-admission flags). Only
        /// the PSI field carries codes for inpatient rows. IQI, PQI and PDI are set to null on
        /// every entry, and PQE is never assigned, so it keeps whatever default LookupVariable
        /// gives it. Adding, removing or moving an entry changes the size or the order of the JSON
        /// array the caller receives.
        /// </summary>
        private static string InpatientLookupVariables()
        {
            // A new list is created per call, so callers never share or mutate a previous result.
            // Its contents live only until they are serialized at the end of the method.
            var lookupVariables = new List<LookupVariable>();
            // The hand-written block holds the single-valued fields plus the first member of two
            // numbered series, "Days to Procedure 1" and "Present on Admission 1", whose later
            // members come from the loops below. Exactly five entries here set Is_Required to
            // true: Age, Sex, Discharge Year, Discharge Quarter and Principal Diagnosis. None sets
            // both Is_Required and IS_Recommended. Every entry with a non-null PSI list also has
            // Indicator_Logic true, while some Indicator_Logic entries, such as Admission Source,
            // DRG Version and MS DRG, list no PSI codes at all.
            lookupVariables.AddRange(new LookupVariable[]{
                new LookupVariable(){
                    // Age sets the pattern for the required rows: Indicator_Logic and
                    // Risk_Adjustment are true, IS_Recommended stays false, and PSI lists 24 codes
                    // (PSI02 to PSI15, PSI17 to PSI19 and PSI21 to PSI27). The same 24-code string
                    // is repeated verbatim on Sex, Discharge Year, Discharge Quarter, Principal
                    // Diagnosis and every Diagnosis Code entry below, so each copy has to be
                    // edited to change the set. Some PSI strings further down start with a space,
                    // so code that splits them on commas needs to trim each token.
                    QI_Variable = "Age",
                    Indicator_Logic = true,
                    Risk_Adjustment = true,
                    Comments = "Required variable. The record will be excluded from all QI analysis unless this data element is present.",
                    IQI = null,
                    PQI = null,
                    PDI = null,
                    PSI = "PSI02, PSI03, PSI04, PSI05, PSI06, PSI07, PSI08, PSI09, PSI10, PSI11, PSI12, PSI13, PSI14, PSI15, PSI17, PSI18, PSI19, PSI21, PSI22, PSI23, PSI24, PSI25, PSI26, PSI27",
                    Is_Required = true,
                    IS_Recommended = false
                },
                new LookupVariable(){
                    QI_Variable = "Key",
                    Indicator_Logic = false,
                    Risk_Adjustment = false,
                    Comments = "Available to allow users to link the discharge records in the Patient Level Report back to the input data.",
                    IQI = null,
                    PQI = null,
                    PDI = null,
                    PSI = null,
                    Is_Required = false,
                    IS_Recommended = false
                },
                new LookupVariable(){
                    QI_Variable = "Age in Days",
                    Indicator_Logic = true,
                    Risk_Adjustment = true,
                    Comments = "Used in the inclusion and exclusion criteria for several indicators. If this data element is missing (and age is 0), then generally an alternative specification applies.",
                    IQI = null,
                    PQI = null,
                    PDI = null,
                    PSI = "PSI17",
                    Is_Required = false,
                    IS_Recommended = true
                },
                new LookupVariable(){
                    QI_Variable = "Race",
                    Indicator_Logic = false,
                    Risk_Adjustment = false,
                    Comments = "Used in reports (if user chooses) to stratify the QUALANIX QI rates. For the area-level indicators, all the input data values must be mapped to one of the listed values. For provider level indicators, user-defined values may be retained.",
                    IQI = null,
                    PQI = null,
                    PDI = null,
                    PSI = null,
                    Is_Required = false,
                    IS_Recommended = false
                },
                new LookupVariable(){
                    QI_Variable = "Sex",
                    Indicator_Logic = true,
                    Risk_Adjustment = true,
                    Comments = "Required variable. The record will be excluded from all QI analysis unless this data element is present.",
                    IQI = null,
                    PQI = null,
                    PDI = null,
                    PSI = "PSI02, PSI03, PSI04, PSI05, PSI06, PSI07, PSI08, PSI09, PSI10, PSI11, PSI12, PSI13, PSI14, PSI15, PSI17, PSI18, PSI19, PSI21, PSI22, PSI23, PSI24, PSI25, PSI26, PSI27",
                    Is_Required = true,
                    IS_Recommended = false
                },
                new LookupVariable(){
                    QI_Variable = "Primary Payer",
                    Indicator_Logic = false,
                    Risk_Adjustment = false,
                    Comments = "Used in reports (if user chooses) to stratify the QUALANIX QI rates. Not used for the area-level indicators. For provider-level indicators, user defined values may be retained.",
                    IQI = null,
                    PQI = null,
                    PDI = null,
                    PSI = null,
                    Is_Required = false,
                    IS_Recommended = false
                },
                new LookupVariable(){
                    QI_Variable = "Patient State/County Code",
                    Indicator_Logic = true,
                    Risk_Adjustment = false,
                    Comments = "If this data element is missing, the discharge record will be excluded from all area-level rate calculations. The list of state/county codes is Available at: http://www.census.gov/2010census/partners/pdf/FIPS_StateCounty_Code.pdf.",
                    IQI = null,
                    PQI = null,
                    PDI = null,
                    PSI = null,
                    Is_Required = false,
                    IS_Recommended = true
                },
                new LookupVariable(){
                    QI_Variable = "Hospital ID",
                    Indicator_Logic = false,
                    Risk_Adjustment = false,
                    Comments = "Used to facilitate data exploration and possible troubleshooting. May also be selected as a stratifier for provider level indicators.",
                    IQI = null,
                    PQI = null,
                    PDI = null,
                    PSI = null,
                    Is_Required = false,
                    IS_Recommended = false
                },
                new LookupVariable(){
                    QI_Variable = "Discharge Disposition",
                    Indicator_Logic = true,
                    Risk_Adjustment = false,
                    Comments = "The values 2 and 20 are referenced by the QI code (to identify transfers to another short-term hospital and patients who died in the hospital). Other values are recoded to missing by the software unless the user explicitly recodes them in the Crosswalk screen. This convention is different from the QUALANIX QI SAS? application.",
                    IQI = null,
                    PQI = null,
                    PDI = null,
                    PSI = " PSI02, PSI04",
                    Is_Required = false,
                    IS_Recommended = true
                },
                new LookupVariable(){
                    QI_Variable = "Admission Type",
                    Indicator_Logic = true,
                    Risk_Adjustment = false,
                    Comments = "Used in the analysis of certain PSI indicators - Used in the analysis of certain PSI indicators - The values 3 and 4 are referenced by the QUALANIX QI code (to identify elective surgeries and newborn admissions). PSI 04, 10, 11, 13, and 17 will be affected if admission type values are missing.",
                    IQI = null,
                    PQI = null,
                    PDI = null,
                    PSI = " PSI04, PSI10, PSI11, PSI13, PSI17",
                    Is_Required = false,
                    IS_Recommended = true
                },
                new LookupVariable(){
                    QI_Variable = "Admission Source",
                    Indicator_Logic = true,
                    Risk_Adjustment = false,
                    Comments = "Used in the analysis of certain indicators across all modules - The values 2 and 3 are referenced by the PSI code (to identify transfers from another hospital or facility).",
                    IQI = null,
                    PQI = null,
                    PDI = null,
                    PSI = null,
                    Is_Required = false,
                    IS_Recommended = true
                },
                new LookupVariable(){
                    QI_Variable = "Length of Stay",
                    Indicator_Logic = true,
                    Risk_Adjustment = false,
                    Comments = "Used in the analysis of certain PSI indicators. Same-day discharges are coded as 0 days stay.",
                    IQI = null,
                    PQI = null,
                    PDI = null,
                    PSI = " PSI03, PSI04, PSI07, PSI13, PSI14",
                    Is_Required = false,
                    IS_Recommended = true
                },
                new LookupVariable(){
                    QI_Variable = "DRG Version",
                    Indicator_Logic = true,
                    Risk_Adjustment = false,
                    Comments = "",
                    IQI = null,
                    PQI = null,
                    PDI = null,
                    PSI = null,
                    Is_Required = false,
                    IS_Recommended = false
                },
                new LookupVariable(){
                    QI_Variable = "Diagnosis Related Group",
                    Indicator_Logic = true,
                    Risk_Adjustment = false,
                    Comments = "Required for generating most indicators. For Version 24 and earlier, this is the CMS DRG. For Version 25 and later, this is the MS-DRG.",
                    IQI = null,
                    PQI = null,
                    PDI = null,
                    PSI = "PSI02, PSI03, PSI04, PSI05, PSI06, PSI07, PSI08, PSI09, PSI10, PSI11, PSI12, PSI13, PSI14, PSI15, PSI18, PSI19, PSI21, PSI22, PSI23, PSI25, PSI26",
                    Is_Required = false,
                    IS_Recommended = false
                },
                new LookupVariable(){
                    QI_Variable = "Discharge Year",
                    Indicator_Logic = true,
                    Risk_Adjustment = true,
                    Comments = "Required variable. The record will be excluded from all QI analysis unless this data element is present.",
                    IQI = null,
                    PQI = null,
                    PDI = null,
                    PSI = "PSI02, PSI03, PSI04, PSI05, PSI06, PSI07, PSI08, PSI09, PSI10, PSI11, PSI12, PSI13, PSI14, PSI15, PSI17, PSI18, PSI19, PSI21, PSI22, PSI23, PSI24, PSI25, PSI26, PSI27",
                    Is_Required = true,
                    IS_Recommended = false
                },
                new LookupVariable(){
                    QI_Variable = "Discharge Quarter",
                    Indicator_Logic = true,
                    Risk_Adjustment = true,
                    Comments = "Required variable. The record will be excluded from all QI analysis unless this data element is present.",
                    IQI = null,
                    PQI = null,
                    PDI = null,
                    PSI = "PSI02, PSI03, PSI04, PSI05, PSI06, PSI07, PSI08, PSI09, PSI10, PSI11, PSI12, PSI13, PSI14, PSI15, PSI17, PSI18, PSI19, PSI21, PSI22, PSI23, PSI24, PSI25, PSI26, PSI27",
                    Is_Required = true,
                    IS_Recommended = false
                },
                new LookupVariable(){
                    QI_Variable = "Major Diagnostic Category",
                    Indicator_Logic = true,
                    Risk_Adjustment = false,
                    Comments = "Used in the calculation of several indicators across modules. If not available in the input file, MDC can be calculated from the DRG Version.",
                    IQI = null,
                    PQI = null,
                    PDI = null,
                    PSI = "PSI02, PSI03, PSI04, PSI05, PSI06, PSI07, PSI08, PSI09, PSI10, PSI11,  PSI12, PSI13, PSI14, PSI15, PSI21, PSI22, PSI23, PSI24, PSI25, PSI26, PSI27",
                    Is_Required = false,
                    IS_Recommended = true
                },
                new LookupVariable(){
                    QI_Variable = "Days on Mech Ventilator",
                    Indicator_Logic = false,
                    Risk_Adjustment = false,
                    Comments = null,
                    IQI = null,
                    PQI = null,
                    PDI = null,
                    PSI = null,
                    Is_Required = false,
                    IS_Recommended = false
                },
                new LookupVariable(){
                    QI_Variable = "Principal Diagnosis",
                    Indicator_Logic = true,
                    Risk_Adjustment = true,
                    Comments = "Required variable. The record will be excluded from all QI analysis unless this data element is present.",
                    IQI = null,
                    PQI = null,
                    PDI = null,
                    PSI = "PSI02, PSI03, PSI04, PSI05, PSI06, PSI07, PSI08, PSI09, PSI10, PSI11, PSI12, PSI13, PSI14, PSI15, PSI17, PSI18, PSI19, PSI21, PSI22, PSI23, PSI24, PSI25, PSI26, PSI27",
                    Is_Required = true,
                    IS_Recommended = false
                },
                new LookupVariable(){
                    QI_Variable = "Principal Procedure",
                    Indicator_Logic = true,
                    Risk_Adjustment = false,
                    Comments = "Used in the analysis of numerous indicators (Valid codes range from 00 to 99 in the first two digits and may require a third or fourth digit. Decimal points, if any, must be removed before loading data.)",
                    IQI = null,
                    PQI = null,
                    PDI = null,
                    PSI = "PSI03, PSI04, PSI06, PSI07, PSI08, PSI09, PSI10, PSI11, PSI12, PSI13, PSI14, PSI15, PSI18, PSI19, PSI22, PSI24, PSI25, PSI27",
                    Is_Required = false,
                    IS_Recommended = true
                },
                new LookupVariable(){
                    QI_Variable = "Days to Procedure 1",
                    Indicator_Logic = true,
                    Risk_Adjustment = true,
                    Comments = "Applies to PSI postoperative patient safety indicators. It is expected that the number of days-to-procedure variables agrees with the number of procedure codes present. Valid values may be negative or zero.",
                    IQI = null,
                    PQI = null,
                    PDI = null,
                    PSI = "PSI04, PSI08, PSI09, PSI10, PSI11, PSI12, PSI14",
                    Is_Required = false,
                    IS_Recommended = true
                },
                new LookupVariable(){
                    QI_Variable = "Present on Admission 1",
                    Indicator_Logic = true,
                    Risk_Adjustment = true,
                    Comments = "Used in the calculation of several PSI indicators. Having the POA fields may eliminate false-positives from PSI results. These are equivalent to the DXATADMITn fields in the UB-04 specification. POA flags associated with E-codes can be mapped to these variables.",
                    IQI = null,
                    PQI = null,
                    PDI = null,
                    PSI = "PSI03, PSI05, PSI06, PSI07, PSI08, PSI09, PSI10, PSI11, PSI12, PSI13, PSI15",
                    Is_Required = false,
                    IS_Recommended = true
                },
                new LookupVariable(){
                    QI_Variable = "Patient ID",
                    Indicator_Logic = false,
                    Risk_Adjustment = false,
                    Comments = "Optional (NOT RECOMMENDED). For identification purposes only on the data export. It is not recommended that you use this field unless required for external analysis.",
                    IQI = null,
                    PQI = null,
                    PDI = null,
                    PSI = null,
                    Is_Required = false,
                    IS_Recommended = false
                },
                new LookupVariable(){
                    QI_Variable = "Birth Date",
                    Indicator_Logic = false,
                    Risk_Adjustment = false,
                    Comments = "Optional (NOT RECOMMENDED). For identification purposes only on the data export. It is not recommended that you use this field unless required for external analysis.",
                    IQI = null,
                    PQI = null,
                    PDI = null,
                    PSI = null,
                    Is_Required = false,
                    IS_Recommended = false
                },
                new LookupVariable(){
                    QI_Variable = "Admission Date",
                    Indicator_Logic = false,
                    Risk_Adjustment = false,
                    Comments = "Optional (NOT RECOMMENDED). For identification purposes only on the data export. It is not recommended that you use this field unless required for external analysis.",
                    IQI = null,
                    PQI = null,
                    PDI = null,
                    PSI = null,
                    Is_Required = false,
                    IS_Recommended = false
                },
                new LookupVariable(){
                    QI_Variable = "Discharge Date",
                    Indicator_Logic = false,
                    Risk_Adjustment = false,
                    Comments = "Optional (NOT RECOMMENDED). For identification purposes only on the data export. It is not recommended that you use this field unless required for external analysis.",
                    IQI = null,
                    PQI = null,
                    PDI = null,
                    PSI = null,
                    Is_Required = false,
                    IS_Recommended = false
                },
                new LookupVariable(){
                    QI_Variable = "Point of Origin",
                    Indicator_Logic = true,
                    Risk_Adjustment = true,
                    Comments = "Used in the calculation of multiple indicators across modules.",
                    IQI = null,
                    PQI = null,
                    PDI = null,
                    PSI = " PSI03, PSI17",
                    Is_Required = false,
                    IS_Recommended = true
                },
                new LookupVariable(){
                    QI_Variable = "MS DRG",
                    Indicator_Logic = true,
                    Risk_Adjustment = true,
                    Comments = null,
                    IQI = null,
                    PQI = null,
                    PDI = null,
                    PSI = null,
                    Is_Required = false,
                    IS_Recommended = false
                },
            });

            // Appends the secondary diagnosis series. The counter runs from 2 through 35
            // inclusive, giving 34 entries named by string concatenation: i = 2 gives "Diagnosis
            // Code 2" and i = 35 gives "Diagnosis Code 35". No "Diagnosis Code 1" is produced,
            // because the first diagnosis slot in this catalog is the fixed "Principal Diagnosis"
            // entry above. The upper bound 35 matches the Present on Admission loop further down,
            // so diagnosis n and flag n cover the same index range. Changing one bound without the
            // other breaks that pairing.
            for (var i = 2; i <= 35; i++)
            {
                // Each pass builds a separate object with identical settings apart from the name.
                // Indicator logic and risk adjustment are on, the full 24-code PSI list is
                // attached, and the entry is neither required nor recommended, unlike Principal
                // Diagnosis, which is required.
                lookupVariables.Add(new LookupVariable()
                {
                    QI_Variable = "Diagnosis Code " + i,
                    Indicator_Logic = true,
                    Risk_Adjustment = true,
                    Comments = "Secondary Diagnosis Codes. All known secondary diagnosis codes should be entered in these fields. Seven of the PSIs rely on Ecodes. If the dataset contains E-codes in user-defined variables, these variables should be remapped to secondary diagnosis codes.See instructions for using the Data Mapping screen in the Quality Indicators Wizard. Diagnosis codes may also contain V-codes.",
                    IQI = null,
                    PQI = null,
                    PDI = null,
                    PSI = "PSI02, PSI03, PSI04, PSI05, PSI06, PSI07, PSI08, PSI09, PSI10, PSI11, PSI12, PSI13, PSI14, PSI15, PSI17, PSI18, PSI19, PSI21, PSI22, PSI23, PSI24, PSI25, PSI26, PSI27",
                    Is_Required = false,
                    IS_Recommended = false
                });

            }
            // Appends procedure codes 2 through 30, which is 29 entries. As with diagnoses, there
            // is no "Procedure Code 1", because the fixed "Principal Procedure" entry occupies the
            // first position. That entry uses the same comment text and the same 18-code PSI list
            // as every entry produced here. The bound 30 equals the days-to-procedure loop below,
            // so each Procedure Code n has a Days to Procedure n.
            for (var i = 2; i <= 30; i++)
            {

                // Procedure entries take part in indicator logic but not in risk adjustment, which
                // sets them apart from the diagnosis and days-to-procedure series. They are also
                // never marked recommended, whereas Principal Procedure is.
                lookupVariables.Add(new LookupVariable()
                {
                    QI_Variable = "Procedure Code " + i,
                    Indicator_Logic = true,
                    Risk_Adjustment = false,
                    Comments = "Used in the analysis of numerous indicators (Valid codes range from 00 to 99 in the first two digits and may require a third or fourth digit. Decimal points, if any, must be removed before loading data.)",
                    IQI = null,
                    PQI = null,
                    PDI = null,
                    PSI = "PSI03, PSI04, PSI06, PSI07, PSI08, PSI09, PSI10, PSI11, PSI12, PSI13, PSI14, PSI15, PSI18, PSI19, PSI22, PSI24, PSI25, PSI27",
                    Is_Required = false,
                    IS_Recommended = false
                });

            }
            // Continues the series begun by the fixed "Days to Procedure 1" entry, producing "Days
            // to Procedure 2" through "Days to Procedure 30" (29 entries). Because it uses the
            // same bounds as the procedure loop, each Procedure Code n from 2 to 30 has a matching
            // Days to Procedure n. Index 1 of this series comes from the fixed block instead.
            for (var i = 2; i <= 30; i++)
            {

                // Copies the fixed entry's comment text and its 7-code PSI list (PSI04, PSI08 to
                // PSI12, PSI14) and keeps Risk_Adjustment true. IS_Recommended drops to false, so
                // only the first days-to-procedure value is flagged as recommended.
                lookupVariables.Add(new LookupVariable()
                {
                    QI_Variable = "Days to Procedure " + i,
                    Indicator_Logic = true,
                    Risk_Adjustment = true,
                    Comments = "Applies to PSI postoperative patient safety indicators. It is expected that the number of days-to-procedure variables agrees with the number of procedure codes present. Valid values may be negative or zero.",
                    IQI = null,
                    PQI = null,
                    PDI = null,
                    PSI = "PSI04, PSI08, PSI09, PSI10, PSI11, PSI12, PSI14",
                    Is_Required = false,
                    IS_Recommended = false
                });

            }

            // Custom stratifiers have no fixed counterpart, so this counter starts at 1 and yields
            // "Custom Stratifier 1" to "Custom Stratifier 3". They take part in neither indicator
            // logic nor risk adjustment and list no indicator codes, which leaves them for report
            // stratification only. Raising the bound to add a fourth needs no other change in this
            // file.
            for (var i = 1; i <= 3; i++)
            {
                // All indicator fields are null here, matching the other reporting-only rows such
                // as Race, Primary Payer and Hospital ID.
                lookupVariables.Add(new LookupVariable()
                {
                    QI_Variable = "Custom Stratifier " + i,
                    Indicator_Logic = false,
                    Risk_Adjustment = false,
                    Comments = "Used (if user chooses) for report stratification. This can be used for a variety of purposes; e.g., groups of hospitals or groups of records with a hospital.",
                    IQI = null,
                    PQI = null,
                    PDI = null,
                    PSI = null,
                    Is_Required = false,
                    IS_Recommended = false
                });
            }

            // Appends present-on-admission flags 2 through 35 (34 entries), continuing from the
            // fixed "Present on Admission 1". The range 2 to 35 is the same as the diagnosis loop,
            // so every "Diagnosis Code n" has a "Present on Admission n" with the same n. The
            // fixed block supplies number 1, in the same list as Principal Diagnosis.
            for (var i = 2; i <= 35; i++)
            {
                // Uses the same flags as the fixed first entry, with indicator logic and risk
                // adjustment both true, and the same 11 PSI codes (PSI03, PSI05 to PSI13, PSI15).
                // Unlike that entry, it is not recommended.
                lookupVariables.Add(new LookupVariable()
                {
                    QI_Variable = "Present on Admission " + i,
                    Indicator_Logic = true,
                    Risk_Adjustment = true,
                    Comments = "Used in the calculation of several PSI indicators. Having the POA fields may eliminate false-positives from PSI results. These are equivalent to the DXATADMITn fields in the UB-04 specification. POA flags associated with E-codes can be mapped to these variables.",
                    IQI = null,
                    PQI = null,
                    PDI = null,
                    PSI = " PSI03, PSI05, PSI06, PSI07, PSI08, PSI09, PSI10, PSI11, PSI12, PSI13, PSI15",
                    Is_Required = false,
                    IS_Recommended = false
                });

            }

            // Serializes the whole list with Json.NET's default settings into one JSON array, with
            // one object per entry in insertion order. The fixed block comes first, then diagnosis
            // codes, procedure codes, days to procedure, custom stratifiers and
            // present-on-admission flags. Trim strips any leading or trailing whitespace from that
            // string before it is returned.
            return JsonConvert.SerializeObject(lookupVariables).Trim();
        }

        /// <summary>
        /// Produces the emergency-department catalog: 18 fixed entries plus 34 diagnosis codes, 52
        /// entries in all. It differs from the inpatient catalog in ways that matter when mapping
        /// data. PSI is null everywhere and indicator codes go in PQE instead. Sex is held as
        /// "Female" and age detail as "Age in Months". There are no procedure, days-to-procedure,
        /// present-on-admission or custom stratifier series. Names found in both catalogs, such as
        /// "Age", "Key" or "Diagnosis Code 2", therefore carry different flags and comments
        /// depending on which method built them.
        /// </summary>
        private static string EmergencyLookupVariables()
        {
            // Built fresh on each call, like the inpatient list, so neither method ever sees the
            // other's entries.
            var lookupVariables = new List<LookupVariable>();

            // Five entries are required here as well: Age, Female, Discharge Year, Discharge
            // Quarter and Principal Diagnosis. None is both required and recommended. Discharge
            // Year and Discharge Quarter are required and marked for risk adjustment, yet list no
            // PQE codes. Died in Visit, DIED and Length of Stay likewise have indicator logic with
            // PQE null. Key is the one entry that lists PQE codes while Indicator_Logic is false.
            lookupVariables.AddRange(new LookupVariable[]{
                    new LookupVariable()
                    {
                        // Age is one of the rows whose PQE value is the full five-code list PQE01
                        // to PQE05. Narrower lists appear only on a few rows: "PQE03" on Age in
                        // Months and EDADMIT, and "PQE05" on Visit Link, Days To Event and
                        // Hospital State.
                        QI_Variable = "Age",
                        Indicator_Logic = true,
                        Risk_Adjustment = true,
                        Comments = "Required variable. The record will be excluded from all QI analysis unless this data element is present.",
                        IQI = null,
                        PQI = null,
                        PDI = null,
                        PSI = null,
                        PQE = "PQE01, PQE02, PQE03, PQE04, PQE05",
                        Is_Required = true,
                        IS_Recommended = false
                    },
                    new LookupVariable()
                    {
                        QI_Variable = "Key",
                        Indicator_Logic = false,
                        Risk_Adjustment = false,
                        Comments = "Available to allow users to link the discharge records in the Patient Level Report back to the input data.",
                        IQI = null,
                        PQI = null,
                        PDI = null,
                        PSI = null,
                        PQE = "PQE01, PQE02, PQE03, PQE04, PQE05",
                        Is_Required = false,
                        IS_Recommended = false
                    },
                    new LookupVariable()
                    {
                        QI_Variable = "Age in Months",
                        Indicator_Logic = true,
                        Risk_Adjustment = true,
                        Comments = "Used in the inclusion and exclusion criteria for several indicators. If this data element is missing (and age is 0), then generally an alternative specification applies.",
                        IQI = null,
                        PQI = null,
                        PDI = null,
                        PSI = null,
                        PQE = "PQE03",
                        Is_Required = false,
                        IS_Recommended = true
                    },
                    new LookupVariable()
                    {
                        QI_Variable = "Female",
                        Indicator_Logic = true,
                        Risk_Adjustment = true,
                        Comments = "Required variable. The record will be excluded from all QI analysis unless this data element is present.",
                        IQI = null,
                        PQI = null,
                        PDI = null,
                        PSI = null,
                        PQE = "PQE01, PQE02, PQE03, PQE04, PQE05",
                        Is_Required = true,
                        IS_Recommended = false
                    },
                    new LookupVariable()
                    {
                        QI_Variable = "Patient State/County Code",
                        Indicator_Logic = true,
                        Risk_Adjustment = false,
                        Comments = "If this data element is missing, the discharge record will be excluded from all area-level rate calculations. The list of state/county codes is Available at: http://www.census.gov/2010census/partners/pdf/FIPS_StateCounty_Code.pdf.",
                        IQI = null,
                        PQI = null,
                        PDI = null,
                        PSI = null,
                        PQE = "PQE01, PQE02, PQE03, PQE04, PQE05",
                        Is_Required = false,
                        IS_Recommended = true
                    },
                    new LookupVariable()
                    {
                        QI_Variable = "Resident",
                        Indicator_Logic = true,
                        Risk_Adjustment = false,
                        Comments = "Only used in v2023: The record will be excluded from all QI analysis unless this data element is present. Not required for v2024.",
                        IQI = null,
                        PQI = null,
                        PDI = null,
                        PSI = null,
                        PQE = "PQE01, PQE02, PQE03, PQE04, PQE05",
                        Is_Required = false,
                        IS_Recommended = true
                    },
                    new LookupVariable()
                    {
                        QI_Variable = "Died in Visit",
                        Indicator_Logic = true,
                        Risk_Adjustment = false,
                        Comments = " Only used in v2023: If DIED_VISIT is missing on an ED record, the DalvoVik software was assume the patient did not die and will consider the ED visit for the indicator.",
                        IQI = null,
                        PQI = null,
                        PDI = null,
                        PSI = null,
                        PQE = null,
                        Is_Required = false,
                        IS_Recommended = true
                    },
                    new LookupVariable()
                    {
                        QI_Variable = "HCUP_ED",
                        Indicator_Logic = true,
                        Risk_Adjustment = false,
                        Comments = "If not mapped, cases are not used in the analysis.",
                        IQI = null,
                        PQI = null,
                        PDI = null,
                        PSI = null,
                        PQE = "PQE01, PQE02, PQE03, PQE04, PQE05",
                        Is_Required = false,
                        IS_Recommended = true
                    },
                    new LookupVariable()
                    {
                        QI_Variable = "DIED",
                        Indicator_Logic = true,
                        Risk_Adjustment = false,
                        Comments = "Used together with EDADMIT to impute DIED_VISIT in the system.",
                        IQI = null,
                        PQI = null,
                        PDI = null,
                        PSI = null,
                        PQE =  null,
                        Is_Required = false,
                        IS_Recommended = true
                    },
                    new LookupVariable()
                    {
                        QI_Variable = "EDADMIT",
                        Indicator_Logic = true,
                        Risk_Adjustment = false,
                        Comments = "If EDADMIT is missing on an ED record, the DalvoVik software was assume the patient was not admitted from the ED for an inpatient stay and will consider the ED visit for the indicator.",
                        IQI = null,
                        PQI = null,
                        PDI = null,
                        PSI = null,
                        PQE = "PQE03",
                        Is_Required = false,
                        IS_Recommended = true
                    },
                    new LookupVariable()
                    {
                        QI_Variable = "Discharge Year",
                        Indicator_Logic = true,
                        Risk_Adjustment = true,
                        Comments = "YEAR is not essential to the assignment of the PQEs. Year is retained to facilitate back compatibility of software in future versions.",
                        IQI = null,
                        PQI = null,
                        PDI = null,
                        PSI = null,
                        PQE = null,
                        Is_Required = true,
                        IS_Recommended = false
                    },
                    new LookupVariable()
                    {
                        QI_Variable = "Discharge Quarter",
                        Indicator_Logic = true,
                        Risk_Adjustment = true,
                        Comments = "DQTR is not essential to the assignment of the PQEs. DQTR is retained to facilitate back compatibility of software in future versions.",
                        IQI = null,
                        PQI = null,
                        PDI = null,
                        PSI = null,
                        PQE = null,
                        Is_Required = true,
                        IS_Recommended = false
                    },
                    new LookupVariable()
                    {
                        QI_Variable = "Length of Stay",
                        Indicator_Logic = true,
                        Risk_Adjustment = false,
                        Comments = "If LOS is missing on an ED record, the DalvoVik software for PQE05 will assume the patient did not have a hospital stay greater than 2 days and will consider the ED visit for the indicator.   ",
                        IQI = null,
                        PQI = null,
                        PDI = null,
                        PSI = null,
                        PQE = null,
                        Is_Required = false,
                        IS_Recommended = true
                    },
                    new LookupVariable()
                    {
                        QI_Variable = "Visit Link",
                        Indicator_Logic = true,
                        Risk_Adjustment = false,
                        Comments = "If VisitLink is missing on an ED record, the record will be excluded from consideration for PQE05.",
                        IQI = null,
                        PQI = null,
                        PDI = null,
                        PSI = null,
                        PQE = "PQE05",
                        Is_Required = false,
                        IS_Recommended = true
                    },
                    new LookupVariable()
                    {
                        QI_Variable = "Days To Event",
                        Indicator_Logic = true,
                        Risk_Adjustment = false,
                        Comments = "If DaysToEvent is missing on an ED record, the record will be excluded from consideration for PQE05. ",
                        IQI = null,
                        PQI = null,
                        PDI = null,
                        PSI = null,
                        PQE = "PQE05",
                        Is_Required = false,
                        IS_Recommended = true
                    },
                    new LookupVariable()
                    {
                        QI_Variable = "Hospital State",
                        Indicator_Logic = true,
                        Risk_Adjustment = false,
                        Comments = "HOSPST is essential for PQE05. \u202FED revisits are only counted if the patient lives in the same state as the revisit. HOSPST is used for this inclusion criterion.",
                        IQI = null,
                        PQI = null,
                        PDI = null,
                        PSI = null,
                        PQE = "PQE05",
                        Is_Required = false,
                        IS_Recommended = true
                    },
                    new LookupVariable()
                    {
                        QI_Variable = "Hospital ID",
                        Indicator_Logic = false,
                        Risk_Adjustment = false,
                        Comments = "Used to facilitate data exploration and possible troubleshooting. May also be selected as a stratifier for provider level indicators.",
                        IQI = null,
                        PQI = null,
                        PDI = null,
                        PSI = null,
                        PQE = null,
                        Is_Required = false,
                        IS_Recommended = false
                    },
                    new LookupVariable()
                    {
                        QI_Variable = "Principal Diagnosis",
                        Indicator_Logic = true,
                        Risk_Adjustment = true,
                        Comments = "Required variable. The record will be excluded from all QI analysis unless this data element is present.",
                        IQI = null,
                        PQI = null,
                        PDI = null,
                        PSI = null,
                        PQE = "PQE01, PQE02, PQE03, PQE04, PQE05",
                        Is_Required = true,
                        IS_Recommended = false
                    }
                });

            // Appends "Diagnosis Code 2" through "Diagnosis Code 35", 34 entries, with the same
            // bounds and names as the inpatient series. These entries have their own shorter
            // comment text and carry the full PQE list instead of PSI. As in the inpatient
            // catalog, no "Diagnosis Code 1" is produced, so the fixed "Principal Diagnosis" entry
            // is the first diagnosis. No present-on-admission series exists here to pair with
            // these numbers.
            for ( var i = 2; i <= 35; i++) {
                // Each entry takes part in indicator logic and risk adjustment and is neither
                // required nor recommended. IQI, PQI, PDI and PSI stay null.
                lookupVariables.Add(new LookupVariable()
                {
                    QI_Variable = "Diagnosis Code " + i,
                    Indicator_Logic = true,
                    Risk_Adjustment = true,
                    Comments = "Secondary Diagnosis Codes. All known secondary diagnosis codes should be entered in these fields.",
                    IQI = null,
                    PQI = null,
                    PDI = null,
                    PSI = null,
                    PQE = "PQE01, PQE02, PQE03, PQE04, PQE05",
                    Is_Required = false,
                    IS_Recommended = false
                });
            }
               
            // Serializes the 52 entries in insertion order, fixed block first, then the diagnosis
            // series. Unlike the inpatient builder, the result is returned without a call to Trim.
            return JsonConvert.SerializeObject(lookupVariables);
       }

    }


}
