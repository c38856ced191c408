using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Edit
{
    // The magazines a weapon setup takes. The preinstalled ones come from the setup's
    // PreinstalledAttachmentsItemPrototypeSIDs. The ones it accepts apart from those come from its
    // CompatibleAttachments. A magazine's capacity sits in its own Magazine.MaxAmmo.
    public sealed class MagazineSet
    {
        /// <summary>
        /// The setup the set was resolved for, kept even when its group is not the setup group and
        /// both lists stay empty.
        /// </summary>
        public Record Setup;
        /// <summary>
        /// Only preinstalled magazines count here; a setup that only accepts extras still reads as
        /// having no magazine.
        /// </summary>
        public bool HasMagazine { get { return Default.Count > 0; } }
        public readonly List<Record> Default = new List<Record>();
        public readonly List<Record> Extra = new List<Record>();
    }

    public static class Magazines
    {
        // Why a weapon takes a magazine, by the route it took.
        public const string ViaDefault = "item.GeneralWeaponSetup.Magazine";
        public const string ViaExtra = "item.GeneralWeaponSetup.Magazines";
        public const string ViaNoMagazine = "item.GeneralWeaponSetup.NoMagazine";

        // The magazine's own capacity, and the weapon's MaxAmmo.
        public static readonly string[] CapacityPath = new[] { "Magazine", "MaxAmmo" };
        public static readonly string[] WeaponCapacityPath = new[] { "MaxAmmo" };

        public const string SetupGroup = "WeaponData/WeaponGeneralSetupPrototypes";
        public const string ItemGroup = "ItemPrototypes";
        public const string FieldId = "weapon.magazine";
        public const string ExtraFieldId = "weapon.magazine.extra";

        // A fire interval at or below this counts as fast semi-automatic fire.
        public const double ClickInterval = 0.15;

        // The cache rides on the index, so it is reaped with it.
        static readonly ConditionalWeakTable<GameIndex, Cache> Table = new ConditionalWeakTable<GameIndex, Cache>();

        sealed class Cache
        {
            public readonly object Sync = new object();
            public readonly Dictionary<int, MagazineSet> Sets = new Dictionary<int, MagazineSet>();
            public readonly Dictionary<int, bool> IsMag = new Dictionary<int, bool>();
            public Dictionary<string, Record> Items;
            public Dictionary<int, List<Record>> Users;
            public Dictionary<int, List<Record>> DefaultUsers;
        }

        static Cache Of(GameIndex gi)
        {
            // One cache per index instance; the factory runs only when the index has none yet.
            return Table.GetValue(gi, delegate (GameIndex x) { return new Cache(); });
        }

        // Dropped on a (re)load, so none of this can be read against records that are gone.
        public static void Drop(GameIndex gi)
        {
            Table.Remove(gi);
        }

        // A reference that names nothing usable: an unset one, or a breach that was never filled.
        static bool Usable(string sid)
        {
            // The comparison is ordinal and case-sensitive, so "None", "empty" and "Empty" are the
            // only placeholder spellings rejected.
            return !string.IsNullOrEmpty(sid) && sid != "None" && sid != "empty" && sid != "Empty";
        }

        // A referenced item by the name the game gave it, keeping its own layer first. The bare
        // name can match another pack's item of the same name.
        static Record Item(GameIndex gi, Cache c, string layer, string sid)
        {
            if (!Usable(sid)) return null;
            Dictionary<string, Record> map;
            lock (c.Sync)
            {
                // Built once under the lock and then only read, so lookups after it can run
                // outside the lock.
                if (c.Items == null)
                {
                    Dictionary<string, Record> m = new Dictionary<string, Record>(StringComparer.Ordinal);
                    foreach (Record r in gi.Records)
                    {
                        if (r.Group != ItemGroup) continue;
                        // Keys take the form "layer|key" for the record key and "layer|#sid" for
                        // the game name, so the two kinds never collide in one map.
                        string own = r.Layer + "|" + r.Key;
                        // The first record seen for a key wins; later duplicates in the same layer
                        // are ignored.
                        if (!m.ContainsKey(own)) m[own] = r;
                        if (r.Sid != null)
                        {
                            string named = r.Layer + "|#" + r.Sid;
                            if (!m.ContainsKey(named)) m[named] = r;
                        }
                    }

                    c.Items = m;
                }

                map = c.Items;
            }

            Record hit;
            // Order matters: own layer by key, own layer by name, then the base layer by key and
            // by name. A name "X" asked for in layer "mod" tries "mod|X", "mod|#X", "base|X",
            // "base|#X".
            if (map.TryGetValue(layer + "|" + sid, out hit)) return hit;
            if (map.TryGetValue(layer + "|#" + sid, out hit)) return hit;

            // Vanilla is the layer of last resort.
            if (map.TryGetValue("base|" + sid, out hit)) return hit;
            if (map.TryGetValue("base|#" + sid, out hit)) return hit;
            return null;
        }

        // The first tree in the line (the record, then its parent chain) that has the path. A leaf
        // the record does not name has to be read off a parent. The walk stays inside the record's
        // own group.
        public static CfgNode Inherited(GameIndex gi, Record r, IList<string> path)
        {
            Record cur = r;
            // The depth cap of 16 stops a parent cycle longer than one step from looping forever.
            for (int depth = 0; cur != null && depth < 16; depth++)
            {
                CfgNode t = null;
                // A tree that fails to load counts as not having the path, and the walk moves on
                // to the parent.
                try { t = gi.Tree(cur); }
                catch (Exception)
                {
                    t = null;
                }

                CfgNode found = t == null ? null : t.Find(path);
                if (found != null) return found;

                if (cur.ParentId < 0 || cur.ParentId >= gi.Records.Count) break;
                Record parent = gi.Records[cur.ParentId];
                // A parent in another group, or a record that names itself, ends the walk.
                if (parent.Group != r.Group || ReferenceEquals(parent, cur)) break;
                cur = parent;
            }

            return null;
        }

        // An item that is a magazine: its Slot, or failing that its AttachType, says so. Cached per
        // record.
        public static bool IsMagazine(GameIndex gi, Record r)
        {
            if (gi == null || r == null || r.Group != ItemGroup) return false;
            Cache c = Of(gi);
            lock (c.Sync)
            {
                bool cached;
                // The lookup and the store take the lock separately, so two threads may both
                // compute the same record; both store the same answer.
                if (c.IsMag.TryGetValue(r.Id, out cached)) return cached;
            }

            bool v;
            CfgNode sn = Inherited(gi, r, new[] { "Slot" });
            // A Slot that is present decides alone; AttachType is read only when there is no
            // scalar Slot at all.
            if (sn != null && sn.Kids == null) v = sn.Value == "EAttachSlot::Magazine";
            else
            {
                CfgNode at = Inherited(gi, r, new[] { "AttachType" });
                v = at != null && at.Kids == null && at.Value == "EAttachType::Magazine";
            }

            // The slot alone is worn by items that are not magazines. A magazine also carries a
            // capacity under Magazine.MaxAmmo.
            if (v)
            {
                CfgNode cap = Inherited(gi, r, CapacityPath);
                v = cap != null && cap.Kids == null;
            }

            lock (c.Sync) c.IsMag[r.Id] = v;
            return v;
        }

        // The item names a setup list carries, each once. An entry is either a bare name or an
        // object holding it under one of the SID leaves.
        static List<string> Sids(GameIndex gi, Record setup, string list, string leaf)
        {
            List<string> sids = new List<string>();
            CfgNode cfg = Inherited(gi, setup, new[] { list });
            if (cfg == null || cfg.Kids == null) return sids;
            foreach (CfgNode sid in cfg.Kids)
            {
                // For an object entry the given leaf wins, then AttachSID, then
                // AttachPrototypeSID.
                string name = sid.Kids == null ? sid.Value : (sid.Leaf(leaf) ?? sid.Leaf("AttachSID") ?? sid.Leaf("AttachPrototypeSID"));
                // Duplicates are dropped in first-seen order, so list order is kept.
                if (Usable(name) && !sids.Contains(name)) sids.Add(name);
            }

            return sids;
        }

        // Resolved once per setup and cached.
        public static MagazineSet OfSetup(GameIndex gi, Record setup)
        {
            if (gi == null || setup == null) return null;
            Cache c = Of(gi);
            lock (c.Sync)
            {
                MagazineSet hit;
                // A set computed by another thread between this check and the store below is
                // overwritten with an equal one.
                if (c.Sets.TryGetValue(setup.Id, out hit)) return hit;
            }

            MagazineSet s = new MagazineSet();
            s.Setup = setup;
            // Preinstalled first, so a preinstalled magazine never also reads as an extra.
            if (setup.Group == SetupGroup)
            {
                foreach (string sid in Sids(gi, setup, "PreinstalledAttachmentsItemPrototypeSIDs", "AttachSID"))
                {
                    Record r = Item(gi, c, setup.Layer, sid);
                    if (r != null && !s.Default.Contains(r) && IsMagazine(gi, r)) s.Default.Add(r);
                }

                foreach (string sid in Sids(gi, setup, "CompatibleAttachments", "AttachPrototypeSID"))
                {
                    Record r = Item(gi, c, setup.Layer, sid);
                    // An item already in Default or Extra is added only once, and Default beats
                    // Extra.
                    if (r != null && !s.Default.Contains(r) && !s.Extra.Contains(r) && IsMagazine(gi, r)) s.Extra.Add(r);
                }
            }

            // A setup outside the setup group is cached too, with both lists empty.
            lock (c.Sync) c.Sets[setup.Id] = s;
            return s;
        }

        public static MagazineSet OfWeapon(GameIndex gi, Record item)
        {
            if (gi == null || item == null || item.Group != ItemGroup) return null;
            return OfSetup(gi, gi.Linked(item, "GeneralWeaponSetup"));
        }

        // magazine → the setups that take it. With defaultOnly, only the setups where it is
        // preinstalled. Built in one pass over the data and cached.
        public static List<Record> SetupsUsing(GameIndex gi, Record mag, bool defaultOnly)
        {
            List<Record> hits = new List<Record>();
            if (gi == null || mag == null) return hits;

            Cache c = Of(gi);
            EnsureUsers(gi, c);
            lock (c.Sync)
            {
                List<Record> found;
                if ((defaultOnly ? c.DefaultUsers : c.Users).TryGetValue(mag.Id, out found))
                    hits.AddRange(found);
            }

            return hits;
        }

        static void Put(Dictionary<int, List<Record>> map, Record key, Record value)
        {
            List<Record> l;
            if (!map.TryGetValue(key.Id, out l))
            {
                l = new List<Record>();
                map[key.Id] = l;
            }

            if (!l.Contains(value)) l.Add(value);
        }

        static void EnsureUsers(GameIndex gi, Cache c)
        {
            lock (c.Sync)
            {
                // The scan runs outside the lock; if two threads race, the first to finish
                // publishes its maps and the other's are discarded.
                if (c.Users != null) return;
            }

            Dictionary<int, List<Record>> users = new Dictionary<int, List<Record>>();
            Dictionary<int, List<Record>> def = new Dictionary<int, List<Record>>();
            List<Record> setups = new List<Record>();
            foreach (Record r in gi.Records) if (r.Group == SetupGroup) setups.Add(r);

            foreach (Record s in setups)
            {
                MagazineSet set;
                // A setup that throws while resolving is left out of both maps, not fatal to the
                // whole pass.
                try { set = OfSetup(gi, s); }
                catch (Exception)
                {
                    continue;
                }

                foreach (Record m in set.Default)
                {
                    Put(users, m, s);
                    // Every default user is also recorded in the full user map, so the default map
                    // is a subset of it.
                    Put(def, m, s);
                }

                foreach (Record m in set.Extra) Put(users, m, s);
            }

            lock (c.Sync)
            {
                if (c.Users == null)
                {
                    c.Users = users;
                    c.DefaultUsers = def;
                }
            }
        }

        public static List<Record> WeaponsUsing(GameIndex gi, Record mag, bool defaultOnly)
        {
            List<Record> hits = new List<Record>();
            foreach (Record s in SetupsUsing(gi, mag, defaultOnly))
            {
                foreach (Record w in gi.LinkedFrom(s))
                    if (w.Group == ItemGroup && !hits.Contains(w)) hits.Add(w);
            }

            return hits;
        }

        // An edit of the weapon setup's own MaxAmmo.
        public static bool IsSetupCapacity(EditEntry e)
        {
            // Only a top-level MaxAmmo on the setup counts; nested paths ending in MaxAmmo do not.
            return e != null && e.Group == SetupGroup && e.Path.Count == 1 && e.Path[0] == "MaxAmmo";
        }

        // True when every fire type the setup lists, read off its parent chain if need be, is
        // semi-automatic.
        public static bool IsFireSemiOnly(GameIndex gi, Record setup)
        {
            if (gi == null || setup == null || setup.Group != SetupGroup) return false;
            CfgNode t = Inherited(gi, setup, new[] { "FireTypes" });
            // An empty or missing FireTypes list is not semi-only, so the check needs at least one
            // listed type.
            if (t == null || t.Kids == null || t.Kids.Count == 0) return false;
            foreach (CfgNode k in t.Kids)
            {
                // Any object entry or any other fire type makes the setup not semi-only.
                if (k.Kids != null || k.Value != "EFireType::SemiAutomatic") return false;
            }

            return true;
        }

        // FireInterval, off the same parent chain. Null when there is no readable number to act on.
        public static double? FireInterval(GameIndex gi, Record setup)
        {
            if (gi == null || setup == null || setup.Group != SetupGroup) return null;
            CfgNode t = Inherited(gi, setup, new[] { "FireInterval" });
            if (t == null || t.Kids != null) return null;
            try { return ValueLexer.Scalar(t.Value); }
            catch (System.Exception)
            {
                return null;
            }
        }

        // What to say about semi-automatic fire, as a string key, or null when there is nothing to
        // say.
        public static string FireNote(GameIndex gi, Record setup)
        {
            if (!IsFireSemiOnly(gi, setup)) return null;
            double? interval = FireInterval(gi, setup);
            if (interval == null) return null;
            // The bound is inclusive: an interval of exactly 0.15 gives "semiauto", 0.16 gives
            // "semiauto.slow".
            return interval.Value <= ClickInterval ? "semiauto" : "semiauto.slow";
        }
    }
}
