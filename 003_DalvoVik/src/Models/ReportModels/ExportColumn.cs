/*
 * Pairs a string value with an integer order.
 */
namespace DalvoVik.Models.ReportModels
{
    public class ExportColumn
    {        
        public string Value { get; set; }        
        public int Order { get; set; }
    }
}
