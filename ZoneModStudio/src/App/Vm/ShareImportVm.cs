/*
 * Builds the import sheet for a shared pack and turns its plan into the project the user names.
 * The constructor picks a free project name and, when the pack carries records and an index is
 * loaded, plans those records against the index before the first Reload reads their states. Reload
 * rebuilds the change rows, then the record rows, then the rule notes, and raises every property
 * so the derived lines below (assets, banner, counts, problem) are read again from Plan. CreateCmd
 * writes the project through ModShare.Create and then switches the window to the editor.
 * Relocalize reruns Reload, because each row's text is fixed when it is built.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using ZoneModStudio.App.Ui;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Present;
using ZoneModStudio.Core.Records;
using ZoneModStudio.Core.Rights;
using ZoneModStudio.Core.Share;
using ZoneModStudio.Core.Text;
using ZoneModStudio.Core.World;

namespace ZoneModStudio.App.Vm
{
    /// Get mod: the sheet a shared link opens. One list of what was
    /// found in the pack — fixes from the author's mod, and the author's own
    /// items, stashes and world changes, all on one list — under the
    /// project's name.
    public sealed class ShareImportVm : Bindable, IRelocalize, IFocusFirst
    {
        /// <summary>
        /// Owner window state; its S supplies the index, name checks and project paths, and its
        /// Dialog slot is cleared to close the sheet.
        /// </summary>
        readonly MainVm main;
        public readonly SharePlan Plan;
        /// <summary>
        /// Name used for Create and for the Problem check; it starts as a free name and after that
        /// changes only through the ModName setter.
        /// </summary>
        string modName;

        /// A few words above the list: how the sheet was reached.
        public string OriginKey;
        /// <summary>
        /// Argument for OriginKey's text; a null argument is formatted as an empty string.
        /// </summary>
        public string OriginArg;
        /// <summary>
        /// Cleared and refilled by Reload; change rows come first, then record rows.
        /// </summary>
        public readonly ObservableCollection<ImportRowVm> Rows = new ObservableCollection<ImportRowVm>();
        public readonly ObservableCollection<string> RuleNotes = new ObservableCollection<string>();

        /// <summary>
        /// The order matters: Plan is set before anything reads it, and planning runs before Reload
        /// so that each record row shows its planned State.
        /// </summary>
        public ShareImportVm(MainVm m, SharePlan plan)
        {
            main = m;
            Plan = plan;
            // The suggested name is normalised and made unique up front, so the sheet usually
            // opens with no name problem.
            modName = FreeName(plan.SuggestedName);
            // the pack's records are planned against the loaded index —
            // nothing reaches the character until Create.
            if (plan.Records.Count > 0 && m.S.Index != null)
                ModShare.PlanRecords(plan, plan.Share, m.S.Index, OwnOps.Universe(m.S));
            // The first fill of Rows and RuleNotes.
            Reload();
        }

        /// <summary>
        /// Null when no key is set, so the view can hide the line.
        /// </summary>
        public string Origin => OriginKey == null ? null : Loc.F(OriginKey, OriginArg ?? "");

        public string AssetsLine
        {
            get
            {
                // Only assets in state "ready" count; with 3 ready and 1 refused the line reports
                // 3.
                int n = Plan.Assets.Count(a => a.State == "ready");
                return n == 0 ? null : Loc.F("share.assets.received", n);
            }
        }

        public bool HasAssetsLine => AssetsLine != null;

        public string AssetsRefusedLine
        {
            get
            {
                // Each key/value pair from RefusedLines becomes one sentence, and the base
                // sentence is added once after all of them.
                var parts = ShareAssets.RefusedLines(Plan.Assets)
                    .Select(kv => Loc.F(kv.Key, kv.Value)).ToList();
                return parts.Count == 0 ? null
                    : string.Join(" ", parts) + " " + Loc.Get("share.assets.refused.base");
            }
        }

        public string AssetsConfirmedLine
        {
            get
            {
                // A subset of the ready count: only assets that are both ready and confirmed.
                int c = Plan.Assets.Count(a => a.State == "ready" && a.Confirmed);
                return c == 0 ? null : Loc.F("share.assets.confirmed", c);
            }
        }

        /// <summary>
        /// Shown only when at least one asset carries the "v2" check.
        /// </summary>
        public string AssetsCheckLine
            => Plan.Assets.Any(a => a.Check == "v2") ? Loc.Get("rights.check.v2") : null;

        public List<string> AssetRows
        {
            get
            {
                // Null when the pack has no mod object; it is still passed to Convert.
                string baseAuthor = Plan.Mod?.Str("author");
                var rows = new List<string>();
                foreach (var a in Plan.Assets.Where(x => x.State == "ready"))
                {
                    var rr = a.Raw?.Obj("rights");
                    // The rights are round-tripped through text into a new object, so Convert
                    // works on a copy and not on the asset's own data. An asset without rights
                    // gets a new blank record.
                    var rec = rr == null ? RightsRecord.New() : (JObject)Json.Parse(Json.Compact(rr));
                    ShareReceived.Convert(rec, baseAuthor);
                    rows.Add(Loc.F("share.assets.row",
                        RightsGate.FileOf(a.Raw), ModelSheetVm.OriginText(rec)));
                }
                return rows;
            }
        }

        /// <summary>
        /// Rebuilds the whole list on each read.
        /// </summary>
        public bool HasAssetRows => AssetRows.Count > 0;

        public bool HasAssetsRefused => AssetsRefusedLine != null;

        /// "Badboy", or "Badboy2" when the name is taken. Kept within 32
        /// characters.
        string FreeName(string baseName)
        {
            // The game's naming gate is applied before the uniqueness loop, so suffixes are added
            // to the gated form.
            string root = GameWriteGateName(baseName);
            string n = root;
            // Tries suffixes 2 through 999. If all are taken, the last candidate is returned even
            // though it is taken, and Problem then reports it.
            for (int k = 2; main.S.NameTaken(n, null) && k < 1000; k++)
            {
                string suf = k.ToString(System.Globalization.CultureInfo.InvariantCulture);
                // The root is cut so the result stays at 32 characters. A 31-character root with
                // suffix "10" keeps 30 characters, and 30 + 2 = 32.
                n = (root.Length + suf.Length > 32
                    ? root.Substring(0, 32 - suf.Length) : root) + suf;
            }
            return n;
        }
        static string GameWriteGateName(string s) => ModShare.GameWriteGateName(s);

        public void Reload()
        {
            // Clearing first lets Relocalize and repeated calls rebuild without duplicates.
            Rows.Clear();
            // a change from a switched-off mod that a ready change of the same
            // key replaces is folded into that line as its variant.
            var supersede = new Dictionary<string, ReceivedChange>(System.StringComparer.Ordinal);
            // Collects, per key, a ready, non-structural change from a disabled mod that a ready
            // change from an enabled mod also sets. If several qualify for one key, the last one
            // wins.
            foreach (ReceivedChange v in Plan.Changes)
                if (v.Ready && v.FromDisabled && !v.Structural
                    && Plan.Changes.Exists(n => !ReferenceEquals(n, v) && n.Ready && !n.FromDisabled
                        && n.Key == v.Key))
                    supersede[v.Key] = v;
            // Each change gets exactly one row, tested in this order: broken, folded, ready,
            // as-in-game, off.
            foreach (var c in Plan.Changes)
            {
                // A change with no pack or a structural change is always shown as bad, whatever
                // its readiness.
                if (c.Pack == null || c.Structural)
                    Rows.Add(new ImportRowVm {
                        Name = Loc.Get("share.row.bad"),
                        Note = HistoryText.Reason("share", c.Why, Loc.I.Lang), Tone = "off" });
                // folded into the line that replaces it
                else if (supersede.ContainsKey(c.Key) && ReferenceEquals(supersede[c.Key], c))
                    continue;
                else if (c.Ready && !c.FromDisabled)
                {
                    var words = new List<string>();
                    // The replacing line names the folded variant's value.
                    if (supersede.TryGetValue(c.Key, out var v))
                        words.Add(Loc.F("share.row.variant", ImportRowVm.ValueOf(v)));
                    // The anchor-unverified note adds the by-index word alongside any variant
                    // word.
                    if (c.Note == "anchor-unverified") words.Add(Loc.Get("share.row.byindex"));
                    Rows.Add(ImportRowVm.Of(main, c, "good",
                        words.Count == 0 ? null : string.Join(" ", words.ToArray())));
                }
                else if (c.State == "as-in-game")
                    // the author's values already are the game's — not news
                    Rows.Add(ImportRowVm.Of(main, c, "info", Loc.Get("share.row.asingame")));
                else
                    Rows.Add(ImportRowVm.Of(main, c, "off", Loc.F("share.row.off",
                        c.FromDisabled && c.Ready ? HistoryText.Reason("author", null, Loc.I.Lang)
                        : c.State == "pack-absent" ? HistoryText.Reason("pack-absent", null, Loc.I.Lang)
                        : c.State == "gate-failed" ? HistoryText.Reason("gate", c.Test, Loc.I.Lang)
                        : HistoryText.Reason("share", c.Why ?? c.State, Loc.I.Lang))));
            }
            foreach (var r in Plan.Records)
            {
                string bad = null;
                // Stash and clash reasons get their own texts. Other reasons that are keys of the
                // table (own., stash., world., zone. ...) read as their text. The short codes go
                // through the shared reason wording.
                if (r.State != "ready")
                    bad = r.Why == "stash.item.notaken"
                        ? Loc.F("stash.item.notaken", NotTaken(r))
                        : r.Why == "own.sid.taken" && r.ClashWith != null
                        // same name, different numbers — named with what it clashes with
                        ? Loc.F("own.sid.taken", r.ClashWith.Describe(Loc.I.Lang))
                        : Loc.Has(r.Why)
                        ? Loc.Get(r.Why)
                        : HistoryText.Reason("share", r.Why, Loc.I.Lang);
                string kind = r.Raw.Str("kind");
                string target = r.Name(Loc.I.Lang);
                // Additions are named by the item they attach to when the index finds it;
                // otherwise the record's own name stays.
                if (kind == "addition" && main.S.Index != null)
                {
                    var at = WhereOps.AdditionItem(main.S.Index, r.Raw);
                    target = at == null ? target : at.Display(Loc.I.Lang);
                }
                else if (kind == "stash")
                    target = new StashRecord(r.Raw).Title(Loc.I.Lang);
                // The field label follows the kind: stash tile, vanilla location for additions,
                // and title for everything else.
                string field = Loc.Get(kind == "stash" ? "stash.tile"
                    : kind == "addition" ? "own.where.vanilla" : "own.title");
                // Ready records read as good and every other state as off.
                Rows.Add(new ImportRowVm { Name = "«" + target + "»", Field = field,
                    Note = bad, Tone = r.State == "ready" ? "good" : "off" });
            }
            // A rule's title is used, falling back to its id and then to "?"; the reason text key
            // is built from the rule's Why.
            RuleNotes.Clear();
            foreach (var rule in Plan.Rules)
                RuleNotes.Add(Loc.F("share.rule.refused",
                    rule.Title ?? rule.Id ?? "?", Loc.Get("share.rule.why." + rule.Why)));
            // Every derived property depends on Plan and Rows, so all are raised together.
            RaiseAll();
        }

        public ObservableCollection<ImportRowVm> RowList => Rows;
        public ObservableCollection<string> RuleList => RuleNotes;
        public bool HasRules => RuleNotes.Count > 0;

        public string Title => Loc.F("share.import.title", Plan.Title(Loc.I.Lang));

        public string Banner
        {
            get
            {
                // Any banner value other than "same" or "build" is treated as a version mismatch.
                switch (Plan.Banner)
                {
                    case "same": return Loc.Get("share.banner.same");
                    case "build": return Loc.F("share.banner.build", Plan.MyVersion ?? "?");
                    default: return Loc.F("share.banner.version",
                        Plan.AuthorVersion ?? "?", Plan.MyVersion ?? "?");
                }
            }
        }

        public string BannerTone
        {
            get
            {
                // Any refusal turns the tone to caution, even when versions match.
                if (AnyRefused) return "caution";
                switch (Plan.Banner)
                {
                    case "same": return "good";
                    case "build": return "info";
                    default: return "caution";
                }
            }
        }

        public bool HasDlcNote => Plan.DlcMissing > 0;
        public string DlcNote => Loc.F("share.dlc", Plan.DlcMissing);

        /// "«name», «name»" of the stash's parts, for the one-stash refusal
        /// — what was NOT taken, so the author knows what to send.
        string NotTaken(ReceivedRecord stash)
        {
            // Lists only those stash parts whose record is in the pack and not ready. Parts with
            // no id, or with no matching record, are left out. If none remain, the text is "?".
            var names = new List<string>();
            foreach (var it in new StashRecord(stash.Raw).Items)
            {
                var part = it.RecordId == null ? null
                    : Plan.Records.FirstOrDefault(x => x.Raw.Str("id") == it.RecordId);
                if (part != null && part.State != "ready")
                    names.Add("«" + part.Name(Loc.I.Lang) + "»");
            }
            return names.Count > 0 ? string.Join(", ", names.ToArray()) : "?";
        }

        /// Nothing in the pack can be applied. Named at the top of the list,
        /// not only on the disabled button below it.
        public bool NothingReady
            => Plan.Ready == 0 && Plan.Off == 0 && !Plan.Records.Any(r => r.State == "ready");

        /// <summary>
        /// True when any change was refused or any record is not ready.
        /// </summary>
        public bool AnyRefused
            => Plan.Refused > 0 || Plan.Records.Any(r => r.State != "ready");

        public string Counts
        {
            get
            {
                // A pack with records gets the item-focused summary; a changes-only pack uses the
                // shorter form further down.
                if (Plan.Records.Count > 0)
                {
                    var p = new List<string>();
                    // Clones are counted as items, and that count is always shown, even at zero.
                    int n = Plan.Records.Count(r => r.State == "ready" && r.Raw.Str("kind") == "clone");
                    int fixes = Plan.Records.Count(r => r.State == "ready" && r.Raw.Str("kind") == "addition");
                    int stashes = Plan.Records.Count(r => r.State == "ready" && r.Raw.Str("kind") == "stash");
                    int changes = Plan.Records.Count(r => r.State == "ready" && WorldKinds.Is(r.Raw.Str("kind")));
                    int bad = Plan.Records.Count(r => r.State != "ready");
                    // The ready-changes count appears only if the pack has any ready or off
                    // changes.
                    if (Plan.Ready > 0 || Plan.Off > 0) p.Add(Loc.F("share.counts.ready", Plan.Ready));
                    p.Add(Loc.F("share.counts.items", n));
                    if (fixes > 0) p.Add(Loc.F("own.count.sales", fixes));
                    if (stashes > 0) p.Add(Loc.F("own.count.stashes", stashes));
                    if (changes > 0) p.Add(Loc.F("world.mods.count", changes));
                    // Bad records and refused changes are summed: 2 bad records plus 1 refusal
                    // shows 3 not taken.
                    if (bad + Plan.Refused > 0) p.Add(Loc.F("share.counts.nottaken", bad + Plan.Refused));
                    return string.Join(" · ", p.ToArray());
                }
                // The ready count always opens this form; the other counts appear only when above
                // zero.
                var c = new List<string> { Loc.F("share.counts.ready", Plan.Ready) };
                if (Plan.Off > 0) c.Add(Loc.F("share.counts.off", Plan.Off));
                if (Plan.AsInGame > 0) c.Add(Loc.F("share.counts.same", Plan.AsInGame));
                if (Plan.Refused > 0) c.Add(Loc.F("share.counts.refused", Plan.Refused));
                return string.Join(" · ", c.ToArray());
            }
        }

        public bool HasAuthor => !string.IsNullOrEmpty(Plan.Author);
        public string AuthorLine => Loc.F("share.author", Plan.Author);

        public string ModName
        {
            get => modName;
            set
            {
                // The value is trimmed and null becomes "". Only on a real change are Problem and
                // HasProblem raised and commands requeried, which updates Create's enabled state.
                if (Set(ref modName, (value ?? "").Trim(), nameof(ModName)))
                {
                    RaiseMany(nameof(Problem), nameof(HasProblem));
                    Cmd.Requery();
                }
            }
        }

        public string Problem => NameRules.Problem(main.S, modName, null);
        public bool HasProblem => Problem != null;
        public string FocusId => "ShareCreate";

        /// <summary>
        /// Enabled only with a valid name, at least one applicable entry and a loaded index. If
        /// Create throws, the error is shown and the sheet stays open, because Dialog is cleared
        /// only afterwards.
        /// </summary>
        public ICommand CreateCmd => new Cmd(() =>
        {
            try
            {
                string path = main.S.ProjectPathFor(modName);
                var p = ModShare.Create(Plan, modName, path, main.S.Index);
                // The sheet closes only after the project file has been written.
                main.Dialog = null;
                main.Editor.OpenProjectFile(path);
                main.GoEditor();
                main.Toast("done", "share.created", new object[] { MainVm.ProjectTitle(p), p.EditCount }, null, null, "created");
            }
            catch (System.Exception e) { main.ShowError(e); }
        }, () => !HasProblem && !NothingReady && main.S.Index != null);

        public string EmptyNote => NothingReady ? Loc.Get("share.nothing") : null;

        /// <summary>
        /// Closes without writing anything; only a log line records the cancel.
        /// </summary>
        public ICommand CancelCmd => new Cmd(() =>
        {
            main.Dialog = null;
            Log.Info("share import cancelled");
        });

        /// <summary>
        /// Row and note texts are built in the current language during Reload, so a language switch
        /// has to rebuild them.
        /// </summary>
        public void Relocalize() => Reload();
    }
}
