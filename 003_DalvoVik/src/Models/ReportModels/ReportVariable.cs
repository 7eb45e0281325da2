/*
 * Describes a report variable by mapping name, label, option key and sort order, with flags
 * marking rate and suppressed-rate variables.
 */
namespace DalvoVik.Models.ReportModels
{
    public class ReportVariable
    {
        public string mappingName { get; set; }
        public string label { get; set; }
        public bool isRate { get; set; }
        public string optionKey { get; set; }
        public int sortOrder { get; set; }
        public bool isSuppressRate { get; set; }
    }
}
