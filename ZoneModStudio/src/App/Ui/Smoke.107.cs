/*
 * Drives the WPF shell through a scripted UI smoke run and writes the outcome to a JSON file.
 * Every action goes through UI Automation patterns (invoke, value, selection, toggle), so each
 * action also checks that the control is reachable that way and has an accessible name. Run hooks
 * Startup to await Main and shuts the app down with Main's code, while a six-minute dispatcher
 * watchdog writes the result and exits with code 4. Soft wraps each step: Check throws
 * SmokeFailure to stop a step, and the failure is recorded into the shared steps list and counters
 * before Recover lets the next step run.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel; using ZoneModStudio.Core;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ZoneModStudio.App.Views;
using ZoneModStudio.App.Vm;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Text;
using WinPoint = System.Windows.Point;

namespace ZoneModStudio.App.Ui
{
    public sealed partial class Smoke
    {
        private readonly Application app;
        private readonly MainVm vm;
        private readonly AppArgs a;
        private readonly BindingErrors bindingErrors = new BindingErrors();
        /// <summary>
        /// Root for every visual-tree search (All, Find, VisibleTexts, Unnamed) and the element
        /// Idle lays out, so it must be set before any helper that calls Idle runs.
        /// </summary>
        private ShellView shell;
        private Window host;
        /// <summary>
        /// Only Record changes fails and passes, by one per recorded step; they become the result's
        /// "fail" and "pass" counts.
        /// </summary>
        private int fails, passes, shotNo;
        /// <summary>
        /// One JObject per Record call, in call order, written as the result's "steps" array.
        /// </summary>
        private readonly List<object> steps = new List<object>();
        private readonly List<object> shots = new List<object>();
        /// <summary>
        /// Starts when the Smoke is constructed, so every step time "t" and the total "seconds" are
        /// measured from that moment.
        /// </summary>
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private readonly JObject extra = new JObject();
        private int width = 1280, height = 800;
        /// <summary>
        /// Set by Begin. Pass records under this name, and the watchdog message quotes it to show
        /// which step was running at the timeout.
        /// </summary>
        private string currentStep;
        private HashSet<string> foreignAtStart;

        private Smoke(Application app, MainVm vm, AppArgs a) { this.app = app; this.vm = vm; this.a = a; }

        /// <summary>
        /// Returns app.Run's exit code, which is the code Main passed to Shutdown. Main runs only
        /// once the Startup event fires inside app.Run.
        /// </summary>
        public static int Run(Application app, MainVm vm, AppArgs a)
        {
            var s = new Smoke(app, vm, a);
            var code = 0;
            app.Startup += async (o, e) =>
            {
                code = await s.Main();
                app.Shutdown(code);
            };
            // A DispatcherTimer ticks on the UI dispatcher, so it can only fire while the smoke
            // code is awaiting. Environment.Exit(4) ends the process without going through
            // Shutdown, so WriteResult must come first.
            var watchdog = new DispatcherTimer { Interval = TimeSpan.FromMinutes(6) };
            watchdog.Tick += (o, e) =>
            {
                s.Record("watchdog", false, "smoke took longer than 6 minutes at step " + s.currentStep);
                s.WriteResult();
                Environment.Exit(4);
            };
            watchdog.Start();
            return app.Run();
        }

        /// <summary>
        /// Collects the counters, elapsed seconds, steps, shots and extra into one JObject and
        /// writes it to the result file.
        /// </summary>
        private void WriteResult()
        {
            var r = new JObject();
            r["format"] = "zms-ui-smoke";
            r["mode"] = a.Smoke;
            r["studioVersion"] = "0.2.3-beta";
            r["pass"] = passes;
            r["fail"] = fails;
            r["seconds"] = Math.Round(clock.Elapsed.TotalSeconds, 1);
            r["steps"] = steps;
            r["shots"] = shots;
            r["extra"] = extra;
            // Uses a.Result when given, else ui-smoke-result.json under the data root. The folder
            // is created first so WriteAllBytes does not fail on a missing directory.
            var path = a.Result ?? Path.Combine(vm.S.Roots.DataRoot, "ui-smoke-result.json");
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllBytes(path, Json.WriteBytes(r));
        }

        /// <summary>
        /// Appends one step entry and bumps the pass or fail counter. A null note becomes an empty
        /// string before Redactor.Clean sees it.
        /// </summary>
        private void Record(string name, bool ok, string note)
        {
            var r = new JObject();
            r["step"] = name;
            r["ok"] = ok;
            r["note"] = Redactor.Clean(note ?? "");
            r["t"] = Math.Round(clock.Elapsed.TotalSeconds, 2);
            steps.Add(r);
            if (ok) passes++; else fails++;
            Log.Info("smoke " + (ok ? "PASS " : "FAIL ") + name + " " + note);
        }

        private void Begin(string name) { currentStep = name; }
        private void Pass(string note = null) { Record(currentStep, true, note); }

        /// <summary>
        /// Turns a false condition into a SmokeFailure. Soft records only its message, while other
        /// exceptions are recorded with their type name and stack trace.
        /// </summary>
        private void Check(bool cond, string what) { if (!cond) throw new SmokeFailure(what); }

        /// <summary>
        /// Names the step, runs it and records a pass. On any exception it records a fail under the
        /// same name and calls Recover, so one failed step does not stop the rest.
        /// </summary>
        private async Task Soft(string name, Func<Task> body)
        {
            Begin(name);
            try { await body(); Pass(); }
            catch (SmokeFailure sf) { Record(name, false, sf.Message); await Recover(); }
            catch (Exception e) { Record(name, false, e.GetType().Name + ": " + e.Message + "\n" + e.StackTrace); await Recover(); }
        }

        /// <summary>
        /// Clears the busy state and any open dialog that a failed step may have left, then lets
        /// bindings settle before the next step.
        /// </summary>
        private async Task Recover()
        {
            vm.Busy = null; vm.Dialog = null; await Idle();
        }

        /// <summary>
        /// Three rounds of yielding at ApplicationIdle priority, which is below input and render,
        /// each followed by a forced layout pass. Queued binding and layout work from the last
        /// action is then done before the tree is read.
        /// </summary>
        private async Task Idle()
        {
            for (int i = 0; i < 3; i++)
            {
                await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);
                shell.UpdateLayout();
            }
        }

        /// <summary>
        /// Polls cond about every 40 ms plus the Idle time, and an exception in cond counts as
        /// false. The timeout is checked only after a failed poll, so cond is tried at least once
        /// even with ms 0.
        /// </summary>
        private async Task Wait(Func<bool> cond, int ms, string what)
        {
            var sw = Stopwatch.StartNew();
            while (true)
            {
                await Idle();
                bool ok;
                try { ok = cond(); } catch (Exception) { ok = false; }
                if (ok) return;
                // If an ErrorVm dialog is showing, its code, title and detail are added to the
                // timeout message to show why the wait never succeeded.
                if (sw.ElapsedMilliseconds > ms) throw new SmokeFailure("timeout waiting for " + what
                    + (vm.Dialog is ErrorVm ev ? " (error card: " + ev.CodeText + " " + ev.Title + ": " + ev.Detail + ")" : ""));
                await Task.Delay(40);
            }
        }

        /// <summary>
        /// Lazy depth-first preorder walk with an explicit stack. The root itself is yielded if it
        /// is a T, and children are pushed in reverse so they pop in index order.
        /// </summary>
        private IEnumerable<T> All<T>(DependencyObject root) where T : DependencyObject
        {
            var stack = new Stack<DependencyObject>(); stack.Push(root);
            while (stack.Count > 0)
            {
                var d = stack.Pop();
                if (d is T t) yield return t;
                int n = VisualTreeHelper.GetChildrenCount(d);
                // Example: for children A, B, C the loop pushes C, B, A, so A is popped and
                // visited first.
                for (int i = n - 1; i >= 0; i--) stack.Push(VisualTreeHelper.GetChild(d, i));
            }
        }

        /// <summary>
        /// Returns the first visible element in tree order with a matching AutomationId that passes
        /// pred, or null. Hidden controls with the same id are skipped, and pred (often a
        /// DataContext match) picks among several visible ones.
        /// </summary>
        private T Find<T>(string id, Func<T, bool> pred = null) where T : FrameworkElement
        {
            foreach (var e in All<T>(shell))
            {
                if (e.IsVisible && AutomationProperties.GetAutomationId(e) == id && (pred == null || pred(e))) return e;
            }
            return null;
        }

        private T Need<T>(string id, Func<T, bool> pred = null) where T : FrameworkElement
        {
            var r = Find(id, pred);
            Check(r != null, "control not found: " + id);
            return r;
        }

        /// <summary>
        /// Commands are requeried between idles so that IsEnabled, when bound through CanExecute,
        /// is current before it is checked. Invoking through the peer performs the click the way an
        /// automation client would.
        /// </summary>
        private async Task Click(string id, Func<Button, bool> pred = null)
        {
            await Idle();
            Cmd.Requery();
            await Idle();
            var b = Need<Button>(id, pred);
            Check(b.IsEnabled, "button is disabled: " + id);
            var peer = UIElementAutomationPeer.CreatePeerForElement(b);
            var inv = (IInvokeProvider)peer.GetPattern(PatternInterface.Invoke);
            Check(inv != null, "no invoke pattern: " + id);
            Check(!string.IsNullOrEmpty(peer.GetName()), "button without an accessible name: " + id);
            inv.Invoke();
            await Idle();
        }

        private async Task ClickAction(string id) { await Click(id, null); }

        /// <summary>
        /// The menu is opened in code, so PlacementTarget and DataContext are set by hand and
        /// bindings inside it resolve against the owner's data. In both searches the last matching
        /// item wins.
        /// </summary>
        private async Task ClickMenu(Button owner, string itemId)
        {
            await Idle();
            Cmd.Requery();
            Check(owner != null && owner.ContextMenu != null, "menu button for " + itemId);
            var menu = owner.ContextMenu;
            menu.PlacementTarget = owner; menu.DataContext = owner.DataContext; menu.IsOpen = true;
            await Idle();
            MenuItem found = null;
            foreach (var mi in All<MenuItem>(menu))
                if (AutomationProperties.GetAutomationId(mi) == itemId) found = mi;
            if (found == null)
            {
                // the menu may not be in the visual tree yet — search by item too
                foreach (var item in menu.Items)
                {
                    // ContainerFromItem gives the generated MenuItem for a data item. When the
                    // item is itself a MenuItem, the cast of the item is the fallback.
                    var mi = menu.ItemContainerGenerator.ContainerFromItem(item) as MenuItem ?? item as MenuItem;
                    if (mi != null && AutomationProperties.GetAutomationId(mi) == itemId) found = mi;
                }
            }
            Check(found != null, "menu item not found: " + itemId);
            Check(found.IsEnabled, "menu item is disabled: " + itemId);
            var peer = UIElementAutomationPeer.CreatePeerForElement(found);
            Check(!string.IsNullOrEmpty(peer.GetName()), "menu item without an accessible name: " + itemId);
            var inv = (IInvokeProvider)peer.GetPattern(PatternInterface.Invoke);
            Check(inv != null, "no invoke pattern on menu item " + itemId);
            inv.Invoke();
            // The menu is closed by hand because it was opened in code.
            menu.IsOpen = false;
            await Idle();
        }

        /// <summary>
        /// The build command sits in the overflow menu of MoreButton, not on a visible button.
        /// </summary>
        private async Task Build()
        {
            var overflow = Need<Button>("MoreButton");
            await ClickMenu(overflow, "BuildButton");
        }

        /// <summary>
        /// A build counts as finished when LastBuild is a different object from the one MarkBuild
        /// captured and the view model is not busy. MarkBuild must run before the build starts;
        /// otherwise a fast build's result is taken as the baseline and the wait times out.
        /// </summary>
        private async Task WaitBuilt(BuildResultMark mark, int ms)
        {
            await Wait(() => vm.LastBuild != null && !ReferenceEquals(vm.LastBuild, mark.Before) && !vm.IsBusy, ms, "a finished build");
        }

        private BuildResultMark MarkBuild() { return new BuildResultMark { Before = vm.LastBuild }; }

        /// <summary>
        /// Text of every visible TextBlock and TrackedText in tree order, with empty ones skipped.
        /// IsVisible is also false when any ancestor is hidden.
        /// </summary>
        private List<string> VisibleTexts()
        {
            var texts = new List<string>();
            foreach (var d in All<FrameworkElement>(shell))
            {
                if (!d.IsVisible) continue;
                if (d is TextBlock tb && !string.IsNullOrEmpty(tb.Text)) texts.Add(tb.Text);
                else if (d is TrackedText tt && !string.IsNullOrEmpty(tt.Text)) texts.Add(tt.Text);
            }
            return texts;
        }

        /// <summary>
        /// Removes the allowed strings longest first, so a longer name that contains a shorter one
        /// is removed whole. Example: with "Rifle" and "Rifle Mk2" allowed, "Rifle Mk2 x" becomes "
        /// x"; shortest first would leave " Mk2 x".
        /// </summary>
        private static string Strip(string t, IEnumerable<string> allowed)
        {
            if (allowed == null) return t;
            foreach (var s in allowed.Where(s => !string.IsNullOrEmpty(s)).OrderByDescending(s => s.Length)) t = t.Replace(s, "");
            return t;
        }

        /// <summary>
        /// Flags visible texts that, after the allowed strings are removed, still contain one of
        /// the listed internal markers, the word SID, a camel-case word, or an underscore between
        /// letters or digits. Example: "HealthRegen" matches the camel-case pattern and "max_hp"
        /// the underscore one, and each reported text is cut to 60 characters.
        /// </summary>
        private void NoJargon(string where, IEnumerable<string> allowed = null)
        {
            var bad = new List<string>();
            // Built into a list once because Strip runs once per visible text.
            var allowedList = allowed == null ? null : allowed.ToList();
            foreach (var t in VisibleTexts())
            {
                var s = Strip(t, allowedList);
                if (s.Contains("Prototypes") || s.Contains("{bpatch}") || s.Contains("_P.pak") || s.Contains("~mods")
                    || System.Text.RegularExpressions.Regex.IsMatch(s, @"\bSID\b")
                    || System.Text.RegularExpressions.Regex.IsMatch(s, @"\b[A-Z][a-z]+[A-Z][A-Za-z0-9]*\b")
                    || System.Text.RegularExpressions.Regex.IsMatch(s, @"[A-Za-z0-9]_[A-Za-z0-9]"))
                    bad.Add(t.Length > 60 ? t.Substring(0, 60) : t);
            }
            Check(bad.Count == 0, "technical words on " + where + " with technical names off: " + string.Join(" | ", bad));
        }

        /// <summary>
        /// Any character in the Cyrillic block U+0400 to U+04FF that is left after the allowed
        /// strings are removed fails the check.
        /// </summary>
        private void NoCyrillic(string where, IEnumerable<string> allowed)
        {
            var bad = new List<string>();
            var allowedList = allowed == null ? null : allowed.ToList();
            foreach (var t in VisibleTexts())
            {
                var s = Strip(t, allowedList);
                if (System.Text.RegularExpressions.Regex.IsMatch(s, "[\u0400-\u04ff]"))
                    bad.Add(t.Length > 60 ? t.Substring(0, 60) : t);
            }
            Check(bad.Count == 0, "Ukrainian text on " + where + " in the English UI: " + string.Join(" | ", bad));
        }

        /// <summary>
        /// Gathers strings taken from project, editor and mods state that can appear on screen, for
        /// use as allowed lists. Null and empty values are dropped.
        /// </summary>
        private List<string> NamesOnScreen()
        {
            var names = new List<string>();
            if (vm.S.Project != null) { names.Add(MainVm.ProjectTitle(vm.S.Project)); names.Add(vm.S.Project.ModName); }
            if (vm.Editor != null)
            {
                names.Add(vm.Editor.ProjectHeader);
                names.AddRange(vm.Editor.Results.Select(r => r.Other));
                names.AddRange(vm.Editor.Recent.Select(r => r.Name));
                names.Add(vm.Editor.Query);
                if (vm.Editor.Card != null) names.Add(Labels.Other(vm.Editor.Card.Rec));
            }
            if (vm.Mods != null)
            {
                names.AddRange(vm.Mods.Ours.Select(r => r.TitleText));
                names.Add(vm.Mods.ModsDirShown);
            }
            return names.Where(s => !string.IsNullOrEmpty(s)).ToList();
        }

        /// <summary>
        /// Each key must resolve from the shell's resources to a Geometry. A missing key and a key
        /// bound to any other type are both reported.
        /// </summary>
        private void IconsResolve()
        {
            var missing = new List<string>();
            foreach (var key in new[] { "I.Search","I.Close","I.ChevronRight","I.ChevronDown","I.ArrowRight","I.ArrowLeft","I.GoTo",
                                        "I.Check","I.Plus","I.Minus","I.Undo","I.Redo","I.Refresh","I.Folder","I.External","I.Info",
                                        "I.Warning","I.Error","I.Success","I.Lock","I.Trash","I.Copy","I.Package","I.Sun","I.Moon",
                                        "I.History","I.Play","I.Edit","I.Filter","I.More","I.Export","I.Code","I.Keyboard","I.Link",
                                        "I.Layers","I.Flask","I.Gamepad","K.Rifle","K.Pistol","K.Shotgun","K.Sniper","K.Armor",
                                        "K.Medkit","K.Food","K.Ammo","K.Artefact","K.Grenade","K.Scope","K.Document","K.Box","K.Person",
                                        "K.Trader","I.Compare","I.Log","I.Chart","I.Relations","I.Tag",
                                        "G.Carry","G.Stamina","G.Repair","G.Mutant","G.Price","G.Wear","G.Stash","G.Difficulty" })
                if (!(shell.TryFindResource(key) is Geometry)) missing.Add(key);
            Check(missing.Count == 0, "icons that do not resolve: " + string.Join(", ", missing));
        }

        /// <summary>
        /// Sets the whole text through the value pattern instead of keystrokes. pred picks among
        /// boxes that share the id.
        /// </summary>
        private async Task Type(string id, string text, Func<TextBox, bool> pred = null)
        {
            await Idle();
            var tb = Need<TextBox>(id, pred);
            var peer = UIElementAutomationPeer.CreatePeerForElement(tb);
            var vp = (IValueProvider)peer.GetPattern(PatternInterface.Value);
            Check(vp != null, "no value pattern: " + id);
            vp.SetValue(text);
            await Idle();
        }

        /// <summary>
        /// Selects a radio button by id without the accessible-name check that ChooseWhere adds.
        /// </summary>
        private async Task Choose(string id)
        {
            await Idle();
            var rb = Need<RadioButton>(id, null);
            var sp = (ISelectionItemProvider)UIElementAutomationPeer.CreatePeerForElement(rb).GetPattern(PatternInterface.SelectionItem);
            Check(sp != null, "no selection pattern: " + id);
            sp.Select();
            await Idle();
        }

        private async Task ChooseWhere(string id, Func<RadioButton, bool> pred)
        {
            await Idle();
            var rb = Need<RadioButton>(id, pred);
            Check(!string.IsNullOrEmpty(UIElementAutomationPeer.CreatePeerForElement(rb).GetName()),
                "choice without an accessible name: " + id);
            var sp = (ISelectionItemProvider)UIElementAutomationPeer.CreatePeerForElement(rb).GetPattern(PatternInterface.SelectionItem);
            Check(sp != null, "no selection pattern: " + id);
            sp.Select();
            await Idle();
        }

        /// <summary>
        /// ScrollIntoView first gives a virtualized row a container and so an item peer.
        /// ResetChildrenCache makes the peer list include rows realized since the last query, and
        /// the last matching peer wins.
        /// </summary>
        private async Task SelectInList(string listId, object item, string what)
        {
            var lb = Need<ListBox>(listId, null);
            lb.ScrollIntoView(item);
            await Idle();
            var peer = UIElementAutomationPeer.CreatePeerForElement(lb);
            peer.ResetChildrenCache();
            ISelectionItemProvider sp = null;
            foreach (var child in peer.GetChildren())
            {
                var ip = child as ItemAutomationPeer;
                if (ip != null && ip.Item == item)
                {
                    sp = ip.GetPattern(PatternInterface.SelectionItem) as ISelectionItemProvider;
                    Check(!string.IsNullOrEmpty(ip.GetName()), "list row without an accessible name: " + what);
                }
            }
            Check(sp != null, "list row has no selection pattern: " + what);
            sp.Select();
            await Idle();
        }

        /// <summary>
        /// Clicks the button if it is visible directly. Otherwise the same action is looked up in
        /// the context menu of the owner button picked by ownerPred.
        /// </summary>
        private async Task ClickIn(string id, string menuOwnerId, Func<Button, bool> ownerPred)
        {
            await Idle();
            Cmd.Requery();
            await Idle();
            if (Find<Button>(id, null) != null) { await Click(id, null); return; }
            var owner = Find(menuOwnerId, ownerPred);
            Check(owner != null, "no " + id + " and no menu " + menuOwnerId);
            await ClickMenu(owner, id);
        }

        /// <summary>
        /// Toggles only when the state differs from want, and a null IsChecked counts as false.
        /// </summary>
        private async Task Toggle(string id, bool want)
        {
            await Idle();
            var cb = Need<CheckBox>(id, null);
            if (cb.IsChecked.GetValueOrDefault() != want)
            {
                var peer = UIElementAutomationPeer.CreatePeerForElement(cb);
                ((IToggleProvider)peer.GetPattern(PatternInterface.Toggle)).Toggle();
            }
            await Idle();
        }

        /// <summary>
        /// Picks the first matching result and fails with up to eight result refs listed. After
        /// selecting the row it waits up to 5 s for a card bound to that same record object.
        /// </summary>
        private async Task SelectResult(Func<ResultVm, bool> pred, string what)
        {
            var ed = vm.Editor;
            var target = ed.Results.FirstOrDefault(pred);
            Check(target != null, "search result not found: " + what
                + " (results: " + string.Join("; ", ed.Results.Take(8).Select(x => x.R.Ref).ToArray()) + ")");
            var lb = Need<ListBox>("Results", null);
            lb.ScrollIntoView(target);
            await Idle();
            var container = lb.ItemContainerGenerator.ContainerFromItem(target) as ListBoxItem;
            Check(container != null, "result row not realized: " + what);
            var peer = UIElementAutomationPeer.CreatePeerForElement(lb);
            peer.ResetChildrenCache();
            ISelectionItemProvider sp = null;
            foreach (var child in peer.GetChildren())
            {
                var ip = child as ItemAutomationPeer;
                if (ip != null && ip.Item == target)
                {
                    sp = ip.GetPattern(PatternInterface.SelectionItem) as ISelectionItemProvider;
                    Check(!string.IsNullOrEmpty(ip.GetName()), "result row without an accessible name");
                }
            }
            Check(sp != null, "result row has no selection pattern");
            sp.Select();
            await Wait(() => vm.Editor.Card != null && ReferenceEquals(vm.Editor.Card.Rec, target.R), 5000, "card for " + what);
        }

        /// <summary>
        /// The kind chip is chosen before typing. The step then waits up to 3 s for the view
        /// model's Query to equal the typed text.
        /// </summary>
        private async Task Search(string text, string kindChip = "KindAll")
        {
            await Choose(kindChip);
            await Type("SearchBox", text, null);
            await Wait(() => vm.Editor.Query == text, 3000, "search query to apply");
            await Idle();
        }

        /// <summary>
        /// Returns the first field row with this definition id, an Element containing element, and
        /// exactly recordKey when given. Shadow rows are skipped unless a record key is given.
        /// Unlike ShadowRow it throws instead of returning null.
        /// </summary>
        private FieldRowVm Row(string fieldId, string element = null, string recordKey = null)
        {
            var card = vm.Editor.Card;
            Check(card != null, "no card open");
            foreach (var sec in card.Sections)
            {
                foreach (var f in sec.Fields)
                {
                    if (f.F.Def == null || f.F.Def.Id != fieldId) continue;
                    if (element != null && !(f.F.Element ?? "").Contains(element)) continue;
                    if (recordKey != null && f.F.Record.Key != recordKey) continue;
                    if (f.IsShadow && recordKey == null) continue;
                    return f;
                }
            }
            throw new SmokeFailure("field " + fieldId + (element != null ? " [" + element + "]" : "")
                + " not on the card of " + card.Rec.Ref);
        }

        /// <summary>
        /// Switches to TabAll and waits up to 5 s for the raw tree, then finds the leaf within
        /// group. Selecting the leaf is what RawInput then edits; the value is typed and applied,
        /// prompts are handled, and the step returns to TabMain.
        /// </summary>
        private async Task RawSet(string group, string leafName, string value)
        {
            await Choose("TabAll");
            await Wait(() => vm.Editor.Card.RawAll != null && vm.Editor.Card.Raw.Count > 0, 5000, "raw tree");
            var leaf = FindLeaf(vm.Editor.Card.RawAll.Where(h => h.Rec.Group == group), leafName);
            Check(leaf != null, "raw leaf " + group + "/" + leafName);
            leaf.IsSelected = true;
            await Idle();
            await Type("RawInput", value, null);
            await Click("RawApply", null);
            await AfterApply();
            await Choose("TabMain");
        }

        /// <summary>
        /// Depth-first search returning the first leaf with that name. A non-leaf node with the
        /// same name is searched into, not returned.
        /// </summary>
        private static TreeNodeVm FindLeaf(IEnumerable<TreeNodeVm> nodes, string name)
        {
            foreach (var n in nodes)
            {
                if (n.IsLeaf && n.Name == name) return n;
                var hit = FindLeaf(n.All, name);
                if (hit != null) return hit;
            }
            return null;
        }

        private FieldRowVm ShadowRow(string fieldId)
        {
            var card = vm.Editor.Card;
            Check(card != null, "no card open");
            foreach (var sec in card.Sections)
                foreach (var f in sec.Fields)
                    if (f.IsShadow && f.F.Def != null && f.F.Def.Id == fieldId) return f;
            return null;
        }

        /// <summary>
        /// Three rounds, each either answering an "inheritors" message with inheritChoice or
        /// failing on an error card, so up to three such prompts appearing in turn are handled.
        /// </summary>
        private async Task AfterApply(string inheritChoice = "InheritOnly")
        {
            await Idle();
            for (int n = 0; n < 3; n++)
            {
                if (vm.Dialog is MessageVm om && om.Id == "inheritors") await Click(inheritChoice, null);
                else if (vm.Dialog is ErrorVm eo) throw new SmokeFailure("error card " + eo.CodeText + ": " + eo.Title + " " + eo.Detail);
                await Idle();
            }
        }

        /// <summary>
        /// The row is resolved first, and both Type and Click match controls whose DataContext is
        /// that row. This hits that row's input and apply button among rows sharing the same
        /// AutomationIds.
        /// </summary>
        private async Task SetField(string fieldId, string value, string element = null, string inheritChoice = "InheritOnly", string recordKey = null)
        {
            var row = Row(fieldId, element, recordKey);
            await Type("FieldInput", value, t => ReferenceEquals(t.DataContext, row));
            // If typing did not mark the row dirty, the apply would have nothing to do, so the
            // step fails here with a clearer message.
            Check(row.Dirty, "field " + fieldId + " did not become dirty after typing " + value);
            await Click("FieldApply", b => ReferenceEquals(b.DataContext, row));
            await Idle();
            if (vm.Dialog is NewProjectVm) throw new SmokeFailure("unexpected new-project dialog");
            await AfterApply(inheritChoice);
            Check(!row.HasError, "field " + fieldId + " shows an error: " + row.Error);
        }

        /// <summary>
        /// Lists visible ButtonBase controls (checkboxes and radio buttons included), text boxes,
        /// list boxes and tree views whose peer name is blank. Each entry gives the control type,
        /// automation id and DataContext type.
        /// </summary>
        private List<string> Unnamed()
        {
            var bad = new List<string>();
            foreach (var c in All<Control>(shell))
            {
                if (!c.IsVisible) continue;
                if (!(c is ButtonBase || c is TextBox || c is ListBox || c is TreeView)) continue;
                var peer = UIElementAutomationPeer.CreatePeerForElement(c);
                if (string.IsNullOrWhiteSpace(peer == null ? null : peer.GetName()))
                    bad.Add(c.GetType().Name + " " + AutomationProperties.GetAutomationId(c) + " in "
                        + (c.DataContext == null ? "-" : c.DataContext.GetType().Name));
            }
            return bad;
        }

        /// <summary>
        /// Null when no shots folder was given, otherwise its absolute path.
        /// </summary>
        private string ShotsDir { get { return a.Shots == null ? null : Path.GetFullPath(a.Shots); } }
    }
}
