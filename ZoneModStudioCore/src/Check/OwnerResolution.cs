using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Check
{
    // One node that a mod's edit touched. Path is the on-disk coordinate.
    public sealed class CheckLeaf
    {
        public string Folder;
        public string Pack;
        public string Group;        // on-disk group name
        public string Root;         // our own root id, not Sid
        public System.Collections.Generic.List<string> Path = new System.Collections.Generic.List<string>();
        public string Value;
        public string Vanilla;
        public string FieldId;
        public Model.Record Record;
        public bool Inheritor;
        public string Key { get { return Pack + "|" + Group + ".cfg.bin|" + Root + "|" + string.Join("/", Path.ToArray()); } }
    }

    public static class Owners
    {
        public static string FieldOf(EditEntry e)
        {
            if (e == null) return null;
            string stored = e.Raw == null ? null : e.Raw.Str("fieldId");
            // A stored field id takes priority over a lookup by path.
            if (stored != null) return stored;
            FieldDef def = FieldCatalog.ByPath(e.Group, e.Path);
            return def == null ? null : def.Id;
        }

        // A magazine edit's owner is a weapon that uses it. Among the visible, named weapons
        // the first without a same-named ancestor answers; otherwise the first named one is
        // answered by its same-named ancestor.
        public static Record MagazineWeapon(GameIndex gi, Record mag, string lang, bool defaultOnly)
        {
            if (gi == null || mag == null || mag.Group != "ItemPrototypes" || !Magazines.IsMagazine(gi, mag)) return null;
            Record firstNamed = null;
            foreach (Record w in Magazines.WeaponsUsing(gi, mag, defaultOnly))
            {
                if (w.Hidden) continue;
                if (w.NameUk == null && w.NameEn == null) continue;
                if (gi.SameNameAncestor(w, lang) == null) return w;
                if (firstNamed == null) firstNamed = w;
            }
            // If no weapon lacks a same-named ancestor, the first named weapon's ancestor is used,
            // or the weapon itself.
            return firstNamed != null ? gi.SameNameAncestor(firstNamed, lang) ?? firstNamed : null;
        }

        public static Record Of(GameIndex gi, Record r, string lang) { return Of(gi, r, lang, null); }

        // The field decides where the owner is: a magazine field asks for the weapon outright,
        // a named record answers itself, and otherwise the records linking to it are walked
        // up to three steps away.
        public static Record Of(GameIndex gi, Record r, string lang, string fieldId)
        {
            if (r == null) return null;
            if (fieldId == "weapon.magazine")
            {
                Record asked = MagazineWeapon(gi, r, lang, true);
                // If no default weapon is found, the checks below still run.
                if (asked != null) return asked;
            }
            // A hidden named record does not answer for itself and falls through to the search.
            if (r.NameUk != null || r.NameEn != null || r.Kind == "trader") { if (!r.Hidden) return r; }
            if (r.Group == "ItemPrototypes" && Magazines.IsMagazine(gi, r))
            {
                // A magazine alone names no owner: a weapon that loads it answers, first among
                // the default ones, then among all.
                foreach (bool def in new bool[] { true, false })
                {
                    Record own = MagazineWeapon(gi, r, lang, def);
                    if (own != null) return own;
                }
            }
            // Ids already visited are skipped, so cycles in the links cannot loop and each record
            // is looked at once.
            System.Collections.Generic.HashSet<int> seen = new System.Collections.Generic.HashSet<int> { r.Id };
            System.Collections.Generic.List<Record> frontier = new System.Collections.Generic.List<Record> { r };
            Record nearest = null;
            for (int d = 0; d < 3; d++)
            {
                System.Collections.Generic.List<Record> next = new System.Collections.Generic.List<Record>();
                foreach (Record x in frontier)
                {
                    foreach (Record p in gi.LinkedFrom(x))
                    {
                        if (!seen.Add(p.Id)) continue;
                        if ((p.NameUk != null || p.NameEn != null || p.Kind == "trader") && !p.Hidden)
                        {
                            // "other" records are never returned at once, but can still be kept as
                            // the nearest.
                            if (gi.SameNameAncestor(p, lang) == null && p.Kind != "other") return p;
                            // Otherwise the first named record at this distance is kept and
                            // answered by its same-named ancestor.
                            if (nearest == null) nearest = p;
                        }
                        next.Add(p);
                    }
                }
                // The search stops at the first distance that has any named record, so a nearer
                // match beats a farther one.
                if (nearest != null) return gi.SameNameAncestor(nearest, lang) ?? nearest;
                frontier = next;
            }
            return null;
        }
    }
}
