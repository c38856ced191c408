/*
 * Connects the shared state in S to the rights check, the model rebuild prompt after a game
 * update, the sheets that share the single Dialog slot, the cached provenance sources and the
 * bisect search. The sheet openers return early when no index is loaded, when the project is
 * read-only, or when the editor cannot commit its pending input. Slow reads of the installer
 * registry, recent projects, mod folders and game logs run inside Task.Run, and their results are
 * then stored in view-model fields after the await. The bisect search keeps its state in Bisect,
 * bisectHash and bisectProject. BisectConfigure and BisectFinish change the project through
 * Editor.Commit with a snapshot taken before the change, and BisectProjectChanged reloads the
 * search or marks it dirty when the project or its hash changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using System.Threading.Tasks;
using ZoneModStudio.App.Ui;
using ZoneModStudio.Core.Archive;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Import3d;
using ZoneModStudio.Core.Check;
using ZoneModStudio.Core.Game;
using ZoneModStudio.Core.Install;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Safety;
using ZoneModStudio.Core.Text;
using ZoneModStudio.Core.Rights;
using ZoneModStudio.Core.Records;
using ZoneModStudio.Core.Assets;
using ZoneModStudio.Core.Zen;
using ZoneModStudio.Core.Present;

namespace ZoneModStudio.App.Vm
{
    // Glue between the shell, the screens and the sheets: owns the navigation, the two child
    // view-models, the one dialog slot, the status line and the bisect state machine.
    public sealed partial class MainVm : Bindable
    {
        /// <summary>
        /// Prefers a likeness index opened from the installed game, which needs a game, an index
        /// and a schema for the exe hash. A null from GameLikeness.Open is returned as is. Only a
        /// ZmsException, or one of the three conditions failing, leads to the index saved under the
        /// data root.
        /// </summary>
        public GameLikeness RightsIndex()
        {
            GameLikeness g;
            try
            {
                if (S.Game != null && S.Index != null && SchemaSet.ForExe(S.Game.ExeSha256) != null)
                    using (var env = ModelEnv.Open(S.Game, S.Index, null))
                    {
                        // The model environment is disposed when this return leaves the using
                        // block.
                        g = GameLikeness.Open(S.Roots.DataRoot, env.GameRoot, env.ExeSha256,
                            env.Decoders, env.Schema, CancellationToken.None);
                        Log.Info("received models are compared with " + (g != null ? g.Describe() : "no game index"));
                        return g;
                    }
            }
            catch (ZmsException ex) { Log.Info("rights index from the game not made: " + ex.Code); }
            g = GameLikeness.FromSaved(S.Roots.DataRoot);
            Log.Info("received models are compared without the game: "
                + (g != null ? g.Describe() : "no saved game index"));
            return g;
        }

        public RightsReport RightsCheck(Project p)
        {
            // Without a known game the check gets a null environment and can only use what is
            // saved under the data root. Exceptions other than those handled inside RightsChecks
            // reach the caller.
            if (S.Game == null || S.Index == null || SchemaSet.ForExe(S.Game.ExeSha256) == null)
            {
                Log.Info("rights check without a known game: only a saved game index can be used");
                return RightsChecks.Full(p, S.Index, null, S.Roots.DataRoot, CancellationToken.None);
            }
            using (var env = ModelEnv.Open(S.Game, S.Index, null))
                return RightsChecks.Full(p, S.Index, env, S.Roots.DataRoot, CancellationToken.None);
        }

        // Installed mods with own models are checked against the templates of the current game;
        // those that need a rebuild are offered in one prompt. Asked once per run.
        public void CheckModelRebuild() { CheckModelRebuild(false); }

        // force asks again even when the prompt was already shown in this run.
        public async void CheckModelRebuild(bool force)
        {
            // rebuildAsked is set before the first await, so a second call during the scan returns
            // at once. It is reset only when the prompt has to wait for a busy sheet slot.
            if ((rebuildAsked && !force) || S.InstallRoot == null) return;
            rebuildAsked = true;
            List<RebuildRowVm> rows; string stampSha;
            try
            {
                // The whole scan runs on a worker thread and yields the rows plus the exe hash of
                // the install root.
                var res = await Task.Run(() =>
                {
                    var ins = S.MakeInstaller();
                    List<string> need;
                    // With a known schema, NeedRebuild compares each mod against the hash of its
                    // current template package. Otherwise the overload without templates is used.
                    if (S.Game != null && SchemaSet.ForExe(S.Game.ExeSha256) != null)
                        using (var loc = TemplateLocator.Open(S.Game, null))
                            need = ins.NeedRebuild(pkg => loc.Get(pkg).Sha256);
                    else
                        need = ins.NeedRebuild();
                    var list = new List<RebuildRowVm>();
                    // The stamp stays null when nothing needs a rebuild, and the caller returns at
                    // the row count check before reading it.
                    if (need.Count == 0) return Tuple.Create(list, (string)null);
                    var reg = ins.GameRegistry();
                    foreach (var n in need)
                    {
                        JObject m = null;
                        // A missing "mods" array counts as empty. If several entries carry the
                        // same modName, the last one wins.
                        foreach (var e in reg.Arr("mods") ?? new List<object>())
                            if (e is JObject je && je.Str("modName") == n) m = je;
                        string pid = m == null ? null : m.Str("projectId");
                        string path = null;
                        // Without a registry entry the title falls back to the bare mod name, and
                        // pid stays null.
                        string title = m == null ? n : ModelDoctor.Shown(m);
                        // Every recent project is loaded and matched by project id. Files that
                        // fail with a ZmsException or an IOException are skipped, and the last
                        // match sets both the path and the title.
                        foreach (var f in S.RecentProjects())
                        {
                            try
                            {
                                var proj = Project.Load(f);
                                if (proj.Id == pid) { path = f; title = ProjectTitle(proj); }
                            }
                            catch (Exception ex) when (ex is ZmsException || ex is IOException) { }
                        }
                        // names lists the display names of own records that carry a model asset.
                        // If the load fails, names stays null and the row text quotes the title
                        // instead.
                        string names = null;
                        if (path != null) try
                        {
                            var proj = Project.Load(path);
                            names = string.Join(", ", proj.Records.Select(r => new OwnRecord(r))
                                .Where(r => r.ModelAssetId != null)
                                .Select(r => Quotes.Inner(r.Display(Loc.I.Lang), Loc.I.Lang)).ToArray());
                        }
                        catch (Exception ex) when (ex is ZmsException || ex is IOException) { }
                        list.Add(new RebuildRowVm { ModName = n, ProjectPath = path,
                            Text = Loc.F("asset.rebuild.item", string.IsNullOrEmpty(names) ? Quotes.Inner(title, Loc.I.Lang) : names, title) });
                    }
                    return Tuple.Create(list, Installer.GameExeSha256(S.InstallRoot));
                });
                rows = res.Item1; stampSha = res.Item2;
            }
            catch (Exception ex) { Log.Warn("rebuild check not done: " + ex.Message); return; }
            if (rows.Count == 0) return;
            Log.Info("the game changed: " + rows.Count
                + " mod(s) with own models need a rebuild: "
                + string.Join(", ", rows.Select(r => r.ModName).ToArray()));
            // The rows are dropped here rather than kept. Resetting rebuildAsked lets the next
            // call scan again and show the prompt once the slot is free.
            if (Dialog != null) { Log.Info("rebuild prompt waits: a sheet is open"); rebuildAsked = false; return; }
            // exeUnknown is set when no schema matches the exe hash stamped after the scan.
            bool exeUnknown = SchemaSet.ForExe(stampSha) == null;
            Dialog = new RebuildPromptVm(this, rows, exeUnknown);
        }

        /// <summary>
        /// Rows run one after another, because each may switch S.Project before InstallCurrentCore
        /// builds it. A row with no existing project file only gets a caution toast. The first
        /// exception shows an error and stops the remaining rows, and then no done toast appears
        /// even for rows that finished.
        /// </summary>
        public async Task RebuildModels(List<RebuildRowVm> rows)
        {
            var done = new List<string>();
            foreach (var r in rows)
            {
                if (r.ProjectPath == null || !File.Exists(r.ProjectPath))
                { Toast("caution", "asset.rebuild.noproject", null, null, null, "rebuild"); continue; }
                try
                {
                    if (S.Project == null || !string.Equals(S.Project.FilePath, r.ProjectPath, StringComparison.OrdinalIgnoreCase))
                        OpenProject(r.ProjectPath, false);
                    Log.Info("rebuild after the game update: " + r.ModName);
                    await InstallCurrentCore(false);
                    done.Add(ProjectTitle(S.Project));
                }
                catch (Exception e) { ShowError(e); return; }
            }
            if (done.Count > 0) Toast("done", "asset.rebuild.done", new object[] { string.Join(", ", done.ToArray()) }, null, null, "rebuild");
        }

        // the other answer: remove the mods from the game, so it falls back to its own models.
        public async Task MoveModelsAside(List<string> names)
        {
            // Removals are awaited one by one through RunModOp. The done toast and Mods.MarkDirty
            // follow after the last one.
            foreach (var name in names)
                await RunModOp("ui.busy.installing", ins => ins.Remove(name), st =>
                {
                    Log.Info("moved out of the game after the update: " + name);
                });
            Toast("done", "asset.aside.done", null, null, null, "rebuild"); Mods?.MarkDirty();
        }

        // own records are edited in a sheet; stash records in another. One sheet at a time.
        public void OpenOwn(Record donor) { OpenOwn(donor, null); }
        public void OpenOwn(Record donor, string filter)
        {
            // Nothing opens without an index or on a read-only project. If CommitPending returns
            // false, the pending editor input stays in place and no sheet appears.
            if (S.Index == null || (S.Project != null && S.Project.ReadOnly)) return;
            if (Editor != null && !Editor.CommitPending()) return;
            Dialog = new OwnSheetVm(this, donor, filter);
        }

        // Refuse a step on an own record written by a newer build: saving this build's shape
        // would write the record back without what the newer build put there.
        public void OpenOwnRecord(string id, int step)
        {
            // raw is null when there is no project or the id is not found, and then nothing opens.
            var raw = S.Project == null ? null : S.Project.FindRecord(id);
            if (raw == null || S.Index == null) return;
            if (Project.IsNewerRecord(raw))
            { Toast("caution", "own.newer", null, null, null, "own"); return; }
            Dialog = new OwnSheetVm(this, new OwnRecord(raw), step);
        }

        // the mod name breaks the name rule: offer a free name, rename, save and build again.
        public void ShowNameDigits(Project p, bool card)
        {
            string suggested = GameWriteGate.SuggestNewModName(p.ModName);
            string free = suggested;
            // Candidates are tried in order: the suggested name, then the same name with 2, 3 and
            // so on appended. Example: if "Mod" is taken and "Mod2" is free, "Mod2" is offered.
            // The loop stops at i = 1000 and keeps the last candidate it tried.
            for (int i = 2; S.NameTaken(free, p.FilePath) && i < 1000; i++) free = suggested + i.ToString(System.Globalization.CultureInfo.InvariantCulture);
            var msg = new MessageVm
            {
                TitleKey = "err.E44.title", TextKey = "name.digits.to",
                TextArgs = new object[] { p.ModName, free }, Kind = "warn", Id = "namedigits",
            };
            msg.Actions.Add(new ActionVm("ui.act.cancel", () => Dialog = null, "NameDigitsNo"));
            // The sheet closes first. The rename is saved and remembered before the build starts.
            // If anything fails, the error is shown and no build runs.
            msg.Actions.Add(new ActionVm("name.rename.short", async () =>
            {
                Dialog = null;
                string old = p.ModName;
                try { p.ModName = free; p.Save(); S.Remember(p); ProjectChanged(); SetStatus("ui.status.renamed", old, free); Log.Info("mod renamed for the name rule: " + old + " → " + free); }
                catch (Exception ex) { ShowError(ex); return; }
                await BuildCore(card);
            }, "NameDigitsRename", "primary"));
            ShowMessage(msg);
        }

        public void OpenStash(string id) { OpenStash(id, null, 0); }

        public void OpenStash(string id, string prefillRecord, int prefillCount)
        {
            if (S.Index == null || (S.Project != null && S.Project.ReadOnly)) return;
            if (Editor != null && !Editor.CommitPending()) return;
            // With a null id or no project, the stash sheet gets a null record together with the
            // prefill values.
            var raw = id == null || S.Project == null ? null : S.Project.FindRecord(id);
            Dialog = new StashSheetVm(this, raw, prefillRecord, prefillCount);
        }

        public void OpenWhere(Record item)
        {
            if (S.Index == null || item == null || (S.Project != null && S.Project.ReadOnly)) return;
            if (Editor != null && !Editor.CommitPending()) return;
            Dialog = new WhereSheetVm(this, item);
        }

        // One sheet with every copy of the field and its origin. Not opened while another
        // sheet is open.
        public void OpenProvenance(FieldRowVm row)
        {
            if (row == null || S.Index == null || Dialog != null) return;
            Log.Info("provenance opened: " + row.F.Record.Ref + "/" + row.F.PathText);
            Dialog = new ProvenanceVm(this, row);
        }

        /// <summary>
        /// Clearing the cache makes the next ProvSourcesAsync call rebuild everything, whatever the
        /// signature says.
        /// </summary>
        public void ForgetProvSources() { provSources = null; }

        /// <summary>
        /// Keys compare without case. The current project's title is written last, so it overrides
        /// a Mods entry with the same mod name.
        /// </summary>
        Dictionary<string, string> ModTitles()
        {
            var titles = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (Mods != null)
                foreach (var o in Mods.Ours)
                    if (o.Name != null && !string.IsNullOrEmpty(o.TitleText)) titles[o.Name] = o.TitleText;
            if (S.Project != null && S.Project.ModName != null) titles[S.Project.ModName] = ProjectTitle(S.Project);
            return titles;
        }

        // The mod folders and the registry are read once and cached while both stay unchanged.
        // Studio only reads the folder.
        public async Task<ProvenanceSources> ProvSourcesAsync()
        {
            string root = S.InstallRoot;
            string modsDir = root == null ? null : GameWriteGate.ModsDir(root);
            string logDir = S.GameLogDir;
            var titles = ModTitles();
            Installer ins = null;
            // The installer is only made for a root that passes FolderCheck. When making it fails,
            // ins stays null, so both the registry and its time are missing.
            try { ins = root != null && GameLocator.FolderCheck(root) != null ? S.MakeInstaller() : null; }
            catch (Exception ex) { Log.Warn("provenance: registry not read: " + ex.Message); }
            var have = provSources;
            if (have != null)
            {
                // The cached set is reused while the mods folder signature and the registry write
                // time both match.
                string sig = await Task.Run(() => ProvenanceSources.SignatureOf(modsDir, RegistryTime(ins)));
                if (sig == have.Signature)
                {
                    // Titles, the game report and the session start are refreshed on every hit,
                    // because the signature covers only the mods folder and the registry time.
                    have.Titles.Clear();
                    foreach (var t in titles) have.Titles[t.Key] = t.Value;
                    have.Report = await Task.Run(() => ReadReport(logDir));
                    have.LatestSessionStartUtc = await Task.Run(() => SessionStart(logDir));
                    return have;
                }
            }
            var built = await Task.Run(() =>
            {
                JObject registry = null;
                // A registry that cannot be read becomes null, and the sources are built without
                // it.
                try { registry = ins == null ? null : ins.GameRegistry(); }
                catch (Exception ex) { Log.Warn("provenance: registry not read: " + ex.Message); }
                var sw = Stopwatch.StartNew();
                var s = ProvenanceSources.Build(modsDir, registry, ReadReport(logDir), SessionStart(logDir),
                    () => new DecoderSet(), RegistryTime(ins));
                Log.Info("provenance sources: " + s.Foreign.Count + " other mod(s), " + s.IoStoreOnly.Count
                    + " .utoc-only, read in " + sw.ElapsedMilliseconds + " ms (Studio only reads them)");
                return s;
            });
            // Titles are copied into the new set after the build, and the set then replaces the
            // cache.
            foreach (var t in titles) built.Titles[t.Key] = t.Value;
            provSources = built;
            return built;
        }

        /// <summary>
        /// Returns the UTC write time of the registry file. It is null when there is no installer,
        /// no file, or any exception.
        /// </summary>
        static DateTime? RegistryTime(Installer ins)
        {
            try
            {
                string file = ins == null ? null : ins.RegistryFile;
                return file != null && File.Exists(file) ? File.GetLastWriteTimeUtc(file) : (DateTime?)null;
            }
            catch (Exception) { return null; }
        }

        static GameConflictReport ReadReport(string logDir)
        {
            // Returns null when there is no log dir or the read fails, and the failure is logged
            // as a warning.
            try { return logDir == null ? null : GameConflicts.Read(logDir); }
            catch (Exception ex) { Log.Warn("provenance: game report not read: " + ex.Message); return null; }
        }

        static DateTime? SessionStart(string logDir)
        {
            // Returns null without a log dir or on any failure, without logging.
            try { return logDir == null ? null : GameLog.LatestStartUtc(logDir); }
            catch (Exception) { return null; }
        }

        // from the provenance window: go to the screen of that mod and mark the row. The
        // row is retried over a short wait while the mod list is loading.
        public void RevealInMods(string id, string name)
        {
            // The mods screen is shown first so the row can be revealed there. The special id also
            // opens the group of other mods.
            GoMods();
            if (id == "OthersExpander" && Mods != null) Mods.OthersOpen = true;
            RevealLater(id, name, 0);
        }

        void RevealLater(string id, string name, int tries)
        {
            // The check runs on the UI dispatcher at Background priority. While the list is
            // loading it retries every 100 ms, up to 40 retries (about four seconds), and then
            // invokes Reveal whether the list has loaded or not.
            System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
            {
                // The delay continuation re-enters RevealLater, which posts to the dispatcher
                // again, so Mods is always read on the UI thread.
                if (Mods != null && Mods.Loading && tries < 40) { Task.Delay(100).ContinueWith(_ => RevealLater(id, name, tries + 1)); return; }
                Reveal?.Invoke(id, name);
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        // ---- bisect state machine ---------------------------------------------------------

        string BisectFile => S.Project == null || S.Project.FilePath == null ? null
            : ZoneModStudio.Core.Edit.Bisect.FileFor(S.Project.FilePath);

        /// <summary>
        /// The given project is opened only when it differs from the current one, comparing paths
        /// without case. Any failure shows an error and no bisect sheet opens.
        /// </summary>
        public void StartBisect(string projectPath)
        {
            try
            {
                if (projectPath != null && (S.Project == null
                    || !string.Equals(S.Project.FilePath, projectPath, StringComparison.OrdinalIgnoreCase)))
                    Editor.OpenProjectFile(projectPath);
                GoEditor();
                Dialog = new BisectVm(this);
            }
            catch (Exception e) { ShowError(e); }
        }

        /// <summary>
        /// Opens the sheet on whatever Bisect state is loaded now, with no checks.
        /// </summary>
        public void ResumeBisect() { Dialog = new BisectVm(this); }

        public string BisectName(string key)
        {
            // Example: record "Rifle" with field "Damage" gives "Rifle · Damage". Without a field,
            // only the record label remains.
            string rec, field; BisectNameParts(key, out rec, out field);
            return rec + (field != null ? " · " + field : "");
        }

        // record and field apart: the key is unreadable as text (hash, path with slashes)
        public void BisectNameParts(string key, out string record, out string field)
        {
            // Active edits are searched first, then switched-off ones by key. If neither has the
            // key, the key itself stands as the record and the field is null.
            var e = S.Project == null ? null
                : S.Project.FindEdit(key) ?? S.Project.Disabled.FirstOrDefault(x => x.Key == key);
            if (e == null) { record = key; field = null; return; }
            var rec = S.Index == null ? null : S.Index.Get(e.Layer, e.Group, e.Root);
            string fieldId = Owners.FieldOf(e);
            var owner = rec == null || fieldId == null ? null : Owners.Of(S.Index, rec, Loc.I.Lang, fieldId);
            // The owning record's label is preferred, then the edited record's label, and the raw
            // root last.
            record = owner != null ? Labels.Display(owner) : rec != null ? Labels.Display(rec) : e.Root;
            field = EditNames.FieldLabel(fieldId ?? e.Raw.Str("fieldId"), e.Path);
        }

        public void BisectSave()
        {
            string fp = BisectFile;
            if (Bisect == null || fp == null) return;
            // A failed write is only logged, so the search goes on from memory.
            try { ZoneModStudio.Core.Edit.Bisect.Save(Bisect, fp); }
            catch (Exception e) { Log.Warn("bisect.json not saved: " + e.Message); }
        }

        public async Task BisectConfigure(BisectVm vm)
        {
            if (Bisect == null || S.Project == null || Editor == null) return;
            // The snapshot taken before Configure lets the editor history record the switch-off as
            // one commit, with the round and the count stored.
            var before = Snapshot.Of(S.Project);
            int off = ZoneModStudio.Core.Edit.Bisect.Configure(S.Project, Bisect);
            Editor.Commit(before, "bisect", new JObject { ["round"] = Bisect.Round, ["n"] = off });
            // These are the baselines that BisectProjectChanged compares against. Storing them
            // right after the commit means the bisect's own change matches the stored hash and the
            // stored project id.
            bisectHash = Snapshot.Of(S.Project).Hash;
            bisectProject = S.Project.Id;
            BisectSave();
            HistoryChanged(); ProjectChanged();
            Log.Info("bisect round " + Bisect.Round + " (" + Bisect.Phase + "): "
                + Bisect.OffKeys().Count + " change(s) switched off");
            // In round 0 the mod is removed and the round counts from the removal. Every later
            // round installs the project with the current set of changes switched off.
            if (Bisect.Phase == "round0")
            {
                string name = S.Project.ModName;
                var mod = InstalledMods.Mod(this, name);
                // Nothing installed (removed, or this Studio never installed it): the round
                // counts from now.
                if (mod == null || mod.Str("state") != "installed")
                    BisectRemovedUtc = DateTime.UtcNow;
                else
                    await RunModOp("ui.busy.removing", ins => ins.Remove(name), st =>
                    {
                        // The round start is taken in RunModOp's callback, after the removal, not
                        // before it.
                        BisectRemovedUtc = DateTime.UtcNow;
                        SetStatus("ui.status.removed", name);
                    }, null, ProjectTitle(S.Project), false, false, null, null, null);
            }
            else
            {
                BisectRemovedUtc = null;
                await InstallCurrentCore(false);
            }
            // The old log read is cleared, so the sheet needs a fresh BisectRefreshLog for this
            // round.
            BisectLog = null;
            // The sheet comes back if another one took the slot meanwhile.
            if (!(Dialog is BisectVm)) Dialog = vm;
            vm.RaiseAll(); UpdateBanners();
        }

        public void BisectRefreshLog()
        {
            try { BisectLog = InstalledMods.ReadLog(this); }
            catch (Exception e) { Log.Warn("bisect log: " + e.Message); }
        }

        public void BisectFinish(bool keepOff)
        {
            if (Bisect == null || S.Project == null || Editor == null) return;
            var b = Bisect;
            // Culprits are used only when keepOff is set and the list is not empty. Otherwise the
            // project simply goes back to how it was.
            var culprits = keepOff ? ZoneModStudio.Core.Edit.Bisect.CulpritKeys(b) : null;
            if (culprits != null && culprits.Count == 0) culprits = null;
            // Back to the project the search began on: the checkpoint, or else every change
            // switched back on.
            var history = Editor.History;
            bool restored = false;
            // Restoring the checkpoint swaps S.Project for the history's project. If there is no
            // checkpoint, or the restore fails, Unconfigure switches every bisect change back on
            // in its own commit.
            if (b.CheckpointId != null && history != null)
                try { restored = history.Restore(b.CheckpointId) != null; if (restored) S.Project = history.P; }
                catch (Exception e) { Log.Warn("bisect restore: " + e.Message); }
            if (!restored)
            {
                var before = Snapshot.Of(S.Project);
                int n = ZoneModStudio.Core.Edit.Bisect.Unconfigure(S.Project, b);
                Editor.Commit(before, "bisect", new JObject { ["round"] = b.Round, ["n"] = n });
            }
            var replaced = new List<EditEntry>();
            int offCount = 0;
            if (culprits != null)
            {
                var before = Snapshot.Of(S.Project);
                // The culprits are switched off in a separate commit, with a note dated in local
                // time as dd.MM.yyyy. Other switched-off variants that this displaces are
                // collected in replaced.
                offCount = Switches.Off(S.Project, culprits, "user", Loc.F("bisect.offnote", DateTime.Now.ToString("dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture)), replaced);
                Editor.Commit(before, "off", new JObject { ["n"] = offCount });
            }
            Log.Info("bisect finished: " + b.Phase
                + (culprits != null ? ", the culprit stays off (" + culprits.Count + " change(s))" : ", everything as before")
                + (b.Dirty ? ", the mod was edited during the search" : ""));
            // The saved search is deleted and all bisect state is cleared before the change
            // notifications run.
            ZoneModStudio.Core.Edit.Bisect.Delete(BisectFile);
            Bisect = null; BisectRemovedUtc = null; bisectHash = null;
            Dialog = null;
            HistoryChanged(); ProjectChanged();
            if (replaced.Count > 0)
            {
                // Example: with five replaced variants, the toast names the first three and adds
                // the "more" text with 2.
                var names = replaced.Take(3).Select(e => Editor.VariantName(e)).ToList();
                string what = string.Join(", ", names.ToArray()) + (replaced.Count > 3 ? " " + Loc.F("ui.inherit.more", replaced.Count - 3) : "");
                Log.Info("bisect: switching the culprit off replaced " + replaced.Count + " other switched-off variant(s)");
                // Undo rolls the off set and the other variants' states back together.
                Toast("caution", "off.toast.replaced", new object[] { offCount, what }, "ui.act.undo", Editor.Undo, "bisect");
            }
            else Toast("done", culprits != null ? "bisect.toast.kept" : "bisect.toast.restored",
                null, "ui.act.install", InstallCurrent, "bisect");
        }

        // A project change loads its running search from bisect.json; an edit made during the
        // search is marked and saved.
        void BisectProjectChanged()
        {
            // Without a project the search is dropped. bisectHash is left as it is, because Bisect
            // is null and the dirty check needs a search.
            if (S.Project == null) { Bisect = null; bisectProject = null; return; }
            if (bisectProject != S.Project.Id)
            {
                // A different project starts clean. Only an unfinished search saved for this
                // project id is taken, with the current hash as its baseline. Because of the
                // return below, the first call after a switch never marks the search dirty.
                bisectProject = S.Project.Id; Bisect = null; bisectHash = null;
                try
                {
                    var loaded = ZoneModStudio.Core.Edit.Bisect.Load(BisectFile);
                    if (loaded != null && loaded.ProjectId == S.Project.Id && !loaded.Finished)
                    { Bisect = loaded; bisectHash = Snapshot.Of(S.Project).Hash; }
                }
                catch (Exception e) { Log.Warn("bisect.json not read: " + e.Message); }
                return;
            }
            // Any hash that differs from the baseline marks the search dirty once and saves it.
            // The baseline is not moved, and later edits change nothing further.
            if (Bisect != null && !Bisect.Finished && bisectHash != null
                && Snapshot.Of(S.Project).Hash != bisectHash && !Bisect.Dirty)
            { Bisect.Dirty = true; BisectSave(); Log.Info("bisect: the mod was edited during the search"); }
        }
    }
}
