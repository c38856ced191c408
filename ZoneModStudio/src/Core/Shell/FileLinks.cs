using System;
using System.Collections.Generic;
using ZoneModStudio.Core.Diag;

namespace ZoneModStudio.Core.Shell
{
    /// <summary>Two file types and one URL scheme, all per-user under HKCU\Software\Classes, so no elevation is needed.</summary>
    public static class FileLinks
    {
        public const string ModExt = ".zmsmod";
        public const string LabelsExt = ".zmslabels";
        public const string ModProgId = "ZoneModStudio.zmsmod";
        public const string LabelsProgId = "ZoneModStudio.zmslabels";
        public const string Scheme = "zms";

        /// <summary>Stamped on everything this program writes. A zms: scheme without it belongs to another program and counts as taken.</summary>
        public const string Marker = "ZoneModStudio";

        /// <summary>Quoted so an odd exe path cannot change its meaning.</summary>
        public static string Command(string exe)
        {
            // The shell replaces %1 with the file path or link. The "--open" form matches what
            // ShellOpen.FromArgs accepts.
            return "\"" + exe + "\" --open \"%1\"";
        }

        /// <summary>on = ours and pointed at this exe. taken = none are ours and something else owns at least one. off = nothing. moved = ours but at a different exe. partial = only some are ours.</summary>
        public static string State(IClassesRegistry reg, string exe)
        {
            int ours = 0, elsewhere = 0, current = 0;
            string[][] extensions = new string[][] { new string[] { ModExt, ModProgId }, new string[] { LabelsExt, LabelsProgId } };
            foreach (string[] ext in extensions)
            {
                string progid = reg.Get(ext[0], null);
                // An extension is ours only when it points at our ProgID and that ProgID carries
                // the marker. Pointing at our ProgID name without the marker counts as elsewhere.
                if (progid == ext[1] && reg.Get(ext[1], Marker) != null)
                {
                    ours++;
                    // Case is ignored, so an exe path that differs only in letter case still
                    // counts as current.
                    if (string.Equals(reg.Get(ext[1] + "\\shell\\open\\command", null), Command(exe), StringComparison.OrdinalIgnoreCase)) current++;
                }
                else if (!string.IsNullOrEmpty(progid)) elsewhere++;
            }
            // A zms key without the marker counts against us, even when it has no command.
            if (reg.Exists(Scheme))
            {
                if (reg.Get(Scheme, Marker) != null)
                {
                    ours++;
                    if (string.Equals(reg.Get(Scheme + "\\shell\\open\\command", null), Command(exe), StringComparison.OrdinalIgnoreCase)) current++;
                }
                else elsewhere++;
            }
            // Worked cases: ours 3 and current 3 gives on; ours 3 and current 1 gives moved; ours
            // 2 and current 2 gives partial.
            if (ours == 0) return elsewhere == 0 ? "off" : "taken";
            if (current == 3) return "on";
            if (current != ours) return "moved";
            return "partial";
        }

        /// <summary>Registers whatever it can and reports the rest. A handler some other program already owns is left alone.</summary>
        public static List<string> Register(IClassesRegistry reg, string exe)
        {
            List<string> taken = new List<string>();
            // ",0" selects the first icon in the exe.
            string icon = "\"" + exe + "\",0";
            string[][] links = new string[][]
            {
                new string[] { ModExt, ModProgId, "Zone Mod Studio mod" },
                new string[] { LabelsExt, LabelsProgId, "Zone Mod Studio labels" }
            };
            foreach (string[] link in links)
            {
                string progid = reg.Get(link[0], null);
                // An extension that is empty or already points at our ProgID is rewritten. Any
                // other value is skipped.
                if (!string.IsNullOrEmpty(progid) && progid != link[1]) { taken.Add(link[0]); continue; }
                // The ProgID and its marker are written before the extension points at it. A run
                // cut short then never leaves an extension aimed at an unmarked ProgID.
                reg.Set(link[1], null, link[2]);
                reg.Set(link[1], Marker, "1");
                reg.Set(link[1] + "\\DefaultIcon", null, icon);
                reg.Set(link[1] + "\\shell\\open\\command", null, Command(exe));
                reg.Set(link[0], null, link[1]);
                // This adds the ProgID to the Open With list under its own value name. The value
                // itself stays empty.
                reg.Set(link[0] + "\\OpenWithProgids", link[1], "");
            }
            // A zms key with our marker is overwritten. One without it is left alone.
            if (reg.Exists(Scheme) && reg.Get(Scheme, Marker) == null) taken.Add(Scheme);
            else
            {
                reg.Set(Scheme, null, "URL:Zone Mod Studio");
                // The empty "URL Protocol" value is what makes Windows treat the key as a URL
                // scheme.
                reg.Set(Scheme, "URL Protocol", "");
                reg.Set(Scheme, Marker, "1");
                reg.Set(Scheme + "\\DefaultIcon", null, icon);
                reg.Set(Scheme + "\\shell\\open\\command", null, Command(exe));
            }
            Log.Info("file links registered in " + reg.Where + (taken.Count > 0 ? "; left alone (another program owns them): " + string.Join(", ", taken.ToArray()) : ""));
            return taken;
        }

        public static void Unregister(IClassesRegistry reg)
        {
            foreach (string[] link in new string[][] { new string[] { ModExt, ModProgId }, new string[] { LabelsExt, LabelsProgId } })
            {
                if (reg.Get(link[1], Marker) != null) reg.DeleteTree(link[1]);
                // The default is cleared only while it still names our ProgID, so another
                // program's association survives.
                if (reg.Get(link[0], null) == link[1]) reg.DeleteValue(link[0], null);
                reg.DeleteValue(link[0] + "\\OpenWithProgids", link[1]);
                // OpenWithProgids goes first so the extension key can be empty in the next step.
                // Keys still holding values or subkeys stay.
                if (reg.Exists(link[0] + "\\OpenWithProgids") && reg.Names(link[0] + "\\OpenWithProgids").Count == 0 && reg.SubKeys(link[0] + "\\OpenWithProgids").Count == 0) reg.DeleteTree(link[0] + "\\OpenWithProgids");
                if (reg.Exists(link[0]) && reg.Names(link[0]).Count == 0 && reg.SubKeys(link[0]).Count == 0) reg.DeleteTree(link[0]);
            }
            if (reg.Get(Scheme, Marker) != null) reg.DeleteTree(Scheme);
            Log.Info("file links removed from " + reg.Where);
        }
    }

    /// <summary>What a shell opening carries: a code from a zms: link, or the path of a mod or labels file. Anything else stays "bad".</summary>
    public sealed class ShellOpen
    {
        public const int MaxArg = 70000;

        public string Kind;
        public string Path;
        public string Code;

        /// <summary>What marks an argument as ours: a zms: link or one of the two file types.</summary>
        public static bool LooksLikeTarget(string arg)
        {
            // An argument starting with "--" is never a target, so a switch that ends in .zmsmod
            // is not taken for a file.
            return arg != null && !arg.StartsWith("--", StringComparison.Ordinal) && (arg.StartsWith(FileLinks.Scheme + ":", StringComparison.OrdinalIgnoreCase) || arg.EndsWith(FileLinks.ModExt, StringComparison.OrdinalIgnoreCase) || arg.EndsWith(FileLinks.LabelsExt, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Whether this command line has one of the two shell shapes at all, including the malformed ones.</summary>
        public static bool IsShellStart(string[] argv)
        {
            if (argv == null || argv.Length == 0) return false;
            // A lone "--open" with nothing after it still counts, so malformed shell starts can be
            // told apart from ordinary command lines.
            return argv[0] == "--open" || LooksLikeTarget(argv[0]);
        }

        /// <summary>The single target of a shell start, or null when the command line is not a well-formed one.</summary>
        public static string FromArgs(string[] argv)
        {
            if (!IsShellStart(argv)) return null;
            if (argv[0] == "--open")
            {
                // Exactly one target must follow "--open". Extra arguments make the whole line
                // malformed.
                return argv.Length == 2 && LooksLikeTarget(argv[1]) ? argv[1] : null;
            }
            return argv.Length == 1 ? argv[0] : null;
        }

        static bool HasSpace(string s)
        {
            foreach (char c in s)
            {
                if (char.IsWhiteSpace(c) || char.IsControl(c)) return true;
            }
            return false;
        }

        public static ShellOpen Parse(string arg)
        {
            ShellOpen o = new ShellOpen { Kind = "bad" };
            if (string.IsNullOrWhiteSpace(arg) || arg.Length > MaxArg) return o;
            string raw = arg.Trim();
            // One pair of surrounding quotes is removed. Any quote left inside makes the argument
            // bad.
            if (raw.Length >= 2 && raw[0] == '"' && raw[raw.Length - 1] == '"') raw = raw.Substring(1, raw.Length - 2);
            if (raw.IndexOf('"') >= 0) return o;

            if (raw.StartsWith(FileLinks.Scheme + ":", StringComparison.OrdinalIgnoreCase))
            {
                // Whitespace is checked here and again after unescaping, since %20 only turns into
                // a space once decoded.
                if (HasSpace(raw)) return o;
                string rest = raw.Substring(FileLinks.Scheme.Length + 1).TrimStart('/');
                if (rest.StartsWith("open/", StringComparison.OrdinalIgnoreCase)) rest = rest.Substring(5);
                else if (rest.StartsWith("open?", StringComparison.OrdinalIgnoreCase)) rest = rest.Substring(5);
                int hash = rest.IndexOf('#');
                if (hash >= 0) rest = rest.Substring(hash + 1);
                if (rest.StartsWith("code=", StringComparison.OrdinalIgnoreCase)) rest = rest.Substring(5);
                string value;
                try { value = Uri.UnescapeDataString(rest).Trim().TrimEnd('/'); }
                catch (Exception) { return o; }
                if (!HasSpace(value) && value.IndexOf('"') < 0 && Share.ModShare.LooksLikeCode(value))
                {
                    o.Kind = "code";
                    o.Code = value;
                }
                return o;
            }

            // Letter case is ignored, so "X.ZMSMOD" counts as a mod. The file is not checked for
            // existence here.
            string ext = System.IO.Path.GetExtension(raw).ToLowerInvariant();
            if (ext == FileLinks.ModExt || ext == FileLinks.LabelsExt)
            {
                if (raw.IndexOfAny(System.IO.Path.GetInvalidPathChars()) < 0)
                {
                    o.Kind = ext == FileLinks.ModExt ? "mod" : "labels";
                    o.Path = raw;
                }
            }
            return o;
        }
    }
}
