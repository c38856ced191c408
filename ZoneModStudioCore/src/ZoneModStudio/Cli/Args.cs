/*
 * Splits command-line tokens into positional arguments and case-insensitive options; listed flags
 * take no value, while any other "--" option takes the next token.
 */
using System;
using System.Collections.Generic;

namespace ZoneModStudio.Cli
{
    // Tiny dependency-free arg parser. Tokens are one of:
    //   --flag            -> bool flag (known list in Flags)
    //   --opt <value>     -> single value
    //   <positional>      -> positional arg
    internal sealed class Args
    {
        public readonly List<string> Pos = new List<string>();
        public readonly Dictionary<string, string> Opt = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        static readonly HashSet<string> Flags = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "--force", "--all", "--text", "--inheritors", "--adopt", "--yes", "--all-fields", "--json",
            "--technical", "--discard"
        };

        /// <summary>
        /// Tokens before index from are ignored.
        /// </summary>
        public static Args Parse(string[] a, int from)
        {
            var r = new Args();
            for (int i = from; i < a.Length; i++)
            {
                string t = a[i];
                if (t.StartsWith("--", StringComparison.Ordinal))
                {
                    // A listed flag, or an unlisted option in last place, gets "1"; otherwise the
                    // next token becomes the value even if it starts with "--". So "--out --force"
                    // sets --out to "--force", and a repeated option keeps its last value.
                    if (Flags.Contains(t) || i + 1 >= a.Length) r.Opt[t] = "1";
                    else { r.Opt[t] = a[++i]; }
                }
                else r.Pos.Add(t);
            }
            return r;
        }

        /// <summary>
        /// Returns null when the option is absent and "1" for a flag.
        /// </summary>
        public string Get(string k) { string v; return Opt.TryGetValue(k, out v) ? v : null; }
        public bool Has(string k) { return Opt.ContainsKey(k); }
    }
}
