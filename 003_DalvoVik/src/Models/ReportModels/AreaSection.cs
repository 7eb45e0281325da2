/*
 * One indicator row of an area report section: name, numerator and population rate text.
 */
namespace DalvoVik.Models.ReportModels
{
    public class AreaSection
    {
        public string indicator { get; set; }
        public string name { get; set; }
        public int numerator { get; set; }
        public string pop_rate { get; set; }
    }
}
