/*
 * Turns Environment.OSVersion into a readable OS name from its platform and its major and minor
 * version numbers. Windows 9x and NT versions are matched in nested checks, and a Windows version
 * not listed falls back to the plain "Windows". Other known platforms map to a fixed name, and an
 * unlisted platform returns the runtime's VersionString.
 */
using System;

namespace BelmeTia.Helpers
{
    public static class Version
    {
        public static string GetVersion()
        {
            /*
             * https://msdn.microsoft.com/ja-jp/library/system.environment.osversion.aspx
             */
            OperatingSystem osInfo = Environment.OSVersion;
            if (osInfo.Platform == PlatformID.Win32Windows) //Win Ver. <= Windows ME
            {
                // On this platform the minor number separates the releases: 4.0, 4.10 and 4.90.
                // Any other pair yields "Windows".
                if (osInfo.Version.Major == 4)
                {
                    if (osInfo.Version.Minor == 0)
                        return "Windows 95";
                    if (osInfo.Version.Minor == 10)
                        return "Windows 98";
                    if (osInfo.Version.Minor == 90)
                        return "Windows Me";
                }
                return "Windows";
            }
            else if (osInfo.Platform == PlatformID.Win32NT) //Win Ver. >= Windows NT 3.5
            {
                // NT versions are matched by major and then minor number; for example 6.1 gives
                // "Windows 7". Any pair not listed, including 6.3 or a major version above 6,
                // drops to the plain "Windows" below.
                if (osInfo.Version.Major == 3)
                {
                    if (osInfo.Version.Minor == 1)
                        return "Windows NT 3.1";
                    if (osInfo.Version.Minor == 5)
                        return "Windows NT 3.5";
                    if (osInfo.Version.Minor == 51)
                        return "Windows NT 3.51";
                }
                else if (osInfo.Version.Major == 4)
                {
                    if (osInfo.Version.Minor == 0)
                        return "Windows NT 4.0";
                }
                else if (osInfo.Version.Major == 5)
                {
                    if (osInfo.Version.Minor == 0)
                        return "Windows 2000";
                    else if (osInfo.Version.Minor == 1)
                        return "Windows XP";
                    else if (osInfo.Version.Minor == 2)
                        return "Windows Server 2003";
                }
                else if (osInfo.Version.Major == 6)
                {
                    if (osInfo.Version.Minor == 0)
                        return "Windows Vista";
                    else if (osInfo.Version.Minor == 1)
                        return "Windows 7";
                    else if (osInfo.Version.Minor == 2)
                        return "Windows 8";
                }
                return "Windows";
            }
            else if (osInfo.Platform == PlatformID.Win32S) //Win Ver. <= Windows 3.1
            {
                return "Win32s";
            }
            else if (osInfo.Platform == PlatformID.WinCE) 
            {
                return "Windows CE";
            }
            else if (osInfo.Platform == PlatformID.Unix)
            {
                return "Unix";
            }
            else if (osInfo.Platform == PlatformID.MacOSX)
            {
                return "Macintosh";
            }
            else if (osInfo.Platform == PlatformID.Xbox)
            {
                return "Xbox 360";
            }

            // Reached only for a PlatformID value not tested above.
            return osInfo.VersionString;
        }
    }
}
