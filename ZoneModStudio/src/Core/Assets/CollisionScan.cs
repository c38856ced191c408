/*
 * Builds an index of what the installed containers already hold: the id of each container that
 * opens, and for each package id the file name of the first container found holding it. Base
 * containers are added to the list first, then every .utoc under the mods folder in ordinal name
 * order, so a base container wins any ownership tie. Containers that throw ZmsException are
 * recorded in Unreadable and skipped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ZoneModStudio.Core.Archive;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Zen;

namespace ZoneModStudio.Core.Assets
{
    public sealed class CollisionScan
    {
        public readonly HashSet<ulong> ContainerIds = new HashSet<ulong>();
        public readonly Dictionary<ulong, string> PackageOwners = new Dictionary<ulong, string>();
        public readonly List<string> Unreadable = new List<string>();

        public static CollisionScan Scan(string gameRoot, DecoderSet decoders, IEnumerable<string> skipContainers)
        {
            // Skip entries and scanned files are both compared as full paths, case-insensitively,
            // so relative or differently cased inputs still match.
            HashSet<string> skip = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (skipContainers != null) { foreach (string p in skipContainers) { skip.Add(Path.GetFullPath(p)); } }
            CollisionScan s = new CollisionScan();
            List<string> all = new List<string>(TemplateLocator.BaseContainers(gameRoot));
            string dir = Path.Combine(gameRoot, "Stalker2", "Content", "Paks", "~mods");
            if (Directory.Exists(dir))
            {
                List<string> more = new List<string>(Directory.GetFiles(dir, "*.utoc", SearchOption.AllDirectories));
                more.Sort(StringComparer.Ordinal);
                all.AddRange(more);
            }
            foreach (string f in all)
            {
                if (skip.Contains(Path.GetFullPath(f))) { continue; }
                try
                {
                    using (IoStoreReader r = IoStoreReader.Open(f, decoders))
                    {
                        s.ContainerIds.Add(r.ContainerId);
                        ContainerHeader h = r.StoreHeader;
                        // A container with no store header still has its id recorded above but
                        // adds no package owners.
                        if (h == null) { continue; }
                        string owner = Path.GetFileName(f);
                        foreach (ulong id in h.PackageIds)
                        {
                            // First owner wins; a later container carrying the same package id
                            // does not replace it.
                            if (!s.PackageOwners.ContainsKey(id)) { s.PackageOwners[id] = owner; }
                        }
                    }
                }
                catch (ZmsException e) { s.Unreadable.Add(Path.GetFileName(f) + ": " + e.Message); }
            }
            return s;
        }
    }
}
