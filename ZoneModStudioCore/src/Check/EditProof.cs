/*
 * Turns a parsed JSON build record into a BuildManifest: its mod name and project id, plus flat
 * file and edit records copied field by field, with the title and install time supplied by the
 * caller. Entries that are not JSON objects are skipped, and a missing "files" or "edits" array
 * gives an empty list. EditProof then carries the evidence for one edit: the manifest and edit it
 * belongs to, a status, the collected lines and the old, new and conflicting values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Present;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Check
{
    public sealed class BuildFileLite
    {
        public string Path, Pack, Bin;
    }

    public sealed class BuildEditLite
    {
        public string Edit, Pack, Bin, Root, FieldId, Written, Vanilla;
        public readonly List<string> Path = new List<string>();
    }

    public sealed class BuildManifest
    {
        public string ModName, Title, ProjectId;
        public DateTime? InstalledUtc;
        public readonly List<BuildFileLite> Files = new List<BuildFileLite>();
        public readonly List<BuildEditLite> Edits = new List<BuildEditLite>();

        /// <summary>
        /// Reads string fields only, so a field that is missing or not a string reaches the record
        /// however Str returns it; nothing here validates or rejects a record.
        /// </summary>
        public static BuildManifest From(JObject o, string title, DateTime? installedUtc)
        {
            var m = new BuildManifest { ModName = o.Str("modName"), ProjectId = o.Str("projectId"),
                Title = title, InstalledUtc = installedUtc };
            foreach (object it in o.Arr("files") ?? new List<object>())
            {
                JObject f = it as JObject;
                if (f != null) m.Files.Add(new BuildFileLite { Path = f.Str("path"), Pack = f.Str("pack"), Bin = f.Str("bin") });
            }
            foreach (object it in o.Arr("edits") ?? new List<object>())
            {
                JObject ed = it as JObject;
                // An edit is kept when "result" is absent or exactly "emitted"; any other result
                // string, for example "skipped", drops the whole edit.
                if (ed == null || (ed.Str("result") != null && ed.Str("result") != "emitted")) continue;
                var l = new BuildEditLite { Edit = ed.Str("edit"), Pack = ed.Str("pack"), Bin = ed.Str("bin"),
                    Root = ed.Str("root"), FieldId = ed.Str("fieldId"), Written = ed.Str("written"),
                    Vanilla = ed.Str("vanilla") };
                // Non-string path segments become empty strings rather than being dropped, so each
                // segment keeps its position in the path.
                foreach (object p in ed.Arr("path") ?? new List<object>()) l.Path.Add(p as string ?? "");
                m.Edits.Add(l);
            }
            return m;
        }
    }

    /// <summary>
    /// Log evidence for authored value edits.
    /// </summary>
    public sealed class EditProof
    {
        public BuildManifest Mod;
        public BuildEditLite Edit;
        /// <summary>
        /// Starts at NoData and stays there until some other code records evidence.
        /// </summary>
        public StatusKind Status = StatusKind.NoData;
        public readonly List<string> Lines = new List<string>();
        public string Reason, Old, New, OtherValue, OtherFile, FileName;
        public bool Ambiguous;
    }
}
