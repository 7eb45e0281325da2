/*
 * Describes one indicator by id, number, module, name, target and display name, all strings, with
 * a selection flag and an integer display order.
 */
namespace DalvoVik.Models.ReportModels
{
    public class Indicator
    {
        public string indID { get; set; }
        public string indicatorNumber { get; set; }
        public string module { get; set; }
        public string name { get; set; }
        public bool selected { get; set; }
        public string target { get; set; }
        public string displayName { get; set; }
        public int displayOrder { get; set; }
    }
}
