/*
 * Loads a glTF 2.0 model, either a binary .glb container or a JSON .gltf, into a Scene of images,
 * materials, nodes and world-space triangles, refusing anything over fixed size limits or using
 * features it does not read. Read checks the file and hands its bytes to Parse, which splits the
 * GLB chunks (or decodes UTF-8 text), validates asset.version and extensionsRequired, and loads
 * every buffer, resolving outside files and data: URIs through LoadUri. ReadImages must run before
 * ReadMaterials, because texture references are checked against the image count. ReadNodes then
 * walks the node tree from the chosen roots, decoding accessors on demand and emitting triangles.
 * One Ctx is shared by the whole parse, and its caches and running totals enforce the limits
 * across all of it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Import3d
{
    /// Reads one .glb (or plain-text .gltf) into a Scene.
    public static class GlbReader
    {
        /// <summary>
        /// Compared with the first four bytes of the data read by BitConverter; a match sends Parse
        /// down the GLB container path.
        /// </summary>
        public const uint Magic = 0x46546C67; // "glTF"
        /// <summary>
        /// Matched against each chunk's type field in the GLB loop. Only the first chunk of each of
        /// these two types is kept.
        /// </summary>
        private const uint JsonChunk = 0x4E4F534A;
        private const uint BinChunk = 0x004E4942;

        /// The required extensions this build reads.
        private static readonly string[] Allowed = { "KHR_mesh_quantization", "KHR_texture_transform",
            "KHR_materials_emissive_strength", "KHR_materials_specular", "KHR_materials_ior" };

        /// <summary>State of one parse: the JSON tree, loaded buffers, decoded accessors and the
        /// running totals the limits are checked against.</summary>
        private sealed class Ctx
        {
            public JObject Js;
            public string Dir;
            /// <summary>
            /// Bytes read from outside files so far; LoadUri caps the sum at 256 MiB.
            /// </summary>
            public long ExternalBytes;
            /// <summary>
            /// Components decoded across all accessors, capped at 24,000,000. Each index is charged
            /// once, because a cached result returns before this total is added to.
            /// </summary>
            public long DecodedValues;
            public Scene Scene;
            /// <summary>
            /// One entry per JSON buffers element, in the same order, so a bufferView's buffer
            /// index maps straight to a position here.
            /// </summary>
            public readonly List<byte[]> Buffers = new List<byte[]>();
            /// <summary>
            /// Maps an accessor index to its decoded elements, one double array of component values
            /// per element.
            /// </summary>
            public readonly Dictionary<int, List<double[]>> Decoded = new Dictionary<int, List<double[]>>();
            /// <summary>
            /// Outside files keyed by full path, compared case-insensitively, so two URIs naming
            /// the same file load it once.
            /// </summary>
            public readonly Dictionary<string, byte[]> Files =
                new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Components per element for each accessor type string; a type not listed here is refused
        /// by Accessor.
        /// </summary>
        private static readonly Dictionary<string, int> Ncomp = new Dictionary<string, int>
        { { "SCALAR", 1 }, { "VEC2", 2 }, { "VEC3", 3 }, { "VEC4", 4 }, { "MAT4", 16 } };

        /// <summary>
        /// A missing file raises an E64 ZmsException carrying the file name. An oversized file is
        /// refused before any byte is read. The file's folder becomes the base for relative URIs.
        /// </summary>
        public static Scene Read(string path)
        {
            if (!File.Exists(path))
            {
                var missing = new ZmsException("E64", path, null);
                missing.Args = new[] { Path.GetFileName(path) };
                throw missing;
            }
            // Only the .gltf extension forces text parsing; a file with any other extension is
            // still parsed as text when the GLB magic is absent.
            bool textJson = path.EndsWith(".gltf", StringComparison.OrdinalIgnoreCase);
            long size = new FileInfo(path).Length;
            // Text is capped at 32 MiB and everything else at 256 MiB; the error reports both in
            // MiB via >> 20, so a 300,000,000-byte file reports 286 against 256.
            long sizeLimit = textJson ? 33554432L : 268435456L;
            if (size > sizeLimit) throw SceneLimits.TooBig("wmodel.why.bigfile", size >> 20, sizeLimit >> 20);
            byte[] all = File.ReadAllBytes(path);
            string dir = Path.GetDirectoryName(Path.GetFullPath(path));
            Scene scene = Parse(all, dir, textJson);
            scene.SourceFile = path;
            return scene;
        }

        /// <summary>
        /// dir may be null, in which case LoadUri refuses every non-data URI. textJson skips the
        /// GLB check even when the bytes begin with the magic.
        /// </summary>
        public static Scene Parse(byte[] d, string dir, bool textJson)
        {
            var c = new Ctx { Dir = dir, Scene = new Scene() };
            byte[] binChunk = null;
            if (!textJson && d.Length >= 4 && BitConverter.ToUInt32(d, 0) == Magic)
            {
                // A GLB needs at least its 12-byte header plus one 8-byte chunk header.
                if (d.Length < 20) throw SceneLimits.Unreadable("wmodel.why.cut", null);
                uint version = BitConverter.ToUInt32(d, 4);
                uint total = BitConverter.ToUInt32(d, 8);
                if (version != 2) throw SceneLimits.Unreadable("wmodel.why.notglb", "version " + version);
                // total is the declared container length. Bytes past it are ignored, but a total
                // longer than the data means a cut file.
                if (total > (uint)d.Length) throw SceneLimits.Unreadable("wmodel.why.cut", total + " > " + d.Length);
                int pos = 12;
                while (pos < total)
                {
                    if (pos + 8 > total) throw SceneLimits.Unreadable("wmodel.why.cut", "chunk header");
                    uint len = BitConverter.ToUInt32(d, pos);
                    uint type = BitConverter.ToUInt32(d, pos + 4);
                    pos += 8;
                    // pos never exceeds total here, so the unsigned subtraction cannot wrap. The
                    // (int) casts below fit because total is at most d.Length.
                    if (len > total - (uint)pos) throw SceneLimits.Unreadable("wmodel.why.cut", "chunk");
                    // A repeated JSON or BIN chunk, and any chunk of another type, is stepped over
                    // using its length alone.
                    if (type == JsonChunk && c.Js == null)
                    {
                        if (len > 33554432L) throw SceneLimits.TooBigData("JSON chunk " + len);
                        c.Js = ParseJson(Encoding.UTF8.GetString(d, pos, (int)len));
                    }
                    else if (type == BinChunk && binChunk == null)
                    {
                        binChunk = new byte[len];
                        Buffer.BlockCopy(d, pos, binChunk, 0, (int)len);
                    }
                    pos += (int)len;
                }
            }
            else
            {
                // Text path: a .gltf file, or any data that does not start with the GLB magic.
                if (d.Length > 33554432L) throw SceneLimits.TooBigData("glTF text " + d.Length);
                // A leading UTF-8 byte order mark is skipped, so the opening-brace check sees the
                // JSON itself.
                int start = d.Length >= 3 && d[0] == 0xEF && d[1] == 0xBB && d[2] == 0xBF ? 3 : 0;
                string text;
                // The decoder is set to throw on invalid UTF-8 instead of substituting characters,
                // so malformed bytes become a notglb error.
                try { text = new UTF8Encoding(false, true).GetString(d, start, d.Length - start); }
                catch (ArgumentException) { throw SceneLimits.Unreadable("wmodel.why.notglb", null); }
                if (!text.TrimStart().StartsWith("{", StringComparison.Ordinal))
                    throw SceneLimits.Unreadable("wmodel.why.notglb", null);
                c.Js = ParseJson(text);
            }
            // Reached when a GLB container held no JSON chunk.
            if (c.Js == null) throw SceneLimits.Unreadable("wmodel.why.notglb", "no JSON");

            JObject asset = c.Js.Obj("asset");
            // Any version string starting with 2 passes, e.g. 2.0 or 2.1. A missing asset object
            // or version fails.
            if (asset == null || !(asset.Str("version") ?? "").StartsWith("2", StringComparison.Ordinal))
                throw SceneLimits.Unreadable("wmodel.why.notglb", "asset.version");
            c.Scene.Format = textJson ? "gltf" : "glb";
            c.Scene.Generator = asset.Str("generator");
            c.Scene.Copyright = asset.Str("copyright");

            var req = c.Js.Arr("extensionsRequired") ?? new List<object>();
            // Each required extension must appear in Allowed, with Draco and meshopt getting their
            // own messages. A non-string entry becomes empty and fails the Allowed check.
            foreach (object e0 in req)
            {
                string e = e0 as string ?? "";
                if (e == "KHR_draco_mesh_compression") throw SceneLimits.Unsupported("wmodel.why.draco", e);
                if (e.StartsWith("EXT_meshopt", StringComparison.Ordinal) || e.StartsWith("KHR_meshopt", StringComparison.Ordinal))
                    throw SceneLimits.Unsupported("wmodel.why.meshopt", e);
                if (Array.IndexOf(Allowed, e) < 0) throw SceneLimits.Unsupported("wmodel.why.ext", e);
            }

            // Buffers. A missing uri is the GLB binary chunk.
            var buffers = c.Js.Arr("buffers") ?? new List<object>();
            for (int i = 0; i < buffers.Count; i++)
            {
                JObject b = buffers[i] as JObject;
                string uri = b == null ? null : b.Str("uri");
                // Each buffer without a uri gets the binary chunk, or an empty array when there is
                // none, so the list stays aligned with buffer indices.
                if (uri == null) c.Buffers.Add(binChunk ?? new byte[0]);
                else c.Buffers.Add(LoadUri(c, uri));
            }

            var skins = c.Js.Arr("skins") ?? new List<object>();
            var anims = c.Js.Arr("animations") ?? new List<object>();
            // Skins and animations are only noted here, not read.
            c.Scene.HadRig = skins.Count > 0 || anims.Count > 0;

            // Images come first because TextureImage, called from ReadMaterials, checks image
            // indices against Scene.Images.Count.
            ReadImages(c);
            ReadMaterials(c);
            ReadNodes(c);          // walks the scene and emits primitives

            // A file that parses but yields no triangles is refused here, for example one whose
            // primitives all lack POSITION.
            if (c.Scene.Prims.Count == 0 || c.Scene.TriangleCount == 0)
                throw SceneLimits.Unsupported("wmodel.why.notris", null);
            return c.Scene;
        }

        /// <summary>
        /// A FormatException from Json.ParseObject becomes the same notglb error as other format
        /// faults, with its message kept as detail.
        /// </summary>
        private static JObject ParseJson(string text)
        {
            try
            {
                return Json.ParseObject(text);
            }
            catch (FormatException ex)
            {
                throw SceneLimits.Unreadable("wmodel.why.notglb", ex.Message);
            }
        }

        // ---- buffers and URIs -------------------------------------------------------------

        private static byte[] LoadUri(Ctx c, string uri)
        {
            // Inline data must be base64: the ;base64 marker has to appear before the first comma.
            // Only the first 32 characters of a refused URI go into the message.
            if (uri.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
            {
                int comma = uri.IndexOf(',');
                if (comma < 0 || uri.IndexOf(";base64", 0, comma, StringComparison.OrdinalIgnoreCase) < 0)
                    throw SceneLimits.Unsupported("wmodel.why.uri", uri.Substring(0, Math.Min(32, uri.Length)));
                // Approx bytes - avoid decoding a giant string just to count it.
                if ((uri.Length - comma) * 3L / 4 > 67108864L)
                    throw SceneLimits.TooBigData("data: URI");
                // Only decoding checks the base64 text itself, and bad characters or padding
                // report a cut data: URI. For the size estimate above, 4,000,000 characters after
                // the comma count as about 3,000,000 bytes.
                try { return Convert.FromBase64String(uri.Substring(comma + 1)); }
                catch (FormatException) { throw SceneLimits.Unreadable("wmodel.why.cut", "data: URI"); }
            }
            // Without a base folder, as when Parse is called with a null dir, no file URI can be
            // resolved.
            if (c.Dir == null) throw SceneLimits.Unsupported("wmodel.why.outside", uri);
            // A URI is a relative path into the model folder. Nothing else opens.
            string unesc = Uri.UnescapeDataString(uri).Replace('/', Path.DirectorySeparatorChar);
            // A colon (drive letter or scheme) or a leading separator marks an absolute path, and
            // it is refused before any path is resolved.
            if (unesc.Contains(":") || unesc.StartsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
                throw SceneLimits.Unsupported("wmodel.why.outside", uri);
            string full = Path.GetFullPath(Path.Combine(c.Dir, unesc));
            // The root keeps a trailing separator, so a sibling folder whose name begins with the
            // model folder's name (e.g. models2 beside models) fails the prefix test. After
            // GetFullPath, .. segments that climb out fail it too.
            string root = Path.GetFullPath(c.Dir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                throw SceneLimits.Unsupported("wmodel.why.outside", uri);
            // A cache hit skips the file-count and byte checks, since those bytes were already
            // counted.
            if (c.Files.TryGetValue(full, out byte[] cached)) return cached;
            if (!File.Exists(full))
            {
                // A missing outside file raises the same E64 error as a missing model, naming the
                // URI as written.
                var missing = new ZmsException("E64", uri, null);
                missing.Args = new[] { uri };
                throw missing;
            }
            long sz = new FileInfo(full).Length;
            // A single file over 256 MiB is refused on its own. The next check caps all outside
            // files together at 32 files and 256 MiB in total.
            if (sz > 268435456L) throw SceneLimits.TooBig("wmodel.why.bigfile", sz >> 20, 256);
            if (c.Files.Count >= 32 ||
                c.ExternalBytes + sz > 268435456L) throw SceneLimits.TooBigData("outside files");
            byte[] b = File.ReadAllBytes(full);
            c.ExternalBytes += b.Length;
            c.Files[full] = b;
            return b;
        }

        // ---- reading values out of the JSON tree ------------------------------------------

        internal static double Num(object o)
        {
            // Accepts a JNumber, parsed from its raw text, or a long, int or double; anything
            // else, including strings and null, is a format error.
            if (o is JNumber jn)
            {
                // Parse the raw text with the exact parser.
                double parsed;
                // A FormatException means the text is not a number, while an OverflowException
                // gets the separate bad-number error.
                try { parsed = V.ParseExact(jn.Raw); }
                catch (FormatException) { throw SceneLimits.Unreadable("wmodel.why.notglb", "number"); }
                catch (OverflowException) { throw SceneLimits.BadNumber("number"); }
                return SceneLimits.Finite(parsed, "number");
            }
            // Integers need no finiteness check, so only the double cases pass through
            // SceneLimits.Finite.
            if (o is long l) return l;
            if (o is int i) return i;
            if (o is double d) return SceneLimits.Finite(d, "number");
            throw SceneLimits.Unreadable("wmodel.why.notglb", "number expected");
        }

        /// <summary>
        /// Returns fallback only when the key is absent; a key that is present with a bad value
        /// throws instead.
        /// </summary>
        private static int Int(JObject o, string key, int fallback)
        {
            if (o == null || !o.Has(key)) return fallback;
            return ToInt(o[key], key);
        }

        private static int ToInt(object o, string what)
        {
            // Integers in JSON must be integers: index 1.9 / 2.5 is rejected, not truncated.
            double v;
            if (o is JNumber jn)
            {
                // Exact integer syntax, whole range.
                if (long.TryParse(jn.Raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out long jv))
                    v = jv;
                else
                    v = Num(o);
            }
            else
            {
                v = Num(o);
            }
            // v must be whole and within int range: 2.5 fails the Floor test and 3000000000 fails
            // the range test, while -7 passes.
            if (v < int.MinValue || v > int.MaxValue || v != Math.Floor(v))
                throw SceneLimits.Unreadable("wmodel.why.notglb", what);
            return (int)v;
        }

        /// <summary>
        /// Converts each array element with Num, so the result has the array's own length. A value
        /// that is missing or not an array returns fallback.
        /// </summary>
        private static double[] Nums(object o, double[] fallback)
        {
            if (!(o is List<object> l)) return fallback;
            double[] r = new double[l.Count];
            for (int i = 0; i < l.Count; i++) r[i] = Num(l[i]);
            return r;
        }

        /// <summary>
        /// Throws a notglb error naming what and i when the list is missing, the index is out of
        /// range, or the entry is not an object.
        /// </summary>
        private static JObject At(List<object> list, int i, string what)
        {
            if (list == null || i < 0 || i >= list.Count || !(list[i] is JObject o))
                throw SceneLimits.Unreadable("wmodel.why.notglb", what + " " + i);
            return o;
        }

        // ---- accessors --------------------------------------------------------------------

        /// <summary>The raw bytes of a bufferView, copied out - the buffer stays owned by the reader.</summary>
        private static byte[] ViewBytes(Ctx c, int view, out int stride)
        {
            // The view's offset and length must lie inside its buffer. The stride is handed back
            // as read, or 0 when absent.
            JObject v = At(c.Js.Arr("bufferViews"), view, "bufferView");
            int buf = Int(v, "buffer", 0);
            if (buf < 0 || buf >= c.Buffers.Count) throw SceneLimits.Unreadable("wmodel.why.cut", "buffer " + buf);
            byte[] from = c.Buffers[buf];
            int offset = Int(v, "byteOffset", 0);
            int length = Int(v, "byteLength", 0);
            stride = Int(v, "byteStride", 0);
            if (offset < 0 || length < 0 || (long)offset + length > from.Length)
                throw SceneLimits.Unreadable("wmodel.why.cut", "bufferView " + view);
            byte[] b = new byte[length];
            Buffer.BlockCopy(from, offset, b, 0, length);
            return b;
        }

        /// Decodes an accessor to floats - normalized integers to [-1,1]/[0,1]. Cached per index.
        private static List<double[]> Accessor(Ctx c, int index)
        {
            // A repeat request returns the same list instance, so callers share the decoded data
            // and the value budget is charged once.
            if (c.Decoded.TryGetValue(index, out List<double[]> done)) return done;
            JObject a = At(c.Js.Arr("accessors"), index, "accessor");
            if (a.Has("sparse")) throw SceneLimits.Unsupported("wmodel.why.sparse", "accessor " + index);
            // Bytes per component by code: 5120 and 5121 take 1, 5122 and 5123 take 2, 5125 and
            // 5126 take 4. Any other code is refused, including a missing componentType read as 0.
            int comp = Int(a, "componentType", 0);
            int size = comp == 5120 || comp == 5121 ? 1
                     : comp == 5122 || comp == 5123 ? 2
                     : comp == 5125 || comp == 5126 ? 4
                     : throw SceneLimits.Unsupported("wmodel.why.notglb", "componentType " + comp);
            string type = a.Str("type") ?? "";
            int ncomp;
            // ncomp comes from the type string, e.g. 3 for VEC3 or 16 for MAT4.
            if (!Ncomp.TryGetValue(type, out ncomp)) throw SceneLimits.Unsupported("wmodel.why.notglb", "accessor type " + a.Str("type"));
            int count = Int(a, "count", 0);
            // count comes from an untrusted field - a negative value would go straight into a collection
            // capacity and throw a raw ArgumentOutOfRangeException.
            if (count < 0) throw SceneLimits.Unreadable("wmodel.why.notglb", "accessor " + index + " count");
            // A per-accessor cap of 6,000,000 elements, checked before the running total.
            if (count > 6000000L) throw SceneLimits.TooBigData("accessor " + index + " count " + count);
            // The component product matters too - a count*16 decoded-value bill.
            c.DecodedValues += (long)count * ncomp;
            if (c.DecodedValues > 24000000L)
                throw SceneLimits.TooBigData("accessor data");
            if (!a.Has("bufferView"))
            {
                // A zeroed accessor: every value is zero.
                if (count > 4096) throw SceneLimits.Unreadable("wmodel.why.notglb", "accessor " + index + " has no data");
                var z = new List<double[]>(count);
                for (int i = 0; i < count; i++) z.Add(new double[ncomp]);
                c.Decoded[index] = z;
                return z;
            }
            int view = Int(a, "bufferView", 0);
            JObject v = At(c.Js.Arr("bufferViews"), view, "bufferView");
            int buf = Int(v, "buffer", 0);
            if (buf < 0 || buf >= c.Buffers.Count) throw SceneLimits.Unreadable("wmodel.why.cut", "buffer " + buf);
            byte[] b = c.Buffers[buf];
            int offset = Int(v, "byteOffset", 0);
            int length = Int(v, "byteLength", 0);
            int stride = Int(v, "byteStride", 0);
            if (offset < 0 || length < 0 || (long)offset + length > b.Length)
                throw SceneLimits.Unreadable("wmodel.why.cut", "bufferView " + view);
            // width is the bytes in one element, e.g. 4 * 3 = 12 for a VEC3 of code 5126.
            int width = size * ncomp;
            // An absent or zero stride means elements are packed back to back, one width apart.
            if (stride == 0) stride = width;
            // glTF requires byteStride to be a multiple of the component size and <= 252. An odd or short
            // stride makes (count-1)*stride land in the wrong place and decodes garbage.
            else if (stride < width || stride % size != 0 || stride > 252)
                throw SceneLimits.Unreadable("wmodel.why.notglb", "byteStride " + stride);
            int at = Int(a, "byteOffset", 0);
            // The last element must end inside the view. With count 3, stride 12, width 12 and at
            // 0, the end is 0 + 2*12 + 12 = 36, so byteLength must be at least 36. A count of 0
            // skips the check.
            if (at < 0 || (count > 0 && at + (long)(count - 1) * stride + width > length))
                throw SceneLimits.Unreadable("wmodel.why.cut", "accessor " + index);
            bool normalized = a.Bool("normalized", false);
            // max is the divisor for normalized integers. It is 0 for 5125 and 5126, so normalized
            // has no effect on those codes.
            double max = comp == 5123 ? 65535 : comp == 5122 ? 32767 : comp == 5121 ? 255 : comp == 5120 ? 127 : 0;

            var arr = new List<double[]>(count);
            for (int i = 0; i < count; i++)
            {
                // Reads from the whole buffer by adding the view's offset to the accessor's own
                // offset; the checks above kept every element inside the view.
                int elt = offset + at + i * stride;
                double[] col = new double[ncomp];
                for (int k = 0; k < ncomp; k++)
                {
                    int p = elt + k * size;
                    double val;
                    switch (comp)
                    {
                        // 5120 is read as a signed byte, 5121 as an unsigned byte, 5122 as signed
                        // 16-bit, 5123 as unsigned 16-bit and 5125 as unsigned 32-bit. 5126, the
                        // only code left, is read as a 32-bit float through SceneLimits.Coord.
                        case 5120: val = (sbyte)b[p]; break;
                        case 5121: val = b[p]; break;
                        case 5122: val = BitConverter.ToInt16(b, p); break;
                        case 5123: val = BitConverter.ToUInt16(b, p); break;
                        case 5125: val = BitConverter.ToUInt32(b, p); break;
                        default: val = SceneLimits.Coord(BitConverter.ToSingle(b, p), "accessor " + index); break;
                    }
                    // Signed values are clamped because the most negative integer is one past max:
                    // -32768 / 32767 is about -1.00003 and is stored as -1, while unsigned 255 /
                    // 255 gives 1.
                    if (normalized && max > 0) val = Math.Max(val / max, -1);
                    col[k] = val;
                }
                arr.Add(col);
            }
            c.Decoded[index] = arr;
            return arr;
        }

        // ---- images and materials ---------------------------------------------------------

        private static void ReadImages(Ctx c)
        {
            // Each image keeps its JSON index as its position in Scene.Images. Its bytes come from
            // a bufferView, a uri, or nowhere (an empty array).
            var images = c.Js.Arr("images") ?? new List<object>();
            for (int i = 0; i < images.Count; i++)
            {
                JObject img = At(images, i, "image");
                var si = new SceneImage { Name = img.Str("name") ?? "image" + i, Mime = img.Str("mimeType") };
                if (img.Has("bufferView"))
                {
                    // The stride from ViewBytes is not used for images.
                    int st; si.Data = ViewBytes(c, Int(img, "bufferView", 0), out st);
                }
                else if (img.Str("uri") != null)
                {
                    // File keeps the relative uri of an outside image and stays null for an inline
                    // data: URI; both load their bytes through LoadUri.
                    si.File = img.Str("uri").StartsWith("data:", StringComparison.OrdinalIgnoreCase) ? null : img.Str("uri");
                    si.Data = LoadUri(c, img.Str("uri"));
                }
                else si.Data = new byte[0];
                c.Scene.Images.Add(si);
            }
        }

        /// <summary>
        /// Returns -1 when there is no reference. A texture without its own source takes one from
        /// any extension object that declares one, and the last such extension in key order wins.
        /// </summary>
        private static int TextureImage(Ctx c, JObject texRef)
        {
            if (texRef == null || !texRef.Has("index")) return -1;
            JObject tex = At(c.Js.Arr("textures"), Int(texRef, "index", 0), "texture");
            int src = Int(tex, "source", -1);
            JObject ext = tex.Obj("extensions");
            if (src < 0 && ext != null)
                foreach (string key in ext.Keys)
                {
                    JObject e = ext.Obj(key);
                    if (e != null && e.Has("source")) src = Int(e, "source", -1);
                }
            // An index past the loaded images is a format error, which is why images are read
            // before materials.
            if (src >= c.Scene.Images.Count) throw SceneLimits.Unreadable("wmodel.why.notglb", "image " + src);
            return src;
        }

        private static void ReadMaterials(Ctx c)
        {
            var mats = c.Js.Arr("materials") ?? new List<object>();
            // More than 64 materials fail before any of them is read.
            if (mats.Count > 64) throw SceneLimits.TooBig("wmodel.why.bigmats", mats.Count, 64);
            for (int i = 0; i < mats.Count; i++)
            {
                JObject m = At(mats, i, "material");
                var mat = new SceneMaterial { Name = m.Str("name") ?? "mat" + i };
                // A missing PBR block becomes an empty object, so every factor below takes its
                // default.
                JObject pbr = m.Obj("pbrMetallicRoughness") ?? new JObject();
                // Base colour defaults to opaque white, 1,1,1,1.
                mat.BaseFactor = Nums(pbr["baseColorFactor"], new[] { 1.0, 1, 1, 1 });
                mat.BaseImage = TextureImage(c, pbr.Obj("baseColorTexture"));
                // Roughness and metalness share one texture, read from channels 1 and 2.
                // FactorGiven records whether each factor was written in the file or defaulted to
                // 1.
                int mr = TextureImage(c, pbr.Obj("metallicRoughnessTexture"));
                mat.Rough = new TexSlot { Image = mr, Channel = 1, Factor = pbr.Has("roughnessFactor") ? Num(pbr["roughnessFactor"]) : 1,
                                          FactorGiven = pbr.Has("roughnessFactor") };
                mat.Metal = new TexSlot { Image = mr, Channel = 2, Factor = pbr.Has("metallicFactor") ? Num(pbr["metallicFactor"]) : 1,
                                          FactorGiven = pbr.Has("metallicFactor") };
                JObject nt = m.Obj("normalTexture");
                mat.NormalImage = TextureImage(c, nt);
                mat.NormalScale = nt != null && nt.Has("scale") ? Num(nt["scale"]) : 1;
                JObject ot = m.Obj("occlusionTexture");
                // Occlusion reads channel 0 and uses strength as its factor, 1 when absent.
                mat.Ao = new TexSlot { Image = TextureImage(c, ot), Channel = 0,
                                       Factor = ot != null && ot.Has("strength") ? Num(ot["strength"]) : 1 };
                c.Scene.Materials.Add(mat);
            }
        }

        /// <summary>KHR_texture_transform on a material's base color: offset, rotation, scale.</summary>
        private static double[] TextureTransform(Ctx c, int material)
        {
            // Reads the material's JSON directly, by the same index that ScenePrim.Material
            // stores. An index of -1 or past the list returns null, meaning no transform.
            var mats = c.Js.Arr("materials");
            if (material < 0 || mats == null || material >= mats.Count) return null;
            JObject m = (JObject)mats[material];
            JObject pbr = m.Obj("pbrMetallicRoughness");
            JObject bc = pbr == null ? null : pbr.Obj("baseColorTexture");
            JObject ext = bc == null ? null : bc.Obj("extensions");
            JObject t = ext == null ? null : ext.Obj("KHR_texture_transform");
            if (t == null) return null;
            double[] off = Nums(t["offset"], new[] { 0.0, 0 });
            double rot = t.Has("rotation") ? Num(t["rotation"]) : 0;
            double[] sc = Nums(t["scale"], new[] { 1.0, 1 });
            return new[] { off[0], off[1], rot, sc[0], sc[1] };
        }

        /// <summary>
        /// Scales first, then rotates by t[2] radians, then offsets: with scale 2,1, rotation 0 and
        /// offset 0.5,0, uv 1,0 becomes 2.5,0. A null t returns the input array itself.
        /// </summary>
        private static double[] ApplyUvTransform(double[] uv, double[] t)
        {
            if (t == null) return uv;
            double u = uv[0] * t[3], v = uv[1] * t[4];
            double cos = Math.Cos(t[2]), sin = Math.Sin(t[2]);
            return new[] { cos * u + sin * v + t[0], -sin * u + cos * v + t[1] };
        }

        // ---- the scene tree ---------------------------------------------------------------

        private static void ReadNodes(Ctx c)
        {
            var nodes = c.Js.Arr("nodes") ?? new List<object>();
            // More than 4096 nodes fail before any node is walked.
            if (nodes.Count > 4096) throw SceneLimits.TooBig("wmodel.why.bignodes", nodes.Count, 4096);
            var scenes = c.Js.Arr("scenes");
            // The scene index defaults to 0 when the file names none.
            int si = Int(c.Js, "scene", 0);
            // A missing or out-of-range scene index gives an empty scene object, so every node
            // without a parent becomes a root.
            JObject sc = scenes != null && si >= 0 && si < scenes.Count ? scenes[si] as JObject : new JObject();
            var roots = new List<int>();
            // A scene entry that is not an object, or that lists no nodes, also falls through to
            // the parentless-node rule below.
            if (sc != null && sc.Arr("nodes") != null)
                foreach (object n in sc.Arr("nodes")) roots.Add(ToInt(n, "scene node"));
            else
            {
                var kids = new HashSet<int>();
                foreach (object o in nodes)
                    if (o is JObject nd && nd.Arr("children") != null)
                        foreach (object ch in nd.Arr("children")) kids.Add(ToInt(ch, "child node"));
                // Example: with nodes 0, 1 and 2, where node 0 lists children 1 and 2, only node 0
                // becomes a root.
                for (int i = 0; i < nodes.Count; i++) if (!kids.Contains(i)) roots.Add(i);
            }

            // seen and tris are shared by every root's walk, so the visited check and the triangle
            // cap span the whole scene.
            var seen = new HashSet<int>();
            int tris = 0;
            // Each root starts from the identity matrix, an empty name chain and parent -1.
            foreach (int root in roots) Walk(c, nodes, root, V.MIdentity(), new List<string>(), -1, seen, ref tris);
        }

        /// <summary>
        /// Depth-first: builds this node's world matrix from its parent's and records a SceneNode.
        /// It then turns each mesh primitive into world-space triangles and recurses into the
        /// children, passing this node as their parent.
        /// </summary>
        private static void Walk(Ctx c, List<object> nodes, int i, double[][] parentM,
                                List<string> chain, int parent, HashSet<int> seen, ref int tris)
        {
            // A node reached a second time is rejected, whether through a cycle, a second parent
            // or a root listed twice.
            if (!seen.Add(i)) throw SceneLimits.Unreadable("wmodel.why.notglb", "node cycle at " + i);
            // chain holds the ancestors, so nesting is capped at 64 levels.
            if (chain.Count >= 64) throw SceneLimits.Unreadable("wmodel.why.deep", 64.ToString(CultureInfo.InvariantCulture));
            JObject n = At(nodes, i, "node");
            double[][] local;
            // A matrix, when present, takes the place of translation, rotation and scale.
            if (n.Has("matrix"))
            {
                double[] m = Nums(n["matrix"], null);
                // A matrix that is not an array of exactly 16 numbers is refused.
                if (m == null || m.Length != 16) throw SceneLimits.Unreadable("wmodel.why.notglb", "node matrix " + i);
                // glTF matrices are column-major.
                local = new[] { new[] { m[0], m[4], m[8], m[12] }, new[] { m[1], m[5], m[9], m[13] },
                                new[] { m[2], m[6], m[10], m[14] }, new[] { m[3], m[7], m[11], m[15] } };
            }
            else
                local = V.MTrs(Nums(n["translation"], new double[] { 0, 0, 0 }),
                               Nums(n["rotation"], new double[] { 0, 0, 0, 1 }),
                               Nums(n["scale"], new double[] { 1, 1, 1 }));
            double[][] world = V.MMul(parentM, local);
            string name = n.Str("name") ?? "node" + i;
            // Names are cut to 256 characters before they join the chain.
            if (name.Length > 256) name = name.Substring(0, 256);
            // Cap the joined length of the node path, not just the depth.
            int pathLen = name.Length;
            foreach (var link in chain) pathLen += link.Length + 1;
            // Example: ancestors a and bb with name ccc give (1+1) + (2+1) + 3 = 8 characters.
            // Past 4096 this fails with the same error as the depth limit.
            if (pathLen > 4096) throw SceneLimits.Unreadable("wmodel.why.deep", 64.ToString(CultureInfo.InvariantCulture));
            var nodeChain = new List<string>(chain) { name };
            // Index is the node's position in Scene.Nodes in walk order, not its JSON index, and
            // children receive it as their parent.
            var node = new SceneNode { Index = c.Scene.Nodes.Count, Name = name, Parent = parent, Chain = nodeChain.ToArray() };
            c.Scene.Nodes.Add(node);

            if (n.Has("mesh"))
            {
                // Computed once per mesh node and shared by all its primitives. A negative
                // determinant means the transform mirrors the geometry.
                double[][] normalM = V.MNormal(world);
                bool mirrored = V.Det3(world) < 0;
                JObject mesh = At(c.Js.Arr("meshes"), Int(n, "mesh", 0), "mesh");
                var prims = mesh.Arr("primitives") ?? new List<object>();
                for (int pi = 0; pi < prims.Count; pi++)
                {
                    JObject p = prims[pi] as JObject;
                    if (p == null) continue;
                    // Only mode 4, the default, is read, taking indices in groups of three; any
                    // other mode is refused.
                    int mode = Int(p, "mode", 4);
                    if (mode != 4) throw SceneLimits.Unsupported("wmodel.why.lines", name);
                    JObject pext = p.Obj("extensions");
                    // Any primitive extension is refused: Draco is reported under its own message
                    // and every other one under the meshopt message.
                    if (pext != null && pext.Count > 0)
                    {
                        if (pext.Has("KHR_draco_mesh_compression"))
                            throw SceneLimits.Unsupported("wmodel.why.draco", name);
                        throw SceneLimits.Unsupported("wmodel.why.meshopt", name);
                    }
                    JObject attrs = p.Obj("attributes") ?? new JObject();
                    // Primitives with no POSITION are skipped without an error, as are entries
                    // that are not objects.
                    if (!attrs.Has("POSITION")) continue;
                    var pos = Accessor(c, Int(attrs, "POSITION", 0));
                    var nrm = attrs.Has("NORMAL") ? Accessor(c, Int(attrs, "NORMAL", 0)) : null;
                    var uvs = attrs.Has("TEXCOORD_0") ? Accessor(c, Int(attrs, "TEXCOORD_0", 0)) : null;

                    var idx = new List<int>();
                    // Without an indices accessor, vertices are used in order, so 6 positions make
                    // 2 triangles.
                    if (p.Has("indices"))
                        foreach (double[] v in Accessor(c, Int(p, "indices", 0))) idx.Add((int)v[0]);
                    else
                        for (int k = 0; k < pos.Count; k++) idx.Add(k);
                    // Checked before building, so an oversized primitive fails without allocating
                    // its triangles. It is checked again afterwards with the exact count.
                    if (tris + idx.Count / 3 > 2000000)
                        throw SceneLimits.TooBig("wmodel.why.bigtris", tris + idx.Count / 3, 2000000);

                    int mat = Int(p, "material", -1);
                    double[] uvT = TextureTransform(c, mat);
                    var pr = new ScenePrim { Node = node.Index, Name = name, Chain = node.Chain, Material = mat };
                    // A trailing one or two indices that do not fill a triangle are dropped.
                    for (int t = 0; t + 2 < idx.Count; t += 3)
                    {
                        var vert = new SrcVert[3];
                        for (int k = 0; k < 3; k++)
                        {
                            int ix = idx[t + k];
                            // Each index must name an existing position.
                            if (ix < 0 || ix >= pos.Count) throw SceneLimits.Unreadable("wmodel.why.cut", "index " + ix);
                            // Positions go through the world matrix, and normals through the
                            // normal matrix before being renormalized. Missing UVs default to 0,0
                            // and missing normals stay null.
                            vert[k] = new SrcVert
                            {
                                P = V.MPoint(world, pos[ix]),
                                Uv = uvs != null ? ApplyUvTransform(new[] { uvs[ix][0], uvs[ix][1] }, uvT) : new[] { 0.0, 0 },
                                N = nrm != null ? V.Norm(V.MDir(normalM, nrm[ix])) : null
                            };
                        }
                        // Swapping the second and third vertices restores the winding that a
                        // mirrored transform reversed.
                        if (mirrored) vert = new[] { vert[0], vert[2], vert[1] };
                        pr.Tris.Add(vert);
                    }
                    tris += pr.Tris.Count;
                    if (tris > 2000000) throw SceneLimits.TooBig("wmodel.why.bigtris", tris, 2000000);
                    // A primitive that produced no triangles is left out of the scene.
                    if (pr.Tris.Count > 0) c.Scene.Prims.Add(pr);
                }
            }
            // Children inherit this node's world matrix and name chain; a child index that is not
            // a whole number fails in ToInt.
            foreach (object child in n.Arr("children") ?? new List<object>())
                Walk(c, nodes, ToInt(child, "child node"), world, nodeChain, node.Index, seen, ref tris);
        }
    }
}
