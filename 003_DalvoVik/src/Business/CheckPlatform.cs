/*
 * Reports whether the process runs on Windows: platforms Unix, Xbox, MacOSX and Other give false,
 * and every other PlatformID value, such as Win32NT, gives true.
 */
using System;

namespace DalvoVik.Business
{
    public class CheckPlatform
    {
        public static bool isWindow()
        {
            bool isWindow = false;
            OperatingSystem os = Environment.OSVersion;
            switch (os.Platform)
            {
                case PlatformID.Unix:
                    break;
                case PlatformID.Xbox:
                    break;
                case PlatformID.MacOSX:
                    break;
                case PlatformID.Other:
                    break;
                default:
                    isWindow = true;
                    break;
            }

            return isWindow;
        }
    }
}
