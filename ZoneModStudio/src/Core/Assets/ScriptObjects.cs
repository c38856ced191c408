namespace ZoneModStudio.Core.Assets
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using Archive;
    using Diag;
    using Text;
    using Zen;

    /// <summary>The engine's script-object list: every global index it holds and,
    /// where the name batch covers it, the object's name.</summary>
    public sealed class ScriptObjects
    {
        /// <summary>Every global index listed in the script objects chunk.</summary>
        public readonly HashSet<ulong> GlobalIndices = new HashSet<ulong>();
        public readonly Dictionary<ulong, string> Names = new Dictionary<ulong, string>();

        public static ScriptObjects Parse(byte[] d)
        {
            var o = new ScriptObjects();
            // A plain FNameBatch, no hash table, and the object list follows it
            // directly.
            var nb = NameBatch.Read(d, 0);
            var p = nb.End;
            var n = BitConverter.ToInt32(d, p); p += 4;
            // The count is checked against the bytes left before any entry is read. Entries are 32
            // bytes each, so 10 entries need 320 bytes after p.
            if (n < 0 || p + 32L * n > d.Length)
                throw new ZmsException("E02", "script objects count", null);
            for (var i = 0; i < n; i++)
            {
                var nameIdx = BitConverter.ToUInt32(d, p);
                var number = BitConverter.ToUInt32(d, p + 4);
                var g = BitConverter.ToUInt64(d, p + 8);
                o.GlobalIndices.Add(g);
                // An entry whose name index is outside the batch is still in GlobalIndices, just
                // unnamed.
                if ((ulong)nameIdx < (ulong)nb.Names.Count)
                    o.Names[g] = number == 0 ? nb.Names[(int)nameIdx] : nb.Names[(int)nameIdx] + "_" + (number - 1);
                p += 32;
            }
            return o;
        }

        public static ScriptObjects FromGame(string gameRoot, DecoderSet decoders)
        {
            var global = Path.Combine(gameRoot, "Stalker2", "Content", "Paks", "global.utoc");
            // A missing global.utoc returns null rather than throwing.
            if (!File.Exists(global)) return null;
            using (var r = IoStoreReader.Open(global, decoders))
                for (var i = 0; i < r.Ids.Count; i++)
                    if (r.Ids[i][11] == (byte)ChunkType.ScriptObjects)
                        return Parse(r.Read(i));
            return null;
        }
    }
}
