using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Microsoft.Win32;
using ZoneModStudio.App.Ui;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Rights;
using ZoneModStudio.Core.Share;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.App.Vm
{
    /// <summary>What sharing does and where the code goes.</summary>
    public sealed class ShareExportVm : Bindable, IRelocalize
    {
        public readonly ObservableCollection<ModelChoiceVm> ReuseChoices = new ObservableCollection<ModelChoiceVm>();
        readonly List<string> without = new List<string>();
        readonly MainVm main;
        bool withDisabled;
        string author;
        string code;
        JObject share;
        string copied;
        string copiedKey;
        bool assets;
        string pendingPath;
        public ShareExportVm(MainVm m)
        {
            main = m;
            author = P.Data.Str("author") ?? "";
            foreach (var r in RightsRecord.Reuses)
                ReuseChoices.Add(new ModelChoiceVm
                {
                    Key = r,
                    Group = "ShareReuse",
                    Label = Loc.Get(ModelSheetVm.ReuseKey(r)),
                    Current = () => Reuse,
                    Pick = SetReuse,
                });
            Rebuild();
        }

        Project P => main.S.Project;

        public void Rebuild()
        {
            assets = ShareAssets.Needed(P);
            var o = new ShareOptions { IncludeDisabled = withDisabled, Author = author };
            // The model list and the left-out ids matter only on the asset path. The plain export
            // never sees them.
            share = assets ? ShareAssets.Export(P, main.S.Index, o, without) : ModShare.Export(P, main.S.Index, o);
            // With models there is no code. CodeLine, CodeTone, CanCopy and Link all check assets
            // before they read it.
            code = assets ? "" : ModShare.Code(share);
            foreach (var c in ReuseChoices) c.Update();
            // Each name here must match a bound property that depends on share, code or assets.
            RaiseMany("Share", "Code", "Info", "CodeLine", "CodeTone", "CanCopy", "CodePreview",
                "HasBasedOn", "BasedOnText", "WithDisabled", "Disabled", "HasDisabled", "DisabledText",
                "HasAssets", "AssetsLine", "ShowReuse", "CanLink", "LinkTip", "NcLine", "HasNc");
            // This makes copy and link re-ask whether they can run.
            Cmd.Requery();
        }

        /// <summary>A change that adds its own models cannot use the code at all.</summary>
        public bool HasAssets => assets;
        /// <summary>How many models travel with the change.</summary>
        public int AssetCount => share.Arr("assets")?.Count ?? 0;
        public string AssetsLine => assets ? Loc.F("share.assets.line", AssetCount) : null;

        /// <summary>The models this copy owns and may say what others may do with them.</summary>
        List<JObject> OwnAssets() =>
            RightsGate.SharedAssets(P, out _).Where(a =>
            {
                var z = RightsRecord.Of(a);
                // Models received from someone else are not ours to set terms for, even if they
                // are marked own.
                return RightsRecord.Origin(z) == "own" && !RightsRecord.Received(z);
            }).ToList();
        public bool ShowReuse => assets && OwnAssets().Count > 0;
        public ObservableCollection<ModelChoiceVm> ReuseList => ReuseChoices;

        /// <summary>What others may do - the first own model's own terms, until someone picks.</summary>
        public string Reuse
        {
            get
            {
                var a = OwnAssets().FirstOrDefault();
                // This falls back to playOnly when there is no own model or it carries no reuse
                // value.
                return (a == null ? null : RightsRecord.Of(a))?.Str("reuse") ?? "playOnly";
            }
        }

        void SetReuse(string k)
        {
            var p = P;
            // With a read-only project or no editor, the terms stay as they are and nothing is
            // committed.
            if (p.ReadOnly || main.Editor == null) return;
            // The snapshot is taken before any model changes, so the commit can undo all of them
            // at once.
            var before = Snapshot.Of(p);
            foreach (var a in OwnAssets())
            {
                RightsRecord.Of(a)["reuse"] = k;
                p.UpsertAsset(a);
            }
            var d = new JObject();
            d["name"] = MainVm.ProjectTitle(p);
            main.Editor.Commit(before, "changeasset", d, null);
            Log.Info("share: others may " + k + " with the own models");
            // The rebuild puts the new terms into the exported share.
            Rebuild();
        }

        /// <summary>Shown only for what someone is taking. For your own, your own Non-commercial is not a thing to take from yourself.</summary>
        public string NcLine => assets && RightsGate.SharedAssets(P, out _).Any(a => { var r = RightsRecord.Of(a); return RightsRecord.Origin(r) == "licence" && RightsRecord.IsNc(r.Str("licence")); }) ? Loc.Get("share.assets.nc") : null;
        public bool HasNc => NcLine != null;

        public JObject Share => share;
        public string Code => code;

        public string Title => Loc.F("share.title", MainVm.ProjectTitle(P));

        public string Info => Loc.F("share.info", Fmt.Changes(share.Arr("edits").Count + share.Arr("disabled").Count));

        public int Disabled => ModShare.DisabledShareable(P);
        public bool HasDisabled => Disabled > 0;
        public string DisabledText => Loc.F("share.withdisabled", Disabled);

        public bool WithDisabled { get => withDisabled; set { if (Set(ref withDisabled, value)) Rebuild(); } }

        public string Author { get => author; set { if (Set(ref author, value ?? "")) Rebuild(); } }

        public bool HasBasedOn => share.Obj("basedOn") != null;
        public string BasedOnText => HasBasedOn ? Loc.F("share.basedon", share.Obj("basedOn").Str("name")) : null;

        public string CodeLine
        {
            get
            {
                if (assets) return Loc.Get("share.assets.code");
                int n = code.Length;
                // The limits are 1900 and 64000 characters. For example, 2500 characters gives the
                // long line and a caution tone, and 70000 gives too long. CodeTone and CanCopy use
                // the same limits.
                return Loc.F(n <= 1900 ? "share.code.short" : n <= 64000 ? "share.code.long" : "share.code.toolong", Fmt.Grouped(n));
            }
        }

        public string CodeTone
        {
            get
            {
                if (assets) return "caution";
                return code.Length <= 1900 ? "good" : code.Length <= 64000 ? "caution" : "bad";
            }
        }

        /// <summary>Nothing to paste when the change carries its own models; the file is the whole thing.</summary>
        public bool CanCopy => !assets && code.Length <= 64000;
        public string CodePreview => code;
        /// <summary>
        /// Only the part before the dash is shown, so this gives 0.3.1.
        /// </summary>
        public string ReceiverNote => Loc.F("share.receiver", "0.3.1-beta".Split('-')[0]);

        /// <summary>
        /// Setting the text directly drops any stored key, so the plain text is shown.
        /// </summary>
        public string Copied { get => copiedKey == null ? copied : Loc.Get(copiedKey); set { copiedKey = null; Set(ref copied, value); } }

        /// <summary>Storing the key means the line updates when the language changes.</summary>
        void CopiedAs(string key) { copied = null; copiedKey = key; Raise("Copied"); }

        public ICommand CopyCmd => new Cmd(() =>
        {
            CopiedAs(Clip.Set(code) ? "share.copied" : "ui.err.copyfailed");
            // So a bad report shows what this was copied out of.
            Log.Info("share code copied: " + code.Length + " characters, " + share.Arr("edits").Count + " change(s)");
        }, () => CanCopy);

        /// <summary>The link a sharing site uses, or null when the change carries its own models.</summary>
        public string Link => assets ? null : ZoneModStudio.Stats.SiteLinks.Open(code);

        public bool CanLink => Link != null;

        /// <summary>Says where the link goes, because someone about to paste it should be able to tell what they are opening.</summary>
        public string LinkNote => Loc.F("share.link.note", "share.example/open");

        /// <summary>Tells why the link is not there when there is no code to carry.</summary>
        public string LinkTip => CanLink ? Link : Loc.Get(assets ? "share.assets.code" : "share.link.toolong");

        /// <summary>The link rather than the code, for someone sharing on a site.</summary>
        public ICommand CopyLinkCmd => new Cmd(() =>
        {
            string link = Link;
            CopiedAs(link != null && Clip.Set(link) ? "share.link.copied" : "ui.err.copyfailed");
            Log.Info("share link copied: " + (link?.Length ?? 0) + " characters");
        }, () => CanLink);

        public string FileName => P.ModName + ".zmsmod";

        /// <summary>Writes what has been decided and gives the toast.</summary>
        public void SaveTo(string path)
        {
            // A change that needs its own models but exported no asset list is written as a plain
            // file.
            if (assets && share.Arr("assets") != null)
            {
                File.WriteAllBytes(path, ShareAssets.Zip(P, share));
                Log.Info("share file saved: " + Path.GetFileName(path) + ", " + share.Arr("edits").Count
                         + " change(s), " + AssetCount + " own model(s) with their own files only");
            }
            else
            {
                File.WriteAllBytes(path, ModShare.FileBytes(share));
                Log.Info("share file saved: " + Path.GetFileName(path) + ", " + share.Arr("edits").Count + " change(s)");
            }
            main.Toast("done", "share.saved", new object[] { Path.GetFileName(path) }, null, null, "share");
        }

        /// <summary>Set when someone saved - the caller waits on it so the screen shuts with the file written.</summary>
        public Task SaveTask { get; private set; }

        public void Save(string path) => SaveTask = SaveAsync(path);

        async Task SaveAsync(string path)
        {
            // Kept so ResumeSave and SaveWithout write to the path picked here, after the dialog
            // returns.
            pendingPath = path;
            if (assets && share.Arr("assets") != null)
            {
                main.Busy = new BusyVm("rights.checking");
                RightsReport report;
                // The project is read here, on the calling thread, before the check moves to a
                // worker thread. Busy is cleared on both paths, and a failed check returns before
                // anything is written.
                try { var p = P; report = await Task.Run(() => main.RightsCheck(p)); }
                catch (Exception e) { main.Busy = null; main.ShowError(e); return; }
                main.Busy = null;
                // Blocks for models already left out are dropped, so a model left out once never
                // stops a later save.
                var blocks = report.Blocks.Where(b => !without.Contains(b.AssetId)).ToList();
                // A credit the creator asked for and there is no name for: blocked, so nobody passes it on unknowing.
                if ((author ?? "").Trim().Length == 0)
                    foreach (var a in OwnAssets())
                    {
                        var z = RightsRecord.Of(a);
                        string r = z?.Str("reuse");
                        // These checks run only when no author name is given. Models left out or
                        // already blocked are skipped, so no model is listed twice.
                        if ((r == "reshareWithCredit" || r == "CC-BY-4.0") && RightsRecord.Text(z, "author").Length == 0
                            && !without.Contains(a.Str("id"))
                            && !blocks.Any(b => b.AssetId == a.Str("id")))
                            blocks.Add(new RightsBlock
                            {
                                AssetId = a.Str("id"),
                                File = RightsGate.FileOf(a),
                                Reason = "rights.block.ownername",
                                CanSet = false,
                            });
                    }
                if (blocks.Count > 0)
                {
                    // The check itself is kept, and only the blocks that still apply are passed
                    // on.
                    var rep = new RightsReport { Check = report.Check };
                    rep.Blocks.AddRange(blocks);
                    var p = P;
                    // What has moved out of the way is left out as the check runs again.
                    main.Dialog = new ShareBlockVm(main, rep, () =>
                    {
                        var a = main.RightsCheck(p);
                        var r = new RightsReport { Check = a.Check };
                        r.Blocks.AddRange(a.Blocks.Where(b => !without.Contains(b.AssetId)));
                        return r;
                    }, SaveWithout, this, false);
                    // Nothing is written yet. The block dialog later either saves without the
                    // chosen models or resumes through ResumeSave.
                    return;
                }
            }
            // The screen closes only after the write succeeds. On failure it stays open with the
            // error.
            try { SaveTo(path); main.Dialog = null; }
            catch (Exception e) { main.ShowError(e); }
        }

        /// <summary>After something has been set, try again with the rest still to ask and with what is left out.</summary>
        public void ResumeSave() { Rebuild(); if (pendingPath != null) Save(pendingPath); }

        /// <summary>What still cannot go travels without; the change goes out with the rest, which is what the screen said would happen.</summary>
        public void SaveWithout(List<string> ids)
        {
            // The list only grows and never holds an id twice. Every later Rebuild exports without
            // these models.
            foreach (var id in ids) if (!without.Contains(id)) without.Add(id);
            // The share is rebuilt first so the file leaves out the models just added to the list.
            Rebuild();
            try
            {
                SaveTo(pendingPath);
                main.Dialog = null;
                // The count is of the ids passed in, including any that were already left out.
                main.Toast("info", "share.assets.without", new object[] { ids.Count }, null, null, "share");
            }
            catch (Exception e) { main.ShowError(e); }
        }
        public ICommand SaveCmd => new Cmd(() =>
        {
            var d = new SaveFileDialog { Filter = "Zone Mod Studio (*.zmsmod)|*.zmsmod", FileName = FileName };
            // ShowDialog returns a nullable bool, so cancel or null means no save.
            if (d.ShowDialog(main.Owner) == true) Save(d.FileName);
        });

        public ICommand CloseCmd => new Cmd(() => main.Dialog = null);

        /// <summary>
        /// Every localized line is raised again, including Copied through its stored key.
        /// </summary>
        public void Relocalize() => RaiseAll();
    }
}
