using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ZoneModStudio.Core.Zen;

/// <summary>Edits to a parsed package, each one field the engine reads.</summary>
public static class ZenEdit
{
    /// <summary>Give the package and its main export a new path, keeping the object's own name.</summary>
    public static void Rename(ZenPackage p, string newPackagePath, int mainExport)
    {
        string oldPackage = p.Names[(int)p.NameIndex];
        ZenExport main = p.Export(mainExport);
        string oldObject = p.Names[(int)main.NameIndex];
        string objectName = ZenHash.ShortName(newPackagePath);
        // Numbered names are refused because only the entry text is changed and a number would put
        // a suffix on it.
        if (p.NameNumber != 0 || main.NameNumber != 0) throw new Diag.ZmsException("E21", "numbered package or export name", null);
        // A name already in the batch would leave two entries with the same text.
        if (newPackagePath != oldPackage && p.Names.Contains(newPackagePath)) throw new Diag.ZmsException("E21", "name already present: " + newPackagePath, null);
        // Name entries are shared by index, so every field using this entry now reads the new
        // text.
        p.Names[(int)p.NameIndex] = newPackagePath;
        if (objectName != oldObject)
        {
            if (p.Names.Contains(objectName)) throw new Diag.ZmsException("E21", "name already present: " + objectName, null);
            p.Names[(int)main.NameIndex] = objectName;
        }
        // The public hash follows the object name and is set even when the name is unchanged.
        p.SetExportPublicHash(mainExport, ZenHash.ExportHash(objectName));
    }

    public static void Rename(ZenPackage p, string newPackagePath)
    {
        int main = p.MainExport();
        if (main < 0) throw new Diag.ZmsException("E21", "no main export named like the package", null);
        Rename(p, newPackagePath, main);
    }

    /// <summary>Point the import of <paramref name="oldPackage"/> at <paramref name="newPackage"/>:
    /// the imported package name, the import hash and, if asked, the name entry of its short
    /// name. Returns the hash index of the import.</summary>
    public static int RepointImport(ZenPackage p, string oldPackage, string newPackage, bool renameNameEntry)
    {
        // The match is case-insensitive and must find exactly one imported package.
        int slot = -1, slots = 0, entry = -1;
        for (int i = 0; i < p.ImportedPackageNames.Count; i++)
            if (string.Equals(p.ImportedPackageNames[i], oldPackage, StringComparison.OrdinalIgnoreCase)) { slot = i; slots++; }
        if (slots != 1) throw new Diag.ZmsException("E21", "imported package not found once: " + oldPackage, null);
        var entries = new List<int>();
        foreach (ulong v in p.Imports)
        {
            int packageIndex, hashIndex;
            if (p.ImportIsPackage(v, out packageIndex, out hashIndex) && packageIndex == slot) entries.Add(hashIndex);
        }
        // Exactly one package import may point at that slot, so one hash covers it.
        if (entries.Count != 1) throw new Diag.ZmsException("E21", "import of " + oldPackage + " is not a single object", null);
        string oldName = ZenHash.ShortName(oldPackage), newName = ZenHash.ShortName(newPackage);
        // The new hash is built from the new short name, so only an import hashed the same way
        // from the old short name is accepted.
        if (p.ImportHashes[entries[0]] != ZenHash.ExportHash(oldName)) throw new Diag.ZmsException("E21", "import hash of " + oldPackage + " is not the hash of its object name", null);
        p.ImportedPackageNames[slot] = newPackage;
        p.SetImportHash(entries[0], ZenHash.ExportHash(newName));
        if (renameNameEntry)
        {
            // Exact, case-sensitive match, first entry only. ImportedNumbers are left as they are.
            int nameEntry = p.Names.IndexOf(oldName);
            if (nameEntry < 0) throw new Diag.ZmsException("E21", "name entry missing: " + oldName, null);
            p.Names[nameEntry] = newName;
        }
        return entries[0];
    }

    /// <summary>
    /// Inverse of ImportIsPackage: package 3, hash 1 gives 0x8000000300000001.
    /// </summary>
    public static ulong PackageImport(int package, int hash) { return 0x8000000000000000UL | ((ulong)(uint)package << 32) | (uint)hash; }

    /// <summary>Replace the import hash map, the import map and the dependency headers and
    /// entries, keeping the export map and bundle bytes as they are.</summary>
    public static void ReplaceImportMaps(ZenPackage p, IList<ulong> hashes, IList<ulong> imports, IList<int[]> dependencyHeaders, IList<int> dependencyEntries)
    {
        var ms = new MemoryStream();
        var w = new System.IO.BinaryWriter(ms);
        // The bulk map before the import hash map is kept byte for byte.
        w.Write(p.Mid, 0, p.OffsRel[0]);
        foreach (ulong h in hashes) w.Write(h);
        foreach (ulong m in imports) w.Write(m);
        int exportBytes = p.OffsRel[3] - p.OffsRel[2], bundleBytes = p.OffsRel[4] - p.OffsRel[3];
        // Export entries and bundles are copied unchanged. Only their position moves.
        w.Write(p.Mid, p.OffsRel[2], exportBytes + bundleBytes);
        foreach (int[] h in dependencyHeaders)
        {
            if (h.Length != 5) throw new Diag.ZmsException("E21", "a dependency header has 5 numbers", null);
            foreach (int v in h) w.Write(v);
        }
        foreach (int v in dependencyEntries) w.Write(v);
        w.Flush();
        int n0 = p.OffsRel[0];
        int n1 = n0 + 8 * hashes.Count;
        int n2 = n1 + 8 * imports.Count;
        int n3 = n2 + exportBytes;
        int n4 = n3 + bundleBytes;
        // With OffsRel[0] at 72, three hashes and two imports put the imports at 96 and the export
        // map at 112.
        int n5 = n4 + 20 * dependencyHeaders.Count;
        int n6 = n5 + 4 * dependencyEntries.Count;
        byte[] mid = ms.ToArray();
        if (mid.Length != n6) throw new Diag.ZmsException("E21", "import maps " + mid.Length + " bytes, expected " + n6, null);
        p.Mid = mid;
        int[] offs = {n0, n1, n2, n3, n4, n5, n6};
        for (int i = 0; i < 7; i++) p.OffsRel[i] = offs[i];
    }

    /// <summary>Sort the imported packages by their id and rewrite every package import that
    /// points at them.</summary>
    public static int[] SortImportedPackages(ZenPackage p)
    {
        int n = p.ImportedPackageNames.Count;
        var old = new List<string>(p.ImportedPackageNames);
        var oldNumbers = new List<int>(p.ImportedNumbers);
        // OrderBy is stable, so equal ids keep their order. newIndex maps an old position to its
        // new one for the caller.
        int[] order = Enumerable.Range(0, n).OrderBy(i => ZenHash.PackageId(old[i])).ToArray();
        int[] newIndex = new int[n];
        for (int k = 0; k < n; k++) newIndex[order[k]] = k;
        p.ImportedPackageNames.Clear(); p.ImportedNumbers.Clear();
        foreach (int o in order)
        {
            p.ImportedPackageNames.Add(old[o]);
            if (o < oldNumbers.Count) p.ImportedNumbers.Add(oldNumbers[o]);
        }
        var imports = p.Imports;
        for (int i = 0; i < imports.Count; i++)
        {
            ulong v = imports[i];
            if ((v >> 62) == 2 && v != ulong.MaxValue)
            {
                ulong pi = (v & 0x3FFFFFFFFFFFFFFF) >> 32, hi = v & 0xFFFFFFFF;
                // Only the package index changes. The hash index stays.
                p.SetImport(i, 0x8000000000000000UL | ((ulong)newIndex[pi] << 32) | hi);
            }
        }
        return newIndex;
    }

    /// <summary>Replace the serial data of one export, shifting what follows.</summary>
    public static void ReplaceExport(ZenPackage p, int exportIndex, byte[] newExportBytes)
    {
        ReplaceExports(p, new Dictionary<int, byte[]> { { exportIndex, newExportBytes } });
    }

    /// <summary>Replace the serial data of several exports at once, shifting the exports and
    /// the inline bulk entries after them. Inline bulk data inside a replaced export is refused.</summary>
    public static void ReplaceExports(ZenPackage p, IDictionary<int, byte[]> replacements)
    {
        List<ZenExport> exps = p.Exports;
        // Exports are packed from offset 0 in their old offset order, so any gap before or between
        // them is dropped.
        int[] byOffset = Enumerable.Range(0, exps.Count).OrderBy(i => exps[i].SerialOffset).ToArray();
        long oldEnd = p.DataEnd;
        var ms = new MemoryStream();
        var newOffsets = new long[exps.Count];
        var newSizes = new long[exps.Count];
        var spans = new List<long[]>();     // old start, old end, shift after it, size delta, export
        foreach (int i in byOffset)
        {
            ZenExport e = exps[i];
            byte[] original = Archive.Bytes.Slice(p.Body, (long)e.SerialOffset, (long)e.SerialSize);
            byte[] data;
            if (!replacements.TryGetValue(i, out data)) data = original;
            newOffsets[i] = ms.Length; newSizes[i] = data.Length;
            // The shift is the new start minus the old start.
            spans.Add(new long[] { (long)e.SerialOffset, (long)(e.SerialOffset + e.SerialSize), ms.Length - (long)e.SerialOffset, data.Length - original.Length, i });
            ms.Write(data, 0, data.Length);
        }
        int last = byOffset.Length == 0 ? -1 : byOffset[byOffset.Length - 1];
        foreach (BulkEntry b in p.Bulk)
        {
            // Flag 0x100 marks a separate-file entry, which has no bytes in Body to move.
            if ((b.Flags & 0x100u) != 0) continue;
            long at = b.Offset;
            bool moved = false;
            // An entry outside every export and before the tail keeps its offset.
            foreach (long[] span in spans)
            {
                int i = (int)span[4];
                // an entry right at the end of the last export belongs to that export.
                if (span[0] <= at && at < span[1] || (at == span[1] && i == last))
                {
                    // Bytes inside a replaced export can't be mapped into the new data, so only
                    // empty entries there are kept.
                    if (replacements.ContainsKey(i) && b.Size > 0) throw new Diag.ZmsException("E21", "inline bulk " + b.Index + " inside a replaced export", null);
                    long shifted = at + span[2];
                    // an empty entry in a replaced export must not point past its new end.
                    if (replacements.ContainsKey(i)) shifted = Math.Min(shifted, newOffsets[i] + newSizes[i]);
                    b.Offset = shifted;
                    p.SetBulk(b);
                    moved = true;
                    break;
                }
            }
            // An entry in the tail moves with the tail, which follows the new data.
            if (!moved && at >= oldEnd)
            {
                b.Offset = at + ms.Length - oldEnd;
                p.SetBulk(b);
            }
        }
        // Every export is written, including unchanged ones whose offset moved.
        for (int i = 0; i < exps.Count; i++) p.SetExportSerial(i, (ulong)newOffsets[i], (ulong)newSizes[i]);
        // The tail is measured from the old data end and follows the new data.
        long tail = p.Body.Length - oldEnd;
        // the bytes after the export data are kept as they are.
        ms.Write(p.Body, (int)oldEnd, (int)tail);
        p.Body = ms.ToArray();
    }

    /// <summary>Empty every bulk entry stored in a separate file. Returns their indices.</summary>
    public static List<int> ZeroSeparateFileBulk(ZenPackage p, long zeroOffset, bool duplicateMinusOne)
    {
        var zeroed = new List<int>();
        foreach (BulkEntry b in p.Bulk)
        {
            // Clearing Flags below means a second call finds nothing left to zero.
            if ((b.Flags & 0x100u) == 0) continue;
            b.Offset = zeroOffset;
            b.DuplicateOffset = duplicateMinusOne ? -1 : zeroOffset;
            b.Size = 0;
            b.Flags = 0;
            b.Pad = 0;
            p.SetBulk(b);
            zeroed.Add(b.Index);
        }
        return zeroed;
    }

    /// <summary>A store entry whose imports are the ids of the imported packages.</summary>
    public static StoreEntryPlan StoreEntry(ZenPackage p)
    {
        var plan = new StoreEntryPlan();
        // Only imports are filled; ImportedNumbers and shader maps are not included.
        foreach (string s in p.ImportedPackageNames) plan.Imports.Add(ZenHash.PackageId(s));
        return plan;
    }
}
