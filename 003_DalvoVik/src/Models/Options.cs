
/*
 * Import options as nullable flags, defaulted in the constructor, plus mapping file and table
 * selections, on top of QIBase's result fields.
 */
namespace DalvoVik.Models
{
    public class Options : QIBase
    {
        /// <summary>
        /// Sets six flags; UseBuildInAPRDEG, LoadAPRDRGFromFile and ShowAPRDRGOptions stay null,
        /// and null is distinct from false for these bool? values.
        /// </summary>
        public Options()
        {
            FirstRowContainsNames = true;
            ValuesAreEnclosedInQuotes = false;
            UnknownFormatOption = true;
            UseMappingFile = false;
            AsIs = false;
            SkipMappingScreens = false;
        }
        public bool? FirstRowContainsNames { get; set; }
        public bool? ValuesAreEnclosedInQuotes { get; set; }
        public bool? UseBuildInAPRDEG { get; set; }
        public bool? LoadAPRDRGFromFile { get; set; }
        public bool? UnknownFormatOption { get; set; }
        public bool? UseMappingFile { get; set; }
        public bool? AsIs { get; set; }
        public bool? SkipMappingScreens { get; set; }
        public List<string> SelectedFileTables { get; set; }
        public string MappingFilename { get; set; }
        public string SelectedFileTable { get; set; }
        public bool? ShowAPRDRGOptions { get; set; }
    }
}
