using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using ZoneModStudio.App.Ui;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Present;

namespace ZoneModStudio.App.Vm
{
    /// <summary>
    /// The open mod written as text, one change a line, by the records' and fields' names. The
    /// text can be edited and applied back, or saved to a file the mod then stays linked to.
    /// </summary>
    public sealed class ModTextVm : Bindable, IRelocalize
    {
        private readonly MainVm main;
        private string text;
        private string origin;      // the hash of the text the view started from
        private TextPlan plan;

        /// <summary>The text given, or the mod's own when null.</summary>
        public ModTextVm(MainVm m, string given)
        {
            main = m;
            text = given ?? Written();
            origin = ModText.Hash(text);
            Reparse();
        }

        private string Written() { return ModText.Write(main.S.Project, main.S.Index, Loc.I.Lang, main.S.LabelFor); }

        public string Text { get { return text; } set { if (Set(ref text, value ?? "", "Text")) Reparse(); } }

        /// <summary>Reads the text against the mod: what it would change, and which lines are wrong.</summary>
        public void Reparse()
        {
            try { plan = ModText.Plan(ModText.Parse(text, main.S.Index, Loc.I.Lang, main.S.LabelFor), main.S.Project, main.S.Index); }
            catch (Exception ex) { Log.Warn("mod text not read: " + ex.Message); plan = null; }
            RaiseMany("Errors", "HasErrors", "CanApply", "SummaryKind", "SummaryText");
            Cmd.Requery();
        }

        /// <summary>One line for each wrong line, with its number.</summary>
        public List<string> Errors { get { return plan == null ? new List<string>() : plan.Errors.Select(e => e.Message(Loc.I.Lang)).ToList(); } }
        public bool HasErrors { get { return plan == null || !plan.Ok; } }
        public bool CanApply { get { return plan != null && plan.Ok && !plan.Empty && !main.S.Project.ReadOnly; } }

        /// <summary>Yes while the text is the mod; not yet while it holds changes to apply; no with errors.</summary>
        public StatusKind SummaryKind { get { return HasErrors ? StatusKind.No : plan.Empty ? StatusKind.Yes : StatusKind.NotYet; } }
        public string SummaryText
        {
            get
            {
                if (HasErrors) return Loc.F("modtext.sum.errors", Fmt.CountOf(plan == null ? 1 : plan.Errors.Count, "modtext.forms.error"));
                return plan.Empty ? Loc.Get("modtext.sum.same") : Loc.F("modtext.sum.changes", Fmt.Changes(plan.Changes.Count));
            }
        }

        public ICommand ApplyCmd
        {
            get
            {
                return new Cmd(() =>
                {
                    if (main.Editor == null || !main.Editor.CommitPending()) return;
                    string applied = text;
                    main.Editor.ApplyText(plan, false);
                    main.TextApplied(applied, origin);
                    text = Written();
                    origin = ModText.Hash(text);
                    Raise("Text");
                    Reparse();
                }, () => CanApply && main.Editor != null);
            }
        }

        /// <summary>Writes the text to a file and links the mod to it: edits on either side follow.</summary>
        public void SaveTo(string path)
        {
            main.TextLink(path, text, true);
            Log.Info("mod text saved to its file and linked");
        }

        public ICommand SaveCmd
        {
            get
            {
                return new Cmd(() =>
                {
                    var dlg = new Microsoft.Win32.SaveFileDialog { Filter = "Text (*.txt)|*.txt", FileName = main.S.Project.ModName + ".zms.txt" };
                    if (dlg.ShowDialog(main.Owner) != true) return;
                    try { SaveTo(dlg.FileName); }
                    catch (Exception ex) { main.ShowError(ex); }
                });
            }
        }

        public ICommand CopyCmd { get { return new Cmd(() => { if (Clip.Set(text)) main.Toast("done", "ui.toast.copied", new object[] { Loc.Get("modtext.act.show") }, null, null, "copied"); }); } }

        public void Relocalize() { Reparse(); RaiseAll(); }
    }

    /// <summary>The mod as text in a dialog of its own: from the menu, or with a linked file's text to take.</summary>
    public sealed class ModTextDialogVm : Bindable, IRelocalize, IFocusFirst
    {
        private readonly MainVm main;
        public ModTextVm Inner { get; private set; }

        public ModTextDialogVm(MainVm m, string fileText) { main = m; Inner = new ModTextVm(m, fileText); FromFile = fileText != null; }

        /// <summary>The text came from the linked file and waits to be applied.</summary>
        public bool FromFile { get; private set; }
        public string FocusId { get { return "ModTextApply"; } }
        public ICommand CloseCmd { get { return new Cmd(() => main.Dialog = null); } }
        public void Relocalize() { Inner.Relocalize(); RaiseAll(); }
    }
}
