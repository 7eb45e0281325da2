/*
 * Wraps a list of years, and each Year carries its own quarters.
 */
using System.Collections.Generic;

namespace DalvoVik.Models.ReportModels
{
    public class QuarterReport
    {
        public List<Year> Years { get; set; }
    }
}
