/*
 * Parses a cooked SkeletalMesh export from a byte range with Rd and rebuilds the same byte layout
 * with Wr. Read walks a fixed order: an optional guid, a strip word, seven bounds doubles,
 * materials, the reference skeleton, the cooked flag, LODs, fallback LODs, the Nanite block, two
 * LOD counts, an int array and a raw tail. Write emits the same fields in the same order, so a
 * change to one side must be mirrored in the other. Cloth mappings, skin weight profiles, morph
 * targets, vertex attributes and non-inlined LODs raise NativeFormatException. TryAt, ReadAt and
 * Scan wrap Read for cases where the offset or the color layout is not known in advance.
 */
using System;
using System.Collections.Generic;

namespace ZoneModStudio.Core.Assets
{
    /// <summary>SkeletalMesh UObject on the disk/native archive.
    /// Fully self-delimiting parse. The cooked streamed buffer is
    /// reproduced byte-for-byte by Write.</summary>
    public sealed class SkeletalMeshNative
    {
        /// <summary>
        /// Set from r.P before the guid flag is read, so it is the offset of the guid flag inside
        /// the source array.
        /// </summary>
        public int Start;                           // absolute, for re-read
        /// <summary>
        /// Read rejects NaN, infinity, magnitudes of 1e7 or more, and a seventh value that is not
        /// positive; Scan treats indices 3 to 5 as extents and index 6 as covering them.
        /// </summary>
        public double[] Bounds = new double[7];
        public uint GuidFlag;                       // nonzero: a 16-byte guid follows
        public byte[] ObjectGuid;                   // 16
        public byte[] Strip;                        // the "no data" word
        public List<SkMaterial> Materials = new List<SkMaterial>();
        public SkRefSkeleton Skeleton;
        public uint Cooked;
        public List<SkLod> Lods = new List<SkLod>();
        public List<SkLod> FallbackLods = new List<SkLod>();
        public NaniteBlock Nanite;
        public byte InlinedLods;
        public byte NonOptionalLods;
        public List<int> Dummy = new List<int>();   // TArray<int32>
        /// <summary>
        /// Everything from the end of Dummy up to r.End; TryAt rejects a parse whose tail is longer
        /// than 64 bytes.
        /// </summary>
        public byte[] Tail;                         // rest of the export
        /// <summary>
        /// Comes from the caller, not the data; it decides whether each streamed LOD has a color
        /// block.
        /// </summary>
        public bool HasColors;

        // ---- arrays of uint16 (cloth maps, required/active sets)
        // written as INT32 count + raw elements
        static byte[] ReadU16Array(Rd r)
        {
            // The elements stay raw and are never decoded; a count of 3 takes 6 bytes.
            int n = r.Count(); return r.Take(2 * n);
        }
        static void WriteU16Array(Wr w, byte[] b)
        {
            // The count is rebuilt from the byte length, so 6 stored bytes write a count of 3.
            w.I32(b.Length / 2); w.Raw(b);
        }

        // ---- bytecode-serialized sub-objects -----------------
        static SkRefSkeleton ReadRefSkeleton(Rd r)
        {
            var s = new SkRefSkeleton();
            // Each of the three arrays in the skeleton is counted with a bound of 4096.
            int n = r.Count(4096);
            for (int i = 0; i < n; i++)
                s.Bones.Add(new SkBone
                {
                    NameIndex = r.U32(), NameNumber = r.U32(),
                    Parent = r.I32()
                });
            n = r.Count(4096);
            for (int i = 0; i < n; i++)
            {
                // Each pose entry is ten doubles (80 bytes); SkeletonInfo uses 0 to 3 as a
                // rotation quaternion and 4 to 6 as a translation.
                var q = new double[10];
                for (int k = 0; k < 10; k++) q[k] = r.F64();
                s.Pose.Add(q);
            }
            n = r.Count(4096);
            // Name map entries are kept as opaque 12-byte blocks.
            for (int i = 0; i < n; i++) s.NameMap.Add(r.Take(12));
            return s;
        }
        /// <summary>
        /// Bones and Pose are written with their own counts, but consumers pair them by index, so
        /// they must keep the same length.
        /// </summary>
        static void WriteRefSkeleton(Wr w, SkRefSkeleton s)
        {
            w.I32(s.Bones.Count);
            foreach (var b in s.Bones)
            {
                w.U32(b.NameIndex); w.U32(b.NameNumber);
                w.I32(b.Parent);
            }
            w.I32(s.Pose.Count);
            foreach (var q in s.Pose)
                foreach (double d in q) w.F64(d);
            w.I32(s.NameMap.Count);
            foreach (var g in s.NameMap) w.Raw(g);
        }

        static SkMaterial ReadMaterial(Rd r)
        {
            // A nonzero SerImported gates an extra 8-byte Imported field; a 24-byte Uv block
            // always follows.
            var m = new SkMaterial { Mat = r.I32(), Slot = r.Take(8),
                SerImported = r.B32() };
            if (m.SerImported != 0) m.Imported = r.Take(8);
            m.Uv = r.Take(24);
            return m;
        }
        static void WriteMaterial(Wr w, SkMaterial m)
        {
            w.I32(m.Mat); w.Raw(m.Slot); w.U32(m.SerImported);
            // The same test as the reader, so Imported must be set whenever SerImported is
            // nonzero.
            if (m.SerImported != 0) w.Raw(m.Imported);
            w.Raw(m.Uv);
        }

        // ---- one mesh section --------------------------------
        static SkSection ReadSection(Rd r)
        {
            var s = new SkSection { Strip = r.Take(2) };
            s.Mat = r.U16();
            s.BaseIndex = r.U32(); s.Tris = r.U32();
            s.Recompute = r.B32(); s.Mask = r.U8(); s.Shadow = r.B32();
            s.Rt = r.B32(); s.BaseVertex = r.U32();
            // Every cloth mapping must be empty; a nonzero inner count throws, so Cloth only ever
            // holds zeros.
            int m = r.Count(64);
            for (int i = 0; i < m; i++)
            {
                int v = r.Count();
                if (v != 0)
                    throw new NativeFormatException("cloth mapping");
                s.Cloth.Add(v);
            }
            s.BoneMap = ReadU16Array(r);
            s.NumVerts = r.I32(); s.MaxInf = r.U32();
            s.ClothAsset = r.Take(2); s.Clothing = r.Take(20);
            // When bit 0 of the second strip byte is clear, duplicated-vertex data follows:
            // DupDataCount 4-byte items, then DupPairCount 8-byte pairs, e.g. 5 and 2 take 20 and
            // 16 bytes.
            if ((s.Strip[1] & 1) == 0)
            {
                // Recorded so that WriteSection decides from HasDup, not the strip; the two must
                // agree after any edit.
                s.HasDup = true;
                s.DupDataCount = r.Count();
                s.DupData = r.Take(4 * s.DupDataCount);
                s.DupPairCount = r.Count();
                s.DupPairs = r.Take(8 * s.DupPairCount);
            }
            s.Disabled = r.B32();
            return s;
        }
        static void WriteSection(Wr w, SkSection s)
        {
            w.Raw(s.Strip);
            w.U16(s.Mat);
            w.U32(s.BaseIndex); w.U32(s.Tris);
            w.U32(s.Recompute); w.U8(s.Mask); w.U32(s.Shadow);
            w.U32(s.Rt); w.U32(s.BaseVertex);
            w.I32(s.Cloth.Count);
            foreach (int v in s.Cloth) w.I32(v);
            WriteU16Array(w, s.BoneMap);
            w.I32(s.NumVerts); w.U32(s.MaxInf);
            w.Raw(s.ClothAsset); w.Raw(s.Clothing);
            if (s.HasDup)
            {
                w.I32(s.DupDataCount); w.Raw(s.DupData);
                w.I32(s.DupPairCount); w.Raw(s.DupPairs);
            }
            w.U32(s.Disabled);
        }

        // ---- one cooked streamed LOD -------------------------
        static SkStreamed ReadStreamed(Rd r, bool hasColors)
        {
            var s = new SkStreamed { Strip = r.Take(2) };
            s.IdxSize = r.U8();
            s.Indices = BulkArray.Read(r);
            s.PosStride = r.U32(); s.PosNum = r.U32();
            s.Pos = BulkArray.Read(r);
            s.VbStrip = r.Take(2);
            s.UvNum = r.U32(); s.VbNum = r.U32(); s.FullUv = r.B32();
            s.HpTangent = r.B32();
            s.Tangents = BulkArray.Read(r);
            s.Uvs = BulkArray.Read(r);
            s.SwStrip = r.Take(2);
            s.SwVariable = r.B32(); s.SwMaxInf = r.U32();
            s.SwNumBones = r.U32(); s.SwNumVerts = r.U32();
            s.Sw16BitIndex = r.B32(); s.Sw16BitWeight = r.B32();
            s.SwData = BulkArray.Read(r);
            s.LkStrip = r.Take(2);
            s.LkNum = r.U32();
            s.LkData = BulkArray.Read(r);
            s.HasColors = hasColors;
            // The data carries no marker for this block, which is why ReadAt and Scan try both
            // layouts.
            if (hasColors)
            {
                s.ColStrip = r.Take(2);
                s.ColStride = r.U32();
                s.ColNum = r.U32();
                // Col stays null when ColNum is zero, and WriteStreamed skips it under the same
                // test.
                s.Col = s.ColNum != 0 ? BulkArray.Read(r) : null;
            }
            // c-only trailer we keep opaque: multi-weight profiles,
            // morph targets, vertex overlap
            int trailFrom = r.P;
            // Only a trailer with no profiles, no morph targets and no vertex attributes is
            // accepted.
            int prof = r.Count(64);
            if (prof != 0) throw new NativeFormatException("skin weight profiles");
            // Skips a block of profile-name bytes whose length is the next count.
            r.Take(r.Count());                       // profile names
            if (r.B32() != 0) throw new NativeFormatException("morph targets");
            if (r.Count(64) != 0)
                throw new NativeFormatException("vertex attributes");
            // When bit 0 of this strip's second byte is clear, two count-prefixed arrays of 4-byte
            // items follow.
            if ((r.Take(2)[1] & 1) == 0)
            {
                r.Take(4 * r.Count());
                r.Take(4 * r.Count());
            }
            // Copies straight from the reader's array, so WriteStreamed reproduces the trailer
            // byte for byte.
            s.Trailer = new byte[r.P - trailFrom];
            Buffer.BlockCopy(r.D, trailFrom, s.Trailer, 0,
                s.Trailer.Length);
            return s;
        }
        static void WriteStreamed(Wr w, SkStreamed b)
        {
            w.Raw(b.Strip); w.U8(b.IdxSize); b.Indices.Write(w);
            w.U32(b.PosStride); w.U32(b.PosNum); b.Pos.Write(w);
            w.Raw(b.VbStrip);
            w.U32(b.UvNum); w.U32(b.VbNum); w.U32(b.FullUv);
            w.U32(b.HpTangent);
            b.Tangents.Write(w); b.Uvs.Write(w);
            w.Raw(b.SwStrip);
            w.U32(b.SwVariable); w.U32(b.SwMaxInf);
            w.U32(b.SwNumBones); w.U32(b.SwNumVerts);
            w.U32(b.Sw16BitIndex); w.U32(b.Sw16BitWeight);
            b.SwData.Write(w);
            w.Raw(b.LkStrip); w.U32(b.LkNum); b.LkData.Write(w);
            if (b.HasColors)
            {
                w.Raw(b.ColStrip); w.U32(b.ColStride); w.U32(b.ColNum);
                if (b.ColNum != 0) b.Col.Write(w);
            }
            w.Raw(b.Trailer);               // c-only trailer
        }

        // ---- one LOD stream ----------------------------------
        static SkLod ReadLod(Rd r, bool hasColors)
        {
            var l = new SkLod { Strip = r.Take(2),
                CookedOut = r.B32(), Inlined = r.B32() };
            l.Required = ReadU16Array(r);
            // audio-visual data present and not cooked out
            if ((l.Strip[0] & 2) == 0 && l.CookedOut == 0)
            {
                int ns = r.Count(64);
                l.Sections = new List<SkSection>();
                for (int s = 0; s < ns; s++)
                    l.Sections.Add(ReadSection(r));
                l.Active = ReadU16Array(r);
                l.BuffersSize = r.U32();
                if (l.Inlined != 0) l.Data = ReadStreamed(r, hasColors);
                else
                {
                    // A non-inlined LOD consumes one int and then always fails, so only inlined
                    // LODs parse.
                    r.I32();
                    throw new NativeFormatException("streamed skeletal lod");
                }
            }
            return l;
        }
        static void WriteLod(Wr w, SkLod l)
        {
            w.Raw(l.Strip); w.U32(l.CookedOut); w.U32(l.Inlined);
            WriteU16Array(w, l.Required);
            // Sections being non-null is the marker ReadLod leaves for the full layout; Data must
            // then be set.
            if (l.Sections != null)
            {
                w.I32(l.Sections.Count);
                foreach (var s in l.Sections) WriteSection(w, s);
                WriteU16Array(w, l.Active);
                w.U32(l.BuffersSize);
                WriteStreamed(w, l.Data);
            }
        }

        public static SkeletalMeshNative Read(Rd r, bool hasColors)
        {
            var m = new SkeletalMeshNative { Start = r.P,
                HasColors = hasColors };
            m.GuidFlag = r.B32();
            if (m.GuidFlag != 0) m.ObjectGuid = r.Take(16);
            m.Strip = r.Take(2);
            for (int i = 0; i < 7; i++) m.Bounds[i] = r.F64();
            // Any bound such as 2e7, NaN or infinity rejects the candidate.
            foreach (double b in m.Bounds)
                if (double.IsNaN(b) || double.IsInfinity(b) ||
                    Math.Abs(b) >= 1e7)
                    throw new NativeFormatException("bounds");
            if (m.Bounds[6] <= 0)
                throw new NativeFormatException("bounds");
            // At most 256 materials, and 16 LODs and fallback LODs below.
            int n = r.Count(256);
            for (int i = 0; i < n; i++) m.Materials.Add(ReadMaterial(r));
            m.Skeleton = ReadRefSkeleton(r);
            m.Cooked = r.B32();
            // Uncooked meshes lack the LOD layout that follows, so they are rejected.
            if (m.Cooked == 0)
                throw new NativeFormatException("not cooked");
            n = r.Count(16);
            for (int i = 0; i < n; i++) m.Lods.Add(ReadLod(r, hasColors));
            n = r.Count(16);
            for (int i = 0; i < n; i++)
                m.FallbackLods.Add(ReadLod(r, hasColors));
            // --- what follows: the nanite block, the lod counts,
            // the dummy array and the tail
            m.Nanite = NaniteBlock.Read(r);
            m.InlinedLods = r.U8(); m.NonOptionalLods = r.U8();
            n = r.Count(4096);
            for (int i = 0; i < n; i++) m.Dummy.Add(r.I32());
            // The tail is whatever remains up to the reader's end, however long.
            m.Tail = r.Take(r.End - r.P);
            return m;
        }

        /// <summary>Reserialize. The cooked streamed buffers are the
        /// same bytes the reader saw, so identity is structural.</summary>
        public byte[] Write()
        {
            // Start and HasColors are not written; the color choice survives only through each
            // SkStreamed.HasColors.
            var w = new Wr();
            w.U32(GuidFlag);
            if (GuidFlag != 0) w.Raw(ObjectGuid);
            w.Raw(Strip);
            foreach (double b in Bounds) w.F64(b);
            w.I32(Materials.Count);
            foreach (var m in Materials) WriteMaterial(w, m);
            WriteRefSkeleton(w, Skeleton);
            w.U32(Cooked);
            w.I32(Lods.Count);
            foreach (var l in Lods) WriteLod(w, l);
            w.I32(FallbackLods.Count);
            foreach (var l in FallbackLods) WriteLod(w, l);
            Nanite.Write(w);
            w.U8(InlinedLods); w.U8(NonOptionalLods);
            w.I32(Dummy.Count);
            foreach (int d in Dummy) w.I32(d);
            w.Raw(Tail);
            return w.ToArray();
        }

        /// <summary>Try to read one at p; null if it does not parse or
        /// more than 64 bytes are left in the tail.</summary>
        public static SkeletalMeshNative TryAt(byte[] d, int p, int end,
            bool colors)
        {
            try
            {
                var r = new Rd(d, p, end);
                var m = Read(r, colors);
                // A tail of 64 bytes or less is accepted; 80 bytes left over returns null.
                return m.Tail.Length <= 64 ? m : null;
            }
            catch (NativeFormatException) { return null; }
            catch (ArgumentException) { return null; }
        }
        /// <summary>Scan for a zero guid flag followed by a plausible
        /// bounds box (finite, non-negative extents, radius covering the
        /// largest extent); the first position that parses, with or
        /// without colors, ends the scan.</summary>
        public static List<KeyValuePair<int,SkeletalMeshNative>>
            Scan(byte[] d, int start, int end)
        {
            var found = new List<KeyValuePair<int, SkeletalMeshNative>>();
            // Stops 80 bytes before end, so a candidate always has room for the flag, strip and
            // bounds within the range.
            for (int p = start; p < end - 80; p++)
            {
                // guid flag (0) and strip word directly before the
                // bounds box
                if (d[p] != 0 || d[p + 1] != 0 ||
                    d[p + 2] != 0 || d[p + 3] != 0) continue;
                // 6 bytes of flag and strip plus 56 bytes of doubles must fit in the array.
                if (p + 6 + 56 > d.Length) break;
                var q = new double[7];
                bool ok = true;
                for (int i = 0; i < 7; i++)
                {
                    q[i] = BitConverter.ToDouble(d, p + 6 + 8 * i);
                    // A tighter limit (1e6) than Read's 1e7 cuts down the positions handed to the
                    // full parse.
                    if (double.IsNaN(q[i]) || double.IsInfinity(q[i]) ||
                        Math.Abs(q[i]) >= 1e6) ok = false;
                }
                // With extents 10, 20 and 30, index 6 must be at least 29.7.
                if (ok && q[6] > 1e-3 && q[3] >= 0 && q[4] >= 0 &&
                    q[5] >= 0 && q[6] >= 0.99 * Math.Max(q[3],
                        Math.Max(q[4], q[5])))
                {
                    // try both payload layouts: without and with colors
                    for (int c = 0; c < 2; c++)
                        if (TryAt(d, p, end, c == 1) is SkeletalMeshNative m)
                            found.Add(new KeyValuePair<int,SkeletalMeshNative>(p, m));
                    // The first position that yields anything ends the scan, so the list holds
                    // zero, one or two entries.
                    if (found.Count != 0) break;
                }
            }
            return found;
        }
        /// <summary>Parse at a known position: first without colors,
        /// then with.</summary>
        public static SkeletalMeshNative ReadAt(byte[] d, int p, int end)
        {
            // The layout without colors is preferred; colors are tried only when it fails.
            var m = TryAt(d, p, end, false);
            return m != null ? m : TryAt(d, p, end, true);
        }
    }

    /// <summary>Socket of a skeletal mesh: name, bone, owning export and
    /// bone-relative transform.</summary>
    public sealed class SocketInfo
    {
        public string Name, Bone;
        public string Owner;                    // UObject name hosting it
        public double[] Location = new double[3];   // bone-relative FVector
        public double[] Rotation = new double[3];   // euler
        /// <summary>
        /// Scale defaults to unit so a socket without a scale property keeps identity scale.
        /// </summary>
        public double[] Scale = new double[] {1, 1, 1};
    }
}
