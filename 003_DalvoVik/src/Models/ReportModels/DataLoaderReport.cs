/*
 * Bundles load warnings, per-column load statistics and a message box string into one result
 * object.
 */
using System.Collections.Generic;

namespace DalvoVik.Models.ReportModels
{
    public class DataLoaderReport
    {
        public List<DataErrorItem> Warnings { get; set; }

        public List<DataColumnsStatistics> DataLoadStatistics { get; set; }

        public string ShowMessageBox { get; set; }        
    }
}
