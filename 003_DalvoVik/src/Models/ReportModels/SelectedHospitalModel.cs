/*
 * Holds a hospital list with a showList flag. HospitalOptions extends it with categories that map
 * each string key to a list of strings.
 */
using System.Collections.Generic;

namespace DalvoVik.Models.ReportModels
{
    public class SelectedHospital
    {        
        public List<Hospital> Hospitals { get; set; }        
        public bool showList { get; set; }        
    }

    public class HospitalOptions:SelectedHospital
    {
        public Dictionary<string, List<string>> Categories { get; set; }
    }
}
