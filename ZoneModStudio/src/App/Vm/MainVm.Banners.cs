using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ZoneModStudio.App.Ui;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Index;

namespace ZoneModStudio.App.Vm {
    // The window state.  It owns the session, the current page and the dialog.  Pages
    // talk to it; they do not talk to each other.
    public sealed partial class MainVm : Bindable {
        public void UpdateBanners() {
            Banners.Clear();
            // Cleared before the check, so no banner from the app is left on the first-run page.
            if (!inApp) return;   // the first run page has its own prompt for the folder
            if (S.InstallOverride != null && !Shown.Public)
                Banners.Add(new BannerVm { Id = "dev", Kind = "info", TextKey = "ui.banner.devtarget",
                    TextArgs = new object[] { S.InstallOverride } });
            if (S.Stale) {
                Banners.Add(new BannerVm {
                    Id = "stale", Kind = "warn", TextKey = "ui.banner.stale", SubKey = "ui.banner.stale.sub",
                    Actions = { new ActionVm("ui.act.reindex", () => StartIndex(S.Game, false),
                        "BannerReindex", "primary") }
                });
            }
            // The change queued behind a running game shows up right away.
            queuedBanner = QueuedBannerKey();
            if (queued != null) {
                // Captured in a local because the text delegate and the cancel action run later,
                // when the queued field may already be cleared or replaced.
                var op = queued;
                var b = new BannerVm {
                    Id = "queued", Kind = queuedBanner != "wait" ? "info" : "warn",
                    TextKey = queuedBanner != "wait" ? "ui.banner.queued.ready" : "ui.banner.queued",
                    TextArgs = new object[] { (Func<string>)delegate { return op.What; } },
                    SubKey = queuedBanner != "wait" ? null :
                        (op.Install ? "ui.banner.queued.sub" : "ui.banner.queued.mods.sub")
                };
                // The show-value action is offered only for "ready-value"; the cancel button below
                // is always there.
                if (queuedBanner == "ready-value")
                    b.Actions.Add(new ActionVm("ui.act.showvalue", () => Editor?.ShowPending(), "QueueShowValue", "primary"));
                b.Actions.Add(new ActionVm("ui.act.cancel", () => CancelQueued("player"), "QueueCancel"));
                Banners.Add(b);
            }
            else if (gameRunning)
                Banners.Add(new BannerVm { Id = "running", Kind = "warn", TextKey = "ui.banner.running" });
            if (S.Project != null && S.Project.ReadOnly)
                Banners.Add(new BannerVm { Id = "readonly", Kind = "bad", TextKey = "ui.banner.readonly" });
            // No check without edits, and a project with no recorded build key never gets this
            // banner.
            if (S.Project != null && S.Index != null && S.Project.Edits.Count > 0) {
                var key = S.Project.Game.Str("buildKey");
                if (key != null && key != S.Index.BuildKey) {
                    int changed = 0, missing = 0;
                    var v = new Core.Patch.GameIndexVanilla(S.Index);
                    foreach (var e in S.Project.Edits) {
                        var r = Core.Edit.Rebase.Check(e, v);
                        if (r.State == "vanilla-changed") changed++;
                        else if (r.State == "missing" || r.State == "moved") missing++;
                    }
                    // All edits replayable: no problem, but say it once — otherwise the
                    // user thinks we are snooping after quietly indexing their game.
                    if (changed == 0 && missing == 0) {
                        // The diff banner says the same thing with numbers: showing its
                        // "all resolved" next to this one was the pair the player saw.
                        if (!otherBuildSeen && (Editor == null || !Editor.HasDiffBanner))
                            Banners.Add(new BannerVm { Id = "otherbuild", Kind = "info", TextKey = "ui.banner.otherbuild.ok",
                                Actions = { new ActionVm("ui.act.ok", () => { otherBuildSeen = true; UpdateBanners(); },
                                    "BannerOtherBuildOk") } });
                    } else {
                        // Any edit whose field is gone makes it "bad"; changed vanilla values
                        // alone only warn.
                        var b = new BannerVm {
                            Id = "otherbuild", Kind = missing > 0 ? "bad" : "warn",
                            TextKey = "ui.banner.otherbuild", SubKey = "ui.banner.otherbuild.sub",
                            SubArgs = new object[] { changed, missing }
                        };
                        // Without what went amiss the banner is an alarm with no way out of actually
                        // knowing: which edits, and why their field is not there, both live on the
                        // project panel.
                        b.Actions.Add(new ActionVm("ui.act.whatwritten", ShowProjectPanel, "BannerWhat"));
                        // Switching off the edits whose field is gone in THIS version is
                        // safe: they change nothing here, their values are kept for another
                        // game, and it is the one way to get the project installable again
                        // without pruning them.  Never automatic.
                        if (missing > 0 && !S.Project.ReadOnly)
                            b.Actions.Add(new ActionVm("off.act.missing", SwitchOffMissing, "BannerOffMissing", "primary", missing));
                        Banners.Add(b);
                    }
                }
            }
            // Pending and stuck recoveries have no OK button; they stay until LastRecover changes
            // elsewhere.
            if (S.LastRecover == "pending" || S.LastRecover == "stuck")
                Banners.Add(new BannerVm { Id = "recover", Kind = "warn",
                    TextKey = S.LastRecover == "pending" ? "ui.banner.recoverpending" : "ui.banner.recoverstuck",
                    Actions = { new ActionVm("ui.act.mymods", GoMods, "BannerRecoverMods") } });
            else if (S.LastRecover != null)
                Banners.Add(new BannerVm { Id = "recover", Kind = "info", TextKey = "ui.banner.recover",
                    TextArgs = new object[] { Loc.Get("ui.recover." + S.LastRecover) },
                    Actions = { new ActionVm("ui.act.ok", () => { S.LastRecover = null; UpdateBanners(); },
                        "BannerRecoverOk") } });
            AddR2Banners();
        }

        public void ShowMessage(MessageVm m) {
            Dialog = m;
        }

        // Switches off the edits whose field is gone in this game version; their values stay
        // in the project.
        public void SwitchOffMissing() {
            // Without a project, an index or an editor nothing is switched and the banners stay as
            // they are.
            if (S.Project == null || S.Index == null || Editor == null) return;
            var v = new Core.Patch.GameIndexVanilla(S.Index);
            var keys = new List<string>();
            foreach (var e in S.Project.Edits) {
                var r = Core.Edit.Rebase.Check(e, v);
                // These two states must stay the same as the count in UpdateBanners, or the number
                // on the banner's switch-off button differs from what gets switched off.
                if (r.State == "missing" || r.State == "moved") keys.Add(e.Key);
            }
            int count = Editor.SwitchKeys(keys, false, "missing", null, true);
            Log.Info("switched off " + count + " change(s) whose field is gone in this game version");
            UpdateBanners();
        }

        // The edits whose field does not exist in the active game version.
        public List<EditEntry> LockedEdits(Project p, GameIndex gi) {
            return Core.Proof.Gates.LockedEdits(p, gi);
        }

        // How to check the mod in the game.
        public void ShowHowToCheck() {
            Log.Info("how to check in game: opened");
            var m = new MessageVm { TitleKey = "gate.how.title", TextKey = "gate.how.text", Kind = "info", Id = "howtocheck",
                Text2Key = "gate.how.text2", Text2Tone = "info" };
            m.Actions.Add(new ActionVm("ui.act.close", () => Dialog = null, "HowClose"));
            m.Actions.Add(new ActionVm("ui.act.mymods", () => { Dialog = null; GoMods(); }, "HowMods", "primary"));
            ShowMessage(m);
        }

        /// <summary>
        /// async void so it can be used as a plain action; an exception from the task is raised on
        /// the WPF dispatcher instead of being returned.
        /// </summary>
        public async void OpenLogCheck(string modName) { await OpenLogCheckAsync(modName); }

        public async Task OpenLogCheckAsync(string modName) {
            Log.Info("log check opened" + (modName != null ? " for " + modName : ""));
            // The continuation resumes on the UI context, and the dialog set then replaces
            // whatever dialog is open at that moment.
            var result = await LogCheckVm.ReadAsync(this);
            Dialog = new LogCheckVm(this, modName, result);
        }

        public void OpenWizard(string modName) {
            // Ignored on the first-run page.
            if (!inApp) return;
            Dialog = null;
            var previous = page as CheckWizardVm;
            if (previous != null) previous.Detach();
            Log.Info("check wizard opened for " + modName);
            Page = new CheckWizardVm(this, modName);
        }

        public ErrorVm ShowError(Exception e, params ActionVm[] extra) {
            var er = ErrorVm.From(e);
            // The caller's actions are added first, so they come before the code-specific ones.
            foreach (var a in extra) er.Actions.Add(a);
            string why = er.Code == "E52" && e is ZoneModStudio.Core.Diag.ZmsException ze
                ? Core.Records.AmmoClash.Why(S.Index, S.Project, ze.Args, Loc.I.Lang) : null;
            if (why != null) er.WhyText = why;
            // The two together are the conflict's way forward: the rival does not open a
            // yes/no of its own, because this pair already says it — the player picks.
            var rival = er.Code == "E52" && e is ZoneModStudio.Core.Diag.ZmsException rz && rz.Args != null
                ? ZoneModStudio.Core.Records.AmmoClash.Find(S.Index, S.Project, rz.Args[0], rz.Args[1]) : null;
            // A read-only project gets no button to open the rival record, only the explanation.
            if (rival != null && S.Project != null && !S.Project.ReadOnly) {
                string cid = rival.Id;
                er.Actions.Add(new ActionVm("err.E52.open", () => { Dialog = null; OpenOwnRecord(cid, 3); }, "ErrOpenAmmo", "primary"));
            }
            if (er.Code == "E01") er.Actions.Add(new ActionVm("ui.act.pickfolder",
                () => { Dialog = null; GoFindGame(inApp); }, "ErrPickFolder"));
            if (er.Code == "E05") er.Actions.Add(new ActionVm("ui.act.reindex",
                () => { Dialog = null; StartIndex(S.Game, false); }, "ErrReindex", "primary"));
            if (er.Code == "E11" && S.InstallRoot != null)
                er.Actions.Add(new ActionVm("ui.act.openmods",
                    () => Native.ShowInExplorer(Core.Safety.GameWriteGate.ModsDir(S.InstallRoot)), "ErrOpenMods"));
            // A missing name: a button to rename it, with a hint line.
            if (er.Code == "E12" && S.Project != null) {
                er.ExtraKey = "ui.err.rename.hint";
                er.Actions.Add(new ActionVm("ui.act.rename", () => { Dialog = null; ShowProjectPanel("about"); }, "ErrRename", "primary"));
            }
            if (er.Code == "E17")
                er.Actions.Add(new ActionVm("ui.act.settings", () => { Dialog = null; GoSettings(); },
                    "ErrSettings", "primary"));
            // The count is taken before Close is added, so Close is the primary button only when
            // the error offers no other way forward.
            er.Actions.Add(new ActionVm("ui.act.close", () => Dialog = null, "ErrClose",
                er.Actions.Count == 0 ? "primary" : "normal"));
            Dialog = er;
            return er;
        }

        public void ShowProjectPanel() { ShowProjectPanel("changes"); }
        public void ShowProjectPanel(string tab) {
            if (S.Project == null) return;
            var panel = new ProjectPanelVm(this);
            panel.SetTab(true, tab);
            Dialog = panel;
        }

        public void StartUnsaved(Project p) { unsavedNew = p; }
        /// <summary>
        /// Becomes false as soon as another project is current, even though unsavedNew is kept
        /// until DropUnsavedNew.
        /// </summary>
        public bool IsUnsavedNew { get { return unsavedNew != null && unsavedNew == S.Project; } }
        public void DropUnsavedNew() {
            // A null path counts as not on disk, so a never-saved project is logged as not saved.
            if (unsavedNew != null && !File.Exists(unsavedNew.FilePath ?? "")) Log.Info(
                "the named mod " + unsavedNew.ModName + " had no change and was not saved");
            unsavedNew = null;
        }
        // One named sentence to the player that the project now has a file.
        public void ProjectSaved() {
            // Only the project started unsaved and still current gets the toast, and the field is
            // cleared first, so a second save says nothing.
            if (unsavedNew == null || unsavedNew != S.Project) return;
            unsavedNew = null;
            S.Remember(S.Project);
            Log.Info("project created: " + S.Project.ModName + " at " + S.Project.FilePath + " (with its first change)");
            Toast("done", "ui.status.projectcreated", new object[] { S.Project.ModName }, null, null, "created");
        }

        // Open the project file the player asked for
        public void OpenProject(string path, bool remember = true) {
            // Loaded first: if loading throws, the current project and the unsaved-new state are
            // left untouched.
            var p = Project.Load(path);
            DropUnsavedNew();
            // Runs while S.Project still holds the old project; the new one is only assigned on
            // the next line.
            LeavingProject(p);
            S.Project = p;
            Log.Info("project opened: " + p.ModName + " with " + p.Edits.Count + " change(s)");
            // Passing remember as false only skips remembering a project that has no file path.
            if (remember || p.FilePath != null) S.Remember(p);   // "open" becomes the project worked on
            ProjectChanged();
            MaybeMagazineNotice();
        }

        // Offers to move weapon changes the game does not read onto their magazine.
        // Each project is asked once.
        public bool MaybeMagazineNotice() {
            var p = S.Project; var gi = S.Index;
            // An open dialog makes this return without marking the project as seen, so the notice
            // is offered again on a later call.
            if (p == null || p.ReadOnly || gi == null || Editor == null || Dialog != null) return false;
            if (Core.Edit.MagazineMove.Seen(S.Settings.Data, p)) return false;
            List<MagazineMoveItem> items;
            try { items = Core.Edit.MagazineMove.Find(p, gi); }
            catch (Exception e) {
                Log.Warn("magazine check of " + p.ModName + " failed: " + e.Message);
                return false;
            }
            if (items.Count == 0) return false;
            var m = new MessageVm {
                TitleKey = "mag.notice.title", TextKey = "mag.notice.text", Kind = "warn", Id = "magnotice",
                TextArgs = new object[] { (Func<string>)(() => ProjectTitle(p)) },
                // The lines follow the player's language while the notice is open.
                ItemsSource = (Func<IEnumerable<string>>)(() => MagazineNoticeLines(gi, items)),
            };
            m.Relocalize();
            // Other weapons that use a magazine the move would change are named, since
            // they change with it.
            var sharedWeapons = new List<ZoneModStudio.Core.Model.Record>();
            // Only movable items count. A weapon is named only if it is outside the item's own
            // group, not hidden, has a display name other than its key, and is not already listed.
            foreach (var x in items) if (x.CanMove)
                foreach (var w in Magazines.WeaponsUsing(gi, x.Magazine, false))
                    if (!x.Weapons.Contains(w) && !w.Hidden && Labels.Display(w) != w.Key && !sharedWeapons.Contains(w))
                        sharedWeapons.Add(w);
            if (sharedWeapons.Count > 0) { m.Text2Key = "mag.notice.shared";
                m.Text2Args = new object[] { (Func<string>)(() => SharedNames(sharedWeapons)) }; m.Text2Tone = "link"; }
            bool anyMove = items.Any(x => x.CanMove);
            // Keep becomes the primary button when nothing can be moved. Both answers mark the
            // project as seen and save settings before the dialog closes.
            m.Actions.Add(new ActionVm("mag.notice.keep", delegate {
                Core.Edit.MagazineMove.MarkSeen(S.Settings.Data, p, "kept"); S.Save();
                Dialog = null; Log.Info("magazine notice for " + p.ModName + ": kept as it is"); }, "MagNoticeKeep", anyMove ? null : "primary"));
            if (anyMove)
                m.Actions.Add(new ActionVm("mag.notice.move", delegate {
                    Core.Edit.MagazineMove.MarkSeen(S.Settings.Data, p, "moved"); S.Save();
                    Dialog = null;
                    Log.Info("magazine notice for " + p.ModName + ": move asked");
                    Editor.MoveToMagazine(items.Select(x => x.Edit).ToList(), "notice"); }, "MagNoticeMove", "primary"));
            Log.Info("magazine notice for " + p.ModName + ": " + items.Count + " weapon change(s) the game does not use (" + string.Join(", ", items.Select(x => x.Edit.Root + "=" + x.Value + " " + x.State).ToArray()) + ")");
            ShowMessage(m);
            return true;
        }

        private static IEnumerable<string> MagazineNoticeLines(GameIndex gi, List<MagazineMoveItem> items) {
            foreach (var x in items) {
                string name = MagazineNoticeName(gi, x);
                // Any other state, or a conflict whose other side or edited magazine is null,
                // falls through to the no-field line.
                if (x.State == "move") yield return Loc.F("mag.notice.item", name, Fmt.Raw(x.Value, "int"), Fmt.Raw(x.MagazineVanilla, "int"));
                else if (x.State == "same") yield return Loc.F("mag.notice.item.same", name, Fmt.Raw(x.Value, "int"));
                else if (x.State == "conflict-shared" && x.Other != null) yield return Loc.F("mag.notice.item.conflict.shared", MagazineNoticeName(gi, x, x.Other), Fmt.Raw(x.Value, "int"), MagazineNoticeName(gi, x.Other, x), Fmt.Raw(x.Other.Value, "int"));
                else if (x.State == "conflict-edited" && x.MagazineEdited != null) yield return Loc.F("mag.notice.item.conflict.edited", name, Fmt.Raw(x.Value, "int"), Fmt.Raw(x.MagazineEdited, "int"));
                else yield return Loc.F("mag.notice.item.nofield", name, Fmt.Raw(x.Value, "int"));
            }
        }
        private static string SharedNames(List<ZoneModStudio.Core.Model.Record> weapons) {
            var names = new List<string>();
            // Duplicates are removed by the quoted display text, so the "more" count is of
            // distinct names. With 9 names, six are listed and "more" gets 3.
            foreach (var w in weapons) { string s = Labels.Quoted(Labels.Display(w)); if (!names.Contains(s)) names.Add(s); }
            return string.Join(", ", names.Take(6).ToArray()) + (names.Count > 6 ? " " + Loc.F("ui.inherit.more", names.Count - 6) : "");
        }
        private static ZoneModStudio.Core.Model.Record NoticeWeapon(MagazineMoveItem x) {
            // The first of the group with a real name: a nameless record first would say
            // "has no name in the active language" on a weapon whose title is in the
            // other language.
            return x.Weapons.FirstOrDefault(w => !w.Hidden && (w.NameUk != null || w.NameEn != null)) ?? x.Weapons.FirstOrDefault();
        }
        // Names only: no cause tags in a notice they are asked about.
        public static string MagazineNoticeName(GameIndex gi, MagazineMoveItem x) {
            var w = NoticeWeapon(x);
            // When the group has no weapon at all, the edit's root stands in for the name.
            return w == null ? x.Edit.Root : Labels.Quoted(Labels.Display(w));
        }
        // Two weapons with the same displayed name get their role added to tell them apart.
        public static string MagazineNoticeName(GameIndex gi, MagazineMoveItem x, MagazineMoveItem against) {
            var w = NoticeWeapon(x); var an = against == null ? null : NoticeWeapon(against);
            string plain = MagazineNoticeName(gi, x);
            // The role is added only when both sides have a weapon, they differ, and their
            // normalized display names match; otherwise the plain name is returned.
            if (gi == null || w == null || an == null || w == an || GameIndex.Normalize(Labels.Display(w)) != GameIndex.Normalize(Labels.Display(an))) return plain;
            // Falls back from the first weapon's same-name ancestor to the other's, then to the
            // weapon itself.
            var ancestor = gi.SameNameAncestor(w, Loc.I.Lang) ?? gi.SameNameAncestor(an, Loc.I.Lang) ?? w;
            return plain + " (" + Labels.Role(gi, w, ancestor) + ")";
        }

        public void RaiseTitle() { Raise("Title"); }

        // The current project changed: the banners, the title and the editor follow.
        public void ProjectChanged() {
            RefreshInstallState();
            Editor?.ProjectChanged();   // the editor follows the project without the user going elsewhere
            ProjectChangedR2();
            RewardsChanged();
            RaiseMany("Title"); RaiseProject();
            // Banners come after the editor has followed the project, because the other-build
            // banner reads Editor.HasDiffBanner and would otherwise see the old state.
            UpdateBanners();
            Cmd.Requery();
        }

        public void NewProject(Action then) { Dialog = new NewProjectVm(this, then); }

        // A wizard cannot offer what it would apply without a project.
        public bool EnsureProject(Action then) {
            // Callers go on only when this returns true; on false the new-project dialog receives
            // then.
            if (S.Project != null) return true;
            NewProject(then); return false;
        }

        // Readable messages for replaying edits against a game of another version.
        public List<string> LocalizedRebaseWarnings() {
            var r = new List<string>();
            if (S.Project == null || S.Index == null) return r;
            var v = new Core.Patch.GameIndexVanilla(S.Index);
            foreach (var e in S.Project.Edits) {
                var res = Core.Edit.Rebase.Check(e, v);
                // Only "vanilla-changed" produces a message here; missing or moved fields do not.
                if (res.State == "vanilla-changed") r.Add(Loc.F("ui.build.vanillachanged", e.Root + " / " + e.PathText, e.Vanilla, res.CurrentVanilla, e.Value));
            }
            // A weapon whose magazine cannot be held where the game reads it is a warning in the result list.
            try {
                // If Find throws, the warnings gathered so far are still returned.
                foreach (var x in Core.Edit.MagazineMove.Find(S.Project, S.Index))
                    r.Add(Loc.F("mag.build.warn", MagazineNoticeName(S.Index, x), Fmt.Raw(x.Value, "int"), Fmt.Raw(x.MagazineEdited ?? x.MagazineVanilla ?? "?", "int")));
            } catch (Exception e) { Log.Warn("magazine check before the build failed: " + e.Message); }
            return r;
        }

        /// <summary>
        /// async void so the build can be started as a plain action.
        /// </summary>
        public async void BuildCurrent() { await BuildCore(true); }
    }
}
