/*
 * Builds the open project into a pak file and installs it into the game's mods folder, and decides
 * whether the Studio window may close. BuildCore applies any typed value, refuses on a stale
 * session or on edits the game gate locks, checks model sharing rights for card builds, then runs
 * the builder on a background thread. InstallCurrentCore calls BuildCore without a card and hands
 * the installer work to RunModOp. RunModOp runs the job off the UI thread, or queues it while the
 * game is running; InstallResume supplies the deferred re-entry. ReadyToClose asks about anything
 * a close would lose, and CloseNow performs the close with closeConfirmed set so that close is let
 * through.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using ZoneModStudio.App.Ui;
using ZoneModStudio.Core.Archive;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Build;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Game;
using ZoneModStudio.Core.Import3d;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Install;
using ZoneModStudio.Core.Proof;
using ZoneModStudio.Core.Records;
using ZoneModStudio.Core.Rights;
using ZoneModStudio.Core.Safety;
using ZoneModStudio.Core.Text;
using ZoneModStudio.Core.World;
using ZoneModStudio.Core.Zen;
using ZoneModStudio.Stats;

namespace ZoneModStudio.App.Vm {
    public sealed partial class MainVm : Bindable {
        /// <summary>
        /// Returns the build result only on success and null on every refusal or failure, after
        /// showing the reason itself, so callers just stop on null. With card true the build is
        /// meant for sharing: it adds the rights check for models and ends with a build card or
        /// toast, while card false, as the install path uses, shows neither.
        /// </summary>
        public async Task<BuildResult> BuildCore(bool card) {
            // A typed but unapplied value is committed first so it is part of the build; when that
            // cannot be done the build does not start.
            if (!CommitPending()) return null;
            if (S.Project == null || S.Index == null) return null;
            // A session marked stale is refused with error E05 before any work.
            if (S.Stale) {
                ShowError(new ZmsException("E05"));
                return null;
            }
            var p = S.Project;
            var gi = S.Index;
            // Any locked edit blocks the whole build, and the dialog names only the gate test of
            // the first locked edit.
            var locked = LockedEdits(p, gi);
            if (locked.Count > 0) {
                var gate = Gates.GateOf(gi, p, locked[0]);
                // When no gate is found for that edit, "?" stands in for the test name in both the
                // log and the message.
                string test = gate?.LockTest ?? "?";
                Log.Info("build blocked: " + locked.Count + " change(s) use what the game does not accept (check " + test +
                    ", game " + gi.ProjectVersion + ")");
                var gt = Gates.Test(test);
                var m = new MessageVm {
                    TitleKey = "gate.blocked.title",
                    TextKey = "gate.blocked.text",
                    TextArgs = new object[] { new Func<string>(() => Fmt.Count(locked.Count)),
                        new Func<string>(() => gt == null ? test : gt.Label(Loc.I.Lang)), gi.ProjectVersion ?? "?" },
                    Kind = "warn", Id = "gateblocked"
                };
                m.Text2Key = "gate.blocked.text2";
                m.Text2Tone = "info";
                // At most eight edits are listed; with 11 locked edits the dialog shows eight
                // lines plus a "more" line carrying 3.
                foreach (var e in locked.Take(8)) {
                    var line = new EditLineVm { E = e, Owner = ProjectPanelVm.NamedOwner(gi, e), Technical = Technical };
                    m.Items.Add(line.Name + " · " + line.FieldLabel +
                        (Technical ? " (" + e.Root + "/" + e.PathText + ")" : ""));
                }
                if (locked.Count > 8) m.Items.Add(Loc.F("ui.inherit.more", locked.Count - 8));
                m.Actions.Add(new ActionVm("ui.act.whatwritten", () => { Dialog = null; ShowProjectPanel(); }, "BlockedWhat"));
                m.Actions.Add(new ActionVm("ui.act.close", () => Dialog = null, "BlockedOk"));
                // Switching the locked edits off is offered only for a writable project with an
                // editor.
                if (!p.ReadOnly && Editor != null) {
                    // The keys are captured now, so the action switches exactly the edits listed
                    // when the dialog opened.
                    var keys = locked.Select(e => e.Key).ToList();
                    m.Actions.Add(new ActionVm("gate.act.offbuild", async () => {
                        Dialog = null;
                        // SwitchKeys returns how many edits it switched; only when at least one
                        // was switched is the build run again with the same card flag. That second
                        // run can block again if other edits are still locked, and its result is
                        // not returned to anyone.
                        if (Editor.SwitchKeys(keys, false, "gate", test, false) > 0) {
                            Log.Info("build: " + keys.Count + " locked change(s) switched off (check " + test +
                                "); building again");
                            await BuildCore(card);
                        }
                    }, "BlockedOffBuild", "primary", locked.Count));
                }
                ShowMessage(m);
                return null;
            }
            // The output folder is resolved on the UI thread before the background job starts.
            string outDir = S.BuildDir(p);
            bool models = ModelBuilds.Needed(p);
            // The rights check runs only for a card build that includes models and needs credits;
            // it runs off the UI thread, and a thrown error clears the busy state and ends the
            // build.
            if (card && models && Credits.Needed(p)) {
                Busy = new BusyVm("rights.checking");
                RightsReport rep;
                try { rep = await Task.Run(() => RightsCheck(p)); }
                catch (Exception ex) { Busy = null; ShowError(ex); return null; }
                Busy = null;
                if (!rep.Ok) {
                    Log.Info("build for Nexus refused: " + rep.Blocks.Count + " model file(s) without permission to share");
                    // A failed report opens the share-block dialog, which is given a way to run
                    // the same check again.
                    Dialog = new ShareBlockVm(this, rep, () => RightsCheck(p), null, null, true);
                    return null;
                }
            }
            // The universe and the snapshot are needed only when the project has its own records;
            // the snapshot is taken before building so codes frozen by the build can be committed
            // against the pre-build state.
            var universe = p.RecordCount > 0 ? OwnOps.Universe(S) : null;
            var beforeBuild = p.RecordCount > 0 ? Snapshot.Of(p) : null;
            Busy = new BusyVm("ui.busy.building");
            // Progress captures the UI thread's synchronization context when it is constructed, so
            // model progress reported by the background build updates the status on the UI thread.
            var modelProgress = new Progress<string>(k =>
                SetStatusQuiet("wmodel.building", Loc.Get(k)));
            var game = S.Game;
            try {
                var res = await Task.Run(() => {
                    try {
                        // World data is ensured before building whenever the project uses any
                        // world kind.
                        if (WorldKinds.Any(p)) WorldData.Ensure(S.Game, gi);
                        if (models) {
                            // Model builds need a known game and fail with E21 without one.
                            if (game == null) throw new ZmsException("E21", "wmodel.needgame") { Args = new[] { "wmodel.needgame" } };
                            // The model environment is disposed once the build returns, and the
                            // credits file is written into the folder that holds the new pak.
                            using (var env = ModelEnv.Open(game, gi)) {
                                // The token can never be cancelled, so a model build always runs
                                // to its end or to an exception.
                                var r = ModBuilder.Build(p, gi, outDir, universe, env, modelProgress, System.Threading.CancellationToken.None);
                                RightsChecks.WriteCredits(p, Path.GetDirectoryName(r.PakPath));
                                return r;
                            }
                        }
                        return ModBuilder.Build(p, gi, outDir, universe);
                    } catch (UnauthorizedAccessException ex) {
                        // A denied write becomes E17 when the roots mode is "user" and E11
                        // otherwise, with the output folder as detail.
                        throw new ZmsException(S.Roots.Mode == "user" ? "E17" : "E11", outDir, ex);
                    }
                });
                Busy = null;
                // After a model build the status set by progress reports is reset to ready, and a
                // card build that needs credits also gets a credits toast.
                if (models) {
                    SetStatusQuiet("ui.status.ready");
                    if (card && Credits.Needed(p))
                        Toast("info", "build.credits", null, null, null, "credits");
                }
                // Froze counts the codes the build fixed; when it is above zero the pre-build
                // snapshot is committed as a "freeze" step, for example with n = 3 for three
                // codes. This needs the snapshot, an editor and a writable project.
                if (res.Froze > 0 && beforeBuild != null && Editor != null && !p.ReadOnly) {
                    var jd = new JObject();
                    jd["n"] = res.Froze;
                    Editor.Commit(beforeBuild, "freeze", jd);
                    Log.Info("own items: " + res.Froze + " code(s) fixed by the first build");
                }
                Log.Info("built " + res.PakPath + " sha256 " + res.PakSha256);
                SetStatus("ui.status.built", Path.GetFileName(res.PakPath));
                if (card) {
                    // The card is shown as a dialog only when it is experimental or carries
                    // warnings; otherwise a toast gives the pak size and an action that opens its
                    // folder.
                    var bc = BuildCardVm.From(this, res, LocalizedRebaseWarnings());
                    if (bc.Experimental || bc.Warnings.Count > 0) Dialog = bc;
                    else {
                        // The path is copied into a local so the folder action keeps it after
                        // LastBuild changes.
                        string pak = res.PakPath;
                        Toast("done", "ui.toast.built", new object[] { Fmt.Bytes(res.PakBytes) },
                            "ui.act.folder", () => Native.ShowInExplorer(pak), "built");
                    }
                }
                // Only a successful build updates LastBuild, marks the mods list dirty and counts
                // the build.
                LastBuild = res;
                Mods?.MarkDirty();
                Stats.CountBuild();
                return res;
            } catch (ZmsException ex) when (ex.Code == "E09") {
                Busy = null;
                Log.Info("build: nothing to build, the mod " + p.ModName + " has no changes");
                Dialog = BuildCardVm.NothingCard(this);
                return null;
            } catch (ZmsException ex) when (ex.Code == "E44") {
                Busy = null;
                Log.Info("build refused: the mod name " + p.ModName + " ends in _ and digits (E44)");
                ShowNameDigits(p, card);
                return null;
            } catch (Exception ex) {
                Busy = null;
                ShowError(ex);
                return null;
            }
        }

        /// <summary>
        /// Fire-and-forget entry for the UI: a direct, non-trial install.
        /// </summary>
        public async void InstallCurrent() { await InstallCurrentCore(false); }

        /// <summary>
        /// A new command is made on every read; it can run only inside the app, when nothing is
        /// busy, no dialog is open, there is something to build and an index is loaded.
        /// </summary>
        public System.Windows.Input.ICommand InstallTrialCmd =>
            new Cmd(InstallTrialCurrent,
                () => inApp && !IsBusy && dialog == null &&
                    HasSomethingToBuild && S.Index != null);

        /// <summary>
        /// Same as a direct install, but the installed mod is flagged as a trial.
        /// </summary>
        public async void InstallTrialCurrent() {
            Log.Info("install on trial asked for " + (S.Project == null ? "-" : S.Project.ModName));
            await InstallCurrentCore(false, true);
        }

        /// <summary>
        /// Keeps callers that know nothing of trials on the non-trial path.
        /// </summary>
        public Task InstallCurrentCore(bool fromQueue) => InstallCurrentCore(fromQueue, false);

        // Build, then install.
        public async Task InstallCurrentCore(bool fromQueue, bool trial) {
            // The typed value is applied first; when it cannot be, nothing is installed.
            if (!CommitPending()) return;
            if (S.Project == null) return;
            // A project without content is never built; only a run that waited in the queue tells
            // the player with a toast that it was dropped.
            if (!S.Project.HasContent) {
                Log.Info("install: the mod " + S.Project.ModName + " has no changes; nothing to install" +
                    (fromQueue ? " (after waiting for the game)" : ""));
                // The title is read now and shown through a function when the toast is formatted.
                if (fromQueue) { string pt = ProjectTitle(S.Project); Toast("caution", "ui.toast.queuedropped.empty", new object[] { new Func<string>(() => Labels.Quoted(pt)) }, null, null, "queue"); }
                RaiseBottom();
                return;
            }
            // While the game runs even the build waits, so the pak made on resume reflects the
            // project as it then stands.
            if (S.Guard.Running().Count > 0) {
                Queue(new QueuedOp { BusyKey = "ui.busy.installing", Title = ProjectTitle(S.Project), Install = true,
                    ProjectId = S.Project.Id, Resume = InstallResume(trial) });
                return;
            }
            // Built without a card; null means BuildCore already reported the refusal or failure.
            var built = await BuildCore(false);
            if (built == null) return;
            // These values are read on the UI thread and captured for the background job and the
            // completion callback.
            string projectId = S.Project.Id;
            string modName = S.Project.ModName;
            string pak = built.PakPath;
            JObject manifest = built.Manifest;
            // Is this the first time this mod is put in the game? A reinstall or
            // an update is normal; a brand-new install is worth saying.
            bool wasInstalled = ProjectInstalled;
            var leftovers = new List<string>();
            string what = ProjectTitle(S.Project);
            // The installer adopts the existing mod only when the project was imported from a
            // source marked sameMod.
            var imported0 = S.Project.Imported == null ? null : S.Project.Imported.Obj("source");
            bool adopt = imported0 != null && imported0.Bool("sameMod", false);
            TextsResult texts = null;
            string guidesError = null;
            var foreignTexts = new List<string>();
            var siblings = new List<string[]>();
            // Other text paks are collected only when the manifest has a texts section.
            bool hasTexts = manifest != null && manifest.Obj("texts") != null;
            // This job runs on a background thread through RunModOp; it writes the captured
            // locals, which the completion callback reads only after the job has finished.
            await RunModOp("ui.busy.installing", ins => {
                if (hasTexts) foreignTexts.AddRange(ins.ForeignTextPaks());
                var st = ins.Install(pak, manifest, adopt);
                // The installer can report a different mod name, and that name is then used for
                // the trial flag, the cleanup and the dialog.
                if (!string.IsNullOrEmpty(st.ModName)) modName = st.ModName;
                texts = ins.LastTexts;
                guidesError = ins.LastGuidesError;
                if (ins.LastPre != null) siblings.AddRange(ins.LastPre.Siblings);
                // The trial flag is stored by the installer and mirrored on the status for the
                // dialog.
                if (trial) { ins.SetTrial(modName, true); st.Trial = true; }
                // Removes older installs of this same project under other names, such as after a
                // rename. Foreign mods, states other than installed, newer and otherbuild, the
                // current name (compared case-insensitively), and names the registry ties to
                // another project are skipped.
                foreach (var old in ins.List()) {
                    if (old.Foreign) continue;
                    if (old.State != "installed" && old.State != "newer" && old.State != "otherbuild") continue;
                    if (string.Equals(old.ModName, modName, StringComparison.OrdinalIgnoreCase)) continue;
                    if (RegistryProject(ins, old.ModName) != projectId) continue;
                    // A failed removal does not fail the install; its pak file is reported as a
                    // leftover instead.
                    try { ins.Remove(old.ModName); }
                    catch (Exception ex) {
                        Log.Warn("old name " + old.ModName + " not removed: " + ex.Message);
                        leftovers.Add(old.PakFile);
                    }
                }
                return st;
            }, st => {
                SetStatus("ui.status.installed", st.PakFile);
                Stats.CountInstall();
                MakeInstallPoint(st);
                var dlg = new InstalledVm(this) {
                    ModTitle = ProjectTitle(S.Project), ModName = modName,
                    Changes = S.Project.Edits.Count, OwnItems = S.Project.RecordCount,
                    Leftovers = leftovers.Count > 0 ? string.Join(", ", leftovers.ToArray()) : null,
                    Queued = fromQueue, Updated = wasInstalled
                };
                dlg.Texts = texts;
                dlg.GuidesError = guidesError;
                dlg.ForeignTexts.AddRange(foreignTexts);
                dlg.Siblings.AddRange(siblings);
                // The dialog is reloaded before the trial state is shown on it.
                dlg.Reload();
                dlg.ShowTrial(st.Trial);
                if (texts != null)
                    Log.Info(texts.Error != null ? "install: own names not updated: " + texts.Error :
                        "install: own names " + (texts.Changed ? "written" : texts.Removed ? "removed" : "unchanged") + " for " + texts.Mods + " mod(s)");
                // A first install and a leftover pak are worth a window; a plain update is a toast.
                if (!wasInstalled || leftovers.Count > 0 || fromQueue || trial || foreignTexts.Count > 0 || siblings.Count > 0 || texts != null && texts.Error != null || guidesError != null)
                    Dialog = dlg;
                else {
                    // Reached only for an update of a mod that was already installed, with none of
                    // the conditions above; a second toast reports written texts when any mod
                    // received them.
                    Toast("done", "ui.toast.updated", new object[] { dlg.ModTitle }, "ui.act.howcheck",
                        () => OpenWizard(modName), "installed");
                    if (texts != null && texts.Mods > 0)
                        Toast("done", "own.texts.done", new object[] { texts.Mods }, null, null, "texts");
                }
            }, InstallResume(trial), what, install: true, fromQueue: fromQueue, projectId: projectId);
        }

        // A history point at the moment the mod is in the game: what was
        // installed and the mod's version.
        // The install itself is done by now, so a failed checkpoint is only logged.
        void MakeInstallPoint(ModStatus st) {
            // A missing editor, history, project or status means no point is made.
            try {
                var h = Editor == null || S.Project == null ? null : Editor.History;
                if (h == null || st == null) return;
                var jd = new JObject();
                jd["pakSha256"] = st.Sha256;
                jd["modVersion"] = S.Project.ModVersion;
                // The protected edits hash is set to the project's current hash just before the
                // point is made.
                h.ProtectEditsHash = S.Project.EditsHash();
                // The point may come back null, and the log then shows "-".
                var hp = h.Make("install", null, jd, PointNameVm.GameOf(this));
                Log.Info("checkpoint at install: " + (hp == null ? "-" : hp.Id));
                HistoryChanged();
            } catch (Exception ex) { Log.Warn("install checkpoint not made: " + ex.Message); }
        }

        /// <summary>
        /// The project id and title are captured when the job is queued; on resume another or no
        /// open project drops the install with a toast and a completed task, and the same project
        /// is built and installed again as a queued run.
        /// </summary>
        Func<Task> InstallResume(bool trial) {
            string pid = S.Project?.Id;
            string title = ProjectTitle(S.Project);
            return () => {
                if (S.Project == null || S.Project.Id != pid) {
                    Log.Info("the waiting install belonged to another mod; skipped");
                    Toast("caution", "ui.toast.queuedropped.othermod", new object[] { new Func<string>(() => Loc.F("ui.queued.what.install", Labels.Quoted(title))) }, null, null, "queue");
                    return Task.FromResult(0);
                }
                return InstallCurrentCore(true, trial);
            };
        }

        /// <summary>
        /// The key joins the project id and its edits hash, so the not-in-game question is asked
        /// once per state of the edits and again after any further change; without a project it is
        /// empty.
        /// </summary>
        string NotInGameKey() => S.Project == null ? "" : S.Project.Id + "|" + S.Project.EditsHash();

        /// <summary>
        /// Returns true to let the window close and false after showing a question dialog.
        /// closeConfirmed is true only while CloseNow runs its close, and that lets it through at
        /// once.
        /// </summary>
        public bool ReadyToClose() {
            Editor?.FlushHistory();
            if (closeConfirmed) {
                Log.Info("Studio closed");
                return true;
            }
            // A pending value that needs no question is applied silently when no dialog is open;
            // only a value still pending afterwards leads to a question.
            if (Editor != null && Editor.HasPendingInput && S.Project != null && !Editor.PendingNeedsQuestion() && dialog == null)
                Editor.CommitPending();
            bool pending = Editor != null && Editor.HasPendingInput;
            var waiting = queued;
            string ask = NotInGameKey();
            // Changes count as not in the game for a writable project with changes that is not
            // installed here or is outdated in the game, unless this exact state was asked about
            // already.
            bool notIn = S.Project != null && !S.Project.ReadOnly && ChangesCount > 0 && (!installedHere || ProjectOutdatedInGame) && !notInGameAsked.Contains(ask);
            if (!pending && waiting == null && !notIn) {
                Log.Info("Studio closed");
                return true;
            }
            string lost = pending ? Editor.PendingDescription() : null;
            // Everything waiting is told at once, so the player knows what a
            // single "close" gives up before it does so.
            string t = ProjectTitle(S.Project);
            // One action gives up everything found at once: the typed value, the queued job and
            // the uninstalled changes.
            Action close = () => {
                if (pending) Log.Info("Studio closed without the typed value: " + lost);
                if (waiting != null) CancelQueued("Studio closed");
                if (notIn) Log.Info("close: closed with changes that are not in the game");
                CloseNow(true);
            };
            MessageVm m;
            // A pending value comes first, with a second line about the queued job or, failing
            // that, about the changes not in the game; then a queued job alone; then uninstalled
            // changes.
            if (pending) {
                string[] shown = Editor.PendingShown();
                Log.Info("close: a typed value is not applied; asking: " + lost);
                m = new MessageVm {
                    TitleKey = "ui.close.unapplied.title", TextKey = "ui.close.unapplied",
                    TextArgs = new object[] { shown[0], shown[1] }, Kind = "warn", Id = "closeunapplied"
                };
                if (waiting != null) {
                    m.Text2Key = "ui.close.also.queued";
                    m.Text2Args = new object[] { new Func<string>(() => waiting.What) };
                    m.Text2Tone = "caution";
                } else if (notIn) {
                    m.Text2Key = "ui.close.also.notingame";
                    m.Text2Args = new object[] { new Func<string>(() => ProjectTitle(S.Project)) };
                    m.Text2Tone = "caution";
                }
                m.Actions.Add(new ActionVm("ui.act.closewithout", close, "CloseConfirm", "danger"));
                // Closes only if applying succeeded, opened no dialog and left no input pending;
                // CloseNow(false) keeps closeConfirmed false, so the other checks here run again
                // during that close.
                m.Actions.Add(new ActionVm("ui.act.apply", () => {
                    Dialog = null;
                    Log.Info("close: the player applies the typed value first");
                    if (CommitPending() && dialog == null && (Editor == null || !Editor.HasPendingInput))
                        CloseNow(false);
                }, "CloseApply"));
                m.Actions.Add(new ActionVm("ui.act.goback", () => Dialog = null, "CloseBack", "primary"));
            } else if (waiting != null) {
                Log.Info("close: an operation waits for the game; asking: " + waiting.Describe());
                m = new MessageVm {
                    TitleKey = "ui.close.queued.title", TextKey = "ui.close.queued",
                    TextArgs = new object[] { new Func<string>(() => waiting.What) }, Kind = "warn", Id = "closequeued"
                };
                m.Actions.Add(new ActionVm("ui.act.closecancel", close, "CloseConfirm", "danger"));
                m.Actions.Add(new ActionVm("ui.act.goback", () => Dialog = null, "CloseBack", "primary"));
            } else {
                // The key is recorded before the dialog shows, so a second close attempt with the
                // same edits goes through without this question.
                notInGameAsked.Add(ask);
                Log.Info("close: the mod " + S.Project.ModName + " has changes that are not in the game; asking");
                m = new MessageVm {
                    TitleKey = "ui.close.notingame.title", TextKey = "ui.close.notingame.text", TextArgs = new object[] { t },
                    Kind = "warn", Id = "closenotingame"
                };
                m.Actions.Add(new ActionVm("ui.act.goback", () => Dialog = null, "CloseBack"));
                m.Actions.Add(new ActionVm("ui.act.closeanyway", close, "CloseAnyway"));
                // The install button reads as an update when the game holds an older build of the
                // mod.
                m.Actions.Add(new ActionVm(ProjectOutdatedInGame ? "ui.act.updateingame" : "ui.act.installnow",
                    () => { Dialog = null; InstallCurrent(); }, "CloseInstall", "primary"));
            }
            Dialog = m;
            return false;
        }

        /// <summary>
        /// The close is posted to the dispatcher so it runs after the current handler;
        /// closeConfirmed is set just for the close call and reset in finally, so a cancelled close
        /// leaves it false. Without a current application nothing is closed.
        /// </summary>
        public void CloseNow(bool confirmed) {
            Editor?.FlushHistory();
            Dialog = null;
            // Without a CloseWindow callback the owner window is closed.
            var close = CloseWindow ?? (() => Owner?.Close());
            System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(() => {
                closeConfirmed = confirmed;
                try { close(); }
                finally { closeConfirmed = false; }
            }));
        }

        // Leaving the Studio for another window applies a typed value.
        // During a dialog or a busy job nothing happens.
        public void WindowDeactivated() {
            if (!inApp || Editor == null || dialog != null || IsBusy) return;
            Editor.ApplyOnLeave();
        }

        // Back in the Studio: return to a typed value that is still pending.
        public void WindowActivated() {
            if (!inApp || Editor == null || dialog != null || IsBusy) return;
            Editor.ReturnToPending();
        }

        /// <summary>
        /// Tries the title in the current language, then "en" when the language is "uk" and "uk"
        /// otherwise, then the mod name. With language "de" and only an English title, both "de"
        /// and "uk" are empty, so the mod name is returned.
        /// </summary>
        public static string ProjectTitle(Project p) {
            if (p == null) return "";
            var t = p.Data.Obj("title");
            string s = t == null ? null : t.Str(Loc.I.Lang);
            if (string.IsNullOrEmpty(s) && t != null) s = t.Str(Loc.I.Lang == "uk" ? "en" : "uk");
            return string.IsNullOrEmpty(s) ? p.ModName : s;
        }

        // The project id the registry holds for a mod name installed in this
        // mods folder.
        static string RegistryProject(Installer ins, string modName) {
            // Every game entry in the registry is searched, and the first entry whose name and
            // mods folder match gives the project id; null when none matches.
            var games = ins.LoadRegistry().Obj("games");
            if (games == null) return null;
            foreach (var sha in games.Keys) {
                var game = games.Obj(sha);
                var reg = game.Arr("mods");
                if (reg == null) continue;
                foreach (JObject rm in reg) {
                    if (!string.Equals(rm.Str("modName"), modName, StringComparison.OrdinalIgnoreCase)) continue;
                    // The entry's own folder, else its game's, must be this mods folder.
                    string dir = rm.Str("modsDir") ?? game.Str("modsDir") ?? "";
                    // Both folders are compared as full paths, ignoring case.
                    if (!string.Equals(PathRules.Full(dir), PathRules.Full(ins.ModsDir),
                        StringComparison.OrdinalIgnoreCase)) continue;
                    return rm.Str("projectId");
                }
            }
            return null;
        }
        /// <summary>
        /// Runs an installer job off the UI thread with a new installer, or queues it while the
        /// game runs. Success clears a pending or stuck recovery banner, refreshes the mods and
        /// install state, then calls done; any failure refreshes the same views, shows the error
        /// and calls failed, never done.
        /// </summary>
        public async Task RunModOp(string busyKey, Func<Installer, ModStatus> op, Action<ModStatus> done,
            Func<Task> resume = null, string title = null, bool install = false, bool fromQueue = false,
            string projectId = null, Action failed = null, string modName = null) {
            // Without a resume, the queued run calls this method again as a queued run with the
            // same job and callbacks.
            Func<Task> again = resume ?? (() => RunModOp(busyKey, op, done, null, title, install, true, projectId, failed, modName));
            if (S.Guard.Running().Count > 0) {
                Queue(new QueuedOp { BusyKey = busyKey, Title = title, Install = install, ProjectId = projectId,
                    Resume = again, ModName = modName });
                return;
            }
            Log.Info("mod operation " + busyKey + " " + title + " starts; the game is not running" +
                (fromQueue ? " (it waited for the game to close)" : ""));
            Busy = new BusyVm(busyKey);
            try {
                var st = await Task.Run(() => op(S.MakeInstaller()));
                Busy = null;
                if (S.LastRecover == "pending" || S.LastRecover == "stuck") {
                    S.LastRecover = null; recoverPending = false; UpdateBanners();
                }
                Mods?.Refresh();
                RefreshInstallState();
                done?.Invoke(st);
                // A job that waited in the queue flashes the window when it completes.
                if (fromQueue) Flash();
            } catch (ZmsException ex) when (ex.Code == "E10") {
                // The game started between the check and the job: the job waits again.
                Busy = null;
                // A game running again puts the job back in the queue with the same resume.
                if (S.Guard.Running().Count > 0) {
                    Queue(new QueuedOp { BusyKey = busyKey, Title = title, Install = install, ProjectId = projectId,
                        Resume = again, ModName = modName });
                    return;
                }
                // The game is closed, yet a file is still in use: another program
                // holds it (an antivirus scan, an editor). Queueing it would only
                // retry it at the next close of a game that is not being played.
                Log.Info("mod operation " + busyKey + " " + title + " failed: the game is not running, but a file is in use by another program: " + ex.Detail);
                Mods?.Refresh();
                RefreshInstallState();
                // The error is shown as E25 with the original detail and exception attached.
                ShowError(new ZmsException("E25", ex.Detail, ex));
                failed?.Invoke();
            } catch (Exception ex) {
                Busy = null;
                Log.Info("mod operation " + busyKey + " failed: " + ex.Message);
                Mods?.Refresh();
                RefreshInstallState();
                ShowError(ex);
                failed?.Invoke();
            }
        }

        // Why a model cannot be given to this record, or null when it can.
        public string ModelRefusal(OwnRecord w) {
            // Checks run in order and the first failure gives its key; a read-only project returns
            // "wmodel.needproject" even when the record is not a weapon.
            if (S.Index == null || S.Game == null || string.IsNullOrEmpty(S.Game.ExeSha256)) return "wmodel.nogame";
            if (SchemaSet.ForExe(S.Game.ExeSha256) == null) return "wmodel.exe.unknown";
            if (S.Project == null || S.Project.ProjectDir == null || S.Project.ReadOnly) return "wmodel.needproject";
            if (w == null || !WeaponSpec.IsWeapon(w)) return "wmodel.refuse.donor";
            // A donor from the dlc1 layer needs that layer in the index.
            if (w.DonorLayer == "dlc1" && !S.Index.Layers().Contains("dlc1")) return "own.needs.dlc1";
            return null;
        }

        /// <summary>
        /// A refusal is shown as a caution toast with the refusal key as its text, and no sheet
        /// opens.
        /// </summary>
        public void OpenModel(OwnRecord w, OwnSheetVm back, JObject pending) {
            string refusal = ModelRefusal(w);
            if (refusal != null) {
                Log.Info("own model refused for " + (w == null ? "-" : w.Sid) + ": " + refusal);
                Toast("caution", refusal, null, null, null, "model");
                return;
            }
            Dialog = new ModelSheetVm(this, w, back, pending);
        }

        public void OpenModelFor(string recordId) {
            var raw = S.Project == null ? null : S.Project.FindRecord(recordId);
            if (raw == null) return;
            // The editor's pending value must be committed before the sheet opens.
            if (Editor != null && !Editor.CommitPending()) return;
            // Serializing and parsing the stored record gives the sheet a separate JObject, so
            // changes to it do not alter the stored record directly.
            OpenModel(new OwnRecord((JObject)Json.Parse(Json.Compact(raw))), null, null);
        }

        /// <summary>
        /// Does nothing for a missing record, editor or model or a read-only project; otherwise the
        /// drop becomes one undoable "removeasset" step.
        /// </summary>
        public void DropModel(string recordId) {
            var p = S.Project;
            var raw = p == null ? null : p.FindRecord(recordId);
            if (raw == null || Editor == null || p.ReadOnly) return;
            var w = new OwnRecord((JObject)Json.Parse(Json.Compact(raw)));
            if (w.ModelAssetId == null) return;
            var before = Snapshot.Of(p);
            ModelDraft.Drop(w);
            // The changed copy replaces the stored record before pruning, so pruning runs on the
            // project as it now stands.
            p.UpsertRecord(w.Raw);
            ModelDraft.Prune(p);
            var jd = new JObject();
            jd["name"] = w.Display(Loc.I.Lang);
            Editor.Commit(before, "removeasset", jd);
            // The editor is captured so the undo action uses the one that committed the step.
            var ed = Editor;
            Toast("done", "wmodel.dropped", null, "ui.act.undo", () => ed.Undo(), "model");
            ProjectChanged();
        }
    }
}
