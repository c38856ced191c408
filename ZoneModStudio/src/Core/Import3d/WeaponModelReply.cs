using System;
using System.Collections.Generic;
using ZoneModStudio.Core.Assets;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Import3d
{
    // One part row, shaped exactly like the UI must show it.
    public sealed class DraftPart
    {
        public string Node;
        public string Leaf;
        public int Depth;            // from the armature down, for indentation
        public PartTarget Target;
        public bool Inherited;
        public string InheritFrom;   // mesh node name it copies the parent from
        public int Tris;
        public bool Split;           // the per part export split
        public bool CanSplit;
    }

    public sealed class DraftMaterial
    {
        public int Index;
        public string Name;             // from the OBJ
        public string Base, Normal, Orm;
        public bool BaseFromFile, NormalFromFile, OrmFromFile;
        public double[] BaseColor;      // rgba
        public bool FlipGreen;          // the normal map convention toggle
    }

    // One AC row. State is pass | fail | skipped, Key the t() key of the text.
    public sealed class DraftRow
    {
        public string Id;
        public string State;
        public string Key;
        /// <summary>
        /// This is empty, not null, when a row has no arguments.
        /// </summary>
        public object[] Args = new object[0];
    }

    // The whole completion check, one job in the worker.
    public sealed class DraftCheck
    {
        public readonly List<DraftRow> Rows = new List<DraftRow>();
        public readonly List<string> Notes = new List<string>();
        public AssetCheckReport Report;   // the uasset tier, decoder based
        public bool Blocked;              // a fail: no cfg entry, nothing pins
        public string BlockKey;           // the t() key stating the reason
        public int BlockStep;             // the wizard step that shows it
        public object[] BlockArgs = new object[0];
        public string BlockDetail;        // plain detail
        public string TechDetail;         // technical detail
                                          // sizes shown inline
        public long Bytes;
        public int Tris;
        public int Packages;
        public string RightsReason;
        /// <summary>
        /// Calling Block again overwrites the earlier reason, step and detail.
        /// </summary>
        public void Block(string key, int step, string tech, params object[] args)
        {
            Blocked = true; BlockKey = key; BlockStep = step;
            // Null args become an empty array, so BlockArgs is never null after Block.
            TechDetail = tech; BlockArgs = args ?? new object[0];
            // Without a technical detail, the plain detail falls back to the t() key itself.
            BlockDetail = tech ?? key;
        }

        // AC verdict id -> (t() key, wizard step) for the text the user reads
        public static string FailKey(string acId, out int step)
        {
            // Each pair of AC ids shares one text and wizard step. Any id not listed, null
            // included, maps to step 0 and the "other" text.
            switch (acId)
            {
                case "AC12":
                case "AC14": step = 2; return "wmodel.chk.fail.mesh";
                case "AC13":
                case "AC16": step = 1; return "wmodel.chk.fail.skin";
                case "AC15":
                case "AC20": step = 4; return "wmodel.chk.fail.parts";
                case "AC17":
                case "AC18": step = 5; return "wmodel.chk.fail.tex";
                case "AC19":
                case "AC21": step = 6; return "wmodel.chk.fail.icon";
                // AC22 points to the same step as the mesh failures but has its own text.
                case "AC22": step = 2; return "wmodel.chk.fail.big";
                default: step = 0; return "wmodel.chk.fail.other";
            }
        }
    }

    // A concatenated mesh layer for the drafter (already triangulated).
    public sealed class DraftMesh
    {
        public string Node;
        public string Layer;
        public readonly List<double[]> Points = new List<double[]>();
        public readonly List<int> Indices = new List<int>();
    }
}
