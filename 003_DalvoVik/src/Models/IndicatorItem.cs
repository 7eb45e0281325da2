/*
 * One indicator listed for a report type and module, with the module's other name forms, a
 * description and optional numerator and denominator counts.
 */
namespace DalvoVik.Models
{
    public class IndicatorItem
    {
        public string ReportType { get; set; }
        public string Module { get; set; }
        public string ModuleInSAS { get; set; }
        public string ModuleForND { get; set; }
        public string Indicator { get; set; }
        public string Description { get; set; }
        public int? NumeratorCount { get; set; }
        public int? DenumeratorCount { get; set; }
    }
}
