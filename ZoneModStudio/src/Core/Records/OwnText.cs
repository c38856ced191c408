using System;
using System.Text;
using System.Text.RegularExpressions;
using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Records
{
    /// <summary>The texts of own records: the name and description rules and the keys the game reads them under.</summary>
    public static class OwnText
    {
        public const int NameMax = 48;
        public const int DescMax = 600;

        /// <summary>The cultures the texts pak carries a table for.</summary>
        public static readonly string[] Cultures = { "en", "uk" };

        /// <summary>An own text key: the item tables' prefix, a Studio sid, and name or description.</summary>
        public static readonly Regex KeyRx = new Regex(@"^sid_(items|questItemprototypes)_Z[0-9A-Za-z]{6}_[A-Za-z0-9_]+_(name|description)$", RegexOptions.CultureInvariant);

        /// <summary>Why the text cannot be a name (or a description); null when it can. A description may be empty.</summary>
        public static string Problem(string text, bool name)
        {
            if (string.IsNullOrWhiteSpace(text)) return name ? "own.text.empty" : null;
            if (text.Length > (name ? NameMax : DescMax)) return "own.text.long";
            foreach (char c in text)
                if (char.IsControl(c) && (name || c != '\n') || c == '{' || c == '}' || char.IsSurrogate(c)) return "own.text.bad";
            return null;
        }

        /// <summary>Letters of the Russian alphabet that Ukrainian does not use.</summary>
        public static bool HasNonUkrainianLetters(string text)
        {
            return text != null && text.IndexOfAny("ЁёЪъЫыЭэ".ToCharArray()) >= 0;
        }

        /// <summary>The text a culture's table shows: Ukrainian for uk, English for every other.</summary>
        public static string TextFor(string culture, string uk, string en)
        {
            return culture == "uk" ? uk : en;
        }

        /// <summary>A donor flagged as a quest item keeps its texts in the quest item table, and so does its copy.</summary>
        public static bool EffectiveQuestPrototype(CfgNode donor, OwnRecord rec)
        {
            string q = donor == null ? null : donor.Leaf(Present.QuestItem.Flag);
            return q != null && string.Equals(q.Trim(), "true", StringComparison.OrdinalIgnoreCase);
        }

        public static string Prefix(bool quest) { return quest ? "sid_questItemprototypes" : "sid_items"; }
        public static string NameKey(string prefix, string sid) { return prefix + "_" + sid + "_name"; }
        public static string DescKey(string prefix, string sid) { return prefix + "_" + sid + "_description"; }
    }

    /// <summary>The Studio's own sids: "Z", six hex digits of the project id, "_" and a readable tail.</summary>
    public static class OwnSid
    {
        /// <summary>Any name the Studio makes for a record or an element.</summary>
        public static readonly Regex AnyRx = new Regex(@"^Z[0-9A-Za-z]{6}_[A-Za-z0-9_]+$", RegexOptions.CultureInvariant);
        static readonly Regex ItemRx = new Regex(@"^Z[0-9A-Za-z]{6}_[A-Za-z0-9]+$", RegexOptions.CultureInvariant);

        /// <summary>The first six hex digits of the project id, zero-padded.</summary>
        public static string Hex6(string projectId)
        {
            var b = new StringBuilder();
            foreach (char c in projectId ?? "")
                if (Uri.IsHexDigit(c) && b.Length < 6) b.Append(char.ToLowerInvariant(c));
            return b.ToString().PadRight(6, '0');
        }

        /// <summary>A latin tail from the English name, else from the Ukrainian one: words run together, capitalised.</summary>
        public static string Slug(string en, string uk)
        {
            string s = Words(en);
            if (s.Length == 0) s = Words(Translit.ToLatin(uk ?? ""));
            if (s.Length > 24) s = s.Substring(0, 24);
            return s.Length == 0 ? "Item" : s;
        }

        static string Words(string text)
        {
            var b = new StringBuilder();
            bool start = true;
            foreach (char c in text ?? "")
            {
                bool ok = c < 128 && char.IsLetterOrDigit(c);
                if (!ok) { start = true; continue; }
                b.Append(start ? char.ToUpperInvariant(c) : c);
                start = false;
            }
            return b.ToString();
        }

        /// <summary>A new item sid no one holds yet; a number follows the tail while it is taken.</summary>
        public static string MakeItem(string projectId, string en, string uk, Func<string, bool> taken)
        {
            string stem = "Z" + Hex6(projectId) + "_" + Slug(en, uk);
            string sid = stem;
            for (int n = 2; taken != null && taken(sid); n++) sid = stem + n.ToString(System.Globalization.CultureInfo.InvariantCulture);
            return sid;
        }

        public static bool IsValidItem(string sid) { return sid != null && ItemRx.IsMatch(sid); }

        /// <summary>The sid of an item's own copy of its effect in slot n (counted from 0; named from 1).</summary>
        public static string EffectFork(string itemSid, int slot)
        {
            return itemSid + "_E" + (slot + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        public static string ExplosionFork(string itemSid) { return itemSid + "_Expl"; }
    }
}
