using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using ZoneModStudio.App.Ui;

namespace ZoneModStudio.App.Vm
{
    /// <summary>
    /// One option of a picker: its id, its label and whether it is the chosen one.
    /// </summary>
    public sealed class OptionVm : Bindable
    {
        private readonly PickerVm owner;
        private readonly System.Func<string> label;

        public OptionVm(PickerVm owner, string id, System.Func<string> label)
        {
            this.owner = owner;
            Id = id;
            this.label = label;
        }

        public string Id { get; private set; }
        public string Label { get { return label(); } }

        /// <summary>
        /// Chosen compares against SelectedId on every read. Its change is announced only through
        /// the owner's RaiseShown.
        /// </summary>
        public bool Chosen { get { return owner.SelectedId == Id; } }

        /// <summary>The check mark, present only on the chosen option.</summary>
        public Geometry Glyph
        {
            get { return Chosen && Application.Current != null
                            ? Application.Current.TryFindResource("I.Check") as Geometry : null; }
        }

        /// <summary>
        /// The pick goes through Select, so picking the option that is already chosen does nothing.
        /// </summary>
        public System.Windows.Input.ICommand PickCmd { get { return new Cmd(delegate { owner.Select(Id); }); } }
    }

    /// <summary>
    /// A named list of options of which one is selected; a change of selection is
    /// passed on to the handler given at construction.
    /// </summary>
    public sealed class PickerVm : Bindable
    {
        private readonly System.Func<string> name;
        private readonly System.Action<string> changed;
        private string selected;

        public PickerVm(string automationId, System.Func<string> name,
                        System.Action<string> changed)
        {
            AutomationId = automationId;
            this.name = name;
            this.changed = changed;
        }

        public readonly ObservableCollection<OptionVm> Options = new ObservableCollection<OptionVm>();
        public ObservableCollection<OptionVm> OptionList { get { return Options; } }

        public string AutomationId { get; private set; }
        public string Name { get { return name(); } }
        public void Add(string id, System.Func<string> label) { Options.Add(new OptionVm(this, id, label)); }

        public string SelectedId { get { return selected; } }

        /// <summary>Sets the selection without calling the change handler.</summary>
        public void SetQuiet(string id) { selected = id; RaiseShown(); }

        public void Select(string id)
        {
            // Re-selecting the current id neither raises anything nor calls the handler.
            if (selected == id) return;
            selected = id;
            // The shown state is raised before the handler runs; the handler call must stay
            RaiseShown();
            // last. A handler that reads SelectedId, or anything it raises from saving the
            // change, must never see the old value.
            if (changed != null) changed(id);
        }

        private void RaiseShown()
        {
            RaiseMany("SelectedLabel", "Automation");
            // Every option is raised so that the old choice and the new one both update Chosen and
            // Glyph.
            foreach (OptionVm o in Options) o.RaiseAll();
        }

        public string SelectedLabel
        {
            get
            {
                OptionVm o = Options.FirstOrDefault(x => x.Id == selected);
                // When nothing is selected, or the selected id is not among the options, the
                // "none" label is shown.
                return o != null ? o.Label : Loc.Get("ingame.none");
            }
        }

        public string Automation { get { return Name + ": " + SelectedLabel; } }
        public bool HasMany { get { return Options.Count > 1; } }

        public void Relocalize()
        {
            // The names and labels are functions, so raising everything is enough to re-read them
            // in the new language.
            RaiseAll();
            foreach (OptionVm o in Options) o.RaiseAll();
        }
    }
}
