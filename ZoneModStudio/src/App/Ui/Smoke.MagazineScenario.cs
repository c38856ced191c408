/*
 * Runs the magazine-notice smoke scenario through the app's view model, using the shared smoke
 * runner and its vm. KeepThenMoveOnWeapon copies a test project and opens it, then answers Keep
 * and checks that the notice does not come back. It then moves the value from the weapon-record
 * row and checks undo and redo, the saved edit keys and the text of the built pak. MoveFromNotice
 * opens a second copy and answers Move in the notice itself. Seen takes the project as an
 * argument, so the second copy still gets the notice.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using ZoneModStudio.App;
using ZoneModStudio.App.Vm;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.App.Ui;

public sealed partial class Smoke {
    /// <summary>
    /// The magazine notice: it is shown once after opening, Keep changes nothing and remembers
    /// the answer, Move writes the value to the magazine record instead of the weapon record.
    /// </summary>
    private sealed partial class MagazineScenario {
        // The runner and the values of the flow that this step class reads.
        internal Smoke smoke;
        /// <summary>
        /// Path of the copied project that KeepThenMoveOnWeapon opens; it is set at the start of
        /// that method.
        /// </summary>
        internal string replica;

        // The weapon-record row of the old change and the magazine row it moves to.
        sealed class MagazineRows {
            /// <summary>
            /// dead is taken from ShadowRow before the move and mag from Row after it; the two
            /// predicates compare against these rows, so the click and the scroll reach the
            /// intended row.
            /// </summary>
            public FieldRowVm dead, mag;
            public bool IsDeadRowButton(Button b) { return b.DataContext == dead; }
            public bool HoldsMagazineRow(SectionVm s) { return s.Fields.Contains(mag); }
        }

        internal async Task KeepThenMoveOnWeapon() {
            var rows = new MagazineRows();
            replica = smoke.KoraReplica("KoraMagTest", "Тест магазина Кори");
            // The bytes are kept so later checks can prove the file is byte-identical before any
            // answer and after Keep.
            byte[] original = File.ReadAllBytes(replica);
            smoke.vm.Editor.OpenProjectFile(replica);
            // Opening the project alone must raise the notice with Id "magnotice" within the 5000
            // limit, or the wait fails with the given label.
            await smoke.Wait(() => smoke.vm.Dialog is MessageVm shown && shown.Id == "magnotice", 5000, "the one-time magazine notice");

            var notice = (MessageVm)smoke.vm.Dialog;
            // Exactly one item is expected, naming the weapon, the mod's value 18 and the current
            // magazine value 7.
            smoke.Check(notice.Items.Count == 1 && notice.Items[0].Contains("Kora-1911") && notice.Items[0].Contains("18") && notice.Items[0].Contains("7"),
                "the notice names the weapon, the mod value and the magazine now: " + string.Join(" | ", notice.Items.ToArray()));
            smoke.Check(File.ReadAllBytes(replica).SequenceEqual(original), "nothing is changed before an answer");
            await smoke.ShotLight("61-magazine-notice", false);
            await smoke.EnShot("61-magazine-notice");
            await smoke.Fit("61-magazine-notice-uk-dark-960x560", 1d, 960, 560);

            // After Keep, the dialog must be closed, Seen must report the answer stored in
            // settings for this project, and the file must still match the original bytes.
            await smoke.Click("MagNoticeKeep", null);
            smoke.Check(smoke.vm.Dialog == null && MagazineMove.Seen(smoke.vm.S.Settings.Data, smoke.vm.S.Project) && File.ReadAllBytes(replica).SequenceEqual(original),
                "Keep changes nothing and remembers the answer");

            // Reopening the same file must not raise the notice again; a different dialog, or no
            // dialog, passes.
            smoke.vm.Editor.OpenProjectFile(replica);
            await smoke.Idle();
            var again = smoke.vm.Dialog as MessageVm;
            smoke.Check(again == null || again.Id != "magnotice", "the notice is shown once");

            await smoke.Search("GunKora_HG", "KindWeapon");
            await smoke.SelectResult(r => r.R.Ref == "base:ItemPrototypes:GunKora_HG", "Kora-1911");
            // The weapon-record row holds the old change: its edit is 18, Move is offered, and its
            // shadow text mentions 7.
            rows.dead = smoke.ShadowRow("weapon.magazine");
            smoke.Check(rows.dead != null && rows.dead.Edit != null && rows.dead.Edit.Value == "18" && rows.dead.CanMoveToMagazine && rows.dead.ShadowText.Contains("7"),
                "the old change shows as the weapon-record row with Move: " + (rows.dead == null ? "-" : rows.dead.ShadowText));
            smoke.vm.Editor.RequestScroll(rows.dead);
            await smoke.Idle();
            await smoke.ShotLight("62-card-kora-weapon-record", false);

            // The filter limits the click to the Move button whose DataContext is the dead row.
            await smoke.Click("FieldMoveToMagazine", new Func<Button, bool>(rows.IsDeadRowButton));
            await smoke.Idle();
            rows.mag = smoke.Row("weapon.magazine", null, null);
            smoke.Check(smoke.ShadowRow("weapon.magazine") == null && rows.mag.Edit != null && rows.mag.Edit.Value == "18",
                "the value moved to the magazine and the weapon-record row is gone");

            JObject saved = Json.ReadFile(replica);
            List<string> keys = smoke.vm.S.Project.Edits.Select(e => e.Key).ToList();
            // Exactly three edits must remain: the magazine MaxAmmo key replaces the weapon
            // MaxAmmo key, and the other two edits are untouched.
            smoke.Check(keys.Contains("BaseGame|ItemPrototypes.cfg.bin|GunKora_MagDefault|Magazine/MaxAmmo") && !keys.Contains("BaseGame|WeaponData/WeaponGeneralSetupPrototypes.cfg.bin|GunKora_HG|MaxAmmo") && keys.Count == 3,
                "the mod has the magazine change instead of the weapon one: " + string.Join(", ", keys.ToArray()));
            // formatVersion is read with a default of 0, so a missing field also fails the check.
            smoke.Check(saved.Long("formatVersion", 0L) == 1L, "the move keeps the project format");
            smoke.Check(smoke.vm.Toasts.Any(t => t.TextKey == "mag.toast.moved.one" && t.HasAction), "a toast with Undo");

            // The view scrolls to the section holding the moved row so the screenshot shows it.
            smoke.vm.Editor.RequestScroll(smoke.vm.Editor.Card.Sections.First(new Func<SectionVm, bool>(rows.HoldsMagazineRow)));
            await smoke.Idle();
            await smoke.Shot("62b-card-kora-moved-uk-dark", true);

            // Undo must bring back the weapon-record row with 18 and clear the magazine row's
            // edit; Redo then has to repeat the move.
            smoke.vm.Editor.Undo();
            await smoke.Idle();
            smoke.Check(smoke.ShadowRow("weapon.magazine") != null && smoke.ShadowRow("weapon.magazine").Edit.Value == "18" && smoke.Row("weapon.magazine", null, null).Edit == null,
                "undo puts the weapon change back");

            smoke.vm.Editor.Redo();
            await smoke.Idle();
            smoke.Check(smoke.ShadowRow("weapon.magazine") == null && smoke.Row("weapon.magazine", null, null).Edit.Value == "18", "redo moves it again");
            // Once the move is redone, neither the card nor the view model may hold a pending
            // unsaved value.
            smoke.Check(smoke.vm.Editor.Card.PendingRow() == null && smoke.vm.PendingCount == 0, "the hidden weapon-record row leaves no typed value behind");

            await smoke.BuildAndClose();
            Dictionary<string, string> texts = smoke.PakTexts(smoke.vm.S.BuiltPak(smoke.vm.S.Project));
            // The first entry under an ItemPrototypes path is used; an empty string stands in when
            // none exists, so the checks fail instead of throwing.
            string items = texts.Where(kv => kv.Key.Contains("/GameData/ItemPrototypes/")).Select(kv => kv.Value).FirstOrDefault() ?? "";
            smoke.Check(items.Contains("GunKora_MagDefault : struct.begin {bpatch}") && items.Contains("Magazine : struct.begin {bpatch}") && items.Contains("MaxAmmo = 18"),
                "the pak patches the magazine with a nested bpatch: " + items);
            string weapons = texts.Where(kv => kv.Key.Contains("/WeaponGeneralSetupPrototypes/")).Select(kv => kv.Value).FirstOrDefault() ?? "";
            // The weapon file must still carry the FireInterval change while writing no MaxAmmo.
            smoke.Check(weapons.Contains("FireInterval") && !weapons.Contains("MaxAmmo"),
                "the weapon record keeps the rate change and no longer writes MaxAmmo: " + weapons);
        }

        /// <summary>
        /// Opens a second copy and moves the value straight from the notice. It expects the same
        /// three keys, and the moved edit must record the weapon reference it came from in
        /// origin.from.
        /// </summary>
        internal async Task MoveFromNotice() {
            string secondReplica = smoke.KoraReplica("KoraMagTest2", "Тест магазина Кори 2");
            smoke.vm.Editor.OpenProjectFile(secondReplica);
            await smoke.Wait(() => smoke.vm.Dialog is MessageVm shown && shown.Id == "magnotice", 5000, "the notice for the second mod");

            await smoke.Click("MagNoticeMove", null);
            await smoke.Idle();
            List<string> keys = smoke.vm.S.Project.Edits.Select(e => e.Key).ToList();
            smoke.Check(smoke.vm.Dialog == null && keys.Contains("BaseGame|ItemPrototypes.cfg.bin|GunKora_MagDefault|Magazine/MaxAmmo") && keys.Count == 3,
                "Move from the notice moves the value: " + string.Join(", ", keys.ToArray()));
            smoke.Check(smoke.vm.S.Project.FindEdit("BaseGame|ItemPrototypes.cfg.bin|GunKora_MagDefault|Magazine/MaxAmmo").Raw.Obj("origin").Str("from") == "base:WeaponData/WeaponGeneralSetupPrototypes:GunKora_HG",
                "the moved change remembers where it came from");
            await smoke.ShotLight("61b-magazine-moved", true);
        }
    }
}
