using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation.Peers;
using System.Windows.Controls.Primitives;
using ZoneModStudio.App.Vm;
using ZoneModStudio.Core;
using ZoneModStudio.Core.Model;

namespace ZoneModStudio.App.Ui
{
    public sealed partial class Smoke
    {
        private async Task R3CrashNotLoaded()
        {
            // Earlier toasts are cleared first, so that FirstOrDefault on "session" can only find
            // the toast from this session.
            vm.ClearToasts();
            // The session offsets grow from 60 to 65, 70 and 75 seconds, so each replayed session
            // starts after the one before it.
            var crash = await Session(DateTime.UtcNow.AddSeconds(60), false, new[] { "R3Mod_P.pak" });
            Check(crash.Toast == "crash", "no exit lines: " + crash.Describe());
            var t = vm.Toasts.FirstOrDefault(x => x.Id == "session");
            // one crash: the verdict names the mod and explains the term; it starts no mod search
            Check(t != null && t.IsCaution && t.HasAction
                  && t.ActionLabel == Loc.Get("session.act.what")
                  && t.Text.Contains("R3 test") && !t.Text.Contains("–…"),
                  "one crash: the toast names the mod and only explains, it starts no search: "
                  + (t == null ? "-" : t.Text + " / " + t.ActionLabel));
            await Shot("93b-after-session-crash-uk-dark", true);
            // The language goes to "en" only for the English screenshot. It is set back to "uk"
            // before the next shots and label checks, which are named and taken in that language.
            vm.SetLanguage("en"); await Idle(); await Shot("93b-after-session-crash-en-dark", true);
            vm.SetLanguage("uk"); await Idle();
            await Click("ToastAction", x => x.Name == "ToastAction");
            await Wait(() => vm.Dialog is MessageVm dm && dm.Id == "crashhelp", 3000,
                       what: "what a crash means, from the toast");
            // The cast cannot fail here, because the wait above has already confirmed a crashhelp
            // MessageVm.
            var ch = (MessageVm)vm.Dialog!;
            // the dialog offers the search in the named mod as a second step, and points to the row menu
            Check(Find<FrameworkElement>("CrashHelpFind") != null
                  && ch.Actions.Any(x => x.Id == "CrashHelpFind" && x.Label == Loc.F("session.act.findin", "R3 test"))
                  && ch.Actions.Any(x => x.Id == "CrashHelpOk" && x.IsPrimary),
                  "the help offers the search in the named mod as a second step, OK stays the default: "
                  + string.Join(" | ", ch.Actions.Select(x => x.Label).ToArray()));
            Check(ch.Text.Contains("⋯") && !ch.Text.Contains("Дампи"),
                  "the help points to the row menu: " + ch.Text);
            await FullSet("93e-crash-help");
            await Fit("93e-crash-help-uk-dark-960x560", 1, 960, 560);
            await Click("CrashHelpOk");
            // after the question the row of the mod keeps the bad news
            await GoMods();
            // The wait also ends as soon as a dialog opens. Without that, an open dialog would let
            // it run until the timeout.
            await Wait(() => vm.Dialog != null || !vm.Mods.Loading, 5000, "the row keeps the likely crash after the toast");
            var crashRow = ModRow("R3Mod");
            Check(crashRow.StateNote == Loc.F("ui.state.last.crash", MainVm.Span(crash.StartUtc, crash.EndUtc))
                  && crashRow.StateNoteTone == "caution" && crashRow.HasCrashHelp,
                  "the row says the last session seems to have crashed: " + crashRow.StateNote);
            await ModsInView("ModStateNote");
            await ShotLight("93i-row-crash");
            await Click("ModCrashWhat", x => x.Name == "ModCrashWhat");
            await Wait(() => vm.Dialog is MessageVm crm && crm.Id == "crashhelp", 3000,
                       what: "what a crash means, from the row");
            await Click("CrashHelpOk");
            // The toasts are cleared again, so t2 can only be the verdict for the repeated
            // session.
            vm.ClearToasts();
            // the same session again with the same Studio mod: the player already tried once,
            // so the toast now suggests the search
            var again = await Session(DateTime.UtcNow.AddSeconds(65), false, new[] { "R3Mod_P.pak" });
            var t2 = vm.Toasts.FirstOrDefault(x => x.Id == "session");
            Check(again.Toast == "crash" && t2 != null && t2.TextKey.StartsWith("session.crash.again", StringComparison.Ordinal)
                  && t2.ActionLabel == Loc.Get("session.act.find"),
                  "the second crash in a row with the same mods offers the search, and the button says so: "
                  + (t2 == null ? "-" : t2.Text + " / " + t2.ActionLabel));
            Check(LogHas("the second crash in a row with the same mods"), "logged");
            // and the number of mods the toast offers to look among is the session's own, not a recount
            Check(again.ModCount > 1
                      ? t2.TextKey.EndsWith(".many", StringComparison.Ordinal) && t2.Text.Contains(Fmt.Count(again.ModCount))
                      : !t2.TextKey.EndsWith(".many", StringComparison.Ordinal),
                  "with several Studio mods the toast counts them instead of blaming one: " + t2.Text);
            await Shot("93g-after-session-crash-again-uk-dark", true); await ToastFit("93g-after-session-crash-again-uk-dark-960x560"); vm.ClearToasts();

            // ===================== a Studio mod the game did not load =====================
            var notLoaded = await Session(DateTime.UtcNow.AddSeconds(70), true, new[] { "!R3Mod_P.pak" });
            Check(notLoaded.Toast == "notmounted", "not loaded: " + notLoaded.Describe());
            var notLoadedToast = vm.Toasts.FirstOrDefault(x => x.Id == "session");
            // the toast names the mod and offers Why?
            Check(notLoadedToast != null && notLoadedToast.Text.Contains("R3 test") && notLoadedToast.ActionLabel == Loc.Get("session.act.why"),
                  "why: " + (notLoadedToast == null ? "-" : notLoadedToast.Text));
            await Shot("93c-after-session-notloaded-uk-dark", true);
            vm.SetLanguage("en"); await Idle(); await Shot("93c-after-session-notloaded-en-dark", true);
            vm.SetLanguage("uk"); await Idle();
            await Click("ToastAction", x => x.Name == "ToastAction");
            await Wait(() => vm.Dialog is LogCheckVm, 3000, "the log check from the toast");
            // The check window is dismissed by clearing the dialog directly, without clicking any
            // button in it.
            vm.Dialog = null;
            // the check window is not the place the next visit asks about — the rows are
            await GoMods();
            await Wait(() => vm.Dialog != null || !vm.Mods.Loading, 5000, "the row keeps the bad news after the toast is gone");
            var notLoadedRow = ModRow("R3Mod");
            // not "in the game" — the game refused it, the red mark says that — and the marker with the
            // session and the Why? button, for the very next visit
            Check(notLoadedRow.State == Loc.Get("state.notloaded") && notLoadedRow.State != Loc.Get("state.installed")
                  && notLoadedRow.IsWarn && !notLoadedRow.IsOk,
                  "a mod the game did not load is never shown as «in the game»: " + notLoadedRow.State);
            Check(notLoadedRow.StateNote == Loc.F("ui.state.last.notmounted", MainVm.Span(notLoaded.StartUtc, notLoaded.EndUtc)) && notLoadedRow.HasWhy,
                  "the row says which session and offers Why?: " + notLoadedRow.StateNote);
            await ModsInView("ModStateNote");
            await ShotLight("93f-row-notloaded");
            await Click("ModWhy", x => x.Name == "ModWhy");
            await Wait(() => vm.Dialog is LogCheckVm, 3000, "the log check from the row");
            vm.Dialog = null;

            // ===================== after the same session, reported again =====================
            // A session is reported once.
            var checksBefore = vm.SessionChecks;
            // GameClosed runs against the log of the session already reported. The count is read
            // before the call so that the wait below only passes once a new check has finished.
            vm.GameClosed();
            // The state must be "seen" and not a second verdict.
            await Wait(() => vm.SessionChecks > checksBefore, 10000, "the same session again");
            Check(vm.LastSession.State == "seen", "a session is reported once: " + vm.LastSession.State);
            vm.ClearToasts();

            // ===================== PreExit without a closed line =====================
            // The reverse case: the log ends after PreExit without the closed line
            var after = SessionText(DateTime.UtcNow.AddSeconds(75), true, new[] { "R3Mod_P.pak" });
            // The cut drops everything from the last "[" onward, so the log ends right after
            // PreExit without its closing line. The text must contain a "[": with none,
            // LastIndexOf returns -1 and Substring throws.
            var cut = after.LastIndexOf("[", StringComparison.Ordinal);
            // The log is written as UTF-8 with no byte order mark, and it replaces the file left
            // by the previous session.
            System.IO.File.WriteAllText(System.IO.Path.Combine(vm.S.GameLogDir, "Stalker2.log"),
                                        after.Substring(0, cut),
                                        new System.Text.UTF8Encoding(false));
            checksBefore = vm.SessionChecks;
            vm.GameClosed();
            await Wait(() => vm.SessionChecks > checksBefore, 10000, "the after-session check of an unfinished log");
            await Idle();
            // The log was cut short, yet this still counts as a normal exit: there is no crash
            // flag and no toast.
            Check(vm.LastSession.CutShort && !vm.LastSession.Crashed && vm.LastSession.Toast == null,
                  "PreExit without the closed line is a normal exit: " + vm.LastSession.Describe());
            // no toast, and the log says the same
            Check(!vm.Toasts.Any(x => x.Id == "session"),
                  "no technical toast for it, and no daily «was in the game» toast for a mod the player already knows");
            Check(LogHas("after session: no toast (nothing new; the rows show the session)"), "logged");
            // the row shows what the game did this time
            await Wait(() => { vm.Mods.Refresh(); return ModRow("R3Mod").StateNote != null; }, 5000, "the row shows the last session");
            Check(ModRow("R3Mod").StateNote == Loc.F("ui.state.last.mounted", MainVm.Span(vm.LastSession.StartUtc, vm.LastSession.EndUtc))
                  && !ModRow("R3Mod").NotLoaded,
                  "the row says the mod was in the last session: " + ModRow("R3Mod").StateNote);
        }
    }
}
