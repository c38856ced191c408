using System.Collections.Generic;
using System.Globalization;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Rights
{
    /// <summary>
    /// Turns rights blocks and likeness hits into the lines shown to the user, with strings looked
    /// up by language.
    /// </summary>
    public static class RightsText
    {
        // The set's own package name cut for a warning's text (the file, not the whole path).
        public static string GameName(string package)
        {
            // An empty or null package is shown as "?".
            if (string.IsNullOrEmpty(package)) return "?";
            int s = package.LastIndexOf('/');
            // "a/b/c" gives "c". A trailing slash, as in "a/b/", keeps the whole string.
            return s < 0 || s + 1 >= package.Length ? package : package.Substring(s + 1);
        }

        /// <summary>The part a hit points at, worded for the warning: the last name of the
        /// game node or of a raw vertex piece ("piece 3"), or the whole model. Never a hash.</summary>
        public static string PartName(LikenessHit h, string lang)
        {
            string name = h.Node;
            // The node is cut to its last name the same way GameName cuts a package.
            if (!string.IsNullOrEmpty(name)) { int k = name.LastIndexOf('/'); name = k >= 0 && k + 1 < name.Length ? name.Substring(k + 1) : name; }
            // Piece is zero-based and shown one-based: Piece 2 reads "piece 3". A negative Piece
            // means no piece.
            if (h.Piece >= 0)
                return string.IsNullOrEmpty(name)
                    ? string.Format(CultureInfo.InvariantCulture, Strings.Get(lang, "rights.part.wholepiece"), h.Piece + 1)
                    : string.Format(CultureInfo.InvariantCulture, Strings.Get(lang, "rights.part.piece"), name, h.Piece + 1);
            return string.IsNullOrEmpty(name)
                ? Strings.Get(lang, "rights.part.whole")
                : string.Format(CultureInfo.InvariantCulture, Strings.Get(lang, "rights.part.node"), name);
        }

        /// <summary>One block's warning line. A vanilla or look-alike hit names the first hit
        /// and counts the others.</summary>
        public static string Reason(RightsBlock b, string lang)
        {
            if (b.Reason == "rights.block.missing")
            {
                var names = new List<string>();
                // Trailing ellipses are cut from each field label so the names read as a plain
                // list.
                foreach (var fk in b.Fields) names.Add(Strings.Get(lang, fk).TrimEnd('…'));
                return string.Format(CultureInfo.InvariantCulture, Strings.Get(lang, b.Reason), string.Join(", ", names.ToArray()));
            }
            if (b.Reason == "rights.block.vanilla" || b.Reason == "rights.block.lookalike")
            {
                // A block with no hits still gets a line: its Detail is taken as the package of a
                // whole-model hit.
                var h = b.Hits.Count > 0 ? b.Hits[0] : new LikenessHit { Package = b.Detail, Kind = "whole" };
                var s = string.Format(CultureInfo.InvariantCulture, Strings.Get(lang, b.Reason),
                                      PartName(h, lang), GameName(h.Package));
                // The first hit is named and the rest only counted: 4 hits give the first plus "3
                // more".
                if (b.Hits.Count > 1) s += " " + string.Format(CultureInfo.InvariantCulture, Strings.Get(lang, "rights.block.more"), b.Hits.Count - 1);
                return s;
            }
            // Other reasons are shown as their string alone, with no arguments.
            return Strings.Get(lang, b.Reason);
        }
    }
}
