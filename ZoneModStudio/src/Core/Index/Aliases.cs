/*
 * Loads the embedded aliases.json resource once, under a lock, into three tables: alias entries, a
 * map from normalized word to the classes that use it, and a map from character fragment to the
 * pair of values read under "uk" and "en". Each public accessor calls Load first, so only the
 * first caller pays for parsing. Matches then tests one entry against a record by kind, by key or
 * SID, and by Wild patterns.
 */
using System;
using System.Collections.Generic;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Index {

/// One named game entity: resolves to a concrete record SID or a pattern.
public sealed class AliasEntry {
    public string Kind;                 // null = any kind
    public readonly List<string> Words = new List<string>();
    public readonly List<string> Sids = new List<string>();
    public readonly List<string> Patterns = new List<string>();
}

/// The alias dictionary and the per-class word map lazily loaded from embedded lexicon resources.
public static class Aliases {
    /// <summary>
    /// Serializes Load; entries also serves as the loaded flag, which is why it is assigned last.
    /// </summary>
    static readonly object Gate = new object();
    static List<AliasEntry> entries;
    static Dictionary<string, List<string>> classWords;   // word → classes
    static Dictionary<string, string[]> characters;       // alias fragment → [uk,en]

    static void Load() {
        lock (Gate) {
            if (entries != null) return;
            var list = new List<AliasEntry>();
            // Class words are matched ordinally on normalized text, while character fragments are
            // looked up ignoring case.
            var cw = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            var ch = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
            var o = Json.ParseObject(Strings.ResourceText("aliases.json"));
            foreach (var a in o.Arr("aliases") ?? new List<object>()) {
                var jo = (JObject)a;
                var entry = new AliasEntry { Kind = jo.Str("kind") };
                foreach (var w in jo.Arr("words") ?? new List<object>()) entry.Words.Add(GameIndex.Normalize((string)w));
                foreach (var s in jo.Arr("sids") ?? new List<object>()) entry.Sids.Add((string)s);
                foreach (var p in jo.Arr("patterns") ?? new List<object>()) entry.Patterns.Add((string)p);
                list.Add(entry);
            }
            var classes = o.Obj("classes");
            if (classes != null) foreach (var cls in classes.Keys) {
                var by = classes.Obj(cls);
                // Words of every language feed one map and the language key is dropped; a word
                // listed under two classes maps to both, each class once.
                foreach (var lang in by.Keys) foreach (var w in by.Arr(lang)) {
                    var n = GameIndex.Normalize((string)w);
                    List<string> L;
                    if (!cw.TryGetValue(n, out L)) { L = new List<string>(); cw[n] = L; }
                    if (!L.Contains(cls)) L.Add(cls);
                }
            }
            var chars = o.Obj("characters");
            if (chars != null) foreach (var alias in chars.Keys) {
                var jo = chars.Obj(alias);
                ch[alias] = new[] { jo.Str("uk"), jo.Str("en") };
            }
            // Published together only after parsing succeeds; if parsing throws, entries stays
            // null and the next call tries again.
            classWords = cw; characters = ch; entries = list;
        }
    }

    public static List<AliasEntry> Entries() { Load(); return entries; }

    public static List<string> ClassesFor(string normalizedWord) {
        Load();
        List<string> L;
        // Hands back the shared list itself, or null for an unknown word; the argument must
        // already be normalized.
        return classWords.TryGetValue(normalizedWord, out L) ? L : null;
    }

    public static IEnumerable<string> ClassWords() { Load(); return classWords.Keys; }

    /// <summary>
    /// Any language other than "uk" gets the second value; a null or unknown fragment gives null.
    /// </summary>
    public static string Character(string fragment, string lang) {
        Load();
        string[] codes;
        if (fragment != null && characters.TryGetValue(fragment, out codes))
            return lang == "uk" ? codes[0] : codes[1];
        return null;
    }

    public static bool Matches(AliasEntry a, Record r) {
        if (a.Kind != null && r.Kind != a.Kind) return false;
        // A SID may name either the record's key or its SID, compared ignoring case.
        foreach (var s in a.Sids) if (string.Equals(r.Key, s, StringComparison.OrdinalIgnoreCase) || string.Equals(r.Sid, s, StringComparison.OrdinalIgnoreCase)) return true;
        foreach (var p in a.Patterns) if (Wild(p, r.Key)) return true;
        return false;
    }

    /// <summary>
    /// Case-insensitive glob where only '*' is special: segments must appear in order, the first
    /// anchored at the start unless the pattern opens with '*', the last checked against the end
    /// unless it closes with one. For "ak*74" against "AK-74", "ak" is found at 0, "74" at 3, and
    /// the text ends with "74", so it matches.
    /// </summary>
    public static bool Wild(string pattern, string text) {
        if (text == null) return false;
        var p = pattern.ToLowerInvariant(); var t = text.ToLowerInvariant();
        var parts = p.Split('*');
        int pos = 0;
        for (int i = 0; i < parts.Length; i++) {
            var part = parts[i];
            if (part.Length == 0) continue;
            var idx = t.IndexOf(part, pos, StringComparison.Ordinal);
            if (idx < 0 || (i == 0 && !p.StartsWith("*", StringComparison.Ordinal) && idx != 0)) return false;
            pos = idx + part.Length;
        }
        return p.EndsWith("*", StringComparison.Ordinal) || parts[parts.Length - 1].Length == 0 || t.EndsWith(parts[parts.Length - 1], StringComparison.Ordinal);
    }
}
}
