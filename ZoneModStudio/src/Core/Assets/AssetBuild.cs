/*
 * Records and checks build pins for an asset container. ToJson and FromJson convert BuildPins to
 * and from the build.json shape, Save writes it through a temporary file, and Load reads either
 * that shape or a wrapper holding it under "assets". Pins and PinFiles fill a BuildPins from
 * templates, a package set and the container files on disk. Check compares stored pins against the
 * current executable hash and template hashes to decide whether a rebuild is needed.
 * WriteContainer writes a container and runs AssetCheck over it, whose rows collect in an
 * AssetCheckReport.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using ZoneModStudio.Core.Archive;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Text;
using ZoneModStudio.Core.Zen;

namespace ZoneModStudio.Core.Assets
{
    // Build pins recorded in build.json, kept separate from the project json.
    public static class AssetBuild
    {
        public const string BuildFile = "build.json";
        public const int Format = 1;

        // Throws E57 when the game executable has no known schema.
        public static SchemaSet RequireSchema(string exeSha256)
        {
            SchemaSet s = SchemaSet.ForExe(exeSha256);
            if (s == null)
            {
                string known = SchemaSet.KnownList();
                // The message shows at most the first 8 characters of the hash, or "?" when none
                // is given, so a 64-character hash is cut to its first 8 characters.
                string got = string.IsNullOrEmpty(exeSha256) ? "?" : exeSha256.Substring(0, Math.Min(8, exeSha256.Length));
                throw new ZmsException("E57", "known " + known + ", this game " + got)
                {
                    Args = new[] { known, got }
                };
            }
            return s;
        }


        public static JObject ToJson(BuildPins p)
        {
            JObject root = new JObject();
            // Stored as a long; FromJson reads it back with Long and requires it to equal Format.
            root["format"] = (long)Format;
            root["exeSha256"] = p.ExeSha256;
            root["schema"] = p.Schema;
            root["assetsHash"] = p.AssetsHash;
            // The id is written as 16 uppercase, zero-padded hex digits, for example 0x2A becomes
            // "000000000000002A", and FromJson parses it back in base 16.
            root["containerId"] = p.ContainerId.ToString("X16");
            var ts = new List<object>();
            foreach (var t in p.Templates)
            {
                JObject o = new JObject();
                // Each template record is a three-element array read by position: package path,
                // container, sha256.
                o["package"] = t[0];
                o["container"] = t[1];
                o["sha256"] = t[2];
                ts.Add(o);
            }
            root["templates"] = ts;
            var ps = new List<object>();
            foreach (var kv in p.Packages)
            {
                JObject o = new JObject();
                // Package records are two-element arrays: path, then sha256.
                o["path"] = kv[0];
                o["sha256"] = kv[1];
                ps.Add(o);
            }
            root["packages"] = ps;
            var fs = new List<object>();
            foreach (var f in p.Files)
            {
                JObject o = new JObject();
                o["name"] = f[0];
                o["sha256"] = f[1];
                // File sizes are held as invariant-culture strings in BuildPins but written as
                // JSON numbers, so a non-numeric size string throws here.
                o["bytes"] = long.Parse(f[2], CultureInfo.InvariantCulture);
                fs.Add(o);
            }
            root["files"] = fs;
            return root;
        }

        // Only format 1 is accepted; anything else throws E18.
        public static BuildPins FromJson(JObject o)
        {
            if (o == null || o.Long("format") != Format)
            {
                throw new ZmsException("E18", BuildFile);
            }
            // A missing containerId reads as "0", giving id 0 instead of failing the parse.
            BuildPins p = new BuildPins { ExeSha256 = o.Str("exeSha256"), Schema = o.Str("schema"), AssetsHash = o.Str("assetsHash"), ContainerId = Convert.ToUInt64(o.Str("containerId") ?? "0", 16) };
            // Each array is optional; when it is absent nothing is added to that list.
            if (o.Arr("templates") != null)
                foreach (JObject t in o.Arr("templates"))
                {
                    p.Templates.Add(new[] { t.Str("package"), t.Str("container"), t.Str("sha256") });
                }
            if (o.Arr("packages") != null)
                foreach (JObject t in o.Arr("packages"))
                {
                    p.Packages.Add(new[] { t.Str("path"), t.Str("sha256") });
                }
            if (o.Arr("files") != null)
                foreach (JObject t in o.Arr("files"))
                {
                    // The byte count is turned back into an invariant-culture string, the form
                    // ToJson expects to parse.
                    p.Files.Add(new[] { t.Str("name"), t.Str("sha256"), t.Long("bytes").ToString(CultureInfo.InvariantCulture) });
                }
            return p;
        }

        // From a finished set; templates are deduplicated and sorted by package path.
        public static BuildPins Pins(string exeSha256, SchemaSet s, IEnumerable<Template> templates, PackageSet set, string assetsHash, ulong containerId)
        {
            // A null schema set records a null schema key.
            BuildPins p = new BuildPins { ExeSha256 = exeSha256, Schema = s == null ? null : s.Key, AssetsHash = assetsHash, ContainerId = containerId };
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (Template t in templates)
            {
                // Null templates are skipped, and only the first template for each package path is
                // kept, compared ordinally.
                if (t != null && seen.Add(t.PackagePath))
                {
                    p.Templates.Add(new[] { t.PackagePath, t.Container, t.Sha256 });
                }
            }
            // The ordinal sort makes the record order independent of culture and of the order the
            // templates arrived in.
            p.Templates.Sort((a, b) => string.CompareOrdinal(a[0], b[0]));
            foreach (AssetOut o in set.Packages)
            {
                // Packages keep the order of set.Packages; each hash comes from Template.Hash over
                // the export and bulk data.
                p.Packages.Add(new[] { o.Package, Template.Hash(o.Export, o.Bulk) });
            }
            return p;
        }

        // Records the container files that exist beside build.json.
        public static void PinFiles(BuildPins p, string dir, string stem)
        {
            // Clearing first drops records for files that no longer exist; the extensions that
            // exist are recorded in the fixed order pak, utoc, ucas.
            p.Files.Clear();
            foreach (string e in new[] { ".pak", ".utoc", ".ucas" })
            {
                string f = Path.Combine(dir, stem + e);
                if (File.Exists(f))
                {
                    p.Files.Add(new[] { stem + e, Hex.Sha256File(f), new FileInfo(f).Length.ToString(CultureInfo.InvariantCulture) });
                }
            }
        }

        public static void Save(BuildPins p, string dir)
        {
            Directory.CreateDirectory(dir);
            string f = Path.Combine(dir, BuildFile);
            // Writing to a .tmp file first leaves the existing build.json untouched if the write
            // fails; the delete is needed because File.Move does not overwrite an existing target.
            File.WriteAllBytes(f + ".tmp", Json.WriteBytes(ToJson(p)));
            if (File.Exists(f))
            {
                File.Delete(f);
            }
            File.Move(f + ".tmp", f);
        }

        public static BuildPins Load(string dir)
        {
            string f = Path.Combine(dir, BuildFile);
            if (!File.Exists(f))
            {
                // No build.json means no pins, signalled by null rather than an exception.
                return null;
            }
            // A project build wrapper carries the pins under "assets"; without them there are none.
            JObject root = Json.ReadFile(f);
            if (root.Str("format") == "zms-build")
            {
                if (root.Obj("assets") != null)
                {
                    return FromJson(root.Obj("assets"));
                }
                return null;
            }
            // Any other format value reaches FromJson, which throws E18 unless it is the numeric
            // format 1.
            return FromJson(root);
        }

        // What changed since the pins. templateSha gives a source's current hash; a source that
        // cannot be read counts as changed.
        public static RebuildState Check(BuildPins p, string exeSha256, Func<string, string> templateSha)
        {
            RebuildState r = new RebuildState();
            // The executable hash compares case-insensitively, so upper and lower case hex of the
            // same hash match; a changed executable also reports whether its hash has a known
            // schema.
            if (!string.Equals(p.ExeSha256, exeSha256, StringComparison.OrdinalIgnoreCase))
            {
                r.Needed = true;
                r.ExeChanged = true;
                r.ExeUnknown = SchemaSet.ForExe(exeSha256) == null;
            }
            // With a null templateSha, only the executable is compared.
            if (templateSha != null)
                foreach (string[] rec in p.Templates)
                {
                    string now;
                    try
                    {
                        // rec[0] is the pinned package path and rec[2] the pinned sha256.
                        now = templateSha(rec[0]);
                    }
                    catch (ZmsException)
                    {
                        // Only ZmsException is turned into an unreadable source; other exceptions
                        // propagate to the caller.
                        now = null;
                    }
                    // This compares ordinally and case-sensitively, unlike the executable check,
                    // and a null from an unreadable source differs from any non-null pinned hash.
                    if (now != rec[2])
                    {
                        r.Needed = true;
                        r.Changed.Add(rec[0]);
                    }
                }
            return r;
        }

        // The assets half of the resource key: each part on its own line, in the given order.
        public static string AssetsHash(IEnumerable<string> parts)
        {
            // The version prefix and a newline after every part form the hashed text; for example
            // parts "a" and "b" hash "zms-assets-v1\na\nb\n" as UTF-8.
            StringBuilder b = new StringBuilder("zms-assets-v1\n");
            foreach (string p in parts)
            {
                b.Append(p).Append('\n');
            }
            return Hex.Sha256(Encoding.UTF8.GetBytes(b.ToString()));
        }

        // Fixed-id write followed by a check; the utoc/ucas pair is deleted when the check fails.
        public static IoStoreReport WriteContainer(PackageSet set, ulong containerId, IList<string> order, string dir, string stem, DecoderSet d, out AssetCheckReport check)
        {
            // The layout is built from the caller's id and order, so the same set, id and order
            // give the same layout.
            IoStoreReport rep = IoStoreWriter.Write(set.Layout(containerId, order), dir, stem);
            // check is always assigned, whether or not it passes.
            check = AssetCheck.Container(rep.UtocPath, set, d);
            if (!check.Ok)
            {
                // Only the utoc and ucas files are removed; an IOException while deleting is
                // ignored, so the report is still returned and the failure shows through check.
                try
                {
                    File.Delete(rep.UtocPath);
                    File.Delete(rep.UcasPath);
                }
                catch (IOException)
                {
                }
            }
            return rep;
        }
    }

    // One validation step.
    public sealed class CheckRow
    {
        public string Id;
        public bool Ok;
        public bool Warn;
        public string Package;
        public string Detail;

        public override string ToString()
        {
            // Ok decides first, so a row with Warn set but Ok false prints FAIL; for example Ok
            // and Warn with Id "X", Package "p" and Detail "d" gives "WARN X p: d".
            return (Ok ? (Warn ? "WARN " : "PASS ") : "FAIL ") + Id + (Package == null ? "" : " " + Package) + (string.IsNullOrEmpty(Detail) ? "" : ": " + Detail);
        }
    }

    public sealed class AssetCheckReport
    {
        public readonly List<CheckRow> Rows = new List<CheckRow>();

        /// <summary>
        /// An empty report counts as passing, and warning rows never fail it because Warn sets Ok
        /// to true.
        /// </summary>
        public bool Ok
        {
            get
            {
                foreach (CheckRow r in Rows)
                    if (!r.Ok)
                    {
                        return false;
                    }
                return true;
            }
        }

        public void Add(string id, bool ok, string package, string detail)
        {
            Rows.Add(new CheckRow { Id = id, Ok = ok, Package = package, Detail = detail });
        }

        public void Warn(string id, string package, string detail)
        {
            Rows.Add(new CheckRow { Id = id, Ok = true, Warn = true, Package = package, Detail = detail });
        }

        public void Merge(AssetCheckReport o)
        {
            Rows.AddRange(o.Rows);
        }

        public CheckRow FirstFail()
        {
            foreach (CheckRow r in Rows)
                if (!r.Ok)
                {
                    return r;
                }
            return null;
        }

        /// <summary>
        /// True when any row with this exact id, compared ordinally, failed.
        /// </summary>
        public bool Failed(string id)
        {
            foreach (CheckRow r in Rows)
                if (r.Id == id && !r.Ok)
                {
                    return true;
                }
            return false;
        }

        /// <summary>
        /// Only the first failing row is reported; Args carries its id and its detail, or an empty
        /// string when the detail is null.
        /// </summary>
        public void ThrowIfFailed()
        {
            CheckRow fail = FirstFail();
            if (fail != null)
            {
                throw new ZmsException("E60", fail.Id + ": " + fail.Package + " " + fail.Detail)
                {
                    Args = new[] { fail.Id, fail.Detail ?? "" }
                };
            }
        }

        public override string ToString()
        {
            StringBuilder b = new StringBuilder();
            foreach (CheckRow r in Rows)
            {
                b.Append(r).Append('\n');
            }
            return b.ToString();
        }
    }

    // Meshes read from source files: skeleton rigid transform, vertex points, pak-local joint per point.
    public sealed class ExpectedPackage
    {
        public string Package;
        public bool Skinned;
        public readonly List<double[]> Points = new List<double[]>();
        public readonly List<string> PointJoints = new List<string>();
        /// <summary>
        /// Q starts as {0, 0, 0, 1} and T as zero, the identity rotation with w last and no
        /// translation.
        /// </summary>
        public double[] Q = { 0, 0, 0, 1 };
        public double[] T = new double[3];
    }

    public sealed class ModelGeometry
    {
        /// <summary>
        /// Expected meshes are keyed by package name, compared ordinally.
        /// </summary>
        public readonly Dictionary<string, ExpectedPackage> Packages = new Dictionary<string, ExpectedPackage>(StringComparer.Ordinal);
        public double Tolerance = 0.001;
    }

    public sealed class CheckContext
    {
        public TemplateSet Templates;
        public SchemaSet Schema;
        public ScriptObjects Global;
        public Func<string, bool> GamePackageExists;
        public Dictionary<string, Rgb8> VtSources = new Dictionary<string, Rgb8>(StringComparer.Ordinal);
        public Dictionary<string, Rgba8> IconSources = new Dictionary<string, Rgba8>(StringComparer.Ordinal);
        /// <summary>
        /// Default budgets and limits; TriangleWarn is set below TriangleLimit.
        /// </summary>
        public double VtErrorBudget = 12.0;
        public int TriangleLimit = 250000;
        public int TriangleWarn = 60000;
        public int VertexLimit = 4000000;
    }
}
