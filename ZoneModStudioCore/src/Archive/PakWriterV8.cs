/*
 * Builds and checks a version 8 package whose payloads are all stored uncompressed. Build writes a
 * data block of records and payloads, then an index holding the mount, the member count and a name
 * plus record for each member, then a 221-byte footer. Verify walks the same layout and lists
 * every deviation from the expected files. Each member's 53-byte record is written twice, once in
 * front of its payload and once after its name, and Verify requires the two copies to match.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Safety;

namespace ZoneModStudio.Core.Archive {
    public static class PakWriterV8 {
        public const string DefaultMount = "../../../";

        /// <summary>
        /// WriteRecord writes offset 8, size 8, size again 8, a zero int 4, SHA-1 20, a zero byte 1
        /// and a zero int 4, which adds up to 53. Verify reads these fields at 0, 8, 16, 24, 28, 48
        /// and 49.
        /// </summary>
        public const int RecordSize = 53;

        private const uint Magic = 0x5A6F12E1u;

        private const int VersionEight = 8;

        /// <summary>
        /// The footer holds 17 zero bytes, magic 4, version 4, index offset 8, index size 8, index
        /// SHA-1 20 and 160 method-name bytes, which adds up to 221. Verify reads these fields at
        /// footer offsets 17, 21, 25, 33, 41 and 61.
        /// </summary>
        private const int FooterSize = 221;

        private const int MethodNamesSize = 160;

        /// <summary>
        /// Builds a version 8 archive in memory. Every payload is stored
        /// raw, so it can be read without a decompressor. Entry names must
        /// already be canonical ASCII game paths; any other name is refused.
        /// </summary>
        public static byte[] Build(
            IDictionary<string, byte[]> files,
            string mount = DefaultMount) {
            List<string> names = new List<string>(files.Keys);
            // Ordinal sorting fixes the member order whatever order the dictionary enumerates in,
            // so the same inputs always give the same bytes and offsets.
            names.Sort(StringComparer.Ordinal);
            if (names.Count == 0) {
                throw new ZmsException(Codes.NothingToBuild, "no files");
            }
            foreach (string name in names) {
                // A name must come back from sanitizing unchanged, so anything the sanitizer would
                // alter is refused instead of rewritten.
                if (PathRules.SanitizeEntryName(name) != name) {
                    throw new ZmsException(
                        Codes.Refused, "entry name is not canonical: " + name);
                }
                foreach (char c in name) {
                    // Only printable ASCII from space to tilde passes, so Encoding.ASCII in
                    // WriteText never substitutes a character.
                    if (c > '~' || c < ' ') {
                        throw new ZmsException(
                            Codes.Refused,
                            "entry name must be ASCII: " + name);
                    }
                }
            }
            // The data block is filled from position 0 and the index separately, and the two are
            // joined only when the output is assembled.
            using (MemoryStream data = new MemoryStream())
            using (MemoryStream index = new MemoryStream()) {
                BinaryWriter records = new BinaryWriter(data);
                BinaryWriter directory = new BinaryWriter(index);
                WriteText(directory, mount);
                directory.Write(names.Count);
                using (SHA1 sha1 = SHA1.Create()) {
                    foreach (string name in names) {
                        byte[] payload = files[name];
                        // The offset points at the record, not the payload, which starts
                        // RecordSize bytes later. A first member of 100 bytes gets offset 0 and
                        // its payload at 53, and the next record starts at 153.
                        long offset = data.Position;
                        byte[] hash = sha1.ComputeHash(payload);
                        WriteRecord(records, offset, payload.Length, hash);
                        records.Write(payload);
                        WriteText(directory, name);
                        WriteRecord(
                            directory, offset, payload.Length, hash);
                    }
                    records.Flush();
                    directory.Flush();
                    byte[] idx = index.ToArray();
                    byte[] indexHash = sha1.ComputeHash(idx);
                    using (MemoryStream output = new MemoryStream()) {
                        BinaryWriter w = new BinaryWriter(output);
                        // The data block goes first at position 0, so the index offset written
                        // below equals data.Length.
                        data.WriteTo(output);
                        w.Write(idx);
                        // These 16 bytes and the zero byte after them are the 17 leading footer
                        // bytes, which Verify requires to be all zero.
                        w.Write(new byte[16]);
                        w.Write((byte)0);
                        w.Write(Magic);
                        w.Write(VersionEight);
                        w.Write(data.Length);
                        w.Write((long)idx.Length);
                        w.Write(indexHash);
                        w.Write(new byte[MethodNamesSize]);
                        w.Flush();
                        return output.ToArray();
                    }
                }
            }
        }

        /// <summary>
        /// The int prefix counts the zero terminator. The default mount of 9 characters becomes
        /// prefix 10, then 9 bytes, then 0, for 14 bytes in all.
        /// </summary>
        private static void WriteText(BinaryWriter w, string text) {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            w.Write(bytes.Length + 1);
            w.Write(bytes);
            w.Write((byte)0);
        }

        /// <summary>
        /// Size is written twice because Verify requires the third field, which it reads as
        /// cleartext, to equal size.
        /// </summary>
        private static void WriteRecord(
            BinaryWriter w, long at, long size, byte[] hash) {
            w.Write(at);
            w.Write(size);
            w.Write(size);
            w.Write(0);
            w.Write(hash);
            w.Write((byte)0);
            w.Write(0);
        }

        /// <summary>
        /// Parses an archive and returns the problems found. An empty list
        /// means the archive is consistent: the footer is in place, every
        /// record lies inside the data block in order without overlap, the
        /// hashes match, and the payloads are identical to the expected ones.
        /// </summary>
        public static IList<string> Verify(
            byte[] data,
            IDictionary<string, byte[]> expected,
            string mount = DefaultMount) {
            List<string> problems = new List<string>();
            // An array of exactly 221 bytes has no room for an index, so it is reported as too
            // short.
            if (data.Length <= FooterSize) {
                problems.Add("too short");
                return problems;
            }
            int footer = data.Length - FooterSize;
            for (int i = 0; i < 17; i++) {
                if (data[footer + i] != 0) {
                    problems.Add("encryption bytes set");
                    return problems;
                }
            }
            uint magic = BitConverter.ToUInt32(data, footer + 17);
            int version = BitConverter.ToInt32(data, footer + 21);
            long indexOffset = BitConverter.ToInt64(data, footer + 25);
            long indexSize = BitConverter.ToInt64(data, footer + 33);
            for (int i = 0; i < MethodNamesSize; i++) {
                if (data[footer + 61 + i] != 0) {
                    problems.Add("method names set");
                    return problems;
                }
            }
            if (magic != Magic
                || version != VersionEight) {
                problems.Add("magic or version");
                return problems;
            }
            // The index must end exactly where the footer begins. For example, a 1000-byte array
            // has its footer at 779, so an index at 600 must be 179 bytes long.
            if (indexOffset < 0
                || indexSize <= 0
                || indexOffset + indexSize != footer) {
                problems.Add("index extent");
                return problems;
            }
            byte[] index = new byte[indexSize];
            Buffer.BlockCopy(
                data, (int)indexOffset, index, 0, (int)indexSize);
            using (SHA1 sha1 = SHA1.Create()) {
                byte[] expectedHash = new byte[20];
                Buffer.BlockCopy(
                    data, footer + 41, expectedHash, 0, expectedHash.Length);
                // The stored hash must match a fresh SHA-1 of the index before any index field is
                // read.
                if (!PakFile.Same(
                    sha1.ComputeHash(index), expectedHash)) {
                    problems.Add("index SHA-1");
                    return problems;
                }
                int position = 0;
                // A length that is zero or less, above 1,000,000, runs past the index, or has a
                // nonzero last byte throws FormatException, which the catch below reports.
                // Otherwise the text leaves out the terminator.
                Func<string> read = delegate {
                    int len = BitConverter.ToInt32(index, position);
                    position += 4;
                    if (len <= 0
                        || len > 1000000
                        || position + len > index.Length
                        || index[position + len - 1] != 0) {
                        throw new FormatException("string");
                    }
                    string text = Encoding.UTF8.GetString(
                        index, position, len - 1);
                    position += len;
                    return text;
                };
                try {
                    // A wrong mount or a wrong member count is noted, but parsing continues so
                    // that later problems are still listed.
                    if (read() != mount) {
                        problems.Add("mount");
                    }
                    int count = BitConverter.ToInt32(index, position);
                    position += 4;
                    if (count != expected.Count) {
                        problems.Add("member count");
                    }
                    // next is where the following record must begin: 0 at first, then just past
                    // the previous payload. This keeps records in order with no gap or overlap.
                    long next = 0;
                    // Names are compared ignoring case, so a name that differs from an earlier one
                    // only by letter case is reported as unexpected.
                    HashSet<string> seen = new HashSet<string>(
                        StringComparer.OrdinalIgnoreCase);
                    for (int n = 0; n < count; n++) {
                        string name = read();
                        PathRules.SanitizeEntryName(name);
                        if (!expected.ContainsKey(name)
                            || !seen.Add(name)) {
                            problems.Add("unexpected member " + name);
                            continue;
                        }
                        long offset = BitConverter.ToInt64(
                            index, position);
                        long size = BitConverter.ToInt64(
                            index, position + 8);
                        long cleartext = BitConverter.ToInt64(
                            index, position + 16);
                        int flags = BitConverter.ToInt32(
                            index, position + 24);
                        byte[] hash = new byte[20];
                        Buffer.BlockCopy(
                            index, position + 28, hash, 0, hash.Length);
                        byte block = index[position + 48];
                        int method = BitConverter.ToInt32(
                            index, position + 49);
                        // A zero-length payload, a cleartext that differs from size, any nonzero
                        // flags, block or method, or a payload running into the index each report
                        // this record. The member is still compared afterwards.
                        if (offset != next
                            || size != cleartext
                            || size <= 0
                            || flags != 0
                            || block != 0
                            || method != 0
                            || offset + RecordSize + size
                            > indexOffset) {
                            problems.Add("record " + name);
                        }
                        // The record copy in the data block must match the index copy in all 53
                        // bytes, and the first difference ends the loop.
                        for (int i = 0; i < RecordSize; i++) {
                            if (data[offset + i] != index[position + i]) {
                                problems.Add(
                                    "header mismatch " + name);
                                break;
                            }
                        }
                        position += RecordSize;
                        byte[] payload = new byte[size];
                        Buffer.BlockCopy(
                            data,
                            (int)(offset + RecordSize),
                            payload,
                            0,
                            (int)size);
                        if (!PakFile.Same(
                                sha1.ComputeHash(payload), hash)
                            || !PakFile.Same(payload, expected[name])) {
                            problems.Add("payload " + name);
                        }
                        next = offset + RecordSize + size;
                    }
                    // After the last member, the data block must end exactly at the index, and
                    // every index byte must have been read.
                    if (next != indexOffset
                        || position != index.Length) {
                        problems.Add("unparsed data");
                    }
                } catch (Exception ex) {
                    // Any exception, such as a read outside the arrays, stops parsing and is
                    // reported next to the problems already found.
                    problems.Add("index parse: " + ex.Message);
                }
            }
            return problems;
        }
    }
}
