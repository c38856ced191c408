using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Shapes;
using ZoneModStudio.App.Vm;
using ZoneModStudio.Core.Assets;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Shell;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.App.Ui
{
    public sealed partial class Smoke
    {
        private async Task R3OpenInStudio(string r3Path)
        {
            // Every registry write below must land in fake-registry.json, never in the real
            // Windows registry.
            Check(!LinksReg.UsesReal(vm.S), "a smoke run never gets the Windows registry");
            // These arguments imitate a link whose quote broke it apart, so later tokens look like
            // switches. The parser must refuse the open, set `OpenRefused` and drop every other
            // switch.
            var la = AppArgs.Parse(new[]
            {
                "--open", "zms:x", "--data-root", @"\\host@SSL\dav\r", "--install-root", "C:\\x",
                "--smoke", "fake", "--stats-endpoint", "http://h"
            });
            Check(la.Open == null && la.OpenRefused && la.DataRoot == null && la.InstallRoot == null
                   && la.Smoke == null && la.StatsEndpoint == null && la.GameLogDir == null,
                "a zms link split by a quote cannot pass a single switch to Studio");
            var ok = AppArgs.Parse(new[] { "--open", "zms://open/ZMSMOD1:abc:0123abcd" });
            Check(ok.Open == "zms://open/ZMSMOD1:abc:0123abcd" && ok.DataRoot == null && !ok.OpenRefused,
                "the registered command with one argument opens it");
            // When `--open` follows another switch, as here after `--data-root`, no link is taken.
            Check(AppArgs.Parse(new[] { "--data-root", "x", "--open", "zms:y" }).Open == null,
                "--open is not an ordinary switch any more");
            // The fake registry lives under the data root. `LinksOn` writes it, and
            // `FakeClassesRegistry` reads it back later.
            var fake = System.IO.Path.Combine(vm.S.Roots.DataRoot, "fake-registry.json");
            await Choose("NavSettings");
            await Wait(() => vm.Page is SettingsVm, 3000, "settings");
            await ModsInView("LinksCard");
            Check(((SettingsVm)vm.Page).IsLinksOff && Need<TextBlock>("LinksLine").Text == Loc.Get("links.state.off"), "off by default");
            await ShotLight("98-settings-links-off");
            await Choose("LinksOn");
            Check(File.Exists(fake) && File.ReadAllText(fake).Contains("ZoneModStudio.zmsmod")
                   && File.ReadAllText(fake).Contains("URL Protocol"), "the entries went to the test file");
            Check(((SettingsVm)vm.Page).LinksState == "on" && (Shown.Public || Find<TextBlock>("LinksTest") != null),
                "on, and the card says it is a test run");
            await FullSet("98b-settings-links-on", true);
            // The project must be loaded before `Export`, which builds the payload from
            // `vm.S.Project` and `vm.S.Index`.
            vm.Editor.OpenProjectFile(r3Path);
            await Idle();
            var payload = ZoneModStudio.Core.Share.ModShare.Export(vm.S.Project, vm.S.Index,
                new ZoneModStudio.Core.Share.ShareOptions());
            var link = ZoneModStudio.Core.Share.ModShare.Code(payload);
            // The code is escaped so it survives as one URI path segment. `OpenFromShell` has to
            // unescape it before the sheet can appear.
            vm.OpenFromShell("zms://open/" + Uri.EscapeDataString(link));
            await Wait(() => vm.Dialog is ShareImportVm, 5000, "the receive sheet from a zms:// link");
            Check(((ShareImportVm)vm.Dialog).Origin == Loc.F("links.origin.link", "")
                   && Find<FrameworkElement>("ShareOrigin") != null, "the sheet says it came from a zms:// link");
            await Shot("98c-open-from-link-uk-dark");
            await EnShotRaw("98c-open-from-link");
            await ShotLightOnly("98c-open-from-link");
            await Click("ShareCancel");
            var file = System.IO.Path.Combine(R3Tmp, "Friend.zmsmod");
            File.WriteAllBytes(file, ZoneModStudio.Core.Text.Json.WriteBytes(payload));
            // A hand-set dialog stands in for an open window. The file must queue behind it with a
            // wait toast, then open once `Dialog` is cleared.
            vm.Dialog = new KeysVm(vm);
            vm.OpenFromShell(file);
            Check(vm.Dialog is KeysVm && vm.Toasts.Any(x => x.TextKey == "links.open.wait"),
                "an open window is never replaced");
            vm.Dialog = null;
            await Wait(() => vm.Dialog is ShareImportVm, 5000, "the file opens once the window closes");
            Check(((ShareImportVm)vm.Dialog).Origin == Loc.F("links.origin.file", "Friend.zmsmod"),
                "the sheet names the file it came from: " + ((ShareImportVm)vm.Dialog).Origin);
            await Click("ShareCancel");
            // Clearing toasts stops the wait toast from the dialog case satisfying the busy check
            // below.
            vm.ClearToasts();
            vm.Busy = new BusyVm("imp.busy");
            vm.OpenFromShell(file);
            Check(vm.Dialog == null && vm.Toasts.Any(x => x.TextKey == "links.open.wait"),
                "while Studio is busy the file waits, and the player is told");
            vm.Busy = null;
            await Wait(() => vm.Dialog is ShareImportVm, 5000, "the file opens once the work ends");
            await Click("ShareCancel");
            vm.OpenFromShell("zms://open/hello");
            Check(vm.Toasts.Any(x => x.TextKey == "links.open.bad") && vm.Dialog == null,
                "a link without a code");
            // A random suffix keeps this pipe name from meeting a running Studio or an earlier
            // run.
            var pipe = "ZoneModStudio.Open.smoke-" + Guid.NewGuid().ToString("N").Substring(0, 10);
            using (var srv = new CancellationTokenSource())
            {
                // The pipe callback is not run on the UI thread, so it is marshalled through the
                // dispatcher before touching `vm`.
                var th = OpenPipe.Serve(pipe, s => Application.Current.Dispatcher.BeginInvoke((Action)(() => vm.OpenFromShell(s))), srv.Token);
                var again = false;
                // The server may not be listening yet, so sending is retried up to 20 times, each
                // with a 1200 ms limit.
                for (int i = 0; i < 20 && !again; i++)
                {
                    again = await Task.Run(() =>
                        OpenPipe.Send(pipe, file, 1200));
                }
                Check(again, "a second Studio hands the file over");
                await Wait(() => vm.Dialog is ShareImportVm, 5000, "the receive sheet from the pipe");
                await Click("ShareCancel");
                // The server is cancelled and joined, for at most 3 s, before the token source is
                // disposed at the end of the `using` block.
                srv.Cancel();
                th.Join(3000);
            }
            await ModsInView("LinksCard");
            await Choose("LinksOff");
            Check(new FakeClassesRegistry(fake).Count == 0, "switching off removes every entry");
            Check(LogHas("file links removed from fake:"), "logged");
            // Entries registered for a different exe path imitate a Studio that has moved.
            // `RefreshR3` re-reads them, so the card should report "moved".
            FileLinks.Register(new FakeClassesRegistry(fake), @"C:\Old Studio\ZoneModStudio.exe");
            var s1 = (SettingsVm)vm.Page;
            s1.RefreshR3();
            await Idle();
            Check(s1.LinksState == "moved" && !s1.IsLinksOn && !s1.IsLinksOff
                   && Need<TextBlock>("LinksLine").Text == Loc.Get("links.state.moved"),
                "entries of an older Studio folder: neither switch position is shown as chosen");
            await ShotLight("98f-settings-links-moved");
            // Off must also remove entries that lead to the other folder, leaving the state "off".
            await Choose("LinksOff");
            Check(new FakeClassesRegistry(fake).Count == 0 && s1.LinksState == "off",
                "Off removes the entries that lead to the old folder");
        }
    }
}
