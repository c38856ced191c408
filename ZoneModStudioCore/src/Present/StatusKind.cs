using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Safety;

namespace ZoneModStudio.Core.Present {
    /// <summary>
    /// Enum values follow declaration order, so append new kinds at the end to keep stored values
    /// stable.
    /// </summary>
    public enum StatusKind {
        Yes,
        NotYet,
        Partial,
        No,
        Caution,
        Mine,
        NoData,
        // Read by the interface only: nothing to show, far from the line, your value, the game's.
        Idle, Attention, Yours, StockOf
    }
}
