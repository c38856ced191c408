using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
namespace ZoneModStudio.Core.Archive
{
    // one pak entry
    public sealed class PakEntry
    {
        public string RawName;
        public string Name;
        public string GamePath;
        public long Offset;
        public long Size;
        public long USize;
        public int MethodIndex;
        public bool Encrypted;
        public uint BlockSize;
        public int BlockCount;
        public byte[] Sha1;
        public override string ToString() { return GamePath; }
    }
    public sealed class PakFooter
    {
        public int Version, FooterSize;
        public bool EncryptedIndex;
        public byte[] EncryptionGuid;
        public long IndexOffset, IndexSize;
        public byte[] IndexSha1;
        public string[] Methods;
        public bool MethodByte;
        public string IndexSha1Hex { get { return Hex.Lower(IndexSha1); } }
    }
    public static class Hex
    {
        /// <summary>
        /// two lowercase hex digits per byte, in input order. a null array throws
        /// </summary>
        public static string Lower(byte[] b)
        {
            StringBuilder sb = new StringBuilder(b.Length * 2);
            foreach (byte x in b)
                sb.Append(x.ToString("x2"));
            return sb.ToString();
        }
        public static string Upper(byte[] b)
        {
            // used as the chunk id key and in error text, so the same bytes always give the same
            // string
            return Lower(b).ToUpperInvariant();
        }
        public static string Sha256(byte[] data)
        {
            using (SHA256 h = SHA256.Create())
                return Lower(h.ComputeHash(data));
        }
        /// <summary>
        /// hashes the whole stream from the start, 1 MiB at a time, without loading the file into
        /// memory
        /// </summary>
        public static string Sha256File(string path)
        {
            // read only, and tolerate a file some other process
            // still has open
            using (SHA256 h = SHA256.Create())
            using (FileStream s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1 << 20))
                return Lower(h.ComputeHash(s));
        }
        public static string Sha1(byte[] data)
        {
            using (SHA1 h = SHA1.Create())
                return Lower(h.ComputeHash(data));
        }
    }
}
