/*
 * Takes number snapshots off the UI thread once an index exists, notifies preferences if any were
 * taken, then hands off to AfterSnapshots.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using ZoneModStudio.App.Ui;
using ZoneModStudio.Core.Check;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Index;

namespace ZoneModStudio.App.Vm
{
    public sealed partial class MainVm : Bindable
    {
        private async void RunSnapshots()
        {
            var gi = S.Index;
            // With no index, AfterSnapshots is skipped too.
            if (gi == null) return;
            var cap = NumberSnapshots.CapBytes(S.Settings.Data);
            try
            {
                var taken = await Task.Run(() => NumberSnapshots.Ensure(S.Roots, gi, cap));
                if (taken.Count > 0) Prefs?.RaiseNumbers();
            }
            catch (Exception ex) { Log.Warn("numbers snapshot: " + ex.Message); }
            // Runs even when Ensure throws, because the catch only logs a warning.
            AfterSnapshots();
        }
    }
}
