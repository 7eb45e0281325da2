/*
 * An indicator entry with a selection flag and four weight strings: the current and default
 * weights, each in a plain form and a wopoa form.
 */
namespace DalvoVik.Models.ReportModels
{
    public class MeasureIndicator
    {
        public string Indicator { get; set; }
        public bool Selected { get; set; }
        public string IndicatorName { get; set; }
        public string IndicatorNumber { get; set; }
        public string Module { get; set; }
        /// <summary>
        /// The weights are strings, so callers must parse them before doing any arithmetic.
        /// </summary>
        public string Weight { get; set; }
        public string Weight_default { get; set; }
        public string Weight_wopoa { get; set; }
        public string Weight_wopoa_default { get; set; }
    }
}
