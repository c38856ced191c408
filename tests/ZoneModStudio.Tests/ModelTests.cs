/*
 * Runs the model and asset commands of the command line against the game directory that
 * FakeModelGame sets up. The inspect, likeness and refusal tests write small OBJ and GLB files and
 * read the printed report and the exit code. The build, check and asset-check tests all work on
 * one project, which MakeProject creates on first use. Built keeps the one build result, so the
 * build and asset-check tests share a container instead of building twice. Cli runs the entry
 * point with the data root and English appended and captures both output streams.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.IO;
using System.Text;
using Xunit;
using ZoneModStudio.Cli;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Game;
using ZoneModStudio.Core.Import3d;
using ZoneModStudio.Core.Records;
using ZoneModStudio.Stubs;

namespace ZoneModStudio.Tests
{
    // The model and asset verbs of the command line, run as the command line runs them, on model
    // files made here and on the fake game (stubs/FakeGame, whose exe schema the library embeds).
    public sealed class FakeModelGame : FakeGameDir
    {
        /// <summary>
        /// The project file's path; MakeProject takes the file's existence as the sign that the
        /// project is already made.
        /// </summary>
        public string Project { get { return Path.Combine(Dir, "proj", "ModelRifle.zmsproj"); } }
        /// <summary>
        /// The single build result: null until Built first runs the build, and returned as is after
        /// that.
        /// </summary>
        Tuple<int, string, string> built;

        /// <summary>The project of the model jobs, made once through the sheets' calls: an own weapon
        /// cloned from the fake rifle and a model of two boxes on it, its four points picked.</summary>
        public void MakeProject()
        {
            // Every test in the class shares this fixture, so only the first call makes the
            // project and later calls stop here.
            if (System.IO.File.Exists(Project)) return;
            bool fresh;
            // The index that the donor rifle is looked up in and that both drafts work against.
            var gi = Index(Game, Data, out fresh);
            var donor = gi.Get("base", FakeGame.Items, "FakeRifle");
            var p = ZoneModStudio.Core.Edit.Project.Create("ModelRifle", "", "", "");
            p.Save(Project);
            // The own weapon is a clone of the donor rifle with a name in each language; Commit
            // returns the record that the model draft is fitted to.
            var own = new OwnDraft(gi, p, donor);
            own.SetText("uk", true, "Гвинтівка");
            own.SetText("en", true, "Rifle");
            OwnRecord weapon = own.Commit(null);
            // Its material names an image whose bytes are no picture: the build bakes a flat colour and notes the file.
            File("gun.mtl", "newmtl Steel\nmap_Kd steel.png\n");
            File("steel.png", "not a picture");
            // Two boxes in one file. Receiver spans x 0 to 30, y -3 to 5 and z -2 to 2, and uses
            // vertices 1 to 8. Barrel spans x 30 to 80, y 0 to 2 and z -1 to 1; given first = 8,
            // it uses vertices 9 to 16.
            string obj = File("gun.obj", "mtllib gun.mtl\nusemtl Steel\no Receiver\n" + Box(0, -3, -2, 30, 5, 2, 0) + "o Barrel\n" + Box(30, 0, -1, 80, 2, 1, 8));
            using (var env = ModelEnv.Open(GameInstall.Inspect(Game, "manual", null, null), gi))
            {
                // The draft takes the templates the environment offers for the donor, so it must
                // be made and committed before the environment is disposed.
                var md = new ModelDraft(p, weapon, donor, env.TemplatesFor(gi, donor), env.Schema);
                md.LoadFile(obj);
                // Each picked point lies on a box face: muzzle at the barrel's far end (x 80),
                // front on the barrel's top (y 2), rear on the receiver's top (y 5) and trigger on
                // the receiver's bottom (y -3).
                md.SetPick("muzzle", new double[] { 80, 1, 0 });
                md.SetPick("front", new double[] { 76, 2, 0 });
                md.SetPick("rear", new double[] { 25, 5, 0 });
                md.SetPick("trigger", new double[] { 12, -3, 0 });
                md.Commit(gi);
            }
            // Writes the committed weapon and model into the project file saved above.
            p.Save();
        }

        /// <summary>
        /// Writes an axis-aligned box as OBJ text: eight corners, then six quad faces. Corner k
        /// takes x1 when bit 4 is set, y1 when bit 2 is set and z1 when bit 1 is set, so vertex 1
        /// (k = 0) is (x0, y0, z0) and vertex 8 (k = 7) is (x1, y1, z1). OBJ indices count across
        /// the whole file, so first must be the number of vertices written before this box.
        /// </summary>
        static string Box(double x0, double y0, double z0, double x1, double y1, double z1, int first)
        {
            var sb = new StringBuilder();
            for (int k = 0; k < 8; k++)
                sb.Append(string.Format(CultureInfo.InvariantCulture, "v {0} {1} {2}\n", (k & 4) != 0 ? x1 : x0, (k & 2) != 0 ? y1 : y0, (k & 1) != 0 ? z1 : z0));
            // Each group names the four corners of one side: "1 3 4 2" is k = 0, 2, 3, 1, all at
            // x0; "5 6 8 7" is the x1 side; the next two are y0 and y1, and the last two z0 and
            // z1.
            foreach (string f in new[] { "1 3 4 2", "5 6 8 7", "1 2 6 5", "3 7 8 4", "1 5 7 3", "2 4 8 6" })
            {
                sb.Append('f');
                // A face index is the corner's number within the box plus first, e.g. corner 3 of
                // the barrel becomes 11.
                foreach (string i in f.Split(' ')) sb.Append(' ').Append(int.Parse(i) + first);
                sb.Append('\n');
            }
            return sb.ToString();
        }

        /// <summary>model build of the project, run once: exit code, output, error output.</summary>
        public Tuple<int, string, string> Built(Func<string[], Tuple<int, string, string>> cli)
        {
            MakeProject();
            // The test class passes its own Cli in, because the fixture has no console of its own;
            // if the run throws, built stays null and the next call tries again.
            return built ?? (built = cli(new[] { "model", "build", "--project", Project, "--game-root", Game }));
        }

        public string File(string name, string text) { return File(name, Encoding.UTF8.GetBytes(text)); }

        public string File(string name, byte[] data)
        {
            // Every file goes to one folder, so a later call with the same name, such as gun.obj
            // here and in the inspect test, replaces the earlier bytes.
            string p = Path.Combine(Dir, "files", name);
            Directory.CreateDirectory(Path.GetDirectoryName(p));
            System.IO.File.WriteAllBytes(p, data);
            return p;
        }
    }

    [Collection("cli")]
    public class ModelTests : IClassFixture<FakeModelGame>
    {
        readonly FakeModelGame fx;
        public ModelTests(FakeModelGame f) { fx = f; }

        /// <summary>CliEntry.Run with the console caught: exit code, standard output, error output.</summary>
        Tuple<int, string, string> Cli(params string[] args)
        {
            var so = new StringWriter(); var se = new StringWriter();
            // The data root and English are added after the test's own arguments, so every run
            // reads the fixture's data and every asserted text is the English one.
            int code = FakeGameDir.Zms(so, se, args.Concat(new[] { "--data-root", fx.Data, "--lang", "en" }));
            return Tuple.Create(code, so.ToString(), se.ToString());
        }

        /// <summary>A .glb with one triangle in a node named Stock, and the given asset block.</summary>
        static byte[] Glb(string asset, string nodes = "\"nodes\":[{\"name\":\"Stock\",\"mesh\":0}],\"scenes\":[{\"nodes\":[0]}]")
        {
            // The buffer holds three vertices of three floats each, 3 × 3 × 4 = 36 bytes, which
            // matches the buffer's and the view's byteLength and the accessor's count of 3:
            // (0,0,0), (0.5,0,0) and (0,0.1,0).
            var bin = new MemoryStream();
            var bw = new BinaryWriter(bin);
            foreach (float f in new float[] { 0, 0, 0, 0.5f, 0, 0, 0, 0.1f, 0 }) bw.Write(f);
            // The JSON text is padded with spaces to a multiple of four bytes, as GLB chunks must
            // be; the 36-byte binary chunk already is one.
            string json = "{\"asset\":" + asset + ",\"buffers\":[{\"byteLength\":36}],\"bufferViews\":[{\"buffer\":0,\"byteLength\":36}],"
                + "\"accessors\":[{\"bufferView\":0,\"componentType\":5126,\"count\":3,\"type\":\"VEC3\"}],"
                + "\"meshes\":[{\"primitives\":[{\"attributes\":{\"POSITION\":0}}]}]," + nodes + "}";
            while (json.Length % 4 != 0) json += " ";
            var o = new MemoryStream();
            var w = new BinaryWriter(o);
            // The header is the magic, container version 2 and the total length: 12 header bytes,
            // plus 8 bytes before each chunk, plus both chunks. A 100-byte JSON text gives 12 + 8
            // + 100 + 8 + 36 = 164.
            w.Write(GlbReader.Magic); w.Write(2u); w.Write((uint)(12 + 8 + json.Length + 8 + 36));
            // Each chunk is its byte length, its type and its bytes, the JSON chunk first and the
            // binary chunk after it.
            w.Write((uint)json.Length); w.Write(0x4E4F534Au); w.Write(Encoding.ASCII.GetBytes(json));
            w.Write(36u); w.Write(0x004E4942u); w.Write(bin.ToArray());
            return o.ToArray();
        }

        /// <summary>
        /// Gives every triangle its own three vertices and shares none; n counts the vertices
        /// written so far, so the faces read "f 1 2 3", "f 4 5 6" and so on.
        /// </summary>
        static string Obj(IEnumerable<SrcVert[]> tris, string node)
        {
            var sb = new StringBuilder("o " + node + "\n");
            int n = 0;
            foreach (var t in tris)
            {
                foreach (var v in t) sb.Append(string.Format(CultureInfo.InvariantCulture, "v {0} {1} {2}\n", v.P[0], v.P[1], v.P[2]));
                sb.Append("f ").Append(n + 1).Append(' ').Append(n + 2).Append(' ').Append(n + 3).Append('\n');
                n += 3;
            }
            return sb.ToString();
        }

        [Fact]
        public void Inspect_obj_lists_its_parts_with_their_targets_and_the_unit()
        {
            // Receiver is one four-sided face, counted as two triangles, and Barrel is one
            // triangle, which gives the three triangles asserted below.
            string obj = fx.File("gun.obj", "o Receiver\nv 0 0 0\nv 30 0 0\nv 30 8 0\nv 0 8 0\nf 1 2 3 4\n"
                + "o Barrel\nv 30 3 0\nv 80 3 0\nv 80 4 1\nf 5 6 7\n");
            var r = Cli("model", "inspect", obj);
            Assert.Equal(0, r.Item1);
            Assert.Contains("format: obj", r.Item2);
            Assert.Contains("triangles: 3", r.Item2);
            Assert.Contains("parts: 2", r.Item2);
            Assert.Contains("Receiver -> jnt_offset (receiver)", r.Item2);
            Assert.Contains("Barrel -> jnt_barrel (barrel)", r.Item2);
            // 80 units read as cm are 0.904 of the 88.5 cm rifle, the nearest to 1.
            Assert.Contains("units: cm", r.Item2);
        }

        [Fact]
        public void Inspect_glb_reports_what_the_file_says_about_itself()
        {
            string glb = fx.File("stock.glb", Glb("{\"version\":\"2.0\",\"generator\":\"Test exporter\",\"copyright\":\"CC-BY Someone\"}"));
            var r = Cli("model", "inspect", glb);
            Assert.Equal(0, r.Item1);
            Assert.Contains("format: glb", r.Item2);
            Assert.Contains("generator: Test exporter", r.Item2);
            Assert.Contains("copyright: CC-BY Someone", r.Item2);
            Assert.Contains("Stock -> jnt_offset (stock)", r.Item2);
            // Half a metre read as m is far too big, read as cm far too small: the guess is m.
            Assert.Contains("units: m", r.Item2);
        }

        [Fact]
        public void Inspect_glb_without_a_scene_walks_each_child_once_under_its_parent()
        {
            // No scenes, and Stock is both a top-level node and Gun's child; "parts: 1" shows that
            // it is counted once, not once as a root and again under Gun.
            string glb = fx.File("tree.glb", Glb("{\"version\":\"2.0\"}",
                "\"nodes\":[{\"name\":\"Gun\",\"children\":[1]},{\"name\":\"Stock\",\"mesh\":0}]"));
            var r = Cli("model", "inspect", glb);
            Assert.Equal(0, r.Item1);
            Assert.Contains("parts: 1", r.Item2);
        }

        [Fact]
        public void A_stored_model_keeps_the_generator_and_copyright_of_its_file()
        {
            var r = new WeaponModelRecipe { AssetId = "a1", Generator = "Test exporter", Copyright = "CC-BY Someone" };
            // Two full round trips, so the fields survive both writing and reading, and a second
            // pass as well.
            var back = WeaponModelRecipe.FromJson(WeaponModelRecipe.FromJson(r.ToJson()).ToJson());
            Assert.Equal("Test exporter", back.Generator);
            Assert.Equal("CC-BY Someone", back.Copyright);
        }

        [Fact]
        public void A_malformed_model_file_is_refused_with_its_reason()
        {
            // A face naming a vertex the file does not have.
            var obj = Cli("model", "inspect", fx.File("cut.obj", "v 0 0 0\nv 1 0 0\nf 1 2 3\n"));
            // A malformed file exits with 2, and the reason and the place in the file are written
            // to the error output.
            Assert.Equal(2, obj.Item1);
            Assert.Contains("ZMS-E55", obj.Item3);
            Assert.Contains("line 3", obj.Item3);
            // A glTF whose asset version is not 2.
            var glb = Cli("model", "inspect", fx.File("old.glb", Glb("{\"version\":\"1.0\"}")));
            Assert.Equal(2, glb.Item1);
            Assert.Contains("ZMS-E55", glb.Item3);
            Assert.Contains("asset.version", glb.Item3);
            // An .fbx is named as a format the reader does not take.
            var fbx = Cli("model", "inspect", fx.File("gun.fbx", "Kaydara FBX Binary"));
            // An unsupported format has its own code, E56, apart from E55 for a file that is
            // broken.
            Assert.Equal(2, fbx.Item1);
            Assert.Contains("ZMS-E56", fbx.Item3);
        }

        [Fact]
        public void Likeness_blocks_a_copy_of_a_game_mesh()
        {
            string obj = fx.File("copy.obj", Obj(FakeModels.RifleTris(), "Rifle"));
            var r = Cli("model", "likeness", obj, "--game-root", fx.Game);
            // A blocked likeness exits with 3, apart from the 2 of the refusals.
            Assert.Equal(3, r.Item1);
            Assert.Contains("check v3", r.Item2);
            Assert.Contains("block: ", r.Item2);
            Assert.Contains("result: blocked", r.Item2);
        }

        [Fact]
        public void Build_writes_the_container_and_the_credits()
        {
            var r = fx.Built(Cli);
            Assert.Equal(0, r.Item1);
            Assert.DoesNotContain("FAIL ", r.Item2);
            // The container's own .utoc path, read from the build output; the other files are
            // expected in the same folder.
            string dir = Path.GetDirectoryName(Utoc(r.Item2));
            // The .ucas shares the .utoc's name and differs only in its extension.
            foreach (string f in new[] { Path.GetFileName(Utoc(r.Item2)), Path.ChangeExtension(Path.GetFileName(Utoc(r.Item2)), ".ucas"), "CREDITS.txt", "LICENSES.txt" })
                Assert.True(System.IO.File.Exists(Path.Combine(dir, f)), f);
            // One part on the body joint, the world mesh, three textures and the material.
            Assert.Contains("(6 packages, id ", r.Item2);
            // The project keeps the material's image under its own name.
            Assert.Contains(": The image a1_t0.png cannot be read; a flat colour is used instead.", r.Item2);
        }

        static string Utoc(string buildOutput)
        {
            // Takes the first output line that starts with "container: " and returns the text
            // before " (", e.g. "container: X.utoc (6 packages, id …)" gives "X.utoc". With no
            // such line, line is null and the call below throws, which fails the test.
            string line = Array.Find(buildOutput.Split('\n'), l => l.StartsWith("container: ", StringComparison.Ordinal));
            return line.Substring("container: ".Length, line.IndexOf(" (", StringComparison.Ordinal) - "container: ".Length);
        }

        [Fact]
        public void Check_rebuilds_the_model_and_finds_no_problem_until_the_model_file_changes()
        {
            // Check needs only the project, not an earlier build.
            fx.MakeProject();
            var r = Cli("model", "check", "--project", fx.Project, "--game-root", fx.Game);
            Assert.Equal(0, r.Item1);
            Assert.Contains("assets: all pass; cfg: 0 problem(s)", r.Item2);
            // The project's copy of the model file, changed after the model was made.
            string obj = Directory.GetFiles(Path.Combine(Path.GetDirectoryName(fx.Project), "assets"), "*.obj")[0];
            // The original bytes are kept so that the finally block can restore them, and the
            // other tests sharing this fixture still read the file the model was made from.
            byte[] was = System.IO.File.ReadAllBytes(obj);
            System.IO.File.AppendAllText(obj, "# changed\n");
            try { r = Cli("model", "check", "--project", fx.Project, "--game-root", fx.Game); }
            finally { System.IO.File.WriteAllBytes(obj, was); }
            Assert.Equal(2, r.Item1);
            Assert.Contains("ZMS-E64", r.Item3);
            Assert.Contains(": changed]", r.Item3);
        }

        [Fact]
        public void Asset_check_passes_the_written_container()
        {
            // Built either reuses the container from the build test or builds it now, whichever
            // test runs first.
            var r = Cli("asset", "check", Utoc(fx.Built(Cli).Item2));
            Assert.Equal(0, r.Item1);
            foreach (string id in new[] { "AC01", "AC02", "AC03", "AC04", "AC06", "AC11" })
                Assert.Contains("PASS " + id, r.Item2);
            Assert.Contains("ALL PASS", r.Item2);
        }
    }
}
