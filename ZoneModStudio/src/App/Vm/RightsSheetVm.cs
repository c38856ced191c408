using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using ZoneModStudio.App.Ui;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Records;
using ZoneModStudio.Core.Rights;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.App.Vm
{
    /// <summary>"Added by: who made this file and where from." The mark the agreement asks for.
    /// <c>toolHint</c> offers "The mod tool made this part" only where the file says so.
    /// Received: the sheet shows who put the model in, read-only, with no edit.</summary>
    public sealed class RightsSheetVm : Bindable, IRelocalize, IFocusFirst, IEscape
    {
        readonly MainVm main;
        readonly JObject r;                  // a copy; the save writes it back into the model
        readonly Action<JObject> done;
        readonly object returnTo;
        bool toolConfirmed;

        public readonly List<ModelOptionVm> LicenceOptions = new List<ModelOptionVm>();
        public readonly System.Collections.ObjectModel.ObservableCollection<ModelChoiceVm> ReuseChoices = new System.Collections.ObjectModel.ObservableCollection<ModelChoiceVm>();

        public RightsSheetVm(MainVm m, JObject rights, string fileName, string copyright, bool toolHint, Action<JObject> onDone, object back)
        {
            main = m;
            // Works on a copy made by a compact-and-parse round trip, so nothing reaches the
            // caller's record until the done callback runs. Closing, or a received record, leaves
            // it as it was. With no record at all, the sheet starts from a fresh one.
            r = rights == null ? RightsRecord.New() : (JObject)Json.Parse(Json.Compact(rights));
            FileName = fileName ?? "";
            Copyright = copyright;
            ToolHint = toolHint;
            done = onDone;
            returnTo = back;
            foreach (string c in RightsRecord.Licences)
            {
                // The command's lambda looks the option up by this code, so a pick always lands on
                // the entry held in LicenceOptions.
                string code = c;
                LicenceOptions.Add(new ModelOptionVm
                {
                    Code = code,
                    Label = RightsRecord.LicenceLabel(code, Loc.I.Lang),
                    PickCmd = new Cmd(() => Licence = LicenceOptions.First(o => o.Code == code)),
                });
            }
            // Each reuse choice reads and writes the working copy directly. A record without a
            // reuse answer shows as "playOnly".
            foreach (string width in RightsRecord.Reuses)
                ReuseChoices.Add(new ModelChoiceVm
                {
                    Key = width,
                    Group = "RightsReuse",
                    Label = Loc.Get(ModelSheetVm.ReuseKey(width)),
                    Current = () => r.Str("reuse") ?? "playOnly",
                    Pick = x => { r["reuse"] = x; RaiseAll(); },
                });
            // The record always carries an attribution key. An empty one means the credits use the
            // suggested wording. The save repeats this.
            if (r.Str("attribution") == null || r.Str("attribution").Length == 0)
                r["attribution"] = "";
            Log.Info("rights sheet opened for " + FileName);
        }

        public string FileName { get; private set; }
        public string Copyright { get; private set; }
        public bool ToolHint { get; private set; }
        /// <summary>The first ask, the one that comes to each model once, as it is brought up.</summary>
        public bool FirstAsk { get; set; }

        public string Title => Loc.Get("rights.title");
        public string FileLine => FileName.Length == 0 ? null : Loc.F("rights.file", FileName);
        /// <summary>
        /// Received records never get the later button, since nothing can be answered on them.
        /// </summary>
        public bool ShowLater => FirstAsk && !Received;

        public ICommand CloseCmd => new Cmd(() =>
        {
            // On the first ask the close is the answer later, not the end.
            if (FirstAsk && !Received) { LaterCmd.Execute(null); return; }
            // Outside the first ask, closing goes back without calling done, so the edits on the
            // copy are dropped.
            Log.Info("rights sheet closed without a change");
            Back();
        });
        /// <summary>
        /// Escape acts as close, so on the first ask it also answers later.
        /// </summary>
        public void Escape() => CloseCmd.Execute(null);

        public string FocusId => "RightsSave";

        /// <summary>The model's side file was made by someone else, and this tool will not write it again.</summary>
        public bool Received => RightsRecord.Received(r);
        /// <summary>Editable unless the record was received from someone else.</summary>
        public bool Editable => !Received;

        string Origin => RightsRecord.Origin(r);
        public bool IsOwn
        {
            get => Origin == "own";
            set => SetOrigin("own", value);
        }
        public bool IsPermission
        {
            get => Origin == "permission";
            set => SetOrigin("permission", value);
        }
        public bool IsLicence
        {
            get => Origin == "licence";
            set => SetOrigin("licence", value);
        }
        public bool IsStock
        {
            get => Origin == "stock";
            set => SetOrigin("stock", value);
        }
        public bool IsOtherGame
        {
            get => Origin == "otherGame";
            set => SetOrigin("otherGame", value);
        }
        /// <summary>"Don't know": an answer 'to change where the model is made later'. It asks again.</summary>
        public bool IsUnknown
        {
            get => Origin == "unknown";
            set => SetOrigin("unknown", value);
        }
        void SetOrigin(string o, bool on)
        {
            // A radio button also sets false on the one it unchecks. Ignoring false keeps that
            // from clearing the origin just chosen. A received record never changes here.
            if (!on || Received) return;
            r["origin"] = o;
            Log.Info("rights sheet: origin " + o);
            RaiseAll();
            // Requery is needed because CanSave reads IsUnknown.
            Cmd.Requery();
        }

        string Text(string k) => r.Str(k) ?? "";
        void SetText(string k, string v)
        {
            if (Received) return;
            r[k] = v ?? "";
            // The suggestion is built from the record's texts, so every text edit refreshes it,
            // the attribution shown in its place, and the missing list.
            RaiseMany("Suggestion", "Attribution", "CanSave", "Missing", "HasMissing");
            Cmd.Requery();
        }
        public string Author { get => Text("author"); set => SetText("author", value); }
        public string PermissionNote { get => Text("permissionNote"); set => SetText("permissionNote", value); }
        public string SourceUrl { get => Text("sourceUrl"); set => SetText("sourceUrl", value); }
        // The model's own name, the one it runs with in the game.
        public string ModelTitle { get => Text("title"); set => SetText("title", value); }

        // The words for the credits. An empty field shows the suggested wording, and writing the
        // suggestion back keeps the field empty.
        public string Attribution
        {
            get => Text("attribution").Length > 0 ? Text("attribution") : Suggestion;
            set
            {
                // If the field still holds the suggestion, it is stored as "". The credits then
                // keep following later changes to the author or title.
                if (value == Suggestion) value = "";
                SetText("attribution", value);
            }
        }
        public string Suggestion => RightsRecord.Suggest(r, Loc.I.Lang);

        public List<ModelOptionVm> LicenceList => LicenceOptions;
        public string LicenceText => Licence != null ? Licence.Label : Loc.Get("rights.licence") + "…";
        public ModelOptionVm Licence
        {
            // Null when no licence is set or its code is not in the list. LicenceText then shows
            // the placeholder with an ellipsis.
            get => LicenceOptions.FirstOrDefault(o => o.Code == r.Str("licence"));
            set
            {
                if (value == null || Received) return;
                r["licence"] = value.Code;
                Log.Info("rights sheet: licence " + value.Code);
                RaiseAll();
                Cmd.Requery();
            }
        }
        /// <summary>
        /// These flags hold only while the origin is licence, so a licence code left over from an
        /// earlier choice does not show them.
        /// </summary>
        public bool IsNd => IsLicence && RightsRecord.IsNd(r.Str("licence"));
        public bool IsNc => IsLicence && RightsRecord.IsNc(r.Str("licence"));
        public bool IsSa => IsLicence && RightsRecord.IsShareAlike(r.Str("licence"));
        public bool IsOtherLicence => IsLicence && r.Str("licence") == "other";
        public bool ShapeUnchanged
        {
            get => r.Bool("shapeUnchanged", false);
            // Missing reads this field through the gate, so it is raised along with it.
            set { r["shapeUnchanged"] = value; RaiseMany("ShapeUnchanged", "Missing", "HasMissing"); }
        }
        public bool OtherAllows
        {
            get => r.Bool("otherLicenceAllows", false);
            set { r["otherLicenceAllows"] = value; RaiseMany("OtherAllows", "Missing", "HasMissing"); }
        }

        public System.Collections.ObjectModel.ObservableCollection<ModelChoiceVm> ReuseList => ReuseChoices;
        public bool ShowReuse => IsOwn && !Received;

        // The author the file itself names, shown with the choice of own work. Nothing when
        // the file carries no author of its own or the record was received.
        public string MetaAuthor => Copyright != null && !Received ? Loc.F("rights.meta.author", Copyright) : null;
        /// <summary>
        /// The file's own author is shown only beside the choice of own work.
        /// </summary>
        public bool HasMetaAuthor => MetaAuthor != null && IsOwn;

        // The tool made this part: the author confirms it. Offered only when the file says the
        // tool made this part.
        public bool ShowToolHint => ToolHint && !Received && !IsOtherGame;
        public bool ToolConfirmed
        {
            get => toolConfirmed;
            set { toolConfirmed = value; RaiseMany("ToolConfirmed", "CanSave"); Cmd.Requery(); }
        }

        /// <summary>What is missing right now, from the agreement's own gate: the same check the save runs.</summary>
        public string Missing
        {
            get
            {
                // These origins return before the gate runs, so no missing list shows for them.
                if (IsUnknown || IsStock || IsOtherGame || IsOwn) return null;   // saving is free for these
                // The gate checks an asset-shaped object, so the working copy is wrapped with a
                // fixed id. The unsaved answers are checked, not the model's saved record.
                RightsBlock b = RightsGate.Check(new JObject { ["id"] = "a1", ["rights"] = r });
                // Each field is a localisation key. A trailing ellipsis on its label is dropped,
                // so "Licence…" is listed as "Licence".
                return b != null && b.Fields.Count > 0
                    ? Loc.F("rights.block.missing", string.Join(", ",
                        b.Fields.Select(f => Loc.Get(f).TrimEnd('…')).ToArray()))
                    : null;
            }
        }
        public bool HasMissing => Missing != null;

        /// <summary>
        /// With the tool hint shown, saving waits for the confirmation, unless the answer is
        /// "unknown", which keeps the model asked again anyway.
        /// </summary>
        public bool CanSave => !ShowToolHint || toolConfirmed || IsUnknown;

        public ICommand SaveCmd => new Cmd(() =>
        {
            if (!Received)
            {
                if (r.Str("attribution") == null || r.Str("attribution").Length == 0)
                    r["attribution"] = "";
                // Only an answered record is stamped. An unanswered one is saved without a stamp.
                if (RightsRecord.Answered(r)) RightsRecord.Stamp(r);
                // A received record is never handed back; the save then only closes.
                done(r);
            }
            Log.Info("rights sheet saved: " + RightsRecord.Origin(r));
            Back();
        }, () => CanSave);

        // "Change it later." An answer in its own right: the origin is set to unknown, and the
        // sheet will ask about it again. What is already down stays.
        public ICommand LaterCmd => new Cmd(() =>
        {
            // Only the origin is overwritten. The author, licence and the rest already entered are
            // saved with it.
            if (!Received) { r["origin"] = "unknown"; done(r); }
            Log.Info("rights sheet: answer later");
            Back();
        });

        /// <summary>
        /// Help gets this sheet instance as its way back, so closing help shows the sheet with its
        /// unsaved edits.
        /// </summary>
        public ICommand HelpCmd => new Cmd(() => main.Dialog = new RightsHelpVm(main, this));

        void Back()
        {
            // The dialog is restored before Returned runs, because ShareBlockVm.Returned may
            // switch the dialog itself. The other order would overwrite that switch.
            main.Dialog = returnTo;
            (returnTo as ModelSheetVm)?.Returned();
            (returnTo as ShareBlockVm)?.Returned();
        }

        public void Relocalize()
        {
            foreach (ModelOptionVm o in LicenceOptions)
                o.Label = RightsRecord.LicenceLabel(o.Code, Loc.I.Lang);
            foreach (ModelChoiceVm c in ReuseChoices)
            {
                c.Label = Loc.Get(ModelSheetVm.ReuseKey(c.Key));
                c.Update();
            }
            RaiseAll();
        }
    }

    /// <summary>"Where they come from": the list of common sources and licences. It opens over
    /// the sheet, and closing gives the sheet back as it was.</summary>
    public sealed class RightsHelpVm : Bindable, IRelocalize, IFocusFirst, IEscape
    {
        readonly MainVm main;
        readonly object back;
        public RightsHelpVm(MainVm m, object returnTo) { main = m; back = returnTo; }

        public string FocusId => "RightsHelpClose";
        public static readonly string[] SourceKeys =
        {
            "rights.help.own", "rights.help.polyhaven", "rights.help.ambientcg", "rights.help.kenney",
            "rights.help.quaternius", "rights.help.oga", "rights.help.sketchfab", "rights.help.fab",
            "rights.help.stock",
        };
        public static readonly string[] LicenceKeys =
        {
            "rights.help.cc0", "rights.help.ccby", "rights.help.ccbysa", "rights.help.ccbync",
            "rights.help.ccbynd", "rights.help.standard", "rights.help.never",
        };
        public List<string> Sources => SourceKeys.Select(Loc.Get).ToList();
        public List<string> Licences => LicenceKeys.Select(Loc.Get).ToList();

        /// <summary>
        /// Going back does not call Returned on the sheet, so nothing is checked again.
        /// </summary>
        public ICommand CloseCmd => new Cmd(() => main.Dialog = back);
        public void Escape() => main.Dialog = back;
        public void Relocalize() => RaiseAll();
    }

    /// <summary>One model file's block row, with the actions that may be taken on it.</summary>
    public sealed class ShareBlockRowVm
    {
        public RightsBlock B;
        public string File => B.File;
        public string Reason => Shown.Text(RightsText.Reason(B, Loc.I.Lang));
        /// <summary>
        /// A row offers an action only when its block allows it and Fill gave it a command.
        /// </summary>
        public bool CanSet => B.CanSet && SetCmd != null;
        public bool CanConfirm => B.CanConfirm && ConfirmCmd != null;
        public System.Windows.Input.ICommand SetCmd { get; set; }
        public System.Windows.Input.ICommand ConfirmCmd { get; set; }
        // The automation id of the block row.
        public string AutoId => "ShareBlock:" + B.AssetId;
    }

    /// <summary>Share did not go: for each blocked model file the sheet says why and what is left
    /// to do. Setting an origin or confirming a look-alike checks again.</summary>
    public sealed class ShareBlockVm : Bindable, IRelocalize, IFocusFirst, IEscape
    {
        readonly MainVm main;
        readonly Func<RightsReport> rerun;
        readonly Action<List<string>> without;
        readonly object back;                // the window to go back to, and to call back
        /// <summary>
        /// Only picks the wording of the lead.
        /// </summary>
        readonly bool nexus;                 // true while the file is being saved for the Nexus Mods
        RightsReport report;

        public readonly System.Collections.ObjectModel.ObservableCollection<ShareBlockRowVm> Rows = new System.Collections.ObjectModel.ObservableCollection<ShareBlockRowVm>();

        public ShareBlockVm(MainVm m, RightsReport rep, Func<RightsReport> again, Action<List<string>> shareWithout, object returnTo, bool forNexus)
        {
            main = m;
            report = rep;
            rerun = again;
            without = shareWithout;
            back = returnTo;
            nexus = forNexus;
            Fill();
            Log.Info("share blocked: " + string.Join(", ", rep.Blocks.Select(b => b.AssetId + " " + b.Reason).ToArray()));
        }

        void Fill()
        {
            Rows.Clear();
            foreach (RightsBlock b in report.Blocks)
            {
                // A per-row copy for the commands below to capture.
                RightsBlock bb = b;
                ShareBlockRowVm row = new ShareBlockRowVm { B = b };
                // An unanswered model's sheet is opened straight from here.
                if (b.CanSet) row.SetCmd = new Cmd(() => Set(bb));
                // A look-alike the author can confirm as their own small part, only on a project
                // that is not read-only.
                if (b.CanConfirm && main.S.Project != null && !main.S.Project.ReadOnly)
                    row.ConfirmCmd = new Cmd(() => main.Dialog = new LikenessAskVm(main, bb, this));
                Rows.Add(row);
            }
        }

        public string CheckNote => report.Check == "v2" ? Loc.Get("rights.check.v2") : null;
        /// <summary>True when every blocked file is a look-alike the author may still confirm: the
        /// window's wording then picks the question.</summary>
        public bool OnlyAsks => report.Blocks.Count > 0 && report.Blocks.TrueForAll(b => b.CanConfirm);

        void Set(RightsBlock b)
        {
            Project p = main.S.Project;
            JObject a = p?.FindAsset(b.AssetId);
            // If the asset is no longer in the project, the click does nothing.
            if (a == null) return;
            JObject source = a.Obj("source");
            string generator = source?.Str("generator");
            string copyright = source?.Str("copyright");
            // A null record opens the sheet on a fresh one.
            main.Dialog = new RightsSheetVm(main, RightsRecord.Of(a), b.File, copyright, RightsRecord.ToolHint(generator), r =>
            {
                // The snapshot is taken when the sheet saves, not when it opens, so the undo step
                // covers just this change.
                Snapshot before = Snapshot.Of(p);
                a["rights"] = r;
                p.UpsertAsset(a);
                main.Editor.Commit(before, "changeasset", new JObject { ["name"] = b.File }, null);
                Log.Info("share sheet: origin of " + b.AssetId + " set to " + RightsRecord.Origin(r));
            }, this);
        }

        /// <summary>The sheet got its answer back: the check runs again. When every model file may be
        /// shared, the window closes and the export goes on; otherwise the rows are filled again.</summary>
        public void Returned()
        {
            // Runs after every return from a sheet or question, including closes without a change,
            // so the rows always match the project.
            report = rerun();
            if (report.Ok)
            {
                Log.Info("share unblocked: every model file may be shared now");
                // The dialog goes back to the export before ResumeSave, so the export carries on
                // in its own window.
                main.Dialog = back;
                (back as ShareExportVm)?.ResumeSave();
                return;
            }
            Fill();
            RaiseAll();
        }

        public string Title => Loc.Get("rights.block.title");
        /// <summary>
        /// The look-alike wording wins over the Nexus Mods wording.
        /// </summary>
        public string Lead => Loc.Get(OnlyAsks ? "rights.ask.blocklead" : nexus ? "rights.block.nexus" : "rights.block.lead");
        public string FocusId => "ShareBlockClose";
        public System.Collections.ObjectModel.ObservableCollection<ShareBlockRowVm> RowList => Rows;

        public bool CanWithout => without != null;
        public ICommand WithoutCmd => new Cmd(() =>
        {
            // The ids come from the latest report, after any rerun.
            List<string> ids = report.BlockedIds();
            Log.Info("share without the model file(s) " + string.Join(", ", ids.ToArray()));
            without(ids);
        }, () => without != null);
        public ICommand CloseCmd => new Cmd(() => main.Dialog = back);
        public void Escape() => main.Dialog = back;

        public string WithoutMeta
        {
            get
            {
                Project p = main.S.Project;
                if (p == null) return null;
                List<string> names = new List<string>();
                foreach (RightsBlock b in report.Blocks)
                    foreach (string w in b.WeaponIds)
                    {
                        // Ids without a record in the project are skipped.
                        JObject r = p.FindRecord(w);
                        if (r != null)
                        {
                            // The record title only, without its quotes.
                            string t = Quotes.Inner(new OwnRecord(r).Display(Loc.I.Lang), Loc.I.Lang);
                            // A title shared by several blocks is listed once, in first-seen
                            // order.
                            if (!names.Contains(t)) names.Add(t);
                        }
                    }
                return names.Count == 0 ? null : Loc.F("rights.block.without.meta", string.Join(", ", names.ToArray()));
            }
        }
        public void Relocalize() => RaiseAll();
    }

    /// <summary>"Make sure it is your own." Lists the small parts that look like parts of a game;
    /// the author confirms them as own work, or cancels.</summary>
    public sealed class LikenessAskVm : Bindable, IRelocalize, IFocusFirst, IEscape
    {
        /// <summary>
        /// For example, 15 hits show 12 rows and one row saying 3 more.
        /// </summary>
        public const int MaxRows = 12;
        readonly MainVm main;
        readonly RightsBlock block;
        readonly object back;
        bool own;

        public LikenessAskVm(MainVm m, RightsBlock b, object returnTo)
        {
            main = m;
            block = b;
            back = returnTo;
            Log.Info("look-alike question for " + b.AssetId + ": " + string.Join(", ", b.Hits.Select(h => RightsText.GameName(h.Package)).ToArray()));
        }

        public RightsBlock Block => block;
        public string Title => Loc.Get("rights.ask.title");
        public string Lead => Loc.F("rights.ask.lead", block.File);
        public List<string> Rows
        {
            get
            {
                List<string> r = block.Hits.Take(MaxRows)
                    .Select(h => Loc.F("rights.ask.row", RightsText.PartName(h, Loc.I.Lang), RightsText.GameName(h.Package)))
                    .ToList();
                if (block.Hits.Count > MaxRows) r.Add(Loc.F("rights.block.more", block.Hits.Count - MaxRows));
                return r;
            }
        }
        public bool Own
        {
            get => own;
            set { if (Set(ref own, value)) Cmd.Requery(); }
        }
        public string FocusId => "LikenessOwn";

        /// <summary>
        /// Enabled only while the own-work box is ticked.
        /// </summary>
        public ICommand ConfirmCmd => new Cmd(Confirm, () => own);
        public ICommand CancelCmd => new Cmd(() => { Log.Info("look-alike question closed without an answer"); Back(); });

        public void Escape() => CancelCmd.Execute(null);

        void Confirm()
        {
            Project p = main.S.Project;
            JObject a = p?.FindAsset(block.AssetId);
            // Checked again at the click. With no asset, a read-only project or the box unticked,
            // nothing is written, but going back still runs the check again.
            if (a == null || p.ReadOnly || !own) { Back(); return; }
            Snapshot before = Snapshot.Of(p);
            // Starts from a copy of the current record, or a fresh one, so the other answers stay
            // and only the likeness entry is replaced.
            JObject r = (JObject)Json.Parse(Json.Compact(RightsRecord.Of(a) ?? RightsRecord.New()));
            // The confirmation is tied to these hits, the model signature and the check that found
            // them.
            r["likeness"] = LikenessConfirm.Make(block.Hits, block.ModelSig, block.Check);
            a["rights"] = r;
            p.UpsertAsset(a);
            main.Editor?.Commit(before, "changeasset", new JObject { ["name"] = block.File }, null);
            Log.Info("look-alike: the author confirmed " + block.Hits.Count + " small part(s) of " + block.AssetId + " as own work");
            Back();
        }

        void Back()
        {
            main.Dialog = back;
            (back as ShareBlockVm)?.Returned();
        }

        public void Relocalize() => RaiseAll();
    }
}
