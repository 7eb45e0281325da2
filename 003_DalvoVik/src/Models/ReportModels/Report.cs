/*
 * Pairs a nullable result flag with a ResultData object that holds a firstRun flag.
 */
namespace DalvoVik.Models.ReportModels
{
    public class Report
    {
        public bool? result { get; set; }
        public ResultData resultData { get; set; }
    }
}
