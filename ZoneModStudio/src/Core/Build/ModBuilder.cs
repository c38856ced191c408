/*
 * Builds a mod pak and its build.json manifest from a project. Build runs the name and gate
 * checks, turns the project's edits into a plan through ToPlan, builds models when the project
 * needs them, and plans own records through PlanRecords. It then hands everything to
 * BuildFromEdits, which generates the patched text files, self-checks them, writes the pak by way
 * of a .tmp file, verifies it twice, and writes the manifest. Back in Build, the model trio is
 * written and the manifest is saved again. Records the build consumed are then marked frozen or
 * built on the project, and every failed check throws a coded ZmsException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading;
using ZoneModStudio.Core.Archive;
using ZoneModStudio.Core.Assets;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Import3d;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Patch;
using ZoneModStudio.Core.Proof;
using ZoneModStudio.Core.Records;
using ZoneModStudio.Core.Safety;
using ZoneModStudio.Core.Text;
using ZoneModStudio.Core.World;

namespace ZoneModStudio.Core.Build
{
    public static class ModBuilder
    {
        /// <summary>EditEntry list → engine plan in order, rebase-checking each</summary>
        public static List<PlanEdit> ToPlan(Project p, GameIndex gi, List<string> warnings)
        {
            // The game index is wrapped as the vanilla source, so each Rebase.Check compares the
            // edit against the values currently installed.
            var v = new GameIndexVanilla(gi);
            var list = new List<PlanEdit>();
            foreach (var e in p.Edits)
            {
                // A missing or moved field aborts the whole plan, so a single stale edit blocks
                // the build until that field is re-opened.
                var r = Rebase.Check(e, v);
                if (r.State == "missing") throw new ZmsException("E16", e.Root + "/" + e.PathText + " (" + r.Note + ")");
                if (r.State == "moved") throw new ZmsException("E21", e.Root + "/" + e.PathText + " moved to " + string.Join("/", r.MovedPath.ToArray()) + "; re-open the field");
                var fid = e.Raw.Str("fieldId");
                // Limits are checked only for edits that carry a fieldId found in the catalog;
                // other edits pass through unchecked.
                var fd = fid == null ? null : FieldCatalog.Get(fid, e.Group);
                if (fd != null)
                {
                    double num = e.NumericValue();
                    // Both bounds are inclusive. For example, with Min 0 and Max 100, the value
                    // 100 passes and 100.5 throws. The rpm converter also rejects 0 and any
                    // negative value, whatever the bounds say.
                    if ((fd.Min != null && num < fd.Min.Value) || (fd.Max != null && num > fd.Max.Value) || (fd.Converter == "rpm" && num <= 0))
                        throw new ZmsException("E21", e.Root + "/" + e.PathText + " = " + e.Value + " is outside the limits of " + fid);
                }
                // A changed vanilla value is only a warning, and the user's value is still
                // written.
                if (r.State == "vanilla-changed") warnings.Add("vanilla changed: " + e.Root + "/" + e.PathText + " was " + e.Vanilla + ", now " + r.CurrentVanilla + "; your value " + e.Value + " is kept");
                // The edit's value enters the plan as a number, and plan order follows p.Edits.
                list.Add(new PlanEdit { EditId = e.Id, FieldId = e.Raw.Str("fieldId"), Pack = e.Pack, Bin = e.Bin, Root = e.Root, Path = e.Path, Kind = e.Kind, Value = e.NumericValue(), Anchor = e.Anchor });
            }
            return list;
        }

        public static BuildResult Build(Project p, GameIndex gi, string outDir)
        {
            return Build(p, gi, outDir, null);
        }

        /// <summary>non-empty construction plan for an own-record project (guards shared by
        /// Studio and CLI): NEWER/read-only → refused, DLC1 needed-but-absent → refused,
        /// close_ws additionally carries the SID universe requirement</summary>
        public static RecordPlan PlanRecords(Project p, GameIndex gi, SidUniverse universe)
        {
            return PlanRecords(p, gi, universe, null);
        }

        public static RecordPlan PlanRecords(Project p, GameIndex gi, SidUniverse universe, IDictionary<string, ModelCfg> models)
        {
            // Returns null when the project has no records, and Build treats null as "no record
            // work".
            if (p.RecordCount == 0) return null;
            if (p.ReadOnly || p.NewerRecords().Count > 0) throw new ZmsException("E21", "own.newer");
            // The DLC1 requirement is checked only when a game index is given; without one this
            // guard is skipped.
            if (gi != null && !gi.Layers().Contains("dlc1") && OwnEdit.NeedsPacks(p, gi).Contains("DLC1")) throw new ZmsException("E42", "DLC1");
            var plan = NewRecords.Plan(p, gi, universe == null ? null : universe.World, models);
            // A SID universe is required only for a non-empty plan.
            if (!plan.Empty) SidUniverse.Ensure(plan, universe ?? SidUniverse.FromIndex(gi));    // no universe → taken from the game index
            return plan;
        }

        /// <summary>A trade never replaces a game pak's index</summary>
        public static void EnsureNewName(string modName)
        {
            // A valid name whose last segment is digits is refused, and the error carries the
            // suggested replacement name.
            if (GameWriteGate.IsValidModName(modName) && GameWriteGate.EndsWithDigitSegment(modName))
                throw new ZmsException("E44", modName + " → " + GameWriteGate.SuggestNewModName(modName));
        }

        /// <summary>the build: self-check on memory, pak from memory,
        /// write, read-back, manifest</summary>
        public static BuildResult Build(Project p, GameIndex gi, string outDir, SidUniverse universe)
        {
            return Build(p, gi, outDir, universe, null, null, CancellationToken.None);
        }

        public static BuildResult Build(Project p, GameIndex gi, string outDir, SidUniverse universe, ModelEnv models, IProgress<string> progress, CancellationToken ct)
        {
            // All three guards run before any planning, so a refused project never produces files.
            EnsureNewName(p.ModName);
            Gates.EnsureBuildable(p, gi);                      // E39 host precondition on the built package
            WorldOps.EnsureGates(p, gi == null ? null : gi.GateView); // E41–E43 per built record
            var warnings = new List<string>();
            var edits = ToPlan(p, gi, warnings);
            ModelBuildSet models0 = null;
            if (ModelBuilds.Needed(p))
            {
                // Models cannot be built without a ModelEnv, so a project that needs models
                // refuses to build rather than skip them.
                if (models == null) throw new ZmsException("E21", "wmodel.needgame");        // no game scope → limits unverifiable → refuse
                models0 = ModelBuilds.BuildAll(p, gi, models, progress, ct);
            }
            // The built model configs are passed into record planning so that records can refer to
            // them.
            var records = PlanRecords(p, gi, universe, models0 == null ? null : models0.Cfgs);
            var opt = new PlanOptions { Placement = p.Placement, IncludeEditions = p.IncludeEditions };
            var extra = new JObject { ["projectId"] = p.Id, ["modVersion"] = p.ModVersion, ["editsHash"] = p.EditsHash() };
            // These extra values reach the manifest only through BuildFromEdits, and the world
            // manifest is included only when it has at least one key.
            if (records != null) { extra["recordsHash"] = p.RecordsHash(); extra["needsPacks"] = new List<object>(records.NeedsPacks); if (new List<string>(records.World.Manifest.Keys).Count > 0) extra["world"] = records.World.Manifest; }
            if (models0 != null) extra["assetsHash"] = models0.AssetsHash;
            // With no models the stem is null, so BuildFromEdits names the pak modName + "_P".
            var r = BuildFromEdits(p.ModName, p.ModKey, edits, new GameIndexVanilla(gi), gi, outDir, opt, extra, records, models0 == null ? null : models0.Stem);
            r.Warnings.AddRange(warnings);
            if (models0 != null)
            {
                // WriteTrio receives the manifest object, so build.json is rewritten afterwards to
                // save its state after the trio is written.
                ModelBuilds.WriteTrio(models0, p, models, outDir, r.Manifest);
                File.WriteAllBytes(r.ManifestPath, Json.WriteBytes(r.Manifest));
                r.Models = models0; r.UtocPath = Path.Combine(outDir, models0.Stem + ".utoc"); r.UcasPath = Path.Combine(outDir, models0.Stem + ".ucas");
                foreach (var wp in records.Weapons) foreach (var n in wp.ModelNotes) r.Warnings.Add(wp.Sid + ": " + n);   // the weapon gap warnings, verbatim
            }
            if (records != null && !p.ReadOnly)
            {
                p.NeedsPacks = records.NeedsPacks;
                // building consumes a plan: clone records and built world elements leave 'planned'
                foreach (var r0 in p.Records) { var rec = new OwnRecord(r0); if (rec.Kind == "clone" && !rec.Frozen) { rec.Frozen = true; r.Froze++; } else if (WorldKinds.Is(r0.Str("kind")) && WorldOps.LeavesState(r0) && !r0.Bool("built", false)) { r0["built"] = true; r.Froze++; } }
            }
            return r;
        }

        public static BuildResult BuildFromEdits(string modName, string modKey, IList<PlanEdit> edits, IVanilla v, GameIndex gi, string outDir, PlanOptions opt, JObject extra)
        {
            return BuildFromEdits(modName, modKey, edits, v, gi, outDir, opt, extra, null);
        }

        /// <summary>the build without Studio; records, when present, are planned before
        /// gating and added after self-check rule 7, inside the same read-back verification</summary>
        public static BuildResult BuildFromEdits(string modName, string modKey, IList<PlanEdit> edits, IVanilla v, GameIndex gi, string outDir, PlanOptions opt, JObject extra, RecordPlan records)
        {
            return BuildFromEdits(modName, modKey, edits, v, gi, outDir, opt, extra, records, null);
        }

        /// <summary>tenth trailing argument (Models=): the on-disk pak
        /// stem — "<Name>_P" (per-mod-unique: a mod's own paks enumerate as a group) for
        /// a mod that ships models, plain "<Name>" otherwise</summary>
        public static BuildResult BuildFromEdits(string modName, string modKey, IList<PlanEdit> edits, IVanilla v, GameIndex gi, string outDir, PlanOptions opt, JObject extra, RecordPlan records, string pakStem)
        {
            // The name is checked again here because this overload can be called without going
            // through Build.
            if (!GameWriteGate.IsValidModName(modName) || GameWriteGate.IsReservedModName(modName)) throw new ZmsException("E08", modName);
            // The generator returns the patched files together with one report row per edit, and
            // that report drives both the error checks below and the manifest's edits list.
            var plan = PatchGenerator.Build(modKey, edits, v, opt);
            foreach (var rep in plan.Report)
            {
                if (rep.Result == "missing") throw new ZmsException("E16", rep.Edit.Pack + " " + rep.Edit.Root + "/" + rep.Edit.PathText + " (" + rep.Note + ")");
                // Any result that begins with "refused" aborts the build, and the note is appended
                // only when one exists.
                if (rep.Result.StartsWith("refused", StringComparison.Ordinal)) throw new ZmsException("E21", rep.Result + " " + rep.Edit.Pack + " " + rep.Edit.Root + "/" + rep.Edit.PathText + (rep.Note != null ? " (" + rep.Note + ")" : ""));
            }
            bool hasRecords = records != null && !records.Empty;
            // E09 is thrown when there is nothing to pack, meaning no patched files and no
            // records.
            if (plan.Files.Count == 0 && !hasRecords) throw new ZmsException("E09", "");
            var checks = PatchSelfCheck.Verify(plan, v);
            foreach (var c in checks) if (c.Problems.Count > 0) throw new ZmsException("E21", "self-check failed for " + c.Path + ": " + string.Join("; ", c.Problems.ToArray()));
            // The ordinal sorted dictionary gives a fixed path order whatever the plan order, and
            // it is the single file set used for packing and for both verifications.
            var files = new SortedDictionary<string, byte[]>(StringComparer.Ordinal);
            var enc = new UTF8Encoding(false);
            foreach (var f in plan.Files.Values) files[f.Path] = enc.GetBytes(f.Text);       // BOM-free CRLF
            if (hasRecords)
            {
                foreach (var f in records.Files.Values)
                {
                    // A record file may not take a path already held by a patched file or by
                    // another record file.
                    if (files.ContainsKey(f.Path)) throw new ZmsException("E21", "self-check rule 7: two files at " + f.Path);   // two records never share one text file
                    files[f.Path] = enc.GetBytes(f.Text);                                  // new .dat, BOM-free CRLF
                }
                // The sidecar is stored as raw bytes and is not text-encoded.
                if (records.Sidecar != null) files[records.SidecarPath] = records.Sidecar; // its own pak file
                // The record check receives the full path set, patched files included.
                var rc = RecordCheck.Verify(records, plan, gi, files.Keys);
                if (rc.Count > 0) throw new ZmsException("E21", "self-check failed: " + string.Join("; ", rc.ToArray()));
            }
            // The pak is built and verified in memory first, so a bad pak throws before anything
            // is written to disk.
            byte[] pak = PakWriterV8.Build(files, "../../../");
            var back = PakWriterV8.Verify(pak, files, "../../../");
            if (back.Count > 0) throw new ZmsException("E14", "pak self-check: " + string.Join("; ", back));
            Directory.CreateDirectory(outDir);
            // The default stem adds "_P" to the mod name. For example, the name "Foo" gives
            // "Foo_P.pak".
            var pakName = (pakStem ?? modName + "_P") + ".pak";
            string pakPath = Path.Combine(outDir, pakName);
            string tmp = pakPath + ".tmp";
            // Writing to .tmp first and then replacing or moving it means a partly written file
            // never sits under the final pak name.
            File.WriteAllBytes(tmp, pak);
            if (File.Exists(pakPath)) File.Replace(tmp, pakPath, null); else File.Move(tmp, pakPath);
            // The bytes are verified again as actually stored on disk.
            byte[] onDisk = File.ReadAllBytes(pakPath);
            back = PakWriterV8.Verify(onDisk, files, "../../../");
            bool backOk = back.Count == 0;
            // A separate reader also checks the entry count, the mount point and the index SHA1.
            // Every entry must be present in the file set and match it byte for byte.
            using (var rb = PakFile.Open(pakPath))
            {
                if (rb.Entries.Count != files.Count || rb.Mount != "../../../" || !rb.IndexSha1Ok) backOk = false;
                foreach (var en in rb.Entries)
                {
                    byte[] exp; if (!files.TryGetValue(en.Name, out exp) || !PakFile.Same(rb.Read(en, null, true), exp)) backOk = false;
                }
            }
            if (!backOk) throw new ZmsException("E14", "read-back of " + pakName);
            // The reported hash and size are computed from the bytes read back from disk.
            var result = new BuildResult { Plan = plan, Checks = checks, PakPath = pakPath, PakSha256 = Hex.Sha256(onDisk), PakBytes = onDisk.Length };

            var man = new JObject
            {
                ["format"] = "zms-build", ["formatVersion"] = 1,
                ["studioVersion"] = "0.3.1-beta",
                ["projectId"] = extra == null ? null : extra["projectId"],
                ["modName"] = pakStem != null && pakStem.EndsWith("_P", StringComparison.Ordinal) ? pakStem.Substring(0, pakStem.Length - 2) : modName
            };
            // displayName is set only when a stem was passed, and it keeps the caller's mod name.
            if (pakStem != null) man["displayName"] = modName;
            man["modKey"] = modKey;
            // Without extra the manifest defaults to version "1.0.0", and its projectId and
            // editsHash stay null.
            man["modVersion"] = extra == null ? "1.0.0" : extra["modVersion"];
            man["editsHash"] = extra == null ? null : extra["editsHash"];
            // The UTC time is given to the second with a literal Z suffix.
            man["builtUtc"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
            // With no game index the game block is an empty object. When the index's meta has no
            // "game" object, exeSha256 and projectVersion are null.
            man["game"] = gi == null ? new JObject() : new JObject
            {
                ["buildKey"] = gi.BuildKey,
                ["exeSha256"] = gi.Meta.Obj("game") == null ? null : gi.Meta.Obj("game").Str("exeSha256"),
                ["projectVersion"] = gi.Meta.Obj("game") == null ? null : gi.Meta.Obj("game").Str("projectVersion")
            };
            man["pak"] = new JObject { ["file"] = pakName, ["sha256"] = result.PakSha256, ["bytes"] = result.PakBytes, ["pakVersion"] = 8, ["mount"] = "../../../" };
            man["files"] = new List<object>();
            foreach (var f in plan.Files.Values)
            {
                // The hash and size are taken from the encoded bytes actually packed, and
                // binSha256 records the vanilla source bin that the file was patched from.
                var e = new JObject { ["path"] = f.Path, ["sha256"] = Hex.Sha256(files[f.Path]), ["bytes"] = files[f.Path].Length, ["pack"] = f.Pack, ["bin"] = f.Bin, ["binSha256"] = v.BinSha256(f.Pack, f.Bin) };
                ((List<object>)man["files"]).Add(e);
            }
            if (hasRecords)
            {
                foreach (var f in records.Files.Values)
                {
                    // Record files are listed after the patched files and additionally carry their
                    // part.
                    var e = new JObject { ["path"] = f.Path, ["sha256"] = Hex.Sha256(files[f.Path]), ["bytes"] = files[f.Path].Length, ["pack"] = f.Pack, ["bin"] = f.Bin, ["binSha256"] = v.BinSha256(f.Pack, f.Bin), ["part"] = f.Part };
                    ((List<object>)man["files"]).Add(e);
                }
            }
            man["edits"] = new List<object>();
            foreach (var rep in plan.Report)
            {
                var e = new JObject
                {
                    ["edit"] = rep.Edit.EditId, ["pack"] = rep.Edit.Pack, ["bin"] = rep.Edit.Bin, ["root"] = rep.Edit.Root,
                    ["path"] = new List<object>(rep.Edit.Path)
                };
                // fieldId is written only for edits that had one.
                if (rep.Edit.FieldId != null) e["fieldId"] = rep.Edit.FieldId;
                e["vanilla"] = rep.Vanilla; e["written"] = rep.Text; e["result"] = rep.Result;
                ((List<object>)man["edits"]).Add(e);
            }
            // Record metadata is copied only when extra holds recordsHash, which Build sets
            // whenever a record plan exists.
            if (extra != null && extra.Has("recordsHash"))
            {
                man["recordsHash"] = extra["recordsHash"];
                man["needsPacks"] = extra["needsPacks"];
                if (extra.Has("world")) man["world"] = extra["world"];
                if (extra.Bool("stub", false)) man["stub"] = true;
            }
            if (hasRecords)
            {
                var list = new List<object>();
                var sidsManifest = new JObject();
                foreach (var rw in records.Records)
                {
                    var o = new JObject { ["id"] = rw.RecordId, ["kind"] = rw.Kind, ["class"] = rw.Class, ["sid"] = rw.Sid };
                    var ws = new List<object>();
                    foreach (var rt in rw.Roots)
                    {
                        ws.Add(new JObject { ["file"] = rt[0], ["root"] = rt[1] });
                        // Each root's third value decides the SID type it is grouped under, and
                        // the root name is added to that type's list in "sids".
                        string sk = SidUniverse.TypeOf(rt[2]);
                        var arr = sidsManifest.Arr(sk);
                        if (arr == null) { arr = new List<object>(); sidsManifest[sk] = arr; }
                        arr.Add(rt[1]);
                    }
                    o["written"] = ws;
                    var worldElements = new List<object>();
                    // A block's Elems and RecordIds run in parallel by index, so only the elements
                    // at positions owned by this record are listed.
                    foreach (var blk in records.World.Blocks)
                        if (blk.RecordIds.Contains(rw.RecordId))
                            for (int k = 0; k < blk.Elems.Count; k++) if (blk.RecordIds[k] == rw.RecordId)
                                worldElements.Add(new JObject { ["file"] = blk.File, ["root"] = blk.Root, ["list"] = blk.List, ["element"] = blk.Elems[k] });
                    if (worldElements.Count > 0) o["worldElements"] = worldElements;
                    // Only clones list their name and description text keys.
                    if (rw.Kind == "clone") o["textKeys"] = new List<object> { rw.NameKey, rw.DescKey };
                    if (rw.Elems.Count > 0)
                    {
                        var els = new List<object>();
                        foreach (var el in rw.Elems) els.Add(new JObject { ["file"] = el[0], ["generator"] = el[1], ["element"] = el[2] });
                        o["elements"] = els;
                    }
                    list.Add(o);
                }
                man["records"] = list;
                man["sids"] = sidsManifest;
                // Each of the three lists is deduplicated and sorted in ordinal order, and it is
                // written only when non-empty.
                foreach (var kv in new KeyValuePair<string, List<string>>[] { new KeyValuePair<string, List<string>>("ammoPairs", records.AmmoPairs), new KeyValuePair<string, List<string>>("ammoSetups", records.AmmoSetups), new KeyValuePair<string, List<string>>("weaponBases", records.WeaponBases) })
                    if (kv.Value.Count > 0)
                    {
                        var dedup = new List<string>();
                        foreach (var s in kv.Value) if (!dedup.Contains(s)) dedup.Add(s);
                        dedup.Sort(StringComparer.Ordinal);
                        man[kv.Key] = new List<object>(dedup);
                    }
                // The texts entry records the sidecar's hash and the number of text keys.
                if (records.Sidecar != null)
                    man["texts"] = new JObject { ["file"] = records.SidecarPath, ["sha256"] = Hex.Sha256(records.Sidecar), ["keys"] = records.Texts.Count };
            }
            // These flags are constant, since reaching this line means the round-trip, self-check
            // and read-back checks all passed.
            man["checks"] = new JObject { ["roundTrip"] = true, ["simulated"] = true, ["readBack"] = true };
            string manPath = Path.Combine(outDir, "build.json");
            // build.json is written here, and Build may overwrite it after writing the model trio.
            File.WriteAllBytes(manPath, Json.WriteBytes(man));
            result.Manifest = man;
            result.ManifestPath = manPath;               // written by the caller as the LAST step, after the trio
            return result;
        }
    }
}
