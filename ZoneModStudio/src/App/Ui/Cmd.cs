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

    /// <summary>
    /// A command that hands the control's CommandParameter to its action and guard. Kept apart
    /// from Cmd: a parameterless delegate { } would fit both forms of one class.
    /// </summary>
    public sealed class Cmd<T> : ICommand
    {
        readonly Action<T> run;
        readonly Func<T, bool> can;

        public Cmd(Action<T> run, Func<T, bool> can = null)
        {
            this.run = run;
            this.can = can;
        }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter) => can == null || can(parameter is T t ? t : default(T));

        public void Execute(object parameter) => run?.Invoke(parameter is T t ? t : default(T));
    }
}
