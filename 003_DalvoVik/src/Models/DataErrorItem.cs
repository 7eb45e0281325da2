/*
 * One data error row: column name, optional affected-record count, severity ordering, message,
 * system actions text, sort order.
 */
namespace DalvoVik.Models
{
    public class DataErrorItem
    {
        public string column_name { get; set; }
        public int? records_affected { get; set; }
        public int severityOrder { get; set; }
        public string message { get; set; }
        public string system_actions { get; set; }
        public int SortOrder { get; set; }
    }
}
