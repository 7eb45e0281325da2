/*
 * Request for exporting patient reports to a named file, choosing module, indicator, filter,
 * exclusion handling and whether only the current page is written.
 */
namespace DalvoVik.Models;

public class ExportPatientReportsRequest
{
    public string FileName { get; set; }
    public string Type { get; set; }
    public bool WithExclusions { get; set; }
    public string Module { get; set; }
    public string Indicator { get; set; }
    public string Filter { get; set; }
    public bool ShowExclusions { get; set; }
    public int CurrentPage { get; set; }
    public bool SinglePage { get; set; }
}
