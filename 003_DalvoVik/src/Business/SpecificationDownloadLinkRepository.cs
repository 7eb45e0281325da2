/*
 * Builds a lookup from quality-indicator codes to the web addresses of their technical
 * specification PDF files and keeps it for the life of the process. Every address is put together
 * from two configuration values, a base address and a version segment, joined to a fixed module
 * folder and file name. The public getter builds the table once through the private builder and
 * then hands the stored table to every caller, whichever instance it is called on. Because the
 * table lives in a static property, configuration passed on later calls has no effect, and a
 * changed setting is only seen by a new process.
 */
using Microsoft.Extensions.Configuration;
using System.Collections.Generic;
using System.Linq;

namespace DalvoVik.Business;

/// <summary>
/// Holds no per-instance state. Every instance reads and fills the same static table, so creating a
/// new instance does not rebuild it.
/// </summary>
public class SpecificationDownloadLinkRepository
{
    /// <summary>
    /// Static, so it is shared by all instances of the class, and null means the table has not been
    /// built yet. It is assigned in one place only, the getter below, and never cleared, so once
    /// filled it stays fixed.
    /// </summary>
    private static Dictionary<string, string> DownloadLinks { get; set; }

    /// <summary>
    /// Returns the shared code-to-address table, building it on the first call. The configuration
    /// argument is read only on that first call, and later calls ignore it even if it differs. The
    /// same dictionary object goes to every caller, so an entry one caller adds, changes or removes
    /// is seen by all later callers. Lookups use the default string comparer, which is exact and
    /// case-sensitive. So "PSI02" matches but "PSI2" or "psi02" do not, while IQI, PDI and PQI
    /// codes are written without a leading zero, as in "IQI8".
    /// </summary>
    public Dictionary<string, string> GetAllSpecificationLinksDictionary(IConfiguration configuration)
    {
        // Null is the only "not built" signal. If the build throws, for example on a duplicate
        // key, the property stays null, and each later call runs the build again and fails the
        // same way.
        if (DownloadLinks == null)
        {
            // Stores the freshly built table before returning, so the next call returns it without
            // reading configuration again.
            DownloadLinks = GetAllSpecificationLinksDictionaryInternal(configuration);
        }

        // Returns the stored reference itself, not a copy.
        return DownloadLinks;
    }

    /// <summary>
    /// Builds a brand-new table from the current configuration each time it runs; it keeps nothing
    /// itself and leaves caching to the getter. Each address follows the pattern base +
    /// "/Downloads/Modules/" + module folder + "/" + version + "/TechSpecs/" + file name. For
    /// example, code "PSI03" becomes the base address followed by "/Downloads/Modules/PSI/", the
    /// version, "/TechSpecs/" and "PSI_03_Pressure_Ulcer_Rate.pdf".
    /// </summary>
    private Dictionary<string, string> GetAllSpecificationLinksDictionaryInternal(IConfiguration configuration)
    {
        // Configuration keys are matched without regard to case. GetValue<string> returns null
        // when the key is absent, and string interpolation turns null into nothing. So an absent
        // "QI_Version" yields paths with an empty segment, such as
        // ".../Modules/IQI//TechSpecs/...", rather than an exception at build time.
        string version = configuration.GetValue<string>("QI_Version");
        // The base address is inserted exactly as configured. A trailing slash in the setting
        // therefore gives a doubled slash before "Downloads", since nothing here trims or
        // normalises it.
        string qi_url = configuration.GetValue<string>("QI_URL");

        // Each pair maps one indicator code to its PDF address, and the module folder in the path
        // decides where the file is looked up, which is why the NQI codes sit under the PDI
        // folder. Sub-stratum codes have no PDF of their own and reuse their parent indicator's
        // file. For example, "IQI112" resolves to the IQI 11 document, "IQI171" to the IQI 17
        // document, and every "PSI04_..." code to the PSI 04 document. File names are inserted
        // without URL encoding, so spaces in the PDI 90 to 92 names and the "%20" in the PQI 11
        // name reach callers exactly as typed.
        var downloadLinksList = new[]
        {
            new KeyValuePair<string, string>("IQI8", $"{qi_url}/Downloads/Modules/IQI/{version}/TechSpecs/IQI_08_Esophageal_Resection_Mortality_Rate.pdf"),
            new KeyValuePair<string, string>("IQI9", $"{qi_url}/Downloads/Modules/IQI/{version}/TechSpecs/IQI_09_Pancreatic_Resection_Mortality_Rate.pdf"),
            new KeyValuePair<string, string>("IQI11", $"{qi_url}/Downloads/Modules/IQI/{version}/TechSpecs/IQI_11_Abdominal_Aortic_Aneurysm_(AAA)_Repair_Mortality_Rate.pdf"),
            new KeyValuePair<string, string>("IQI12", $"{qi_url}/Downloads/Modules/IQI/{version}/TechSpecs/IQI_12_Coronary_Artery_Bypass_Graft_(CABG)_Mortality_Rate.pdf"),
            new KeyValuePair<string, string>("IQI15", $"{qi_url}/Downloads/Modules/IQI/{version}/TechSpecs/IQI_15_Acute_Myocardial_Infarction_Mortality_Rate.pdf"),
            new KeyValuePair<string, string>("IQI16", $"{qi_url}/Downloads/Modules/IQI/{version}/TechSpecs/IQI_16_Heart_Failure_Mortality_Rate.pdf"),
            new KeyValuePair<string, string>("IQI17", $"{qi_url}/Downloads/Modules/IQI/{version}/TechSpecs/IQI_17_Acute_Stroke_Mortality_Rate.pdf"),
            new KeyValuePair<string, string>("IQI18", $"{qi_url}/Downloads/Modules/IQI/{version}/TechSpecs/IQI_18_Gastrointestinal_Hemorrhage_Mortality_Rate.pdf"),
            new KeyValuePair<string, string>("IQI19", $"{qi_url}/Downloads/Modules/IQI/{version}/TechSpecs/IQI_19_Hip_Fracture_Mortality_Rate.pdf"),
            new KeyValuePair<string, string>("IQI20", $"{qi_url}/Downloads/Modules/IQI/{version}/TechSpecs/IQI_20_Pneumonia_Mortality_Rate.pdf"),
            new KeyValuePair<string, string>("IQI21", $"{qi_url}/Downloads/Modules/IQI/{version}/TechSpecs/IQI_21_Cesarean_Delivery_Rate_Uncomplicated.pdf"),
            new KeyValuePair<string, string>("IQI22", $"{qi_url}/Downloads/Modules/IQI/{version}/TechSpecs/IQI_22_Vaginal_Birth_After_Cesarean_(VBAC)_Delivery_Rate_Uncomplicated.pdf"),
            new KeyValuePair<string, string>("IQI30", $"{qi_url}/Downloads/Modules/IQI/{version}/TechSpecs/IQI_30_Percutaneous_Coronary_Intervention_(PCI)_Mortality_Rate.pdf"),
            new KeyValuePair<string, string>("IQI31", $"{qi_url}/Downloads/Modules/IQI/{version}/TechSpecs/IQI_31_Carotid_Endarterectomy_Mortality_Rate.pdf"),
            new KeyValuePair<string, string>("IQI32", $"{qi_url}/Downloads/Modules/IQI/{version}/TechSpecs/IQI_32_Acute_Myocardial_Infarction_(AMI)_Mortality_Rate_Without_Transfer_Cases.pdf"),
            new KeyValuePair<string, string>("IQI33", $"{qi_url}/Downloads/Modules/IQI/{version}/TechSpecs/IQI_33_Primary_Cesarean_Delivery_Rate_Uncomplicated.pdf"),
            new KeyValuePair<string, string>("IQI34", $"{qi_url}/Downloads/Modules/IQI/{version}/TechSpecs/IQI_34_Vaginal_Birth_After_Cesarean_(VBAC)_Rate.pdf"),

            // IQI substratums
            new KeyValuePair<string, string>("IQI111", $"{qi_url}/Downloads/Modules/IQI/{version}/TechSpecs/IQI_11_Abdominal_Aortic_Aneurysm_(AAA)_Repair_Mortality_Rate.pdf"),
            new KeyValuePair<string, string>("IQI112", $"{qi_url}/Downloads/Modules/IQI/{version}/TechSpecs/IQI_11_Abdominal_Aortic_Aneurysm_(AAA)_Repair_Mortality_Rate.pdf"),
            new KeyValuePair<string, string>("IQI113", $"{qi_url}/Downloads/Modules/IQI/{version}/TechSpecs/IQI_11_Abdominal_Aortic_Aneurysm_(AAA)_Repair_Mortality_Rate.pdf"),
            new KeyValuePair<string, string>("IQI114", $"{qi_url}/Downloads/Modules/IQI/{version}/TechSpecs/IQI_11_Abdominal_Aortic_Aneurysm_(AAA)_Repair_Mortality_Rate.pdf"),
            new KeyValuePair<string, string>("IQI171", $"{qi_url}/Downloads/Modules/IQI/{version}/TechSpecs/IQI_17_Acute_Stroke_Mortality_Rate.pdf"),
            new KeyValuePair<string, string>("IQI172", $"{qi_url}/Downloads/Modules/IQI/{version}/TechSpecs/IQI_17_Acute_Stroke_Mortality_Rate.pdf"),
            new KeyValuePair<string, string>("IQI173", $"{qi_url}/Downloads/Modules/IQI/{version}/TechSpecs/IQI_17_Acute_Stroke_Mortality_Rate.pdf"),
            new KeyValuePair<string, string>("IQI901", $"{qi_url}/Downloads/Modules/IQI/{version}/TechSpecs/IQI_09_Pancreatic_Resection_Mortality_Rate.pdf"),
            new KeyValuePair<string, string>("IQI902", $"{qi_url}/Downloads/Modules/IQI/{version}/TechSpecs/IQI_09_Pancreatic_Resection_Mortality_Rate.pdf"),

            // PDI
            new KeyValuePair<string, string>("NQI2", $"{qi_url}/Downloads/Modules/PDI/{version}/TechSpecs/NQI_02_Neonatal_Mortality_Rate.pdf"),
            new KeyValuePair<string, string>("NQI3", $"{qi_url}/Downloads/Modules/PDI/{version}/TechSpecs/NQI_03_Neonatal_Blood_Stream_Infection_Rate.pdf"),
            new KeyValuePair<string, string>("PDI1", $"{qi_url}/Downloads/Modules/PDI/{version}/TechSpecs/PDI_01_Accidental_Puncture_or_Laceration_Rate.pdf"),
            new KeyValuePair<string, string>("PDI5", $"{qi_url}/Downloads/Modules/PDI/{version}/TechSpecs/PDI_05_Iatrogenic_Pneumothorax_Rate.pdf"),
            new KeyValuePair<string, string>("PDI8", $"{qi_url}/Downloads/Modules/PDI/{version}/TechSpecs/PDI_08_Perioperative_Hemorrhage_or_Hematoma_Rate.pdf"),
            new KeyValuePair<string, string>("PDI9", $"{qi_url}/Downloads/Modules/PDI/{version}/TechSpecs/PDI_09_Postoperative_Respiratory_Failure_Rate.pdf"),
            new KeyValuePair<string, string>("PDI10", $"{qi_url}/Downloads/Modules/PDI/{version}/TechSpecs/PDI_10_Postoperative_Sepsis_Rate.pdf"),
            new KeyValuePair<string, string>("PDI12", $"{qi_url}/Downloads/Modules/PDI/{version}/TechSpecs/PDI_12_Central_Venous_Catheter-Related_Blood_Stream_Infection_Rate.pdf"),
            new KeyValuePair<string, string>("PDI14", $"{qi_url}/Downloads/Modules/PDI/{version}/TechSpecs/PDI_14_Asthma_Admission_Rate.pdf"),
            new KeyValuePair<string, string>("PDI15", $"{qi_url}/Downloads/Modules/PDI/{version}/TechSpecs/PDI_15_Diabetes_Short-Term_Complications_Admission_Rate.pdf"),
            new KeyValuePair<string, string>("PDI16", $"{qi_url}/Downloads/Modules/PDI/{version}/TechSpecs/PDI_16_Gastroenteritis_Admission_Rate.pdf"),
            new KeyValuePair<string, string>("PDI18", $"{qi_url}/Downloads/Modules/PDI/{version}/TechSpecs/PDI_18_Urinary_Tract_Infection_Admission_Rate.pdf"),
            new KeyValuePair<string, string>("PDI90", $"{qi_url}/Downloads/Modules/PDI/{version}/TechSpecs/PDI 90 Pediatric Quality Overall Composite.pdf"),
            new KeyValuePair<string, string>("PDI91", $"{qi_url}/Downloads/Modules/PDI/{version}/TechSpecs/PDI 91 Pediatric Quality Acute Composite.pdf"),
            new KeyValuePair<string, string>("PDI92", $"{qi_url}/Downloads/Modules/PDI/{version}/TechSpecs/PDI 92 Pediatric Quality Chronic Composite.pdf"),

            // PQI
            new KeyValuePair<string, string>("PQI1", $"{qi_url}/Downloads/Modules/PQI/{version}/TechSpecs/PQI_01_Diabetes_Short-Term_Complications_Admission_Rate.pdf"),
            new KeyValuePair<string, string>("PQI3", $"{qi_url}/Downloads/Modules/PQI/{version}/TechSpecs/PQI_03_Diabetes_Long-Term_Complications_Admission_Rate.pdf"),
            new KeyValuePair<string, string>("PQI5", $"{qi_url}/Downloads/Modules/PQI/{version}/TechSpecs/PQI_05_Chronic_Obstructive_Pulmonary_Disease_(COPD)_or_Asthma_in_Older_Adults_Admission_Rate.pdf"),
            new KeyValuePair<string, string>("PQI7", $"{qi_url}/Downloads/Modules/PQI/{version}/TechSpecs/PQI_07_Hypertension_Admission_Rate.pdf"),
            new KeyValuePair<string, string>("PQI8", $"{qi_url}/Downloads/Modules/PQI/{version}/TechSpecs/PQI_08_Heart_Failure_Admission_Rate.pdf"),
            new KeyValuePair<string, string>("PQI11", $"{qi_url}/Downloads/Modules/PQI/{version}/TechSpecs/PQI_11_Community_Acquired%20_Pneumonia_Admission_Rate.pdf"),
            new KeyValuePair<string, string>("PQI12", $"{qi_url}/Downloads/Modules/PQI/{version}/TechSpecs/PQI_12_Urinary_Tract_Infection_Admission_Rate.pdf"),
            new KeyValuePair<string, string>("PQI14", $"{qi_url}/Downloads/Modules/PQI/{version}/TechSpecs/PQI_14_Uncontrolled_Diabetes_Admission_Rate.pdf"),
            new KeyValuePair<string, string>("PQI15", $"{qi_url}/Downloads/Modules/PQI/{version}/TechSpecs/PQI_15_Asthma_in_Younger_Adults_Admission_Rate.pdf"),
            new KeyValuePair<string, string>("PQI16", $"{qi_url}/Downloads/Modules/PQI/{version}/TechSpecs/PQI_16_Lower_Extremity_Amputation_among_Patients_with_Diabetes_Rate.pdf"),
            new KeyValuePair<string, string>("PQI90", $"{qi_url}/Downloads/Modules/PQI/{version}/TechSpecs/PQI_90_Prevention_Quality_Overall_Composite.pdf"),
            new KeyValuePair<string, string>("PQI91", $"{qi_url}/Downloads/Modules/PQI/{version}/TechSpecs/PQI_91_Prevention_Quality_Acute_Composite.pdf"),
            new KeyValuePair<string, string>("PQI92", $"{qi_url}/Downloads/Modules/PQI/{version}/TechSpecs/PQI_92_Prevention_Quality_Chronic_Composite.pdf"),
            new KeyValuePair<string, string>("PQI93", $"{qi_url}/Downloads/Modules/PQI/{version}/TechSpecs/PQI_93_Prevention_Quality_Diabetes_Composite.pdf"),
            
            // PSI
            new KeyValuePair<string, string>("PSI02", $"{qi_url}/Downloads/Modules/PSI/{version}/TechSpecs/PSI_02_Death_Rate_in_Low-Mortality_Diagnosis_Related_Groups_(DRGs).pdf"),
            new KeyValuePair<string, string>("PSI03", $"{qi_url}/Downloads/Modules/PSI/{version}/TechSpecs/PSI_03_Pressure_Ulcer_Rate.pdf"),
            new KeyValuePair<string, string>("PSI04", $"{qi_url}/Downloads/Modules/PSI/{version}/TechSpecs/PSI_04_Death_Rate_among_Surgical_Inpatients_with_Serious_Treatable_Complications.pdf"),
            new KeyValuePair<string, string>("PSI05", $"{qi_url}/Downloads/Modules/PSI/{version}/TechSpecs/PSI_05_Retained_Surgical_Item_or_Unretrieved_Device_Fragment_Count.pdf"),
            new KeyValuePair<string, string>("PSI06", $"{qi_url}/Downloads/Modules/PSI/{version}/TechSpecs/PSI_06_Iatrogenic_Pneumothorax_Rate.pdf"),
            new KeyValuePair<string, string>("PSI07", $"{qi_url}/Downloads/Modules/PSI/{version}/TechSpecs/PSI_07_Central_Venous_Catheter-Related_Blood_Stream_Infection_Rate.pdf"),
            new KeyValuePair<string, string>("PSI08", $"{qi_url}/Downloads/Modules/PSI/{version}/TechSpecs/PSI_08_In-Hospital_Fall-Associated_Fracture_Rate.pdf"),
            new KeyValuePair<string, string>("PSI09", $"{qi_url}/Downloads/Modules/PSI/{version}/TechSpecs/PSI_09_Postoperative_Hemorrhage_or_Hematoma_Rate.pdf"),
            new KeyValuePair<string, string>("PSI10", $"{qi_url}/Downloads/Modules/PSI/{version}/TechSpecs/PSI_10_Postoperative_Acute_Kidney_Injury_Requiring_Dialysis.pdf"),
            new KeyValuePair<string, string>("PSI11", $"{qi_url}/Downloads/Modules/PSI/{version}/TechSpecs/PSI_11_Postoperative_Respiratory_Failure_Rate.pdf"),
            new KeyValuePair<string, string>("PSI12", $"{qi_url}/Downloads/Modules/PSI/{version}/TechSpecs/PSI_12_Perioperative_Pulmonary_Embolism_or_Deep_Vein_Thrombosis_Rate.pdf"),
            new KeyValuePair<string, string>("PSI13", $"{qi_url}/Downloads/Modules/PSI/{version}/TechSpecs/PSI_13_Postoperative_Sepsis_Rate.pdf"),
            new KeyValuePair<string, string>("PSI14", $"{qi_url}/Downloads/Modules/PSI/{version}/TechSpecs/PSI_14_Postoperative_Wound_Dehiscence_Rate.pdf"),
            new KeyValuePair<string, string>("PSI15", $"{qi_url}/Downloads/Modules/PSI/{version}/TechSpecs/PSI_15_Abdominopelvic_Accidental_Puncture_or_Laceration_Rate.pdf"),
            new KeyValuePair<string, string>("PSI17", $"{qi_url}/Downloads/Modules/PSI/{version}/TechSpecs/PSI_17_Birth_Trauma_Rate-Injury_to_Neonate.pdf"),
            new KeyValuePair<string, string>("PSI18", $"{qi_url}/Downloads/Modules/PSI/{version}/TechSpecs/PSI_18_Obstetric_Trauma_Rate-Vaginal_Delivery_With_Instrument.pdf"),
            new KeyValuePair<string, string>("PSI19", $"{qi_url}/Downloads/Modules/PSI/{version}/TechSpecs/PSI_19_Obstetric_Trauma_Rate-Vaginal_Delivery_Without_Instrument.pdf"),

            // PSI Substratums
            new KeyValuePair<string, string>("PSI04_DVT_PE", $"{qi_url}/Downloads/Modules/PSI/{version}/TechSpecs/PSI_04_Death_Rate_among_Surgical_Inpatients_with_Serious_Treatable_Complications.pdf"),
            new KeyValuePair<string, string>("PSI04_PNEUMONIA", $"{qi_url}/Downloads/Modules/PSI/{version}/TechSpecs/PSI_04_Death_Rate_among_Surgical_Inpatients_with_Serious_Treatable_Complications.pdf"),
            new KeyValuePair<string, string>("PSI04_SEPSIS", $"{qi_url}/Downloads/Modules/PSI/{version}/TechSpecs/PSI_04_Death_Rate_among_Surgical_Inpatients_with_Serious_Treatable_Complications.pdf"),
            new KeyValuePair<string, string>("PSI04_SHOCK", $"{qi_url}/Downloads/Modules/PSI/{version}/TechSpecs/PSI_04_Death_Rate_among_Surgical_Inpatients_with_Serious_Treatable_Complications.pdf"),
            new KeyValuePair<string, string>("PSI04_GIHEMORRHAGE", $"{qi_url}/Downloads/Modules/PSI/{version}/TechSpecs/PSI_04_Death_Rate_among_Surgical_Inpatients_with_Serious_Treatable_Complications.pdf"),
            new KeyValuePair<string, string>("PSI08_HIP_FX", $"{qi_url}/Downloads/Modules/PSI/{version}/TechSpecs/PSI_08_In-Hospital_Fall-Associated_Fracture_Rate.pdf"),
            new KeyValuePair<string, string>("PSI08_OTHER_FX", $"{qi_url}/Downloads/Modules/PSI/{version}/TechSpecs/PSI_08_In-Hospital_Fall-Associated_Fracture_Rate.pdf"),
            new KeyValuePair<string, string>("PSI14_OPEN", $"{qi_url}/Downloads/Modules/PSI/{version}/TechSpecs/PSI_14_Postoperative_Wound_Dehiscence_Rate.pdf"),
            new KeyValuePair<string, string>("PSI14_NONOPEN", $"{qi_url}/Downloads/Modules/PSI/{version}/TechSpecs/PSI_14_Postoperative_Wound_Dehiscence_Rate.pdf"),

            // PQE
            new KeyValuePair<string, string>("PQE01", $"{qi_url}/Downloads/Modules/PQE/{version}/TechSpecs/PQE_01_Visits_for_Dental_Conditions.pdf"),
            new KeyValuePair<string, string>("PQE02", $"{qi_url}/Downloads/Modules/PQE/{version}/TechSpecs/PQE_02_Visits_for_Chronic_Conditions.pdf"),
            new KeyValuePair<string, string>("PQE03", $"{qi_url}/Downloads/Modules/PQE/{version}/TechSpecs/PQE_03_Visits_for_Acute_Conditions.pdf"),
            new KeyValuePair<string, string>("PQE04", $"{qi_url}/Downloads/Modules/PQE/{version}/TechSpecs/PQE_04_Visits_for_Asthma.pdf"),
            new KeyValuePair<string, string>("PQE05", $"{qi_url}/Downloads/Modules/PQE/{version}/TechSpecs/PQE_05_Visits_for_BackPain.pdf"),
        };

        // ToDictionary throws ArgumentException when two pairs share a key. So a new entry must
        // use a code not listed anywhere in the array, even under another module's section, while
        // values may repeat freely, as the sub-stratum entries show. Copying into a dictionary
        // turns the fixed array into a keyed lookup that the getter can cache and return.
        return downloadLinksList.ToDictionary(x => x.Key, x => x.Value);
    }
}
