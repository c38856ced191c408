using System;
using System.Linq;
using ZoneModStudio.App.Ui;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Table;

namespace ZoneModStudio.App.Vm
{
    // The selection on the sheet: a rectangle of cells, kept with its
    // corners in order whichever way it was drawn.
    public struct SelRect
    {
        public int R0, C0, R1, C1;
        /// <summary>
        /// Corners are ordered, so for example (5,2,1,4) becomes rows 1 to 5 and columns 2 to 4.
        /// </summary>
        public SelRect(int r0, int c0, int r1, int c1)
        { R0 = Math.Min(r0, r1); R1 = Math.Max(r0, r1); C0 = Math.Min(c0, c1); C1 = Math.Max(c0, c1); }
        /// <summary>
        /// Both bounds are inclusive, and a default SelRect contains cell (0,0).
        /// </summary>
        public bool Has(int r, int c) { return r >= R0 && r <= R1 && c >= C0 && c <= C1; }
    }
    public sealed class CellLook
    {
        public string Text, GameText;
        public bool Edited, Off, Locked, Missing, Shared, Unusual, ReadOnly, Experimental, Error, Calc, Source, Untouched, SourceSet, Ambiguous;
    }
}
