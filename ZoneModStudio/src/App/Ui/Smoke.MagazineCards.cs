/*
 * Walks the editor through three weapon cards in turn (Kora, AKM-74S, M860) and checks how each
 * card presents its magazine capacity. For each card it searches, opens the result, reads the
 * magazine rows into one shared scope object, checks records, vanilla values and notes, then
 * scrolls to a section and captures a screenshot. The M860 step also types an out-of-range
 * capacity, applies it, expects a refusal and reverts. Every step is awaited in order, because
 * later lookups read whichever card the previous selection opened.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using ZoneModStudio.App.Vm;

namespace ZoneModStudio.App.Ui;

public sealed partial class Smoke
{
    private sealed partial class MagazineCardSteps
    {
        // The magazine rows of the open card, and what the checks look for beside them.
        sealed class MagazineCardRows
        {
            /// <summary>
            /// Both rows are overwritten for each weapon card, so they always refer to the card
            /// that is currently open.
            /// </summary>
            public FieldRowVm mag, ext;
            public bool IsMagazineStat(StatVm x) { return x.Row.F.Def.Id == "weapon.magazine"; }
            /// <summary>
            /// Matches any section whose role starts with "magazine", using an ordinal prefix test;
            /// the first such section is taken as the extended-magazine section.
            /// </summary>
            public bool IsExtendedMagazineSection(SectionVm x) { return x.Cr.Role.StartsWith("magazine", StringComparison.Ordinal); }
            public bool IsSectionWithNote(SectionVm x) { return x.HasNote; }
            public bool IsSharedMagazineSection(SectionVm x) { return x.Cr.Role.StartsWith("magazine", StringComparison.Ordinal); }
            /// <summary>
            /// Reference equality on DataContext picks out the one input bound to the current
            /// magazine row among all field inputs. That is why mag must be assigned before Type or
            /// Click runs.
            /// </summary>
            public bool IsMagazineInput(TextBox t) { return t.DataContext == mag; }
            public bool IsMagazineApply(Button b) { return b.DataContext == mag; }
            public bool IsSectionWithWeaponRecordNote(SectionVm x) { return x.HasNote; }
        }

        // The runner and the values of the flow that this step class reads.
        internal Smoke smoke;

        internal async Task MagazineCards()
        {
            // A single scope object serves all three cards; only its mag and ext fields change
            // between them.
            var scope = new MagazineCardRows();

            await smoke.GoEditor();
            await smoke.Search("GunKora_HG", "KindWeapon");
            await smoke.SelectResult((ResultVm r) => r.R.Ref == "base:ItemPrototypes:GunKora_HG", "Kora-1911");

            scope.mag = smoke.Row("weapon.magazine", null, null);
            smoke.Check(scope.mag.F.Record.Ref == "base:ItemPrototypes:GunKora_MagDefault" && scope.mag.F.PathText == "Magazine/MaxAmmo" && scope.mag.F.Vanilla == "7", "Kora: the magazine row edits GunKora_MagDefault Magazine/MaxAmmo 7: " + scope.mag.F.Record.Ref + " " + scope.mag.F.PathText);
            scope.ext = smoke.Row("weapon.magazine.extra", null, null);
            smoke.Check(scope.ext.F.Record.Key == "GunKora_MagIncreased" && scope.ext.F.Vanilla == "10", "Kora: the extended magazine is its own row (10)");
            // A weapon-record shadow row appears only after a change, so before any edit the
            // lookup must return null.
            smoke.Check(smoke.ShadowRow("weapon.magazine") == null, "no weapon-record row while it has no change");
            smoke.Check(scope.mag.HasHonest && scope.mag.Honest == Loc.Get("field.note.reload"), "the magazine row says a full reload is needed and the loaded magazine keeps its rounds: " + scope.mag.Honest);
            smoke.Check(smoke.vm.Editor.Card.Stats.Any(scope.IsMagazineStat), "the stat strip shows the magazine");
            smoke.Check(smoke.Row("weapon.rpm", null, null).HasHonest, "the semi-automatic Kora says a rate change is barely noticeable");
            // Unlike the Check calls, First throws when no section matches, so the run stops here
            // instead of recording a failed check.
            SectionVm extra = smoke.vm.Editor.Card.Sections.First(scope.IsExtendedMagazineSection);
            smoke.Check(extra.Header.Contains("Kora"), "the extended magazine section is named after the item: " + extra.Header);
            // Idle is awaited after the scroll request so the screenshot is taken only once the
            // scroll has settled.
            smoke.vm.Editor.RequestScroll(smoke.vm.Editor.Card.Sections.First(scope.IsSectionWithNote));
            await smoke.Idle();
            await smoke.Matrix("60-card-kora-magazine");

            await smoke.Search("GunAK74_ST", "KindWeapon");
            await smoke.SelectResult((ResultVm r) => r.R.Ref == "base:ItemPrototypes:GunAK74_ST", "AKM-74S");

            scope.mag = smoke.Row("weapon.magazine", null, null);
            smoke.Check(scope.mag.F.Record.Key == "GunAK74_MagDefault" && scope.mag.F.Vanilla == "30", "AKM-74S: GunAK74_MagDefault 30");
            SectionVm section = smoke.vm.Editor.Card.Sections.First(scope.IsSharedMagazineSection);
            // The shared magazine must name at least five other weapons, and one of them must be
            // GunAK74_Phantom_ST.
            smoke.Check(section.HasAlso && section.Also.Count >= 5 && section.Also.Any(x => x.Key == "GunAK74_Phantom_ST"), "the shared magazine names the other weapons: " + section.AlsoText);
            // Rows without a Def are skipped before their Id is read.
            smoke.Check(smoke.vm.Editor.Card.AllRows().Count(r => r.F.Def != null && r.F.Def.Id == "weapon.magazine.extra") >= 2, "AKM-74S lists its other magazines");
            smoke.vm.Editor.RequestScroll(section);
            await smoke.Idle();
            await smoke.ShotLight("60b-card-akm-magazine", false);

            await smoke.Search("GunM860_SG", "KindWeapon");
            await smoke.SelectResult((ResultVm r) => r.R.Ref == "base:ItemPrototypes:GunM860_SG", "M860");

            scope.mag = smoke.Row("weapon.magazine", null, null);
            // This weapon has no preinstalled magazine, so the magazine row points at the weapon
            // setup record itself and is not a shadow row.
            smoke.Check(scope.mag.F.Record.Ref == "base:WeaponData/WeaponGeneralSetupPrototypes:GunM860_SG" && scope.mag.F.Vanilla == "6" && !scope.mag.IsShadow, "M860 without a preinstalled magazine edits the weapon MaxAmmo 6");
            smoke.Check(scope.mag.HasHonest && scope.mag.Honest.Contains("255"), "the weapon-record note names the 255 limit: " + scope.mag.Honest);
            scope.ext = smoke.Row("weapon.magazine.extra", null, null);
            smoke.Check(scope.ext.F.Record.Key == "GunM860_MagLarge" && scope.ext.F.Vanilla == "10", "M860 lists its large magazine (10) as a separate row");
            // 300 is above the 255 limit named in the note checked just before, so this edit is
            // meant to be rejected.
            await smoke.Type("FieldInput", "300", scope.IsMagazineInput);
            await smoke.Click("FieldApply", scope.IsMagazineApply);
            await smoke.AfterApply("InheritOnly");
            // A refused apply leaves an error on the row and no pending Edit.
            smoke.Check(scope.mag.HasError && scope.mag.Edit == null, "300 is refused for a weapon record (byte limit): " + scope.mag.Error);
            // Reverting the row before the final scroll keeps the refused edit out of the
            // screenshot.
            scope.mag.RevertCmd.Execute(null);
            await smoke.Idle();
            smoke.vm.Editor.RequestScroll(smoke.vm.Editor.Card.Sections.First(scope.IsSectionWithWeaponRecordNote));
            await smoke.Idle();
            await smoke.ShotLight("60c-card-m860-magazine", false);
        }
    }
}
