// The mod's credit files: CREDITS.txt (the author's record, derived here) and LICENSES.txt
// (the licence terms and links). Zone Mod Studio ships without game files, so neither file
// may reproduce a part of the game.
using System.Collections.Generic;
using System.Text;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Records;
using ZoneModStudio.Core.Text;
using ZoneModStudio.Core.World;
using ZoneModStudio.Core.Diag;

namespace ZoneModStudio.Core.Rights
{
    /// <summary>
    /// Builds the text of the mod's credit file, its licence file and a shorter one-language credit
    /// blurb, all derived from the rights records of the assets that enabled weapon records use as
    /// models. Each builder gets its asset list from RightsGate.SharedAssets, reads each asset's
    /// rights record through RightsRecord, and looks up the weapons using the asset with
    /// WeaponNames. CreditsText and LicensesText put a Ukrainian section and then an English one
    /// into the same string, while NexusText writes only the language the caller passes. Both files
    /// take their modification notice from Modified, so the wording matches between them.
    /// </summary>
    public static class Credits
    {
        /// <summary>The weapon names the asset is used by, for the file entries.</summary>
        private static string WeaponNames(Project p, string assetId, string lang)
        {
            var names = new List<string>();
            // Scans every project record, disabled ones included, and keeps those whose model
            // asset id equals assetId, in record order.
            foreach (JObject rec in p.Records)
            {
                var r = new OwnRecord(rec);
                // The name falls back from the requested language to English and then to the
                // record's Sid, so a record with no names is still listed.
                if (r.ModelAssetId == assetId) names.Add(r.Name(lang) ?? r.Name("en") ?? r.Sid);
            }
            // Comma-joined; an empty string when no record uses the asset, which every caller
            // prints as "?".
            return string.Join(", ", names.ToArray());
        }

        /// <summary>
        /// True when at least one enabled weapon record points at an asset the project can find;
        /// the weapon map that SharedAssets fills is discarded.
        /// </summary>
        public static bool Needed(Project p)
        {
            Dictionary<string, List<string>> ws;
            return RightsGate.SharedAssets(p, out ws).Count > 0;
        }

        /// <summary>The modification notice for the credit files; ND licences get a notice of
        /// format changes only.</summary>
        public static string Modified(string licence, string lang)
        {
            // Licence ids containing "-ND-" get the wording that only the format changed and the
            // shape did not; every other value, null included, gets the scale, position and
            // texture wording.
            if (RightsRecord.IsNd(licence))
                return lang == "uk"
                    ? "Змінено для гри: лише технічні зміни формату в Zone Mod Studio (форма моделі та сама)."
                    : "Modified for the game: technical format changes only, by Zone Mod Studio (the shape is unchanged).";
            return lang == "uk"
                ? "Змінено для гри: розмір, положення, текстури перетворено в Zone Mod Studio."
                : "Modified for the game: scale, position, textures converted by Zone Mod Studio.";
        }

        public static string CreditsText(Project p)
        {
            var sb = new StringBuilder();
            Dictionary<string, List<string>> weapons;
            // The asset list is computed once and reused for both language sections, so both list
            // the assets in the same order.
            List<JObject> shared = RightsGate.SharedAssets(p, out weapons);
            // Ukrainian section first, then English; each closes with the note that the mod
            // carries no game files.
            foreach (string lang in new[] { "uk", "en" })
            {
                sb.Append(lang == "uk" ? "Автори файлів\n" : "File authors\n");
                sb.Append(lang == "uk" ? "=============\n" : "============\n");
                foreach (JObject a in shared)
                {
                    JObject r = RightsRecord.Of(a);
                    // Attribution prefers the record's own attribution text and falls back to a
                    // suggested line; an empty result, as for an asset with no rights record,
                    // prints the "no author given" placeholder.
                    string attr = RightsRecord.Attribution(r, lang);
                    string names = WeaponNames(p, a.Str("id"), lang);
                    sb.Append("- ").Append(lang == "uk" ? "Модель для " : "Model for ")
                      .Append(names.Length == 0 ? "?" : names).Append(": ")
                      .Append(attr.Length == 0 ? (lang == "uk" ? "автора не вказано" : "no author given") : attr)
                      .Append('\n');
                    // A missing or unrecognised origin comes back as Unknown, so such an asset
                    // gets only its author line.
                    string origin = RightsRecord.Origin(r);
                    // The permission line is written only for permission answers that actually
                    // carry a note.
                    if (origin == RightsRecord.Permission && RightsRecord.Text(r, "permissionNote").Length > 0)
                        sb.Append("  ").Append(lang == "uk" ? "Дозвіл: " : "Permission: ")
                          .Append(RightsRecord.Text(r, "permissionNote")).Append('\n');
                    // r is null when the asset has no rights record, hence the guard; lic then
                    // stays null.
                    string lic = r == null ? null : r.Str("licence");
                    // Only licences with a known legal page get a licence line, so "other" and
                    // unrecognised ids print none here.
                    if (origin == RightsRecord.Licence && RightsRecord.LicenceUrl(lic) != null)
                        sb.Append("  ").Append(lang == "uk" ? "Ліцензія: " : "Licence: ")
                          .Append(RightsRecord.LicenceLabel(lic, lang)).Append(", ")
                          .Append(RightsRecord.LicenceUrl(lic)).Append('\n');
                    // The modification notice goes to licensed and permitted models and to own
                    // models received from someone, never to the author's own unreceived work;
                    // Modified gets the licence field as stored, whatever the origin.
                    if (origin == RightsRecord.Licence || origin == RightsRecord.Permission ||
                        (origin == RightsRecord.Own && RightsRecord.Received(r)))
                        sb.Append("  ").Append(Modified(lic, lang)).Append('\n');
                }
                // Closing note of each language section, followed by a blank line before the next
                // section.
                sb.Append(lang == "uk"
                    ? "\nЗібрано в Zone Mod Studio без файлів гри: частини гри Studio бере з гри кожного гравця.\n\n"
                    : "\nMade with Zone Mod Studio without game files: Studio takes the game parts from each player's own game.\n\n");
            }
            return sb.ToString();
        }

        public static string LicensesText(Project p)
        {
            var sb = new StringBuilder();
            Dictionary<string, List<string>> weapons;
            // Same asset list and order as CreditsText, so the two files line up entry for entry.
            List<JObject> shared = RightsGate.SharedAssets(p, out weapons);
            foreach (string lang in new[] { "uk", "en" })
            {
                sb.Append(lang == "uk" ? "Ліцензії моделей\n" : "Model licences\n");
                sb.Append(lang == "uk" ? "================\n" : "==============\n");
                foreach (JObject a in shared)
                {
                    JObject r = RightsRecord.Of(a);
                    string origin = RightsRecord.Origin(r);
                    string names = WeaponNames(p, a.Str("id"), lang);
                    string terms;
                    // Licensed terms are the label, the source link only for "other", the legal
                    // page when known, the author, then one clause for each of GPL, share-alike
                    // and non-commercial that applies.
                    if (origin == RightsRecord.Licence)
                    {
                        // r is non-null here because Origin only returns Licence for an existing
                        // record.
                        string lic = r.Str("licence");
                        terms = RightsRecord.LicenceLabel(lic, lang) +
                                (lic == "other" && RightsRecord.Text(r, "sourceUrl").Length > 0
                                    ? " (" + RightsRecord.Text(r, "sourceUrl") + ")" : "");
                        if (RightsRecord.LicenceUrl(lic) != null) terms += ", " + RightsRecord.LicenceUrl(lic);
                        if (RightsRecord.Text(r, "author").Length > 0)
                            terms += lang == "uk"
                                ? "; автор: " + RightsRecord.Text(r, "author")
                                : "; author: " + RightsRecord.Text(r, "author");
                        if (RightsRecord.IsGpl(lic))
                            terms += lang == "uk"
                                ? "; додайте файл моделі (GLB/OBJ) в архів мода або посилання на нього"
                                : "; include the model file (GLB/OBJ) in the mod archive or a link to it";
                        // GPL ids also count as share-alike, so a GPL licence gets both the file
                        // clause and the same-licence clause; for example CC-BY-SA-4.0 with author
                        // A gives "CC BY-SA 4.0", its page, "; author: A" and only the
                        // same-licence clause.
                        if (RightsRecord.IsShareAlike(lic))
                            terms += lang == "uk"
                                ? "; модель у цьому моді лишається під цією ж ліцензією"
                                : "; the model in this mod keeps the same licence";
                        if (RightsRecord.IsNc(lic))
                            terms += lang == "uk" ? "; не для заробітку" : "; not for money";
                    }
                    else if (origin == RightsRecord.Own)
                    {
                        // A missing reuse field counts as Reuses[0], playOnly, the most limited
                        // choice.
                        string reuse = r.Str("reuse") ?? RightsRecord.Reuses[0];
                        // CC0 and CC BY reuse values map to their label and legal page,
                        // reshareWithCredit to its own sentence, and anything else, playOnly or an
                        // unknown value, to the play-only sentence.
                        terms = reuse == "CC0-1.0" ? "CC0 1.0, " + RightsRecord.LicenceUrl("CC0-1.0")
                            : reuse == "CC-BY-4.0" ? "CC BY 4.0, " + RightsRecord.LicenceUrl("CC-BY-4.0")
                            : reuse == "reshareWithCredit" ? (lang == "uk"
                                ? "власна модель; ділитися далі можна з подякою" : "own model; may be shared further with credit")
                            : (lang == "uk" ? "власна модель; лише грати" : "own model; play only");
                        // Without an author the giver of a received package is credited; for an
                        // unreceived record with no author nothing is added.
                        string auth = RightsRecord.Text(r, "author").Length > 0
                            ? RightsRecord.Text(r, "author") : RightsRecord.ReceivedFrom(r);
                        if (auth.Length > 0)
                            terms += lang == "uk" ? "; автор: " + auth : "; author: " + auth;
                    }
                    else if (origin == RightsRecord.Permission)
                        terms = lang == "uk" ? "з дозволу автора" : "with the author's permission";
                    else
                        terms = lang == "uk" ? "не вказано" : "not set";
                    // One line per asset with its weapon names and terms; stock, other-game and
                    // unknown origins reach here with "not set" as their terms.
                    sb.Append("- ").Append(names.Length == 0 ? "?" : names).Append(": ").Append(terms).Append('\n');
                    // Same notice rule as in CreditsText; r.Str cannot fail here because this
                    // condition only holds for an existing record.
                    if (origin == RightsRecord.Licence || origin == RightsRecord.Permission ||
                        (origin == RightsRecord.Own && RightsRecord.Received(r)))
                        sb.Append("  ").Append(Modified(r.Str("licence"), lang)).Append('\n');
                }
                // Blank line between the Ukrainian and English sections.
                sb.Append('\n');
            }
            return sb.ToString();
        }

        /// <summary>The short credit text for the Nexus description (the author's record still lives
        /// in CREDITS.txt).</summary>
        public static string NexusText(Project p, string lang)
        {
            var sb = new StringBuilder();
            Dictionary<string, List<string>> weapons;
            // One paragraph line per shared asset, in the single language passed in.
            foreach (JObject a in RightsGate.SharedAssets(p, out weapons))
            {
                JObject r = RightsRecord.Of(a);
                string origin = RightsRecord.Origin(r);
                string names = WeaponNames(p, a.Str("id"), lang);
                // Own unreceived models get a reuse sentence: playOnly, also the default when
                // reuse is missing, says other use needs permission; any other reuse value says
                // use is allowed with credit.
                if (origin == RightsRecord.Own && !RightsRecord.Received(r))
                {
                    string reuse = r.Str("reuse") ?? RightsRecord.Reuses[0];
                    sb.Append(lang == "uk"
                        ? "Модель зброї «" + names + "»: власна робота автора мода"
                        : "Weapon model “" + names + "”: the mod author's own work");
                    sb.Append(reuse == RightsRecord.Reuses[0]
                        ? (lang == "uk" ? ", інше використання — лише з дозволу.\n" : ", other use only with permission.\n")
                        : (lang == "uk" ? ", використання дозволено з подякою.\n" : ", use allowed with credit.\n"));
                }
                else
                {
                    // Received own models and every other origin print the same attribution line
                    // as the credit file; that line is empty for an asset without a rights record.
                    sb.Append(lang == "uk" ? "Модель зброї «" + names + "»: " : "Weapon model “" + names + "”: ")
                      .Append(RightsRecord.Attribution(r, lang)).Append('\n');
                }
            }
            return sb.ToString();
        }
    }
}
