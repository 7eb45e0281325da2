/*
 * One reported problem for a data column: affected record count, severity, message, pass number,
 * ordering, and optional missing-column flag.
 */
namespace DalvoVik.Models
{
    public class DataColumnError
    {
        public string ColumnName { get; set; }
        public int? RecordsAffected { get; set; }
        public int Severity { get; set; }
        public string Message { get; set; }
        public int Pass { get; set; }
        public int SortOrder { get; set; }
        public bool? isMissingColumn { get; set; }
    }
}
