/*
 * Holds, as public mutable fields, what the 3D preview draws and requests: meshes, a ghost, point
 * tables keyed by ordinal, case-sensitive names, and string requests paired with counters.
 */
using System;
using System.Collections.Generic;
using ZoneModStudio.Core.Import3d;

namespace ZoneModStudio.App.Ui
{
    // What the 3D preview draws: the meshes and a ghost, plus named points and view requests.
    public sealed class PreviewScene
    {
        public readonly List<DraftMesh> Meshes = new List<DraftMesh>();
        public DraftMesh Ghost;
        public Action<double[]> OnPick;                        // called with the picked point.
        /// <summary>
        /// Each point is a bare double array; nothing here checks its length.
        /// </summary>
        public readonly Dictionary<string, double[]> Sockets =
            new Dictionary<string, double[]>(StringComparer.Ordinal);
        public string Wiggle;
        public int WiggleSeq;
        public bool KeepCamera;
        public readonly Dictionary<string, double[]> Picks =
            new Dictionary<string, double[]>(StringComparer.Ordinal);
        public readonly Dictionary<string, string> Moves =
            new Dictionary<string, string>(StringComparer.Ordinal);
        public readonly Dictionary<string, double[]> Pivots =
            new Dictionary<string, double[]>(StringComparer.Ordinal);
        /// <summary>
        /// Readonly fixes only the array reference, so its four names can still be overwritten in
        /// place.
        /// </summary>
        public static readonly string[] PickOrder = { "muzzle", "front", "rear", "trigger" };
        public string Highlight;
        public string ViewCmd;
        public int ViewSeq;
    }
}
