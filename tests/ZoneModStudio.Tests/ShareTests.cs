using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;
using ZoneModStudio.Core.Archive;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Records;
using ZoneModStudio.Core.Rights;
using ZoneModStudio.Core.Share;
using ZoneModStudio.Core.Text;
using ZoneModStudio.Stubs;

namespace ZoneModStudio.Tests {
    public class ShareTests : IClassFixture<FakeGameFixture> {
        readonly FakeGameFixture fx;
        readonly string dir;
        public ShareTests(FakeGameFixture f) { fx = f; dir = Path.Combine(f.Dir, Guid.NewGuid().ToString("N")); }

        GameIndex Gi { get { return fx.Built; } }

        // A saved project with one edit on the fake medkit and an own medkit cloned from it.
        Project Sender(string projects) {
            Project p = Project.Create("Sender", "Тест", "Test", "me");
            var medkit = Gi.Get("base", FakeGame.Items, "FakeMedkit");
            EditService.Set(p, Gi, medkit, new List<string> { "Weight" }, null, "0.75", false);
            p.UpsertRecord(OwnEdit.Create(p, Gi, medkit, "Аптечка «Тест»", "Test medkit", null).Raw);
            p.Save(Path.Combine(projects, "Sender", "Sender.zmsproj"));
            return p;
        }

        // ShareExportVm's plain path (no models: a text .zmsmod), then ShareImportVm's: read, plan, plan the records, create.
        [Fact]
        public void A_share_with_an_edit_and_an_own_record_is_taken_into_a_new_project() {
            string projects = Path.Combine(dir, "projects");
            Project p = Sender(projects);
            Assert.False(ShareAssets.Needed(p));
            string file = Path.Combine(dir, "Sender.zmsmod");
            File.WriteAllBytes(file, ModShare.FileBytes(ModShare.Export(p, Gi, new ShareOptions { Author = "me" })));

            SharePlan plan = ModShare.Plan(ModShare.ReadFile(file), Gi);
            Assert.Equal("ok", Assert.Single(plan.Changes).State);
            ModShare.PlanRecords(plan, plan.Share, Gi, SidUniverse.FromIndex(Gi));
            ReceivedRecord r = Assert.Single(plan.Records);
            Assert.Equal("ready", r.State);
            Assert.Equal("Test medkit", r.Name("en"));
            Project got = ModShare.Create(plan, "Receiver", Path.Combine(dir, "Receiver", "Receiver.zmsproj"), Gi);
            Assert.Equal(1, got.EditCount);
            Assert.Equal(p.Records[0].Str("sid"), Assert.Single(Project.Load(got.FilePath).Records).Str("sid"));
            Assert.Equal("share", got.Imported.Obj("source").Str("type"));

            // On a PC that already holds the sender's project the kept code is taken: refused, naming it.
            ModShare.PlanRecords(plan, plan.Share, Gi, SidUniverse.Gather(Gi, got, null, projects, null, null));
            Assert.Equal("own.sid.taken", r.Why);
            Assert.Equal("project", r.ClashWith.Kind);
            // Without DLC1 an own record cloned from an item only DLC1 has is refused; one whose donor is gone is not cloned.
            r.Raw.Obj("donor")["layer"] = "dlc1";
            r.Raw.Obj("donor")["root"] = "DlcRation";
            Assert.Equal("own.refuse.dlc1", ModShare.RecordRefusal(r.Raw, Gi, false));
            r.Raw.Obj("donor")["root"] = "GoneRation";
            Assert.Equal("own.refuse.kind", ModShare.RecordRefusal(r.Raw, Gi, true));
        }

        // An own weapon wearing its own model: the share is a zip (share.json + the model file); read back its model is
        // whole and taken with the rights as received; with no game index to compare with it is refused; left out, the
        // share is plain and the weapon wears the base's look. (The likeness comparison itself needs the game's models,
        // which the fake game has not.)
        [Fact]
        public void A_share_with_a_model_is_a_zip_read_back_with_its_file() {
            Project p = Sender(Path.Combine(dir, "projects"));
            byte[] glb = { 0x67, 0x6C, 0x54, 0x46, 2, 0, 0, 0 };
            Directory.CreateDirectory(Path.Combine(p.ProjectDir, "assets"));
            File.WriteAllBytes(p.AssetPath("assets/a1.glb"), glb);
            p.UpsertAsset(new JObject { ["id"] = "a1", ["kind"] = "weaponModel",
                ["source"] = new JObject { ["file"] = "assets/a1.glb", ["sha256"] = Hex.Sha256(glb) },
                ["rights"] = new JObject { ["origin"] = "own", ["reuse"] = "CC-BY-4.0", ["author"] = "me" } });
            new OwnRecord(p.Records[0]).SetModelAsset("a1");
            Assert.True(ShareAssets.Needed(p));

            byte[] zip = ShareAssets.Zip(p, ShareAssets.Export(p, Gi, null, null));
            Assert.True(ShareAssets.IsZip(zip));
            using (var z = new ZipArchive(new MemoryStream(zip)))
                Assert.Equal(new[] { "assets/a1.glb", "share.json" }, z.Entries.Select(e => e.FullName).OrderBy(n => n, StringComparer.Ordinal));
            SharePlan plan = ModShare.Plan(ModShare.ParseFile(zip), Gi);
            Assert.Equal("ready", Assert.Single(plan.Assets).State);
            ModShare.PlanRecords(plan, plan.Share, Gi, null);
            Project got = ModShare.Create(plan, "Receiver", Path.Combine(dir, "Receiver", "Receiver.zmsproj"), Gi);
            Assert.Equal(glb, File.ReadAllBytes(got.AssetPath("assets/a1.glb")));
            Assert.Equal("a1", new OwnRecord(got.Records[0]).ModelAssetId);
            JObject rights = RightsRecord.Of(got.FindAsset("a1"));
            Assert.True(RightsRecord.Received(rights));
            Assert.Equal("licence", rights.Str("origin"));

            Assert.Equal(1, ShareAssets.CheckAgainstGame(plan.Share, plan.Assets, null, dir));
            Assert.Equal("share.assets.refused.nocheck", Assert.Single(ShareAssets.RefusedLines(plan.Assets)).Key);

            JObject without = ShareAssets.Export(p, Gi, null, new[] { "a1" });
            Assert.Null(without.Arr("assets"));
            Assert.Null(new OwnRecord((JObject)without.Arr("records")[0]).ModelAssetId);
            // A model file that is not the one the share names is not taken.
            File.WriteAllBytes(p.AssetPath("assets/a1.glb"), new byte[] { 1, 2, 3 });
            plan = ModShare.Plan(ModShare.ParseFile(ShareAssets.Zip(p, ShareAssets.Export(p, Gi, null, null))), Gi);
            Assert.Equal("broken", plan.Assets[0].Why);
        }

        // A cut-off share file is damaged (E32); a zip with no share.json in it is no share (E30).
        [Fact]
        public void A_damaged_share_file_is_refused_with_its_code() {
            var ms = new MemoryStream();
            using (var z = new ZipArchive(ms, ZipArchiveMode.Create, true))
                using (var s = z.CreateEntry("readme.txt").Open()) s.WriteByte(65);
            byte[] zip = ms.ToArray();
            Assert.Equal("E30", Assert.Throws<ZmsException>(() => ModShare.ParseFile(zip)).Code);
            byte[] cut = zip.Take(zip.Length - 30).ToArray();
            Assert.Equal("E32", Assert.Throws<ZmsException>(() => ModShare.ParseFile(cut)).Code);
        }
    }
}
