/*
 * View models for several dialogs and screens: exporting a mod as a share code or file, importing
 * a received change list as a new project, the first-run welcome screen, rows for found game
 * copies, and extra Oodle entries. ShareExportVm rebuilds its share object and code from the
 * current project whenever its options change, then re-raises every bound property that depends on
 * them. ShareImportVm turns a SharePlan into display rows and rule notes, proposes a free mod
 * name, and creates and opens the project on confirm. The other types wrap found items and derive
 * display text, tags and tones from them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Windows.Input;
using ZoneModStudio.Core.Archive;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Game;
using ZoneModStudio.Core.Present;
using ZoneModStudio.Core.Share;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.App.Vm
{
    /// <summary>Exporting shows the author what they're sending before they send it.</summary>
    public sealed class ShareExportVm : Ui.Bindable, IRelocalize
    {
        /// <summary>
        /// Owner of the dialog; each dialog here closes itself by setting main.Dialog to null.
        /// </summary>
        readonly MainVm main;
        bool withDisabled;
        string author;
        string code;
        JObject share;
        string copied;

        public ShareExportVm(MainVm m)
        {
            main = m;
            // Falls back to an empty string when the project stores no author, so Author is never
            // null.
            author = P.Data.Str("author") ?? "";
            // Called here so share and code exist before any binding reads Info, CodeLine and the
            // other properties that dereference them.
            Rebuild();
        }

        Project P => main.S.Project;

        public void Rebuild()
        {
            // Export reads the current WithDisabled and Author values, and the code is derived
            // from that share. The raised names cover every property computed from share or code,
            // and Requery makes CopyCmd recheck CanCopy against the new code length.
            share = ModShare.Export(P, main.S.Index, new ShareOptions { IncludeDisabled = withDisabled, Author = author });
            code = ModShare.Code(share);
            RaiseMany("Share", "Code", "Info", "CodeLine", "CodeTone", "CanCopy", "CodePreview",
                "HasBasedOn", "BasedOnText", "WithDisabled", "Disabled", "HasDisabled", "DisabledText");
            Ui.Cmd.Requery();
        }

        public JObject Share => share;
        public string Code => code;
        public string Title => Ui.Loc.F("share.title", MainVm.ProjectTitle(P));
        /// <summary>
        /// Counts active and disabled entries together, for example 5 edits and 2 disabled give 7.
        /// </summary>
        public string Info => Ui.Loc.F("share.info", Ui.Fmt.Changes(share.Arr("edits").Count + share.Arr("disabled").Count));
        /// <summary>
        /// Read from the project on each access, so it does not depend on whether WithDisabled is
        /// on.
        /// </summary>
        public int Disabled => ModShare.DisabledShareable(P);
        public bool HasDisabled => Disabled > 0;
        public string DisabledText => Ui.Loc.F("share.withdisabled", Disabled);

        public bool WithDisabled
        {
            get => withDisabled;
            // Set returns true only on a real change, so setting the same value does not
            // re-export.
            set { if (Set(ref withDisabled, value)) Rebuild(); }
        }

        public string Author
        {
            get => author;
            // Null is turned into an empty string before comparing, so null and "" count as the
            // same value.
            set { if (Set(ref author, value ?? "")) Rebuild(); }
        }

        public bool HasBasedOn => share.Obj("basedOn") != null;
        /// <summary>
        /// Null when the share has no basedOn object.
        /// </summary>
        public string BasedOnText => HasBasedOn ? Ui.Loc.F("share.basedon", share.Obj("basedOn").Str("name")) : null;
        /// <summary>
        /// Three bands by code length: up to 1900 is short and good, 1901 to 64000 is long and
        /// caution, and above that it is too long and cannot be copied. For example, a length of
        /// 2500 gives "share.code.long", the "caution" tone and CanCopy true.
        /// </summary>
        public string CodeLine => Ui.Loc.F(code.Length <= 1900 ? "share.code.short" : code.Length <= 64000 ? "share.code.long" : "share.code.toolong", Ui.Fmt.Grouped(code.Length));
        public string CodeTone => code.Length <= 1900 ? "good" : code.Length <= 64000 ? "caution" : "bad";
        public bool CanCopy => code.Length <= 64000;
        public string CodePreview => code;

        /// <summary>
        /// Keeps the part before the first hyphen, so "0.2.3-beta" becomes "0.2.3".
        /// </summary>
        public string ReceiverNote => Ui.Loc.F("share.receiver", "0.2.3-beta".Split('-')[0]);

        public string Copied { get => copied; set => Set(ref copied, value); }

        /// <summary>
        /// A new command is built on each read. The copy result shows either the success text or
        /// the failure text, and the log line is written in both cases.
        /// </summary>
        public ICommand CopyCmd => new Ui.Cmd(
            () => { Copied = Ui.Clip.Set(code) ? Ui.Loc.Get("share.copied") : Ui.Loc.Get("ui.err.copyfailed"); Log.Info($"share code copied: {code.Length} characters, {share.Arr("edits").Count} change(s)"); },
            () => CanCopy);

        public string FileName => $"{P.ModName}.zmsmod";

        /// <summary>
        /// Exceptions from writing the file reach the caller. The log and toast use only the file
        /// name, not the full path.
        /// </summary>
        public void SaveTo(string path)
        {
            File.WriteAllBytes(path, ModShare.FileBytes(share));
            Log.Info($"share file saved: {Path.GetFileName(path)}, {share.Arr("edits").Count} change(s)");
            main.Toast("done", "share.saved", new object[] { Path.GetFileName(path) }, null, null, "share");
        }

        public ICommand SaveCmd => new Ui.Cmd(() =>
        {
            var dlg = new Microsoft.Win32.SaveFileDialog { Filter = "Zone Mod Studio (*.zmsmod)|*.zmsmod", FileName = FileName };
            // ShowDialog returns a nullable bool, so comparing with true treats both cancel and
            // null as not confirmed.
            if (dlg.ShowDialog(main.Owner) == true)
            {
                // The dialog closes only after a successful save. On failure it stays open and the
                // error is shown.
                try { SaveTo(dlg.FileName); main.Dialog = null; }
                catch (Exception ex) { main.ShowError(ex); }
            }
        });

        public ICommand CloseCmd => new Ui.Cmd(() => { main.Dialog = null; });

        /// <summary>
        /// Raising every property makes the localized strings be fetched again in the new language.
        /// </summary>
        public void Relocalize() => RaiseAll();
    }

    /// <summary>
    /// Importing a change list. It includes what the author disabled, and each change is shown
    /// with whether it applies to what the receiver owns.
    /// </summary>
    public sealed class ShareImportVm : Ui.Bindable, IRelocalize, IFocusFirst
    {
        readonly MainVm main;
        public readonly SharePlan Plan;
        public readonly ObservableCollection<ImportRowVm> Rows = new ObservableCollection<ImportRowVm>();
        public readonly ObservableCollection<string> RuleNotes = new ObservableCollection<string>();
        string modName;

        public ShareImportVm(MainVm m, SharePlan plan)
        {
            main = m;
            Plan = plan;
            // The suggested name is adjusted and given a suffix if needed, so the name field
            // starts out usable.
            modName = FreeName(plan.SuggestedName);
            Reload();
        }

        /// <summary>
        /// Normalizes the name first, then tries suffixes 2, 3 and so on up to 999 until NameTaken
        /// says no. The base is cut so that base plus suffix stays within 32 characters; for
        /// example, a 31-character base with suffix "10" is cut to 30 characters. If every try
        /// through 999 is taken, the last name tried is returned.
        /// </summary>
        string FreeName(string baseName)
        {
            string s = GameWriteGateName(baseName);
            string name = s;
            for (int n = 2; main.S.NameTaken(name, null) && n < 1000; n++)
            {
                string suf = n.ToString(CultureInfo.InvariantCulture);
                name = (s.Length + suf.Length > 32 ? s.Substring(0, 32 - suf.Length) : s) + suf;
            }
            return name;
        }

        static string GameWriteGateName(string s) => ModShare.GameWriteGateName(s);

        public void Reload()
        {
            Rows.Clear();
            // For each key that has both a ready disabled change and another ready active change,
            // holds the disabled one. It is hidden from the rows and mentioned as a variant on the
            // active row. Only the last such change per key is kept, so earlier ones with the same
            // key still get their own rows.
            var hadMine = new Dictionary<string, ReceivedChange>(StringComparer.Ordinal);
            foreach (var c in Plan.Changes)
                if (c.Ready && c.FromDisabled && !c.Structural
                    && Plan.Changes.Exists(x => !ReferenceEquals(x, c) && x.Ready && !x.FromDisabled && x.Key == c.Key))
                    hadMine[c.Key] = c;
            foreach (var c in Plan.Changes)
            {
                // Changes with no pack, or structural ones, get a generic "bad" row no matter what
                // state they are in.
                if (c.Pack == null || c.Structural)
                    Rows.Add(new ImportRowVm { Name = Ui.Loc.Get("share.row.bad"), Note = HistoryText.Reason("share", c.Why, Ui.Loc.I.Lang), Tone = "off" });
                else if (hadMine.ContainsKey(c.Key) && ReferenceEquals(hadMine[c.Key], c))
                    continue;
                else if (c.Ready && !c.FromDisabled)
                {
                    var notes = new List<string>();
                    // The hidden disabled variant's value is shown as a note on the active change
                    // for the same key.
                    if (hadMine.TryGetValue(c.Key, out var mine))
                        notes.Add(Ui.Loc.F("share.row.variant", ImportRowVm.ValueOf(mine)));
                    if (c.Note == "anchor-unverified")
                        notes.Add(Ui.Loc.Get("share.row.byindex"));
                    // Notes are joined with a space. The note is null when there are none, so the
                    // row shows no note line.
                    Rows.Add(ImportRowVm.Of(main, c, "good", notes.Count == 0 ? null : string.Join(" ", notes.ToArray())));
                }
                else if (c.State == "as-in-game")
                    Rows.Add(ImportRowVm.Of(main, c, "info", Ui.Loc.Get("share.row.asingame")));
                else
                {
                    // Order of reasons: changes the author disabled come first, then a missing
                    // pack, then a failed gate (which uses the change's test), and otherwise the
                    // generic share reason, using Why or, if that is missing, State.
                    string reason = c.FromDisabled && c.Ready
                        ? HistoryText.Reason("author", null, Ui.Loc.I.Lang)
                        : c.State == "pack-absent" ? HistoryText.Reason("pack-absent", null, Ui.Loc.I.Lang)
                        : c.State == "gate-failed" ? HistoryText.Reason("gate", c.Test, Ui.Loc.I.Lang)
                        : HistoryText.Reason("share", c.Why ?? c.State, Ui.Loc.I.Lang);
                    Rows.Add(ImportRowVm.Of(main, c, "off", Ui.Loc.F("share.row.off", reason)));
                }
            }
            RuleNotes.Clear();
            // Each refused rule is labelled by its title, else its id, else "?".
            foreach (var r in Plan.Rules)
                RuleNotes.Add(Ui.Loc.F("share.rule.refused", r.Title ?? r.Id ?? "?", Ui.Loc.Get("share.rule.why." + r.Why)));
            // Row texts, counts and HasRules all change together, so every property is raised.
            RaiseAll();
        }

        public ObservableCollection<ImportRowVm> RowList => Rows;
        public ObservableCollection<string> RuleList => RuleNotes;
        public bool HasRules => RuleNotes.Count > 0;
        public string Title => Ui.Loc.F("share.import.title", Plan.Title(Ui.Loc.I.Lang));
        /// <summary>
        /// "same" and "build" have their own texts. Any other banner value is treated as a version
        /// mismatch and shows both versions.
        /// </summary>
        public string Banner => Plan.Banner == "same" ? Ui.Loc.Get("share.banner.same")
            : Plan.Banner == "build" ? Ui.Loc.F("share.banner.build", Plan.MyVersion ?? "?") : Ui.Loc.F("share.banner.version", Plan.AuthorVersion ?? "?", Plan.MyVersion ?? "?");
        public string BannerTone => Plan.Banner == "same" ? "good" : Plan.Banner == "build" ? "info" : "caution";
        public bool HasDlcNote => Plan.DlcMissing > 0;
        public string DlcNote => Ui.Loc.F("share.dlc", Plan.DlcMissing);
        public string Counts
        {
            get
            {
                // The ready count is always shown; the other counts appear only when positive. For
                // example, Ready 4, Off 0, AsInGame 1 and Refused 2 give three parts.
                var parts = new List<string> { Ui.Loc.F("share.counts.ready", Plan.Ready) };
                if (Plan.Off > 0) parts.Add(Ui.Loc.F("share.counts.off", Plan.Off));
                if (Plan.AsInGame > 0) parts.Add(Ui.Loc.F("share.counts.same", Plan.AsInGame));
                if (Plan.Refused > 0) parts.Add(Ui.Loc.F("share.counts.refused", Plan.Refused));
                return string.Join(" · ", parts.ToArray());
            }
        }

        public bool HasAuthor => !string.IsNullOrEmpty(Plan.Author);
        public string AuthorLine => Ui.Loc.F("share.author", Plan.Author);

        public string ModName
        {
            get => modName;
            set
            {
                // Trimmed, with null taken as "". Problem is raised and commands are requeried so
                // CreateCmd's enabled state follows the name.
                if (Set(ref modName, (value ?? "").Trim()))
                {
                    RaiseMany("Problem", "HasProblem");
                    Ui.Cmd.Requery();
                }
            }
        }

        /// <summary>
        /// Null means the name is acceptable.
        /// </summary>
        public string Problem => NameRules.Problem(main.S, modName, null);
        public bool HasProblem => Problem != null;
        public string FocusId => "ShareCreate";

        /// <summary>
        /// Enabled only when the name has no problem and a game index is loaded. The dialog closes
        /// only after Create succeeds; if anything throws, it stays open and the error is shown.
        /// </summary>
        public ICommand CreateCmd => new Ui.Cmd(() =>
        {
            try
            {
                string path = main.S.ProjectPathFor(modName);
                var p = ModShare.Create(Plan, modName, path, main.S.Index);
                main.Dialog = null;
                main.Editor.OpenProjectFile(path);
                main.GoEditor();
                main.Toast("done", "share.created", new object[] { MainVm.ProjectTitle(p), p.EditCount }, null, null, "created");
            }
            catch (Exception ex) { main.ShowError(ex); }
        }, () => !HasProblem && main.S.Index != null);

        public ICommand CancelCmd => new Ui.Cmd(() => { main.Dialog = null; Log.Info("share import cancelled"); });

        /// <summary>
        /// Row and rule texts are localized when they are built, so they are rebuilt rather than
        /// just re-raised.
        /// </summary>
        public void Relocalize() => Reload();
    }

    /// <summary>The first screen. Says what the tool is, then asks the only two things it needs.</summary>
    public sealed class WelcomeVm : Ui.Bindable, IRelocalize
    {
        readonly MainVm main;

        public WelcomeVm(MainVm m) { main = m; }

        /// <summary>
        /// Set once a language is picked and never reset, so the bilingual layout goes away for
        /// good.
        /// </summary>
        bool picked;
        /// <summary>Until a language is chosen, the other half of the screen is written in the other language.</summary>
        public bool Bilingual => !picked;

        /// <summary>
        /// Setting false does nothing; only true switches language. RaiseAll updates Bilingual and
        /// the Other* texts.
        /// </summary>
        public bool IsUk { get => Ui.Loc.I.Lang == "uk"; set { if (value) { picked = true; main.SetLanguage("uk"); RaiseAll(); } } }
        public bool IsEn { get => Ui.Loc.I.Lang == "en"; set { if (value) { picked = true; main.SetLanguage("en"); RaiseAll(); } } }

        /// <summary>The second half, written in the other language.</summary>
        public string OtherHeadline => Strings.Get(Ui.Loc.I.Lang == "uk" ? "en" : "uk", "ui.welcome.headline");
        /// <summary>
        /// The opposite of "uk" is "en"; any other current language maps to "uk".
        /// </summary>
        public string OtherStrap => Strings.Get(Ui.Loc.I.Lang == "uk" ? "en" : "uk", "ui.welcome.strap");
        public string OtherLanguageLabel => Strings.Get(Ui.Loc.I.Lang == "uk" ? "en" : "uk", "ui.lang");
        public string OtherThemeLabel => Strings.Get(Ui.Loc.I.Lang == "uk" ? "en" : "uk", "ui.welcome.theme");

        /// <summary>
        /// Same pattern as the language: only setting true changes the theme.
        /// </summary>
        public bool IsDark { get => main.S.Theme == "dark"; set { if (value) { main.SetTheme("dark"); RaiseAll(); } } }
        public bool IsLight { get => main.S.Theme == "light"; set { if (value) { main.SetTheme("light"); RaiseAll(); } } }
        public bool IsSystem { get => main.S.Theme == "system"; set { if (value) { main.SetTheme("system"); RaiseAll(); } } }

        /// <summary>
        /// "0.2.3-beta" becomes "0.2.3 BETA".
        /// </summary>
        public string Version => "0.2.3-beta".Replace("-", " ").ToUpperInvariant();

        /// <summary>Goes on to finding the game.</summary>
        public ICommand StartCmd => new Ui.Cmd(() => main.GoFindGame(false));

        public void Relocalize() => RaiseAll();
    }

    /// <summary>A found copy of the game, shown in the choice list.</summary>
    public sealed class CandidateVm : Ui.Bindable
    {
        bool selected;
        /// <summary>
        /// Set by Make, and every derived property reads it, so it must be set before binding.
        /// </summary>
        public GameCandidate C;
        public bool Dlc1;

        public string StoreName => Ui.Loc.Get("ui.store.name." + C.Store);
        /// <summary>Short tags in the candidate's own row: DLC1 and any extra shipped editions.</summary>
        public List<string> Tags
        {
            get
            {
                var t = new List<string>();
                if (Dlc1) t.Add("DLC1");
                if (Editions.Count > 0) t.Add(Ui.Loc.Get("ui.tag.editions"));
                return t;
            }
        }
        /// <summary>
        /// Matches the conditions in Tags, so it is true exactly when Tags is non-empty.
        /// </summary>
        public bool HasTags => Dlc1 || Editions.Count > 0;
        /// <summary>
        /// Same content as Details, but without the DLC1 yes/no entry. The platform always comes
        /// last.
        /// </summary>
        public string Tip
        {
            get
            {
                var t = new List<string>();
                if (C.SteamBuildId != null) t.Add("build " + C.SteamBuildId);
                if (Editions.Count > 0) t.Add(Ui.Loc.Get("ui.find.editions") + ": " + string.Join(", ", Editions.ToArray()));
                t.Add(C.Platform);
                return string.Join(" · ", t.ToArray());
            }
        }
        public string Tone => IsGood ? "good" : "caution";
        public string Status => Strings.Get(Ui.Loc.I.Lang, "store." + C.Store);
        /// <summary>
        /// Only the "steam" store counts as good; every other store gets the caution tone.
        /// </summary>
        public bool IsGood => C.Store == "steam";
        public bool IsWarn => !IsGood;
        /// <summary>The folder as found.</summary>
        public string Root => C.Root;
        /// <summary>The folder as shown to the user.</summary>
        public string RootShown => Ui.Shown.Text(C.Root);
        public string Details
        {
            get
            {
                var t = new List<string>();
                if (C.SteamBuildId != null) t.Add("build " + C.SteamBuildId);
                t.Add("DLC1: " + Ui.Loc.Get(Dlc1 ? "ui.yes" : "ui.no"));
                if (Editions.Count > 0) t.Add(Ui.Loc.Get("ui.find.editions") + ": " + string.Join(", ", Editions.ToArray()));
                t.Add(C.Platform);
                return string.Join(" · ", t.ToArray());
            }
        }
        public bool IsSelected { get => selected; set => Set(ref selected, value); }

        /// <summary>Editions found in the Paks folder, by presence of their files only.</summary>
        public List<string> Editions = new List<string>();

        /// <summary>
        /// Checks files only, with names built from the candidate's platform. For example, edition
        /// "102" adds "Deluxe" when pakchunk102-{Platform}.pak exists. Any exception is swallowed
        /// and the view model is still returned, with whatever was found before the failure.
        /// </summary>
        public static CandidateVm Make(GameCandidate c)
        {
            var v = new CandidateVm { C = c };
            try
            {
                v.Dlc1 = File.Exists(Path.Combine(c.Root, "DLC1", $"S2_DLC1Stalker2-{c.Platform}.pak"));
                string paks = Path.Combine(c.Root, "Stalker2", "Content", "Paks");
                foreach (var e in new[] { new[] { "101", "PreOrder" }, new[] { "102", "Deluxe" }, new[] { "104", "Ultimate" } })
                    if (File.Exists(Path.Combine(paks, $"pakchunk{e[0]}-{c.Platform}.pak")))
                        v.Editions.Add(e[1]);
            }
            catch (Exception) { }
            return v;
        }
    }

    /// <summary>One other readable Oodle in an explicit list, offered with its provenance.</summary>
    public sealed class OodleOtherVm : Ui.Bindable
    {
        public OodleCandidate C;
        public ICommand UseCmd { get; set; }
        /// <summary>
        /// The path text is shown through the same display helper used for game folders.
        /// </summary>
        public string FilePath => Ui.Shown.Text(C.Path);
        /// <summary>
        /// Combines the source's display name, the signer or an unsigned label, and the major
        /// version. UseCmd is assigned by whoever creates the entry.
        /// </summary>
        public string Info => Ui.Loc.F("ui.oodle.other.info", FindGameVm.SourceName(C.Source),
            string.IsNullOrEmpty(C.Signer) ? Ui.Loc.Get("ui.oodle.unsigned") : Ui.Loc.F("ui.oodle.signed", C.Signer), C.Major);
    }
}
