using System;
using System.Collections.Generic;
using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Proof;

namespace ZoneModStudio.Core.Table {

    // One table cell. The cached cfg tree stays the read source (what a cell shows) and
    // the pending edit the write target, so the save commits only what changed and an
    // edit survives an export (the tree's text is tokenized when it is read).
    public sealed class TableCell {
        public Record Target;                     // null off the shared table
        public List<string> Path;
        public string Key;
        public string Game;
        public FieldDef Def;
        public string Kind;
        public bool Editable, Experimental;
        public string Lock;
        public EditGate Gate;
        public double? RangeMin, RangeMax;

        // The cells a pending edit is shared with, so one save can patch them all at once.
        public List<int> SharedRows;
        public int SharedBy = 1;

        // A read-only column's own value: its file, its name and this file's own text.
        public SourceValue Src;

        public string Converter { get { return Def == null ? null : Def.Converter; } }
        public string FieldId { get { return Def == null ? null : Def.Id; } }

        public double? GameDisplay { get { return CellText.DisplayOf(Game, Kind, Converter); } }
        public double? Display(string literal) { return CellText.DisplayOf(literal, Kind, Converter); }

        /// <summary>
        /// The shallow copy shares Path, Def and Gate with the original cell; the copy is never
        /// editable.
        /// </summary>
        public TableCell ForSource(SourceValue v) {
            var c = (TableCell)MemberwiseClone();
            c.Editable = false;
            c.Src = v;
            return c;
        }
    }

    // Every table's own tree cache. A game index serves every table of a game.
    public sealed class TreeCache {
        private readonly GameIndex gi;
        private readonly Dictionary<int, CfgNode> trees = new Dictionary<int, CfgNode>();
        public TreeCache(GameIndex index) { gi = index; }
        public CfgNode Of(Record r) {
            // The parse runs outside the lock so a slow file does not block other lookups, and two
            // threads may both parse one record, with the last write kept.
            CfgNode t; lock (trees) { if (trees.TryGetValue(r.Id, out t)) return t; }
            try { t = gi.Tree(r); } catch (Exception) { t = null; }    // a broken file is its row's own empty cell
            // A null from a failed parse is cached as well, so a broken file is not parsed again.
            lock (trees) trees[r.Id] = t;
            return t;
        }
    }
}
