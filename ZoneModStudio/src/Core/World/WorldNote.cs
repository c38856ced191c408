using System;
using System.Collections.Generic;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.World
{
    /// <summary>
    /// A note the world tools show beside a placement: a text key, a tone and the arguments of the text.
    /// The text is looked up in the given language each time it is shown.
    ///
    /// Tone is neutral ("good" "caution" "bad" "info"): the app maps it to its own colours.
    /// </summary>
    public sealed class WorldNote
    {
        public string Key;
        public string Tone;
        public readonly List<string> Args = new List<string>();

        /// <summary>
        /// The arguments are kept in order and fill {0}, {1}... of the text.
        /// </summary>
        public static WorldNote Of(string key, string tone, params string[] args)
        {
            WorldNote n = new WorldNote { Key = key, Tone = tone };
            n.Args.AddRange(args);
            return n;
        }

        public string Text(string lang)
        {
            string f = Strings.Get(lang, Key);
            // With no arguments the text is returned unformatted, so literal braces survive. With
            // Args ["12"], "{0} m" gives "12 m"; "{1} m" throws and falls back to the raw text.
            try { return Args.Count == 0 ? f : string.Format(f, Args.ToArray()); }
            // a translation with one placeholder too many must not erase the note
            catch (FormatException) { return f; }
        }
    }
}
