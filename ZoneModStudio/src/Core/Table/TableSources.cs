/*
 * Gathers the other mods a table can compare against and reads what each one sets for a record's
 * field. From copies a ProvenanceSources; a null one means no mods folder was found. Options lists
 * foreign paks as "mod" sources and installed registry entries as "studio" sources, leaving out
 * the current mod and any argument that is long or holds a path separator. TitleOf, Has, Pak and
 * Studio resolve a source and argument pair. Value returns a SourceValue whose Note tells whether
 * the field is set, untouched, reset to a default, replaced whole, unchecked or absent.
 */
using System;
using System.Collections.Generic;
using ZoneModStudio.Core.Check;
using ZoneModStudio.Core.Install;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Present;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Table {
  /// <summary>
  /// Result of reading one field from one source; Note holds one of the string constants declared
  /// here.
  /// </summary>
  public sealed class SourceValue {
    public const string Set = "set";
    public const string Untouched = "untouched";
    public const string Default = "default";
    public const string Whole = "whole";
    public const string Unchecked = "unchecked";
    public const string Absent = "absent";

    // when Set
    public string Literal;
    // the default a Default card resolves to
    public string Block;
    // why Unchecked
    public string Why;

    /// <summary>
    /// True only for a Set note that carries a literal.
    /// </summary>
    public bool HasNumber { get { return Note == Set && Literal != null; } }

    public bool Takeable { get { return Note == Set && Literal != null; } }

    /// <summary>
    /// A new value reads as Untouched until a Note is assigned.
    /// </summary>
    public string Note = Untouched;
  }

  /// <summary>
  /// One selectable source: Source is "mod" or "studio", and Arg is the name that Pak or Studio
  /// uses to find it again.
  /// </summary>
  public sealed class SourceOption {
    public string Source;
    public string Arg;
    public string Title;
    public string Why;
    public bool Readable = true;
  }

  public sealed class TableSources {
    public readonly List<PakLeavesDetailed> Foreign = new List<PakLeavesDetailed>();
    public readonly List<string> IoStoreOnly = new List<string>();
    public JObject Registry;
    public readonly Dictionary<string, string> Titles = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    public bool ModsFolderFound = true;
    public string CurrentModName;

    public static TableSources From(ProvenanceSources s, string currentModName) {
      TableSources t = new TableSources();
      t.CurrentModName = currentModName;
      // With no sources, the lists stay empty and ModsFolderFound becomes false.
      if (s == null) { t.ModsFolderFound = false; return t; }
      t.Foreign.AddRange(s.Foreign);
      t.IoStoreOnly.AddRange(s.IoStoreOnly);
      t.Registry = s.Registry;
      t.ModsFolderFound = s.ModsFolderFound;
      // Titles are copied into this object's case-insensitive dictionary.
      foreach (KeyValuePair<string, string> kv in s.Titles) t.Titles[kv.Key] = kv.Value;
      return t;
    }

    public IEnumerable<JObject> Installed() {
      // A missing registry or "mods" array yields nothing; an entry is yielded only if its state
      // is "installed" and its modName is non-empty.
      List<object> mods = Registry != null ? Registry.Arr("mods") : null;
      if (mods == null) yield break;
      foreach (object o in mods) {
        JObject m = o as JObject;
        if (m != null && m.Str("state") == "installed" && !string.IsNullOrEmpty(m.Str("modName"))) yield return m;
      }
    }

    public static string StudioArg(JObject m) {
      string key = m.Str("modKey");
      // modKey is preferred, and modName is used when the key is empty.
      return !string.IsNullOrEmpty(key) ? key : m.Str("modName");
    }

    public List<SourceOption> Options() {
      List<SourceOption> r = new List<SourceOption>();
      foreach (PakLeavesDetailed f in Foreign) {
        // Skips empty pak names, names longer than 120 characters, and names with a slash or
        // backslash, so Arg stays a bare name.
        if (string.IsNullOrEmpty(f.Pak) || f.Pak.Length > 120) continue;
        if (f.Pak.IndexOf('/') >= 0 || f.Pak.IndexOf('\\') >= 0) continue;
        r.Add(new SourceOption {
          Source = "mod",
          Arg = f.Pak,
          Title = Provenance.Stem(f.Pak),
          Readable = f.Readable,
          Why = f.Readable ? (f.Unread > 0 ? "packed" : null) : "damaged",
        });
      }
      foreach (JObject m in Installed()) {
        string name = m.Str("modName");
        // The mod being edited is left out by a case-insensitive name match.
        if (CurrentModName != null && string.Equals(name, CurrentModName, StringComparison.OrdinalIgnoreCase)) continue;
        string arg = StudioArg(m);
        if (arg == null || arg.Length > 120 || arg.IndexOf('/') >= 0 || arg.IndexOf('\\') >= 0) continue;
        string title;
        // TryGetValue leaves title null when there is no entry, so the title falls back to
        // modName.
        Titles.TryGetValue(name, out title);
        r.Add(new SourceOption {
          Source = "studio",
          Arg = arg,
          Title = string.IsNullOrEmpty(title) ? name : title,
        });
      }
      return r;
    }

    public string TitleOf(string source, string arg) {
      // Rebuilds Options on every call; a pair that was filtered out gets the pak stem or the raw
      // argument instead.
      foreach (SourceOption o in Options())
        if (o.Source == source && string.Equals(o.Arg, arg, StringComparison.OrdinalIgnoreCase)) return o.Title;
      return source == "mod" ? Provenance.Stem(arg) : arg;
    }

    public PakLeavesDetailed Pak(string name) {
      foreach (PakLeavesDetailed f in Foreign)
        if (string.Equals(f.Pak, name, StringComparison.OrdinalIgnoreCase)) return f;
      return null;
    }

    public JObject Studio(string arg) {
      foreach (JObject m in Installed()) {
        // Matches either the studio argument or the modName, so callers may pass either one.
        if (string.Equals(StudioArg(m), arg, StringComparison.OrdinalIgnoreCase)
            || string.Equals(m.Str("modName"), arg, StringComparison.OrdinalIgnoreCase)) return m;
      }
      return null;
    }

    public bool Has(string source, string arg) {
      if (source == "mod") return Pak(arg) != null;
      if (source == "studio") return Studio(arg) != null;
      return false;
    }

    public SourceValue Value(string source, string arg, Record r, IList<string> path) {
      // Path segments are joined with "/", so ["a","b"] becomes "a/b".
      string pathS = string.Join("/", new List<string>(path).ToArray());
      if (source == "mod") {
        PakLeavesDetailed p = Pak(arg);
        if (p == null) return new SourceValue { Note = SourceValue.Absent };
        // An unreadable pak is reported Unchecked without looking for a step.
        if (!p.Readable) return new SourceValue { Note = SourceValue.Unchecked, Why = "damaged" };
        ProvStep s = Provenance.ForeignStep(p, r, pathS);
        if (s == null) {
          // When there is no step, unread leaves in the record's pack and group mean the value
          // cannot be known; otherwise the pak leaves the field untouched.
          return p.UnreadIn(r.Pack, r.Group)
            ? new SourceValue { Note = SourceValue.Unchecked, Why = "packed" }
            : new SourceValue { Note = SourceValue.Untouched };
        }
        switch (s.Kind) {
          case "foreignLeaf":
            return new SourceValue { Note = SourceValue.Set, Literal = s.Value };
          case "foreignBlock":
          case "foreignRecord":
            // a Missing block really sets nothing here, gives the final path its default
            if (!s.Missing) return new SourceValue { Note = SourceValue.Set, Literal = s.Value };
            break;
          case "foreignRemoved":
            return new SourceValue { Note = SourceValue.Default, Block = s.Block };
          case "foreignWhole":
            return new SourceValue { Note = SourceValue.Whole };
          default:
            return new SourceValue { Note = SourceValue.Untouched };
        }
        // Reached only for a Missing block or record step, which resolves to the step's block, or
        // to the record key when the step has none.
        return new SourceValue { Note = SourceValue.Default, Block = s.Block ?? r.Key };
      }
      if (source == "studio") {
        JObject m = Studio(arg);
        if (m == null) return new SourceValue { Note = SourceValue.Absent };
        string scope = Provenance.ScopeFolder(r);
        // Record key "K" with path "a/b" gives the target "K/a/b".
        string want = r.Key + "/" + pathS;
        foreach (object o in m.Arr("touches") ?? new List<object>()) {
          string t = o as string;
          if (t == null) continue;
          // Each touch reads as scope|target=value; for example, "S|K/a/b=5" gives scope "S",
          // target "K/a/b" and literal "5". LastIndexOf lets the target contain '=' but not the
          // value. The first matching touch wins.
          int bar = t.IndexOf('|');
          int eq = t.LastIndexOf('=');
          if (bar <= 0 || eq <= bar) continue;
          if (!GameConflicts.InScope(t.Substring(0, bar), scope)) continue;
          if (!string.Equals(t.Substring(bar + 1, eq - bar - 1), want, StringComparison.OrdinalIgnoreCase)) continue;
          return new SourceValue { Note = SourceValue.Set, Literal = t.Substring(eq + 1) };
        }
        return new SourceValue { Note = SourceValue.Untouched };
      }
      // Any source other than "mod" or "studio" is Absent.
      return new SourceValue { Note = SourceValue.Absent };
    }
  }
}
