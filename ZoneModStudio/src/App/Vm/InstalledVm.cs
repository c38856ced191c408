/*
 * Builds the page shown after the user's own mod is installed. The static CheckLines helpers turn
 * the project's edits into grouped self-check lines, find descendant copies whose edited value is
 * still vanilla, and look for a ZoneCheats addon when the edited fields call for it. InstalledVm
 * holds the install outcome set by its caller and rebuilds its check lines and notes in Reload
 * from the project, the game index and those fields. Trial toggling and text rebuilding go through
 * the installer obtained from MainVm.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows.Input;
using ZoneModStudio.App.Ui;
using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Install;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Records;

namespace ZoneModStudio.App.Vm
{
    /// <summary>One self-check line: ONE group heading with its field names, then the place.</summary>
    public sealed class CheckLineVm : Bindable
    {
        public string Where { get; set; }
        public string Fields { get; set; }                 // pre-localized
        /// <summary>
        /// Example: Fields "A, B" and Where "X" display as "A, B — X".
        /// </summary>
        public string Text { get { return Fields + " — " + Where; } }
    }

    public static class CheckLines
    {
        /// <summary>Fields grouped by where to check them, so lines with the same place stay one.
        /// Order of first appearance kept.</summary>
        public static System.Collections.Generic.List<CheckLineVm> For(Project p)
        {
            // order keeps each place in first-seen order, because the dictionary gives no order
            // guarantee; fields maps a place to its distinct field names.
            var order = new System.Collections.Generic.List<string>();
            var fields = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<string>>(
                System.StringComparer.Ordinal);
            if (p == null) return new System.Collections.Generic.List<CheckLineVm>();
            foreach (EditEntry e in p.Edits)
            {
                FieldDef def = FieldOf(e);
                // An edit with no catalog field, or a field without a check text, goes under the
                // generic place, and an edit with no catalog field is listed by its raw path
                // instead of a label.
                string where = def == null ? null : (def.Check(Loc.I.Lang) ?? Loc.Get("ui.check.generic"));
                where = where ?? Loc.Get("ui.check.generic");
                string f = def == null ? e.PathText : def.Label(Loc.I.Lang);
                System.Collections.Generic.List<string> list;
                if (!fields.TryGetValue(where, out list)) { list = new System.Collections.Generic.List<string>(); fields[where] = list; order.Add(where); }
                // A field named twice for one place is listed once. Example: edits A at place X, B
                // at Y and C at X give two lines, "A, C — X" then "B — Y".
                if (!list.Contains(f)) list.Add(f);
            }
            var lines = new System.Collections.Generic.List<CheckLineVm>();
            foreach (string w in order) lines.Add(new CheckLineVm { Where = w, Fields = string.Join(", ", fields[w].ToArray()) });
            return lines;
        }

        /// <summary>Plus the check lines for the project's own items.</summary>
        public static System.Collections.Generic.List<CheckLineVm> For(Project p, GameIndex gi)
        {
            System.Collections.Generic.List<CheckLineVm> lines = For(p);
            // Each OwnChecks entry is a pair: index 0 becomes the field text, index 1 the place.
            foreach (string[] ln in OwnChecks.For(gi, p, Loc.I.Lang))
                lines.Add(new CheckLineVm { Fields = ln[0], Where = ln[1] });
            return lines;
        }

        /// <summary>
        /// Descendant copies of the same group whose edited value is still unchanged from the vanilla value,
        /// grouped by name and role (first three shown, the rest counted). Null when none.
        /// </summary>
        public static string UnchangedCopies(Project p, GameIndex gi)
        {
            if (p == null || gi == null) return null;
            // Keys of all edits, used to skip a descendant that already has its own edit for the
            // same path.
            var edited = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
            foreach (EditEntry e in p.Edits) edited.Add(e.Key);
            // Record ids already counted, so a descendant reached from several edits is counted
            // once.
            var counted = new System.Collections.Generic.HashSet<int>();
            var order = new System.Collections.Generic.List<string>();
            var counts = new System.Collections.Generic.Dictionary<string, int>(System.StringComparer.Ordinal);
            var names = new System.Collections.Generic.Dictionary<string, string[]>(System.StringComparer.Ordinal);
            int total = 0, scanned = 0;
            foreach (EditEntry e in p.Edits)
            {
                var o = e.Raw.Obj("origin");
                // Edits whose origin type is inheritor are skipped and do not count toward the
                // scan limit.
                if (o != null && o.Str("type") == "inheritor") continue;
                // Only the first 200 non-skipped edits are scanned, so the total covers just
                // those.
                if (++scanned > 200) break;   // a huge project must not stall the page
                Record anchor = gi.Get(e.Layer, e.Group, e.Root);
                if (anchor == null) continue;
                foreach (Record r in gi.Descendants(anchor))
                {
                    if (r.Group != anchor.Group || counted.Contains(r.Id)) continue;
                    // The descendant's key is built as pack|bin|key|path and compared with the
                    // edit keys.
                    if (edited.Contains(r.Pack + "|" + r.Bin + "|" + r.Key + "|" + e.PathText)) continue;
                    CfgNode n = gi.Tree(r);
                    CfgNode leaf = n == null ? null : n.Find(e.Path);
                    // A descendant counts only if the edited path resolves to a leaf (no children)
                    // whose value equals the edit's vanilla value exactly, compared as strings.
                    if (leaf == null || leaf.Kids != null || leaf.Value != e.Vanilla) continue;
                    counted.Add(r.Id); total++;
                    // The role is worked out against the nearest same-name ancestor, or against
                    // the anchor when there is none.
                    Record root = gi.SameNameAncestor(r, Loc.I.Lang) ?? anchor;
                    string nm = Labels.Quoted(Labels.Display(r));
                    string role = Labels.Role(gi, r, root);
                    // Copies are grouped by quoted name plus role; order records each group's
                    // first appearance.
                    string g = nm + "|" + role;
                    int c;
                    if (counts.TryGetValue(g, out c)) counts[g] = c + 1;
                    else { counts[g] = 1; order.Add(g); names[g] = new string[] { nm, role }; }
                }
            }
            if (total == 0) return null;
            var parts = new System.Collections.Generic.List<string>();
            int shown = 0;
            // Up to three groups are written out, each with its count added when above one, and
            // the rest is summarized. Example: groups of 4, 1, 2 and 3 copies give total 10 and
            // shown 7, so the three parts are followed by the more text for 3.
            foreach (string g in System.Linq.Enumerable.Take(order, 3))
            {
                string[] nr = names[g];
                parts.Add(nr[0] + " (" + nr[1] + (counts[g] > 1 ? ", " + Fmt.Count(counts[g]) : "") + ")");
                shown += counts[g];
            }
            string s = string.Join(", ", parts.ToArray());
            return total <= shown ? s : s + " " + Loc.F("ui.inherit.more", total - shown);
        }

        /// <summary>True if a ZoneCheats addon is found at the game root (in the mods folder or next to the
        /// game binaries).</summary>
        public static bool ZoneCheatsPresent(string gameRoot)
        {
            if (string.IsNullOrEmpty(gameRoot)) return false;
            try
            {
                // Two places are checked: the mods folder for any file starting with ZoneCheats,
                // then Stalker2/Binaries/Win64 for a ZoneCheats*.addon* file. Any exception during
                // the lookup counts as not present.
                string mods = ZoneModStudio.Core.Safety.GameWriteGate.ModsDir(gameRoot);
                if (Directory.Exists(mods) && Directory.GetFiles(mods, "ZoneCheats*").Length > 0) return true;
                string blob = System.IO.Path.Combine(gameRoot, "Stalker2", "Binaries", "Win64");
                return Directory.Exists(blob) && Directory.GetFiles(blob, "ZoneCheats*.addon*").Length > 0;
            }
            catch (Exception) { return false; }
        }

        public static readonly string[] ZoneCheatsFields = new string[] {
            "item.weight", "item.cost", "weapon.magazine",
            "trader.buy", "trader.sell", "stock.min", "stock.max", "stock.chance" };

        public static bool ZoneCheatsMatters(Project p, string gameRoot)
        {
            if (p == null) return false;
            bool about = false;
            foreach (EditEntry e in p.Edits)
            {
                FieldDef d = FieldOf(e);
                if (d != null && System.Array.IndexOf(ZoneCheatsFields, d.Id) >= 0) about = true;
            }
            // Thanks to the short-circuit &&, the disk lookup runs only when at least one edited
            // field id is in ZoneCheatsFields.
            return about && ZoneCheatsPresent(gameRoot);
        }

        public static FieldDef FieldOf(EditEntry e)
        {
            // A stored fieldId is tried first; when it is absent or unknown to the catalog, the
            // field is looked up by group and path.
            var id = e.Raw.Str("fieldId");
            FieldDef d = id == null ? null : FieldCatalog.Get(id, e.Group);
            return d ?? FieldCatalog.ByPath(e.Group, e.Path);
        }
    }

    /// <summary>The "own mod installed" page: title/sub, restart line with save tip, reversible trial toggle,
    /// check lines and side notes.</summary>
    public sealed class InstalledVm : Bindable, IRelocalize
    {
        private readonly MainVm main;
        public string ModTitle;
        public string ModName;
        public int Changes;
        public int OwnItems;
        public string Leftovers;          // pre-localized "old file names remain: …" or null
        public readonly ObservableCollection<CheckLineVm> Lines = new ObservableCollection<CheckLineVm>();
        public readonly ObservableCollection<NoteVm> Notes = new ObservableCollection<NoteVm>();
        /// <summary>
        /// ForeignTexts, Siblings, GuidesError and Texts reach the notes only through Reload, so
        /// the notes reflect them as of the last Reload.
        /// </summary>
        public readonly System.Collections.Generic.List<string> ForeignTexts = new System.Collections.Generic.List<string>();
        public bool Updated;
        public bool Queued;
        public TextsResult Texts;            // for the "names shown" note
        public string GuidesError;
        public readonly System.Collections.Generic.List<string[]> Siblings = new System.Collections.Generic.List<string[]>();

        public bool CanCheck { get { return ModName != null; } }

        private bool trial;
        /// <summary>
        /// Sets the toggle and raises the change without saving anything through the installer,
        /// unlike the IsTrial setter.
        /// </summary>
        public void ShowTrial(bool on) { trial = on; Raise("IsTrial"); }
        public bool IsTrial
        {
            get { return trial; }
            set
            {
                // Nothing is saved when no mod name is known or the value is unchanged. A failed
                // save is only logged while the toggle keeps its new value, and the mods list is
                // refreshed either way.
                if (ModName == null || !Set(ref trial, value, "IsTrial")) return;
                try { main.S.MakeInstaller().SetTrial(ModName, value); }
                catch (Exception ex) { Core.Diag.Log.Warn("trial flag not saved: " + ex.Message); }
                if (main.Mods != null) main.Mods.Refresh();
            }
        }

        public InstalledVm(MainVm m) { main = m; Reload(); }

        public System.Windows.Input.ICommand CheckCmd
        {
            // Opens the wizard for this mod; it is enabled only while ModName is set.
            get { return new Cmd(
                delegate { main.OpenWizard(ModName); },
                delegate { return ModName != null; }); }
        }

        /// <summary>True when the game's text file could not be written; Retry rebuilds it.</summary>
        public bool TextsFailed { get { return Texts != null && Texts.Error != null; } }

        public System.Windows.Input.ICommand RetryTextsCmd
        {
            // RebuildTexts runs inside RunModOp with its result captured in res; the completion
            // step stores it, shows this page again as the dialog and reloads, so the failure or
            // success note is current. Enabled only while TextsFailed.
            get { return new Cmd(async delegate
            {
                TextsResult res = null;
                await main.RunModOp("ui.busy.installing",
                    delegate(Installer ins) { res = ins.RebuildTexts(); return ins.Status(ModName); },
                    delegate(ModStatus st) { Texts = res; main.Dialog = this; Reload(); });
            },
            delegate { return TextsFailed; }); }
        }

        public void Reload()
        {
            // Lines and notes are cleared and rebuilt from scratch, so repeated calls never
            // duplicate entries.
            Lines.Clear();
            foreach (CheckLineVm ln in CheckLines.For(main.S.Project, main.S.Index)) Lines.Add(ln);
            Notes.Clear();
            // Notes follow a fixed order: guide error, unchanged copies, ZoneCheats, siblings,
            // foreign texts, then the text-file result.
            if (GuidesError != null)
                Notes.Add(new NoteVm { Kind = "caution", TextKey = "guide.recount.failed" });
            string copies = CheckLines.UnchangedCopies(main.S.Project, main.S.Index);
            if (copies != null) Notes.Add(new NoteVm { Kind = "layers", TextKey = "ui.installed.copies", Args = new object[] { copies } });
            if (CheckLines.ZoneCheatsMatters(main.S.Project, main.S.InstallRoot))
                Notes.Add(new NoteVm { Kind = "caution", TextKey = "ui.installed.zonecheats" });
            foreach (string[] sb in Siblings)
                Notes.Add(new NoteVm { Kind = "caution", TextKey = "install.sibling", Args = new object[] { sb[0], sb[1] } });
            foreach (string ot in ForeignTexts)
            {
                // A trailing _P is cut from the file stem in any case; Foo_P.pak gives Foo.
                string stem = System.IO.Path.GetFileNameWithoutExtension(ot);
                Notes.Add(new NoteVm { Kind = "caution", TextKey = "own.text.foreign", Args = new object[] {
                    stem.EndsWith("_P", StringComparison.OrdinalIgnoreCase) ? stem.Substring(0, stem.Length - 2) : stem } });
            }
            // The success note appears only when the text build reports no error, at least one mod
            // and no foreign text files.
            if (Texts != null && Texts.Error != null) Notes.Add(new NoteVm { Kind = "caution", TextKey = "own.texts.failed" });
            else if (Texts != null && Texts.Mods > 0 && ForeignTexts.Count == 0)
                Notes.Add(new NoteVm { Kind = "good", TextKey = "own.texts.done", Args = new object[] { Texts.Mods } });
            // HasNotes and TextsFailed are computed, so their change is raised by hand after the
            // rebuild.
            RaiseMany("HasNotes", "TextsFailed");
        }

        public string Title { get { return Loc.Get(Updated ? "ui.installed.title.updated" : "ui.installed.title"); } }
        public string Restart { get { return Loc.Get("ui.installed.restart"); } }
        public string SaveTip { get { return Loc.Get("ui.installed.save"); } }
        public string Unverified { get { return Loc.Get("ui.installed.unverified"); } }
        public string RestartSub { get { return Unverified + "\n" + SaveTip; } }
        public string QueuedText { get { return Queued ? Loc.Get("ui.installed.queued") : null; } }
        public bool HasQueued { get { return Queued; } }
        public string Sub { get {
            // With no changes but some own items, the own-item counts line replaces the change
            // count: Changes 0 and OwnItems 2 give the OwnCounts line, while Changes 5 gives
            // Fmt.Changes(5).
            return Loc.F("ui.installed.sub", ModTitle, Changes == 0 && OwnItems > 0 ? OwnCounts.Line(main.S.Project, Loc.I.Lang) : Fmt.Changes(Changes)); } }
        public bool HasLeftovers { get { return !string.IsNullOrEmpty(Leftovers); } }
        public string LeftoversText { get { return HasLeftovers ? Loc.F("ui.installed.oldname", Leftovers) : null; } }

        public System.Windows.Input.ICommand ModsCmd { get { return new Cmd(delegate { main.Dialog = null; main.GoMods(); }, null); } }
        public System.Windows.Input.ICommand OkCmd { get { return new Cmd(delegate { main.Dialog = null; }, null); } }
        public System.Collections.ObjectModel.ObservableCollection<CheckLineVm> LineList { get { return Lines; } }
        public System.Collections.ObjectModel.ObservableCollection<NoteVm> NoteList { get { return Notes; } }
        public bool HasNotes { get { return Notes.Count > 0; } }
        /// <summary>
        /// Reload rebuilds the pre-localized lines and notes in the new language, and RaiseAll then
        /// refreshes every getter-based text.
        /// </summary>
        public void Relocalize() { Reload(); RaiseAll(); }
    }
}
