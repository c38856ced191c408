/*
 * Copies a user's 3D model and image files into the project's assets folder under asset ids, and
 * rewrites glTF and OBJ/MTL references so their companion files come along. Each written file is
 * recorded with its SHA-256 in an ImportedFiles. ImportModel chooses a path by extension. GLB is
 * copied whole. glTF buffers and images are gathered, limited, copied and renamed before the JSON
 * is rewritten. For OBJ, the first material library that exists is copied along with the texture
 * maps it names. Clean, RemoveAll and ImportImage delete earlier files by name pattern, while
 * FilesOf and Problems read a stored asset record back to list its files and report missing or
 * changed ones.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using ZoneModStudio.Core.Archive;
using ZoneModStudio.Core.Assets;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Text;
using ZoneModStudio.Core.Zen;

namespace ZoneModStudio.Core.Import3d
{
    public static class AssetFiles
    {
        /// <summary>
        /// Matches archive entry paths for asset files: an id such as a7 or a1234, an optional
        /// lowercase suffix of up to 16 letters or digits, and one of the listed lowercase
        /// extensions, e.g. assets/a12_b0.bin or assets/a3.glb.
        /// </summary>
        public static readonly Regex EntryName = new Regex(
            "^assets/a[0-9]{1,4}(_[a-z0-9]{1,16})?\\.(glb|gltf|bin|obj|mtl|png|jpg|jpeg|bmp|tga)$",
            RegexOptions.CultureInvariant);
        public const string Folder = "assets";
        public static readonly string[] ImageExts = new string[] { ".png", ".jpg", ".jpeg", ".bmp", ".tga" };
        public static readonly string[] ModelExts = new string[] { ".glb", ".gltf", ".obj" };

        public static bool IsAssetId(string id)
        {
            // Accepts 'a' followed by one to four digits, e.g. a7 or a0042; a12_b0 or A12 fail.
            return id != null && Regex.IsMatch(id, "^a[0-9]{1,4}$", RegexOptions.CultureInvariant);
        }

        /// <summary>
        /// Throws E21 for a project with no ProjectDir; otherwise returns the assets subfolder,
        /// creating it when absent.
        /// </summary>
        private static string Dir(Project p)
        {
            if (p.ProjectDir == null) throw new ZmsException("E21", "the project is not saved yet");
            string dir = Path.Combine(p.ProjectDir, Folder);
            Directory.CreateDirectory(dir);
            return dir;
        }
        /// <summary>
        /// Builds the forward-slash, project-relative name that is recorded in ImportedFiles, in
        /// the form EntryName matches.
        /// </summary>
        private static string Rel(string name) { return "assets/" + name; }

        // Source files are capped before they are copied into the project.
        private static void CheckSize(string path)
        {
            // The default cap is 256 MiB; the glTF and OBJ text files are checked against smaller
            // caps where they are read.
            CheckSize(path, 256L * 1024 * 1024);
        }
        private static void CheckSize(string path, long cap)
        {
            long size = new FileInfo(path).Length;
            // Sizes are reported in whole MiB, rounded down by the shift: a 300.5 MiB file against
            // the 256 MiB cap reports 300 and 256.
            if (size > cap)
                throw SceneLimits.TooBig("wmodel.why.bigfile", size >> 20, cap >> 20);
        }
        private static void CheckRoom(string dir, long need)
        {
            // A root that DriveInfo cannot describe (ArgumentException) or a drive query that
            // fails (IOException) skips the check rather than stopping the import.
            try
            {
                DriveInfo d = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(dir)));
                // Requires the needed bytes plus a 64 MiB margin, e.g. 100 MiB of companions needs
                // 164 MiB free; a drive that is not ready is not checked.
                if (d.IsReady && d.AvailableFreeSpace < need + 64L * 1024 * 1024)
                {
                    var e = new ZmsException("E11", "not enough free disk space for the model files"); e.Args = new[] { dir }; throw e;
                }
            }
            catch (ArgumentException) { }
            catch (IOException) { }
        }

        /// <summary>
        /// Copies src into dir under name, then hashes the destination and records the relative
        /// name and hash either as the main file or as an extra [name, sha] pair; returns the
        /// destination path.
        /// </summary>
        private static string Copy(string src, string dir, string name, ImportedFiles into, bool main)
        {
            // A missing source raises E64 with just its file name as the argument.
            if (!File.Exists(src))
            { var e = new ZmsException("E64", Path.GetFileName(src)); e.Args = new[] { Path.GetFileName(src) }; throw e; }
            CheckSize(src);
            string dst = Path.Combine(dir, name);
            // When source and destination are the same file (full paths compared
            // case-insensitively) the copy is skipped, but the file is still hashed and recorded,
            // so importing from inside the assets folder works.
            if (!string.Equals(Path.GetFullPath(src), Path.GetFullPath(dst), StringComparison.OrdinalIgnoreCase))
                File.Copy(src, dst, true);
            string sha = Hex.Sha256File(dst);
            if (main) { into.Main = Rel(name); into.MainSha256 = sha; }
            else into.Extra.Add(new string[] { Rel(name), sha });
            return dst;
        }
        /// <summary>
        /// Records the same way as Copy, but for content built in memory, such as a rewritten glTF,
        /// OBJ or MTL; an existing file of that name is overwritten.
        /// </summary>
        private static string Write(byte[] data, string dir, string name, ImportedFiles into, bool main)
        {
            string dst = Path.Combine(dir, name);
            File.WriteAllBytes(dst, data);
            string sha = Hex.Sha256File(dst);
            if (main) { into.Main = Rel(name); into.MainSha256 = sha; }
            else into.Extra.Add(new string[] { Rel(name), sha });
            return dst;
        }

        /// <summary>
        /// Returns the lowercased extension if it is one of ImageExts, else throws Unsupported; a
        /// null file is treated as empty and so also throws.
        /// </summary>
        private static string ImageExt(string file)
        {
            string ext = Path.GetExtension(file ?? "").ToLowerInvariant();
            if (Array.IndexOf(ImageExts, ext) < 0)
                throw SceneLimits.Unsupported("wmodel.why.image", Path.GetFileName(file));
            return ext;
        }

        // A referenced file must stay inside the model's own folder; any URI that
        // climbs out of it could name somebody else's data and is not imported.
        private static string Inside(string baseDir, string rel)
        {
            // Empty names, anything with a colon (drive letters or schemes such as http:) and
            // rooted paths are refused before any resolving.
            if (string.IsNullOrEmpty(rel) || rel.Contains(":") || rel.StartsWith("/", StringComparison.Ordinal)
                || rel.StartsWith("\\", StringComparison.Ordinal))
                throw SceneLimits.Unsupported("wmodel.why.outside", rel);
            // Percent-escapes are decoded first, so a uri like tex%20a.png names the file "tex
            // a.png", and GetFullPath collapses any ../ segments before the containment test.
            string full = Path.GetFullPath(Path.Combine(baseDir, Uri.UnescapeDataString(rel)));
            // The root ends in exactly one separator, so a sibling folder such as models2 does not
            // pass a prefix test against models.
            string root = Path.GetFullPath(baseDir).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                throw SceneLimits.Unsupported("wmodel.why.outside", rel);
            return full;
        }

        // A GLB carries its textures and geometry inside, so it is the one format
        // that can be copied as-is. glTF and OBJ both point at companion files that
        // live next to them, which have to land in the project folder too or the
        // model asks the game for a file that never arrives.
        public static ImportedFiles ImportModel(Project p, string assetId, string sourcePath)
        {
            // Malformed ids are rejected before any file is touched.
            if (!IsAssetId(assetId)) throw new ZmsException("E21", "asset id " + assetId);
            string ext = Path.GetExtension(sourcePath).ToLowerInvariant();
            // An .fbx source gets its own Unsupported message; any other unlisted extension is
            // reported as Unreadable.
            if (Array.IndexOf(ModelExts, ext) < 0)
                throw ext == ".fbx"
                    ? SceneLimits.Unsupported("wmodel.why.fbx", Path.GetFileName(sourcePath))
                    : SceneLimits.Unreadable("wmodel.why.notglb", Path.GetFileName(sourcePath));
            string dir = Dir(p);
            // Removes the numbered companions of the previous import, so a re-import with fewer
            // buffers or textures leaves no stale files behind. A source that already lies in the
            // assets folder is read from there, so nothing is removed in that case.
            if (!string.Equals(Path.GetDirectoryName(Path.GetFullPath(sourcePath)), Path.GetFullPath(dir), StringComparison.OrdinalIgnoreCase))
                Clean(p, assetId);
            var into = new ImportedFiles();
            into.Name = Path.GetFileName(sourcePath);
            // Relative references in glTF and OBJ are resolved against the source file's own
            // folder.
            string baseDir = Path.GetDirectoryName(Path.GetFullPath(sourcePath));

            // GLB becomes <id>.glb as the main file, with no extras.
            if (ext == ".glb") { Copy(sourcePath, dir, assetId + ".glb", into, true); return into; }

            if (ext == ".gltf")
            {
                // The glTF JSON itself is capped at 32 MiB, below the 256 MiB that its companions
                // may each reach.
                CheckSize(sourcePath, 32L * 1024 * 1024);
                JObject gltf;
                // Any parse failure other than a ZmsException is reported as Unreadable under the
                // file's name.
                try { gltf = Json.ParseObject(File.ReadAllText(sourcePath, Encoding.UTF8)); }
                catch (Exception ex) when (!(ex is ZmsException)) { throw SceneLimits.Unreadable("wmodel.why.notglb", Path.GetFileName(sourcePath)); }
                // The buffers and the images both deserve the same check: an embedded
                // file needs neither one, and one that points outside the folder is
                // another model entirely.
                var meta = new List<KeyValuePair<JObject, string>>();
                // Keys are group|fullpath, so a file used both as a buffer and as an image is
                // copied twice, once under each naming; values stay null until the copy pass
                // assigns a name.
                var seen = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                long total = 0;
                foreach (string group in new[] { "buffers", "images" })
                    foreach (object o in gltf.Arr(group) ?? new List<object>())
                    {
                        JObject item = o as JObject;
                        string uri = item == null ? null : item.Str("uri");
                        // Entries without a uri, or with an inline data: uri, are left untouched.
                        if (uri == null || uri.StartsWith("data:", StringComparison.OrdinalIgnoreCase)) continue;
                        // An image uri is checked for a supported extension before its path is
                        // checked.
                        if (group == "images") ImageExt(uri);
                        string full = Inside(baseDir, uri);
                        // meta keeps every reference in document order, duplicates included, so
                        // that each JSON item can have its uri rewritten later.
                        meta.Add(new KeyValuePair<JObject, string>(item, group + "|" + full));
                        string key = group + "|" + full;
                        if (!seen.ContainsKey(key))
                        {
                            seen[key] = null;
                            // The 33rd distinct companion, counting buffers and images together,
                            // aborts the import.
                            if (seen.Count > 32) throw SceneLimits.TooBigData("outside files");
                            // Only companions that exist add to the 256 MiB total; a missing one
                            // passes here and makes Copy raise E64 in the next pass.
                            if (File.Exists(full)) { total += new FileInfo(full).Length; if (total > 256L * 1024 * 1024) throw SceneLimits.TooBigData("outside files"); }
                        }
                    }
                // Disk space is checked once, before anything is copied.
                CheckRoom(dir, total);
                // Buffers and images are numbered separately in first-reference order, e.g.
                // a12_b0.bin, a12_b1.bin, a12_i0.png.
                int b = 0, n = 0;
                foreach (KeyValuePair<JObject, string> m in meta)
                {
                    // A null name marks a file not copied yet; later references reuse the first
                    // name, so two buffers pointing at one file share a12_b0.bin.
                    string name = seen[m.Value];
                    if (name == null)
                    {
                        bool asImage = m.Value.StartsWith("images|", StringComparison.Ordinal);
                        string src = m.Value.Substring(m.Value.IndexOf('|') + 1);
                        name = assetId + (asImage ? "_i" + (n++) + ImageExt(src) : "_b" + (b++) + ".bin");
                        Copy(src, dir, name, into, false);
                        seen[m.Value] = name;
                    }
                    // The uri becomes the bare new name, which resolves next to the rewritten glTF
                    // in the assets folder.
                    m.Key["uri"] = name;
                }
                // The rewritten glTF is written last, as the main file, after all its companions
                // are in place.
                Write(Encoding.UTF8.GetBytes(Json.Write(gltf)), dir, assetId + ".gltf", into, true);
                return into;
            }

            // OBJ points at a material library and that library names textures
            CheckSize(sourcePath, 64L * 1024 * 1024);
            string[] lines = File.ReadAllLines(sourcePath);
            var newObj = new StringBuilder();
            int t = 0;
            // Maps each texture token as written in the MTL to its new name, so a map shared by
            // several materials is copied once.
            var copied = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            bool mtlDone = false;
            foreach (string raw in lines)
            {
                string line = raw.TrimStart();
                // Only mtllib followed by a space or tab counts; leading whitespace on the line is
                // ignored.
                if ((line.StartsWith("mtllib ", StringComparison.OrdinalIgnoreCase)
                    || line.StartsWith("mtllib\t", StringComparison.OrdinalIgnoreCase)))
                {
                    // Everything after the keyword is taken as one library path, spaces included.
                    string libRel = line.Substring(7).Trim();
                    // Once one library has been imported, any further mtllib lines are dropped
                    // from the output.
                    if (mtlDone) continue;
                    string libPath = Inside(baseDir, libRel);
                    // A library that does not exist keeps its original line and leaves mtlDone
                    // unset, so a later mtllib line can still be imported.
                    if (!File.Exists(libPath)) { newObj.Append(raw).Append('\n'); continue; }
                    string libDir = Path.GetDirectoryName(libPath);
                    var mtl = new StringBuilder();
                    foreach (string ml in File.ReadAllLines(libPath))
                    {
                        string s = ml.Trim();
                        // Splitting into at most two pieces isolates the keyword, e.g. "map_Kd -s
                        // 1 1 1 wood.png" gives map_kd.
                        string[] w = s.Split(new[] { ' ', '\t' }, 2);
                        string kw = w[0].ToLowerInvariant();
                        if (kw == "map_kd" || kw == "map_bump" || kw == "bump" || kw == "norm" || kw == "map_pr" || kw == "map_pm" || kw == "map_ao" || kw == "map_ka" || kw == "map_ks" || kw == "map_d" || kw == "map_ns")
                        {
                            string[] parts = s.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                            // The last token is taken as the texture, so options before it, like
                            // -s 1 1 1, are kept as they are.
                            string tex = parts[parts.Length - 1];
                            string now;
                            if (!copied.TryGetValue(tex, out now))
                            {
                                // The extension is checked before the file's existence, so an
                                // unsupported texture type aborts the import even when that file
                                // is missing.
                                now = assetId + "_t" + t + ImageExt(tex);
                                string from = Inside(libDir, tex);
                                // A missing texture leaves the line as written and uses up no
                                // number.
                                if (!File.Exists(from)) { mtl.Append(ml).Append('\n'); continue; }
                                // At most 32 textures are copied; the 33rd existing one aborts the
                                // import.
                                if (t >= 32) throw SceneLimits.TooBigData("outside files");
                                Copy(from, dir, now, into, false);
                                copied[tex] = now;
                                t++;
                            }
                            parts[parts.Length - 1] = now;
                            // The rewritten line joins its tokens with single spaces.
                            mtl.Append(string.Join(" ", parts)).Append('\n');
                        }
                        else mtl.Append(ml).Append('\n');
                    }
                    // The library is always written as <id>.mtl, and the OBJ line below points at
                    // that name.
                    Write(Encoding.UTF8.GetBytes(mtl.ToString()), dir, assetId + ".mtl", into, false);
                    newObj.Append("mtllib ").Append(assetId).Append(".mtl\n");
                    mtlDone = true;
                    continue;
                }
                newObj.Append(raw).Append('\n');
            }
            Write(Encoding.UTF8.GetBytes(newObj.ToString()), dir, assetId + ".obj", into, true);
            return into;
        }

        /// <summary>
        /// Copies one image for an asset as &lt;id&gt;_&lt;suffix&gt;&lt;ext&gt;, returns its
        /// relative name and sets sha to its SHA-256.
        /// </summary>
        public static string ImportImage(Project p, string assetId, string suffix, string sourcePath, out string sha)
        {
            // The suffix must be 1 to 16 lowercase letters or digits, e.g. a4 with base gives
            // a4_base.
            if (!IsAssetId(assetId) || !Regex.IsMatch(suffix ?? "", "^[a-z0-9]{1,16}$", RegexOptions.CultureInvariant))
                throw new ZmsException("E21", "asset image name " + assetId + "_" + suffix);
            string ext = ImageExt(sourcePath);
            string dir = Dir(p);
            // Removes the same name under any other image extension, so replacing a12_base.png
            // with a .jpg leaves one file; a file that is the source itself is kept.
            foreach (string e in ImageExts)
            {
                string old = Path.Combine(dir, assetId + "_" + suffix + e);
                if (File.Exists(old) && !string.Equals(Path.GetFullPath(old), Path.GetFullPath(sourcePath), StringComparison.OrdinalIgnoreCase)) File.Delete(old);
            }
            var held = new ImportedFiles();
            Copy(sourcePath, dir, assetId + "_" + suffix + ext, held, false);
            // The copied bytes are decoded under the source file's name; the decoded image is not
            // kept.
            ImageIo.Decode(File.ReadAllBytes(Path.Combine(dir, assetId + "_" + suffix + ext)), Path.GetFileName(sourcePath));
            // held.Extra holds exactly the one pair Copy added: [relative name, sha].
            sha = held.Extra[0][1];
            return held.Extra[0][0];
        }

        /// <summary>Remove the files the last model import wrote for one asset.
        /// Images added for it under their own suffix are left alone.</summary>
        public static void Clean(Project p, string assetId)
        {
            // Does nothing for an unsaved project, a malformed id or a missing assets folder.
            if (p.ProjectDir == null || !IsAssetId(assetId)) return;
            string dir = Path.Combine(p.ProjectDir, Folder);
            if (!Directory.Exists(dir)) return;
            // Removes <id>.<anything>, e.g. a12.glb, a12.gltf, a12.obj and a12.mtl.
            foreach (string f in Directory.GetFiles(dir, assetId + ".*"))
                File.Delete(f);
            foreach (string f in Directory.GetFiles(dir, assetId + "_*"))
            {
                string name = Path.GetFileNameWithoutExtension(f);
                // Only numbered companions such as a12_b0.bin, a12_i3.png or a12_t7.jpg match;
                // suffixed images such as a12_base.png survive.
                if (Regex.IsMatch(name, "^" + assetId + "_(b|i|t)[0-9]+$", RegexOptions.CultureInvariant))
                    File.Delete(f);
            }
        }

        /// <summary>Delete every file in the assets folder that belongs to one model.</summary>
        public static void RemoveAll(Project p, string assetId)
        {
            if (p.ProjectDir == null || !IsAssetId(assetId)) return;
            string dir = Path.Combine(p.ProjectDir, Folder);
            if (!Directory.Exists(dir)) return;
            // The pattern a1* also lists a12.glb, so the name test limits deletion to a1 itself
            // and a1_ names.
            foreach (string f in Directory.GetFiles(dir, assetId + "*"))
            {
                string name = Path.GetFileNameWithoutExtension(f);
                if (name == assetId || name.StartsWith(assetId + "_", StringComparison.Ordinal))
                    File.Delete(f);
            }
        }

        /// <summary>Every file a model refers to, each listed once.</summary>
        public static List<string> FilesOf(JObject asset)
        {
            // The order is the source file, its extras, each material's base, normal and orm, then
            // the icon override values; empty names and ordinal duplicates are dropped.
            var seen = new List<string>();
            Action<string> add = f => { if (!string.IsNullOrEmpty(f) && !seen.Contains(f)) seen.Add(f); };
            JObject src = asset.Obj("source");
            if (src != null)
            {
                add(src.Str("file"));
                foreach (object o in src.Arr("extra") ?? new List<object>())
                {
                    var e = o as JObject;
                    if (e != null) add(e.Str("file"));
                }
            }
            foreach (object o in asset.Arr("materials") ?? new List<object>())
            {
                var m = o as JObject;
                if (m == null) continue;
                add(m.Str("base")); add(m.Str("normal")); add(m.Str("orm"));
            }
            JObject icon = asset.Obj("icon");
            JObject made = icon == null ? null : icon.Obj("override");
            // Every value under icon.override is treated as a file name.
            if (made != null) foreach (string k in made.Keys) add(made.Str(k));
            return seen;
        }

        /// <summary>Which of a model's files are missing or no longer match the
        /// hash recorded when they were added.</summary>
        public static List<string> Problems(Project p, JObject asset)
        {
            var issues = new List<string>();
            // Recorded hashes come only from the source entry and its extras; material and icon
            // files are checked for existence only.
            Dictionary<string, string> wanted = new Dictionary<string, string>(StringComparer.Ordinal);
            JObject src = asset.Obj("source");
            if (src != null)
            {
                // A source without a file name is stored under the empty key, which FilesOf never
                // yields.
                wanted[src.Str("file") ?? ""] = src.Str("sha256");
                foreach (object o in src.Arr("extra") ?? new List<object>())
                {
                    var e = o as JObject;
                    if (e != null && e.Str("file") != null) wanted[e.Str("file")] = e.Str("sha256");
                }
            }
            foreach (string rel in FilesOf(asset))
            {
                string path = p.AssetPath(rel);
                // A null path from AssetPath counts as missing.
                if (path == null || !File.Exists(path)) { issues.Add(rel); continue; }
                string expected;
                // A file with no recorded hash, or an empty one, passes on existence alone; hashes
                // are compared case-insensitively.
                if (wanted.TryGetValue(rel, out expected) && !string.IsNullOrEmpty(expected)
                    && !string.Equals(Hex.Sha256File(path), expected, StringComparison.OrdinalIgnoreCase))
                    issues.Add(rel);
            }
            return issues;
        }
    }
}
