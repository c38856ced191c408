using System;
using System.Globalization;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Records
{
    /// <summary>One stagingspawnpos row (stride by count, no trailer). X/Y/Z/Yaw are
    /// world-space meters; Sx/Sy/Sz is ProtectZone WORLD: X droped size, Y droped height,
    /// Z height decrease. The Dry bit (bit 2) — absent, dry spawns fall to ground.</summary>
    public sealed class SpawnRow
    {
        public byte Type;
        public float X, Y, Z;
        public string Proto;
        public float Yaw;
        public float Sx, Sy, Sz;
        public float Prio;
        public byte Shape;
        public byte Flags;
        public string Extra;

        /// <summary>
        /// The flag bits are 1 = on start, 2 = active, 4 = dry.
        /// </summary>
        public bool OnStart { get { return (Flags & 1) != 0; } }
        public bool Active { get { return (Flags & 2) != 0; } }
        public bool Dry { get { return (Flags & 4) != 0; } }
        /// <summary>
        /// Type is used directly as an index into SpawnPosIndex.Types.
        /// </summary>
        public string TypeName { get { return SpawnPosIndex.Types[Type]; } }
    }

    /// <summary>The height a stagingspawnpos row resolves to and the rule that chose it.</summary>
    public sealed class HeightResult
    {
        public string Rule;          // bfs_within | bfs_beyond | no_terrain
        public double Z;
        public double Distance;      // centimetres
        public SpawnRow Row;

        /// <summary>Rule string with the distance in metres at one decimal: "bfs_within:0.1".</summary>
        public string ZRule {
            // A distance of 12 cm gives 0.12 m, so ZRule reads "bfs_within:0.1".
            get { return Rule + ":" + NumText(Distance / 100.0); }
        }
        public static string NumText(double m) {
            // The invariant culture keeps "." as the decimal separator in every locale. Math.Round
            // rounds halves to even, so 0.25 gives "0.2".
            return Math.Round(m, 1).ToString("0.0", CultureInfo.InvariantCulture);
        }
    }
}
