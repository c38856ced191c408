using ZoneModStudio.App.Ui;
using ZoneModStudio.Core.Check;
using ZoneModStudio.Core.Present;

namespace ZoneModStudio.App.Vm
{
    /// <summary>
    /// One edit of an installed mod on the patch-log sheet: what the game's log says became of it,
    /// with the values it read.
    /// </summary>
    public sealed class ProofRowVm : Bindable
    {
        public EditProof P { get; set; }
        /// <summary>The record and field, as a person reads them.</summary>
        public string Name { get; set; }
        /// <summary>The mod's name is shown when the sheet lists more than one mod.</summary>
        public bool ShowMod { get; set; }

        public StatusKind Kind { get { return P.Status; } }
        public string KindText { get { return StatusKinds.Word(P.Status, Loc.I.Lang); } }
        public string ModName { get { return ShowMod ? P.Mod.Title ?? P.Mod.ModName : null; } }

        /// <summary>Why the row has its mark, with the values and the file the log named.</summary>
        public string Detail
        {
            get
            {
                if (P.Reason == null) return null;
                string key = "plog.why." + P.Reason;
                return Loc.Has(key) ? Loc.F(key, P.Old ?? "", P.New ?? "", P.OtherValue ?? "", P.OtherFile ?? P.FileName ?? "") : P.Reason;
            }
        }
        public bool HasDetail { get { return Detail != null; } }

        /// <summary>The row as one line of the copied answer.</summary>
        public string CopyText { get { return Name + (ShowMod ? " · " + ModName : "") + (HasDetail ? " · " + Detail : ""); } }
    }
}
