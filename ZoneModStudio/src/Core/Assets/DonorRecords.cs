using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Import3d;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Records;

namespace ZoneModStudio.Core.Assets
{
    // The records of a donor weapon: its item, setup and player attribute
    // trees, and the item trees of its magazine and muzzle.  A weapon that
    // cannot serve as a template stops here.
    public sealed class DonorRecords
    {
        public string WeaponSid;
        public CfgNode Item;
        public CfgNode Setup;
        public CfgNode PlayerAttr;
        public CfgNode MagItem;
        public CfgNode MuzItem;
        public string MagSid;
        public string MuzSid;
        public MeshProtoIndex Meshes;
        public bool Dlc1;

        public static DonorRecords From(GameIndex gi, Record item, MeshProtoIndex meshes)
        {
            WeaponInfo w = WeaponInfo.Of(gi, item);
            // A weapon that WeaponInfo cannot read stops here with E41, and so does any refusal
            // except the caliber one. A weapon refused only for its caliber still donates.
            if (w == null || (w.Refusal != null && w.Refusal != "wpn.refuse.caliber"))
                throw new ZmsException("E41", item == null ? "" : item.Key, null);
            DonorRecords r = new DonorRecords
            {
                WeaponSid = item.Key, Item = w.ItemTree, Setup = w.SetupTree,
                PlayerAttr = w.AttrTree, Meshes = meshes, Dlc1 = w.DlcOnly(gi),
            };
            // Without a magazine, MagSid and MagItem stay null, and no magazine mesh, icon or
            // socket is taken later.
            if (w.Mag != null)
            {
                r.MagSid = w.Mag.Key;
                r.MagItem = w.MagTree;
            }
            Record muz = WeaponModelPlan.DonorMuzzle(gi, w);
            if (muz != null)
            {
                r.MuzSid = muz.Key;
                r.MuzItem = WeaponKinds.Tree(gi, muz);
            }
            return r;
        }
    }
}
