/*
 * A year with an integer id, a name and a numerator string, holding its own lists of Denominator
 * and Quarter entries.
 */
using System.Collections.Generic;

namespace DalvoVik.Models.ReportModels
{
    public class Year
    {
        public int YearID { get; set; }
        public string Name { get; set; }
        public string Numerator { get; set; }
        public List<Denominator> Denominators { get; set; }
        public List<Quarter> Quarters { get; set; }
    }
}
