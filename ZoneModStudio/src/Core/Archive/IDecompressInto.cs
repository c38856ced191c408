namespace ZoneModStudio.Core.Archive;

/* A codec that writes one entry's bytes straight into a target array
   instead of returning a new one. */
public interface IDecompressInto
{
    /// <summary>
    /// The target must hold targetOffset plus plainLength bytes; entryName identifies the entry
    /// being written.
    /// </summary>
    void DecompressInto(
        byte[] packed,
        int packedOffset,
        int packedLength,
        byte[] target,
        int targetOffset,
        int plainLength,
        string entryName);
}
