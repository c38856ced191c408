/*
 * Declares a sealed class derived from Bindable whose body is empty, so it adds nothing beyond
 * what Bindable provides.
 */
using WpfClipboard = System.Windows.Clipboard;
using WpfOpenFileDialog = Microsoft.Win32.OpenFileDialog;
using WpfSaveFileDialog = Microsoft.Win32.SaveFileDialog;
using System.Windows.Threading;
using ZoneModStudio.App.Ui;
using ZoneModStudio.Core.Check;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Index;

namespace ZoneModStudio.App.Vm
{
    public sealed class ModsPageVm : Bindable
    {
    }
}
