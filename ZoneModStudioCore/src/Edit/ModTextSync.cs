using System;
using System.IO;
using System.Text;
using System.Threading;
using ZoneModStudio.Core.Diag;

namespace ZoneModStudio.Core.Edit
{
    public sealed class TextSync
    {
        public bool Conflict;
        public string Text;
    }

    public static class ModTextSync
    {
        // Opens with read, write and delete sharing so a file another editor holds open can still
        // be read; a sharing failure is retried a few times before giving up.
        public static string ReadShared(string path)
        {
            IOException last = null;
            for (int tries = 0; tries < 3; tries++)
            {
                try
                {
                    using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                        FileShare.Read | FileShare.Write | FileShare.Delete))
                    {
                        // Anything over 4 MiB is refused with a catalogue error; that is not an
                        // IOException, so it is never retried.
                        if (fs.Length > 4 * 1024 * 1024) throw new ZmsException("E35", Path.GetFileName(path));
                        using (StreamReader rd = new StreamReader(fs, new UTF8Encoding(false), true))
                            return rd.ReadToEnd();
                    }
                }
                catch (IOException e) when (!(e is FileNotFoundException))
                {
                    last = e;
                    // A 100 ms pause, up to three attempts in all; a missing file is not retried
                    // and surfaces at once.
                    Thread.Sleep(100);
                }
            }
            // The last sharing failure is rethrown, so the caller sees the real cause rather than
            // a generic error.
            throw last ?? new IOException(path);
        }

        // Written to a temporary file first, then swapped in over the existing file or moved into place.
        public static void WriteText(string path, string text)
        {
            string tmp = path + ".zmstmp";
            File.WriteAllText(tmp, text, new UTF8Encoding(false));
            try
            {
                // File.Replace needs an existing target, so a first write moves the temporary file
                // into place instead.
                if (File.Exists(path)) File.Replace(tmp, path, null); else File.Move(tmp, path);
            }
            finally
            {
                // If the replace or move failed, the temporary file is left behind; this removes
                // it so the next write starts fresh.
                if (File.Exists(tmp)) File.Delete(tmp);
            }
        }
    }
}
