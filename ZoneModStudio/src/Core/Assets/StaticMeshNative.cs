namespace ZoneModStudio.Core.Assets
{
    /// <summary>
    /// UStaticMesh (FStaticMeshRenderData) exports, read from header to tail and
    /// written back in the same order.
    /// </summary>
    public sealed class StaticMeshNative
    {
        /// <summary>Export body offset.</summary>
        public int Start;

        // ---- header -------------------------------------------------------

        /// <summary>Whether a GUID follows. A number, not a true.</summary>
        public uint GuidFlag;
        /// <summary>Present only when GuidFlag is set. Sixteen bytes, kept whole.</summary>
        public byte[] ObjectGuid;
        /// <summary>StripFlags for the header section and for the render data below.</summary>
        public byte[] Strip;
        /// <summary>bCooked. A mesh that is not cooked is not a mesh this reader
        /// accepts.</summary>
        public uint Cooked;
        /// <summary>Object references, source order kept. A zero index is "no object"
        /// and is data, not a padding value. The first is collision.</summary>
        public int BodySetup;
        public int Nav;
        /// <summary>The lighting guid, sixteen raw bytes.</summary>
        public byte[] LightingGuid;
        /// <summary>Socket object references, count-prefixed.</summary>
        public System.Collections.Generic.List<int> SocketRefs = new System.Collections.Generic.List<int>();

        // ---- render data --------------------------------------------------

        public SmRender Render;

        // ---- tail ---------------------------------------------------------

        public uint Speedtree;
        /// <summary>Material slot refs, 36 bytes each.</summary>
        public System.Collections.Generic.List<byte[]> Materials = new System.Collections.Generic.List<byte[]>();
        /// <summary>Everything after the materials, kept verbatim.</summary>
        public byte[] Tail;

        // ---- decode -------------------------------------------------------

        static SmSection ReadSection(Rd r)
        {
            var s = new SmSection();
            s.Mat = r.I32();
            s.First = r.I32();
            s.Tris = r.I32();
            s.MinV = r.U32();
            s.MaxV = r.U32();
            // Five 32-bit flags follow the vertex range. WriteSection writes them back as U32 in
            // the same order.
            for (var i = 0; i < 5; i++) s.Flags[i] = r.B32();
            return s;
        }

        static void WriteSection(Wr w, SmSection s)
        {
            w.I32(s.Mat); w.I32(s.First); w.I32(s.Tris);
            w.U32(s.MinV); w.U32(s.MaxV);
            foreach (var f in s.Flags) w.U32(f);
        }

        static SmBuffers ReadBuffers(Rd r, int nsec)
        {
            var b = new SmBuffers();
            b.Strip = r.Take(2);
            // This is the second strip byte. Bit 4 drops Rib and Rdib, and bit 8 drops Rt.
            // WriteBuffers relies on those fields being null to skip them.
            var flags = b.Strip[1];
            // --- positions
            b.PosStride = r.U32();
            b.PosNum = r.U32();
            b.Pos = BulkArray.Read(r);
            // --- vertex buffer: tangents, uvs, colours
            b.VbStrip = r.Take(2);
            b.UvNum = r.U32();
            b.VbNum = r.U32();
            b.FullUv = r.B32();
            b.HpTangent = r.B32();
            b.Tangents = BulkArray.Read(r);
            b.Uvs = BulkArray.Read(r);
            b.ColStrip = r.Take(2);
            b.ColStride = r.U32();
            b.ColNum = r.U32();
            // The colour block is present only when it has vertices.
            b.Col = b.ColNum > 0 ? BulkArray.Read(r) : null;
            // --- indices. Some streams follow only when their strip flag is clear
            b.Ib = IndexBuf.Read(r);
            b.Rib = (flags & 4) == 0 ? IndexBuf.Read(r) : null;
            b.Dib = IndexBuf.Read(r);
            b.Rdib = (flags & 4) == 0 ? IndexBuf.Read(r) : null;
            b.Rt = (flags & 8) == 0 ? BulkArray.Read(r) : null;
            // --- per-section samplers
            for (var i = 0; i < nsec; i++) b.Samplers.Add(MeshSampler.Read(r));
            // One sampler per section, then one more after them. nsec must be this LOD's section
            // count or every later field is misread.
            b.SamplerAll = MeshSampler.Read(r);
            return b;
        }

        static void WriteBuffers(Wr w, SmBuffers b)
        {
            w.Raw(b.Strip);
            w.U32(b.PosStride); w.U32(b.PosNum);
            b.Pos.Write(w);
            w.Raw(b.VbStrip);
            w.U32(b.UvNum); w.U32(b.VbNum); w.U32(b.FullUv); w.U32(b.HpTangent);
            b.Tangents.Write(w);
            b.Uvs.Write(w);
            w.Raw(b.ColStrip); w.U32(b.ColStride); w.U32(b.ColNum);
            // Each null check mirrors a presence rule in ReadBuffers, so a skipped block stays
            // skipped on write.
            if (b.Col != null) b.Col.Write(w);
            b.Ib.Write(w);
            if (b.Rib != null) b.Rib.Write(w);
            b.Dib.Write(w);
            if (b.Rdib != null) b.Rdib.Write(w);
            if (b.Rt != null) b.Rt.Write(w);
            foreach (var m in b.Samplers) m.Write(w);
            b.SamplerAll.Write(w);
        }

        static SmLod ReadLod(Rd r)
        {
            var lod = new SmLod();
            lod.Strip = r.Take(2);
            var nsec = r.Count(64);
            for (var i = 0; i < nsec; i++) lod.Sections.Add(ReadSection(r));

            lod.MaxDev = r.F32();
            lod.CookedOut = r.B32();
            lod.Inlined = r.B32();

            // The LOD body follows only when it is neither stripped nor cooked out.
            if ((lod.Strip[0] & 2) == 0 && lod.CookedOut == 0)
            {
                // has_rt is unconditional inside a LOD that was not stripped.
                lod.HasRt = r.B32();
                // Inlined picks between full buffers and a bulk index with 80 bytes of metadata.
                // Both forms end with the same 12 bytes.
                if (lod.Inlined != 0) lod.Buffers = ReadBuffers(r, nsec);
                else
                {
                    lod.BulkIndex = r.I32();
                    lod.StreamedMeta = r.Take(80);
                }
                lod.SizesTail = r.Take(12);
            }
            return lod;
        }

        static void WriteLod(Wr w, SmLod lod)
        {
            w.Raw(lod.Strip);
            w.I32(lod.Sections.Count);
            foreach (var s in lod.Sections) WriteSection(w, s);
            w.F32(lod.MaxDev); w.U32(lod.CookedOut); w.U32(lod.Inlined);
            // HasRt is non-null exactly when the LOD body was read, so it stands in for the strip
            // and cooked-out test on write.
            if (lod.HasRt != null)
            {
                w.U32(lod.HasRt.Value);
                if (lod.Inlined != 0) WriteBuffers(w, lod.Buffers);
                else { w.I32(lod.BulkIndex.Value); w.Raw(lod.StreamedMeta); }
                w.Raw(lod.SizesTail);
            }
        }

        static SmBox ReadBox(Rd r)
        {
            var b = new SmBox();
            for (var i = 0; i < 6; i++) b.V[i] = r.F64();
            b.Valid = r.U8();
            return b;
        }

        static void WriteBox(Wr w, SmBox b)
        {
            foreach (var v in b.V) w.F64(v);
            w.U8(b.Valid);
        }

        static SmCard ReadCard(Rd r)
        {
            var c = new SmCard { Box = ReadBox(r), TwoSided = r.B32() };
            var n = r.Count();
            // Card records are kept raw at 61 bytes each, so 3 cards take 183 bytes. N keeps the
            // count for the writer.
            c.Cards = r.Take(n * 61);   // 2 + 24 + 24 + 3 + 8
            c.N = n;
            return c;
        }

        static SmDistanceField ReadDf(Rd r)
        {
            var df = new SmDistanceField();
            for (var i = 0; i < 6; i++) df.Box[i] = r.F32();
            df.BoxValid = r.U8();
            df.TwoSided = r.B32();
            df.Mips = r.Take(168);              // 2 + 72 + 8 + 72 + 8 + 6
            // Always is length-prefixed. The writer takes the prefix from Always.Length, so the
            // two cannot disagree.
            var n = r.Count(); df.Always = r.Take(n);
            df.StreamableBulk = r.I32();
            return df;
        }

        static SmRender ReadRender(Rd r)
        {
            var rd = new SmRender();
            var nlod = r.Count(16);
            // At least one LOD is required, because Lod0 and Positions index Lods[0].
            if (nlod < 1) throw new NativeFormatException("no lods");
            for (var i = 0; i < nlod; i++) rd.Lods.Add(ReadLod(r));

            rd.InlinedLods = r.U8();

            rd.Nanite = NaniteBlock.Read(r);

            rd.RtProxy = r.B32();
            // Only a zero proxy flag is read on. Anything else rejects the layout, and TryAt turns
            // that into no match.
            if (rd.RtProxy != 0) throw new NativeFormatException("ray tracing proxy");

            rd.CardStrip = r.Take(2);
            if (rd.CardsPresent)
            {
                // One optional FCardRepresentationData per LOD, each led by a present flag.
                for (var i = 0; i < nlod; i++) rd.Cards.Add(r.B32() != 0 ? ReadCard(r) : null);
            }
            rd.DfStrip = r.Take(2);
            if (rd.DfsPresent)
            {
                // One optional FDistanceFieldVolumeData per LOD, each led by a present flag.
                for (var i = 0; i < nlod; i++)
                    rd.Dfs.Add(r.B32() != 0 ? ReadDf(r) : null);
            }

            // Bounds: origin3 + boxext3 + radius. An out-of-range value rejects the layout.
            for (var i = 0; i < 7; i++)
            {
                rd.Bounds[i] = r.F64();
                var b = rd.Bounds[i];
                if (double.IsNaN(b) || double.IsInfinity(b) || System.Math.Abs(b) >= 1e7)
                    throw new NativeFormatException("bounds");
            }

            rd.ShareLighting = r.B32();

            // Fourteen flag and float pairs are kept as pairs so their order is written back
            // unchanged.
            for (var i = 0; i < 14; i++)
            {
                var k = r.B32();
                rd.Screen.Add(new System.Collections.Generic.KeyValuePair<uint, float>(k, r.F32()));
            }
            rd.TailStrip = r.Take(2);
            return rd;
        }

        static void WriteRender(Wr w, SmRender rd)
        {
            w.I32(rd.Lods.Count);
            foreach (var lod in rd.Lods) WriteLod(w, lod);
            w.U8(rd.InlinedLods);
            rd.Nanite.Write(w);
            w.U32(rd.RtProxy);
            w.Raw(rd.CardStrip);
            if (rd.CardsPresent) foreach (var c in rd.Cards)
            {
                // The flag is 1 for a present entry and 0 for null, the same flag the reader
                // tested.
                w.U32(c != null ? 1u : 0u);
                if (c != null) { WriteBox(w, c.Box); w.U32(c.TwoSided); w.I32(c.N); w.Raw(c.Cards); }
            }
            w.Raw(rd.DfStrip);
            if (rd.DfsPresent) foreach (var d in rd.Dfs)
            {
                w.U32(d != null ? 1u : 0u);
                if (d != null)
                {
                    foreach (var b in d.Box) w.F32(b);
                    w.U8(d.BoxValid);
                    w.U32(d.TwoSided);
                    w.Raw(d.Mips);
                    w.I32(d.Always.Length);
                    w.Raw(d.Always);
                    w.I32(d.StreamableBulk);
                }
            }
            foreach (var b in rd.Bounds) w.F64(b);
            w.U32(rd.ShareLighting);
            foreach (var kv in rd.Screen) { w.U32(kv.Key); w.F32(kv.Value); }
            w.Raw(rd.TailStrip);
        }

        // ---- whole ---------------------------------------------------------

        public static StaticMeshNative Read(Rd r)
        {
            // Start records where the body began in the source buffer. Write does not use it.
            var m = new StaticMeshNative { Start = r.P };
            m.GuidFlag = r.B32();
            if (m.GuidFlag != 0) m.ObjectGuid = r.Take(16);
            m.Strip = r.Take(2);
            m.Cooked = r.B32();
            // Rejecting here lets TryAt and Scan treat the offset as not a mesh.
            if (m.Cooked == 0) throw new NativeFormatException("not cooked");
            m.BodySetup = r.I32();
            m.Nav = r.I32();
            m.LightingGuid = r.Take(16);
            // Socket object references, count-prefixed.
            var nsk = r.Count(256);
            for (var i = 0; i < nsk; i++) m.SocketRefs.Add(r.I32());
            m.Render = ReadRender(r);
            m.Speedtree = r.B32();
            // A nonzero Speedtree value rejects the layout in the same way.
            if (m.Speedtree != 0) throw new NativeFormatException("speedtree");
            var nm = r.Count(256);
            for (var i = 0; i < nm; i++) m.Materials.Add(r.Take(36));
            // Everything up to end becomes the tail. The tail is written back verbatim after the
            // materials.
            m.Tail = r.Take(r.End - r.P);
            return m;
        }

        /// <summary>Serialise the mesh alone. A whole export is this at Start plus
        /// the bulk the render data points into.</summary>
        public byte[] Write()
        {
            var w = new Wr();
            w.U32(GuidFlag); if (GuidFlag != 0) w.Raw(ObjectGuid);
            w.Raw(Strip);
            w.U32(Cooked);
            w.I32(BodySetup); w.I32(Nav);
            w.Raw(LightingGuid);
            // Counts are written from the lists, so entries added or removed stay consistent with
            // their prefix.
            w.I32(SocketRefs.Count);
            foreach (var s in SocketRefs) w.I32(s);
            WriteRender(w, Render);
            w.U32(Speedtree);
            w.I32(Materials.Count);
            foreach (var m in Materials) w.Raw(m);
            w.Raw(Tail);
            return w.ToArray();
        }

        public static StaticMeshNative TryAt(byte[] d, int p, int end)
        {
            try
            {
                // Either exception type turns this offset into a non-match, so Scan goes on to the
                // next one.
                var m = Read(new Rd(d, p, end));
                // Only a short leftover counts as a match. A tail over 64 bytes returns null, the
                // same as a format error.
                return m.Tail.Length <= 64 ? m : null;
            }
            catch (NativeFormatException) { return null; }
            catch (System.ArgumentException) { return null; }
        }

        /// <summary>Find every mesh header in a region by the stable part of it:
        /// GuidFlag zero or one, Cooked one.</summary>
        public static System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<int, StaticMeshNative>> Scan(byte[] d, int start, int end)
        {
            var o = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<int, StaticMeshNative>>();
            // Stops 64 bytes short of end so the probes up to p+25 stay in range. Overlapping
            // candidates are each tried.
            for (var p = start; p < end - 64; p++)
            {
                // Cooked as a little-endian 1 sits at bytes 6 to 9 when GuidFlag is zero: four
                // flag bytes, then two strip bytes. With GuidFlag one, sixteen GUID bytes push it
                // to bytes 22 to 25. Only offsets matching that are tried.
                var c = d[p] == 1 ? 22 : 6;
                if (d[p + c] != 1 || d[p + c + 1] != 0 || d[p + c + 2] != 0 || d[p + c + 3] != 0) continue;
                // These byte checks come before TryAt, so the full parse runs only for offsets
                // that pass both.
                if (d[p + 1] != 0 || d[p + 2] != 0 || d[p + 3] != 0 || d[p] > 1) continue;
                var m = TryAt(d, p, end);
                if (m != null) o.Add(new System.Collections.Generic.KeyValuePair<int, StaticMeshNative>(p, m));
            }
            return o;
        }

        // ---- convenience ------------------------------------------------------

        /// <summary>LOD 0 buffers, the render side to build from.</summary>
        public SmBuffers Lod0 { get { return Render.Lods[0].Buffers; } }

        /// <summary>Positions as floats, 3 per vertex.</summary>
        public System.Collections.Generic.List<float[]> Positions()
        {
            var o = new System.Collections.Generic.List<float[]>();
            var p = Lod0.Pos;
            // Each vertex takes 12 bytes, three floats, so vertex 2 starts at byte 24.
            for (var i = 0; i < p.Count; i++)
                o.Add(new[] {
                    System.BitConverter.ToSingle(p.Data, 12 * i),
                    System.BitConverter.ToSingle(p.Data, 12 * i + 4),
                    System.BitConverter.ToSingle(p.Data, 12 * i + 8)});
            return o;
        }
    }
}
