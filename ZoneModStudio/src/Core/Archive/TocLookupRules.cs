using System;
using System.Collections.Generic;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Zen;

namespace ZoneModStudio.Core.Archive
{
    /// <summary>
    /// The shape rules of a TOC lookup table, T1..T9. Problem returns null for
    /// a table that loads, otherwise the first rule the table breaks.
    /// </summary>
    public static class TocLookupRules
    {
        public enum Case { Absent, Seeded, Direct, Stray }

        /// <summary>
        /// How a seed entry reads. Zero is an empty bucket. A positive seed maps
        /// its bucket's ids onto slots itself. A negative seed v names slot ~v
        /// directly, and a ~v at or past the id count marks a stray bucket.
        /// </summary>
        public static Case Kind(int v, int n)
        {
            if (v == 0) return Case.Absent;
            if (v > 0) return Case.Seeded;
            // ~v turns -1 into slot 0 and ~n back into n. The builder writes ~n for a stray
            // bucket, so that seed lands here as Stray.
            return ~v >= n ? Case.Stray : Case.Direct;
        }

        /// <summary>The ordering of chunk ids: byte-wise, unsigned.</summary>
        public static int CompareIds(byte[] a, byte[] b)
        {
            // Both arrays must hold at least 12 bytes. IdProblem checks the length before any
            // comparison runs.
            for (int i = 0; i < 12; i++)
                if (a[i] != b[i]) return a[i] < b[i] ? -1 : 1;
            return 0;
        }

        /// <summary>
        /// Returns null for a usable id list, otherwise the first T1 problem in input order. A
        /// usable list has 1 to MaxIds ids of exactly 12 bytes each, none repeated.
        /// </summary>
        public static string IdProblem(IList<byte[]> ids)
        {
            if (ids == null || ids.Count == 0) return "T1: no chunk ids";
            if (ids.Count > TocLookupBuilder.MaxIds)
                return "T1: too many chunk ids (" + ids.Count + ", at most " + TocLookupBuilder.MaxIds + ")";
            var seen = new HashSet<byte[]>(new IdComparer());
            for (int i = 0; i < ids.Count; i++)
            {
                if (ids[i] == null) return "T1: chunk id " + i + " is missing";
                // This length check must come before seen.Add, because the comparer's hash reads
                // all 12 bytes and would throw on a shorter array.
                if (ids[i].Length != 12) return "T1: chunk id " + i + " has " + ids[i].Length + " bytes, not 12";
                if (!seen.Add(ids[i])) return "T1: chunk id " + Hex.Upper(ids[i]) + " is listed twice";
            }
            return null;
        }

        /// <summary>
        /// Throws ZmsException E21 carrying the IdProblem text, and returns quietly for a usable
        /// list.
        /// </summary>
        public static void RequireIds(IList<byte[]> ids)
        {
            string problem = IdProblem(ids);
            if (problem != null) throw new ZmsException("E21", "TOC lookup table refused: " + problem, null);
        }

        /// <summary>
        /// Checks a table as stored. The ids arrive already in slot order, so slot i holds input i
        /// and Slots is the identity permutation. Seeds and strays are copied into arrays before
        /// the check.
        /// </summary>
        public static string WrittenProblem(IList<byte[]> idsInSlotOrder,
            IList<int> seeds, IList<int> strays)
        {
            if (idsInSlotOrder == null || seeds == null || strays == null)
                return "table is incomplete";
            var slots = new int[idsInSlotOrder.Count];
            for (int i = 0; i < slots.Length; i++) slots[i] = i;
            var t = new TocLookupTable
            {
                Seeds = new List<int>(seeds).ToArray(),
                Slots = slots,
                Strays = new List<int>(strays).ToArray(),
            };
            return Problem(idsInSlotOrder, t);
        }

        /// <summary>
        /// Checks a table against its ids. Returns null when the table would
        /// load, otherwise the first rule it breaks.
        /// </summary>
        public static string Problem(IList<byte[]> ids, TocLookupTable t)
        {
            string idProblem = IdProblem(ids);
            if (idProblem != null) return idProblem;
            if (t == null || t.Seeds == null || t.Slots == null || t.Strays == null)
                return "table is incomplete";
            int n = ids.Count, buckets = t.Seeds.Length;

            // The bound is computed in long. With n = 4 a table may have 1 to 9 buckets, while the
            // builder itself uses n | 1 = 5.
            if (buckets < 1 || buckets > 2L * n + 1)
                return "T2: seed count " + buckets + " is outside 1.." + (2L * n + 1);
            if (t.Slots.Length != n)
                return "T3: " + t.Slots.Length + " slots for " + n + " ids";

            // T3: slots form a permutation of 0..n-1.
            var seenSlot = new int[n];
            for (int i = 0; i < n; i++) seenSlot[i] = -1;
            // seenSlot becomes the inverse of Slots: for each input index, the slot that holds it.
            // A value of -1 marks an input not seen yet, so a repeated input is caught.
            for (int slot = 0; slot < n; slot++)
            {
                int input = t.Slots[slot];
                if (input < 0 || input >= n || seenSlot[input] >= 0)
                    return "T3: slot " + slot + " holds input " + input + ", not a permutation";
                seenSlot[input] = slot;
            }

            // T5/T8: an empty bucket holds no seed, every bucket with ids has
            // one, and a direct seed's bucket holds exactly one id.
            var count = new int[buckets];
            var bucket = new int[n];
            // Bucketing must match the builder: the seed-0 hash modulo the bucket count.
            for (int i = 0; i < n; i++) { bucket[i] = (int)(ZenHash.TocSeed(0, ids[i]) % (ulong)buckets); count[bucket[i]]++; }
            for (int b = 0; b < buckets; b++)
            {
                if (count[b] == 0 && t.Seeds[b] != 0) return "T5: empty bucket " + b + " has seed " + t.Seeds[b];
                if (count[b] > 0 && t.Seeds[b] == 0) return "T5: bucket " + b + " holds " + count[b] + " ids but has seed 0";
                if (Kind(t.Seeds[b], n) == Case.Direct && count[b] != 1)
                    return "T8: direct seed on bucket " + b + " with " + count[b] + " ids";
            }

            // Stray entries are slot numbers, not input indexes or bucket numbers.
            var strayIds = new bool[n];
            foreach (int s in t.Strays)
            {
                if (s < 0 || s >= n) return "T6: stray value " + s + " is outside 0.." + (n - 1);
                if (strayIds[s]) return "T6: stray value " + s + " is listed twice";
                strayIds[s] = true;
            }
            // Ids are checked in input order, so a failure is reported for the lowest failing
            // input index.
            for (int i = 0; i < n; i++)
            {
                int v = t.Seeds[bucket[i]];
                int slot = seenSlot[i];
                switch (Kind(v, n))
                {
                    case Case.Seeded:
                        if ((int)(ZenHash.TocSeed(v, ids[i]) % (ulong)n) != slot)
                            return "T9: id " + Hex.Upper(ids[i]) + " with seed " + v + " does not land on its slot " + slot;
                        // Together with the Stray case below, this makes the stray list exactly
                        // the set of slots whose ids sit in stray buckets.
                        if (strayIds[slot]) return "T7: slot " + slot + " is a stray but its bucket is seeded";
                        break;
                    case Case.Direct:
                        if (~v != slot)
                            return "T8: direct seed points at slot " + ~v + ", the id sits in slot " + slot;
                        if (strayIds[slot]) return "T7: slot " + slot + " is a stray but its bucket is direct";
                        break;
                    case Case.Stray:
                        if (!strayIds[slot]) return "T7: id " + Hex.Upper(ids[i]) + " in slot " + slot + " needs the stray list but is not in it";
                        break;
                    default: return "T4: id " + Hex.Upper(ids[i]) + " is in a bucket marked absent";
                }
            }
            return null;
        }

        private sealed class IdComparer : IEqualityComparer<byte[]>
        {
            public bool Equals(byte[] a, byte[] b) { return CompareIds(a, b) == 0; }

            // All twelve bytes; ids that agree there are T1 duplicates.
            public int GetHashCode(byte[] a)
            {
                // * binds tighter than ^, so this is w0 ^ (w4 * 31) ^ (w8 * 961), with 961 = 31 *
                // 31. The products wrap in the default unchecked context. Word values follow the
                // machine's byte order, which affects only the hash, never equality.
                return BitConverter.ToInt32(a, 0) ^ BitConverter.ToInt32(a, 4) * 31 ^ BitConverter.ToInt32(a, 8) * 961;
            }
        }
    }
}
