/*
 * Loads the alias table from the embedded aliases.json on first use into three shared static
 * collections: alias entries, normalized class words mapped to object classes, and character
 * fragments mapped to a uk/en text pair. Entries, ClassesFor, ClassWords and Character call Load
 * first; Load takes a lock and returns at once when entries is already set. Matches tests a record
 * against one entry by kind, then by exact key or sid, then by wildcard pattern through Wild.
 */
namespace ZoneModStudio.Core.Index;

using System;
using System.Collections.Generic;
using Text;

/// <summary>
/// The GAME_ALIASES table as data: short search words → records (by
/// sid, exact key, or wildcard key) and class synonyms → object classes.
/// Mock/search.js GAME_ALIASES + OBJECT_CLASS_WORDS.
/// </summary>
public sealed class AliasEntry
{
    /// <summary>
    /// A null Kind lets records of any kind match; otherwise Matches compares it ordinally and
    /// case-sensitively with the record's Kind.
    /// </summary>
    public string Kind;                 // optional restriction: weapon/armor/item/object
    public readonly List<string> Words = new List<string>();
    public readonly List<string> Sids = new List<string>();
    public readonly List<string> Patterns = new List<string>();   // wildcard keys
}

public static class Aliases
{
    private static readonly object Gate = new object();
    private static List<AliasEntry> entries;
    private static Dictionary<string, List<string>> classWords;
    private static Dictionary<string, string[]> characters;

    private static void Load()
    {
        lock (Gate)
        {
            // The entries field doubles as the loaded flag, so each later call returns here
            // without parsing again.
            if (entries != null) return;
            var list = new List<AliasEntry>();
            var cw = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            var ch = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
            JObject data = Json.ParseObject(Strings.ResourceText("aliases.json"));
            foreach (JObject a in data.Arr("aliases") ?? new List<object>())
            {
                var e = new AliasEntry { Kind = a.Str("kind") };
                // Words are normalized like the class words below, so callers can look both up
                // with one normalized form.
                foreach (object w in a.Arr("words") ?? new List<object>()) e.Words.Add(GameIndex.Normalize((string)w));
                foreach (object s in a.Arr("sids") ?? new List<object>()) e.Sids.Add((string)s);
                foreach (object p in a.Arr("patterns") ?? new List<object>()) e.Patterns.Add((string)p);
                list.Add(e);
            }
            JObject classes = data.Obj("classes");
            if (classes != null)
                foreach (string cls in classes.Keys)
                {
                    JObject rules = classes.Obj(cls);
                    foreach (string rule in rules.Keys)
                        foreach (object w in rules.Arr(rule))
                        {
                            string norm = GameIndex.Normalize((string)w);
                            List<string> bag;
                            if (!cw.TryGetValue(norm, out bag)) cw[norm] = bag = new List<string>();
                            if (!bag.Contains(cls)) bag.Add(cls);
                        }
                }
            JObject chars = data.Obj("characters");
            if (chars != null)
                foreach (string frag in chars.Keys)
                {
                    JObject pair = chars.Obj(frag);
                    // Character depends on this order: index 0 is the "uk" text, index 1 the "en"
                    // text.
                    ch[frag] = new[] { pair.Str("uk"), pair.Str("en") };
                }
            classWords = cw; characters = ch; entries = list;    // publish last
        }
    }

    public static List<AliasEntry> Entries() { Load(); return entries; }
    public static List<string> ClassesFor(string normalizedWord)
    {
        Load();
        List<string> cls;
        return classWords.TryGetValue(normalizedWord, out cls) ? cls : null;
    }
    /// <summary>Every recognized class word (normalized) — search can learn
    /// a record's class from its alias entries otherwise.</summary>
    public static IEnumerable<string> ClassWords() { Load(); return classWords.Keys; }
    public static string Character(string fragment, string lang)
    {
        Load();
        string[] pair;
        // Any lang other than "uk" gets the English text, and a null fragment returns null before
        // the dictionary lookup.
        return fragment != null && characters.TryGetValue(fragment, out pair)
            ? (lang == "uk" ? pair[0] : pair[1]) : null;
    }

    /// <summary>Whether <paramref name="r"/> matches the alias entry.</summary>
    public static bool Matches(AliasEntry alias, Model.Record r)
    {
        if (alias.Kind != null && r.Kind != alias.Kind) return false;
        foreach (string sid in alias.Sids)
            if (string.Equals(r.Key, sid, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(r.Sid, sid, StringComparison.OrdinalIgnoreCase))
                return true;
        foreach (string pattern in alias.Patterns)
            if (Wild(pattern, r.Key)) return true;
        return false;
    }

    /// <summary>Case-insensitive glob with '*' (one wildcard form, shared).</summary>
    public static bool Wild(string pattern, string text)
    {
        if (text == null) return false;
        // Example: pattern "ak*_mag" on "AK74_MAG" gives parts "ak" and "_mag"; "ak" is found at
        // 0, "_mag" at 4, and the text ends with "_mag", so the result is true.
        string[] parts = pattern.ToLowerInvariant().Split('*');
        string rest = text.ToLowerInvariant();
        int pos = 0;
        for (int i = 0; i < parts.Length; i++)
        {
            string part = parts[i];
            // Empty parts come from a leading, trailing or doubled '*' and consume no text.
            if (part.Length == 0) continue;
            int at = rest.IndexOf(part, pos, StringComparison.Ordinal);
            // Without a leading '*', the first part must start at position 0.
            if (at < 0 || (i == 0 && !pattern.StartsWith("*", StringComparison.Ordinal) && at != 0))
                return false;
            pos = at + part.Length;
        }
        // A trailing '*' leaves the end open; otherwise the text must end with the last part.
        return pattern.EndsWith("*", StringComparison.Ordinal) ||
               parts[parts.Length - 1].Length == 0 ||
               rest.EndsWith(parts[parts.Length - 1], StringComparison.Ordinal);
    }
}
