/*
 * Pairs an identifier and a name with a selection flag.
 */
namespace DalvoVik.Models.ReportModels
{
    public class Hospital
    {
        public string id { get; set; }
        public string name { get; set; }
        public bool selected { get; set; }
    }
}
