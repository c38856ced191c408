/*
 * Drives the app's UI end to end to test the notice shown when an opened mod changes a weapon's
 * magazine size on the weapon record. The first scenario opens a replica project and waits for the
 * notice. It checks that the file is untouched, answers Keep, then uses the card's Move button,
 * undo and redo, and finally builds the pak and reads its text. The second scenario opens another
 * replica and answers Move in the notice itself. Both read state through the shared view model and
 * use Wait and Idle to let the UI settle between an action and its checks.
 */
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
            var smoke = this;
            var replica = smoke.KoraReplica("KoraMagTest", "Тест магазина Кори");
            // The bytes are kept so later checks can prove that opening the project and answering
            // Keep never write to the project file.
            var original = File.ReadAllBytes(replica);
            smoke.vm.Editor.OpenProjectFile(replica);
            // The notice may not be up at once, so Wait polls for up to 5000 ms for the dialog
            // with Id "magnotice" and fails with the given text otherwise.
            await smoke.Wait(() => (smoke.vm.Dialog as MessageVm)?.Id == "magnotice", 5000, "the one-time magazine notice");
            var notice = (MessageVm)smoke.vm.Dialog;
            // Exactly one item is expected, naming the weapon, the mod's value 18 and the
            // magazine's current 7.
            smoke.Check(notice.Items.Count == 1 && notice.Items[0].Contains("Kora-1911") && notice.Items[0].Contains("18") && notice.Items[0].Contains("7"),
                "the notice names the weapon, the mod value and the magazine now: " + string.Join(" | ", notice.Items.ToArray()));
            smoke.Check(File.ReadAllBytes(replica).SequenceEqual(original), "nothing is changed before an answer");
            await smoke.ShotLight("61-magazine-notice", false);
            await smoke.EnShot("61-magazine-notice");
            await smoke.Fit("61-magazine-notice-uk-dark-960x560", 1d, 960, 560);

            await smoke.Click("MagNoticeKeep", null);
            // Seen takes both the settings data and the project, so the remembered answer is
            // checked against this project.
            smoke.Check(smoke.vm.Dialog == null && MagazineMove.Seen(smoke.vm.S.Settings.Data, smoke.vm.S.Project) && File.ReadAllBytes(replica).SequenceEqual(original),
                "Keep changes nothing and remembers the answer");
            // Reopening the same file checks that the remembered Keep suppresses the notice. Idle
            // is used instead of Wait because no dialog should appear.
            smoke.vm.Editor.OpenProjectFile(replica);
            await smoke.Idle();
            smoke.Check((smoke.vm.Dialog as MessageVm)?.Id != "magnotice", "the notice is shown once");

            await smoke.Search("GunKora_HG", "KindWeapon");
            await smoke.SelectResult(r => r.R.Ref == "base:ItemPrototypes:GunKora_HG", "Kora-1911");
            // ShadowRow finds the weapon-record row for the magazine field. It must still hold 18,
            // offer Move and show the magazine's 7 in its shadow text.
            var dead = smoke.ShadowRow("weapon.magazine");
            smoke.Check(dead != null && dead.Edit != null && dead.Edit.Value == "18" && dead.CanMoveToMagazine && dead.ShadowText.Contains("7"),
                "the old change shows as the weapon-record row with Move: " + (dead == null ? "-" : dead.ShadowText));
            smoke.vm.Editor.RequestScroll(dead);
            await smoke.Idle();
            await smoke.ShotLight("62-card-kora-weapon-record", false);

            // The predicate picks the Move button whose DataContext is that row, so only this
            // row's button is clicked.
            await smoke.Click("FieldMoveToMagazine", (Button b) => b.DataContext == dead);
            await smoke.Idle();
            // After the move, Row returns the regular magazine row, which now holds the 18.
            var mag = smoke.Row("weapon.magazine", null, null);
            smoke.Check(smoke.ShadowRow("weapon.magazine") == null && mag.Edit != null && mag.Edit.Value == "18", "the value moved to the magazine and the weapon-record row is gone");
            var saved = Json.ReadFile(replica);
            var keys = smoke.vm.S.Project.Edits.Select(e => e.Key).ToList();
            // The magazine key has replaced the weapon key, and a count of exactly three shows
            // that no extra edit was added.
            smoke.Check(keys.Contains("BaseGame|ItemPrototypes.cfg.bin|GunKora_MagDefault|Magazine/MaxAmmo")
                && !keys.Contains("BaseGame|WeaponData/WeaponGeneralSetupPrototypes.cfg.bin|GunKora_HG|MaxAmmo") && keys.Count == 3,
                "the mod has the magazine change instead of the weapon one: " + string.Join(", ", keys.ToArray()));
            // The saved project is read back from disk, and its formatVersion must still be 1
            // after the move was written.
            smoke.Check(saved.Long("formatVersion", 0L) == 1L, "the move keeps the project format");
            smoke.Check(smoke.vm.Toasts.Any(t => t.TextKey == "mag.toast.moved.one" && t.HasAction), "a toast with Undo");
            // Scrolls to the section that holds the moved row, so the screenshot shows it.
            smoke.vm.Editor.RequestScroll(smoke.vm.Editor.Card.Sections.First(s => s.Fields.Contains(mag)));
            await smoke.Idle();
            await smoke.Shot("62b-card-kora-moved-uk-dark", true);

            // After undo the value is back on the weapon-record row and the magazine row has no
            // edit.
            smoke.vm.Editor.Undo();
            await smoke.Idle();
            smoke.Check(smoke.ShadowRow("weapon.magazine") != null && smoke.ShadowRow("weapon.magazine").Edit.Value == "18" && smoke.Row("weapon.magazine", null, null).Edit == null,
                "undo puts the weapon change back");
            smoke.vm.Editor.Redo();
            await smoke.Idle();
            smoke.Check(smoke.ShadowRow("weapon.magazine") == null && smoke.Row("weapon.magazine", null, null).Edit.Value == "18", "redo moves it again");
            // The hidden weapon-record row must not leave a pending value, checked through both
            // PendingRow and PendingCount.
            smoke.Check(smoke.vm.Editor.Card.PendingRow() == null && smoke.vm.PendingCount == 0, "the hidden weapon-record row leaves no typed value behind");

            await smoke.BuildAndClose();
            var texts = smoke.PakTexts(smoke.vm.S.BuiltPak(smoke.vm.S.Project));
            // The ?? "" makes a missing magazine file fail the check with an empty text instead of
            // throwing.
            var magazineText = texts.Where(kv => kv.Key.Contains("/GameData/ItemPrototypes/")).Select(kv => kv.Value).FirstOrDefault() ?? "";
            smoke.Check(magazineText.Contains("GunKora_MagDefault : struct.begin {bpatch}") && magazineText.Contains("Magazine : struct.begin {bpatch}") && magazineText.Contains("MaxAmmo = 18"),
                "the pak patches the magazine with a nested bpatch: " + magazineText);
            var weaponText = texts.Where(kv => kv.Key.Contains("/WeaponGeneralSetupPrototypes/")).Select(kv => kv.Value).FirstOrDefault() ?? "";
            // The weapon file must still be written for its FireInterval change, but without
            // MaxAmmo.
            smoke.Check(weaponText.Contains("FireInterval") && !weaponText.Contains("MaxAmmo"),
                "the weapon record keeps the rate change and no longer writes MaxAmmo: " + weaponText);
        }

        /// <summary>
        /// The second mod: Move straight from the notice moves the value, and the moved change
        /// remembers the weapon record it came from.
        /// </summary>
        private async Task MagazineNoticeMove()
        {
            var smoke = this;
            // A second replica with its own names is used, so the notice is expected again even
            // though Keep was remembered for the first mod.
            var replica = smoke.KoraReplica("KoraMagTest2", "Тест магазина Кори 2");
            smoke.vm.Editor.OpenProjectFile(replica);
            await smoke.Wait(() => (smoke.vm.Dialog as MessageVm)?.Id == "magnotice", 5000, "the notice for the second mod");
            // Idle after the click lets the move finish before the edits are read.
            await smoke.Click("MagNoticeMove", null);
            await smoke.Idle();
            var keys = smoke.vm.S.Project.Edits.Select(e => e.Key).ToList();
            smoke.Check(smoke.vm.Dialog == null && keys.Contains("BaseGame|ItemPrototypes.cfg.bin|GunKora_MagDefault|Magazine/MaxAmmo") && keys.Count == 3,
                "Move from the notice moves the value: " + string.Join(", ", keys.ToArray()));
            // The origin's "from" value holds the weapon record's reference in the
            // base:folder:name form.
            smoke.Check(smoke.vm.S.Project.FindEdit("BaseGame|ItemPrototypes.cfg.bin|GunKora_MagDefault|Magazine/MaxAmmo").Raw.Obj("origin").Str("from") == "base:WeaponData/WeaponGeneralSetupPrototypes:GunKora_HG",
                "the moved change remembers where it came from");
            await smoke.ShotLight("61b-magazine-moved", true);
        }
    }
}
