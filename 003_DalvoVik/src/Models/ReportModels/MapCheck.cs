/*
 * Pairs a boolean result with a list of MapCheckVariable entries.
 */
using System.Collections.Generic;

namespace DalvoVik.Models.ReportModels
{
    public class MapCheck
    {
        public bool result { get; set; }
        public List<MapCheckVariable> resultData { get; set; }
    }
}
