/*
 * Keeps a project weapon's ammunition on sale at the traders that sell the weapon. Pick chooses
 * which ammo record carries the trader entries, and Target resolves that record or creates an
 * addition for game ammo. Selling checks that every weapon trader entry is mirrored there. Apply
 * either adds the missing entries, each tagged with the weapon id under "by", or removes every
 * entry carrying that tag. On removal, an addition that was made for the weapon and is left empty
 * is deleted.
 */
using System;
using System.Collections.Generic;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Records
{
    /// <summary>Sale of a weapon's ammunition at the traders that sell the weapon.</summary>
    public static class WeaponSales
    {
        /// <summary>
        /// Passed with 1d to WhereOps.AddTrader for every entry Apply adds.
        /// </summary>
        public const int Min = 30;
        public const int Max = 90;

        // Tag on a trader entry: which weapon added it.
        public const string By = "by";

        /// <summary>The record that carries the trader entries: the own ammo record if there is one, otherwise the game's ammo.</summary>
        public static WType Pick(GameIndex gi, Project p, OwnRecord w)
        {
            // An own type whose record exists is preferred over game ammo. An own type whose
            // record is missing is skipped by both loops, because the second loop needs a null
            // OwnId.
            List<WType> ts = WeaponSpec.EffectiveTypes(gi, p, w);
            foreach (WType t in ts)
            {
                if (t.OwnId != null && p != null && p.FindRecord(t.OwnId) != null)
                {
                    return t;
                }
            }
            foreach (WType t in ts)
            {
                if (t.OwnId == null && t.Vanilla != null)
                {
                    return t;
                }
            }
            return null;
        }

        /// <summary>The ammo name the trader list shows.</summary>
        public static string AmmoName(GameIndex gi, Project p, OwnRecord w, string lang)
        {
            WType t = Pick(gi, p, w);
            if (t == null)
            {
                return null;
            }
            if (t.OwnId != null)
            {
                // Pick returns an own type only after finding its record in a non-null project, so
                // this lookup succeeds.
                return new OwnRecord(p.FindRecord(t.OwnId)).Display(lang);
            }
            return WeaponNames.Ammo(t.Vanilla, WeaponSpec.EffectiveCaliber(gi, w), t.Type, lang, false);
        }

        public static JObject Target(GameIndex gi, Project p, OwnRecord w, bool create)
        {
            WType t = Pick(gi, p, w);
            if (t == null || p == null)
            {
                return null;
            }
            if (t.OwnId != null)
            {
                return p.FindRecord(t.OwnId);
            }
            // For game ammo the entries live in an addition record. It is created only when asked,
            // and is marked "for" the weapon so Apply can delete it later.
            JObject a = WhereOps.FindAddition(p, t.Vanilla);
            if (a == null && create)
            {
                a = WhereOps.NewAddition(p, t.Vanilla);
                a["for"] = w.Id;
                p.UpsertRecord(a);
            }
            return a;
        }

        private static bool Has(JObject target, WhereEntry e)
        {
            // A match needs the same trader and pack; ranks are ignored.
            foreach (WhereEntry w in WhereOps.Traders(target))
            {
                if (w.Trader == e.Trader && w.Pack == e.Pack)
                {
                    return true;
                }
            }
            return false;
        }

        public static bool Selling(GameIndex gi, Project p, OwnRecord w)
        {
            List<WhereEntry> ws = WhereOps.Traders(w.Raw);
            // A weapon with no trader entries counts as not selling. Target is called without
            // creating anything, so checking never changes the project.
            JObject t = ws.Count == 0 ? null : Target(gi, p, w, false);
            if (t == null)
            {
                return false;
            }
            foreach (WhereEntry e in ws)
            {
                if (!Has(t, e))
                {
                    return false;
                }
            }
            return true;
        }

        public static void Apply(GameIndex gi, Project p, OwnRecord w, bool on)
        {
            if (on)
            {
                List<WhereEntry> ws = WhereOps.Traders(w.Raw);
                // Traders that the game index cannot resolve, or that are already present, are
                // skipped, so repeated calls add no duplicates.
                JObject t = ws.Count == 0 ? null : Target(gi, p, w, true);
                if (t == null)
                {
                    return;
                }
                foreach (WhereEntry e in ws)
                {
                    Record tr = TraderTargets.Trader(gi, e.Pack, e.Trader);
                    if (tr != null && !Has(t, e))
                    {
                        var rec = WhereOps.AddTrader(p, t, tr, 1d, Min, Max, e.Ranks);
                        // The tag lets the "off" path find exactly the entries this weapon added.
                        rec.Raw[By] = w.Id;
                    }
                }
                p.UpsertRecord(t);
                return;
            }
            // Iterates over a copy because records may be removed during the loop.
            foreach (JObject rec in new List<JObject>(p.Records))
            {
                List<object> where = rec.Arr("where");
                if (where == null)
                {
                    continue;
                }
                int n = where.Count;
                where.RemoveAll(delegate (object o)
                {
                    JObject br = o as JObject;
                    return br != null && br.Str(By) == w.Id;
                });
                // Records with nothing removed are left alone and are not saved again.
                if (where.Count == n)
                {
                    continue;
                }
                // Only an empty addition made for this weapon is deleted; every other changed
                // record is saved.
                if (rec.Str("kind") == "addition" && where.Count == 0 && rec.Str("for") == w.Id)
                {
                    p.RemoveRecord(rec.Str("id"));
                }
                else
                {
                    p.UpsertRecord(rec);
                }
            }
        }

        /// <summary>For whom an addition sits in the trader list: the display name of the weapon it was made for.</summary>
        public static string ForWeapon(Project p, JObject addition, string lang)
        {
            // A null addition, missing "for" or null project gives null instead of a name.
            string fid = addition == null ? null : addition.Str("for");
            JObject rec = fid == null || p == null ? null : p.FindRecord(fid);
            return rec == null ? null : new OwnRecord(rec).Display(lang);
        }
    }
}
