/*
 * Per-pass statistics for one Qi variable: null-row count and percentage, optional integer min and
 * max, bad-row total, sort order.
 */
namespace DalvoVik.Models
{
    public class DataColumnsStatistics
    {
        public int Pass { get; set; }
        public string QiVariable { get; set; }
        public int NullRows { get; set; }
        public float PercentNull { get; set; }
        public int? MinVal { get; set; }
        public int? MaxVal { get; set; }
        public int TotalBadRows { get; set; }
        public int SortOrder { get; set; }
    }
}
