using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;

using ZoneModStudio.App.Vm;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.App.Ui
{
    public sealed partial class Smoke
    {
        /// <summary>
        /// Kora's magazine notice. Opening a mod that still changes the magazine size on the
        /// weapon record shows a one-time notice. Keep changes nothing and is remembered. The
        /// card then offers Move on the weapon-record row, and undo and redo follow it. The
        /// built pak patches the magazine with a nested bpatch.
        /// </summary>
        private async Task MagazineNoticeKeep()
        {
            var dik = this;
            var replica = dik.KoraReplica("KoraMagTest", "Тест магазина Кори");
            // Snapshot of the project file bytes before any answer, so later checks can prove the
            // notice and Keep leave the file untouched byte for byte.
            var original = File.ReadAllBytes(replica);
            dik.vm.Editor.OpenProjectFile(replica);
            await dik.Wait(() => (dik.vm.Dialog as MessageVm)?.Id == "magnotice", 5000, "the one-time magazine notice");
            var notice = (MessageVm)dik.vm.Dialog;
            // The notice must list exactly one weapon and show the weapon name, the mod's value 18
            // and the magazine's current 7.
            dik.Check(notice.Items.Count == 1 && notice.Items[0].Contains("Kora-1911") && notice.Items[0].Contains("18") && notice.Items[0].Contains("7"),
                "the notice names the weapon, the mod value and the magazine now: " + string.Join(" | ", notice.Items.ToArray()));
            dik.Check(File.ReadAllBytes(replica).SequenceEqual(original), "nothing is changed before an answer");
            await dik.ShotLight("61-magazine-notice", false);
            await dik.EnShot("61-magazine-notice");
            await dik.Fit("61-magazine-notice-uk-dark-960x560", 1d, 960, 560);

            // Keep must close the dialog and record the answer against this project, so a second
            // open must not show the notice again.
            await dik.Click("MagNoticeKeep", null);
            dik.Check(dik.vm.Dialog == null && MagazineMove.Seen(dik.vm.S.Settings.Data, dik.vm.S.Project) && File.ReadAllBytes(replica).SequenceEqual(original),
                "Keep changes nothing and remembers the answer");
            // Reopening the same file is what proves the answer was remembered; Idle rather than
            // Wait is used because the notice is expected to stay away.
            dik.vm.Editor.OpenProjectFile(replica);
            await dik.Idle();
            dik.Check((dik.vm.Dialog as MessageVm)?.Id != "magnotice", "the notice is shown once");

            await dik.Search("GunKora_HG", "KindWeapon");
            await dik.SelectResult(r => r.R.Ref == "base:ItemPrototypes:GunKora_HG", "Kora-1911");
            // After Keep, the old change is still present and appears as the weapon-record row on
            // the card, carrying the value 18 and offering Move.
            var dead = dik.ShadowRow("weapon.magazine");
            dik.Check(dead != null && dead.Edit != null && dead.Edit.Value == "18" && dead.CanMoveToMagazine && dead.ShadowText.Contains("7"),
                "the old change shows as the weapon-record row with Move: " + (dead == null ? "-" : dead.ShadowText));
            dik.vm.Editor.RequestScroll(dead);
            await dik.Idle();
            await dik.ShotLight("62-card-kora-weapon-record", false);

            // The button is matched by its DataContext so the Move pressed is the one on the
            // weapon-record row, not on another row.
            await dik.Click("FieldMoveToMagazine", (Button b) => b.DataContext == dead);
            await dik.Idle();
            var mag = dik.Row("weapon.magazine", null, null);
            dik.Check(dik.ShadowRow("weapon.magazine") == null && mag.Edit != null && mag.Edit.Value == "18", "the value moved to the magazine and the weapon-record row is gone");
            var saved = Json.ReadFile(replica);
            var keys = dik.vm.S.Project.Edits.Select(e => e.Key).ToList();
            // The count of 3 means the move replaced the weapon change with the magazine change
            // rather than adding one beside it.
            dik.Check(keys.Contains("BaseGame|ItemPrototypes.cfg.bin|GunKora_MagDefault|Magazine/MaxAmmo")
                && !keys.Contains("BaseGame|WeaponData/WeaponGeneralSetupPrototypes.cfg.bin|GunKora_HG|MaxAmmo") && keys.Count == 3,
                "the mod has the magazine change instead of the weapon one: " + string.Join(", ", keys.ToArray()));
            // A move must not raise the saved project format above 1.
            dik.Check(saved.Long("formatVersion", 0L) == 1L, "the move keeps the project format");
            dik.Check(dik.vm.Toasts.Any(t => t.TextKey == "mag.toast.moved.one" && t.HasAction), "a toast with Undo");
            dik.vm.Editor.RequestScroll(dik.vm.Editor.Card.Sections.First(s => s.Fields.Contains(mag)));
            await dik.Idle();
            await dik.Shot("62b-card-kora-moved-uk-dark", true);

            // Undo must restore the weapon-record row with 18 and clear the magazine edit; Redo
            // must reverse that again.
            dik.vm.Editor.Undo();
            await dik.Idle();
            dik.Check(dik.ShadowRow("weapon.magazine") != null && dik.ShadowRow("weapon.magazine").Edit.Value == "18" && dik.Row("weapon.magazine", null, null).Edit == null,
                "undo puts the weapon change back");
            dik.vm.Editor.Redo();
            await dik.Idle();
            dik.Check(dik.ShadowRow("weapon.magazine") == null && dik.Row("weapon.magazine", null, null).Edit.Value == "18", "redo moves it again");
            // The weapon-record row is gone after Redo, so no pending typed value may survive with
            // it.
            dik.Check(dik.vm.Editor.Card.PendingRow() == null && dik.vm.PendingCount == 0, "the hidden weapon-record row leaves no typed value behind");

            await dik.BuildAndClose();
            var texts = dik.PakTexts(dik.vm.S.BuiltPak(dik.vm.S.Project));
            // A missing entry becomes an empty string, so the check fails with a message instead
            // of throwing.
            var magazineText = texts.Where(kv => kv.Key.Contains("/GameData/ItemPrototypes/")).Select(kv => kv.Value).FirstOrDefault() ?? "";
            // The magazine sits inside the item record, so the patch nests one bpatch block within
            // another.
            dik.Check(magazineText.Contains("GunKora_MagDefault : struct.begin {bpatch}") && magazineText.Contains("Magazine : struct.begin {bpatch}") && magazineText.Contains("MaxAmmo = 18"),
                "the pak patches the magazine with a nested bpatch: " + magazineText);
            var weaponText = texts.Where(kv => kv.Key.Contains("/WeaponGeneralSetupPrototypes/")).Select(kv => kv.Value).FirstOrDefault() ?? "";
            // The weapon file still carries the fire-rate change, which shows that only MaxAmmo
            // was taken out of it.
            dik.Check(weaponText.Contains("FireInterval") && !weaponText.Contains("MaxAmmo"),
                "the weapon record keeps the rate change and no longer writes MaxAmmo: " + weaponText);
        }

        /// <summary>
        /// The second mod: Move straight from the notice moves the value, and the moved change
        /// remembers the weapon record it came from.
        /// </summary>
        private async Task MagazineNoticeMove()
        {
            var dik = this;
            var replica = dik.KoraReplica("KoraMagTest2", "Тест магазина Кори 2");
            dik.vm.Editor.OpenProjectFile(replica);
            await dik.Wait(() => (dik.vm.Dialog as MessageVm)?.Id == "magnotice", 5000, "the notice for the second mod");
            // Move chosen from the notice itself must give the same three edits as Move from the
            // card.
            await dik.Click("MagNoticeMove", null);
            await dik.Idle();
            var keys = dik.vm.S.Project.Edits.Select(e => e.Key).ToList();
            dik.Check(dik.vm.Dialog == null && keys.Contains("BaseGame|ItemPrototypes.cfg.bin|GunKora_MagDefault|Magazine/MaxAmmo") && keys.Count == 3,
                "Move from the notice moves the value: " + string.Join(", ", keys.ToArray()));
            // The moved change keeps the source weapon reference under origin.from.
            dik.Check(dik.vm.S.Project.FindEdit("BaseGame|ItemPrototypes.cfg.bin|GunKora_MagDefault|Magazine/MaxAmmo").Raw.Obj("origin").Str("from") == "base:WeaponData/WeaponGeneralSetupPrototypes:GunKora_HG",
                "the moved change remembers where it came from");
            await dik.ShotLight("61b-magazine-moved", true);
        }
    }
}
