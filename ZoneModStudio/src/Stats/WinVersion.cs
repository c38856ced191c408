using System;
using Microsoft.Win32;

namespace ZoneModStudio.Stats
{
    // "10" | "11" for the win field, from the build number rather than
    // Environment.OSVersion: an unmanifested app reads 10.0 forever. The
    // registry's CurrentBuildNumber does not.
    public static class WinVersion
    {
        public static int Build()
        {
            int b = 0;
            try
            {
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                {
                    object v = k == null ? null : k.GetValue("CurrentBuildNumber");
                    // The value is read as text and parsed invariantly; a non-numeric value leaves
                    // b at 0.
                    if (v != null) int.TryParse(Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture),
                                                 System.Globalization.NumberStyles.Integer,
                                                 System.Globalization.CultureInfo.InvariantCulture, out b);
                }
            }
            catch (Exception) { b = 0; }
            // 0 means the registry read failed or gave nothing usable.
            return b > 0 ? b : Environment.OSVersion.Version.Build;   // fall back to the OS version
        }

        public static string Major() { return FromBuild(Build()); }

        /// <summary>
        /// 19045 gives "10", and 22000 or 22631 gives "11".
        /// </summary>
        public static string FromBuild(int build)
        {
            // 22000 is where the first Windows 11 build ever shipped.
            return build >= 22000 ? "11" : "10";
        }
    }
}
