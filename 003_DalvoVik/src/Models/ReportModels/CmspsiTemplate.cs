/*
 * A page of template files as untyped objects, with current page, record counts, page count and
 * page size.
 */
namespace DalvoVik.Models.ReportModels
{

    public class CmspsiTemplate
    {
        public List<object> tempFiles { get; set; }
        public int currentPage { get; set; }
        public int totoalRecords { get; set; }
        public int totoalFilterRecords { get; set; }
        public int totoalPages { get; set; }
        public int recordPerPage { get; set; }
    }
}
