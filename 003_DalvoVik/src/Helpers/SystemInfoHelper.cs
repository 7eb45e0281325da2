/*
 * Collects release details, the current time, OS, processor count, memory figures, the user
 * account and elevation status into a new SystemInfo. Every value except IsAdmin is stored as a
 * string.
 */
using DalvoVik.Models;

namespace DalvoVik.Helpers
{
    /// <summary>  
    /// Helper class for retrieving system information.  
    /// </summary>  
    public class SystemInfoHelper
    {  
        public static SystemInfo GetSystemInfo()
        {
            var info = new SystemInfo();
            info.ReleaseVersionLabel = Global.ReleaseVersionLabel;
            info.ReleaseDate = Global.ReleaseDate;
            // This is the local time of this call, not when the process started.
            info.StartTime = DateTime.Now.ToString();
            info.OSVersion = Environment.OSVersion.ToString();
            info.ProcessorCount = Environment.ProcessorCount.ToString();
            // Dividing by 1024 * 1024 (1,048,576) and appending " mb" turns 3,145,728 into "3 mb".
            info.TotalMemory = (Global.TotalMemory() / (1024 * 1024)).ToString() + " mb";
            info.AvailableMemory = (Global.MemoryUsage() / (1024 * 1024)).ToString() + " mb";
            info.DomainUserName = Environment.UserDomainName.ToString() + "\\" + Environment.UserName.ToString();
            info.IsAdmin = Global.IsElevated();
            return info;
        }
    }
}
