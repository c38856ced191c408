/*
 * Lazily builds, once, lookup tables from the field catalog and the "query" section of
 * aliases.json, then answers word lookups against them. Each lookup calls Load first, and Load
 * fills every table under a lock, assigning fields last. That makes a non-null fields the sign
 * that all the tables are ready. Field phrases are compared after Norm, but alias words are only
 * lowercased. Near and Collisions walk the catalog itself rather than the tables.
 */
using System;
using System.Collections.Generic;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Index
{
    /// <summary>Lexicon lookups: words the parser may meet, already lowercased and normalised.</summary>
    public static class QueryLexicon
    {
        // Phrase to field id. A query word is matched when it equals the whole normalised phrase, not
        // a part of it: "time" is time on the last pickup, but not "timer" and not "reload time" on a
        // turret.
        static Dictionary<string, string> fields;
        /// <summary>
        /// These map a lowercased alias word to the canonical id it stands for.
        /// </summary>
        static Dictionary<string, string> keys;
        static Dictionary<string, string> flags;
        static Dictionary<string, string> kinds;
        /// <summary>
        /// Negating words, lowercased.
        /// </summary>
        static HashSet<string> nots;
        static Dictionary<string, string> bools;
        /// <summary>
        /// Per field id, the lowercased unit words that field accepts.
        /// </summary>
        static Dictionary<string, HashSet<string>> units;
        /// <summary>
        /// Unit words tied to no field; only IsAnyUnit reads them.
        /// </summary>
        static HashSet<string> otherUnits;
        static readonly object Gate = new object();

        public static string Norm(string s) { return GameIndex.Normalize(s); }

        static void Load()
        {
            lock (Gate)
            {
                // Once fields is set, every later call returns here without rebuilding.
                if (fields != null)
                    return;
                // The first field to claim a phrase keeps it. Catalog order and then "uk" before
                // "en" decide, so a phrase shared by two fields resolves to the earlier one.
                // Phrases that normalise to empty are skipped.
                var f = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (var fd in Edit.FieldCatalog.All())
                    foreach (var lang in new[] { "uk", "en" })
                        foreach (var p in fd.QueryWords(lang))
                        {
                            var n = Norm(p);
                            if (n.Length > 0 && !f.ContainsKey(n))
                                f[n] = fd.Id;
                        }

                // A missing "query" section gives an empty object, so every alias table ends up
                // empty rather than null.
                var root = Json.ParseObject(Strings.ResourceText("aliases.json")).Obj("query") ?? new JObject();
                keys = Words(root.Obj("keys"));
                flags = Words(root.Obj("flags"));
                kinds = Words(root.Obj("kinds"));
                nots = new HashSet<string>(StringComparer.Ordinal);
                var not = root.Obj("not");
                if (not != null)
                    foreach (var lang in not.Keys)
                        foreach (var w in not.Arr(lang))
                            nots.Add(((string)w).ToLowerInvariant());
                bools = new Dictionary<string, string>(StringComparer.Ordinal);
                var b = root.Obj("bools");
                if (b != null)
                    foreach (var want in b.Keys)
                        foreach (var w in b.Arr(want))
                            bools[((string)w).ToLowerInvariant()] = want;
                units = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
                var us = root.Obj("units");
                if (us != null)
                    foreach (var fieldId in us.Keys)
                    {
                        var set = new HashSet<string>(StringComparer.Ordinal);
                        var langs = us.Obj(fieldId);
                        foreach (var lang in langs.Keys)
                            foreach (var w in langs.Arr(lang))
                                set.Add(((string)w).ToLowerInvariant());
                        units[fieldId] = set;
                    }

                // The fields' own units count as units, and a percentage too, so "10%" is accepted and
                // never reported as unknown.
                foreach (var fd in Edit.FieldCatalog.All())
                {
                    HashSet<string> set;
                    // Fields without an aliases entry still get a set, so their catalog units are
                    // found by IsUnitOf.
                    if (!units.TryGetValue(fd.Id, out set)) { set = new HashSet<string>(StringComparer.Ordinal); units[fd.Id] = set; }
                    foreach (var lang in new[] { "uk", "en" })
                    {
                        var u = fd.Unit(lang);
                        if (!string.IsNullOrEmpty(u))
                            set.Add(u.ToLowerInvariant());
                    }
                    // Percent fields accept "%", so "10%" is recognised as a unit.
                    if (fd.Kind == "percent")
                        set.Add("%");
                }
                otherUnits = new HashSet<string>(StringComparer.Ordinal);
                var ou = root.Obj("otherUnits");
                if (ou != null)
                    foreach (var lang in ou.Keys)
                        foreach (var w in ou.Arr(lang))
                            otherUnits.Add(((string)w).ToLowerInvariant());
                // Assigned last so that if anything above throws, fields stays null and the next
                // call builds every table again from the start.
                fields = f;
            }
        }

        /// <summary>
        /// Expects {id: {lang: [words]}} and maps each lowercased word to its id, with later
        /// duplicates winning. A null object gives an empty map.
        /// </summary>
        static Dictionary<string, string> Words(JObject o)
        {
            var d = new Dictionary<string, string>(StringComparer.Ordinal);
            if (o == null) return d;
            foreach (var want in o.Keys)
            {
                var arr = o.Obj(want);
                foreach (var lang in arr.Keys)
                    foreach (var w in arr.Arr(lang))
                        d[((string)w).ToLowerInvariant()] = want;
            }
            return d;
        }

        /// <summary>
        /// Field normalises the whole phrase; the other lookups only lowercase the word.
        /// </summary>
        public static string Field(string phrase) { Load(); string id; return fields.TryGetValue(Norm(phrase), out id) ? id : null; }
        public static string Key(string word) { Load(); string id; return keys.TryGetValue(word.ToLowerInvariant(), out id) ? id : null; }
        public static string Flag(string word) { Load(); string id; return flags.TryGetValue(word.ToLowerInvariant(), out id) ? id : null; }
        public static string Kind(string word) { Load(); string id; return kinds.TryGetValue(word.ToLowerInvariant(), out id) ? id : null; }
        public static bool IsNot(string word) { Load(); return nots.Contains(word.ToLowerInvariant()); }
        /// <summary>The canonical value of a boolean-valued word.</summary>
        public static string Bool(string word) { Load(); string w; return bools.TryGetValue(word.ToLowerInvariant(), out w) ? w : null; }

        public static bool IsUnitOf(string fieldId, string unit)
        {
            Load();
            HashSet<string> set;
            // A null unit or a field id with no unit set both give false.
            return unit != null && units.TryGetValue(fieldId, out set) && set.Contains(unit.ToLowerInvariant());
        }

        /// <summary>Any unit at all, valid for some field. Used only to judge an unknown term.</summary>
        public static bool IsAnyUnit(string word)
        {
            Load();
            var w = word.ToLowerInvariant();
            // Checks the unattached units first, then each field's set, so a unit valid for any
            // field counts.
            if (otherUnits.Contains(w))
                return true;
            foreach (var kv in units)
                if (kv.Value.Contains(w))
                    return true;
            return false;
        }

        /// <summary>The nearest lexicon word within edit distance 2, or null.</summary>
        public static string Near(string word)
        {
            Load();
            var w = Norm(word);
            // Words shorter than three characters after normalising never get a suggestion.
            if (w.Length < 3)
                return null;
            string best = null;
            // Starting at 3 keeps only distances below 3. The strict comparison keeps the first
            // phrase found on a tie, and the phrase is returned lowercased but not normalised.
            int bestD = 3;
            foreach (var fd in Edit.FieldCatalog.All())
                foreach (var lang in new[] { "uk", "en" })
                    foreach (var p in fd.QueryWords(lang))
                    {
                        var n = Norm(p);
                        var d = Present.Fuzzy.Distance(w, n, 2);
                        if (d < bestD) { bestD = d; best = p.ToLowerInvariant(); }
                    }
            return best;
        }

        /// <summary>Two fields sharing a phrase reachable from a common card.</summary>
        public static List<string> Collisions()
        {
            // Collisions does not need Load; it groups the catalog's phrases directly.
            var bad = new List<string>();
            var owners = new Dictionary<string, List<Edit.FieldDef>>(StringComparer.Ordinal);
            foreach (var fd in Edit.FieldCatalog.All())
                foreach (var lang in new[] { "uk", "en" })
                    foreach (var p in fd.QueryWords(lang))
                    {
                        var n = Norm(p);
                        List<Edit.FieldDef> who;
                        // Each normalised phrase gets a list of its owning fields, with each field
                        // listed once even if both languages share the phrase.
                        if (!owners.TryGetValue(n, out who)) { who = new List<Edit.FieldDef>(); owners[n] = who; }
                        if (!who.Contains(fd))
                            who.Add(fd);
                    }
            // One line "phrase: idA / idB" is added for every card a pair of owners shares, so a
            // pair sharing two cards is listed twice.
            foreach (var kv in owners)
                for (int i = 0; i < kv.Value.Count; i++)
                    for (int j = i + 1; j < kv.Value.Count; j++)
                        foreach (var card in kv.Value[i].Cards)
                            if (kv.Value[j].Cards.Contains(card))
                                bad.Add(kv.Key + ": " + kv.Value[i].Id + " / " + kv.Value[j].Id);
            return bad;
        }
    }
}
