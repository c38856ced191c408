using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using ZoneModStudio.App.Ui;
using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Present;
using ZoneModStudio.Core.Table;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.App.Vm
{
    /// <summary>The editor's writes: every change goes into the open project as one history step.</summary>
    public sealed partial class EditorVm
    {
        private Project shownP;
        private Dictionary<string, EditEntry> edits = new Dictionary<string, EditEntry>(StringComparer.Ordinal);
        private Dictionary<string, EditEntry> disabled = new Dictionary<string, EditEntry>(StringComparer.Ordinal);
        // The copies question, answered once per field for the session: true takes the copies along.
        private readonly Dictionary<string, bool> inherit = new Dictionary<string, bool>(StringComparer.Ordinal);
        private bool undoneSinceOpen;

        /// <summary>The project's edits by key, as they stood after the last change.</summary>
        public Dictionary<string, EditEntry> EditsByKey { get { return edits; } }
        /// <summary>The switched-off edits by key.</summary>
        public Dictionary<string, EditEntry> DisabledByKey { get { return disabled; } }

        /// <summary>The undo record of the open project; null without one, or while it has no file.</summary>
        public ProjectHistory History { get; private set; }
        public bool CanUndo { get { return History != null && History.CanUndo; } }
        public bool CanRedo { get { return History != null && History.CanRedo; } }

        /// <summary>The project changed, or another one is open: everything shown follows it.</summary>
        public void ProjectChanged()
        {
            if (!ReferenceEquals(shownP, P))
            {
                FlushHistory();
                shownP = P;
                History = P == null ? null : ProjectHistory.Open(P);
                if (History != null && History.Problem != null) Log.Warn("history: " + History.Problem);
                inherit.Clear();
                undoneSinceOpen = false;
                if (P == null) { Compare = null; back.Clear(); }
            }
            Reindex();
            card?.Refresh();
            compare?.Rebuild();
            table?.ProjectChanged();
            MarkResults();
            RefreshOwnHits();
            foreach (GoalTileVm t in GoalTiles) t.RaiseAll();
            foreach (RecentVm r in Recent) r.Current = P != null && string.Equals(r.Path, P.FilePath, StringComparison.OrdinalIgnoreCase);
            RaiseInstallState();
            RaiseMany("CanUndo", "CanRedo", "PendingCount", "HasPendingInput");
            Cmd.Requery();
        }

        private void Reindex()
        {
            edits = new Dictionary<string, EditEntry>(StringComparer.Ordinal);
            disabled = new Dictionary<string, EditEntry>(StringComparer.Ordinal);
            if (P == null) return;
            foreach (EditEntry e in P.Edits) edits[e.Key] = e;
            foreach (EditEntry e in P.Disabled) disabled[e.Key] = e;
        }

        // ---- history ----------------------------------------------------

        /// <summary>
        /// Records what changed since the snapshot as one step and saves the project; a change the
        /// history does not cover (records, assets) is saved all the same.
        /// </summary>
        public void Commit(Snapshot before, string type, JObject args, string mergeKey = null)
        {
            if (P == null || P.ReadOnly) return;
            HistoryAct act = History == null ? null : History.Commit(before, type, args, mergeKey);
            if (act == null) P.Save();
            Reindex();
            Main.ProjectSaved();
            Main.HistoryChanged();
            RaiseMany("CanUndo", "CanRedo");
        }

        public void FlushHistory()
        {
            try { History?.Flush(); } catch (Exception ex) { Log.Warn("history not written: " + ex.Message); }
        }

        public void Undo()
        {
            if (!CanUndo) return;
            try
            {
                HistoryAct a = History.Undo();
                if (a == null) return;
                string label = ActLabel(a);
                Log.Info("undone: " + a.Type + " #" + a.Seq);
                // The first undo of a step read back from disk says what it takes back and when.
                if (a.FromLog && !undoneSinceOpen)
                    Main.Toast("done", "hist.toast.undone", new object[] { label, HistoryText.When(a.Utc, Loc.I.Lang) }, null, null, "status");
                undoneSinceOpen = true;
                Main.ProjectChanged();
                Main.HistoryChanged();
                Main.SetStatus("ui.status.undone", label);
            }
            catch (Exception ex) { Main.ShowError(ex); }
        }

        public void Redo()
        {
            if (!CanRedo) return;
            try
            {
                HistoryAct a = History.Redo();
                if (a == null) return;
                Log.Info("redone: " + a.Type + " #" + a.Seq);
                Main.ProjectChanged();
                Main.HistoryChanged();
                Main.SetStatus("ui.status.redone", ActLabel(a));
            }
            catch (Exception ex) { Main.ShowError(ex); }
        }

        /// <summary>Walks the history to an absolute position: 0 is the base.</summary>
        public void JumpTo(int target)
        {
            if (History == null) return;
            try
            {
                if (!History.JumpTo(target)) return;
                Log.Info("history: jumped to step " + target);
                Main.ProjectChanged();
                Main.HistoryChanged();
            }
            catch (Exception ex) { Main.ShowError(ex); }
        }

        /// <summary>One history step said in the reader's language, records by their shown names.</summary>
        public string ActLabel(HistoryAct a)
        {
            if (a == null) return "";
            return HistoryText.Label(a, Loc.I.Lang, r => { Record rec = Gi == null ? null : Gi.Get(r); return rec == null ? null : Labels.Display(rec); });
        }

        // ---- typed values -----------------------------------------------

        private FieldRowVm PendingRow { get { return card == null ? null : card.PendingRow(); } }

        /// <summary>Values typed on the card and not yet applied.</summary>
        public int PendingCount { get { return card == null ? 0 : card.AllRows().Count(r => r.Dirty) + (card.SelDirty ? 1 : 0); } }
        public bool HasPendingInput { get { return PendingCount > 0; } }

        /// <summary>
        /// Applies what is typed, as Enter would. False while anything typed stays unapplied: a
        /// refused value, or a question (a name for the mod, the copies) still to be answered.
        /// </summary>
        public bool CommitPending()
        {
            if (card == null) return true;
            if (card.SelDirty)
            {
                card.ApplySel();
                if (card.SelDirty) return false;
            }
            foreach (FieldRowVm r in card.AllRows().Where(x => x.Dirty).ToList())
            {
                r.Apply();
                if (r.Dirty) return false;
            }
            return true;
        }

        /// <summary>Esc on a typed value: its row shows the applied value again. False when nothing was typed.</summary>
        public bool RevertPending()
        {
            FieldRowVm row = PendingRow;
            if (row == null) return false;
            row.Revert();
            return true;
        }

        /// <summary>Applying what is typed would ask first: for the mod's name, or about the copies.</summary>
        public bool PendingNeedsQuestion()
        {
            if (!HasPendingInput) return false;
            if (P == null) return true;
            FieldRowVm row = PendingRow;
            return row != null && AsksCopies(row.F.Record, row.F.Path);
        }

        /// <summary>What waits, for the log: the record, the field and the typed text.</summary>
        public string PendingDescription()
        {
            FieldRowVm row = PendingRow;
            if (row != null) return row.F.Record.Ref + "/" + row.F.PathText + " '" + row.Input + "'";
            return card != null && card.SelDirty ? card.SelNode.RecordRef + "/" + card.SelNode.PathText + " '" + card.SelInput + "'" : "";
        }

        /// <summary>The field's label and the typed text, as the close question shows them.</summary>
        public string[] PendingShown()
        {
            FieldRowVm row = PendingRow;
            if (row != null) return new[] { row.Label, row.Input };
            return card != null && card.SelDirty ? new[] { card.SelNode.PathText, card.SelInput } : new[] { "", "" };
        }

        /// <summary>The window is left: a value that needs no question is applied as on Enter.</summary>
        public void ApplyOnLeave()
        {
            if (!HasPendingInput) return;
            if (P == null) { Log.Info("window left; no mod yet; the value waits"); return; }
            if (PendingNeedsQuestion()) { Log.Info("window left; the typed value needs a choice first; it waits"); return; }
            Log.Info("window left; the typed value is applied as on Enter");
            CommitPending();
        }

        /// <summary>Back in the window: a waiting value that needs a choice asks now; otherwise its row is shown.</summary>
        public void ReturnToPending()
        {
            if (!HasPendingInput) return;
            if (P != null && PendingNeedsQuestion())
            {
                Log.Info("window back; the waiting value needs a choice, so Studio asks now");
                CommitPending();
                return;
            }
            Log.Info("window back; Studio points to the waiting value");
            ShowPending();
        }

        /// <summary>Brings the row with the waiting value on screen.</summary>
        public void ShowPending()
        {
            Main.GoEditor();
            FieldRowVm row = PendingRow;
            if (row != null) RequestScroll(row);
        }

        // ---- writing one field ------------------------------------------

        /// <summary>
        /// Writes what was typed into one field: a number in the field's unit or a relative form.
        /// Without a mod a value other than the game's asks for one first; a record whose copies
        /// hold the same game value asks whether they change along. The verdict goes to the sink.
        /// </summary>
        public void Apply(Record r, List<string> path, string fieldId, string input, IFieldSink sink,
            string label = null, string shownOld = null, string mergeKey = null, string alsoNames = null)
        {
            if (r == null || Gi == null || input == null) return;
            if (P == null)
            {
                string vanilla = GameValue(r, path);
                if (vanilla != null && SameAsGame(r, path, fieldId, input, vanilla))
                {
                    sink?.FieldError(null);
                    sink?.FieldNote(Loc.Get("ui.field.sameasgame"));
                    Main.SetStatusQuiet("ui.field.sameasgame");
                    Log.Info(r.Ref + "/" + string.Join("/", path.ToArray()) + ": same as the game value " + vanilla + "; no mod was created");
                    return;
                }
                Main.NewProject(() => Apply(r, path, fieldId, input, sink, label, shownOld, mergeKey, alsoNames));
                return;
            }
            if (P.ReadOnly) { sink?.FieldError(Loc.Get("tbl.readonly")); return; }
            bool? copies = Copies(r, path, sink, () => Apply(r, path, fieldId, input, sink, label, shownOld, mergeKey, alsoNames));
            if (copies == null) return;
            Write(r, path, fieldId, sink, mergeKey, null, () => EditService.Set(P, Gi, r, path, fieldId, input, copies.Value));
        }

        /// <summary>Writes a literal taken from another record, and says so in a toast.</summary>
        public void ApplyLiteral(Record r, List<string> path, string fieldId, string literal, string sourceRef,
            string toastKey, object[] toastArgs, bool inheritors)
        {
            if (r == null || P == null || Gi == null || P.ReadOnly) return;
            if (Write(r, path, fieldId, null, null, null, () => EditService.SetLiteral(P, Gi, r, path, fieldId, literal, inheritors, sourceRef)) && toastKey != null)
                Main.Toast("done", toastKey, toastArgs, "ui.act.undo", Undo, "take");
        }

        /// <summary>
        /// Puts back the value a field had in an earlier game build; the edit remembers it came from
        /// there, and the history names the build.
        /// </summary>
        public void ApplyPrepatch(Record r, List<string> path, string fieldId, string literal, string build, string key16,
            IFieldSink sink, string label, string shownOld, string shownNew)
        {
            if (r == null || Gi == null) return;
            if (P == null) { Main.NewProject(() => ApplyPrepatch(r, path, fieldId, literal, build, key16, sink, label, shownOld, shownNew)); return; }
            if (P.ReadOnly) return;
            bool? copies = Copies(r, path, sink, () => ApplyPrepatch(r, path, fieldId, literal, build, key16, sink, label, shownOld, shownNew));
            if (copies == null) return;
            Log.Info("pre-patch value: " + r.Ref + "/" + string.Join("/", path.ToArray()) + " = " + literal + " (" + build + ", " + key16 + ")");
            if (Write(r, path, fieldId, sink, null, build, () => EditService.SetLiteral(P, Gi, r, path, fieldId, literal, copies.Value, "prepatch")))
                Main.Toast("done", "ui.toast.prepatch", new object[] { label, shownOld, shownNew }, "ui.act.undo", Undo, "prepatch");
        }

        private bool Write(Record r, IList<string> path, string fieldId, IFieldSink sink, string mergeKey, string prepatch, Func<SetResult> set)
        {
            Snapshot before = Snapshot.Of(P);
            string key = Key(r, path);
            EditEntry old = P.FindEdit(key);
            string where = r.Ref + "/" + string.Join("/", path.ToArray());
            SetResult res;
            try { res = set(); }
            catch (ZmsException ex) { before.RestoreInto(P); Log.Info("value refused for " + where + ": " + ex.Code); sink?.FieldError(ValueErrorText(ex.Code)); return false; }
            catch (ArgumentException ex) { before.RestoreInto(P); Log.Info("value refused for " + where + ": " + ex.Message); sink?.FieldError(ValueErrorText(ex.Message)); return false; }
            foreach (string w in res.Warnings) Log.Info("edit " + where + ": " + w);
            if (res.Added.Count == 0 && res.Removed.Count == 0)
            {
                sink?.FieldError(null);
                if (old == null)
                {
                    sink?.FieldNote(Loc.Get("ui.field.sameasgame"));
                    Main.SetStatusQuiet("ui.field.sameasgame");
                }
                return true;
            }
            EditEntry now = res.Added.FirstOrDefault(e => e.Key == key);
            JObject args = new JObject();
            args["field"] = fieldId ?? (now == null ? null : now.Raw.Str("fieldId"));
            args["ref"] = r.Ref;
            args["old"] = old == null ? res.Vanilla : old.Value;
            args["new"] = now == null ? res.Vanilla : now.Value;
            args["n"] = (long)(res.Added.Count + res.Removed.Count);
            if (prepatch != null) args["prepatch"] = prepatch;
            Commit(before, "set", args, mergeKey);
            Log.Info("edit " + where + " = " + (now == null ? "the game value" : now.Value) + (res.Added.Count > 1 ? " and " + (res.Added.Count - 1) + " inheritor(s)" : ""));
            sink?.FieldError(null);
            Main.ProjectChanged();
            Main.SetStatus(now == null ? "ui.status.backtogame" : Main.ProjectOutdatedInGame ? "ui.status.savedold" : "ui.status.saved");
            return true;
        }

        private string GameValue(Record r, IList<string> path)
        {
            CfgNode t = Gi.Tree(r);
            CfgNode n = t == null ? null : t.Find(path);
            return n == null || n.Kids != null ? null : n.Value;
        }

        // The typed text writes the same literal as the game's own value.
        private static bool SameAsGame(Record r, IList<string> path, string fieldId, string input, string vanilla)
        {
            FieldDef def = fieldId != null ? FieldCatalog.Get(fieldId, r.Group) : FieldCatalog.ByPath(r.Group, new List<string>(path));
            string kind = ValueLexer.KindOf(vanilla);
            double v;
            string err;
            if (RelativeInput.Parse(input, kind, Loc.I.Lang) is RelativeInput rel && rel.Relative) return false;
            if (!NumberInput.TryParse(input, kind, Loc.I.Lang, out v, out err)) return false;
            if (kind == "bool") return (v != 0) == string.Equals(vanilla.Trim(), "true", StringComparison.OrdinalIgnoreCase);
            try
            {
                double stored = def != null && def.Converter != null ? NumberInput.FromDisplay(def.Converter, v) : v;
                return ValueLexer.Scalar(ValueLexer.Render(kind, stored)) == ValueLexer.Scalar(vanilla);
            }
            catch (Exception) { return false; }
        }

        // The records under this one that still hold its game value of the field, by name.
        private List<Record> CopiesHolding(Record r, IList<string> path)
        {
            string vanilla = GameValue(r, path);
            var list = new List<Record>();
            if (vanilla == null) return list;
            foreach (Record d in Gi.Descendants(r))
            {
                if (d.Group != r.Group) continue;
                CfgNode t = Gi.Tree(d);
                CfgNode n = t == null ? null : t.Find(path);
                if (n != null && n.Kids == null && n.Value == vanilla) list.Add(d);
            }
            return list;
        }

        private bool AsksCopies(Record r, IList<string> path)
        {
            return !inherit.ContainsKey(Key(r, path)) && CopiesHolding(r, path).Count > 0;
        }

        /// <summary>
        /// Whether the copies change along: known, or no copies hold the value; null while the
        /// question is shown, which runs again once answered.
        /// </summary>
        private bool? Copies(Record r, IList<string> path, IFieldSink sink, Action again)
        {
            string key = Key(r, path);
            bool known;
            if (inherit.TryGetValue(key, out known)) return known;
            List<Record> copies = CopiesHolding(r, path);
            if (copies.Count == 0) return false;
            MessageVm m = new MessageVm { TitleKey = "ui.inherit.title", TextKey = "ui.inherit.text", Kind = "info", Id = "inheritors",
                TextArgs = new object[] { Labels.Display(r), copies.Count } };
            var names = new List<string>();
            foreach (Record c in copies)
            {
                string n = Labels.Display(c);
                // Two copies of one name are told apart by what they are.
                if (copies.Count(x => Labels.Display(x) == n) > 1 || n == Labels.Display(r)) n += " (" + Labels.Role(Gi, c, r) + ")";
                if (Main.Technical) n += " · " + c.Key;
                names.Add(n);
            }
            foreach (string n in names.Take(12)) m.Items.Add(n);
            if (names.Count > 12) m.Items.Add(Loc.F("ui.inherit.more", names.Count - 12));
            m.Actions.Add(new ActionVm("ui.inherit.only", () => { inherit[key] = false; Main.Dialog = null; again(); }, "InheritOnly", "primary"));
            m.Actions.Add(new ActionVm("ui.inherit.also", () => { inherit[key] = true; Main.Dialog = null; again(); }, "InheritAlso"));
            Action cancel = () => { Main.Dialog = null; sink?.FieldError(null); Log.Info("the copies question was cancelled; nothing written"); };
            m.Actions.Add(new ActionVm("ui.act.cancel", cancel, "InheritCancel"));
            m.OnEscape = cancel;
            Log.Info(r.Ref + ": " + copies.Count + " copy(ies) hold the same game value; asking");
            Main.ShowMessage(m);
            return null;
        }

        // ---- several edits at once --------------------------------------

        /// <summary>Takes edits back to the game's values; label and original name a single field for the status line.</summary>
        public void ResetKeys(List<string> keys, string label = null, string original = null)
        {
            if (P == null || P.ReadOnly || keys == null || keys.Count == 0) return;
            Snapshot before = Snapshot.Of(P);
            EditEntry one = keys.Count == 1 ? P.FindEdit(keys[0]) : null;
            int n = Switches.ResetEnabled(P, keys);
            if (n == 0) return;
            Commit(before, "reset", Targeted(one, n));
            Log.Info("reset " + n + " change(s) to the game value");
            Main.ProjectChanged();
            Main.SetStatus("ui.status.reset", label ?? Fmt.Changes(n), original ?? "");
        }

        /// <summary>Takes every edit back, the switched-off ones too.</summary>
        public void ResetAllWithParked()
        {
            if (P == null || P.ReadOnly) return;
            Snapshot before = Snapshot.Of(P);
            int n = Switches.ResetAll(P, true);
            if (n == 0) return;
            Commit(before, "reset", Targeted(null, n));
            Log.Info("reset all: " + n + " change(s), switched-off ones included");
            Main.ProjectChanged();
            Main.SetStatus("ui.status.reset", Fmt.Changes(n), "");
        }

        /// <summary>Switches edits off, keeping their values, or back on; the number switched.</summary>
        public int SwitchKeys(List<string> keys, bool on, string reason, string note, bool toast)
        {
            if (P == null || P.ReadOnly || keys == null || keys.Count == 0) return 0;
            Snapshot before = Snapshot.Of(P);
            EditEntry one = keys.Count == 1 ? (on ? P.FindDisabled(keys[0]) : P.FindEdit(keys[0])) : null;
            var refused = new Dictionary<string, string>(StringComparer.Ordinal);
            int n = on ? Switches.On(P, keys, Gi, refused) : Switches.Off(P, keys, reason, note);
            if (n > 0)
            {
                Commit(before, on ? "on" : "off", Targeted(one, n));
                Log.Info((on ? "switched on " : "switched off (" + reason + ") ") + n + " change(s)");
                Main.ProjectChanged();
                if (toast) Main.Toast("done", on ? "off.toast.on" : "off.toast.off", new object[] { n }, "ui.act.undo", Undo, "switch");
            }
            if (refused.Count > 0 && toast)
                Main.Toast("caution", "off.toast.refused", new object[] { refused.Count, HistoryText.Refusal(refused.Values.First(), Loc.I.Lang) }, null, null, "switchrefused");
            return n;
        }

        /// <summary>Exchanges a field's edit with its switched-off variant.</summary>
        public void SwapKey(string key)
        {
            if (P == null || P.ReadOnly) return;
            Snapshot before = Snapshot.Of(P);
            EditEntry e = P.FindEdit(key);
            string why;
            if (!Switches.Swap(P, key, Gi, out why))
            {
                if (why != null) Main.Toast("caution", "off.toast.refused", new object[] { 1, HistoryText.Refusal(why, Loc.I.Lang) }, null, null, "switchrefused");
                return;
            }
            JObject args = new JObject();
            args["field"] = e == null ? null : e.Raw.Str("fieldId");
            args["ref"] = e == null ? null : e.Layer + ":" + e.Group + ":" + e.Root;
            Commit(before, "swap", args);
            Main.ProjectChanged();
        }

        private static JObject Targeted(EditEntry one, int n)
        {
            JObject args = new JObject();
            args["n"] = (long)n;
            if (one != null)
            {
                args["field"] = one.Raw.Str("fieldId");
                args["ref"] = one.Layer + ":" + one.Group + ":" + one.Root;
                args["value"] = one.Value;
                args["vanilla"] = one.Vanilla;
            }
            return args;
        }

        /// <summary>A switched-off variant named for a list: its record, field and value.</summary>
        public string VariantName(EditEntry e)
        {
            Record r = Gi == null ? null : Gi.Get(e.Layer, e.Group, e.Root);
            string field = e.Raw.Str("fieldId");
            return (r != null ? Labels.Display(r) : e.Root) + " · " + EditNames.FieldLabel(field, e.Path) + " " + HistoryText.Value(e.Value, field, Loc.I.Lang);
        }

        /// <summary>Moves weapon magazine sizes the game does not read onto the magazine itself.</summary>
        public void MoveToMagazine(List<EditEntry> moving, string from)
        {
            if (P == null || P.ReadOnly || Gi == null || moving == null) return;
            var keys = new HashSet<string>(moving.Where(e => e != null).Select(e => e.Key), StringComparer.Ordinal);
            List<MagazineMoveItem> items = MagazineMove.Find(P, Gi).Where(x => keys.Contains(x.Edit.Key)).ToList();
            if (items.Count == 0) return;
            Snapshot before = Snapshot.Of(P);
            MagazineMoveResult res = MagazineMove.Apply(P, Gi, items);
            MagazineMoveItem conflict = res.Skipped.FirstOrDefault(x => x.State == MagazineMoveItem.ConflictEdited);
            if (conflict != null)
                Main.Toast("caution", "mag.toast.conflict.edited", new object[] { MainVm.MagazineNoticeName(Gi, conflict), Fmt.Raw(conflict.MagazineEdited, "int") }, null, null, "magmove");
            if (res.Moved == 0 && res.Removed == 0) return;
            MagazineMoveItem first = items.First(x => x.CanMove);
            JObject args = new JObject();
            args["moved"] = (long)res.Moved;
            args["n"] = (long)(res.Moved + res.Removed);
            if (res.Removed == 1) { args["ref"] = first.Magazine.Ref; args["value"] = first.Value; }
            Commit(before, "magmove", args);
            Log.Info("magazine move (" + from + "): " + res.Moved + " magazine(s) set, " + res.Removed + " weapon change(s) taken out");
            Main.ProjectChanged();
            if (res.Removed == 1) Main.Toast("done", "mag.toast.moved.one", new object[] { MainVm.MagazineNoticeName(Gi, first), Fmt.Raw(first.Value, "int") }, "ui.act.undo", Undo, "magmove");
            else Main.Toast("done", "mag.toast.moved", new object[] { res.Removed }, "ui.act.undo", Undo, "magmove");
        }

        /// <summary>Writes the checked rows of a make-like plan as one step.</summary>
        public void ApplyMakeLike(MakeLikePlan plan, string toastKey, params object[] toastArgs)
        {
            if (plan == null || P == null || P.ReadOnly || Gi == null) return;
            Snapshot before = Snapshot.Of(P);
            List<SetResult> res;
            try { res = plan.Apply(P, Gi); }
            catch (ZmsException ex) { before.RestoreInto(P); Main.ShowError(ex); return; }
            int n = res.Sum(x => x.Added.Count + x.Removed.Count);
            if (n == 0) return;
            JObject args = new JObject();
            args["ref"] = plan.Compare.A.Ref;
            args["from"] = plan.Compare.B.Ref;
            args["n"] = (long)n;
            Commit(before, "makelike", args);
            Log.Info("make-like: " + plan.Compare.A.Ref + " like " + plan.Compare.B.Ref + ", " + n + " change(s)");
            Main.ProjectChanged();
            Main.Toast("done", toastKey, toastArgs, "ui.act.undo", Undo, "makelike");
        }

        /// <summary>Applies a mod text; from its linked file the link is told by the caller.</summary>
        public void ApplyText(TextPlan plan, bool fromFile)
        {
            if (plan == null || P == null || P.ReadOnly || Gi == null) return;
            Snapshot before = Snapshot.Of(P);
            Main.TextApplying = true;
            try
            {
                ModText.Apply(plan, P, Gi);
                JObject args = new JObject();
                args["n"] = (long)plan.Changes.Count;
                Commit(before, "text", args);
                Log.Info("mod text applied" + (fromFile ? " from its file" : "") + ": " + plan.Changes.Count + " change(s)");
                Main.ProjectChanged();
            }
            catch (Exception ex) { before.RestoreInto(P); Main.ShowError(ex); }
            finally { Main.TextApplying = false; }
        }

        /// <summary>The weapon's damage bar follows its edited damage, or a followed bar goes back.</summary>
        public void ApplyBarFollow(BarOffer o)
        {
            if (o == null || P == null || P.ReadOnly || Gi == null) return;
            // A bar already followed once is shown rather than written again.
            FieldRowVm bar = card == null ? null : card.AllRows().FirstOrDefault(x => x.Key == o.BarKey);
            if (o.Again && bar != null) { RequestScroll(bar); return; }
            var path = new List<string> { "DamageUI" };
            if (o.Kind == InGame.OfferRevert) { ResetKeys(new List<string> { o.BarKey }); return; }
            if (o.Kind == InGame.OfferSwitchOff) { SwitchKeys(new List<string> { o.BarKey }, false, Switches.ReasonUser, null, true); return; }
            string literal = ValueLexer.Render(ValueLexer.KindOf(GameValue(o.Settings, path) ?? "0.0"), o.NewUi);
            Write(o.Settings, path, null, null, null, null, () => EditService.SetLiteral(P, Gi, o.Settings, path, null, literal, false, InGame.Follow));
        }

        public void DismissBarFollow(BarOffer o)
        {
            if (o == null || P == null || P.ReadOnly) return;
            InGame.Dismiss(P, o.DismissKey);
            try { P.Save(); } catch (Exception ex) { Main.ShowError(ex); return; }
            Log.Info("bar offer dismissed: " + o.DismissKey);
            card?.Refresh();
        }

        // ---- the table --------------------------------------------------

        private TableVm table;
        public TableVm Table { get { return table; } private set { if (Set(ref table, value, "Table")) { RaiseArea(); RaiseTableWide(); } } }
        public bool HasTable { get { return table != null; } }
        /// <summary>The table takes the whole page; the search column folds away.</summary>
        public bool TableWide { get { return table != null && table.Wide; } }
        public void RaiseTableWide() { Raise("TableWide"); }
        private bool tableCompact;
        /// <summary>Set by the view from the page width.</summary>
        public bool TableCompact { get { return tableCompact; } set { if (Set(ref tableCompact, value, "TableCompact")) table?.CompactChanged(); } }

        /// <summary>Opens the table of a row set (the last one without), on a record.</summary>
        public void OpenTable(RowSet set, Record focus)
        {
            if (Gi == null || !CommitPending()) return;
            if (card != null) back.Push(card.Rec);
            Compare = null; Sheet = null; Card = null;
            TableVm t = new TableVm(this, set, focus);
            Table = t;
            Log.Info("table opened: " + t.Set.Id + (focus == null ? "" : " at " + focus.Ref));
            if (!t.RestoreLastView()) t.Reload();
            Raise("HasBack");
        }

        /// <summary>Opens the table with a column set's rows and columns.</summary>
        public void OpenTableWith(ColumnPreset p)
        {
            if (p == null || Gi == null) return;
            OpenTable(new RowSet { Kind = p.Rows, Class = p.Class }, null);
            table?.ApplyPreset(p);
        }

        public void CloseTable()
        {
            if (table == null) return;
            Table = null;
            if (back.Count > 0) Back();
        }

        /// <summary>Another project under the table: it is built again on the same rows.</summary>
        public void TableDataChanged()
        {
            if (table == null) return;
            TableVm t = new TableVm(this, table.Set, table.From);
            Table = t;
            t.Reload();
        }

        /// <summary>Writes a table plan (a paste, a fill, a file) as one step.</summary>
        public void ApplyTable(TablePlan plan, string fileName)
        {
            if (plan == null || Gi == null) return;
            if (P == null) { Main.NewProject(() => ApplyTable(plan, fileName)); return; }
            if (P.ReadOnly) { Main.Toast("caution", "tbl.readonly", null, null, null, "table"); return; }
            Snapshot before = Snapshot.Of(P);
            TableApplyResult res;
            try { res = TablePlanner.Apply(P, Gi, plan); }
            catch (Exception ex) { before.RestoreInto(P); Main.ShowError(ex); return; }
            JObject args = new JObject();
            args["source"] = plan.Source;
            args["n"] = (long)res.Changed;
            if (fileName != null) args["file"] = fileName;
            if (plan.Op != null) { args["op"] = plan.Op; args["operand"] = plan.Operand; }
            if (plan.From != null) args["from"] = plan.From;
            Commit(before, "table", args);
            Log.Info("table " + plan.Source + (fileName == null ? "" : " «" + fileName + "»") + ": " + res.Stored + " stored, "
                + res.Removed + " back to the game, " + res.Reset + " reset, " + res.Refused + " refused; one history step");
            Main.ProjectChanged();
            if (res.Changed > 0) Main.Toast("done", "tbl.toast.applied", new object[] { Fmt.Changes(res.Changed) }, "ui.act.undo", Undo, "table");
        }

        /// <summary>A table file is being read and planned, behind its busy sheet.</summary>
        public bool ImportRunning { get; private set; }
        /// <summary>Holds the read this long, so a self-check run sees the busy sheet before a small file is read.</summary>
        public static int SmokeImportDelayMs;

        /// <summary>
        /// Reads a table file back into a preview of what it changes. The read runs off the
        /// window's thread behind a busy sheet that can be cancelled.
        /// </summary>
        public async void ImportFile(string path)
        {
            if (path == null || Gi == null || ImportRunning || !CommitPending()) return;
            string name = Path.GetFileName(path);
            bool cancelled = false;
            var busy = new TableBusyVm(Main, "ui.busy.opening", name, () => { cancelled = true; Main.Dialog = null; });
            Main.Dialog = busy;
            ImportRunning = true; Raise("ImportRunning");
            TableContext ctx = Context();
            TablePlan plan = null;
            Exception fail = null;
            int hold = SmokeImportDelayMs;
            try { plan = await Task.Run(() => { if (hold > 0) Thread.Sleep(hold); return TableImport.Plan(TableFile.Read(path), ctx); }); }
            catch (Exception ex) { fail = ex; }
            ImportRunning = false; Raise("ImportRunning");
            if (cancelled) { Log.Info("table import cancelled: " + name); return; }
            if (Main.Dialog == busy) Main.Dialog = null;
            if (fail is TableFileException tf) Main.Toast("caution", "tbl.edit.error", new object[] { TableSheets.FileError(tf) }, null, null, "tableimport");
            else if (fail is IOException || fail is UnauthorizedAccessException) Main.Toast("caution", "tbl.edit.error", new object[] { Loc.F("timp.err.read", fail.Message) }, null, null, "tableimport");
            else if (fail != null) Main.ShowError(fail);
            else ShowPlan(plan, "file", name, null);
        }

        /// <summary>Plans a keyed table (a file, or a paste of one) and shows the preview.</summary>
        public void ImportPlan(TableFile file, string source, string note)
        {
            if (file == null || Gi == null || !CommitPending()) return;
            ShowPlan(TableImport.Plan(file, Context()), source, file.FileName, note);
        }

        private TableContext Context()
        {
            return new TableContext { Gi = Gi, P = P, History = History, Roots = Main.S.Roots, Lang = Loc.I.Lang,
                Names = (r, lang) => Labels.Display(r, lang), Sources = table == null ? null : table.LoadedSources };
        }

        private void ShowPlan(TablePlan plan, string source, string fileName, string note)
        {
            plan.Source = source;
            plan.FileName = fileName;
            Log.Info("table import (" + source + "): " + plan.ApplyCount + " change(s), " + plan.Errors.Count + " error(s)"
                + (plan.HardError != null ? ", refused: " + plan.HardError : ""));
            Main.Dialog = new ImportPreviewVm(this, plan, note);
        }

        public void PickTableImport()
        {
            string path = Native.PickFile(Main.Owner, Loc.Get("timp.open"), "Excel, CSV (*.xlsx;*.csv;*.tsv)|*.xlsx;*.csv;*.tsv", null);
            if (path != null) ImportFile(path);
        }
        public ICommand TableImportCmd { get { return new Cmd(PickTableImport, () => Main.Dialog == null && Gi != null); } }

        /// <summary>The table file written last; the table offers to read it back.</summary>
        public string LastTableExport { get { return Main.S.Settings.Data.Str("table.lastExport"); } }
        public void TableExported(string path) { Main.S.Settings.Data["table.lastExport"] = path; Main.S.Save(); table?.ExportChanged(); }
    }
}
