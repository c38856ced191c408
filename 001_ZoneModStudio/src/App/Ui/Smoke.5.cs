using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Threading.Tasks;
using ZoneModStudio.App.Views;
using ZoneModStudio.App.Vm;
using ZoneModStudio.Core.Text;
using ZoneModStudio.Core.Present;
using ZoneModStudio.Core.Patch;
using ZoneModStudio.Core.Records;
using ZoneModStudio.Core.Proof;
using ZoneModStudio.Core.Model;

namespace ZoneModStudio.App.Ui
{
    public sealed partial class Smoke
    {
        // The key of the mod the own, world and weapon steps work on; the step that makes the
        // mod sets it, and the steps after it read the files named after it. fooPath is the
        // project NameDigits leaves for the receive step.
        string modKey, fooPath;

        private async Task OwnFlowB()
        {
            // The own item with a trader and the where-else sheet of this Studio (Smoke.Trader).
            await Soft("own: trader", _OwnWhereFlow);
            await Soft("own: where else", _OwnWhereSheet);
            var stash = new Scenario { smoke = this };
            await Soft("stash: new", () => { stash.modKey = modKey; return stash.Stash(); });
            await Soft("stash: change", () => StashChange(stash.spawnBefore));
            await Soft("name: digits", NameDigits);
            await Soft("doctor: 0.3.0", DoctorPreviousVersion);
            await Soft("receive: refusals", () => ReceiveRefusals(fooPath));
        }

        /// <summary>
        /// This is null whenever the current dialog is something other than the world sheet.
        /// </summary>
        private WorldSheetVm World
        {
            get { return vm.Dialog as WorldSheetVm; }
        }

        private async Task WorldOpen(string button, Func<WorldSheetVm, bool> isIt)
        {
            await GoEditor();
            // The open card is closed and the search query cleared before clicking, so the sheet
            // opens from the plain editor page.
            vm.Editor.CloseCard();
            vm.Editor.Query = "";
            await Idle();
            await Click(button, null);
            // 30 seconds is allowed here because the sheet reads the game data before Loading
            // turns false.
            await Wait(delegate { return World != null && isIt(World) && !World.Loading; }, 30000, "the world sheet with the game data read");
            Check(this.Find<FrameworkElement>("WorldExpTag", null) != null && this.Find<FrameworkElement>("WorldExp", null) != null, "the sheet carries the Experimental tag and note");
        }

        private async Task WorldPoint(string text)
        {
            await Type("WorldPoint", text, null);
            await Wait(delegate { return World.Place != null && World.Place.HasPoint && World.Place.Complete; }, 3000, "the point " + text);
        }

        private JObject WorldRegistry()
        {
            return vm.S.MakeInstaller().RegistryEntry(WorldMod);
        }

        private async Task WorldInstall()
        {
            await GoEditor();
            vm.Editor.CloseCard();
            await Idle();
            await Click("InstallButton", null);
            // The install may end with the result dialog open or already closed. Either way it
            // must be idle and marked installed, and the dialog is then cleared.
            await Wait(delegate { return (vm.Dialog is InstalledVm || vm.Dialog == null) && !vm.IsBusy && vm.ProjectInstalled; }, 30000, "the install");
            vm.Dialog = null;
        }

        private static string WorldFile(Dictionary<string, byte[]> m, string end)
        {
            // Nothing matching gives a default pair whose Value is null, so the method returns
            // null. When several keys end the same way, the first one in enumeration order wins.
            KeyValuePair<string, byte[]> found = m.FirstOrDefault(delegate(KeyValuePair<string, byte[]> x) { return x.Key.EndsWith(end, StringComparison.Ordinal); });
            if (found.Value != null)
            {
                return Encoding.UTF8.GetString(found.Value);
            }
            return null;
        }

        private async Task OwnFlowC()
        {
            // The world sheets of this Studio; Guide sets modKey, the key of the world mod.
            await Soft("world: guide", Guide);
            await Soft("world: guide foreign mod", WorldGuideIndex);
            await Soft("world: relations grid", FeatureRelationsGrid);
            await Soft("world: new group", () => RelationsSheet(modKey));
            await Soft("world: weather", () => ZoneFogTable(modKey));
            await Soft("world: protected", ZoneProtectedPoint);
            await Soft("world: fog, dry, psy spot", () => RegisteredExtras(modKey));
            await Soft("world: psy area disabled", WorldPsyAreaDisabled);
            await Soft("world: campfire", WorldCampfire);
            await Soft("world: scene move", WorldSceneMove);
            await Soft("world: upgrade AK-74", WorldUpgradeAk);
            await Soft("world: upgrade taken cell", WorldUpgradeTakenCell);
            await Soft("world: my mods", WorldMyMods);
            await Soft("world: doctor", () => WorldDoctor(null));
            await Soft("world: remove safely", WorldRemoveSafely);
        }

        private async Task OwnFlowD()
        {
            await Soft("own: settings checks card", async delegate
            {
                await GoEditor();
                await Choose("NavSettings");
                await Wait(delegate { return vm.Page is SettingsVm; }, 3000, "settings");
                OwnChecksVm card = vm.Prefs.OwnChecks;
                // The ids are sorted ordinally, so "GW10" comes before "GW2". The expected list is
                // written in that order.
                Check(card.Rows.Where(delegate(OwnCheckRowVm r) { return r.Shown; })
                        .Select(delegate(OwnCheckRowVm r) { return r.Test.Id; })
                        .OrderBy(delegate(string x) { return x; }, StringComparer.Ordinal)
                        .SequenceEqual(new[] { "G1", "G2", "G3", "GM1", "GM2", "GM3", "GM4", "GM5", "GM6", "GM7", "GMP", "GW1", "GW10", "GW11", "GW2", "GW3", "GW4", "GW5", "GW6", "GW6b", "GW7", "GW8", "GW9", "O10" }),
                    "only the plain checks show without technical names: " + string.Join(",", card.Rows.Where(delegate(OwnCheckRowVm r) { return r.Shown; }).Select(delegate(OwnCheckRowVm r) { return r.Test.Id; }).ToArray()));
                Check(card.Rows.First(delegate(OwnCheckRowVm r) { return r.Test.Id == "G1"; }).Label == Loc.Get("own.gate.G1"), "plain labels");
                // GM2b must exist but stay hidden while technical names are off.
                Check(card.Rows.Any(delegate(OwnCheckRowVm r) { return r.Test.Id == "GM2b"; }) && !card.Rows.First(delegate(OwnCheckRowVm r) { return r.Test.Id == "GM2b"; }).Shown, "GM2b needs Studio's test build: its row shows only with technical names");
                this.Need<Border>("OwnChecksCard", null).BringIntoView();
                await Idle();
                await OwnVariants("104-settings-own-checks");
                await Click("OwnCheckHow", delegate(Button x)
                {
                    OwnCheckRowVm row = x.DataContext as OwnCheckRowVm;
                    return row != null && row.Test.Id == "G1";
                });
                await Wait(delegate
                {
                    MessageVm message = vm.Dialog as MessageVm;
                    return message != null && message.Id == "gatehow";
                }, 3000, "the how-to sheet");
                await Matrix("104b-gate-how");
                await Click("GateHowClose", null);
                await Click("OwnCheckPass", delegate(Button x)
                {
                    OwnCheckRowVm row = x.DataContext as OwnCheckRowVm;
                    return row != null && row.Test.Id == "G1";
                });
                await Wait(delegate
                {
                    MessageVm message = vm.Dialog as MessageVm;
                    return message != null && message.Id == "gateconfirm";
                }, 3000, "the confirm sheet");
                await Matrix("104c-gate-confirm");
                await Click("GateConfirmNo", null);
                // Answering no on the confirm sheet must leave G1 without a "pass" result.
                Check(card.Rows.First(delegate(OwnCheckRowVm r) { return r.Test.Id == "G1"; }).Result != "pass", "cancel records nothing");
                // With technical names on, every row must show. The flag is turned off again at
                // the end of the step, so later steps see plain labels.
                vm.Technical = true;
                await Idle();
                Check(card.Rows.Count(delegate(OwnCheckRowVm r) { return r.Shown; }) == card.Rows.Count, "technical names show the probe rows too");
                Check(card.Rows.First(delegate(OwnCheckRowVm r) { return r.Test.Id == "GM2b"; }).Label == ModelGates.Tests.First(delegate(OwnGateTest t) { return t.Id == "GM2b"; }).Label(Loc.I.Lang), "GM2b carries its technical label");
                vm.Technical = false;
                await Idle();
            });
            await Soft("own: search group and card menu", async delegate
            {
                vm.OpenProject(vm.S.ProjectPathFor("OwnSmoke"), true);
                await Wait(delegate { return vm.S.Project != null && vm.S.Project.ModName == "OwnSmoke"; }, 5000, "the own mod open");
                await GoEditor();
                await Search("Лікар", "KindAll");
                await Wait(delegate { return this.Find<FrameworkElement>("OwnHits", null) != null && this.Find<FrameworkElement>("OwnHits", null).IsVisible; }, 3000, "the «Мої предмети» group");
                await ShotLight("106-search-own-group", false);
                await Search("Аптечка", "KindAll");
                await SelectResult(delegate(ResultVm r) { return r.R.Key == "Medkit"; }, "the medkit");
                CardVm card = vm.Editor.Card;
                Check(card != null && card.CanOwnShow && card.OwnMakeCmd.CanExecute(null), "the card menu offers «Зробити свій предмет на основі цього»");
                vm.Editor.CloseCard();
                await Idle();
            });
        }

        private async Task WpnOpen(string query, string key, string layer = "base")
        {
            await GoEditor();
            vm.Editor.CloseCard();
            vm.Editor.Query = "";
            await Idle();
            await Click("HomeOwn", null);
            await Wait(delegate { return OwnSheet != null; }, 3000, "the own item sheet");
            await OwnPickBase(query, key, layer);
        }

        private async Task WpnType(string fieldId, string text)
        {
            await Type("OwnInput", text, delegate(TextBox t)
            {
                OwnFieldRowVm row = t.DataContext as OwnFieldRowVm;
                return row != null && row.Def.Id == fieldId && t.IsVisible;
            });
            // A comma is turned into a dot before the invariant parse, so "0,15" and "0.15" both
            // give 0.15.
            double want = double.Parse(text.Replace(',', '.'), CultureInfo.InvariantCulture);
            await Wait(delegate
            {
                return OwnSheet.MagRowList.Concat(OwnSheet.Groups.SelectMany(delegate(OwnGroupVm g) { return g.Rows; })).Any(delegate(OwnFieldRowVm r)
                {
                    // The row must be changed and free of problems, not just typed into. The
                    // stored value, turned back into display units, must match within 1e-6 so
                    // rounding in the conversion still passes.
                    return r.Def.Id == fieldId && !r.HasProblem && r.Changed && Math.Abs(OwnFields.ToDisplay(r.Def, r.CurrentStored) - want) < 1e-06;
                });
            }, 4000, "the value " + fieldId + " = " + text + " to apply");
        }

        private async Task WpnToGear()
        {
            // The sheet advances one step at a time until it reaches step 4, the attachments and
            // ammo step checked next.
            while (OwnSheet.Step < 4)
            {
                await OwnNext();
            }
            Check(OwnSheet.IsGearStep && this.Find<FrameworkElement>("WpnGear", null) != null, "the attachments and ammo step");
        }

        private OwnRecord WpnRecord(string uk)
        {
            // This returns null when no record has this Ukrainian name.
            JObject found = vm.S.Project.Records.FirstOrDefault(delegate(JObject r) { return new OwnRecord(r).Name("uk") == uk; });
            if (found != null)
            {
                return new OwnRecord(found);
            }
            return null;
        }

        private async Task OwnFlowE()
        {
            await Soft("weapon: AK clone", WeaponAkClone);
            await Soft("weapon: home button", WeaponHomeButton);
            // WeaponAkClone sets modKey, the key of the weapon mod the runs below build.
            var run = new WeaponRun { smoke = this };
            await Soft("weapon: Viper scope", () => { run.modKey = modKey; return run.ViperScopeRail(); });
            await Soft("weapon: caliber", run.OtherCaliber);
            await Soft("weapon: M860", run.ShotgunNoMag);
            await Soft("weapon: DLC1", WeaponDlc1);
            await Soft("ammo: own kind", AmmoOwnKind);
            await Soft("ammo: kind taken", AmmoKindTaken);
            await Soft("weapon: own ammo from step 4", WeaponOwnAmmoFromGear);
            await Soft("weapon: pre-upgraded", WeaponPreUpgraded);
            await Soft("weapon: stash", WeaponStash);
            await Soft("weapon: upgrade", WeaponUpgrade);
            await Soft("weapon: my mods + doctor", WeaponMyModsDoctor);
        }

        /// <summary>
        /// Every visible status mark in the shell must expose an accessible name.
        /// </summary>
        private void NoColourOnlyState(string where)
        {
            List<string> bare = new List<string>();
            foreach (StatusMark mark in this.All<StatusMark>(shell))
            {
                if (mark.IsVisible)
                {
                    // A mark whose automation peer has no name carries its state by colour alone,
                    // and a screen reader would read nothing.
                    AutomationPeer peer = UIElementAutomationPeer.CreatePeerForElement(mark);
                    if (string.IsNullOrWhiteSpace(peer == null ? null : peer.GetName()))
                    {
                        bare.Add(StatusKinds.Id(mark.Kind) + " in " + (mark.DataContext == null ? "-" : mark.DataContext.GetType().Name));
                    }
                }
            }
            // All bare marks are gathered first, so one failure lists every mark on the page, each
            // with its status id and the type of its DataContext.
            Check(bare.Count == 0, "state marks without a word on " + where + ": " + string.Join(" | ", bare.ToArray()));
        }

        private bool InWindow(FrameworkElement e)
        {
            if (e == null || !e.IsVisible || e.ActualWidth <= 0 || e.ActualHeight <= 0)
            {
                return false;
            }
            // TranslatePoint throws InvalidOperationException when the element and the shell share
            // no visual ancestor. Such an element counts as not in the window rather than failing
            // the run.
            try
            {
                Point topLeft = e.TranslatePoint(new Point(0, 0), shell);
                Point bottomRight = e.TranslatePoint(new Point(e.ActualWidth, e.ActualHeight), shell);
                Rect window = new Rect(0, 0, shell.ActualWidth, shell.ActualHeight);
                // Intersecting is enough, so an element that is partly scrolled or clipped still
                // counts as in the window.
                return window.IntersectsWith(new Rect(topLeft, bottomRight));
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }

        /// <summary>
        /// This returns the ids of visible elements whose bounds go past the shell, each with its
        /// measured extent for the report.
        /// </summary>
        private List<string> OutsideWindow(params string[] ids)
        {
            List<string> outside = new List<string>();
            foreach (string id in ids)
            {
                FrameworkElement e = this.Find<FrameworkElement>(id, null);
                // Ids that are missing or hidden are skipped. Only elements that show but spill
                // past the shell are reported.
                if (e != null && e.IsVisible)
                {
                    Point topLeft = e.TranslatePoint(new Point(0, 0), shell);
                    Point bottomRight = e.TranslatePoint(new Point(e.ActualWidth, e.ActualHeight), shell);
                    // There is one pixel of slack on each edge so layout rounding is not reported.
                    // An element narrower than one pixel is listed too, since it has collapsed to
                    // nothing.
                    if (e.ActualWidth < 1 || topLeft.X < -1 || bottomRight.X > shell.ActualWidth + 1 || topLeft.Y < -1 || bottomRight.Y > shell.ActualHeight + 1)
                    {
                        outside.Add(id + " (" + Math.Round(topLeft.X).ToString() + ".." + Math.Round(bottomRight.X).ToString() + " of " + Math.Round(shell.ActualWidth).ToString() + ", w " + Math.Round(e.ActualWidth).ToString() + ")");
                    }
                }
            }
            return outside;
        }

        private async Task DialogInside(string where)
        {
            await Idle();
            FrameworkElement host = shell.FindName("DialogHost") as FrameworkElement;
            // A DialogHost with no visual children counts as no dialog on screen, even if
            // vm.Dialog is set, and the check is skipped.
            FrameworkElement filled = host == null || VisualTreeHelper.GetChildrenCount(host) == 0 ? null : host;
            if (vm.Dialog == null || filled == null)
            {
                return;
            }
            // The first Border under the host is taken as the dialog's box. If there is none, the
            // host itself is measured.
            FrameworkElement box = this.All<Border>(host).FirstOrDefault() ?? filled;
            Point topLeft = box.TranslatePoint(new Point(0, 0), shell);
            Point bottomRight = box.TranslatePoint(new Point(box.ActualWidth, box.ActualHeight), shell);
            // Only the width is checked, with one pixel of slack. A dialog taller than the window
            // is allowed, so long sheets can scroll.
            Check(topLeft.X >= -1 && bottomRight.X <= shell.ActualWidth + 1, "the dialog fits the window width on " + where + ": " + Math.Round(topLeft.X).ToString() + ".." + Math.Round(bottomRight.X).ToString() + " of " + Math.Round(shell.ActualWidth).ToString());
        }

        private async Task SmallCheck(string where)
        {
            int oldWidth = width;
            int oldHeight = height;
            // The width and height fields change along with the real window, so anything that
            // reads them during the check sees the small size.
            width = 960;
            height = 560;
            await Resize(960, 560);
            await Idle();
            // The saved size goes back in the finally, so a failed dialog check never leaves the
            // window at 960 × 560 for the screenshots that follow.
            try
            {
                await DialogInside(where + " at 960 × 560");
            }
            finally
            {
                width = oldWidth;
                height = oldHeight;
                await Resize(oldWidth, oldHeight);
                await Idle();
            }
        }

        /// <summary>
        /// This runs the colour-only check, takes the light screenshot and, unless en is false, the
        /// English one as well.
        /// </summary>
        private async Task FullSet(string name, bool en = true)
        {
            NoColourOnlyState(name);
            await ShotLight(name, false);
            if (en)
            {
                await EnShot(name);
            }
        }

        private async Task EnShotRaw(string name)
        {
            vm.SetLanguage("en");
            await Idle();
            // Ukrainian comes back in the finally even if the English shot fails, because the
            // later checks compare against Ukrainian text.
            try
            {
                await Shot(name + "-en-dark", false);
            }
            finally
            {
                vm.SetLanguage("uk");
                await Idle();
            }
        }

        private async Task ToggleButtonOn(string id, bool want)
        {
            await Idle();
            ToggleButton button = this.Need<ToggleButton>(id, null);
            // The toggle is flipped only when its state differs, so calling this with the state it
            // already has does nothing.
            if (button.IsChecked.GetValueOrDefault() != want)
            {
                // The toggle is flipped through its automation peer, the way assistive tools
                // would. Its accessible name is checked before it is used.
                AutomationPeer peer = UIElementAutomationPeer.CreatePeerForElement(button);
                Check(!string.IsNullOrEmpty(peer.GetName()), "toggle without an accessible name: " + id);
                ((IToggleProvider)peer.GetPattern(PatternInterface.Toggle)).Toggle();
            }
            await Idle();
        }

        private async Task OpenRecord(string reference)
        {
            Record r = vm.S.Index.Get(reference);
            Check(r != null, "record " + reference);
            await GoEditor();
            vm.Editor.Open(r, false);
            await Wait(delegate { return vm.Editor.Card != null && vm.Editor.Card.Rec == r; }, 5000, "card of " + reference);
            await Idle();
        }

        private string R2Tmp
        {
            get
            {
                // CreateDirectory does nothing when the folder already exists, so every read
                // returns a folder that is there.
                string dir = System.IO.Path.Combine(vm.S.Roots.DataRoot, "tmp", "smoke-r2");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        private async Task R2RealFlow()
        {
            await Soft("r2 real: Kora-1911 as in the game", async delegate
            {
                await OpenRecord("base:ItemPrototypes:GunKora_HG");
                await Wait(delegate { return vm.Editor.Card.HasInGame; }, 5000, "in-game block on the Kora");
                InGameVm ig = vm.Editor.Card.InGame;
                // Bars[0] is damage and Bars[4] is handling. The numbers are matched as
                // comma-decimal text, as shown on screen.
                Check(ig.HasBars && ig.Bars[0].WasNumber.Contains("2,1") && ig.Bars[4].WasNumber.Contains("3,6"), "Kora bars: damage ≈ 2,1, handling ≈ 3,6: " + string.Join(" ", ig.Bars.Select(delegate(BarVm b) { return b.WasNumber; }).ToArray()));
                ig.Open = true;
                await Idle();
                // 1.1 kg of pistol plus 7 rounds × 0.008 kg = 1.156 kg. The start is compared as
                // text because the Ukrainian culture prints a decimal comma.
                Check(ig.WeightWas.StartsWith("1,156"), "Kora weight with rounds 1,1 + 7 × 0,008: " + ig.WeightWas);
                // Only the part before the arrow is kept, and only its digits, so group spaces
                // drop out. For example, "1 850 → …" gives 1850.
                string digits = new string(ig.SellText.Split('→')[0].Where(char.IsDigit).ToArray());
                int sell;
                Check(ig.HasPrice && int.TryParse(digits, out sell) && sell >= 1800 && sell < 1900 && ig.RoundsLine != null, "Sidorovich pays 1 800 for the pistol plus the loaded rounds at 100 %: " + ig.SellText + " · " + ig.RoundsLine);
                extra["koraBars"] = string.Join(" ", ig.Bars.Select(delegate(BarVm b) { return b.WasNumber; }).ToArray());
                extra["koraWeight"] = ig.WeightWas;
                extra["koraSell"] = ig.SellText;
                await ShotLight("71-ingame-kora", false);
            });
            await Soft("r2 real: faction relations from the game", async delegate
            {
                await GoEditor();
                vm.Editor.CloseCard();
                await Idle();
                await Click("HomeRelations", null);
                await Wait(delegate
                {
                    RelationsVm reading = vm.Dialog as RelationsVm;
                    // The wait also ends on HasError, so a failed read stops early and the next
                    // Check reports rel.Error instead of timing out.
                    return reading != null && (reading.Ready || reading.HasError);
                }, 60000, "relations read from the game");
                RelationsVm rel = (RelationsVm)vm.Dialog;
                Check(rel.Ready, "relations ready: " + rel.Error);
                // The player must be paired with at least 20 factions across all groups when the
                // real game data is read.
                Check(rel.PlayerGroups.Sum(delegate(RelGroupVm g) { return g.Chips.Count; }) >= 20, "factions paired with you: " + rel.PlayerKicker);
                extra["relations"] = rel.PlayerKicker;
                await ShotLight("73-relations-real", false);
                await Choose("RelViewTable");
                await ShotLight("73b-relations-table-real", false);
                await Click("RelClose", null);
            });
            await Soft("r2 real: pistols on the class plot", async delegate
            {
                await OpenRecord("base:ItemPrototypes:GunKora_HG");
                vm.Editor.Card.PlotCmd.Execute(null);
                await Wait(delegate { return vm.Dialog is PlotVm; }, 5000, "class plot");
                PlotVm plot = (PlotVm)vm.Dialog;
                // At least 8 points are needed for the pistol class to count as a population on
                // the plot.
                Check(plot.HasPoints && plot.Model.Points.Count >= 8, "a pistol population: " + plot.Model.Points.Count.ToString());
                extra["pistolPlot"] = plot.CountLine + " · " + plot.OutliersKicker;
                await ShotLight("77-plot-pistols", false);
                await Click("PlotClose", null);
                vm.Editor.CloseCard();
            });
        }
    }
}
