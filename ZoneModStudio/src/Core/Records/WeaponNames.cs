using System;
using System.Globalization;
using System.Text.RegularExpressions;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Records
{
    /// <summary>Human names for weapon pieces (not SIDs or internal codes).</summary>
    public static class WeaponNames
    {
        /// <summary>
        /// Matches one token that starts with an ASCII letter and holds only ASCII letters, digits
        /// and underscores. A token with a hyphen or non-Latin letters never matches, so it never
        /// counts as a SID.
        /// </summary>
        private static readonly Regex SidLike = new Regex("^[A-Za-z][A-Za-z0-9_]*$", RegexOptions.CultureInvariant);

        /// <summary>True if the string looks like a SID: underscored, four-letter code or camel case.</summary>
        public static bool LooksLikeSid(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return false;
            }
            // Splits on these separators so that a composed label such as "Name (X123Y)" is tested
            // token by token. One SID-like token is enough to return true.
            string[] atoms = s.Split(new[] { ' ', '·', '(', ')', ',', ':' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string atom in atoms)
            {
                if (!SidLike.IsMatch(atom))
                {
                    continue;
                }
                // Plain words such as "Rifle" or "AK" match SidLike but none of these three
                // shapes. Only an underscore, a letter plus three digits plus a capital (e.g.
                // "A123B"), or a lower-to-upper case change marks a SID.
                if (atom.IndexOf('_') >= 0 || Regex.IsMatch(atom, "^[A-Z][0-9]{3}[A-Z]$") || Regex.IsMatch(atom, "[a-z][A-Z]"))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>Plain name of an existing record in the given language; null if it has none.</summary>
        public static string Plain(Record r, string lang)
        {
            if (r == null)
            {
                return null;
            }
            // "uk" prefers the Ukrainian name and falls back to English. Every other language does
            // the reverse.
            string n = lang == "uk" ? (r.NameUk ?? r.NameEn) : (r.NameEn ?? r.NameUk);
            // A name equal to the record key counts as no name, so callers build their own label
            // instead of showing the SID.
            return string.IsNullOrEmpty(n) || n == r.Key ? null : n;
        }

        /// <summary>Magazine name instead of its SID; without a real name, a magazine of the given weapon.</summary>
        public static string Magazine(Record mag, string weapon, string lang, bool technical)
        {
            string n = Plain(mag, lang);
            if (n != null)
            {
                return n;
            }
            // Technical mode shows the key only when a record exists. A null record still falls
            // through to the generated label.
            if (technical && mag != null)
            {
                return mag.Key;
            }
            return string.IsNullOrEmpty(weapon) ? Strings.Get(lang, "wpn.nice.mag") : string.Format(CultureInfo.InvariantCulture, Strings.Get(lang, "wpn.nice.mag.of"), Quotes.Inner(weapon, lang));
        }

        /// <summary>Round name (caliber and type) instead of its SID.</summary>
        public static string Ammo(Record ammo, string cal, string type, string lang, bool technical)
        {
            string n = Plain(ammo, lang);
            if (n != null)
            {
                return n;
            }
            if (technical && ammo != null)
            {
                return ammo.Key;
            }
            return WeaponKinds.CaliberLabel(cal, lang) + " " + Strings.Get(lang, WeaponKinds.TypeKey(type));
        }

        /// <summary>Part name by slot and number.</summary>
        public static string Part(Record part, string slot, int index, string lang, bool technical)
        {
            string n = Plain(part, lang);
            if (n != null)
            {
                return n;
            }
            if (technical && part != null)
            {
                return part.Key;
            }
            // The index is printed with the invariant culture, e.g. slot label plus " 2".
            return Strings.Get(lang, WeaponKinds.SlotKey(slot)) + " " + index.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>Upgrade name: trs_mod_val_accuracy_8 is numbering. Without a real name — "Upgrade 8".</summary>
        public static string Upgrade(string name, string sid, int index, string lang, bool technical)
        {
            // A name equal to the SID counts as missing, like in Plain.
            if (!string.IsNullOrEmpty(name) && name != sid)
            {
                return name;
            }
            return technical ? sid : string.Format(CultureInfo.InvariantCulture, Strings.Get(lang, "wpn.nice.upg"), index);
        }
    }
}
