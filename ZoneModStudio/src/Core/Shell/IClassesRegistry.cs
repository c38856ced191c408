/*
 * Gives the shell-link code one narrow view of the Classes hive, with key paths relative and
 * separated by backslashes. Two stores sit behind it. One is the real per-user registry. The other
 * is a fake: a case-insensitive sorted dictionary of key paths, optionally saved to a JSON file
 * after every change. The fake copies the real store's shape: Set creates every parent key,
 * DeleteTree removes a key with all its descendants, and a missing key reads as null or an empty
 * list.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Shell
{
    /// <summary>The part of HKCR the program is allowed to touch. Everything goes through this, so a fake can stand in for the real per-user store.</summary>
    public interface IClassesRegistry
    {
        /// <summary>
        /// A label naming the store, used only in log lines.
        /// </summary>
        string Where { get; }
        /// <summary>
        /// A null name means the key's default value; the result is null when the key or value is
        /// missing.
        /// </summary>
        string Get(string key, string name);
        void Set(string key, string name, string value);
        bool Exists(string key);
        List<string> Names(string key);
        List<string> SubKeys(string key);
        void DeleteValue(string key, string name);
        void DeleteTree(string key);
    }

    /// <summary>Real, per-user: HKCU\Software\Classes.</summary>
    public sealed class UserClassesRegistry : IClassesRegistry
    {
        const string Root = @"Software\Classes\";

        public string Where { get { return @"HKCU\Software\Classes"; } }

        public string Get(string key, string name)
        {
            // Opened read-only; a value that is not a string comes back as null through the "as
            // string" cast.
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Root + key)) return k == null ? null : k.GetValue(name ?? "") as string;
        }

        public void Set(string key, string name, string value)
        {
            // CreateSubKey also creates missing parents, so Set works on a fresh path; a null
            // value is written as an empty string.
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Root + key)) k.SetValue(name ?? "", value ?? "", RegistryValueKind.String);
        }

        public bool Exists(string key)
        {
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Root + key)) return k != null;
        }

        public List<string> Names(string key)
        {
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Root + key)) return k == null ? new List<string>() : new List<string>(k.GetValueNames());
        }

        public List<string> SubKeys(string key)
        {
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Root + key)) return k == null ? new List<string>() : new List<string>(k.GetSubKeyNames());
        }

        public void DeleteValue(string key, string name)
        {
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Root + key, true))
            {
                // The name is checked first, so a value that is not there leaves the key
                // untouched.
                if (k != null && Array.IndexOf(k.GetValueNames(), name ?? "") >= 0) k.DeleteValue(name ?? "", false);
            }
        }

        public void DeleteTree(string key)
        {
            // The false argument makes a missing key a no-op instead of an error.
            Registry.CurrentUser.DeleteSubKeyTree(Root + key, false);
        }
    }

    /// <summary>A JSON file (or memory) standing in for HKCR, so the install and uninstall logic can run without touching the registry.</summary>
    public sealed class FakeClassesRegistry : IClassesRegistry
    {
        readonly string file;
        /// <summary>
        /// Maps a full key path such as "zms\shell\open\command" to its name/value pairs, where the
        /// empty name is the default value; both levels ignore case like the registry.
        /// </summary>
        readonly SortedDictionary<string, SortedDictionary<string, string>> keys = new SortedDictionary<string, SortedDictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        public FakeClassesRegistry(string file)
        {
            this.file = file;
            if (file != null && System.IO.File.Exists(file))
            {
                // Reads the "keys" object that Save writes; a file without it loads as an empty
                // store.
                JObject doc = Json.ReadFile(file).Obj("keys");
                foreach (string k in doc == null ? new List<string>() : new List<string>(doc.Keys))
                {
                    SortedDictionary<string, string> vals = new SortedDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    JObject o = doc.Obj(k);
                    foreach (string n in o.Keys) vals[n] = o.Str(n);
                    keys[k] = vals;
                }
            }
        }

        public string Where { get { return "fake:" + (file ?? "memory"); } }
        /// <summary>
        /// Counts every key, including the empty parents that Set creates.
        /// </summary>
        public int Count { get { return keys.Count; } }

        void Save()
        {
            // An in-memory fake, with no file, never persists.
            if (file == null) return;
            JObject doc = new JObject();
            doc["format"] = "zms-fake-registry";
            JObject k = new JObject();
            foreach (KeyValuePair<string, SortedDictionary<string, string>> kv in keys)
            {
                JObject o = new JObject();
                foreach (KeyValuePair<string, string> p in kv.Value) o[p.Key] = p.Value;
                k[kv.Key] = o;
            }
            doc["keys"] = k;
            // Creates the folder first, so a file in a folder that does not exist yet can still be
            // written.
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(file)));
            System.IO.File.WriteAllBytes(file, Json.WriteBytes(doc));
        }

        public string Get(string key, string name)
        {
            SortedDictionary<string, string> vals;
            string v;
            return keys.TryGetValue(key, out vals) && vals.TryGetValue(name ?? "", out v) ? v : null;
        }

        public void Set(string key, string name, string value)
        {
            string built = "";
            // Adds each ancestor as an empty key: Set("a\b\c", …) creates "a", "a\b" and "a\b\c",
            // so Exists and SubKeys see the parents.
            foreach (string part in key.Split('\\'))
            {
                built = built.Length == 0 ? part : built + "\\" + part;
                if (!keys.ContainsKey(built)) keys[built] = new SortedDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }
            keys[key][name ?? ""] = value ?? "";
            Save();
        }

        public bool Exists(string key) { return keys.ContainsKey(key); }

        public List<string> Names(string key)
        {
            SortedDictionary<string, string> vals;
            return keys.TryGetValue(key, out vals) ? new List<string>(vals.Keys) : new List<string>();
        }

        public List<string> SubKeys(string key)
        {
            List<string> subs = new List<string>();
            foreach (string k in keys.Keys)
            {
                // Keeps only direct children: for key "zms", "zms\shell" yields "shell", but
                // "zms\shell\open" is skipped because another backslash follows.
                if (k.StartsWith(key + "\\", StringComparison.OrdinalIgnoreCase) && k.IndexOf('\\', key.Length + 1) < 0) subs.Add(k.Substring(key.Length + 1));
            }
            return subs;
        }

        public void DeleteValue(string key, string name)
        {
            SortedDictionary<string, string> vals;
            // Saves only when a value was actually removed.
            if (keys.TryGetValue(key, out vals) && vals.Remove(name ?? "")) Save();
        }

        public void DeleteTree(string key)
        {
            List<string> gone = new List<string>();
            foreach (string k in keys.Keys)
            {
                // Matching on key plus a backslash means deleting "zms" removes "zms\shell" but
                // not "zmsx".
                if (string.Equals(k, key, StringComparison.OrdinalIgnoreCase) || k.StartsWith(key + "\\", StringComparison.OrdinalIgnoreCase)) gone.Add(k);
            }
            foreach (string k in gone) keys.Remove(k);
            // Saves even when no key matched.
            Save();
        }

        /// <summary>
        /// Flattens the store into sorted "key|name=value" lines, e.g. "zms|=URL:Zone Mod Studio"
        /// for a default value.
        /// </summary>
        public List<string> Dump()
        {
            List<string> all = new List<string>();
            foreach (KeyValuePair<string, SortedDictionary<string, string>> kv in keys)
            {
                foreach (KeyValuePair<string, string> p in kv.Value) all.Add(kv.Key + "|" + p.Key + "=" + p.Value);
            }
            return all;
        }
    }
}
