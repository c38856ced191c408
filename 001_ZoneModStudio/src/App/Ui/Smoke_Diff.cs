using System.IO.Compression;
using System.Windows;
using System.Windows.Controls;
using ZoneModStudio.App.Vm;
using ZoneModStudio.Core.Assets;

namespace ZoneModStudio.App.Ui
{
    public sealed partial class Smoke
    {
    }
}
