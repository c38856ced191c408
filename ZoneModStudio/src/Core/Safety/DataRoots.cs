using System;
using System.IO;

namespace ZoneModStudio.Core.Safety
{
    /// <summary>
    /// Where Studio keeps its own files. Mode "user": the data under
    /// %LOCALAPPDATA%\ZoneModStudio and the workspace (projects, builds) in Documents\Zone Mod
    /// Studio. Mode "portable": everything under the folder given with --data-root.
    /// </summary>
    public sealed class DataRoots
    {
        public string DataRoot { get; private set; }
        public string Mode { get; private set; }
        /// <summary>The folder projects and builds go to; the settings may move it.</summary>
        public string Workspace { get; set; }

        public string CacheDir { get { return Path.Combine(DataRoot, "cache"); } }
        public string SettingsFile { get { return Path.Combine(DataRoot, "settings.json"); } }
        public string ProjectsDir { get { return Path.Combine(Workspace, "projects"); } }
        public string BuildsDir { get { return Path.Combine(Workspace, "builds"); } }

        /// <summary>The roots for a --data-root value, or the per-user ones for null. Creates nothing.</summary>
        public static DataRoots Resolve(string dataRoot)
        {
            if (!string.IsNullOrEmpty(dataRoot))
            {
                string d = PathRules.Full(dataRoot);
                return new DataRoots { DataRoot = d, Mode = "portable", Workspace = d };
            }
            return new DataRoots
            {
                DataRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZoneModStudio"),
                Mode = "user",
                Workspace = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Zone Mod Studio"),
            };
        }
    }
}
