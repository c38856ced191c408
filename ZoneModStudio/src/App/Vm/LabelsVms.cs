/*
 * View models for the labels dialogs and the settings rows. LabelsOpenVm turns a typed code or a
 * file into a pack through RecordLabels, then previews it against the loaded index and your
 * labels; only AddCmd writes the pack into main.S.Labels. LabelsListVm renders a pack's entries as
 * text lines, and PackRowVm shows or removes one stored pack. After any change to the label store,
 * the same sequence follows: LabelsChanged on main.S, then RaiseLabels on the editor and on the
 * settings page, so their bound text refreshes.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows.Input;
using ZoneModStudio.App.Ui;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Share;

namespace ZoneModStudio.App.Vm
{
    /// <summary>
    /// Opens a shared set of labels, from a code or a file: what it would add is previewed against
    /// this game's records and your own labels, and nothing is kept until Add.
    /// </summary>
    public sealed class LabelsOpenVm : Bindable, IRelocalize, IFocusFirst
    {
        private readonly MainVm main;
        private readonly SettingsVm owner;
        private string code = "";
        /// <summary>
        /// pack, preview and problem are only ever set together, by Take, and every caller passes a
        /// pack or a problem, never both.
        /// </summary>
        private LabelPack pack;
        private LabelPreview preview;
        private ZmsException problem;
        /// <summary>
        /// Starts true, so your own differing labels win unless the user turns this off.
        /// </summary>
        private bool keepMine = true;

        public LabelsOpenVm(MainVm m, SettingsVm owner) { main = m; this.owner = owner; }

        public string FocusId { get { return "LabelsCodeIn"; } }

        /// <summary>A pasted code; it is read as it is typed.</summary>
        public string Code
        {
            get { return code; }
            set
            {
                // When Set reports no change, nothing is read again.
                if (!Set(ref code, value ?? "", "Code")) return;
                // Blank or whitespace-only text clears both the pack and any earlier error, rather
                // than reporting a parse failure.
                if (code.Trim().Length == 0) { Take(null, null); return; }
                // Only ZmsException is turned into the shown Error; other exceptions are not
                // caught here.
                try { Take(RecordLabels.ParseCode(code), null); }
                catch (ZmsException ex) { Take(null, ex); }
            }
        }

        /// <summary>A labels file, opened from Windows or picked here.</summary>
        public void Load(string path)
        {
            // Only the file name goes to the log, not the full path.
            try { Take(RecordLabels.ReadFile(path), null); Log.Info("labels file opened: " + System.IO.Path.GetFileName(path)); }
            catch (ZmsException ex) { Take(null, ex); }
            catch (Exception ex) when (ex is System.IO.IOException || ex is UnauthorizedAccessException) { Take(null, new ZmsException("E30", ex.Message, ex)); }
        }

        private void Take(LabelPack p, ZmsException ex)
        {
            pack = p;
            problem = ex;
            // The preview gets a callback that tests an entry against the current main.S.Index
            // through RecordLabels.Exists.
            preview = p == null ? null : main.S.Labels.Preview(p, e => RecordLabels.Exists(main.S.Index, e, null));
            RaiseAll();
            // Requery lets AddCmd's can-execute test, which reads pack and preview, be asked
            // again.
            Cmd.Requery();
        }

        public bool HasPack { get { return pack != null; } }
        /// <summary>
        /// The title in the current language, followed by " · author" only when an author is given.
        /// </summary>
        public string PackTitle { get { return pack == null ? null : pack.Title(Loc.I.Lang) + (string.IsNullOrEmpty(pack.Author) ? "" : " · " + pack.Author); } }
        /// <summary>How many labels it holds, how many fit this game, and how many say something else than yours.</summary>
        public string PreviewLine
        {
            // The format placeholders take, in order, the total, usable, same, conflict and
            // unknown counts.
            get { return preview == null ? null : Loc.F("labels.open.preview", preview.Total, preview.Usable, preview.Same, preview.Conflicts, preview.Unknown); }
        }
        public bool HasConflicts { get { return preview != null && preview.Conflicts > 0; } }
        /// <summary>Where your own label and the set's differ, yours stays unless this is off.</summary>
        public bool KeepMine { get { return keepMine; } set { Set(ref keepMine, value, "KeepMine"); } }
        public string Error { get { return problem == null ? null : problem.Title(Loc.I.Lang); } }
        public bool HasError { get { return problem != null; } }

        public ICommand PickCmd
        {
            get
            {
                return new Cmd(() =>
                {
                    // The filter description doubles as the dialog title. A null path means
                    // nothing was chosen and changes nothing.
                    string path = Native.PickFile(main.Owner, Loc.Get("labels.filter"), Loc.Get("labels.filter") + " (*.zmslabels)|*.zmslabels", null);
                    if (path != null) Load(path);
                });
            }
        }

        public ICommand AddCmd
        {
            get
            {
                // Add is enabled only when a pack is open and at least one label fits this game.
                // preview is not null whenever pack is set, because Take builds both together.
                return new Cmd(() =>
                {
                    try
                    {
                        main.S.Labels.AddPack(pack, keepMine);
                        main.S.LabelsChanged();
                        Log.Info("labels added: " + pack.Labels.Count + " label(s)" + (keepMine ? ", your own kept" : ""));
                        // An exception from AddPack or LabelsChanged reaches ShowError before this
                        // line, so the dialog stays open.
                        main.Dialog = null;
                        main.Editor?.RaiseLabels();
                        owner?.RaiseLabels();
                        main.Toast("done", "labels.added", new object[] { pack.Title(Loc.I.Lang) }, null, null, "labels");
                    }
                    catch (Exception ex) { main.ShowError(ex); }
                }, () => pack != null && preview.Usable > 0);
            }
        }

        public ICommand CloseCmd { get { return new Cmd(() => main.Dialog = null); } }
        public void Relocalize() { RaiseAll(); }
    }

    /// <summary>The labels of one set (or your own) as a list: the record, and its names in both languages.</summary>
    public sealed class LabelsListVm : Bindable, IRelocalize, IFocusFirst
    {
        private readonly MainVm main;
        public readonly LabelPack Pack;
        /// <summary>
        /// The same collection that LineList exposes; Fill rebuilds it in place.
        /// </summary>
        public readonly ObservableCollection<string> Lines = new ObservableCollection<string>();

        public LabelsListVm(MainVm m, LabelPack pack) { main = m; Pack = pack; Fill(); }

        /// <summary>
        /// Each entry's Ref is split at its first colon into the two parts Index.Get takes, under
        /// layer "base" when Layer is null. For example, Ref "X:Y" with no layer looks up ("base",
        /// "X", "Y"). A record that is found shows its Key, plus a layer tag for non-base layers.
        /// Otherwise, and always when there is no index or no colon, the raw Ref is shown.
        /// </summary>
        private void Fill()
        {
            // Cleared first so that Relocalize can rebuild the lines without duplicating them.
            Lines.Clear();
            foreach (LabelEntry e in Pack.Labels)
            {
                int colon = e.Ref.IndexOf(':');
                Record r = main.S.Index == null || colon < 0 ? null : main.S.Index.Get(e.Layer ?? "base", e.Ref.Substring(0, colon), e.Ref.Substring(colon + 1));
                string where = r == null ? e.Ref : r.Key + (e.Layer == "base" || e.Layer == null ? "" : " · " + Labels.LayerTag(e.Layer));
                // A missing name shows as empty on its side of the slash.
                Lines.Add(where + " — " + (e.Uk ?? "") + " / " + (e.En ?? ""));
            }
        }

        public string FocusId { get { return "LabelsListClose"; } }
        /// <summary>
        /// Your own labels get the fixed "mine" title; a shared set gets its title in the current
        /// language.
        /// </summary>
        public string Title { get { return Pack.Mine ? Loc.Get("labels.tag.mine") : Loc.F("labels.tag.pack", Pack.Title(Loc.I.Lang)); } }
        public ObservableCollection<string> LineList { get { return Lines; } }
        public ICommand CloseCmd { get { return new Cmd(() => main.Dialog = null); } }
        public void Relocalize() { Fill(); RaiseAll(); }
    }

    /// <summary>One shared set on the settings page: shown, listed, or taken away again.</summary>
    public sealed class PackRowVm : Bindable
    {
        /// <summary>
        /// Set after construction by whoever creates the row. The members below dereference Pack
        /// and Main without checks.
        /// </summary>
        public LabelPack Pack;
        public MainVm Main;
        public SettingsVm Owner;

        public string Title { get { return Pack.Title(Loc.I.Lang); } }
        public string Info { get { return Loc.F("labels.pack.line", Pack.Labels.Count, Pack.Author ?? ""); } }
        /// <summary>
        /// Listing is possible only while no other dialog is open.
        /// </summary>
        public ICommand ShowCmd { get { return new Cmd(() => Main.Dialog = new LabelsListVm(Main, Pack), () => Main.Dialog == null); } }
        public ICommand RemoveCmd
        {
            get
            {
                return new Cmd(() =>
                {
                    // When RemovePack reports that nothing was removed, there is no refresh and no
                    // log entry.
                    if (!Main.S.Labels.RemovePack(Pack.Id)) return;
                    Main.S.LabelsChanged();
                    Log.Info("labels set removed: " + Pack.Id);
                    Main.Editor?.RaiseLabels();
                    Owner?.RaiseLabels();
                });
            }
        }
    }
}
