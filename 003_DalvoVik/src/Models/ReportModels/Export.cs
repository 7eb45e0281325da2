/*
 * Carries a filter string, a sort type string and an integer page number.
 */
namespace DalvoVik.Models.ReportModels
{
    public class Export
    {        
        public string filter { get; set; }
        public string sortType { get; set; }
        public int page { get; set; }
    }
}
