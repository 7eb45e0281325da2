/*
 * Wraps a single Stratifiers object that holds both the available and the selected stratifiers.
 */
namespace DalvoVik.Models.ReportModels
{
    public class ReportStratifiers
    {
        public Stratifiers Stratifiers { get; set; }
    }
}
