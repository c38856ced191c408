using System;
using System.Collections.Generic;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("ZoneModStudio")]

namespace ZoneModStudio.Cli
{
    internal sealed class Args
    {
        /// <summary>Switches that take no value.</summary>
        private static readonly HashSet<string> Flags = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "--force", "--all", "--text", "--inheritors", "--adopt", "--yes", "--all-fields",
            "--json", "--technical", "--discard", "--dry-run", "--no-game-columns",
            "--changed-only", "--all-records", "--allow-errors", "--nexus", "--high-contrast", "--public-shots", "--matrix",
        };

        /// <summary>Switches that take a value under `table`.</summary>
        private static readonly HashSet<string> TableValued = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "--inheritors",
        };

        public readonly List<string> Pos = new List<string>();
        /// <summary>
        /// Option names match case-insensitively, so --JSON is the --json switch.
        /// </summary>
        public readonly Dictionary<string, string> Opt = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public static Args Parse(string[] a, int from) { return Parse(a, from, false); }

        /// <summary>
        /// A switch reads as "1" and takes no value. Any other option takes the
        /// argument after it; an option at the very end reads as "1". Under
        /// `table`, a switch listed in TableValued takes the next argument as
        /// its value instead. An option given twice keeps its last value.
        /// </summary>
        public static Args Parse(string[] a, int from, bool table)
        {
            var args = new Args();
            for (int i = from; i < a.Length; i++)
            {
                // Only a leading double dash marks an option. "-x" and bare words are positional.
                if (a[i].StartsWith("--", StringComparison.Ordinal))
                {
                    // && binds before ||. A switch takes no value unless table mode makes it
                    // valued, and any option in the last position reads as "1". A value is taken
                    // as it stands, so "--out --force" sets --out to "--force".
                    if (Flags.Contains(a[i]) && (!table || !TableValued.Contains(a[i])) || i + 1 >= a.Length)
                        args.Opt[a[i]] = "1";
                    else args.Opt[a[i]] = a[++i];
                }
                else args.Pos.Add(a[i]);
            }
            return args;
        }

        public string Get(string k)
        {
            string v;
            // null means the option was not given. A switch that was given reads "1".
            return Opt.TryGetValue(k, out v) ? v : null;
        }

        public bool Has(string k) { return Opt.ContainsKey(k); }
    }
}
