/*
 * Describes one exportable column by its key, its display label, an array of option keys and an
 * integer order.
 */
namespace DalvoVik.Models.ReportModels
{
    public class DataExportModel
    {
        public string ColumnKey { get; set; }
        public string Label { get; set; }
        public string[] OptionKey { get; set; }
        public int Order { get; set; }
    }
}
