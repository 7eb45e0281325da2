/*
 * Patient report request that also names the file to write.
 */
namespace DalvoVik.Models;

public class WritePatientReportFileRequest : PatientReportRequest
{
    public string FileName { get; set; }
}
