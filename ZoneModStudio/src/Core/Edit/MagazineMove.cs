using System;
using System.Collections.Generic;
using System.Globalization;
using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Edit
{
    // Moving a magazine count from the weapon setup onto the magazine itself.
    //
    // The setup's default magazine carries Magazine.MaxAmmo; the weapon setup's
    // own MaxAmmo edit is written there and then removed from the project.
    public sealed class MagazineMoveItem
    {
        public EditEntry Edit;                 // the setup edit that owns MaxAmmo
        public Record Setup;                    // the linked GeneralWeaponSetup
        public Record Magazine;                 // the item whose Magazine.MaxAmmo is to be set
        public readonly List<Record> Weapons = new List<Record>();   // weapon(s) the count comes from
        public string Value;                    // the count being moved

        // Read off the game and the project when the item is found.
        public string MagazineVanilla;
        public string MagazineEdited;
        public string State;                    // move | same | conflict-edited | conflict-shared | nofield
        /// <summary>
        /// Set only for conflict-shared.
        /// </summary>
        public MagazineMoveItem Other;          // the other weapon of a conflict

        public const string ConflictEdited = "conflict-edited";
        public const string ConflictShared = "conflict-shared";

        /// <summary>
        /// 'same' can move too: its magazine already holds the value, so only the setup edit comes
        /// out.
        /// </summary>
        public bool CanMove { get { return State == "move" || State == "same"; } }
        public bool IsConflict { get { return State == ConflictEdited || State == ConflictShared; } }
    }

    public sealed class MagazineMoveResult
    {
        public readonly List<SetResult> Sets = new List<SetResult>();
        public readonly List<MagazineMoveItem> Skipped = new List<MagazineMoveItem>();
        public int Moved;
        public int Removed;
    }

    // Moving a magazine count onto the magazine itself.
    //
    // Only attachments the game marks as magazines count, and a magazine shared
    // by several setups is only written when they all ask for the same count.
    public static class MagazineMove
    {
        public static List<MagazineMoveItem> Find(Project p, GameIndex gi)
        {
            List<MagazineMoveItem> list = new List<MagazineMoveItem>();
            if (p == null || gi == null) return list;
            Dictionary<int, List<MagazineMoveItem>> byMag = new Dictionary<int, List<MagazineMoveItem>>();
            foreach (EditEntry ed in p.Edits)
            {
                if (!Magazines.IsSetupCapacity(ed)) continue;
                Record setup = gi.Get(ed.Layer, ed.Group, ed.Root);
                MagazineSet set = setup == null ? null : Magazines.OfSetup(gi, setup);
                if (set == null || !set.HasMagazine) continue;
                // The first preinstalled magazine, in list order, is the one that receives the
                // count.
                Record mag = set.Default[0];
                CfgNode tree = gi.Tree(mag);
                CfgNode cap = tree == null ? null : tree.Find(Magazines.CapacityPath);
                // Only the magazine's own tree is read here. A capacity that is a nested node
                // rather than a plain value leaves MagazineVanilla null, which marks the item
                // 'nofield'.
                MagazineMoveItem it = new MagazineMoveItem { Edit = ed, Setup = setup, Magazine = mag, Value = ed.Value, MagazineVanilla = cap == null || cap.Kids != null ? null : cap.Value };
                foreach (Record w in gi.LinkedFrom(setup)) if (w.Group == Magazines.ItemGroup && !it.Weapons.Contains(w)) it.Weapons.Add(w);
                // Project edit keys take the form pack|bin|key|Magazine/MaxAmmo.
                EditEntry edited = p.FindEdit(mag.Pack + "|" + mag.Bin + "|" + mag.Key + "|" + string.Join("/", Magazines.CapacityPath));
                it.MagazineEdited = edited == null ? null : edited.Value;
                if (it.MagazineVanilla == null) it.State = "nofield";
                else if (it.MagazineEdited != null) it.State = Same(it.MagazineEdited, it.Value) ? "same" : MagazineMoveItem.ConflictEdited;
                else it.State = "move";
                List<MagazineMoveItem> group;
                if (!byMag.TryGetValue(mag.Id, out group)) byMag[mag.Id] = group = new List<MagazineMoveItem>();
                group.Add(it);
                list.Add(it);
            }
            foreach (List<MagazineMoveItem> group in byMag.Values)
            foreach (MagazineMoveItem it in group)
            {
                // Only 'move' items can become a shared conflict. 'same' and the other states are
                // left as found.
                if (it.State != "move") continue;
                // Any other item on the same magazine counts, whatever its own state. So a
                // magazine asked for 30 by one setup and 25 by another leaves both flagged when
                // both were 'move'.
                MagazineMoveItem other = group.Find(x => x != it && !Same(x.Value, it.Value));
                if (other != null) { it.State = MagazineMoveItem.ConflictShared; it.Other = other; }
            }
            return list;
        }

        // Compares counts as numbers rather than as text, so "7" written by hand
        // is not called a conflict against a 7 the dialog would write.
        private static bool Same(string a, string b)
        {
            // If either side cannot be read as a number, the two texts are compared exactly.
            try { return ValueLexer.Scalar(a) == ValueLexer.Scalar(b); }
            catch { return a == b; }
        }

        public static MagazineMoveResult Apply(Project p, GameIndex gi, IList<MagazineMoveItem> items)
        {
            MagazineMoveResult r = new MagazineMoveResult();
            HashSet<int> wrote = new HashSet<int>();
            foreach (MagazineMoveItem it in items)
            {
                // Skipped items keep their setup edit untouched.
                if (!it.CanMove) { r.Skipped.Add(it); continue; }
                // 'same' already reads off the project: nothing to write there,
                // only the weapon edit is to come out.
                if (it.State == "move" && wrote.Add(it.Magazine.Id))
                {
                    SetResult res = EditService.SetLiteral(p, gi, it.Magazine, new List<string>(Magazines.CapacityPath), Magazines.FieldId, it.Value, false, it.Setup.Ref);
                    r.Sets.Add(res);
                    r.Moved++;
                }
                // Removal happens for 'same' items too, and whether or not this item wrote
                // anything.
                if (p.Remove(it.Edit.Key)) r.Removed++;
            }
            // The game stamp is only renewed when the project actually changed.
            if (r.Moved > 0 || r.Removed > 0) p.StampGame(gi);
            return r;
        }

        public const string NoticeKey = "magazineNotice";

        // The notice is once per project. Keyed by project id.
        public static bool Seen(JObject settings, Project p)
        {
            JObject map = settings == null || p == null ? null : settings.Obj(NoticeKey);
            // Only the presence of the key matters, so any answer counts as seen. A project
            // without an id is never recorded, so it never reads as seen.
            return map != null && p.Id != null && map.Has(p.Id);
        }

        public static void MarkSeen(JObject settings, Project p, string answer)
        {
            if (settings == null || p == null || p.Id == null) return;
            // Stored as the answer, a space, and the UTC time to the second.
            settings.Ensure(NoticeKey)[p.Id] = answer + " " + DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
        }
    }
}
