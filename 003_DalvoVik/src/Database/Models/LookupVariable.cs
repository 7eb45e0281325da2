
/*
 * One row per QI_Variable name, flagging use in indicator logic and risk adjustment and whether it
 * is required or recommended, with text columns IQI, PQI, PDI, PSI and PQE.
 */
namespace DalvoVik.Database.Models
{
    public class LookupVariable
    {
        [System.ComponentModel.DataAnnotations.Key]
        public string QI_Variable { get; set; }

        public bool Indicator_Logic { get; set; }
        public bool Risk_Adjustment { get; set; }
        public string Comments { get; set; }
        public string IQI { get; set; }
        public string PQI { get; set; }
        public string PDI { get; set; }
        public string PSI { get; set; }
        public string PQE { get; set; }
        public bool Is_Required { get; set; }
        public bool IS_Recommended { get; set; }
    }
}
