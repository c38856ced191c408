using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Present
{
    // a vendor's spawn key decoded back into what it is: a role, a place, a faction, a
    // speciality, a trade profile, a variant and the person, with whatever is left over kept
    // as raw words.
    //
    // the key is cut into words at '_' and at case and digit transitions, and the longest run
    // of up to three words that names something is taken first.
    public static class TraderLabels
    {
        static readonly Dictionary<string, string> RoleWords = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            {"Trader","trader"}, {"Medic","medic"}, {"Technician","technician"},
            {"Bartender","bartender"}, {"Barman","bartender"}, {"Guide","guide"}
        };

        // the places a shop can stand in, with the game's alternate spellings.
        static readonly Dictionary<string, string> PlaceWords = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            {"NewbeeVillage","rookievillage"}, {"NewbieVillage","rookievillage"},
            {"Zalesie","zalissya"}, {"ChemicalPlant","chemicalplant"}, {"Terikon","slagheap"},
            {"Terricon","slagheap"}, {"Asylum","shelter"}, {"Ikar","icarus"}, {"Sultansk","sultansk"},
            {"Shevchenko","shevchenko"}, {"Malakhit","malachite"}, {"CementPlant","cementfactory"},
            {"RostokArena","rostokarena"}, {"Rostok","rostok"}, {"Yanov","yaniv"}, {"Pripyat","prypiat"},
            {"RedForest","redforest"}, {"Varta","ward"}
        };

        static readonly Dictionary<string, string> FactionWords = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            {"Duty","duty"}, {"Freedom","freedom"}, {"Mercenary","mercenaries"},
            {"Mercenaries","mercenaries"}, {"Militaries","military"}, {"Bandit","bandits"},
            {"Scientists","scientists"}, {"Spark","spark"}, {"Corpus","corps"}
        };

        static readonly Dictionary<string, string> SpecWords = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            {"Armor","armor"}, {"NATO","nato"}, {"Soviet","soviet"}
        };

        // the trade profile a key names.
        static readonly Dictionary<string, string> ProfileWords = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            {"BasicTrader","basic"}, {"GeneralNPC","npc"}, {"NoTrade","notrade"},
            {"TraderNPC","service"}, {"AllTraderNPC","service"}, {"BaseTraderNPC","service"},
            {"TradeTest","test"}, {"RC","service"}
        };

        // a word is a run of upper-case letters ended by a capitalised word, a number or the
        // end ('TWO' out of 'TWOPrototype'), a capital with its lower-case letters, a run of
        // upper-case letters, or a number.
        static readonly Regex WordRx = new Regex(
            @"[A-Z]{2,}(?=[A-Z][a-z]|[0-9]|$)|[A-Z]?[a-z]+|[A-Z]+|[0-9]+",
            RegexOptions.CultureInvariant);

        static readonly Regex VariantRx = new Regex(@"^(SQ|MQ|EQ|Stage)[0-9]+$", RegexOptions.CultureInvariant);

        public static TraderSid Parse(string key)
        {
            var t = new TraderSid();
            // A null or empty key gives an empty sid with every part null.
            if (string.IsNullOrEmpty(key)) return t;

            // '<key>_TradePrototype' is parsed as its stem.
            string stem = key.Replace("_TradePrototype", "");

            var words = new List<string>();
            // A "_" marker goes after each piece's words, so that no phrase joined later runs
            // across an underscore.
            foreach (var piece in stem.Split(new[] { '_' }, StringSplitOptions.RemoveEmptyEntries))
            {
                foreach (Match w in WordRx.Matches(piece)) words.Add(w.Value);
                words.Add("_");
            }

            var rest = new List<string>();
            // The index moves forward by the number of words each branch consumes, never by a
            // fixed step.
            for (int i = 0; i < words.Count; )
            {
                if (words[i] == "_") { i++; continue; }

                // the longest span that names something first, so 'CementPlant' is one place
                // and not 'Cement' plus 'Plant'.
                int took = 0;
                // The window is capped by the words that are left, so a key ending in two words
                // tries two and then one.
                for (int len = Math.Min(3, words.Count - i); len >= 1 && took == 0; len--)
                {
                    string phrase = Join(words, i, len);
                    // Take refuses a slot that is already filled, so the second place in a key
                    // falls through to the shorter spans and then to the person or raw words.
                    if (phrase != null && Take(t, phrase)) took = len;
                }
                if (took > 0) { i += took; continue; }

                string w2 = words[i];
                // A quest tag written as two words, 'SQ' then '12', becomes one variant 'SQ12'.
                if ((w2 == "SQ" || w2 == "MQ" || w2 == "EQ" || w2 == "Stage") && i + 1 < words.Count
                    && Regex.IsMatch(words[i + 1], @"^[0-9]+$"))
                { t.Variant = w2 + words[i + 1]; i += 2; continue; }
                if (w2 == "DLC" || w2 == "Template" || VariantRx.IsMatch(w2))
                { t.Variant = t.Variant ?? w2; i++; continue; }
                // Bare numbers are dropped everywhere except after a quest tag.
                if (Regex.IsMatch(w2, @"^[0-9]+$")) { i++; continue; }

                // the first unplaced word is the person while no place has been read;
                // later ones are kept as raw words.
                if (t.Person == null && t.Role == null && t.Place == null && t.Profile == null) t.Person = w2;
                else if (t.Person == null && t.Place == null) t.Person = w2;
                else rest.Add(w2);
                i++;
            }

            if (rest.Count > 0) t.Raw = string.Join(" ", rest.ToArray());
            // A key that names only a trade profile is still a vendor, so it reads as a trader.
            if (t.Role == null && t.Profile != null) t.Role = "trader";
            return t;
        }

        static string Join(List<string> words, int at, int n)
        {
            var p = new List<string>();
            // Null marks a span that would cross an underscore, and Parse then skips that length.
            for (int k = 0; k < n; k++) { if (words[at + k] == "_") return null; p.Add(words[at + k]); }
            return string.Join("", p.ToArray());
        }

        static bool Take(TraderSid t, string word)
        {
            string v;
            // The maps are tried in this order, so a word in more than one map fills the first
            // free slot.
            if (ProfileWords.TryGetValue(word, out v) && t.Profile == null) { t.Profile = v; return true; }
            if (RoleWords.TryGetValue(word, out v) && t.Role == null) { t.Role = v; return true; }
            if (PlaceWords.TryGetValue(word, out v) && t.Place == null) { t.Place = v; return true; }
            if (FactionWords.TryGetValue(word, out v) && t.Faction == null) { t.Faction = v; return true; }
            if (SpecWords.TryGetValue(word, out v) && t.Spec == null) { t.Spec = v; return true; }
            return false;
        }

        // the name in brackets at the end of a record's label, the current language first,
        // or null.
        public static string Names(Model.Record r, string lang)
        {
            if (r == null) return null;
            // The other language's label is the fallback, so an English-only name still shows in
            // Ukrainian.
            string a = lang == "uk" ? r.NameUk : r.NameEn;
            string b = lang == "uk" ? r.NameEn : r.NameUk;
            string n = NamesOf(a) ?? NamesOf(b);
            if (n == null) return null;
            // a label that is just the role is not a name
            var sid = Parse(r.Key);
            // The comparison is culture-aware because the role label is localised text.
            if (sid.Role != null && string.Equals(n.Trim(),
                RoleLabel(sid.Role, lang), StringComparison.CurrentCultureIgnoreCase)) return null;
            return n;
        }

        static readonly Regex NamesRx = new Regex(@"\(([^()]+)\)\s*$", RegexOptions.CultureInvariant);
        static string NamesOf(string label)
        {
            if (string.IsNullOrEmpty(label)) return null;
            Match m = NamesRx.Match(label);
            return m.Success ? m.Groups[1].Value.Trim() : null;
        }

        public static string RoleLabel(string role, string lang)
        {
            // A null role reads as a plain trader.
            return Strings.Get(lang, "trader.role." + (role ?? "trader"));
        }

        public static string RoleLabel(Model.Record r, string lang)
        {
            return RoleLabel(Parse(r.Key).Role, lang);
        }

        // where he is, for a list: place, faction and speciality.
        public static string Place(Model.Record r, string lang, bool technical)
        {
            if (r == null) return null;
            var t = Parse(r.Key);
            var parts = new List<string>();
            if (t.Place != null) parts.Add(Strings.Get(lang, "trader.place." + t.Place));
            if (t.Faction != null) parts.Add(Strings.Get(lang, "trader.faction." + t.Faction));
            if (t.Spec != null) parts.Add(Strings.Get(lang, "trader.spec." + t.Spec));
            // no place, no faction and no speciality: the trade profile is all there is.
            if (parts.Count == 0 && t.Profile != null) parts.Add(Strings.Get(lang, "trader.profile." + t.Profile));
            if (technical && t.Raw != null) parts.Add(t.Raw);
            // a key that names nothing else says what is left of it rather than nothing.
            if (parts.Count == 0 && technical && t.Place == null && t.Person != null && Names(r, lang) == null)
                parts.Add(t.Person);
            return parts.Count == 0 ? null : string.Join(" · ", parts.ToArray());
        }

        // the role and where he is, on one line.
        public static string Line(Model.Record r, string lang, bool technical)
        {
            string role = RoleLabel(r, lang);
            string at = Place(r, lang, technical);
            return at == null ? role : role + " · " + at;
        }

        // what one vendor is called: the named person, else the role and where it stands.
        static string Plain(GameIndex gi, Model.Record r, string lang)
        {
            var t = Parse(r.Key);
            // a vendor without a name on his own label takes the one another record of the
            // same base carries.
            string n = Names(r, lang) ?? Borrowed(gi, r, t, lang);
            string where = Place(r, lang, false);
            string head;
            if (n != null)
            {
                // A named trader uses the title format, and any other role appends the lower-cased
                // role after a dash.
                if (t.Role != null && t.Role != "trader") head = n + " — " + RoleLabel(t.Role, lang).ToLowerInvariant();
                else head = string.Format(CultureInfo.InvariantCulture, Strings.Get(lang, "ui.trader.title"), n);
                return head;
            }
            string role = RoleLabel(t.Role, lang);
            return where == null ? role : role + " — " + where;
        }

        // the name another visible vendor record of the same base carries.
        static string Borrowed(GameIndex gi, Model.Record r, TraderSid t, string lang)
        {
            if (gi == null) return null;
            string b = t.Base;
            // This is a linear scan that parses every record, so Build costs quadratic time in the
            // vendor count.
            foreach (var o in gi.Records)
            {
                // Hidden records never lend their names.
                if (o == r || o.Kind != "trader" || o.Hidden) continue;
                if (Parse(o.Key).Base != b) continue;
                string n = Names(o, lang);
                if (n != null) return n;
            }
            return null;
        }

        /// <summary>
        /// The cache is keyed weakly on the index, so a discarded index drops its titles. Each
        /// index holds one table per language.
        /// </summary>
        static readonly System.Runtime.CompilerServices.ConditionalWeakTable<GameIndex, Dictionary<string, Dictionary<int, string>>> Titles =
            new System.Runtime.CompilerServices.ConditionalWeakTable<GameIndex, Dictionary<string, Dictionary<int, string>>>();

        public static string Title(GameIndex gi, Model.Record r, string lang)
        {
            if (r == null) return null;
            if (gi == null) return Plain(null, r, lang);
            var langs = Titles.GetOrCreateValue(gi);
            Dictionary<int, string> table;
            // One lock per index guards building and storing the table. Afterwards the table is
            // only read.
            lock (langs) if (!langs.TryGetValue(lang, out table)) { table = Build(gi, lang); langs[lang] = table; }
            string s;
            // A record missing from the cached table, for example one that is not a trader, is
            // titled directly.
            return table.TryGetValue(r.Id, out s) ? s : Plain(gi, r, lang);
        }

        // a whole game's vendors in one pass; visible vendors with the same title and place
        // get a numbered variant suffix, in id order.
        static Dictionary<int, string> Build(GameIndex gi, string lang)
        {
            var map = new Dictionary<int, string>();
            var seen = new Dictionary<string, List<Model.Record>>(StringComparer.Ordinal);
            foreach (var r in gi.Records)
            {
                if (r.Kind != "trader") continue;
                string title = Plain(gi, r, lang);
                map[r.Id] = title;
                // Hidden vendors get a title but never take part in numbering, and never push a
                // visible one to "(2)".
                if (r.Hidden) continue;
                string s = title + "|" + Place(r, lang, false);
                List<Model.Record> g; if (!seen.TryGetValue(s, out g)) { g = new List<Model.Record>(); seen[s] = g; }
                g.Add(r);
            }
            foreach (var g in seen.Values)
            {
                if (g.Count < 2) continue;
                g.Sort(delegate(Model.Record a, Model.Record b) { return a.Id.CompareTo(b.Id); });
                // The lowest id keeps the bare title, and the rest get "(2)", "(3)" and so on. For
                // ids 7, 3 and 9 with the same title, 7 gets (2) and 9 gets (3).
                for (int i = 1; i < g.Count; i++)
                    map[g[i].Id] = map[g[i].Id] + " (" + string.Format(CultureInfo.InvariantCulture,
                        Strings.Get(lang, "trader.variant"), i + 1) + ")";
            }
            return map;
        }

        // what the list's search box matches a vendor row against: his role and where he is.
        public static string SearchText(Model.Record r, string lang)
        {
            string at = Place(r, lang, false);
            string role = RoleLabel(r, lang);
            // The list's separator dots become spaces so that search words match on their own.
            return (at == null ? role : role + " " + at).Replace("·", " ");
        }
    }
}
