namespace ZoneModStudio.Core.Assets
{
    using Text;
    using Zen;

    /// <summary>A written package holding one export, its bulk data, the store
    /// entry that must describe it, and the measurements read about it.</summary>
    public sealed class AssetOut
    {
        public string Package;
        public byte[] Export;
        public byte[] Bulk;
        public StoreEntryPlan Entry;
        /// <summary>
        /// Info starts empty so measurements can be added without a null check.
        /// </summary>
        public JObject Info = new JObject();
    }
}
