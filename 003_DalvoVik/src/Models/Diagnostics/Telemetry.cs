/*
 * Payload shapes for telemetry events: every kind inherits an untyped info slot, and generator,
 * report, export and automation events add short fields typed by enums from Business.
 */
namespace DalvoVik.Models.Diagnostics
{
    public class Telemetry
    {
        public object info { get; set; }
    }

    public class Generator : Telemetry
    {
        public string et { get; set; }
        public Business.GeneratorStatus st { get; set; }
    }

    public class IndicatorGenerator : Generator { }

    public class ReportGenerator : Generator
    {
        public Business.Target tp { get; set; }
    }

    public class FileUpload : Telemetry { }

    public class ExportReport : Telemetry
    {
        public Business.ExportType tp { get; set; }
    }

    public class SystemInfo : Telemetry
    {
        public SystemInfo(Models.SystemInfo systemInfo)
        {
            // Copies a fixed set of system facts into an anonymous object, so DomainUserName is
            // left out of the payload and later reassignments on the source object are not seen
            // here.
            info = new
            {
                systemInfo.ReleaseVersionLabel,
                systemInfo.ReleaseDate,
                systemInfo.StartTime,
                systemInfo.OSVersion,
                systemInfo.ProcessorCount,
                systemInfo.TotalMemory,
                systemInfo.AvailableMemory,
                systemInfo.IsAdmin
            };
        }
    }

    public class Automation : Telemetry
    {
        public string et { get; set; }
        public Business.GeneratorStatus st { get; set; }
    }

    public class TException : Telemetry { }
}
