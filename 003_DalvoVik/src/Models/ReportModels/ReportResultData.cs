/*
 * Holds the file name, the record count, a has_poa_flags string, provider and area footers, and
 * arrays of provider and area section rows.
 */
namespace DalvoVik.Models.ReportModels
{
    public class ReportResultData
    {
        public string filename { get; set; }
        public int number_of_records { get; set; }
        public string has_poa_flags { get; set; }
        public string Providerfooter { get; set; }
        public string Areafooter { get; set; }
        public ProviderSection[] provider_section { get; set; }
        public AreaSection[] area_section { get; set; }
    }
}
