using System;
using System.Collections.Generic;
using System.IO;
using ZoneModStudio.Core.Edit;

// The result of turning a loose file or a pak into a zone draft, and the
// statement Studio shows before it creates anything.
namespace ZoneModStudio.Core.Import {
    public sealed class ImportFile {
        public string Name;      // logical name: last cfg_path token / archive entry
        public string GamePath;  // full in-game path for pak inputs (null for loose)
        public byte[] Data;      // null when Unreadable
        public string Unreadable;// reason key: "encoding" | "compressed" | "archive" | "size"
        public string Container; // pak path or zip path the file came from
        public string Method;
        public long   Size;
    }

    public sealed class ForeignLine {
        public string File, Kind, Root, Path, Excerpt, Note;
        public int    Line, Count = 1;
        public Text.JObject ToJson() {
            var j = new Text.JObject();
            j["file"] = File; j["line"] = Line; j["kind"] = Kind; j["root"] = Root;
            j["path"] = Path; j["excerpt"] = Excerpt;
            if (Note != null) j["note"] = Note;
            // Count is written only when not 1, and From restores 1 when it is absent, so the
            // default round-trips.
            if (Count != 1) j["count"] = Count;
            return j;
        }
        public static ForeignLine From(Text.JObject o) {
            return new ForeignLine { File = o.Str("file"), Line = (int) o.Long("line", 0),
                Kind = o.Str("kind"), Root = o.Str("root"), Path = o.Str("path"),
                Excerpt = o.Str("excerpt"), Note = o.Str("note"),
                Count = o.Has("count") ? (int) o.Long("count", 0) : 1 };
        }
    }

    public sealed class PickNeed {
        public string File;                                      // bins path
        public readonly List<string> Candidates = new List<string>(); // source keyed names
    }

    public sealed class ImportResult {
        public string SourcePath, SourceType, SourceName, Sha256;
        public long   Bytes;
        public int    PakVersion;                    // 0 when not a pak
        public bool   OwnPak;                        // a pak Studio itself made
        public string OwnModKey, OwnModName;         // that pak's own identity, exactly as stamped
        public bool   ProofPak;                      // the diagnostic own-coverage pak
        public int    Walked;                        // nodes walked across all structurals
        public readonly List<string>         Methods   = new List<string>();
        public readonly List<ImportFile>     Inputs    = new List<ImportFile>();
        public readonly List<ReceivedChange> Edits     = new List<ReceivedChange>();
        public readonly List<ReceivedChange> Disabled  = new List<ReceivedChange>();
        public readonly List<ReceivedChange> AsInGame  = new List<ReceivedChange>(); // equals a value the game already has
        public readonly List<ForeignLine>    Foreign   = new List<ForeignLine>();
        public readonly List<string>         Warnings  = new List<string>();
        public readonly List<PickNeed>       Picks     = new List<PickNeed>();
        public readonly Dictionary<string, string> Placements = new Dictionary<string, string>(StringComparer.Ordinal);

        public int ForeignCount { get { int n = 0; foreach (var f in Foreign) n += f.Count; return n; } }
        /// <summary>
        /// Loose inputs have no game path and always count as config files.
        /// </summary>
        public int CfgFiles { get { return Inputs.FindAll(delegate (ImportFile f) { return f.GamePath == null || IsCfgName(f.GamePath); } ).Count; } }

        /// <summary>A zone name suggested from the source's name.</summary>
        public string SuggestedName {
            get {
                string n = SourceName ?? "Imported";
                foreach (string ext in new[] { ".pak", ".zip", ".cfg" })
                    if (n.EndsWith(ext, StringComparison.OrdinalIgnoreCase)) n = n.Substring(0, n.Length - ext.Length);
                // Strips one trailing "_P" after the extension, so "Mod_P.pak" becomes "Mod".
                if (n.EndsWith("_P", StringComparison.OrdinalIgnoreCase)) n = n.Substring(0, n.Length - 2);
                string baked = Text.Translit.SuggestModName(n);   // never a foreign script as the suggestion
                // 27 characters plus "_copy" caps the suggestion at 32.
                if (baked.Length > 27) baked = baked.Substring(0, 27);   // leave room for _copy
                return baked + "_copy";
            }
        }

        public static bool IsCfgName(string name) {
            return name.EndsWith(".cfg", StringComparison.OrdinalIgnoreCase)
                || name.IndexOf(".cfg_patch_", StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
