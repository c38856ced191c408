/*
 * Reads a zen-format .uasset into a summary, a name list, a raw Mid block that holds the maps, the
 * imported package names with their numbers, and a Body of export data, and writes the same parts
 * back in that order. Parse checks the layout and makes the seven section offsets relative to Mid,
 * so the map getters and setters index Mid directly and Serialize adds the new Mid position back.
 * Getters such as Bulk, Imports and Exports decode new lists from Mid on each call, so edits must
 * go through the Set methods, which overwrite bytes in place. Clone writes the package and parses
 * it again.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ZoneModStudio.Core.Zen;

/// <summary>Parse and serialise a .uasset package.</summary>
public sealed class ZenPackage
{
    /// <summary>
    /// Size of the fixed summary, six 32-bit fields plus seven section offsets, 6*4 + 7*4 = 52
    /// bytes; the name batch starts right after it.
    /// </summary>
    public const int SummarySize = 52;
    /// <summary>
    /// EndsWithTag compares the last four bytes of Body with this value.
    /// </summary>
    public const uint PackageTag = 0x9E2A83C1;

    /// <summary>
    /// Summary fields from the first 24 bytes, written back unchanged by Serialize; Parse refuses
    /// any HasVersion other than 0.
    /// </summary>
    public uint HasVersion, NameIndex, NameNumber, PackageFlags, CookedHeaderSize;
    public readonly List<string> Names = new List<string>();
    /// <summary>
    /// Serialize writes the name batch with this hash version; Parse takes the batch's version only
    /// when the batch has names.
    /// </summary>
    public ulong NameHashVersion = 0xC1640000UL;
    public List<ulong> StoredNameHashes = new List<ulong>();
    /// <summary>
    /// Section starts relative to Mid: import hashes, imports, exports, bundles, dependency
    /// headers, dependency entries, and at index 6 the end of Mid.
    /// </summary>
    public readonly int[] OffsRel = new int[7];
    /// <summary>
    /// The pad read from the file; Serialize computes its own pad and does not use this value.
    /// </summary>
    public long StoredPad;
    /// <summary>
    /// Raw bytes from the bulk data map up to the imported package names; the Set methods write
    /// into it in place.
    /// </summary>
    public byte[] Mid;
    public readonly List<string> ImportedPackageNames = new List<string>();
    public ulong ImportedHashVersion = 0xC1640000UL;
    public List<ulong> StoredImportedHashes = new List<ulong>();
    /// <summary>
    /// One number per imported package name, stored after that name batch; 0 means no suffix and n
    /// means suffix _(n-1).
    /// </summary>
    public readonly List<int> ImportedNumbers = new List<int>();
    /// <summary>
    /// Export data and whatever follows it, addressed from the start of Body by each export's
    /// SerialOffset.
    /// </summary>
    public byte[] Body;
    /// <summary>
    /// Header size as read; HeaderSize recomputes it from the current contents and can differ after
    /// edits.
    /// </summary>
    public int OriginalHeaderSize;
    /// <summary>Where Mid started in the file it was read from, measured from summary offset 0.</summary>
    public int OriginalMidAt;

    public static ZenPackage Parse(byte[] d)
    {
        if (d == null || d.Length < SummarySize) throw new Diag.ZmsException("E02", "zen package too short", null);
        // Reads past the end of d come out of BitConverter or the slicing as argument or index
        // exceptions, which are reported as a cut-short package.
        try
        {
            var p = new ZenPackage();
            p.HasVersion = System.BitConverter.ToUInt32(d, 0);
            // The layout read below has no version block, so any versioned package is refused
            // here.
            if (p.HasVersion != 0) throw new Diag.ZmsException("E02", "versioned package", null);
            int headerSize = System.BitConverter.ToInt32(d, 4);
            p.NameIndex = System.BitConverter.ToUInt32(d, 8);
            p.NameNumber = System.BitConverter.ToUInt32(d, 12);
            p.PackageFlags = System.BitConverter.ToUInt32(d, 16);
            p.CookedHeaderSize = System.BitConverter.ToUInt32(d, 20);
            var rel = new int[7];
            // The section offsets are absolute in the file here and become relative to Mid further
            // down.
            for (int i = 0; i < 7; i++) rel[i] = System.BitConverter.ToInt32(d, 24 + 4 * i);
            NameBatch names = NameBatch.Read(d, SummarySize);
            p.Names.AddRange(names.Names);
            p.NameHashVersion = names.Names.Count == 0 ? 0xC1640000UL : names.HashVersion;
            p.StoredNameHashes = names.Hashes;
            int cur = names.End;
            // An 8-byte pad count follows the names, then that many bytes before Mid starts.
            p.StoredPad = System.BitConverter.ToInt64(d, cur);
            if (p.StoredPad < 0 || p.StoredPad > 64) throw new Diag.ZmsException("E02", "zen package pad " + p.StoredPad, null);     // rejects -1 and huge pads from a bad file
            // For a name batch ending at 100 and a stored pad of 4, Mid starts at 100 + 8 + 4 =
            // 112.
            int midAt = cur + 8 + (int)p.StoredPad;
            p.OriginalMidAt = midAt;
            p.OriginalHeaderSize = headerSize;
            // Sections must not go backwards, or the section lengths taken by subtraction below
            // would be negative.
            for (int i = 1; i < 7; i++)
                if (rel[i] < rel[i - 1]) throw new Diag.ZmsException("E02", "zen package section order", null);
            if (rel[0] < midAt || rel[6] > headerSize || headerSize > d.Length) throw new Diag.ZmsException("E02", "zen package sections outside the header", null);
            p.Mid = Archive.Bytes.Slice(d, midAt, rel[6] - midAt);
            // From here every offset is relative to Mid; with Mid at 112 and an import hash map at
            // 400, OffsRel[0] becomes 288.
            for (int i = 0; i < 7; i++) p.OffsRel[i] = rel[i] - midAt;
            NameBatch imported = NameBatch.Read(d, rel[6]);
            p.ImportedPackageNames.AddRange(imported.Names);
            p.ImportedHashVersion = imported.Names.Count == 0 ? 0xC1640000UL : imported.HashVersion;
            p.StoredImportedHashes = imported.Hashes;
            // The 32-bit number per imported name must end exactly at the header size, so no
            // header byte is left unread.
            int afterNames = imported.End + 4 * imported.Names.Count;
            if (afterNames != headerSize) throw new Diag.ZmsException("E02", "unexpected bytes after imported package names: " + afterNames + " vs " + headerSize, null);
            for (int i = 0; i < imported.Names.Count; i++) p.ImportedNumbers.Add(System.BitConverter.ToInt32(d, imported.End + 4 * i));
            // Body holds every byte after the header, including anything past the last export.
            p.Body = Archive.Bytes.Slice(d, headerSize, d.Length - headerSize);
            // the bulk data map must end before the import hash map.
            long bulkBytes = System.BitConverter.ToInt64(p.Mid, 0);
            // Mid starts with the bulk map's byte length; entries are 32 bytes, and the 8-byte
            // length plus the map must fit before OffsRel[0].
            if (bulkBytes < 0 || bulkBytes % 32 != 0 || 8 + bulkBytes > p.OffsRel[0]) throw new Diag.ZmsException("E02", "zen package bulk data map", null);
            // Export entries are 72 bytes and import hashes and imports 8, so each section must be
            // a whole multiple.
            if ((p.OffsRel[3] - p.OffsRel[2]) % 72 != 0 || (p.OffsRel[1] - p.OffsRel[0]) % 8 != 0 || (p.OffsRel[2] - p.OffsRel[1]) % 8 != 0)
                throw new Diag.ZmsException("E02", "zen package map sizes", null);
            // Each export's data must lie inside Body, so ExportBytes and ZenEdit can slice it
            // without checks.
            foreach (ZenExport ex in p.Exports)
                if (ex.SerialOffset + ex.SerialSize > (ulong)p.Body.Length) throw new Diag.ZmsException("E02", "export " + ex.Index + " outside the package", null);
            return p;
        }
        catch (System.ArgumentException ex) { throw new Diag.ZmsException("E02", "zen package cut short", ex); }
        catch (System.IndexOutOfRangeException ex) { throw new Diag.ZmsException("E02", "zen package cut short", ex); }
    }

    /// <summary>FName_N, with N counted from 0; number 0 is a plain name.</summary>
    public string FName(uint i, uint n) { return i >= Names.Count ? "<bad " + i + ">" : n == 0 ? Names[(int)i] : Names[(int)i] + "_" + (n - 1); }

    /// <summary>
    /// The package's own name with the number suffix from the summary.
    /// </summary>
    public string PackageName { get { return FName(NameIndex, NameNumber); } }

    /// <summary>Offset of Mid as Serialize lays it out: summary, name batch, then the padding so
    /// the next field lands on an 8-byte boundary.</summary>
    public int MidAt
    {
        get
        {
            // Uses the same layout as Serialize, so both place Mid at the same offset.
            int afterNames = SummarySize + NameBatchLength();
            // Names ending at 100 give (8 - 108 % 8) % 8 = 4, so Mid lands at 112, an 8-byte
            // boundary.
            int pad = (8 - (afterNames + 8) % 8) % 8;
            return afterNames + 8 + pad;
        }
    }

    /// <summary>
    /// Length MidAt uses for the name batch: 4 bytes when empty, otherwise 16 bytes plus 10 per
    /// name plus each name's character count.
    /// </summary>
    int NameBatchLength()
    {
        if (Names.Count == 0) return 4;
        int n = 16 + 10 * Names.Count;
        foreach (string s in Names) n += s.Length;
        return n;
    }

    /// <summary>
    /// Header size for the current contents: Mid position, Mid length, the imported name batch
    /// sized like NameBatchLength, and 4 bytes per imported number.
    /// </summary>
    public int HeaderSize
    {
        get
        {
            int n = 4;
            if (ImportedPackageNames.Count > 0)
            {
                n = 16 + 10 * ImportedPackageNames.Count;
                foreach (string s in ImportedPackageNames) n += s.Length;
            }
            return MidAt + OffsRel[6] + n + 4 * ImportedNumbers.Count;
        }
    }

    /// <summary>
    /// File offset of an export's data after Serialize, since Body directly follows the header.
    /// </summary>
    public long DataAt(int exportIndex) { return HeaderSize + (long)Exports[exportIndex].SerialOffset; }

    // --- Mid maps ---
    public List<BulkEntry> Bulk
    {
        get
        {
            var list = new List<BulkEntry>();
            // The first 8 bytes hold the map's byte length; 96 gives 3 entries at Mid offsets 8,
            // 40 and 72.
            long bulkCount = System.BitConverter.ToInt64(Mid, 0) / 32;
            for (int i = 0; i < bulkCount; i++)
            {
                int at = 8 + 32 * i;
                list.Add(new BulkEntry
                {
                    Index = i,
                    Offset = System.BitConverter.ToInt64(Mid, at),
                    DuplicateOffset = System.BitConverter.ToInt64(Mid, at + 8),
                    Size = System.BitConverter.ToInt64(Mid, at + 16),
                    Flags = System.BitConverter.ToUInt32(Mid, at + 24),
                    Pad = System.BitConverter.ToUInt32(Mid, at + 28)
                });
            }
            return list;
        }
    }

    /// <summary>
    /// Writes the entry back at the slot given by its Index, where Bulk read it; the map is never
    /// grown.
    /// </summary>
    public void SetBulk(BulkEntry b)
    {
        int at = 8 + 32 * b.Index;
        Put64(at, b.Offset);
        Put64(at + 8, b.DuplicateOffset);
        Put64(at + 16, b.Size);
        PutU32(at + 24, b.Flags);
        PutU32(at + 28, b.Pad);
    }

    /// <summary>
    /// Decoded anew on each call; changing the returned list stores nothing, SetImportHash does.
    /// </summary>
    public List<ulong> ImportHashes
    {
        get
        {
            var list = new List<ulong>();
            for (int at = OffsRel[0]; at < OffsRel[1]; at += 8) list.Add(System.BitConverter.ToUInt64(Mid, at));
            return list;
        }
    }

    public void SetImportHash(int i, ulong v) { PutU64(OffsRel[0] + 8 * i, v); }

    /// <summary>
    /// Each 8-byte value is an import; ImportIsPackage decodes the package kind.
    /// </summary>
    public List<ulong> Imports
    {
        get
        {
            var list = new List<ulong>();
            for (int at = OffsRel[1]; at < OffsRel[2]; at += 8) list.Add(System.BitConverter.ToUInt64(Mid, at));
            return list;
        }
    }

    public void SetImport(int i, ulong v) { PutU64(OffsRel[1] + 8 * i, v); }

    /// <summary>
    /// Each export map entry takes 72 bytes.
    /// </summary>
    public int ExportCount { get { return (OffsRel[3] - OffsRel[2]) / 72; } }

    public List<ZenExport> Exports
    {
        get
        {
            var list = new List<ZenExport>();
            for (int i = 0; i < ExportCount; i++) list.Add(Export(i));
            return list;
        }
    }

    public ZenExport Export(int i)
    {
        // Entry layout: offset, size, name index and number, four 64-bit indices, public hash,
        // object flags, then the filter flags byte at 68; bytes 69 to 71 are not read.
        int at = OffsRel[2] + 72 * i;
        var e = new ZenExport
        {
            Index = i,
            SerialOffset = System.BitConverter.ToUInt64(Mid, at),
            SerialSize = System.BitConverter.ToUInt64(Mid, at + 8),
            NameIndex = System.BitConverter.ToUInt32(Mid, at + 16),
            NameNumber = System.BitConverter.ToUInt32(Mid, at + 20),
            OuterIndex = System.BitConverter.ToUInt64(Mid, at + 24),
            ClassIndex = System.BitConverter.ToUInt64(Mid, at + 32),
            SuperIndex = System.BitConverter.ToUInt64(Mid, at + 40),
            TemplateIndex = System.BitConverter.ToUInt64(Mid, at + 48),
            PublicExportHash = System.BitConverter.ToUInt64(Mid, at + 56),
            ObjectFlags = System.BitConverter.ToUInt32(Mid, at + 64),
            FilterFlags = Mid[at + 68],
        };
        e.ObjectName = FName(e.NameIndex, e.NameNumber);
        return e;
    }

    /// <summary>
    /// Writes only the offset and size of an export entry, leaving its names and hashes.
    /// </summary>
    public void SetExportSerial(int i, ulong offset, ulong size)
    {
        int at = OffsRel[2] + 72 * i;
        PutU64(at, offset);
        PutU64(at + 8, size);
    }

    public void SetExportName(int i, uint nameIndex, uint nameNumber)
    {
        int at = OffsRel[2] + 72 * i;
        PutU32(at + 16, nameIndex);
        PutU32(at + 20, nameNumber);
    }

    public void SetExportPublicHash(int i, ulong hash) { PutU64(OffsRel[2] + 72 * i + 56, hash); }

    public List<KeyValuePair<int, int>> Bundles
    {
        get
        {
            var list = new List<KeyValuePair<int, int>>();
            // Pairs of 32-bit values read 8 bytes at a time; a trailing piece shorter than 8 bytes
            // is skipped.
            for (int at = OffsRel[3]; at + 8 <= OffsRel[4]; at += 8)
                list.Add(new KeyValuePair<int, int>(System.BitConverter.ToInt32(Mid, at), System.BitConverter.ToInt32(Mid, at + 4)));
            return list;
        }
    }

    public List<int> DependencyEntries
    {
        get
        {
            var list = new List<int>();
            for (int at = OffsRel[5]; at + 4 <= OffsRel[6]; at += 4) list.Add(System.BitConverter.ToInt32(Mid, at));
            return list;
        }
    }

    /// <summary>Bytes between the start of the dependency bundle headers and the dependency entries.</summary>
    public int DependencyHeaderBytes { get { return OffsRel[5] - OffsRel[4]; } }

    /// <summary>
    /// Each export's header is 20 bytes: a first entry index and four counts, taking consecutive
    /// runs of the entry table; First 10 with counts 2, 0, 1, 3 gives entries 10-11, none, 12 and
    /// 13-15. Null when the headers are not whole, the export has none, or a run leaves the table.
    /// </summary>
    public DependencyBundle Dependencies(int exportIndex)
    {
        int headerBytes = DependencyHeaderBytes;
        if (headerBytes % 20 != 0 || exportIndex < 0 || exportIndex >= headerBytes / 20) return null;
        int at = OffsRel[4] + 20 * exportIndex;
        var b = new DependencyBundle { First = System.BitConverter.ToInt32(Mid, at) };
        List<int> entries = DependencyEntries;
        long pos = b.First;
        for (int k = 0; k < 4; k++)
        {
            b.Counts[k] = System.BitConverter.ToUInt32(Mid, at + 4 + 4 * k);
            for (uint q = 0; q < b.Counts[k]; q++)
            {
                if (pos < 0 || pos >= entries.Count) return null;   // count or begin past the table
                b.Slots[k].Add(entries[(int)pos++]);
            }
        }
        return b;
    }

    /// <summary>Imported package name i, with its number if it is not 0.</summary>
    public string ImportedPackageName(int i) { int n = i < ImportedNumbers.Count ? ImportedNumbers[i] : 0; return ImportedPackageNames[i] + (n == 0 ? "" : "_" + (n - 1)); }

    public List<ulong> ImportedPackageIds
    {
        get { var l = new List<ulong>(); foreach (string s in ImportedPackageNames) l.Add(ZenHash.PackageId(s)); return l; }
    }

    /// <summary>For a package import: (package index, hash index). False for any other import.</summary>
    public bool ImportIsPackage(ulong v, out int packageIndex, out int hashIndex)
    {
        // Top two bits 10 mark a package import, bits 32 to 61 hold the imported package index and
        // the low 32 bits the import hash index; 0x8000000200000005 gives package 2, hash 5, and
        // all ones is the null import.
        packageIndex = hashIndex = -1;
        if (v == ulong.MaxValue || (v >> 62) != 2) return false;
        packageIndex = (int)((v & 0x3FFFFFFFFFFFFFFF) >> 32);
        hashIndex = (int)(v & 0xFFFFFFFF);
        return true;
    }

    /// <summary>The package an import points at, or what the import is when it is not a
    /// package import. Null for an index out of range.</summary>
    public string DescribeImport(int importIndex)
    {
        // The imports are decoded once here and reused for both the range check and the lookup.
        List<ulong> imports = Imports;
        if (importIndex < 0 || importIndex >= imports.Count) return null;
        if (ImportIsPackage(imports[importIndex], out int packageIndex, out _))
            return packageIndex < ImportedPackageNames.Count ? ImportedPackageNames[packageIndex] : "<bad package " + packageIndex + ">";
        ulong v = imports[importIndex];
        // a script import names nothing; all we can report is what it is.
        return v == ulong.MaxValue ? "null" : "script:" + (v & 0x3FFFFFFFFFFFFFFF).ToString("X16");
    }

    // --- export data ---
    public byte[] ExportBytes(int exportIndex)
    {
        ZenExport e = Export(exportIndex);
        return Archive.Bytes.Slice(Body, (long)e.SerialOffset, (long)e.SerialSize);
    }

    /// <summary>Where the export data currently ends, to append at.</summary>
    public long DataEnd
    {
        // The largest export end, 0 with no exports; bytes in Body past it, such as a trailing
        // tag, are not counted.
        get { long end = 0; foreach (ZenExport e in Exports) end = System.Math.Max(end, (long)(e.SerialOffset + e.SerialSize)); return end; }
    }

    /// <summary>Export with this name and no outer, or -1.</summary>
    public int FindExport(string objectName)
    {
        // An OuterIndex of all ones means no outer, so only top-level exports match; the first in
        // map order wins.
        foreach (ZenExport e in Exports) if (e.ObjectName == objectName && e.OuterIndex == ulong.MaxValue) return e.Index;
        return -1;
    }

    public int FindExportByClass(ulong classId)
    {
        foreach (ZenExport e in Exports) if (e.ClassId == classId) return e.Index;
        return -1;
    }

    /// <summary>
    /// The top-level export named like the short form of the package name, or -1 when none has that
    /// name.
    /// </summary>
    public int MainExport() { return FindExport(ZenHash.ShortName(PackageName)); }

    public byte[] Serialize()
    {
        byte[] names = NameBatch.Write(Names, NameHashVersion);
        int afterNames = SummarySize + names.Length;
        int pad = (8 - (afterNames + 8) % 8) % 8;
        int midAt = afterNames + 8 + pad;
        var imp = new System.IO.MemoryStream();
        byte[] importedNames = NameBatch.Write(ImportedPackageNames, ImportedHashVersion);
        imp.Write(importedNames, 0, importedNames.Length);
        foreach (int n in ImportedNumbers) imp.Write(System.BitConverter.GetBytes(n), 0, 4);
        // The header size is known before writing so the summary can hold it and the absolute
        // offsets.
        int headerSize = midAt + OffsRel[6] + (int)imp.Length;
        var ms = new MemoryStream(headerSize + Body.Length);
        var w = new BinaryWriter(ms);
        w.Write(HasVersion); w.Write(headerSize); w.Write(NameIndex); w.Write(NameNumber); w.Write(PackageFlags); w.Write(CookedHeaderSize);
        // Offsets become absolute again by adding the new Mid position, which differs from
        // OriginalMidAt when the names changed length.
        for (int i = 0; i < 7; i++) w.Write(OffsRel[i] + midAt);
        w.Write(names);
        // The pad count written is the computed pad, keeping Mid on an 8-byte boundary.
        w.Write((long)pad);
        w.Write(new byte[pad]);
        w.Write(Mid);
        w.Write(imp.ToArray());
        w.Write(Body);
        w.Flush();
        return ms.ToArray();
    }

    /// <summary>Whether the stored name hashes match what the game computes.</summary>
    public bool NameHashesOk()
    {
        // A count mismatch fails before any hash is computed, so an empty list with names present
        // is never accepted.
        if (StoredNameHashes.Count != Names.Count) return false;
        for (int i = 0; i < Names.Count; i++) if (ZenHash.NameHash(Names[i]) != StoredNameHashes[i]) return false;
        return true;
    }

    /// <summary>Same for the imported package names.</summary>
    public bool ImportedHashesOk()
    {
        if (StoredImportedHashes.Count != ImportedPackageNames.Count) return false;
        for (int i = 0; i < ImportedPackageNames.Count; i++) if (ZenHash.NameHash(ImportedPackageNames[i]) != StoredImportedHashes[i]) return false;
        return true;
    }

    /// <summary>Whether the final four bytes are the package tag.</summary>
    public bool EndsWithTag() { return Body.Length >= 4 && System.BitConverter.ToUInt32(Body, Body.Length - 4) == PackageTag; }

    /// <summary>
    /// Copies by serialising and parsing again, so it throws whenever the current state would not
    /// parse.
    /// </summary>
    public ZenPackage Clone() { return Parse(Serialize()); }

    /// <summary>
    /// These overwrite bytes of Mid in place in BitConverter's byte order and never resize it.
    /// </summary>
    void Put64(int at, long v) { System.Buffer.BlockCopy(System.BitConverter.GetBytes(v), 0, Mid, at, 8); }
    void PutU64(int at, ulong v) { System.Buffer.BlockCopy(System.BitConverter.GetBytes(v), 0, Mid, at, 8); }
    void PutU32(int at, uint v) { System.Buffer.BlockCopy(System.BitConverter.GetBytes(v), 0, Mid, at, 4); }
}

/// <summary>The imports and shader maps of a store entry.</summary>
public sealed class StoreEntryPlan
{
    /// <summary>
    /// Package ids this store entry imports, in order.
    /// </summary>
    public readonly List<ulong> Imports = new List<ulong>();
    public readonly List<byte[]> ShaderMaps = new List<byte[]>();

    /// <summary>
    /// A null entry gives an empty plan; shader map arrays are cloned so plan and entry share no
    /// buffers.
    /// </summary>
    public static StoreEntryPlan From(Archive.StoreEntry e)
    {
        var p = new StoreEntryPlan();
        if (e != null)
        {
            p.Imports.AddRange(e.Imports);
            foreach (byte[] m in e.ShaderMaps) p.ShaderMaps.Add((byte[])m.Clone());
        }
        return p;
    }

    /// <summary>
    /// Builds a fresh entry, cloning each shader map again so later edits to the plan do not reach
    /// it.
    /// </summary>
    public Archive.StoreEntry ToEntry()
    {
        var e = new Archive.StoreEntry();
        e.Imports.AddRange(Imports);
        foreach (byte[] m in ShaderMaps) e.ShaderMaps.Add((byte[])m.Clone());
        return e;
    }

    /// <summary>
    /// False for null; otherwise both plans are turned into entries and compared with
    /// StoreEntry.SameAs.
    /// </summary>
    public bool SameAs(StoreEntryPlan o) { return o != null && ToEntry().SameAs(o.ToEntry()); }
}
