/*
 * Groups lists of categories, indicators and module names into one payload.
 */
using System.Collections.Generic;

namespace DalvoVik.Models.ReportModels
{
    public class ReportIndicator
    {
        public List<Category> Categories { get; set; }
        public List<Indicator> Indicators { get; set; }
        public List<string> Modules { get; set; }
    }
}
