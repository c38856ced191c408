/*
 * Part of a UI smoke test. One async scenario drives the editor through a search and a weapon
 * card, checking the shown values. Many small boolean probes read the shared view model (smoke.vm)
 * for the current dialog or page type, loading flags, queued work or editor state. The probes only
 * read state and change nothing, and some pairs, such as HasQueued to HasQueued4, have identical
 * bodies.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using ZoneModStudio.App.Vm;

namespace ZoneModStudio.App.Ui
{
    public sealed partial class Smoke
    {
        private sealed partial class EditorChecks
        {
            /// <summary>
            /// Searches with the "KindAll" argument, picks the FakeRifle result, then checks the
            /// card it opens. The search must finish first because SelectResult matches against the
            /// results list by each result's R.Ref.
            /// </summary>
            internal async Task CheckWeaponCard()
            {
                await smoke.Search("фейкова гвинт", "KindAll");
                smoke.Check(smoke.vm.Editor.Results.Count > 0, "results for 'фейкова гвинт'");
                await smoke.SelectResult(r => r.R.Ref == "base:ItemPrototypes:FakeRifle", "FakeRifle");
                // The card is captured once here and reused after the Technical toggle, so the SID
                // check reads this same card object.
                CardVm card = smoke.vm.Editor.Card;
                smoke.Check(card.Title == "Фейкова гвинтівка", "UA name on the card: " + card.Title);
                smoke.Check(card.Card.Records.Count >= 4, "weapon card joins item, setup, attributes and damage records: " + card.Card.Records.Count);
                // InGame carries a label before the number, so only the ending ": 30" is compared.
                // The comparison is ordinal, so culture rules never affect the match.
                smoke.Check(smoke.Row("weapon.magazine", null, null).InGame.EndsWith(": 30", StringComparison.Ordinal), "magazine shows the game value 30: " + smoke.Row("weapon.magazine", null, null).InGame);
                smoke.Check(smoke.Row("weapon.rpm", null, null).Input == "600", "rate of fire shown as 600 rpm: " + smoke.Row("weapon.rpm", null, null).Input);
                smoke.Check(card.Sections.Any(s => s.HasAlso), "a shared record lists the other items it changes");
                smoke.Check(card.Stats.Count >= 3, "the weapon card has a stat strip: " + card.Stats.Count);
                // Unlike InGame, Original holds the bare value, so here an exact match with "30"
                // is expected.
                smoke.Check(smoke.Row("weapon.magazine", null, null).Original == "30", "the original value is shown: " + smoke.Row("weapon.magazine", null, null).Original);
                smoke.NoJargon("the weapon card", null);
                // Technical mode is switched on and Idle is awaited so the view can update before
                // the CopySid button is searched for. It is switched back off at the end so later
                // checks start in the normal mode.
                smoke.vm.Technical = true;
                await smoke.Idle();
                // Passes only if the button is found and the card's Sid is exactly "FakeRifle".
                smoke.Check(smoke.Find<Button>("CopySid", null) != null && card.Sid == "FakeRifle", "technical names show the SID");
                smoke.vm.Technical = false;
                await smoke.Idle();
            }

            internal bool SearchFoundNothingLogged()
            {
                // LogHas receives a one-element array holding the exact log line expected after a
                // search with no hits.
                return smoke.LogHas(new[] { "search found nothing: 'зюзюквак'" });
            }

            internal bool NewProjectDialogOpen()
            {
                return smoke.vm.Dialog is NewProjectVm;
            }

            internal bool MagazineChanged()
            {
                return smoke.Row("weapon.magazine", null, null).IsChanged;
            }

            internal bool InheritorsMessageShown()
            {
                MessageVm message = smoke.vm.Dialog as MessageVm;
                // The as-cast yields null for any other dialog type or for no dialog, so the probe
                // returns false instead of throwing.
                return message != null && message.Id == "inheritors";
            }

            internal bool WeightChanged()
            {
                return smoke.Row("item.weight", null, null).IsChanged;
            }

            internal bool InheritorsMessageShown2()
            {
                MessageVm message = smoke.vm.Dialog as MessageVm;
                return message != null && message.Id == "inheritors";
            }

            internal bool ProjectPanelOpen()
            {
                return smoke.vm.Dialog is ProjectPanelVm;
            }

            internal bool ProjectPanelOpen2()
            {
                return smoke.vm.Dialog is ProjectPanelVm;
            }

            internal bool HasQueued()
            {
                return smoke.vm.HasQueued;
            }

            internal bool HasQueued2()
            {
                return smoke.vm.HasQueued;
            }

            internal bool HasQueued3()
            {
                return smoke.vm.HasQueued;
            }

            internal bool HasQueued4()
            {
                return smoke.vm.HasQueued;
            }

            internal bool InstalledDialogOpen()
            {
                return smoke.vm.Dialog is InstalledVm;
            }

            internal bool ModsLoaded()
            {
                // True once the mods list on the main view model has stopped loading.
                return !smoke.vm.Mods.Loading;
            }

            internal bool LogCheckDialogOpen()
            {
                return smoke.vm.Dialog is LogCheckVm;
            }

            internal bool CheckWizardOpen()
            {
                return smoke.vm.Page is CheckWizardVm;
            }

            internal bool ModsPageLoaded()
            {
                ModsVm mods = smoke.vm.Page as ModsVm;
                // False when the current page is not a ModsVm, and also while that page is still
                // loading.
                return mods != null && !mods.Loading;
            }

            internal bool ModsLoaded2()
            {
                return !smoke.vm.Mods.Loading;
            }

            internal bool TargetMatchesSha(ModRowVm row)
            {
                // The row argument is only checked for null; the result comes from hashing the
                // target field and comparing it with the sha1 field.
                return row != null && smoke.Sha(target) == sha1;
            }

            internal bool ErrorE25Shown()
            {
                ErrorVm error = smoke.vm.Dialog as ErrorVm;
                // Matches on the error code string alone, so any ErrorVm dialog with code "E25"
                // passes.
                return error != null && error.Code == "E25";
            }

            internal bool ErrorE12Shown()
            {
                ErrorVm error = smoke.vm.Dialog as ErrorVm;
                return error != null && error.Code == "E12";
            }

            internal bool AboutTabOpen()
            {
                ProjectPanelVm panel = smoke.vm.Dialog as ProjectPanelVm;
                // Requires the project panel to be the open dialog and its About tab to be the
                // selected one.
                return panel != null && panel.IsAboutTab;
            }

            internal bool InstalledDialogOpen2()
            {
                return smoke.vm.Dialog is InstalledVm;
            }

            internal bool InheritorsMessageShown3()
            {
                MessageVm message = smoke.vm.Dialog as MessageVm;
                return message != null && message.Id == "inheritors";
            }

            internal bool SettingsPageOpen()
            {
                return smoke.vm.Page is SettingsVm;
            }

            internal bool IsMagazineBox(TextBox box)
            {
                // Reference identity is required, so the box must be bound to the very row object
                // that Row returns for "weapon.magazine", not merely an equal one.
                return ReferenceEquals(box.DataContext, smoke.Row("weapon.magazine", null, null));
            }

            internal bool HeavySuitQueryDone()
            {
                // The conditions run left to right, so Results[0] is read only when no query is
                // pending and the list is non-empty. The chip is checked only after the first
                // result's key is "FakeSuit".
                if (!smoke.vm.Editor.QueryPending && smoke.vm.Editor.Results.Count > 0 && smoke.vm.Editor.Results[0].R.Key == "FakeSuit")
                {
                    return smoke.vm.Editor.Chips.Any(c => c.Text == "Вага > 3 кг");
                }
                return false;
            }

            internal bool ComparePickerOpen()
            {
                return smoke.vm.Dialog is ComparePickerVm;
            }

            internal bool CompareShown()
            {
                return smoke.vm.Editor.HasCompare;
            }

            internal bool MakeLikeOpen()
            {
                return smoke.vm.Dialog is MakeLikeVm;
            }

            internal bool ComparePickerOpen2()
            {
                return smoke.vm.Dialog is ComparePickerVm;
            }

            internal bool CompareShown2()
            {
                return smoke.vm.Editor.HasCompare;
            }

            internal bool MakeLikeOpen2()
            {
                return smoke.vm.Dialog is MakeLikeVm;
            }

            internal bool StaleBannerShown()
            {
                // True while any banner with Id "stale" is listed, whatever its position.
                return smoke.vm.Banners.Any(b => b.Id == "stale");
            }

            internal bool IndexDone()
            {
                IndexVm index = smoke.vm.Page as IndexVm;
                // False when the page is not an IndexVm, and also until that index reports IsDone.
                return index != null && index.IsDone;
            }

            internal bool EditorPageOpen()
            {
                return smoke.vm.Page is EditorVm;
            }
        }
    }
}
