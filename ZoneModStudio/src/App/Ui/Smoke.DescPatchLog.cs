/*
 * Two smoke scenarios drive the running UI through the shared vm and this partial class's helpers.
 * One opens a record and checks that its uk description shows without fallback. The other opens
 * the patch log sheet from settings, copies its block and checks the clipboard, the confirmation
 * and the state mark's layout.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using ZoneModStudio.App.Vm;
using ZoneModStudio.Core.Edit;

namespace ZoneModStudio.App.Ui
{
    public sealed partial class Smoke
    {
        async Task S1404DescOne()
        {
            await OpenRecord("base:ItemPrototypes:FakeRifle");
            // Description is read only after HasDescription turns true, within 8000 ms.
            await Wait(() => vm.Editor.Card.HasDescription, 8000, "description on the card");
            var c = vm.Editor.Card;
            Check(c.Description.Contains("фейкова") && !c.DescFallback,
                "the uk description is shown: " + c.Description);
            Check(Find<FrameworkElement>("CardDesc") != null, "the description block is on screen");

            await FullSet("70-desc-card", true);
            await Fit("70-desc-card-uk-dark-960x560", 1.0, 960, 560);
        }

        async Task S1404Settings()
        {
            await Choose("NavSettings");
            await Wait(() => vm.Page is SettingsVm, 3000, "settings");
            await Click("PrefPatchLog");
            // Copy is clicked only after Busy clears, so the check below sees the finished sheet.
            await Wait(() => vm.Dialog is PatchLogVm log && !log.Busy, 10000,
                "patch log sheet read in the background");
            await Click("PatchLogCopy");
            // The comparison is exact, including CRLF line ends and the trailing break.
            Check(Clip.Fake == "[GSC.Log.Shipping]\r\nLogParserNodePatching=Verbose\r\n",
                "the copied text is exactly the two lines");
            Check(((PatchLogVm)vm.Dialog).BlockCopied == Loc.Get("plog.copied"),
                "the confirmation is next to the copy button");
            var box = Find<FrameworkElement>("PatchLogState");
            var mark = box == null ? null
                : All<StatusMark>(box).FirstOrDefault();
            var firstLine = Find<TextBlock>("PatchLogStateText");
            // The property pattern fails on a missing mark. The mark's top must be within 1 unit
            // of the first line's top, and its height within 1 unit of that line's LineHeight.
            Check(mark is { VerticalAlignment: VerticalAlignment.Top }
                    && firstLine != null
                    && Math.Abs(mark.TranslatePoint(new Point(0, 0), firstLine).Y) < 1
                    && Math.Abs(mark.ActualHeight - firstLine.LineHeight) < 1,
                "the state mark sits on the first text line");
            await SmallCheck("the patch log sheet");
            await FullSet("74-patchlog", true);
            await Fit("74-patchlog-uk-dark-150pct", 1.5, 1280, 720);
            await Click("PatchLogClose");
        }
    }
}
