/*
 * Query for a page of patient report rows, selecting module, indicator, filter and search text,
 * exclusions, page size and page number.
 */
namespace DalvoVik.Models
{
  public class PatientReportRequest
  {
    public string Module { get; set; }
    public string Indicator { get; set; }
    public string Filter { get; set; }
    public bool ShowExclusions { get; set; }
    public int RowsPerPage { get; set; }
    public int CurrentPage { get; set; }
    public bool SinglePage { get; set; }
    public string Search { get; set; }
  }
}
