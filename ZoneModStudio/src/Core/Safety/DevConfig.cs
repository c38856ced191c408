using System;
using System.IO;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Safety
{
    /// <summary>
    /// The development file <c>zms-dev.json</c> beside the program: a JSON object of string
    /// values (installGameRoot, gameLogDir, statsEndpoint, jail). Shipped installs have none, and
    /// then <see cref="Present"/> is false and every key reads null.
    /// </summary>
    public static class DevConfig
    {
        public const string FileName = "zms-dev.json";

        private static JObject data;
        private static bool read;

        /// <summary>The folder the program runs from.</summary>
        public static string ExeDir() { return AppDomain.CurrentDomain.BaseDirectory; }

        public static bool Present { get { return Load() != null; } }

        /// <summary>The key's text, or null when the file or the key is absent or empty.</summary>
        public static string Get(string key)
        {
            JObject o = Load();
            string v = o == null ? null : o.Str(key);
            return string.IsNullOrEmpty(v) ? null : v;
        }

        // Read once per run. A file that cannot be parsed counts as present with no keys.
        private static JObject Load()
        {
            if (read) return data;
            string f = Path.Combine(ExeDir(), FileName);
            if (File.Exists(f))
                try { data = Json.ReadFile(f); } catch (Exception) { data = new JObject(); }
            read = true;
            return data;
        }
    }
}
