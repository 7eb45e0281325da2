/*
 * An installed QI version with its data type and release date.
 */
namespace DalvoVik.Models;

public class InstalledQiVersion
{
    public string DataType { get; set; }
    public string DataVersion { get; set; }
    public DateTime ReleaseDate { get; set; }
}
