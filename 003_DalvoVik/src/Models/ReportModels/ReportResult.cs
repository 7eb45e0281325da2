/*
 * Pairs a boolean result with a ReportResultData payload.
 */
namespace DalvoVik.Models.ReportModels
{
    public class ReportResult
    {
        public bool result { get; set; }
        public ReportResultData resultData { get; set; }
    }
}
