/*
 * Progress of an all-patient export: done and error flags, percent, status text and output path,
 * plus QIBase's result code and message.
 */
namespace DalvoVik.Models
{

    public class ExportAllPatientStatus : QIBase
    {
    
        public bool IsExportingDone { get; set; }
        public string SavedStatusText { get; set; }
        public double PercentProcessed { get; set; }
        public bool HasError { get; set; }
        public string FilePath { get; set; }

    }
}
