using System;
using System.Collections.Generic;
using System.Text;
using ZoneModStudio.Core.Diag;

namespace ZoneModStudio.Core.Cfg {
/// <summary>
/// Parser for the v1 and v2 binary config format.
///
/// The on-disk layout is a string pool followed by the roots. Every node
/// is self-describing, so the roots can be scanned in one forward pass
/// with a single stack of pending child counts.
///
/// The reader only indexes the pool and records the byte range of each root.
/// Nodes are decoded on demand, one root at a time, so opening a large file
/// costs a short scan and a node is parsed only when it is asked for.
///
/// Flags: bit 0 is set when the node carries a ref. bit 1 is skip-ref. v1 has
/// no source slot.
///
/// All reads are bounds-checked. A damaged or truncated file raises
/// <see cref="ZmsException"/> with E04, never an out-of-range access.
///
/// Strings are stored once in the pool and nodes name them by a 1-based slot.
/// Negative lengths mean UTF-16LE, counted in characters including the NUL;
/// non-negative is UTF-8 including the NUL.
/// </summary>
public sealed class CfgBin {
    // Recursion is n-way: a branch can nest arbitrarily deep, so a bound on bytes or
    // children does not bound depth. This cap guards degenerate input.
    public const int MaxDepth = 256;
    /// <summary>
    /// Upper bound on a pool or inline string length field, in either sign; larger values are
    /// treated as damage.
    /// </summary>
    public const int MaxString = 1 << 20;
    /// <summary>
    /// Files above 512 MiB are refused before any parsing.
    /// </summary>
    public const long MaxSize = 512L << 20;

    readonly byte[] d;

    public readonly int Version;
    public readonly int StringCount;
    public readonly int Head8;

    int[] strOff, strLen;          // per slot: payload offset / length (negative = UTF-16LE)
    string[] strCache;             // lazily decoded, by slot index

    public int PoolEnd;

    // ---------------- root header ----------------
    public byte RootHeaderFlags;
    public string RootHeaderKey;
    public string RootHeaderUrl;

    public int RootCount;
    // Byte range of each root inside the data buffer, start inclusive.
    int[] rootOffset, rootEnd;
    // Name / src / flags of each root. Cheap to keep eagerly.
    int[] rootNameSlot, rootSrcSlot;
    byte[] rootFlags;

    /// <summary>Nodes counted while scanning the roots.</summary>
    public long NodeCount;
    /// <summary>Deepest nesting reached while scanning the roots.</summary>
    public int MaxSeenDepth;

    public byte[] Data { get { return d; } }

    // ===================================================================
    // open
    // ===================================================================

    CfgBin(byte[] data, int version, int count, int head8) { d = data; Version = version; StringCount = count; Head8 = head8; }

    public static int ProbeVersion(byte[] data) {
        if (data == null || data.Length < 12) throw new ZmsException("E04", "cfg.bin too short");
        return BitConverter.ToInt32(data, 0);
    }

    public static CfgBin Parse(byte[] data, string label = "") {
        if (data == null || data.Length < 12) throw new ZmsException("E04", "cfg.bin too short " + label);
        if (data.Length > MaxSize) throw new ZmsException("E04", "cfg.bin too large " + label);
        int ver = BitConverter.ToInt32(data, 0);
        if (ver != 1 && ver != 2) throw new ZmsException("E18", "cfg.bin version " + ver + " " + label);

        // Header is three int32 words: version at 0, string count at 4, and a third word kept as
        // Head8.
        int count = BitConverter.ToInt32(data, 4);
        // Each pool entry costs at least 4 bytes, so this bounds the loop below.
        if (count < 0 || count > data.Length / 4) throw new ZmsException("E04", "cfg.bin string count " + count + " " + label);

        // Pool must be read first: ScanRoots starts at PoolEnd, which ReadPool sets.
        var bin = new CfgBin(data, ver, count, BitConverter.ToInt32(data, 8));
        bin.ReadPool(label);
        bin.ScanRoots(label);
        return bin;
    }

    ZmsException Bad(string what, int at, string label) {
        return new ZmsException("E04", "damaged cfg.bin (" + what + " at " + at + ") " + label);
    }

    void ReadPool(string label) {
        strOff = new int[StringCount];
        strLen = new int[StringCount];
        strCache = new string[StringCount];

        // Pool entries begin right after the 12-byte header.
        int p = 12;
        for (int i = 0; i < StringCount; i++) {
            if (p + 4 > d.Length) throw Bad("string pool", p, label);
            int len = BitConverter.ToInt32(d, p); p += 4;
            if (len > MaxString || len < -MaxString) throw Bad("string length", p, label);
            // Byte length of the payload, computed as long so the bounds check cannot overflow.
            long bytes = len < 0 ? -2L * len : len;
            // Example: len -3 gives 6 payload bytes, three UTF-16 units including the NUL.
            if (p + bytes > d.Length) throw Bad("string pool", p, label);
            strOff[i] = p; strLen[i] = len;
            p += (int)bytes;
        }
        // PoolEnd is the first byte after the last pool entry, where the root section starts.
        PoolEnd = p;
    }

    /// <summary>Resolve a 1-based string slot. Returns null for slot 0.</summary>
    public string Str(int slot) {
        // Out-of-range slots also return null rather than throwing, so a damaged slot number reads
        // as a missing string.
        if (slot <= 0 || slot > StringCount) return null;
        string c = strCache[slot - 1];
        if (c != null) return c;

        int off = strOff[slot - 1], len = strLen[slot - 1];
        if (len < 0) {
            // UTF-16LE, minus the terminating NUL.
            c = Encoding.Unicode.GetString(d, off, (-2 * len) - 2);
        } else if (len == 0) {
            c = "";
        } else {
            // Example: len 4 decodes 3 bytes, dropping the NUL.
            c = Encoding.UTF8.GetString(d, off, len - 1);
        }
        // Cache by slot so each pool string is decoded at most once.
        strCache[slot - 1] = c;
        return c;
    }

    int I32(ref int at, string label) {
        // The at < 0 test also catches an offset that wrapped past int.MaxValue.
        if (at + 4 > d.Length || at < 0) throw Bad("truncated", at, label);
        int v = BitConverter.ToInt32(d, at); at += 4; return v;
    }

    /// <summary>Inline string, used for the ref key and url. Same size rule as the pool.</summary>
    string Line(ref int at, string label) {
        int len = I32(ref at, label);
        if (len > MaxString || len < -MaxString) throw Bad("inline string", at, label);
        if (len < 0) {
            long bytes = -2L * len;
            if (at + bytes > d.Length) throw Bad("inline string", at, label);
            // Assumes the negative length counts the NUL; a length of -1 decodes an empty string.
            string s = Encoding.Unicode.GetString(d, at, (int)bytes - 2);
            at += (int)bytes;
            return s;
        }
        if (at + len > d.Length) throw Bad("inline string", at, label);
        // Same NUL rule as the pool: length 0 is empty, otherwise the last byte is dropped.
        string r = len == 0 ? "" : Encoding.UTF8.GetString(d, at, len - 1);
        at += len;
        return r;
    }

    /// <summary>
    /// Advances past an inline string without decoding it, so the scan stays cheap.
    /// </summary>
    void SkipLine(ref int at, string label) {
        int len = I32(ref at, label);
        if (len > MaxString || len < -MaxString) throw Bad("inline string", at, label);
        long bytes = len < 0 ? -2L * len : len;
        if (at + bytes > d.Length) throw Bad("inline string", at, label);
        at += (int)bytes;
    }

    // ===================================================================
    // root scan: byte extents only, no node materialization
    // ===================================================================

    void ScanRoots(string label) {
        int at = PoolEnd;
        // Skips one header word in v1 and two in v2; their values are not kept.
        I32(ref at, label);
        if (Version == 2) I32(ref at, label);

        if (at >= d.Length) throw Bad("root header", at, label);
        RootHeaderFlags = d[at++];
        // The key and url are present only when the header flags are nonzero.
        if (RootHeaderFlags != 0) {
            RootHeaderKey = Line(ref at, label);
            RootHeaderUrl = Line(ref at, label);
        }

        int n = I32(ref at, label);
        // A root is at least 13 bytes.
        if (n < 0 || n > d.Length / 13) throw Bad("root count", at, label);
        RootCount = n;
        rootOffset = new int[n]; rootEnd = new int[n];
        rootNameSlot = new int[n]; rootSrcSlot = new int[n]; rootFlags = new byte[n];

        // Pre-order: for each root walk its tree with a stack of remaining child counts.
        var stack = new int[MaxDepth + 2];
        for (int ri = 0; ri < n; ri++) {
            rootOffset[ri] = at;
            // The stack starts with one pending node, the root itself, and the walk ends when that
            // level is drained.
            int sp = 0;
            stack[0] = 1;
            bool top = true;
            // sp drops to -1 once the root and all its descendants have been consumed.
            while (sp >= 0) {
                if (stack[sp] == 0) { sp--; continue; }
                stack[sp]--;
                // Name, two unused words, and in v2 a source slot; the layout must match ReadNode
                // field for field.
                int name = I32(ref at, label); I32(ref at, label); I32(ref at, label);
                int src = Version == 2 ? I32(ref at, label) : 0;
                if (at >= d.Length) throw Bad("node flags", at, label);
                byte flags = d[at++];
                if ((flags & 1) != 0) { SkipLine(ref at, label); SkipLine(ref at, label); }
                int kids = I32(ref at, label);
                // A child count above the byte length cannot fit, so it is rejected before it
                // reaches the stack.
                if (kids < 0 || kids > d.Length) throw Bad("child count", at, label);
                NodeCount++;
                // Only the first node of each walk is the root; its name, src and flags are cached
                // for cheap listing.
                if (top) { rootNameSlot[ri] = name; rootSrcSlot[ri] = src; rootFlags[ri] = flags; top = false; }
                if (kids > 0) {
                    // Same cap as ReadNode, so any tree the scan accepts can also be materialized.
                    if (sp + 1 > MaxDepth) throw Bad("nesting too deep", at, label);
                    stack[++sp] = kids;
                    if (sp > MaxSeenDepth) MaxSeenDepth = sp;
                }
            }
            // rootEnd is exclusive; RootLength is end minus start.
            rootEnd[ri] = at;
        }
        // The roots must account for every byte; anything left over counts as damage.
        if (at != d.Length) throw Bad("trailing data", at, label);
    }

    public string RootName(int i) { return Str(rootNameSlot[i]); }
    public string RootSrc(int i) { return Str(rootSrcSlot[i]); }
    public byte RootFlags(int i) { return rootFlags[i]; }
    public int RootOffset(int i) { return rootOffset[i]; }
    public int RootLength(int i) { return rootEnd[i] - rootOffset[i]; }

    // ===================================================================
    // lazy node materialization
    // ===================================================================

    /// <summary>Parse one root's subtree into a detached node tree.</summary>
    public CfgNode ReadRoot(int i) {
        // Re-reads from the offset recorded by the scan; the scan already validated these bytes.
        int at = rootOffset[i];
        return ReadNode(ref at, 0);
    }

    public IEnumerable<CfgNode> Roots() {
        // Each iteration parses a fresh tree, so enumerating twice yields distinct objects.
        for (int i = 0; i < RootCount; i++) yield return ReadRoot(i);
    }

    CfgNode ReadNode(ref int at, int depth) {
        // n-way branches, so depth is not bounded by data size; see MaxDepth.
        if (depth > MaxDepth) throw Bad("nesting too deep", at, "");

        var n = new CfgNode();
        n.Name = Str(I32(ref at, ""));
        I32(ref at, ""); // unused
        n.Value = Str(I32(ref at, ""));
        n.Src = Version == 2 ? Str(I32(ref at, "")) : null;
        // Flag bit 1 is stored but not interpreted here.
        n.Flags = d[at++];
        if ((n.Flags & 1) != 0) { n.RefKey = Line(ref at, ""); n.RefUrl = Line(ref at, ""); }
        int kids = I32(ref at, "");
        if (kids > 0) {
            // A node with children drops its value; the value slot is still read to keep the
            // cursor aligned.
            n.Value = null;
            n.Kids = new List<CfgNode>(kids);
            for (int i = 0; i < kids; i++) n.Kids.Add(ReadNode(ref at, depth + 1));
        }
        return n;
    }
}
}
