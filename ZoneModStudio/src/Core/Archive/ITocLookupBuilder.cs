/*
 * Builds a TocLookupTable from a list of chunk ids, each a byte array.
 */
using System.Collections.Generic;

namespace ZoneModStudio.Core.Archive;

public interface ITocLookupBuilder
{
    TocLookupTable Build(IList<byte[]> chunkIds);
}
