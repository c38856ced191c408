using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using ZoneModStudio.App.Views;
using ZoneModStudio.App.Vm;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Text;
using ZoneModStudio.Stats;

namespace ZoneModStudio.App.Ui
{
    // Live UI smoke. The smoke runs inside the process on the interface's own thread: each step
    // drives the real Command bound to a real control, reads back what the control shows, can
    // take a PNG, and records PASS/FAIL. A step that fails is recorded and recovered from (close
    // the open dialog) so one miss does not cost everything that follows. Past the hard cap the
    // process writes what it has and exits.
    public sealed partial class Smoke
    {
        readonly Application app;
        readonly MainVm vm;
        readonly AppArgs a;
        ShellView shell;
        Window host;
        int fails, passes, shotNo;
        // The step that is running. Failures and the watchdog name it, so the smoke result
        // says WHICH step stopped instead of just that the run ended.
        string currentStep;
        HashSet<string> foreignAtStart;
        // Targets the smoke writes itself, never anything else in the game folder.
        const string TraderB = "Trader_NewbeeVillage_TradePrototype";
        const string TraderVillage = "Trader_FakeVillage_TradePrototype";
        const string WorldMod = "WorldSmoke";
        const string GuidePoint = "420000, -620000";
        const string ScenePoint = "425000, -620000";
        const string StoryPoint = "410000, -620000";
        const string WeaponMod = "WeaponSmoke";
        // The header row of the conflict reports.
        const string R3Csv =
            "\"Modified File\",\"Last Applied Mod\",\"Conflicting Mods\"\n";
        const string R4Csv =
            "\"Modified File\",\"Last Applied Mod\",\"Conflicting Mods\"\n";
        bool r4Updated;
        const string R5Head = "l:npc:BoneDamageCoefficients/{DamageBone=EDamageBone::Head}/DamageCoef";
        FakeWorker statsWorker;
        double statsSkew;

        [DllImport("user32.dll")] static extern bool GetCursorPos(out POINT p);
        [DllImport("user32.dll")] static extern bool SetCursorPos(int x, int y);
        [DllImport("user32.dll")] static extern IntPtr WindowFromPoint(POINT p);
        [DllImport("user32.dll")] static extern bool GetWindowRect(IntPtr hwnd, out RECT r);
        [DllImport("user32.dll")] static extern bool PrintWindow(IntPtr hwnd, IntPtr dc, uint flags);
        [DllImport("user32.dll")] static extern bool SetWindowPos(IntPtr hwnd, IntPtr after, int x, int y, int cx, int cy, uint flags);
        [DllImport("user32.dll")] static extern bool GetLastInputInfo(ref LASTINPUTINFO li);
        [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr hwnd);
        [DllImport("user32.dll")] static extern IntPtr GetDC(IntPtr hwnd);
        [DllImport("user32.dll")] static extern int ReleaseDC(IntPtr hwnd, IntPtr dc);
        [DllImport("gdi32.dll")] static extern IntPtr CreateCompatibleDC(IntPtr dc);
        [DllImport("gdi32.dll")] static extern IntPtr CreateCompatibleBitmap(IntPtr dc, int w, int h);
        [DllImport("gdi32.dll")] static extern IntPtr SelectObject(IntPtr dc, IntPtr obj);
        [DllImport("gdi32.dll")] static extern bool BitBlt(IntPtr dst, int x, int y, int w, int h, IntPtr src, int sx, int sy, int rop);
        [DllImport("gdi32.dll")] static extern bool DeleteObject(IntPtr o);
        [DllImport("gdi32.dll")] static extern bool DeleteDC(IntPtr dc);

        readonly BindingErrors bindingErrors = new BindingErrors();
        readonly List<object> steps = new List<object>();
        readonly List<object> shots = new List<object>();
        readonly Stopwatch clock = Stopwatch.StartNew();
        int width = 1280, height = 800;
        readonly List<string> openedUrls = new List<string>();

        Smoke(Application app, MainVm vm, AppArgs a) { this.app = app; this.vm = vm; this.a = a; }

        public static int Run(Application app, MainVm vm, AppArgs a)
        {
            var s = new Smoke(app, vm, a);
            app.Startup += async delegate
            {
                int code = await s.Main();
                app.Shutdown(code);
            };
            // A hard ceiling. The result is written when it strikes, so a wedged dialog that
            // nothing closes cannot leave the runner with no answer.
            int minutes = string.IsNullOrEmpty(a.Shots) ? 10 : 25;
            var watchdog = new DispatcherTimer { Interval = System.TimeSpan.FromMinutes(minutes) };
            // One of the steps was taking absurdly long. Say which one, write what was recorded,
            // and stop. The result file tells the next attempt where to look.
            watchdog.Tick += delegate
            {
                // currentStep is null before the first Begin, which concatenates as empty text.
                s.Record("watchdog", false, "smoke took longer than " + minutes + " minutes at step " + s.currentStep);
                s.WriteResult();
                // Exit does not return, so the result is written first; code 4 marks a watchdog
                // stop apart from whatever Main returns.
                Environment.Exit(4);
            };
            // The timer ticks on this dispatcher, so it fires while a modal loop pumps messages,
            // not while the thread itself is blocked.
            watchdog.Start();
            return app.Run();
        }

        // The smoke result, readable afterwards: JSON with the per-step record.
        // Step notes are redacted.
        void WriteResult()
        {
            var o = new JObject();
            o["format"] = "zms-ui-smoke";
            o["mode"] = a.Smoke;
            o["studioVersion"] = "0.3.1-beta";
            o["pass"] = passes;
            o["fail"] = fails;
            o["seconds"] = System.Math.Round(clock.Elapsed.TotalSeconds, 1);
            o["steps"] = steps;
            o["shots"] = shots;
            o["extra"] = extra;
            string path = a.Result ?? Path.Combine(vm.S.Roots.DataRoot, "ui-smoke-result.json");
            // GetFullPath first, because a bare file name has an empty directory part and
            // CreateDirectory rejects an empty path.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllBytes(path, Json.WriteBytes(o));
        }

        // Extra facts a mode wants recorded in the result file. Written under "extra".
        readonly JObject extra = new JObject();

        void Record(string name, bool ok, string note)
        {
            var row = new JObject();
            row["step"] = name;
            row["ok"] = ok;
            row["note"] = Redactor.Clean(note ?? "");
            row["t"] = System.Math.Round(clock.Elapsed.TotalSeconds, 2);
            steps.Add(row);
            if (ok) passes++; else fails++;
            Log.Info("smoke " + (ok ? "PASS " : "FAIL ") + name + " " + note);
        }

        void Begin(string name) { currentStep = name; }
        void Pass(string note = null) { Record(currentStep, true, note); }

        // A failed check throws; Soft turns the step into FAIL with the reason on record.
        void Check(bool cond, string what) { if (!cond) throw new SmokeFailure(what); }

        // Run a step; on any failure record it and get back to a usable state, so the
        // steps that follow still get a chance.
        async Task Soft(string name, Func<Task> body)
        {
            Begin(name);
            // Pass records under currentStep, so a body that calls Begin moves the pass onto that
            // name; failures are always recorded under the name given here.
            try { await body(); Pass(); }
            catch (SmokeFailure f) { Record(name, false, f.Message); await Recover(); }
            catch (Exception e) { Record(name, false, e.GetType().Name + ": " + e.Message + "\n" + e.StackTrace); await Recover(); }
        }

        async Task Recover()
        {
            // Clearing Busy and Dialog returns the shell to its base view for the next step.
            vm.Busy = null;
            vm.Dialog = null;
            await Idle();
        }

        async Task Idle()
        {
            // Let queued bindings and commands settle without a timer, then give WPF a layout pass.
            for (int i = 0; i < 3; i++)
            {
                // Yielding at ApplicationIdle lets all higher-priority work, bindings and
                // rendering included, run first; three rounds give work queued by earlier work its
                // turn too.
                await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);
                shell.UpdateLayout();
            }
        }

        // Async wait: pump the dispatcher (so commands, timers and rendering run) until a
        // condition holds, polling often. Used where a step waits on async work or reads a
        // condition the app's bindings compute.
        async Task Wait(Func<bool> cond, int ms, string what)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (true)
            {
                await Idle();
                // A condition that throws, such as one reading an editor that does not exist yet,
                // counts as not yet true.
                bool ok; try { ok = cond(); } catch (Exception) { ok = false; }
                if (ok) return;
                // The deadline is checked after the condition, so the condition is evaluated at
                // least once even with ms of 0, and a wait can overrun by one settle-and-poll
                // round.
                if (sw.ElapsedMilliseconds > ms)
                {
                    // An error card open at the timeout goes into the failure text.
                    string forens = vm.Dialog is ErrorVm ev
                        ? " (error card: " + ev.CodeText + " " + ev.Title + ": " + ev.Detail + ")"
                        : "";
                    throw new SmokeFailure("timeout waiting for " + what + forens);
                }
                // About 25 polls a second at most.
                await Task.Delay(40);
            }
        }

        // Visual tree helpers.
        IEnumerable<T> All<T>(DependencyObject root) where T : DependencyObject
        {
            var stack = new Stack<DependencyObject>();
            stack.Push(root);
            while (stack.Count > 0)
            {
                DependencyObject d = stack.Pop();
                if (d is T t) yield return t;
                int n = VisualTreeHelper.GetChildrenCount(d);
                // Children go on the stack last-first, so they pop in visual order: a depth-first
                // walk where the first child is visited first, and Find returns the earliest match
                // in that order.
                for (int i = n - 1; i >= 0; i--) stack.Push(VisualTreeHelper.GetChild(d, i));
            }
        }

        // A named control, the way the app's buttons carry their test ids.
        T Find<T>(string id, Func<T, bool> pred = null) where T : FrameworkElement
        {
            foreach (T x in All<T>(shell))
                if (x.IsVisible && AutomationProperties.GetAutomationId(x) == id)
                    if (pred == null || pred(x)) return x;
            return null;
        }

        T Need<T>(string id, Func<T, bool> pred = null) where T : FrameworkElement
        {
            T x = Find(id, pred);
            Check(x != null, "control not found: " + id);
            return x;
        }

        // Press a control through its UI Automation invoke pattern. That is the same AutomationPeer
        // a user or accessibility tool reaches, without WPF's synthetic button-click timing.
        async Task Click(string id, Func<Button, bool> pred = null)
        {
            await Idle();
            Cmd.Requery();
            // The enabled state below is read only after the requery has settled.
            await Idle();
            Button b = Need(id, pred);
            Check(b.IsEnabled, "button is disabled: " + id);
            var peer = UIElementAutomationPeer.CreatePeerForElement(b);
            var invoke = (IInvokeProvider)peer.GetPattern(PatternInterface.Invoke);
            Check(invoke != null, "no invoke pattern: " + id);
            // A button with no accessible name fails the step even though the invoke would work.
            Check(!string.IsNullOrEmpty(peer.GetName()), "button without an accessible name: " + id);
            invoke.Invoke();
            await Idle();
        }

        async Task ClickAction(string id) { await Click(id); }

        // Press a toolbar menu row the way a user sees it: reveal the ContextMenu, find the
        // MenuItem whose automation id is 'itemId' among the owner button's context-menu
        // children, and invoke its command, the same route a click takes.
        async Task ClickMenu(Button owner, string itemId)
        {
            await Idle();
            Cmd.Requery();
            Check(owner != null && owner.ContextMenu != null, "menu button for " + itemId);
            ContextMenu cm = owner.ContextMenu;
            // A ContextMenu lives in its own popup tree and does not inherit the owner's
            // DataContext; without these two lines the item bindings see no data.
            cm.PlacementTarget = owner;
            cm.DataContext = owner.DataContext;
            cm.IsOpen = true;
            await Idle();
            MenuItem mi = null;
            // Not found in the visual tree: fall back to the item containers, or the raw item
            // when it is a MenuItem itself.
            foreach (MenuItem m in All<MenuItem>(cm))
                if (AutomationProperties.GetAutomationId(m) == itemId) mi = m;
            if (mi == null)
                foreach (object di in cm.Items)
                {
                    // ContainerFromItem gives null for an item with no generated container.
                    MenuItem m = (cm.ItemContainerGenerator.ContainerFromItem(di) as MenuItem) ?? di as MenuItem;
                    if (m != null && AutomationProperties.GetAutomationId(m) == itemId) mi = m;
                }
            Check(mi != null, "menu item not found: " + itemId);
            Check(mi.IsEnabled, "menu item is disabled: " + itemId);
            var peer = UIElementAutomationPeer.CreatePeerForElement(mi);
            Check(!string.IsNullOrEmpty(peer.GetName()), "menu item without an accessible name: " + itemId);
            var invoke = (IInvokeProvider)peer.GetPattern(PatternInterface.Invoke);
            Check(invoke != null, "no invoke pattern on menu item " + itemId);
            invoke.Invoke();
            // The menu is closed after the invoke, so the next step starts without an open popup.
            cm.IsOpen = false;
            await Idle();
        }

        async Task Build() => await ClickMenu(Need<Button>("MoreButton"), "BuildButton");

        // Wait until a build newer than the mark has finished.
        async Task WaitBuilt(BuildResultMark mark, int ms = 20000)
        {
            // ReferenceEquals against the mark keeps an older result from counting; !IsBusy waits
            // for the build to end.
            await Wait(() => vm.LastBuild != null && !ReferenceEquals(vm.LastBuild, mark.Before) && !vm.IsBusy, ms, "a finished build");
        }

        /// <summary>
        /// Take the mark before pressing Build, or a build that finishes fast could already be the
        /// "before" value.
        /// </summary>
        BuildResultMark MarkBuild() => new BuildResultMark { Before = vm.LastBuild };

        // Every piece of text on screen. Symbolic button content does not count.
        List<string> VisibleTexts()
        {
            var t = new List<string>();
            foreach (FrameworkElement x in All<FrameworkElement>(shell))
                if (x.IsVisible)
                {
                    // Only TextBlock and TrackedText are read, so glyph-only content never enters
                    // the checks.
                    if (x is TextBlock tb && !string.IsNullOrEmpty(tb.Text)) t.Add(tb.Text);
                    else if (x is TrackedText tt && !string.IsNullOrEmpty(tt.Text)) t.Add(tt.Text);
                }
            return t;
        }

        static string Strip(string t, IEnumerable<string> allowed)
        {
            if (allowed == null) return t;
            // Longest first, so a longer allowed name is removed whole before a shorter name
            // inside it: with "Trader" and "Trader Village", the longer goes first and no "
            // Village" is left behind.
            foreach (string w in allowed.Where(s => !string.IsNullOrEmpty(s)).OrderByDescending(s => s.Length)) t = t.Replace(w, "");
            return t;
        }

        void NoJargon(string where, IEnumerable<string> allowed = null)
        {
            var bad = new List<string>();
            var allow = allowed == null ? null : allowed.ToList();
            foreach (string raw in VisibleTexts())
            {
                string t = Strip(raw, allow);
                // Only words with no legitimate user-facing meaning. Plain vocabulary stays out of
                // the banlist on purpose, so the check does not collide with normal words.
                bool jargon = t.Contains("~mods")
                    || t.Contains("_P.pak")
                    || t.Contains("{bpatch}")
                    || t.Contains("Prototypes") // a mod folder or class name leaking through
                    || Regex.IsMatch(t, @"\bSID\b")
                    || Regex.IsMatch(t, @"\b[A-Z][a-z]+[A-Z][A-Za-z0-9]*\b") // CamelCase asset name
                    || Regex.IsMatch(t, @"[A-Za-z0-9]_[A-Za-z0-9]"); // a bare internal name
                if (jargon)
                    bad.Add(raw.Length > 60 ? raw.Substring(0, 60) : raw);
            }
            Check(bad.Count == 0, "technical words on " + where + " with technical names off: " + string.Join(" | ", bad.ToArray()));
        }

        // The English UI carries no Cyrillic. Text in 'allowed' (user data such as a mod's own
        // titles) is exempt.
        void NoCyrillic(string where, IEnumerable<string> allowed)
        {
            var bad = new List<string>();
            var allow = allowed == null ? null : allowed.ToList();
            foreach (string raw in VisibleTexts())
            {
                string t = Strip(raw, allow);
                // U+0400 to U+04FF, the Cyrillic block.
                if (Regex.IsMatch(t, @"[Ѐ-ӿ]"))
                    bad.Add(raw.Length > 60 ? raw.Substring(0, 60) : raw);
            }
            Check(bad.Count == 0, "Ukrainian text on " + where + " in the English UI: " + string.Join(" | ", bad.ToArray()));
        }

        // Project and mod names read from data, never from literals in the views.
        List<string> NamesOnScreen()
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
            // Null and empty names are dropped here; Strip also skips them.
            return names.Where(n => !string.IsNullOrEmpty(n)).ToList();
        }

        // Every StaticResource key the shell asks for resolves to a geometry, so a glyph cannot be
        // a Path without a Data (which WPF draws as nothing, silently).
        void IconsResolve()
        {
            var missing = new List<string>();
            foreach (string key in new[] { "I.Search", "I.Close", "I.ChevronRight", "I.ChevronDown", "I.ArrowRight", "I.ArrowLeft", "I.GoTo",
                "I.Check", "I.Plus", "I.Minus", "I.Undo", "I.Redo", "I.Refresh", "I.Folder", "I.External", "I.Info", "I.Warning", "I.Error",
                "I.Success", "I.Lock", "I.Trash", "I.Copy", "I.Package", "I.Sun", "I.Moon", "I.History", "I.Play", "I.Edit",
                "I.Filter", "I.More", "I.Export", "I.Code", "I.Keyboard", "I.Link", "I.Layers", "I.Flask", "I.Gamepad",
                "K.Rifle", "K.Pistol", "K.Shotgun", "K.Sniper", "K.Armor", "K.Medkit", "K.Food", "K.Ammo", "K.Artefact", "K.Grenade", "K.Scope", "K.Document", "K.Box", "K.Person", "K.Trader",
                "I.Compare", "I.Log", "I.Chart", "I.Relations", "I.Tag",
                "G.Carry", "G.Stamina", "G.Repair", "G.Mutant", "G.Price", "G.Wear", "G.Stash", "G.Difficulty" })
                if (!(shell.TryFindResource(key) is Geometry)) missing.Add(key);
            Check(missing.Count == 0, "icons that do not resolve: " + string.Join(", ", missing.ToArray()));
        }

        // Type into a text box through its UI Automation value pattern.
        async Task Type(string id, string text, Func<TextBox, bool> pred = null)
        {
            await Idle();
            var value = (IValueProvider)UIElementAutomationPeer.CreatePeerForElement(Need(id, pred)).GetPattern(PatternInterface.Value);
            Check(value != null, "no value pattern: " + id);
            // SetValue replaces the whole content in one call rather than typing keystrokes.
            value.SetValue(text);
            await Idle();
        }

        // Pick a radio choice through its selection pattern.
        async Task Choose(string id)
        {
            await Idle();
            var select = (ISelectionItemProvider)UIElementAutomationPeer.CreatePeerForElement(Need<RadioButton>(id)).GetPattern(PatternInterface.SelectionItem);
            Check(select != null, "no selection pattern: " + id);
            select.Select();
            await Idle();
        }

        async Task ChooseWhere(string id, Func<RadioButton, bool> pred)
        {
            await Idle();
            var peer = UIElementAutomationPeer.CreatePeerForElement(Need(id, pred));
            Check(!string.IsNullOrEmpty(peer.GetName()), "choice without an accessible name: " + id);
            var select = (ISelectionItemProvider)peer.GetPattern(PatternInterface.SelectionItem);
            Check(select != null, "no selection pattern: " + id);
            select.Select();
            await Idle();
        }

        // Select a row of a list through the list's own automation children.
        async Task SelectInList(string listId, object item, string what)
        {
            ListBox list = Need<ListBox>(listId);
            // Scrolled into view first so the row is realized before the peer list is built;
            // ResetChildrenCache makes the peer pick up rows realized by that scroll.
            list.ScrollIntoView(item);
            await Idle();
            var peer = UIElementAutomationPeer.CreatePeerForElement(list);
            peer.ResetChildrenCache();
            ISelectionItemProvider select = null;
            foreach (AutomationPeer child in peer.GetChildren())
                if (child is ItemAutomationPeer row && row.Item == item)
                {
                    select = row.GetPattern(PatternInterface.SelectionItem) as ISelectionItemProvider;
                    Check(!string.IsNullOrEmpty(row.GetName()), "list row without an accessible name: " + what);
                }
            Check(select != null, "list row has no selection pattern: " + what);
            select.Select();
            await Idle();
        }

        // Press a button that is either on screen or folded into a menu.
        async Task ClickIn(string id, string menuOwnerId, Func<Button, bool> ownerPred)
        {
            await Idle();
            Cmd.Requery();
            await Idle();
            if (Find<Button>(id) != null)
            {
                await Click(id);
                return;
            }
            Button owner = Find(menuOwnerId, ownerPred);
            Check(owner != null, "no " + id + " and no menu " + menuOwnerId);
            await ClickMenu(owner, id);
        }

        async Task Toggle(string id, bool want)
        {
            await Idle();
            CheckBox box = Need<CheckBox>(id);
            // Toggles only when the state differs, so calling it twice is harmless; an
            // indeterminate box counts as unchecked.
            if (box.IsChecked.GetValueOrDefault() != want)
                ((IToggleProvider)UIElementAutomationPeer.CreatePeerForElement(box).GetPattern(PatternInterface.Toggle)).Toggle();
            await Idle();
        }

        // Select a search result the way a user does and wait for its card to open.
        async Task SelectResult(Func<ResultVm, bool> pred, string what)
        {
            EditorVm editor = vm.Editor;
            ResultVm target = editor.Results.FirstOrDefault(pred);
            Check(target != null, "search result not found: " + what + " (results: " + string.Join("; ", editor.Results.Take(8).Select(x => x.R.Ref).ToArray()) + ")");
            ListBox list = Need<ListBox>("Results");
            list.ScrollIntoView(target);
            await Idle();
            var container = list.ItemContainerGenerator.ContainerFromItem(target) as ListBoxItem;
            // Fails early with a clear message when the row never got a container.
            Check(container != null, "result row not realized: " + what);
            var peer = UIElementAutomationPeer.CreatePeerForElement(list);
            peer.ResetChildrenCache();
            ISelectionItemProvider select = null;
            foreach (AutomationPeer child in peer.GetChildren())
                if (child is ItemAutomationPeer row && ReferenceEquals(row.Item, target))
                {
                    select = row.GetPattern(PatternInterface.SelectionItem) as ISelectionItemProvider;
                    Check(!string.IsNullOrEmpty(row.GetName()), "result row without an accessible name");
                }
            Check(select != null, "result row has no selection pattern");
            select.Select();
            // The step passes only once the card shows this very record.
            await Wait(() => vm.Editor.Card != null && ReferenceEquals(vm.Editor.Card.Rec, target.R), 5000, "card for " + what);
        }

        async Task Search(string text, string kindChip = "KindAll")
        {
            await Choose(kindChip);
            await Type("SearchBox", text);
            // Waits until the editor's query holds the typed text.
            await Wait(() => vm.Editor.Query == text, 3000, "search query to apply");
            await Idle();
        }

        // A field row on the open card. Shadow rows count only when a record key is asked for.
        FieldRowVm Row(string fieldId, string element = null, string recordKey = null)
        {
            CardVm card = vm.Editor.Card;
            Check(card != null, "no card open");
            foreach (SectionVm section in card.Sections)
                foreach (FieldRowVm row in section.Fields)
                {
                    if (row.F.Def == null || row.F.Def.Id != fieldId) continue;
                    // A row with no element is compared as empty text, so it never matches a given
                    // element.
                    if (element != null && !(row.F.Element ?? "").Contains(element)) continue;
                    // Without a record key shadow rows are skipped; with one, the row must belong
                    // to that record, shadow or not.
                    if ((recordKey == null || row.F.Record.Key == recordKey) && (!row.IsShadow || recordKey != null)) return row;
                }
            throw new SmokeFailure("field " + fieldId + (element != null ? " [" + element + "]" : "") + " not on the card of " + card.Rec.Ref);
        }

        // Set a value through the raw tree on the "All" tab, then go back to the main tab.
        async Task RawSet(string group, string leafName, string value)
        {
            await Choose("TabAll");
            // Both the full tree and the raw list must be filled before a leaf is looked up.
            await Wait(() => vm.Editor.Card.RawAll != null && vm.Editor.Card.Raw.Count > 0, 5000, "raw tree");
            // Only top-level nodes are filtered by group; their subtrees are searched whole.
            TreeNodeVm leaf = FindLeaf(vm.Editor.Card.RawAll.Where(n => n.Rec.Group == group), leafName);
            Check(leaf != null, "raw leaf " + group + "/" + leafName);
            leaf.IsSelected = true;
            await Idle();
            await Type("RawInput", value);
            await Click("RawApply");
            await AfterApply("InheritOnly");
            await Choose("TabMain");
        }

        static TreeNodeVm FindLeaf(IEnumerable<TreeNodeVm> nodes, string name)
        {
            foreach (TreeNodeVm node in nodes)
            {
                if (node.IsLeaf && node.Name == name) return node;
                // Depth-first; the first leaf with the name wins.
                TreeNodeVm found = FindLeaf(node.All, name);
                if (found != null) return found;
            }
            return null;
        }

        FieldRowVm ShadowRow(string fieldId)
        {
            CardVm card = vm.Editor.Card;
            Check(card != null, "no card open");
            foreach (SectionVm section in card.Sections)
                foreach (FieldRowVm row in section.Fields)
                    if (row.IsShadow && row.F.Def != null && row.F.Def.Id == fieldId) return row;
            // Returns null when there is no shadow row, unlike Row, which fails the step.
            return null;
        }

        [StructLayout(LayoutKind.Sequential)] struct POINT { public int X, Y; }
        [StructLayout(LayoutKind.Sequential)] struct RECT { public int Left, Top, Right, Bottom; }
        [StructLayout(LayoutKind.Sequential)] struct LASTINPUTINFO { public uint Size, Time; }

        // The mode switch. The real shell goes into a host window at the shot size in the top
        // left corner of the screen (screen copies and the cursor need it on screen), the app
        // starts as it would for a user, and the mode's flow runs. Binding path errors and
        // swallowed exceptions are steps of their own. Exit code 0 when every step passed.
        async Task<int> Main()
        {
            Shown.Public = a.PublicShots;
            // A run's value searches run at once, so each check sees the results of the query it
            // set; the typing-pause step turns this off for itself.
            EditorVm.SyncQuery = true;
            PresentationTraceSources.Refresh();
            PresentationTraceSources.DataBindingSource.Listeners.Add(bindingErrors);
            PresentationTraceSources.DataBindingSource.Switch.Level = SourceLevels.Error;
            shell = new ShellView { DataContext = vm };
            host = new Window
            {
                Content = shell, Width = width, Height = height,
                WindowStartupLocation = WindowStartupLocation.Manual, Left = 0, Top = 0,
                Title = "Zone Mod Studio smoke"
            };
            host.SetResourceReference(Control.BackgroundProperty, "Bg");
            Program.MainWindow = host;
            vm.Owner = host;
            host.Show();
            host.Activate();
            vm.Start();
            await Idle();
            try
            {
                switch (a.Smoke)
                {
                    // r2text is the fake game's run with the mod-as-text watcher left on.
                    case "fake": case "r2text": await FakeFlow(); break;
                    case "real": await RealFlow(); break;
                    default: Record("mode", false, "unknown smoke mode: " + a.Smoke); break;
                }
            }
            catch (Exception e)
            {
                Record(currentStep ?? "smoke", false, e.GetType().Name + ": " + e.Message + "\n" + e.StackTrace);
            }
            lock (bindingErrors.Found)
                Record("binding paths", bindingErrors.Found.Count == 0, string.Join("\n", bindingErrors.Found.ToArray()));
            Record("no swallowed exceptions", Program.Unhandled == 0, Program.Unhandled + " swallowed");
            WriteResult();
            host.Close();
            return fails == 0 ? 0 : 1;
        }
    }
}
