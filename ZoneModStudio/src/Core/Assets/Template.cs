/*
 * Holds a package's export bytes, its bulk bytes and its store entry as one unit, and fingerprints
 * the pair with SHA-256. FromBytes builds one from bytes already in hand: it derives the package
 * id from the path, substitutes a fresh plan for a null entry, and leaves Container empty.
 */
namespace ZoneModStudio.Core.Assets
{
    using Archive;
    using Diag;
    using Zen;

    /// <summary>A matched pair: the export bytes and the bulk bytes that belong to
    /// them, plus the store entry the container records for that package.</summary>
    public sealed class Template
    {
        public string PackagePath;
        public ulong PackageId;
        public byte[] Export;
        public byte[] Bulk;
        public StoreEntryPlan Entry;
        public string Container;
        public string Sha256;
        public bool Dlc1;

        public static Template FromBytes(string packagePath, byte[] export, byte[] bulk, StoreEntryPlan entry)
        {
            return new Template
            {
                PackagePath = packagePath,
                PackageId = ZenHash.PackageId(packagePath),
                Export = export, Bulk = bulk,
                Entry = entry ?? new StoreEntryPlan(),
                Container = "",
                Sha256 = Hash(export, bulk),
            };
        }

        /// <summary>
        /// Export and bulk go into one digest in that order, so a null bulk hashes the same as an
        /// empty one.
        /// </summary>
        public static string Hash(byte[] export, byte[] bulk)
        {
            using (var h = System.Security.Cryptography.SHA256.Create())
            {
                h.TransformBlock(export, 0, export.Length, null, 0);
                if (bulk != null) h.TransformBlock(bulk, 0, bulk.Length, null, 0);
                // Every byte already went in through TransformBlock, so the final block is empty;
                // this call is still needed before h.Hash can be read.
                h.TransformFinalBlock(new byte[0], 0, 0);
                return Archive.Hex.Lower(h.Hash);
            }
        }
    }
}
