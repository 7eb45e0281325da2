/*
 * Import progress reported to callers; the row and size counters are nullable, so null marks a
 * value not yet set rather than zero.
 */
namespace DalvoVik.Models
{
    public class ImportProgressModel : QIBase
    {
        public string Status { get; set; }
        public double PercentProcessed { get; set; }
        public long? RowsProcessed { get; set; }
        public long? RowsTotal { get; set; }
        public double? KiloBytesProcessed { get; set; }
        public double? KiloBytesTotal { get; set; }
        public long? TotalRowsLoaded { get; set; }
        public long? TotalRowsExcluded { get; set; }
        public bool? hasError { get; set; }
        public string ErrorMsg { get; set; }
    }

    

}
