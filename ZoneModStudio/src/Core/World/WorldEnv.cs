/*
 * Collects, for every pak in a mods directory, the cfg entries that fall in a fixed list of
 * watched world groups. Each entry is parsed into PatchNode roots unless it is a whole-file .bin
 * ship. Gather sorts the paks by name and calls AddPak on each, which fills the shared Files list
 * and records unreadable paks or entries in Unread and UnreadGuide. The query methods then filter
 * Files by top group to give faction rows, paks touching the Default relations, paks replacing a
 * root and destructible prop IDs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ZoneModStudio.Core.Archive;
using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Install;

namespace ZoneModStudio.Core.World
{
    /// <summary>One shipped pak's cfg for a watched world file. <c>Roots</c> holds the parsed
    /// nodes; a whole-file ship is not parsed.</summary>
    public sealed class PatchFile
    {
        public string Pak;
        public string Path;
        public string Pack;
        public string Group;
        /// <summary>
        /// True only for a .bin entry that EntryGroup flags as binary; such a file is never parsed,
        /// so its Roots stays empty.
        /// </summary>
        public bool Whole;
        public List<PatchNode> Roots = new List<PatchNode>();
        /// <summary>
        /// Lower-cased path, or empty when Path is null, for ordering that ignores case.
        /// </summary>
        public string SortKey { get { return (Path ?? "").ToLowerInvariant(); } }
    }

    /// <summary>The watched world files of every pak in a mods directory, gathered once per
    /// scan.</summary>
    public sealed class WorldEnv
    {
        public readonly List<PatchFile> Files = new List<PatchFile>();
        /// <summary>
        /// Holds "pak" for a pak that failed to open or read, or "pak:gamePath" for one entry that
        /// failed to decode or parse.
        /// </summary>
        public readonly List<string> Unread = new List<string>();
        /// <summary>
        /// Pak file names only, each listed once.
        /// </summary>
        public readonly List<string> UnreadGuide = new List<string>();

        /// <summary>The world file groups the doctor and the guide reads look at.</summary>
        public static readonly string[] Watched = new string[]
        {
            "FastTravelPrototypes", "FastTravelLocationPrototypes", "DialogPrototypes",
            "RelationPrototypes", "NPCPrototypes", "WeaponData/WeaponGeneralSetupPrototypes",
            "ItemPrototypes", "UpgradePrototypes", "DestructibleObjectPrototypes"
        };
        /// <summary>The groups a guide reads; a pak whose cfg in one of them can't be read is
        /// listed in <c>UnreadGuide</c>.</summary>
        public static readonly string[] GuideGroups = new string[] { "FastTravelPrototypes", "DialogPrototypes" };

        public static WorldEnv Empty() { return new WorldEnv(); }

        public static bool IsWatched(string group)
        {
            // Matches a watched group exactly or as a prefix followed by "/", ignoring case. For
            // example "NPCPrototypes/Extra" is watched but "NPCPrototypesX" is not, and a null
            // group gives false.
            foreach (string w in Watched)
                if (string.Equals(group, w, StringComparison.OrdinalIgnoreCase)
                    || (group ?? "").StartsWith(w + "/", StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>The watched group a group belongs to, or the group itself.</summary>
        public static string TopGroup(string group)
        {
            // Uses the same matching as IsWatched but returns the watched name in its listed
            // casing, so "itemprototypes/foo" gives "ItemPrototypes".
            foreach (string w in Watched)
                if (string.Equals(group, w, StringComparison.OrdinalIgnoreCase)
                    || (group ?? "").StartsWith(w + "/", StringComparison.OrdinalIgnoreCase)) return w;
            return group;
        }

        /// <summary>Adds one pak's watched cfgs; an unreadable pak or entry is recorded in
        /// <c>Unread</c>.</summary>
        public void AddPak(string pakPath, DecoderSet decoders)
        {
            // The file name with its extension, not the mod stem; this is the value stored in Pak,
            // Unread and UnreadGuide.
            string stem = Path.GetFileName(pakPath);
            try
            {
                using (PakFile pak = PakFile.Open(pakPath))
                {
                    foreach (PakEntry e in pak.Entries)
                    {
                        string rest; bool bin;
                        // A null group means the entry is outside every group. rest becomes Pack,
                        // and bin marks a binary entry.
                        string group = ModLeaves.EntryGroup(e.GamePath, out rest, out bin);
                        if (group == null || !IsWatched(group)) continue;
                        PatchFile f = new PatchFile
                        {
                            Pak = stem, Path = e.GamePath, Pack = rest,
                            Group = TopGroup(group),
                            Whole = bin && e.GamePath.EndsWith(".bin", StringComparison.OrdinalIgnoreCase)
                        };
                        if (!f.Whole)
                        {
                            // A failure here skips only this entry, and the pak's other entries
                            // are still read.
                            try { f.Roots = PatchText.Parse(ModLeaves.Decode(pak.Read(e, decoders, true))); }
                            catch (Exception)
                            {
                                Unread.Add(stem + ":" + e.GamePath);
                                // The check uses the top group, so a failing entry in a subfolder
                                // of a guide group also marks the pak.
                                if (Array.IndexOf(GuideGroups, f.Group) >= 0 && !UnreadGuide.Contains(stem))
                                    UnreadGuide.Add(stem);
                                continue;
                            }
                        }
                        Files.Add(f);
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is ZmsException || e is UnauthorizedAccessException
                || e is InvalidDataException)
            {
                // Only failures to open or enumerate the pak reach here. Entries already added to
                // Files before the failure stay, and exception types not listed propagate.
                Unread.Add(stem);
                // The pak's guide groups could not be checked, so it is marked for the guide even
                // when it may hold no guide file.
                if (!UnreadGuide.Contains(stem)) UnreadGuide.Add(stem);
            }
        }

        /// <summary>Adds one patch file from already decoded text.</summary>
        public void AddText(string pak, string gamePath, string text)
        {
            string rest; bool bin;
            string group = ModLeaves.EntryGroup(gamePath, out rest, out bin);
            // Unlike AddPak, there is no IsWatched check and no whole-file case, and a parse
            // failure propagates to the caller.
            if (group == null) return;
            Files.Add(new PatchFile
            {
                Pak = pak, Path = gamePath, Pack = rest, Group = TopGroup(group),
                Roots = PatchText.Parse(text)
            });
        }

        public static WorldEnv Gather(string modsDir, IEnumerable<string> skipPaks, DecoderSet decoders)
        {
            WorldEnv env = new WorldEnv();
            // Skipped paks are matched by file name with extension, ignoring case.
            HashSet<string> skip = new HashSet<string>(skipPaks ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
            if (modsDir == null || !Directory.Exists(modsDir)) return env;
            // Lists only *.pak files at the top of the directory, not in subfolders.
            List<string> paks = new List<string>(Directory.GetFiles(modsDir, "*.pak"));
            // The sorted order becomes the order of Files, which decides which pak counts as
            // "first" in the doctor's duplicate checks.
            paks.Sort(StringComparer.OrdinalIgnoreCase);
            foreach (string p in paks)
                if (!skip.Contains(Path.GetFileName(p))) env.AddPak(p, decoders);
            return env;
        }

        public List<PatchFile> Of(string group)
        {
            // Builds a new list on each call, in Files order.
            List<PatchFile> l = new List<PatchFile>();
            foreach (PatchFile f in Files)
                if (string.Equals(f.Group, group, StringComparison.OrdinalIgnoreCase)) l.Add(f);
            return l;
        }

        /// <summary>Every shipped faction row, as (name, pak).</summary>
        public List<string[]> FactionRows()
        {
            // One row per child of each root's Factions node. Duplicate names are kept, both
            // within one pak and across paks.
            List<string[]> l = new List<string[]>();
            foreach (PatchFile f in Of("RelationPrototypes"))
                foreach (PatchNode rel in f.Roots)
                {
                    PatchNode a = N.Child(rel, "Factions");
                    foreach (PatchNode it in a != null && a.Kids != null ? a.Kids : new List<PatchNode>())
                        l.Add(new string[] { it.Name, f.Pak });
                }
            return l;
        }

        /// <summary>Paks that touch the Default relations: a root keyed or named Default or
        /// DefaultDLC, or a whole-file ship.</summary>
        public List<string> FormA()
        {
            List<string> l = new List<string>();
            foreach (PatchFile f in Of("RelationPrototypes"))
            {
                // Each pak appears once, in Files order, even when several of its roots match.
                foreach (PatchNode r in f.Roots)
                    if (string.Equals(ModLeaves.RefKeyOf(r.Braces), "Default", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(r.Name, "Default", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(r.Name, "DefaultDLC", StringComparison.OrdinalIgnoreCase))
                    { if (!l.Contains(f.Pak)) l.Add(f.Pak); }
                // A whole-file ship has no parsed roots, so it is counted without looking inside.
                if (f.Whole && !l.Contains(f.Pak)) l.Add(f.Pak);
            }
            return l;
        }

        /// <summary>Paks shipping root <paramref name="rootKey"/> in <paramref name="group"/>: a
        /// whole ship always, otherwise a non-bpatch root of that name.</summary>
        public List<string> Replacing(string group, string rootKey)
        {
            List<string> l = new List<string>();
            foreach (PatchFile f in Of(group))
            {
                // A whole-file pak counts for any root key because its contents are unknown.
                if (f.Whole) { if (!l.Contains(f.Pak)) l.Add(f.Pak); continue; }
                foreach (PatchNode r in f.Roots)
                    if (!r.Bpatch && string.Equals(r.Name, rootKey, StringComparison.OrdinalIgnoreCase)
                        && !l.Contains(f.Pak)) l.Add(f.Pak);
            }
            return l;
        }

        public HashSet<int> PropIds()
        {
            // IDs are parsed as invariant integers, and a missing or non-numeric ID is skipped.
            // Duplicate IDs across paks collapse into one entry.
            HashSet<int> s = new HashSet<int>();
            foreach (PatchFile f in Of("DestructibleObjectPrototypes"))
                foreach (PatchNode r in f.Roots)
                {
                    int i;
                    if (int.TryParse(N.Leaf(r, "ID") ?? "", System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out i)) s.Add(i);
                }
            return s;
        }
    }
}
