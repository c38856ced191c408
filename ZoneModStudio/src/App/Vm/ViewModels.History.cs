using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using ZoneModStudio.App.Ui;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Patch;
using ZoneModStudio.Core.Present;
using ZoneModStudio.Core.Proof;
using ZoneModStudio.Core.Text;
using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Game;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Share;

namespace ZoneModStudio.App.Vm
{
    /// <summary>One act on the timeline, or one checkpoint. A checkpoint has no position — it is a set, not a step on the line.</summary>
    public sealed class HistoryRowVm : Bindable
    {
        public HistoryVm Owner;
        public HistoryAct Act;      // null for a checkpoint and for the base
        public HistoryPoint Point;  // null for an act and the base
        public int Index;         // the row's number into Acts — fixed, it does not move when something is undone
        public bool IsBase { get; set; }
        public bool InGame { get; set; }

        public bool IsPoint { get { return Point != null; } }
        public bool IsAct { get { return Act != null; } }
        /// <summary>The latest act still applied. Alone, it is what "the current state" means when nothing has been undone.</summary>
        public bool IsCurrent { get { return Act != null && Owner.Position == Index + 1 || IsBase && Owner.Position == 0; } }
        public bool IsUndone { get { return Act != null && Index >= Owner.Position; } }

        public string Time
        {
            get
            {
                var w = Act != null ? Act.When : Point != null ? Point.When : Owner.BaseTime;
                if (w == DateTime.MinValue) return "";
                var local = w.ToLocalTime();
                // Entries from today show only the time. Older entries add day and month. The
                // invariant culture keeps the format fixed whatever the UI language.
                return local.Date == DateTime.Now.Date ? local.ToString("HH:mm", CultureInfo.InvariantCulture) : local.ToString("dd.MM HH:mm", CultureInfo.InvariantCulture);
            }
        }

        /// <summary>What the row reads as: the fact it is. A checkpoint names what happened; an act is what the editor held.</summary>
        public string Label
        {
            get
            {
                if (IsBase) return Loc.Get("hist.base");
                if (Point != null) return HistoryText.PointLabel(Point, Loc.I.Lang);
                // Without an editor the act falls back to its raw Type as the label.
                return Owner.Main.Editor != null ? Owner.Main.Editor.ActLabel(Act) : Act.Type;
            }
        }

        /// <summary>Now / Undone — derived from how many acts are applied.</summary>
        public string StateText
        {
            get
            {
                if (IsCurrent) return Loc.Get("hist.now");
                if (IsUndone) return Loc.Get("hist.undone");
                return null;
            }
        }

        /// <summary>Has any state a player should be told about at a glance.</summary>
        public bool HasState { get { return StateText != null; } }

        public string Tip
        {
            get
            {
                if (Point != null) return Loc.F("hist.point.tip", Fmt.Changes(Point.Edits));
                return IsCurrent ? Loc.Get("hist.now.tip") : IsUndone ? Loc.Get("hist.forward.tip") : Loc.Get("hist.back.tip");
            }
        }
        public string Automation { get { return Time + " " + Label + (HasState ? ", " + StateText : "") + (InGame ? ", " + Loc.Get("hist.ingame") : ""); } }
        /// <summary>
        /// The base row jumps to 0 and an act row jumps to Index + 1, which re-applies everything
        /// up to and including that act. A checkpoint row opens the compare dialog instead of
        /// moving.
        /// </summary>
        public ICommand GoCmd { get { return new Cmd(delegate { if (IsBase) Owner.Jump(0); else if (Act != null) Owner.Jump(Index + 1); else if (Point != null) Owner.ComparePoint(Point); }, delegate { return !IsCurrent && Owner.Writable; }); } }
        public ICommand CompareCmd { get { return new Cmd(delegate { Owner.ComparePoint(Point); }, delegate { return Point != null; }); } }
        public ICommand RestoreCmd { get { return new Cmd(delegate { Owner.RestorePoint(Point); }, delegate { return Point != null && Owner.Writable; }); } }
        public ICommand RenameCmd { get { return new Cmd(delegate { Owner.RenamePoint(Point); }, delegate { return Point != null && Owner.Writable; }); } }
        /// <summary>
        /// Only checkpoints the player made by hand can be deleted.
        /// </summary>
        public ICommand DeleteCmd { get { return new Cmd(delegate { Owner.DeletePoint(Point); }, delegate { return Point != null && Point.Manual && Owner.Writable; }); } }
        public bool CanDelete { get { return Point != null && Point.Manual; } }
        /// <summary>Which row the ⋮ belongs to — the menu is opened on the row's BUTTON, so a player using it by sound still knows which point they are about to delete or restore.</summary>
        public string MenuName { get { return Loc.Get("ui.act.more") + ": " + Label; } }
    }

    /// <summary>The History drawer. Holds only the presentation of the current history; every number in it is read from the project.</summary>
    public sealed class HistoryVm : Bindable, IRelocalize
    {
        public readonly MainVm Main;
        public readonly ObservableCollection<HistoryRowVm> Rows = new ObservableCollection<HistoryRowVm>();
        public ObservableCollection<HistoryRowVm> RowList { get { return Rows; } }
        public DateTime BaseTime = DateTime.MinValue;
        public int Position;     // mirror of the editor's History.Position, so a row can ask IsUndone without reaching back.
        private bool onlyPoints; // which tab is shown

        public HistoryVm(MainVm m) { Main = m; Reload(); }

        private ProjectHistory H { get { return Main.Editor != null ? Main.Editor.History : null; } }
        /// <summary>
        /// Changes need an open project that is not read-only and a history that is present and not
        /// switched off.
        /// </summary>
        public bool Writable { get { return Main.S.Project != null && !Main.S.Project.ReadOnly && H != null && !H.Off; } }

        /// <summary>Whether THIS kind of entry is shown: all entries, or only checkpoints.</summary>
        public bool ShowAll { get { return !onlyPoints; } set { if (value && onlyPoints) { onlyPoints = false; Reload(); } } }
        public bool ShowPoints { get { return onlyPoints; } set { if (value && !onlyPoints) { onlyPoints = true; Reload(); } } }
        public bool IsEmpty { get { return Rows.Count == 0; } }
        /// <summary>The empty text matching the tab that is shown.</summary>
        public string EmptyText { get { return Loc.Get(onlyPoints ? "hist.empty.points" : "hist.empty"); } }

        /// <summary>Null when no checkpoint matches what is in the game.</summary>
        public string InGameLine { get; private set; }
        public bool HasInGameLine { get { return InGameLine != null; } }

        public void Reload()
        {
            Rows.Clear();
            InGameLine = null;
            var h = H;
            // With no history, or one not yet started, the drawer is empty at position 0.
            if (h == null || !h.Started) { Position = 0; RaiseAll(); return; }
            Position = h.Position;
            var installed = Main.InstalledEditsHash;
            var game = h.InGame(installed);
            var list = new List<HistoryRowVm>();
            // The checkpoints tab leaves acts out entirely, so no base row is added there either.
            if (!onlyPoints) for (int i = 0; i < h.Acts.Count; i++) list.Add(new HistoryRowVm { Owner = this, Act = h.Acts[i], Index = i });
            foreach (var p in h.Points) list.Add(new HistoryRowVm { Owner = this, Point = p, InGame = game != null && game.Id == p.Id });
            // Age, newest first, whatever the file order.
            list.Sort(delegate(HistoryRowVm a, HistoryRowVm b) {
                var wa = a.Act != null ? a.Act.When : a.Point.When; var wb = b.Act != null ? b.Act.When : b.Point.When;
                int c = wa.CompareTo(wb); if (c != 0) return c;
                if (a.Act == null || b.Act == null) return a.Act == null ? 1 : -1;   // an act before a checkpoint taken at the same time
                return a.Index.CompareTo(b.Index);
            });
            list.Reverse();
            foreach (var r in list) Rows.Add(r);
            // The project being started from — apply every act to reach now.
            if (!onlyPoints && h.Acts.Count > 0) { BaseTime = h.Acts[0].When; Rows.Add(new HistoryRowVm { Owner = this, IsBase = true, Index = -1 }); }
            if (game != null)
            {
                // Only entries in the "edits" list are counted toward the in-game line.
                int n = 0; foreach (var c in h.Compare(game.Id)) if (c.List == "edits") n++;
                InGameLine = Loc.F("hist.ingame.line", HistoryText.When(game.Utc, Loc.I.Lang), n);
            }
            RaiseAll();
            Cmd.Requery();
        }

        /// <summary>Walk to a point on the line: an absolute position.</summary>
        public void Jump(int target)
        {
            // If the pending field cannot be committed, the jump does not happen.
            if (Main.Editor == null || !Main.Editor.CommitPending()) return;   // a field still being edited is decided first
            Main.Editor.JumpTo(target);
            Reload();
        }

        public void ComparePoint(HistoryPoint p)
        {
            if (p == null) return;
            Main.Dialog = new PointCompareVm(Main, this, p);
        }

        /// <summary>Set the project to a checkpoint. Undoable and redoable as one act.</summary>
        public void RestorePoint(HistoryPoint p)
        {
            if (p == null || H == null) return;
            if (Main.Editor == null || !Main.Editor.CommitPending()) return;   // what is being typed is decided now
            try
            {
                // A null act means the project already matches the checkpoint, so nothing is
                // recorded to undo.
                var act = H.Restore(p.Id);
                Main.Dialog = null;   // close the drawer whether or not anything changed — the player asked to go
                if (act != null)
                {
                    Main.ProjectSaved();
                    Log.Info("checkpoint " + p.Id + " restored; mod " + Main.S.Project.ModName + " has " + Main.S.Project.EditCount + " change(s)");
                    Main.Toast("done", "hist.toast.restored", new object[] { HistoryText.PointLabel(p, Loc.I.Lang) }, "ui.act.undo", delegate { Main.Editor.Undo(); }, "restore");
                    // The point was taken against another game build — show the project panel.
                    if (p.Game != null && Main.S.Index != null && p.Game.Str("buildKey") != null && p.Game.Str("buildKey") != Main.S.Index.BuildKey) Main.ShowProjectPanel();
                }
                else Main.SetStatus("hist.status.same");
            }
            catch (Exception ex) { Main.ShowError(ex); }
            // This runs after errors too, so the drawer always reflects whatever state the restore
            // left behind.
            Main.ProjectChanged();
            Reload();
        }

        public void RenamePoint(HistoryPoint p)
        {
            if (p == null) return;
            Main.Dialog = new PointNameVm(Main, this, p);
        }

        public void DeletePoint(HistoryPoint p)
        {
            if (p == null || H == null || !p.Manual) return;
            // Asked first: the point vanishes from the record.
            var label = HistoryText.PointLabel(p, Loc.I.Lang);
            var m = new MessageVm { TitleKey = "hist.point.delete.title", TextKey = "hist.point.delete.text", TextArgs = new[] { (object)label }, Kind = "warn", Id = "pointdelete" };
            m.Actions.Add(new ActionVm("ui.act.cancel", delegate { Main.Dialog = null; }, "PointDeleteCancel"));
            // Reload runs even when Delete reports false, so the list is refreshed either way.
            m.Actions.Add(new ActionVm("hist.point.delete", delegate { Main.Dialog = null; if (H != null && H.Delete(p.Id)) { Log.Info("checkpoint " + p.Id + " deleted"); Main.SetStatus("hist.status.deleted", label); } Reload(); }, "PointDeleteOk", "danger"));
            Main.ShowMessage(m);
        }

        public ICommand SavePointCmd { get { return new Cmd(delegate { Main.Dialog = new PointNameVm(Main, this, null); }, delegate { return Writable; }); } }
        public ICommand UndoCmd { get { return Main.UndoCmd; } }
        public ICommand RedoCmd { get { return Main.RedoCmd; } }
        public ICommand CloseCmd { get { return new Cmd(delegate { Main.Drawer = null; }); } }
        /// <summary>
        /// Counts only checkpoints made by hand. With 2 of them the next default name uses 3.
        /// </summary>
        public int NextNumber { get { var h = H; return h != null ? h.Points.Count(x => x.Manual) + 1 : 1; } }
        public void Relocalize() { foreach (var r in Rows) r.RaiseAll(); Reload(); }
    }

    /// <summary>The dialog that names a new checkpoint, or renames one.</summary>
    public sealed class PointNameVm : Bindable, IRelocalize, IFocusFirst
    {
        private readonly MainVm main;
        private readonly HistoryVm owner;
        private readonly HistoryPoint point;  // null when making a new one
        private string name;

        public PointNameVm(MainVm m, HistoryVm owner, HistoryPoint p)
        {
            main = m; this.owner = owner; point = p;
            // Renaming starts from the point's current label; a new point gets a numbered default.
            name = p != null ? HistoryText.PointLabel(p, Loc.I.Lang) : Loc.F("hist.point.default", owner.NextNumber);
        }

        public string Title { get { return Loc.Get(point == null ? "hist.point.save.title" : "hist.point.rename.title"); } }
        /// <summary>
        /// Null is stored as empty so OkCmd's checks do not have to handle null.
        /// </summary>
        public string Name { get { return name; } set { if (Set(ref name, value ?? "")) Cmd.Requery(); } }
        public string FocusId { get { return "PointName"; } }
        public string Sub { get { return Loc.Get("hist.point.sub"); } }

        public ICommand OkCmd
        {
            get
            {
                return new Cmd(delegate {
                    // Names are trimmed and capped at 200 characters. A name that is blank after
                    // trimming does nothing and keeps the dialog open.
                    var n = (name ?? "").Trim();
                    var h = main.Editor != null ? main.Editor.History : null;
                    if (h == null || n.Length == 0) return;
                    if (point == null)
                    {
                        // What is being typed into the open field is committed BEFORE the snapshot is written.
                        if (main.Editor.CommitPending()) { var snap = h.Make("manual", n.Length > 200 ? n.Substring(0, 200) : n, null, GameOf(main)); Log.Info("checkpoint saved: " + (snap == null ? "-" : snap.Id)); main.Toast("done", "hist.toast.saved", new object[] { n }, null, null, "point"); }
                    }
                    else h.Rename(point.Id, n.Length > 200 ? n.Substring(0, 200) : n);
                    main.Dialog = null;
                    owner.Reload();
                }, delegate { return !string.IsNullOrWhiteSpace(name); });
            }
        }
        public ICommand CancelCmd { get { return new Cmd(delegate { main.Dialog = null; }); } }

        /// <summary>The game the point is taken against — its project version, exe16 and buildKey.</summary>
        public static JObject GameOf(MainVm m)
        {
            var g = m.S.Index;
            if (g == null) return null;
            // These keys are read back later; "buildKey" is compared against the index in
            // RestorePoint.
            return new JObject { ["projectVersion"] = g.ProjectVersion, ["exe16"] = ModShare.Exe16(g), ["buildKey"] = g.BuildKey };
        }
        public void Relocalize() { RaiseAll(); }
    }

    /// <summary>One change line for a compare.</summary>
    public sealed class PointRowVm : Bindable
    {
        public string Name { get; set; }
        public string Field { get; set; }
        public string Then { get; set; }
        public string Now { get; set; }
        public string Group { get; set; }
        /// <summary>
        /// A missing side shows as a dash, for example "— → 5" for a value that did not exist at
        /// the checkpoint.
        /// </summary>
        public string Change { get { return (Then ?? "—") + "  →  " + (Now ?? "—"); } }
        public string Automation { get { return Name + ", " + Field + ": " + Change; } }
    }

    public sealed class PointGroupVm : Bindable
    {
        public string Key;
        /// <summary>
        /// The title appends the row count, for example a group with 4 rows ends in " · 4".
        /// </summary>
        public string Title { get { return Loc.Get("hist.cmp." + Key) + " · " + Rows.Count; } }
        public readonly ObservableCollection<PointRowVm> Rows = new ObservableCollection<PointRowVm>();
        public ObservableCollection<PointRowVm> RowList { get { return Rows; } }
    }
}
