
/*
 * One telemetry log text keyed by a Guid, with an optional transmission timestamp.
 */
namespace DalvoVik.Database.Models
{
    public class Telemetry
    {
        [System.ComponentModel.DataAnnotations.Key]
        public Guid LogId { get; set; }

        public string Log { get; set; }

        public DateTimeOffset? TransmissionTimeStamp { get; set; }
    }
}
