/*
 * Holds one value row of a card: the text in the box, the game value, any applied edit, and the
 * previews, warnings, range bars and class hints built from them. Values come from the row's
 * CardField: Vanilla is the game's value, and an entry under this row's Key in the editor's
 * EditsByKey takes its place as CurrentRaw. Apply, Step and the BoolValue setter hand values to
 * card.Ed.Apply, passing this row along. The input, shownDefault and inputLang fields record what
 * the box holds, what it was filled with and in which language, and Refresh, Relocalize,
 * FieldError and Revert use them to choose between refilling the box and keeping typed text.
 * Nearly every display property is worked out on each read, so each mutator raises change
 * notifications for every property it can affect.
 */
using System;
using System.Collections.Generic;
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

namespace ZoneModStudio.App.Vm;

/// <summary>
/// Each instance is passed as the row argument of card.Ed.Apply. FieldError and FieldNote set the
/// verdict and note that the row shows.
/// </summary>
public sealed class FieldRowVm : Bindable, IFieldSink, IStepper, IPendingText
{
    private readonly CardVm card;
    public readonly CardField F;
    private readonly CardRecord cr;
    private readonly SectionVm section;
    private readonly string inheritedFrom;
    private string input, error, inputLang, note;
    // what this box showed the last time it was (re)filled - so an edit made while another
    // language was on shows on the next one instead of being thrown away (Refresh's old
    // behaviour) or being typed in one language and applied as another (relocalize's wrong one).
    private string shownDefault;
    /// <summary>
    /// Static, so it is shared by every row. When true, Range reads class statistics on the calling
    /// thread instead of starting a background read.
    /// </summary>
    public static bool SyncHints;
    private bool hintAsked;                  // the background class read is started only once
    /// <summary>
    /// Written only as a side effect of reading Live. FixLabel and FixCmd read Live first so that
    /// this value is current.
    /// </summary>
    private string fix;                       // the value the Fix link puts in the box
    public FieldRowVm(CardVm card, CardField f, CardRecord cr, Dictionary<string, string> parent, SectionVm section)
    {
        this.card = card; F = f; this.cr = cr; this.section = section;
        // Example: the parent map holds this path as "40", Vanilla is "40", and "@parent" names a
        // record. The row then reports that record as the source of its value. If either value
        // differs, inheritedFrom stays null.
        if (parent.TryGetValue(f.PathText, out var pv) && pv == f.Vanilla
            && parent.TryGetValue("@parent", out var pk)) inheritedFrom = pk;
        // Fills the box from CurrentRaw, which is the applied edit if there is one and the game
        // value otherwise.
        ResetInput();
    }
    private void ResetInput() { input = InputDefault(); shownDefault = input; inputLang = Lang; }
    /// <summary>
    /// Compares against the text the box was filled with, not the current default. An applied edit
    /// underneath an untouched box therefore does not count as typed. Bool rows never count as
    /// typed.
    /// </summary>
    private bool Typed => F.Editable && !IsBool && shownDefault != null && input.Trim() != shownDefault.Trim();

    // Re-renders a typed number from one language's format into another's; anything else stays as typed.
    private string Translate(string text, string from, string to)
    {
        // Text that does not parse as a number in the source language comes back unchanged, so
        // relative or partial input survives a language switch.
        if (!NumberInput.TryParse(text, F.Kind, from, out var v, out _)) return text;
        var s = NumFmt.Number(v, to, 6);
        // A percent kind, or text ending in '%', keeps the sign. The "uk" format puts a space
        // before it.
        if (F.Kind == "percent" || text.Trim().EndsWith("%", StringComparison.Ordinal)) s += to == "uk" ? " %" : "%";
        return s;
    }

    /// <summary>
    /// The same key looks up both the active edit (EditsByKey) and the disabled one
    /// (DisabledByKey).
    /// </summary>
    public string Key => EditorVm.Key(F.Record, F.Path);
    public EditEntry Edit => card.Ed.EditsByKey.TryGetValue(Key, out var e) ? e : null;
    public string CurrentRaw => Edit is null ? F.Vanilla : Edit.Value;
    private bool Rpm => F.Def is { Converter: "rpm" };
    private string Lang => Loc.I.Lang;
    /// <summary>
    /// Returns the number the author sees, not the stored one. It is null for bool fields, null raw
    /// and text that ValueLexer cannot read as a scalar. For the rpm converter, the stored scalar
    /// goes through NumberInput.ToDisplay.
    /// </summary>
    public double? Display(string raw)
    {
        if (raw is null || F.Kind == "bool") return null;
        try { var v = ValueLexer.Scalar(raw); return Rpm ? NumberInput.ToDisplay("rpm", v) : v; }
        catch (FormatException) { return null; }
    }
    public string Show(string raw)
    {
        if (raw is null) return "";
        // Bool fields, and raw text that reads as a bool, skip number formatting entirely.
        if (F.Kind == "bool" || ValueLexer.IsBool(raw)) return Fmt.Raw(raw, F.Kind);
        // Raw text that cannot be read as a number is shown exactly as stored.
        if (Display(raw) is not { } v) return raw;
        var s = NumFmt.Number(v, Lang, 6);
        // Percent formatting applies when the field's kind is percent or the raw literal carries
        // '%'. The "uk" format uses a non-breaking space before the sign.
        return F.Kind == "percent" || raw.EndsWith("%", StringComparison.Ordinal)
            ? Lang == "uk"
                ? s + "\u00A0%"
                : s + "%"
            : s;
    }
    public string InputDefault()
    {
        var raw = CurrentRaw;
        if (F.Kind == "bool") return raw;
        return F.Editable ? Show(raw) : Show(raw);
    }

    public string Label
    {
        get
        {
            var label = F.Def?.Label(Loc.I.Lang) ?? F.PathText;
            return F.Shadowed ? Loc.F("mag.shadow.label", label) : label;
        }
    }
    public string Unit => F.Def?.Unit(Loc.I.Lang);
    public string Hint => F.Shadowed ? Loc.Get("mag.shadow.hint")
        : F.Def is { } d ? Loc.I.Lang == "uk" ? d.HintUk : d.HintEn : null;
    public SectionVm Section => section;
    /// <summary>The card the row is on.</summary>
    public CardVm Card => card;

    // The field's value under each game build read so far, oldest first; read once, forgotten when
    // a new build's numbers come in.
    private List<NumberPoint> history;
    /// <summary>
    /// Loaded once on first read. A failure is logged and cached as an empty list, so it is not
    /// retried until ForgetHistory clears the cache.
    /// </summary>
    private List<NumberPoint> History
    {
        get
        {
            if (history is not null) return history;
            try { history = NumberHistory.For(card.Ed.Main.S.Roots, F.Record.Ref, F.Path); }
            catch (Exception ex) { Log.Warn($"number history not read: {ex.Message}"); history = []; }
            return history;
        }
    }
    /// <summary>
    /// A single build has nothing to compare against, so at least two points are needed.
    /// </summary>
    public bool HasHistory => History.Count >= 2;
    /// <summary>The value through the game's builds, "189 → 210".</summary>
    public string HistoryTip => HasHistory ? string.Join(" → ", History.Select(p => Show(p.Literal)).ToArray()) : null;
    /// <summary>
    /// Clears the cache so that the next read of History reloads it, and raises the two properties
    /// that depend on it.
    /// </summary>
    public void ForgetHistory() { history = null; RaiseMany(nameof(HasHistory), nameof(HistoryTip)); }
    public bool HasDiff => DiffText is not null;
    public bool HasHint => !string.IsNullOrEmpty(Hint);
    public bool HasInfoLine => InfoLine is not null;
    /// <summary>
    /// A band needs at least two class samples. BandFrom and BandTo check the same condition.
    /// </summary>
    public bool HasBand => Range is { N: >= 2 };
    public bool HasNote => note is not null;
    public bool HasWarning => Warning is not null;
    public bool HasPreview => Preview is not null;
    public bool HasWritten => Written is not null;
    public bool HasError => error is not null;
    public bool HasWas => IsChanged;
    /// <summary>
    /// Rpm fields never get a game-range bar, because the census range is in stored units while the
    /// box shows converted ones.
    /// </summary>
    public bool HasRange => F.Editable && !Rpm && GameRange(out _, out _);
    public bool HasLive => Live is not null;
    public bool HasFix => FixLabel is not null;
    public bool IsChanged => Edit is not null;
    public bool IsBool => F.Editable && F.Kind == "bool";
    public bool IsText => !IsBool;
    public bool IsNumber => !IsBool && F.Editable;
    public bool IsLockedText => !F.Editable;
    public bool BoolValue
    {
        // Only the exact literal "true" counts as checked.
        get => CurrentRaw == "true";
        // Ignored unless this is an editable bool row and the value actually changes. The edit is
        // written as the literal "true" or "false".
        set { if (IsBool && value != BoolValue) card.Ed.Apply(F.Record, F.Path, F.Def?.Id, value ? "true" : "false", this); }
    }
    public bool Locked => !F.Editable;
    public string LockReason => LockText(F.Lock);
    /// <summary>
    /// Maps a lock code to text. Null gives null, and any code that is not recognised falls back to
    /// the generic kind text. For "gate:" codes, the text after the five-character prefix is the
    /// gate name, shown with the project version, or "?" when no index is available.
    /// </summary>
    public static string LockText(string lockCode)
    {
        if (lockCode is null) return null;
        if (lockCode == "index-root") return Loc.Get("ui.lock.indexroot");
        if (lockCode == "duplicate-root") return Loc.Get("ui.lock.duplicate");
        if (lockCode.StartsWith("gate:", StringComparison.Ordinal))
            return Loc.F("gate.locked", lockCode.Substring(5), Labels.CurrentIndex?.Invoke()?.ProjectVersion ?? "?");
        return Loc.Get("ui.lock.kind");
    }
    public bool Experimental => F.Experimental;
    /// <summary>Only when the whole section isn't already saying it.</summary>
    public bool RowTag => F.Experimental && (section is null || !section.Experimental);
    public string ExperimentalTip => SectionVm.FamilyTip(F.Gate);
    /// <summary>
    /// Shown only in technical mode, even when inheritedFrom is set.
    /// </summary>
    public string Inherited => inheritedFrom is not null && card.Ed.Main.Technical
        ? Loc.F("ui.field.inherited", inheritedFrom) : null;
    public bool HasInherited => Inherited is not null;

    public string Input
    {
        get => input;
        // Any new text clears the editor's verdict and note, so typing dismisses an old error.
        // Cmd.Requery then refreshes the enabled state of commands such as ApplyCmd.
        set
        {
            input = value ?? "";
            error = null;
            note = null;
            RaiseMany(nameof(Input), nameof(Dirty), nameof(Preview), nameof(HasPreview), nameof(Written), nameof(HasWritten), nameof(Error), nameof(HasError), nameof(Note), nameof(HasNote), nameof(ShowWhen), nameof(Live), nameof(HasLive), nameof(LiveTone), nameof(LiveIsError), nameof(ShowError), nameof(ApplyTip), nameof(FixLabel), nameof(HasFix), nameof(Warning), nameof(HasWarning), nameof(WarningTip), nameof(InfoLine), nameof(HasInfoLine));
            Cmd.Requery();
            card.Ed.Main.RaiseBottom();
        }
    }
    /// <summary>
    /// Compares with a freshly computed InputDefault, so once an edit is applied the same text
    /// stops being dirty. Typed, by contrast, compares with the text the box was filled with.
    /// </summary>
    public bool Dirty => F.Editable && !IsBool && input.Trim() != InputDefault();
    public string Preview
    {
        get
        {
            // Nothing is previewed when the box matches the current value and no edit exists.
            if (!F.Editable || IsBool || !Dirty && !IsChanged) return null;
            if (!NumberInput.TryParse(input, F.Kind, Loc.I.Lang, out var v, out var why))
                return input.Trim().Length != 0 ? EditorVm.ValueErrorText(why) : null;
            // A value that would write the same as the game's value is reported as such before
            // anything else.
            if (Dirty && SameAsGame(v)) return Loc.Get("ui.field.sameasgame.preview");
            try
            {
                // For rpm, a zero or negative value cannot be converted, so the E06 message is
                // returned instead of a stored form.
                if (Rpm)
                    return v <= 0d
                        ? Loc.Get("err.E06.title") + ". " + Loc.Get("err.E06.why")
                        : Loc.Get("label.written_as") + " " + F.PathText + " = " + ValueLexer.Render(F.Kind, NumberInput.FromDisplay("rpm", v));
                return Loc.Get("label.written_as") + " " + ValueLexer.Render(F.Kind, v);
            }
            catch (ArgumentException ex) { return EditorVm.ValueErrorText(ex.Message); }
        }
    }
    /// <summary>
    /// Converts the shown number to its stored form, renders it for the field's kind, reads it back
    /// and compares it with the game's scalar. Values that differ only in digits the renderer drops
    /// therefore count as equal. Any exception gives false.
    /// </summary>
    private bool SameAsGame(double shown)
    {
        try
        {
            var stored = Rpm ? NumberInput.FromDisplay("rpm", shown) : shown;
            return ValueLexer.Scalar(ValueLexer.Render(F.Kind, stored)) == ValueLexer.Scalar(F.Vanilla);
        }
        catch (Exception) { return false; }
    }
    /// <summary>
    /// The stored literal a pending or applied value becomes. It is null when the box does not
    /// parse, or for rpm values at or below zero.
    /// </summary>
    public string Written
    {
        get
        {
            if (!F.Editable || IsBool || !Dirty && !IsChanged) return null;
            if (!NumberInput.TryParse(input, F.Kind, Loc.I.Lang, out var v, out _)) return null;
            string text;
            try { text = Rpm ? v > 0d ? ValueLexer.Render(F.Kind, NumberInput.FromDisplay("rpm", v)) : null : ValueLexer.Render(F.Kind, v); }
            catch (Exception) { return null; }
            if (text is null) return null;
            // Technical mode always shows the full "path = literal" form.
            if (card.Ed.Main.Technical) return F.PathText + " = " + text;
            // Outside technical mode, the line appears only when the written literal differs from
            // what was typed.
            if (!WrittenAs.Differs(v, text)) return null;
            // A trailing 'f' or 'F' is removed and the literal is reread in English format, then
            // shown in the UI language with up to 4 digits. A literal that cannot be reread is
            // shown raw.
            var shown = NumberInput.TryParse(text.TrimEnd('f', 'F'), "float", "en", out var d, out _) ? NumFmt.Number(d, Lang, 4) : text;
            return Loc.Get("label.written_as") + " " + shown;
        }
    }
    public string Error => error;

    public string ClassLine
    {
        get
        {
            var r = Range;
            // Null until Range has class statistics, which may still be loading in the background.
            return r is null ? null : Hints.ClassLine(r, HintClass, Loc.I.Lang, HintKind, ValueLexer.KindOf(F.Vanilla) == "percent");
        }
    }
    /// <summary>
    /// With 8 or more samples, the band runs from the 10th to the 90th percentile; with fewer, from
    /// the sample min to max. Example: N = 5 uses Min and Max. Both ends are placed as positions
    /// within the game range.
    /// </summary>
    public double BandFrom => Range is { N: >= 2 } r && GameRange(out var min, out var max)
        ? RangeMath.Position(min, max, r.N >= 8 ? r.P10 : r.Min) : 0d;
    public double BandTo => Range is { N: >= 2 } r && GameRange(out var min, out var max)
        ? RangeMath.Position(min, max, r.N >= 8 ? r.P90 : r.Max) : 0d;
    /// <summary>
    /// Judges ShownValue, so a pending valid entry is warned about before it is applied. Rpm fields
    /// are checked as int and without game bounds.
    /// </summary>
    private IEnumerable<Caution> Cautions
    {
        get
        {
            if (ShownValue is not { } v || !F.Editable || F.Kind == "bool") return [];
            var haveRange = GameRange(out var gmin, out var gmax) && !Rpm;
            return Hints.Cautions(F.Def, Rpm ? "int" : F.Kind, Display(F.Vanilla), v,
                haveRange ? gmin : null, haveRange ? gmax : null, Loc.I.Lang);
        }
    }
    /// <summary>
    /// A stock min/max conflict takes priority over the first caution.
    /// </summary>
    public string Warning => PairWarning ?? Cautions.FirstOrDefault()?.Text;
    /// <summary>
    /// Every caution after the first goes into the tooltip, one per line.
    /// </summary>
    public string WarningTip => Cautions.Skip(1).Any() ? string.Join("\n", Cautions.Skip(1).Select(c => c.Text).ToArray()) : null;
    public string WarningRule => Cautions.FirstOrDefault()?.Rule;
    /// <summary>One line under the number: what a relative edit makes of the value, or why it
    /// can't apply - with the value the Fix link would set.</summary>
    public string Live
    {
        get
        {
            // Cleared on every read, so a suggestion from earlier text cannot survive.
            fix = null;
            if (!F.Editable || IsBool || !Dirty) return null;
            var rel = RelativeInput.Parse(input, F.Kind, Lang);
            // Null from the parser means the text is not a relative edit, so this line stays
            // empty.
            if (rel is null) return null;
            if (rel.PercentAbsolute)
                return Loc.F("rel.pct.absolute", NumFmt.Number((double)Math.Abs(rel.PercentValue), Lang, 6));
            if (rel.Error is { } err)
            {
                // A "suggest" error gives a replacement text, which becomes the value FixCmd puts
                // in the box.
                if (err == "suggest") { fix = rel.Suggest; return Loc.F("rel.suggest", rel.Suggest); }
                return Loc.Get("rel." + err);
            }
            var converter = F.Def?.Converter;
            // The base is the current value, meaning the applied edit if any, so a relative entry
            // works on what is applied now rather than on the game value.
            var baseValue = Relative.BaseOf(CurrentRaw, converter);
            var res = Relative.Apply(rel, baseValue, F.Kind, converter, F.Def?.Min, F.Def?.Max);
            var shown = NumFmt.Number(res.Display, Lang, 6) + (F.Kind == "percent" ? Lang == "uk" ? "\u00A0%" : "%" : "");
            // When the result passes a definition limit, the limit itself becomes the value FixCmd
            // would set.
            if (res.Error is { } oops)
            {
                var lim = NumFmt.Number(oops == "min" && Rpm ? res.Limit : res.Limit, Lang, 6);
                fix = lim;
                return Loc.F(oops == "max" ? "rel.max" : "rel.min", shown, lim);
            }
            var msg = Loc.F("rel.live", shown, rel.OpText(Lang), NumFmt.Number((double)baseValue, Lang, 6));
            if (res.Rounded) msg += " · " + Loc.F("rel.rounded", shown);
            // For rpm, the stored float is added so that the author sees the converted literal.
            if (Rpm) msg += " · " + Loc.Get("label.written_as") + " " + ValueLexer.RenderFloat(res.Stored);
            // a result that writes the same as the game's value is said before Enter
            if (SameAsGame(res.Display)) msg += " · " + Loc.Get("ui.field.sameasgame.preview");
            return msg;
        }
    }
    /// <summary>
    /// Repeats Live's decisions without building text, so the two must stay in step. Example: a
    /// parse error or a limit error gives "error", a percent written as absolute gives "info", and
    /// a valid relative edit gives "meta".
    /// </summary>
    public string LiveTone
    {
        get
        {
            if (!Dirty) return "meta";
            var rel = RelativeInput.Parse(input, F.Kind, Lang);
            if (rel is null) return "meta";
            if (rel.PercentAbsolute) return "info";
            if (rel.Error is not null) return "error";
            var baseValue = Relative.BaseOf(CurrentRaw, F.Def?.Converter);
            return Relative.Apply(rel, baseValue, F.Kind, F.Def?.Converter, F.Def?.Min, F.Def?.Max).Error is not null ? "error" : "meta";
        }
    }
    public bool LiveIsError => LiveTone == "error";
    public bool ShowError => HasError || LiveIsError;
    public string ApplyTip => LiveIsError ? Loc.Get("rel.apply.blocked") : "Enter";
    public string FixLabel
    {
        // Reads Live for its side effect on fix. A suggestion that starts with "×" gets the
        // generic label; a limit gets the label that names the value.
        get { _ = Live; return fix is null ? null : fix.StartsWith("×", StringComparison.Ordinal) ? Loc.Get("rel.fix") : Loc.F("rel.setlimit", fix); }
    }
    /// <summary>
    /// Puts the value into the box through the Input setter, so every preview refreshes. It does
    /// not apply anything.
    /// </summary>
    public ICommand FixCmd => new Cmd(() => { _ = Live; if (fix is not null) Input = fix; });
    public string BoxTip => (Hint is null ? "" : Hint + "\n") + Loc.Get("rel.tip");
    public bool Compact => card.Compact;
    public void RaiseCompact() => Raise(nameof(Compact));
    public string ResetTip => Loc.F("ui.field.reset.tip", Original);
    public string DecName => Loc.F("ui.field.dec", Label);
    public string IncName => Loc.F("ui.field.inc", Label);
    public string Automation => Label + (HasElement ? " " + Element : "");
    /// <summary>
    /// Enter is blocked when there is nothing pending or the relative result is out of limits.
    /// </summary>
    public ICommand ApplyCmd => new Cmd(Apply, () => Dirty && !LiveIsError);
    public ICommand ResetCmd => new Cmd(() => card.Ed.ResetKeys([Key], Label, Original), () => IsChanged);
    public ICommand FocusCmd => new Cmd(() => card.FocusedRow = this);
    private string AlsoNames => section?.DifferentNames;

    /// <summary>
    /// Does nothing unless dirty. The row takes focus first, and the editor receives the typed text
    /// together with the value shown before the change.
    /// </summary>
    public void Apply() { if (!Dirty) return; card.FocusedRow = this; card.Ed.Apply(F.Record, F.Path, F.Def?.Id, input, this, Label, Show(CurrentRaw), null, AlsoNames); }
    /// <summary>Push the value up or down; the preview and the readout follow, and Enter applies as usual.</summary>
    public void Step(int times)
    {
        if (!F.Editable || IsBool) return;
        // parse what the box holds, else start from the current value
        if (!NumberInput.TryParse(input, F.Kind, Loc.I.Lang, out var v, out _))
        {
            // When the box does not parse and the current value is not numeric either, nothing
            // steps.
            if (Display(CurrentRaw) is not { } dv) return;
            v = dv;
        }
        // The step size is chosen from the game value; the current number stands in when the game
        // value is not numeric.
        var hint = Stepper.Step(Display(F.Vanilla) ?? v, v, F.Kind);
        // rpm never goes below 1; other kinds follow the definition's limits
        var floor = Rpm ? (double?)1 : F.Def?.Min;
        var ceil = Rpm ? null : F.Def?.Max;
        var s = NumFmt.Number(Stepper.Apply(v, hint, times, floor, ceil), Lang, 6);
        if (F.Kind == "percent") s += Lang == "uk" ? "\u00A0%" : "%";
        input = s; error = null;
        RaiseMany(nameof(Input), nameof(Dirty));
        card.FocusedRow = this;
        if (Dirty) card.Ed.Apply(F.Record, F.Path, F.Def?.Id, input, this, Label, Show(CurrentRaw), Key, AlsoNames);
    }
    /// <summary>
    /// Drops the typed text and any verdict, then refills the box from the current value in the
    /// current language.
    /// </summary>
    public void Revert() { error = null; note = null; ResetInput();
        RaiseMany(nameof(Error), nameof(HasError), nameof(Input), nameof(Dirty), nameof(Preview), nameof(HasPreview), nameof(Written), nameof(HasWritten), nameof(Note), nameof(HasNote), nameof(ShowWhen), nameof(Live), nameof(HasLive), nameof(LiveTone), nameof(LiveIsError), nameof(ShowError), nameof(ApplyTip), nameof(FixLabel), nameof(HasFix), nameof(Warning), nameof(HasWarning), nameof(WarningTip), nameof(InfoLine), nameof(HasInfoLine)); Cmd.Requery(); card.Ed.Main.RaiseBottom(); }
    public ICommand RevertCmd => new Cmd(Revert);

    /// <summary>The editor's verdict on this row's value; null clears it.</summary>
    public void FieldError(string text)
    {
        error = text;
        note = null;
        // After a success the box is refilled, so it shows the applied value in its normalised
        // form.
        if (text is null) ResetInput();     // kept on a fail - the author still has to fix it
        RaiseMany(nameof(Error), nameof(HasError), nameof(Input), nameof(Dirty), nameof(Preview), nameof(HasPreview), nameof(Written), nameof(HasWritten), nameof(Note), nameof(HasNote), nameof(ShowWhen), nameof(Live), nameof(HasLive), nameof(LiveTone), nameof(LiveIsError), nameof(ShowError), nameof(ApplyTip), nameof(FixLabel), nameof(HasFix), nameof(Warning), nameof(HasWarning), nameof(WarningTip), nameof(InfoLine), nameof(HasInfoLine));
        Cmd.Requery();
        card.Ed.Main.RaiseBottom();
    }
    public string Note => note;
    /// <summary>
    /// Raises only the note properties and leaves the box and verdict as they are.
    /// </summary>
    public void FieldNote(string text) { note = text; RaiseMany(nameof(Note), nameof(HasNote)); }
    public void Refresh()
    {
        // Keeps the box when an error is showing or the author has typed something. Otherwise it
        // refills from the possibly changed current value.
        if (error is null && !Typed) ResetInput();
        RaiseMany(nameof(Input), nameof(IsChanged), nameof(Dirty), nameof(Preview), nameof(HasPreview), nameof(Written), nameof(HasWritten), nameof(Warning), nameof(HasWarning), nameof(BoolValue), nameof(Automation),
            nameof(DiffText), nameof(HasDiff), nameof(CurrentShown), nameof(RangeValue), nameof(RangeOutside), nameof(ResetTip), nameof(WasText), nameof(HasWas), nameof(ShowWhen), nameof(WarningTip),
            nameof(InfoLine), nameof(HasInfoLine), nameof(Live), nameof(HasLive), nameof(HasFix), nameof(FixLabel),
            nameof(HasParked), nameof(ParkedText), nameof(ParkedAction), nameof(ParkedTip), nameof(HasParkedAction),
            nameof(ShadowText), nameof(CanMoveToMagazine), nameof(Honest), nameof(HasHonest), nameof(Offer));
    }

    // The disabled edit for this row, if there is one.
    public EditEntry Parked => card.Ed.DisabledByKey.TryGetValue(Key, out var e) ? e : null;
    /// <summary>
    /// Locked rows never offer their disabled edit.
    /// </summary>
    public bool HasParked => Parked is not null && F.Editable;
    /// <summary>
    /// The wording depends on whether an active edit also exists, meaning the disabled one would
    /// swap in rather than switch on.
    /// </summary>
    public string ParkedText =>
        Parked is { } e ? Loc.F(Edit is null ? "off.row.off" : "off.row.other",
            ShowParked(e.Value)) : null;
    // A bare percent value is shown with its '%'.
    private string ShowParked(string raw) =>
        raw is not null && F.Kind == "percent" && !raw.EndsWith("%", StringComparison.Ordinal)
            ? Show(raw + "%") : Show(raw);
    public string ParkedAction => Loc.Get(Edit is null ? "off.act.on" : "off.act.swap");
    /// <summary>
    /// Null when there is no game index, or when EditBatch finds nothing stopping the disabled
    /// edit.
    /// </summary>
    public string ParkedWhy =>
        Parked is { } e && card.Ed.Gi is { } g ? EditBatch.Refusal(g, e) : null;
    public bool HasParkedAction => HasParked && ParkedWhy is null;
    public string ParkedTip
    {
        get
        {
            if (Parked is not { } e) return null;
            var t = Loc.F("off.row.tip", HistoryText.Reason(e.Raw.Str("disabledReason"),
                e.Raw.Str("disabledNote"), Loc.I.Lang));
            return ParkedWhy is { } r ? t + " " + Loc.F("off.row.blocked", HistoryText.Refusal(r, Loc.I.Lang)) : t;
        }
    }
    /// <summary>
    /// With no active edit, the disabled key is switched on; otherwise it swaps with the active
    /// one. Allowed only when the project is not read-only.
    /// </summary>
    public ICommand ParkedCmd => new Cmd(() =>
    {
        if (Edit is null) card.Ed.SwitchKeys([Key], true, "user", null, true);
        else card.Ed.SwapKey(Key);
    }, () => HasParkedAction && card.Ed.P is { ReadOnly: false });
    public string WasText => IsChanged ? Original : null;

    /// <summary>Only the warning line changed.</summary>
    public void RefreshWarning() => RaiseMany(nameof(Warning), nameof(HasWarning));

    /// <summary>Language flipped: rebuild everything displayed - and carry a typed number across
    /// in the new language's format. Anything that isn't a plain number stays exactly as typed.</summary>
    public void Relocalize()
    {
        // While the editor's verdict is showing, the box stays exactly as it is.
        if (error is null)
        {
            // A box the author has not touched is simply refilled in the new language.
            if (!Typed) ResetInput();
            else if (inputLang != Lang)
            {
                var before = input;
                input = Translate(input, inputLang, Lang);
                // the untyped reference is not a number the author typed: re-render it, don't translate
                shownDefault = InputDefault();
                inputLang = Lang;
                Log.Info($"typed value kept on the language switch: {F.Record.Ref}/{F.PathText} '{before}' -> '{input}'");
            }
        }
        // Language affects almost every label, so all properties are raised.
        RaiseAll();
    }
    /// <summary>This row's bar, when the card keeps one open - only the damage row has a line to put.</summary>
    public BarOfferVm Offer => F.Def is { Id: "weapon.damage" } && card.Offer is { } o && ReferenceEquals(o.Offer.Settings, F.Record) ? o : null;
    /// <summary>
    /// Needs a class line and a definition that the plot supports for this card's record kind.
    /// </summary>
    public bool HasPlotLink => HasClassLine && F.Def is not null && card.CanPlot && ClassPlot.Fields(card.Rec.Kind).Any(d => d.Id == F.Def.Id);
    public ICommand PlotLinkCmd => new Cmd(() => card.Ed.Main.Dialog = new PlotVm(card.Ed.Main, card.Rec, F.Def.Id),
        () => HasPlotLink && card.Ed.Main.Dialog is null);
    public ICommand ProvCmd => new Cmd(() => card.Ed.Main.OpenProvenance(this), () => card.Ed.Main.Dialog is null);

    /// <summary>
    /// Both bounds are zero when there is no census or the field is a bool. Callers check the
    /// return value before using them.
    /// </summary>
    private bool GameRange(out double min, out double max) { min = max = 0; return F.Census is not null && F.Kind != "bool" && F.Census.RangeFor(F.Kind, out min, out max); }
    public double RangeOriginal => HasRange && Display(F.Vanilla) is { } v && GameRange(out var min, out var max) ? RangeMath.Position(min, max, v) : 0;

    /// <summary>
    /// Notes are matched whole, so "semiauto" hides the line while "semiauto.slow" replaces the
    /// definition's check with the rpm-ready text.
    /// </summary>
    public string When => F.Shadowed || F.Notes.Contains("semiauto") ? null
        : (F.Notes.Contains("semiauto.slow") ? Loc.Get("field.check.rpm.ready") : F.Def?.Check(Loc.I.Lang)) is { } c ? Loc.F("ui.field.when", c) : null;
    /// <summary>
    /// The condition is shown only once there is something pending or applied.
    /// </summary>
    public bool ShowWhen => When is not null && (IsChanged || Dirty);

    public bool IsShadow => F.Shadowed;
    public bool ShowShadow => F.Shadowed && (Edit is not null || Parked is not null);
    public string ShadowText => F.Shadowed ? Loc.F("mag.shadow.text", MagazineNow ?? "?") : null;
    /// <summary>
    /// The current capacity of the record that shadows this field: its edit when one exists, else
    /// the game value. It is null unless the capacity path is a leaf.
    /// </summary>
    private string MagazineNow
    {
        get
        {
            if (F.ShadowedBy is null) return null;
            var tree = card.Ed.Gi.Tree(F.ShadowedBy);
            // A node with no Kids is a leaf holding a value.
            if (tree?.Find(Magazines.CapacityPath) is not { Kids: null } vanilla) return null;
            var raw = card.Ed.EditsByKey.TryGetValue(EditorVm.Key(F.ShadowedBy,
                [.. Magazines.CapacityPath]), out var e) ? e.Value : vanilla.Value;
            return Show(raw);
        }
    }
    public bool CanMoveToMagazine => F.Shadowed && Edit is not null && card.Ed.P is { ReadOnly: false };
    public ICommand MoveCmd => new Cmd(() => card.Ed.MoveToMagazine([Edit], "row"),
        () => CanMoveToMagazine);

    /// <summary>What the field's notes say about its effect, joined into one line.</summary>
    public string Honest
    {
        get
        {
            // Notes not handled below are skipped. A "weapon-differs:" note carries a raw value
            // after the colon, which is shown in this field's format.
            var parts = new List<string>();
            foreach (var n in F.Notes)
            {
                if (n == "semiauto")
                    parts.Add(Loc.Get("field.note.semiauto"));
                else if (n == "reload" || n == "reload.weapon" || n == "weapon.weight")
                    parts.Add(Loc.Get("field.note." + n));
                else if (n.StartsWith("weapon-differs:", StringComparison.Ordinal))
                    parts.Add(Loc.F("field.note.weapondiffers", Show(n.Substring("weapon-differs:".Length))));
            }
            return parts.Count == 0 ? null : string.Join(" ", parts.ToArray());
        }
    }
    public bool HasHonest => Honest is not null;

    public bool HasCopiesText => CopiesText is not null;
    public bool ShowSource => card.Ed.Main.Technical;       // the path read as a code ref - technical only

    public string Element
    {
        get
        {
            if (string.IsNullOrEmpty(F.Element)) return null;
            // Stock rows use their own label when StockLabel finds one.
            if (F.Def is not null && F.Def.Id.StartsWith("stock.", StringComparison.Ordinal)
                && StockLabel() is { } lbl) return lbl;
            // trader rows show the element only in technical mode, without its leading index
            if (F.Def is not null && F.Def.Id.StartsWith("trader.", StringComparison.Ordinal))
                return card.Ed.Main.Technical ? Regex.Replace(F.Element, @"^\[\d+\]\s*", "") : null;
            // Removes every enum-style prefix, so "EType::Rifle" reads "Rifle".
            var s = Regex.Replace(F.Element, @"\bE[A-Za-z0-9]+::", "");
            // Each anchor ending in ItemPrototypeSID has its space-preceded id replaced by the
            // prototype's display name, looking in the base layer first and then the record's own
            // layer. Technical mode keeps the id in brackets.
            foreach (var k in F.Anchor.Keys)
                if (k.EndsWith("/ItemPrototypeSID", StringComparison.Ordinal))
                {
                    var ppSid = F.Anchor.Str(k);
                    var pp = card.Ed.Gi.Get("base", "ItemPrototypes", ppSid)
                          ?? card.Ed.Gi.Get(F.Record.Layer, "ItemPrototypes", ppSid);
                    if (pp is not null && pp.Display(Loc.I.Lang) != ppSid) s = s.Replace(" " + ppSid, " " + pp.Display(Loc.I.Lang) + (card.Ed.Main.Technical ? " (" + ppSid + ")" : ""));
                }
            return s;
        }
    }
    public bool HasElement => !string.IsNullOrEmpty(Element);

    private string StockLabel()
    {
        // Needs an index key such as "[3]" as the second path step. It is shown one-based, so
        // "[3]" reads as row 4.
        if (F.Path.Count < 4 || !GameIndex.IsIndexKey(F.Path[1])
            || !int.TryParse(F.Path[1].Trim('[', ']'), out var idx)) return null;
        string sid = null;
        // When several anchor keys match, the last one wins.
        foreach (var k in F.Anchor.Keys)
            if (k.EndsWith("/ItemPrototypeSID", StringComparison.Ordinal)
                || k.EndsWith("/ItemGeneratorPrototypeSID", StringComparison.Ordinal))
                sid = F.Anchor.Str(k);
        if (sid is null) return null;
        var pp = card.Ed.Gi.Get("base", "ItemPrototypes", sid)
              ?? card.Ed.Gi.Get(F.Record.Layer, "ItemPrototypes", sid);
        var name = pp is not null && pp.Display(Loc.I.Lang) != sid ? pp.Display(Loc.I.Lang) : sid;
        // An id with no prototype that is a known set gets the set's label. Without a label it
        // gets a numbered set name, but only outside technical mode.
        if (pp is null && !card.Ed.Main.Technical && StockNames.IsSet(sid)
            && StockNames.Label(sid, Loc.I.Lang) is { } set) name = Loc.F("ui.stock.set", set);
        else if (pp is null && !card.Ed.Main.Technical && StockNames.IsSet(sid))
            name = Loc.F("ui.stock.set.n", idx + 1);
        return card.Ed.Main.Technical ? Loc.F("ui.stock.row", name, idx + 1) : name;
    }
    public string CopiesText
    {
        get
        {
            // Every record sharing this group and key, this one included, so fewer than two means
            // no other copies.
            var c = card.Ed.Gi.Copies(F.Record.Group, F.Record.Key);
            if (c.Count < 2) return null;
            var parts = new List<string>();
            foreach (var o in c)
            {
                if (ReferenceEquals(o, F.Record)) continue;
                var t = card.Ed.Gi.Tree(o);
                if (t is null) continue;
                var path = F.Path;
                // When a copy's anchor differs, the path is moved to the matching element. A null
                // path means the field is missing in that copy.
                if (F.Anchor.Count > 0 && !Rebase.AnchorMatches(t, F.Anchor))
                    path = Rebase.Relocate(t, F.Path, F.Anchor);
                var n = path is null ? null : t.Find(path);
                var layer = o.Layer == "base" ? Loc.Get("ui.layer.base") : Labels.LayerTag(o.Layer);
                // A missing field or a non-leaf is reported; copies with the same value as this
                // one are left out.
                if (n is not { Kids: null }) parts.Add(Loc.F("ui.copies.nofield", layer));
                else if (n.Value != F.Vanilla) parts.Add(layer + " — " + Show(n.Value));
            }
            return parts.Count == 0 ? null : Loc.F("ui.copies.values", string.Join("; ", parts.ToArray()));
        }
    }
    public string PairWarning
    {
        get
        {
            // Only the stock.min and stock.max rows check their pair.
            if (F.Def is null || (F.Def.Id != "stock.min" && F.Def.Id != "stock.max")) return null;
            double cur;
            try { cur = ValueLexer.Scalar(CurrentRaw); } catch (FormatException) { return null; }
            // The result holds min then max. The warning appears when min exceeds max.
            var pairp = EditService.MinMaxPair(card.Ed.P, F.Record, card.Ed.Gi.Tree(F.Record), F.Def.Id, F.Path, cur);
            return pairp is not null && pairp[0] > pairp[1] ? Loc.F("ui.field.minmax", Fmt.Grouped(pairp[0]), Fmt.Grouped(pairp[1])) : null;
        }
    }

    public string Source => F.PathText + " · " + Loc.Get("ui.role." + cr.Role);
    public string InGame => Loc.Get("label.vanilla") + ": " + Show(F.Vanilla);
    public string Original => Show(F.Vanilla);     // in the field's own shape: percent stays '%', never a bare '100'
    public string OriginalTip => Loc.Get("ui.field.original.tip");
    public string CurrentShown => Show(CurrentRaw);
    public string DiffText
    {
        get
        {
            // Needs an applied edit and both values numeric.
            if (!IsChanged) return null;
            var v0 = Display(F.Vanilla); var v1 = Display(CurrentRaw);
            return v0 is not null && v1 is not null ? Fmt.Diff(v0.Value, v1.Value) : null;
        }
    }

    public double RangeValue
    {
        get
        {
            // Zero when there is no bar or the current value is not numeric.
            if (!HasRange || Display(CurrentRaw) is not { } v || !GameRange(out var min, out var max)) return 0;
            return RangeMath.Position(min, max, v);
        }
    }
    public string RangeText => HasRange && GameRange(out var min, out var max)
        ? Loc.F("ui.field.range", Fmt.Grouped(min), Fmt.Grouped(max)) : null;
    /// <summary>
    /// Checks the current applied value, not the pending one.
    /// </summary>
    public bool RangeOutside => HasRange && Display(CurrentRaw) is { } v && GameRange(out var min, out var max) && RangeMath.Outside(min, max, v);

    public bool HasClassLine => ClassLine is not null;
    /// <summary>The number the readout judges: a pending typed value while it reads as a number,
    /// else the applied edit.</summary>
    private double? ShownValue
    {
        get
        {
            // Pending text is judged only while it resolves to a number; otherwise the applied
            // edit is used.
            if (Dirty && TypedDisplay() is { } td) return td;
            return IsChanged ? Display(CurrentRaw) : null;
        }
    }
    private double? TypedDisplay()
    {
        var rel = RelativeInput.Parse(input, F.Kind, Lang);
        // A relative entry resolves against the current value. Any parse or limit error gives null
        // rather than a number.
        if (rel is { Relative: true })
        {
            if (rel.Error is not null) return null;
            var base_ = Relative.BaseOf(CurrentRaw, F.Def?.Converter);
            var res = Relative.Apply(rel, base_, F.Kind, F.Def?.Converter, F.Def?.Min, F.Def?.Max);
            return res.Error is not null ? null : res.Display;
        }
        return NumberInput.TryParse(input, F.Kind, Lang, out var v, out _) ? v : null;
    }
    /// <summary>
    /// Only for defined, editable, non-bool fields. The class comes from the record itself.
    /// </summary>
    private string HintClass => F.Def is { } d && F.Editable && F.Kind != "bool"
        ? ClassStats.For(card.Ed.Gi).ClassOf(card.Rec) : null;
    private string HintKind => Hints.KindFor(F.Def, F.Kind);
    private ClassRange Range
    {
        get
        {
            // No class means no statistics to read, and so no band, class line or info line.
            if (HintClass is not { } cls) return null;
            var cs = ClassStats.For(card.Ed.Gi);
            var pct = ValueLexer.KindOf(F.Vanilla) == "percent";
            if (cs.TryGet(F.Def.Id, card.Rec.Kind, cls, pct, out var r)) return r;
            // In synchronous mode the read blocks and its result is returned at once.
            if (SyncHints) return cs.Get(F.Def.Id, card.Rec.Kind, cls, pct);
            // hintAsked stays set even if the read fails, so a failed read is not repeated for
            // this row.
            if (!hintAsked)
            {
                hintAsked = true;                // start the background read only once
                var id = F.Def.Id; var kind = card.Rec.Kind;
                // Captured before the task starts, because raising must happen on the UI thread.
                // With no running Application, nothing is raised.
                var dispatcher = System.Windows.Application.Current?.Dispatcher;
                _ = System.Threading.Tasks.Task.Run(() =>
                {
                    try { cs.Get(id, kind, cls, pct); }
                    catch (Exception ex) { Log.Warn($"class stats {id} {cls}: {ex.Message}"); }
                    // Raising these properties makes the UI read Range again, which then finds the
                    // cached result through TryGet.
                    dispatcher?.BeginInvoke(new Action(() => RaiseMany(nameof(ClassLine), nameof(HasClassLine), nameof(InfoLine), nameof(HasInfoLine),
                        nameof(RangeTip), nameof(BandFrom), nameof(BandTo), nameof(HasBand))));
                });
            }
            // Null until the background read has finished.
            return null;
        }
    }
    /// <summary>
    /// Needs both class statistics and a judged value, pending or applied.
    /// </summary>
    public string InfoLine => Range is { } r && ShownValue is { } v
        ? Hints.OutsideLine(r, HintClass, v, Loc.I.Lang, HintKind, ValueLexer.KindOf(F.Vanilla) == "percent") : null;
    public string RangeTip
    {
        get
        {
            var game = GameRange(out var min, out var max);
            var r = Range is { } cr ? Hints.RangeTip(cr, HintClass, Loc.I.Lang, HintKind,
                ValueLexer.KindOf(F.Vanilla) == "percent", game ? min : null, game ? max : null) : null;
            // Technical mode adds the number of records the statistics were taken from.
            if (r is not null && card.Ed.Main.Technical && Range is { } t)
                r = r + " " + Loc.F("hint.tip.population", t.N);
            // Falls back to the plain game range when there are no class statistics.
            return r ?? RangeText;
        }
    }
}
