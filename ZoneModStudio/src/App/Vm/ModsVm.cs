/*
 * Drives the Mods screen by sorting the game's mods folder into the tool's own installs, other
 * files and conflicts. Refresh gathers the installer's statuses, conflicts, registry, pending
 * journal, the game's log-based conflict report and the patch log on a worker thread. Back on the
 * UI thread it builds one ModRowVm per own mod, matched to a recent project through the registry's
 * projectId, and one OtherRowVm per foreign file stem. AddActions, CheckStatus and PatchStatus
 * then fill each own row, and FillConflicts and FillGameReport turn the raw data into localized
 * lines. Every install, remove, restore or rollback goes through Op, which hands the installer
 * call to main.RunModOp. The loading flag stops a second Refresh while one runs and disables the
 * commands that test it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using ZoneModStudio.App.Ui;
using ZoneModStudio.Core.Archive;
using ZoneModStudio.Core.Build;
using ZoneModStudio.Core.Check;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Game;
using ZoneModStudio.Core.Install;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Present;
using ZoneModStudio.Core.Records;
using ZoneModStudio.Core.Safety;
using ZoneModStudio.Core.Text;
using ZoneModStudio.Core.World;

namespace ZoneModStudio.App.Vm
{
    /// <summary>The Mods screen: what is in the game folder, what our tool put there (with
    /// install/update/repair/remove), and what someone or something else put there.</summary>
    public sealed class ModsVm : Bindable, IRelocalize
    {
        /// <summary>
        /// The owning main view model; session, dialogs, busy overlay, status line and mod
        /// operations are all reached through it.
        /// </summary>
        private readonly MainVm main;
        /// <summary>
        /// Set by FillConflicts to one line counting the foreign mods that share a catalogue
        /// folder, or null when there are none; HasConflicts is true when this is set even with no
        /// listed conflicts.
        /// </summary>
        private string folderNote;

        /// <summary>
        /// One row per explained conflict in the game's report, cleared and rebuilt by every
        /// FillGameReport; GameRowList exposes the same instance for binding.
        /// </summary>
        public readonly ObservableCollection<GameConflictRowVm> GameRows = new ObservableCollection<GameConflictRowVm>();
        public ObservableCollection<GameConflictRowVm> GameRowList { get { return GameRows; } }

        /// <summary>
        /// Loaded in Refresh from the game log folder. It stays null when loading threw, because
        /// that error is only logged, and Refresh sets it to null when no game folder is found.
        /// </summary>
        private GameReportData gameReport;
        /// <summary>
        /// Text of the last copy attempt; FillGameReport clears it so an old "copied" note never
        /// sits over new rows.
        /// </summary>
        private string gameCopied;

        /// <summary>The game's report has conflict rows to show.</summary>
        public bool HasGameReport { get { return GameRows.Count > 0; } }
        /// <summary>
        /// True only with a loaded report that GameConflicts.Stale judges older than the latest
        /// game start; FillGameReport then mutes the rows and rewords them as said of that earlier
        /// session.
        /// </summary>
        public bool GameReportOld
        {
            get { return gameReport != null
                && GameConflicts.Stale(gameReport.Report, gameReport.LatestStartUtc); }
        }
        public string GameReportWhen
        {
            get
            {
                // Null when there is no report or no written time, and GameReportText then leaves
                // the line out.
                if (gameReport == null || !gameReport.Report.WrittenUtc.HasValue) { return null; }
                return Loc.F("gconf.when", Fmt.When(gameReport.Report.WrittenUtc.Value.ToLocalTime()));
            }
        }
        public string GameReportOldText
        {
            get
            {
                // Null whenever the report is not old, so both the binding and GameReportText can
                // test this for null.
                if (!GameReportOld) { return null; }
                return Loc.F("gconf.old", Fmt.When(gameReport.LatestStartUtc.Value.ToLocalTime()));
            }
        }

        public string GameReportName { get { return Loc.Get("gconf.name"); } }

        /// <summary>
        /// Finds the own row whose pak file name or mod name equals the argument, ignoring case, so
        /// callers can pass either one. The first match in Ours wins, and foreign mods give null.
        /// </summary>
        private ModRowVm OurRow(string pakOrName)
        {
            return Ours.FirstOrDefault(r => string.Equals(r.St.PakFile, pakOrName, StringComparison.OrdinalIgnoreCase)
                || string.Equals(r.St.ModName, pakOrName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The file name without its extension and without a trailing <c>_P</c>.</summary>
        public static string Stem(string pak)
        {
            // For example "Foo_P.pak" gives "Foo", and "foo_p.pak" gives "foo" because the suffix
            // test ignores case; null becomes "" and stays "".
            var stem = Path.GetFileNameWithoutExtension(pak ?? "");
            return stem.EndsWith("_P", StringComparison.OrdinalIgnoreCase) ? stem.Substring(0, stem.Length - 2) : stem;
        }

        /// <summary>
        /// An own mod is shown through the gconf.studio template around its title. A foreign one is
        /// shown by its full pak name in technical mode and by its stem otherwise.
        /// </summary>
        private string ModShown(string pak)
        {
            var row = OurRow(pak);
            if (row != null) { return Loc.F("gconf.studio", row.TitleText); }
            return main.Technical ? pak : Stem(pak);
        }

        /// <summary>
        /// Same lookup as ModShown, but an own mod's title is only quoted, without the template,
        /// for use inside a longer sentence.
        /// </summary>
        private string ModShort(string pak)
        {
            var row = OurRow(pak);
            if (row != null) { return Labels.Quoted(row.TitleText); }
            return main.Technical ? pak : Stem(pak);
        }

        /// <summary>
        /// A name with no own row comes back unchanged, so foreign mod names pass through as given.
        /// </summary>
        public string ModTitle(string modName)
        {
            var row = OurRow(modName);
            return row == null ? modName : Labels.Quoted(row.TitleText);
        }

        /// <summary>
        /// HistoryText formats the raw value for the field id and language, and the unit is added
        /// only for numbers. The raw text must parse as an invariant-culture float once a trailing
        /// '%' is trimmed, and it must not itself end in '%'. For example raw "12.5" with unit "m"
        /// gives the value, a non-breaking space and "m"; raw "50%" parses but keeps no unit; raw
        /// "abc" gets none. A null FieldDef gives no id and no unit.
        /// </summary>
        public static string ValueShown(FieldDef d, string raw)
        {
            var lang = Loc.I.Lang;
            var val = HistoryText.Value(raw, d == null ? null : d.Id, lang);
            var unit = d == null ? null : d.Unit(lang);
            double probe;
            bool numeric = double.TryParse((raw ?? "").Trim().TrimEnd('%'), NumberStyles.Float,
                CultureInfo.InvariantCulture, out probe);
            // A percent value already says "%" at its end — do not print it twice.
            if (!string.IsNullOrEmpty(unit) && numeric && !(raw ?? "").Trim().EndsWith("%", StringComparison.Ordinal))
            {
                // The non-breaking space keeps the number and its unit on one line when the text
                // wraps.
                return val + "\u00A0" + unit;
            }
            return val;
        }

        /// <summary>The player's word for the game file a conflict sits in.</summary>
        public static string FileLabel(string group, string shortFile)
        {
            // An empty group falls back to the generic "other file" text with the short file name.
            if (string.IsNullOrEmpty(group)) { return Loc.F("gconf.file.other", shortFile ?? ""); }
            // All groups starting with WeaponData share one label.
            if (group.StartsWith("WeaponData", StringComparison.Ordinal)) { return Loc.Get("gconf.file.weapon"); }
            // The key comes from the group's first path segment, so a group "A/B" looks up
            // "gconf.file.A".
            var key = "gconf.file." + group.Split('/')[0];
            var text = Loc.Get(key);
            // A lookup that comes back as the key itself or empty counts as no text, and the
            // generic label is used with the short file name, or with the group when that name is
            // null.
            return text == key || string.IsNullOrEmpty(text) ? Loc.F("gconf.file.other", shortFile ?? group) : text;
        }

        /// <summary>One conflicting key, with what each mod sets it to.</summary>
        private string Example(ConflictExplanation x, string key)
        {
            // A key is a sid optionally followed by a slash-separated field path.
            // "Rifle/Damage/Base" gives sid "Rifle" and path ["Damage", "Base"], while a key with
            // no slash is all sid with an empty path.
            int slash = key.IndexOf('/');
            string sid = slash < 0 ? key : key.Substring(0, slash);
            var path = slash < 0 ? new List<string>() : new List<string>(key.Substring(slash + 1).Split('/'));
            // Without a loaded index the sid and raw path are shown as they stand.
            var idx = main.S.Index;
            string name = sid;
            string label = null;
            FieldDef def = null;
            if (idx != null && x.Row.Group != null)
            {
                // Layers are searched in the order the index gives them, and the first layer that
                // holds the record in the row's group supplies the display name.
                foreach (string layer in idx.Layers())
                {
                    var r = idx.Get(layer, x.Row.Group, sid);
                    if (r != null) { name = Labels.Display(r); break; }
                }
                // The catalogue entry supplies both the field label and, through ValueShown, the
                // unit for each value.
                def = FieldCatalog.ByPath(x.Row.Group, path);
                label = def == null ? null : def.Label(Loc.I.Lang);
            }
            // With no catalogue label, technical mode prints the raw path; otherwise the label
            // stays null and the line drops the field name.
            if (label == null) { label = main.Technical ? string.Join("/", path.ToArray()) : null; }
            var vals = new List<string>();
            Dictionary<string, string> byMod;
            // Values maps each key to the value each mod writes; a key missing there leaves the
            // value list empty.
            if (x.Values.TryGetValue(key, out byMod))
            {
                // One "mod vs value" fragment per mod, with raw values in technical mode and
                // formatted ones otherwise.
                foreach (var kv in byMod) { vals.Add(Loc.F("gconf.vs", ModShort(kv.Key), main.Technical ? kv.Value : ValueShown(def, kv.Value))); }
            }
            string shown = string.Join(", ", vals.ToArray());
            // Without a label the line is "name: values"; with one it goes through the gconf.value
            // template.
            return label == null ? name + ": " + shown : Loc.F("gconf.value", name, label, shown);
        }

        /// <summary>First keys only — the sentence ends with a count of the rest.</summary>
        private string Examples(ConflictExplanation x, List<string> keys)
        {
            // Only the first two keys get a worked example. With five keys the text is two
            // examples followed by the "more" phrase counting three.
            string joined = string.Join("; ", keys.Take(2).Select(k => Example(x, k)).ToArray());
            return joined + (keys.Count > 2 ? " " + Loc.F("ui.inherit.more", Fmt.Count(keys.Count - 2)) : "");
        }

        public static string LowerFirst(string s)
        {
            // Only a word like "Both mods" becomes "both mods". Anything shorter than two
            // characters, not starting upper-case, starting with two capitals such as "XP bonus",
            // or starting with "Studio" comes back unchanged.
            if (string.IsNullOrEmpty(s) || s.Length < 2 || !char.IsUpper(s[0]) || char.IsUpper(s[1])
                || s.StartsWith("Studio", StringComparison.Ordinal))
            {
                return s;
            }
            return char.ToLower(s[0], Loc.Culture) + s.Substring(1);
        }

        /// <summary>What the GAME's own log says its committed catalog row came from; null when
        /// there is no readable log report, or it is stale.</summary>
        public string GameWinner(string modA, string modB, string where)
        {
            // Null for a missing or stale report, so callers fall back to the generic order
            // wording.
            if (gameReport == null || GameReportOld) { return null; }
            return GameConflicts.LastAppliedFor(gameReport.Report, modA, modB, where);
        }

        private string OrderText(string modA, string modB, string where)
        {
            // A non-null winner means GameWinner already found a report, so gameReport is set
            // below.
            string won = GameWinner(modA, modB, where);
            // The generic text is used when the game names no winner or the report has no written
            // time to quote.
            if (won == null || !gameReport.Report.WrittenUtc.HasValue)
            {
                return Loc.Get("conflict.order");
            }
            // Names the mod the game's log shows as applied last, with the time the report was
            // written.
            return Loc.F("conflict.gamewins", ModShort(won), Fmt.When(gameReport.Report.WrittenUtc.Value.ToLocalTime()));
        }
        /// <summary>
        /// The card shows with conflict rows, or with only the problem text when the log could not
        /// be read.
        /// </summary>
        public bool ShowGameReport { get { return HasGameReport || GameReportProblem != null; } }
        /// <summary>Set when the LOG could not be read at all, so the card is not silently empty.</summary>
        public string GameReportProblem
        {
            get
            {
                var state = gameReport == null ? null : gameReport.Report.State;
                // Only these three states produce the message; any other state, "ok" included,
                // gives null.
                return state == "unreadable" || state == "toolarge"
                    || state == "locked"
                    ? Loc.Get("gconf.unreadable") : null;
            }
        }

        public string GameReportCopied
        {
            get { return gameCopied; }
            set { Set(ref gameCopied, value); }
        }

        /// <summary>The same text the screen shows, for the clipboard.</summary>
        public string GameReportText()
        {
            // The lines follow the screen's order, and each row block starts after a blank line.
            var b = new System.Text.StringBuilder();
            b.Append(Loc.Get("gconf.title")).Append('\n');
            if (GameReportWhen != null) { b.Append(GameReportWhen).Append('\n'); }
            if (GameReportOld) { b.Append(GameReportOldText).Append('\n'); }
            foreach (var r in GameRows)
            {
                b.Append('\n').Append(r.Title).Append('\n').Append(r.Mods).Append('\n')
                 .Append(r.Last).Append('\n').Append(r.Verdict).Append('\n');
            }
            // The whole text passes through Redactor.Clean before it is handed back for the
            // clipboard.
            return Redactor.Clean(b.ToString());
        }

        public ICommand GameReportCopyCmd
        {
            // A new command is built on each get. Clip.Set's result picks between the "copied" and
            // "copy failed" notes, and copying is enabled only while there are rows.
            get { return new Cmd(delegate { GameReportCopied = Clip.Set(GameReportText()) ? Loc.Get("doctor.copied") : Loc.Get("ui.err.copyfailed"); },
                () => HasGameReport); }
        }

        private void FillGameReport()
        {
            // Rows and the copy note are cleared first, so a rebuild never mixes old and new rows.
            GameReportCopied = null;
            GameRows.Clear();
            // Any state other than "ok" leaves the list empty, but the dependent properties are
            // still raised so the problem text and card visibility update.
            if (gameReport == null || gameReport.Report.State != "ok")
            {
                RaiseMany("HasGameReport", "GameReportOld", "GameReportWhen",
                    "GameReportOldText", "ShowGameReport", "GameReportProblem");
                return;
            }
            foreach (var x in gameReport.Explained)
            {
                // Every mod in the conflict is named through ModShown, so own mods appear by
                // project title.
                string modsText = Loc.F("gconf.mods", string.Join(", ", x.Row.Mods.Select(ModShown).ToArray()));
                var row = new GameConflictRowVm
                {
                    Title = Loc.F("gconf.row", FileLabel(x.Row.Group, x.Row.ShortFile),
                        Fmt.CountOf(x.Row.Mods.Count, "ui.forms.mod")),
                    Mods = modsText,
                    Last = Loc.F("gconf.last", ModShown(x.Row.LastApplied)),
                    FileText = main.Technical ? x.Row.File : null
                };
                // The verdict picks the sentence and tone. "different" and "samevalues" are good,
                // "winner", "open" and "whole" are caution, and "missing" and any other verdict
                // are info.
                switch (x.Verdict)
                {
                    case "different":
                        row.Verdict = Loc.Get("gconf.v.different"); row.Tone = "good"; break;
                    case "samevalues":
                        // The count is the number of keys the mods set to the same value.
                        row.Verdict = Loc.F("gconf.v.samevalues", Fmt.Count(x.Shared.Count)); row.Tone = "good"; break;
                    case "winner":
                        // Counts the keys the last-applied mod decides, gives up to two examples
                        // of them, and names that mod.
                        row.Verdict = Loc.F("gconf.v.winner", Fmt.Count(x.WinnerKeys.Count),
                            Examples(x, x.WinnerKeys), ModShown(x.Row.LastApplied));
                        // A winner verdict can still leave keys undecided, and those get a second
                        // line.
                        if (x.OpenKeys.Count > 0)
                        {
                            row.Verdict += "\n" + Loc.F("gconf.v.open", Fmt.Count(x.OpenKeys.Count),
                                Examples(x, x.OpenKeys));
                        }
                        row.Tone = "caution"; break;
                    case "open":
                        row.Verdict = Loc.F("gconf.v.open", Fmt.Count(x.OpenKeys.Count), Examples(x, x.OpenKeys));
                        row.Tone = "caution"; break;
                    case "whole":
                        row.Verdict = Loc.F("gconf.v.whole", ModShown(x.Whole)); row.Tone = "caution"; break;
                    case "missing":
                        // MissingKind "gone" uses the missing text; any other kind uses the
                        // not-found text.
                        row.Verdict = Loc.F(x.MissingKind == "gone" ? "gconf.v.missing" : "gconf.v.notfound",
                            ModShown(x.Missing));
                        row.Tone = "info"; break;
                    default:
                        // Every verdict not matched above, including unknown ones, is worded
                        // through x.Unread.
                        row.Verdict = Loc.F("gconf.v.unread", ModShown(x.Unread)); row.Tone = "info"; break;
                }
                // An old report overrides the tone chosen above, whatever the verdict.
                if (GameReportOld)
                {
                    // The report is from an earlier session: muted, and said of that session.
                    row.Tone = "info";
                    // Only the five outcome verdicts get the "then" wrapper; "missing" and the
                    // default case keep their wording.
                    if (x.Verdict == "winner" || x.Verdict == "open"
                        || x.Verdict == "different" || x.Verdict == "samevalues" || x.Verdict == "whole")
                    {
                        // "whole" is wrapped as it stands, while the others have their first
                        // letter lowered by LowerFirst to continue the template's sentence.
                        row.Verdict = Loc.F("gconf.then",
                            x.Verdict == "whole" ? row.Verdict : LowerFirst(row.Verdict));
                    }
                }
                GameRows.Add(row);
            }
            // Raised after the rows are in, so HasGameReport and ShowGameReport see the new count.
            RaiseMany("HasGameReport", "GameReportOld", "GameReportWhen",
                "GameReportOldText", "ShowGameReport", "GameReportProblem");
        }

        public ICommand DoctorCmd
        {
            // A new command on each get, enabled only while no refresh runs and an install root is
            // known.
            get { return new Cmd(OpenDoctor, () => !loading && main.S.InstallRoot != null); }
        }

        /// <summary>The doctor's checks of our own content: records, worlds and models.</summary>
        public static System.Collections.Generic.List<ZoneModStudio.Core.Install.DoctorFinding> OwnScan(
            Session s, string modsDir)
        {
            // Runs on OpenDoctor's worker thread from the session handed in. Record, world and
            // model findings are gathered into one list. Each step's ZmsException, IOException and
            // UnauthorizedAccessException is logged, so a failed step only shortens the list. The
            // outer catch returns an empty list when the registry or the record and world scans
            // fail.
            try
            {
                // The installer's registry of this game's installs; every scan below gets it.
                var reg = s.MakeInstaller().GameRegistry();
                HashSet<string> bins = null;
                // The game bin list is read only with a loaded index. A failure is logged and
                // leaves bins null, so OwnDoctor receives no predicate.
                try { bins = s.Index == null ? null : ZoneModStudio.Core.Records.GameBins.Get(s.Game, s.Index); }
                catch (Exception e) when (e is ZoneModStudio.Core.Diag.ZmsException || e is System.IO.IOException
                    || e is System.UnauthorizedAccessException) { ZoneModStudio.Core.Diag.Log.Info("mods doctor: the game bin list was not read: " + e.Message); }
                var projects = new System.Collections.Generic.List<ZoneModStudio.Core.Edit.Project>();
                // Every .zmsproj under the projects folder, subfolders included, is loaded, and a
                // project that fails to load is skipped without a log line.
                if (Directory.Exists(s.ProjectsDir))
                {
                    foreach (var f in Directory.GetFiles(s.ProjectsDir, "*.zmsproj", SearchOption.AllDirectories))
                    {
                        try { projects.Add(ZoneModStudio.Core.Edit.Project.Load(f)); }
                        catch (Exception e) when (e is ZoneModStudio.Core.Diag.ZmsException || e is System.IO.IOException) { }
                    }
                }
                // A whole-record finding names the sid inside it; when one of our projects made
                // that record, the finding names it as the player knows it.
                bool technical = s.Settings.Data.Bool("technicalNames", false);
                // Turns a sid from a whole-record finding into a phrase naming its owner. Projects
                // are searched in load order, each first by its clone records' "sid" and then by
                // the sids its world records plan, ignoring case. The first hit wins, and with no
                // hit the phrase is the raw sid in technical mode or a generic "your record"
                // otherwise.
                Func<string, string> ownerOf = delegate(string sid)
                {
                    // A made record carries its identifier in "sid".
                    foreach (var pr in projects)
                    {
                        foreach (var rec in pr.RecordsOf("clone"))
                        {
                            if (string.Equals(rec.Str("sid"), sid, StringComparison.OrdinalIgnoreCase))
                            {
                                return Loc.F("doctor.yours.clone", new ZoneModStudio.Core.Records.OwnRecord(rec).Display(Loc.I.Lang));
                            }
                        }
                        // A made world structure names its sids through the world planner.
                        foreach (var rec in pr.Records)
                        {
                            // Records whose kind is not a world kind are skipped; the kind also
                            // picks the doctor.yours text key below.
                            var k = rec.Str("kind");
                            if (!ZoneModStudio.Core.World.WorldKinds.Is(k)) { continue; }
                            foreach (var pair in ZoneModStudio.Core.World.WorldPlanner.SidsOf(pr, rec))
                            {
                                // The second element of each planned pair is the one compared with
                                // the sid.
                                if (string.Equals(pair[1], sid, StringComparison.OrdinalIgnoreCase))
                                {
                                    return Loc.F("doctor.yours." + k,
                                        ZoneModStudio.Core.World.WorldOps.Title(s.Index, pr, rec, Loc.I.Lang));
                                }
                            }
                        }
                    }
                    return technical ? Loc.F("doctor.yours.code", sid) : Loc.Get("doctor.yours.record");
                };
                // Each scan gets a factory rather than one decoder set, so every call can make its
                // own instance.
                var outList = ZoneModStudio.Core.Records.OwnDoctor.Scan(modsDir, reg,
                    bins == null ? null : ZoneModStudio.Core.Records.GameBins.Predicate(bins, s.Index), projects, ownerOf,
                    () => new ZoneModStudio.Core.Archive.DecoderSet(), s.Index);
                // World records clash too; the set of mods that write groups is noted below.
                string hits;
                // hits comes back from the world scan and is recorded through NoteFactionSet
                // further down.
                outList.AddRange(ZoneModStudio.Core.World.WorldDoctor.Scan(modsDir, reg, s.Index,
                    () => new ZoneModStudio.Core.Archive.DecoderSet(), out hits));
                // The model checks run against the exe of the game folder the mods folder sits in.
                try
                {
                    // Trailing separators are trimmed first so the first step removes a folder
                    // rather than a slash. After that, four GetDirectoryName steps climb from the
                    // mods folder to the game folder: "C:\G\A\B\C\~mods" gives "C:\G\A\B\C", then
                    // "C:\G\A\B", then "C:\G\A", then "C:\G".
                    string gameDir = Path.GetDirectoryName(Path.GetDirectoryName(
                        Path.GetDirectoryName(Path.GetDirectoryName(modsDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)))));
                    // The session's stored exe hash is reused when its game root is this folder,
                    // comparing full paths without a trailing backslash and ignoring case; any
                    // other folder's exe is hashed afresh.
                    string exe = s.Game != null && string.Equals(Path.GetFullPath(s.Game.Root).TrimEnd('\\'),
                        Path.GetFullPath(gameDir).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)
                        ? s.Game.ExeSha256 : Installer.GameExeSha256(gameDir);
                    outList.AddRange(ZoneModStudio.Core.Install.ModelDoctor.Scan(gameDir, reg,
                        exe, projects,
                        () => new ZoneModStudio.Core.Archive.DecoderSet()));
                    // From the open project only the "assetsource" findings are added to the list.
                    if (s.Project != null)
                    {
                        foreach (var f in ZoneModStudio.Core.Install.ModelDoctor.ProjectFindings(s.Project, MainVm.ProjectTitle(s.Project)))
                        {
                            if (f.Kind == "assetsource") { outList.Add(f); }
                        }
                    }
                }
                catch (Exception e) when (e is ZoneModStudio.Core.Diag.ZmsException || e is System.IO.IOException
                    || e is System.UnauthorizedAccessException)
                {
                    ZoneModStudio.Core.Diag.Log.Info("mods doctor: the own model checks were not done: " + e.Message);
                }
                // A failure here is only logged; the findings gathered so far are still returned.
                try { s.MakeInstaller().NoteFactionSet(hits); }
                catch (Exception e) when (e is ZoneModStudio.Core.Diag.ZmsException || e is System.IO.IOException) { ZoneModStudio.Core.Diag.Log.Info("mods doctor: the set of mods with groups was not noted: " + e.Message); }
                // One log line with the count and, when there are findings, the kinds of all of
                // them.
                ZoneModStudio.Core.Diag.Log.Info("mods doctor, own content: " + outList.Count
                    + " finding(s)" + (outList.Count > 0 ? ": " + string.Join(", ", outList.Select(f => f.Kind).ToArray()) : ""));
                return outList;
            }
            catch (Exception e) when (e is ZoneModStudio.Core.Diag.ZmsException || e is System.IO.IOException
                || e is System.UnauthorizedAccessException)
            {
                // Any of the three listed exception types ends all the scans with an empty list;
                // other exceptions reach the caller.
                ZoneModStudio.Core.Diag.Log.Warn("mods doctor: own-content checks skipped: " + e.Message);
                return new System.Collections.Generic.List<ZoneModStudio.Core.Install.DoctorFinding>();
            }
        }

        /// <summary>
        /// async void, so every failure is caught here and shown, and the busy overlay is cleared
        /// on both paths. The log report reaches ModsDoctor.Scan only in state "ok" or
        /// "nopaklines"; any other state or a missing log file passes null. The own-content
        /// findings are appended to the same result before the dialog opens.
        /// </summary>
        public async void OpenDoctor()
        {
            string root = main.S.InstallRoot;
            if (root == null) { return; }
            // The game's log file is looked for in the session's game log folder.
            string logFile = Path.Combine(main.S.GameLogDir, "Stalker2.log");
            main.Busy = new BusyVm("doctor.busy");
            try
            {
                // The session is taken here, on the UI thread; the worker reads only what it is given.
                var ses = main.S;
                var data = await Task.Run(() =>
                {
                    LogCheckResult logRep = File.Exists(logFile)
                        ? LogCheck.ReadFile(logFile, new System.Collections.Generic.List<LogWatch>(), null) : null;
                    var r = ModsDoctor.Scan(root, logRep != null && (logRep.State == "ok"
                        || logRep.State == "nopaklines") ? logRep : null);
                    r.Findings.AddRange(OwnScan(ses, r.ModsDir));
                    return r;
                }).ConfigureAwait(true);
                main.Busy = null;
                main.Dialog = new ModsDoctorVm(main, data);
            }
            catch (Exception e)
            {
                main.Busy = null;
                main.ShowError(e);
            }
        }

        public void AskRemove(ModRowVm row)
        {
            // The remove sheet is handed this view model, the mod's effects and its project, which
            // is null when none matched.
            main.Dialog = new RemoveSheetVm(main, this, row.St.ModName, row.TitleText, Effects(row), row.Proj);
        }

        public void AskStubRemove(string name, string shown)
        {
            // The stub removal warns first. Confirming calls RemoveNow without a failure callback,
            // and Cancel only closes the dialog.
            var m = new MessageVm
            {
                TitleKey = "stub.remove.title", TextKey = "stub.remove.warn",
                TextArgs = new object[] { shown }, Kind = "warn", Id = "stubremove"
            };
            m.Actions.Add(new ActionVm("ui.act.cancel", delegate { main.Dialog = null; }, "StubRemoveNo"));
            m.Actions.Add(new ActionVm("stub.remove.do", delegate
            {
                main.Dialog = null;
                RemoveNow(name, shown, null);
            }, "StubRemoveYes", "danger"));
            main.ShowMessage(m);
        }

        /// <summary>Offers the full build in place of an installed stub.</summary>
        public void AskFull(string build, string name, string shown, string projectPath)
        {
            // Without a project path the only offer is to install the saved build as it stands,
            // not forced. With one, the project is opened unless it is already current.
            // Quest-driven world records are revived, and only when at least one was revived is
            // the change committed as one undoable edit. The editor then opens and installs the
            // current project.
            var m = new MessageVm
            {
                TitleKey = "stub.full", TextKey = projectPath == null ? "stub.full.old" : "stub.full.text",
                TextArgs = new object[] { shown }, Kind = "info", Id = "stubfull"
            };
            m.Actions.Add(new ActionVm("ui.act.cancel", delegate { main.Dialog = null; }, "StubFullNo"));
            if (projectPath == null)
            {
                m.Actions.Add(new ActionVm("stub.full.anyway", delegate
                {
                    main.Dialog = null;
                    InstallBuild(build, false, name, shown);
                }, "StubFullOld"));
            }
            else
            {
                m.Actions.Add(new ActionVm("stub.full.do", delegate
                {
                    main.Dialog = null;
                    // File paths are compared ignoring case, so the open project is reused rather
                    // than reopened.
                    if (main.S.Project == null || !string.Equals(main.S.Project.FilePath, projectPath, StringComparison.OrdinalIgnoreCase))
                    {
                        main.Editor.OpenProjectFile(projectPath);
                    }
                    var p = main.S.Project;
                    // Nothing is changed or installed if the project did not open or is read-only.
                    if (p == null || p.ReadOnly) { return; }
                    // The snapshot comes before Revive so Commit can record the change as one undo
                    // step.
                    var before = Snapshot.Of(p);
                    int revived = WorldOps.Revive(p, main.S.Index, WorldData.Of(main.S.Index));
                    if (revived > 0)
                    {
                        var args = new JObject();
                        args["name"] = shown;
                        main.Editor.Commit(before, "changeworld", args, null);
                    }
                    Log.Info("stub → full for " + name + ": " + revived + " quest-driven record(s) get new codes so a save that ran the stub sees them again");
                    main.GoEditor();
                    main.InstallCurrent();
                }, "StubFullYes", "primary"));
            }
            main.ShowMessage(m);
        }

        public List<RemoveEffect> Effects(ModRowVm row)
        {
            // main works out the effects from the mod name and the row's matched project, which
            // may be null.
            return main.InstalledEffects(row.St.ModName, row.Proj);
        }

        /// <summary>Builds a stub for the project and installs it in the mod's place.</summary>
        public async void SafeRemove(string name, string shown, Project p)
        {
            // The stub is built into a "stub" folder inside the project's build folder, on a
            // worker thread after WorldData.Ensure. A build error shows the message and returns
            // before anything is installed.
            var s = main.S;
            var gi = s.Index;
            string dir = Path.Combine(s.BuildDir(p), "stub");
            main.Busy = new BusyVm("ui.busy.building");
            BuildResult r;
            try
            {
                r = await Task.Run(delegate
                {
                    WorldData.Ensure(s.Game, gi);
                    return SafeRemoval.Build(p, gi, dir);
                });
            }
            catch (Exception e)
            {
                main.Busy = null;
                main.ShowError(e);
                return;
            }
            main.Busy = null;
            Log.Info("safe removal of " + name + ": the stub " + r.PakPath + " replaces the mod");
            // The stub goes in through Op with the same final false that InstallBuild passes as
            // its force flag, and the mod's name is used for the status line.
            Op("ui.busy.installing", ins => ins.Install(r.PakPath, r.Manifest, false, false), "stub.done", name, shown);
        }

        public void RemoveNow(string name, string shown, Action failed = null)
        {
            // Removal offers an undo that restores the mod from the bin; failed is passed on to
            // RunModOp unchanged.
            Op("ui.busy.removing", ins => ins.Remove(name), "ui.status.removed", name, shown,
               delegate { Op("ui.busy.restoring", ins => ins.RestoreFromBin(name), "ui.status.restored", name, shown); },
               failed);
        }

        public void SetTrial(string name, bool on)
        {
            // An error is shown, but Refresh runs either way, so the row shows the installer's
            // real trial state.
            try { main.S.MakeInstaller().SetTrial(name, on); }
            catch (Exception e) { main.ShowError(e); }
            Refresh();
        }

        /// <summary>
        /// True while Refresh runs; it stops re-entry and disables the commands that test it.
        /// </summary>
        private bool loading;

        /// <summary>
        /// Rows for the tool's own installs, rebuilt in full on each Refresh.
        /// </summary>
        public readonly ObservableCollection<ModRowVm> Ours = new ObservableCollection<ModRowVm>();
        /// <summary>
        /// One row per foreign file stem, so the files that share a name fold into one entry.
        /// </summary>
        public readonly ObservableCollection<OtherRowVm> Others = new ObservableCollection<OtherRowVm>();
        /// <summary>
        /// Conflict sentences built by FillConflicts from rawConflicts.
        /// </summary>
        public readonly ObservableCollection<string> Conflicts = new ObservableCollection<string>();
        private bool othersOpen;
        /// <summary>
        /// A localization key and its arguments for a problem that stops the list, such as no game
        /// folder; both are cleared at the start of each Refresh.
        /// </summary>
        private string problemKey;
        private object[] problemArgs;
        private JObject pending; // an operation that planned and never finished
        /// <summary>
        /// Kept between passes so FillConflicts can rebuild the localized lines on Relocalize
        /// without a new read.
        /// </summary>
        private List<Conflict> rawConflicts = new List<Conflict>();


        public ObservableCollection<ModRowVm> OurList { get { return Ours; } }
        public ObservableCollection<OtherRowVm> OtherList { get { return Others; } }
        public ObservableCollection<string> ConflictList { get { return Conflicts; } }

        private ChecksStore checks; // read once a refresh pass; the rows are rebuilt per pass anyway
        private PatchLogView patchView; // the colour on the row, and the Patch log window

        public ModsVm(MainVm m) { main = m; }

        /// <summary>
        /// Empty string when no install root is set, so OpenModsCmd's Directory.Exists test is
        /// false.
        /// </summary>
        public string ModsDir { get { return main.S.InstallRoot == null ? "" : GameWriteGate.ModsDir(main.S.InstallRoot); } }
        public string ModsDirShown { get { return Shown.Text(ModsDir); } }

        /// <summary>
        /// True only with an install override while Shown.Public is false.
        /// </summary>
        public bool IsDevTarget { get { return main.S.InstallOverride != null && !Shown.Public; } }
        public string DevText { get { return Loc.F("ui.banner.devtarget", main.S.InstallOverride ?? ""); } }

        public bool Loading { get { return loading; } set { Set(ref loading, value); } }

        public bool HasOurs { get { return Ours.Count > 0; } }
        /// <summary>
        /// The empty-state message shows only after loading ends, with no own rows and no problem.
        /// </summary>
        public bool NoOurs { get { return !loading && Ours.Count == 0 && problemKey == null; } }
        /// <summary>
        /// The section shows for listed conflicts or for the shared-folder note alone.
        /// </summary>
        public bool HasConflicts { get { return Conflicts.Count > 0 || folderNote != null; } }
        public string FolderNote { get { return folderNote; } }
        public bool HasFolderNote { get { return folderNote != null; } }
        public bool HasFieldConflicts { get { return Conflicts.Count > 0; } }
        public string OthersHeader { get { return Loc.F("mods.others", Others.Count); } }
        public bool OthersOpen { get { return othersOpen; } set { Set(ref othersOpen, value); } }

        public string PendingText
        {
            get
            {
                // A journal without a mod name shows "?", and one without an op is worded as an
                // install.
                return pending == null ? null : Loc.F("ui.mods.pending",
                    pending.Str("modName") ?? "?", Loc.Get("ui.mods.op." + (pending.Str("op") ?? "install")),
                    Fmt.LocalTime(pending.Str("startedUtc")));
            }
        }
        public bool HasPending { get { return pending != null; } }

        public ICommand DiscardPendingCmd
        {
            // Asks first, then discards the journal on a worker thread, clears the session's
            // LastRecover and refreshes the banners. Refresh runs whether the discard succeeded or
            // failed, and the command is enabled only with a pending journal and no refresh in
            // progress.
            get { return new Cmd(delegate
            {
                var m = new MessageVm
                {
                    TitleKey = "ui.mods.discard.title", TextKey = "ui.mods.discard.text",
                    Kind = "warn", Id = "discard"
                };
                m.Actions.Add(new ActionVm("ui.act.cancel", delegate { main.Dialog = null; }, "DiscardCancel"));
                m.Actions.Add(new ActionVm("ui.act.discard", async delegate
                {
                    main.Dialog = null;
                    try
                    {
                        await Task.Run(delegate { return main.S.MakeInstaller().DiscardJournal(); });
                        main.S.LastRecover = null;
                        main.UpdateBanners();
                    }
                    catch (Exception e) { main.ShowError(e); }
                    Refresh();
                }, "DiscardYes", "danger"));
                main.ShowMessage(m);
            }, () => pending != null && !loading); }
        }

        public string Problem
        {
            get
            {
                if (problemKey == null) { return null; }
                // The key is formatted with its arguments when they were given, else read as plain
                // text.
                return problemArgs == null ? Loc.Get(problemKey) : Loc.F(problemKey, problemArgs);
            }
        }
        public bool HasProblem { get { return problemKey != null; } }

        public string BackupsText
        {
            // The backups folder under the data root, with the number of backups kept.
            get { return Loc.F("ui.mods.backups", Path.Combine(main.S.Roots.DataRoot, "backups"), main.S.BackupsKeep); }
        }

        public string GameState { get { return main.GameStateText; } }
        public bool GameRunning { get { return main.GameRunning; } }

        /// <summary>
        /// Disabled while a refresh runs; Refresh itself also returns at once in that case.
        /// </summary>
        public ICommand RefreshCmd { get { return new Cmd(Refresh, () => !loading); } }
        public ICommand ToEditorCmd { get { return new Cmd(delegate { main.GoEditor(); }); } }
        public ICommand OpenModsCmd
        {
            // Enabled only when the mods folder exists, which is false while ModsDir is empty.
            get { return new Cmd(delegate { Native.ShowInExplorer(ModsDir); }, () => Directory.Exists(ModsDir)); }
        }
        public ICommand OpenBackupsCmd
        {
            get { return new Cmd(delegate { Native.ShowInExplorer(Path.Combine(main.S.Roots.DataRoot, "backups")); }); }
        }

        public void MarkDirty() { }

        /// <summary>
        /// async void, so its errors are caught inside. All disk reads happen in one worker task,
        /// and the row building after it runs on the UI thread. Own rows are built in the order the
        /// installer lists them and get their actions before their check and patch lines.
        /// </summary>
        public async void Refresh()
        {
            // A second call during a pass returns at once instead of starting a parallel read.
            if (loading) { return; }
            Loading = true;
            // The check store and patch view belong to a single pass; clearing them makes this
            // pass read fresh copies.
            checks = null;
            patchView = null;
            problemKey = null; problemArgs = null;
            string root = main.S.InstallRoot;
            // With no usable game folder everything is cleared and the problem is shown, and no
            // read is attempted.
            if (root == null || GameLocator.FolderCheck(root) == null)
            {
                problemKey = "ui.mods.nogame"; problemArgs = new object[] { root ?? "" };
                Ours.Clear(); Others.Clear(); Conflicts.Clear(); gameReport = null; GameRows.Clear();
                Loading = false;
                RaiseAll();
                return;
            }
            List<ModStatus> rows = null;
            JObject reg = null;
            string modsDir = GameWriteGate.ModsDir(root);
            // The reads scan the registry and the ~mods folder; they run on a worker thread so
            // the window is not held up.
            string logDir = main.S.GameLogDir;
            try
            {
                // The installer is made here on the UI thread from the session, and the worker
                // uses only this instance.
                var ins = main.S.MakeInstaller();
                var loaded = await Task.Run(delegate
                {
                    var statuses = ins.List();
                    var confs = ins.Conflicts();
                    var registry = ins.LoadRegistry();
                    GameReportData report = null;
                    try
                    {
                        // A failed game report is logged and left null, so the rest of the list
                        // still loads.
                        report = GameReportData.Load(logDir, modsDir, ins.GameRegistry(), () => new DecoderSet());
                    }
                    catch (Exception e) { Log.Warn("game conflict report: " + e.Message); }
                    PatchLogView log = null;
                    // The patch log is read only when at least one own mod is installed, and a
                    // read failure leaves it null.
                    if (statuses.Exists(x => !x.Foreign && x.State == "installed")) { try { log = PatchLogView.Read(main); } catch (Exception e) { Log.Warn("patch status: " + e.Message); } }
                    // The array's positions are fixed and are cast back below in the same order.
                    return new object[] { statuses, confs, registry, ins.PendingJournal(), report, log };
                });
                rows = (List<ModStatus>)loaded[0];
                rawConflicts = (List<Conflict>)loaded[1];
                reg = (JObject)loaded[2];
                pending = (JObject)loaded[3];
                gameReport = (GameReportData)loaded[4];
                patchView = (PatchLogView)loaded[5];
            }
            catch (Exception e)
            {
                // Loading is cleared before the error shows, so the refresh command works again.
                Loading = false;
                main.ShowError(e);
                RaiseAll();
                return;
            }

            // The registry entry for the game whose mods folder is this one; null leaves every own
            // row without registry data.
            JObject game = FindGame(reg, modsDir);
            Ours.Clear(); Others.Clear();
            // Foreign files are grouped by name without extension, ignoring case, so "Mod.pak" and
            // "Mod.utoc" share one row.
            var byName = new Dictionary<string, OtherRowVm>(StringComparer.OrdinalIgnoreCase);
            foreach (var st in rows)
            {
                if (st.Foreign)
                {
                    string full = Path.Combine(modsDir, st.PakFile);
                    string key = Path.GetFileNameWithoutExtension(st.PakFile);
                    OtherRowVm other;
                    if (!byName.TryGetValue(key, out other))
                    {
                        other = new OtherRowVm { Name = key, Path = full,
                            ShowCmd = new Cmd(delegate { Native.ShowInExplorer(full); }) };
                        byName[key] = other; Others.Add(other);
                    }
                    // Each file adds its extension and size, and the newest write time across the
                    // files is kept; a file whose time cannot be read is skipped.
                    other.Exts.Add(Path.GetExtension(st.PakFile));
                    other.Bytes += st.Bytes;
                    try
                    {
                        DateTime t = File.GetLastWriteTime(full);
                        if (t > other.When) { other.When = t; }
                    }
                    catch (Exception) { }
                    // The pak file supplies the details and resets the path and commands to
                    // itself, even when a sibling file created the row.
                    if (st.PakFile.EndsWith(".pak", StringComparison.OrdinalIgnoreCase))
                    {
                        other.NoteRaw = st.Note;
                        other.PakVersion = st.PakVersion;
                        other.PakFiles = st.PakFiles;
                        other.Technical = main.Technical;
                        other.LooksLikeStudio = st.LooksLikeStudio;
                        other.Path = full;
                        other.ShowCmd = new Cmd(delegate { Native.ShowInExplorer(full); });
                        // Opening the other mod needs a loaded index.
                        other.OpenCmd = new Cmd(delegate { main.OpenOtherMod(full); },
                            () => main.S.Index != null);
                    }
                    continue;
                }
                JObject m = FindMod(game, st.ModName);
                ModRowVm row = new ModRowVm
                {
                    St = st,
                    InstalledUtc = m == null ? null : m.Str("installedUtc"),
                    BuildPath = m == null ? null : m.Str("buildPath"),
                    Technical = main.Technical,
                };
                // Compares the install time with the last game session on record.
                row.SeenInGame = main.SeenAfter(MainVm.ParseUtc(row.InstalledUtc));
                ApplyLastSession(row);
                // The name is copied into a local so the command keeps this row's name.
                string capturedModDecideName = st.ModName;
                row.DecideCmd = new Cmd(delegate { main.DecideTrialNow(capturedModDecideName); },
                    () => !main.IsBusy && !main.HasDialog);
                // Rollback is offered only if a backup made by an update still exists on disk.
                if (m != null && m.Arr("backups") != null)
                {
                    foreach (JObject b in m.Arr("backups"))
                    {
                        if (b.Str("reason") == "update" && File.Exists(b.Str("path") ?? "")) { row.CanRollback = true; }
                    }
                }
                string pid = m == null ? null : m.Str("projectId");
                // Recent projects are searched for the registry's projectId, reusing the open
                // project's in-memory copy instead of loading its file again. The first match
                // wins, and a project that fails to load is skipped.
                foreach (string pp in main.S.RecentProjects())
                {
                    try
                    {
                        Project p = main.S.Project != null && string.Equals(main.S.Project.FilePath, pp, StringComparison.OrdinalIgnoreCase)
                            ? main.S.Project : Project.Load(pp);
                        if (p.Id == pid)
                        {
                            row.ProjectPath = pp;
                            // Unapplied needs an installed mod whose saved edits hash differs from
                            // the recorded one, or whose records OwnInstall reports as changed.
                            row.Unapplied = st.State == "installed"
                                && ((p.Edits.Count > 0 && m.Str("editsHash") != p.EditsHash()) || OwnInstall.RecordsChanged(p, m));
                            row.Title = MainVm.ProjectTitle(p);
                            row.Proj = p;
                            row.Summary = SummaryOf(p);
                            row.OldBuild = st.State == "installed" && OwnInstall.IsOldBuild(p, m);
                            foreach (var l in OwnLineVm.For(main, p)) { row.OwnLines.Add(l); }
                            foreach (var c in CheckLines.For(p, main.S.Index)) { row.Checks.Add(c); }
                            break;
                        }
                    }
                    catch (Exception) { }
                }
                // The model records the exe it was built against; a build made for another exe
                // than the game on disk now is marked stale.
                JObject modAssets = m == null ? null : m.Obj("assets");
                // The exe hash is known only when the session's game root is this install root;
                // otherwise it is null and no staleness check is made.
                string meExe = main.S.Game != null && main.S.InstallRoot != null
                    && string.Equals(Path.GetFullPath(main.S.Game.Root).TrimEnd('\\'),
                        Path.GetFullPath(main.S.InstallRoot).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)
                    ? main.S.Game.ExeSha256 : null;
                // The mod is stale when its recorded exe hash differs from the current exe,
                // ignoring case; binned mods are not checked.
                if (modAssets != null && meExe != null && st.State != "binned"
                    && !string.Equals(modAssets.Str("exeSha256"), meExe, StringComparison.OrdinalIgnoreCase))
                {
                    row.OwnLines.Add(new OwnLineVm { Text = Loc.Get("asset.stale"), Tone = "caution", Kind = "model" });
                    row.Stale = true;
                }
                // Actions come first and read the row's Unapplied, ProjectPath and CanRollback set
                // above.
                AddActions(row);
                CheckStatus(row, m);
                PatchStatus(row);
                Ours.Add(row);
            }
            FillConflicts();
            FillGameReport();
            Loading = false;
            RaiseAll();
            // Asks WPF to re-check every command's enabled state now that loading is false.
            Cmd.Requery();
        }

        /// <summary>The project's edits in one line: the first records, each with its fields.</summary>
        private string SummaryOf(Project p)
        {
            // Edits are grouped by the display title of their record in first-seen order, with
            // each field name listed once. Only three records are spelled out and the rest are
            // counted. Five edits over records A, B, C and D print the change count, then "A —
            // fields; B — …; C — …", then "more" with 1.
            var idx = main.S.Index;
            if (idx == null || p.Edits.Count == 0) { return null; }
            var order = new List<string>();
            var byTitle = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            foreach (var e in p.Edits)
            {
                var r = ProjectPanelVm.OwnerOf(idx, e);
                string title = r == null ? e.Root : Labels.Display(r);
                // The field's own label when the catalogue knows it, else the path.
                var field = CheckLines.FieldOf(e);
                // A catalogue label is lower-cased in the current culture, and a raw path is kept
                // as it is.
                string name = field == null ? e.PathText : field.Label(Loc.I.Lang).ToLower(Loc.Culture);
                List<string> fields;
                if (!byTitle.TryGetValue(title, out fields)) { fields = new List<string>(); byTitle[title] = fields; order.Add(title); }
                if (!fields.Contains(name)) { fields.Add(name); }
            }
            var parts = new List<string>();
            for (int i = 0; i < order.Count && i < 3; i++) { parts.Add(order[i] + " — " + string.Join(", ", byTitle[order[i]].ToArray())); }
            string s = Fmt.Changes(p.Edits.Count) + ": " + string.Join("; ", parts.ToArray());
            if (order.Count > 3) { s += "; " + Loc.F("ui.inherit.more", order.Count - 3); }
            return s;
        }

        private static JObject FindGame(JObject reg, string modsDir)
        {
            // Each game's modsDir is compared as a full path, ignoring case, and the first match
            // is returned; a missing registry or games object gives null.
            JObject games = reg == null ? null : reg.Obj("games");
            if (games == null) { return null; }
            foreach (string k in games.Keys)
            {
                JObject g = games.Obj(k);
                if (g != null && string.Equals(PathRules.Full(g.Str("modsDir") ?? ""), PathRules.Full(modsDir),
                    StringComparison.OrdinalIgnoreCase)) { return g; }
            }
            return null;
        }

        private static JObject FindMod(JObject game, string name)
        {
            // The first entry with the same mod name, ignoring case, is returned, and null when
            // there is no game or mods array.
            if (game == null || game.Arr("mods") == null) { return null; }
            foreach (JObject m in game.Arr("mods"))
            {
                if (string.Equals(m.Str("modName"), name, StringComparison.OrdinalIgnoreCase)) { return m; }
            }
            return null;
        }

        /// <summary>
        /// Builds the row's menu in a fixed order from its state: update or reinstall, repair,
        /// remove and trial, rollback, restore and purge, check, log, patch log, bisect, open
        /// project, show file. A saved build counts only if its file still exists, so the update,
        /// reinstall, repair and full-build offers all need it.
        /// </summary>
        private void AddActions(ModRowVm row)
        {
            string name = row.St.ModName;
            string state = row.St.State;
            string shown = row.TitleText;
            string build = row.BuildPath != null && File.Exists(row.BuildPath) ? row.BuildPath : null;
            // The saved project differs from the install: it is opened, and the update is marked
            // primary except on a stub.
            if (row.Unapplied && row.ProjectPath != null)
            {
                string pp = row.ProjectPath;
                // The saved project differs from what is installed: open it and install it again.
                row.Actions.Add(new ActionVm("ui.act.update", delegate
                {
                    if (main.S.Project == null || !string.Equals(main.S.Project.FilePath, pp, StringComparison.OrdinalIgnoreCase))
                    {
                        main.Editor.OpenProjectFile(pp);
                    }
                    main.GoEditor();
                    main.InstallCurrent();
                }, "ModApply:" + name, row.St.Stub ? null : "primary"));
            }
            // A stub with a newer or other build waiting is offered the full build through AskFull
            // instead of a plain update.
            if ((state == "newer" || state == "otherbuild") && build != null && row.St.Stub)
            {
                // A stub's standing offer is the full build now waiting beside it.
                string fullProject = row.ProjectPath;
                row.Actions.Add(new ActionVm("stub.full", delegate { AskFull(build, name, shown, fullProject); },
                    "ModUpdate:" + name));
            }
            else if ((state == "newer" || state == "missing" || state == "otherbuild") && build != null)
            {
                // A missing mod's action is a reinstall and the others are an update; both install
                // unforced.
                row.Actions.Add(new ActionVm(state == "missing" ? "ui.act.reinstall" : "ui.act.update",
                    delegate { InstallBuild(build, false, name, shown); }, "ModUpdate:" + name, "primary"));
            }
            if (state == "changed" && build != null && row.St.State != "binned")
            {
                // Repair reinstalls the build with force set.
                row.Actions.Add(new ActionVm("ui.act.repair",
                    delegate { InstallBuild(build, true, name, shown); }, "ModRepair:" + name, "primary"));
            }
            if (state == "installed" || state == "newer" || state == "otherbuild")
            {
                // A stub is removed after a direct warning. A full mod goes through the remove
                // sheet with its effects, and both get the trial toggle.
                if (row.IsStub)
                {
                    row.Actions.Add(new ActionVm("stub.remove.act",
                        delegate { AskStubRemove(name, shown); }, "ModStubRemove:" + name));
                    row.Actions.Add(row.St.Trial
                        ? new ActionVm("trial.menu.off", delegate { SetTrial(name, false); }, "ModTrialOff:" + name)
                        : new ActionVm("trial.menu.on", delegate { SetTrial(name, true); }, "ModTrialOn:" + name));
                }
                else
                {
                    row.Actions.Add(new ActionVm("ui.act.remove", delegate { AskRemove(row); }, "ModRemove:" + name));
                    row.Actions.Add(row.St.Trial
                        ? new ActionVm("trial.menu.off", delegate { SetTrial(name, false); }, "ModTrialOff:" + name)
                        : new ActionVm("trial.menu.on", delegate { SetTrial(name, true); }, "ModTrialOn:" + name));
                }
            }
            // Rollback also needs a mod that is still in place, in one of these three states.
            if (row.CanRollback && (state == "installed" || state == "newer"
                || state == "otherbuild"))
            {
                row.Actions.Add(new ActionVm("ui.act.rollback", delegate
                {
                    Op("ui.busy.rollback", ins => ins.Rollback(name), "ui.status.rolledback", name, shown);
                }, "ModRollback:" + name));
            }
            if (state == "binned")
            {
                // Restore offers removal as its undo; purge asks before deleting for good.
                row.Actions.Add(new ActionVm("ui.act.restore", delegate
                {
                    Op("ui.busy.restoring", ins => ins.RestoreFromBin(name), "ui.status.restored", name, shown,
                       delegate { Op("ui.busy.removing", ins => ins.Remove(name), "ui.status.removed", name, shown); });
                }, "ModRestore:" + name, "primary"));
                row.Actions.Add(new ActionVm("ui.act.purge", delegate { ConfirmPurge(name); }, "ModPurge:" + name, "danger"));
            }
            if (state == "installed" || state == "newer" || state == "otherbuild")
            {
                row.Actions.Add(new ActionVm("mods.act.check", delegate { main.OpenWizard(name); },
                    "ModCheck:" + name));
                // The same wizard is also bound to the row's own check button.
                row.StartCheckCmd = new Cmd(delegate { main.OpenWizard(name); });
            }
            // The log and patch log entries are added in every state.
            row.Actions.Add(new ActionVm("mods.act.log", delegate { main.OpenLogCheck(name); },
                "ModLog:" + name));
            row.Actions.Add(new ActionVm("plog.menu",
                delegate { main.Dialog = new PatchLogVm(main, name); }, "ModPatchLog:" + name));
            if (row.ProjectPath != null)
            {
                // Bisect needs both a matched project and a mod in place.
                if (state == "installed" || state == "newer"
                    || state == "otherbuild")
                {
                    string bisectProject = row.ProjectPath;
                    row.Actions.Add(new ActionVm("bisect.menu",
                        delegate { main.StartBisect(bisectProject); }, "ModBisect:" + name));
                }
            }
            if (row.ProjectPath != null)
            {
                string pp = row.ProjectPath;
                row.Actions.Add(new ActionVm("ui.act.openproject",
                    delegate { main.Editor.OpenProjectFile(pp); main.GoEditor(); }, "ModProject:" + name));
            }
            if (state == "changed")
            {
                // A changed file is shown from the current mods folder under its pak name.
                string full = Path.Combine(ModsDir, row.St.PakFile);
                row.Actions.Add(new ActionVm("ui.act.showfile",
                    delegate { Native.ShowInExplorer(full); }, "ModShow:" + name));
            }
        }

        /// <summary>What the last patch log says of this mod's edits, as a line on its row.</summary>
        private void PatchStatus(ModRowVm row)
        {
            // Only installed rows with a patch view are filled, and nothing is shown when the mod
            // has no proofs or all of them say NoData. Any proof saying No makes the row No, all
            // replaced makes it Yes, some replaced Partial, and none NoData. For example 3 of 5
            // replaced with no No gives Partial.
            try
            {
                if (row.St.State != "installed") { return; }
                if (patchView == null) { return; }
                // Proofs are matched by mod name, ignoring case.
                var proofs = patchView.Proofs.FindAll(x => string.Equals(x.Mod.ModName, row.Name, StringComparison.OrdinalIgnoreCase));
                if (proofs.Count == 0 || proofs.TrueForAll(x => x.Status == StatusKind.NoData)) { return; }
                int total;
                int replaced = PatchLog.Replaced(proofs, out total);
                // "?" when the patch view has no session time.
                string when = patchView.SessionUtc.HasValue ? Fmt.Time(patchView.SessionUtc.Value.ToLocalTime()) : "?";
                row.PatchLine = Loc.F("plog.mods.line", replaced, total, when);
                row.PatchKind = proofs.Exists(x => x.Status == StatusKind.No) ? StatusKind.No
                    : replaced == total ? StatusKind.Yes
                    : replaced > 0 ? StatusKind.Partial
                    : StatusKind.NoData;
            }
            catch (Exception e) { Log.Warn("patch status: " + e.Message); }
        }

        /// <summary>The result of the last in-game check of this very pak, as a line on its row.</summary>
        private void CheckStatus(ModRowVm row, JObject m)
        {
            // The store is loaded at most once per refresh pass, since Refresh clears it. A check
            // counts only when it is finished and its pak hash equals the installed pak's, so a
            // rebuilt pak hides the old result.
            try
            {
                if (checks == null) { checks = ChecksStore.Load(main.S.Roots.DataRoot); }
                // The check is keyed by the project id when the registry has one, and by the row
                // name otherwise.
                string id = m != null ? m.Str("projectId") ?? row.Name : row.Name;
                JObject done = checks.Mod(id);
                if (done == null || done.Str("doneUtc") == null || done.Str("pakSha256") != row.St.Sha256) { return; }
                int yes = 0;
                int no = 0;
                int answered = 0;
                // Every row with an answer counts as answered, but only "yes" and "no" enter the
                // tally.
                foreach (JObject r in done.Arr("rows") ?? new List<object>())
                {
                    string answer = r.Str("answer");
                    if (answer != null)
                    {
                        answered++;
                        if (answer == "yes") { yes++; }
                        if (answer == "no") { no++; }
                    }
                }
                string when = Fmt.LocalTime(done.Str("doneUtc"));
                // Only the first five characters of the local time string are shown when it is
                // that long.
                string whenShort = when.Length >= 5 ? when.Substring(0, 5) : when;
                // Answers that are all neither yes nor no get the "none" wording. Otherwise it is
                // yes out of yes plus no, so 3 yes, 1 no and 2 other show 3 of 4 with caution
                // tone.
                row.CheckedLine = answered > 0 && yes + no == 0
                    ? Loc.F("mods.checked.none", whenShort)
                    : Loc.F("mods.checked", whenShort, yes, yes + no);
                row.CheckedTone = no > 0 ? "caution" : "good";
            }
            catch (Exception e) { Log.Warn("check status: " + e.Message); }
        }

        /// <summary>Installs a saved build, with the manifest beside it when that names this pak.</summary>
        private void InstallBuild(string pak, bool force, string name, string shown)
        {
            // A manifest beside the pak is used only when its pak.file equals this pak's file name
            // exactly. An unreadable manifest is ignored, and the install proceeds without one.
            string manifestPath = Session.ManifestNextTo(pak);
            JObject manifest = null;
            if (manifestPath != null)
            {
                try
                {
                    JObject m = Json.ReadFile(manifestPath);
                    if (m.Obj("pak") != null && m.Obj("pak").Str("file") == Path.GetFileName(pak)) { manifest = m; }
                }
                catch (Exception) { }
            }
            Op("ui.busy.installing",
               ins => ins.Install(pak, manifest, false, force), "ui.status.installed", name, shown);
        }

        private async void Op(string busy, Func<ZoneModStudio.Core.Install.Installer, ZoneModStudio.Core.Install.ModStatus> op,
            string doneKey, string arg, string shown, Action undo = null, Action failed = null)
        {
            // The shown title is used for messages when given, and the mod name otherwise.
            string said = shown ?? arg;
            await main.RunModOp(busy, op, st =>
            {
                // Runs only when the installer call succeeds: it logs, sets the status and offers
                // undo when one was passed.
                Log.Info("mod operation " + doneKey + " done for " + arg);
                main.SetStatus(doneKey, said);
                // Only installs are counted.
                if (doneKey == "ui.status.installed") { main.Stats.CountInstall(); }
                if (undo != null) { main.Toast("done", doneKey, new object[] { said }, "ui.act.undo", undo, "status"); }
            }, null, said, false, false, null, failed, arg);
        }

        /// <summary>Repaints the rows' lines that follow the last game session.</summary>
        public void RaiseRows()
        {
            // Recomputes each row's session state and raises all its properties, without reading
            // the disk.
            foreach (var r in Ours)
            {
                r.SeenInGame = main.SeenAfter(MainVm.ParseUtc(r.InstalledUtc));
                ApplyLastSession(r);
                r.RaiseAll();
            }
        }

        private void ApplyLastSession(ModRowVm row)
        {
            // The session fields are cleared first, so a row that fails any test below shows no
            // session state.
            row.LastStatus = null; row.LastStartUtc = null; row.LastEndUtc = null; row.LastCrashed = false;
            JObject last = main.S.Settings.Data.Obj("lastSession");
            JObject mods = last == null ? null : last.Obj("mods");
            DateTime? start = last == null ? default(DateTime?) : MainVm.ParseUtc(last.Str("startUtc"));
            DateTime? inst = MainVm.ParseUtc(row.InstalledUtc);
            // The session must exist, both times must parse and the session must list this mod. A
            // mod installed more than two seconds after the session began is skipped: with a start
            // of 10:00:00, an install at 10:00:01 applies and one at 10:05:00 does not.
            if (mods == null || start == null || inst == null || inst.Value > start.Value.AddSeconds(2)
                || mods.Str(row.Name) == null) { return; }
            row.LastStatus = mods.Str(row.Name);
            row.LastStartUtc = start;
            row.LastEndUtc = MainVm.ParseUtc(last.Str("endUtc"));
            row.LastCrashed = last.Bool("crashed", false);
            // The name is copied into a local for both commands.
            string capturedModName = row.Name;
            row.WhyCmd = new Cmd(delegate { main.OpenLogCheck(capturedModName); });
            row.CrashCmd = new Cmd(delegate { main.ShowCrashHelp(new SessionMod { ModName = capturedModName, ProjectId = row.Proj == null ? null : row.Proj.Id }); });
        }

        private void ConfirmPurge(string name)
        {
            // The message names the file as the mod name plus "_P.pak". On confirm the delete runs
            // on a worker thread, and the finally clears the busy overlay and refreshes whether or
            // not it succeeded.
            var m = new MessageVm
            {
                TitleKey = "ui.purge.title", TextKey = "ui.purge.text",
                TextArgs = new object[] { name + "_P.pak" }, Kind = "warn", Id = "purge"
            };
            m.Actions.Add(new ActionVm("ui.act.cancel", delegate { main.Dialog = null; }, "PurgeCancel"));
            m.Actions.Add(new ActionVm("ui.act.purgeyes", async delegate
            {
                main.Dialog = null;
                main.Busy = new BusyVm("ui.busy.removing");
                try
                {
                    await Task.Run(delegate { main.S.MakeInstaller().DeletePermanently(name); });
                    main.SetStatus("ui.status.purged", name);
                }
                catch (Exception e) { main.ShowError(e); }
                finally { main.Busy = null; Refresh(); }
            }, "PurgeYes", "danger"));
            main.ShowMessage(m);
        }

        public void Relocalize()
        {
            // Rows tied to a project rebuild their title, summary, check lines and own lines in
            // the new language; every row and action then raises its properties.
            RaiseAll();
            foreach (var r in Ours)
            {
                if (r.Proj != null) { r.Title = MainVm.ProjectTitle(r.Proj); r.Summary = SummaryOf(r.Proj); r.Checks.Clear();
                    foreach (var c in CheckLines.For(r.Proj, main.S.Index)) { r.Checks.Add(c); }
                    r.OwnLines.Clear();
                    foreach (var l in OwnLineVm.For(main, r.Proj)) { r.OwnLines.Add(l); } }
                r.RaiseAll();
                foreach (ActionVm a in r.Actions) { a.RaiseAll(); }
            }
            foreach (var o in Others) { o.RaiseAll(); }
            // Both lists are rebuilt from the data kept by the last Refresh, with no new read.
            FillConflicts();
            FillGameReport();
        }

        private void FillConflicts()
        {
            // Four cases. Foreign "folder" conflicts are only counted, foreign "unread" ones
            // listed, other foreign ones worded as a record written by two mods, and the rest as
            // one field with each mod's value.
            Conflicts.Clear();
            var folderMods = new List<string>();
            foreach (var c in rawConflicts)
            {
                // Paths are shortened by the fixed content prefix for display; the full Where
                // still goes to the lookups.
                string where = (c.Where ?? "").Replace("Stalker2/Content/GameLite/", "");
                if (c.Foreign && c.Kind == "folder")
                {
                    // One more mod over the same catalogue folder — counted, not listed.
                    if (!folderMods.Contains(c.ModB)) { folderMods.Add(c.ModB); }
                }
                else if (c.Foreign && c.Kind == "unread")
                {
                    // The unread line shows the full Where as it stands.
                    Conflicts.Add(Loc.F("ui.mods.conflict.unread", c.ModB, c.Where));
                }
                else if (c.Foreign)
                {
                    // One record written by two mods: the record, then which one the game takes.
                    string order = OrderText(c.ModA, c.ModB, c.Where);
                    // The record is named from the index outside technical mode. The order
                    // sentence then gets a capital first letter and a closing period.
                    Conflicts.Add(Loc.F("ui.mods.conflict.record", ModShort(c.ModB), main.Technical ? where : RecordShown(c.Where), ModTitle(c.ModA)) + " "
                        + char.ToUpper(order[0], Loc.Culture) + order.Substring(1) + ".");
                }
                else
                {
                    // A field conflict lists both mods with their values, then the order text
                    // after a semicolon.
                    Conflicts.Add(Loc.F("ui.mods.conflict", where, ModTitle(c.ModA), c.ValueA, ModTitle(c.ModB), c.ValueB) + "; " + OrderText(c.ModA, c.ModB, c.Where));
                }
            }
            // One line for the shared folders, with the count of mods.
            folderNote = folderMods.Count > 0
                ? Loc.F("ui.mods.conflict.folders", folderMods.Count)
                : null;
            // Raised here because these properties depend on folderNote and the new list.
            RaiseMany("FolderNote", "HasFolderNote", "HasConflicts", "HasFieldConflicts");
        }

        /// <summary>The record an entry is written into, as the player knows it: the element is
        /// looked up in its group, and in each parent group after it.</summary>
        private string RecordShown(string where)
        {
            // Where is read as "scope / element", and without that separator it comes back
            // unchanged. The group is looked up first, then each parent: "A/B/C" tries "A/B", then
            // "A", then stops. Each level tries every index layer, and the first record found
            // gives the quoted name; with no index or no hit the element itself is quoted.
            string w = where ?? "";
            int gap = w.IndexOf(" / ", StringComparison.Ordinal);
            if (gap < 0) { return w; }
            string element = w.Substring(gap + 3).Trim();
            string layer = ModLeaves.GroupOf(ModLeaves.ScopeOf(w.Substring(0, gap)));
            var idx = main.S.Index;
            while (idx != null && !string.IsNullOrEmpty(layer))
            {
                foreach (string category in idx.Layers())
                {
                    var r = idx.Get(category, layer, element);
                    if (r != null) { return Labels.Quoted(Labels.Display(r)); }
                }
                int cut = layer.LastIndexOf('/');
                layer = cut <= 0 ? null : layer.Substring(0, cut);
            }
            return Labels.Quoted(element);
        }
    }
}
