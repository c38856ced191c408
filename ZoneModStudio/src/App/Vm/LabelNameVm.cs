/*
 * Two dialog view models for record labels. LabelNameVm edits one record's own uk and en texts,
 * starting from the own label or any label already found, checks each text and stores it with
 * SetMine before telling the editor and settings to refresh. LabelsShareVm packs all own labels
 * with an optional title and author into a pack. It rebuilds that pack and its copyable code on
 * every text change, and can also write the pack to a .zmslabels file.
 */
using ZoneModStudio.App.Ui;

namespace ZoneModStudio.App.Vm
{
    // naming a record in the modder's own languages
    public sealed class LabelNameVm : Bindable, IRelocalize, IFocusFirst
    {
        private readonly MainVm main;
        public readonly Core.Model.Record Rec;
        private string uk, en;
        private readonly bool had;

        public LabelNameVm(MainVm m, Core.Model.Record r)
        {
            main = m;
            Rec = r;
            // own is the modder's label for this layer and ref; hit is any label found for the
            // record, used only to prefill.
            var own = m.S.Labels.Mine.Find(r.Layer, Core.Share.RecordLabels.RefOf(r));
            var hit = m.S.Labels.Find(r);
            // Only an existing own label enables Clear; a prefill taken from hit does not.
            had = own != null;
            // An own label wins over hit; null texts on either become empty strings.
            uk = (own == null ? (hit == null ? "" : hit.Entry.Uk) : own.Uk) ?? "";
            en = (own == null ? (hit == null ? "" : hit.Entry.En) : own.En) ?? "";
        }

        public string FocusId { get { return "LabelUk"; } }

        public string Title
        { get { return Loc.Get("labels.name.title"); } }

        /// <summary>
        /// Falls back to Key when the record has no Sid.
        /// </summary>
        public string Sub
        { get { return Loc.F("labels.name.sub", Rec.Sid ?? Rec.Key); } }

        public string Uk
        {
            get { return uk; }
            // Problem and the OK button are refreshed on each change, so validation follows
            // typing.
            set { if (Set(ref uk, value ?? "")) { RaiseMany("Problem", "HasProblem"); Cmd.Requery(); } }
        }

        public string En
        {
            get { return en; }
            set { if (Set(ref en, value ?? "")) { RaiseMany("Problem", "HasProblem"); Cmd.Requery(); } }
        }

        public int MaxText { get { return 80; } }

        public string Problem
        {
            get
            {
                // The uk text is checked first and only the first problem is shown; its code is
                // appended to the localization key.
                var p = Core.Share.RecordLabels.TextProblem((uk ?? "").Trim(), "uk");
                if (p != null) return Loc.Get("labels.problem.uk." + p);
                p = Core.Share.RecordLabels.TextProblem((en ?? "").Trim(), "en");
                if (p != null) return Loc.Get("labels.problem.en." + p);
                return null;
            }
        }

        public bool HasProblem { get { return Problem != null; } }

        public bool CanClear { get { return had; } }

        public System.Windows.Input.ICommand OkCmd
        {
            get
            {
                return new Cmd(delegate
                {
                    try
                    {
                        // Any failure while storing is shown and the dialog stays open with the
                        // typed texts.
                        main.S.Labels.SetMine(Rec.Layer, Core.Share.RecordLabels.RefOf(Rec), uk, en);
                        main.S.LabelsChanged();
                        Core.Diag.Log.Info("label saved for " + Rec.Ref);
                        main.Dialog = null;
                        // Editor and settings may be absent; each open one refreshes its label
                        // display.
                        if (main.Editor != null) main.Editor.RaiseLabels();
                        if (main.Prefs != null) main.Prefs.RaiseLabels();
                        main.Toast("done", "labels.saved", new object[] { Labels.Display(Rec) }, null, null, "labels");
                    }
                    catch (System.Exception ex) { main.ShowError(ex); }
                }, delegate { return !HasProblem && ((uk ?? "").Trim().Length > 0 || (en ?? "").Trim().Length > 0); });
            }
        }

        public System.Windows.Input.ICommand ClearCmd
        {
            get
            {
                return new Cmd(delegate
                {
                    // Clearing stores empty texts for both languages.
                    main.S.Labels.SetMine(Rec.Layer, Core.Share.RecordLabels.RefOf(Rec), "", "");
                    main.S.LabelsChanged();
                    main.Dialog = null;
                    if (main.Editor != null) main.Editor.RaiseLabels();
                    if (main.Prefs != null) main.Prefs.RaiseLabels();
                }, delegate { return had; });
            }
        }

        public System.Windows.Input.ICommand CancelCmd
        { get { return new Cmd(delegate { main.Dialog = null; }, null); } }

        public void Relocalize() { RaiseAll(); }
    }

    // own record labels as a portable .zmslabels file, or as copyable text
    public sealed class LabelsShareVm : Bindable, IRelocalize
    {
        private readonly MainVm main;
        private readonly SettingsVm owner;
        private Core.Share.LabelPack pack;
        private string code;
        private string copied, error;
        private string titleUk = "", titleEn = "", author = "";

        public LabelsShareVm(MainVm m, SettingsVm owner)
        {
            main = m;
            this.owner = owner;
            Rebuild();
        }

        private void Rebuild()
        {
            // Title and author are trimmed into the pack; the project version is passed only when
            // an index exists.
            pack = Core.Share.RecordLabels.Share(main.S.Labels.Mine,
                titleUk.Trim(), titleEn.Trim(), author.Trim(),
                main.S.Index == null ? null : main.S.Index.ProjectVersion);
            try
            {
                // A ZmsException here means the code would be too long; code becomes null, which
                // disables copying and saving.
                code = Core.Share.RecordLabels.Code(pack);
                error = null;
            }
            catch (Core.Diag.ZmsException)
            {
                code = null;
                error = Loc.Get("labels.share.toolong");
            }
            // Every value that depends on pack, code or error is raised, and command states are
            // requeried.
            RaiseMany("Info", "CodeLine", "CodePreview", "CanCopy", "Error", "HasError");
            ZoneModStudio.App.Ui.Cmd.Requery();
        }

        public string Title
        { get { return Loc.Get("labels.share.title"); } }

        public string Info
        { get { return Loc.F("labels.share.info", pack.Labels.Count); } }

        public string TitleUk
        { get { return titleUk; } set { if (Set(ref titleUk, value ?? "")) Rebuild(); } }

        public string TitleEn
        { get { return titleEn; } set { if (Set(ref titleEn, value ?? "")) Rebuild(); } }

        public string Author
        { get { return author; } set { if (Set(ref author, value ?? "")) Rebuild(); } }

        public string CodeLine
        {
            // Empty when no code exists; otherwise the code's length with digit grouping.
            get { return (code == null ? "" : Loc.F("labels.share.code", Fmt.Grouped(code.Length))); }
        }

        public string CodePreview { get { return ((code) ?? ""); } }

        public bool CanCopy
        {
            get
            {
                // The texts are checked as typed, not trimmed, so a bad title or author also
                // blocks saving the file.
                return code != null &&
                    Core.Share.RecordLabels.TextProblem(titleUk, "uk") == null &&
                    Core.Share.RecordLabels.TextProblem(titleEn, "en") == null &&
                    Core.Share.RecordLabels.TextProblem(author, "uk") == null;
            }
        }

        public string Error
        {
            get
            {
                // The too-long error takes precedence over text problems.
                if (error != null) return error;
                if (Core.Share.RecordLabels.TextProblem(titleUk, "uk") != null ||
                    Core.Share.RecordLabels.TextProblem(titleEn, "en") != null ||
                    Core.Share.RecordLabels.TextProblem(author, "uk") != null)
                    return Loc.Get("labels.share.badtext");
                return null;
            }
        }

        public bool HasError { get { return Error != null; } }

        public string Copied
        { get { return copied; } set { Set(ref copied, value); } }

        public System.Windows.Input.ICommand CopyCmd
        {
            get
            {
                return new Cmd(delegate
                {
                    // Clip.Set reports success, so the message says whether the copy worked.
                    Copied = Clip.Set(code) ? Loc.Get("labels.share.copied") : Loc.Get("ui.err.copyfailed");
                    Core.Diag.Log.Info("labels code copied: " + code.Length + " characters, " + pack.Labels.Count + " label(s)");
                }, delegate { return CanCopy; });
            }
        }

        public System.Windows.Input.ICommand SaveCmd
        {
            get
            {
                return new Cmd(delegate
                {
                    var dlg = new Microsoft.Win32.SaveFileDialog
                    {
                        Filter = Loc.Get("labels.filter") + " (*.zmslabels)|*.zmslabels",
                        FileName = "labels.zmslabels",
                    };
                    // ShowDialog returns a nullable bool, so only an explicit true saves; the
                    // dialog closes only after a successful write.
                    if (dlg.ShowDialog(main.Owner) == true)
                    {
                        try { SaveTo(dlg.FileName); main.Dialog = null; }
                        catch (System.Exception ex) { main.ShowError(ex); }
                    }
                }, delegate { return CanCopy; });
            }
        }

        public void SaveTo(string path)
        {
            // Writes the pack as it stands after the last rebuild.
            System.IO.File.WriteAllBytes(path, Core.Share.RecordLabels.FileBytes(pack));
            Core.Diag.Log.Info("labels file saved: " + System.IO.Path.GetFileName(path) + ", " + pack.Labels.Count + " label(s)");
            main.Toast("done", "share.saved", new object[] { System.IO.Path.GetFileName(path) }, null, null, "labels");
        }

        public System.Windows.Input.ICommand CloseCmd
        { get { return new Cmd(delegate { main.Dialog = null; }, null); } }

        /// <summary>
        /// Rebuilt because the stored error text is localized.
        /// </summary>
        public void Relocalize() { Rebuild(); RaiseAll(); }
    }
}
