/*
 * Carries a finished report for display: title, source, creation date, row and paging counts,
 * column names, per-column TStyle entries and the cell data as rows of strings. It also holds text
 * for the covid, MDC and PRDay flags, the stratification and composite messages, the reference
 * population, population, SES and risk adjustment model.
 */
using System.Collections.Generic;

namespace DalvoVik.Models.ReportModels
{
    public class ReportView
    {
        public string ReportTitle { get; set; }
        public string SourceData { get; set; }
        public string DateCreated { get; set; }
        public int RowsInReport { get; set; }
        public string RatePer { get; set; }
        public string SelectedReport { get; set; }
        public int RowsPerPage { get; set; }
        /// <summary>
        /// Nothing here checks that CurrenPage falls within NumberOfPages or that the paging
        /// matches RowsPerPage.
        /// </summary>
        public int CurrenPage { get; set; }
        public int NumberOfPages { get; set; }
        public List<TStyle> TableStyle { get; set; }
        public List<string> Columns { get; set; }
        public bool ExportTitle { get; set; }
        /// <summary>
        /// Each inner list is one row of cell strings, and this type does not tie its length to
        /// Columns.
        /// </summary>
        public List<List<string>> Data { get; set; }
        public string CovidFlag { get; set; }
        public string MDCFlag { get; set; }
        public string PRDayFlag { get; set; }
        public string StratificationMessage { get; set; }
        public string SupressCompositeMessage { get; set; }
        public string Referencepopulation { get; set; }
        public string Stratifications { get; set; }
        public string Population { get; set; }
        public string SES { get; set; }
        public string RiskAdjModel {  get; set; }

    }
       
}
