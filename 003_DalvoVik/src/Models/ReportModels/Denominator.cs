/*
 * A plain settable record with a year string, a description and two boolean flags, Annualize and
 * Selected.
 */
namespace DalvoVik.Models.ReportModels
{
    public class Denominator
    {
        public string Year { get; set; }
        public bool Annualize { get; set; }
        public string Description { get; set; }
        public bool Selected { get; set; }
    }
}
