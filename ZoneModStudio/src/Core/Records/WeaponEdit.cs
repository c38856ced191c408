using System;
using System.Collections.Generic;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Records
{
    // Every weapon/ammo mutation, so the UI never pokes JObject paths itself. Weapon edits end in Done,
    // which drops an emptied weapon block and lets OwnEdit.SyncForks bring the record's twins along.
    public static class WeaponEdit
    {
        static JObject W(OwnRecord r) { return r.Raw.Ensure("weapon"); }
        static void Done(GameIndex gi, OwnRecord r) {
            // W() creates the weapon block even for calls that only remove keys, so an emptied
            // block is dropped here rather than left behind.
            if (r.Raw.Obj("weapon") is JObject o && o.Count == 0) r.Raw.Remove("weapon");
            OwnEdit.SyncForks(gi, r);
        }

        // ---- caliber ---------------------------------------------------------------------------

        public static void SetCaliber(GameIndex gi, OwnRecord r, string cal) {
            var inf = WeaponSpec.Info(gi, r);
            var w = W(r);
            // Choosing the donor's own caliber stores no override, so the record keeps following
            // the donor.
            if (cal == null || (inf != null && cal == inf.Caliber)) w.Remove("caliber");
            else w["caliber"] = cal;
            // Any own list is dropped because its entries belong to the old caliber; Entries then
            // falls back to the effective chain for the new one.
            w.Remove("ammoTypes");
            Done(gi, r);
        }

        /// The list the editor edits: own AmmoTypes verbatim, else the effective chain's entries.
        /// An explicitly empty own list is returned as empty.
        public static List<string> Entries(GameIndex gi, Project p, OwnRecord r) {
            var own = WeaponSpec.AmmoTypes(r);
            if (own != null) return own;
            var list = new List<string>();
            // Own items are listed by their OwnRef form, the same form ToggleType compares
            // against.
            foreach (var t in WeaponSpec.EffectiveTypes(gi, p, r)) list.Add(t.OwnId != null ? WeaponSpec.OwnRef(t.OwnId) : t.Type);
            return list;
        }

        /// Sets the list; null removes the key.
        public static void SetTypes(GameIndex gi, OwnRecord r, IList<string> entries) {
            var w = W(r);
            if (entries == null) w.Remove("ammoTypes"); else w["ammoTypes"] = new List<object>(entries);
            Done(gi, r);
        }

        /// Toggle one entry on the effective list and write the result back.
        public static void ToggleType(GameIndex gi, Project p, OwnRecord r, string entry, bool on) {
            var e = Entries(gi, p, r);
            if (on) { if (!e.Contains(entry)) e.Add(entry); } else e.Remove(entry);
            var inf = WeaponSpec.Info(gi, r);
            var donor = new List<string>();
            // The donor list only counts while the record has no caliber of its own; with an own
            // caliber nothing can match, so the list is always written, even when empty.
            if (inf != null && WeaponSpec.Caliber(r) == null)
                foreach (var t in inf.Types) donor.Add(t[0]);
            // Equality is order-insensitive: same count plus containment both ways. Any own
            // reference in the list blocks the revert, even if the set otherwise matches.
            SetTypes(gi, r,
                donor.Count > 0 && donor.Count == e.Count && donor.TrueForAll(e.Contains) && e.TrueForAll(donor.Contains) && e.TrueForAll(x => WeaponSpec.OwnId(x) == null)
                    ? null                  // the "revert-to-me" case — drop the key, don't re-spell the donor
                    : e);
        }

        // ---- built-ins -------------------------------------------------------------------------

        /// Replaces the slot's entry; FromSetup/FromLayer are written out verbatim.
        public static void SetBuiltin(GameIndex gi, OwnRecord r, string slot, WElem e) {
            var w = W(r);
            var arr = new List<object>();
            // Other slots' entries are kept as they are, so each slot holds at most one entry; a
            // null element just clears the slot.
            foreach (var b in WeaponSpec.Builtins(r)) if (b.Slot != slot) arr.Add(b.Raw);
            if (e != null) {
                var o = new JObject();
                o["slot"] = slot;
                o["attach"] = e.Attach;
                o["socket"] = e.Socket;
                o["from"] = e.FromSetup;
                o["fromLayer"] = e.FromLayer;
                arr.Add(o);
            }
            if (arr.Count == 0) w.Remove("builtin"); else w["builtin"] = arr;
            Done(gi, r);
        }

        // ---- magazine --------------------------------------------------------------------------

        /// "Base rifle's" — drops the own magazine block AND the mapped field, so the base donor's count comes back.
        public static void SetMagBase(GameIndex gi, OwnRecord r) {
            W(r).Remove("magazine"); r.RemoveField("mag", new[] { "Magazine", "MaxAmmo" }); Done(gi, r);
        }

        public static void SetMagOwn(GameIndex gi, OwnRecord r, int count) {
            var inf = WeaponSpec.Info(gi, r);
            if (inf == null || !inf.HasMag) throw new ZmsException("E53", "no magazine", null);
            // Counts must lie within 1 to 255; 0 and 256 both throw.
            if (count < 1 || count > 255) throw new ZmsException("E21", "weapon.magazine = " + count.ToString(System.Globalization.CultureInfo.InvariantCulture) + " is outside 1…255", null);
            var mag = new JObject();
            mag["own"] = (long)count;
            W(r)["magazine"] = mag;
            // The previous value is vanilla's mapped field if present, else the donor's count,
            // written with invariant digits.
            string was = OwnEdit.Vanilla(gi, r, "mag", new[] { "Magazine", "MaxAmmo" }) ?? inf.MagCount.ToString(System.Globalization.CultureInfo.InvariantCulture);
            r.SetField("mag", new[] { "Magazine", "MaxAmmo" }, "int", count, was, "weapon.magazine");
            Done(gi, r);
        }

        public static void SetMagGame(GameIndex gi, OwnRecord r, WElem g) {
            var mag = new JObject();
            mag["game"] = g.Attach;
            mag["gameFrom"] = g.FromLayer;
            W(r)["magazine"] = mag;
            // A game magazine replaces any own count, so the mapped field goes as well.
            r.RemoveField("mag", new[] { "Magazine", "MaxAmmo" }); Done(gi, r);
        }

        // ---- pre-upgrades ----------------------------------------------------------------------

        public static string SetPreUpgrades(GameIndex gi, OwnRecord r, IList<string> picked)
        {
            var inf = WeaponSpec.Info(gi, r);
            // An empty or null pick clears the key and counts as success.
            if (picked == null || picked.Count == 0) { W(r).Remove("preUpgrades"); Done(gi, r); return null; }
            string err; var closed = WeaponSpec.PreClosure(gi, inf, picked, out err);
            // The limit of 16 and the tree check apply after closure, so prerequisites pulled in
            // count too. Failures come back as message keys and nothing is written.
            if (err != null || closed.Count > 16 || closed.Exists(s => !inf.Tree.Contains(s))) return "wpn.preupg.bad";
            // The order written is the donor's tree order.
            var arr = new List<string>();
            // Pick order is ignored; picking C then A writes A, C if the tree lists A first.
            foreach (var u in inf.Tree) if (closed.Contains(u)) arr.Add(u);
            if (WeaponSpec.PreSlotClash(gi, inf, r, arr) != null) return "wpn.preupg.slot";
            W(r)["preUpgrades"] = new List<object>(arr);
            Done(gi, r);
            return null;
        }

        // ---- ammo: bars ------------------------------------------------------------------------

        public static void SetUiBars(GameIndex gi, OwnRecord r, bool on) {
            // Only false is stored; on is the default, so it is shown by removing the key.
            if (on) W(r).Remove("uiBars"); else W(r)["uiBars"] = false;
            OwnEdit.UpdateBars(gi, r);
            Done(gi, r);
        }

        // ---- ammo: projectile / fits -----------------------------------------------------------

        /// Vanilla's Default projectile for this type in the ammo's effective caliber.
        /// A012 has no per-type projectile; shells follow the donor's fraction.
        public static string DefaultProjectile(GameIndex gi, OwnRecord r, string type)
        {
            string cal = WeaponSpec.EffectiveCaliber(gi, r);
            if (cal == "A012") return WeaponCatalog.ShotProjectile(WeaponCatalog.Fraction(OwnEdit.DonorTree(gi, r)));
            return WeaponCatalog.Of(gi).Projectile(cal, type ?? "Default");
        }

        public static void SetAmmoType(GameIndex gi, OwnRecord r, string type)
        {
            var ammo = r.Raw.Ensure("ammo");
            string cal = WeaponSpec.EffectiveCaliber(gi, r);
            ammo["type"] = type;
            // A012 keeps an existing projectile; any other caliber takes vanilla's per-type Default
            // so the pair stays coherent.
            if (cal != "A012" || string.IsNullOrEmpty(ammo.Str("projectile")))
                ammo["projectile"] = DefaultProjectile(gi, r, type);
        }

        public static void SetProjectile(OwnRecord r, string projectile)
        {
            r.Raw.Ensure("ammo")["projectile"] = projectile;
        }

        /// Whether the ammo fits vanilla weapons of its caliber.
        public static void SetFitsVanilla(OwnRecord r, bool on)
        {
            r.Raw.Ensure("ammo")["fitsVanilla"] = on;
        }

        /// Adds or removes this ammo on every own weapon of its caliber and stores each weapon.
        public static void SetFitsOwn(GameIndex gi, Project p, OwnRecord ammo, bool on)
        {
            string cal = WeaponSpec.EffectiveCaliber(gi, ammo);
            foreach (var w in WeaponSpec.OwnWeaponsOf(gi, p, cal)) {
                ToggleType(gi, p, w, WeaponSpec.OwnRef(ammo.Id), on);
                // ToggleType only edits the record, so each weapon is stored in the project here.
                p.UpsertRecord(w.Raw);
            }
        }
    }
}
