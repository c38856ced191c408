/*
 * Smoke-test steps that force high-contrast mode and then enlarge text, checking the live WPF
 * window and saving screenshots. HighContrast forces HcMode on, reapplies the theme and notifies
 * the view model. It then checks the theme button, palette brushes, a selected row, a checked
 * toggle and the Settings status in both dark and light. TextAndResize scales text to 200 % and
 * then to 150 % in a shrunk window, looking for clipped texts and header controls outside the
 * window. Each step restores its state in a finally block, so the steps that follow start from the
 * normal theme and scale.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using ZoneModStudio.App.Vm;
using ZoneModStudio.Core.Present;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.App.Ui
{
    public sealed partial class Smoke
    {
        // ---------------------------------------------------------- high contrast

        async Task HighContrast()
        {
            await OpenRecord("base:ItemPrototypes:FakeRifle");
            // The force flag is set first, then the theme is reapplied, then the view model is
            // told, so each stage sees the forced mode.
            HcMode.Forced = true;
            Program.ApplyTheme(vm.S.Theme);   // resolves the HC theme, whatever the setting
            vm.ContrastChanged();
            // Lets layout and bindings settle before any control is read.
            await Idle();
            try
            {
                // The button is off and says why.
                var eyes = Need<Button>("ThemeToggle");
                // The `as string` cast makes a non-string tooltip fail the check instead of
                // throwing.
                Check(!eyes.IsEnabled && eyes.ToolTip as string == Loc.Get("a11y.hc.themeoff"),
                          "the theme button is off with the reason");

                Check(Application.Current.TryFindResource("Bg") is SolidColorBrush bg && bg.Color == Colors.Black,
                          "black window colour in the forced dark palette");

                NoColourOnlyState("72-high-contrast");
                await Shot("72-high-contrast-uk-dark");

                // A selected row keeps the window colour.
                Check(Application.Current.TryFindResource("Sel") is SolidColorBrush sel && sel.Color == Colors.Black,
                          "a selected row keeps the window colour under high contrast");

                // A checked toggle draws in the hot-track colour.
                vm.Technical = true;
                await Idle();
                var tech = Need<ToggleButton>("TechToggle");
                // Compares the toggle's foreground brush with the exact colour the check treats as
                // hot-track.
                Check(tech.IsChecked == true
                          && tech.Foreground is SolidColorBrush fg
                          && fg.Color == Color.FromRgb(0xFF, 0xFF, 0x00),
                          "the checked technical toggle draws in the hot-track colour on the window colour");
                // Unchecks the toggle so the later shots show it in its normal state.
                vm.Technical = false;
                await Idle();

                await Search("фейкова", "KindAll");
                // Waits up to 5000 ms for more than one result, because index 1 is selected next
                // and would be out of range with fewer.
                await Wait(() => vm.Editor.Results.Count > 1, 5000, "results under high contrast");
                vm.Editor.Selected = vm.Editor.Results[1];
                await Idle();
                Check(All<ListBoxItem>(shell).Any(i => i.IsSelected && i.IsVisible),
                          "a selected result row");
                await Shot("72-high-contrast-selected-uk-dark");

                // The same thing in the light theme.
                Program.ApplyTheme("light");
                await Idle();
                Check(Application.Current.TryFindResource("Bg") is SolidColorBrush bgl && bgl.Color == Colors.White,
                          "white window colour in the forced light palette");
                await Shot("72-high-contrast-selected-uk-light");
                // Clears the search so the record view and later steps start without a query.
                vm.Editor.Query = "";

                await OpenRecord("base:ItemPrototypes:FakeRifle");
                await Shot("72-high-contrast-uk-light");

                await Choose("NavSettings");
                await Wait(() => vm.Page is SettingsVm, 3000, "settings");
                Need<Border>("AccessCard").BringIntoView();
                await Idle();
                // The cast holds because the Wait above confirmed that the page is a SettingsVm.
                Check(((SettingsVm)vm.Page).ContrastKind == StatusKind.Yes,
                          "Settings say high contrast is on");
                await Shot("72-high-contrast-settings-uk-light");
            }
            finally
            {
                // Runs even when a check throws, so the real theme setting is always restored
                // before the button check below.
                HcMode.Forced = false;
                Program.ApplyTheme(vm.S.Theme);
                vm.ContrastChanged();
                await Idle();
            }
            Check(Need<Button>("ThemeToggle").IsEnabled, "the theme button is back");
        }

        // ------------------------------------------------------- 200 % and resize

        async Task TextAndResize()
        {
            await OpenRecord("base:ItemPrototypes:FakeRifle");
            // Reads the unscaled size before TextScale changes it, so the doubling can be compared
            // against it.
            double before = (double)Application.Current.FindResource("Fs.13");   // 13

            TextScale.Apply(2.0);
            vm.Editor.RaiseScale();
            await Idle();
            try
            {
                // At scale 2.0, 13 becomes 26; the 0.01 tolerance absorbs floating-point error.
                Check(Math.Abs((double)Application.Current.FindResource("Fs.13") - 26.0) < 0.01
                          && before == 13,
                          "Fs.13 doubles at 200 %");

                // A sub-panel with content opens.
                vm.Editor.Card.InGame.Open = true;
                await Idle();

                // Both lists are collected before the screenshot and checked after it, so the shot
                // is saved even when a check fails.
                var bad = Shots.Clipped(shell);
                var gone = OutsideWindow(HeaderIds);
                await Shot("72b-text-200-uk-dark");
                Check(bad.Count == 0, "no clipped texts at 200 % on 1280 × 800: " + string.Join(" | ", bad));
                Check(gone.Count == 0,
                    "every header control is inside the window at 200 % on 1280 × 800: " + string.Join(" | ", gone));

                // Text at 150 % with the window shrunk to 960 × 560.
                TextScale.Apply(1.5);
                vm.Editor.RaiseScale();
                // The width and height fields are kept in step with the real window and restored
                // before the checks, so a failure cannot leave the window small.
                int w = width, h = height;
                width = 960; height = 560;
                await Resize(960, 560);
                await Idle();
                var smallGone = OutsideWindow(HeaderIds);
                width = w; height = h;
                await Resize(w, h);
                await Idle();

                Check(smallGone.Count == 0,
                    "every header control is inside the window at 150 % on 960 × 560: " + string.Join(" | ", smallGone));
                // Fit records its own shot at 960 × 560, and its clipped-text list is read back
                // from the last entry in shots.
                await Fit("72c-text-150-uk-dark-960x560", 1.0, 960, 560);
                var last = shots.LastOrDefault() as JObject;
                var clipped150 = last == null ? null : last.Arr("clipped");
                // A missing entry or a missing "clipped" array counts as no clipped texts.
                Check(clipped150 == null || clipped150.Count == 0,
                    "no clipped texts at 150 % on 960 × 560: " + (clipped150 == null ? "" : string.Join(" | ", clipped150.Select(x => x.ToString()).ToArray())));
            }
            finally
            {
                // Resets the scale to 100 % and raises the change, as the try block did when
                // scaling up.
                TextScale.Apply(1.0);
                vm.Editor.RaiseScale();
                await Idle();
            }
        }
    }
}
