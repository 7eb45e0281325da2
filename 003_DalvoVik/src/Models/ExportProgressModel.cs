/*
 * Export progress as reported to callers, with a whole-number percent, unlike the double percent
 * in ExportAllPatientStatus, plus file name, path and description.
 */
namespace DalvoVik.Models
{
    public class ExportProgressModel
    {
        public bool IsExportingDone { get; set; }
        public string SavedStatusTxt { get; set; }
        public int PercentProcessed { get; set; }
        public bool HasError { get; set; }
        public string FileName { get; set; }
        public string FilePath { get; set; }
        public string Description { get; set; }
    }
}
