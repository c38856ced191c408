using System.Windows.Input;
using ZoneModStudio.App.Ui;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Records;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.App.Vm
{
    /// <summary>A vanilla place anyone can hide things in.</summary>
    public sealed class KnownPlaceVm : Bindable
    {
        public KnownPlace P;
        public StashSheetVm Owner;
        public string Name { get; set; }
        public string Line { get; set; }

        public ICommand PickCmd => new Cmd(() => Owner.PickPlace(this), null);
    }

    /// <summary>One container the stash can be placed in.</summary>
    public sealed class StashContainerVm : Bindable
    {
        public string Id;
        public StashSheetVm Owner;
        public string Label => Loc.Get(StashContainers.LabelKey(Id));
        public string Note => Loc.Get(StashContainers.Tested(Id) ? "stash.c.tested" : "stash.c.untested");
        public bool Untested => !StashContainers.Tested(Id);

        public bool Selected
        {
            get => Owner.Container == Id;
            // Clearing is ignored; a container is deselected only when another one is selected,
            // and Update then refreshes the binding.
            set { if (value) Owner.Container = Id; }
        }

        public string AutoId => "StashContainer:" + Id;
        public void Update() => Raise("Selected");
    }

    /// <summary>One item of the loadout on the current page.</summary>
    public sealed class StashItemRowVm : Bindable
    {
        public StashItem It;
        public StashSheetVm Owner;
        string count;

        public StashItemRowVm(StashSheetVm o, StashItem it)
        {
            Owner = o; It = it;
            // Invariant culture keeps the shown digits free of locale-specific formatting.
            count = it.Count.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        public string Name => StashOps.ItemName(Owner.Gi, Owner.ProjectOrNull, It, Loc.I.Lang);

        /// <summary>Mine, or vanilla – shown differently so a modder can see at a glance
        /// which rows their own project is going to change.</summary>
        public bool Mine => It.RecordId != null;

        public string Tech => It.RecordId ?? It.Sid;

        public string Count
        {
            get => count;
            set
            {
                // Null becomes empty text. Set returns false for unchanged text, so retyping the
                // same value neither re-validates nor marks the page changed.
                if (!Set(ref count, value ?? "")) return;
                int n = OwnUi.ParseInt(count, out bool ok);
                // The conditional widens n to long, so the stored count is always a long;
                // unparseable text is stored as 0, which Problem reports as bad rather than
                // keeping the previous number.
                It.Raw["count"] = ok ? n : 0L;
                RaiseMany("Problem", "HasProblem");
                Owner.ContentChanged();
            }
        }

        /// <summary>A count outside 1..999 is rejected; more than five of a weapon is
        /// flagged rather than silently clamped.</summary>
        public string Problem
        {
            get
            {
                int n = OwnUi.ParseInt(count, out bool ok);
                if (!ok || n < 1 || n > 999)
                    return Loc.Get("stash.count.bad");
                // Counts 1 to 5 return before IsWeapon, so the kind lookup runs only for counts 6
                // to 999.
                if (n <= 5 || !IsWeapon) return null;
                return Loc.Get("stash.count.weapon");
            }
        }

        /// <summary>A project record is judged on its own class, a vanilla item on its
        /// vanilla kind.</summary>
        bool IsWeapon
        {
            get
            {
                if (It.RecordId != null)
                {
                    // Without an open project a project record cannot be found, so it never counts
                    // as a weapon.
                    var r = Owner.ProjectOrNull == null ? null : Owner.ProjectOrNull.FindRecord(It.RecordId);
                    return r != null && r.Str("class") == "weapon";
                }
                return StashOps.ItemKind(Owner.Gi, StashOps.VanillaItem(Owner.Gi, It.Sid)) == "weapon";
            }
        }

        /// <summary>Problem and HasProblem are the same predicate.</summary>
        public bool HasProblem => Problem != null;

        public string AutoId => "StashItem:" + Tech;

        public ICommand RemoveCmd => new Cmd(() => Owner.RemoveItem(this), null);
    }

    /// <summary>One search hit, already worked out.</summary>
    public sealed class StashHitVm : Bindable
    {
        public StashSheetVm Owner;
        public string RecordId;             // null = vanilla
        public Record R;

        public string Name { get; set; }
        public string Line { get; set; }
        public bool Mine { get; set; }
        /// <summary>
        /// A vanilla hit has no RecordId and falls back to its record key.
        /// </summary>
        public string Tech => RecordId ?? R.Key;

        public string Automation => Name + ". " + Line;

        public ICommand PickCmd => new Cmd(() => Owner.AddHit(this), null);
    }
}
