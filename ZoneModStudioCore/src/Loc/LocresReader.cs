/*
 * Parses a locres byte array into namespace-to-key-to-string dictionaries. Data longer than 16
 * bytes that starts with MagicV1 uses the versioned layout: a version byte, a string-table offset
 * and key entries that index into that table. Any other data uses the legacy layout with strings
 * stored inline. Every read goes through the Cur cursor, which bounds-checks and throws E04 on
 * truncation, and counts are capped by the data length before any loop.
 */
using System;
using System.Collections.Generic;
using System.Text;
using ZoneModStudio.Core.Diag;

namespace ZoneModStudio.Core.Loc {
  public static class LocresReader {
    public static readonly byte[] MagicV1 = new[] { (byte)14,(byte)20,(byte)116,(byte)117,(byte)103,(byte)74,(byte)3,(byte)252,(byte)74,(byte)21,(byte)144,(byte)157,(byte)195,(byte)55,(byte)127,(byte)27 };
    public const string GameNamespace = "ST_S2BaseGameLocalization";

    public sealed class Result {
      public int Version;
      public readonly Dictionary<string, Dictionary<string, string>> Namespaces = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
      /// <summary>
      /// Recomputed on each call by summing the entry counts of all namespaces.
      /// </summary>
      public int Count { get { var n = 0; foreach (var d in Namespaces.Values) n += d.Count; return n; } }
    }

    public static Result Read(byte[] d) {
      var cur = new Cur(d); var r = new Result();
      // Needs at least 17 bytes: 16 for the magic and 1 for the version byte.
      var v1 = d.Length >= 17; if (v1) { for (int i=0;i<16;i++) if (d[i]!=MagicV1[i]) { v1=false; break; } }
      if (!v1) { r.Version=0; uint nsB=cur.U32(); Check(nsB,d.Length);
        for (uint i=0;i<nsB;i++){ var ns=cur.FString(); uint n=cur.U32(); Check(n,d.Length); var m=Ns(r,ns);
          // The 4-byte field between the key and the string is read and discarded.
          for (uint k=0;k<n;k++){ var key=cur.FString(); cur.U32(); m[key]=cur.FString(); } } return r; }
      cur.Pos=16; r.Version=cur.U8(); if (r.Version>3) throw new ZmsException("E18","locres version "+r.Version);
      // Version 3 adds one more 4-byte header field, which is skipped.
      long sto=cur.I64(); if (r.Version>=3) cur.U32();
      // The position is saved so parsing can come back to the namespaces after reading the string
      // table at its offset.
      int resume=cur.Pos; if (sto<0 || sto>d.Length) throw new ZmsException("E04","locres string table offset"); cur.Pos=(int)sto;
      int scount=cur.I32(); if (scount<0 || scount>d.Length) throw new ZmsException("E04","locres string count");
      var strings=new string[scount]; for (int i=0;i<scount;i++){ strings[i]=cur.FString(); if (r.Version>=2) cur.U32(); }
      cur.Pos=resume;
      uint nsc=cur.U32(); Check(nsc,d.Length);
      for (uint i=0;i<nsc;i++){ if (r.Version>=2) cur.U32(); var ns=cur.FString(); uint n=cur.U32(); Check(n,d.Length); var m=Ns(r,ns);
        // An index outside the table, such as -1, gives an empty string instead of throwing.
        for (uint k=0;k<n;k++){ if (r.Version>=2) cur.U32(); var key=cur.FString(); cur.U32(); int idx=cur.I32(); m[key]=idx>=0 && idx<strings.Length?strings[idx]:""; } }
      return r;
    }
    /// <summary>
    /// A count larger than the whole byte length can't be valid, so it is rejected before a loop
    /// runs that many times.
    /// </summary>
    static void Check(uint n,int len){ if (n>(uint)len) throw new ZmsException("E04","locres count"); }
    /// <summary>
    /// A namespace that appears twice is merged into one dictionary, and later keys overwrite
    /// earlier ones.
    /// </summary>
    static Dictionary<string,string> Ns(Result r,string ns){ Dictionary<string,string> m; if (!r.Namespaces.TryGetValue(ns,out m)) { m=new Dictionary<string,string>(StringComparer.Ordinal); r.Namespaces[ns]=m; } return m; }

    sealed class Cur {
      readonly byte[] b; public int Pos;
      public Cur(byte[] d){ b=d; }
      void Need(long n){ if (n<0 || Pos+n>b.Length) throw new ZmsException("E04","locres truncated at "+Pos); }
      public byte U8(){ Need(1); return b[Pos++]; }
      public uint U32(){ Need(4); var v=BitConverter.ToUInt32(b,Pos); Pos+=4; return v; }
      public int I32(){ Need(4); var v=BitConverter.ToInt32(b,Pos); Pos+=4; return v; }
      public long I64(){ Need(8); var v=BitConverter.ToInt64(b,Pos); Pos+=8; return v; }
      public string FString(){
        int n=I32(); if (n==0) return "";
        // A positive length is a UTF-8 byte count that includes a terminator. For example, n=6
        // decodes 5 bytes and advances 6.
        if (n>0){ if (n>16*1024*1024) throw new ZmsException("E04","locres string length"); Need(n); var s=Encoding.UTF8.GetString(b,Pos,n-1); Pos+=n; return s; }
        if (n< -16*1024*1024) throw new ZmsException("E04","locres string length");
        // A negative length is a UTF-16 character count with terminator, so n=-4 gives 8 bytes: 6
        // are decoded (3 chars) and 8 are consumed.
        long bytes=(long)-2*n; Need(bytes); var s2=Encoding.Unicode.GetString(b,Pos,(int)bytes-2); Pos+=(int)bytes; return s2;
      }
    }
  }
}
