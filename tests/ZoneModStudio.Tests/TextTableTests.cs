/*
 * Scans the build's C# sources for every text key the code names and every error code it throws,
 * and adds keys made from class lists, column roles and the own item fields. Each of them must
 * have text in both the uk and en tables, with the same {n} placeholders. Other tests check that
 * plural forms split into as many parts as Plural.Pick reads per language, and that goals, fields
 * and gate families in the bundled json name each other. TextTableCliTests runs find and a missing
 * project through the command line in each language and checks how the answer begins.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;
using ZoneModStudio.Cli;
using ZoneModStudio.Core.Present;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Tests {
    public class TextTableTests {
        static readonly string[] Langs = { "uk", "en" };
        // A literal key as the first text argument of a lookup, calls over several lines included,
        // or as a key the window looks up later: a note's, row's or action's key, a toast's, a keyboard row's.
        static readonly Regex KeyCall = new Regex(@"\b(?:Strings\.Get\((?:[^,()""]*,\s*)?|Strings\.Format\(\s*|Loc\.(?:Get|F)\(\s*|CountOf\([^,()""]*,\s*|TableReport\.F\(\s*lang\s*,\s*|(?:Text|Action|Label)Key\s*=\s*|Toast\(\s*""\w+""\s*,\s*|Add\((?=""(?:ui\.)?keys\.))""([A-Za-z][\w\-]*(?:\.[\w\-]+)+)""(?=\s*[,)}])");
        // The ids of the own item sheet's fields, whose labels are own.f.<id>.
        static readonly Regex OwnFieldId = new Regex(@"(?:\bF\(|Id = )""([\w.]+)""");
        /// <summary>
        /// An error code such as E21 in new ZmsException("E21") needs both err.E21.title and
        /// err.E21.why.
        /// </summary>
        static readonly Regex Thrown = new Regex(@"new\s+(?:[\w.]*\.)?ZmsException\(\s*""(E\d\d)""");
        static readonly Regex Placeholder = new Regex(@"\{\d+\}");

        static string Root() {
            var d = new DirectoryInfo(System.AppDomain.CurrentDomain.BaseDirectory);
            while (d != null && !File.Exists(Path.Combine(d.FullName, "ZoneModStudio.slnx"))) d = d.Parent;
            Assert.NotNull(d);
            return d.FullName;
        }

        // The build's sources: the two trees without the 0.2.3 copies the project files leave out, and without smoke runs.
        static IEnumerable<string> Sources(string root) {
            var left = new HashSet<string>();
            foreach (var proj in new[] { "ZoneModStudioCore/ZoneModStudioCore.csproj", "ZoneModStudio/src/App/ZoneModStudio.csproj" }) {
                string text = File.ReadAllText(Path.Combine(root, proj));
                // Finds the Compile Remove that follows the "0.2.3 copies" note in each project
                // file; the listed files are resolved from that project's own folder.
                var m = Regex.Match(text, @"0\.2\.3 copies[^\n]*\n\s*<Compile Remove=""([^""]+)""");
                foreach (var f in m.Groups[1].Value.Split(';'))
                    left.Add(Path.GetFullPath(Path.Combine(root, Path.GetDirectoryName(proj), f)));
            }
            return new[] { "ZoneModStudio/src", "ZoneModStudioCore/src" }
                .SelectMany(d => Directory.GetFiles(Path.Combine(root, d), "*.cs", SearchOption.AllDirectories))
                .Where(f => !Path.GetFileName(f).Contains("Smoke") && !left.Contains(Path.GetFullPath(f)));
        }

        [Fact]
        public void Every_key_the_code_names_has_text_in_both_tables_with_the_same_placeholders() {
            var keys = new SortedSet<string>();
            string root = Root();
            foreach (var file in Sources(root)) {
                // Whole-line comments are dropped, so a key that appears only in a comment is not
                // required. Joining with newlines keeps lookups that span lines matchable, and a
                // key must hold a dot, so "ui.save" is taken and "save" is not.
                string code = string.Join("\n", File.ReadAllLines(file).Where(l => !l.TrimStart().StartsWith("//")));
                foreach (Match m in KeyCall.Matches(code)) keys.Add(m.Groups[1].Value);
                foreach (Match m in Thrown.Matches(code)) { keys.Add("err." + m.Groups[1].Value + ".title"); keys.Add("err." + m.Groups[1].Value + ".why"); }
            }
            // The own item fields are read from the file's text, since their ids appear as F("…")
            // or Id = "…", not as lookups.
            foreach (Match m in OwnFieldId.Matches(File.ReadAllText(Path.Combine(root, "ZoneModStudio/src/Core/Records/OwnFields.cs")))) keys.Add("own.f." + m.Groups[1].Value);
            foreach (var p in ZoneModStudio.Core.Records.OwnFields.Protections) keys.Add("own.f.armor.protection." + p);
            // Keys built from a class or a column role of the lists the code offers.
            foreach (var c in ZoneModStudio.Core.Index.ItemClasses.WeaponClasses.Concat(new[] { "suit", "helmet" }).Concat(ZoneModStudio.Core.Index.ClassStats.ItemClasses))
                foreach (var k in new[] { "tbl.cls." + c, "ui.class." + c, "class." + c + ".in", "class." + c + ".any", "class." + c + ".name" }) keys.Add(k);
            // One key per column role in the table code's list.
            foreach (var r in ZoneModStudio.Core.Table.ColumnKey.Roles) keys.Add("tbl.role." + r);
            // A floor on the count, so that a scan finding almost nothing cannot pass by having
            // nothing to check.
            Assert.True(keys.Count > 1000, "the source scan found only " + keys.Count + " keys");
            // A lookup that returns the key itself counts as missing text for that language.
            var missing = keys.SelectMany(k => Langs.Where(l => Strings.Get(l, k) == k).Select(l => l + ":" + k)).ToList();
            Assert.True(missing.Count == 0, "missing texts: " + string.Join(", ", missing));
            // Compares sorted lists of placeholders, so the order may differ between languages but
            // each {n} must appear equally often: "{1} з {0}" matches "{0} of {1}".
            var unlike = keys.Where(k => !Placeholder.Matches(Strings.Get("uk", k)).Cast<Match>().Select(x => x.Value).OrderBy(x => x)
                .SequenceEqual(Placeholder.Matches(Strings.Get("en", k)).Cast<Match>().Select(x => x.Value).OrderBy(x => x))).ToList();
            Assert.True(unlike.Count == 0, "placeholders differ between uk and en: " + string.Join(", ", unlike));
        }

        [Fact]
        public void Plural_forms_have_the_shape_Plural_Pick_reads() {
            // uk has three forms: 5 takes the third and 22 the second; en takes the first form for
            // 1.
            Assert.Equal("змін", Plural.Pick("uk", 5, Strings.Get("uk", "ui.forms.change")));
            Assert.Equal("зміни", Plural.Pick("uk", 22, Strings.Get("uk", "ui.forms.change")));
            Assert.Equal("change", Plural.Pick("en", 1, Strings.Get("en", "ui.forms.change")));
            // Every .forms. key in the en table must split on '|' into three parts in uk and two
            // in en.
            foreach (var key in Json.ParseObject(Strings.ResourceText("strings.en.json")).Keys.Where(k => k.Contains(".forms.")))
                foreach (var lang in Langs)
                    Assert.True(Strings.Get(lang, key).Split('|').Length == (lang == "uk" ? 3 : 2), lang + ":" + key);
        }

        [Fact]
        public void Goals_name_catalogued_fields_and_fields_name_gate_families() {
            var fields = Json.ParseObject(Strings.ResourceText("fields.json")).Arr("fields").Cast<JObject>().ToList();
            var ids = new HashSet<string>(fields.Select(f => f.Str("id")));
            var families = new HashSet<string>(Json.ParseObject(Strings.ResourceText("gates.json")).Arr("families").Cast<JObject>().Select(f => f.Str("id")));
            foreach (JObject g in Json.ParseObject(Strings.ResourceText("aliases.json")).Arr("goals")) {
                // Every field a goal names, and its "instead" field when there is one, must be in
                // the field catalogue.
                foreach (string f in g.Arr("fields")) Assert.Contains(f, ids);
                if (g.Str("instead") != null) Assert.Contains(g.Str("instead"), ids);
                // Each goal's title must have text in both languages.
                foreach (var lang in Langs) Assert.NotEqual("goal." + g.Str("id") + ".title", Strings.Get(lang, "goal." + g.Str("id") + ".title"));
            }
            // Every field's family must be one of the gate families.
            foreach (var f in fields) Assert.Contains(f.Str("family"), families);
        }
    }

    // The command line in each language on the fake game (CliFixture: indexed by the index verb).
    [Collection("cli")]
    public class TextTableCliTests : IClassFixture<CliFixture> {
        readonly CliFixture fx;
        public TextTableCliTests(CliFixture f) { fx = f; }

        string Run(params string[] argv) {
            var w = new StringWriter();
            // Output and errors go to the same writer, and the exit code is ignored, so each
            // assert reads whatever the command printed.
            FakeGameDir.Zms(w, w, argv.Concat(new[] { "--data-root", fx.Data }));
            return w.ToString();
        }

        [Theory]
        [InlineData("uk", "Зброя ", "goal: Шкода зброї - weapon.damage", "ZMS-E22 Не вдається прочитати файл. Файл відсутній")]
        [InlineData("en", "Weapon ", "goal: Weapon damage - weapon.damage", "ZMS-E22 The file cannot be read. The file is missing")]
        public void Search_and_a_missing_project_read_in_the_chosen_language(string lang, string kind, string goal, string error) {
            Assert.StartsWith(kind, Run("find", "fake rifle", "--lang", lang));
            Assert.Contains(goal, Run("find", "damage", "--lang", lang));
            // A project path that does not exist, so the answer begins with the E22 text in the
            // chosen language.
            Assert.StartsWith(error, Run("edits", Path.Combine(fx.Dir, "missing.zmsproj"), "--lang", lang));
        }
    }
}
