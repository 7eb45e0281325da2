/*
 * One result row: indicator and name strings, an integer numerator, and the denominator, rate and
 * pop_rate kept as strings.
 */
namespace DalvoVik.Models.ReportModels
{
    public class ProviderSection
    {
        public string indicator { get; set; }
        public string name { get; set; }
        public int numerator { get; set; }
        public string denominator { get; set; }
        public string rate { get; set; }
        public string pop_rate { get; set; }
    }
}
