/*
 * Exercises editing against a small index held in memory with no game files. It covers record
 * cards and inheritors, element-list expansion and anchors, setting and unsetting edits, share
 * codes, parked text lines, relative-value limits, and the proof pak. Index() builds a fresh index
 * for every test, so edits and projects never carry over between tests.
 */
using System;
using System.Collections.Generic;
using Xunit;
using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Patch;
using ZoneModStudio.Core.Share;
using ZoneModStudio.Core.Text;
using ZoneModStudio.Stubs;
using Record = ZoneModStudio.Core.Model.Record;

namespace ZoneModStudio.Tests {
    public class EditTests {
        const string Items = FakeGame.Items;

        // An index held in memory: a medkit, a copy that inherits it, and a suit with an element list.
        static GameIndex Index() {
            // The metadata holds only a build key and a game version. Exporting and planning
            // against the same index therefore yields the "same" banner.
            var gi = new GameIndex { Meta = new JObject { ["buildKey"] = "0123456789abcdef0123", ["game"] = new JObject { ["projectVersion"] = "1.0.0" } } };
            // Each root gets a group, a key, an optional parent key and "|"-separated path=value
            // leaves. MedkitCopy sets no Weight, so it inherits the medkit's.
            var roots = new List<CfgNode> {
                FakeGame.Root(Items, "Medkit", null, "SID=Medkit|Weight=0.5|Cost=400.0"),
                FakeGame.Root(Items, "MedkitCopy", "Medkit", "SID=MedkitCopy|Cost=400.0"),
                FakeGame.Root(Items, "Suit", null, "SID=Suit|Weight=8.0|Protection/[0]/SID=Burn|Protection/[0]/Value=20.0"),
            };
            // RootIndex ties each record to its position in roots, the order in which CfgBinBytes
            // writes the roots.
            for (int i = 0; i < roots.Count; i++)
                gi.AddRecord(new Record { Layer = "base", Group = Items, Key = roots[i].Name, Sid = roots[i].Name, RootIndex = i, Kind = "item",
                    Src = roots[i].Src, RefKey = roots[i].RefKey, Flags = roots[i].Flags });
            // Parents are resolved only after every record is added, so each parent key can be
            // found.
            Resolver.Resolve(gi.Records);
            byte[] bin = FakeGame.CfgBinBytes(roots);
            // The bin is stored both raw and parsed, so Tree and game values are read from it.
            gi.PutBin("base", Items, bin, CfgBin.Parse(bin));
            return gi;
        }

        [Fact]
        public void Card_lists_the_record_and_those_that_inherit_it() {
            GameIndex gi = Index();
            Record medkit = gi.Get("base", Items, "Medkit"), copy = gi.Get("base", Items, "MedkitCopy");
            RecordCard card = RecordCard.Build(gi, medkit);
            Assert.Equal("item", card.Kind);
            Assert.Same(medkit, Assert.Single(card.Records).Record);
            Assert.Equal("item", card.Records[0].Role);
            Assert.Same(copy, Assert.Single(card.Inheritors));
            // The copy has no children, so its card lists no inheritors.
            Assert.Empty(RecordCard.Build(gi, copy).Inheritors);
        }

        [Fact]
        public void Elements_are_expanded_and_anchored_by_their_own_leaf() {
            GameIndex gi = Index();
            CfgNode suit = gi.Tree(gi.Get("base", Items, "Suit"));
            // "{SID}" matches any element of Protection. The single hit's key ends at that
            // element's Value leaf, while the hit's value is the element's SID, "Burn".
            var hits = RecordCard.Expand(suit, new[] { "Protection", "{SID}", "Value" });
            Assert.Equal("Protection/[0]/Value", string.Join("/", Assert.Single(hits).Key.ToArray()));
            Assert.Equal("Burn", hits[0].Value);
            // The anchor records the element's SID leaf. A rebase can then confirm that element
            // [0] is still Burn.
            JObject a = RecordCard.AnchorFor(suit, hits[0].Key);
            Assert.Equal("Burn", a.Str("Protection/[0]/SID"));
            Assert.True(Rebase.AnchorMatches(suit, a));
        }

        [Fact]
        public void An_edit_is_set_listed_and_unset_in_a_project() {
            GameIndex gi = Index();
            Record medkit = gi.Get("base", Items, "Medkit");
            Project p = Project.Create("EditTest", "", "", "");
            SetResult set = EditService.Set(p, gi, medkit, new List<string> { "Weight" }, null, "0.75", false);
            Assert.Equal("0.5", set.Vanilla);
            EditEntry e = Assert.Single(p.Edits);
            Assert.Same(e.Raw, Assert.Single(set.Added).Raw);
            Assert.Equal("0.75", e.Value);
            // Checked against the same index, the edit finds its game value unchanged and is "ok".
            Assert.Equal("ok", Rebase.Check(e, new GameIndexVanilla(gi)).State);
            // A relative value works from the game value; the game value itself takes the edit away.
            EditService.Set(p, gi, medkit, new List<string> { "Weight" }, null, "×3", false);
            // ×3 works from the game value 0.5, not from the edited 0.75, giving 1.5. It replaces
            // the edit instead of adding one.
            Assert.Equal("1.5", Assert.Single(p.Edits).Value);
            // Setting the game value back removes the edit, so nothing is added and one edit is
            // removed.
            SetResult back = EditService.Set(p, gi, medkit, new List<string> { "Weight" }, null, "0.5", false);
            Assert.Empty(back.Added);
            Assert.Single(back.Removed);
            Assert.Empty(p.Edits);
            // With the last argument true, MedkitCopy, which holds the same 400.0, gets a matching
            // edit too, making two.
            EditService.Set(p, gi, medkit, new List<string> { "Cost" }, null, "500", true);
            Assert.Equal(2, p.Edits.Count);   // the copy that inherits the game value follows
            Assert.True(p.Remove(p.Edits[0].Id));
            Assert.Single(p.Edits);
            // An unknown field throws E24, and a division by zero throws a message starting
            // "rel:div0".
            Assert.Equal("E24", Assert.Throws<ZmsException>(() => EditService.Set(p, gi, medkit, new List<string> { "Nope" }, null, "1", false)).Code);
            Assert.StartsWith("rel:div0", Assert.Throws<ZmsException>(() => EditService.Set(p, gi, medkit, new List<string> { "Weight" }, null, "÷0", false)).Message);
        }

        [Fact]
        public void A_share_code_is_made_and_read_back() {
            GameIndex gi = Index();
            Project p = Project.Create("ShareTest", "Тест", "Test", "me");
            EditService.Set(p, gi, gi.Get("base", Items, "Medkit"), new List<string> { "Weight" }, null, "0.75", false);
            string code = ModShare.Code(ModShare.Export(p, gi, new ShareOptions()));
            // The code is still found when URL-escaped and preceded by other words.
            Assert.True(ModShare.LooksLikeCode("see " + Uri.EscapeDataString(code)));
            // Parsing ignores a "code:" prefix, whitespace inserted in the code, and trailing
            // words.
            SharePlan plan = ModShare.Plan(ModShare.ParseCode("code:\n" + code.Insert(20, " \n") + " end"), gi);
            Assert.Equal("same", plan.Banner);
            Assert.Equal("Test", plan.Title("en"));
            ReceivedChange c = Assert.Single(plan.Changes);
            Assert.Equal("ok", c.State);
            Assert.Equal("0.75", c.Literal);
            // One changed character of the payload breaks the checksum.
            char x = code[12] == 'A' ? 'B' : 'A';
            Assert.Equal("E32", Assert.Throws<ZmsException>(() => ModShare.ParseCode(code.Substring(0, 12) + x + code.Substring(13))).Code);
            // Text with no code in it throws E30.
            Assert.Equal("E30", Assert.Throws<ZmsException>(() => ModShare.ParseCode("no code here")).Code);
        }

        [Fact]
        public void A_share_code_value_past_the_field_limit_is_refused() {
            GameIndex gi = Index();
            Project p = Project.Create("ShareLimit", "", "", "");
            // Set without a field id: the code carries none, the path still names item.weight (max 1000).
            EditService.Set(p, gi, gi.Get("base", Items, "Medkit"), new List<string> { "Weight" }, null, "2000", false);
            // The round trip keeps the 2000, and the plan refuses it as past the field's limit.
            SharePlan plan = ModShare.Plan(ModShare.ParseCode(ModShare.Code(ModShare.Export(p, gi, new ShareOptions()))), gi);
            ReceivedChange c = Assert.Single(plan.Changes);
            Assert.Equal("refused", c.State);
            Assert.Equal("limit", c.Why);
        }

        [Fact]
        public void A_parked_line_beside_an_active_one_is_planned() {
            GameIndex gi = Index();
            Project p = Project.Create("TextPark", "", "", "");
            EditService.Set(p, gi, gi.Get("base", Items, "Medkit"), new List<string> { "Weight" }, null, "0.75", false);
            string text = ModText.Write(p, gi, "en", null);
            Assert.True(ModText.InSync(text, p, gi, "en", null));
            // A "~ " line names the same target with 0.9. The plan takes it as one added change
            // next to the active edit.
            TextPlan plan = ModText.Plan(ModText.Parse(text + "~ " + ModText.TechnicalTarget(p.Edits[0]) + " = 0.9\r\n", gi, "en", null), p, gi);
            Assert.Equal("added", Assert.Single(plan.Changes).Kind);
        }

        [Fact]
        public void An_rpm_past_its_stored_minimum_names_the_reachable_maximum() {
            // weapon.rpm stores seconds per shot, min 0.01: the display maximum is 60 / 0.01 = 6000 rpm.
            RelativeResult r = Relative.ApplyOp("mul", 100m, 0m, Relative.BaseOf("0.1", "rpm"), "float", "rpm", 0.01, 10, false);
            Assert.Equal("max", r.Error);
            Assert.Equal(6000, r.Limit);
        }

        [Fact]
        public void The_proof_c_pak_holds_one_file_per_check_and_verifies() {
            byte[] pak = Cli.ProofC.Pak();
            var files = Cli.ProofC.Files();
            // Verify returns an empty list of problems for the pak as written.
            Assert.Equal(Cli.ProofC.Checks.Length, files.Count);
            Assert.Empty(Core.Archive.PakWriterV8.Verify(pak, files, "../../../"));
            // Flipping the lowest bit of one byte a third of the way in is enough for Verify to
            // report problems.
            pak[pak.Length / 3] ^= 1;
            Assert.NotEmpty(Core.Archive.PakWriterV8.Verify(pak, files, "../../../"));
        }
    }
}
