/*
 * Report run progress with a raw count and base alongside a separate double percent, error flags,
 * status and current indicator.
 */
namespace DalvoVik.Models
{

    public class RunReportProcessModel : QIBase
    {

        public bool catchError { get; set; }
        public bool hasError { get; set; }
        public string Report { get; set; }
        public int percentCount { get; set; }
        public int percentBase { get; set; }
        public string Status { get; set; }
        public double PercentProcessed { get; set; }
        public string currentIndicator { get; set; }

    }


}
