/*
 * Builds an uncompressed version-8 archive in memory and checks a built archive against the files
 * it should hold. Build sorts names ordinally and rejects any that are not canonical or not
 * printable ASCII. It writes each entry as a 53-byte record followed by its payload; the same
 * records, each preceded by its name, form the index after the data, and a fixed 221-byte footer
 * ends the file. Verify reads that layout back from the footer, checks the index SHA-1 before
 * parsing, then walks the records in order. It compares each body record with its index copy and
 * each payload with its hash and expected bytes, collecting problems as strings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Safety;

namespace ZoneModStudio.Core.Archive {
    /// <summary>
    /// Minimal archive v8: uncompressed entries and a v8 index. Each payload follows its own
    /// record, and the table of contents follows the data.
    /// </summary>
    public static class PakWriterV8 {
        /// <summary>
        /// Same value as the mount default of Build and Verify.
        /// </summary>
        public const string DefaultMount = "../../../";
        /// <summary>
        /// The record is 8 bytes of offset, 8 + 8 of size, 4 of method, 20 of SHA-1, 1 flag and 4
        /// of block count, 53 bytes in all, as written by WriteRecord.
        /// </summary>
        public const int RecordSize = 53;

        /// <summary>v8 footer, magic 0x5A6F12E1, version 8, tail SHA-1 of the table of contents.</summary>
        public static byte[] Build(IDictionary<string, byte[]> files, string mount = "../../../") {
            var names = new List<string>(files.Keys);
            // An ordinal sort makes the output depend only on the dictionary's contents, not on
            // its enumeration order.
            names.Sort(StringComparer.Ordinal);
            if (names.Count == 0) {
                throw new ZmsException("E09", "no files");
            }
            foreach (var name in names) {
                // SanitizeEntryName must return the name unchanged, so only names that are already
                // canonical are accepted.
                if (PathRules.SanitizeEntryName(name) != name) {
                    throw new ZmsException("E21", "entry name is not canonical: " + name);
                }
                foreach (char c in name) {
                    // Only characters from space to tilde pass, which keeps names within the ASCII
                    // encoding that WriteText uses.
                    if (c > '~' || c < ' ') {
                        throw new ZmsException("E21", "entry name must be ASCII: " + name);
                    }
                }
            }
            using (var data = new MemoryStream())
            using (var toc = new MemoryStream()) {
                var dw = new BinaryWriter(data);
                var tw = new BinaryWriter(toc);
                WriteText(tw, mount);                 // mount-point selector
                tw.Write(names.Count);
                using (var sha = SHA1.Create()) {
                    foreach (var name in names) {
                        byte[] payload = files[name];
                        // This is the offset of the record itself; the payload starts RecordSize
                        // bytes later. For example, a first entry of 10 bytes has its record at 0,
                        // its payload at 53, and the next record at 63.
                        long at = data.Position;
                        // The payload's SHA-1 goes into both copies of the record.
                        byte[] hash = sha.ComputeHash(payload);
                        WriteRecord(dw, at, payload.Length, hash);
                        dw.Write(payload);
                        WriteText(tw, name);
                        WriteRecord(tw, at, payload.Length, hash);
                    }
                    dw.Flush();
                    tw.Flush();
                    byte[] index = toc.ToArray();
                    // The same SHA instance is reused, since each ComputeHash call starts a fresh
                    // hash.
                    byte[] tail = sha.ComputeHash(index);
                    using (var file = new MemoryStream()) {
                        var w = new BinaryWriter(file);
                        // The file holds the data (records and payloads), then the index, then the
                        // footer: 16 zero bytes, the encryption flag, magic, version, index
                        // offset, index size, index SHA-1 and 160 zero bytes, 221 bytes in all.
                        data.WriteTo(file);
                        w.Write(index);
                        w.Write(new byte[16]);
                        w.Write((byte)0);                 // no encryption
                        w.Write(0x5A6F12E1);
                        w.Write(8);
                        w.Write(data.Length);             // index offset
                        w.Write((long)index.Length);      // index size
                        w.Write(tail);
                        w.Write(new byte[160]);           // method names
                        w.Flush();
                        return file.ToArray();
                    }
                }
            }
        }

        private static void WriteText(BinaryWriter w, string text) {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            // The length prefix counts the trailing zero byte, so a three-character text is
            // written as 4, the three bytes, then a zero byte.
            w.Write(bytes.Length + 1);
            w.Write(bytes);
            w.Write((byte)0);
        }

        /// <summary>
        /// Size is written twice, as uncompressed and as compressed size, because payloads are
        /// stored as is; Verify requires the two values to match.
        /// </summary>
        private static void WriteRecord(BinaryWriter w, long at, long size, byte[] hash) {
            w.Write(at);
            w.Write(size);
            w.Write(size);
            w.Write(0);              // method: none
            w.Write(hash);
            w.Write((byte)0);        // not encrypted
            w.Write(0);              // single uncompressed block
        }

        /// <summary>
        /// Round-trip check of a produced archive: footer, index, records and bytes.
        /// </summary>
        public static IList<string> Verify(byte[] data, IDictionary<string, byte[]> expected,
            string mount = "../../../") {
            var problems = new List<string>();
            // 221 is the fixed footer length, so a file no longer than that holds no data or
            // index.
            if (data.Length <= 221) {
                problems.Add("too short");
                return problems;
            }
            int footer = data.Length - 221;
            // The first 17 footer bytes, the 16 zero bytes and the encryption flag, must all be
            // zero.
            for (int i = 0; i < 17; i++) {
                if (data[footer + i] != 0) {
                    problems.Add("encryption bytes set");
                    return problems;
                }
            }
            // Fields follow the layout Build writes: magic at footer offset 17, version at 21,
            // index offset at 25, index size at 33, SHA-1 at 41 and method names at 61.
            uint magic = BitConverter.ToUInt32(data, footer + 17);
            int version = BitConverter.ToInt32(data, footer + 21);
            long indexOffset = BitConverter.ToInt64(data, footer + 25);
            long indexSize = BitConverter.ToInt64(data, footer + 33);
            for (int i = 0; i < 160; i++) {
                if (data[footer + 61 + i] != 0) {
                    problems.Add("method names set");
                    return problems;
                }
            }
            if (magic != 0x5A6F12E1 || version != 8) {
                problems.Add("magic or version");
                return problems;
            }
            // The index must end exactly where the footer starts, with no gap or overlap.
            if (indexOffset < 0 || indexSize <= 0 || indexOffset + indexSize != footer) {
                problems.Add("index extent");
                return problems;
            }
            // Pin the table of contents before it is parsed: its bytes are covered by an explicit
            // SHA-1.
            var index = new byte[indexSize];
            Buffer.BlockCopy(data, (int)indexOffset, index, 0, (int)indexSize);
            using (var sha = SHA1.Create()) {
                var tailSha = new byte[20];
                Buffer.BlockCopy(data, footer + 41, tailSha, 0, 20);
                if (!PakFile.Same(sha.ComputeHash(index), tailSha)) {
                    problems.Add("index SHA-1");
                    return problems;
                }
                int at = 0;
                // Reads a length-prefixed, zero-terminated string and advances at. A length
                // outside 1 to 1000000, a string running past the index, or a missing terminator
                // throws FormatException, and the catch below turns that into a problem.
                Func<string> text = () => {
                    int size = BitConverter.ToInt32(index, at);
                    at += 4;
                    if (size <= 0 || size > 1000000 || at + size > index.Length ||
                        index[at + size - 1] != 0) {
                        throw new FormatException("string");
                    }
                    string decoded = Encoding.UTF8.GetString(index, at, size - 1);
                    at += size;
                    return decoded;
                };
                try {
                    if (text() != mount) {
                        problems.Add("mount");
                    }
                    int count = BitConverter.ToInt32(index, at); at += 4;
                    // A count mismatch is recorded, but parsing continues with the stored count.
                    if (count != expected.Count) {
                        problems.Add("member count");
                    }
                    long envelope = 0;
                    // The set ignores case, so names that differ only in case count as a repeat.
                    var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    for (int i = 0; i < count; i++) {
                        string name = text();
                        PathRules.SanitizeEntryName(name);
                        if (!expected.ContainsKey(name) || !seen.Add(name)) {
                            problems.Add("unexpected member " + name);
                            continue;
                        }
                        long offset = BitConverter.ToInt64(index, at);
                        long uncompressed = BitConverter.ToInt64(index, at + 8);
                        long compressed = BitConverter.ToInt64(index, at + 16);
                        int method = BitConverter.ToInt32(index, at + 24);
                        var hashStored = new byte[20];
                        Buffer.BlockCopy(index, at + 28, hashStored, 0, 20);
                        byte encrypted = index[at + 48];
                        int blocks = BitConverter.ToInt32(index, at + 49);
                        // envelope holds where the previous entry ended, so records must run back
                        // to back from offset 0 with no padding, and each must stay clear of the
                        // index.
                        if (offset != envelope || uncompressed != compressed || uncompressed < 0 ||
                            method != 0 || encrypted != 0 || blocks != 0 ||
                            offset + RecordSize + uncompressed > indexOffset) {
                            problems.Add("record " + name);
                        }
                        // The in-body record must agree with the table-of-contents copy.
                        for (int i2 = 0; i2 < RecordSize; i2++) {
                            if (data[offset + i2] != index[at + i2]) {
                                problems.Add("header mismatch " + name);
                                break;
                            }
                        }
                        at += RecordSize;
                        var payload = new byte[uncompressed];
                        Buffer.BlockCopy(data, (int)(offset + RecordSize), payload, 0, (int)uncompressed);
                        // The payload must match both its stored SHA-1 and the expected bytes for
                        // that name.
                        if (!PakFile.Same(sha.ComputeHash(payload), hashStored) ||
                            !PakFile.Same(payload, expected[name])) {
                            problems.Add("payload " + name);
                        }
                        envelope = offset + RecordSize + uncompressed;
                    }
                    // After the loop, the last entry must end right at the index and every index
                    // byte must have been read.
                    if (envelope != indexOffset || at != index.Length) {
                        problems.Add("unparsed data");
                    }
                } catch (Exception e) {
                    // A read past the end or a malformed string stops parsing and is reported with
                    // its message; problems found before it are kept.
                    problems.Add("index parse: " + e.Message);
                }
            }
            return problems;
        }
    }
}
