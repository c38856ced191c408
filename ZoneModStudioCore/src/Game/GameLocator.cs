/*
 * Finds candidate game installs under Steam, GOG, Epic and Xbox without writing anything. Locate
 * walks the stores in turn: Steam libraries come from SteamAppLibraries and each appmanifest, GOG
 * folders from registry keys, Epic folders from EpicInstallLocations and Xbox folders from
 * XboxRoots. Every candidate root goes through FolderCheck, and Locate's add delegate drops roots
 * with no platform and roots whose full path repeats an earlier one, ignoring case and a trailing
 * backslash. Registry and drive access go through LocatorEnv, and a source file that fails to read
 * or parse is skipped or logged as a warning, so the other sources are still scanned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Game
{
    /// <summary>Read-only discovery of game installations.</summary>
    public static class GameLocator
    {
        /// <summary>
        /// Store identifiers: the Steam app id names the appmanifest file and the apps entry, the
        /// depot id is looked up under InstalledDepots, and the GOG id forms a registry key name.
        /// </summary>
        public const string SteamAppId = "1643320";
        public const string SteamDlc1Depot = "3765021";
        public const string GogId = "1529799785";
        /// <summary>
        /// Matches names such as pakchunk12-Windows.pak, ignoring case, and captures the chunk
        /// number and the platform.
        /// </summary>
        public static readonly Regex PakChunk = new Regex(@"^pakchunk(\d+)-(Windows|WinGDK)\.pak$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>root\Stalker2\Content\Paks under a root; the platform or null.</summary>
        public static string FolderCheck(string root)
        {
            // The Windows pak is checked first, so a folder holding both files reports Windows; an
            // empty root, or one that throws while the path is combined or probed, gives null.
            if (string.IsNullOrEmpty(root)) return null;
            try
            {
                string paks = Path.Combine(root, "Stalker2", "Content", "Paks");
                if (File.Exists(Path.Combine(paks, "pakchunk0-Windows.pak"))) return "Windows";
                if (File.Exists(Path.Combine(paks, "pakchunk0-WinGDK.pak"))) return "WinGDK";
            }
            catch (Exception) { }
            return null;
        }

        /// <summary>
        /// A null root is treated as empty, which gives a relative path to the expected Windows
        /// pak.
        /// </summary>
        public static string MissingFileHint(string root) =>
            Path.Combine(root ?? "", "Stalker2", "Content", "Paks", "pakchunk0-Windows.pak");

        public static List<string> SteamLibraries(LocatorEnv env)
        {
            List<string> libs = new List<string>();
            // The per-user SteamPath value wins, and the machine-wide InstallPath is the fallback.
            string steam = env.Registry.GetString("HKCU", @"Software\Valve\Steam", "SteamPath")
                ?? env.Registry.GetString(@"HKLM", @"SOFTWARE\WOW6432Node\Valve\Steam", "InstallPath");
            if (steam == null) return libs;
            steam = steam.Replace('/', '\\');
            // Once Steam is found, its own folder is the first library in the list.
            libs.Add(steam);
            string libFile = Path.Combine(steam, "steamapps", "libraryfolders.vdf");
            if (!File.Exists(libFile)) return libs;
            try
            {
                Dictionary<string, object> vdf = Vdf.Parse(File.ReadAllText(libFile, Encoding.UTF8));
                Dictionary<string, object> folders = Vdf.Child(vdf, "libraryfolders") ?? Vdf.Child(vdf, "LibraryFolders");
                if (folders != null) foreach (KeyValuePair<string, object> kv in folders)
                {
                    // An entry is either a nested block with a path value or a bare path string.
                    string path = (kv.Value as Dictionary<string, object>) is Dictionary<string, object> d
                        ? Vdf.Str(d, "path") : kv.Value as string;
                    // Only paths with a colon after the first character, such as D:\SteamLibrary,
                    // are kept.
                    if (path == null || path.IndexOf(':') <= 0) continue;
                    string p = path.Replace('/', '\\');
                    bool dup = false;
                    // Paths compare ignoring case and trailing backslashes, so D:\Lib and d:\lib\
                    // count as one library.
                    foreach (string e in libs) dup |= string.Equals(e.TrimEnd('\\'), p.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
                    if (!dup) libs.Add(p);
                }
            }
            catch (Exception ex) { Diag.Log.Warn("libraryfolders.vdf: " + ex.Message); }
            return libs;
        }

        /// <summary>Steam libraries holding appId (libraryfolders.vdf entries first, then libraries with its appmanifest).</summary>
        public static List<string> SteamAppLibraries(LocatorEnv env, string appId)
        {
            List<string> libs = new List<string>();
            string steam = env.Registry.GetString("HKCU", @"Software\Valve\Steam", "SteamPath")
                ?? env.Registry.GetString(@"HKLM", @"SOFTWARE\WOW6432Node\Valve\Steam", "InstallPath");
            if (steam == null) return libs;
            string libFile = Path.Combine(steam.Replace('/', '\\'), "steamapps", "libraryfolders.vdf");
            if (File.Exists(libFile))
            {
                try
                {
                    Dictionary<string, object> vdf = Vdf.Parse(File.ReadAllText(libFile, Encoding.UTF8));
                    Dictionary<string, object> folders = Vdf.Child(vdf, "libraryfolders");
                    if (folders != null) foreach (KeyValuePair<string, object> kv in folders)
                    {
                        Dictionary<string, object> lib = kv.Value as Dictionary<string, object>;
                        // A library is taken from the file when its apps block lists appId; only
                        // the lowercase section name is read here.
                        if (lib != null && Vdf.Child(lib, "apps") != null && Vdf.Child(lib, "apps").ContainsKey(appId))
                            libs.Add(Vdf.Str(lib, "path").Replace('/', '\\'));
                    }
                }
                catch (Exception) { }
            }
            // Other libraries still count when they hold appmanifest_<appId>.acf, so the result
            // lists the file's matches first, then these, without repeats.
            foreach (string lib in SteamLibraries(env))
            {
                if (libs.Exists(h => string.Equals(h.TrimEnd('\\'), lib.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))) continue;
                if (File.Exists(Path.Combine(lib, "steamapps", "appmanifest_" + appId + ".acf"))) libs.Add(lib);
            }
            return libs;
        }

        public static List<GameCandidate> Locate(LocatorEnv env)
        {
            List<GameCandidate> found = new List<GameCandidate>();
            Action<GameCandidate> add = delegate (GameCandidate c)
            {
                if (c.Platform == null) return;
                foreach (GameCandidate e in found)
                    if (string.Equals(Path.GetFullPath(e.Root).TrimEnd('\\'), Path.GetFullPath(c.Root).TrimEnd('\\'),
                        StringComparison.OrdinalIgnoreCase)) return;
                found.Add(c);
            };
            foreach (string lib in SteamAppLibraries(env, GameLocator.SteamAppId))
            {
                string mf = Path.Combine(lib, "steamapps", "appmanifest_1643320.acf");
                // These defaults stand when the manifest is missing or lacks a field: the folder
                // name below, no build id, no DLC depot.
                string fol = "S.T.A.L.K.E.R. 2 Heart of Chornobyl"; string build = null; bool dlc1 = false;
                if (File.Exists(mf))
                {
                    try
                    {
                        Dictionary<string, object> a = Vdf.Child(Vdf.Parse(File.ReadAllText(mf, Encoding.UTF8)), "AppState");
                        fol = Vdf.Str(a, "installdir") ?? fol;
                        build = Vdf.Str(a, "buildid");
                        Dictionary<string, object> dep = Vdf.Child(a, "InstalledDepots");
                        dlc1 = dep != null && dep.ContainsKey(GameLocator.SteamDlc1Depot);
                    }
                    catch (Exception ex) { Diag.Log.Warn("appmanifest: " + ex.Message); }
                }
                string root = Path.Combine(lib, "steamapps", "common", fol);
                add(new GameCandidate { Store = "steam", Root = root, Platform = FolderCheck(root), SteamBuildId = build, SteamDlc1Depot = dlc1 });
            }
            // The key for GogId is tried directly, then every key under Games is scanned; the
            // direct hit appears again there, and add drops the repeat.
            string gog = env.Registry.GetString(@"HKLM", @"SOFTWARE\WOW6432Node\GOG.com\Games\1529799785", "path");
            if (gog != null) add(new GameCandidate { Store = "gog", Root = gog, Platform = FolderCheck(gog) });
            foreach (string g in env.Registry.SubKeys(@"HKLM", @"SOFTWARE\WOW6432Node\GOG.com\Games"))
            {
                string p = env.Registry.GetString(@"HKLM", @"SOFTWARE\WOW6432Node\GOG.com\Games\" + g, "path");
                if (p != null) add(new GameCandidate { Store = "gog", Root = p, Platform = FolderCheck(p) });
            }
            foreach (string root in EpicInstallLocations(env))
                add(new GameCandidate { Store = "epic", Root = root, Platform = FolderCheck(root) });
            foreach (string xr in XboxRoots(env))
            {
                string[] dirs;
                // A root that cannot be listed is skipped; each subfolder's Content folder becomes
                // a candidate.
                try { dirs = Directory.GetDirectories(xr); } catch (Exception) { continue; }
                foreach (string d in dirs)
                {
                    string root = Path.Combine(d, "Content");
                    add(new GameCandidate { Store = "xbox", Root = root, Platform = FolderCheck(root) });
                }
            }
            return found;
        }

        public static List<string> EpicInstallLocations(LocatorEnv env)
        {
            List<string> roots = new List<string>();
            // Each .item manifest is JSON with an InstallLocation; a file that fails to read or
            // parse is skipped on its own.
            string items = Path.Combine(env.ProgramData, "Epic", "EpicGamesLauncher", "Data", "Manifests");
            if (Directory.Exists(items))
            {
                foreach (string f in Directory.GetFiles(items, "*.item"))
                {
                    try
                    {
                        JObject o = Json.ParseObject(File.ReadAllText(f, Encoding.UTF8));
                        string loc = o.Str("InstallLocation");
                        if (!string.IsNullOrEmpty(loc)) roots.Add(loc);
                    }
                    catch (Exception) { }
                }
            }
            // The launcher's installed list adds more locations; repeats of the manifest entries
            // are left for Locate to remove.
            string dat = Path.Combine(env.ProgramData, "Epic", "UnrealEngineLauncher", "LauncherInstalled.dat");
            if (File.Exists(dat))
            {
                try
                {
                    JObject o = Json.ParseObject(File.ReadAllText(dat, Encoding.UTF8));
                    List<object> list = o.Arr("InstallationList");
                    if (list != null) foreach (object it in list)
                    {
                        string loc = (it as JObject)?.Str("InstallLocation");
                        if (!string.IsNullOrEmpty(loc)) roots.Add(loc);
                    }
                }
                catch (Exception) { }
            }
            return roots;
        }

        public static List<string> XboxRoots(LocatorEnv env)
        {
            List<string> roots = new List<string>();
            foreach (string drive in env.FixedDrives())
            {
                string gr = Path.Combine(drive, ".GamingRoot");
                if (File.Exists(gr))
                {
                    try
                    {
                        byte[] data = File.ReadAllBytes(gr);
                        // The file must be longer than 8 bytes and start with the bytes RGBX; the
                        // bytes after offset 8 are read as UTF-16, with the length masked down to
                        // an even count, and split on NUL characters. Example: a 23-byte file
                        // leaves 15 bytes, masked to 14, which gives 7 characters.
                        if (data.Length > 8 && data[0] == 'R' && data[1] == 'G' && data[2] == 'B' && data[3] == 'X')
                            foreach (string r in Encoding.Unicode.GetString(data, 8, (data.Length - 8) & ~1).Split(default(char)))
                                if (r.Length > 0 && Directory.Exists(Path.Combine(drive, r.TrimStart('\\')))) roots.Add(Path.Combine(drive, r.TrimStart('\\')));
                    }
                    catch (Exception) { }
                }
                // The drive's XboxGames folder is added when it exists and no listed root already
                // equals it, ignoring case and a trailing backslash on the listed root.
                string dflt = Path.Combine(drive, "XboxGames");
                if (Directory.Exists(dflt) && !roots.Exists(h => string.Equals(h.TrimEnd('\\'), dflt, StringComparison.OrdinalIgnoreCase)))
                    roots.Add(dflt);
            }
            return roots;
        }
    }
}
