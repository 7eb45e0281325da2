/*
 * Summary of the current data file: last upload, path, name and extension, recently appended files
 * as string arrays, its data type and supported types.
 */
namespace DalvoVik.Models.ReportModels
{
    public class CurrentFile
    {
        public string lastUploaded { get; set; }
        public string currentDataFile { get; set; }
        public string currentDataFileName { get; set; }
        public string currentDataFileExtension { get; set; }
        public List<string[]> lastAppendedFiles { get; set; }
        public string dataType { get; set; }
        public string[] supportedDataTypes { get; set; }
    }
}
