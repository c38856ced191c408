using System;
using System.Collections.Generic;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Present
{
    public sealed class RoleInfo
    {
        public string Key;          // regular | edition | guards | npccopy | preinstalled | tutorial | character | other
        public string Fragment;     // the character in the record's own key, when there is one
        public override string ToString() { return Fragment != null ? Key + ":" + Fragment : Key; }
    }

    // One word for what kind of NPC this is inside ITS OWN set, measured against the parent NPC
    // the set is built from.
    public static class Roles
    {
        public static RoleInfo Of(Record r, Record root)
        {
            if (r == null) return new RoleInfo { Key = "regular" };
            string key = r.Key ?? "";

            // the bare base NPC, whether it heads its own file or sits among its editions
            if (root == null || object.ReferenceEquals(root, r))
                return Packs.IsEdition(r.Layer) ? new RoleInfo { Key = "edition" }
                                                : new RoleInfo { Key = "regular" };

            // Checked before the edition tests, so a "Guard" key in an edition pack still reads as
            // guards.
            if (key.StartsWith("Guard", StringComparison.Ordinal)) return new RoleInfo { Key = "guards" };

            // a record from an edition pack is an edition
            if (Packs.IsEdition(r.Layer)) return new RoleInfo { Key = "edition" };

            // so is one whose key carries an edition prefix
            foreach (var p in EditionPrefixes)
                if (key.StartsWith(p, StringComparison.OrdinalIgnoreCase)) return new RoleInfo { Key = "edition" };

            if (key.StartsWith("NPC_", StringComparison.OrdinalIgnoreCase)) return new RoleInfo { Key = "npccopy" };

            if (key.IndexOf("preinstalled", StringComparison.OrdinalIgnoreCase) >= 0)
                return new RoleInfo { Key = "preinstalled" };
            if (key.IndexOf("Tutorial", StringComparison.OrdinalIgnoreCase) >= 0)
                return new RoleInfo { Key = "tutorial" };

            // A character is the last guess, after every prefix and keyword test.
            var person = Fragment(key, root.Key);
            return person != null
                ? new RoleInfo { Key = "character", Fragment = person }
                : new RoleInfo { Key = "other" };
        }

        // The character token between the part a key shares with its root at the front and the
        // part it shares at the back, when the root's own middle holds only weapon suffixes.
        public static string Fragment(string key, string rootKey)
        {
            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(rootKey)) return null;
            var k = key.Split('_');
            var r = rootKey.Split('_');

            int pre = 0;
            while (pre < k.Length && pre < r.Length
                   && string.Equals(k[pre], r[pre], StringComparison.OrdinalIgnoreCase)) pre++;
            int suf = 0;
            // The suffix count stops where the prefix ends, so the two never overlap.
            while (suf < k.Length - pre && suf < r.Length - pre
                   && string.Equals(k[k.Length - 1 - suf], r[r.Length - 1 - suf],
                                    StringComparison.OrdinalIgnoreCase)) suf++;
            // Without a shared start there is nothing to anchor a fragment.
            if (pre == 0) return null;

            var rootTail = new List<string>();
            for (int i = pre; i < r.Length - suf; i++) rootTail.Add(r[i]);
            // Any root middle that is not a weapon suffix means the key does not vary by
            // character, so there is no fragment.
            foreach (var t in rootTail) if (!ItemClasses.IsWeaponSuffix(t)) return null;

            var tail = new List<string>();
            for (int i = pre; i < k.Length - suf; i++)
                if (!ItemClasses.IsWeaponSuffix(k[i]) && k[i].Length > 0) tail.Add(k[i]);
            // One to three letter-only tokens after weapon suffixes are removed; anything else
            // gives null.
            if (tail.Count == 0 || tail.Count > 3) return null;
            foreach (var t in tail)
                for (int i = 0; i < t.Length; i++) if (!char.IsLetter(t[i])) return null;
            return string.Join("_", tail.ToArray());
        }

        // An alias first, then the name of a visible NPC record whose key holds the fragment,
        // else the fragment itself.
        public static string CharacterName(GameIndex gi, string fragment, string lang)
        {
            var a = Aliases.Character(fragment, lang);
            if (a != null) return a;
            if (gi != null)
                foreach (var r in gi.Records)
                    if (r.Kind == "npc" && !r.Hidden
                        && r.Key.IndexOf(fragment, StringComparison.OrdinalIgnoreCase) >= 0
                        && (r.NameUk != null || r.NameEn != null)) return r.Display(lang);
            // The fragment's underscores become spaces when nothing names it.
            return fragment.Replace('_', ' ');
        }

        private static readonly string[] EditionPrefixes = { "Deluxe_", "Ultimate_", "PreOrder_", "Preorder_" };
    }
}
