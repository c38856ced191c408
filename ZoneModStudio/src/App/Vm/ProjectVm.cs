using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Input;
using ZoneModStudio.App.Ui;
using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Present;
using ZoneModStudio.Core.Safety;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.App.Vm
{
    /// <summary>
    /// The name rules for a new mod: the first problem a name has, or null.
    /// </summary>
    public static class NameRules
    {
        /// <summary>
        /// Checks run in a fixed order and the first failing one wins. A name that is both invalid
        /// and taken reports the invalid problem. The form passes null for exceptPath.
        /// </summary>
        public static string Problem(Session s, string name, string exceptPath)
        {
            if (string.IsNullOrEmpty(name)) return Loc.Get("ui.name.empty");
            // The specific reasons (a "_P" ending, a "pakchunk" or "global" start, compared
            // case-insensitively) are only looked at once the general validity test has failed.
            // Otherwise the generic E08 text is used.
            if (!GameWriteGate.IsValidModName(name))
            {
                if (name.EndsWith("_P", StringComparison.OrdinalIgnoreCase)) return Loc.Get("ui.name.endsp");
                if (name.StartsWith("pakchunk", StringComparison.OrdinalIgnoreCase)
                    || name.StartsWith("global", StringComparison.OrdinalIgnoreCase))
                    return Loc.Get("ui.name.reserved");
                return Loc.Get("err.E08.title") + ". " + Loc.Get("err.E08.why");
            }
            if (GameWriteGate.IsReservedModName(name)) return Loc.Get("name.reserved");
            // Ends in an underscore then digits: the game reads it as a chunk and
            // drops the mod even at highest priority.
            if (GameWriteGate.EndsWithDigitSegment(name)) return Loc.Get("name.digits");
            if (s.NameTaken(name, exceptPath)) return Loc.Get("ui.name.taken");
            return null;
        }
    }

    /// <summary>
    /// The create-mod form in its own window. Until the player types a name the
    /// PAK name follows the title, made free of names already taken.
    /// </summary>
    public sealed class NewProjectVm : Bindable, IRelocalize
    {
        private readonly MainVm main;
        private readonly Action then;
        private bool nameTouched;
        private string title = "";
        private string modName = "MyMod";
        private string author = "";

        public NewProjectVm(MainVm m, Action then)
        {
            main = m;
            this.then = then;
            // Replaces the field's initial "MyMod" with a free variant before the form shows.
            modName = FreeName("MyMod");
        }

        // A taken name gets a number appended, the whole kept within 32 characters.
        private string FreeName(string baseName)
        {
            var name = baseName;
            // Suffixes start at 2 and replace, rather than stack on, the base. For example,
            // "MyMod" taken gives "MyMod2", then "MyMod3". A 32-character base at i = 10 loses its
            // last two characters before "10". The loop stops at 999 and returns the last
            // candidate as it stands.
            for (int i = 2; main.S.NameTaken(name, null) && i < 1000; i++)
            {
                var suffix = i.ToString();
                name = (baseName.Length + suffix.Length > 32
                    ? baseName.Substring(0, 32 - suffix.Length) : baseName) + suffix;
            }
            return name;
        }

        // What the player is asked first is the title they will recognise the mod
        // by; the technical PAK name stays a quieter line under the form.
        public string TitleText
        {
            get { return title; }
            set
            {
                // Set returns false for an unchanged title, and then nothing else happens. While
                // the name is untouched it follows the title, and a blank title brings back a free
                // "MyMod".
                if (!Set(ref title, value ?? "")) return;
                if (!nameTouched)
                {
                    modName = title.Trim().Length == 0 ? FreeName("MyMod")
                        : FreeName(Translit.SuggestModName(title));
                    RaiseMany("ModName", "Problem", "HasProblem", "PakPreview");
                    Cmd.Requery();
                }
            }
        }

        public string ModName
        {
            get { return modName; }
            set
            {
                // Marked before the equality check, so even re-entering the same name stops the
                // title from driving it from then on.
                nameTouched = true;
                if (!Set(ref modName, (value ?? "").Trim())) return;
                RaiseMany("Problem", "HasProblem", "PakPreview", "Suggestion", "HasSuggestion");
                Cmd.Requery();
            }
        }

        public string Author
        {
            get { return author; }
            set { Set(ref author, value ?? ""); }
        }

        /// <summary>
        /// Recomputed on every read. HasProblem, Suggestion and CreateCmd each ask NameTaken again.
        /// </summary>
        public string Problem { get { return NameRules.Problem(main.S, modName, null); } }
        public bool HasProblem { get { return Problem != null; } }

        /// <summary>
        /// A free name derived from the typed one; only offered while the typed
        /// name has a problem and differs from it.
        /// </summary>
        public string Suggestion
        {
            get
            {
                // Null when the name is fine or empty, and also when the derived free name equals
                // what was typed.
                if (!HasProblem || modName.Length == 0) return null;
                var s = FreeName(Translit.SuggestModName(modName));
                return s != modName ? Loc.F("ui.name.suggest", s) : null;
            }
        }

        public bool HasSuggestion { get { return Suggestion != null; } }

        /// <summary>
        /// For example, "MyMod" previews as "→ MyMod_P.pak".
        /// </summary>
        public string PakPreview { get { return "→ " + modName + "_P.pak"; } }

        public string Where { get { return Loc.F("ui.newproj.where", main.S.ProjectsDir); } }

        public ICommand UseSuggestionCmd
        {
            get
            {
                // Goes through the ModName setter, so using the suggestion also marks the name as
                // touched.
                return new Cmd(() => ModName = FreeName(Translit.SuggestModName(modName)));
            }
        }

        public ICommand CreateCmd
        {
            get
            {
                return new Cmd(Create, () => !HasProblem);
            }
        }

        public ICommand CancelCmd
        {
            get
            {
                return new Cmd(() =>
                {
                    main.Dialog = null;
                    Log.Info(then != null ? "the mod name was not given; the typed value stays in the field, nothing saved"
                        : "new mod cancelled");
                    main.RaiseBottom();
                });
            }
        }

        // Without a follow-up the project is saved at once; with one, the name is
        // noted and the file is written with the first real change.
        private void Create()
        {
            // Checked again because the command can still run after the name became taken since
            // the last requery.
            if (HasProblem) return;
            try
            {
                var title = this.title.Trim();
                // True when the title holds any character in U+0400–U+04FF. Such a title goes into
                // Project.Create's second argument and the third gets "". Otherwise the reverse.
                var latin = Regex.IsMatch(title, "[Ѐ-ӿ]");
                var p = Project.Create(modName,
                    latin ? title : "", latin ? "" : title, author.Trim());
                // Both calls below run while S.Project still holds the previous project.
                var path = main.S.ProjectPathFor(modName);
                main.DropUnsavedNew();
                main.LeavingProject(p);
                if (then == null)
                {
                    p.Save(path);
                    main.S.Project = p;
                    main.S.Remember(p);
                    Log.Info("project created: " + p.ModName + " at " + path + " (empty, by the New mod button)");
                }
                else
                {
                    p.FilePath = path;
                    main.S.Project = p;
                    main.StartUnsaved(p);
                    Log.Info("mod named " + p.ModName + "; its file is written with the first real change");
                }
                main.Dialog = null;
                main.ProjectChanged();
                // The status line appears only for a direct create. The follow-up runs last, after
                // the dialog is closed and ProjectChanged has fired.
                if (then == null)
                    main.SetStatus("ui.status.projectcreated", p.ModName);
                then?.Invoke();
            }
            catch (UnauthorizedAccessException ex)
            {
                // An exception before the dialog is cleared leaves the form open. Access denial
                // becomes E17 in "user" root mode and E11 otherwise, both naming the projects
                // folder.
                main.ShowError(new ZmsException(main.S.Roots.Mode == "user" ? "E17" : "E11", main.S.ProjectsDir, ex));
            }
            catch (Exception x)
            {
                main.ShowError(x);
            }
        }

        public void Relocalize() { RaiseAll(); }
    }

    /// <summary>
    /// One change line in the player's language: what it touches, the
    /// field in plain words, game value → studio value, and the difference where
    /// both are numbers. The technical address stays reachable under it.
    /// </summary>
    public sealed class EditLineVm : Bindable
    {
        public EditEntry E;
        public string StateKey;
        public string Current;
        public ProjectPanelVm Panel;
        public EditEntry Other;
        public Record Owner;
        public string Blocked;
        public bool Technical;
        public string ElementName;

        public ICommand ResetCmd { get; set; }
        public ICommand GoCmd { get; set; }

        public bool IsOff { get; set; }

        /// <summary>
        /// The line's switch: setting it asks the panel to turn the edit on or off.
        /// </summary>
        public bool On
        {
            get { return !IsOff; }
            set
            {
                // Returns when the requested value already matches On. IsOff is not changed here;
                // the panel has to update it.
                if (value != IsOff || Panel == null) return;
                Panel.Toggle(this, value);
            }
        }

        public string OffTag { get { return IsOff ? Loc.Get("off.tag") : null; } }

        public string OffReason
        {
            get { return IsOff ? HistoryText.Reason(E.Raw.Str("disabledReason"),
                E.Raw.Str("disabledNote"), Loc.I.Lang) : null; }
        }

        /// <summary>
        /// An on line can always be switched off. An off line can come back on only while nothing
        /// blocks it.
        /// </summary>
        public bool CanToggle { get { return !IsOff || Blocked == null; } }

        public string OnTip
        {
            get
            {
                return IsOff && Blocked != null
                    ? Loc.F("off.row.blocked", HistoryText.Refusal(Blocked, Loc.I.Lang))
                    : Loc.Get("off.check.name");
            }
        }

        public bool HasOther { get { return Other != null && !IsOff; } }
        public bool CanSwap { get { return HasOther && Blocked == null; } }

        public string OtherText
        {
            get
            {
                // A bare line built from Other alone, so the alternative is formatted by its own
                // field definition.
                return Other != null ? Loc.F("off.row.other", new EditLineVm { E = Other }.NewText) : null;
            }
        }

        public ICommand SwapCmd { get; set; }

        public string OnName { get { return Loc.Get("off.check.name") + ": " + FieldLabel; } }
        public string Name
        {
            get
            {
                var tech = Technical ? " (" + E.Root + ")" : "";
                // An owner's label wins. Otherwise the display name in the current language is
                // used, then the other of "uk"/"en", then the root. The root in parentheses is
                // added only in technical view and never to the bare-root fallback.
                if (Owner != null) return Labels.Display(Owner) + tech;
                var d = E.Raw.Obj("display");
                var name = d == null ? null : d.Str(Loc.I.Lang);
                if (string.IsNullOrEmpty(name) && d != null)
                    name = d.Str(Loc.I.Lang == "uk" ? "en" : "uk");
                return !string.IsNullOrEmpty(name) ? name + tech : E.Root;
            }
        }

        public FieldDef Def
        {
            get
            {
                // A catalogued fieldId wins. The path lookup is used when there is no fieldId or
                // it finds nothing.
                return (E.Raw.Str("fieldId") == null ? null : FieldCatalog.Get(E.Raw.Str("fieldId"), E.Group))
                    ?? FieldCatalog.ByPath(E.Group, E.Path);
            }
        }

        /// <summary>
        /// A capacity edit on a setup whose magazines carry their own capacity.
        /// </summary>
        public bool IsShadowEdit
        {
            get
            {
                // False whenever the index delegate, the index or the setup is missing.
                if (!Magazines.IsSetupCapacity(E)) return false;
                var gi = Labels.CurrentIndex == null ? null : Labels.CurrentIndex();
                var setup = gi == null ? null : gi.Get(E.Layer, E.Group, E.Root);
                var set = setup == null ? null : Magazines.OfSetup(gi, setup);
                return set != null && set.HasMagazine;
            }
        }

        public string Field
        {
            get
            {
                var def = Def;
                var f = def == null ? E.PathText : def.Label(Loc.I.Lang);
                if (IsShadowEdit) f = Loc.F("mag.shadow.label", f);
                // Edits in the "BaseGame" pack carry no layer label.
                var where = E.Pack != "BaseGame" ? " · " + EditorVm.LayerLabel(E.Layer) : "";
                var o = E.Raw.Obj("origin");
                var inherited = o != null && o.Str("type") == "inheritor"
                    ? " · " + Loc.Get("ui.what.inheritor") : "";
                return f + where + inherited;
            }
        }

        // Shown in the frame the editor measures in: revolutions per minute for
        // converted fields.
        private string Shown(string raw)
        {
            var fd = Def;
            if (raw == null) return "";
            if (fd != null && fd.Converter == "rpm")
            {
                // A value that cannot be parsed is shown raw rather than failing the line.
                try { return Fmt.Grouped(NumberInput.ToDisplay("rpm", ValueLexer.Scalar(raw))); }
                catch (FormatException) { return raw; }
            }
            return Fmt.Raw(raw, E.Kind);
        }

        public string Change
        {
            get
            {
                var fd = Def;
                var unit = fd != null && fd.Converter == "rpm" ? " " + Loc.Get("ui.unit.rpm") : "";
                return Shown(E.Vanilla) + " → " + Shown(E.Value) + unit;
            }
        }

        public string FieldLabel
        {
            get
            {
                var def = Def;
                var f = def == null ? E.PathText : def.LabelWithUnit(Loc.I.Lang);
                if (IsShadowEdit) f = Loc.F("mag.shadow.label", f);
                // The element's own name leads where one is found.
                var el = ElementName;
                // The field part is lower-cased in the UI culture after the element name.
                return el != null ? el + ": " + f.ToLower(Loc.Culture) : f;
            }
        }

        public string OldText { get { return Shown(E.Vanilla); } }
        public string NewText { get { return Shown(E.Value); } }

        // Both sides in the frame the editor shows, so the Diff of a converted
        // field matches the numbers the line names.
        private double? Num(string raw)
        {
            // Any parse failure gives null, so Diff appears only when both sides parse. Both sides
            // are converted, so an rpm field differs in rpm.
            try
            {
                var r = ValueLexer.Scalar(raw);
                var def = Def;
                return def != null && def.Converter == "rpm"
                    ? NumberInput.ToDisplay("rpm", r) : r;
            }
            catch (Exception) { return null; }
        }

        public string Diff
        {
            get
            {
                var a = Num(E.Vanilla);
                var b = Num(E.Value);
                return a.HasValue && b.HasValue ? Fmt.Diff(a.Value, b.Value) : null;
            }
        }

        public bool HasDiff { get { return Diff != null; } }

        /// <summary>
        /// The technical address one line down, only in technical view.
        /// </summary>
        public string TechLine
        {
            get { return Technical ? E.Root + " · " + E.PathText + ": " + E.Vanilla + " → " + E.Value : null; }
        }

        public string GoTip { get { return Loc.Get("ui.what.goto.tip"); } }
        public string ResetTip { get { return Loc.F("ui.field.reset.tip", OldText); } }
        public string GoName { get { return Loc.Get("ui.what.goto.tip") + ": " + FieldLabel; } }
        public string ResetName { get { return Loc.Get("field.reset") + ": " + FieldLabel; } }


        // The address, the before and after: searchable by either value.
        public string Stored { get { return E.PathText + ": " + E.Vanilla + " → " + E.Value; } }

        /// <summary>
        /// "ok" shows nothing. Any other key selects "ui.rebase."+key with Current as its argument.
        /// Only "missing" and "moved" count as bad.
        /// </summary>
        public string State { get { return StateKey == "ok" ? null : Loc.F("ui.rebase." + StateKey, Current ?? ""); } }
        public bool HasState { get { return StateKey != "ok"; } }
        public bool IsBad { get { return StateKey == "missing" || StateKey == "moved"; } }
    }

    /// <summary>One item's edits, one group — Owner is null where no item owns
    /// them and the Fallback names the group.</summary>
    public sealed class ChangeGroupVm : Bindable
    {
        public Record Owner;
        public GameIndex Gi;
        public string Fallback;
        public ProjectPanelVm Panel;

        public bool Experimental { get; set; }

        /// <summary>
        /// The group's switch: ticked when every edit on it is on, off
        /// when every one is off, and blank — the mixed state — when some are
        /// off. A mixed group turns every edit on.
        /// </summary>
        public bool? AllOn
        {
            get
            {
                bool any = false, all = true;
                foreach (var l in Lines) { any |= l.On; all &= l.On; }
                // An empty group reads as ticked, since "all" stays true.
                return all ? true : any ? (bool?)null : false;
            }
            // The incoming value is ignored. A ticked group turns everything off; a mixed or
            // empty-of-on group turns everything on.
            set { if (Panel != null) { var want = AllOn != true; Panel.ToggleGroup(this, want); } }
        }

        public string AllOnName { get { return Loc.Get("off.check.group") + ": " + Title; } }

        public readonly ObservableCollection<EditLineVm> Lines = new ObservableCollection<EditLineVm>();

        public ObservableCollection<EditLineVm> LineList { get { return Lines; } }

        public string Title { get { return Owner != null ? Labels.Display(Owner) : Fallback; } }

        public string Role
        {
            get
            {
                if (Owner == null) return null;
                // A stand-in's position is its named ancestor's.
                if (Owner.Kind == "weapon" || Owner.Kind == "armor")
                    return Labels.Role(Gi, Owner, Gi.SameNameAncestor(Owner, Loc.I.Lang) ?? Owner);
                if (Owner.Kind == "trader") return Labels.TraderPlace(Owner);
                return Owner.Kind == "item" ? Loc.Get("ui.class." + Gi.ClassOf(Owner)) : Labels.Kind(Owner.Kind);
            }
        }

        public string Glyph
        {
            // Ownerless groups use the "K.Box" glyph.
            get { return Owner != null ? ItemClasses.Glyph(Gi.ClassOf(Owner), Owner.Kind) : "K.Box"; }
        }

        public string Tag { get { return Owner != null ? Labels.LayerTag(Owner.Layer) : null; } }
        public bool HasTag { get { return Tag != null; } }

    }
}
