using System;
using System.Collections.Generic;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Install;
using ZoneModStudio.Core.Model;

namespace ZoneModStudio.Core.Present
{
    // What removing an entry costs, one effect per catalogued field.
    public sealed class RemoveEffect
    {
        public string FieldId;          // null when the entry is one the catalog does not know
        public string Label;            // the field's display word
        public string Text;             // null when the catalog has no removal text for the field
        public string Basis;            // the catalog's basis, or "unknown"
        public int Count;               // entries this line covers
        public bool Known { get { return Text != null; } }
        public readonly List<string> Roots = new List<string>();   // group|root, for the jump
    }

    // An effect as the entry-removal dialog draws it: effects with the same text
    // share one line.
    public sealed class RemoveLine
    {
        public bool Known;              // false: the "field not catalogued" bucket
        public string Text;             // null for the bucket
        public string Basis;
        public int Count;
        public int Other;               // entries the catalog does not know, in the bucket
        public readonly List<string> Labels = new List<string>();   // distinct field names, for the preview
        public readonly List<int> LabelCounts = new List<int>();    // edits behind each label, same order
        public readonly List<string> Roots = new List<string>();
    }

    public static class Removal
    {
        // The catalog entry for the edit's fieldId, else the one its path names.
        public static FieldDef FieldOf(EditEntry e)
        {
            // The raw fieldId wins. If it is absent or the catalog does not know it, the path
            // decides.
            string id = e.Raw == null ? null : e.Raw.Str("fieldId");
            FieldDef d = id == null ? null : FieldCatalog.Get(id, e.Group);
            return d ?? FieldCatalog.ByPath(e.Group, e.Path);
        }

        // The effect lines for a set of entries, in the order the fields name them,
        // an unrecognised field last, counted as one line.
        public static List<RemoveEffect> For(IEnumerable<EditEntry> edits, string lang)
        {
            var defs = new List<FieldDef>();
            var roots = new List<string>();
            int other = 0;
            foreach (EditEntry e in edits ?? new List<EditEntry>())
            {
                FieldDef d = FieldOf(e);
                // An unknown entry adds no root, so roots stays index-aligned with defs.
                if (d == null) { other++; continue; }
                defs.Add(d);
                roots.Add(e.Group + "|" + e.Root);
            }
            return Group(defs, roots, other, lang);
        }

        public static List<RemoveLine> Lines(List<RemoveEffect> effects)
        {
            var lines = new List<RemoveLine>();
            var byText = new Dictionary<string, RemoveLine>(StringComparer.Ordinal);
            RemoveLine rest = null;
            foreach (RemoveEffect x in effects ?? new List<RemoveEffect>())
            {
                if (x.Known)
                {
                    RemoveLine l;
                    // Known means Text is not null, so it is always a usable key.
                    if (!byText.TryGetValue(x.Text, out l))
                    {
                        l = new RemoveLine { Known = true, Text = x.Text, Basis = x.Basis };
                        byText[x.Text] = l;
                        lines.Add(l);
                    }
                    // One "community" effect makes the merged line "community". Otherwise the
                    // first effect's basis stays.
                    if (x.Basis == "community") l.Basis = "community";
                    Join(l, x);
                    continue;
                }
                if (rest == null) rest = new RemoveLine { Known = false, Basis = "unknown" };
                // An entry the catalog does not know only counts; a catalogued field
                // with no removal text keeps its name in the bucket.
                if (x.FieldId == null) { rest.Other += x.Count; rest.Count += x.Count; }
                else Join(rest, x);
            }
            // The bucket is built on demand and always comes after every known line.
            if (rest != null) lines.Add(rest);
            return lines;
        }

        // Adds an effect to a line: its label once, with the counts summed, and its roots.
        private static void Join(RemoveLine l, RemoveEffect x)
        {
            // Labels and LabelCounts are parallel lists matched by exact label text; they must
            // grow together.
            int i = l.Labels.IndexOf(x.Label);
            if (i < 0) { l.Labels.Add(x.Label); l.LabelCounts.Add(x.Count); }
            else l.LabelCounts[i] += x.Count;
            l.Count += x.Count;
            // Roots are kept distinct, in first-seen order.
            foreach (string root in x.Roots) if (!l.Roots.Contains(root)) l.Roots.Add(root);
        }

        // Effects for owner-touch keys ("fileId|path=value"). The field is recovered
        // from the path, under the file's group and then each parent group.
        public static List<RemoveEffect> ForTouches(IEnumerable<object> touches, string lang)
        {
            var defs = new List<FieldDef>();
            var roots = new List<string>();
            int other = 0;
            foreach (object t in touches ?? new System.Collections.Generic.List<object>())
            {
                string k = t as string;
                // Non-string touches are dropped without counting. The path runs from after the
                // first '|' to the last '='.
                int bar = k == null ? -1 : k.IndexOf('|');
                int eq = k == null ? -1 : k.LastIndexOf('=');
                if (bar <= 0 || eq <= bar) continue;
                string path = k.Substring(bar + 1, eq - bar - 1);
                int sep = path.IndexOf('/');
                // A path without a root segment before its first '/' counts as uncatalogued.
                if (sep <= 0) { other++; continue; }
                var segs = new List<string>(path.Substring(sep + 1).Split('/'));
                FieldDef d = null;
                string lastGroup = Install.ModLeaves.GroupOf(k.Substring(0, bar));
                // The group is walked from most to least specific: "a/b/c" tries "a/b/c", then
                // "a/b", then "a".
                for (string g = lastGroup; d == null && !string.IsNullOrEmpty(g); g = g.LastIndexOf('/') < 0 ? null : g.Substring(0, g.LastIndexOf('/')))
                    d = FieldCatalog.ByPath(g, segs);
                if (d == null) { other++; continue; }
                defs.Add(d);
                // The root is filed under the file's own group even when a parent group matched
                // the field.
                roots.Add(lastGroup + "|" + path.Substring(0, sep));
            }
            return Group(defs, roots, other, lang);
        }

        private static List<RemoveEffect> Group(List<FieldDef> defs, List<string> roots, int other, string lang)
        {
            var lines = new List<RemoveEffect>();
            var byFieldGroup = new Dictionary<string, RemoveEffect>(StringComparer.Ordinal);
            for (int i = 0; i < defs.Count; i++)
            {
                FieldDef d = defs[i];
                // A variant field gets one line per group ("id@group"). Other fields merge across
                // groups.
                string lk = d.Id + (d.IsVariant ? "@" + d.Group : "");
                RemoveEffect l;
                if (!byFieldGroup.TryGetValue(lk, out l))
                {
                    l = new RemoveEffect { FieldId = d.Id, Label = d.Label(lang), Text = d.OnRemove(lang), Basis = d.OnRemoveKnown ? d.OnRemoveBasis : "unknown" };
                    byFieldGroup[lk] = l;
                    lines.Add(l);
                }
                l.Count++;
                if (i < roots.Count && !l.Roots.Contains(roots[i])) l.Roots.Add(roots[i]);
            }
            // Known lines first, then the bucket keeps its one place at the end.
            var targ = lines.FindAll(delegate(RemoveEffect x) { return x.Known; });
            targ.AddRange(lines.FindAll(delegate(RemoveEffect x) { return !x.Known; }));
            lines = targ;

            // Uncatalogued entries become one last effect with a null FieldId; Lines counts it
            // without a label.
            if (other > 0) lines.Add(new RemoveEffect { FieldId = null, Label = null, Text = null, Basis = "unknown", Count = other });
            return lines;
        }
    }
}
