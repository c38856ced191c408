/*
 * Gives the locator read-only registry access and a parser for Valve KeyValues text. IRegistryView
 * takes hive names as strings. WindowsRegistryView maps HKLM to LocalMachine and every other hive
 * to CurrentUser through the 64-bit view, and turns any failure into null or an empty list.
 * FakeRegistryView keeps values in one flat case-insensitive dictionary so tests can supply
 * registry contents. LocatorEnv bundles the registry view, the drive list and the ProgramData
 * path, and Vdf parses text into nested case-insensitive dictionaries that Child and Str read
 * back.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Safety;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Game
{
    /// <summary>Hive → registry view, as strings so the UI/JSON never names Microsoft.Win32.
    /// READ-ONLY: no write methods exist.</summary>
    public interface IRegistryView
    {
        string GetString(string hive, string key, string value);
        IList<string> SubKeys(string hive, string key);
    }

    public sealed class WindowsRegistryView : IRegistryView
    {
        private static RegistryKey Base(string hive)
        {
            // Any hive string other than HKLM, null included, opens HKCU; the 64-bit view makes a
            // 32-bit process see the same keys as a 64-bit one.
            return hive == "HKLM" ? RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                                  : RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
        }
        public string GetString(string hive, string key, string value)
        {
            // Yields null for a missing key, a missing value, a non-string value such as a DWORD,
            // or any exception.
            try { using (RegistryKey b = Base(hive)) using (RegistryKey k = b.OpenSubKey(key)) return k == null ? null : k.GetValue(value) as string; }
            catch (Exception) { return null; }
        }
        public IList<string> SubKeys(string hive, string key)
        {
            // A missing key or any error gives an empty array, never null.
            try { using (RegistryKey b = Base(hive)) using (RegistryKey k = b.OpenSubKey(key)) return k == null ? (IList<string>)new string[0] : k.GetSubKeyNames(); }
            catch (Exception) { return new string[0]; }
        }
    }

    public sealed class FakeRegistryView : IRegistryView
    {
        public readonly Dictionary<string, string> Values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public void Set(string hive, string key, string value, string data) { Values[hive + "\\" + key + "\\@" + value] = data; }
        public string GetString(string hive, string key, string value)
        {
            string s; return Values.TryGetValue(hive + "\\" + key + "\\@" + value, out s) ? s : null;
        }
        public IList<string> SubKeys(string hive, string key)
        {
            // Subkeys are inferred from stored value paths. With stored key "HKLM\\A\\B\\@v" and
            // key "A", rest is "B\\@v" and "B" is added once. A value directly under the key has
            // no further backslash and is skipped, so only subkeys holding at least one value
            // appear.
            List<string> r = new List<string>(); string pre = hive + "\\" + key + "\\";
            foreach (string k in Values.Keys)
            {
                if (k.StartsWith(pre, StringComparison.OrdinalIgnoreCase))
                {
                    string rest = k.Substring(pre.Length); int b = rest.IndexOf('\\');
                    if (b > 0) { string n = rest.Substring(0, b); if (!r.Contains(n)) r.Add(n); }
                }
            }
            return r;
        }
    }

    public sealed class LocatorEnv
    {
        public IRegistryView Registry = new WindowsRegistryView();
        public IList<string> Drives;
        public string ProgramData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        public IList<string> FixedDrives()
        {
            // When Drives is set it replaces drive enumeration entirely.
            if (Drives != null) return Drives;
            List<string> r = new List<string>();
            foreach (System.IO.DriveInfo d in System.IO.DriveInfo.GetDrives())
            {
                // Only fixed drives that are ready are kept, as root paths such as C:\; a drive
                // that throws IOException is skipped.
                try { if (d.DriveType == System.IO.DriveType.Fixed && d.IsReady) r.Add(d.RootDirectory.FullName); }
                catch (System.IO.IOException) { }
            }
            return r;
        }
    }

    /// <summary>tiny Valve KeyValues reader: `"key" "value"`, nested `{}`, `//` comments. Enough for
    /// libraryfolders.vdf and appmanifest_*.acf.</summary>
    public static class Vdf
    {
        /// <summary>
        /// For example, "a" { "b" "1" } yields root["a"] as a dictionary with b = "1"; keys match
        /// case-insensitively and a repeated key keeps its last value.
        /// </summary>
        public static Dictionary<string, object> Parse(string text)
        {
            int pos = 0;
            Dictionary<string, object> root = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            ParseInto(text, ref pos, root, 0);
            return root;
        }
        private static void ParseInto(string s, ref int pos, Dictionary<string, object> into, int depth)
        {
            // The nesting limit of 64 stops deeply nested input from exhausting the stack; past
            // it, FormatException is thrown.
            if (depth > 64) throw new FormatException("VDF too deep");
            while (true)
            {
                string key = Token(s, ref pos);
                // End of text or a closing brace ends this level; a stray closing brace at top
                // level silently stops parsing the rest.
                if (key == null || key == "}") return;
                if (key == "{") throw new FormatException("VDF: unexpected {");
                string val = Token(s, ref pos);
                if (val == null) return;
                // A key left without a value, whether at end of text or just before a closing
                // brace, is dropped.
                if (val == "{")
                {
                    Dictionary<string, object> child = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                    ParseInto(s, ref pos, child, depth + 1);
                    into[key] = child;
                }
                else if (val == "}") return;
                else into[key] = val;
            }
        }
        private static string Token(string s, ref int pos)
        {
            while (pos < s.Length)
            {
                char c = s[pos];
                if (char.IsWhiteSpace(c)) { pos++; continue; }
                // A double slash skips to the end of the line; a single slash is ordinary token
                // text.
                if (c == '/' && pos + 1 < s.Length && s[pos + 1] == '/') { while (pos < s.Length && s[pos] != '\n') pos++; continue; }
                break;
            }
            if (pos >= s.Length) return null;
            char q = s[pos];
            if (q == '{' || q == '}') { pos++; return q.ToString(); }
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            if (q == '"')
            {
                pos++;
                while (pos < s.Length && s[pos] != '"')
                {
                    // Only \n and \t are translated. Any other escaped character is kept
                    // literally, so \" gives a quote and \\ gives one backslash.
                    if (s[pos] == '\\' && pos + 1 < s.Length) { char e = s[pos + 1]; sb.Append(e == 'n' ? '\n' : e == 't' ? '\t' : e); pos += 2; }
                    else sb.Append(s[pos++]);
                }
                // Steps over the closing quote. In an unterminated string this moves past the end,
                // so the next Token call returns null.
                pos++;
                return sb.ToString();
            }
            while (pos < s.Length && !char.IsWhiteSpace(s[pos]) && s[pos] != '{' && s[pos] != '}') sb.Append(s[pos++]);
            // Bare tokens stop at whitespace or a brace, so key{ splits into "key" and "{".
            return sb.ToString();
        }
        public static Dictionary<string, object> Child(Dictionary<string, object> d, string key)
        {
            // Null when d is null, the key is absent, or the value is a string rather than a
            // nested block.
            object v; return d != null && d.TryGetValue(key, out v) ? v as Dictionary<string, object> : null;
        }
        public static string Str(Dictionary<string, object> d, string key)
        {
            // Null when d is null, the key is absent, or the value is a nested block rather than a
            // string.
            object v; return d != null && d.TryGetValue(key, out v) ? v as string : null;
        }
    }
}
