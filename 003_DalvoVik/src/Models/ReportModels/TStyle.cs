/*
 * A column style entry: mapping name, header text, precision as a string, column key and an
 * integer column order.
 */
namespace DalvoVik.Models.ReportModels
{
    public class TStyle
    {
        public string MappingName { get; set; }
        public string HeaderText { get; set; }
        public string Precision { get; set; }
        public string ColumnKey { get; set; }
        public int ColumnOrder { get; set; }
    }
}
