// The rights question: who made every part of the mod, and what may people do with it.
// One record per asset. Nothing here reads game files.
using System;
using System.Collections.Generic;
using System.Globalization;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Rights
{
    /// <summary>
    /// Defines the rights answer stored for each asset as a JSON object under its "rights" key, and
    /// the helpers that read it. The constants hold the accepted origins, licence ids and reuse
    /// choices; readers such as Origin, Text and Received accept a null record or missing fields
    /// and return Unknown, an empty trimmed string or false. Licence helpers classify an id by its
    /// text as CC0, non-commercial, no-derivatives, share-alike or GPL, or map it to a label and
    /// legal page. Attribution and Suggest compose the credit line the credit files print, New and
    /// Stamp create and date a record, and ToolHint looks for extraction tool names in a generator
    /// string.
    /// </summary>
    public static class RightsRecord
    {
        public const string Own = "own", Permission = "permission", Licence = "licence",
            Stock = "stock", OtherGame = "otherGame", Unknown = "unknown";
        /// <summary>
        /// Origin accepts only these values; anything else reads as Unknown.
        /// </summary>
        public static readonly string[] Origins = { Own, Permission, Licence, Stock, OtherGame, Unknown };
        /// <summary>
        /// "other" is accepted as an answer but never counts as redistributable and has no label
        /// page or legal page.
        /// </summary>
        public static readonly string[] Licences = { "CC0-1.0", "CC-BY-4.0", "CC-BY-SA-4.0",
            "CC-BY-3.0", "CC-BY-SA-3.0", "OGA-BY-3.0", "CC-BY-NC-4.0", "CC-BY-ND-4.0",
            "GPL-3.0-or-later", "other" };
        /// <summary>
        /// Reuses[0], playOnly, is the fallback wherever reuse is missing, so it must stay first.
        /// </summary>
        public static readonly string[] Reuses = { "playOnly", "reshareWithCredit", "CC-BY-4.0", "CC0-1.0" };
        /// <summary>
        /// Lower-case marks that ToolHint looks for as substrings.
        /// </summary>
        public static readonly string[] ToolMarks = { "ninja ripper", "ninjaripper", "umodel",
            "ue viewer", "ueviewer", "fmodel", "assetstudio", "asset studio", "3d ripper", "3dripper",
            "noesis", "intel gpa", "renderdoc", "magic ripper" };

        public static string LicenceLabel(string id, string lang)
        {
            // Unknown ids are shown as they are, and null as an empty string.
            switch (id)
            {
                case "CC0-1.0": return "CC0 1.0";
                case "CC-BY-4.0": return "CC BY 4.0";
                case "CC-BY-SA-4.0": return "CC BY-SA 4.0";
                case "CC-BY-3.0": return "CC BY 3.0";
                case "CC-BY-SA-3.0": return "CC BY-SA 3.0";
                case "OGA-BY-3.0": return "OGA-BY 3.0";
                case "CC-BY-NC-4.0": return "CC BY-NC 4.0";
                case "CC-BY-ND-4.0": return "CC BY-ND 4.0";
                case "GPL-3.0-or-later": return lang == "uk" ? "GPL 3.0 або новіша" : "GPL 3.0 or later";
                case "other": return lang == "uk" ? "Інша" : "Other";
                default: return id ?? "";
            }
        }

        /// <summary>A new, unanswered rights record. Every answer starts here.</summary>
        public static JObject New()
        {
            // Origin starts as Unknown, so a new record is not Answered and Check blocks it until
            // the author picks an origin.
            return new JObject
            {
                ["origin"] = Unknown,
                ["reuse"] = "playOnly",
                ["licence"] = null,
                ["author"] = "",
                ["title"] = "",
                ["sourceUrl"] = "",
                ["permissionNote"] = "",
                ["attribution"] = "",
                ["shapeUnchanged"] = false,
                ["otherLicenceAllows"] = false,
                ["answeredAt"] = null,
            };
        }

        /// <summary>The rights record of an asset, or null when there is none.</summary>
        public static JObject Of(JObject asset)
        {
            return asset == null ? null : asset.Obj("rights");
        }

        public static string Origin(JObject r)
        {
            // A null record, a missing origin or a misspelt one all read as Unknown.
            string o = r == null ? null : r.Str("origin");
            return o != null && Array.IndexOf(Origins, o) >= 0 ? o : Unknown;
        }

        public static bool Answered(JObject r)
        {
            return Origin(r) != Unknown;
        }

        /// <summary>True when the asset came in a package the author received from someone.</summary>
        public static bool Received(JObject r)
        {
            return r != null && r.Bool("received", false);
        }

        public static string Text(JObject r, string key)
        {
            string s = r == null ? null : r.Str(key);
            // Trimmed, so a whitespace-only field counts as empty everywhere it is tested.
            return (s ?? "").Trim();
        }

        /// <summary>The name and author line for the credit files. The author's own words win; the
        /// suggestion is only a fallback.</summary>
        public static string Attribution(JObject r, string lang)
        {
            if (r == null) return "";
            string own = Text(r, "attribution");
            return own.Length > 0 ? own : Suggest(r, lang);
        }

        public static string Suggest(JObject r, string lang)
        {
            string o = Origin(r);
            string title = Text(r, "title"), author = Text(r, "author"), url = Text(r, "sourceUrl");
            var part = new List<string>();
            if (title.Length > 0) part.Add(lang == "uk" ? "«" + title + "»" : "\u201C" + title + "\u201D");
            if (o == Own)
            {
                // For own models the author wins, then the giver of a received package, then the
                // generic own-model wording.
                string who = author.Length > 0 ? author : (Received(r) ? ReceivedFrom(r) : "");
                if (who.Length > 0) return (title.Length > 0 ? part[0] + " — " : "") +
                    (lang == "uk" ? "власна модель автора " + who : "own model by " + who);
                return (title.Length > 0 ? part[0] + " — " : "") +
                    (lang == "uk" ? "власна модель автора мода" : "the mod author's own model");
            }
            // head is the quoted title, or empty when there is none.
            string head = string.Join(" — ", part.ToArray());
            var tail = new List<string>();
            if (author.Length > 0) tail.Add(author);
            // The Licence constant doubles as the field key here, since its value is the record's
            // "licence" key.
            if (o == Licence && r.Str(Licence) != null) tail.Add(LicenceLabel(r.Str(Licence), lang));
            if (o == Permission) tail.Add(lang == "uk" ? "з дозволу автора" : "with the author's permission");
            if (url.Length > 0) tail.Add(url);
            string rest = string.Join(", ", tail.ToArray());
            // Title T, author A, licence CC-BY-4.0 and link U give "“T” — A, CC BY 4.0, U"; with
            // no title only "A, CC BY 4.0, U"; with nothing set, an empty string.
            return head.Length == 0 ? rest : (rest.Length == 0 ? head : head + " — " + rest);
        }

        /// <summary>Stamps answeredAt.</summary>
        public static void Stamp(JObject r)
        {
            // UTC time to the second with a trailing Z, formatted with the invariant culture so
            // local settings don't change it.
            r["answeredAt"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
        }

        public static bool IsCc0(string licence)
        {
            return licence == "CC0-1.0";
        }

        public static bool IsNc(string licence)
        {
            // Substring test, so "CC-BY-NC-4.0" matches while null and "other" do not.
            return licence != null && licence.IndexOf("-NC-", StringComparison.Ordinal) >= 0;
        }

        public static bool IsNd(string licence)
        {
            return licence != null && licence.IndexOf("-ND-", StringComparison.Ordinal) >= 0;
        }

        /// <summary>True for the known licences that allow sharing.</summary>
        public static bool Redistributable(string licence)
        {
            // Only ids in Licences, minus "other", qualify; null and unknown ids return false.
            return licence != null && licence != "other" && Array.IndexOf(RightsRecord.Licences, licence) >= 0;
        }

        /// <summary>The page where a licence id is legally defined; null for licences without one.</summary>
        public static string LicenceUrl(string licence)
        {
            // Credits uses a null here to skip the licence page line, so "other" and unknown ids
            // get no page.
            switch (licence)
            {
                case "CC0-1.0": return "https://creativecommons.org/publicdomain/zero/1.0/";
                case "CC-BY-4.0": return "https://creativecommons.org/licenses/by/4.0/";
                case "CC-BY-SA-4.0": return "https://creativecommons.org/licenses/by-sa/4.0/";
                case "CC-BY-3.0": return "https://creativecommons.org/licenses/by/3.0/";
                case "CC-BY-SA-3.0": return "https://creativecommons.org/licenses/by-sa/3.0/";
                case "CC-BY-NC-4.0": return "https://creativecommons.org/licenses/by-nc/4.0/";
                case "CC-BY-ND-4.0": return "https://creativecommons.org/licenses/by-nd/4.0/";
                case "OGA-BY-3.0": return "https://static.opengameart.org/OGA-BY-3.0.txt";
                case "GPL-3.0-or-later": return "https://www.gnu.org/licenses/gpl-3.0.html";
                default: return null;
            }
        }

        public static bool IsGpl(string licence)
        {
            return licence != null && licence.StartsWith("GPL", StringComparison.Ordinal);
        }

        public static string ReceivedFrom(JObject r)
        {
            return Text(r, "from");
        }

        public static bool IsShareAlike(string licence)
        {
            // GPL ids count as share-alike alongside ids containing "-SA-".
            return licence != null && (licence.IndexOf("-SA-", StringComparison.Ordinal) >= 0 ||
                licence.StartsWith("GPL", StringComparison.Ordinal));
        }

        /// <summary>A ripper tool as the generator of a file: its 3D file or inside its textures.</summary>
        public static bool ToolHint(string generator)
        {
            // Lower-cased first, so the match ignores case; a null or empty generator returns
            // false.
            string g = (generator ?? "").ToLowerInvariant();
            if (g.Length == 0) return false;
            foreach (string mark in ToolMarks) if (g.IndexOf(mark, StringComparison.Ordinal) >= 0) return true;
            return false;
        }
    }
}
