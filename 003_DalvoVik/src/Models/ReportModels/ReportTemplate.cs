/*
 * Holds a paging request with separate cmspage and custompage numbers, plus a filter, a sort type
 * and a page size.
 */
namespace DalvoVik.Models.ReportModels
{
    public class ReportTemplate
    {
        public int cmspage { get; set; }
        public int custompage { get; set; }
        public string filter { get; set; }
        public string sortType { get; set; }
        public int pageSize { get; set; }
    }
}
