/*
 * Plain data holders: one type describes a container to generate, with its header, chunks, mount
 * point and table-of-contents flags, and another records counts, sizes and file paths for a
 * generated container.
 */
using System.Collections.Generic;
using System.IO;
using ZoneModStudio.Core.Zen;

namespace ZoneModStudio.Core.Archive
{
    /// <summary>One chunk of a store we author whole — scriptobjects, globals, packagestores.</summary>
    public sealed class OutChunk
    {
        public byte[] ChunkId;
        public string Path;
        public byte[] Data;
    }

    /// <summary>Everything one generated container holds.</summary>
    public sealed class IoStoreLayout
    {
        public ulong ContainerId;
        public ContainerHeader Header;
        /// <summary>
        /// Starts empty, so chunks can be added without a null check.
        /// </summary>
        public List<OutChunk> Chunks = new List<OutChunk>();
        public string Mount = "../../../";
        /// <summary>
        /// By default, the compressed and indexed bits are combined, using the reader's own flag
        /// constants.
        /// </summary>
        public byte TocFlags = IoStoreReader.FlagCompressed | IoStoreReader.FlagIndexed;
    }

    public sealed class IoStoreReport
    {
        public ulong ContainerId;
        public int Chunks, Blocks, Overflow;
        public long UcasBytes, UtocBytes;
        public int HeaderBytes;
        public List<int> Strays = new List<int>();
        public int[] Seeds;
        public List<string> Order = new List<string>();   // "block0"/"block1" or a path
        public string UtocPath, UcasPath;
    }
}
