using System;
using System.Windows.Input;

namespace ZoneModStudio.App.Ui
{
    /// <summary>
    /// A command over an action and an optional guard; Requery asks every button to read its guard again.
    /// </summary>
    public sealed class Cmd : ICommand
    {
        readonly Action run;
        readonly Func<bool> can;

        public Cmd(Action run, Func<bool> can = null)
        {
            this.run = run;
            this.can = can;
        }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter) => can == null || can();

        public void Execute(object parameter) => run?.Invoke();

        public static void Requery() => CommandManager.InvalidateRequerySuggested();
    }
}
