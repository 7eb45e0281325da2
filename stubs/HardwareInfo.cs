// Stand-in for the Hardware.Info package (not served here): only the members Global.cs calls.
// It reads this machine's real memory figures from /proc/meminfo, or from the runtime elsewhere.
namespace Hardware.Info
{
    public class MemoryStatus
    {
        public ulong TotalPhysical { get; set; }
        public ulong AvailablePhysical { get; set; }
    }

    public interface IHardwareInfo
    {
        MemoryStatus MemoryStatus { get; }
        void RefreshMemoryList();
        void RefreshMemoryStatus();
    }

    public class HardwareInfo : IHardwareInfo
    {
        public MemoryStatus MemoryStatus { get; } = new MemoryStatus();

        /// <summary>
        /// An empty body in this stub, while in the Hardware.Info package this call fills the list
        /// of memory modules, which this stub's interface does not have.
        /// </summary>
        public void RefreshMemoryList() { }

        public void RefreshMemoryStatus()
        {
            if (File.Exists("/proc/meminfo"))
            {
                foreach (var line in File.ReadLines("/proc/meminfo"))
                {
                    var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    var bytes = ulong.Parse(parts[1]) * 1024;
                    if (parts[0] == "MemTotal:") MemoryStatus.TotalPhysical = bytes;
                    if (parts[0] == "MemAvailable:") MemoryStatus.AvailablePhysical = bytes;
                }
                return;
            }
            var info = GC.GetGCMemoryInfo();
            MemoryStatus.TotalPhysical = (ulong)info.TotalAvailableMemoryBytes;
            MemoryStatus.AvailablePhysical = (ulong)(info.TotalAvailableMemoryBytes - info.MemoryLoadBytes);
        }
    }
}
