/*
 * Plain property bag describing a script file (name, path, description, type, export date, author,
 * version) and the input, mapping and output locations it refers to, all kept as strings.
 */
namespace DalvoVik.Models
{
    public class AutomationScript
    {
        public string fileName { get; set; }
        public string filePath { get; set; }
        public string fileDescript { get; set; }
        public string fileType { get; set; }
        public string exportDate { get; set; }
        public string createdBy { get; set; }
        public string version { get; set; }
        public string dataType { get; set; }
        public string inputFile { get; set; }
        public string mappingFile { get; set; }
        public string outputFolder { get; set; }
    }
}
