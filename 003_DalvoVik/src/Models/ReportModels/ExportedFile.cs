/*
 * Describes one exported file through string fields for name, path, type, description, export
 * date, version and input file, plus a deleted flag and an untyped file info object.
 */
namespace DalvoVik.Models.ReportModels
{
    public class ExportedFile
    {                       
        public string FileName { get; set; }
        public string FilePath { get; set; }
        public string FileType { get; set; }
        public string FileDescription { get; set; }
        /// <summary>
        /// The export date is a string, so nothing here parses or checks its format.
        /// </summary>
        public string ExportDate { get; set; }
        public string Version { get; set; }
        public string InputFile { get; set; }
        public bool IsDeleted { get; set; }
        public object FileInfo { get; set; }
    }
}
