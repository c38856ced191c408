using ZoneModStudio.Core.Model;

namespace ZoneModStudio.Core.Present
{
    /// <summary>What the inspector's new-bar line is offering, computed in the editor rather than on the
    /// panel, so what it claims and whether the button is pressable are the same judgement.</summary>
    public sealed class BarOffer
    {
        public Record Settings;
        /// <summary>
        /// The damage values before and after, next to the same offer in UI terms on OldUi and
        /// NewUi.
        /// </summary>
        public double OldDamage, NewDamage;
        public double OldUi, NewUi;
        /// <summary>The outer durability has reached its maximum.</summary>
        public bool Full;
        /// <summary>The key of the damage button's caption.</summary>
        public string DamageKey;
        /// <summary>The condition button this offer is worth a second look on, where one is open for it.
        /// A press points there (<see cref="Again"/>) rather than writing twice, and what was asked of
        /// it before is said in the panel's own words (<see cref="DismissKey"/>).</summary>
        public string BarKey;
        /// <summary>
        /// When set, a press points at the BarKey button already open, instead of writing the offer
        /// again.
        /// </summary>
        public bool Again;
        public string DismissKey;

        /// <summary>What the offer does; "follow" unless set otherwise.</summary>
        public string Kind = "follow";
    }
}
