/*
 * Finds a record's description in the Ukrainian or English localisation table, falls back to the
 * other language, matches search words against that text and cuts a one-line snippet around the
 * hit. Each GameIndex gets its own State in a weak table. Ensure loads both tables under that
 * state's lock, EnsureAsync runs that load once on the thread pool, and Put installs tables
 * directly. For derives keys from the record's name key, Match runs Matches over what For returns,
 * and the position Matches reports feeds SnippetParts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Loc;
using ZoneModStudio.Core.Model;

namespace ZoneModStudio.Core.Present
{
    /// <summary>A record's description: its text, the language it is in, whether that is the other
    /// language standing in, and the text's key in the table.</summary>
    public sealed class DescText
    {
        /// <summary>
        /// Key is the table key the text came from, either the stem plus "_description" or the stem
        /// plus "_short_description"; Text is that entry after Clean.
        /// </summary>
        public string Text, Lang, Key;
        /// <summary>
        /// True when the requested language's table had no usable entry and the text comes from the
        /// other table.
        /// </summary>
        public bool IsFallback;
    }

    public static class Descriptions
    {
        /// <summary>
        /// A snippet width in characters, for the width argument of Snippet and SnippetParts.
        /// </summary>
        public const int SnippetWidth = 60;

        private sealed class State
        {
            public LocTable UkTable, EnTable;
            /// <summary>
            /// Volatile because Ready, Unavailable and the first check in Ensure read these flags
            /// without taking Sync.
            /// </summary>
            public volatile bool Loaded, Failed;
            /// <summary>
            /// The one background load shared by all EnsureAsync callers; it is never cleared, so
            /// later callers get the same task.
            /// </summary>
            public Task Pending;
            public readonly object Sync = new object();
        }

        private static readonly CultureInfo Uk = new CultureInfo("uk-UA");
        private static readonly CultureInfo En = new CultureInfo("en-US");
        /// <summary>
        /// Keyed by GameIndex identity, and an entry lives only as long as its index, so there is
        /// no explicit cleanup.
        /// </summary>
        private static readonly ConditionalWeakTable<GameIndex, State> Table = new ConditionalWeakTable<GameIndex, State>();

        private static State Of(GameIndex gi)
        {
            // GetValue creates the State at most once per index, so concurrent callers share one
            // Sync object.
            return Table.GetValue(gi, delegate { return new State(); });
        }

        public static bool Ready(GameIndex gi)
        {
            // Only reports; it never starts a load.
            return gi != null && Of(gi).Loaded;
        }

        public static bool Unavailable(GameIndex gi)
        {
            return gi != null && Of(gi).Failed;
        }

        /// <summary>
        /// Double-checked: Loaded is tested before and after taking the lock, so at most one thread
        /// calls gi.Loc per index. Once Failed is set, every later call returns false until Put
        /// clears it.
        /// </summary>
        public static bool Ensure(GameIndex gi)
        {
            if (gi == null) return false;
            var s = Of(gi);
            if (s.Loaded) return true;
            lock (s.Sync)
            {
                if (s.Loaded) return true;
                if (s.Failed) return false;
                try
                {
                    // Both tables are fetched into locals before either is stored, so an exception
                    // on the English table leaves neither stored.
                    var uk = gi.Loc("uk");
                    var en = gi.Loc("en");
                    s.UkTable = uk;
                    s.EnTable = en;
                    // Set after both tables, so a thread that sees Loaded also sees the tables.
                    s.Loaded = true;
                    return true;
                }
                catch (Exception ex)
                {
                    // A failed load is remembered, so it is not retried on every call.
                    s.Failed = true;
                    Log.Warn("game descriptions are not available: " + ex.Message);
                    return false;
                }
            }
        }

        public static Task EnsureAsync(GameIndex gi)
        {
            // A null index also gets an already-completed task, even though Ensure would report
            // false for it.
            if (gi == null || Ready(gi)) return Task.FromResult(true);
            var s = Of(gi);
            lock (s.Sync)
            {
                // The task's result is Ensure's boolean. A load failure inside Ensure ends the
                // task with false rather than faulting it.
                if (s.Pending == null) s.Pending = Task.Run(() => Ensure(gi));
                return s.Pending;
            }
        }

        /// <summary>
        /// May block while the tables load. Any language other than "uk" gets the English table.
        /// Returns null when loading failed.
        /// </summary>
        public static LocTable TableOf(GameIndex gi, string lang)
        {
            if (!Ensure(gi)) return null;
            var s = Of(gi);
            return lang == "uk" ? s.UkTable : s.EnTable;
        }

        /// <summary>
        /// Overrides whatever loaded or failed before. gi must not be null, because
        /// ConditionalWeakTable rejects a null key.
        /// </summary>
        public static void Put(GameIndex gi, LocTable uk, LocTable en)
        {
            var s = Of(gi);
            lock (s.Sync)
            {
                s.UkTable = uk;
                s.EnTable = en;
                // A forced replacement forgives the failed earlier attempt.
                s.Failed = false;
                s.Loaded = true;
            }
        }

        /// <summary>
        /// For example, "ak74_name" gives "ak74". A key without the exact lower-case "_name" suffix
        /// gives null.
        /// </summary>
        public static string Stem(Record r)
        {
            if (r == null || r.NameKey == null || !r.NameKey.EndsWith("_name", StringComparison.Ordinal)) return null;
            return r.NameKey.Substring(0, r.NameKey.Length - "_name".Length);
        }

        /// <summary>
        /// The full description wins over the short one. An entry that is empty or only whitespace
        /// counts as absent.
        /// </summary>
        public static string KeyOf(Record r, LocTable t)
        {
            var stem = Stem(r);
            if (stem == null || t == null) return null;
            foreach (var key in new[] { stem + "_description", stem + "_short_description" })
            {
                if (!string.IsNullOrWhiteSpace(t.Get(key))) return key;
            }
            return null;
        }

        public static string Clean(string text)
        {
            if (text == null) return null;
            // Turns CRLF and lone CR into LF before trimming, so line breaks are uniform for
            // SnippetParts.
            var n = text.Replace("\r\n", "\n").Replace('\r', '\n').Trim();
            return n.Length == 0 ? null : n;
        }

        public static DescText For(GameIndex gi, Record r, string lang)
        {
            // Checking the stem first avoids loading tables for a record that can never have a
            // description.
            if (gi == null || r == null || Stem(r) == null) return null;
            var own = TableOf(gi, lang);
            if (own == null) return null;
            var key = KeyOf(r, own);
            if (key != null) return new DescText { Text = Clean(own.Get(key)), Lang = lang, IsFallback = false, Key = key };
            // With "uk" the fallback is English; with any other language it is Ukrainian.
            var other = lang == "uk" ? "en" : "uk";
            var theirs = TableOf(gi, other);
            key = KeyOf(r, theirs);
            if (key != null) return new DescText { Text = Clean(theirs.Get(key)), Lang = other, IsFallback = true, Key = key };
            return null;
        }

        public static CultureInfo CultureFor(string lang) { return lang == "uk" ? Uk : En; }

        public static char Fold(char c, CultureInfo culture)
        {
            // Turns the typographic and backtick apostrophes into the plain one, so "don’t" and
            // "don't" fold to the same text.
            if (c == '’' || c == 'ʼ' || c == '`' || c == '‘') return '\'';
            return char.ToLower(c, culture);
        }

        // A hyphen inside a word joins rather than ends it, so "high-calibre" counts both sides under its own prefix.
        private static bool WordChar(char c) { return char.IsLetterOrDigit(c) || c == '\'' || c == '’' || c == 'ʼ' || c == '-'; }

        public static List<string> QueryWords(string query, string lang)
        {
            var words = new List<string>();
            if (string.IsNullOrWhiteSpace(query)) return words;
            var culture = CultureFor(lang);
            var b = new StringBuilder();
            // The trailing space forces the last word to be flushed by the separator branch.
            var s = query + " ";
            for (int i = 0; i < s.Length; i++)
            {
                var c = s[i];
                if (WordChar(c)) { b.Append(Fold(c, culture)); continue; }
                if (b.Length > 0)
                {
                    // Strips apostrophes and hyphens at the ends only, so "-'ak'" becomes "ak" and
                    // a run of only hyphens is dropped. Repeats are kept once: "Rounds rounds"
                    // yields ["rounds"].
                    var w = b.ToString().Trim('\'', '-');
                    if (w.Length > 0 && !words.Contains(w)) words.Add(w);
                    b.Clear();
                }
            }
            return words;
        }

        // Matching is by prefix, and that is deliberate. A fuzzy distance substitutes noise for silence.
        public static string StemOf(string word)
        {
            // Words shorter than six characters stay whole. Longer ones lose their last two
            // characters: "calibre" gives "calib", which matches "calibres".
            if (word == null) return "";
            return word.Length < 6 ? word : word.Substring(0, word.Length - 2);
        }

        /// <summary>
        /// Succeeds only if every query word's stem starts some token in the text. at is the
        /// earliest such start over all words, and len runs from there to the end of that token.
        /// </summary>
        public static bool Matches(string text, IList<string> words, string lang, out int at, out int len)
        {
            at = -1; len = 0;
            if (string.IsNullOrEmpty(text) || words == null || words.Count == 0) return false;
            var p = CultureFor(lang);
            // Every word must land somewhere, a document about two topics matching on one of them is noise, not a hit.
            var folded = new char[text.Length];
            // Folding one character at a time keeps indexes in folded the same as in text, so at
            // and len point into the original text.
            for (int i = 0; i < text.Length; i++) folded[i] = Fold(text[i], p);
            var starts = new List<int>();
            var ends = new List<int>();
            for (int i = 0; i < folded.Length; )
            {
                while (i < folded.Length && !WordChar(folded[i])) i++;
                if (i >= folded.Length) break;
                var s = i;
                while (i < folded.Length && WordChar(folded[i])) i++;
                starts.Add(s);
                ends.Add(i);
            }
            var whole = new string(folded);
            int best = int.MaxValue, bestLen = 0;
            foreach (var word in words)
            {
                var stem = StemOf(word);
                bool hit = false;
                for (int k = 0; k < starts.Count; k++)
                {
                    var one = ends[k] - starts[k];
                    // Ordinal comparison on folded text: the token must be at least as long as the
                    // stem and begin with it.
                    if (one >= stem.Length && string.CompareOrdinal(whole, starts[k], stem, 0, stem.Length) == 0)
                    {
                        hit = true;
                        if (starts[k] < best) { best = starts[k]; bestLen = one; }
                        break;
                    }
                    // A hyphenated compound is also several words to the reader, "high-calibre round" counts for "calibre" too.
                    var dash = whole.IndexOf('-', starts[k], one);
                    while (dash >= 0 && dash + 1 < ends[k])
                    {
                        var part = dash + 1;
                        if (ends[k] - part >= stem.Length && string.CompareOrdinal(whole, part, stem, 0, stem.Length) == 0)
                        {
                            hit = true;
                            if (part < best) { best = part; bestLen = ends[k] - part; }
                            break;
                        }
                        dash = whole.IndexOf('-', part, ends[k] - part);
                    }
                    if (hit) break;
                }
                // One word that is missing anywhere makes the whole match fail, and at stays -1.
                if (!hit) return false;
            }
            at = best;
            len = bestLen;
            return true;
        }

        // The snippet marks the first match, which should point at the passage that earned the hit, not the document's opening words.
        // The same width either side of the hit, on one line, which is what a list can afford.
        public static string[] SnippetParts(string text, int at, int len, int width)
        {
            if (string.IsNullOrEmpty(text)) return new[] { "", "", "" };
            // Replacing newlines one for one keeps the length, so positions from Matches still
            // apply.
            var one = text.Replace('\n', ' ');
            // A position past the end means no highlight. A position equal to the length is
            // allowed and gives an empty hit.
            if (at < 0 || at > one.Length) { at = 0; len = 0; }
            if (at + len > one.Length) len = one.Length - at;
            if (one.Length <= width) return new[] { one.Substring(0, at), one.Substring(at, len), one.Substring(at + len) };
            var reserve = width - 2;
            // A hit longer than the window is cut to fit it.
            if (len > reserve) len = reserve;
            // Example: width 60, at 100, len 6 in a 200-character text gives reserve 58, start 74
            // and end 132.
            var start = at - (reserve - len) / 2;
            if (start < 0) start = 0;
            if (start + reserve > one.Length) start = one.Length - reserve;
            var end = start + reserve;
            if (start > 0)
            {
                // Moves the start just past a space found within the first 10 characters, but
                // never past the hit, so the snippet does not open mid-word.
                var cut = one.IndexOf(' ', start, Math.Max(0, Math.Min(10, at - start)));
                if (cut >= 0 && cut < at) start = cut + 1;
            }
            if (end < one.Length)
            {
                var cut = Math.Max(at + len, end - 10);
                // Looks back at most 10 characters from end for a space, and not into the hit. In
                // the example above it scans 131 down to 122.
                var stop = one.LastIndexOf(' ', end - 1, Math.Max(0, end - cut));
                if (stop > at + len) end = stop;
            }
            var a = (start > 0 ? "…" : "") + one.Substring(start, at - start);
            var h = one.Substring(at, len);
            var b = one.Substring(at + len, end - at - len) + (end < one.Length ? "…" : "");
            return new[] { a.TrimStart(), h, b.TrimEnd() };
        }

        public static string Snippet(string text, int at, int len, int width)
        {
            var parts = SnippetParts(text, at, len, width);
            return parts[0] + parts[1] + parts[2];
        }

        /// <summary>
        /// At and Len index into Desc.Text.
        /// </summary>
        public sealed class DescHit
        {
            public Record Record;
            public DescText Desc;
            public int At, Len;
        }

        public static DescHit Match(GameIndex gi, Record r, IList<string> words, string lang)
        {
            // Matches folds with d.Lang, so a fallback text is folded with its own language's
            // culture.
            var d = For(gi, r, lang);
            if (d == null) return null;
            int at, len;
            return Matches(d.Text, words, d.Lang, out at, out len) ? new DescHit { Record = r, Desc = d, At = at, Len = len } : null;
        }
    }
}
