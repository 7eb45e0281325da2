/*
 * Has the same paging shape as CustomTemplate, with untyped export entries, and adds a total
 * record count beside the filtered count.
 */
using System.Collections.Generic;

namespace DalvoVik.Models.ReportModels
{
    public class ExportFile
    {
        public List<object> myexport { get; set; }
        public int currentPage { get; set; }
        public int totoalRecords { get; set; }
        public int totoalFilterRecords { get; set; }
        public int totoalPages { get; set; }
        public int recordPerPage { get; set; }
    }
}
