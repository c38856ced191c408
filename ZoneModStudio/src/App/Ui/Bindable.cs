using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ZoneModStudio.App.Ui
{
    /// <summary>
    /// Base of every view model: raises PropertyChanged for the names it is given.
    /// </summary>
    public abstract class Bindable : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Stores the value and raises the property only when it changed; true when it did.
        /// </summary>
        protected bool Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            Raise(name);
            return true;
        }

        public void Raise([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        public void RaiseMany(params string[] names)
        {
            foreach (var n in names) Raise(n);
        }

        /// <summary>
        /// An empty name tells bindings that every property may have changed.
        /// </summary>
        public void RaiseAll() => Raise(string.Empty);
    }
}
