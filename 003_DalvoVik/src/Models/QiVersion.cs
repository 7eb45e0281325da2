/*
 * A release offered or installed, with label, date text, notes, supported data, download link and
 * a nullable installed flag.
 */
namespace DalvoVik.Models
{
  public class QiVersion
  {
    public string Version { get; set; }    
    public string VersionLabel { get; set; }
    public string ReleaseDate { get; set; }
    public string ReleaseNote { get; set; }
    public string Type { get; set; }
    public string SupportedData { get; set; }
    public string DownloadLink { get; set; }
    public bool? Installed { get; set; }
    public string DataType { get; set; }
  }
}
