/*
 * Provides what the game locator reads its surroundings through. It defines a registry interface
 * with a live 64-bit implementation and an in-memory dictionary implementation. It also defines
 * the record describing one found installation, and an environment bundle of registry, common
 * application data folder and drive list. Both registry implementations answer an absent key or
 * value with null or an empty list rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Safety;

namespace ZoneModStudio.Core.Game
{
    /// <summary>
    /// Registry read seam so tests can fake hives without touching the real registry.
    /// </summary>
    public interface IRegistryView
    {
        string GetString(string hive, string key, string value);
        IList<string> SubKeys(string hive, string key);
    }

    public sealed class WindowsRegistryView : IRegistryView
    {
        private static RegistryKey Base(string hive)
        {
            // Any hive string other than "HKLM" opens the current-user hive. Both use the 64-bit
            // view, so a 32-bit process still reads 64-bit keys.
            return hive == "HKLM"
                ? RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                : RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
        }

        /// <summary>
        /// Returns null when the key is absent, when the value is missing or not a string, or when
        /// any exception occurs.
        /// </summary>
        public string GetString(string hive, string key, string value)
        {
            try
            {
                using (RegistryKey b = Base(hive))
                using (RegistryKey k = b.OpenSubKey(key))
                {
                    return k == null ? null : k.GetValue(value) as string;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Returns an empty array on an absent key or any failure, so callers can iterate without
        /// null checks.
        /// </summary>
        public IList<string> SubKeys(string hive, string key)
        {
            try
            {
                using (RegistryKey b = Base(hive))
                using (RegistryKey k = b.OpenSubKey(key))
                {
                    return k == null ? new string[0] : k.GetSubKeyNames();
                }
            }
            catch (Exception)
            {
                return new string[0];
            }
        }
    }

    /// <summary>
    /// In-memory registry for tests. Keys are "HIVE\key\@value", case-insensitive.
    /// </summary>
    public sealed class FakeRegistryView : IRegistryView
    {
        /// <summary>
        /// Case-insensitive comparison matches registry lookup rules for hive, key and value names.
        /// </summary>
        public readonly Dictionary<string, string> Values =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public void Set(string hive, string key, string value, string data)
        {
            Values[hive + "\\" + key + "\\@" + value] = data;
        }

        public string GetString(string hive, string key, string value)
        {
            string v;
            return Values.TryGetValue(hive + "\\" + key + "\\@" + value, out v) ? v : null;
        }

        public IList<string> SubKeys(string hive, string key)
        {
            var names = new List<string>();
            string prefix = hive + "\\" + key + "\\";
            foreach (var kv in Values)
            {
                if (!kv.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                string rest = kv.Key.Substring(prefix.Length);
                int sep = rest.IndexOf('\\');
                // Requiring sep > 0 also skips an empty first segment.
                if (sep > 0)
                {
                    string name = rest.Substring(0, sep);
                    if (!names.Contains(name)) names.Add(name);
                }
            }
            return names;
        }
    }

    public sealed class GameCandidate
    {
        public string Store;          // steam | epic | xbox | gamepass | msstore | manual
        public string Root;           // validated game folder
        public string Platform;       // Win64 | WinGDK
        public string SteamBuildId;   // from appmanifest buildid when Store == steam
        public bool SteamDlc1Depot;   // Steam DLC1 content depot present
        public string Note;
    }

    /// <summary>
    /// Defaults read the live machine; Registry, ProgramData and Drives can each be replaced.
    /// </summary>
    public sealed class LocatorEnv
    {
        public IRegistryView Registry = new WindowsRegistryView();
        public string ProgramData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        public IList<string> Drives;

        /// <summary>
        /// A non-null Drives list is returned unchanged and no drives are queried. Otherwise only
        /// fixed drives that report ready are listed, and a drive whose query throws IOException is
        /// skipped.
        /// </summary>
        public IList<string> FixedDrives()
        {
            if (Drives != null)
            {
                return Drives;
            }
            var roots = new List<string>();
            foreach (DriveInfo d in DriveInfo.GetDrives())
            {
                try
                {
                    if (d.DriveType == DriveType.Fixed && d.IsReady)
                    {
                        roots.Add(d.RootDirectory.FullName);
                    }
                }
                catch (IOException)
                {
                }
            }
            return roots;
        }
    }
}
