using System;
using System.Collections.Generic;

namespace ZoneModStudio.Core.Install
{
    /// <summary>
    /// What the mods doctor found in the game's Mods folder: counts of paks, files and
    /// plugins, and one finding per problem or note.
    ///</summary>
    public sealed class DoctorReport
    {
        public string GameRoot;
        public string ModsDir;
        public bool ModsDirExists;
        public int Paks;
        public int Files;
        public int Plugins;
        public readonly List<DoctorFinding> Findings = new List<DoctorFinding>();
        public bool Capped;
        public string LogState;
        public DateTime? LogStartUtc;

        /// <summary>A game-root-relative path, for the doctor's page.</summary>
        public string Relative(string path)
        {
            // A path outside GameRoot shows only its file name, and GameRoot itself shows as ".".
            if (path == null || GameRoot == null) return path;
            var root = GameRoot.TrimEnd('\\', '/');
            var shown = path.StartsWith(root, StringComparison.OrdinalIgnoreCase)
                ? path.Substring(root.Length).TrimStart('\\', '/')
                : System.IO.Path.GetFileName(path);
            return shown.Length > 0 ? shown : ".";
        }

        /// <summary>
        /// Scans every finding on each call, and Summary calls it three times.
        /// </summary>
        public int Count(string group)
        {
            return Findings.FindAll(x => x.Group == group).Count;
        }

        /// <summary>A summary line followed by one line per finding.</summary>
        public string Summary()
        {
            var line = new List<string>();
            line.Add("mods doctor: " + Paks + " pak(s), " + Files + " file(s), "
                     + Count("fix") + " to fix, " + Count("info") + " note(s), "
                     + Count("good") + " fine" + (Capped ? ", stopped at " + 5000 + " files" : ""));
            foreach (var f in Findings)
                line.Add(f.Describe());
            // Joined with "; " so the whole report fits on one line.
            return string.Join("; ", line.ToArray());
        }
    }

    /// <summary>One problem the doctor found, and what fixes it.</summary>
    public sealed class DoctorFinding
    {
        public string Kind;
        public readonly List<string> Files = new List<string>();
        public string Folder;
        public readonly List<string> Args = new List<string>();
        public string Action;               // what the fix will do, for the page

        public string Describe()
        {
            return Kind + ": " + string.Join(", ", Files.ToArray());
        }

        public string FixKey;
        /// <summary>
        /// A null tone counts as "fix".
        /// </summary>
        public string Group { get { return Tone == "good" ? "good" : Tone == "info" ? "info" : "fix"; } }

        // "good" and "info" are their own groups; any other tone counts as "fix".
        public string Tone = "caution";
    }
}
