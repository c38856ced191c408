using System.Collections.Generic;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Present;

namespace ZoneModStudio.Core.Edit
{
    /// <summary>
    /// "Make like..." sets A's values to those of B: one write per
    /// difference, each through EditService.SetLiteral, so the ordinary
    /// edit checks apply and nothing here writes a cfg byte itself.
    ///
    /// Each write is separate, so one may fail while the rest succeed;
    /// the result is reported per field.
    /// </summary>
    public sealed class MakeLikeRow
    {
        public CompareRow Row;
        public bool Checked;
        public bool Enabled;
        /// <summary>
        /// Reason holds "edited" for an enabled row whose A field was already edited, and is null
        /// for a plain enabled change.
        /// </summary>
        public string Reason; // same | edited | onlyA | onlyB | shared | blocked | readonly | kind
        public bool Tagged;
        public PreviewRow Preview;
        public readonly List<Record> Reaches = new List<Record>();
    }

    public sealed class MakeLikePlan
    {
        public RecordCompare Compare;
        public readonly List<MakeLikeRow> Rows = new List<MakeLikeRow>();
        public int InheritorCount;
        /// <summary>How many records inherit A under the same name.</summary>
        public int SameNameInheritors;
        public bool Inheritors;

        public int CheckedCount
        {
            get
            {
                int n = 0;
                // Only rows both checked and enabled count; a checked row that is disabled is
                // never applied.
                foreach (MakeLikeRow m in this.Rows) if (m.Checked && m.Enabled) n++;
                return n;
            }
        }

        public static MakeLikePlan Build(GameIndex gi, Project p, RecordCompare c, string lang)
        {
            MakeLikePlan plan = new MakeLikePlan { Compare = c };
            foreach (CompareRow r in c.Rows)
            {
                MakeLikeRow m = new MakeLikeRow { Row = r };
                m.Preview = new PreviewRow
                {
                    Key = r.A == null ? null : RecordCompare.KeyOf(r.A.Record, r.A.Path),
                    FieldId = r.FieldId,
                    Now = r.ACurrent, WillBe = r.BCurrent, Original = r.A == null ? null : r.A.Vanilla,
                };

                // Equality is tested before the problem code, so equal rows report "same" even
                // when they also carry a problem.
                if (r.Equal)
                {
                    m.Enabled = false; m.Reason = "same";
                    m.Preview.Class = "noop"; // already the same
                }
                else if (r.Problem != null)
                {
                    m.Enabled = false; m.Reason = r.Problem; // onlyA | onlyB | shared | blocked | readonly | kind
                    m.Preview.Class = "disabled";
                }
                else
                {
                    m.Enabled = true;
                    // Already-edited fields start unchecked so existing edits are not overwritten
                    // unless the user opts in.
                    m.Checked = !r.AEdited; // fields A has already edited start unchecked
                    m.Reason = r.AEdited ? "edited" : null;
                    m.Preview.Class = "change";
                }
                if (r.A != null)
                {
                    m.Tagged = r.A.Experimental;
                    // A locked gate shows as failed ahead of the experimental tag.
                    m.Preview.Gate = r.A.Gate != null && r.A.Gate.Locked ? "failed"
                        : m.Tagged ? "experimental" : null;

                    foreach (CardRecord cr in c.CardA.Records)
                        if (ReferenceEquals(cr.Record, r.A.Record)) m.Reaches.AddRange(cr.SharedWith);
                }

                plan.Rows.Add(m);
            }
            plan.InheritorCount = c.CardA.Inheritors.Count;
            plan.SameNameInheritors = gi.SameNameInheritors(c.A, lang).Count;
            // Inheritors is driven by same-name inheritors only, not by InheritorCount.
            plan.Inheritors = plan.SameNameInheritors > 0;
            return plan;
        }

        /// <summary>Runs only the checked and enabled rows, writing B's value
        /// into A's field for each.</summary>
        public List<SetResult> Apply(Project p, GameIndex gi)
        {
            List<SetResult> outResults = new List<SetResult>();
            foreach (MakeLikeRow m in this.Rows)
            {
                // Rows without an A field are skipped even if marked checked, since there is
                // nowhere to write.
                if (!m.Checked || !m.Enabled || m.Row.A == null) continue;
                outResults.Add(EditService.SetLiteral(p, gi, m.Row.A.Record, m.Row.A.Path, m.Row.FieldId, m.Row.BCurrent,
                    this.Inheritors && ReferenceEquals(m.Row.A.Record, this.Compare.A), this.Compare.B.Ref));
            }
            return outResults;
        }
    }
}
