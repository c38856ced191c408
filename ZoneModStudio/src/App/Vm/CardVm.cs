/*
 * Builds and drives the view model for one record's page. The constructor turns the RecordCard
 * built for the record into several things: sections of field rows, jump and link actions, up to
 * four stat tiles, and a list of notes. Afterwards Refresh and Relocalize keep them current
 * without rebuilding. The raw tree of the card's records, its filter and the single-value editor
 * under it exist only once EnsureRaw has run. They share the selected node and its typed input,
 * and writes report back through a SelSink. The description, the in-game block and the weapon
 * offer are read lazily on first access and cached behind flags that ResetR2 and RefreshR2 clear
 * or rebuild. Pending edits belonging to the card are found by key prefixes made from each card
 * record's Pack, Bin and Key.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using ZoneModStudio.App.Ui;
using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Present;
using ZoneModStudio.Core.Proof;
using ZoneModStudio.Core.Records;
using ZoneModStudio.Core.Share;

namespace ZoneModStudio.App.Vm {

    /// <summary>One record's page: the readable block (who you are, where you come from, your stats), a
    /// short jump bar, then every part's fields with what it does.</summary>
    public sealed class CardVm : Bindable, IRelocalize {
        public readonly EditorVm Ed;
        /// <summary>
        /// The record the page was opened for. The card can span further records, but the header,
        /// the notes and the links speak of this one.
        /// </summary>
        public readonly Record Rec;
        /// <summary>
        /// Built once in the constructor and never rebuilt. Its Records decide the sections and its
        /// Fields decide the rows, so Refresh only updates rows that already exist.
        /// </summary>
        public readonly RecordCard Card;
        /// <summary>
        /// Holds only sections that ended up with at least one row, in the order of Card.Records.
        /// </summary>
        public readonly ObservableCollection<SectionVm> Sections = new ObservableCollection<SectionVm>();
        public readonly ObservableCollection<NoteVm> Notes = new ObservableCollection<NoteVm>();
        /// <summary>
        /// The top-level raw nodes that pass the current filter. ApplyRawFilter refills it from
        /// rawAll.
        /// </summary>
        public readonly ObservableCollection<TreeNodeVm> Raw = new ObservableCollection<TreeNodeVm>();
        /// <summary>
        /// One entry per kept section. The jump bar counts as having content only with two or more
        /// entries (see HasJumps).
        /// </summary>
        public readonly ObservableCollection<ActionVm> Jumps = new ObservableCollection<ActionVm>();
        public readonly ObservableCollection<ActionVm> Links = new ObservableCollection<ActionVm>();
        public readonly ObservableCollection<StatVm> Stats = new ObservableCollection<StatVm>();
        /// <summary>
        /// Every shadowed row made for the card, shown or not. SyncShadows uses it to move rows
        /// into and out of their section later.
        /// </summary>
        private readonly List<FieldRowVm> shadows = new List<FieldRowVm>();
        /// <summary>
        /// Null until EnsureRaw runs. A non-null value also tells Refresh and Relocalize that the
        /// raw tree exists.
        /// </summary>
        private List<TreeNodeVm> rawAll;

        /// The row that has the keyboard focus, if any.
        public FieldRowVm FocusedRow;

        /// When set, the game's own description text is not shown.
        public static bool HideGameText;

        /// <summary>
        /// Goes through AllRows, so a shadow row that is currently out of its section is not
        /// reached here.
        /// </summary>
        public void ForgetHistory() {
            foreach (FieldRowVm r in AllRows()) r.ForgetHistory();
        }

        private bool compact;
        /// Whether the card is shown in a compact layout; every row is told when this changes.
        public bool Compact {
            get { return compact; }
            set {
                // Set returns true only on a real change, so the rows are told once per switch.
                // BarStacked depends on Compact and is raised together with it.
                if (Set(ref compact, value, "Compact")) {
                    Raise("BarStacked");
                    foreach (FieldRowVm r in AllRows()) r.RaiseCompact();
                }
            }
        }

        private bool narrow;
        /// Whether there is no room for a row of four stat tiles: then two fit to a row instead.
        public bool Narrow {
            get { return narrow; }
            // StatColumns is derived from Narrow and is re-raised whenever Narrow changes.
            set { if (Set(ref narrow, value, "Narrow")) Raise("StatColumns"); }
        }

        /// <summary>
        /// Examples: four stats and narrow give 2 columns; three stats and wide give 3; one or zero
        /// stats still give 2, because Math.Max keeps the floor at two.
        /// </summary>
        public int StatColumns { get { return narrow && Stats.Count > 2 ? 2 : Math.Max(2, Stats.Count); } }

        /// <summary>
        /// Builds in one pass: first a section per card record with its rows ordered, then the stat
        /// tiles, then notes and links, and the reward notes last. AllRows only sees sections
        /// already added, so the stats and every row-based note must come after the section loop.
        /// </summary>
        public CardVm(EditorVm ed, Record r) {
            Ed = ed; Rec = r;
            Card = RecordCard.Build(ed.Gi, r);
            foreach (CardRecord cr in Card.Records) {
                SectionVm s = new SectionVm { Cr = cr, Main = r, Card = this };
                s.Also.AddRange(cr.SharedWith);
                // Only the main record's own section carries the inheritors note. Its second
                // argument counts the inheritors that share the record's name in the current
                // language.
                if (cr.Record == r && Card.Inheritors.Count > 0) {
                    int same = ed.Gi.SameNameInheritors(r, Loc.I.Lang).Count;
                    s.NoteKey = InheritorsKey(r, same);
                    s.NoteArgs = new object[] { Card.Inheritors.Count, same };
                }
                else if (cr.Role == "damage" && r.Kind == "weapon") s.NoteKey = "ui.section.damage.note";
                // Parent values are flattened once per card record and shared by all of that
                // record's rows.
                Dictionary<string, string> parent = ParentValues(cr.Record);
                List<FieldRowVm> rows = new List<FieldRowVm>();
                // Maps each element to the position where it first appeared. Ordinal comparison
                // keeps element names case-exact.
                Dictionary<string, int> order = new Dictionary<string, int>(StringComparer.Ordinal);
                foreach (CardField cf in Card.Fields) {
                    if (cf.Record != cr.Record) continue;
                    // A shadowed field still becomes a row and is remembered in shadows, even when
                    // it does not show now.
                    if (cf.Shadowed) {
                        FieldRowVm sh = new FieldRowVm(this, cf, cr, parent, s);
                        shadows.Add(sh);
                        // Shown only once there is something to unshadow.
                        if (sh.ShowShadow) {
                            rows.Add(sh);
                            // A shown shadow row claims its element's position just like an
                            // ordinary row.
                            if (!order.ContainsKey(cf.Element ?? "")) order[cf.Element ?? ""] = order.Count;
                        }
                        continue;
                    }
                    // A field with no element is grouped under the empty string.
                    string elt = cf.Element ?? "";
                    if (!order.ContainsKey(elt)) order[elt] = order.Count;
                    rows.Add(new FieldRowVm(this, cf, cr, parent, s));
                }
                // Rows of one element stay together, in the order their element first appeared;
                // within an element the catalogue's own order is kept.
                List<KeyValuePair<int, FieldRowVm>> byKind = new List<KeyValuePair<int, FieldRowVm>>();
                // The sort key is the element's position times 100000 plus the row's index. Rows
                // therefore group by element and keep catalogue order within it. Example: rows A,
                // B, A at indexes 0, 1, 2, with A seen first, get keys 0, 100001, 2 and sort to A,
                // A, B.
                for (int i = 0; i < rows.Count; i++) {
                    string e = rows[i].F.Element ?? "";
                    int kind = order.ContainsKey(e) ? order[e] : order.Count;
                    byKind.Add(new KeyValuePair<int, FieldRowVm>(kind * 100000 + i, rows[i]));
                }
                byKind.Sort((x, y) => x.Key.CompareTo(y.Key));
                foreach (KeyValuePair<int, FieldRowVm> kv in byKind) s.Fields.Add(kv.Value);
                // Runs only after Fields is complete, so the lines are built from the final row
                // order.
                s.BuildLines();
                // A section with no rows gets neither a place on the page nor a jump.
                if (s.Fields.Count > 0) {
                    Sections.Add(s);
                    // Copied to a local so each jump scrolls to its own section. Reading
                    // Sections.Count after the Add names the jumps Jump1, Jump2 and so on.
                    SectionVm target = s;
                    Jumps.Add(new ActionVm("ui.role." + cr.Role, () => Ed.RequestScroll(target), "Jump" + Sections.Count));
                }
                // A section drawn from another record whose kind is trader, under the trader or
                // npc-prototype role, gets a link that opens that trader.
                if (cr.Record != r && (cr.Role == "trader" || cr.Role == "npc-prototype") &&
                    cr.Record.Kind == "trader") {
                    Record t = cr.Record;
                    Links.Add(new ActionVm("ui.card.opentrader", () => Ed.Open(t), "JumpTrader"));
                }
            }
            // A trader: link the visible NPCs that point at it, while there is room in the link row.
            if (r.Kind == "trader")
                foreach (Record npc in ed.Gi.LinkedFrom(r)) {
                    // Only visible npc records of the ObjPrototypes group qualify. The cap of four
                    // counts every link made so far, including trader links added in the section
                    // loop.
                    if (npc.Group != "ObjPrototypes" || npc.Kind != "npc" || npc.Hidden) continue;
                    if (Links.Count >= 4) break;
                    Record t = npc;
                    Links.Add(new ActionVm("ui.card.opennpc", () => Ed.Open(t), "JumpNpc", null, new Func<string>(() => Labels.Display(t))));
                }
            // The at-a-glance stats: the ones this kind has, in the order FieldDef.StatFor gives for it,
            // at most four. Only editable, unshadowed rows count.
            foreach (FieldDef d in FieldCatalog.All().Where(x => x.StatFor(Card.Kind) > 0).OrderBy(x => x.StatFor(Card.Kind))) {
                // Each stat takes the first matching row across all sections. Once four tiles
                // exist, later matches are dropped even though the loop goes on.
                FieldRowVm row = AllRows().FirstOrDefault(x => x.F.Def != null && x.F.Def.Id == d.Id && x.F.Editable && !x.F.Shadowed);
                if (row != null && Stats.Count < 4) Stats.Add(new StatVm { Row = row, Card = this });
            }
            // A same-name ancestor in the current language adds a copy note and a link to open
            // that ancestor.
            Record anc = ed.Gi.SameNameAncestor(r, Loc.I.Lang);
            if (anc != null) {
                Record target = anc;
                Notes.Add(new NoteVm { Kind = "info", TextKey = "ui.note.copy",
                    Args = new object[] { new Func<string>(() => Labels.Role(ed.Gi, r, target)), new Func<string>(() => Labels.Display(target)) } });
                Links.Add(new ActionVm("ui.card.openparent", () => Ed.Open(target), "JumpParent"));
            }
            // The record's SID differs from its key.
            if (r.Sid != null && r.Sid != r.Key)
                Notes.Add(new NoteVm { Kind = "caution", TextKey = "ui.note.rootkey",
                    Args = new object[] { r.Key, r.Sid }, TechOnly = true });
            // With more than one copy of the group and key, the note lists each copy's layer,
            // using the localised name for base. It becomes a caution as soon as any copy's Hash
            // differs from this record's.
            List<Record> copies = ed.Gi.Copies(r.Group, r.Key);
            if (copies.Count > 1) {
                List<string> places = new List<string>();
                bool differ = false;
                foreach (Record c in copies) {
                    places.Add(c.Layer == "base" ? Loc.Get("ui.layer.base") : Labels.LayerTag(c.Layer));
                    differ |= c.Hash != r.Hash;
                }
                Notes.Add(new NoteVm { Kind = differ ? "caution" : "layers",
                    TextKey = differ ? "ui.note.copies.differ" : "ui.note.copies", Args = new object[] { string.Join(", ", places.ToArray()) } });
            }
            // At most one of these two notes is added; when both conditions hold, the dlc1 note
            // wins.
            GateView g = ed.Gi.GateView;
            if (r.Layer == "dlc1" && g.FamilyTagged("dlc1"))
                Notes.Add(new NoteVm { Kind = "flask", TextKey = "ui.note.dlc" });
            else if (Packs.IsEdition(r.Layer) && g.FamilyTagged("edition"))
                Notes.Add(new NoteVm { Kind = "flask", TextKey = "ui.note.edition" });
            // The note names the first locked row's LockTest and the project version. Each falls
            // back to "?" when null.
            if (AllRows().Any(x => x.F.Gate != null && x.F.Gate.Locked)) {
                FieldRowVm lk = AllRows().First(x => x.F.Gate != null && x.F.Gate.Locked);
                Notes.Add(new NoteVm { Kind = "bad", TextKey = "gate.locked.note", Args = new object[] { lk.F.Gate.LockTest ?? "?", ed.Gi.ProjectVersion ?? "?" } });
            }
            // The record-level inheritors note is added only when no section reports HasNote, so
            // the same count is not shown twice.
            if (Card.Inheritors.Count > 0) {
                if (!Sections.Any(x => x.HasNote)) {
                    int same = ed.Gi.SameNameInheritors(r, Loc.I.Lang).Count;
                    Notes.Add(new NoteVm { Kind = "layers", TextKey = InheritorsKey(r, same),
                        Args = new object[] { Card.Inheritors.Count, same } });
                }
            }
            // No sections at all means no card record produced a single row.
            if (Sections.Count == 0) Notes.Add(new NoteVm { Kind = "info", TextKey = "ui.note.nofields" });
            string cls = ed.Gi.ClassOf(r);
            // These four classes get the effects note; any other class does not.
            if (cls == "medicine" || cls == "food" || cls == "artifact" || cls == "consumable")
                Notes.Add(new NoteVm { Kind = "info", TextKey = "ui.note.effects" });
            if (r.Kind == "npc")
                Notes.Add(new NoteVm { Kind = "info", TextKey = "ui.note.npc" });
            // A suit that inherits its NPC protection: the protection fields on this card are not the whole story.
            if (r.Kind == "armor" && Magazines.Inherited(ed.Gi, r, new[] { "ProtectionNPC" }) != null &&
                AllRows().Any(x => x.F.Def != null && x.F.Def.Id.StartsWith("armor.protection.", StringComparison.Ordinal)))
                Notes.Add(new NoteVm { Kind = "info", TextKey = "ui.note.armor.npc" });
            if (r.Kind == "trader" && g.FamilyTagged("trader.stock"))
                Notes.Add(new NoteVm { Kind = "flask", TextKey = "ui.note.stock" });
            // Must stay last: AddRewardNotes inserts its first note at the top of the list and
            // appends a link after all the others.
            AddRewardNotes();
        }

        /// The note key for a record with inheritors: ".same" when some share its name, ".record" unless
        /// it is a weapon, armor or item.
        public static string InheritorsKey(Record r, int same) {
            // Examples: a weapon with two same-name inheritors gives "ui.note.inheritors.same". An
            // npc with none gives "ui.note.inheritors.record".
            bool planned = r.Kind == "weapon" || r.Kind == "armor" || r.Kind == "item";
            return "ui.note.inheritors" + (same > 0 ? ".same" : "") + (planned ? "" : ".record");
        }

        /// <summary>
        /// A new Cmd is made on each read. It can run only while no dialog is open.
        /// </summary>
        public ICommand CompareCmd { get {
            // Open the picker, on top of this card.
            return new Cmd(() => OpenPicker(false), () => Ed.Main.Dialog == null);
        } }

        /// The same picker, in "make like" mode; not offered at a read-only project.
        public ICommand MakeLikeCmd { get { return new Cmd(() => OpenPicker(true),
            () => Ed.Main.Dialog == null && (Ed.P == null || !Ed.P.ReadOnly)); } }

        private void OpenPicker(bool makeLike) {
            // Pending input is committed first. If that fails, the picker is not opened.
            if (!Ed.CommitPending()) return;
            Log.Info("compare picker for " + Rec.Ref + (makeLike ? " (make like)" : ""));
            Ed.Main.Dialog = new ComparePickerVm(Ed, Rec, makeLike);
        }

        /// <summary>
        /// Only these five kinds have a compare picker action.
        /// </summary>
        public bool CanCompare { get {
            return Rec.Kind == "weapon" || Rec.Kind == "armor" || Rec.Kind == "item"
                || Rec.Kind == "npc" || Rec.Kind == "trader";
        } }

        /// <summary>
        /// A lazy walk over the sections as currently listed. A hidden shadow row sits in no
        /// section, so it is skipped.
        /// </summary>
        public IEnumerable<FieldRowVm> AllRows() {
            foreach (SectionVm s in Sections) foreach (FieldRowVm f in s.Fields) yield return f;
        }

        private Dictionary<string, string> ParentValues(Record r) {
            Dictionary<string, string> d = new Dictionary<string, string>(StringComparer.Ordinal);
            // A negative ParentId means no parent, giving an empty map.
            if (r.ParentId < 0) return d;
            Record p = Ed.Gi.Records[r.ParentId];
            if (p.Group != r.Group) return d;              // not a parent at all
            // The tree may be null. "@parent" is still set to the parent's key in that case.
            CfgNode t = Ed.Gi.Tree(p);
            if (t != null) Flatten(t, "", d);
            d["@parent"] = p.Key;
            return d;
        }

        /// <summary>
        /// Builds slash-joined paths down to the leaves. Example: kids A="1" and B holding C="2"
        /// give {"A":"1","B/C":"2"}. A later duplicate path overwrites an earlier one.
        /// </summary>
        public static void Flatten(CfgNode n, string pre, Dictionary<string, string> into) {
            if (n.Kids == null) return;
            foreach (CfgNode k in n.Kids) {
                string p = pre.Length == 0 ? k.Name : pre + "/" + k.Name;
                // Only a null Kids list marks a leaf. A node with an empty list adds no entry.
                if (k.Kids == null) into[p] = k.Value; else Flatten(k, p, into);
            }
        }

        public ObservableCollection<SectionVm> SectionList { get { return Sections; } }
        /// Outside technical mode, the notes meant only for technical mode are left out.
        public ObservableCollection<NoteVm> NoteList {
            // Outside technical mode a fresh filtered copy is made on every read. That copy does
            // not follow later changes to Notes, so bindings need NoteList raised to read it
            // again.
            get { if (Ed.Main.Technical) return Notes; var r = new ObservableCollection<NoteVm>();
                  foreach (NoteVm n in Notes) if (!n.TechOnly) r.Add(n); return r; }
        }
        public ObservableCollection<TreeNodeVm> RawList { get { return Raw; } }
        public ObservableCollection<ActionVm> JumpList { get { return Jumps; } }
        public ObservableCollection<ActionVm> LinkList { get { return Links; } }
        public ObservableCollection<StatVm> StatList { get { return Stats; } }
        /// <summary>
        /// Needs two or more jumps. HasStats likewise needs at least two stats.
        /// </summary>
        public bool HasJumps { get { return Jumps.Count > 1; } }
        public bool HasLinks { get { return Links.Count > 0; } }
        public bool HasStats { get { return Stats.Count >= 2; } }

        private bool headerCollapsed;
        /// The header folded: the stats strip and the jump/link row go while it is.
        public bool HeaderCollapsed { get { return headerCollapsed; } set { if (Set(ref headerCollapsed, value, "HeaderCollapsed")) RaiseHeader(); } }
        /// Its inverse, for the bindings that must collapse while the header is folded.
        public bool HeaderExpanded { get { return !headerCollapsed; } }
        /// The stat tiles show only with at least two stats, an unfolded header, and not on the All tab.
        public bool ShowStats { get { return HasStats && !headerCollapsed && !Ed.IsAllTab; } }
        /// The jump/link row shows while the header is unfolded and there is something in it.
        public bool ShowJumpRow { get { return !headerCollapsed && (HasJumps || HasLinks); } }
        /// <summary>
        /// All four header-dependent properties are raised together whenever the fold changes.
        /// </summary>
        public void RaiseHeader() { RaiseMany("HeaderCollapsed", "HeaderExpanded", "ShowStats", "ShowJumpRow"); }

        public string Title { get { return Labels.Display(Rec); } }
        public string Other {
            get {
                string o = Labels.Other(Rec);
                if (o != null && o == Title) o = null;                 // the other name IS the title
                string spot = Rec.Kind == "trader" ? Labels.Spot(Rec) : null;
                // Only traders have a spot. Example: spot X and other name Y give "X · Y"; without
                // a spot the result is Y, or null.
                return spot != null ? (o != null ? spot + " · " + o : spot) : o;
            }
        }
        public bool HasOther { get { return Other != null; } }

        public string Kicker {
            get {
                // A reward card's caption comes from its quest and replaces the kind-based caption
                // entirely.
                if (IsReward) return RewardKicker;
                // "Mosin 9/130 · weapon" says nothing; what makes such a record interesting is
                // what it is drawn from.
                Record anc = Ed.Gi.SameNameAncestor(Rec, Loc.I.Lang) ?? Rec;
                // Weapons, armor, and records with a same-name ancestor or same-name inheritors
                // show their role against that ancestor, or against themselves when there is none.
                // Other items show their class, and every remaining kind shows just its kind.
                string kind = Labels.Kind(Rec.Kind);
                if (Rec.Kind == "weapon" || Rec.Kind == "armor" || anc != Rec ||
                    Ed.Gi.SameNameInheritors(Rec, Loc.I.Lang).Count > 0)
                    return kind + " · " + Labels.Role(Ed.Gi, Rec, anc);
                if (Rec.Kind == "item") return kind + " · " + Loc.Get("ui.class." + Ed.Gi.ClassOf(Rec));
                return kind;
            }
        }
        /// What the kind column shows for this thing; a reward record shows a box.
        public string Glyph { get { return IsReward ? "K.Box" : ItemClasses.Glyph(Ed.Gi.ClassOf(Rec), Rec.Kind); } }
        /// The record's SID (else its key), shown only in technical mode.
        public string Sid { get { return Ed.Main.Technical ? (Rec.Sid ?? Rec.Key) : null; } }
        /// <summary>
        /// Copies the SID, else the key. A clipboard exception is caught and ignored, and then no
        /// toast is shown.
        /// </summary>
        public ICommand CopySidCmd { get { return new Cmd(() => {
            try { Clipboard.SetText(Rec.Sid ?? Rec.Key);
                  Ed.Main.Toast("done", "ui.toast.copied", new object[] { Rec.Sid ?? Rec.Key }, null, null, "copied"); } catch { }
        }); } }

        public string Subtitle {
            get {
                // A record with no NameKey gets a no-name marker, except traders.
                string s = Loc.Get("kind." + Rec.Kind) + " · SID " + (Rec.Sid ?? Rec.Key);
                if (Rec.NameKey == null && Rec.Kind != "trader") s += " · " + Loc.Get("label.noname");
                return s;
            }
        }
        public string Layer { get { return Labels.LayerTag(Rec.Layer); } }
        /// <summary>
        /// Base-layer records show no layer tag.
        /// </summary>
        public bool HasLayer { get { return Rec.Layer != "base"; } }

        /// <summary>
        /// Counts every card record, whether or not its section ended up with rows.
        /// </summary>
        public string LinkedText {
            get {
                List<string> parts = new List<string>();
                foreach (CardRecord cr in Card.Records) parts.Add(Loc.Get("ui.role." + cr.Role));
                return Loc.F("ui.card.records", Card.Records.Count) + ": " + string.Join(" · ", parts.ToArray());
            }
        }

        /// Which row the footer writes: the focused one, else the first with something pending.
        public FieldRowVm PendingRow() {
            // The focused row wins only if it is dirty. Otherwise rows are searched in page order.
            if (FocusedRow != null && FocusedRow.Dirty) return FocusedRow;
            foreach (FieldRowVm f in AllRows()) if (f.Dirty) return f;
            return null;
        }

        // --- raw records ---------------------------------------------------

        /// Whether the raw-record entry holds something not yet applied.
        public bool SelDirty { get {
            // Trimmed input that is non-empty and differs from the node's trimmed default counts
            // as pending, so whitespace-only input never does. SelNotBool limits this to editable,
            // non-bool leaves.
            return SelNotBool && selInput.Trim().Length > 0 && selInput.Trim() != (selNode.InputDefault() ?? "").Trim();
        } }

        public void ApplySel() {
            // Writes the raw typed input. The outcome comes back through SelSink, and the game
            // value is passed along in its raw form.
            if (!SelNotBool) return;
            Ed.Apply(selNode.Rec, selNode.Path, null, selInput, new SelSink(this),
                selNode.PathText, Fmt.Raw(selNode.Field.Vanilla, selNode.Field.Kind));
        }

        /// How many pending edits fall on this card's records, counted from EditsByKey.
        public int ChangedCount { get {
            // The trailing "|" in the prefix stops key "k" from matching "k2". Example: Pack p,
            // Bin b, Key k give prefix "p|b|k|", which matches "p|b|k|Some/Path".
            int n = 0;
            foreach (CardRecord cr in Card.Records) {
                string prefix = cr.Record.Pack + "|" + cr.Record.Bin + "|" + cr.Record.Key + "|";
                foreach (string k in Ed.EditsByKey.Keys) if (k.StartsWith(prefix, StringComparison.Ordinal)) n++;
            }
            return n;
        } }
        public string ChangedText { get { return Loc.F("ui.card.changed", Fmt.Count(ChangedCount)); } }
        public string ChangedCountText { get { return Fmt.Count(ChangedCount); } }
        public bool HasChanged { get { return ChangedCount > 0; } }

        /// Drops every pending edit on this card's records.
        public ICommand ResetRecordCmd { get { return new Cmd(() => {
            // Keys of every card record are collected into a list first, then handed to ResetKeys
            // in a single call.
            List<string> keys = new List<string>();
            foreach (CardRecord cr in Card.Records) {
                string prefix = cr.Record.Pack + "|" + cr.Record.Bin + "|" + cr.Record.Key + "|";
                foreach (string k in Ed.EditsByKey.Keys) if (k.StartsWith(prefix, StringComparison.Ordinal)) keys.Add(k);
            }
            Ed.ResetKeys(keys);
        }, () => HasChanged); } }

        /// <summary>
        /// The same prefix match as ChangedCount, returning the keys instead of counting them.
        /// </summary>
        public List<string> CardKeys() {
            List<string> keys = new List<string>();
            foreach (CardRecord cr in Card.Records) {
                string prefix = cr.Record.Pack + "|" + cr.Record.Bin + "|" + cr.Record.Key + "|";
                foreach (string k in Ed.EditsByKey.Keys) if (k.StartsWith(prefix, StringComparison.Ordinal)) keys.Add(k);
            }
            return keys;
        }

        /// Hands this card's own pending edits over through EditorVm.SwitchKeys; not at a read-only project.
        public ICommand SwitchOffCardCmd { get { return new Cmd(() =>
            Ed.SwitchKeys(CardKeys(), false, "user", null, true),
                () => HasChanged && Ed.P != null && !Ed.P.ReadOnly); } }

        // --- refresh ------------------------------------------------------

        public void Refresh() {
            // RefreshR2 comes first so the in-game block and offer are current. SyncShadows runs
            // before the row loop so a newly shown shadow row is refreshed with the others, while
            // hidden ones get their refresh inside SyncShadows.
            RefreshR2();
            SyncShadows();
            foreach (FieldRowVm r in AllRows()) r.Refresh();
            foreach (StatVm s in Stats) s.RaiseAll();
            // Touched only once the raw tree has been built.
            if (rawAll != null) {
                foreach (TreeNodeVm t in rawAll) t.RefreshDeep();
                // With only-changed on, a node's changed state can flip after a write, so the
                // filter is applied again.
                if (onlyChanged) ApplyRawFilter();
                RaiseSel();
            }
            // These four are derived from EditsByKey and are re-raised after every refresh.
            RaiseMany("ChangedCount", "ChangedText", "ChangedCountText", "HasChanged");
        }

        // --- raw tree -------------------------------------------------------

        /// Brings shadow rows into and out of their section as their ShowShadow changes.
        private void SyncShadows() {
            // Shadow rows without a section are skipped.
            foreach (FieldRowVm f in shadows) {
                SectionVm sec = f.Section;
                if (sec == null) continue;
                bool shown = sec.Fields.Contains(f);
                // A shadow row that becomes visible goes to the top of its section, not back to
                // its sorted position.
                if (f.ShowShadow && !shown) sec.Fields.Insert(0, f);
                else if (!f.ShowShadow && shown) sec.Fields.Remove(f);
                // A hidden shadow row is refreshed and loses the focus.
                if (!f.ShowShadow) {
                    // A hidden row is outside AllRows, so it is refreshed here. It also gives up
                    // the focus so PendingRow cannot pick it.
                    f.Refresh();
                    if (FocusedRow == f) FocusedRow = null;
                }
            }
        }

        /// <summary>
        /// Built once. Later calls return at once, and filtering is reapplied through RawFilter,
        /// OnlyChanged or Refresh.
        /// </summary>
        public void EnsureRaw() {
            if (rawAll != null) return;
            rawAll = new List<TreeNodeVm>();
            foreach (CardRecord cr in Card.Records) {
                CfgNode n = Ed.Gi.Tree(cr.Record);
                if (n != null) {
                    Dictionary<string, string> parent = ParentValues(cr.Record);
                    TreeNodeVm r = TreeNodeVm.Header(this, cr, n, parent);
                    // Each record's header starts expanded. Records without a tree get no header.
                    r.IsExpanded = true;
                    rawAll.Add(r);
                }
            }
            // Fills Raw right away with the current filter and only-changed settings.
            ApplyRawFilter();
        }

        /// The whole unfiltered tree. Null before the raw tree is opened at all.
        public List<TreeNodeVm> RawAll { get { return rawAll; } }

        private string rawFilter = "";
        /// <summary>
        /// Null is stored as the empty string, so the Trim calls below never see null.
        /// </summary>
        public string RawFilter { get { return rawFilter; } set { if (Set(ref rawFilter, value ?? "", "RawFilter")) ApplyRawFilter(); } }
        private bool onlyChanged;
        public bool OnlyChanged { get { return onlyChanged; } set { if (Set(ref onlyChanged, value, "OnlyChanged")) ApplyRawFilter(); } }
        /// <summary>
        /// False before the raw tree exists, so the empty-result message is not shown for a tree
        /// that was never opened.
        /// </summary>
        public bool NoRawRows { get { return rawAll != null && Raw.Count == 0; } }
        public string NoRawText { get { return Loc.F("ui.tree.none", rawFilter.Trim()); } }

        /// <summary>
        /// Raw is cleared first and stays empty while rawAll is null.
        /// </summary>
        private void ApplyRawFilter() {
            Raw.Clear();
            if (rawAll == null) return;
            string f = rawFilter.Trim();
            foreach (TreeNodeVm r in rawAll) {
                // ApplyFilter runs on every top node. With no text and only-changed off, the node
                // is listed without reading Visible.
                r.ApplyFilter(f, onlyChanged);
                if (f.Length == 0 && !onlyChanged) Raw.Add(r);          // unfiltered: show everything, fast
                else if (r.Visible) Raw.Add(r);
            }
            if (selNode != null && !IsShown(selNode)) {
                // The selection went away with the filter; the editor below it must too.
                selNode.IsSelected = false; selNode = null; selInput = ""; selError = null;
                RaiseSel();
            }
            RaiseMany("NoRawRows", "NoRawText");
        }

        /// <summary>
        /// Checks the top-level list first, then each top node's shown descendants.
        /// </summary>
        private bool IsShown(TreeNodeVm n) {
            foreach (TreeNodeVm r in Raw) if (r == n || r.ContainsShown(n)) return true;
            return false;
        }

        // --- raw editor ----------------------------------------------------

        private TreeNodeVm selNode;
        private string selInput = "";
        private string selError;

        /// The selected raw node; a leaf's current input is loaded into the editor.
        public TreeNodeVm SelectedNode {
            get { return selNode; }
            set {
                // Re-selecting the same node returns early, so its typed input and error survive.
                if (selNode == value) return;
                selNode = value;
                // Only a leaf loads its input. A branch node gets an empty input.
                selInput = value != null && value.IsLeaf ? value.InputDefault() : "";
                selError = null; selNote = null;
                RaiseSel();
            }
        }

        /// <summary>
        /// Raises every selection-dependent property, then requeries commands so Apply, Reset and
        /// the rest re-evaluate their can-execute tests.
        /// </summary>
        public void RaiseSel() {
            RaiseMany("SelectedNode", "HasSel", "SelPath", "SelInput", "SelEditable", "SelLocked", "SelLockText",
                "SelGame", "SelPreview", "SelError", "HasSelError", "SelChanged", "SelBool", "SelIsBool", "SelNotBool",
                "SelNote", "HasSelNote");
            Cmd.Requery();
        }
        public TreeNodeVm SelNode { get { return selNode; } }
        public bool HasSel { get { return selNode != null && selNode.IsLeaf; } }
        public string SelPath {
            // Example: PathText "A/B" shows as "<role> › A › B" outside technical mode, and as
            // "<record ref> / A/B" inside it.
            get { return selNode == null ? "" : Ed.Main.Technical
                ? selNode.RecordRef + " / " + selNode.PathText
                : Loc.Get("ui.role." + selNode.Cr.Role) + " › " + selNode.PathText.Replace("/", " › "); }
        }
        public bool SelEditable { get { return HasSel && selNode.Field.Editable; } }
        /// <summary>
        /// A selected leaf is either editable or locked, never both. Both are false with no leaf
        /// selected.
        /// </summary>
        public bool SelLocked { get { return HasSel && !selNode.Field.Editable; } }
        public bool SelIsBool { get { return SelEditable && selNode.Field.Kind == "bool"; } }
        /// Complement, not negation of the whole predicate: the generic number/text box shows only for
        /// editable non-bool fields.
        public bool SelNotBool { get { return SelEditable && selNode.Field.Kind != "bool"; } }
        /// <summary>
        /// The lock text is read whenever a leaf is selected, editable or not.
        /// </summary>
        public string SelLockText { get { return HasSel ? FieldRowVm.LockText(selNode.Field.Lock) : null; } }
        public string SelGame { get { return HasSel ? Fmt.Raw(selNode.Field.Vanilla, selNode.Field.Kind) : null; } }
        public bool SelChanged { get { return HasSel && selNode.IsChanged; } }

        /// Toggling a raw boolean goes straight to the engine like any other card field.
        public bool SelBool {
            // Only the exact string "true" counts as on.
            get { return HasSel && selNode.Current == "true"; }
            // Ignored unless the selection is an editable bool. The value is written at once with
            // no pending input, and the outcome arrives through SelSink.
            set { if (SelIsBool) Ed.Apply(selNode.Rec, selNode.Path, null, value ? "true" : "false", new SelSink(this)); }
        }
        public string SelInput {
            get { return selInput; }
            // Typing clears any earlier error and note, since they belonged to the previous input.
            set { selInput = value ?? ""; selError = null; selNote = null;
                  RaiseMany("SelInput", "SelPreview", "SelError", "HasSelError", "SelNote", "HasSelNote");
                  // Commands and the bottom bar are updated because SelDirty depends on the input.
                  Cmd.Requery(); Ed.Main.RaiseBottom(); }
        }
        /// How the typed value will be written, or why it cannot be.
        public string SelPreview {
            get {
                // Returns null for a non-editable selection and for empty input.
                if (!SelEditable) return null;
                double v;
                string err;
                // A parse failure shows the parser's error text unless the trimmed input is empty.
                if (!NumberInput.TryParse(selInput, selNode.Field.Kind, Ui.Loc.I.Lang, out v, out err))
                    return selInput.Trim().Length == 0 ? null : EditorVm.ValueErrorText(err);
                // Render can still throw ArgumentException for a parsed number; its message is
                // turned into an error text.
                try { return Ui.Loc.Get("label.written_as") + " " + ValueLexer.Render(selNode.Field.Kind, v); }
                catch (ArgumentException ae) { return EditorVm.ValueErrorText(ae.Message); }
            }
        }
        public string SelError { get { return selError; } }
        public bool HasSelError { get { return selError != null; } }

        public ICommand ApplySelCmd { get { return new Cmd(ApplySel, () => SelNotBool); } }

        public ICommand RevertSelCmd { get { return new Cmd(() => {
            // Restores the node's default input and clears the error without writing anything.
            if (selNode != null) { selInput = selNode.InputDefault(); selError = null; RaiseSel(); Ed.Main.RaiseBottom(); }
        }); } }

        /// <summary>
        /// Resets only the selected node's own key. SelChanged in the can-execute test guarantees a
        /// leaf is selected.
        /// </summary>
        public ICommand ResetSelCmd { get { return new Cmd(() =>
            Ed.ResetKeys(new List<string> { EditorVm.Key(selNode.Rec, selNode.Path) }, selNode.PathText, Fmt.Raw(selNode.Field.Vanilla, selNode.Field.Kind)),
            () => SelChanged); } }

        /// Receives the outcome of writing one raw value: an error, or a note.
        private sealed class SelSink : IFieldSink {
            /// <summary>
            /// Holds the card so a write's outcome can update its selection state.
            /// </summary>
            private readonly CardVm c;
            public SelSink(CardVm c) { this.c = c; }
            /// <summary>
            /// A null text signals success. The error is then cleared and the input reloaded from
            /// the node's new default.
            /// </summary>
            public void FieldError(string text) {
                c.selError = text;
                c.selNote = null;                               // a normalisation note does not outlive a failed write
                if (text == null && c.selNode != null) c.selInput = c.selNode.InputDefault();
                c.RaiseSel(); c.Ed.Main.RaiseBottom();
            }
            /// <summary>
            /// A note leaves the error as it stands.
            /// </summary>
            public void FieldNote(string text) { c.selNote = text; c.RaiseSel(); }
        }

        // --- after a save/revert -------------------------------------------

        public string SelNote { get { return selNote; } }
        public bool HasSelNote { get { return selNote != null; } }
        private string selNote;

        // --- language ------------------------------------------------------

        /// Re-translates the header, the notes, the links and every row without rebuilding them.
        /// ResetR2 first, so the description and the in-game block are re-read in the new language.
        public void Relocalize() {
            // Must run before RaiseAll so the re-raised description and in-game properties read
            // text in the new language.
            ResetR2();
            RaiseAll();
            Raise("NoteList");
            foreach (NoteVm n in Notes) n.RaiseAll();
            foreach (ActionVm a in Jumps) a.RaiseAll();
            foreach (ActionVm a in Links) a.RaiseAll();
            foreach (StatVm s in Stats) s.RaiseAll();
            foreach (SectionVm s in Sections) {
                s.RaiseAll();
                foreach (FieldRowVm f in s.Fields) f.Relocalize();
                foreach (StockLineVm l in s.Lines) l.RaiseAll();
            }
            // Skipped while the raw tree has not been built.
            if (rawAll != null) foreach (TreeNodeVm n in rawAll) n.RefreshDeep();
        }

        /// <summary>
        /// Drops the cached description so Desc loads it again, and clears offerMade so Offer is
        /// rebuilt on its next read.
        /// </summary>
        private void ResetR2() {
            descLoaded = false;
            desc = null;
            if (inGame != null) inGame.Relocalize();
            offerMade = false;
        }

        /// <summary>
        /// Unlike ResetR2, keeps the description. It rebuilds the in-game block and raises Offer so
        /// the offer is recomputed.
        /// </summary>
        private void RefreshR2() {
            offerMade = false;
            if (inGame != null) inGame.Rebuild();
            Raise("Offer");
        }

        // --- description ---------------------------------------------------

        private DescText desc;
        private bool descLoaded;
        /// <summary>
        /// True while an async load is running, so a second read does not start another one.
        /// </summary>
        private bool descPending;
        private bool descOpen;
        private bool descLong;

        /// The game's own description of the record, read once the descriptions are available.
        private DescText Desc {
            get {
                // Loads on first read, and again after ResetR2 or after the async load finishes
                // clears descLoaded.
                if (!descLoaded) LoadDesc();
                return desc;
            }
        }

        private void LoadDesc() {
            GameIndex gi = Ed.Gi;
            // Without an index, the description stays null for good.
            if (gi == null) { descLoaded = true; return; }
            // When descriptions are ready, or known to be unavailable, the lookup happens once. An
            // exception is logged and leaves the description null.
            if (Descriptions.Ready(gi) || Descriptions.Unavailable(gi)) {
                descLoaded = true;
                try { desc = Descriptions.For(gi, Rec, Loc.I.Lang); }
                catch (Exception ex) { Log.Warn("description: " + ex.Message); desc = null; }
                return;
            }
            // Only one async load runs at a time, and none without a running Application.
            if (descPending || Application.Current == null) return;
            descPending = true;
            // The continuation runs on the calling synchronization context. It clears descLoaded
            // so the raised properties call LoadDesc again and pick up the now-ready descriptions.
            Descriptions.EnsureAsync(gi).ContinueWith(t => {
                descPending = false;
                descLoaded = false;
                RaiseDesc();
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        public void RaiseDesc() {
            RaiseMany("Description", "HasDescription", "DescFallback", "DescLangTag", "DescriptionKey",
                "DescMaxHeight", "DescToggleText", "ShowDescToggle", "DescAutomation");
        }

        public string Description { get { return Desc != null ? Desc.Text : null; } }
        public bool HasDescription { get { return !HideGameText && Desc != null && !string.IsNullOrEmpty(Desc.Text); } }
        public bool DescFallback { get { return Desc != null && Desc.IsFallback; } }
        /// <summary>
        /// Only "uk" shows as UA; any other language shows EN.
        /// </summary>
        public string DescLangTag { get { return Desc == null ? null : Desc.Lang == "uk" ? "UA" : "EN"; } }
        public string DescFallbackTip { get { return Loc.Get("desc.fallback.tip"); } }
        /// <summary>
        /// The key shows only in technical mode.
        /// </summary>
        public string DescriptionKey { get { return Desc == null || !Ed.Main.Technical ? null : Desc.Key; } }
        public string DescAutomation { get { return Desc != null ? Loc.Get("desc.automation") + ": " + Desc.Text : null; } }

        public bool DescOpen {
            get { return descOpen; }
            // Both the height limit and the toggle caption depend on DescOpen.
            set { if (Set(ref descOpen, value, "DescOpen")) RaiseMany("DescMaxHeight", "DescToggleText"); }
        }
        public bool DescLong {
            get { return descLong; }
            set { if (Set(ref descLong, value, "DescLong")) Raise("ShowDescToggle"); }
        }
        /// <summary>
        /// The toggle stays visible while open, so an opened description can always be folded
        /// again.
        /// </summary>
        public bool ShowDescToggle { get { return descLong || descOpen; } }
        /// Folded, the description shows three lines at the current text scale.
        public double DescMaxHeight { get {
            // Open means no limit. Folded means three times the scaled size of 19, plus 1.
            return descOpen ? double.PositiveInfinity : TextScaleMath.Size(19d, TextScale.Current) * 3d + 1d;
        } }
        public string DescToggleText { get { return Loc.Get(descOpen ? "desc.less" : "desc.more"); } }
        public ICommand DescToggleCmd { get { return new Cmd(() => DescOpen = !DescOpen); } }

        // --- labels --------------------------------------------------------

        public bool IsLabelled { get { return Labels.IsLabelled(Rec); } }
        public string LabelTip { get { return Labels.LabelTip(Rec); } }
        public bool CanLabel { get { return RecordLabels.Labelable(Rec); } }
        public bool ShowLabelButton { get { return CanLabel && !IsLabelled; } }
        public string LabelMenuText { get { return Loc.Get(IsLabelled ? "labels.menu.edit" : "labels.menu.add"); } }
        /// <summary>
        /// Opens the label dialog only when the record can be labelled and no other dialog is open.
        /// </summary>
        public ICommand LabelCmd { get { return new Cmd(() => Ed.Main.Dialog = new LabelNameVm(Ed.Main, Rec),
            () => CanLabel && Ed.Main.Dialog == null); } }
        /// <summary>
        /// Raises every label-dependent header property after a label is added or edited.
        /// </summary>
        public void RaiseLabels() {
            RaiseMany("Title", "Other", "HasOther", "IsLabelled", "LabelTip", "ShowLabelButton", "LabelMenuText");
        }

        // --- the in-game block ---------------------------------------------

        private InGameVm inGame;
        private bool inGameMade;
        /// Built on first use, for weapons, armor and items among the item prototypes; null when
        /// there is nothing to show.
        public InGameVm InGame {
            // inGameMade is never reset, so a failed or empty build stays null. Later language and
            // refresh changes act on the existing block through Relocalize and Rebuild.
            get {
                if (!inGameMade) {
                    inGameMade = true;
                    // Only weapons, armor and items in the ItemPrototypes group are tried.
                    if (Rec.Group == "ItemPrototypes" &&
                        (Rec.Kind == "weapon" || Rec.Kind == "armor" || Rec.Kind == "item")) {
                        // A block that reports Shown as false is discarded. A constructor
                        // exception is logged and leaves null.
                        try { InGameVm b = new InGameVm(this, Rec); inGame = b.Shown ? b : null; }
                        catch (Exception ex) { Log.Warn("in-game block: " + ex.Message); inGame = null; }
                    }
                }
                return inGame;
            }
        }
        /// <summary>
        /// Reading HasInGame builds the block if it does not exist yet.
        /// </summary>
        public bool HasInGame { get { return InGame != null; } }
        private BarOfferVm offer;
        private bool offerMade;

        /// A weapon's offer, found through its settings record; null for anything else.
        public BarOfferVm Offer {
            // Cached until ResetR2 or RefreshR2 clears offerMade.
            get {
                if (offerMade) return offer;
                offerMade = true;
                offer = null;
                // Needs a weapon, a non-null P and a settings record. Otherwise the offer stays
                // null.
                if (Rec.Kind == "weapon" && Ed.P != null) {
                    Record set = ZoneModStudio.Core.Present.InGame.SettingsOf(Ed.Gi, Rec);
                    BarOffer o = set == null ? null : ZoneModStudio.Core.Present.InGame.OfferFor(Ed.Gi, Ed.P, set);
                    offer = o != null ? new BarOfferVm { Offer = o, Card = this } : null;
                }
                return offer;
            }
        }

        /// Stacked in the compact layout at a text scale of 1.25 or more.
        public bool BarStacked { get { return Compact && TextScale.Current >= 1.25; } }

        // --- plot ------------------------------------------------------------

        public bool CanPlot { get {
            // Needs one of these three kinds and at least two plot fields for that kind.
            return (Rec.Kind == "weapon" || Rec.Kind == "armor" || Rec.Kind == "item")
                && ClassPlot.Fields(Rec.Kind).Count >= 2;
        } }
        public ICommand PlotCmd { get { return new Cmd(() =>
            Ed.Main.Dialog = new PlotVm(Ed.Main, Rec), () => CanPlot && Ed.Main.Dialog == null); } }

        // --- quest items ---------------------------------------------------

        private bool? quest;
        /// <summary>
        /// Computed on first read, then kept in the nullable field.
        /// </summary>
        public bool IsQuest { get { return quest ?? (quest = ZoneModStudio.Core.Present.QuestItem.Is(Ed.Gi, Rec)).Value; } }
        public string QuestText { get { return Loc.Get("quest.tag"); } }
        public string QuestTip { get { return Loc.Get("quest.tip"); } }

        // ---- reward plans ------------------------------------------------
        /// True for a card of the reward kind.
        public bool IsReward { get { return Card.Kind == "reward"; } }

        private RewardQuest RewardQuestOf {
            // Null for non-reward cards and for reward records with no quest.
            get { return !IsReward ? null : Rewards.All(Ed.Gi).QuestOf(Rec); }
        }

        /// The header caption of a reward record: its quest, and its variant where it has one.
        public string RewardKicker {
            get {
                // Cases: with no quest, the caption uses the record key. For an "other" quest with
                // a variant, it shows that variant's extra title. A numbered non-extra variant
                // shows with its number. Anything else shows as extra, with the variant's human
                // label when present.
                RewardQuest q = RewardQuestOf;
                RewardVariant row = q == null ? null : Rewards.All(Ed.Gi).VariantOf(Rec);
                string qt = q == null ? Rec.Key : q.Other
                    ? (row == null ? Loc.Get("rew.other") : RewardVariantVm.ExtraTitle(row))
                    : RewardQuestVm.TitleOf(q, Ed.Main.Technical);
                if (q != null && q.Other && row != null)
                    return Loc.F("rew.kicker.extra", qt);
                if (row != null && !row.Extra)
                    return Loc.F("rew.kicker", qt, row.Number);
                return Loc.F("rew.kicker.extra",
                    row != null && row.Human != null ? Loc.F("rew.extra.quest", qt, row.Human) : qt);
            }
        }

        /// The notes of a reward card, and a link back to its quest's rewards.
        public void AddRewardNotes() {
            // Does nothing for non-reward cards.
            if (!IsReward) return;
            // Inserted at index 0 so it leads every other note.
            Notes.Insert(0, new NoteVm { Kind = "flask", TextKey = "rew.m9" });
            Notes.Add(new NoteVm { Kind = "info", TextKey = "rew.card.note" });
            RewardQuest q = RewardQuestOf;
            // The quest is looked up once here. With no quest, null is passed to OpenRewards.
            Links.Add(new ActionVm("rew.allquest", () => Ed.Main.OpenRewards(q == null ? null : q.Prefix), "JumpRewards"));
        }

        /// The own-copy actions are offered for item prototypes only.
        public bool CanOwnShow { get { return Rec != null && Rec.Group == "ItemPrototypes"; } }
        public string OwnRefusal { get {
            // Non-item-prototype records get the kind refusal. Otherwise OwnDraft's refusal key is
            // used, and with none the text names what the copy will be.
            string why = CanOwnShow ? OwnDraft.Refusal(Ed.Gi, Rec) : "own.refuse.kind";
            string theirs = why == null ? OwnDonors.ClassOf(Ed.Gi, Rec) : null;
            return Loc.Get(why != null ? why : (theirs == "weapon" ? "wpn.make" : theirs == "ammo" ? "ammo.make" : "own.make"));
        } }
        /// The button names what the copy will be: a weapon, ammo, or anything else.
        public string OwnMakeLabel { get {
            string theirs = CanOwnShow ? OwnDonors.ClassOf(Ed.Gi, Rec) : null;
            return Loc.Get(theirs == "weapon" ? "wpn.make" : theirs == "ammo" ? "ammo.make" : "own.make");
        } }
        /// <summary>
        /// Runs only for item prototypes with no refusal, no open dialog, and a project that is
        /// either absent or not read-only.
        /// </summary>
        public ICommand OwnMakeCmd { get { return new Cmd(() => Ed.Main.OpenOwn(Rec),
            () => CanOwnShow && OwnDraft.Refusal(Ed.Gi, Rec) == null && Ed.Main.Dialog == null
                && (Ed.P == null || !Ed.P.ReadOnly)); } }

        /// <summary>
        /// With no refusal from WhereOps.AdditionRefusal, the text falls back to
        /// "own.where.vanilla".
        /// </summary>
        public string WhereRefusal { get { string why = CanOwnShow ? WhereOps.AdditionRefusal(Ed.Gi, Rec) : "own.refuse.kind"; return Loc.Get(why != null ? why : "own.where.vanilla"); } }
        public ICommand WhereCmd { get { return new Cmd(() => Ed.Main.OpenWhere(Rec),
            () => CanOwnShow && WhereOps.AdditionRefusal(Ed.Gi, Rec) == null && Ed.Main.Dialog == null
                && (Ed.P == null || !Ed.P.ReadOnly)); } }

        /// <summary>
        /// Offered only when EditorVm.RowSetOf finds a row set for the record.
        /// </summary>
        public bool CanOpenTable { get { return Ed.Gi != null && EditorVm.RowSetOf(Ed.Gi, Rec) != null; } }
        public ICommand OpenTableCmd { get { return new Cmd(() => Ed.OpenTable(EditorVm.RowSetOf(Ed.Gi, Rec), Rec),
            () => CanOpenTable && Ed.Main.Dialog == null); } }

        /// Offered wherever UpgradeSheetVm.UpgradeTargetOf finds an upgrade target.
        public bool CanUpgShow { get {
            string n, s;
            // The out values are not used; only the boolean result matters here.
            return Rec != null && Ed.Gi != null && UpgradeSheetVm.UpgradeTargetOf(Ed.Gi, Rec, out n, out s);
        } }
        public ICommand UpgMakeCmd { get { return new Cmd(() => Ed.Main.OpenUpgrade(Rec),
            () => CanUpgShow && Ed.Main.Dialog == null && (Ed.P == null || !Ed.P.ReadOnly)); } }
    }
}
