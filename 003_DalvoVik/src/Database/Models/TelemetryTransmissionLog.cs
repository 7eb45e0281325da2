
/*
 * Records a telemetry transmission by Guid, with its time and whether it succeeded.
 */
namespace DalvoVik.Database.Models
{
    public class TelemetryTransmissionLog
    {
        [System.ComponentModel.DataAnnotations.Key]
        public Guid TransmissionId { get; set; }
        public DateTimeOffset TransmissionDateTime { get; set; }
        public bool IsSuccessful { get; set; }
    }
}
