
/*
 * Per-user telemetry consent keyed by user name: opted in, acknowledged, and when that status last
 * changed.
 */
namespace DalvoVik.Database.Models
{
    public class UserTelemetryStatus
    {
        [System.ComponentModel.DataAnnotations.Key]
        public string UserName { get; set; }
        public bool IsOptedIn { get; set; }
        public bool IsAcknowledged { get; set; }
        public DateTime OptedStatusUpdateDateTime { get; set; }
    }
}
