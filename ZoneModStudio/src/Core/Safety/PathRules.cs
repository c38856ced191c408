using System;
using System.IO;
using ZoneModStudio.Core.Diag;

namespace ZoneModStudio.Core.Safety
{
    /// <summary>
    /// Path comparisons for the write checks: full paths without a trailing separator, compared
    /// without regard to case, as Windows does.
    /// </summary>
    public static class PathRules
    {
        /// <summary>The full path without a trailing separator; "" for null or "".</summary>
        public static string Full(string p)
        {
            if (string.IsNullOrEmpty(p)) return "";
            string f = Path.GetFullPath(p);
            string root = Path.GetPathRoot(f);
            while (f.Length > root.Length && IsSep(f[f.Length - 1])) f = f.Substring(0, f.Length - 1);
            return f;
        }

        /// <summary>True when path lies strictly inside root.</summary>
        public static bool Within(string root, string path)
        {
            string r = Full(root), p = Full(path);
            if (r.Length == 0 || p.Length <= r.Length) return false;
            if (!p.StartsWith(r, StringComparison.OrdinalIgnoreCase)) return false;
            // "C:\" already ends in a separator; "C:\Games" needs one after it.
            return IsSep(r[r.Length - 1]) || IsSep(p[r.Length]);
        }

        /// <summary>True when path is root itself or lies inside it.</summary>
        public static bool SameOrWithin(string root, string path)
        {
            string r = Full(root);
            return r.Length > 0 && (string.Equals(r, Full(path), StringComparison.OrdinalIgnoreCase) || Within(root, path));
        }

        /// <summary>
        /// An archive member name in its canonical form: '/' separators, no empty or "." parts.
        /// A name that is empty, rooted, names a drive or climbs with ".." throws E21.
        /// </summary>
        public static string SanitizeEntryName(string name)
        {
            if (string.IsNullOrEmpty(name) || name.IndexOf(':') >= 0 || name.IndexOf('\0') >= 0)
                throw new ZmsException("E21", "unsafe entry name: " + name);
            string n = name.Replace('\\', '/');
            if (n.StartsWith("/", StringComparison.Ordinal)) throw new ZmsException("E21", "unsafe entry name: " + name);
            var parts = new System.Collections.Generic.List<string>();
            foreach (string s in n.Split('/'))
            {
                if (s == "..") throw new ZmsException("E21", "unsafe entry name: " + name);
                if (s.Length > 0 && s != ".") parts.Add(s);
            }
            if (parts.Count == 0) throw new ZmsException("E21", "unsafe entry name: " + name);
            return string.Join("/", parts);
        }

        /// <summary>root joined with a relative member name; the result always lies inside root.</summary>
        public static string SafeJoin(string root, string relative)
        {
            string p = Full(Path.Combine(Full(root), SanitizeEntryName(relative).Replace('/', Path.DirectorySeparatorChar)));
            if (!Within(root, p)) throw new ZmsException("E21", "unsafe entry name: " + relative);
            return p;
        }

        private static bool IsSep(char c) { return c == Path.DirectorySeparatorChar || c == Path.AltDirectorySeparatorChar; }
    }
}
