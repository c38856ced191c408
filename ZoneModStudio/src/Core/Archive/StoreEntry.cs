using System;
using System.Collections.Generic;
using ZoneModStudio.Core.Diag;

namespace ZoneModStudio.Core.Archive
{
    /// <summary>
    /// One package's store entry in a container header: the ids of the packages
    /// it imports and its 20-byte shader map hashes.
    /// </summary>
    public sealed class StoreEntry
    {
        public readonly List<ulong> Imports = new List<ulong>();
        public readonly List<byte[]> ShaderMaps = new List<byte[]>();

        /// <summary>
        /// Hash arrays are copied, so editing the clone's hashes leaves this entry unchanged.
        /// </summary>
        public StoreEntry Clone()
        {
            var c = new StoreEntry();
            c.Imports.AddRange(Imports);
            foreach (var m in ShaderMaps) c.ShaderMaps.Add((byte[])m.Clone());
            return c;
        }

        /// <summary>
        /// Comparison is order-sensitive, and a null argument is never equal.
        /// </summary>
        public bool SameAs(StoreEntry o)
        {
            if (o == null || o.Imports.Count != Imports.Count || o.ShaderMaps.Count != ShaderMaps.Count) return false;
            for (int i = 0; i < Imports.Count; i++) if (Imports[i] != o.Imports[i]) return false;
            for (int i = 0; i < ShaderMaps.Count; i++) if (!Bytes.Equal(ShaderMaps[i], o.ShaderMaps[i])) return false;
            return true;
        }
    }

    /// <summary>
    /// The decompressors container blocks may name, keyed by their method name
    /// without regard to case ("Zlib", "Oodle").
    /// </summary>
    public sealed class DecoderSet : IDisposable
    {
        private readonly Dictionary<string, IDecompressor> map = new Dictionary<string, IDecompressor>(StringComparer.OrdinalIgnoreCase);

        public DecoderSet()
        {
            Add(new ZlibDecompressor());
            Add(new BuiltInBlockDecompressor());
        }

        /// <summary>
        /// A decoder whose Method matches an existing one replaces it.
        /// </summary>
        public void Add(IDecompressor d) { map[d.Method] = d; }
        /// <summary>
        /// An unknown method yields null rather than throwing.
        /// </summary>
        public IDecompressor For(string method) { IDecompressor d; return map.TryGetValue(method, out d) ? d : null; }
        /// <summary>
        /// Disposing also empties the set, so For returns null afterwards.
        /// </summary>
        public void Dispose() { foreach (var d in map.Values) d.Dispose(); map.Clear(); }
    }
}
