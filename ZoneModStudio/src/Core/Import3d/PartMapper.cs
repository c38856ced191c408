using System;
using System.Collections.Generic;
using System.Text;
using ZoneModStudio.Core.Assets;

namespace ZoneModStudio.Core.Import3d
{
    /// <summary>
    /// Guesses where each part of a model goes from the words in its node names, and splits a
    /// node's triangles into connected pieces.
    /// </summary>
    public static class PartMapper
    {
        /// <summary>Target code, then the words that name it. Rows are tried in order, so a more
        /// specific word comes before a general one; the row order is also the joint order.</summary>
        public static readonly string[][] Table =
        {
            new[] { "skip", "lod1", "lod2", "lod3", "collision", "ucx", "hidden" },
            new[] { "magazine_rounds", "rounds", "round", "bullets", "bullet", "cartridges", "cartridge", "ammo" },
            new[] { "muzzle_device", "muzzle", "suppressor", "silencer", "compensator", "brake", "flash" },
            new[] { "jnt_offset", "body", "receiver", "frame", "stock", "grip", "handguard", "port" },
            new[] { "magazine", "magazine", "mag", "clip" },
            new[] { "jnt_barrel", "barrel" },
            new[] { "jnt_bolt", "bolt", "slide", "carrier" },
            new[] { "jnt_charging_handle", "charging", "handle" },
            new[] { "jnt_trigger", "trigger" },
            new[] { "jnt_hammer", "hammer" },
            new[] { "jnt_cylinder", "cylinder", "drum" },
            new[] { "jnt_cover", "cover", "lid" },
            new[] { "jnt_sight", "sight", "scope" },
        };

        /// <summary>Other joint names a donor may use for a table joint.</summary>
        public static readonly Dictionary<string, string[]> Aliases = new Dictionary<string, string[]>(StringComparer.Ordinal)
        {
            { "jnt_bolt", new[] { "jnt_shutter", "jnt_slide" } },
            { "jnt_charging_handle", new[] { "jnt_handle", "jnt_bolt_handle" } },
            { "jnt_cylinder", new[] { "jnt_drum" } },
            { "jnt_cover", new[] { "jnt_lid" } },
        };

        /// <summary>The lower-case words of a name, split at non-letters and at lower-to-upper case
        /// changes, each with a space on both sides: "MagPort_01" gives " mag port 01 ".</summary>
        public static string WordsOf(string name)
        {
            var sb = new StringBuilder(" ");
            char prev = ' ';
            foreach (char c in name ?? "")
            {
                if (!char.IsLetterOrDigit(c)) { if (sb[sb.Length - 1] != ' ') sb.Append(' '); prev = ' '; continue; }
                if (char.IsUpper(c) && char.IsLower(prev) && sb[sb.Length - 1] != ' ') sb.Append(' ');
                sb.Append(char.ToLowerInvariant(c));
                prev = c;
            }
            if (sb[sb.Length - 1] != ' ') sb.Append(' ');
            return sb.ToString();
        }

        /// <summary>One guess per part (PartNames order), with Node set to the joined chain.</summary>
        public static List<PartTarget> Guess(Scene scene, DonorFrame donor)
        {
            var o = new List<PartTarget>();
            foreach (string n in scene.PartNames())
            {
                var t = GuessChain(n.Split('/'), donor);
                t.Node = n;
                o.Add(t);
            }
            return o;
        }

        /// <summary>The leaf's name is asked first, then each parent's; no word at all gives the
        /// body (jnt_offset). A joint the donor lacks becomes an alias it has, else the body.</summary>
        public static PartTarget GuessChain(string[] chain, DonorFrame donor)
        {
            for (int i = chain.Length - 1; i >= 0; i--)
            {
                string words = WordsOf(chain[i]);
                foreach (var row in Table)
                    for (int k = 1; k < row.Length; k++)
                    {
                        if (words.IndexOf(" " + row[k] + " ", StringComparison.Ordinal) < 0) continue;
                        var t = PartTarget.FromCode(null, JointFor(row[0], donor));
                        t.ByNode = chain[i]; t.Word = row[k]; t.Guessed = true;
                        return t;
                    }
            }
            var body = PartTarget.FromCode(null, "jnt_offset");
            body.Guessed = true;
            return body;
        }

        static string JointFor(string code, DonorFrame donor)
        {
            if (donor == null || !code.StartsWith("jnt_", StringComparison.Ordinal) || donor.HasJoint(code)) return code;
            string[] al;
            if (Aliases.TryGetValue(code, out al))
                foreach (string a in al) if (donor.HasJoint(a)) return a;
            return "jnt_offset";
        }

        /// <summary>Triangles that share a corner position belong to one piece; the pieces come in
        /// the order of their first triangle.</summary>
        public static List<List<SrcVert[]>> SplitComponents(List<SrcVert[]> tris)
        {
            var parent = new int[tris.Count];
            for (int i = 0; i < parent.Length; i++) parent[i] = i;
            int find(int i) { while (parent[i] != i) { parent[i] = parent[parent[i]]; i = parent[i]; } return i; }
            var byPoint = new Dictionary<string, int>(StringComparer.Ordinal);
            for (int i = 0; i < tris.Count; i++)
                foreach (var v in tris[i])
                {
                    string key = MeshMath.Key(v.P[0]) + MeshMath.Key(v.P[1]) + MeshMath.Key(v.P[2]);
                    int other;
                    if (byPoint.TryGetValue(key, out other)) parent[find(i)] = find(other);
                    else byPoint[key] = i;
                }
            var pieces = new List<List<SrcVert[]>>();
            var at = new Dictionary<int, int>();
            for (int i = 0; i < tris.Count; i++)
            {
                int r = find(i), k;
                if (!at.TryGetValue(r, out k)) { k = pieces.Count; at[r] = k; pieces.Add(new List<SrcVert[]>()); }
                pieces[k].Add(tris[i]);
            }
            return pieces;
        }
    }
}
