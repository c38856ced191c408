/*
 * Reads and writes a world record's placement and builds the lines of a world patch. WPlace reads
 * its numbers back from the text stored under "place" and writes them through StashRecord.Canon. N
 * supplies the PatchNode constructors, number formats and lookups used to build or search patch
 * trees. SpawnNode uses these to lay out a spawn node stanza, which a caller opens with Head, may
 * extend, and closes with End.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Records;
using ZoneModStudio.Core.Text;

// Typed views over a world record's JSON.
namespace ZoneModStudio.Core.World
{
    // The placement, stored under "place" - shared by every world kind.
    public sealed class WPlace
    {
        public readonly JObject Raw;
        public WPlace(JObject raw) { Raw = raw; }
        public static WPlace Of(JObject rec) { JObject o = rec == null ? null : rec.Obj("place"); return o == null ? null : new WPlace(o); }
        /// <summary>
        /// A coordinate that is missing or does not parse with the invariant culture reads as 0, so
        /// here a missing value and a real 0 look alike; Complete tells them apart.
        /// </summary>
        double P(string k) { string s = Raw.Str(k); double v; return s != null && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : 0; }
        public double X { get { return P("x"); } }
        public double Y { get { return P("y"); } }
        public double Z { get { return P("z"); } }
        public double Yaw { get { return P("yaw"); } }
        public string ZRule { get { return Raw.Str("zRule"); } }
        public string Source { get { return Raw.Str("source"); } }
        /// <summary>
        /// Yaw is not required, so a placement with x, y and z but no yaw counts as complete and
        /// its yaw reads as 0.
        /// </summary>
        public bool Complete { get { return Raw.Str("x") != null && Raw.Str("y") != null && Raw.Str("z") != null; } }
        public static void Set(JObject rec, double x, double y, double z, double yaw, string source, string zRule)
        {
            JObject p = rec.Ensure("place");
            p["x"] = StashRecord.Canon(x); p["y"] = StashRecord.Canon(y); p["z"] = StashRecord.Canon(z);
            // A null source or zRule is stored as "map" or "typed", so both keys are always
            // present after Set.
            p["yaw"] = StashRecord.Canon(yaw); p["source"] = source ?? "map"; p["zRule"] = zRule ?? "typed";
        }
    }

    // Lines of a world patch and the number formats they use.
    public static class N
    {
        /// <summary>
        /// A null value becomes an empty string, so a line made here never has a null Value.
        /// </summary>
        public static PatchNode L(string name, string value) { return new PatchNode { Name = name, Value = value ?? "" }; }
        public static PatchNode S(string name, params PatchNode[] kids) { return new PatchNode { Name = name, Kids = new List<PatchNode>(kids) }; }
        public static PatchNode Sk(string name, string braces, params PatchNode[] kids) { return new PatchNode { Name = name, Kids = new List<PatchNode>(kids), Braces = braces ?? "" }; }
        public static PatchNode Bp(string name, params PatchNode[] kids) { return new PatchNode { Name = name, Kids = new List<PatchNode>(kids), Braces = "bpatch", Bpatch = true }; }
        public static string F(double v) { return ValueLexer.Render("float", v); }
        /// <summary>
        /// Rounds to one decimal before rendering, so 12.34 is rendered from 12.3.
        /// </summary>
        public static string F1(double v) { return ValueLexer.Render("float", Math.Round(v, 1)); }
        /// <summary>
        /// Always three decimals with a dot: 12.3456 gives "12.346" and 5 gives "5.000".
        /// </summary>
        public static string F3(double v) { return Math.Round(v, 3).ToString("0.000", CultureInfo.InvariantCulture); }
        public static string I(long v) { return v.ToString(CultureInfo.InvariantCulture); }
        public static string Leaf(PatchNode n, string name)
        {
            if (n == null || n.Kids == null) return null;
            // Only nodes without kids count here, and the first matching name wins.
            foreach (PatchNode k in n.Kids) if (k.Name == name && k.Kids == null) return k.Value;
            return null;
        }
        public static PatchNode Child(PatchNode n, string name)
        {
            if (n == null || n.Kids == null) return null;
            // Unlike Leaf, a node that has kids can also match.
            foreach (PatchNode k in n.Kids) if (k.Name == name) return k;
            return null;
        }
        public static void Values(PatchNode n, List<string> into)
        {
            // Walks depth first and skips empty values; n itself must not be null.
            if (n.Kids == null) { if (!string.IsNullOrEmpty(n.Value)) into.Add(n.Value); return; }
            foreach (PatchNode k in n.Kids) Values(k, into);
        }
    }

    // The spawn node stanza.
    public static class SpawnNode
    {
        public const string Level = "WorldMap_WP";
        public const string MapPath = "/Game/_Stalker_2/maps/_Stalker2_WorldMap/WorldMap_WP";
        public static PatchNode Head(string sid, string guid, bool spawnOnStart, double x, double y, double z, double yaw, double sx, double sy, double sz, bool version, string yawText = null)
        {
            var n = new PatchNode { Name = sid, Kids = new List<PatchNode>() };
            n.Kids.Add(N.L("SID", sid));
            // When version is set, this line sits directly after SID, so the remaining lines keep
            // their fixed order either way.
            if (version) n.Kids.Add(N.L("NodePrototypeVersion", "10"));
            n.Kids.Add(N.L("SpawnOnStart", spawnOnStart ? "true" : "false"));
            n.Kids.Add(N.L("PositionX", N.F1(x)));
            n.Kids.Add(N.L("PositionY", N.F1(y)));
            n.Kids.Add(N.L("PositionZ", N.F1(z)));
            // A given yawText is written verbatim and switches pitch and roll to the three-decimal
            // form used by F3. Without it, all three angles use one decimal.
            n.Kids.Add(N.L("RotatorAngleYaw", yawText ?? N.F1(yaw)));
            n.Kids.Add(N.L("RotatorAnglePitch", yawText != null ? "0.000" : "0.0"));
            n.Kids.Add(N.L("RotatorAngleRoll", yawText != null ? "0.000" : "0.0"));
            n.Kids.Add(N.L("ScaleX", N.F1(sx))); n.Kids.Add(N.L("ScaleY", N.F1(sy))); n.Kids.Add(N.L("ScaleZ", N.F1(sz)));
            n.Kids.Add(N.L("TextAboveActor", "")); n.Kids.Add(N.L("DLC", "None")); n.Kids.Add(N.L("LevelName", Level));
            n.Kids.Add(N.L("PlaceholderActorGuid", guid)); n.Kids.Add(N.L("PlaceholderMapPath", MapPath));
            return n;
        }
        /// <summary>
        /// Appends the last line of the stanza, so any lines added between Head and End come before
        /// it.
        /// </summary>
        public static PatchNode End(PatchNode n) { n.Kids.Add(N.L("NodeCreationVersion", "2147483647")); return n; }
        public static string FilePath(string modKey) { return StashWriter.SpawnFilePath(modKey); }
    }
}
