/*
 * Holds filter criteria: type, module, indicator number, hospital id and county FIPS code as
 * strings, and the integer StratNo.
 */
namespace DalvoVik.Models.ReportModels
{
    public class ReportFilter
    {
        public string Type { get; set; }
        public string Module { get; set; }
        public string IndicatorNumber { get; set; }
        public string HospitalID { get; set; }
        public string CountyFIPS { get; set; }
        public int StratNo { get; set; }
    }
}
