/*
 * View models behind a page's cards. NoteVm resolves localized note text from keys and optional
 * format arguments. StatVm projects one FieldRowVm as a summary stat, with a command that scrolls
 * the editor to that row. SectionVm groups a card record's field rows and describes other records
 * that share the section. Text properties are worked out through Loc on every read, so they follow
 * the current language. The table layout comes only from BuildLines, which has to run again
 * whenever Fields changes, because Lines is not updated by itself.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Present;
using ZoneModStudio.App.Ui;

namespace ZoneModStudio.App.Vm {
    public sealed class NoteVm : Bindable {
        /// <summary>
        /// When Args is null the key is a plain lookup; otherwise it is a format key filled from
        /// Args.
        /// </summary>
        public string Text => Args == null ? Loc.Get(TextKey) : Loc.F(TextKey, Args);
        public string Sub => SubKey == null ? null : (SubArgs == null ? Loc.Get(SubKey) : Loc.F(SubKey, SubArgs));
        public string TextKey;
        public object[] Args;
        public string SubKey;
        public object[] SubArgs;
        public string Kind = "info";
        /// <summary>
        /// Both "warn" and "caution" count as warnings, and Tone maps "warn" to "caution", so the
        /// view sees a single warning tone.
        /// </summary>
        public bool IsWarn => Kind == "warn" || Kind == "caution";
        public string Tone => Kind == "warn" ? "caution" : Kind;
        public bool TechOnly;
    }

    public sealed class StatVm : Bindable {
        public FieldRowVm Row;
        public CardVm Card;
        public string Label => Row.Label;
        public string Unit => Row.Unit;
        public bool HasUnit => !string.IsNullOrEmpty(Row.Unit);
        public string Value => Row.CurrentShown;
        public string Diff => Row.DiffText;
        public bool HasDiff => Row.HasDiff;
        /// <summary>
        /// For example, label "Damage", value "40" and diff "+5" give "Damage: 40 (+5)"; without a
        /// diff the bracket is left out.
        /// </summary>
        public string Automation => Label + ": " + Value + (HasDiff ? " (" + Diff + ")" : "");
        /// <summary>
        /// Each read creates a new Cmd, which asks the card's editor to scroll to this stat's row.
        /// </summary>
        public ICommand GoCmd => new Cmd(delegate { Card.Ed.RequestScroll(Row); });
    }

    public sealed class SectionVm : Bindable {
        public readonly ObservableCollection<FieldRowVm> Fields = new ObservableCollection<FieldRowVm>();
        public CardRecord Cr;
        public CardVm Card;
        public Record Main;
        public List<Record> Also = new List<Record>();
        public string NoteKey;
        public object[] NoteArgs;
        public string Note => NoteKey == null ? null : (NoteArgs == null ? Loc.Get(NoteKey) : Loc.F(NoteKey, NoteArgs));
        public bool HasNote => NoteKey != null;

        /// <summary>
        /// True when the normalized display name of any Also record differs from Main's in the
        /// current language; false when there is no Main or no Also.
        /// </summary>
        public bool AlsoWarn {
            get {
                if (Main == null) return false;
                string main = GameIndex.Normalize(Main.Display(Loc.I.Lang));
                foreach (Record a in Also) {
                    if (GameIndex.Normalize(a.Display(Loc.I.Lang)) != main) return true;
                }
                return false;
            }
        }

        /// <summary>
        /// The tone is "link" when names differ and "layers" when every shared record has Main's
        /// name.
        /// </summary>
        public string AlsoTone => AlsoWarn ? "link" : "layers";

        public string Header {
            get {
                // A magazine-extra section uses its record's own label when that label exists and
                // differs from the key; every other case uses the localized role name.
                if (Cr.Role == "magazine-extra") {
                    string label = Labels.Display(Cr.Record);
                    if (!string.IsNullOrEmpty(label) && label != Cr.Record.Key) {
                        return label;
                    }
                }
                return Loc.Get("ui.role." + Cr.Role);
            }
        }

        public string RefText {
            get {
                // The Group : Key reference appears only in technical mode; null hides it.
                if (!Card.Ed.Main.Technical) return null;
                return Cr.Record.Group + " : " + Cr.Record.Key;
            }
        }

        public string Layer => Labels.LayerTag(Cr.Record.Layer);
        public bool HasLayer => Cr.Record.Layer != "base";

        public bool Experimental {
            get {
                // An empty section is never experimental; otherwise every field must be
                // experimental.
                return Fields.Count > 0 && Fields.All(f => f.Experimental);
            }
        }

        public string ExperimentalTip {
            get {
                var first = Fields.FirstOrDefault(f => f.Experimental);
                return first == null ? null : FamilyTip(first.F.Gate);
            }
        }

        public static string FamilyTip(ZoneModStudio.Core.Proof.EditGate g) {
            // Without a gate or tag families this returns the generic tip. Otherwise it lists each
            // family's quoted, localized label, falling back to the raw family id when Gates knows
            // no such family.
            if (g == null || g.TagFamilies.Count == 0) return Loc.Get("gate.tag.tip.generic");
            var names = new List<string>();
            foreach (string fam in g.TagFamilies) {
                var gf = ZoneModStudio.Core.Proof.Gates.Family(fam);
                names.Add(Labels.Quoted(gf == null ? fam : gf.Label(Loc.I.Lang)));
            }
            return Loc.F("gate.tag.tip", string.Join(", ", names));
        }

        /// <summary>
        /// Uses what SameNameAncestor returns for Main, or Main when that is null; Labels.Role
        /// describes the other records relative to it.
        /// </summary>
        private Record Root => Card.Ed.Gi.SameNameAncestor(Main, Loc.I.Lang) ?? Main;

        /// <summary>
        /// Builds at most max entries. A record with no label of its own shows its key, a record
        /// named like Main shows its quoted label plus a role, and any other shows the quoted
        /// label; technical mode adds the key. For example, max 8 with 11 records gives 8 entries
        /// followed by the "more" text for 3.
        /// </summary>
        public string AlsoNames(int max) {
            var parts = new List<string>();
            Record root = Root;
            string mainLabel = GameIndex.Normalize(Main.Display(Loc.I.Lang));
            foreach (Record a in Also) {
                if (parts.Count >= max) break;
                string label = Labels.Display(a);
                string p;
                if (label == a.Key) {
                    p = a.Key;                             // no name
                } else if (GameIndex.Normalize(label) == mainLabel) {
                    p = Labels.Quoted(label) + " (" + Labels.Role(Card.Ed.Gi, a, root) + ")";
                } else {
                    p = Labels.Quoted(label);
                }
                if (Card.Ed.Main.Technical && label != a.Key) {
                    p += " · " + a.Key;
                }
                parts.Add(p);
            }
            string text = string.Join(", ", parts.ToArray());
            if (Also.Count > parts.Count) {
                text += " " + Loc.F("ui.inherit.more", Also.Count - parts.Count);
            }
            return text;
        }

        public string AlsoText {
            get {
                if (Also.Count == 0) return null;
                // The leading word depends on AlsoWarn, and the list is capped at eight names.
                return Loc.Get(AlsoWarn ? "ui.shared.others" : "ui.shared.same") + ": " + AlsoNames(8);
            }
        }

        public string DifferentNames {
            get {
                // Returns up to three distinct quoted names whose normalized display differs from
                // Main's; repeated quoted names are skipped.
                if (!AlsoWarn) return null;
                string main = GameIndex.Normalize(Main.Display(Loc.I.Lang));
                var names = new List<string>();
                foreach (Record a in Also) {
                    string n = Labels.Quoted(Labels.Display(a));
                    if (GameIndex.Normalize(a.Display(Loc.I.Lang)) != main
                        && !names.Contains(n) && names.Count < 3) {
                        names.Add(n);
                    }
                }
                return string.Join(", ", names.ToArray());
            }
        }

        public bool HasAlso => Also.Count > 0;
        public ObservableCollection<FieldRowVm> FieldList => Fields;
        public readonly ObservableCollection<StockLineVm> Lines = new ObservableCollection<StockLineVm>();
        public ObservableCollection<StockLineVm> LineList => Lines;
        /// <summary>
        /// Table layout applies when BuildLines produced any lines and list layout otherwise, so
        /// the two flags are always opposite.
        /// </summary>
        public bool IsTable => Lines.Count > 0;
        public bool IsList => Lines.Count == 0;

        public void BuildLines() {
            // Lines is cleared first, so a rebuild leaves no stale lines even when the guard below
            // returns early.
            Lines.Clear();
            // Lines are built only when every field has a definition whose id starts with
            // "stock."; otherwise Lines stays empty and the section uses list layout.
            if (Fields.Count == 0 || Fields.Any(f => f.F.Def == null
                || !f.F.Def.Id.StartsWith("stock.", StringComparison.Ordinal))) {
                return;
            }
            var keyed = new Dictionary<string, StockLineVm>(StringComparer.Ordinal);
            foreach (FieldRowVm row in Fields) {
                // Rows are grouped by Element, with null grouped as "", and lines keep the order
                // in which each element first appears. For example, elements A, B, A give two
                // lines, and A holds rows 1 and 3.
                string k = row.F.Element ?? "";
                StockLineVm line;
                if (!keyed.TryGetValue(k, out line)) {
                    line = new StockLineVm(Card);
                    keyed[k] = line;
                    Lines.Add(line);
                }
                line.Add(row);
            }
        }
    }
}
