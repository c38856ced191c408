using System;
using System.Collections.Generic;
using System.Globalization;
using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Present;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Records
{
    /// <summary>
    /// Stash records: creating them, refreshing their codes, checking them and showing them.
    /// </summary>
    public static class StashOps
    {
        /// <summary>The most item lines one stash holds.</summary>
        public const int MaxItems = 100;
        /// <summary>A distance in centimetres.</summary>
        public const double FarCm = 30000.0;
        /// <summary>The most of one item line.</summary>
        public const int MaxCount = 999;
        /// <summary>The most money one stash holds.</summary>
        public const long MaxMoney = 1000000;
        /// <summary>The longest title.</summary>
        public const int TitleMax = 48;

        /// <summary>A new, empty stash record with a reserved id.</summary>
        public static JObject New(Project p)
        {
            // No "sids" yet, so the first Commit makes the codes at rev 1.
            var rec = new JObject
            {
                ["id"] = p.ReserveRecordId(),
                ["kind"] = "stash",
                ["title"] = new JObject { ["uk"] = "", ["en"] = "" },
                ["container"] = "Backpack",
                ["items"] = new List<object>(),
                ["money"] = (long)0,
            };
            return rec;
        }

        /// <summary>
        /// Recomputes the codes when the stored content differs from what produced them, each time at a new
        /// rev. Returns whether anything changed.
        /// </summary>
        public static bool Commit(Project p, JObject rec)
        {
            JObject sids = rec.Obj("sids");
            string key = StashSids.ContentKey(rec);
            // A missing spawn sid forces new codes even when the stored key matches.
            if (sids != null && sids.Str("spawn") != null && sids.Str("key") == key) return false;
            // A stored record without a rev gives 0+1 = 1. A zero or negative rev is lifted to 1,
            // so rev is always at least 1.
            int rev = sids == null ? 1 : (int)sids.Long("rev", 0) + 1;
            StashSids.Remake(p, rec, rev < 1 ? 1 : rev);
            return true;
        }

        /// <summary>The kind of a game item, or null when there is none or it cannot be read.</summary>
        public static string ItemKind(GameIndex gi, Model.Record r)
        {
            // An unreadable kind becomes null, which is not in AllowedKinds, so VanillaRefusal
            // reports it as "stash.item.kind".
            try { return r == null ? null : LootCategory.KindOf(gi.Tree(r)); }
            catch (ZmsException) { return null; }
        }

        /// <summary>
        /// Why a game item cannot be the content of a stash; null if it can. A refusal other than the kind
        /// one keeps its own reason; otherwise the item's kind decides.
        /// </summary>
        public static string VanillaRefusal(GameIndex gi, Model.Record r)
        {
            if (r == null) return "stash.item.unknown";
            string why = WhereOps.AdditionRefusal(gi, r);
            // The shared kind refusal is dropped here; the stash's own AllowedKinds list decides
            // instead.
            if (why != null && why != "own.refuse.kind") return why;
            return Array.IndexOf(AllowedKinds, ItemKind(gi, r)) >= 0 ? null : "stash.item.kind";
        }

        /// <summary>The game's item record for a sid, from the base pack or else the DLC pack.</summary>
        public static Model.Record VanillaItem(GameIndex gi, string sid)
        {
            // A null index, or a null or empty sid, gives null. The base pack wins when both packs
            // hold the sid.
            if (gi == null || !string.IsNullOrEmpty(sid) == false) return null;
            return gi.Get("base", "ItemPrototypes", sid) ?? gi.Get("dlc1", "ItemPrototypes", sid);
        }

        /// <summary>The first reason why a stash cannot be written, or null.</summary>
        public static string Problem(GameIndex gi, Project p, JObject rec)
        {
            var st = new StashRecord(rec);
            // The name counts as empty only when both titles fail; one usable title is enough.
            if (OwnText.Problem(st.RawTitle("uk"), true) != null
                && OwnText.Problem(st.RawTitle("en"), true) != null) return "stash.name.empty";
            foreach (string loc in new[] { "uk", "en" })
            {
                string raw = st.RawTitle(loc);
                // A single empty title is allowed. The length limit applies to the raw text in
                // either language.
                if (raw.Length > TitleMax || (raw.Length > 0 && OwnText.Problem(raw, true) != null))
                    return "own.text.bad";
            }
            if (!st.HasPlace) return "stash.point.bad";
            if (Array.IndexOf(StashContainers.Offered, st.Container) < 0) return "stash.container.bad";
            List<StashItem> items = st.Items;
            if (items.Count > MaxItems) return "stash.items.many";
            // This is checked before the money range, so no items with negative money reports
            // "stash.empty".
            if (items.Count == 0 && st.Money <= 0) return "stash.empty";
            if (st.Money < 0 || st.Money > MaxMoney) return "stash.money.bad";
            foreach (StashItem it in items)
            {
                if (it.Count < 1 || it.Count > MaxCount) return "stash.count.bad";
                // Own items must be clone records of this project. A weapon line allows at most 5,
                // for own and game items alike.
                if (it.RecordId != null)
                {
                    JObject o = p.FindRecord(it.RecordId);
                    if (o == null || o.Str("kind") != "clone") return "stash.item.unknown";
                    if (o.Str("class") == "weapon" && it.Count > 5)
                        return "stash.count.weapon";
                    continue;
                }
                // A sid found in neither pack gives null, which VanillaRefusal turns into
                // "stash.item.unknown".
                Model.Record dv = VanillaItem(gi, it.Sid);
                string why = VanillaRefusal(gi, dv);
                if (why != null) return why;
                if (ItemKind(gi, dv) == "weapon" && it.Count > 5)
                    return "stash.count.weapon";
            }
            return null;
        }

        /// <summary>
        /// What an item is called in <paramref name="lang"/>, or, for one that is gone, its id or sid.
        /// <paramref name="p"/> may be null.
        /// </summary>
        public static string ItemName(GameIndex gi, Project p, StashItem it, string lang)
        {
            if (it.RecordId != null)
            {
                JObject o = p == null ? null : p.FindRecord(it.RecordId);
                if (o != null) return new OwnRecord(o).Display(lang);
                // A missing own record falls back to its id.
                return it.RecordId;
            }
            Model.Record dv = VanillaItem(gi, it.Sid);
            return dv != null ? dv.Display(lang) : it.Sid;
        }

        /// <summary>Every stash of the work, in file order.</summary>
        public static List<StashRecord> All(Project p)
        {
            var list = new List<StashRecord>();
            if (p != null)
                foreach (JObject rec in p.Records)
                    if (rec.Str("kind") == "stash") list.Add(new StashRecord(rec));
            return list;
        }

        /// <summary>The stashes whose content names the given own record, in file order.</summary>
        public static List<StashRecord> Holding(Project p, string recordId) =>
            All(p).FindAll(s => s.Items.Exists(i => i.RecordId == recordId));

        /// <summary>One stash as a list line: its title, how many items it holds and its money.</summary>
        public static string Line(Project p, StashRecord s, string lang)
        {
            int total = 0;
            // The total is the sum of counts, not the number of lines. For example, lines of 3 and
            // 4 show 7.
            foreach (StashItem i in s.Items) total += i.Count;
            string left = total.ToString(CultureInfo.InvariantCulture) + " " + Plural.Pick(lang, total, Strings.Get(lang, "ui.forms.item"));
            return string.Format(Strings.Get(lang, "stash.line"), s.Title(lang), left,
                NumFmt.Number(s.Money, lang, 0));
        }

        /// <summary>Whether any game item of this stash is found only in the DLC pack.</summary>
        public static bool NeedsDlc(GameIndex gi, Project p, JObject rec)
        {
            // Only game items count; own records are never treated as DLC-only here.
            foreach (StashItem it in new StashRecord(rec).Items)
                if (it.Sid != null && gi.Get("base", "ItemPrototypes", it.Sid) == null
                    && gi.Get("dlc1", "ItemPrototypes", it.Sid) != null) return true;
            return false;
        }

        /// <summary>The item kinds a stash may hold.</summary>
        public static readonly string[] AllowedKinds = { "consumable", "ammo",
            "artifact", "grenade", "armour", "weapon" };
    }
}
