using System;
using System.Windows;

namespace ZoneModStudio.App.Ui
{
    /// <summary>The Windows clipboard, which another program may be holding: a failure is an answer, not an exception.</summary>
    public static class Clip
    {
        /// <summary>Set by the self-check runs: the clipboard is then Fake, and the user's is never touched.</summary>
        public static bool UseFake;
        public static string Fake;

        /// <summary>True when the text is on the clipboard.</summary>
        public static bool Set(string text)
        {
            if (UseFake) { Fake = text ?? ""; return true; }
            try { Clipboard.SetText(text ?? ""); return true; }
            catch (Exception) { return false; }
        }

        /// <summary>The clipboard's text, or null when it holds none or cannot be read.</summary>
        public static string Get()
        {
            if (UseFake) return Fake;
            try { return Clipboard.ContainsText() ? Clipboard.GetText() : null; }
            catch (Exception) { return null; }
        }
    }
}
