// The rights gate: before a mod is saved, packed or checked, list the assets the mod uses
// and require an answer for every one of them. Nothing here reads game files.
using System;
using System.Collections.Generic;
using System.IO;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Records;
using ZoneModStudio.Core.Text;
using ZoneModStudio.Core.World;

namespace ZoneModStudio.Core.Rights
{
    /// <summary>
    /// Decides, asset by asset, whether the models a mod shares may go out, and reports what blocks
    /// them. SharedAssets collects the assets used as models by enabled records; Check judges each
    /// rights answer on its own; RunWith then adds an optional likeness comparison through
    /// LikenessBlock and an optional texture comparison, each consulted only while no block has
    /// been found. Run adapts a plain package-matching function into that likeness step, while
    /// RunUnchecked and AddUnchecked add "nocheck" blocks for assets the author did not have
    /// checked. The result is a RightsReport with the shared ids, blocks naming the weapons they
    /// affect, confirmations, a combined check tag and warnings.
    /// </summary>
    public static class RightsGate
    {
        /// <summary>The assets the enabled weapon records use as their model, with the weapons
        /// that use each of them.</summary>
        public static List<JObject> SharedAssets(Project p, out Dictionary<string, List<string>> weapons)
        {
            // Asset ids are compared by exact characters, so ids differing only in case are
            // separate entries.
            weapons = new Dictionary<string, List<string>>(System.StringComparer.Ordinal);
            var shared = new List<JObject>();
            foreach (JObject rec in p.Records)
            {
                // Disabled records are skipped, so a model used only by them is neither listed nor
                // checked.
                if (SafeRemoval.IsOff(rec)) continue;
                string model = new OwnRecord(rec).ModelAssetId;
                if (model == null) continue;
                List<string> ws;
                // An asset joins the list only the first time its id is seen, so each appears
                // once, in the order of the first record using it; later records only add their id
                // to that asset's weapon list.
                if (!weapons.TryGetValue(model, out ws))
                {
                    ws = new List<string>();
                    weapons[model] = ws;
                    // An id with no matching asset still gets a weapon entry but no list entry, so
                    // it is never checked or credited.
                    JObject a = p.FindAsset(model);
                    if (a != null) shared.Add(a);
                }
                ws.Add(rec.Str("id"));
            }
            return shared;
        }

        /// <summary>One asset on its own: what its rights answer lacks; null when nothing.</summary>
        public static RightsBlock Check(JObject asset)
        {
            // r is null when the asset has no rights record; every RightsRecord reader below
            // accepts that.
            JObject r = RightsRecord.Of(asset);
            string id = asset.Str("id");
            JObject src = asset.Obj("source");
            // The source's name, else its file, else the id, cut to its last path part; without a
            // source the bare id is used.
            string file = src == null ? id
                : Path.GetFileName(src.Str("name") ?? src.Str("file") ?? id);
            // CanSet starts true and is cleared only for the received play-only case below.
            var b = new RightsBlock { AssetId = id, File = file, CanSet = true };
            string origin = RightsRecord.Origin(r);

            if (RightsRecord.Received(r))
            {
                // A package the author got from someone: playOnly means sharing and editing are
                // not allowed, so only a record answered with a shareable licence can pass.
                if ((r.Str("reuse") ?? RightsRecord.Reuses[0]) == RightsRecord.Reuses[0])
                {
                    // A received play-only package passes this step only when answered with a
                    // known licence id other than "other"; for example reuse playOnly with licence
                    // CC-BY-4.0 goes on to the checks below, while the same package answered "own"
                    // stops here.
                    bool licensed = origin == RightsRecord.Licence && RightsRecord.Redistributable(r.Str("licence"));
                    if (!licensed)
                    {
                        // The reason depends on the answer: a permission answer and any other
                        // failing answer get different messages.
                        b.Reason = origin == RightsRecord.Permission
                            ? "rights.block.permissionOnly" : "rights.block.playOnly";
                        b.CanSet = false;
                        return b;
                    }
                }
            }

            // Own answers pass at once with no field checks; unknown, other-game and stock answers
            // block outright, each with its own reason.
            switch (origin)
            {
                case RightsRecord.Own:
                    return null;
                case RightsRecord.Unknown:
                    b.Reason = "rights.block.unknown";
                    return b;
                case RightsRecord.OtherGame:
                    b.Reason = "rights.block.otherGame";
                    return b;
                case RightsRecord.Stock:
                    b.Reason = "rights.block.stock";
                    return b;
                case RightsRecord.Permission:
                    // A permission answer needs both the author and where the permission was
                    // given.
                    if (RightsRecord.Text(r, "author").Length == 0) b.Fields.Add("rights.author");
                    if (RightsRecord.Text(r, "permissionNote").Length == 0) b.Fields.Add("rights.permission.where");
                    break;
                case RightsRecord.Licence:
                    string lic = r.Str("licence");
                    // No licence, or one outside Licences, only asks for the licence field and
                    // skips the checks below.
                    if (lic == null || Array.IndexOf(RightsRecord.Licences, lic) < 0)
                        b.Fields.Add("rights.licence");
                    else if (lic == "other")
                    {
                        // An "other" licence needs a source link and the tick that the licence
                        // allows this use.
                        if (RightsRecord.Text(r, "sourceUrl").Length == 0) b.Fields.Add("rights.link");
                        if (!r.Bool("otherLicenceAllows", false)) b.Fields.Add("rights.licence.other.tick");
                    }
                    else
                    {
                        // Known licences need an author unless CC0, and ND ones also need the
                        // shape-unchanged tick; for example CC-BY-ND-4.0 with an author but no
                        // tick yields only rights.nd.tick.
                        if (!RightsRecord.IsCc0(lic) && RightsRecord.Text(r, "author").Length == 0)
                            b.Fields.Add("rights.author");
                        if (RightsRecord.IsNd(lic) && !r.Bool("shapeUnchanged", false))
                            b.Fields.Add("rights.nd.tick");
                    }
                    break;
            }
            // Any missing field blocks with one shared reason; an empty list means the answer
            // passes.
            if (b.Fields.Count > 0)
            {
                b.Reason = "rights.block.missing";
                return b;
            }
            return null;
        }

        /// <summary>As Run, without asking about anything: every asset gets "nocheck".</summary>
        public static RightsReport RunUnchecked(Project p)
        {
            // With no match functions only the answer checks run; every shared id is then marked,
            // and AddUnchecked skips ids that already have a block.
            RightsReport rep = Run(p, null, null);
            Dictionary<string, List<string>> ws;
            var all = new HashSet<string>(System.StringComparer.Ordinal);
            foreach (JObject a in SharedAssets(p, out ws)) all.Add(a.Str("id"));
            AddUnchecked(p, rep, all);
            return rep;
        }

        /// <summary>Adds a "nocheck" block for the asset ids the author pressed Ok for instead
        /// of checking (answered-record blocks stay theirs).</summary>
        public static void AddUnchecked(Project p, RightsReport rep, ICollection<string> ids)
        {
            Dictionary<string, List<string>> ws;
            foreach (JObject a in SharedAssets(p, out ws))
            {
                string id = a.Str("id");
                // Ids not in the given set, or already blocked for another reason, keep their
                // state.
                if (!ids.Contains(id) || rep.Blocks.Exists(x => x.AssetId == id)) continue;
                var b = new RightsBlock { AssetId = id, File = FileOf(a),
                    Reason = "rights.block.nocheck", CanSet = false };
                List<string> un;
                if (ws.TryGetValue(id, out un)) b.WeaponIds.AddRange(un);
                rep.Blocks.Add(b);
            }
        }

        /// <summary>The full gate: the answers, the likeness check against the game's models and
        /// the image check against the game's textures (each match function null when the game's
        /// files are not installed).</summary>
        public static RightsReport Run(Project p, Func<JObject, string> vanillaMatch,
            Func<JObject, string> textureMatch)
        {
            // likeness stays null without a model matcher, so RunWith skips that step entirely.
            Func<JObject, LikenessResult> likeness = null;
            if (vanillaMatch != null)
                likeness = a => {
                    string pkg = vanillaMatch(a);
                    // A matched package name becomes a strict block result; a null name means no
                    // match and no block.
                    return pkg == null ? null : LikenessResult.BlockOn(pkg, null);
                };
            return RunWith(p, likeness, textureMatch);
        }

        /// <summary>The gate's block for one asset from its likeness result; null when nothing
        /// matched or an author confirmation already covers the compared list - a valid, current
        /// confirmation is silent, not a block.</summary>
        public static RightsBlock LikenessBlock(JObject a, LikenessResult res, RightsReport rep)
        {
            // No result or no hits means no block.
            if (res == null || res.Hits.Count == 0) return null;
            string id = a.Str("id");
            var b = new RightsBlock { AssetId = id, File = FileOf(a), CanSet = false,
                ModelSig = res.ModelSig, Check = res.Check };
            // A strict hit always blocks, even when a confirmation exists; the first strict hit's
            // package becomes the detail.
            List<LikenessHit> strict = res.Of("block");
            if (strict.Count > 0)
            {
                b.Reason = "rights.block.vanilla";
                b.Detail = strict[0].Package;
                b.Hits.AddRange(strict);
                return b;
            }
            // A confirmation counts only for the model signature it was given for; rep may be
            // null, leaving only the log line.
            if (LikenessConfirm.Valid(RightsRecord.Of(a), res.ModelSig))
            {
                if (rep != null) rep.Confirmed.Add(id);
                Diag.Log.Info("rights check: " + id + " has small parts like the game's; the author confirmed them as own work");
                return null;
            }
            // A received package's lookalike blocks like a game model and cannot be confirmed;
            // only the author's own unreceived model gets the lookalike reason with a confirm
            // option.
            bool received = RightsRecord.Received(RightsRecord.Of(a));
            b.Reason = received ? "rights.block.vanilla" : "rights.block.lookalike";
            b.CanConfirm = !received;
            b.Hits.AddRange(res.Of("ask"));
            b.Detail = b.Hits[0].Package;
            return b;
        }

        public static RightsReport RunWith(Project p, Func<JObject, LikenessResult> likeness,
            Func<JObject, string> textureMatch)
        {
            var rep = new RightsReport();
            Dictionary<string, List<string>> weapons;
            foreach (JObject a in SharedAssets(p, out weapons))
            {
                string id = a.Str("id");
                // Every shared id is recorded, whether blocked or not.
                rep.Shared.Add(id);
                // The answer check runs first; likeness and texture checks only run while the
                // asset is still unblocked.
                RightsBlock b = Check(a);
                if (b == null && likeness != null)
                {
                    LikenessResult res = likeness(a);
                    if (res != null && res.Check != null)
                        rep.Check = rep.Check == null || rep.Check == res.Check ? res.Check : "v2";
                    // A null result passes straight through LikenessBlock as no block.
                    b = LikenessBlock(a, res, rep);
                }
                if (b == null && textureMatch != null)
                {
                    string pkg = textureMatch(a);
                    if (pkg != null)
                        b = new RightsBlock { AssetId = id, File = pkg, Reason = "rights.block.texture",
                            CanSet = false };
                }
                if (b != null)
                {
                    List<string> ws;
                    // The block lists every enabled weapon that uses the asset.
                    if (weapons.TryGetValue(id, out ws)) b.WeaponIds.AddRange(ws);
                    rep.Blocks.Add(b);
                }
                else
                {
                    JObject r = RightsRecord.Of(a);
                    string lis = r == null ? null : r.Str("licence");
                    // Passing licensed assets get notes: a non-commercial licence adds one
                    // warning, a share-alike licence another, and a GPL licence only the
                    // share-alike one.
                    if (RightsRecord.Origin(r) == RightsRecord.Licence && RightsRecord.IsNc(lis))
                        rep.Warnings.Add(new System.Collections.Generic.KeyValuePair<string, string>(
                            id, "rights.nc.warn"));
                    if (RightsRecord.Origin(r) == RightsRecord.Licence && RightsRecord.IsShareAlike(lis))
                        rep.Warnings.Add(new System.Collections.Generic.KeyValuePair<string, string>(
                            id, "rights.sa.info"));
                }
            }
            return rep;
        }

        /// <summary>The source description's name, else its file name, else the asset id.</summary>
        public static string FileOf(JObject a)
        {
            JObject src = a.Obj("source");
            if (src == null) return a.Str("id");
            // Unlike Check, a source name is returned as stored; only the file path, or the id, is
            // cut to its last part.
            return src.Str("name") ?? Path.GetFileName(src.Str("file") ?? a.Str("id"));
        }
    }
}
