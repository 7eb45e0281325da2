/*
 * Wraps a list of composites as the only payload property.
 */
using System.Collections.Generic;

namespace DalvoVik.Models.ReportModels
{
    public class MeasureReport
    {
        public List<Composite> Composites { get; set; }
    }
}
