using System.Collections.Generic;
using System.IO.Compression;
using ZoneModStudio.Core.Archive;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Records;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Share
{
    public sealed class ShareRule
    {
        public string Id, Title, Why;
    }

    /// <summary>A model that came with a share: its entry, whether it can be taken ("ready"),
    /// whether the comparison with the game confirmed it and which check judged it.</summary>
    public sealed class ReceivedAsset
    {
        public JObject Raw;
        public string Id, State, Check;
        /// <summary>Why it was not taken: "broken" (its files are not whole), "nocheck" (nothing
        /// to compare it with) or "game" (it is, or looks like, the game's own).</summary>
        public string Why;
        public bool Confirmed;
    }

    /// <summary>An own record that came with a share: "ready" to be taken, or "refused" with the
    /// reason and, for a code this PC already has, who holds it.</summary>
    public sealed class ReceivedRecord
    {
        public JObject Raw;
        public string State, Why;
        public SidHolder ClashWith;

        public string Name(string lang)
        {
            return Raw.Str("kind") == "stash" ? new StashRecord(Raw).Title(lang) : new OwnRecord(Raw).Display(lang);
        }
    }

    public sealed class SharePlan
    {
        public readonly List<ReceivedAsset> Assets = new List<ReceivedAsset>();
        public readonly List<ReceivedChange> Changes = new List<ReceivedChange>();
        public readonly List<ReceivedRecord> Records = new List<ReceivedRecord>();
        public readonly List<ShareRule> Rules = new List<ShareRule>();
        public readonly List<string> Notes = new List<string>();

        public JObject Share;
        public string Banner;
        public string AuthorVersion, MyVersion;
        public int DlcMissing;
        /// <summary>A readable name to offer when saving, from whichever side knows one.</summary>
        public string SuggestedName;

        /// <summary>
        /// When there is no mod object, an empty one is returned so readers get nulls instead of an
        /// exception; Share itself must not be null.
        /// </summary>
        public JObject Mod { get { return Share.Obj("mod") ?? new JObject(); } }

        public string Title(string lang)
        {
            JObject t = Mod.Obj("title");
            string s = t == null ? null : t.Str(lang);
            // Falls back to the other language's title, and then to suggestedName.
            if (string.IsNullOrEmpty(s) && t != null) s = t.Str(lang == "uk" ? "en" : "uk");
            if (!string.IsNullOrEmpty(s)) return s;
            return Mod.Str("suggestedName");
        }

        public string Author { get { return Mod.Str("author") ?? ""; } }

        /// <summary>
        /// Ready changes that came from disabled entries are left out here and counted in Off
        /// instead.
        /// </summary>
        public int Ready { get { return Changes.FindAll(delegate (ReceivedChange c) { return c.Ready && !c.FromDisabled; }).Count; } }
        public int Off
        {
            get
            {
                // Structural changes count only under Refused and as-in-game changes only under
                // AsInGame, so no change is counted under two of them.
                return Changes.FindAll(delegate (ReceivedChange c) { return !c.Ready && c.State != "as-in-game" && !c.Structural; }).Count
                     + Changes.FindAll(delegate (ReceivedChange c) { return c.Ready && c.FromDisabled; }).Count;
            }
        }
        public int Refused { get { return Changes.FindAll(delegate (ReceivedChange c) { return c.Structural; }).Count; } }
        public int AsInGame { get { return Changes.FindAll(delegate (ReceivedChange c) { return c.State == "as-in-game"; }).Count; } }
    }
}
