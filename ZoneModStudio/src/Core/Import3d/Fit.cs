using System;
using System.Collections.Generic;
using System.Linq;
using ZoneModStudio.Core.Assets;
using ZoneModStudio.Core.Zen;
using static ZoneModStudio.Core.Zen.PyNum;

namespace ZoneModStudio.Core.Import3d;

/// <summary>
/// The fit itself. Donor axes are read off the real figure (up = muzzle-to-front-sight ⊥ the sight line,
/// forward = sight direction toward the muzzle), the mesh is placed so the donor points
/// meet the card, and every deviation is reported in centimetres with a traffic light.
/// </summary>
public static class Fit
{
    /// <summary>
    /// Limits in centimetres, inclusive on the upper side. Strict residuals are green up to 0.2 and
    /// yellow up to 1.0, soft ones up to 0.5 and 2.0. A miss of -0.3 is yellow when strict and
    /// green when soft.
    /// </summary>
    const double OkCm = .2;
    const double WarnCm = 1.0;
    const double SoftOkCm = .5;
    const double SoftWarnCm = 2.0;

    public static Light LightOf(double value, bool strict)
    {
        double a = Math.Abs(value);
        if (strict) return a <= OkCm ? Light.Green : a <= WarnCm ? Light.Yellow : Light.Red;
        return a <= SoftOkCm ? Light.Green : a <= SoftWarnCm ? Light.Yellow : Light.Red;
    }

    static double Len(double[] v) => Math.Sqrt(V.Dot(v, v));
    static double[] R4(double[] v) => [Round(v[0], 4), Round(v[1], 4), Round(v[2], 4)];

    static void Add(FitResult f, string id, double[]? vec, double value, bool strict) =>
        f.Residuals.Add(new Residual { Id = id, Vector = vec, Value = value, Strict = strict, Light = LightOf(value, strict) });

    public static FitResult Solve(Picks picksUe, DonorFrame donor, bool gripPriority, double scale)
    {
        // donor axes, read off the real geometry
        var fwd = V.Norm(V.Sub(picksUe.FrontSight, picksUe.RearSight));
        var up0 = V.Sub(picksUe.FrontSight, picksUe.Muzzle);
        // Removes the forward part of muzzle-to-front-sight, so up is perpendicular to fwd, and r
        // = up × fwd completes the frame.
        var up = V.Norm(V.Sub(up0, V.Mul(fwd, V.Dot(up0, fwd))));
        var r = V.Cross(up, fwd);

        // Coordinates in the donor frame, ordered forward, right, up.
        double[] Fwd(double[] p) => [V.Dot(p, fwd), V.Dot(p, r), V.Dot(p, up)];
        var fr = new FitResult { R = [fwd, r, up], Scale = scale, GripPriority = gripPriority };

        var grip = donor.JointT[donor.TriggerJoint];
        var trOld = picksUe.Trigger;
        var aim = donor.Socket("AimSocket");
        var m = Fwd(picksUe.Muzzle);
        var f = Fwd(picksUe.FrontSight);
        var rr = Fwd(picksUe.RearSight);
        var tg = Fwd(trOld);
        // Forward always puts the trigger on the grip joint. Height comes from the trigger unless
        // an aim socket exists and grip priority is off; then the front sight meets the aim
        // height.
        if (aim is null || gripPriority)
        {
            // The lateral shift cancels the mean side offset of muzzle and both sights.
            fr.T = [grip[0] - tg[0], -(m[1] + f[1] + rr[1]) / 3, grip[2] - tg[2]];
            if (aim is null) fr.Notes.Add("wmodel.fit.noaim");
        }
        else fr.T = [grip[0] - tg[0], -(m[1] + f[1] + rr[1]) / 3, aim[2] - f[2]];

        var nm = V.Add(m, fr.T);
        var nf = V.Add(f, fr.T);
        var nrr = V.Add(rr, fr.T);
        var ntg = V.Add(tg, fr.T);

        var muzzleSocket = donor.Socket(donor.MuzzleSocketName ?? "SPSocket");
        if (aim is not null)
        {
            Add(fr, "sight", null, Round(nf[2] - aim[2], 4), true);
            Add(fr, "sightRear", null, Round(nrr[2] - aim[2], 4), true);
            Add(fr, "sightLine", null, Round(nf[1] - aim[1], 4), false);
        }
        var trR = R4(V.Sub(ntg, grip));
        // With grip priority, forward and up match exactly, so the distance is the lateral miss.
        // Otherwise lateral is ignored and the height miss left by the sight alignment counts.
        Add(fr, "trigger", trR, Round(gripPriority ? Len(trR) : Math.Abs(trR[0]) + Math.Abs(trR[2]), 4), true);
        if (muzzleSocket is not null)
        {
            var mR = R4(V.Sub(nm, muzzleSocket));
            // The lateral muzzle offset is not scored.
            Add(fr, "muzzle", mR, Round(Math.Abs(mR[0]) + Math.Abs(mR[2]), 4), false);
        }
        var fovMuzzle = donor.Socket("MuzzleFOV");
        if (fovMuzzle is not null) Add(fr, "bore", null, Round(nm[2] - fovMuzzle[2], 4), false);
        return fr;
    }

    /// <summary>
    /// Extra group residuals from the part detection, when a magazine or a port was found and
    /// its donor socket exists. Reported, never pushed through the one rigid fit — the magazine
    /// is its own part and sits in its own pose.
    /// </summary>
    public static void AddPartResiduals(FitResult f, DonorFrame donor,
                                        List<double[]>? magazinePoints, List<double[]>? portPoints)
    {
        if (magazinePoints is { Count: > 0 } && donor.HasJoint(donor.MagazineJoint))
        {
            var c = Centroid(magazinePoints);
            var home = donor.JointT[donor.MagazineJoint];
            var v = R4(V.Sub(c, home));
            // The magazine is scored on forward and lateral only. The shell port below is scored
            // on forward and up.
            Add(f, "magazine", v, Round(Math.Sqrt(v[0] * v[0] + v[1] * v[1]), 4), false);
        }
        var port = donor.Socket("ShellShutterFOV");
        if (portPoints is { Count: > 0 } && port is not null)
        {
            var c = R4(V.Sub(Centroid(portPoints), port));
            Add(f, "shell", c, Round(Math.Sqrt(c[0] * c[0] + c[2] * c[2]), 4), false);
        }
    }

    static double[] Centroid(List<double[]> pts)
    {
        var s = new double[3];
        foreach (var p in pts) { s[0] += p[0]; s[1] += p[1]; s[2] += p[2]; }
        // Callers pass only non-empty lists; an empty one would yield NaN.
        return [s[0] / pts.Count, s[1] / pts.Count, s[2] / pts.Count];
    }
}
