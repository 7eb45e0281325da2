/*
 * Pairs an identifier and a name with a selection flag, the same shape as Hospital.
 */
namespace DalvoVik.Models.ReportModels
{
    public class State
    {
        public string id { get; set; }
        public string name { get; set; }
        public bool selected { get; set; }
    }
}
