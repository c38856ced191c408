namespace ZoneModStudio.Core.Install;

using System;
using System.Collections.Generic;
using System.IO;

using ZoneModStudio.Core.Archive;
using ZoneModStudio.Core.Assets;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Import3d;
using ZoneModStudio.Core.Rights;
using ZoneModStudio.Core.Safety;
using ZoneModStudio.Core.Text;
using ZoneModStudio.Core.Zen;

// The model Doctor: mechanical checks over the game (stale build, missing
// companion, a collision between two installs), and over each project
// (shared meshes whose source files or rights answer are missing). A finding
// holds a key and arguments resolved in the UI; Core stays locale-free.
public static class ModelDoctor
{
    /// <summary>
    /// Each kind also names its fix key, as "doctor.&lt;kind&gt;.fix".
    /// </summary>
    public const string Stale = "assetstale";

    public const string Trio = "assettrio";
    public const string Clash = "assetclash";
    public const string Override = "templateoverride";
    public const string Source = "assetsource";
    public const string NoRights = "assetrights";

    /// <summary>
    /// A null file leaves Files empty. Args keep the order given, which the UI uses to fill its
    /// text.
    /// </summary>
    private static DoctorFinding Find(string kind, string tone, string folder, string file, string fixKey, params string[] args)
    {
        DoctorFinding f = new DoctorFinding { Kind = kind, Tone = tone, Folder = folder, FixKey = fixKey };
        if (file != null)
        {
            f.Files.Add(file);
        }
        f.Args.AddRange((IEnumerable<string>)args);
        return f;
    }

    /// <summary>
    /// displayName wins when it is not empty; otherwise modName is used.
    /// </summary>
    public static string Shown(JObject mod)
    {
        string t = mod.Str("displayName");
        return !string.IsNullOrEmpty(t) ? t : mod.Str("modName");
    }

    // utoc files under dir, recursively, re-parse points never followed.
    private static void Utocs(string dir, List<string> into, int depth)
    {
        // The limit is checked only on entry, so a single directory can push the list past 4096
        // before recursion stops.
        if (depth > 8 || into.Count > 4096)
        {
            return;
        }

        // An IO or access error drops the rest of that directory. Files already added stay in the
        // list.
        try
        {
            foreach (string f in Directory.GetFiles(dir, "*.utoc"))
            {
                into.Add(f);
            }
            foreach (string sub in Directory.GetDirectories(dir))
            {
                // Junctions and symlinked folders are skipped, so a link loop cannot recurse.
                if ((File.GetAttributes(sub) & FileAttributes.ReparsePoint) == 0)
                {
                    Utocs(sub, into, depth + 1);
                }
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    public static List<DoctorFinding> Scan(string gameRoot, JObject gameRegistry, string exeSha256, IList<Project> projects, Func<DecoderSet> decoders)
    {
        List<DoctorFinding> findings = new List<DoctorFinding>();
        string mods = GameWriteGate.ModsDir(gameRoot);

        List<JObject> installed = new List<JObject>();
        // A null registry or a missing "mods" array gives an empty scan.
        foreach (object o in gameRegistry == null ? new List<object>() : gameRegistry.Arr("mods") ?? new List<object>())
        {
            // Only entries with an assets record that are not binned count as installed.
            if (o is JObject mod && mod.Obj("assets") != null && mod.Str("state") != "binned")
            {
                installed.Add(mod);
            }
        }
        // With nothing installed, no container is opened at all.
        if (installed.Count == 0)
        {
            return findings;
        }

        // A title is the author's: the project is the name when it is open.
        Dictionary<JObject, string> titles = new Dictionary<JObject, string>();
        foreach (JObject m in installed)
        {
            string shown = Shown(m);
            foreach (Project p in projects ?? new List<Project>())
            {
                // If several projects share the id, the last match gives the title.
                if (p.Id != null && p.Id == m.Str("projectId"))
                {
                    shown = MainVmTitle(p);
                }
            }
            titles[m] = shown;
        }
        // This falls back to the registry name for any mod missing from titles.
        Func<JObject, string> shown2 = (JObject m) => titles.ContainsKey(m) ? titles[m] : Shown(m);

        // assetstale, assettrio: the installed files against what was written.
        foreach (JObject m in installed)
        {
            JObject a = m.Obj("assets");
            // Installed files are named after the mod with an "_P" suffix, e.g. "MyMod_P.pak".
            string modName = m.Str("modName") + "_P";

            if (!string.Equals(a.Str("exeSha256"), exeSha256, StringComparison.OrdinalIgnoreCase))
            {
                findings.Add(Find(Stale, "caution", mods, modName + ".pak", "doctor.assetstale.fix", new[] { shown2(m) }));
            }

            JObject comp = m.Obj("companions");
            foreach (string ext in Installer.TrioExts)
            {
                // The extensions come from Installer.TrioExts; only those recorded for this build
                // are checked.
                JObject entry = comp == null ? null : comp.Obj(ext);
                if (entry == null)
                {
                    continue; // this build never carried that companion
                }
                string file = Path.Combine(mods, modName + ext);
                bool ok;
                try
                {
                    // Size is checked before hashing, so a file whose length already differs is
                    // never hashed. The && stops at the first failing test.
                    ok = File.Exists(file) && new FileInfo(file).Length == entry.Long("bytes", 0) && Hex.Sha256File(file) == entry.Str("sha256");
                }
                catch (IOException)
                {
                    ok = false;
                }
                if (!ok)
                {
                    findings.Add(Find(Trio, "caution", mods, modName + ext, "doctor.assettrio.fix", new[] { shown2(m), modName + ext }));
                }
            }
        }

        // assetclash, templateoverride: every utoc of the game against ours.
        Dictionary<string, JObject> own = new Dictionary<string, JObject>(StringComparer.OrdinalIgnoreCase);
        foreach (JObject m in installed)
        {
            // Full paths, compared without case, so these keys match the Path.GetFullPath values
            // recorded while scanning.
            own[Path.GetFullPath(Path.Combine(mods, m.Str("modName") + "_P.utoc"))] = m;
        }

        List<KeyValuePair<string, ulong>> containerIds = new List<KeyValuePair<string, ulong>>();
        Dictionary<ulong, List<string>> packageOwner = new Dictionary<ulong, List<string>>();
        // Base containers come first, then the mods folder's utocs sorted ordinally, so scan order
        // and findings order stay the same from run to run.
        List<string> files = new List<string>(TemplateLocator.BaseContainers(gameRoot));
        if (Directory.Exists(mods))
        {
            List<string> extra = new List<string>();
            Utocs(mods, extra, 0);
            extra.Sort(StringComparer.Ordinal);
            files.AddRange(extra);
        }

        // The decoder set is created once for all containers and disposed after the scan.
        using (DecoderSet decoder = decoders == null ? new DecoderSet() : decoders())
        {
            foreach (string path in files)
            {
                try
                {
                    using (IoStoreReader r = IoStoreReader.Open(path, decoder))
                    {
                        // The id is recorded before the header is checked, so a container without
                        // a header still counts for same-id clashes.
                        containerIds.Add(new KeyValuePair<string, ulong>(Path.GetFullPath(path), r.ContainerId));
                        ContainerHeader head = r.StoreHeader;
                        if (head == null)
                        {
                            continue;
                        }
                        foreach (ulong id in head.PackageIds)
                        {
                            List<string> owner;
                            if (!packageOwner.TryGetValue(id, out owner))
                            {
                                owner = new List<string>();
                                packageOwner[id] = owner;
                            }
                            owner.Add(Path.GetFullPath(path));
                        }
                    }
                }
                catch (Exception e) when (e is not StackOverflowException)
                {
                    // An unreadable container is logged and left out of both the id list and the
                    // package owners.
                    Diag.Log.Info("doctor: skipped container " + Path.GetFileName(path) + ": " + e.GetType().Name);
                }
            }
        }

        // The other container is named by the install that owns it; one that
        // is not ours keeps its file name.
        Func<string, string> labelOf = (string path) =>
        {
            JObject name;
            return own.TryGetValue(path, out name) ? shown2(name) : Path.GetFileNameWithoutExtension(path);
        };
        HashSet<string> reported = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The key is the same whichever side comes first: pair("b", "A") and pair("A", "b") both
        // give "A|b". Through reported, each pair of containers is reported once across the id
        // check and the package check.
        Func<string, string, string> pair = (string x, string y) => string.Compare(x, y, StringComparison.OrdinalIgnoreCase) < 0 ? x + "|" + y : y + "|" + x;

        foreach (KeyValuePair<string, JObject> kv in own)
        {
            ulong containerId = 0;
            bool foundContainer = false;
            // If the same path occurs more than once, the last one wins. If our utoc was never
            // scanned (missing, or it failed to open), foundContainer stays false and this mod
            // gets no clash or override checks.
            foreach (KeyValuePair<string, ulong> n in containerIds)
            {
                if (string.Equals(n.Key, kv.Key, StringComparison.OrdinalIgnoreCase))
                {
                    containerId = n.Value;
                    foundContainer = true;
                }
            }

            if (foundContainer)
            {
                // Another container with the same id, or one that carries a
                // package of ours.
                foreach (KeyValuePair<string, ulong> n in containerIds)
                {
                    if (!string.Equals(n.Key, kv.Key, StringComparison.OrdinalIgnoreCase) && n.Value == containerId && reported.Add(pair(kv.Key, n.Key)))
                    {
                        findings.Add(Find(Clash, "bad", mods, Path.GetFileName(kv.Key), "doctor.assetclash.fix", new[] { shown2(kv.Value), labelOf(n.Key), Path.GetFileName(n.Key) }));
                    }
                }
                foreach (KeyValuePair<ulong, List<string>> owned in packageOwner)
                {
                    // Only packages that our own container carries are considered.
                    if (!owned.Value.Exists(delegate(string x) { return string.Equals(x, kv.Key, StringComparison.OrdinalIgnoreCase); }))
                    {
                        continue;
                    }
                    foreach (string path in owned.Value)
                    {
                        if (!string.Equals(path, kv.Key, StringComparison.OrdinalIgnoreCase) && reported.Add(pair(kv.Key, path)))
                        {
                            // The package id is shown as 16 hex digits, e.g. 0x1F becomes
                            // "000000000000001F".
                            findings.Add(Find(Clash, "bad", mods, Path.GetFileName(kv.Key), "doctor.assetclash.fix", new[] { shown2(kv.Value), labelOf(path), owned.Key.ToString("X16") }));
                        }
                    }
                }

                // Another mod in the mods folder that carries a template
                // package one of our assets leans on.
                foreach (object t in kv.Value.Obj("assets").Arr("templates") ?? new List<object>())
                {
                    string pak = Installer.TemplatePackage(t);
                    List<string> owner;
                    if (pak == null || !packageOwner.TryGetValue(ZenHash.PackageId(pak), out owner))
                    {
                        continue;
                    }
                    foreach (string path in owner)
                    {
                        // This only flags other installs under the mods folder. Base containers
                        // and our own utocs are left out. The "tpl|" prefix keeps these keys apart
                        // from the pair keys used for clashes.
                        if (!own.ContainsKey(path) && path.StartsWith(Path.GetFullPath(mods), StringComparison.OrdinalIgnoreCase)
                            && reported.Add("tpl|" + kv.Key + "|" + path))
                        {
                            findings.Add(Find(Override, "caution", Path.GetDirectoryName(path), Path.GetFileName(path), "doctor.templateoverride.fix", new[] { Path.GetFileNameWithoutExtension(path), shown2(kv.Value) }));
                        }
                    }
                }
            }
        }

        // assetrights: on project names, not game file names.
        if (projects != null)
        {
            foreach (JObject m in installed)
            {
                Project proj = null;
                foreach (Project p in projects)
                {
                    if (p.Id == m.Str("projectId"))
                    {
                        proj = p;
                    }
                }
                if (proj == null)
                {
                    continue;
                }
                // Of the project checks, only missing rights answers are reported here; source
                // file problems are dropped.
                foreach (DoctorFinding f in ProjectFindings(proj, MainVmTitle(proj)))
                {
                    if (f.Kind == NoRights)
                    {
                        findings.Add(f);
                    }
                }
            }
        }
        return findings;
    }

    private static string MainVmTitle(Project p)
    {
        JObject title = p.Data.Obj("title");
        // Fallback order is the current UI language, then "en", then "uk", then ModName when the
        // title comes out empty.
        string t = title == null ? null : title.Str(Strings.Lang) ?? title.Str("en") ?? title.Str("uk");
        return !string.IsNullOrEmpty(t) ? t : p.ModName;
    }

    // The same checks for one project, so a dialog at pack time and the
    // Doctor say the same thing.
    public static List<DoctorFinding> ProjectFindings(Project p, string title)
    {
        List<DoctorFinding> findings = new List<DoctorFinding>();
        Dictionary<string, List<string>> used;
        foreach (JObject asset in RightsGate.SharedAssets(p, out used))
        {
            foreach (string problem in AssetFiles.Problems(p, asset))
            {
                // There is one finding for each problem file, named by its file name only.
                findings.Add(Find(Source, "info", p.ProjectDir, Path.GetFileName(problem), "doctor.assetsource.fix", new[] { title, Path.GetFileName(problem) }));
            }
            // This is flagged only when the asset has neither an answer nor a received grant.
            if (!RightsRecord.Answered(RightsRecord.Of(asset)) && !RightsRecord.Received(RightsRecord.Of(asset)))
            {
                findings.Add(Find(NoRights, "info", p.ProjectDir, RightsGate.FileOf(asset), "doctor.assetrights.fix", new[] { title }));
            }
        }
        return findings;
    }
}

// What a base asset container holds, read down to property names, for the
// finer-grained dependency check. Kept apart from ContainerIndex, whose
// sidecar must not change shape for this.
public sealed class PakLeaves
{
    /// <summary>
    /// Leaf keys here compare with case; the detailed class ignores case.
    /// </summary>
    public readonly Dictionary<string, string> Leaves = new Dictionary<string, string>(StringComparer.Ordinal);
    public readonly HashSet<string> WholeGroups = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    public string Pak;
    public bool Readable = true;
    public bool WholeFile;

    public int Unread;
    public int Files;
}

// Per entry, tied to a record: which property area each leaf belongs to,
// and in which groups the container holds whole files, raw references and
// items it keeps only as names. Removal can take one area and leave
// another, so deleting a record is safe exactly when nothing point at it
// survives; a record that could not be read holds its leaves back (Unread).
public sealed class PakLeavesDetailed
{
    public string Pak;
    public string Path;
    public int Unread;
    public int Files;
    public DateTime? WrittenUtc;

    /// <summary>
    /// The key gets an entry even when gamePath is null, and a path already listed is not added
    /// again.
    /// </summary>
    public void AddFile(string key, string gamePath)
    {
        List<string> list;
        if (!FilesOf.TryGetValue(key, out list))
        {
            list = new List<string>();
            FilesOf[key] = list;
        }
        if (gamePath != null && !list.Contains(gamePath))
        {
            list.Add(gamePath);
        }
    }

    public List<string> FilesFor(string key)
    {
        List<string> list;
        // An unknown key gets a new empty list that is not stored, so adding to it changes
        // nothing.
        return FilesOf.TryGetValue(key, out list) ? list : new List<string>();
    }

    public bool Readable = true;
    public readonly Dictionary<string, string> Leaves = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    public readonly HashSet<string> Blocks = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    public readonly HashSet<string> Roots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    public readonly HashSet<string> Removed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    public readonly Dictionary<string, string> RefKeys = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    public readonly HashSet<string> WholeGroups = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    public readonly HashSet<string> UnreadGroups = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    public readonly HashSet<string> Groups = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    public readonly Dictionary<string, List<string>> FilesOf = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

    // "package|group": something inside the area of a tied object lives
    // here, the letter case of a path not counting. The group is a path, so
    // a tie on a parent holds for what sits under it.
    public bool Touches(string pack, string recordGroup)
    {
        foreach (string g in Groups)
        {
            // Entries are split at the first "|"; an entry with no bar, or one starting with it,
            // is skipped.
            int bar = g.IndexOf('|');
            if (bar > 0 && string.Equals(g.Substring(0, bar), pack, StringComparison.OrdinalIgnoreCase) && InScope(g.Substring(bar + 1), recordGroup))
            {
                return true;
            }
        }
        return false;
    }

    public bool UnreadIn(string pack, string recordGroup)
    {
        foreach (string g in UnreadGroups)
        {
            int bar = g.IndexOf('|');
            if (bar > 0 && string.Equals(g.Substring(0, bar), pack, StringComparison.OrdinalIgnoreCase) && InScope(g.Substring(bar + 1), recordGroup))
            {
                return true;
            }
        }
        return false;
    }

    // The group an entity sits under and the group an object was tied at
    // are one tree only on exact equality or when the entity group lies
    // under the object's; a sibling tree that shares a prefix is not.
    public static bool InScope(string entryGroup, string recordGroup)
    {
        // Null on either side is never in scope. With record group "Props/Crate", the entry groups
        // "props/crate" and "Props/Crate/Lid" match, but "Props/Crates" does not; the "/" is what
        // keeps a sibling out.
        if (entryGroup == null || recordGroup == null)
        {
            return false;
        }
        return string.Equals(entryGroup, recordGroup, StringComparison.OrdinalIgnoreCase)
            || entryGroup.StartsWith(recordGroup + "/", StringComparison.OrdinalIgnoreCase);
    }

    public bool WholeIn(string pack, string recordGroup)
    {
        // This needs an exact match on group; unlike Touches, it does not extend to subgroups.
        return WholeGroups.Contains(pack + "|" + recordGroup);
    }
}
