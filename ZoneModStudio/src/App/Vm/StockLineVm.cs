/*
 * Groups the field rows of one stock entry and picks out the min, max and chance rows by
 * definition id as they are added. Any change on a row re-raises the derived properties, so the
 * whole line refreshes. The reset command passes every changed row's key to the card's editor in
 * one call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace ZoneModStudio.App.Vm
{
    // One "Name N to N% chance" line. Min/Max/Chance are the usual FieldRowVms.
    public sealed class StockLineVm : Ui.Bindable
    {
        readonly CardVm card;
        public List<FieldRowVm> Rows { get; } = new List<FieldRowVm>();
        public StockLineVm(CardVm card) { this.card = card; }

        public FieldRowVm Min { get; private set; }
        public FieldRowVm Max { get; private set; }
        public FieldRowVm Chance { get; private set; }

        public void Add(FieldRowVm r)
        {
            Rows.Add(r);
            // Rows with any other id still join Rows. A later row with a repeated id replaces the
            // earlier one in its slot.
            switch (r.F.Def.Id)
            {
                case "stock.min": Min = r; break;
                case "stock.max": Max = r; break;
                case "stock.chance": Chance = r; break;
            }
            r.PropertyChanged += (s, e) => RaiseMany("IsChanged", "Problem", "HasProblem", "ProblemIsError", "Name");
        }

        public bool HasMin => Min != null;
        public bool HasMax => Max != null;
        public bool HasChance => Chance != null;

        /// <summary>
        /// This needs at least one added row, because an empty Rows throws here.
        /// </summary>
        public string Name => Rows[0].Element ?? Rows[0].Label;

        public bool IsChanged => Rows.Any(r => r.IsChanged);

        public string Problem
        {
            get
            {
                // Errors win over warnings. For example, an error on the second row is shown
                // before a warning on the first.
                foreach (var r in Rows) if (r.HasError) return r.Label + ": " + r.Error;
                foreach (var r in Rows) if (r.HasWarning) return r.Warning;
                return null;
            }
        }

        public bool HasProblem => Problem != null;

        public bool ProblemIsError => Rows.Any(r => r.HasError);

        public string ResetTip => Ui.Loc.F("ui.stock.reset.tip", Name);

        public System.Windows.Input.ICommand ResetCmd => new Ui.Cmd(() =>
        {
            var changed = Rows.Where(r => r.IsChanged).ToList();
            bool one = changed.Count == 1;
            // A label and original value are passed only when exactly one row changed. With two or
            // more changed rows, both are null.
            card.Ed.ResetKeys(changed.Select(r => r.Key).ToList(), one ? Name + " — " + changed[0].Label.ToLower(Ui.Loc.Culture) : null, one ? changed[0].Original : null);
        }, () => IsChanged);
    }
}
