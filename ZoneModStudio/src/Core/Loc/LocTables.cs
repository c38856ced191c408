/*
 * Reads and writes localisation tables in two formats. LocresReader parses binary .locres data
 * into namespace-to-key-to-string maps through a bounds-checked cursor, and LegacyLocresWriter
 * emits the single-namespace legacy layout. LocTable holds one language's map and persists it as a
 * gzip stream behind a magic and version header. Malformed input raises ZmsException with E04, E18
 * or E20, and writers sort keys ordinally so identical maps give identical bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using ZoneModStudio.Core.Diag;

namespace ZoneModStudio.Core.Loc {
  /// <summary>Reader for .locres files: the unversioned legacy layout and versions 1-3.</summary>
  public static class LocresReader {
    public sealed class Result {
      public readonly Dictionary<string,Dictionary<string,string>> Namespaces = new Dictionary<string,Dictionary<string,string>>(StringComparer.Ordinal);
      public int Version;
      /// <summary>
      /// Recomputed on every call by summing all namespace maps.
      /// </summary>
      public int Count { get { int n=0; foreach (var m in Namespaces.Values) n+=m.Count; return n; } }
    }
    /// <summary>Magic of versioned files; without it the legacy layout is read. Versions above 3 raise E18.</summary>
    public static readonly byte[] MagicV1 = {0x0E,0x14,0x74,0x75,0x67,0x4A,0x03,0xFC,0x4A,0x15,0x90,0x9D,0xC3,0x37,0x7F,0x1B};
    public const string GameNamespace = "ST_S2BaseGameLocalization";

    public static Result Read(byte[] d) {
      var cur = new Cur(d); var r = new Result();
      // The versioned path needs at least 17 bytes, the 16-byte magic plus a version byte;
      // anything else is parsed as legacy from offset 0.
      bool v1 = d.Length >= 17; if (v1) for (int i=0;i<16;i++) if (d[i]!=MagicV1[i]) { v1=false; break; }
      if (!v1) {
        r.Version = 0; uint nNs = cur.U32(); Check(nNs, d.Length);
        for (uint i=0;i<nNs;i++){ string ns=cur.FString(); uint n=cur.U32(); Check(n, d.Length);
          // Legacy entries store the key, a skipped 32-bit hash, then the value inline; a repeated
          // key keeps the last value.
          var map = Ns(r, ns); for (uint j=0;j<n;j++){ string k=cur.FString(); cur.U32(); map[k]=cur.FString(); } }
        return r;
      }
      cur.Pos = 16; r.Version = cur.U8();
      if (r.Version > 3) throw new ZmsException("E18", "locres version " + r.Version);
      // After the version comes an int64 offset of the shared string table, and version 3 adds one
      // more skipped uint32.
      long strOff = cur.I64(); if (r.Version >= 3) cur.U32();
      // Remembered so the reader can jump back here after reading the string table at strOff.
      int tableStart = cur.Pos;
      if (strOff < 0 || strOff > d.Length) throw new ZmsException("E04", "locres string table offset");
      cur.Pos = (int)strOff;
      int strCount = cur.I32(); if (strCount < 0 || strCount > d.Length) throw new ZmsException("E04", "locres string count");
      string[] strs = new string[strCount];
      // From version 2 each table string is followed by a uint32 that is skipped.
      for (int i=0;i<strCount;i++){ strs[i]=cur.FString(); if (r.Version>=2) cur.U32(); }
      cur.Pos = tableStart;
      uint nNs2 = cur.U32(); Check(nNs2, d.Length);
      for (uint i=0;i<nNs2;i++){
        // Version 2 and later prefix each namespace and each entry with a uint32 that is skipped.
        if (r.Version>=2) cur.U32();
        string ns = cur.FString(); uint n = cur.U32(); Check(n, d.Length);
        var map = Ns(r, ns);
        for (uint j=0;j<n;j++){
          if (r.Version>=2) cur.U32();
          string key=cur.FString(); cur.U32();
          int idx = cur.I32();
          // An index outside the string table yields an empty string rather than an error.
          map[key] = idx>=0 && idx<strs.Length ? strs[idx] : "";
        }
      }
      return r;
    }
    /// <summary>
    /// A count larger than the file's byte length cannot be backed by data, so it is rejected
    /// before any loop runs.
    /// </summary>
    static void Check(uint n, int len) { if (n > (uint)len) throw new ZmsException("E04", "locres count"); }
    /// <summary>
    /// Gets or creates the namespace map, so a namespace appearing twice merges into one map.
    /// </summary>
    static Dictionary<string,string> Ns(Result r, string ns) { Dictionary<string,string> m; if (!r.Namespaces.TryGetValue(ns,out m)) { m=new Dictionary<string,string>(StringComparer.Ordinal); r.Namespaces[ns]=m; } return m; }

    sealed class Cur {
      readonly byte[] b; public int Pos;
      public Cur(byte[] d){b=d;}
      /// <summary>
      /// Every read goes through this check; a negative length or a read past the end raises E04
      /// with the offset.
      /// </summary>
      void Need(long n){ if (n<0 || Pos+n>b.Length) throw new ZmsException("E04","locres truncated at "+Pos); }
      public byte U8(){ Need(1); return b[Pos++]; }
      public uint U32(){ Need(4); uint v=BitConverter.ToUInt32(b,Pos); Pos+=4; return v; }
      public int I32(){ Need(4); int v=BitConverter.ToInt32(b,Pos); Pos+=4; return v; }
      public long I64(){ Need(8); long v=BitConverter.ToInt64(b,Pos); Pos+=8; return v; }
      public string FString(){
        int len=I32();
        if (len==0) return "";
        // A positive length counts bytes including a terminator: 6 decodes 5 bytes as UTF-8 and
        // advances 6. Lengths over 16 MiB are refused.
        if (len>0){ if (len>16<<20) throw new ZmsException("E04","locres string length"); Need(len); string s=Encoding.UTF8.GetString(b,Pos,len-1); Pos+=len; return s; }
        if (len<-(16<<20)) throw new ZmsException("E04","locres string length");
        // A negative length counts UTF-16 chars including the terminator: -4 means 8 bytes, 6 of
        // them decoded as 3 chars.
        long cc=-2L*len; Need(cc); string w=Encoding.Unicode.GetString(b,Pos,(int)cc-2); Pos+=(int)cc; return w;
      }
    }
  }

  /// <summary>Writer for the legacy unversioned locres layout with a single namespace.</summary>
  public static class LegacyLocresWriter {
    /// <summary>
    /// Built lazily on first hash and then reused by all calls.
    /// </summary>
    static uint[] table;
    public static byte[] Write(string ns, IDictionary<string,string> entries) {
      var keys = new List<string>(entries.Keys);
      keys.Sort(StringComparer.Ordinal);
      using (var ms = new MemoryStream()) {
        var w = new BinaryWriter(ms);
        w.Write(1); // namespace count
        FString(w, ns);
        w.Write(keys.Count);
        // A null value is written as empty text, and the hash is taken over that value.
        foreach (var k in keys) { string v = entries[k] ?? ""; FString(w, k); w.Write(SourceTextHash(v)); FString(w, v); }
        w.Flush(); return ms.ToArray();
      }
    }
    /// <summary>Locres string: int32 length; ASCII when all chars &lt;128 else UTF-16 with negative len, both null-terminated.</summary>
    public static void FString(BinaryWriter w, string text) {
      if (string.IsNullOrEmpty(text)) { w.Write(0); return; }
      bool ascii = true; foreach (var ch in text) if (ch >= 128) { ascii = false; break; }
      // ASCII "hi" writes length 3, then the bytes and a zero byte; a one-char UTF-16 string
      // writes -2, its 2 bytes and a zero short.
      if (ascii) { var b = Encoding.ASCII.GetBytes(text); w.Write(b.Length+1); w.Write(b); w.Write((byte)0); }
      else { var b = Encoding.Unicode.GetBytes(text); w.Write(-(b.Length/2+1)); w.Write(b); w.Write((short)0); }
    }
    /// <summary>CRC32 of the text, each char fed as four little-endian bytes.</summary>
    public static uint SourceTextHash(string text) {
      if (table == null) {
        var t = new uint[256];
        // Standard reflected CRC-32 table for polynomial 0xEDB88320.
        for (uint i=0;i<256;i++){ uint x=i; for(int j=0;j<8;j++) x=(x & 1)!=0 ? (x>>1)^0xEDB88320u : (x>>1); t[i]=x; }
        table = t;
      }
      uint c = 0xFFFFFFFFu;
      // Each char is fed as four bytes, so the top two are always zero because a char holds 16
      // bits.
      foreach (char ch in text) { uint v=ch; for(int i=0;i<4;i++){ c = (c>>8)^table[(c^v)&0xFF]; v >>= 8; } }
      return ~c;
    }
  }

  /// <summary>Loc table for one language: "ZMSL" magic + gzip-compressed key/value string pairs,
  /// loaded fully into memory.</summary>
  public sealed class LocTable {
    public readonly string Lang;
    public readonly Dictionary<string,string> Map;
    public LocTable(string lang, Dictionary<string,string> map) { Lang=lang; Map=map; }
    public string Get(string key) { string v; return key!=null && Map.TryGetValue(key, out v) ? v : null; }
    public bool Has(string key) { return key!=null && Map.ContainsKey(key); }

    /// <summary>
    /// FileMode.Create overwrites any existing file; disposing the writer, gzip and file streams in
    /// order flushes the gzip trailer.
    /// </summary>
    public void Save(string path) {
      var keys = new List<string>(Map.Keys); keys.Sort(StringComparer.Ordinal);
      using (var fs = new FileStream(path, FileMode.Create, FileAccess.Write))
      using (var gz = new GZipStream(fs, CompressionLevel.Optimal))
      using (var w = new BinaryWriter(gz, new UTF8Encoding(false))) {
        // Header is the magic int, format version 1, then the language as a BinaryWriter
        // length-prefixed string; Load checks the first two.
        w.Write(0x4C534D5A); w.Write(1); w.Write(Lang);
        w.Write(keys.Count);
        foreach (var k in keys) { w.Write(k); w.Write(Map[k]); }
      }
    }
    public static LocTable Load(string path) {
      using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
      using (var gz = new GZipStream(fs, CompressionMode.Decompress))
      using (var r = new BinaryReader(gz, new UTF8Encoding(false))) {
        // A wrong magic or any version other than 1 raises E20 naming the file.
        if (r.ReadInt32()!=0x4C534D5A || r.ReadInt32()!=1) throw new ZmsException("E20", "loc table "+Path.GetFileName(path));
        string lang = r.ReadString(); int n = r.ReadInt32();
        // The stored count sizes the map; a repeated key keeps the last value.
        var map = new Dictionary<string,string>(n, StringComparer.Ordinal);
        for (int i=0;i<n;i++){ string k=r.ReadString(); map[k]=r.ReadString(); }
        return new LocTable(lang, map);
      }
    }
  }
}
