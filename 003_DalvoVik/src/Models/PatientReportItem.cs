/*
 * One patient row for a report: file row, key, hospital, age, sex, MDC, DRG fields, Den, Num and
 * ExpectedAgeSex, all strings but the row.
 */
namespace DalvoVik.Models
{
  public class PatientReportItem
  {
    public int RowinFile { get; set; }
    public string Key { get; set; }
    public string HospitalID { get; set; }
    public string Age { get; set; }
    public string Sex { get; set; }
    public string MDC { get; set; }
    public string DRG { get; set; }
    public string DRGVer { get; set; }
    public string Den { get; set; }
    public string Num { get; set; }
    public string ExpectedAgeSex { get; set; }
  }
}
