using System;
using System.Collections.Generic;
using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Proof;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Edit
{
    /// <summary>A record with the role it plays.</summary>
    public sealed class CardRecord
    {
        public string Role;
        public Record Record;
        /// <summary>
        /// Empty until filled; being readonly, the list is never replaced, but its contents can
        /// still change.
        /// </summary>
        public readonly List<Record> SharedWith = new List<Record>();
    }

    /// <summary>
    /// One field of a record as shown for editing.
    /// </summary>
    public sealed class CardField
    {
        public FieldDef Def;
        public Record Record;
        public List<string> Path;
        public string Element;
        public string Vanilla;
        public string Kind;
        public bool Editable;
        public bool Experimental;
        public EditGate Gate;
        public string Lock;
        public CensusEntry Census;
        public bool Shadowed;
        public Record ShadowedBy;

        /// <summary>
        /// Joins the path parts with "/"; Path must be set first, or reading this throws.
        /// </summary>
        public string PathText { get { return string.Join("/", Path.ToArray()); } }
        /// <summary>
        /// Each field starts with its own empty anchor object, so fields never share one.
        /// </summary>
        public JObject Anchor = new JObject();
        public readonly List<string> Notes = new List<string>();
    }

    /// <summary>
    /// The card of one record: the records its catalogued fields sit on (the record and the
    /// cards linked from it), the records that inherit it, and each catalogued field found there
    /// or handed down to such a record by a parent (noted "inherited:" and the parent's ref).
    /// </summary>
    public sealed class RecordCard
    {
        /// <summary>
        /// The leaves an element of a list is known by, in the order an element's anchor is
        /// chosen: the first one the element holds wins.
        /// </summary>
        public static readonly string[] AnchorKeys = { "SID", "ItemPrototypeSID", "Category" };

        public string Kind;
        public readonly List<CardRecord> Records = new List<CardRecord>();
        public readonly List<Record> Inheritors = new List<Record>();
        public readonly List<CardField> Fields = new List<CardField>();

        public static RecordCard Build(GameIndex gi, Record r)
        {
            var card = new RecordCard { Kind = Present.Rewards.IsRewardRecord(r) ? "reward" : r.Kind };
            foreach (var kv in CardLinks.All(gi, r))
            {
                // The setup card listed again under its no-magazine route is one record.
                if (card.Records.Exists(x => ReferenceEquals(x.Record, kv.Value))) continue;
                var cr = new CardRecord { Role = CardLinks.RoleOf(kv.Key), Record = kv.Value };
                if (!ReferenceEquals(kv.Value, r)) cr.SharedWith.AddRange(SharedWith(gi, r, kv.Value));
                card.Records.Add(cr);
            }
            card.Inheritors.AddRange(gi.Descendants(r));
            MagazineSet mags = r.Group == Magazines.ItemGroup ? Magazines.OfWeapon(gi, r) : null;
            foreach (FieldDef def in FieldCatalog.All())
            {
                if (def.Cards.Count > 0 && !def.Cards.Contains(card.Kind)) continue;
                foreach (var t in CardLinks.TargetsOf(gi, r, def))
                {
                    CfgNode tree = gi.Tree(t.Key);
                    if (tree == null) continue;
                    foreach (var leaf in Expand(tree, t.Value.Path))
                    {
                        CfgNode n = tree.Find(leaf.Key);
                        // A value the record lacks is the one its nearest parent of its group holds.
                        Record from = null;
                        if (n == null)
                            foreach (Record c in Resolver.Chain(t.Key, gi.Records))
                            {
                                if (c.Group != t.Key.Group) break;
                                CfgNode ct = gi.Tree(c);
                                if (ct != null && (n = ct.Find(leaf.Key)) != null) { from = c; break; }
                            }
                        if (n == null || n.Kids != null) continue;
                        var f = new CardField { Def = t.Value, Record = t.Key, Path = leaf.Key, Element = leaf.Value, Vanilla = n.Value };
                        f.Census = gi.CensusFor(t.Key.Group, leaf.Key);
                        f.Anchor = AnchorFor(tree, leaf.Key);
                        // A weapon with a magazine takes its capacity from the magazine, so the
                        // setup's own capacity is not used by the game.
                        if (mags != null && mags.HasMagazine && t.Key.Group == Magazines.SetupGroup
                            && string.Join("/", leaf.Key.ToArray()) == string.Join("/", Magazines.WeaponCapacityPath))
                        { f.Shadowed = true; f.ShadowedBy = mags.Default[0]; f.Notes.Add("shadowed"); }
                        if (from != null) f.Notes.Add("inherited:" + from.Ref);
                        Classify(gi, f);
                        card.Fields.Add(f);
                    }
                }
            }
            return card;
        }

        /// <summary>The other records of the main record's group whose cards hold this record too.</summary>
        private static List<Record> SharedWith(GameIndex gi, Record main, Record linked)
        {
            var res = new List<Record>();
            var seen = new HashSet<int> { linked.Id };
            var level = new List<Record> { linked };
            // Cards reach their records at most three links away from the main record.
            for (int depth = 0; depth < 3 && level.Count > 0; depth++)
            {
                var next = new List<Record>();
                foreach (Record x in level)
                    foreach (Record from in gi.LinkedFrom(x))
                    {
                        if (!seen.Add(from.Id)) continue;
                        next.Add(from);
                        if (from.Group == main.Group && !ReferenceEquals(from, main)
                            && CardLinks.All(gi, from).Exists(kv => ReferenceEquals(kv.Value, linked))) res.Add(from);
                    }
                level = next;
            }
            return res;
        }

        /// <summary>The card's fields of one catalogue id, of one element when one is named.</summary>
        public List<CardField> FindFields(string id, string element = null)
        {
            return Fields.FindAll(f => f.Def != null && f.Def.Id == id && (element == null || f.Element == element));
        }

        /// <summary>
        /// Every concrete path a catalogue path reaches in a tree, with the element it sits in:
        /// a "{...}" segment stands for each element of the list there. The element is null for
        /// a path without such segments.
        /// </summary>
        public static List<KeyValuePair<List<string>, string>> Expand(CfgNode root, IList<string> path)
        {
            var res = new List<KeyValuePair<List<string>, string>>();
            Expand(root, path, 0, new List<string>(), null, res);
            return res;
        }

        private static void Expand(CfgNode n, IList<string> path, int i, List<string> done, string element,
            List<KeyValuePair<List<string>, string>> into)
        {
            if (i == path.Count) { into.Add(new KeyValuePair<List<string>, string>(new List<string>(done), element)); return; }
            string seg = path[i];
            if (!seg.StartsWith("{", StringComparison.Ordinal))
            {
                done.Add(seg);
                Expand(n == null ? null : n.Child(seg), path, i + 1, done, element, into);
                done.RemoveAt(done.Count - 1);
                return;
            }
            if (n == null || n.Kids == null) return;
            string named = seg.Trim('{', '}');
            foreach (CfgNode el in n.Kids)
            {
                if (!GameIndex.IsIndexKey(el.Name)) continue;
                string label = ElementLabel(el, named);
                done.Add(el.Name);
                Expand(el, path, i + 1, done, element == null ? label : element + " / " + label, into);
                done.RemoveAt(done.Count - 1);
            }
        }

        private static string ElementLabel(CfgNode el, string named)
        {
            string v = named.Length > 0 && el.Kids != null ? el.Leaf(named) : null;
            if (v != null) return v;
            string k = Table.LeafPaths.AnchorKeyOf(el, out v);
            return k != null ? v : el.Name;
        }

        /// <summary>
        /// The anchor of a path: for every element the path passes through, the slash path of the
        /// element's own anchor leaf and its text, so an edit can find its element again.
        /// </summary>
        public static JObject AnchorFor(CfgNode root, IList<string> path)
        {
            var a = new JObject();
            CfgNode n = root;
            for (int i = 0; i < path.Count && n != null; i++)
            {
                n = n.Child(path[i]);
                string v = null;
                string k = GameIndex.IsIndexKey(path[i]) ? Table.LeafPaths.AnchorKeyOf(n, out v) : null;
                if (k != null) a[string.Join("/", new List<string>(path).GetRange(0, i + 1).ToArray()) + "/" + k] = v;
            }
            return a;
        }

        /// <summary>
        /// Sets what a field may take: its kind, and whether it is editable and why not (a lock
        /// of "index-root", "duplicate-root", "kind:KIND" or "gate:TEST"), its gate and notes.
        /// </summary>
        public static void Classify(GameIndex gi, CardField f)
        {
            string kind = ValueLexer.KindOf(f.Vanilla);
            // A whole number in a field the game holds as float elsewhere is a float.
            if (kind == "int" && f.Census != null && f.Census.Kind == "float") kind = "float";
            if (f.Def != null && f.Def.Kind != null && kind != "text" && ValueLexer.Compatible(f.Def.Kind, f.Vanilla)) kind = f.Def.Kind;
            f.Kind = kind;
            f.Lock = null;
            if (f.Record != null && GameIndex.IsIndexKey(f.Record.Key)) f.Lock = "index-root";
            else if (f.Record != null && gi.DuplicateRefs.Contains(f.Record.Ref)) f.Lock = "duplicate-root";
            else if (kind != "int" && kind != "float" && kind != "percent" && kind != "bool") f.Lock = "kind:" + kind;
            else if (f.Record != null)
            {
                f.Gate = gi.GateView.Of(f.Record, f.Path, kind, f.Def);
                f.Experimental = f.Gate.Tag;
                if (f.Gate.Locked) f.Lock = "gate:" + f.Gate.LockTest;
            }
            f.Editable = f.Lock == null;
            if (f.Def != null && f.Def.Converter == "rpm" && f.Record != null)
            {
                string note = Magazines.FireNote(gi, f.Record);
                if (note != null && !f.Notes.Contains(note)) f.Notes.Add(note);
            }
        }
    }
}
