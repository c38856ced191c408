using System;
using System.Collections.Generic;
using System.Globalization;
using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Edit
{
    // A setup capacity edit and the magazine it can move to: where the magazine's own field sits,
    // and whether the value is there already.
    public sealed class MagazineMoveItem
    {
        public EditEntry Edit;
        public Record Setup;
        public Record Magazine;
        public string Value;

        // The magazine's Magazine.MaxAmmo in the game data, null when it has nothing there to change;
        // MagazineEdited is the pack's own pending value for that cell, null when there is none.
        public string MagazineVanilla;
        public string MagazineEdited;
        /// <summary>
        /// One of "move", "same", "nofield", ConflictEdited or ConflictShared, as set by
        /// MagazineMove.Find.
        /// </summary>
        public string State;
        /// <summary>
        /// For a ConflictShared item, another item on the same magazine whose value differs.
        /// </summary>
        public MagazineMoveItem Other;

        public const string ConflictEdited = "conflict-edited";
        public const string ConflictShared = "conflict-shared";

        /// <summary>
        /// "same" still counts as movable: the setup edit can go because the magazine already holds
        /// that value.
        /// </summary>
        public bool CanMove { get { return State == "move" || State == "same"; } }
        public bool IsConflict { get { return State == ConflictEdited || State == ConflictShared; } }
        public readonly List<Record> Weapons = new List<Record>();
    }

    public sealed class MagazineMoveResult
    {
        public int Moved;
        public int Removed;
        public readonly List<SetResult> Sets = new List<SetResult>();
        public readonly List<MagazineMoveItem> Skipped = new List<MagazineMoveItem>();
    }

    public static class MagazineMove
    {
        public const string NoticeKey = "magazineNotice";

        // True when the two values are the same number; failing a numeric read, a straight
        // comparison.
        static bool Same(string a, string b)
        {
            // Numeric comparison lets "30" and "30.0" match; if either side fails to parse, both
            // are compared as raw text.
            try { return ValueLexer.Scalar(a) == ValueLexer.Scalar(b); }
            catch (Exception)
            {
                return a == b;
            }
        }

        public static List<MagazineMoveItem> Find(Project p, GameIndex gi)
        {
            List<MagazineMoveItem> items = new List<MagazineMoveItem>();
            if (p == null || gi == null) return items;
            Dictionary<int, List<MagazineMoveItem>> by = new Dictionary<int, List<MagazineMoveItem>>();
            foreach (EditEntry e in p.Edits)
            {
                if (!Magazines.IsSetupCapacity(e)) continue;
                Record setup = gi.Get(e.Layer, e.Group, e.Root);
                MagazineSet set = setup == null ? null : Magazines.OfSetup(gi, setup);
                if (set == null || !set.HasMagazine) continue;
                // Only the first preinstalled magazine takes the capacity; extras and further
                // defaults are not touched.
                Record mag = set.Default[0];
                CfgNode nd = gi.Tree(mag);
                // The magazine's own tree is read without the parent chain, so a capacity it only
                // inherits gives "nofield".
                CfgNode leaf = nd == null ? null : nd.Find(Magazines.CapacityPath);
                MagazineMoveItem it = new MagazineMoveItem
                {
                    Edit = e,
                    Setup = setup,
                    Magazine = mag,
                    Value = e.Value,
                    MagazineVanilla = leaf == null || leaf.Kids != null ? null : leaf.Value,
                };

                foreach (Record w in gi.LinkedFrom(setup))
                    if (w.Group == Magazines.ItemGroup && !it.Weapons.Contains(w)) it.Weapons.Add(w);

                // The key is pack, bin, record key and the path joined with "/", e.g.
                // "...|Magazine/MaxAmmo".
                EditEntry own = p.FindEdit(mag.Pack + "|" + mag.Bin + "|" + mag.Key + "|" + string.Join("/", Magazines.CapacityPath));
                it.MagazineEdited = own == null ? null : own.Value;
                if (it.MagazineVanilla == null) it.State = "nofield";
                else if (it.MagazineEdited != null) it.State = Same(it.MagazineEdited, it.Value) ? "same" : MagazineMoveItem.ConflictEdited;
                else it.State = "move";
                List<MagazineMoveItem> bucket;
                if (!by.TryGetValue(mag.Id, out bucket))
                {
                    bucket = new List<MagazineMoveItem>();
                    by[mag.Id] = bucket;
                }

                bucket.Add(it);
                items.Add(it);
            }

            // One magazine can be the default of more than one setup; differing values there have no
            // right answer.
            foreach (List<MagazineMoveItem> bucket in by.Values)
            {
                foreach (MagazineMoveItem it in bucket)
                {
                    // Only pending "move" items can become shared conflicts; "same", "nofield" and
                    // edited conflicts keep their state.
                    if (it.State != "move") continue;
                    MagazineMoveItem other = bucket.Find(delegate (MagazineMoveItem x) { return x != it && !Same(x.Value, it.Value); });
                    if (other != null)
                    {
                        it.State = MagazineMoveItem.ConflictShared;
                        it.Other = other;
                    }
                }
            }

            return items;
        }

        // Writes the magazine's own Magazine.MaxAmmo for every 'move' and removes the setup edit of
        // every item that can move; the rest are skipped and keep their setup entry.
        public static MagazineMoveResult Apply(Project p, GameIndex gi, IList<MagazineMoveItem> items)
        {
            MagazineMoveResult res = new MagazineMoveResult();
            HashSet<int> done = new HashSet<int>();
            foreach (MagazineMoveItem it in items)
            {
                if (!it.CanMove)
                {
                    res.Skipped.Add(it);
                    continue;
                }

                // A magazine is written once, by the first movable item that names it; a later
                // item for it only has its setup edit removed.
                if (it.State == "move" && done.Add(it.Magazine.Id))
                {
                    SetResult s = EditService.SetLiteral(p, gi, it.Magazine, new List<string>(Magazines.CapacityPath), Magazines.FieldId, it.Value, false, it.Setup.Ref);
                    res.Sets.Add(s);
                    res.Moved++;
                }

                if (p.Remove(it.Edit.Key)) res.Removed++;
            }

            // The project is stamped against the index only when something changed.
            if (res.Moved > 0 || res.Removed > 0) p.StampGame(gi);
            return res;
        }

        // The answer given for one pack, so a project is asked once.
        public static bool Seen(JObject settings, Project p)
        {
            JObject m = settings == null || p == null ? null : settings.Obj(NoticeKey);
            // Any stored answer counts as seen, whatever it was.
            return m != null && p.Id != null && m.Has(p.Id);
        }

        public static void MarkSeen(JObject settings, Project p, string answer)
        {
            if (settings == null || p == null || p.Id == null) return;
            // The stored value is the answer, a space, then a UTC time in invariant culture.
            settings.Ensure(NoticeKey)[p.Id] = answer + " " + DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
        }
    }
}
