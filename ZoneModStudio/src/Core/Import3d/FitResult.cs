/*
 * Holds the data for fitting an imported model onto a donor. DonorFrame gathers the donor's bones,
 * joint transforms and socket points from a TemplateSet. Picks holds the four points the user
 * marks on the model. FitResult keeps the resulting rotation rows, translation and scale together
 * with named residuals and notes, and applies the rotation to model points and directions.
 */
using System;
using System.Collections.Generic;
using ZoneModStudio.Core.Assets;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Zen;

namespace ZoneModStudio.Core.Import3d
{
    /// <summary>The donor's joints and socket points, collected from its
    /// templates, together with which joints carry the trigger and the magazine.</summary>
    public sealed class DonorFrame
    {
        public double WorldLengthCm;
        public readonly List<string> Bones = new List<string>();
        public readonly Dictionary<string, double[]> JointT = new Dictionary<string, double[]>(StringComparer.Ordinal);
        public readonly Dictionary<string, double[]> JointQ = new Dictionary<string, double[]>(StringComparer.Ordinal);
        public readonly Dictionary<string, double[]> SocketPoints = new Dictionary<string, double[]>(StringComparer.Ordinal);
        public readonly List<string> PartJoints = new List<string>();
        public string TriggerJoint = "jnt_trigger";
        public string MagazineJoint = "jnt_magazine";
        public bool HasMuzzleTemplate = true;
        public bool HasMagTemplates = true;

        public static DonorFrame Of(TemplateSet t)
        {
            DonorFrame f = new DonorFrame { WorldLengthCm = t.WorldLengthCm };
            for (int i = 0; i < t.Skeleton.Bones.Count; i++)
            {
                string b = t.Skeleton.Bones[i];
                f.Bones.Add(b);
                // A repeated bone name stays in Bones, but only its first transform is kept.
                if (!f.JointT.ContainsKey(b)) { f.JointT[b] = t.Skeleton.ComponentT[i]; f.JointQ[b] = t.Skeleton.ComponentQ[i]; }
            }
            // Socket frames are stored rounded to four decimals and take precedence over a world
            // socket of the same name, which is added only when absent.
            foreach (var kv in t.SocketFrames) f.SocketPoints[kv.Key] = new double[] { PyNum.Round(kv.Value[0], 4), PyNum.Round(kv.Value[1], 4), PyNum.Round(kv.Value[2], 4) };
            foreach (SocketInfo s in t.WorldSocketList)
                if (!f.SocketPoints.ContainsKey(s.Name)) f.SocketPoints[s.Name] = new double[] { PyNum.Round(s.Location[0], 4), PyNum.Round(s.Location[1], 4), PyNum.Round(s.Location[2], 4) };
            // Each joint is listed once, in PartsByJoint's enumeration order.
            foreach (var kv in t.PartsByJoint) if (!f.PartJoints.Contains(kv.Key)) f.PartJoints.Add(kv.Key);
            // Without jnt_trigger, the trigger falls back to jnt_offset, then to the first bone,
            // or to null for an empty skeleton.
            if (!f.JointT.ContainsKey(f.TriggerJoint))
                f.TriggerJoint = f.JointT.ContainsKey("jnt_offset") ? "jnt_offset" : (f.Bones.Count > 0 ? f.Bones[0] : null);
            // The template's magazine socket replaces the default only if it names a known joint.
            if (!string.IsNullOrEmpty(t.MagazineSocket) && f.JointT.ContainsKey(t.MagazineSocket)) f.MagazineJoint = t.MagazineSocket;
            f.HasMuzzleTemplate = t.Muzzle != null;
            f.HasMagTemplates = t.MagFull != null && t.MagEmpty != null;
            return f;
        }
        public bool HasJoint(string j) { return j != null && JointT.ContainsKey(j); }
        /// <summary>
        /// Carrying a magazine needs both the joint and the full and empty magazine templates.
        /// </summary>
        public bool CanCarryMagazine { get { return HasJoint(MagazineJoint) && HasMagTemplates; } }
        /// <summary>
        /// Returns the point of the first listed name present, e.g. Socket("A", "B") gives B's
        /// point when A is absent; null if none is present.
        /// </summary>
        public double[] Socket(params string[] names) { foreach (string n in names) { double[] v; if (SocketPoints.TryGetValue(n, out v)) return v; } return null; }
        public string MuzzleSocketName
        {
            // Preference order is SPSocket, then ScrewSocket, then MuzzleFOV.
            get { foreach (string n in new[] { "SPSocket", "ScrewSocket", "MuzzleFOV" }) if (SocketPoints.ContainsKey(n)) return n; return null; }
        }
    }

    /// <summary>What the user picked on the model, for the interactive fit.</summary>
    public sealed class Picks
    {
        public double[] Muzzle;
        public double[] FrontSight;
        public double[] RearSight;
        public double[] Trigger;

        public bool Complete { get { return Muzzle != null && FrontSight != null && RearSight != null && Trigger != null; } }
        /// <summary>
        /// Each of the four points is converted with Units.ToUe at the given scale into a new
        /// Picks.
        /// </summary>
        public Picks ToUe(double scale)
        {
            return new Picks { Muzzle = Units.ToUe(Muzzle, scale), FrontSight = Units.ToUe(FrontSight, scale),
                RearSight = Units.ToUe(RearSight, scale), Trigger = Units.ToUe(Trigger, scale) };
        }
    }

    public sealed class Residual
    {
        public string Id;
        public double[] Vector;
        public double Value;
        public bool Strict;
        public Light Light;
    }

    /// <summary>A rigid fit: rotation rows, translation and scale, with its
    /// residuals and notes.</summary>
    public sealed class FitResult
    {
        public double[][] R;
        public double[] T;
        public double Scale;
        public readonly List<Residual> Residuals = new List<Residual>();
        public readonly List<string> Notes = new List<string>();
        public bool GripPriority;

        /// <summary>
        /// Each output coordinate is the point dotted with one row of R plus the matching T entry,
        /// i.e. R·p + T; Scale does not enter here.
        /// </summary>
        public double[] Point(double[] p) { return new double[] { V.Dot(p, R[0]) + T[0], V.Dot(p, R[1]) + T[1], V.Dot(p, R[2]) + T[2] }; }
        /// <summary>
        /// Directions get the rotation only, with no translation.
        /// </summary>
        public double[] Dir(double[] n) { return new double[] { V.Dot(n, R[0]), V.Dot(n, R[1]), V.Dot(n, R[2]) }; }
        /// <summary>
        /// Returns the first residual with that Id, or null.
        /// </summary>
        public Residual Get(string id) { return Residuals.Find(r => r.Id == id); }
    }
}
