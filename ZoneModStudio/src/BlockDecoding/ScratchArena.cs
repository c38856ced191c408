using System;
using System.Collections.Generic;

namespace ZoneModStudio.BlockDecoding;

// Reusable byte buffers that are kept between decodes. Alloc hands out a stretch inside a chunk and moves on to the next chunk when the current one has no room. Sizes are whatever the caller asks for, bound checks stay with the caller.
internal sealed class ScratchArena
{
    const int ChunkSize = 1 << 20;  // 1 MiB
    const int KeepBytes = 2 << 20;   // 2 MiB, the most Trim keeps

    readonly List<byte[]> chunks = new List<byte[]>();
    int cur;
    int top;

    public void Reset() { cur = 0; top = 0; }

    // A position in the arena that Release steps back to.
    public long Mark() => ((long)cur << 32) | (uint)top;
    /// <summary>
    /// The chunk index sits in the high 32 bits and top in the low 32. Release only moves the
    /// cursor. Stretches handed out after the mark are given out again by later Alloc calls.
    /// </summary>
    public void Release(long mark) { cur = (int)(mark >> 32); top = (int)(mark & 0xFFFFFFFF); }

    public byte[] Alloc(int size, out int offset)
    {
        while (true)
        {
            if (cur < chunks.Count)
            {
                byte[] ch = chunks[cur];
                if (ch.Length - top >= size)
                {
                    offset = top; top += size;
                    return ch;
                }
                // When the data does not fit, the arena moves on to a later chunk if there is one.
                // An empty chunk that is too small is swapped for a bigger one in place. Otherwise
                // a chunk is appended. The loop then tries again.
                if (cur + 1 < chunks.Count || (top == 0 && ch.Length < size))
                {
                    if (top == 0 && ch.Length < size)
                        chunks[cur] = new byte[Math.Max(size, ChunkSize)];
                    else { cur++; top = 0; }
                }
                else
                {
                    chunks.Add(new byte[Math.Max(size, ChunkSize)]);
                    cur++; top = 0;
                }
            }
            else
            {
                // Here cur equals the chunk count, so the new chunk becomes chunks[cur].
                chunks.Add(new byte[Math.Max(size, ChunkSize)]);
                top = 0;
            }
        }
    }

    // Keeps the first chunks while their total stays within KeepBytes, lets go of the rest, and starts over at the first chunk.
    public void Trim()
    {
        long total = 0;
        for (int i = 0; i < chunks.Count; i++)
        {
            total += chunks[i].Length;
            // The chunk that pushes the total past KeepBytes is dropped with all after it. Three 1
            // MiB chunks keep two. One 3 MiB first chunk keeps none.
            if (total > KeepBytes)
            {
                chunks.RemoveRange(i, chunks.Count - i);
                break;
            }
        }
        cur = 0;
        top = 0;
    }

    // Lets go of every chunk.
    public void Drop() { chunks.Clear(); chunks.TrimExcess(); cur = 0; top = 0; }
}
