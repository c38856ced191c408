/*
 * Builds, stores and queries a list of spawn positions for one level. Get first tries the stored
 * gzip record through Load and Read. If that is missing or rejected, it reads the BaseGame and
 * optionally the DLC1 SpawnActorPrototypes bins, Build runs every root through RowOf, and Store
 * writes the result to disk. Save and Read must agree field for field: magic, a JSON header, a
 * prototype string table, then rows that point into that table by index. Types order is part of
 * the format and of the index comparisons in RowOf and Height, and every lookup scans all rows by
 * horizontal distance only.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Numerics;
using System.Text;
using ZoneModStudio.Core.Archive;
using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Game;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Records
{
    // Positions of what the game spawns, for placing something by ground rather than by guesswork. Every
    // point here is read out of the game's own `.cfg` record: a coordinate the gamedata names, not one
    // that is inferred. The spawn records are read once, the useful rows kept, and the raw bin never is.
    public sealed class SpawnPosIndex
    {
        /// <summary>
        /// Read rejects any record whose header reader differs from this value, so a change to the
        /// row layout needs a new value here; older files are then rebuilt instead of misread.
        /// </summary>
        public const string Reader = "spawnpos=2";
        public const string FileName = "spawnpos.bin.gz";
        /// <summary>
        /// Written as raw ASCII bytes with no length prefix, so Read reads back exactly
        /// Magic.Length bytes to compare.
        /// </summary>
        public const string Magic = "ZMSSPOS2";
        /// <summary>
        /// Height accepts a ground spawn as "near" only within this horizontal distance; SafeLiftCm
        /// is added to Z only on the fallback rule.
        /// </summary>
        public const double NearCm = 800;
        public const double SafeLiftCm = 30;

        /// <summary>
        /// A row stores its type as an index into this array, saved as one byte. Reordering or
        /// inserting entries changes the meaning of saved rows and of the ContextualAction index
        /// comparisons in RowOf and Height.
        /// </summary>
        public static readonly string[] Types = {"Item", "PackOfItems", "ItemContainer", "DeadBody", "Marker",
            "ContextualAction", "LairSpawner", "WeatherSelection", "FogVolume", "Radiation", "Anomaly", "QuestArea"};
        /// <summary>
        /// Row.Shape is an index into this array; an unknown or missing shape falls back to 0,
        /// which is Box.
        /// </summary>
        public static readonly string[] Shapes = {"Box", "Cylinder", "Sphere", "Freeform"};
        public static readonly string[] GroundTypes = {"Item", "PackOfItems", "ItemContainer", "DeadBody"};

        /// <summary>
        /// Rows holds only the kept rows, while Scanned counts every root read, so Scanned minus
        /// Rows.Count is what RowOf dropped.
        /// </summary>
        public readonly List<SpawnRow> Rows = new List<SpawnRow>();
        /// <summary>
        /// The SHA-256 of each non-null input bin, joined by "+" in input order; Read loads it back
        /// from the header.
        /// </summary>
        public string SourceSha;
        public int Scanned;

        public static int TypeIndex(string spawnType)
        {
            // Everything up to and including the first "::" is dropped so an enum-qualified value
            // matches. For example, "X::Marker" becomes "Marker" and returns 4. Null is treated as
            // "", which gives -1.
            string tail = spawnType ?? "";
            int sep = tail.IndexOf("::", StringComparison.Ordinal);
            if (sep >= 0)
            {
                tail = tail.Substring(sep + 2);
            }
            return Array.IndexOf(Types, tail.Trim());
        }

        public static SpawnPosIndex Build(IEnumerable<byte[]> bins, string level)
        {
            var result = new SpawnPosIndex();
            var shas = new List<string>();
            foreach (byte[] bin in bins)
            {
                if (bin == null)
                {
                    continue;
                }
                shas.Add(Hex.Sha256(bin));
                var cfg = CfgBin.Parse(bin, "SpawnActorPrototypes");
                for (int i = 0; i < cfg.RootCount; i++)
                {
                    var r = cfg.ReadRoot(i);
                    // Counted before RowOf decides, so dropped roots are included.
                    result.Scanned++;
                    var row = RowOf(r, level);
                    if (row != null)
                    {
                        result.Rows.Add(row);
                    }
                }
            }
            // For example, two bins give "hashA+hashB"; a null bin is skipped and adds no hash.
            result.SourceSha = string.Join("+", shas.ToArray());
            return result;
        }

        // A spawn BELONGS to a level when its level name is that level. A `Trigger`/`WeatherSelection`
        // whose section lies under that level and names a quest (`_MQ`) is kept as a quest area, with
        // the section below the level as its extra.
        public static SpawnRow RowOf(CfgNode r, string level)
        {
            if (r.Kids == null)
            {
                return null;      // a record cut without its children: nothing to place
            }
            string section = r.Leaf("LevelName") ?? "";
            string spawnType = r.Leaf("SpawnType") ?? "";
            // The same "::" stripping as TypeIndex, kept as a string for the suffix, prefix and
            // Trigger checks below.
            string shortType = spawnType.IndexOf("::", StringComparison.Ordinal) >= 0
                ? spawnType.Substring(spawnType.IndexOf("::", StringComparison.Ordinal) + 2).Trim() : spawnType.Trim();
            int type;
            string questSection = null;
            if (section == level)
            {
                type = TypeIndex(spawnType);
                // e.g. "PsyAnomaly" and "AnomalyLv3" have no entry in Types, but they end or begin
                // with "Anomaly" and so take the Anomaly index.
                if (type < 0 && (shortType.EndsWith("Anomaly", StringComparison.Ordinal)
                    || shortType.StartsWith("Anomaly", StringComparison.Ordinal)))
                {
                    type = Array.IndexOf(Types, "Anomaly");    // `AnomalyLv3`, `AnomalyLv3_MET`
                }
            }
            else if (section.StartsWith(level + "/", StringComparison.Ordinal)
                && section.IndexOf("_MQ", StringComparison.Ordinal) >= 0
                && (shortType == "Trigger" || shortType == "WeatherSelection"))
            {
                type = Array.IndexOf(Types, "QuestArea");
                // For example, level "L" and section "L/A_MQ1" give "A_MQ1", which ends up in
                // row.Extra.
                questSection = section.Substring(level.Length + 1);
            }
            else
            {
                return null;
            }
            // The type must have resolved, and all three positions must parse. A spawn on the
            // level with an unrecognised SpawnType, or with any missing coordinate, yields no row.
            if (type < 0 || !Num(r.Leaf("PositionX"), out double x) || !Num(r.Leaf("PositionY"), out double y)
                || !Num(r.Leaf("PositionZ"), out double z))
            {
                return null;
            }
            // Proto falls back to "" so Save's prototype dictionary never receives a null key.
            var row = new SpawnRow
            {
                Type = (byte)type,
                X = (float)x,
                Y = (float)y,
                Z = (float)z,
                Proto = r.Leaf("SpawnedPrototypeSID") ?? "",
            };
            string typeName = Types[type];
            // Every type from ContextualAction onward gets these extra fields, which covers
            // ContextualAction through QuestArea. The four ground types and Marker leave them as
            // SpawnRow initialises them.
            if (type >= Array.IndexOf(Types, "ContextualAction"))
            {
                // A missing or unparsable yaw or priority becomes 0, and a missing scale becomes
                // 1, so such a row reads as unrotated and unscaled.
                row.Yaw = Num(r.Leaf("RotatorAngleYaw"), out double yaw) ? (float)yaw : 0f;
                row.Sx = Num(r.Leaf("ScaleX"), out double sx) ? (float)sx : 1f;
                row.Sy = Num(r.Leaf("ScaleY"), out double sy) ? (float)sy : 1f;
                row.Sz = Num(r.Leaf("ScaleZ"), out double sz) ? (float)sz : 1f;
                row.Prio = Num(r.Leaf("Priority"), out double prio) ? (float)prio : 0f;
                string shape = r.Leaf("TriggerShape") ?? "";
                int sh = Array.IndexOf(Shapes, shape.IndexOf("::", StringComparison.Ordinal) >= 0 ? shape.Substring(shape.IndexOf("::", StringComparison.Ordinal) + 2) : shape);
                row.Shape = (byte)(sh < 0 ? 0 : sh);
                // Flag bits: 1 is SpawnOnStart, 2 is ActiveLair, and 4 is a hidden weather visual.
                // Only the last of these also accepts "1" as true.
                byte flags = 0;
                if (string.Equals(r.Leaf("SpawnOnStart"), "true", StringComparison.OrdinalIgnoreCase))
                {
                    flags |= 1;
                }
                if (string.Equals(r.Leaf("ActiveLair"), "true", StringComparison.OrdinalIgnoreCase))
                {
                    flags |= 2;
                }
                string weatherHidden = r.Leaf("DisableWeatherVisual");
                if (string.Equals(weatherHidden, "true", StringComparison.OrdinalIgnoreCase) || weatherHidden == "1")
                {
                    flags |= 4;
                }
                row.Flags = flags;
                switch (typeName)
                {
                    case "ContextualAction":
                        // This replaces Proto outright, so it becomes "" when ContextualActionSID
                        // is absent. LairSpawner instead keeps SpawnedPrototypeSID as its
                        // fallback.
                        row.Proto = r.Leaf("ContextualActionSID") ?? "";
                        break;
                    case "LairSpawner":
                        row.Proto = r.Leaf("LairPrototypeSID") ?? row.Proto;
                        row.Extra = r.Leaf("InitialInhabitantFaction");
                        break;
                    case "WeatherSelection":
                        row.Extra = r.Leaf("VolumeSID");
                        break;
                    case "Radiation":
                        row.Extra = r.Leaf("Radioactivity");
                        break;
                    case "QuestArea":
                        row.Extra = questSection;
                        break;
                }
            }
            return row;
        }

        /// <summary>
        /// A trailing 'f' is stripped so "12.5f" reads as 12.5, and the invariant culture makes '.'
        /// the decimal point on any locale. Null returns false with v set to 0.
        /// </summary>
        static bool Num(string s, out double v)
        {
            v = 0;
            return s != null && double.TryParse(s.Trim().TrimEnd('f'), NumberStyles.Float, CultureInfo.InvariantCulture, out v);
        }

        // ---- The gzip record ------------------------------------------------
        public byte[] Save()
        {
            using (var ms = new MemoryStream())
            {
                // leaveOpen keeps ms alive after the gzip stream is disposed. ToArray runs only
                // after the inner using blocks close, which flushes the gzip footer; reading ms
                // earlier would give a truncated stream.
                using (var gz = new GZipStream(ms, CompressionLevel.Optimal, true))
                using (var w = new BinaryWriter(gz, new UTF8Encoding(false)))
                {
                    w.Write(Encoding.ASCII.GetBytes(Magic));
                    var head = new JObject();
                    head["reader"] = Reader;
                    head["sourceSha256"] = SourceSha;
                    head["rows"] = Rows.Count;
                    head["scanned"] = Scanned;
                    // BinaryWriter writes a length-prefixed UTF-8 string, which Read takes back
                    // with ReadString.
                    w.Write(Json.Compact(head));
                    // Each distinct Proto is written once, compared ordinally and in first-seen
                    // order, and rows then carry a four-byte index into that list. For example,
                    // protos A, B, A give the table [A, B] and the indices 0, 1, 0.
                    var protoId = new Dictionary<string, int>(StringComparer.Ordinal);
                    var protos = new List<string>();
                    foreach (var row in Rows)
                    {
                        if (!protoId.ContainsKey(row.Proto))
                        {
                            protoId[row.Proto] = protos.Count;
                            protos.Add(row.Proto);
                        }
                    }
                    w.Write(protos.Count);
                    foreach (string p in protos)
                    {
                        w.Write(p);
                    }
                    w.Write(Rows.Count);
                    // Row layout, mirrored by Read: type byte, X, Y, Z floats, prototype index
                    // int, yaw, sx, sy, sz and priority floats, shape byte, flags byte, then the
                    // extra string.
                    foreach (var row in Rows)
                    {
                        w.Write(row.Type);
                        w.Write(row.X);
                        w.Write(row.Y);
                        w.Write(row.Z);
                        w.Write(protoId[row.Proto]);
                        w.Write(row.Yaw);
                        w.Write(row.Sx);
                        w.Write(row.Sy);
                        w.Write(row.Sz);
                        w.Write(row.Prio);
                        w.Write(row.Shape);
                        w.Write(row.Flags);
                        // Null is written as "", and Read turns "" back into null, so both come
                        // back as null.
                        w.Write(row.Extra ?? "");
                    }
                }
                return ms.ToArray();
            }
        }

        public static SpawnPosIndex Read(byte[] data)
        {
            try
            {
                using (var ms = new MemoryStream(data))
                using (var gz = new GZipStream(ms, CompressionMode.Decompress))
                using (var r = new BinaryReader(gz, new UTF8Encoding(false)))
                {
                    // Every rejection returns null instead of throwing, so Get treats a bad or
                    // outdated file as absent and rebuilds it.
                    if (Encoding.ASCII.GetString(r.ReadBytes(Magic.Length)) != Magic)
                    {
                        return null;
                    }
                    var head = Json.ParseObject(r.ReadString());
                    if (head.Str("reader") != Reader)
                    {
                        return null;
                    }
                    // Scanned is 0 when the header lacks it; SourceSha is taken as the header
                    // gives it.
                    var result = new SpawnPosIndex { SourceSha = head.Str("sourceSha256"), Scanned = (int)head.Long("scanned", 0) };
                    int pc = r.ReadInt32();
                    // The counts are bounded before any array is allocated, and the row count must
                    // also equal the header's "rows" value.
                    if (pc < 0 || pc > 1000000)
                    {
                        return null;
                    }
                    var protos = new string[pc];
                    for (int i = 0; i < pc; i++)
                    {
                        protos[i] = r.ReadString();
                    }
                    int n = r.ReadInt32();
                    if (n < 0 || n > 5000000 || n != head.Long("rows", -1))
                    {
                        return null;
                    }
                    for (int i = 0; i < n; i++)
                    {
                        byte t = r.ReadByte();
                        float x = r.ReadSingle(), y = r.ReadSingle(), z = r.ReadSingle();
                        int pid = r.ReadInt32();
                        // The type and the prototype index are checked per row; a single bad row
                        // rejects the whole file.
                        if (t >= Types.Length || pid < 0 || pid >= pc)
                        {
                            return null;
                        }
                        var row = new SpawnRow { Type = t, X = x, Y = y, Z = z, Proto = protos[pid] };
                        row.Yaw = r.ReadSingle();
                        row.Sx = r.ReadSingle();
                        row.Sy = r.ReadSingle();
                        row.Sz = r.ReadSingle();
                        row.Prio = r.ReadSingle();
                        row.Shape = r.ReadByte();
                        row.Flags = r.ReadByte();
                        string extra = r.ReadString();
                        row.Extra = extra.Length == 0 ? null : extra;
                        result.Rows.Add(row);
                    }
                    return result;
                }
            }
            catch (Exception ex) when (ex is IOException || ex is InvalidDataException || ex is EndOfStreamException || ex is ZmsException || ex is FormatException)
            {
                return null;
            }
        }

        public static string PathOf(GameIndex gi)
        {
            return Path.Combine(SideBins.DirOf(gi), FileName);
        }

        public static SpawnPosIndex Load(GameIndex gi)
        {
            if (gi == null || gi.Dir == null)
            {
                return null;
            }
            string path = PathOf(gi);
            return File.Exists(path) ? Read(File.ReadAllBytes(path)) : null;
        }

        public void Store(GameIndex gi)
        {
            string path = PathOf(gi);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Save runs completely before the existing file is touched, so a failure while
            // building the bytes leaves the previous record in place.
            File.WriteAllBytes(path + ".tmp", Save());
            if (File.Exists(path))
            {
                File.Delete(path);
            }
            File.Move(path + ".tmp", path);
        }

        // BaseGame and, when the index has a DLC1 layer, DLC1 are read once and merged.
        public static SpawnPosIndex Get(GameInstall g, GameIndex gi, Action<string> progress)
        {
            // A stored record is returned without reading any game bins. One that Read rejects
            // comes back as null here, and is rebuilt and overwritten below.
            var ready = Load(gi);
            if (ready != null)
            {
                return ready;
            }
            var bins = new List<byte[]>();
            progress?.Invoke("base");
            // A BaseGame read failure is not caught here. Only a DLC1 failure is logged and
            // skipped, which leaves a base-only index.
            bins.Add(SideBins.FromGame(g, "BaseGame", "SpawnActorPrototypes"));
            if (gi.Layers().Contains("dlc1"))
            {
                progress?.Invoke("dlc1");
                try
                {
                    bins.Add(SideBins.FromGame(g, "DLC1", "SpawnActorPrototypes"));
                }
                catch (ZmsException ex)
                {
                    Log.Info("spawn positions: DLC1 spawns not read: " + ex.Message);
                }
            }
            var watch = System.Diagnostics.Stopwatch.StartNew();
            // The level is fixed, so only WorldMap_WP spawns and its quest subsections are kept,
            // across both bins.
            var built = Build(bins, "WorldMap_WP");
            bins.Clear();   // the raw bins are never kept: only the record below is
            built.Store(gi);
            Log.Info("spawn positions: " + built.Rows.Count + " of " + built.Scanned + " spawn records kept (WorldMap_WP) in "
                + watch.ElapsedMilliseconds + " ms; the raw bin is not kept");
            return built;
        }

        // ---- Lookups (all free, all in memory) -------------------------------

        public static double Dist(SpawnRow r, double x, double y)
        {
            // Horizontal distance only, with Z ignored. For example, a row at (300, 400) measured
            // from (0, 0) gives 500.
            double dx = r.X - x, dy = r.Y - y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        public SpawnRow Nearest(double x, double y, Func<SpawnRow, bool> filter, out double dist)
        {
            // The strict < keeps the earliest row on ties. No rows, or none passing the filter,
            // gives null with dist left at double.MaxValue.
            SpawnRow best = null;
            dist = double.MaxValue;
            foreach (var r in Rows)
            {
                if (filter != null && !filter(r))
                {
                    continue;
                }
                double d = Dist(r, x, y);
                if (d < dist)
                {
                    dist = d;
                    best = r;
                }
            }
            return best;
        }

        // The ground under (x,y): the Z of a near ground spawn (item, pack, container, body) within
        // NearCm, else the Z of the nearest item, pack, container, body, marker, contextual action or
        // anomaly spawn, lifted by SafeLiftCm.
        public HeightResult Height(double x, double y)
        {
            // For example, a ground spawn 600 cm away gives rule "near" with its own Z. One 900 cm
            // away falls through to the second pass.
            var near = Nearest(x, y, r => Array.IndexOf(GroundTypes, r.TypeName) >= 0, out double dNear);
            if (near != null && dNear <= NearCm)
            {
                return new HeightResult { Rule = "near", Z = near.Z, Distance = dNear, Row = near };
            }
            // The index comparison covers Item, PackOfItems, ItemContainer, DeadBody, Marker and
            // ContextualAction, with Anomaly added by name. This pass may pick the same far ground
            // row as the first, this time lifted by SafeLiftCm, and it returns null only when no
            // such row exists.
            var safe = Nearest(x, y, r => r.Type <= Array.IndexOf(Types, "ContextualAction") || r.TypeName == "Anomaly", out double dSafe);
            if (safe != null)
            {
                return new HeightResult { Rule = "safe", Z = safe.Z + SafeLiftCm, Distance = dSafe, Row = safe };
            }
            return null;
        }

        public List<SpawnRow> Around(double x, double y, double radiusCm, int max)
        {
            // Every row within the radius, including one exactly on it, is collected and sorted
            // nearest first, then cut to max; a max of 0 or less gives an empty list. List.Sort is
            // unstable, so rows at equal distance may come in either order.
            var hits = new List<KeyValuePair<double, SpawnRow>>();
            foreach (var r in Rows)
            {
                double d = Dist(r, x, y);
                if (d <= radiusCm)
                {
                    hits.Add(new KeyValuePair<double, SpawnRow>(d, r));
                }
            }
            hits.Sort((a, b) => a.Key.CompareTo(b.Key));
            var result = new List<SpawnRow>();
            foreach (var h in hits)
            {
                if (result.Count >= max)
                {
                    break;
                }
                result.Add(h.Value);
            }
            return result;
        }
    }
}
