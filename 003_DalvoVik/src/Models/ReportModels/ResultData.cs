/*
 * Holds only the firstRun flag, which is false by default.
 */
namespace DalvoVik.Models.ReportModels
{
    public class ResultData
    {
        public bool firstRun { get; set; }
    }
}
