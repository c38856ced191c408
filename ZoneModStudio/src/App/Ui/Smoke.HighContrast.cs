/*
 * Runs two smoke checks against the live shell. One forces high-contrast mode and checks the theme
 * button, palette brushes, toggle colour and settings status in dark and light themes, taking
 * screenshots as it goes. The other scales text resources to 200 % and 150 % and looks for clipped
 * text and header controls that fall outside the window. Each check changes global state: the
 * HcMode flag, the applied theme, the text scale or the window size. It restores that state in a
 * finally block so later checks start from the user's theme at normal scale.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using ZoneModStudio.App.Vm;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Present;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.App.Ui
{
    public sealed partial class Smoke
    {
        private async Task CheckHighContrast()
        {
            await OpenRecord("base:ItemPrototypes:FakeRifle");
            // The flag is set before the theme is reapplied and the view model is told, and Idle
            // lets the UI settle before anything is inspected. The finally block repeats the same
            // three steps with the flag cleared.
            HcMode.Forced = true;
            Program.ApplyTheme(vm.S.Theme);
            vm.ContrastChanged();
            await Idle();
            try
            {
                Button themeToggle = Need<Button>("ThemeToggle");
                // Under forced high contrast the theme toggle must be disabled, with a localized
                // tooltip giving the reason.
                Check(!themeToggle.IsEnabled && themeToggle.ToolTip as string == Loc.Get("a11y.hc.themeoff"), "the theme button is off with the reason");
                SolidColorBrush darkBg = Application.Current.TryFindResource("Bg") as SolidColorBrush;
                Check(darkBg != null && darkBg.Color == Colors.Black, "black window colour in the forced dark palette");
                NoColourOnlyState("72-high-contrast");
                await Shot("72-high-contrast-uk-dark", false);

                SolidColorBrush sel = Application.Current.TryFindResource("Sel") as SolidColorBrush;
                Check(sel != null && sel.Color == Colors.Black, "a selected row keeps the window colour under high contrast");
                // Technical mode is on only long enough to read the checked toggle's foreground,
                // then it is switched back off.
                vm.Technical = true;
                await Idle();

                ToggleButton techToggle = Need<ToggleButton>("TechToggle");
                Check(techToggle.IsChecked.GetValueOrDefault()
                      && techToggle.Foreground is SolidColorBrush fore
                      && fore.Color == Color.FromRgb(255, 255, 0),
                      "the checked technical toggle draws in the hot-track colour on the window colour");
                vm.Technical = false;
                await Idle();

                await Search("фейкова", "KindAll");
                // The next step selects the second result, so at least two results are needed.
                await Wait(() => vm.Editor.Results.Count > 1, 5000, "results under high contrast");
                vm.Editor.Selected = vm.Editor.Results[1];
                await Idle();
                Check(All<ListBoxItem>(shell).Any(i => i.IsSelected && i.IsVisible), "a selected result row");
                await Shot("72-high-contrast-selected-uk-dark", false);

                // The theme switches to light while high contrast is still forced, so Bg should
                // turn from black to white.
                Program.ApplyTheme("light");
                await Idle();
                SolidColorBrush lightBg = Application.Current.TryFindResource("Bg") as SolidColorBrush;
                Check(lightBg != null && lightBg.Color == Colors.White, "white window colour in the forced light palette");
                await Shot("72-high-contrast-selected-uk-light", false);

                // The search query is cleared before the record is reopened for the light-theme
                // screenshot.
                vm.Editor.Query = "";
                await OpenRecord("base:ItemPrototypes:FakeRifle");
                await Shot("72-high-contrast-uk-light", false);

                await Choose("NavSettings");
                await Wait(() => vm.Page is SettingsVm, 3000, "settings");
                Need<Border>("AccessCard").BringIntoView();
                await Idle();
                Check(((SettingsVm)vm.Page).ContrastKind == StatusKind.Yes, "Settings say high contrast is on");
                await Shot("72-high-contrast-settings-uk-light", false);
            }
            finally
            {
                // This runs even if a check throws. The theme button state is then checked again
                // outside the try.
                HcMode.Forced = false;
                Program.ApplyTheme(vm.S.Theme);
                vm.ContrastChanged();
                await Idle();
            }
            Check(Need<Button>("ThemeToggle").IsEnabled, "the theme button is back");
        }

        private async Task CheckTextScale()
        {
            await OpenRecord("base:ItemPrototypes:FakeRifle");
            // The unscaled size is read first so the check can confirm that the base is 13 and
            // that 2.0 gives 26 (13 × 2.0).
            double baseSize = (double)Application.Current.FindResource("Fs.13");
            TextScale.Apply(2.0);
            vm.Editor.RaiseScale();
            await Idle();
            try
            {
                Check(Math.Abs((double)Application.Current.FindResource("Fs.13") - 26.0) < 0.01 && baseSize == 13.0, "Fs.13 doubles at 200 %");
                // The InGame section is opened so its content is part of the clipping scan.
                vm.Editor.Card.InGame.Open = true;
                await Idle();

                // Both lists are gathered before the screenshot but checked after it, so a failing
                // check still leaves an image.
                List<string> clipped = Shots.Clipped(shell);
                List<string> outside = OutsideWindow(HeaderIds);
                await Shot("72b-text-200-uk-dark", false);
                Check(clipped.Count == 0, "no clipped texts at 200 % on 1280 × 800: " + string.Join(" | ", clipped.ToArray()));
                Check(outside.Count == 0, "every header control is inside the window at 200 % on 1280 × 800: " + string.Join(" | ", outside.ToArray()));

                TextScale.Apply(1.5);
                vm.Editor.RaiseScale();
                // The size fields change along with the real window, and both are restored before
                // the check so a failure cannot leave the window at 960 × 560.
                int oldWidth = width;
                int oldHeight = height;
                width = 960;
                height = 560;
                await Resize(960, 560);
                await Idle();
                List<string> outsideSmall = OutsideWindow(HeaderIds);
                width = oldWidth;
                height = oldHeight;
                await Resize(oldWidth, oldHeight);
                await Idle();
                Check(outsideSmall.Count == 0, "every header control is inside the window at 150 % on 960 × 560: " + string.Join(" | ", outsideSmall.ToArray()));

                await Fit("72c-text-150-uk-dark-960x560", 1.0, 960, 560);
                // The clipped list comes from the last shots entry, but only if its file name
                // contains this shot's name. With no matching entry the list stays null and the
                // check passes.
                JObject jObject = shots.LastOrDefault() as JObject;
                if (jObject != null && (jObject.Str("file") ?? "").IndexOf("72c-text-150-uk-dark-960x560", StringComparison.Ordinal) < 0)
                {
                    jObject = null;
                }
                List<object> list = (jObject != null) ? jObject.Arr("clipped") : null;
                Check(list == null || list.Count == 0, "no clipped texts at 150 % on 960 × 560: " + ((list != null) ? string.Join(" | ", list.Select((object x) => x.ToString()).ToArray()) : ""));
            }
            finally
            {
                // The scale goes back to 1.0 even if a check throws.
                TextScale.Apply(1.0);
                vm.Editor.RaiseScale();
                await Idle();
            }
        }
    }
}
