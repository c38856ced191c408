using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;
using ZoneModStudio.Core.Archive;
using ZoneModStudio.Core.Build;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Records;
using ZoneModStudio.Stubs;

namespace ZoneModStudio.Tests {
    public class OwnRecordTests {
        // The own-item sheet's path: a draft on the rifle, names, a value,
        // Commit; then the build's pak holds the new record.
        [Fact]
        public void An_own_weapon_cloned_from_the_fake_rifle_is_built_into_the_pak() {
            using (var g = new FakeGameDir()) {
                var gi = FakeGameDir.Index(g.Game, g.Data, out bool built);
                var p = Project.Create("OwnRifle", "", "", "");
                var draft = new OwnDraft(gi, p, gi.Get("base", FakeGame.Items, "FakeRifle"));
                Assert.Null(draft.Problem);
                Assert.True(draft.IsWeapon);
                draft.SetText("uk", true, "Гвинтівка «Тест»");
                draft.SetText("en", true, "Test rifle");
                draft.SetValue(OwnFields.Get("item.cost"), "item", 30000);
                // A value outside its range, or a field the donor lacks, is refused and the record keeps what it had.
                Assert.Equal("E21", Assert.Throws<ZmsException>(() => draft.SetValue(OwnFields.Get("item.weight"), "item", 5000)).Code);
                Assert.Equal("E24", Assert.Throws<ZmsException>(() => draft.SetValue(OwnFields.Get("item.durability"), "item", 50)).Code);
                Assert.Single(draft.Rec.Fields);
                OwnRecord r = draft.Commit(null);
                Assert.Matches(OwnSid.AnyRx, r.Sid);

                var res = ModBuilder.Build(p, gi, Path.Combine(g.Dir, "out"));
                using (var pak = PakFile.Open(res.PakPath)) {
                    var entry = pak.Entries.Single(e => e.GamePath.EndsWith("ItemPrototypes/ZMS_" + p.ModKey + "_new.cfg", StringComparison.Ordinal));
                    string cfg = Encoding.UTF8.GetString(pak.Read(entry, null, true));
                    Assert.Contains(r.Sid + " : struct.begin {refurl=../ItemPrototypes.cfg;refkey=FakeRifle}", cfg);
                    Assert.Contains("Cost = 30000.0", cfg);
                }
                Assert.True(new OwnRecord(p.Records[0]).Frozen);
            }
        }

        // The ammo sheet's "fits own weapons": an own 5.45 kind on an own rifle of the same caliber is no E54.
        [Fact]
        public void An_own_rifle_takes_own_ammo_of_its_caliber() {
            using (var g = new FakeGameDir()) {
                var gi = FakeGameDir.Index(g.Game, g.Data, out bool built);
                var p = Project.Create("OwnAmmo", "", "", "");
                OwnRecord rifle = OwnEdit.Create(p, gi, gi.Get("base", FakeGame.Items, "FakeRifle"), "Гвинтівка «Тест»", "Test rifle", null);
                p.UpsertRecord(rifle.Raw);
                OwnRecord ammo = OwnEdit.Create(p, gi, gi.Get("base", FakeGame.Items, "FakeAmmo545"), "Набої «Тест»", "Test rounds", null);
                WeaponEdit.SetAmmoType(gi, ammo, "Supersonic");
                p.UpsertRecord(ammo.Raw);
                WeaponEdit.SetFitsOwn(gi, p, ammo, true);
                rifle = new OwnRecord(p.FindRecord(rifle.Id));
                Assert.Contains(WeaponSpec.OwnRef(ammo.Id), WeaponSpec.AmmoTypes(rifle));
                Assert.Null(WeaponSpec.Problem(gi, p, rifle));
            }
        }

        // Names: empty, too long and broken names are refused; a description may stay empty.
        [Theory]
        [InlineData("", true, "own.text.empty")]
        [InlineData("Аптечка «Перша»", true, null)]
        [InlineData("a{b}", true, "own.text.bad")]
        [InlineData("", false, null)]
        public void Text_rules(string text, bool name, string problem) {
            Assert.Equal(problem, OwnText.Problem(text, name));
            Assert.Equal("own.text.long", OwnText.Problem(new string('x', 49), true));
        }

        // A sid taken by someone else gets the next number; the stem comes from the English name.
        [Fact]
        public void Item_sids_skip_taken_ones() {
            string id = "0a1b2c3d-0000-0000-0000-000000000000";
            Assert.Equal("Z0a1b2c_TestRifle2", OwnSid.MakeItem(id, "test rifle", "", s => s == "Z0a1b2c_TestRifle"));
            Assert.True(OwnSid.IsValidItem("Z0a1b2c_TestRifle2"));
        }
    }
}
