/*
 * Host and release facts for display, with counts and memory sizes held as strings; the telemetry
 * SystemInfo copies all but DomainUserName.
 */
namespace DalvoVik.Models
{

    public class SystemInfo
    {
        public string ReleaseVersionLabel { get; set; }
        public string ReleaseDate { get; set; }
        public string StartTime { get; set; }
        public string OSVersion { get; set; }
        public string ProcessorCount { get; set; }
        public string TotalMemory { get; set; }
        public string AvailableMemory { get; set; }
        public string DomainUserName { get; set; }
        public bool IsAdmin { get; set; }
    }


}
