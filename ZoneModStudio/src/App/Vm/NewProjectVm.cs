using System;
using System.Windows.Input;
using ZoneModStudio.App.Ui;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Platform;
using ZoneModStudio.Core.Safety;
using ZoneModStudio.Core.Text;
using ZoneModStudio.Core.Diag;

namespace ZoneModStudio.App.Vm
{
    /// The one place a mod name's legality is decided - matching Core's GameWriteGate
    /// exactly, so a name that passes here is a name that works.
    public static class NameRules
    {
        /// <summary>
        /// Returns null when the name is acceptable, otherwise one localized message. The order
        /// matters: emptiness first, then the game's own name rule, and only a legal name is
        /// checked against existing projects.
        /// </summary>
        public static string Problem(Session s, string name, string exceptPath)
        {
            if (string.IsNullOrEmpty(name)) return Loc.Get("ui.name.empty");
            if (!GameWriteGate.IsValidModName(name))
            {
                // These two checks only choose a more specific message for a name the gate already
                // refused; they never reject anything themselves.
                if (name.EndsWith("_P", StringComparison.OrdinalIgnoreCase)) return Loc.Get("ui.name.endsp");
                if (name.StartsWith("pakchunk", StringComparison.OrdinalIgnoreCase) ||
                    name.StartsWith("global", StringComparison.OrdinalIgnoreCase)) return Loc.Get("ui.name.reserved");
                return Loc.Get("err.E08.title") + ". " + Loc.Get("err.E08.why");
            }
            // exceptPath lets the project that already owns the name keep it without being
            // reported as taken.
            if (s.NameTaken(name, exceptPath)) return Loc.Get("ui.name.taken");
            return null;
        }
    }

    /// "New mod". The game name is checked live, with the same rule the game itself
    /// uses, so a name that would not install cannot be typed in the first place.
    public sealed class NewProjectVm : Bindable, IRelocalize
    {
        private readonly MainVm main;
        private readonly Action then;
        private bool nameTouched;
        private string title = "", modName = "MyMod", author = "";

        public NewProjectVm(MainVm m, Action then) { main = m; this.then = then; modName = FreeName("MyMod"); }

        /// A free mod name taken from the base. Without it the first Create attempt
        /// can fail on E02 - a name the box itself suggested - and an overwrite then
        /// lands on a file whose record still sits in the user's list, silently.
        private string FreeName(string baseName)
        {
            string n = baseName;
            // Tries base, base2, base3 and so on up to base999; if all are taken, the last
            // candidate is returned even though it is still taken.
            for (int k = 2; main.S.NameTaken(n, null) && k < 1000; k++)
            {
                string sfx = k.ToString();
                // Keeps the result within 32 characters by cutting the base, not the suffix: a
                // 32-character base with k = 12 becomes its first 30 characters plus "12".
                n = (baseName.Length + sfx.Length > 32 ? baseName.Substring(0, 32 - sfx.Length) : baseName) + sfx;
            }
            return n;
        }

        public string TitleText
        {
            get { return title; }
            set
            {
                // Only an actual change of the title regenerates the mod name, and only until the
                // user has typed a name of their own.
                if (Set(ref title, value ?? "", "TitleText") && !nameTouched)
                {
                    modName = (title.Trim().Length == 0) ? FreeName("MyMod")
                              : FreeName(Translit.SuggestModName(title));
                    // ModName is assigned to the field directly, so nameTouched stays false; the
                    // dependent properties are raised by hand for that reason.
                    RaiseMany("ModName", "Problem", "HasProblem", "PakPreview"); Cmd.Requery();
                }
            }
        }
        public string ModName
        {
            get { return modName; }
            set
            {
                // Any assignment counts as the user's choice, including one from UseSuggestionCmd,
                // so later title edits no longer overwrite the name.
                nameTouched = true;
                if (Set(ref modName, (value ?? "").Trim(), "ModName"))
                { RaiseMany("Problem", "HasProblem", "PakPreview", "Suggestion", "HasSuggestion"); Cmd.Requery(); }
            }
        }
        public string Author { get { return author; } set { Set(ref author, value ?? "", "Author"); } }

        public string Problem { get { return NameRules.Problem(main.S, modName, null); } }
        public bool HasProblem { get { return Problem != null; } }
        public string Suggestion
        {
            get
            {
                // A suggestion is offered only for a name that is refused; an empty name gets
                // none.
                if (!HasProblem || modName.Length == 0) return null;
                string f = FreeName(Translit.SuggestModName(modName));
                // When transliteration plus the free-name search gives back the same name, there
                // is nothing better to offer, so no suggestion is shown.
                return f == modName ? null : Loc.F("ui.name.suggest", f);
            }
        }
        public bool HasSuggestion { get { return Suggestion != null; } }
        public string PakPreview { get { return "→ " + modName + "_P.pak"; } }
        public string Where { get { return Loc.F("ui.newproj.where", main.S.ProjectsDir); } }

        public ICommand UseSuggestionCmd { get { return new Cmd(delegate { ModName = FreeName(Translit.SuggestModName(modName)); }, null); } }
        /// <summary>
        /// The CanExecute check reruns through Cmd.Requery, which both name setters call, so the
        /// button follows the live check.
        /// </summary>
        public ICommand CreateCmd { get { return new Cmd(Create, delegate { return !HasProblem; }); } }
        public ICommand CancelCmd { get { return new Cmd(delegate { main.Dialog = null; Log.Info(then == null ? "new mod cancelled" : "the mod name was not given; the typed value stays in the field, nothing saved"); main.RaiseBottom(); }, null); } }

        private void Create()
        {
            // Guards again because Create can run without the button's CanExecute having been
            // requeried.
            if (HasProblem) return;
            try
            {
                string t = title.Trim();
                // A title containing a Cyrillic letter goes into the Cyrillic title slot, and any
                // other title into the other slot; the unused slot gets an empty string.
                bool cyr = System.Text.RegularExpressions.Regex.IsMatch(t, @"[Ѐ-ӿ]");
                Project pr = Project.Create(modName, cyr ? t : "", cyr ? "" : t, author.Trim());
                string p = main.S.ProjectPathFor(modName);
                // A mod that was still empty when "New mod" was clicked has no reason to live
                // any more: its name is kept, the old file is not.
                main.DropUnsavedNew();
                // Like selecting another shelf entry: anything pending is settled first,
                // and going back to an untouched project is not remembered as an edit.
                main.LeavingProject(pr);
                // A null then means the dialog was opened on its own. A non-null then means
                // another action is waiting for a project to exist.
                if (then == null)
                {
                    // the editor's own "New mod" (no pending action to run next): the file is
                    // written right here, the project is real and on the shelf from this moment.
                    pr.Save(p);
                    main.S.Project = pr;
                    main.S.Remember(pr);
                    Log.Info("project created: " + pr.ModName + " at " + p + " (empty, by the New mod button)");
                }
                else
                {
                    // asked before something else ("open a baseline", "open a .ucas"): the project is
                    // open, the file is made on the first real change, and the pending action is never lost.
                    pr.FilePath = p;
                    main.S.Project = pr;
                    main.StartUnsaved(pr);
                    Log.Info("mod named " + pr.ModName + "; its file is written with the first real change");
                }
                // The dialog closes before the pending action runs, so that action can open its
                // own dialog without it being cleared afterwards.
                main.Dialog = null;
                main.ProjectChanged();
                if (then == null) main.SetStatus("ui.status.projectcreated", pr.ModName);
                if (then != null) then();
            }
            catch (System.UnauthorizedAccessException e)
            {
                // A refused write becomes E17 in "user" mode and E11 otherwise, naming the
                // projects folder.
                main.ShowError(new ZoneModStudio.Core.Diag.ZmsException(main.S.Roots.Mode == "user" ? "E17" : "E11", main.S.ProjectsDir, e));
            }
            catch (Exception e) { main.ShowError(e); }
        }
        public void Relocalize() { RaiseAll(); }
    }
}
