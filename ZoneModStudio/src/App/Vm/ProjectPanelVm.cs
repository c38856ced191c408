using System;
using System.Collections.ObjectModel;
using System.Linq;
using ZoneModStudio.App.Ui;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Import;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Patch;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.App.Vm
{
    /// <summary>
    /// The "What's inside?" panel: rename, texts, and the list of changes already made.
    /// </summary>
    public sealed class ProjectPanelVm : Bindable, IRelocalize, IFocusFirst
    {
        private readonly MainVm main;
        public readonly ObservableCollection<EditLineVm> Lines = new ObservableCollection<EditLineVm>();
        public readonly ObservableCollection<string> Problems = new ObservableCollection<string>();
        public readonly ObservableCollection<string> Files = new ObservableCollection<string>();
        public ObservableCollection<EditLineVm> LineList { get { return Lines; } }
        public ObservableCollection<string> ProblemList { get { return Problems; } }
        public ObservableCollection<string> FileList { get { return Files; } }
        public readonly ObservableCollection<ChangeGroupVm> Groups = new ObservableCollection<ChangeGroupVm>();
        public ObservableCollection<ChangeGroupVm> GroupList { get { return Groups; } }
        /// <summary>Bag entries without a name, in the chosen language — shown plainly, never as 📦.</summary>
        public readonly ObservableCollection<string> Foreign = new ObservableCollection<string>();
        public ObservableCollection<string> ForeignList { get { return Foreign; } }
        public bool HasForeign { get { return Foreign.Count > 0; } }
        public string ForeignHeader
        {
            get
            {
                var c = P.Imported == null ? null : P.Imported.Obj("counts");
                long n = c == null ? Foreign.Count : c.Long("foreign", Foreign.Count);
                return Loc.F("imp.w7.foreign", n);
            }
        }
        public ProjectPanelVm(MainVm m)
        { main = m; renameTo = P.ModName; Reload(); }

        private Project P { get { return main.S.Project; } }

        public void Reload()
        {
            Lines.Clear(); Problems.Clear(); Files.Clear();
            var gi = main.S.Index;
            var view = new GameIndexVanilla(gi);
            Groups.Clear(); Foreign.Clear();
            var groups = new System.Collections.Generic.Dictionary<int, ChangeGroupVm>();
            // Only when both exist: names the context line "what the disabled edit was".
            var disabled = new System.Collections.Generic.Dictionary<string, EditEntry>(StringComparer.Ordinal);
            // If P.Disabled holds duplicate keys, the last one wins.
            foreach (var d in P.Disabled) disabled[d.Key] = d;
            // Active edits first, then the disabled ones — order followed Dictionary iteration
            // and scrambled the list between runs.
            var items = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<EditEntry, bool>>();
            foreach (var e in P.Edits) items.Add(new System.Collections.Generic.KeyValuePair<EditEntry, bool>(e, false));
            // A disabled entry that also has an active edit under the same key is listed once, as
            // the active line, with the disabled entry attached to it as Other.
            foreach (var e in P.Disabled) if (P.FindEdit(e.Key) == null) items.Add(new System.Collections.Generic.KeyValuePair<EditEntry, bool>(e, true));
            foreach (var pair in items)
            {
                var e = pair.Key;
                var res = Rebase.Check(e, view);
                var key = e.Key;
                // Captured by GoCmd; key and owner are captured the same way, so each line's
                // commands act on that line's own edit.
                var raw = e;      // keep the entry alive for the closures below
                var owner = OwnerOf(gi, e);    // local, never P.OwnerOf: its name suggests Project state
                // Where this edit lives relative to the others: same value, new value, parked by
                // the user, or parked because the copy already wins later.
                EditEntry other = null; disabled.TryGetValue(key, out other);
                var line = new EditLineVm
                {
                    E = e, StateKey = res.State, Current = res.CurrentVanilla, Owner = NamedOwner(gi, e),
                    Technical = main.Technical,
                    ElementName = ElementOf(gi, e),     // the container row the edit is inside
                    Panel = this, IsOff = pair.Value, Other = pair.Value ? null : other,
                    // Why Enable would not turn this back on. We know this before the user
                    // presses it — existing tools either fail at Unpack or install a broken mod.
                    Blocked = gi == null ? null
                        : (pair.Value ? EditBatch.Refusal(gi, e) : (other != null ? EditBatch.Refusal(gi, other) : null)),
                    ResetCmd = new Cmd(() => { main.Editor.ResetKeys(new System.Collections.Generic.List<string> { key }, null, null); Reload(); }, () => !pair.Value),
                    GoCmd = new Cmd(() => GoTo(gi, raw, owner)),
                    SwapCmd = new Cmd(() => { main.Editor.SwapKey(key); Reload(); }),
                };
                Lines.Add(line);
                // The record may be missing from the current game build (gi.Get returns null),
                // so fall back to the game file — never to a plain "-1" that merges unrelated edits.
                int gid = owner != null ? owner.Id : -1 - Groups.Count;
                ChangeGroupVm g; if (!groups.TryGetValue(gid, out g))
                {
                    g = new ChangeGroupVm { Owner = owner, Gi = gi, Fallback = line.Name, Panel = this };
                    groups[gid] = g; Groups.Add(g);
                }
                g.Lines.Add(line);
                // Any edit outside BaseGame, or any edit in an ItemGeneratorPrototypes bin, marks
                // the whole group as experimental, even if every other line in it is ordinary.
                if (e.Pack != "BaseGame" || e.Bin.StartsWith("ItemGeneratorPrototypes", StringComparison.Ordinal))
                    g.Experimental = true;
            }
            // Foreign content recorded at import — names nobody has to translate.
            var imp = P.Imported;
            // A missing import record or a missing "foreign" array both produce an empty loop
            // rather than a null dereference.
            foreach (var x in imp != null ? imp.Arr("foreign") ?? new System.Collections.Generic.List<object>()
                     : new System.Collections.Generic.List<object>())
            {
                var o = ForeignLine.From((JObject)x);
                string what = o.Root != null ? ImportReportVm.RootName(main, o.Root) + (o.Path != null ? " / " + o.Path : "")
                                             : System.IO.Path.GetFileName(o.File ?? "");
                // `count` is the number of extra copies; the instances themselves were renumbered away.
                if (o.Kind == "asset") what = o.Note + " × " + o.Count;
                Foreign.Add(Loc.Get("imp.kind." + o.Kind) + " · " + what
                    + (main.Technical && o.Line > 0 ? " (" + System.IO.Path.GetFileName(o.File ?? "") + ":" + o.Line + ")" : ""));
            }
            // Build the plan for a preview of the exact text of the *_P.pak.
            var text = new System.Text.StringBuilder();
            // With no active edits, no plan is built and the preview falls back to the "no files"
            // text; disabled edits alone never produce a preview.
            if (P.Edits.Count > 0)
            {
                try
                {
                    var notes = new System.Collections.Generic.List<string>();
                    var plan = Core.Build.ModBuilder.ToPlan(P, gi, notes);
                    var preview = PatchGenerator.Build(P.ModKey, plan, view, new PlanOptions { Placement = P.Placement, IncludeEditions = P.IncludeEditions });
                    foreach (var r in preview.Report)
                    {
                        // Only "missing" and results starting with "refused" are listed as
                        // problems; every other result except "copy-skipped" is treated as fine.
                        if (r.Result == "missing" || r.Result.StartsWith("refused", StringComparison.Ordinal))
                            Problems.Add(Loc.F("ui.what.problem", r.Edit.Root + " / " + r.Edit.PathText, ReasonText(r.Result)));
                        else if (r.Result == "copy-skipped")
                            // This edit is written and takes effect, but another pak at the same (or
                            // later) level already holds the same record and keeps winning. Saying
                            // nothing here is how this looked completely fixed.
                            Problems.Add(Loc.F("ui.what.copyskipped", r.Edit.Root + " / " + r.Edit.PathText,
                                EditorVm.LayerLabel(Core.Model.Packs.LayerOf(r.Edit.Pack)) ?? Loc.Get("ui.layer.base")));
                    }
                    foreach (var f in preview.Files.Values)
                    {
                        Files.Add(f.Path);
                        text.Append("// ").Append(f.Path).Append('\n').Append(f.Text).Append('\n');
                    }
                }
                catch (Core.Diag.ZmsException ex) { Problems.Add(ex.Describe(Loc.I.Lang)); }
            }
            // Every trailing newline is trimmed, so the text ends right after the last file body.
            filesText = text.Length == 0 ? Loc.Get("ui.what.nofiles") : text.ToString().TrimEnd('\n');

            // Every bound property is raised at once, because counts, headers and flags all derive
            // from the collections rebuilt above.
            RaiseAll();
        }

        public static string ReasonText(string result)
        {
            switch (result)
            {
                case "refused-index-root": return Loc.Get("ui.lock.indexroot");
                case "refused-duplicate-root": return Loc.Get("ui.lock.duplicate");
                case "refused-kind": case "refused-value": return Loc.Get("ui.lock.kind");
                case "refused-anchor": return Loc.Get("ui.rebase.moved");
                case "missing": return Loc.Get("ui.rebase.missing");
                // Any result not listed above shares this one generic reason.
                default: return Loc.Get("err.E21.why");
            }
        }

        public string FilesText { get { return filesText; } }
        public bool HasProblems { get { return Problems.Count > 0; } }
        public bool HasLines { get { return Lines.Count > 0; } }
        /// <summary>Where the project file lives — shown so it is obvious where projects are kept.</summary>
        public string ProjectPath { get { return Shown.Text(P.FilePath); } }
        public string Placement { get { return Loc.Get("ui.what.placement." + P.Placement); } }
        // "Project details" is two tabs now: the changes list already existed, hidden in
        // the details tab — it is the part people want when they open a project of their own.
        private string tab = "changes";
        /// <summary>
        /// Setting a tab flag to false is ignored; only setting one to true switches tabs, so
        /// radio-style bindings cannot leave no tab selected.
        /// </summary>
        public bool IsChangesTab { get { return tab == "changes"; } set { SetTab(value, "changes"); } }
        public bool IsAboutTab { get { return tab == "about"; } set { SetTab(value, "about"); } }
        public bool IsTextTab { get { return tab == "text"; } set { SetTab(value, "text"); } }
        public bool ShowTextTab { get { return main.Technical; } }   // the copy mod carries — technical, hidden from end users
        public void SetTab(bool on, string t) { if (!on || tab == t) return; tab = t;
            RaiseMany("IsChangesTab", "IsAboutTab", "IsTextTab", "IsModTextTab"); }
        // The control focused first: the name field on the about tab, otherwise Close.
        public string FocusId { get { return tab == "about" ? "WhatName" : "WhatClose"; } }

        public string TitleText { get { return Loc.F("ui.what.title2", MainVm.ProjectTitle(P)); } }
        public string SummaryText
        {
            get
            {
                int grp = Groups.Count;
                // This local shadows the main field inside the getter.
                string main = Loc.F("ui.what.summary2", Fmt.Changes(P.Edits.Count), Fmt.CountOf(grp, "ui.forms.itemloc"));
                return HasOff ? main + " · " + Loc.F("off.summary", Fmt.Count(OffCount), Fmt.Plural(OffCount, "off.forms.summary")) : main;
            }
        }

        public string FileTip { get { return main.Technical ? PakName : null; } }   // .pak name — developer detail

        /// <summary>Tab header count as actual numerals — the pak-name suffix (_99) is the mod's and must stay hex.</summary>
        public string ChangesTabCount { get { return Fmt.Count(P.Edits.Count); } }


        private void GoTo(GameIndex gi, EditEntry e, Record owner)
        {
            var r = owner ?? gi.Get(e.Layer, e.Group, e.Root);
            if (r == null) return;
            main.Dialog = null; main.GoEditor(); main.Editor.IsMainTab = true;
            main.Editor.Open(r, false);
            // The user got here by pressing "Go to" on one specific edit — put that field on screen.
            var card = main.Editor.Card;
            if (card == null) return;
            var row = card.AllRows().FirstOrDefault(x => x.Key == e.Key);
            if (row != null) main.Editor.RequestScroll(row);
        }

        /// <summary>The named record this edit changes, or the one that carries it.</summary>
        public static Record OwnerOf(GameIndex gi, EditEntry e)
        {
            // An empty Group means no owner; Group is read without a null check, so a null Group
            // would throw here.
            if (gi == null || e == null || e.Root == null || e.Pack == null || e.Group.Length == 0) return null;
            // Falls back to the "base" layer when the edit's own layer has no such record.
            var self = gi.Get(e.Layer, e.Group, e.Root) ?? gi.Get("base", e.Group, e.Root);
            return MagazineOwner(gi, e, self) ?? OwnerOf(gi, self);
        }

        /// <summary>
        /// The weapon a magazine belongs to.  On request only — it pulls every shipped weapon, so never on a render.
        /// </summary>
        private static Record MagazineOwner(GameIndex gi, EditEntry e, Record r)
        {
            if (r == null || r.Group != "ItemPrototypes"
                || Core.Check.Owners.FieldOf(e) != "weapon.magazine") return null;
            return Core.Check.Owners.MagazineWeapon(gi, r, Loc.I.Lang, true);
        }

        public static Record OwnerOf(GameIndex gi, Record r)
        {
            if (r == null) return null;
            // A visible record that has a name or is a trader owns itself, with no further search.
            if ((r.NameUk != null || r.NameEn != null || r.Kind == "trader") && !r.Hidden) return r;
            // For a magazine, the weapon - not the ammo caliber it also feeds.
            if (r.Group == "ItemPrototypes" && Core.Edit.Magazines.IsMagazine(gi, r))
            {
                var w = Core.Check.Owners.Of(gi, r, Loc.I.Lang);
                if (w != null && !ReferenceEquals(w, r)) return w;
            }
            var seen = new System.Collections.Generic.HashSet<int> { r.Id };
            var frontier = new System.Collections.Generic.List<Record> { r };
            // Traders step through too.
            Record fallback = null;
            // Searches at most three link levels outward, breadth-first; seen stops cycles and
            // keeps any record from being visited twice.
            for (int depth = 0; depth < 3; depth++)
            {
                var next = new System.Collections.Generic.List<Record>();
                foreach (var o in frontier) foreach (var x in gi.LinkedFrom(o))
                {
                    if (!seen.Add(x.Id)) continue;
                    if ((x.NameUk != null || x.NameEn != null || x.Kind == "trader") && !x.Hidden)
                    {
                        // Same name as one level up: keep climbing to what carries them.
                        if (gi.SameNameAncestor(x, Loc.I.Lang) == null && x.Kind != "other") return x;
                        fallback = fallback ?? x;
                    }
                    next.Add(x);
                }
                // A fallback found at this level is returned before going deeper, moved up to its
                // same-name ancestor if it has one.
                if (fallback != null) return gi.SameNameAncestor(fallback, Loc.I.Lang) ?? fallback;
                frontier = next;
            }
            return null;
        }

        /// <summary>
        /// The element the edit sits inside — resolved from the anchor's own item-container reference.
        /// </summary>
        private static string ElementOf(GameIndex gi, EditEntry e)
        {
            var a = e.Raw.Obj("anchor");
            if (a == null) return null;
            // Only the first anchor key ending in /ItemPrototypeSID is used; if the record is
            // unknown, the raw SID is shown instead.
            foreach (var k in a.Keys)
            {
                if (!k.EndsWith("/ItemPrototypeSID", StringComparison.Ordinal)) continue;
                string sid = a.Str(k);
                var r = gi.Get("base", "ItemPrototypes", sid);
                return r == null ? sid : r.Display(Loc.I.Lang);
            }
            return null;
        }

        /// <summary>The item this edit belongs to, one level up.</summary>
        public static Record NamedOwner(GameIndex gi, EditEntry e)
        {
            if (gi == null) return null;
            var self = gi.Get(e.Layer, e.Group, e.Root) ?? gi.Get("base", e.Group, e.Root);
            var m = MagazineOwner(gi, e, self);
            if (m != null) return m;
            // A record that already has a name needs no separate owner, so null is returned; an
            // unresolved record also returns null.
            if (self == null || self.NameUk != null || self.NameEn != null) return null;
            // A magazine's single parent is usually an ammo caliber — that is not the weapon
            // this entry belongs to.
            if (self.Group == "ItemPrototypes" && Core.Edit.Magazines.IsMagazine(gi, self))
            {
                // Weapons for which the magazine is the chosen one are tried before the rest, and
                // the first named, visible weapon wins.
                foreach (var chosen in new[] { true, false })
                    foreach (var w in Core.Edit.Magazines.WeaponsUsing(gi, self, chosen))
                    {
                        if (w.NameUk == null && w.NameEn == null) continue;
                        if (!w.Hidden) return gi.SameNameAncestor(w, Loc.I.Lang) ?? w;
                    }
            }
            var seen = new System.Collections.Generic.HashSet<int> { self.Id };
            var frontier = new System.Collections.Generic.List<Record> { self };
            // Only two levels and only visible named records, unlike OwnerOf: no traders and no
            // fallback.
            for (int depth = 0; depth < 2; depth++)      // record -> container -> item
            {
                var next = new System.Collections.Generic.List<Record>();
                foreach (var r in frontier)
                    foreach (var x in gi.LinkedFrom(r))
                        if (seen.Add(x.Id))
                        {
                            if ((x.NameUk != null || x.NameEn != null) && !x.Hidden) return x;
                            next.Add(x);
                        }
                frontier = next;
            }
            return null;
        }

        public string PakName { get { return P.ModName + "_P.pak"; } }     // always the _P suffix
        public string ModKey { get { return P.ModKey; } }

        // ---- rename ----
        private string renameTo;
        public string RenameTo
        {
            get { return renameTo; }
            // Null becomes empty and surrounding whitespace is trimmed, so "  x " and "x" count as
            // the same name.
            set { if (Set(ref renameTo, (value == null ? "" : value).Trim(), "RenameTo"))
                    { RaiseMany("RenameProblem", "HasRenameProblem", "CanRename"); Cmd.Requery(); } }
        }
        public string RenameProblem
        {
            // Keeping the current name is never reported as a problem, but CanRename still stays
            // false for it.
            get { return renameTo == P.ModName ? null : NameRules.Problem(main.S, renameTo, P.FilePath); }
        }
        public bool HasRenameProblem { get { return RenameProblem != null; } }
        public bool CanRename { get { return renameTo != P.ModName && RenameProblem == null; } }
        public System.Windows.Input.ICommand RenameCmd
        {
            get { return new Cmd(() =>
            {
                try
                {
                    string old = P.ModName;
                    P.ModName = renameTo;
                    P.Save();
                    // Remember runs after Save, so the remembered entry already holds the new
                    // name.
                    main.S.Remember(P);
                    // One gesture — title, file names, .pak names — the toast was the whole of the notice.
                    main.ProjectChanged();
                    // Name and location are separate decisions; do not reset the location for a rename.
                    main.SetStatus("ui.status.renamed", old, renameTo);
                    Reload();
                }
                catch (Exception ex) { main.ShowError(ex); }
            }, () => CanRename && !P.ReadOnly); }
        }

        // ---- texts ----
        private string Txt(string obj, string lang)
        {
            var o = P.Data.Obj(obj); return o == null ? "" : (o.Str(lang) ?? "");
        }
        private void SetTxt(string obj, string lang, string value)
        {
            if (P.ReadOnly) return;
            var o = P.Data.Ensure(obj);
            // Null and empty count as equal, so clearing an empty field causes no save.
            if ((o.Str(lang) ?? "") == (value ?? "")) return;
            o[lang] = value ?? ""; SaveQuiet();
        }
        private void SaveQuiet()
        {
            try { P.Save(); main.ProjectSaved(); main.SetStatus("ui.status.saved"); main.Editor?.ProjectChanged(); }
            catch (Exception ex) { main.ShowError(ex); }
        }
        public string TitleUk { get { return Txt("title", "uk"); } set { SetTxt("title", "uk", value); } }
        public string TitleEn { get { return Txt("title", "en"); } set { SetTxt("title", "en", value); } }
        public string DescUk { get { return Txt("description", "uk"); } set { SetTxt("description", "uk", value); } }
        public string DescEn { get { return Txt("description", "en"); } set { SetTxt("description", "en", value); } }
        public string Author
        {
            get { return P.Data.Str("author") ?? ""; }
            set { if (P.ReadOnly || (P.Data.Str("author") ?? "") == (value ?? "")) return; P.Data["author"] = value ?? ""; SaveQuiet(); }
        }
        public string Version
        {
            get { return P.ModVersion; }
            set
            {
                string v = (value == null ? "" : value).Trim();
                if (P.ReadOnly || v == P.ModVersion) return;
                // An invalid value is not stored; the error stays visible and the previous version
                // is kept. Allowed: 1-20 characters drawn from letters, digits, '.', '-' and '+',
                // e.g. "1.2.0-b+3".
                if (!VersionRx.IsMatch(v))
                {
                    versionError = Loc.Get("ui.what.version.bad");
                    RaiseMany("VersionError", "HasVersionError");
                    return;
                }
                versionError = null;
                P.Data["modVersion"] = v;
                SaveQuiet();
                RaiseMany("VersionError", "HasVersionError");
            }
        }
        private string versionError;
        public string VersionError { get { return versionError; } }
        public bool HasVersionError { get { return versionError != null; } }

        private static readonly System.Text.RegularExpressions.Regex VersionRx =
            new System.Text.RegularExpressions.Regex(@"^[0-9A-Za-z.\-+]{1,20}$", System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        public string Summary
        {
            get
            {
                var files = new System.Collections.Generic.HashSet<string>();
                // Counts distinct pack/bin/root triples: two edits to the same root in the same
                // bin and pack count as one file.
                foreach (var e in P.Edits) files.Add(e.Pack + "|" + e.Bin + "|" + e.Root);
                return Loc.F("ui.what.summary", P.Edits.Count, files.Count);
            }
        }

        private string filesText = "";

        // ---- edits switched off ----
        public int OffCount { get { return P.DisabledCount; } }
        public bool HasOff { get { return OffCount > 0; } }
        public string OffKicker { get { return Loc.F("off.kicker", OffCount); } }
        public string BarCounts { get { return Loc.F("off.bar", P.EditCount, OffCount); } }

        // ---- reset everything ----
        private bool confirmReset;
        public bool ConfirmReset { get { return confirmReset; } set { Set(ref confirmReset, value, "ConfirmReset"); } }
        /// <summary>Also reset the edits already off — default off, because they are already telling the game nothing.</summary>
        private bool resetParked;
        public bool ResetParked { get { return resetParked; } set { Set(ref resetParked, value, "ResetParked"); } }
        public string ResetParkedText { get { return Loc.F("off.reset.parked", OffCount); } }

        public void Toggle(EditLineVm line, bool on)
        {
            if (P.ReadOnly || main.Editor == null) return;
            main.Editor.SwitchKeys(new System.Collections.Generic.List<string> { line.E.Key }, on, "user", null, true);
            Reload();
        }
        public void ToggleGroup(ChangeGroupVm g, bool on)
        {
            if (P.ReadOnly || main.Editor == null) return;
            var keys = new System.Collections.Generic.List<string>();
            // Only lines whose state differs are sent, so lines already in the wanted state are
            // not switched again.
            foreach (var l in g.Lines) if (l.On != on) keys.Add(l.E.Key);
            main.Editor.SwitchKeys(keys, on, "user", null, true);
            Reload();
        }

        public System.Windows.Input.ICommand ResetAllCmd { get { return new Cmd(() => ConfirmReset = true, () => Lines.Count > 0 && !P.ReadOnly); } }
        public System.Windows.Input.ICommand ResetAllYesCmd { get { return new Cmd(() =>
        {
            // One reversible step: the checkpoint goes in *before* the reset, and Ctrl+Z brings it back deterministically — not by replaying the ops.
            try { main.Editor.History?.Make("reset", null, null, PointNameVm.GameOf(main)); } catch (Exception e) { Core.Diag.Log.Warn("reset checkpoint not made: " + e.Message); }
            // All of them — including the ones already off — need the overload that takes the parked keys too.
            var keys = new System.Collections.Generic.List<string>();
            foreach (var e in P.Edits) keys.Add(e.Key);
            // The parked-inclusive reset runs only when asked for and something is parked;
            // otherwise only the active keys are reset.
            if (resetParked && P.DisabledCount > 0) main.Editor.ResetAllWithParked();
            else main.Editor.ResetKeys(keys, null, null);
            // Both flags are cleared so the next reset starts unconfirmed and without parked
            // edits.
            ConfirmReset = false; ResetParked = false; Reload(); main.HistoryChanged();
        }); } }
        public System.Windows.Input.ICommand ResetAllNoCmd { get { return new Cmd(() => ConfirmReset = false); } }

        // ---- the file itself ----
        public System.Windows.Input.ICommand SaveCopyCmd { get { return new Cmd(() =>
        {
            var d = new Microsoft.Win32.SaveFileDialog { Filter = "Zone Mod Studio (*.zmsproj)|*.zmsproj", FileName = P.ModName + "-copy.zmsproj" };
            if (d.ShowDialog(main.Owner) == true)
            {
                // Writes P.Data directly; the open project's path and name stay the same.
                try { System.IO.File.WriteAllBytes(d.FileName, Core.Text.Json.WriteBytes(P.Data)); main.SetStatus("ui.status.copysaved", d.FileName); }
                catch (Exception ex) { main.ShowError(ex); }
            }
        }); } }
        /// <summary>Jumps to the project folder in Explorer.</summary>
        public System.Windows.Input.ICommand OpenFolderCmd
        {
            get { return new Cmd(() => Native.ShowInExplorer(P.FilePath)); }
        }

        /// <summary>"Done" for a page that is only being looked at.</summary>
        public System.Windows.Input.ICommand CloseCmd { get { return new Cmd(() => main.Dialog = null); } }

        /// <summary>Installing the mod you have open, from either of this page's own buttons.</summary>
        public string InstallLabel { get { return main.InstallLabel; } }
        public System.Windows.Input.ICommand InstallCmd { get { return new Cmd(
            () => { main.Dialog = null; main.InstallCurrent(); }, () => P.Edits.Count > 0 && !P.ReadOnly); } }
        /// <summary>Make the .pak now, without going to Build.</summary>
        public System.Windows.Input.ICommand BuildCmd { get { return new Cmd(
            () => { main.Dialog = null; main.BuildCurrent(); }, () => P.Edits.Count > 0); } }

        public void Relocalize() { Reload(); }

        // ---- "The mod's texts" tab — the copy every in-game list shows under the mod, in both languages ----
        private ModTextVm modText;
        /// <summary>
        /// Entering the tab drops the cached view so it is rebuilt against the current project.
        /// </summary>
        public bool IsModTextTab { get { return tab == "modtext"; } set { SetTab(value, "modtext"); if (value) { modText = null; Raise("ModText"); } } }
        public ModTextVm ModText
        {
            // Built lazily, only while the tab is shown and both the project and the index exist;
            // otherwise null.
            get { if (modText == null && tab == "modtext" && main.S.Project != null && main.S.Index != null) modText = new ModTextVm(main, null); return modText; }
        }
    }
}
