using System.Windows;
using System.Windows.Controls;
using ZoneModStudio.App.Vm;
using ZoneModStudio.Core.Bundles;

namespace ZoneModStudio.App.Ui
{
    public sealed partial class Smoke
    {
    }
}
