using System;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Model;

namespace ZoneModStudio.Core.Present
{
    // What kind of thing an object record is, relative to its root record.
    public sealed class RoleInfo
    {
        public string Key;      // character / guards / npccopy / edition / preinstalled / tutorial / regular / other
        public string Fragment; // for character: the identifying fragment of the key
        public override string ToString() { return Fragment != null ? Key + ":" + Fragment : Key; }
    }

    public static class Roles
    {
        /// <summary>
        /// Checks run in order and the first match wins: a Guard key in an edition layer is
        /// "guards", an NPC_ key with an edition prefix is "edition". A null record is "regular";
        /// the root itself is "edition" or "regular" by layer.
        /// </summary>
        public static RoleInfo Of(Record r, Record root)
        {
            if (r == null) return new RoleInfo { Key = "regular" };
            var key = r.Key ?? "";
            if (root == null || ReferenceEquals(root, r))
                return new RoleInfo { Key = Packs.IsEdition(r.Layer) ? "edition" : "regular" };
            // Case-sensitive, unlike the other key tests.
            if (key.StartsWith("Guard", StringComparison.Ordinal)) return new RoleInfo { Key = "guards" };
            if (Packs.IsEdition(r.Layer)) return new RoleInfo { Key = "edition" };
            string[] edPrefixes = { "Deluxe_", "Ultimate_", "PreOrder_", "Preorder_" };
            foreach (var p in edPrefixes)
                if (key.StartsWith(p, StringComparison.OrdinalIgnoreCase)) return new RoleInfo { Key = "edition" };
            if (key.StartsWith("NPC_", StringComparison.OrdinalIgnoreCase)) return new RoleInfo { Key = "npccopy" };
            if (key.IndexOf("preinstalled", StringComparison.OrdinalIgnoreCase) >= 0) return new RoleInfo { Key = "preinstalled" };
            if (key.IndexOf("Tutorial", StringComparison.OrdinalIgnoreCase) >= 0) return new RoleInfo { Key = "tutorial" };
            // Key addressing a character: shares the root's prefix (case-insensitively).
            string frag = Fragment(key, root.Key);
            if (frag != null) return new RoleInfo { Key = "character", Fragment = frag };
            return new RoleInfo { Key = "other" };
        }

        // The key's content between the parts it shares with the root key, without weapon suffixes.
        public static string Fragment(string key, string rootKey)
        {
            // Key Stalker_Guide_Camp against root Stalker_Camp shares the head Stalker and the
            // tail Camp, leaving "Guide". A null or empty key gives null.
            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(rootKey)) return null;
            var kp = key.Split('_');
            var rp = rootKey.Split('_');
            int prefix = 0;
            while (prefix < kp.Length && prefix < rp.Length
                && string.Equals(kp[prefix], rp[prefix], StringComparison.OrdinalIgnoreCase)) prefix++;
            int suffix = 0;
            // The bounds keep the shared tail from overlapping the shared head in either key.
            while (suffix < kp.Length - prefix && suffix < rp.Length - prefix
                && string.Equals(kp[kp.Length - 1 - suffix], rp[rp.Length - 1 - suffix], StringComparison.OrdinalIgnoreCase)) suffix++;
            // Matching ends are not enough: with no shared first part there is no fragment.
            if (prefix == 0) return null;
            // The root's own middle may hold weapon suffixes only.
            var kept = new System.Collections.Generic.List<string>();
            for (int m = prefix; m < rp.Length - suffix; m++) kept.Add(rp[m]);
            foreach (var k in kept) if (!ItemClasses.IsWeaponSuffix(k)) return null;
            var frags = new System.Collections.Generic.List<string>();
            for (int i = prefix; i < kp.Length - suffix; i++)
                if (!ItemClasses.IsWeaponSuffix(kp[i]) && kp[i].Length > 0) frags.Add(kp[i]);
            // One to three parts, letters only in any script; a digit or symbol anywhere gives
            // null.
            if (frags.Count == 0 || frags.Count > 3) return null;
            foreach (var f in frags)
                for (int c = 0; c < f.Length; c++)
                    if (!char.IsLetter(f[c])) return null;
            return string.Join("_", frags.ToArray());
        }

        // The in-game name of a fragment: a known alias first, then the first named NPC record
        // whose key holds the fragment, then the fragment itself.
        public static string CharacterName(GameIndex gi, string fragment, string lang)
        {
            // The first visible npc record in index order whose key holds the fragment, ignoring
            // case, and that has a name in either language supplies the name.
            var fixedName = Aliases.Character(fragment, lang);
            if (fixedName != null) return fixedName;
            if (gi != null)
                foreach (var r in gi.Records)
                    if (r.Kind == "npc" && !r.Hidden && r.Key.IndexOf(fragment, StringComparison.OrdinalIgnoreCase) >= 0
                        && (r.NameUk != null || r.NameEn != null)) return r.Display(lang);
            // Underscores of a multi-part fragment become spaces.
            return fragment.Replace('_', ' ');
        }
    }
}
