using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Edit
{
    // One received change: the key, what the author set, and the state in which it stands
    // against the game.
    public sealed class ReceivedChange
    {
        public string Pack, Bin, Root, Kind, Value;
        public List<string> Path = new List<string>();
        public string FieldId;
        public JObject Anchor = new JObject();
        public bool AnchorDropped;
        public string File;
        public int Line, Order;
        public bool FromDisabled;
        public bool Structural;

        public string State;                 // ok | moved | as-in-game | missing | refused | gate-failed | pack-absent
        public string Why;                   // the reason inside a state, when the state alone is ambiguous
        public string Test;                  // gate: the missing key=value
        public Record Record;
        public List<string> FinalPath;
        public string Vanilla;
        public string Note;                  // anchor-unverified
        public string Literal;

        public string Key { get { return Pack + "|" + Bin + "|" + Root + "|" + string.Join("/", Path.ToArray()); } }

        // The bin name without its ".cfg.bin" suffix.
        public string Group
        {
            get { return Bin != null && Bin.EndsWith(".cfg.bin", StringComparison.Ordinal)
                ? Bin.Substring(0, Bin.Length - ".cfg.bin".Length) : Bin; }
        }

        public bool Ready { get { return State == "ok" || State == "moved"; } }
        public string PathText { get { return string.Join("/", (FinalPath ?? Path).ToArray()); } }
    }

    // Which field a path is, before the Kind on the wire is believed.
    public static class FieldMatch
    {
        public static FieldDef Of(string group, IList<string> path)
        {
            return FieldCatalog.ByPath(group, path);
        }
    }

    public static class Receiver
    {
        // Plain number shape only: the Kind is checked, not converted, and a culture parse would
        // accept "NaN", which is not what "a number" means here.
        private static readonly Regex Num = new Regex(@"^[+-]?([0-9]+\.?[0-9]*|\.[0-9]+)([eE][+-]?[0-9]+)?f?%?$", RegexOptions.CultureInvariant);

        public static bool Numeric(string s)
        {
            return s != null && Num.IsMatch(s.Trim());
        }

        public static readonly string[] KnownPacks = new string[] { "BaseGame", "DLC1", "PreOrder", "Deluxe", "Ultimate" };

        public static bool HasLayer(GameIndex gi, string pack)
        {
            return gi.Layers().Contains(Packs.LayerOf(pack));
        }

        // "ok" carries "moved" too — the caller must keep the two apart (Ready says so).
        // Check decides the state, never a caller.
        public static void Check(GameIndex gi, ReceivedChange c)
        {
            c.State = null;
            c.Why = null;
            // Each outcome sets State and returns at once, so the first failing check decides the
            // state.
            if (!HasLayer(gi, c.Pack)) { c.State = "pack-absent"; return; }
            Record r = gi.Get(Packs.LayerOf(c.Pack), c.Group, c.Root);
            c.Record = r;
            if (r == null) { c.State = "missing"; c.Why = "record"; return; }

            // Records that are not addressable where they are: index roots and duplicated roots.
            if (GameIndex.IsIndexKey(r.Key)) { c.State = "refused"; c.Why = "index-root"; return; }
            // A root whose reference appears more than once cannot be told apart, so it is refused
            // rather than guessed.
            if (gi.DuplicateRefs.Contains(r.Ref)) { c.State = "refused"; c.Why = "duplicate-root"; return; }

            CfgNode tree = gi.Tree(r);
            if (tree == null) { c.State = "missing"; c.Why = "record"; return; }
            List<string> p = c.Path;
            bool moved = false;
            // This is taken from the path as received, before any relocation.
            bool indexInPath = c.Path.Exists(GameIndex.IsIndexKey);
            if (c.Anchor != null && c.Anchor.Count > 0 && !Rebase.AnchorMatches(tree, c.Anchor))
            {
                // When the anchor no longer matches, the path is searched for again; if it cannot
                // be found, the change is missing, not applied at the old spot.
                List<string> m = Rebase.Relocate(tree, c.Path, c.Anchor);
                if (m == null) { c.State = "missing"; c.Why = "anchor"; return; }
                p = m; moved = true;
            }
            // The final node, not a parent on the way.
            CfgNode n = tree.Find(p);
            // A node with children is a section, not a value, so it counts as a missing field.
            if (n == null || n.Kids != null) { c.State = "missing"; c.Why = "field"; return; }

            c.FinalPath = p;
            c.Vanilla = n.Value;
            FieldDef def = FieldMatch.Of(r.Group, p);
            CardField f = new CardField { Def = def, Record = r, Path = new List<string>(p), Vanilla = n.Value };
            f.Census = gi.CensusFor(r.Group, p);
            f.Anchor = RecordCard.AnchorFor(tree, p);
            RecordCard.Classify(gi, f);
            if (!f.Editable)
            {
                if (f.Lock != null && f.Lock.StartsWith("gate:", StringComparison.Ordinal))
                {
                    c.State = "gate-failed";
                    // Strips the "gate:" prefix, which is 5 characters, leaving the key=value the
                    // gate needs.
                    c.Test = f.Lock.Substring(5);
                    return;
                }
                c.State = "refused"; c.Why = f.Lock; return;
            }

            c.Literal = c.Value == null ? null : c.Value.Trim();
            if (c.Literal != null && f.Kind == "percent" && !c.Literal.EndsWith("%", StringComparison.Ordinal))
                if (c.Kind == "percent" || c.Kind == null) c.Literal += "%";
            if (c.Literal == null || EditService.LiteralProblem(f.Kind, c.Literal) != null)
            { c.State = "refused"; c.Why = "kind"; return; }

            // The comparisons below are numeric, so "1.0" and "1" count as the same value.
            double nv = ValueLexer.Scalar(c.Literal);
            // Verdict limits, same rules as the panel: rpm positive, declared min/max respected.
            if (def != null && ((def.Min.HasValue && nv < def.Min.Value) || (def.Max.HasValue && nv > def.Max.Value)
                || (def.Converter == "rpm" && nv <= 0)))
            { c.State = "refused"; c.Why = "limit"; return; }
            // A value equal to the snapshot is already in the game.
            double sv = ValueLexer.Scalar(n.Value);
            if (nv == sv) { c.State = "as-in-game"; return; }

            // From here on the catalogue's kind replaces the kind on the wire.
            c.Kind = f.Kind;
            c.State = moved ? "moved" : "ok";
            if (c.AnchorDropped && indexInPath)
                if (c.Anchor == null || c.Anchor.Count == 0) c.Note = "anchor-unverified";
        }

        // The raw entry for a received change that is parked rather than applied.
        public static JObject ParkRaw(Project p, ReceivedChange c, GameIndex gi, JObject origin, string reason, string note)
        {
            JObject raw = new JObject
            {
                ["id"] = p.ReserveEditId(),
                ["pack"] = c.Pack, ["bin"] = c.Bin, ["root"] = c.Root, ["path"] = new List<object>(c.Path.ToArray()),
                ["kind"] = c.Kind, ["value"] = c.Value, ["vanilla"] = c.Vanilla,
                ["fieldId"] = c.FieldId,
            };
            // A null anchor is stored as an empty object, so a parked entry always carries one.
            raw["anchor"] = c.Anchor ?? new JObject();
            raw["scope"] = "record";
            raw["origin"] = origin;
            raw["binSha256"] = c.Record == null ? null : gi.BinSha256(c.Record.Layer, c.Record.Group);
            JObject dv = new JObject();
            // With no record, the root id stands in for the display sid.
            dv["sid"] = c.Record == null ? c.Root : c.Record.Sid ?? c.Record.Key;
            dv["uk"] = c.Record == null ? null : c.Record.NameUk;
            dv["en"] = c.Record == null ? null : c.Record.NameEn;
            raw["display"] = dv;
            Switches.Mark(raw, reason, note);
            return raw;
        }
    }
}
