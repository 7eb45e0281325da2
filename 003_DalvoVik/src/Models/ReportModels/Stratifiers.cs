/*
 * Lists the available stratifiers as objects and, separately, the selected ones as plain strings.
 */
using System.Collections.Generic;

namespace DalvoVik.Models.ReportModels
{
    public class Stratifiers
    {
        public List<Stratifier> AvailableStratifiers { get; set; }
        public List<string> SelectedStratifiers { get; set; }
    }
}
