using System;
using System.Collections.Generic;
using System.Globalization;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Install;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Import
{
    // What a zone-mod gives back when you bring it in: what it changes, grouped by goal
    // or field, how it sends the rest, and which installed mods and other packs overlap it.
    public sealed class SummaryGoal
    {
        public string GoalId;   // the game's own name for it, or null where only a field is known
        public string FieldId;  // the field, for those
        public int Count;       // measured changes that claim it
    }

    public sealed class SummaryMethod
    {
        public string Kind;      // ForeignLine.Kind
        public int Count;        // entries, not a guess at settings
        public readonly List<string> Where = new List<string>();   // distinct places they touch
    }

    public sealed class SummaryOverlap
    {
        public string ModName;   // an installed mod's name, or a foreign pack's
        public string ProjectId;
        public int Fields;       // the same values as this mod's, counted together
        public int Records;      // distinct records they touch
        public bool Foreign;     // a pack, not an installed mod
        public bool Differs;     // any left at a value different from this mod's
        public bool Whole;       // the pack holds one of this mod's groups whole
    }

    public sealed class ModSummaryResult
    {
        public int Changes;
        public int Records;             // distinct records those changes touch
        public bool OwnPak;
        public readonly List<SummaryGoal> Goals = new List<SummaryGoal>();
        public readonly List<SummaryMethod> Methods = new List<SummaryMethod>();
        public int Other;               // changes that named no goal and no field
        public int Same;                // already as in the game
        public int Unread;              // entries of lines that could not be read
        public int UnreadCompressed;    // of those Unread, the ones noted as compressed
        public readonly List<SummaryOverlap> Overlaps = new List<SummaryOverlap>();
        /// <summary>
        /// Foreign overlaps add leaf and record counts, a whole-file note and a different-values
        /// note. Installed mods show their shared count only.
        /// </summary>
        public string Describe()
        {
            var parts = new List<string> { "mod summary: " + Changes + " change(s) in " + Records + " record(s)" };
            foreach (var g in Goals) parts.Add((g.GoalId ?? g.FieldId) + " x" + g.Count);
            if (Other > 0) parts.Add("other x" + Other);
            foreach (var m in Methods) parts.Add("method " + m.Kind + " x" + m.Count);
            foreach (var o in Overlaps)
                parts.Add("overlaps " + o.ModName + " (" + o.Fields +
                    (o.Foreign
                        ? " leaf/leaves in " + o.Records + " record(s)" +
                          (o.Whole ? ", whole file" : "") +
                          (o.Differs ? ", different values" : "")
                        : "") + ")");
            if (ForeignNotCompared > 0)
                parts.Add("other mods not compared " + ForeignNotCompared);
            if (Unread > 0) parts.Add("unread " + Unread +
                (UnreadCompressed > 0 ? " (" + UnreadCompressed + " compressed)" : ""));
            return string.Join(", ", parts.ToArray());
        }

        /// <summary>
        /// One per goal or field group, plus one for "other" when any change named neither.
        /// </summary>
        public int Things { get { return Goals.Count + (Other > 0 ? 1 : 0); } }

        // Packs that could not be compared in full, plus those the caller could not read at all.
        public int ForeignNotCompared;
    }

    public static class ModSummary
    {
        // The goal a field belongs to. A field on more than one goal answers to a field-status
        // goal first, then to the one with the fewest fields. Null where nothing does.
        public static GoalDef GoalOf(string fieldId)
        {
            if (fieldId == null) return null;
            GoalDef pick = null;
            foreach (var g in Goals.All())
            {
                // Goals marked NotYet never answer, even when they list the field.
                if (!g.Fields.Contains(fieldId) || g.NotYet) continue;

                // A field-status goal displaces a pick of any other status. Within one status the
                // fewer fields win. On a tie, or between two other statuses, the earlier goal
                // stays.
                if (pick == null ||
                    (g.Status == "field" && pick.Status != "field") ||
                    (g.Status == pick.Status && g.Fields.Count < pick.Fields.Count)) pick = g;
            }
            return pick;
        }

        public static ModSummaryResult Of(ImportResult r, IEnumerable<JObject> installed)
        {
            return Of(r, installed, null);
        }

        public static ModSummaryResult Of(ImportResult r, IEnumerable<JObject> installed, IEnumerable<PakLeaves> foreign)
        {
            return Of(r, installed, foreign, 0);
        }

        // Enabled and disabled changes both count: the summary says what the mod does.
        public static ModSummaryResult Of(ImportResult r, IEnumerable<JObject> installed, IEnumerable<PakLeaves> foreign, int notRead)
        {
            // ForeignNotCompared starts at the caller's unread count. Packs found incomplete below
            // add to it.
            var result = new ModSummaryResult { OwnPak = r.OwnPak, Same = r.AsInGame.Count, ForeignNotCompared = notRead };
            var changes = new List<ReceivedChange>(r.Edits);
            // Disabled changes come after the enabled ones. Below, a disabled value overwrites an
            // enabled one at the same key.
            changes.AddRange(r.Disabled);
            var records = new HashSet<string>(StringComparer.Ordinal);
            var goalsByKey = new Dictionary<string, SummaryGoal>(StringComparer.Ordinal);
            var changedKeys = new HashSet<string>(StringComparer.Ordinal);
            foreach (var ch in changes)
            {
                result.Changes++;
                records.Add(ch.Group + "|" + ch.Root);
                // Same form as Key, so installed touches and pack leaves can be looked up against
                // it.
                changedKeys.Add(Key(ch.Group, ch.Root, ch.FinalPath ?? ch.Path));
                var fieldId = ch.FieldId;
                if (fieldId == null)
                {
                    var field = FieldMatch.Of(ch.Group, ch.FinalPath ?? ch.Path);
                    fieldId = field == null ? null : field.Id;
                }
                var goal = GoalOf(fieldId);
                // The prefixes keep a goal and a field with the same id in separate groups.
                var key = goal != null ? "goal:" + goal.Id : fieldId != null ? "field:" + fieldId : null;
                if (key == null)
                {
                    result.Other++;
                    continue;
                }
                SummaryGoal summary;
                if (!goalsByKey.TryGetValue(key, out summary))
                {
                    // Exactly one of GoalId and FieldId is set, and Describe prints whichever it
                    // is.
                    summary = new SummaryGoal { GoalId = goal == null ? null : goal.Id, FieldId = goal == null ? fieldId : null };
                    goalsByKey[key] = summary;
                    result.Goals.Add(summary);
                }
                summary.Count++;
            }
            result.Records = records.Count;
            var sorted = new List<SummaryGoal>(result.Goals);
            // Most changes first. List.Sort is unstable, so groups with equal counts have no fixed
            // order.
            sorted.Sort((a, b) => b.Count.CompareTo(a.Count));
            result.Goals.Clear();
            result.Goals.AddRange(sorted);

            var methods = new Dictionary<string, SummaryMethod>(StringComparer.Ordinal);
            foreach (var line in r.Foreign)
            {
                // Unreadable lines are counted apart and never listed as a method. A note starting
                // "compression" marks them as compressed.
                if (line.Kind == "unreadable")
                {
                    result.Unread += line.Count;
                    if (line.Note != null && line.Note.StartsWith("compression", StringComparison.Ordinal))
                        result.UnreadCompressed += line.Count;
                }
                else if (Array.IndexOf(MethodKinds, line.Kind) >= 0)
                {
                    SummaryMethod method;
                    if (!methods.TryGetValue(line.Kind, out method))
                    {
                        method = new SummaryMethod { Kind = line.Kind };
                        methods[line.Kind] = method;
                        result.Methods.Add(method);
                    }
                    // Count adds up entries. Where keeps each place once, in first-seen order.
                    method.Count += line.Count;
                    var where = WhereOf(line);
                    if (where != null && !method.Where.Contains(where)) method.Where.Add(where);
                }
            }
            // Only kinds in MethodKinds reach this list, so every IndexOf here is a real position.
            result.Methods.Sort((a, b) => Array.IndexOf(MethodKinds, a.Kind).CompareTo(Array.IndexOf(MethodKinds, b.Kind)));

            // Installed mods: their "touches" entries are group|path=value.
            foreach (var mod in installed ?? new List<JObject>())
            {
                var shared = 0;
                foreach (var item in mod.Arr("touches") ?? new List<object>())
                {
                    var touch = item as string;
                    var bar = touch == null ? -1 : touch.IndexOf('|');
                    // Split at the first '|' and the last '=': "g|r/a=1" gives the leaf "r/a".
                    var eq = touch == null ? -1 : touch.LastIndexOf('=');
                    // Skips non-strings, an empty group, and entries with no '=' after the bar.
                    if (bar <= 0 || eq <= bar) continue;
                    var leaf = touch.Substring(bar + 1, eq - bar - 1);
                    // A leaf must be root/path to line up with Key. A bare root is never counted.
                    if (leaf.IndexOf('/') > 0 &&
                        changedKeys.Contains(ModLeaves.GroupOf(touch.Substring(0, bar)) + "|" + leaf)) shared++;
                }
                // Records and Differs stay unset for installed mods.
                if (shared > 0)
                    result.Overlaps.Add(new SummaryOverlap { ModName = mod.Str("modName"), ProjectId = mod.Str("projectId"), Fields = shared });
            }

            // Other packs: their leaves are set against this mod's values.
            var values = new Dictionary<string, string>(StringComparer.Ordinal);
            // Case-insensitive so Match finds a pack's group in any case. A null group is kept as
            // "".
            var groups = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var ch in changes)
            {
                values[Key(ch.Group, ch.Root, ch.FinalPath ?? ch.Path)] = ch.Value;
                groups.Add(ch.Group ?? "");
            }
            foreach (var pak in foreign ?? new List<PakLeaves>())
            {
                if (pak == null) continue;
                // A readable pack with unread parts is still compared on what was read, but also
                // counted here.
                if (!pak.Readable || pak.Unread > 0) result.ForeignNotCompared++;
                if (!pak.Readable) continue;
                var fields = 0;
                var differs = false;
                var roots = new HashSet<string>(StringComparer.Ordinal);
                foreach (var leaf in pak.Leaves)
                {
                    var mine = Match(leaf.Key, groups);
                    string value;
                    if (mine == null || !values.TryGetValue(mine, out value)) continue;
                    fields++;
                    // One differing leaf is enough to mark the whole pack.
                    differs |= !SameValue(value, leaf.Value);
                    var slash = mine.IndexOf('/', mine.IndexOf('|'));
                    roots.Add(slash < 0 ? mine : mine.Substring(0, slash));
                }
                var whole = false;
                foreach (var wholeGroup in pak.WholeGroups) whole |= groups.Contains(wholeGroup);
                // A pack holding one of this mod's groups whole is listed even with no matched
                // leaf, and is always reported as differing.
                if (fields > 0 || whole)
                    result.Overlaps.Add(new SummaryOverlap
                    {
                        ModName = pak.Pak, Foreign = true, Fields = fields, Records = roots.Count,
                        Differs = differs || whole, Whole = whole
                    });
            }
            return result;
        }

        // Equal as numbers where both sides are numbers (0.95 is the same setting as
        // 0.950000), otherwise the same text regardless of case.
        public static bool SameValue(string a, string b)
        {
            double x, y;
            // Null reads as "", and whitespace at either end is ignored.
            var l = (a ?? "").Trim();
            var t = (b ?? "").Trim();
            if (double.TryParse(l, NumberStyles.Float, CultureInfo.InvariantCulture, out x) &&
                double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out y))
                return x == y;
            return string.Equals(l, t, StringComparison.OrdinalIgnoreCase);
        }

        // Which of this mod's groups a pack's row key belongs to, and the mod's own form of
        // the key. The whole group is tried first, then each parent in turn. Null where none
        // of this mod's groups could be one.
        public static string Match(string leafKey, HashSet<string> groups)
        {
            // Keys with no '|', or one at position 0, belong to no group. rest keeps the '|'.
            var at = leafKey.IndexOf('|');
            if (at <= 0) return null;
            var g = leafKey.Substring(0, at);
            var rest = leafKey.Substring(at);
            // With groups {"A/B"}, "a/b/c|r/x" fails on "a/b/c", then matches "a/b", giving
            // "A/B|r/x". The "/c" is dropped.
            while (true)
            {
                if (groups.Contains(g))
                {
                    // The same group in a different case is given the mod's own spelling.
                    foreach (var x in groups)
                        if (string.Equals(x, g, StringComparison.OrdinalIgnoreCase)) return x + rest;
                }
                var at2 = g.LastIndexOf('/');
                // Stops before a parent would become empty.
                if (at2 <= 0) return null;
                g = g.Substring(0, at2);
            }
        }

        static string Key(string group, string root, IList<string> path)
        {
            // Group "g", root "r", path [a, b] gives "g|r/a/b".
            return group + "|" + root + "/" + string.Join("/", new List<string>(path).ToArray());
        }

        public static string WhereOf(ForeignLine f)
        {
            // A row that names no field - a singleton, a whole file - is named by its file,
            // without the .cfg part.
            if (f.Kind == "whole-bin" || f.Kind == "singleton-file" ||
                f.Kind == "singleton-folder" || f.Kind == "singleton-patch" || f.Kind == "group-not-indexed")
            {
                // Both separators count, so "data\items\Guns.cfg" gives "Guns". An empty or null
                // file gives null.
                var at = (f.File ?? "").Replace('\\', '/');
                var cut = at.LastIndexOf('/');
                var name = cut < 0 ? at : at.Substring(cut + 1);
                var dot = name.IndexOf(".cfg", StringComparison.OrdinalIgnoreCase);
                return dot > 0 ? name.Substring(0, dot) : (name.Length > 0 ? name : null);
            }
            // Otherwise the record.
            return f.Root;
        }

        // The kinds the method summary counts, in the order it prints them.
        public static readonly string[] MethodKinds = new[] {
            "whole-bin", "singleton-file", "singleton-folder", "singleton-patch",  "replace-record", "replace-struct",
            "new-record", "partial-record", "removenode", "append", "add-element", "add-field", "reference",
            "text-value", "asset", "index-root", "duplicate-root", "group-not-indexed", "pack-absent",
        };
    }
}
