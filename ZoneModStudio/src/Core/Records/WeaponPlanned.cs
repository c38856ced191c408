using System.Collections.Generic;
using ZoneModStudio.Core.Import3d;
using ZoneModStudio.Core.Model;

namespace ZoneModStudio.Core.Records
{
    /// <summary>A planned own weapon or round, with the parts prepared for it.</summary>
    public sealed class WeaponPlanned
    {
        public string RecordId;

        /// <summary>"gun" or "ammo".</summary>
        public string Class;

        public string Sid;
        public WeaponInfo Info;
        /// <summary>
        /// Caliber and DonorCaliber are separate fields; nothing here keeps them equal.
        /// </summary>
        public string Caliber;                    // round caliber (the pair's caliber)
        public string DonorCaliber;               // donor weapon caliber
        public OwnPlannedRoot Item;
        public OwnPlannedRoot Setup;
        public OwnPlannedRoot Attr;
        public OwnPlannedRoot Dmg;
        public OwnPlannedRoot Mag;
        public string OwnMag;
        public string GameMag;

        /// <summary>
        /// These lists are readonly and created with the object, so they are never null and are
        /// filled in place.
        /// </summary>
        public readonly List<WType> Types = new List<WType>();
        public string AmmoType;

        public readonly List<WElem> Offered = new List<WElem>();
        public readonly List<WElem> Builtins = new List<WElem>();
        public readonly List<WElem> Rails = new List<WElem>();
        public readonly List<string> PreUpgrades = new List<string>();
        public readonly List<string> OwnUpgrades = new List<string>();
        public readonly List<string> AmmoSetups = new List<string>();

        public string Projectile;
        public string Elem;

        /// <summary>
        /// Parsed donor config used when the model is built.
        /// </summary>
        public ModelCfg Model;                    // parsed donor config for model building

        public readonly List<OwnPlannedRoot> Meshes = new List<OwnPlannedRoot>();
        public readonly List<string> ModelNotes = new List<string>();

        // Muzzle device.
        public string DonorMuz;                   // the donor model's muzzle device, if it has one
        public Record DonorMuzRec;                // the record of that device
        public string OwnMuz;                     // own device SID
        public OwnPlannedRoot Muz;
    }
}
