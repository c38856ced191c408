/*
 * Reads and writes a container's binary header: signature, version and id, a list of package ids,
 * a table of per-package store entries, and an optional-package segment. Parse moves a single
 * cursor through the bytes and checks each count against the bytes left before it allocates. Any
 * out-of-range read becomes a ZmsException with code E02. Write rebuilds the same layout from
 * PackageIds and Entries, which must pair up index for index, as EntryOf also assumes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ZoneModStudio.Core.Diag;

namespace ZoneModStudio.Core.Archive
{
    public sealed class ContainerHeader
    {
        /// <summary>
        /// Parse requires this value in the first four bytes, read with BitConverter, and Write
        /// emits it first.
        /// </summary>
        public const uint Signature = 0x496F436E;

        public uint Version = 4;
        public ulong ContainerId;
        public readonly List<ulong> PackageIds = new List<ulong>();
        public readonly List<StoreEntry> Entries = new List<StoreEntry>();
        /// <summary>The optional segment's package ids.  The optional segment is never
        /// written by <see cref="Write"/>, so writing a header that carries any fails.</summary>
        public readonly List<ulong> OptionalPackageIds = new List<ulong>();
        /// <summary>
        /// Parse fills this, but Write always emits zero redirect names.
        /// </summary>
        public int RedirectNameCount;

        // Offset of the redirect name count, where the rest of the header begins.
        public int RestAt;

        public static ContainerHeader Parse(byte[] d)
        {
            try
            {
                var r = new ContainerHeader();
                if (d.Length < 24 || BitConverter.ToUInt32(d, 0) != Signature)
                    throw new ZmsException("E02", "container header signature");
                r.Version = BitConverter.ToUInt32(d, 4);
                r.ContainerId = BitConverter.ToUInt64(d, 8);
                int p = 16;
                int count = BitConverter.ToInt32(d, p); p += 4;
                // Dividing the bytes left by 8, instead of multiplying the count, keeps the check
                // free of int overflow; with 100 bytes left at most 12 ids pass.
                if (count < 0 || count > (d.Length - p) / 8) throw new ZmsException("E02", "container header package count");
                for (int i = 0; i < count; i++)
                {
                    r.PackageIds.Add(BitConverter.ToUInt64(d, p));
                    p += 8;
                }
                int size = BitConverter.ToInt32(d, p); p += 4;
                int tableAt = p;
                // The table must at least hold one 16-byte slot per package; the referenced
                // elements follow the slots inside the same size.
                if (size < 16 * count || tableAt + size > d.Length)
                    throw new ZmsException("E02", "container header store entries");
                // Each package has a 16-byte slot: import count and offset, then
                // shader map count and offset.  The import offset is measured from
                // the slot's start, the shader map offset from its second half.
                // Every referenced element must lie inside the table, and the
                // elements together may not outnumber what the table can hold.
                long budget = size / 8 + 1;
                for (int i = 0; i < count; i++)
                {
                    int at = tableAt + i * 16;
                    int heights = BitConverter.ToInt32(d, at);
                    uint heightsAt = BitConverter.ToUInt32(d, at + 4);
                    int shaders = BitConverter.ToInt32(d, at + 8);
                    uint shadersAt = BitConverter.ToUInt32(d, at + 12);
                    // Long arithmetic keeps large unsigned offsets from wrapping; a slot at
                    // tableAt+16 with heightsAt 32 and 2 imports needs tableAt+64 within
                    // tableAt+size.
                    if (heights < 0 || shaders < 0 ||
                        (heights > 0 && at + heightsAt + 8L * heights > tableAt + (long)size) ||
                        (shaders > 0 && at + 8 + shadersAt + 20L * shaders > tableAt + (long)size))
                        throw new ZmsException("E02", "container header store entry " + i);
                    // Each import takes 8 bytes and each hash 20, so together they cannot exceed
                    // size/8. For size 64 the budget is 9, and a tenth element throws.
                    budget -= (long)heights + shaders;
                    if (budget < 0) throw new ZmsException("E02", "container header store entries");
                    var e = new StoreEntry();
                    // The bounds check above confines these reads to the table.
                    for (int j = 0; j < heights; j++) e.Imports.Add(BitConverter.ToUInt64(d, at + (int)heightsAt + j * 8));
                    for (int j = 0; j < shaders; j++)
                    {
                        byte[] h = new byte[20];
                        Array.Copy(d, at + 8 + (int)shadersAt + j * 20, h, 0, 20);
                        e.ShaderMaps.Add(h);
                    }
                    r.Entries.Add(e);
                }
                // The cursor skips the whole table, slots and elements alike, because elements are
                // addressed only through slot offsets.
                p += size;


                int optionals = BitConverter.ToInt32(d, p); p += 4;
                if (optionals < 0 || optionals > (d.Length - p) / 8)
                    throw new ZmsException("E02", "container header optional count");
                for (int i = 0; i < optionals; i++)
                {
                    r.OptionalPackageIds.Add(BitConverter.ToUInt64(d, p));
                    p += 8;
                }
                int optSize = BitConverter.ToInt32(d, p);
                // The entry size must fit in what remains after its own 4-byte field; those
                // entries are skipped unread.
                if (optSize < 0 || optSize > d.Length - p - 4)
                    throw new ZmsException("E02", "container header optional entries");
                p += 4 + optSize;
                r.RedirectNameCount = BitConverter.ToInt32(d, p);
                // RestAt keeps the position of the redirect name count so later reads of the
                // header's remainder can start there.
                r.RestAt = p;
                return r;
            }
            catch (ArgumentException e) { throw new ZmsException("E02", "container header cut short", e); }
            catch (IndexOutOfRangeException e) { throw new ZmsException("E02", "container header cut short", e); }
            catch (OverflowException e) { throw new ZmsException("E02", "container header", e); }
        }

        /// <summary>
        /// Gives -1 when absent; with duplicate ids the first wins.
        /// </summary>
        public int IndexOf(ulong packageId) { return PackageIds.IndexOf(packageId); }

        public StoreEntry EntryOf(ulong packageId)
        {
            int i = PackageIds.IndexOf(packageId);
            // Returns null for an unknown id.
            return i >= 0 ? Entries[i] : null;
        }

        /// <summary>Serializes the header; the optional segment, the redirect names and the trailing bytes are written empty.</summary>
        public byte[] Write()
        {
            // Throws rather than silently dropping optional packages, since Write has no way to
            // emit them.
            if (OptionalPackageIds.Count != 0)
                throw new ZmsException("E21",
                    "optional segment packages are not written");
            int count = PackageIds.Count;
            var table = new MemoryStream();
            var tw = new BinaryWriter(table);
            var blob = new MemoryStream(); // heights and shader hashes, addressed relatively
            var bw = new BinaryWriter(blob);
            // Elements go into the blob, which is placed right after all slots. An element's
            // offset is therefore stride plus the blob position, minus the slot start.
            int stride = count * 16;
            for (int i = 0; i < count; i++)
            {
                var e = Entries[i];
                int at = i * 16;
                if (e.Imports.Count > 0)
                {
                    tw.Write(e.Imports.Count);
                    // With 2 packages the stride is 32; slot 1 starts at 16, so an empty blob
                    // gives an import offset of 16.
                    tw.Write((uint)(stride + blob.Length - at));
                    foreach (ulong p in e.Imports) bw.Write(p);
                }
                else { tw.Write(0); tw.Write(0u); }
                if (e.ShaderMaps.Count > 0)
                {
                    tw.Write(e.ShaderMaps.Count);
                    // Measured from the slot's second half, matching the +8 that Parse adds.
                    tw.Write((uint)(stride + blob.Length - (at + 8)));
                    foreach (byte[] h in e.ShaderMaps) bw.Write(h);
                }
                else { tw.Write(0); tw.Write(0u); }
            }
            tw.Flush();
            bw.Flush();

            var h2 = new MemoryStream();
            var w = new BinaryWriter(h2);
            w.Write(Signature);
            w.Write(Version);
            w.Write(ContainerId);
            w.Write(count);
            foreach (ulong id in PackageIds) w.Write(id);
            // The size covers slots plus elements, which satisfies Parse's 16-bytes-per-package
            // minimum.
            w.Write((int)(table.Length + blob.Length));
            w.Write(table.ToArray());
            w.Write(blob.ToArray());
            w.Write(0); // optional container count
            w.Write(0); // optional container entry size
            w.Write(0u); // redirected package names
            w.Write(new byte[12]); // 12 trailing zero bytes
            w.Flush();
            return h2.ToArray();
        }
    }
}
