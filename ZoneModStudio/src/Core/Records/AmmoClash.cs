/*
 * Builds and words the E52 error, raised when a round's caliber-and-type pair declared in this
 * project is already declared somewhere else. The Args overloads pack a four-element array: pair,
 * record id, then ready-made source text in Ukrainian and English. Why later unpacks that array,
 * uses Find to locate the project's own round, and writes the message. The message also lists the
 * other ammo types still free at that caliber, which gives the user a way out.
 */
using System.Collections.Generic;
using System.Text;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Records
{
    /// <summary>The same round declared twice — in this mod and elsewhere.</summary>
    public static class AmmoClash
    {
        /// <summary>The round at the pair in this project; the exact one by record when known.</summary>
        public static OwnRecord Find(GameIndex gi, Project p, string pair, string recordId)
        {
            // Without a project there is nothing to search, so the result is null.
            if (p == null)
            {
                return null;
            }
            // The exact record id wins; scanning is the fallback when the id is null or no longer
            // in the project.
            JObject rec = recordId == null ? null : p.FindRecord(recordId);
            if (rec != null)
            {
                return new OwnRecord(rec);
            }
            foreach (JObject o in p.Records)
            {
                OwnRecord r = new OwnRecord(o);
                // Only clone records that are ammo with a known type count. The first one, in
                // project order, whose computed pair key equals the pair is returned.
                if (r.Kind == "clone" && WeaponSpec.IsAmmo(r) && WeaponSpec.AmmoType(r) != null
                    && WeaponCatalog.PairKey(WeaponSpec.EffectiveCaliber(gi, r), WeaponSpec.AmmoType(r)) == pair)
                {
                    return r;
                }
            }
            return null;
        }

        /// <summary>Whom the clash was with, kept as ready text in both languages.</summary>
        public static string[] Args(string pair, string recordId, SidHolder who)
        {
            // The source text sits at index 2 for Ukrainian and index 3 for English. A null holder
            // leaves both null, and Why then falls back to the generic "other" source.
            return new string[] { pair, recordId, who == null ? null : Describe(who, "uk"), who == null ? null : Describe(who, "en") };
        }

        /// <summary>The game's own round at this pair, looked up in the catalog.</summary>
        public static string[] Args(GameIndex gi, string pair, string recordId)
        {
            AmmoRec rec;
            // The pair is described as the game's own round only when the catalog knows it;
            // otherwise the "own" wording is used.
            if (gi != null && WeaponCatalog.Of(gi).Pairs.TryGetValue(pair, out rec))
            {
                return new string[]
                {
                    pair,
                    recordId,
                    string.Format(Strings.Get("uk", "err.E52.src.game"), Quotes.Inner(rec.R.Display("uk"), "uk")),
                    string.Format(Strings.Get("en", "err.E52.src.game"), Quotes.Inner(rec.R.Display("en"), "en"))
                };
            }
            return Args(pair, recordId, new SidHolder { Kind = "own" });
        }

        public static string[] Args(string pair, string recordId, string modName)
        {
            // The same mod name fills both language templates.
            return new string[] { pair, recordId, string.Format(Strings.Get("uk", "err.E52.src.mod"), modName), string.Format(Strings.Get("en", "err.E52.src.mod"), modName) };
        }

        private static string Describe(SidHolder h, string lang)
        {
            switch (h.Kind)
            {
                case "game": return string.Format(Strings.Get(lang, "err.E52.src.game"), h.Name);
                case "project": return string.Format(Strings.Get(lang, "err.E52.src.project"), h.Name);
                case "own": return Strings.Get(lang, "err.E52.src.own");
                // Any other kind counts as a mod when it carries a name; an unnamed one gets the
                // generic "other" text.
                default: return string.IsNullOrEmpty(h.Name) ? Strings.Get(lang, "err.E52.src.other") : string.Format(Strings.Get(lang, "err.E52.src.mod"), h.Name);
            }
        }

        /// <summary>The full text: named, and a concrete way out — "you may declare X or Y instead".</summary>
        public static string Why(GameIndex gi, Project p, string[] args, string lang)
        {
            // Anything shorter than the four-element Args layout, or with no pair, yields no text.
            if (args == null || args.Length < 4 || args[0] == null)
            {
                return null;
            }
            string[] pp = args[0].Split('|');
            // The pair must split on '|' into exactly two parts: the caliber first, the type
            // second.
            if (pp.Length != 2)
            {
                return null;
            }
            OwnRecord owner = Find(gi, p, args[0], args[1]);
            string cal = WeaponKinds.CaliberLabel(pp[0], lang);
            string type = Strings.Get(lang, WeaponKinds.TypeKey(pp[1]));
            string who = lang == "uk" ? args[2] : args[3];
            if (who == null)
            {
                who = Strings.Get(lang, "err.E52.src.other");
            }
            string withWho = who;
            // The owner's display name is preferred; without an owner, the caliber label and type
            // name stand in, for example "<caliber> <type>".
            string named = owner == null ? cal + " " + type : owner.Display(lang);
            StringBuilder sb = new StringBuilder();
            sb.Append(string.Format(Strings.Get(lang, "err.E52.named"), Quotes.Inner(named, lang), cal, type, withWho));
            // which of yours at this caliber are free — so the error shows the way out
            List<string> free = gi == null ? new List<string>() : WeaponSpec.FreeTypes(gi, p, null, pp[0], owner == null ? null : owner.Id);
            // The clashing type itself is dropped so it is never offered as the way out.
            free.Remove(pp[1]);
            sb.Append(' ');
            if (free.Count == 0)
            {
                sb.Append(string.Format(Strings.Get(lang, "err.E52.nofree"), cal, withWho));
            }
            else
            {
                List<string> names = new List<string>();
                foreach (string t in free)
                {
                    names.Add(Quotes.Q(Strings.Get(lang, WeaponKinds.TypeKey(t)), lang));
                }
                sb.Append(string.Format(Strings.Get(lang, "err.E52.free"), string.Join(", ", names.ToArray())));
            }
            return sb.ToString();
        }
    }
}
