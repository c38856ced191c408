using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using ZoneModStudio.App.Ui;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Import;

namespace ZoneModStudio.App.Vm
{
    /// <summary>
    /// What a new mod this build reads carries (IMPORT-FLOW part 9): one paragraph
    /// that lets the player say, at a glance, "this is what it changes", the
    /// lines that warn (your method over it, a foreign mod on the same field),
    /// and where reading stopped or nothing could be compared. It holds the reading
    /// that was just taken, not an intention, so the buttons open that reading, or
    /// close it. This build leaves game files alone, so it offers no enable here.
    /// </summary>
    public sealed class ModSummaryVm : Bindable, IRelocalize, IFocusFirst
    {
        private readonly MainVm main;
        public readonly ImportResult R;
        public readonly ModSummaryResult S;
        private readonly ImportReportVm next;

        public readonly ObservableCollection<LineVm> Lines = new ObservableCollection<LineVm>();

        public ModSummaryVm(MainVm m, ImportResult r, ModSummaryResult s, ImportReportVm next)
        {
            main = m;
            R = r;
            S = s;
            this.next = next;
            Fill();
        }

        // A goal reads in its own words by its id; only a field this build derived
        // on its own has no goal, and then the field's label speaks.
        private string GoalText(SummaryGoal g)
        {
            if (g.GoalId != null)
            {
                string n = Loc.Get("goal." + g.GoalId + ".title");
                // Ukrainian titles are lowercased under the app culture, and every other language
                // invariantly.
                return Loc.I.Lang == "uk" ? n.ToLower(Loc.Culture)
                    : n.ToLowerInvariant();
            }
            FieldDef f = FieldCatalog.Get(g.FieldId);
            // A field missing from the catalog falls back to its raw id.
            return f != null ? f.Label(Loc.I.Lang).ToLower(Loc.Culture) : g.FieldId;
        }

        private static string KindText(string kind)
        {
            if (kind.StartsWith("singleton", StringComparison.Ordinal))
                return Loc.Get("summary.kind.singleton");
            if (kind == "replace-record" || kind == "replace-struct" || kind == "whole-bin")
                return Loc.Get("summary.kind." + kind);
            // the game-changing method words "on each thing" out of imp.kind's text
            string sentence = Loc.Get("imp.kind." + kind);
            // Only the text before the first semicolon is kept; with no semicolon, or one at the
            // very start, the whole sentence is used.
            int semi = sentence.IndexOf(';');
            return semi > 0 ? sentence.Substring(0, semi) : sentence;
        }

        private string ForeignName(string pak) => main.Technical ? pak : ModsVm.Stem(pak);

        private string WhereText(string kind, string where)
        {
            // These kinds keep their place text as read, and every other kind goes through the
            // root name.
            return kind.StartsWith("singleton", StringComparison.Ordinal)
                || kind == "whole-bin" || kind == "group-not-indexed"
                ? where : ImportReportVm.RootName(main, where);
        }

        private string MethodLine(SummaryMethod x)
        {
            bool record = x.Kind == "replace-record" || x.Kind == "replace-struct";
            // At most two places are named and the rest are counted: five places give two names
            // plus "3 more". Record and struct replacements are quoted.
            List<string> heads = x.Where.Take(2)
                .Select(w => record ? Labels.Quoted(WhereText(x.Kind, w))
                                    : WhereText(x.Kind, w)).ToList();
            string listed = heads.Count == 0 ? null
                : string.Join(", ", heads) + (x.Where.Count > 2
                    ? " " + Loc.F("ui.inherit.more", Fmt.Count(x.Where.Count - 2)) : "");
            // Singleton, record and whole-bin kinds have their own sentence. Any other kind names
            // itself through KindText, and a method with no places gets only the short form.
            string key = x.Kind.StartsWith("singleton", StringComparison.Ordinal) ? "summary.m.singleton"
                : record || x.Kind == "whole-bin" ? "summary.m." + x.Kind : null;
            return key != null && listed != null ? Loc.F(key, listed)
                 : listed != null ? Loc.F("summary.m.other", KindText(x.Kind), listed)
                 : Loc.F("summary.method", KindText(x.Kind));
        }

        private void Fill()
        {
            // Relocalize calls Fill again, so the list is emptied first to avoid doubling every
            // line.
            Lines.Clear();

            // What this one changes: one paragraph from the method's own log words.
            if (S.Changes == 0)
            {
                Lines.Add(new LineVm { Text = Loc.Get("summary.nothing"), Tone = "info" });
            }
            else
            {
                // Up to five goals are named and the rest are counted: eight goals read as five
                // names plus "3 more".
                List<string> goals = S.Goals.Take(5).Select(GoalText).ToList();
                if (S.Goals.Count > 5) goals.Add(
                    Loc.F("ui.inherit.more", S.Goals.Count - 5));
                if (S.Other > 0) goals.Add(Loc.Get("summary.other"));
                Lines.Add(new LineVm
                {
                    Text = Loc.F("summary.things",
                        Fmt.CountOf(S.Things, "ui.forms.thing"), string.Join(", ", goals)),
                    Sub = Loc.F("summary.records",
                        Fmt.Count(S.Records), Fmt.Count(S.Changes)),
                    Tone = "good"
                });
            }

            // The method's own words (yours or a foreign mod's) over what was read.
            if (S.Methods.Count > 0)
            {
                // Only the first three methods get a line, with no count of the rest.
                foreach (SummaryMethod x in S.Methods.Take(3))
                    Lines.Add(new LineVm { Text = MethodLine(x), Tone = "caution" });
            }
            else if (S.Changes > 0)
                Lines.Add(new LineVm { Text = Loc.Get("summary.method.numbers"), Tone = "good" });

            // Whose fields this mod takes over, and where this build could not compare.
            if (S.Overlaps.Count > 0)
            {
                // Only the first four overlaps are shown. The player's own mod is named by its
                // title. A foreign mod with zero fields took over whole files. Otherwise the line
                // gives its field and record counts.
                foreach (SummaryOverlap o in S.Overlaps.Take(4))
                {
                    if (!o.Foreign)
                        Lines.Add(new LineVm
                        {
                            Text = Loc.F("summary.overlap", main.ModTitleOf(o.ModName, o.ProjectId),
                                Fmt.CountOf(o.Fields, "ui.forms.field")),
                            Tone = "caution"
                        });
                    else if (o.Fields == 0)
                        Lines.Add(new LineVm
                        {
                            Text = Loc.F("summary.overlap.whole", ForeignName(o.ModName)),
                            Tone = "caution"
                        });
                    else
                        Lines.Add(new LineVm
                        {
                            Text = Loc.F("summary.overlap.foreign", ForeignName(o.ModName),
                                Fmt.CountOf(o.Fields, "ui.forms.field"),
                                Fmt.CountOf(o.Records, "ui.forms.recordloc")),
                            Sub = o.Differs ? Loc.Get("summary.overlap.differs") : null,
                            Tone = o.Differs ? "caution" : "info"
                        });
                }
                // Reported only after the overlap lines. With no overlaps, the same count goes
                // into the partial "no overlap" line instead, and with no changes it is not shown.
                if (S.ForeignNotCompared > 0)
                    Lines.Add(new LineVm
                    {
                        Text = Loc.F("summary.notcompared", Fmt.Count(S.ForeignNotCompared)),
                        Tone = "info"
                    });
            }
            else if (S.Changes > 0)
                Lines.Add(S.ForeignNotCompared != 0
                    ? new LineVm { Text = Loc.F("summary.nooverlap.partial",
                          Fmt.Count(S.ForeignNotCompared)), Tone = "info" }
                    : new LineVm { Text = Loc.Get("summary.nooverlap"), Tone = "good" });

            if (S.Same > 0)
                Lines.Add(new LineVm { Text = Loc.F("summary.same", Fmt.Count(S.Same)), Tone = "info" });

            // Where reading stopped.
            if (S.Unread > 0)
                Lines.Add(new LineVm
                {
                    Text = Loc.F("summary.unread", Fmt.Count(S.Unread)),
                    Sub = S.UnreadCompressed > 0
                        ? Loc.F("summary.unread.packed", Fmt.Count(S.UnreadCompressed)) : null,
                    Tone = "caution"
                });
        }

        // -- bindings -------------------------------------------------------

        public ObservableCollection<LineVm> LineList => Lines;
        public string Title => Loc.Get("summary.title");
        public string Source => R.SourceName;
        public string Note => Loc.Get("summary.note");
        public bool FromOthers { get; set; }
        public string OpenLabel => Loc.Get("summary.act.next");

        // Open hands the mod to the next step; with nothing it could open, the
        // step is closing, so the button closes it rather than doing nothing.
        public bool CanOpen => R.Edits.Count != 0 || R.Disabled.Count != 0
            || R.ForeignCount != 0 || R.AsInGame.Count != 0;
        /// <summary>
        /// Focus lands on Close when Open is disabled, so a key press is never lost on a dead
        /// button.
        /// </summary>
        public string FocusId => CanOpen ? "SummaryOpen" : "SummaryClose";

        public ICommand OpenCmd => new Cmd(() =>
        {
            // The sheet is cleared before the next step is asked to pick.
            main.Dialog = null;
            Log.Info("summary: the player opens " + R.SourceName + " as a new mod");
            next.NextPick();
        }, () => CanOpen);

        public ICommand CloseCmd => new Cmd(() =>
        {
            main.Dialog = null;
            Log.Info("summary of " + R.SourceName + " closed");
        });

        /// <summary>
        /// Lines are rebuilt in the new language before every binding is raised again.
        /// </summary>
        public void Relocalize() { Fill(); RaiseAll(); }
    }

    /// <summary>One piece of work waiting its turn (Ui.OperationBusy). The
    /// remembered step is what "before" and "after" wrap; the rest is what the
    /// banner says while it waits and while it runs.</summary>
    public sealed class QueuedOp
    {
        public string BusyKey;
        public string Title;
        public bool Install;
        public string ProjectId;
        public string ModName;
        public Func<System.Threading.Tasks.Task> Resume;   // the remembered step

        /// <summary>
        /// Install takes precedence over BusyKey, and any busy key not listed counts as an update.
        /// </summary>
        public string Verb => Install ? "install" : BusyKey switch
        {
            "ui.busy.removing" => "remove",
            "ui.busy.rollback" => "rollback",
            "ui.busy.restoring" => "restore",
            _ => "update"
        };
        /// <summary>
        /// A missing title is quoted as empty rather than left out.
        /// </summary>
        public string What => Loc.F("ui.queued.what." + Verb, Labels.Quoted(Title ?? ""));

        // One entry per job: an install by its project, anything else by its verb and title.
        public string Key => Install ? "install:" + ProjectId : Verb + ":" + Title;
        /// <summary>
        /// Set when the object is created, in local time.
        /// </summary>
        public DateTime Since = DateTime.Now;
        /// <summary>
        /// The project part appears only when a project id is set.
        /// </summary>
        public string Describe() =>
            BusyKey + " " + Title + (ProjectId != null ? " (project " + ProjectId + ")" : "");
    }
}
