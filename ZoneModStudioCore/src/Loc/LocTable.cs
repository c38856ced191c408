/*
 * Keeps one language's key-to-string map and stores it as a gzip-compressed binary file. Save
 * writes a magic int, format version 1, the language, a count and the pairs in ordinal key order.
 * Load checks the magic and version and then rebuilds an ordinal dictionary. Get and Has treat a
 * null key as missing and return null or false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using ZoneModStudio.Core.Diag;

namespace ZoneModStudio.Core.Loc {
  public sealed class LocTable {
    public readonly string Lang;
    public readonly Dictionary<string,string> Map;
    /// <summary>
    /// The dictionary is stored as passed, so later changes the caller makes to it show through
    /// Map.
    /// </summary>
    public LocTable(string lang,Dictionary<string,string> map){ Lang=lang; Map=map; }
    public string Get(string key){ string v; return (key!=null && Map.TryGetValue(key,out v))?v:null; }
    public bool Has(string key){ return key!=null && Map.ContainsKey(key); }

    public void Save(string path){
      // Sorting ordinally makes Save write the same bytes for the same contents, whatever order
      // the keys were inserted in.
      var keys=new List<string>(Map.Keys); keys.Sort(StringComparer.Ordinal);
      using (var f=new FileStream(path,FileMode.Create,FileAccess.Write))
      using (var gz=new GZipStream(f,CompressionLevel.Optimal))
      using (var w=new BinaryWriter(gz,new UTF8Encoding(false))){
        w.Write(1280527706); w.Write(1); w.Write(Lang); w.Write(keys.Count);
        for (int i=0;i<keys.Count;i++){ w.Write(keys[i]); w.Write(Map[keys[i]]); }
      }
    }
    public static LocTable Load(string path){
      using (var f=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read))
      using (var gz=new GZipStream(f,CompressionMode.Decompress))
      using (var r=new BinaryReader(gz,new UTF8Encoding(false))){
        // Short-circuiting means the version is read only when the magic matches. A mismatch on
        // either value throws E20 with the file name.
        if (r.ReadInt32()!=1280527706 || r.ReadInt32()!=1) throw new ZmsException("E20","loc table "+Path.GetFileName(path));
        var lang=r.ReadString(); int n=r.ReadInt32(); var m=new Dictionary<string,string>(n,StringComparer.Ordinal);
        // The indexer lets a repeated key overwrite the earlier one instead of throwing.
        for (int i=0;i<n;i++){ string k=r.ReadString(); m[k]=r.ReadString(); }
        return new LocTable(lang,m);
      }
    }
  }
}
