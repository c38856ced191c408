/*
 * Lists the kinds of patch event: a folder starting or finishing, a file applied or failed,
 * replace, add, remove and conflict.
 */
using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Patch;
using ZoneModStudio.Core.Safety;

namespace ZoneModStudio.Core.Check {
    public enum PatchEventKind {
        FolderStart,
        FolderDone,
        FileApplied,
        FileFailed,
        Replace,
        ReplaceStruct,
        Add,
        AddStruct,
        Remove,
        Conflict
    }
}
