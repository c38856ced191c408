/*
 * builds the mods page from what the installer reports for the current game folder. refresh reads
 * the mod list, conflicts, registry and pending journal on a worker thread. it then splits the
 * statuses into rows for our mods, matched to a registry entry and a recent project, and one row
 * per foreign file name. each of our rows gets buttons chosen by its state, plus check and patch
 * lines read from caches that are kept only for one refresh. the buttons run installer operations
 * through op and the main view model, some with an undo toast; discard and purge ask first and
 * then refresh again. relocalize re-renders the text from what is already loaded, without reading
 * the game folder.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Input;
using ZoneModStudio.App.Ui;
using ZoneModStudio.Core;
using ZoneModStudio.Core.Check;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Install;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Game;
using ZoneModStudio.Core.Present;
using ZoneModStudio.Core.Safety;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.App.Vm
{
    /// <summary>mods page: what is installed in the game, and everything that goes with it. one list, not two tabs.</summary>
    public sealed class ModsVm : Bindable, IRelocalize
    {
        /// <summary>
        /// the owner: session, dialogs, status line and navigation all go through it.
        /// </summary>
        readonly MainVm main;
        /// <summary>
        /// read directly by NoOurs and the command predicates; written only through Loading so
        /// bindings hear about it.
        /// </summary>
        bool loading;
        public readonly ObservableCollection<ModRowVm> Ours = new ObservableCollection<ModRowVm>();
        /// <summary>
        /// foreign files, one row per file name without extension.
        /// </summary>
        public readonly ObservableCollection<OtherRowVm> Others = new ObservableCollection<OtherRowVm>();
        /// <summary>
        /// conflict lines already in words, rebuilt by FillConflicts from rawConflicts.
        /// </summary>
        public readonly ObservableCollection<string> Conflicts = new ObservableCollection<string>();
        public ModsVm(MainVm m) { main = m; }

        /// <summary>
        /// the same collections again as properties, because bindings read properties, not fields.
        /// </summary>
        public ObservableCollection<ModRowVm> OurList => Ours;
        public ObservableCollection<OtherRowVm> OtherList => Others;
        public ObservableCollection<string> ConflictList => Conflicts;
        /// <summary>
        /// empty when no install root is set, so OpenModsCmd's Directory.Exists check is false.
        /// </summary>
        public string ModsDir => main.S.InstallRoot == null ? "" : GameWriteGate.ModsDir(main.S.InstallRoot);

        public string ModsDirShown => Shown.Text(ModsDir);
        /// <summary>
        /// the dev banner shows only when an install override is set and Shown.Public is false.
        /// </summary>
        public bool IsDevTarget => main.S.InstallOverride != null && !Shown.Public;
        public string DevText => Loc.F("ui.banner.devtarget", main.S.InstallOverride ?? "");
        public bool Loading { get => loading; set => Set(ref loading, value); }

        public bool HasOurs => Ours.Count > 0;
        /// <summary>
        /// the "no mods" state waits until loading is over and stays hidden while the no-game
        /// problem is showing.
        /// </summary>
        public bool NoOurs => !loading && Ours.Count == 0 && problemKey == null;
        /// <summary>
        /// true for a folder note alone too, because folder conflicts go to folderNote and never
        /// into Conflicts.
        /// </summary>
        public bool HasConflicts => Conflicts.Count > 0 || folderNote != null;
        public string OthersHeader => Loc.F("mods.others", Others.Count);
        bool othersOpen;
        public bool OthersOpen { get => othersOpen; set => Set(ref othersOpen, value); }

        /// <summary>
        /// the journal of an operation that did not finish, as read by the last Refresh; null when
        /// there is none.
        /// </summary>
        JObject pending;
        /// <summary>
        /// a journal without modName shows "?", and one without op reads as install, so the key
        /// becomes ui.mods.op.install.
        /// </summary>
        public string PendingText => pending == null ? null
            : Loc.F("ui.mods.pending", pending.Str("modName") ?? "?", Loc.Get("ui.mods.op." + (pending.Str("op") ?? "install")), Fmt.LocalTime(pending.Str("startedUtc")));
        public bool HasPending => pending != null;

        /// <summary>
        /// each read makes a new Cmd; the enabled state is read again on Cmd.Requery at the end of
        /// Refresh.
        /// </summary>
        public ICommand DiscardPendingCmd => new Cmd(() =>
        {
            var box = new MessageVm { TitleKey = "ui.mods.discard.title", TextKey = "ui.mods.discard.text", Kind = "warn", Id = "discard" };
            box.Actions.Add(new ActionVm("ui.act.cancel", () => main.Dialog = null, "DiscardCancel"));
            box.Actions.Add(new ActionVm("ui.act.discard", async () =>
            {
                main.Dialog = null;
                try
                {
                    // LastRecover is cleared and the banners updated only when the discard
                    // succeeded; Refresh runs either way so the page follows the journal on disk.
                    await Task.Run(() => main.S.MakeInstaller().DiscardJournal());
                    main.S.LastRecover = null;
                    main.UpdateBanners();
                }
                catch (Exception e) { main.ShowError(e); }
                Refresh();
            }, "DiscardYes", "danger"));
            main.ShowMessage(box);
        }, () => pending != null && !loading);

        /// <summary>
        /// kept as a key plus args rather than text, so Problem comes out in the current language
        /// after a relocalize.
        /// </summary>
        string problemKey;
        object[] problemArgs;
        public string Problem => problemKey == null ? null : (problemArgs == null ? Loc.Get(problemKey) : Loc.F(problemKey, problemArgs));
        public bool HasProblem => problemKey != null;

        public string BackupsText => Loc.F("ui.mods.backups", Path.Combine(main.S.Roots.DataRoot, "backups"), main.S.BackupsKeep);

        public string GameState => main.GameStateText;
        public bool GameRunning => main.GameRunning;

        public ICommand RefreshCmd => new Cmd(Refresh, () => !loading);
        public ICommand ToEditorCmd => new Cmd(() => main.GoEditor());
        public ICommand OpenModsCmd => new Cmd(() => Native.ShowInExplorer(ModsDir), () => Directory.Exists(ModsDir));
        public ICommand OpenBackupsCmd => new Cmd(() => Native.ShowInExplorer(Path.Combine(main.S.Roots.DataRoot, "backups")));
        public void MarkDirty() { }

        /// <summary>
        /// async void, guarded by loading: a second call while one is running just returns. the
        /// cached checks and patch log are dropped so this table reads them fresh.
        /// </summary>
        public async void Refresh()
        {
            if (loading) return;
            Loading = true;
            checks = null;
            patchView = null;
            problemKey = null; problemArgs = null;
            string root = main.S.InstallRoot;
            // no root, or a folder that FolderCheck rejects: show the problem, empty all three
            // lists and stop.
            if (root == null || GameLocator.FolderCheck(root) == null)
            {
                problemKey = "ui.mods.nogame"; problemArgs = new object[] { root ?? "" };
                Ours.Clear(); Others.Clear(); Conflicts.Clear();
                Loading = false; RaiseAll(); return;
            }

            List<ModStatus> sts = null;
            JObject reg = null;
            string modsDir = GameWriteGate.ModsDir(root);
            try
            {
                var ins = main.S.MakeInstaller();
                // the four installer reads share one worker hop; the array order must match the
                // casts below, which pick the values back out by index.
                var data = await Task.Run(() =>
                {
                    var a = ins.List();
                    var b = ins.Conflicts();
                    return new object[] { a, b, ins.LoadRegistry(), ins.PendingJournal() };
                });
                // rawConflicts is kept so Relocalize can rebuild the lines without asking the
                // installer again.
                sts = (List<ModStatus>)data[0]; rawConflicts = (List<Conflict>)data[1]; reg = (JObject)data[2]; pending = (JObject)data[3];
            }
            catch (Exception e) { Loading = false; main.ShowError(e); RaiseAll(); return; }

            // the registry entry for this game is found by its mods folder, not by name.
            JObject game = FindGame(reg, modsDir);
            Ours.Clear(); Others.Clear();
            // files of one foreign mod share a row: a.pak and a.sig become one row "a" with both
            // extensions and their bytes added together.
            var others = new Dictionary<string, OtherRowVm>(StringComparer.OrdinalIgnoreCase);
            foreach (var st in sts)
            {
                if (st.Foreign)
                {
                    string full = Path.Combine(modsDir, st.PakFile);
                    string key = Path.GetFileNameWithoutExtension(st.PakFile);
                    OtherRowVm row;
                    if (!others.TryGetValue(key, out row))
                    {
                        row = new OtherRowVm { Name = key, Path = full };
                        string p = full;
                        // p pins the first file seen; if the .pak of the group comes later, the
                        // lines below replace this command.
                        row.ShowCmd = new Cmd(() => Native.ShowInExplorer(p));
                        others[key] = row; Others.Add(row);
                    }
                    row.Exts.Add(Path.GetExtension(st.PakFile));
                    row.Bytes += st.Bytes;
                    // When ends up as the newest write time in the group; a file that can't be
                    // read is skipped.
                    try { var t = File.GetLastWriteTime(full); if (t > row.When) row.When = t; } catch (Exception) { }
                    // only the .pak decides note, path and the open command; other files add just
                    // extension and size.
                    if (st.PakFile.EndsWith(".pak", StringComparison.OrdinalIgnoreCase))
                    {
                        row.NoteRaw = st.Note;
                        row.LooksLikeStudio = st.LooksLikeStudio;
                        row.Path = full;
                        row.ShowCmd = new Cmd(() => Native.ShowInExplorer(full));
                        row.OpenCmd = new Cmd(() => main.OpenModFile(full), () => main.S.Index != null);
                    }
                    continue;
                }
                // gm may be null for a mod the registry doesn't know; its install time and build
                // path then stay null.
                var gm = FindMod(game, st.ModName);
                var row2 = new ModRowVm
                {
                    St = st,
                    InstalledUtc = gm == null ? null : gm.Str("installedUtc"),
                    BuildPath = gm == null ? null : gm.Str("buildPath"),
                    Technical = main.Technical,
                };
                row2.SeenInGame = main.SeenAfter(MainVm.ParseUtc(row2.InstalledUtc));
                // rollback is offered only for a backup made by an update whose file still exists.
                if (gm != null && gm.Arr("backups") != null)
                    foreach (JObject b in gm.Arr("backups"))
                        if (b.Str("reason") == "update" && File.Exists(b.Str("path") ?? "")) row2.CanRollback = true;

                string projectId = gm == null ? null : gm.Str("projectId");
                // the first recent project with the registry's projectId wins. the open project is
                // used as it is in memory instead of loading its file again, and projects that
                // fail to load are skipped.
                foreach (string recent in main.S.RecentProjects())
                {
                    try
                    {
                        Project p = main.S.Project != null && string.Equals(main.S.Project.FilePath, recent, StringComparison.OrdinalIgnoreCase)
                            ? main.S.Project : Project.Load(recent);
                        if (p.Id != projectId) continue;
                        row2.ProjectPath = recent;
                        // unapplied means installed, with edits, and an edits hash different from
                        // the one recorded at install.
                        row2.Unapplied = st.State == "installed" && p.Edits.Count > 0
                            && (gm.Str("editsHash") != p.EditsHash());
                        row2.Title = MainVm.ProjectTitle(p);
                        row2.Proj = p;
                        row2.Summary = SummaryOf(p);
                        // the same lines the editor shows, read the same way - "not enough history" talks about your saved games, so it must be here too
                        foreach (CheckLineVm ln in CheckLines.For(p)) row2.Checks.Add(ln);
                        break;
                    }
                    catch (Exception) { }
                }
                // actions come after the project match, since they depend on Unapplied and
                // ProjectPath.
                AddActions(row2);
                CheckStatus(row2, gm);
                PatchStatus(row2);
                Ours.Add(row2);
            }

            FillConflicts();
            Loading = false;
            RaiseAll();
            // the can-execute of every command is read again now that loading is false and pending
            // is known.
            Cmd.Requery();
        }

        /// <summary>what the mod changes, in words - which ingredients, which of your saved games start differently after installing.</summary>
        string SummaryOf(Project p)
        {
            var idx = main.S.Index;
            if (idx == null || p.Edits.Count == 0) return null;
            var parts = new List<string>();
            var seen = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            foreach (EditEntry e in p.Edits)
            {
                Record owner = ProjectPanelVm.OwnerOf(idx, e);
                string ing = owner == null ? e.Root : Labels.Display(owner);
                FieldDef fd = CheckLines.FieldOf(e);
                // the field's label in the current language, lowercased; without a definition the
                // raw path text is used.
                string fld = fd == null ? e.PathText : fd.Label(Loc.I.Lang).ToLower(Loc.Culture);
                List<string> list;
                // parts keeps ingredients in the order first seen; seen holds the fields for each.
                if (!seen.TryGetValue(ing, out list)) { list = new List<string>(); seen[ing] = list; parts.Add(ing); }
                if (!list.Contains(fld)) list.Add(fld);
            }
            var lines = new List<string>();
            for (int i = 0; i < parts.Count && i < 3; i++) lines.Add(parts[i] + " — " + string.Join(", ", seen[parts[i]].ToArray()));
            string s = Fmt.Changes(p.Edits.Count) + ": " + string.Join("; ", lines.ToArray());
            if (parts.Count > 3) s += "; " + Loc.F("ui.inherit.more", parts.Count - 3);
            return s;
        }

        /// <summary>
        /// null when the registry or its "games" object is missing; paths are compared in full
        /// form, ignoring case.
        /// </summary>
        static JObject FindGame(JObject reg, string modsDir)
        {
            JObject games = reg == null ? null : reg.Obj("games");
            if (games == null) return null;
            foreach (string g in games.Keys)
            {
                JObject gm = games.Obj(g);
                if (gm != null && string.Equals(PathRules.Full(gm.Str("modsDir") ?? ""), PathRules.Full(modsDir), OP))
                    return gm;
            }
            return null;
        }
        /// <summary>
        /// the first mod entry whose name matches, ignoring case; null when there is no game entry
        /// or no "mods" list.
        /// </summary>
        static JObject FindMod(JObject game, string name)
        {
            if (game == null || game.Arr("mods") == null) return null;
            foreach (JObject m in game.Arr("mods"))
                if (string.Equals(m.Str("modName"), name, OI)) return m;
            return null;
        }
        const StringComparison OP = StringComparison.OrdinalIgnoreCase, OI = StringComparison.OrdinalIgnoreCase;

        /// <summary>
        /// the buttons depend on St.State; shown is the label used in busy and status messages.
        /// </summary>
        void AddActions(ModRowVm row)
        {
            string name = row.St.ModName; string state = row.St.State; string shown = row.TitleText;
            // a build path whose file is gone counts as no build, so update, reinstall and repair
            // are not offered.
            string build = row.BuildPath != null && File.Exists(row.BuildPath) ? row.BuildPath : null;
            if (row.Unapplied && row.ProjectPath != null)
            {
                string pp = row.ProjectPath;
                // opens the project only if it is not already the one in the editor, then installs
                // the editor's current project.
                row.Actions.Add(new ActionVm("ui.act.update", () =>
                {
                    if (main.S.Project == null || !string.Equals(main.S.Project.FilePath, pp, StringComparison.OrdinalIgnoreCase))
                        main.Editor.OpenProjectFile(pp);
                    main.GoEditor();
                    main.InstallCurrent();
                }, "ModApply:" + name, "primary"));
            }
            if (state == "newer" || state == "missing" || state == "otherbuild")
            {
                if (build != null)
                    row.Actions.Add(new ActionVm(state == "missing" ? "ui.act.reinstall" : "ui.act.update", () =>
                        InstallBuild(build, false, shown), "ModUpdate:" + name, "primary"));
            }
            if (state == "changed" && build != null && row.St.State != "binned")
                row.Actions.Add(new ActionVm("ui.act.repair", () => InstallBuild(build, true, shown), "ModRepair:" + name, "primary"));
            if (state == "installed" || state == "newer" || state == "otherbuild")
                row.Actions.Add(new ActionVm("ui.act.remove", () => Op("ui.busy.removing", i => i.Remove(name), "ui.status.removed", name, shown,
                    () => Op("ui.busy.restoring", i2 => i2.RestoreFromBin(name), "ui.status.restored", name, shown)), "ModRemove:" + name));
            if (row.CanRollback)
                if (state == "installed" || state == "newer" || state == "otherbuild")
                    row.Actions.Add(new ActionVm("ui.act.rollback", () => Op("ui.busy.rollback", i => i.Rollback(name), "ui.status.rolledback", name, shown), "ModRollback:" + name));
            if (state == "binned")
            {
                row.Actions.Add(new ActionVm("ui.act.restore", () => Op("ui.busy.restoring", i => i.RestoreFromBin(name), "ui.status.restored", name, shown,
                    () => Op("ui.busy.removing", i2 => i2.Remove(name), "ui.status.removed", name, shown)), "ModRestore:" + name, "primary"));
                // purge never runs straight from the row; ConfirmPurge asks first.
                row.Actions.Add(new ActionVm("ui.act.purge", () => ConfirmPurge(name), "ModPurge:" + name, "danger"));
            }
            if (state == "installed" || state == "newer" || state == "otherbuild")
            {
                row.Actions.Add(new ActionVm("mods.act.check", () => main.OpenWizard(name), "ModCheck:" + name));
                // the same wizard as the menu entry, for a button on the row itself.
                row.StartCheckCmd = new Cmd(() => main.OpenWizard(name));
            }
            row.Actions.Add(new ActionVm("mods.act.log", () => main.OpenLogCheck(name), "ModLog:" + name));
            // the same view the editor shows - this mod and which size it ended up
            row.Actions.Add(new ActionVm("plog.menu", () => main.Dialog = new PatchLogVm(main, name), "ModPatchLog:" + name));
            // find it: when the game logs an error, turn mods off and on until the break is yours - the editor that made the mod runs it.
            if (row.ProjectPath != null)
                if (state == "installed" || state == "newer" || state == "otherbuild")
                {
                    string bp = row.ProjectPath;
                    row.Actions.Add(new ActionVm("bisect.menu", () => main.StartBisect(bp), "ModBisect:" + name));
                }
            if (row.ProjectPath != null)
            {
                string p = row.ProjectPath;
                row.Actions.Add(new ActionVm("ui.act.openproject", () => { main.Editor.OpenProjectFile(p); main.GoEditor(); }, "ModProject:" + name));
            }
            if (state == "changed")
            {
                string f = Path.Combine(ModsDir, row.St.PakFile);
                row.Actions.Add(new ActionVm("ui.act.showfile", () => Native.ShowInExplorer(f), "ModShow:" + name));
            }
        }

        /// <summary>cheap - reads the log the game wrote, not the files. filled once per table (the wizard has its own copy).</summary>
        PatchLogView patchView;
        /// <summary>
        /// only installed rows get a line. the log is read once per refresh and shared by the rows,
        /// and proofs are matched by mod name ignoring case. no proofs, or only ones without data,
        /// leave the row without a line.
        /// </summary>
        void PatchStatus(ModRowVm row)
        {
            try
            {
                if (row.St.State != "installed") return;
                if (patchView == null) patchView = PatchLogView.Read(main);
                var mine = patchView.Proofs.FindAll(x => string.Equals(x.Mod.ModName, row.Name, StringComparison.OrdinalIgnoreCase));
                if (mine.Count == 0 || mine.TrueForAll(x => x.Status == StatusKind.NoData)) return;
                // done counts the replaced proofs and all receives the total.
                int done = PatchLog.Replaced(mine, out int all);
                string when = patchView.SessionUtc == null ? "?" : Fmt.Time(patchView.SessionUtc.Value.ToLocalTime());
                row.PatchLine = Loc.F("plog.mods.line", done, all, when);
                // any "no" wins; otherwise all replaced is yes, some is partial, none is no data:
                // 3 of 4 gives Part.
                row.PatchKind = mine.Exists(x => x.Status == StatusKind.No) ? StatusKind.No
                    : done == all ? StatusKind.Yes : done > 0 ? StatusKind.Part : StatusKind.NoData;
            }
            catch (Exception e) { Diag.Log.Warn("patch status: " + e.Message); }
        }

        /// <summary>the answers recorded for the mod's build, once the check is complete.</summary>
        ChecksStore checks;
        /// <summary>
        /// read once per refresh. the key is the registry's projectId, falling back to the row
        /// name.
        /// </summary>
        void CheckStatus(ModRowVm row, JObject gm)
        {
            try
            {
                if (checks == null) checks = ChecksStore.Load(main.S.Roots.DataRoot);
                string key = gm == null ? row.Name : (gm.Str("projectId") ?? row.Name);
                JObject m = checks.Mod(key);
                // only what was recorded for THIS exact build - another build has a different set of lines
                if (m == null || m.Str("doneUtc") == null || m.Str("pakSha256") != row.St.Sha256) return;
                // any non-null answer counts as answered, but only yes and no reach the totals:
                // yes, yes, no and one other answer give 2 of 3 and a caution tone.
                int yes = 0, no = 0, answered = 0;
                foreach (object r in m.Arr("rows") ?? new List<object>())
                {
                    string a = ((JObject)r).Str("answer");
                    if (a == null) continue;
                    answered++;
                    if (a == "yes") yes++;
                    if (a == "no") no++;
                }
                string date = Fmt.LocalTime(m.Str("doneUtc"));
                // answers with neither a yes nor a no get the "none" wording; the date shown is
                // the first five characters of the local time text.
                row.CheckedLine = answered > 0 && yes + no == 0
                    ? Loc.F("mods.checked.none", date.Length >= 5 ? date.Substring(0, 5) : date)
                    : Loc.F("mods.checked", date.Length >= 5 ? date.Substring(0, 5) : date, yes, yes + no);
                row.CheckedTone = no > 0 ? "caution" : "good";
            }
            catch (Exception e) { Diag.Log.Warn("check status: " + e.Message); }
        }

        void InstallBuild(string pak, bool force, string shown)
        {
            // the build next to the pak is THIS build's - read its manifest if it goes together with the pak, or the journal passes (correctly) as a hand-made file.
            string man = Session.ManifestNextTo(pak);
            JObject mf = null;
            if (man != null)
                try
                {
                    var m = Json.ReadFile(man);
                    if (m.Obj("pak") != null && m.Obj("pak").Str("file") == Path.GetFileName(pak)) mf = m;
                }
                catch (Exception) { }

            // force comes from the caller: false for update and reinstall, true for repair.
            Op("ui.busy.installing", i => i.Install(pak, mf, false, force), "ui.status.installed", Path.GetFileName(pak), shown);
        }

        async void Op(string busy, Func<Installer, ModStatus> op, string doneKey, string arg, string shown, Action undo = null)
        {
            // on success the status line is set and, when undo is given, a toast offers it; shown
            // falls back to arg.
            await main.RunModOp(busy, op, st =>
            {
                main.SetStatus(doneKey, arg);
                if (undo != null) main.Toast("done", doneKey, new object[] { arg }, "ui.act.undo", undo, "status");
            }, shown: shown ?? arg);
        }

        /// <summary>a save landed - which mod deserves the mark may have changed without files moving.</summary>
        public void RaiseRows()
        {
            foreach (ModRowVm r in Ours)
            {
                r.SeenInGame = main.SeenAfter(MainVm.ParseUtc(r.InstalledUtc));
                r.RaiseAll();
            }
        }

        void ConfirmPurge(string name)
        {
            // the dialog names the file as the mod name plus "_P.pak".
            var box = new MessageVm { TitleKey = "ui.purge.title", TextKey = "ui.purge.text", TextArgs = new object[] { name + "_P.pak" }, Kind = "warn", Id = "purge" };
            box.Actions.Add(new ActionVm("ui.act.cancel", () => main.Dialog = null, "PurgeCancel"));
            box.Actions.Add(new ActionVm("ui.act.purgeyes", async () =>
            {
                main.Dialog = null;
                // the busy overlay covers the delete and is cleared even when it fails; the page
                // is refreshed after.
                main.Busy = new BusyVm("ui.busy.removing");
                try { await Task.Run(new Action(() => main.S.MakeInstaller().DeletePermanently(name))); main.SetStatus("ui.status.purged", name); }
                catch (Exception e) { main.ShowError(e); }
                main.Busy = null;
                Refresh();
            }, "PurgeYes", "danger"));
            main.ShowMessage(box);
        }

        public void Relocalize()
        {
            // text is rebuilt from the projects kept on the rows, so nothing is read from disk.
            RaiseAll();
            foreach (ModRowVm m in Ours)
            {
                if (m.Proj != null)
                {
                    m.Title = MainVm.ProjectTitle(m.Proj);
                    m.Summary = SummaryOf(m.Proj);
                    m.Checks.Clear();
                    foreach (CheckLineVm ln in CheckLines.For(m.Proj)) m.Checks.Add(ln);
                }
                m.RaiseAll();
                // each action is raised too, so its label is read again in the new language.
                foreach (ActionVm a in m.Actions) a.RaiseAll();
            }
            foreach (OtherRowVm o in Others) o.RaiseAll();
            FillConflicts();
        }

        List<Conflict> rawConflicts = new List<Conflict>();
        void FillConflicts()
        {
            Conflicts.Clear();
            var folders = new List<string>();
            foreach (Conflict c in rawConflicts)
            {
                // a fixed content-path prefix is stripped, for display only.
                string where = (c.Where ?? "").Replace("Stalker2/Content/GameLite/", "");
                // foreign folder conflicts become one note counting the distinct other mods, not
                // one line each.
                if (c.Foreign && c.Kind == "folder") { if (!folders.Contains(c.ModB)) folders.Add(c.ModB); continue; }
                // unreadable foreign files are listed with the full Where, not the shortened one.
                if (c.Foreign && c.Kind == "unread") { Conflicts.Add(Loc.F("ui.mods.conflict.unread", c.ModB, c.Where)); continue; }
                // a foreign record conflict names the other mod and ours; a conflict between two
                // of ours also shows both values.
                if (c.Foreign)
                    Conflicts.Add(Loc.F("ui.mods.conflict.record", c.ModB, where, c.ModA) + " " + Loc.Get("conflict.order") + ".");
                else
                    Conflicts.Add(Loc.F("ui.mods.conflict", where, c.ModA, c.ValueA, c.ModB, c.ValueB) + "; " + Loc.Get("conflict.order"));
            }
            folderNote = folders.Count > 0 ? Loc.F("ui.mods.conflict.folders", folders.Count) : null;
            // these are computed properties, so clearing and filling Conflicts does not notify
            // them by itself.
            RaiseMany("FolderNote", "HasFolderNote", "HasConflicts", "HasFieldConflicts");
        }

        string folderNote;
        public string FolderNote => folderNote;
        public bool HasFolderNote => folderNote != null;
        /// <summary>
        /// field conflicts are the lines alone; HasConflicts also counts the folder note.
        /// </summary>
        public bool HasFieldConflicts => Conflicts.Count > 0;
    }
}
