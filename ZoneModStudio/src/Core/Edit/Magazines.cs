using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Model;

namespace ZoneModStudio.Core.Edit
{
    // A weapon setup lists its attachments in two places: the preinstalled ones
    // and the compatible ones. Whether an attachment is a magazine is decided by
    // its Slot (or AttachType) and by it having a Magazine.MaxAmmo of its own.
    public sealed class MagazineSet
    {
        public Record Setup;
        public readonly List<Record> Default = new List<Record>();   // Preinstalled, owns Magazine.MaxAmmo
        public readonly List<Record> Extra = new List<Record>();     // only in CompatibleAttachments
        public bool HasMagazine { get { return Default.Count > 0; } }
    }

    // Reads off the game index and changes nothing.
    //
    // Results are cached per index: the sets per setup, the magazine test per
    // item, the item lookup, and which setups use which magazine.
    public static class Magazines
    {
        private sealed class Cache
        {
            public readonly Dictionary<int, MagazineSet> Sets = new Dictionary<int, MagazineSet>();
            public readonly Dictionary<int, bool> IsMag = new Dictionary<int, bool>();
            public Dictionary<string, Record> Items;
            public Dictionary<int, List<Record>> Users;          // attachment id -> setups using it
            public Dictionary<int, List<Record>> DefaultUsers;   // ...as a default magazine
            public readonly object Sync = new object();
        }

        public static readonly string[] CapacityPath = { "Magazine", "MaxAmmo" };
        public static readonly string[] WeaponCapacityPath = { "MaxAmmo" };
        /// <summary>
        /// Keyed weakly, so a cache lives only as long as its GameIndex and needs no clean-up when
        /// the index goes away.
        /// </summary>
        private static readonly ConditionalWeakTable<GameIndex, Cache> Table = new ConditionalWeakTable<GameIndex, Cache>();

        private static Cache Of(GameIndex gi) { return Table.GetValue(gi, delegate { return new Cache(); }); }

        /// <summary>
        /// Forgets every cached result for this index. The next call rebuilds from the index as it
        /// is then.
        /// </summary>
        public static void Drop(GameIndex gi) { Table.Remove(gi); }

        /// <summary>
        /// The check is case-sensitive, so only these exact spellings count as no attachment.
        /// </summary>
        private static bool Usable(string sid) { return !string.IsNullOrEmpty(sid) && sid != "None" && sid != "empty" && sid != "Empty"; }

        private static Record Item(GameIndex gi, Cache c, string layer, string sid)
        {
            if (!Usable(sid)) return null;
            Dictionary<string, Record> map;
            lock (c.Sync)
            {
                if (c.Items == null)
                {
                    // Indexed by key as well as by '#' + SID, so either spelling is found.
                    Dictionary<string, Record> items = new Dictionary<string, Record>(StringComparer.Ordinal);
                    foreach (Record r in gi.Records)
                    {
                        if (r.Group != ItemGroup) continue;
                        string a = r.Layer + "|" + r.Key;
                        // When two records share a key or SID within a layer, the first in index
                        // order wins.
                        if (!items.ContainsKey(a)) items[a] = r;
                        if (r.Sid != null) { string b = r.Layer + "|#" + r.Sid; if (!items.ContainsKey(b)) items[b] = r; }
                    }
                    c.Items = items;
                }
                map = c.Items;
            }
            Record hit;
            // Tries the setup's layer first, then "base", each by key and then by SID. For layer
            // "mod" and sid "Ak", the keys tried are "mod|Ak", "mod|#Ak", "base|Ak", "base|#Ak".
            return map.TryGetValue(layer + "|" + sid, out hit) || map.TryGetValue(layer + "|#" + sid, out hit)
                || map.TryGetValue("base|" + sid, out hit) || map.TryGetValue("base|#" + sid, out hit) ? hit : null;
        }

        // Looks the path up in the record and then in its parents of the same
        // group, at most sixteen levels up.
        public static CfgNode Inherited(GameIndex gi, Record r, IList<string> path)
        {
            Record cur = r;
            // The sixteen-level cap also ends a climb through a parent loop.
            for (int ttl = 0; cur != null && ttl < 16; ttl++)
            {
                CfgNode n;
                // A tree that fails to load is treated like one without the path, and the climb
                // goes on.
                try { n = gi.Tree(cur); } catch { n = null; }
                CfgNode v = n == null ? null : n.Find(path);
                if (v != null) return v;
                if (cur.ParentId < 0 || cur.ParentId >= gi.Records.Count) break;
                Record p = gi.Records[cur.ParentId];
                // Compared with the starting record's group, so the climb stops at the first
                // parent of another group or at a self-parent.
                if (p.Group != r.Group || ReferenceEquals(p, cur)) break;
                cur = p;
            }
            return null;
        }

        public static bool IsMagazine(GameIndex gi, Record r)
        {
            // Non-items are answered without touching the cache.
            if (gi == null || r == null || r.Group != ItemGroup) return false;
            Cache c = Of(gi);
            // The check and the store are separate locked steps, so two threads may both compute a
            // result. Both compute the same value.
            lock (c.Sync) { bool yes; if (c.IsMag.TryGetValue(r.Id, out yes)) return yes; }
            bool slot;
            CfgNode s = Inherited(gi, r, new[] { "Slot" });
            // A plain Slot decides on its own. AttachType is only read when Slot is missing or is
            // not a plain value.
            if (s != null && s.Kids == null) slot = s.Value == "EAttachSlot::Magazine";
            else { CfgNode a = Inherited(gi, r, new[] { "AttachType" }); slot = a != null && a.Kids == null && a.Value == "EAttachType::Magazine"; }
            // A magazine also needs a plain Magazine.MaxAmmo value to count.
            if (slot) { CfgNode m = Inherited(gi, r, CapacityPath); slot = m != null && m.Kids == null; }
            lock (c.Sync) c.IsMag[r.Id] = slot;
            return slot;
        }

        private static List<string> Sids(GameIndex gi, Record setup, string list, string leaf)
        {
            List<string> r = new List<string>();
            CfgNode n = Inherited(gi, setup, new[] { list });
            if (n == null || n.Kids == null) return r;
            foreach (CfgNode e in n.Kids)
            {
                // Entries may be plain SIDs or structs. In a struct the named leaf is tried first,
                // then AttachSID, then AttachPrototypeSID. Placeholders and repeats are dropped
                // and list order is kept.
                string s = e.Kids == null ? e.Value : (e.Leaf(leaf) ?? e.Leaf("AttachSID") ?? e.Leaf("AttachPrototypeSID"));
                if (Usable(s) && !r.Contains(s)) r.Add(s);
            }
            return r;
        }

        public static MagazineSet OfSetup(GameIndex gi, Record setup)
        {
            if (gi == null || setup == null) return null;
            Cache c = Of(gi);
            lock (c.Sync) { MagazineSet hit; if (c.Sets.TryGetValue(setup.Id, out hit)) return hit; }
            MagazineSet set = new MagazineSet { Setup = setup };
            // Records of another group get an empty set, which is cached like any other.
            if (setup.Group == SetupGroup)
            {
                foreach (string sid in Sids(gi, setup, "PreinstalledAttachmentsItemPrototypeSIDs", "AttachSID"))
                {
                    Record it = Item(gi, c, setup.Layer, sid);
                    if (it != null && !set.Default.Contains(it) && IsMagazine(gi, it)) set.Default.Add(it);
                }
                foreach (string sid in Sids(gi, setup, "CompatibleAttachments", "AttachPrototypeSID"))
                {
                    Record it = Item(gi, c, setup.Layer, sid);
                    // An item listed in both places appears only in Default.
                    if (it != null && !set.Default.Contains(it) && !set.Extra.Contains(it) && IsMagazine(gi, it)) set.Extra.Add(it);
                }
            }
            lock (c.Sync) c.Sets[setup.Id] = set;
            return set;
        }

        public static MagazineSet OfWeapon(GameIndex gi, Record item)
        {
            if (gi == null || item == null || item.Group != ItemGroup) return null;
            // If the lookup yields no setup, OfSetup returns null for it.
            return OfSetup(gi, gi.Linked(item, "GeneralWeaponSetup"));
        }

        private static void Put(Dictionary<int, List<Record>> m, Record mag, Record setup)
        {
            List<Record> l;
            if (!m.TryGetValue(mag.Id, out l)) m[mag.Id] = l = new List<Record>();
            if (!l.Contains(setup)) l.Add(setup);
        }

        // Built by reading every setup's sets once per index.
        private static void EnsureUsers(GameIndex gi, Cache c)
        {
            // The maps are built outside the lock. If two threads build them at once, the first to
            // store wins and the other's result is dropped.
            lock (c.Sync) if (c.Users != null) return;
            Dictionary<int, List<Record>> all = new Dictionary<int, List<Record>>(), def = new Dictionary<int, List<Record>>();
            List<Record> list = new List<Record>();
            foreach (Record r in gi.Records) if (r.Group == SetupGroup) list.Add(r);
            foreach (Record r in list)
            {
                // One setup that will not build must not leave this half-built and
                // cached forever: everything else still belongs in the index.
                MagazineSet s;
                // A skipped setup is simply absent from the maps. The others still go in.
                try { s = OfSetup(gi, r); } catch { continue; }
                foreach (Record m in s.Default) { Put(all, m, r); Put(def, m, r); }
                foreach (Record m in s.Extra) Put(all, m, r);
            }
            lock (c.Sync) { if (c.Users == null) { c.Users = all; c.DefaultUsers = def; } }
        }

        public static List<Record> SetupsUsing(GameIndex gi, Record mag, bool defaultOnly)
        {
            List<Record> r = new List<Record>();
            if (gi == null || mag == null) return r;
            Cache c = Of(gi);
            EnsureUsers(gi, c);
            lock (c.Sync)
            {
                List<Record> found;
                // Copied out so callers cannot change the cached lists.
                if ((defaultOnly ? c.DefaultUsers : c.Users).TryGetValue(mag.Id, out found)) r.AddRange(found);
            }
            return r;
        }

        // Weapons whose setup uses this magazine.
        public static List<Record> WeaponsUsing(GameIndex gi, Record mag, bool defaultOnly)
        {
            List<Record> r = new List<Record>();
            foreach (Record setup in SetupsUsing(gi, mag, defaultOnly))
                foreach (Record w in gi.LinkedFrom(setup))
                    if (w.Group == ItemGroup && !r.Contains(w)) r.Add(w);
            return r;
        }

        public static bool IsSetupCapacity(EditEntry e)
        {
            // Only a top-level MaxAmmo counts. A MaxAmmo nested under another field does not.
            return e != null && e.Group == SetupGroup && e.Path.Count == 1 && e.Path[0] == "MaxAmmo";
        }

        public const string ViaDefault = "item.GeneralWeaponSetup.Magazine";
        public const string ViaExtra = "item.GeneralWeaponSetup.Magazines";
        public const string ViaNoMagazine = "item.GeneralWeaponSetup.NoMagazine";
        public const string SetupGroup = "WeaponData/WeaponGeneralSetupPrototypes";
        public const string ItemGroup = "ItemPrototypes";
        public const string FieldId = "weapon.magazine";
        public const string ExtraFieldId = "weapon.magazine.extra";

        // The FireInterval at or below which a semi-auto weapon counts as fast.
        public const double ClickInterval = 0.15;

        public static bool IsFireSemiOnly(GameIndex gi, Record setup)
        {
            if (gi == null || setup == null || setup.Group != SetupGroup) return false;
            CfgNode fts = Inherited(gi, setup, new[] { "FireTypes" });
            if (fts == null || fts.Kids == null || fts.Kids.Count == 0) return false;
            // Every entry must be a plain SemiAutomatic. One other type, or an empty list, means
            // not semi-only.
            foreach (CfgNode t in fts.Kids) if (t.Kids != null || t.Value != "EFireType::SemiAutomatic") return false;
            return true;
        }

        // The inherited FireInterval as a number, or null when the setup has
        // none or it cannot be read.
        public static double? FireInterval(GameIndex gi, Record setup)
        {
            if (gi == null || setup == null || setup.Group != SetupGroup) return null;
            CfgNode n = Inherited(gi, setup, new[] { "FireInterval" });
            if (n == null || n.Kids != null) return null;
            try { return Cfg.ValueLexer.Scalar(n.Value); } catch { return null; }
        }

        // Null unless this setup is a semi-auto one; otherwise which bucket it lands in:
        //   "semiauto"      - FireInterval <= 0.15
        //   "semiauto.slow" - slower than that
        public static string FireNote(GameIndex gi, Record setup)
        {
            if (!IsFireSemiOnly(gi, setup)) return null;
            double? fi = FireInterval(gi, setup);
            if (fi == null) return null;
            // The bound is inclusive: 0.15 gives "semiauto" and 0.16 gives "semiauto.slow". A
            // semi-auto setup without a readable interval gets no note.
            return fi.Value <= ClickInterval ? "semiauto" : "semiauto.slow";
        }
    }
}
