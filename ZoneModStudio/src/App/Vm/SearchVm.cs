/*
 * Declares a sealed class derived from Bindable with an empty body.
 */
using System.Windows;
using Microsoft.Win32;
using ZoneModStudio.App.Ui;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Index;

namespace ZoneModStudio.App.Vm
{
    public sealed class SearchVm : Bindable
    {
    }
}
