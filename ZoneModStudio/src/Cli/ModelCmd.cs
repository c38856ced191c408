/*
 * Runs the model and asset subcommands from parsed arguments, prints results to the console and
 * returns an exit code. Model routes on the first positional word; build and check both load the
 * project through LoadProject, copy its placement into the game index, open a ModelEnv over the
 * inspected install and convert models with ModelBuilds.BuildAll. Build writes files only after
 * the refuse callback has seen the out folder, while check writes nothing and also verifies the
 * record CFGs. Exit codes are 1 for usage errors, 2 for failed checks or unreadable input, and 3
 * for a blocked likeness verdict or a failed --nexus rights check.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using ZoneModStudio.Core;
using ZoneModStudio.Core.Archive;
using ZoneModStudio.Core.Assets;
using ZoneModStudio.Core.Build;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Edit;

using ZoneModStudio.Core.Import3d;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Game;
using ZoneModStudio.Core.Records;
using ZoneModStudio.Core.Rights;
using ZoneModStudio.Core.Text;
using ZoneModStudio.Core.Zen;

namespace ZoneModStudio.Cli
{
    /// Model conversion and the model-assets stage, as driven from the
    /// command line.
    internal static class ModelCmd
    {
        /// <summary>
        /// Only build and check call loadIndex; inspect and likeness never load the game index, and
        /// inspect does not touch the install either.
        /// </summary>
        public static int Model(Args a, string lang, Func<GameIndex> loadIndex,
            Func<string, GameInstall> inspect, Action<string, string> refuse)
        {
            // The word is lower-cased, so "Build" and "build" match alike; no positional argument
            // gives the empty string and falls to the usage text.
            switch (a.Pos.Count > 0 ? a.Pos[0].ToLowerInvariant() : "")
            {
                case "inspect":
                    if (a.Pos.Count < 2) { Console.Error.WriteLine("missing FILE"); return 1; }
                    return Inspect(a.Pos[1], lang);
                case "build": return Build(a, lang, loadIndex, inspect, refuse);
                case "check": return Check(a, lang, loadIndex, inspect);
                case "likeness":
                    if (a.Pos.Count < 2) { Console.Error.WriteLine("missing FILE"); return 1; }
                    return Likeness(a.Pos[1], a, lang, inspect);
                default:
                    Console.Error.WriteLine("model inspect FILE | "
                        + "model build --project P --asset aN [--out DIR] [--game-root DIR] [--nexus] | "
                        + "model check --project P [--game-root DIR] | model likeness FILE [--game-root DIR]");
                    return 1;
            }
        }

        // The 88.5 cm anchor is printed next to the size table so the number
        // in a report can never be mistaken for a chosen weapon size.
        public const double RifleLengthCm = 88.5;

        /// The rights check by itself: a verdict, with exit code 3 when the
        /// model is blocked and 2 when no game index is available to check.
        private static int Likeness(string file, Args a, string lang, Func<string, GameInstall> inspect)
        {
            // One stopwatch times three phases in turn (read, index, compare) by restarting before
            // each, so each printed figure covers only its own phase.
            var clock = Stopwatch.StartNew();
            var scene = ModelSource.Read(Path.GetFullPath(file));
            var readMs = clock.ElapsedMilliseconds;
            var install = inspect(a.Get("--game-root"));
            // A null schema set for this executable's hash means the live game cannot be decoded,
            // so the saved likeness data under the data root is used instead.
            var schemas = SchemaSet.ForExe(install.ExeSha256);
            clock.Restart();
            GameLikeness ga;
            using (var decoders = new DecoderSet())
                ga = schemas == null ? GameLikeness.FromSaved(CliEntry.DataRootDir)
                : GameLikeness.Open(CliEntry.DataRootDir, install.Root, install.ExeSha256, decoders, schemas,
                    System.Threading.CancellationToken.None);
            var indexMs = clock.ElapsedMilliseconds;
            // With no likeness data at all the verdict cannot be made, so this exits 2 rather than
            // reporting a false "no match".
            if (ga == null || ga.Empty) { Console.Error.WriteLine(Strings.Get(lang, "rights.block.nocheck")); return 2; }
            clock.Restart();
            var result = ga.Compare(scene, null, null);
            var compareMs = clock.ElapsedMilliseconds;
            Console.WriteLine("model: " + scene.TriangleCount.ToString(CultureInfo.InvariantCulture) + " triangles, "
                + scene.PartNames().Count.ToString(CultureInfo.InvariantCulture) + " parts, read in "
                + readMs.ToString(CultureInfo.InvariantCulture) + " ms");
            Console.WriteLine("game index: " + ga.Describe() + ", ready in "
                + indexMs.ToString(CultureInfo.InvariantCulture) + " ms");
            Console.WriteLine("check " + result.Check + ": " + result.Units.ToString(CultureInfo.InvariantCulture)
                + " parts and pieces compared in " + compareMs.ToString(CultureInfo.InvariantCulture) + " ms");
            foreach (var h in result.Hits)
            {
                // A hit of tier "block" gets the vanilla-part message; any other tier gets the
                // lookalike message.
                var key = h.Tier == "block" ? "rights.block.vanilla" : "rights.block.lookalike";
                Console.WriteLine("  " + h.Tier + ": " + string.Format(CultureInfo.InvariantCulture,
                    Strings.Get(lang, key), RightsText.PartName(h, lang), RightsText.GameName(h.Package))
                    + " [" + h.Tris.ToString(CultureInfo.InvariantCulture) + " tris, " + h.GamePart + "]");
            }
            if (ga.Check == "v2") Console.WriteLine("note: " + Strings.Get(lang, "rights.check.v2"));
            // Blocked takes precedence over ask; only a blocked result changes the exit code, so
            // an "ask" verdict still returns 0.
            Console.WriteLine(result.Blocked ? "result: blocked" : result.Asks ? "result: ask" : "result: no match");
            return result.Blocked ? 3 : 0;
        }

        /// <summary>
        /// Expects exactly the form "asset check PATH"; any other first word or a missing path
        /// prints the usage and returns 1.
        /// </summary>
        public static int Asset(Args a, string lang)
        {
            if (a.Pos.Count < 2 || !string.Equals(a.Pos[0], "check", StringComparison.OrdinalIgnoreCase))
            { Console.Error.WriteLine("asset check UTOC"); return 1; }
            var path = Path.GetFullPath(a.Pos[1]);
            var report = new AssetCheckReport();
            using (var decoders = new DecoderSet())
            {
                // Container-wide checks go into the report first, then one pair of rows is added
                // per package read below.
                report.Merge(AssetCheck.Container(path, null, decoders));
                using (var container = IoStoreReader.Open(path, decoders))
                    for (int i = 0; i < container.Ids.Count; i++)
                    {
                        // Ids whose byte at offset 11 is not 1 are skipped and never read.
                        if (container.Ids[i][11] != 1) continue;
                        var raw = container.Read(container.Ids[i]);
                        // The hex id is the fallback name, so a package that fails to parse is
                        // still reported under a readable key.
                        string name = Hex.Upper(container.Ids[i]);
                        try
                        {
                            var pkg = ZenPackage.Parse(raw);
                            name = pkg.PackageName ?? name;
                            // AC06 passes only when re-serializing the parsed package reproduces
                            // the stored bytes exactly.
                            report.Add("AC06", Bytes.Equal(pkg.Serialize(), raw), name, "parses and writes back the same bytes");
                            // The length guard makes a package shorter than four bytes fail AC11
                            // instead of throwing from BitConverter.
                            report.Add("AC11", raw.Length >= 4 && BitConverter.ToUInt32(raw, raw.Length - 4) == 0x9E2A83C1, name, "ends with C1832A9E");
                        }
                        catch (Exception e) { report.Add("AC06", false, name, e.Message); }
                    }
            }
            foreach (var row in report.Rows) Console.WriteLine(row.ToString());
            Console.WriteLine(report.Ok ? "ALL PASS" : "SOME FAILED");
            // Exit 2 when any row in the merged report failed, 0 otherwise.
            return report.Ok ? 0 : 2;
        }

        /// Reads the named model file and prints what the import would bring;
        /// a failed read is explained in the user's language.
        private static int Inspect(string file, string lang)
        {
            ZoneModStudio.Core.Import3d.Scene scene;
            // Only ZmsException is turned into a message and exit code 2; other exceptions
            // propagate to the caller.
            try { scene = ModelSource.Read(Path.GetFullPath(file)); }
            catch (ZmsException e)
            {
                // The extra explanation may be null and is then left out.
                var note = ModelText.Reason(e, lang);
                Console.Error.WriteLine(e.Describe(lang));
                if (note != null) Console.Error.WriteLine(note);
                return 2;
            }
            Console.WriteLine("format: " + scene.Format);
            Console.WriteLine("generator: " + (scene.Generator ?? "-"));
            Console.WriteLine("copyright: " + (scene.Copyright ?? "-"));
            Console.WriteLine("triangles: " + scene.TriangleCount.ToString(CultureInfo.InvariantCulture));
            Console.WriteLine("materials: " + scene.Materials.Count.ToString(CultureInfo.InvariantCulture));
            foreach (var m in scene.Materials)
                Console.WriteLine("  " + m.Name + (m.BaseImage >= 0 ? " base" : "") + (m.NormalImage >= 0 ? " normal" : "")
                    + (m.Rough.Image >= 0 ? " rough" : "") + (m.Ao.Image >= 0 ? " ao" : ""));
            Console.WriteLine("textures: " + scene.TextureCount.ToString(CultureInfo.InvariantCulture));
            Console.WriteLine("parts: " + scene.PartNames().Count.ToString(CultureInfo.InvariantCulture));
            foreach (var n in scene.PartNames())
            {
                // Part names are slash-separated paths; the split segments give the mapper the
                // whole hierarchy to guess from.
                var chain = n.Split('/');
                var target = PartMapper.GuessChain(chain, null);
                Console.WriteLine("  " + n + " -> " + target.Code + (target.Word != null ? " (" + target.Word + ")" : ""));
            }
            // The model's largest extent is compared against the rifle length for each candidate
            // unit; the table prints every candidate with at most three decimals next to the best
            // guess.
            var guess = Units.Guess(scene.MaxExtent(), RifleLengthCm);
            var sizes = new List<string>();
            foreach (var p in guess.Table) sizes.Add(p.Key + " " + p.Value.ToString("0.###", CultureInfo.InvariantCulture));
            Console.WriteLine("units: " + guess.Best + " (size against a "
                + RifleLengthCm.ToString(CultureInfo.InvariantCulture) + " cm rifle: "
                + string.Join(", ", sizes.ToArray()) + ")");
            if (scene.HadRig) Console.WriteLine("note: skins and animations in the file are not used");
            return 0;
        }

        private static Project LoadProject(Args a)
        {
            // An explicit --project wins; otherwise the second positional is used, because the
            // first is the subcommand word.
            var pos = a.Get("--project") ?? (a.Pos.Count > 1 ? a.Pos[1] : null);
            if (pos == null) throw new ZmsException("E21", "--project P is required", null);
            return Project.Load(Path.GetFullPath(pos));
        }

        /// `model build` converts the project's models (optionally only those
        /// of one asset) and writes the container trio and the credits into
        /// the out folder.
        private static int Build(Args a, string lang, Func<GameIndex> loadIndex,
            Func<string, GameInstall> inspect, Action<string, string> refuse)
        {
            var project = LoadProject(a);
            string asset = a.Get("--asset");
            var index = loadIndex();
            index.Placement = project.Placement;
            var install = inspect(a.Get("--game-root"));
            // With no --out, output goes to build/<mod key> under the project folder, or under the
            // current folder when the project has none.
            string outDir = a.Get("--out") ?? Path.Combine(project.ProjectDir ?? ".", "build", PackageSet.ModKeyOf(project.Id));
            var out2 = Path.GetFullPath(outDir);
            // The out folder goes through the caller's refusal check before
            // anything is written.
            refuse.Invoke(out2, "model build --out");
            // The folder is created only after the refuse callback has returned.
            Directory.CreateDirectory(out2);
            using (var env = ModelEnv.Open(install, index, null))
            {
            var all = ModelBuilds.BuildAll(project, index, env, new Progress<string>(k =>
                Console.WriteLine(Strings.Get(lang, k))), System.Threading.CancellationToken.None,
                r => asset == null || r.ModelAssetId == asset);
            // An id that no weapon uses yields zero results and exit 1 before anything is written.
            if (all.Results.Count == 0)
            { Console.Error.WriteLine("no weapon of the project uses " + (asset ?? "a model")); return 1; }
            // The --nexus rights check runs after conversion but before WriteTrio, so a refusal
            // returns 3 with no container or credits written.
            if (a.Has("--nexus") && !CliEntry.NexusRightsOk(project, index, env)) return 3;
            ModelBuilds.WriteTrio(all, project, env, out2, null);
            RightsChecks.WriteCredits(project, out2);
            bool ok = true;
            // Every asset report is printed, and ok stays true only if all of them passed; the
            // final code also needs the combined check to pass.
            foreach (var part in all.Reports)
            {
                Console.WriteLine("-- " + part.Key);
                foreach (var row in part.Value.Rows) Console.WriteLine(row.ToString());
                ok &= part.Value.Ok;
            }
            foreach (var row in all.Check.Rows) Console.WriteLine(row.ToString());
            foreach (var note in all.Notes)
            {
                // Notes of the form "prefix: key" keep the prefix verbatim and translate only the
                // rest, so "a1: key" prints "a1: " plus the localized text for "key".
                int at = note.IndexOf(": ", StringComparison.Ordinal);
                Console.WriteLine("note: " + (at < 0 ? ModelText.Note(note, lang) : note.Substring(0, at + 2) + ModelText.Note(note.Substring(at + 2), lang)));
            }
            Console.WriteLine("container: " + Path.Combine(out2, all.Stem + ".utoc")
                + " (" + all.Order.Count.ToString(CultureInfo.InvariantCulture)
                + " packages, id " + all.ContainerId.ToString("X16") + ")");
            // Files are already written at this point, so exit 2 reports failed checks on output
            // that exists.
            return ok && all.Check.Ok ? 0 : 2;
            }
        }

        /// Re-converts every model the project ships and reports the failing
        /// checks per asset, then validates the record CFGs, without writing
        /// a byte.
        private static int Check(Args a, string lang, Func<GameIndex> loadIndex, Func<string, GameInstall> inspect)
        {
            var project = LoadProject(a);
            var index = loadIndex();
            index.Placement = project.Placement;
            using (var env = ModelEnv.Open(inspect.Invoke(a.Get("--game-root")), index, null))
            {
                // No progress reporter and no filter: every model of the project is converted, in
                // memory only.
                var all = ModelBuilds.BuildAll(project, index, env, null, System.Threading.CancellationToken.None);
                bool assetOk = true;
                foreach (var part in all.Reports)
                {
                    foreach (var row in part.Value.Rows)
                        if (!row.Ok) Console.WriteLine(part.Key + ": " + row);
                    assetOk &= part.Value.Ok;
                }
                // Validate the CFGs the records step would emit, against the
                // game index, the project and this build.
                var plan = ModBuilder.PlanRecords(project, index, null, all.Cfgs);
                // A null plan counts as zero problems, so the CFG part then passes.
                var problems = plan == null ? new List<string>()
                    : RecordCheck.Verify(plan, null, index, plan.Files.Keys);
                foreach (var p in problems) Console.WriteLine("problem: " + p);
                Console.WriteLine((assetOk ? "assets: all pass" : "assets: some failed")
                    + "; cfg: " + problems.Count.ToString(CultureInfo.InvariantCulture) + " problem(s)");
                // Exit 0 only when all asset reports passed and no CFG problem was found,
                // otherwise 2.
                return assetOk && problems.Count == 0 ? 0 : 2;
            }
        }
    }
}
