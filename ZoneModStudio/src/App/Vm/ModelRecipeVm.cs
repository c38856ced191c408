/*
 * View-model rows for a model import sheet: capsule choices, game material options, part rows,
 * source material rows, pick rows, rig fit rows and report lines. Most rows hold an Owner sheet
 * and forward edits to it (SetTarget, ToggleSplit, SetFlip, PickImage, SetPickFile), reading state
 * from Owner.Draft when a getter runs rather than storing it. A capsule gets its current value and
 * its pick action through the Current and Pick delegates, which must be assigned before bindings
 * read it. After the owner changes state, Update re-raises every binding so getters are re-read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using ZoneModStudio.App.Ui;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Import3d;

namespace ZoneModStudio.App.Vm
{
    /// <summary>One choice shown as a capsule; clicking it picks it.</summary>
    public sealed class ModelChoiceVm : Bindable
    {
        public string Key;
        public string Group;
        public string Label { get; set; }
        public string Tip { get; set; }
        /// <summary>False greys the capsule.</summary>
        public bool Enabled { get; set; } = true;
        /// <summary>The capsule's truth. Reading it asks what is current.</summary>
        public bool Selected
        {
            // Computed on each read by invoking Current with an ordinal compare, so it throws if
            // Current was never assigned.
            get { return string.Equals(Current(), Key, StringComparison.Ordinal); }
            set
            {
                // Picks only when turning on an enabled capsule that is not already current. Raise
                // runs in every case, so the UI re-reads the getter and a refused change snaps
                // back.
                if (value && !Selected && Enabled) Pick(Key);
                Raise("Selected");
            }
        }
        /// <summary>
        /// For example, Group "shader" and Key "metal" give "shader:metal".
        /// </summary>
        public string AutoId { get { return Group + ":" + Key; } }
        public Func<string> Current;
        public Action<string> Pick;
        /// <summary>Every capsule may have moved.</summary>
        public void Update() { RaiseAll(); }
    }

    /// <summary>One of the game's own material/shader candidates.</summary>
    public sealed class ModelOptionVm
    {
        public string Code { get; set; }
        public string Label { get; set; }
        public override string ToString() => Label;
        public ICommand PickCmd { get; set; }
        public string AutoId { get { return "ModelOption:" + Code; } }
    }

    /// <summary>One part of the model: its name, size and the game material it maps to.</summary>
    public sealed class PartRowVm : Bindable
    {
        public ModelSheetVm Owner;
        public DraftPart P;
        public string Name { get { return P.Leaf; } }
        /// <summary>
        /// Depth is capped at 4 levels of 14 units: depth 2 gives 28, and depth 7 gives 56.
        /// </summary>
        public double Indent { get { return Math.Min(4, P.Depth) * 14; } }
        public Thickness IndentMargin { get { return new Thickness(Indent, 0, 8, 0); } }
        public readonly List<ModelOptionVm> Options = new List<ModelOptionVm>();
        public List<ModelOptionVm> OptionList { get { return Options; } }
        public ModelOptionVm Selected
        {
            // Null when the part's target code matches no option. The setter ignores null and the
            // current code, so a list refresh does not call SetTarget again.
            get { return Options.FirstOrDefault(o => o.Code == P.Target.Code); }
            set { if (value != null && value.Code != P.Target.Code) Owner.SetTarget(P.Node, value.Code); }
        }
        public string InheritText { get { return P.Inherited ? Loc.F("wmodel.parts.inherit", P.InheritFrom) : null; } }
        public string Tris { get { return Loc.F("wmodel.parts.tris", Fmt.Count(P.Tris)); } }
        /// <summary>
        /// An already split node stays enabled so the user can unsplit it.
        /// </summary>
        public bool CanSplit { get { return Owner.Draft != null && (Owner.Draft.CanSplit(P.Node) || Owner.Draft.Recipe.Split.Contains(P.Node)); } }
        public string SplitLabel { get { return Loc.Get(Owner.Draft != null && Owner.Draft.Recipe.Split.Contains(P.Node) ? "wmodel.parts.unsplit" : "wmodel.parts.split"); } }
        /// <summary>
        /// Each read builds a new command whose can-execute re-checks CanSplit.
        /// </summary>
        public ICommand SplitCmd { get { return new Cmd(() => Owner.ToggleSplit(P.Node), () => CanSplit); } }
        public ICommand PlayCmd { get { return new Cmd(() => Owner.Play(P.Node)); } }
        /// <summary>
        /// A true bool argument highlights this node. Any other argument passes null as the first
        /// value, with this node as the second.
        /// </summary>
        public ICommand HoverCmd { get { return new Cmd<object>(o => Owner.Highlight(o is bool && (bool)o ? P.Node : null, P.Node)); } }
        public string AutoId { get { return "ModelPart:" + P.Node; } }
    }

    /// <summary>One source material and the images and flip chosen for it.</summary>
    public sealed class MatRowVm : Bindable
    {
        public ModelSheetVm Owner;
        public DraftMaterial M;
        public string Title { get { return Loc.F("wmodel.mat.title", M.Name); } }
        private static string Hex(double[] c)
        {
            // Each 0..1 channel is scaled to 0..255, rounded and clamped. For example, {1, 0.5, 0}
            // gives 255, 128 and 0, which is "#FF8000". Only the first three entries are read.
            Func<double, int> b = j => Math.Max(0, Math.Min(255, (int)Math.Round(j * 255)));
            return "#" + b(c[0]).ToString("X2", CultureInfo.InvariantCulture)
                       + b(c[1]).ToString("X2", CultureInfo.InvariantCulture)
                       + b(c[2]).ToString("X2", CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// A null Base means no image file, so the flat colour is shown as hex.
        /// </summary>
        public string BaseText { get { return M.Base == null ? Loc.F("wmodel.mat.flat", Hex(M.BaseColor)) : Loc.F("wmodel.mat.fromfile", M.Base); } }
        public string NormalText { get { return M.Normal == null ? Loc.Get("wmodel.mat.flatplain") : Loc.F("wmodel.mat.fromfile", M.Normal); } }
        public string OrmText { get { return M.Orm == null ? Loc.Get("wmodel.mat.flatplain") : Loc.F("wmodel.mat.fromfile", M.Orm); } }
        public string Swatch { get { return Hex(M.BaseColor); } }
        public bool FlipGreen
        {
            get { return M.FlipGreen; }
            set
            {
                // The draft is updated and the owner touched before the row's own copy changes,
                // then the change is logged and raised.
                Owner.Draft.SetFlip(M.Index, value);
                Owner.Touch();
                M.FlipGreen = value;
                Log.Info("model sheet: material " + M.Index + " flip green " + (value ? "on" : "off"));
                Raise("FlipGreen");
            }
        }
        public ICommand PickBaseCmd { get { return new Cmd(() => Owner.PickImage(M.Index, "base")); } }
        public ICommand PickNormalCmd { get { return new Cmd(() => Owner.PickImage(M.Index, "normal")); } }
        public ICommand PickOrmCmd { get { return new Cmd(() => Owner.PickImage(M.Index, "orm")); } }
        public string AutoId { get { return "ModelMat:" + M.Index.ToString(CultureInfo.InvariantCulture); } }
    }

    /// <summary>One pick row.</summary>
    public sealed class ModelPickVm : Bindable
    {
        public ModelSheetVm Owner;
        public string Id;
        public string Label { get { return Loc.Get("wmodel.pick." + Id); } }
        public bool Done { get { return Owner.Draft != null && Owner.Draft.Pick(Id) != null; } }
        public bool Active { get { return Owner.ActivePick == Id; } }
        public string Mark { get { return Done ? "✓" : "○"; } }
        /// <summary>
        /// One-based position in ModelDraft.PickIds. An id that is not in the list gives 0.
        /// </summary>
        public string Number { get { return (Array.IndexOf(ModelDraft.PickIds, Id) + 1).ToString(CultureInfo.InvariantCulture); } }
        public string AutoId { get { return "ModelPick:" + Id; } }
        public ICommand ActivateCmd { get { return new Cmd(() => Owner.ActivatePick(Id)); } }
        /// <summary>
        /// Raw text the user types. A null set is stored as "".
        /// </summary>
        private string coords = "";
        public string Coords { get { return coords; } set { Set(ref coords, value ?? "", "Coords"); } }
        private string problem;
        public string Problem { get { return problem; } set { Set(ref problem, value, "Problem"); } }
        public ICommand SetCmd
        {
            get
            {
                return new Cmd(() =>
                {
                    // On a failed parse only Problem is set and the owner is not called. On
                    // success Problem is cleared before the coordinates are forwarded.
                    double[] m = ModelSheetVm.ParseCoords(coords);
                    if (m == null) { Problem = Loc.Get("wmodel.pick.bad"); return; }
                    Problem = null;
                    Owner.SetPickFile(Id, m);
                });
            }
        }
        public void FillCoords()
        {
            double[] set = Owner.Draft == null ? null : Owner.Draft.Pick(Id);
            // Writes the field without raising a change, so the new text shows only after Update.
            // Values use up to five decimals in Loc.Culture and are joined with "; ". With a
            // period decimal, {1.5, 0, 2.123456} becomes "1.5; 0; 2.12346".
            coords = set == null ? "" : string.Join("; ", set.Select(v => v.ToString("0.#####", Loc.Culture)).ToArray());
        }
        public void Update() { RaiseAll(); }
    }

    /// <summary>One row of the rig fit answer.</summary>
    public sealed class FitRowVm
    {
        public string Label { get; set; }
        public string Tone { get; set; }
        public string Value { get; set; }
        public string Line { get; set; }
        public string AutoId { get; set; }
    }

    /// <summary>One line of the model report.</summary>
    public sealed class ModelCheckLineVm
    {
        public string Text { get; set; }
        public string State { get; set; }
        public string AutoId { get; set; }
        /// <summary>
        /// "ok" maps to a check and good, and "bad" to a cross and bad. Any other State, including
        /// null, maps to a dot and caution.
        /// </summary>
        public string Mark { get { return State == "ok" ? "✓" : State == "bad" ? "✗" : "●"; } }
        public string Tone { get { return State == "ok" ? "good" : State == "bad" ? "bad" : "caution"; } }
        public string ActionLabel { get; set; }
        public ICommand ActionCmd { get; set; }
        /// <summary>
        /// True exactly when an ActionCmd is assigned.
        /// </summary>
        public bool HasAction { get { return ActionCmd != null; } }
    }
}
