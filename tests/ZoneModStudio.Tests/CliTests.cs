/*
 * Runs the zms command line in-process against a fake game and checks exit codes and printed text.
 * The verbs covered include index, find, show and dump, project edits and their text round trip,
 * value refusals, builds and the install lifecycle, interrupted-install recovery, log matching,
 * sample paks, tables, and output folders inside the game. The fixture runs the index verb once,
 * and every test calls Zms, which adds the shared data root and English. Out gives every output a
 * unique path, so tests on the same fixture never reuse a file. Tests treat 0 as success, and 2
 * comes back for refused values, inputs and folders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;
using ZoneModStudio.Cli;
using ZoneModStudio.Core.Archive;
using ZoneModStudio.Core.Install;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Safety;
using ZoneModStudio.Core.Text;
using ZoneModStudio.Stubs;

namespace ZoneModStudio.Tests {
    // A fake game indexed by the index verb into a data root beside it.
    public sealed class CliFixture : FakeGameDir {
        /// <summary>
        /// Text printed by the fixture's index run, checked later for the record and node counts.
        /// </summary>
        public readonly string IndexOut;
        public CliFixture() { Assert.Equal(0, CliTests.Zms(Data, out IndexOut, "index", "--game-root", Game)); }
    }

    /// <summary>
    /// xUnit does not run tests of one collection in parallel. One test changes the process-wide
    /// current folder, and several install into the same game folder.
    /// </summary>
    [Collection("cli")]
    public class CliTests : IClassFixture<CliFixture> {
        readonly CliFixture fx;
        public CliTests(CliFixture f) { fx = f; }

        // What zms prints (out, then error) for argv run with the data root given and English texts.
        internal static int Zms(string data, out string text, params string[] argv) {
            // One writer takes both output and error, so the two streams appear in call order
            // within a single text.
            var w = new StringWriter();
            // The data root and language are appended after the verb's own arguments, so every
            // call gets them.
            int code = FakeGameDir.Zms(w, w, argv.Concat(new[] { "--data-root", data, "--lang", "en" }));
            text = w.ToString();
            return code;
        }
        int Zms(out string text, params string[] argv) { return Zms(fx.Data, out text, argv); }
        /// <summary>
        /// The file name is the given name, a dash and six characters of a new Guid, under the
        /// fixture's Dir; for example "b1-" and six hex digits.
        /// </summary>
        string Out(string name) { return Path.Combine(fx.Dir, name + "-" + Guid.NewGuid().ToString("N").Substring(0, 6)); }

        // new, then a price on the rifle; the project's path.
        string NewProject(string mod, string cost) {
            string p = Out(mod) + ".zmsproj", t;
            // The first edit every project gets is the rifle's cost. Later tests refer to it as
            // edit e1 and by its 25000.
            Assert.Equal(0, Zms(out t, "new", p, "--name", mod));
            Assert.Equal(0, Zms(out t, "set", p, "FakeRifle", "item.cost", cost));
            return p;
        }

        [Fact]
        public void Help_and_locate_answer_without_an_install() {
            string t;
            // With no arguments the usage text is printed and the exit code is 1.
            Assert.Equal(1, Zms(out t));
            Assert.Contains("cli index [--game-root DIR]", t);
            Assert.Contains(Zms(out t, "locate"), new[] { 0, 2 });   // no install found is an answer, not a crash
        }

        [Fact]
        public void Index_find_show_dump_and_decoder_read_the_fake_game() {
            Assert.Contains("records: 70; nodes: 496; items named 30/32", fx.IndexOut);
            string t;
            Assert.Equal(0, Zms(out t, "index", "--game-root", fx.Game));
            // A second index run over the same game finds its cache current and rebuilds nothing.
            Assert.Contains("already up to date", t);
            Assert.Equal(0, Zms(out t, "find", "fake rifle"));
            Assert.Contains("ItemPrototypes:FakeRifle ", t);
            Assert.Equal(0, Zms(out t, "show", "FakeRifle"));
            Assert.Contains("base:WeaponData/WeaponAttributesPrototypes:FakeRifle_Player", t);
            // show also lists the records that inherit from the one shown, here the variant.
            Assert.Contains("-- inheritors (1): base:FakeRifleVariant", t);
            string dump = Out("dump"), all = Out("all");
            Assert.Equal(0, Zms(out t, "dump", "--out", dump));
            // --all decodes every cfg.bin, and the loop below checks that both dumps hold the same
            // decoded files.
            Assert.Equal(0, Zms(out t, "dump", "--all", "--out", all, "--game-root", fx.Game));
            Assert.Contains("15 cfg.bin decoded to text", t);
            foreach (string d in new[] { dump, all }) {
                Assert.Contains("FakeRifle_Player", File.ReadAllText(Path.Combine(d, "base", "WeaponData", "WeaponAttributesPrototypes.cfg.txt")));
                string items = File.ReadAllText(Path.Combine(d, "base", "ItemPrototypes.cfg.txt"));
                Assert.Contains("FakeRifleVariant : struct.begin {refkey=FakeRifle}", items);
                Assert.Contains("Burn = 20.0", items);
            }
            foreach (string verb in new[] { "decoder test", "oodle" }) {
                // Each verb string is split on spaces, so "decoder test" becomes two words. Both
                // spellings must print the same decoder result.
                Assert.Equal(0, Zms(out t, (verb + " --game-root " + fx.Game).Split(' ')));
                Assert.Contains("OK: decodes ItemPrototypes.cfg.bin", t);
            }
        }

        [Fact]
        public void A_project_takes_edits_lists_them_and_round_trips_them_as_text() {
            string p = NewProject("TextMod", "25000"), t, file = Out("mod") + ".txt", cwd = Environment.CurrentDirectory;
            // set and unset take the project's path relative to the current folder too
            Environment.CurrentDirectory = fx.Dir;
            try {
                // The bare file name resolves against fx.Dir, where NewProject put the project.
                Assert.Equal(0, Zms(out t, "set", Path.GetFileName(p), "FakeSuit", "Protection/Burn", "30"));
                Assert.Equal(0, Zms(out t, "edits", p));
                Assert.Contains("2 edit(s)", t);
                Assert.Contains("FakeSuit/Protection/Burn  20.0 -> 30.0", t);
                // e2 is the suit's Burn edit. Removing it a second time matches nothing and
                // returns 1.
                Assert.Equal(0, Zms(out t, "unset", Path.GetFileName(p), "e2"));
                Assert.Equal(1, Zms(out t, "unset", p, "e2"));
            } finally { Environment.CurrentDirectory = cwd; }
            Assert.Equal(0, Zms(out t, "text", "export", p, file));
            // Changing 25000 to 27000 alters the rifle edit. The appended line, in the export's
            // "Name (Key) · Field = value" form, adds a pistol edit, giving one added and one
            // changed.
            File.WriteAllText(file, File.ReadAllText(file).Replace("25000", "27000") + "Fake pistol (FakePistol) · Weight = 1.5\n");
            Assert.Equal(0, Zms(out t, "text", "apply", p, file));
            Assert.Contains("applied: added 1, changed 1, removed 0", t);
            Assert.Equal(0, Zms(out t, "edits", p));
            // The left side stays the game value, 10000, whatever the project held before.
            Assert.Contains("FakeRifle/Cost  10000.0 -> 27000.0", t);
            Assert.Contains("FakePistol/Weight  1.1 -> 1.5", t);
        }

        // A value set cannot take is told in one sentence, the one the window shows, after the shared-record line.
        [Fact]
        public void Set_tells_why_it_refuses_a_value_in_one_sentence() {
            string p = NewProject("BadMod", "25000"), t;
            // Each pair is an input and the sentence expected last. "×2000" multiplies the game
            // magazine of 30 to 60000, which is above 255.
            foreach (var c in new[] { new[] { "12.5", "A whole number is expected." }, new[] { "×2000", "60000 is above the maximum, 255" } }) {
                Assert.Equal(2, Zms(out t, "set", p, "FakeRifle", "weapon.magazine", c[0]));
                // Exit 2, and the text ends with the shared-record line naming FakeDlcRifle, then
                // the one refusal sentence.
                Assert.EndsWith("FakeDlcRifle" + Environment.NewLine + c[1] + Environment.NewLine, t);
            }
        }

        [Fact]
        public void A_field_the_variant_inherits_is_shown_set_listed_exported_and_built_on_the_variant() {
            string p = Out("InhMod") + ".zmsproj", t, file = Out("inh") + ".txt", b = Out("inh");
            Assert.Equal(0, Zms(out t, "show", "FakeRifleVariant"));
            // The variant shows weight 3.3 with its own record and field path, plus a note that
            // the value is inherited from FakeRifle.
            Assert.Matches(@"item\.weight +Weight, kg +3\.3 [^\n]*\n +base:ItemPrototypes:FakeRifleVariant  Weight\n +note: inherited from base:ItemPrototypes:FakeRifle\n", t);
            Assert.Equal(0, Zms(out t, "new", p, "--name", "InhMod"));
            Assert.Equal(0, Zms(out t, "set", p, "FakeRifleVariant", "item.weight", "4"));
            Assert.Equal(0, Zms(out t, "edits", p));
            // The edit sits on the variant itself, not on the rifle it inherits from.
            Assert.Contains("ok              BaseGame FakeRifleVariant/Weight  3.3 -> 4.0", t);
            Assert.Equal(0, Zms(out t, "text", "export", p, file));
            Assert.Contains("(FakeRifleVariant) · Weight = 4", File.ReadAllText(file));
            Assert.Equal(0, Zms(out t, "build", p, "--out", b));
            // The build's pak holds a single entry. Its patch block names only the variant, marked
            // bpatch, with the new weight written as 4.0.
            using (var pak = PakFile.Open(Path.Combine(b, "InhMod_P.pak")))
                Assert.Contains("FakeRifleVariant : struct.begin {bpatch}\n   Weight = 4.0\nstruct.end",
                    System.Text.Encoding.UTF8.GetString(pak.Read(pak.Entries.Single(), null, true)));
        }

        [Fact]
        public void A_build_is_installed_updated_rolled_back_removed_restored_and_purged() {
            string p = NewProject("LifeMod", "25000"), t, b1 = Out("b1"), b2 = Out("b2");
            // The mods folder inside the game is where install puts the build's pak.
            string mods = GameWriteGate.ModsDir(fx.Game), pak = Path.Combine(mods, "LifeMod_P.pak");
            Assert.Equal(0, Zms(out t, "build", p, "--out", b1));
            var man = Json.ReadFile(Path.Combine(b1, "build.json"));
            // The manifest records the value as written, with one decimal place: "25000" becomes
            // "25000.0".
            Assert.Equal("25000.0", ((JObject)man.Arr("edits")[0]).Str("written"));
            Assert.True(File.Exists(Path.Combine(b1, "LifeMod_P.pak")));
            // Raising the cost before the second build makes b2's pak differ from b1's, so update
            // and rollback can be told apart.
            Zms(out t, "set", p, "FakeRifle", "item.cost", "26000");
            Assert.Equal(0, Zms(out t, "build", p, "--out", b2));
            string g = fx.Game;
            // install takes a build.json, while update below takes the pak file directly.
            Assert.Equal(0, Zms(out t, "install", "--game", g, Path.Combine(b1, "build.json")));
            Assert.Equal(File.ReadAllBytes(Path.Combine(b1, "LifeMod_P.pak")), File.ReadAllBytes(pak));
            Assert.Equal(0, Zms(out t, "list", "--game", g));
            Assert.Contains("LifeMod_P.pak", t);
            Assert.Equal(0, Zms(out t, "update", "--game", g, Path.Combine(b2, "LifeMod_P.pak")));
            Assert.Equal(File.ReadAllBytes(Path.Combine(b2, "LifeMod_P.pak")), File.ReadAllBytes(pak));
            // Update keeps the replaced pak as a backup, which rollback then puts back.
            Assert.Contains("backups 1", t);
            Assert.Equal(0, Zms(out t, "rollback", "--game", g, "LifeMod"));
            Assert.Equal(File.ReadAllBytes(Path.Combine(b1, "LifeMod_P.pak")), File.ReadAllBytes(pak));
            Assert.Equal(0, Zms(out t, "remove", "--game", g, "LifeMod"));
            Assert.False(File.Exists(pak));
            // A removed mod can be restored. After uninstall, purge asks for --yes and exits 1
            // without it.
            Assert.Equal(0, Zms(out t, "restore", "--game", g, "LifeMod"));
            Assert.True(File.Exists(pak));
            Assert.Equal(0, Zms(out t, "uninstall", "--game", g, "LifeMod"));
            Assert.Equal(1, Zms(out t, "purge", "--game", g, "LifeMod"));
            Assert.Equal(0, Zms(out t, "purge", "--game", g, "LifeMod", "--yes"));
            Assert.Equal(2, Zms(out t, "restore", "--game", g, "LifeMod"));   // nothing left in the bin
            Assert.Contains("ZMS-E15", t);
        }

        // An install stopped after its rename leaves the journal; recover writes it forward.
        [Fact]
        public void Recover_finishes_an_interrupted_install() {
            string p = NewProject("CrashMod", "21000"), t, b = Out("b");
            Assert.Equal(0, Zms(out t, "build", p, "--out", b));
            // The hook throws right after the rename step, leaving the install half done with its
            // journal on disk.
            var env = new InstallEnv { AfterStep = s => { if (s == "rename") throw new InvalidOperationException("stopped"); } };
            Assert.Throws<InvalidOperationException>(() => new Installer(fx.Data, fx.Game, env).Install(Path.Combine(b, "CrashMod_P.pak"), Json.ReadFile(Path.Combine(b, "build.json")), false, false));
            // The first recover finishes the install forward. A second run finds nothing, and the
            // list shows the pak.
            Assert.Equal(0, Zms(out t, "recover", "--game", fx.Game));
            Assert.Contains("forward", t);
            Assert.Equal(0, Zms(out t, "recover", "--game", fx.Game));
            Assert.Contains("nothing to recover", t);
            Zms(out t, "list", "--game", fx.Game);
            Assert.Contains("CrashMod_P.pak", t);
            // Removing the mod keeps this install out of later tests on the shared game.
            Zms(out t, "remove", "--game", fx.Game, "CrashMod");
        }

        // The loader's log, in the lines PatchLog reads, naming the build's file and our value.
        [Fact]
        public void Patchlog_matches_a_log_that_names_the_mod() {
            string p = NewProject("LogMod", "26000"), t, b = Out("b"), log = Out("log") + ".log";
            Assert.Equal(0, Zms(out t, "build", p, "--out", b));
            // Path of the first built file from the manifest. The log line quotes it behind the
            // "../../../" mount prefix.
            string file = ((JObject)Json.ReadFile(Path.Combine(b, "build.json")).Arr("files")[0]).Str("path");
            // A timestamp and category prefix in the form each loader line carries.
            const string pre = "[2026.01.02-10.00.01:000][  0]LogParserNodePatching: ";
            File.WriteAllLines(log, new[] { "Log file open, 01/02/26 10:00:00",
                pre + "Verbose: Applying cfg file '../../../" + file + "' as patch to 'ItemPrototypes.cfg'",
                pre + "Verbose: Replacing node 'FakeRifle --> Cost': '10000.0' to '26000.0'" });
            Assert.Equal(0, Zms(out t, "patchlog", "--log", log, "--build", Path.Combine(b, "build.json")));
            // Tab-separated row: mod, record and field, whether it matched, and what the loader
            // did.
            Assert.Contains("LogMod\tFakeRifle/Cost\tyes\treplaced", t);
            Assert.Contains("replaced 1 of 1", t);
        }

        [Fact]
        public void Samples_and_proofc_write_their_paks() {
            string outDir = Out("samples"), t;
            Assert.Equal(0, Zms(out t, "samples", "--out", outDir));
            // Each line is a 64-character hex hash, two separator characters, then the file name
            // from column 66.
            var sums = File.ReadAllLines(Path.Combine(outDir, "SHA256SUMS"));
            Assert.Equal(10, sums.Length);
            foreach (string l in sums) Assert.Equal(l.Substring(0, 64), Hex.Sha256File(Path.Combine(outDir, l.Substring(66))));
            // outDir is reassigned inside the argument list, so the check below reads the proofc
            // output.
            Assert.Equal(0, Zms(out t, "proofc", "--out", outDir = Out("proofc")));
            Assert.Equal("ZmsProofC_P.pak", Json.ReadFile(Path.Combine(outDir, "ZmsProofC", "build.json")).Obj("pak").Str("file"));
        }

        [Fact]
        public void Table_and_asset_check_run_as_far_as_the_fake_game_goes() {
            string p = NewProject("TableMod", "25000"), t, csv = Out("t") + ".csv";
            Assert.Equal(0, Zms(out t, "table", "export", p, csv, "--rows", "weapon", "--format", "csv-en"));
            // A csv-en weapon row carries the ref, the English name, the project value 25000 and
            // the game value 10000.
            Assert.Contains("base:ItemPrototypes:FakeRifle,Fake rifle,25000,10000", File.ReadAllText(csv));
            // --dry-run checks the import without changing the project.
            Assert.Equal(0, Zms(out t, "table", "import", p, csv, "--dry-run"));
            // A missing .utoc file gives exit 2 with E04.
            Assert.Equal(2, Zms(out t, "asset", "check", Out("none") + ".utoc"));
            Assert.Contains("ZMS-E04", t);
        }

        // A magazine past its limit and a record repeated with other values are refused, each in words.
        [Fact]
        public void Table_import_words_a_value_past_its_limit_and_a_repeated_row() {
            string p = NewProject("RangeMod", "25000"), t, csv = Out("r") + ".csv";
            Assert.Equal(0, Zms(out t, "table", "export", p, csv, "--rows", "weapon", "--format", "csv-en"));
            var lines = File.ReadAllLines(csv).ToList();
            int rifle = lines.FindIndex(l => l.StartsWith("base:ItemPrototypes:FakeRifle,", StringComparison.Ordinal));
            // The rifle row is cut at its last ",30,30" and ",300,30" is put back, so only that 30
            // becomes 300, outside 1…255.
            lines[rifle] = lines[rifle].Substring(0, lines[rifle].LastIndexOf(",30,30", StringComparison.Ordinal)) + ",300,30";
            // A second FakeDlcRifle row with the cost changed from 20000 to 21000 repeats the
            // record with a different value.
            lines.Add(lines.Find(l => l.StartsWith("dlc1:ItemPrototypes:FakeDlcRifle,", StringComparison.Ordinal)).Replace(",20000,", ",21000,"));
            File.WriteAllLines(csv, lines);
            Assert.Equal(2, Zms(out t, "table", "import", p, csv, "--dry-run"));
            Assert.Contains("Fake rifle · Magazine size: Outside the allowed range: 1…255", t);
            Assert.Contains("FakeDlcRifle: The record is in rows ", t);
            // Both refusals are worded as range and repeat errors, not as parse failures.
            Assert.DoesNotContain("Not a number", t);
        }

        [Fact]
        public void Text_apply_names_the_record_a_misspelt_name_was_near() {
            string p = NewProject("NearMod", "25000"), t, file = Out("near") + ".txt";
            Assert.Equal(0, Zms(out t, "text", "export", p, file));
            // A misspelt name that matches no record makes apply exit 2 and suggest the closest
            // name.
            File.AppendAllText(file, "Fake rifel · Weight = 3\n");
            Assert.Equal(2, Zms(out t, "text", "apply", p, file));
            Assert.Contains("no record “Fake rifel” in this game; did you mean “", t);
        }

        // Every output folder inside the game is refused before anything is written.
        [Fact]
        public void Outputs_inside_the_game_are_refused_with_exit_2() {
            // The project is made outside the game, so only the --out folder is inside it.
            string inside = Path.Combine(fx.Game, FakeGame.GameDir, "out"), p = NewProject("InsideMod", "25000"), t;
            foreach (var argv in new[] { new[] { "dump", "--out", inside }, new[] { "build", p, "--out", inside },
                                          new[] { "samples", "--out", inside }, new[] { "proofc", "--out", inside } }) {
                Assert.Equal(2, Zms(out t, argv));
                Assert.Contains("ZMS-E11", t);
                Assert.Contains("refuses any folder inside the game", t);
            }
            // An index run with its data root inside the game is refused the same way.
            Assert.Equal(2, Zms(Path.Combine(fx.Game, "data"), out t, "index", "--game-root", fx.Game));
            Assert.Contains("--data-root refuses any folder inside the game", t);
            // Neither folder exists afterwards, so each refusal came before anything was written.
            Assert.False(Directory.Exists(inside) || Directory.Exists(Path.Combine(fx.Game, "data")));
        }
    }
}
