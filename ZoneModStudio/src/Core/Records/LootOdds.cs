using System;
using ZoneModStudio.Core.Present;

namespace ZoneModStudio.Core.Records {
    // The odds one `where` entry gives the item, pure arithmetic with no game access.
    // `Chance` decides whether the item turns up at all, and `Min`/`Max` decide how many when it
    // does, as a uniform count with `Max` inclusive.
    public static class LootOdds {
        public static double PAny(double chance) {
            // 1.5 clamps to 1, and -0.2 to 0.
            return Math.Max(0, Math.Min(1, chance));
        }

        public static double Expected(double chance, int min, int max) {
            // The uniform mean is (min+max)/2: chance 0.5 with 1..3 gives 1.0.
            return PAny(chance) * (min + max) / 2.0;
        }

        // Runs the model itself (the gate, then a uniform count) and returns the share of runs
        // with a hit and the mean count per run.
        public static double[] Simulate(double chance, int min, int max, int runs, int seed) {
            Random rnd = new Random(seed);
            int hits = 0; long total = 0;
            for (int i = 0; i < runs; i++) {
                // NextDouble is below 1, so chance 1 always passes and 0 never does.
                if (chance > 0 && chance >= rnd.NextDouble()) {
                    // Truncating gives min..max inclusive. If max < min, the count is min.
                    int n = min + (max >= min ? (int)((max - min + 1) * rnd.NextDouble()) : 0);
                    if (n > 0) { hits++; total += n; }
                }
            }
            // Both figures are per run, misses included. Zero runs gives NaN, and one seed always
            // repeats.
            return new[] { hits / (double)runs, total / (double)runs };
        }

        public static string Percent(double chance, string lang) {
            // Rounded to one decimal: 0.12345 shows as 12.3 %.
            return NumFmt.Number(Math.Round(PAny(chance) * 100, 1), lang, 1) + " %";
        }
    }
}
