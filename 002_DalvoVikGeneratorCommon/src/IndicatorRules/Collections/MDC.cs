/*
 * Maps the integer keys 1 through 25 to fixed category names; each instance builds its own
 * dictionary in the constructor. The private setter stops callers from replacing the dictionary,
 * but they can still add, change or remove its entries. Looking up a key outside 1 to 25 through
 * the indexer throws KeyNotFoundException, so callers holding arbitrary codes should use
 * TryGetValue or ContainsKey.
 */
namespace DalvoVik.Generator.Common.IndicatorRules.Collections;

public class MDC
{
    public Dictionary<int,string> MDCDictionary { get; private set; }

    public MDC()
    {
        MDCDictionary = new Dictionary<int, string>
        {
            {1,"Diseases and Disorders of the Nervous System"  },
            {2,"Diseases and Disorders of the Eye"  },
            {3,"Diseases and Disorders of the Ear, Nose, Mouth And Throat"  },
            {4,"Diseases and Disorders of the Respiratory System"  },
            {5,"Diseases and Disorders of the Circulatory System" },
            {6,"Diseases and Disorders of the Digestive System" },
            {7,"Diseases and Disorders of the Hepatobiliary System And Pancreas" },
            {8,"Diseases and Disorders of the Musculoskeletal System And Connective Tissue" },
            {9,"Diseases and Disorders of the Skin, Subcutaneous Tissue And Breast" },
            {10,"Diseases and Disorders of the Endocrine, Nutritional And Metabolic System"  },
            {11,"Diseases and Disorders of the Kidney And Urinary Tract"  },
            {12,"Diseases and Disorders of the Male Reproductive System" },
            {13,"Diseases and Disorders of the Female Reproductive System"  },
            {14,"Pregnancy, Childbirth And Puerperium"  },
            {15,"Newborn And Other Neonates(Perinatal Period)"  },
            {16,"Diseases and Disorders of the Blood and Blood Forming Organs and Immunological Disorders"  },
            {17,"Myeloproliferative DDs(Poorly Differentiated Neoplasms)"  },
            {18,"Infectious and Parasitic DDs(Systemic or unspecified sites)"  },
            {19,"Mental Diseases and Disorders"  },
            {20,"Alcohol/Drug Use or Induced Mental Disorders"  },
            {21,"Injuries, Poison And Toxic Effect of Drugs"  },
            {22,"Burns"  },
            {23,"Factors Influencing Health Status and Other Contacts with Health Services"  },
            {24,"Multiple Significant Trauma"  },
            {25,"Human Immunodeficiency Virus Infection"  },
        };
    }
}
