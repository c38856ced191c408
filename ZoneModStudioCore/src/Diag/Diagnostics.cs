/*
 * Failures carry a catalogue code whose message text is looked up per language, and log lines pass
 * through the redactor before they are kept. ZmsException builds its base message in English and
 * fills Title, Why and Describe from the same code when asked. Log keeps its in-memory list and
 * file name under one lock, so Write and Snapshot may run from any thread. Open must run before
 * lines reach disk; lines written earlier stay only in memory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Diag
{
    // A checked failure is a typed contract with a catalogue code, so callers can catch it
    // by type and keep a stable code in every language.
    public sealed class ZmsException : Exception
    {
        // Detail carries the name of a file, never a value.
        public readonly string Code;
        public readonly string Detail;
        // Values for the code's message text, set by the thrower.
        public string[] Args;
        public ZmsException(string code) : this(code, null) { }
        public ZmsException(string code, string detail, Exception inner = null)
            : base(code + " " + Strings.Get("en", "err." + code + ".title") + (string.IsNullOrEmpty(detail) ? "" : ": " + detail), inner)
        {
            Code = code;
            // Detail is never null, so Describe can test its Length directly.
            Detail = detail ?? "";
        }

        public string Title(string lang) { return Strings.Get(lang, "err." + Code + ".title"); }
        public string Why(string lang) { return Strings.Get(lang, "err." + Code + ".why"); }
        /// <summary>
        /// Describe gives "ZMS-E35 " plus the title, ". ", the why text and " [a.cfg]"; the bracket
        /// is dropped when Detail is empty.
        /// </summary>
        public string Describe(string lang) { return "ZMS-" + Code + " " + Title(lang) + ". " + Why(lang) + (Detail.Length > 0 ? " [" + Detail + "]" : ""); }
    }

    public static class Redactor
    {
        // The user name in paths is replaced by %USERNAME%.
        public static string Clean(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            string user = Environment.UserName;
            // Names of one character are not replaced, so a single-letter folder stays as written.
            if (!string.IsNullOrEmpty(user) && user.Length > 1)
            {
                // Matching needs a separator on both sides, so the name inside a longer segment,
                // or at the very end of a path, is left as is.
                text = ReplaceIgnoreCase(text, "\\" + user + "\\", "\\%USERNAME%\\");
                text = ReplaceIgnoreCase(text, "/" + user + "/", "/%USERNAME%/");
            }
            return text;
        }

        private static string ReplaceIgnoreCase(string text, string what, string with)
        {
            StringBuilder sb = new StringBuilder();
            int at = 0;
            while (true)
            {
                // Each search resumes after the last replacement, so inserted text is never
                // scanned again. Matching is ordinal and ignores case.
                int i = text.IndexOf(what, at, StringComparison.OrdinalIgnoreCase);
                if (i < 0) { sb.Append(text, at, text.Length - at); return sb.ToString(); }
                sb.Append(text, at, i - at).Append(with);
                at = i + what.Length;
            }
        }
    }

    // Redacted lines, the last 500 kept in memory and appended to a daily file.
    public static class Log
    {
        private static readonly object Gate = new object();
        public static readonly List<string> Recent = new List<string>();
        private static string file;

        public static void Open(string dataRoot)
        {
            string logs = Path.Combine(dataRoot, "logs");
            Directory.CreateDirectory(logs);
            // The file is named once, by the UTC date when Open runs; every later line goes to
            // that file.
            lock (Gate) file = Path.Combine(logs, "zms-" + DateTime.UtcNow.ToString("yyyyMMdd") + ".log");
        }

        public static List<string> Snapshot()
        { lock (Gate) return new List<string>(Recent); }

        public static void Info(string text) { Write("INFO", text); }
        public static void Warn(string text) { Write("WARN", text); }
        public static void Error(string text) { Write("ERROR", text); }

        private static void Write(string level, string text)
        {
            string line = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ") + " " + level + " " + Redactor.Clean(text);
            lock (Gate)
            {
                Recent.Add(line);
                // Only the newest 500 lines are kept: the oldest is dropped at the front.
                if (Recent.Count > 500) Recent.RemoveAt(0);
                // Until Open sets the file, lines stay only in memory. Write errors are swallowed,
                // so logging never throws to the caller.
                if (file != null) try { File.AppendAllText(file, line + "\n", new UTF8Encoding(false)); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }
    }
}
