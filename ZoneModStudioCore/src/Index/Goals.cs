/*
 * Loads goal definitions from the embedded aliases.json and matches free-text queries against
 * them; a goal is a concern that one or more editor fields can answer. Goals.All parses the
 * resource once under a lock and caches the list, and both Get and Match read from it. Match
 * tokenizes the query with GameIndex.Normalize and scores each goal's phrases and each catalog
 * field's LabelUk and LabelEn with Score. It folds field hits into goals that already list the
 * field, then sorts and filters the hits down to at most max results. GoalHit.Cards maps a hit's
 * fields to card tabs through FieldCatalog.
 */
using System;
using System.Collections.Generic;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Present;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Index
{
    /// <summary>A concern, from aliases.json. Several fields can answer one.</summary>
    public sealed class GoalDef
    {
        public string Id;
        /// <summary>
        /// "notyet" and "partial" drive NotYet and Partial. Match builds fallback hits only from
        /// goals whose status is "field", which is also the value used when aliases.json gives
        /// none.
        /// </summary>
        public string Status = "field";
        public readonly List<string> Fields = new List<string>();
        /// <summary>
        /// Words and Phrases are filled together, so Phrases[i] is the token list of Words[i];
        /// every key of the words object is flattened into these two lists.
        /// </summary>
        public readonly List<string> Words = new List<string>();

        /// <summary>The tokens of each word, in its own order.</summary>
        public readonly List<List<string>> Phrases = new List<List<string>>();
        /// <summary>
        /// Entries are stored as their tokens joined with no separator, the same form Match builds
        /// from the query before calling Contains; tokens "max","ammo" are kept as "maxammo".
        /// </summary>
        public readonly List<string> Related = new List<string>();

        /// <summary>instead/show, and the example by ui language.</summary>
        public string Instead, Show, ExampleUk, ExampleEn;

        /// <summary>
        /// Any language other than "uk" gets the English example, which may be null.
        /// </summary>
        public string Example(string lang) { return lang == "uk" ? ExampleUk : ExampleEn; }
        public bool NotYet { get { return Status == "notyet"; } }
        public bool Partial { get { return Status == "partial"; } }

        /// <summary>Drop-down entry. null = no tile.</summary>
        public GoalTile Tile;
    }

    public sealed class GoalHit
    {
        public readonly List<string> Fields = new List<string>();
        public GoalDef Goal;               // null = a field no goal names (the fallback)
        /// <summary>Goal id, or the field's id when nothing else names it.</summary>
        public string Id { get { return Goal != null ? Goal.Id : "field:" + Fields[0]; } }
        public bool NotYet { get { return Goal != null && Goal.NotYet; } }
        public int Score;
        public string Matched = "";

        /// <summary>Card tabs that hold any of the fields, in tab order.</summary>
        public List<string> Cards()
        {
            // The result follows this fixed tab order, not the order of the fields, and a card
            // name outside this list is dropped.
            string[] order = { "weapon", "armor", "item", "npc", "trader" };
            HashSet<string> have = new HashSet<string>(StringComparer.Ordinal);
            foreach (string f in Fields)
            {
                // A field id the catalog does not know adds no cards.
                FieldDef d = FieldCatalog.Get(f);
                if (d != null)
                {
                    have.UnionWith(d.Cards);
                }
            }
            List<string> outList = new List<string>();
            foreach (string card in order)
            {
                if (have.Contains(card))
                {
                    outList.Add(card);
                }
            }
            return outList;
        }
    }

    public static class Goals
    {
        static readonly object Gate = new object();
        static List<GoalDef> defs;

        public static List<GoalDef> All()
        {
            // The lock covers both the cache check and the parse, so concurrent first calls parse
            // only once; every caller gets the same list instance.
            lock (Gate)
            {
                if (defs != null)
                {
                    return defs;
                }
                List<GoalDef> outList = new List<GoalDef>();
                JObject doc = Json.ParseObject(Strings.ResourceText("aliases.json"));
                // A missing goals, fields, sheetFields or count array is treated as empty, and a
                // missing status becomes "field".
                foreach (JObject g in doc.Arr("goals") ?? new List<object>())
                {
                    GoalDef d = new GoalDef
                    {
                        Id = g.Str("id"),
                        Status = g.Str("status") ?? "field",
                        Instead = g.Str("instead"),
                        Show = g.Str("show")
                    };
                    foreach (object f in g.Arr("fields") ?? new List<object>())
                    {
                        d.Fields.Add((string)f);
                    }
                    JObject ex = g.Obj("example");
                    if (ex != null)
                    {
                        d.ExampleUk = ex.Str("uk");
                        d.ExampleEn = ex.Str("en");
                    }
                    JObject words = g.Obj("words");
                    if (words != null)
                    {
                        foreach (string kk in words.Keys)
                        {
                            foreach (object w in words.Arr(kk))
                            {
                                d.Words.Add((string)w);
                                // Phrases are tokenized at load, and Match scores the query
                                // against these stored tokens.
                                d.Phrases.Add(Words.Tokens((string)w, GameIndex.Normalize));
                            }
                        }
                    }
                    JObject tile = g.Obj("tile");
                    if (tile != null)
                    {
                        d.Tile = new GoalTile
                        {
                            Goal = d,
                            Order = (int)tile.Long("order", 0),
                            Glyph = tile.Str("glyph"),
                            Page = tile.Str("page"),
                            Family = tile.Str("family")
                        };
                        foreach (object f in tile.Arr("sheetFields") ?? new List<object>())
                        {
                            d.Tile.SheetFields.Add((string)f);
                        }
                        JObject count = tile.Obj("count");
                        if (count != null)
                        {
                            foreach (object f in count.Arr("fields") ?? new List<object>())
                            {
                                d.Tile.CountFields.Add((string)f);
                            }
                            foreach (object f in count.Arr("families") ?? new List<object>())
                            {
                                d.Tile.CountFamilies.Add((string)f);
                            }
                        }
                    }
                    JObject related = g.Obj("related");
                    if (related != null)
                    {
                        foreach (string kk in related.Keys)
                        {
                            foreach (object w in related.Arr(kk))
                            {
                                d.Related.Add(
                                    string.Join("", Words.Tokens((string)w, GameIndex.Normalize).ToArray()));
                            }
                        }
                    }
                    outList.Add(d);
                }
                defs = outList;
                return defs;
            }
        }

        public static GoalDef Get(string id)
        {
            foreach (GoalDef g in All())
            {
                // Linear search that returns the first goal with that id, or null when none
                // matches.
                if (g.Id == id)
                {
                    return g;
                }
            }
            return null;
        }

        // Exact > same words with the last one a prefix > phrase contained in a
        // longer query; within each, longer wins.
        public static int Score(List<string> query, List<string> phrase)
        {
            // The bands are: exact 300 plus the joined length, prefix 200 plus the query's joined
            // length, contained 100 plus the phrase's joined length, and otherwise 0; an empty
            // list on either side scores 0.
            if (query.Count == 0 || phrase.Count == 0)
            {
                return 0;
            }
            string q = string.Join("", query.ToArray()), p = string.Join("", phrase.ToArray());
            // Comparing joined strings ignores token boundaries here: ["max","ammo"] and
            // ["maxammo"] both give "maxammo", which scores 300 + 7 = 307.
            if (q == p)
            {
                return 300 + p.Length;
            }
            // This needs at least 4 query characters and equal token counts; every token but the
            // last must match, and the last query token must prefix the phrase's last. Query
            // ["max","am"] against ["max","ammo"] gives 200 + 5 = 205.
            if (q.Length >= 4 && query.Count == phrase.Count)
            {
                bool same = true;
                for (int i = 0; i < query.Count - 1 && same; i++)
                {
                    same = query[i] == phrase[i];
                }
                if (same && phrase[query.Count - 1].StartsWith(query[query.Count - 1], StringComparison.Ordinal))
                {
                    return 200 + q.Length;
                }
            }
            // The phrase, at least 4 characters joined, must appear as consecutive tokens at some
            // offset in the query. Query ["weapon","max","ammo"] with phrase ["max","ammo"]
            // matches at offset 1 and gives 100 + 7 = 107.
            if (p.Length >= 4 && phrase.Count <= query.Count)
            {
                for (int s = 0; s + phrase.Count <= query.Count; s++)
                {
                    bool all = true;
                    for (int i = 0; i < phrase.Count && all; i++)
                    {
                        all = query[s + i] == phrase[i];
                    }
                    if (all)
                    {
                        return 100 + p.Length;
                    }
                }
            }
            return 0;
        }

        /// <summary>
        /// Goals take their score and matched phrase from their best phrase; a
        /// field label that a goal already covers raises that goal's score.
        /// </summary>
        public static List<GoalHit> Match(string query, int max)
        {
            return Match(query, max, false);
        }

        /// <summary>recordHits: a notyet goal counts only on an exact match (300).</summary>
        public static List<GoalHit> Match(string query, int max, bool recordHits)
        {
            List<GoalHit> outList = new List<GoalHit>();
            List<string> q = Words.Tokens(query, GameIndex.Normalize);
            // A query with no tokens, or fewer than two characters in total, returns no hits.
            if (q.Count == 0 || string.Join("", q.ToArray()).Length < 2)
            {
                return outList;
            }
            HashSet<string> emitted = new HashSet<string>(StringComparer.Ordinal);
            foreach (GoalDef g in All())
            {
                // The goal keeps its highest-scoring phrase; because the test is strictly greater,
                // an earlier phrase keeps matched on a tie.
                int best = 0;
                string matched = "";
                for (int i = 0; i < g.Phrases.Count; i++)
                {
                    int sc = Score(q, g.Phrases[i]);
                    if (sc > best)
                    {
                        best = sc;
                        matched = string.Join("", g.Phrases[i].ToArray());
                    }
                }
                string qq = string.Join("", q.ToArray());
                // Related words are only a fallback: they apply when no phrase scored, and give a
                // fixed 150.
                if (best == 0 && g.Related.Contains(qq))
                {
                    best = 150;
                    matched = qq;
                }
                if (best > 0)
                {
                    GoalHit h = new GoalHit { Goal = g, Score = best, Matched = matched };
                    h.Fields.AddRange(g.Fields);
                    outList.Add(h);
                }
            }
            foreach (FieldDef f in FieldCatalog.All())
            {
                int best = 0;
                string matched = "";
                // The better of the two label scores counts for the field.
                foreach (string label in new[] { f.LabelUk, f.LabelEn })
                {
                    List<string> lt = Words.Tokens(label, GameIndex.Normalize);
                    int sc = Score(q, lt);
                    if (sc > best)
                    {
                        best = sc;
                        matched = string.Join("", lt.ToArray());
                    }
                }
                if (best == 0)
                {
                    continue;
                }
                // If a hit already lists this field, the label can only raise that hit's score and
                // matched text and adds no new hit; Find takes the first such hit.
                GoalHit same = outList.Find(
                    delegate(GoalHit h) { return h.Fields.Contains(f.Id); });
                if (same != null)
                {
                    if (best > same.Score)
                    {
                        same.Score = best;
                        same.Matched = matched;
                    }
                    continue;
                }
                // Otherwise, the first goal with status "field" that lists this field becomes the
                // hit and carries all its fields, even though none of its phrases scored; with no
                // such goal, the hit is a bare field with Goal null.
                GoalDef goal = All().Find(delegate(GoalDef d)
                    {
                        return d.Status == "field" && d.Fields.Contains(f.Id);
                    });
                GoalHit fb = new GoalHit { Goal = goal, Score = best, Matched = matched };
                if (goal != null)
                {
                    fb.Fields.AddRange(goal.Fields);
                }
                else
                {
                    fb.Fields.Add(f.Id);
                }
                outList.Add(fb);
            }
            // Highest score comes first, and on equal scores the longer matched text comes first.
            outList.Sort(delegate(GoalHit a, GoalHit b)
                {
                    if (b.Score == a.Score)
                    {
                        return b.Matched.Length.CompareTo(a.Matched.Length);
                    }
                    return b.Score.CompareTo(a.Score);
                });
            List<GoalHit> top = new List<GoalHit>();
            foreach (GoalHit h in outList)
            {
                // With recordHits, a notyet goal survives only on an exact match, since every
                // exact score is at least 300.
                if (recordHits && h.NotYet && h.Score < 300)
                {
                    continue;
                }
                // A weak hit whose phrase lies inside a stronger hit's longer phrase
                // is dropped, and so is a bare field an earlier goal already covers.
                bool inside = h.Score < 200 && top.Exists(delegate(GoalHit k)
                    {
                        // Example: query "max ammo" gives one goal 307 for "maxammo" and another
                        // 104 for its phrase "ammo"; the second is dropped because "maxammo" is
                        // longer and contains "ammo".
                        return k.Score >= 200 && k.Matched.Length > h.Matched.Length
                            && k.Matched.IndexOf(h.Matched, StringComparison.Ordinal) >= 0;
                    });
                bool covered = top.Exists(delegate(GoalHit k)
                    {
                        return k.Goal != null && h.Goal == null
                            && h.Fields.TrueForAll(delegate(string f)
                                {
                                    return k.Fields.Contains(f);
                                });
                    });
                // emitted keeps at most one hit per Id, so a later hit for an id already kept is
                // skipped even after passing the other filters.
                if (!inside && !covered && emitted.Add(h.Id))
                {
                    top.Add(h);
                }
                // Stops scanning once max hits are kept.
                if (top.Count >= max)
                {
                    break;
                }
            }
            return top;
        }
    }
}
