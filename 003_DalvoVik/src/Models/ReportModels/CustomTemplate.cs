/*
 * Carries a list of untyped items plus integer counters for the current page, the filtered record
 * total, the page count and the page size.
 */
using System.Collections.Generic;

namespace DalvoVik.Models.ReportModels
{
    public class CustomTemplate
    {
        public List<object> tempFiles { get; set; }
        public int currentPage { get; set; }
        public int totoalFilterRecords { get; set; }
        public int totoalPages { get; set; }
        public int recordPerPage { get; set; }
    }
}
