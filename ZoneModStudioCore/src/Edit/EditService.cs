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
    /// <summary>What one set did to the project: the entries stored, the entries a set back to the
    /// game value removed, the game value itself and anything worth a warning.</summary>
    public sealed class SetResult
    {
        public string Vanilla;
        public readonly List<EditEntry> Added = new List<EditEntry>();
        public readonly List<EditEntry> Removed = new List<EditEntry>();
        public readonly List<string> Warnings = new List<string>();
    }

    /// <summary>
    /// One field set to one value, the way a person types it, through the same checks a batch
    /// of edits goes through (EditBatch); with inheritors, the records that inherit the field's
    /// game value are set along.
    /// </summary>
    public static class EditService
    {
        /// <summary>
        /// Sets a field from typed text: a number in the field's display unit, or a relative form
        /// (×2, ÷4, +15%). A relative form that cannot apply throws "rel:KIND[:LIMIT:VALUE]".
        /// </summary>
        public static SetResult Set(Project p, GameIndex gi, Record r, List<string> path, string fieldId, string text, bool inheritors)
        {
            CardField f = FieldOf(gi, r, path, fieldId);
            string conv = f.Def == null ? null : f.Def.Converter;
            double stored;
            RelativeInput rel = RelativeInput.Parse(text, f.Kind);
            if (rel != null && rel.Error != null)
                throw new ZmsException("rel:" + (rel.Error == "suggest" ? "suggest:" + rel.Suggest : rel.Error), null);
            if (rel != null && rel.PercentAbsolute)
                stored = ValueLexer.Scalar(f.Vanilla) + (double)rel.PercentValue;
            else if (rel != null)
            {
                RelativeResult res = Relative.Apply(rel, Relative.BaseOf(f.Vanilla, conv), f.Kind, conv,
                    f.Def == null ? null : f.Def.Min, f.Def == null ? null : f.Def.Max);
                if (res.Error != null)
                    throw new ZmsException("rel:" + res.Error + ":" + Num(res.Limit) + ":" + Num(res.Display), null);
                stored = res.Stored;
            }
            else
            {
                double shown; string code;
                if (!NumberInput.TryParse(text, f.Kind, out shown, out code)) throw new ZmsException(code ?? Codes.NotANumber, null);
                stored = conv != null ? NumberInput.FromDisplay(conv, shown) : shown;
            }
            string literal;
            try { literal = ValueLexer.Render(f.Kind, stored); }
            catch (ArgumentException) { throw new ZmsException(Codes.NotANumber, null); }
            return SetLiteral(p, gi, r, path, fieldId, literal, inheritors, null, f);
        }

        /// <summary>
        /// Sets a field to a literal already in the field's kind. The source, when given, is the
        /// record the value was taken from and is kept in the edit's origin.
        /// </summary>
        public static SetResult SetLiteral(Project p, GameIndex gi, Record r, List<string> path, string fieldId, string literal, bool inheritors, string source)
        {
            return SetLiteral(p, gi, r, path, fieldId, literal, inheritors, source, FieldOf(gi, r, path, fieldId));
        }

        // f is the field as FieldOf reads it, passed in by Set so it is read once.
        private static SetResult SetLiteral(Project p, GameIndex gi, Record r, List<string> path, string fieldId, string literal, bool inheritors, string source, CardField f)
        {
            var res = new SetResult { Vanilla = f.Vanilla };
            var origin = EditEntry.UserOrigin();
            if (source != null) origin["from"] = source;
            var items = new List<BatchItem> { new BatchItem { Record = r, Path = path, FieldId = fieldId, Literal = literal, Origin = origin } };
            if (inheritors)
                foreach (Record d in gi.Descendants(r))
                {
                    // Only inheritors that still hold the game value of the field follow it.
                    CfgNode t = d.Group == r.Group ? gi.Tree(d) : null;
                    CfgNode n = t == null ? null : t.Find(path);
                    if (n == null || n.Kids != null || n.Value != f.Vanilla) continue;
                    items.Add(new BatchItem { Record = d, Path = path, FieldId = fieldId, Literal = literal,
                        Origin = new JObject { ["type"] = "inheritor", ["of"] = r.Ref } });
                }
            var before = new List<EditEntry>();
            foreach (BatchItem it in items) before.Add(p.FindEdit(RecordCompare.KeyOf(it.Record, it.Path)));
            List<BatchOutcome> outs = EditBatch.Apply(p, gi, items);
            for (int i = 0; i < outs.Count; i++)
            {
                BatchOutcome o = outs[i];
                if (o.Status == EditBatch.Refused)
                {
                    // The field itself must take the value; an inheritor that cannot is only named.
                    if (i == 0) throw new ZmsException(o.Reason == "kind" || o.Reason == "precision" ? Codes.NotANumber : Codes.Refused, o.Reason);
                    res.Warnings.Add(o.Item.Record.Ref + ": " + o.Reason);
                }
                else if (o.Stored) res.Added.Add(o.Entry);
                else if (o.Status == EditBatch.RemovedNoop && before[i] != null) res.Removed.Add(before[i]);
            }
            double lo, hi;
            if (res.Added.Count > 0 && f.Census != null && f.Census.RangeFor(f.Kind, out lo, out hi)
                && (ValueLexer.Scalar(literal) < lo || ValueLexer.Scalar(literal) > hi))
                res.Warnings.Add(literal + " is outside the game range " + Num(lo) + ".." + Num(hi));
            return res;
        }

        /// <summary>Null when the literal is of the field's kind, else "kind".</summary>
        public static string LiteralProblem(string kind, string literal)
        {
            if (literal == null || (kind != "int" && kind != "float" && kind != "percent" && kind != "bool")) return "kind";
            return ValueLexer.Compatible(kind, literal) ? null : "kind";
        }

        /// <summary>
        /// A stock element's minimum and maximum count as the project stands, with the count being
        /// typed in place of its own side; null when the other side is not there.
        /// </summary>
        public static double[] MinMaxPair(Project p, Record r, CfgNode tree, string fieldId, IList<string> path, double current)
        {
            bool isMin = fieldId == "stock.min";
            FieldDef other = FieldCatalog.Get(isMin ? "stock.max" : "stock.min", r.Group);
            if (other == null || tree == null || path.Count == 0) return null;
            var op = new List<string>(path);
            op[op.Count - 1] = other.Path[other.Path.Count - 1];
            CfgNode n = tree.Find(op);
            if (n == null || n.Kids != null) return null;
            EditEntry e = p == null ? null : p.FindEdit(RecordCompare.KeyOf(r, op));
            double o;
            try { o = ValueLexer.Scalar(e != null ? e.Value : n.Value); } catch (FormatException) { return null; }
            return isMin ? new[] { current, o } : new[] { o, current };
        }

        private static CardField FieldOf(GameIndex gi, Record r, List<string> path, string fieldId)
        {
            CfgNode tree = gi.Tree(r);
            // A field the record lacks is set on the record from the value its parents hand down.
            CfgNode n = tree == null ? null : tree.Find(path) ?? Magazines.Inherited(gi, r, path);
            if (n == null || n.Kids != null) throw new ZmsException(Codes.NoSuchField, r.Ref + "/" + string.Join("/", path.ToArray()));
            var f = new CardField { Record = r, Path = path, Vanilla = n.Value,
                Def = fieldId != null ? FieldCatalog.Get(fieldId, r.Group) : FieldCatalog.ByPath(r.Group, path) };
            f.Census = gi.CensusFor(r.Group, path);
            f.Anchor = RecordCard.AnchorFor(tree, path);
            RecordCard.Classify(gi, f);
            return f;
        }

        private static string Num(double v) { return v.ToString("R", CultureInfo.InvariantCulture); }
    }
}
