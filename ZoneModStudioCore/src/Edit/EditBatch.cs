using System;
using System.Collections.Generic;
using System.Globalization;
using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Edit
{
    /// <summary>
    /// One point edit of a batch: a typed literal with no unit handling — the caller's literal is
    /// the file's number, whatever the unit is called.
    /// </summary>
    public sealed class BatchItem
    {
        public Record Record;
        public List<string> Path;
        public string FieldId;
        public string Literal; // already in the field's kind
        public JObject Origin;
        // Opt-in: authored disabled, filed under the parked pool.
        public bool Park;
        public string ParkReason, ParkNote;
        // Opt-in: allow an out-of-limit literal or an edit of a gate-only field, parked under that pool.
        public string ParkOnLimit;
        public bool ParkOnGate;
        public object Tag;
    }

    public sealed class BatchOutcome
    {
        public BatchItem Item;
        /// <summary>added, replaced, removed-noop, refused (locked field), ok (dry run).</summary>
        public string Status;
        public string Reason;
        public EditEntry Entry;
        public string Vanilla;  // the pre-edit literal, when known
        public string Written;  // the new literal
        public bool Parked;
        public bool Stored { get { return Status == EditBatch.Added || Status == EditBatch.Replaced; } }
    }

    public static class EditBatch
    {
        public const string Added = "added";
        public const string Replaced = "replaced";
        public const string RemovedNoop = "removed-noop";
        public const string Refused = "refused";

        public static List<BatchOutcome> Apply(Project p, GameIndex gi, IList<BatchItem> items)
        {
            if (p.ReadOnly) throw new ZmsException("E22", "project is read-only", null);
            List<BatchOutcome> outcomes = new List<BatchOutcome>(items.Count);
            // Parsed trees are cached per record id so that several items on one record parse it
            // only once.
            Dictionary<int, CfgNode> trees = new Dictionary<int, CfgNode>();
            foreach (BatchItem it in items) outcomes.Add(One(p, gi, it, trees));
            // The project is stamped only if at least one item was actually stored; refusals and
            // no-ops leave the stamp alone.
            if (outcomes.Exists(o => o.Stored)) p.StampGame(gi);
            return outcomes;
        }

        public static string Refusal(GameIndex gi, EditEntry e)
        {
            // Any missing part of the entry maps to "record"; null means the entry would pass.
            if (gi == null || e == null || e.Raw.Arr("path") == null || e.Value == null) return "record";
            string bin = e.Bin;
            if (bin == null || !bin.EndsWith(".cfg.bin", StringComparison.Ordinal)
                || bin.Length <= ".cfg.bin".Length || e.Root == null || e.Pack == null) return "record";
            Record rec = gi.Get(e.Layer, e.Group, e.Root);
            if (rec == null) return "record";
            string literal = e.Value.Trim();
            // Percent entries may be stored without the sign, while the literal check expects it.
            if (e.Kind == "percent" && !literal.EndsWith("%", StringComparison.Ordinal)) literal += "%";
            try
            {
                BatchItem it = new BatchItem { Record = rec, Path = e.Path,
                    FieldId = e.Raw.Str("fieldId"), Literal = literal };
                // Runs as a dry run: a null project means nothing is stored or removed.
                BatchOutcome o = One(null, gi, it, new Dictionary<int, CfgNode>());
                // Cast and format failures thrown during validation are turned into the "field"
                // and "kind" reasons below.
                return o.Status == Refused ? (o.Reason ?? "locked") : null;
            }
            catch (InvalidCastException) { return "field"; }
            catch (FormatException) { return "kind"; }
        }

        /// <summary>A dry run of one item: the outcome it would have, nothing stored.</summary>
        public static BatchOutcome Check(GameIndex gi, BatchItem item, Dictionary<int, CfgNode> trees)
        {
            return One(null, gi, item, trees);
        }

        private static BatchOutcome Refuse(BatchItem it, string why, string vanilla = null)
        {
            return new BatchOutcome { Item = it, Status = Refused, Reason = why, Vanilla = vanilla };
        }

        /// <summary>
        /// Validates one item against the field's kind and limits and, given a project, stores it;
        /// with no project it is a dry run. A literal whose shortest round-trip is a different
        /// double is "precision".
        /// </summary>
        private static BatchOutcome One(Project p, GameIndex gi, BatchItem it, Dictionary<int, CfgNode> trees)
        {
            Record rec = it.Record;
            if (rec == null || it.Path == null || it.Path.Count == 0) return Refuse(it, "record", null);
            CfgNode tree;
            if (!trees.TryGetValue(rec.Id, out tree)) trees[rec.Id] = tree = gi.Tree(rec);
            if (tree == null) return Refuse(it, "record", null);
            // A leaf the record lacks is read from its parents: the edit adds it to the record.
            CfgNode node = tree.Find(it.Path) ?? Magazines.Inherited(gi, rec, it.Path);
            // Only leaf nodes can be edited; a node with children is a section.
            if (node == null || node.Kids != null) return Refuse(it, "field", null);
            FieldDef def = it.FieldId == null ? null : FieldCatalog.Get(it.FieldId, rec.Group);
            // Classify from the same ground truth the card uses.
            CardField cf = new CardField { Def = def, Record = rec, Path = new List<string>(it.Path), Vanilla = node.Value };
            cf.Census = gi.CensusFor(rec.Group, it.Path);
            cf.Anchor = RecordCard.AnchorFor(tree, it.Path);
            RecordCard.Classify(gi, cf);
            bool park = it.Park;
            string parkReason = it.ParkReason, parkNote = it.ParkNote;
            if (!cf.Editable)
            {
                bool gated = cf.Lock != null && cf.Lock.StartsWith("gate:", StringComparison.Ordinal);
                // A gate lock can be overridden only by parking; any other lock is refused
                // outright.
                if (gated && (it.ParkOnGate || park))
                {
                    park = true;
                    // Reasons the caller supplied for an explicit Park win over the generated
                    // "gate" reason and gate note.
                    parkReason = it.Park ? parkReason : "gate";
                    parkNote = it.Park ? parkNote : cf.Lock.Substring("gate:".Length);
                }
                else return Refuse(it, cf.Lock ?? "locked", node.Value);
            }
            if (it.Literal == null || EditService.LiteralProblem(cf.Kind, it.Literal.Trim()) != null)
                return Refuse(it, "kind", node.Value);
            double assigned;
            try { assigned = ValueLexer.Scalar(it.Literal.Trim()); }
            catch (FormatException) { return Refuse(it, "kind", node.Value); }
            // One finiteness test decides refusal AND int-ness below, whatever the limits say —
            // IsInfinity alone lets NaN through the limit comparisons and the cast-back test.
            if (double.IsNaN(assigned) || double.IsInfinity(assigned))
                return Refuse(it, "kind", node.Value);
            // Example: 3.5 or 3e10 for an int field is refused as "kind".
            if (cf.Kind == "int"
                && (assigned != Math.Floor(assigned) || assigned > int.MaxValue || assigned < int.MinValue))
                return Refuse(it, "kind", node.Value);
            // Bounds are inclusive: a value equal to Min or Max is accepted.
            bool outOfLimit = (def != null && def.Converter == "rpm" && assigned <= 0) // a non-positive rpm value
                || (def != null && def.Min.HasValue && assigned < def.Min.Value)
                || (def != null && def.Max.HasValue && assigned > def.Max.Value);
            if (outOfLimit)
            {
                if (it.ParkOnLimit == null && !park) return Refuse(it, "limit", node.Value);
                // An item that is already parked keeps its own reason; the limit only forces
                // parking when nothing else did.
                if (!park) { park = true; parkReason = it.ParkOnLimit; parkNote = "limit"; }
            }
            string literal;
            try { literal = ValueLexer.Render(cf.Kind, assigned); }
            catch (ArgumentException) { return Refuse(it, "kind", node.Value); }
            // The assigned double must BE the literal: the lexer renders the shortest text that
            // round-trips, so a value that does not parse back to the same double cannot be stored
            // exactly — catching this here turns a corrupting edit into a refusal.
            if (ValueLexer.Scalar(literal) != assigned) return Refuse(it, "precision", node.Value);
            if (p == null) return new BatchOutcome { Item = it, Status = "ok", Vanilla = node.Value, Written = literal, Parked = park };
            // The pool key of the entry about to land.
            string key = rec.Pack + "|" + rec.Bin + "|" + rec.Key + "|" + string.Join("/", it.Path);
            // Equality compares numbers, not text, so "1.0" written over a vanilla "1" is a no-op.
            if (assigned == ValueLexer.Scalar(node.Value))
            {
                // Round-trip equals the vanilla value: nothing to store. A live pool row goes as a
                // plain remove.
                if (!park) p.RemoveFrom("edits", key);
                return new BatchOutcome { Item = it, Status = RemovedNoop, Vanilla = node.Value, Written = literal };
            }
            string pool = park ? "disabledEdits" : "edits";
            // The pool key is the same for both pools, so an existing row keeps its id and reports
            // Replaced instead of Added.
            EditEntry dup = p.Find(pool, key);
            EditEntry e = EditEntry.Create(dup != null ? dup.Id : p.ReserveEditId(), rec, it.Path, cf.Kind, assigned, node.Value,
                it.FieldId, cf.Anchor, gi.BinSha256(rec.Layer, rec.Group), it.Origin);
            if (park) Switches.Mark(e.Raw, parkReason, parkNote);
            p.UpsertIn(pool, e);
            return new BatchOutcome { Item = it, Status = dup != null ? Replaced : Added, Entry = e,
                Vanilla = node.Value, Written = literal, Parked = park };
        }

        public static string Literal(double value, string kind)
        {
            return ValueLexer.Render(kind, value);
        }

        public static string Invariant(double v)
        {
            // Full round-trip precision, invariant culture.
            return v.ToString("R", CultureInfo.InvariantCulture);
        }
    }
}
