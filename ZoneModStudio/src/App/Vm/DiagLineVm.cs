using System.Collections.ObjectModel;
using System.Linq;
using ZoneModStudio.App.Ui;
using ZoneModStudio.Core.Check;

namespace ZoneModStudio.App.Vm
{
    /// <summary>
    /// One diagnosis line. The status tone and text live on it as plain props, while the
    /// actions go into an ObservableCollection<ActionVm> exposed as ActionList for the UI.
    /// </summary>
    public sealed class DiagLineVm : Bindable
    {
        public readonly ObservableCollection<ActionVm> Actions = new ObservableCollection<ActionVm>();
        public DiagnosisLine Line;
        public CheckWizardVm W;
        public string Tone => Line.Tone;
        /// <summary>
        /// Args are boxed into an object array so Loc.F receives them as separate format arguments.
        /// </summary>
        public string Text => Loc.F(Line.Key, Line.Args.Cast<object>().ToArray());

        /// <summary>
        /// Why it reached its verdict: numbered reasons under the line.
        /// Null when there are none.
        /// </summary>
        public string Sub
        {
            get
            {
                // Returning null rather than an empty string lets the view hide the reasons block.
                if (Line.Reasons.Count == 0) return null;
                var n = 1;
                var rows = new System.Collections.Generic.List<string>();
                // Reasons are numbered from 1 in the order Line.Reasons yields them, each as
                // number, two spaces, then its localized text, e.g. "1  ...", "2  ...".
                foreach (var k in Line.Reasons) rows.Add(n++ + "  " + Loc.Get(k));
                return Loc.Get("check.reasons") + "\n" + string.Join("\n", rows.ToArray());
            }
        }

        public ObservableCollection<ActionVm> ActionList => Actions;
        /// <summary>
        /// Read when bound; adding to Actions raises no change notice for this property.
        /// </summary>
        public bool HasActions => Actions.Count > 0;
    }
}
