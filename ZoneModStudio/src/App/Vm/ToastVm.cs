/*
 * Describes one toast and its lifetime: the caption comes from RawText or a localized key, an
 * optional action runs through ActionCmd, and Start arms a timer that closes the toast through
 * MainVm after Seconds unless it is hovered.
 */
using System;
using System.Windows.Input;
using System.Windows.Threading;
using ZoneModStudio.App.Ui;

namespace ZoneModStudio.App.Vm
{
    /// <summary>
    /// One floating notice: a caption line (+optional object) and at most one action.
    /// Event caption: sentence case, no period.
    /// </summary>
    public sealed class ToastVm : Bindable
    {
        private readonly MainVm main;
        private DispatcherTimer timer;
        public ToastVm(MainVm m) { main = m; }

        public string Id;
        public string Kind = "done";            // done | caution | error | info
        public string TextKey;
        public object[] TextArgs;
        public string RawText;                  // verbatim caption; bypasses the i18n lookup if set
        public string ActionKey;
        public Action Run;
        public Func<bool> Valid;                // validity predicate, re-checked at action time
        public long? UndoSeq;
        public int Seconds = 6;
        public bool Hovered;

        public string Text { get { return RawText != null ? RawText : (TextArgs == null ? Loc.Get(TextKey) : Loc.F(TextKey, TextArgs)); } }
        public string ActionLabel { get { return ActionKey == null ? null : Loc.Get(ActionKey); } }
        public bool HasAction { get { return ActionKey != null && Run != null; } }
        public bool IsDone { get { return Kind == "done"; } }
        public bool IsCaution { get { return Kind == "caution"; } }
        public bool IsError { get { return Kind == "error"; } }
        public bool IsInfo { get { return Kind == "info"; } }

        public string Automation { get { return Text + (HasAction ? " · " + ActionLabel : ""); } }

        public ICommand ActionCmd
        {
            get
            {
                return new Cmd(delegate
                {
                    // The toast is closed before the action runs; if Valid now returns false, the
                    // action is skipped and a status message is set instead.
                    main.CloseToast(this);
                    if (Valid != null && !Valid()) { main.SetStatus("hist.status.toastold"); return; }
                    if (Run != null) Run();
                }, null);
            }
        }

        public ICommand CloseCmd
        {
            get { return new Cmd(delegate { main.CloseToast(this); }, null); }
        }

        public void Start(bool auto)
        {
            // Without auto no timer is armed, and the toast stays until closed through CloseCmd,
            // ActionCmd or MainVm.
            if (!auto) return;
            timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(Seconds) };
            // While Hovered is true a tick does nothing and the timer keeps running, so the toast
            // closes on the first tick that finds Hovered false.
            timer.Tick += delegate { if (Hovered) return; timer.Stop(); main.CloseToast(this); };
            timer.Start();
        }

        /// <summary>
        /// Does nothing when Start never armed a timer.
        /// </summary>
        public void Stop() { if (timer != null) timer.Stop(); }
    }
}
