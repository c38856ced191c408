using System;
using System.Collections.Generic;
using ZoneModStudio.Core.Diag;

namespace ZoneModStudio.Core.Import3d
{
    /// <summary>
    /// Model units and axes. The files are read Y-up and right-handed (glTF, and .obj as the usual
    /// tools write it); the game is centimetres, Z-up and left-handed, so (x, y, z) becomes
    /// (x, z, y) times the unit's centimetres.
    /// </summary>
    public static class Units
    {
        public static readonly string[] Names = { "mm", "cm", "m", "in" };
        static readonly double[] Cm = { 0.1, 1, 100, 2.54 };

        /// <summary>Centimetres per unit; E21 for a unit not in Names.</summary>
        public static double ScaleOf(string unit)
        {
            int i = Array.IndexOf(Names, unit);
            if (i < 0) throw new ZmsException("E21", "unit " + unit, null) { Args = new[] { "unit", unit ?? "" } };
            return Cm[i];
        }

        public static double[] ToUe(double[] p, double scale)
        {
            return p == null ? null : new[] { p[0] * scale, p[2] * scale, p[1] * scale };
        }

        public static double[] DirToUe(double[] n) { return ToUe(n, 1); }

        /// <summary>Rates each unit by the model's length in it against a known length in cm; the
        /// best is the one whose ratio is nearest 1 (by factor).</summary>
        public static UnitGuess Guess(double extent, double referenceCm)
        {
            var g = new UnitGuess { Best = "cm" };
            double best = double.MaxValue;
            foreach (string u in Names)
            {
                double ratio = referenceCm > 0 ? extent * ScaleOf(u) / referenceCm : 0;
                g.Table.Add(new KeyValuePair<string, double>(u, ratio));
                double off = ratio > 0 ? Math.Abs(Math.Log(ratio)) : double.MaxValue;
                if (off < best) { best = off; g.Best = u; }
            }
            return g;
        }
    }

    /// <summary>Each unit with the model's size in it as a fraction of the reference length.</summary>
    public sealed class UnitGuess
    {
        public string Best;
        public readonly List<KeyValuePair<string, double>> Table = new List<KeyValuePair<string, double>>();
    }
}
