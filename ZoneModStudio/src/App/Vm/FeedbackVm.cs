using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using System.Windows.Threading;
using ZoneModStudio.App.Ui;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Safety;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.App.Vm {
  // the inline notice. minor result news without waking a dialog;
  // failures, choices and installs stay dialogs so the user sees
  // them
  public sealed class MessageVm : Bindable, IRelocalize {
    /// <summary>
    /// Defaults to a generic notice id; a caller showing more than one notice at a time should set
    /// its own, since AutoId exposes it as the automation id.
    /// </summary>
    public string Id = "message";
    public string Kind = "info";
    public string TitleKey; public object[] TitleArgs;
    public string TextKey; public object[] TextArgs;
    public readonly ObservableCollection<string> Items =
      new ObservableCollection<string>();
    // fresh lines on reload, so a restart mid-flight drops
    // its note (zero reported lines, no lying banner)
    public Func<IEnumerable<string>> ItemsSource;
    /// <summary>
    /// Without an ItemsSource the items were filled once and are kept as they are; with one, the
    /// list is rebuilt from scratch, so a source that now yields nothing leaves the notice with no
    /// lines.
    /// </summary>
    public void Relocalize() {
      if (ItemsSource == null) return;
      Items.Clear();
      foreach (var s in ItemsSource()) Items.Add(s);
    }
    public string Title {
      // TitleKey has no null guard, unlike TextKey, so every notice needs a title key.
      get { return TitleArgs == null ? Loc.Get(TitleKey)
        : Loc.F(TitleKey, TitleArgs); }
    }
    public string Text {
      get { return TextKey == null ? null : (TextArgs == null
        ? Loc.Get(TextKey) : Loc.F(TextKey, TextArgs)); }
    }
    public bool HasText { get { return TextKey != null; } }
    // the context line under the buttons, secondary tone
    public string Text2Key; public object[] Text2Args;
    public string Text2Tone { get; set; } = "layers";
    public string Text2 {
      get {
        return Text2Key == null ? null
          : (Text2Args == null ? Loc.Get(Text2Key)
            : Loc.F(Text2Key, Text2Args));
      }
    }
    public bool HasText2 { get { return Text2Key != null; } }
    public string AutoId { get { return Id; } }
    public ObservableCollection<string> ItemList { get { return Items; } }
    public ObservableCollection<ActionVm> ActionList { get { return Actions; } }
    /// <summary>
    /// HasItems and the other derived flags are computed on read; after Items changes, the view
    /// sees them only when the owner raises their change.
    /// </summary>
    public bool HasItems { get { return Items.Count > 0; } }
    public bool IsWarn { get { return Kind == "warn"; } }
    public bool IsGood { get { return Kind == "good"; } }
    public readonly ObservableCollection<ActionVm> Actions =
      new ObservableCollection<ActionVm>();
  }

  public sealed class ErrorVm : Bindable {
    public string Code;
    public string TitleKey; public string WhyKey;
    public string Detail;
    public string TechText;
    public string ExtraKey;
    // turn any failure into what to show
    public static ErrorVm From(Exception e) {
      var vm = new ErrorVm();
      var z = e as ZmsException;
      if (z == null && e is System.UnauthorizedAccessException)
        z = new ZmsException("E11", e.Message, e);
      var io = e as System.IO.IOException;
      if (z == null && io != null) z = new ZmsException("E11", io.Message, io);
      if (z != null) {
        vm.Code = z.Code;
        vm.TitleKey = "err." + z.Code + ".title";
        vm.WhyKey = "err." + z.Code + ".why";
        vm.Detail = z.Detail;
      } else {
        vm.Code = "E00"; vm.TitleKey = "ui.err.internal.title";
        vm.WhyKey = "ui.err.internal.why";
        vm.Detail = e.Message;
      }
      // the report keeps the error snippet, the reason, the first
      // exceptions of the chain and the program version; English
      // so bug reports read the same for everyone
      var report = new System.Text.StringBuilder();
      // The title is fetched in English whatever the UI language, so pasted reports read the same;
      // the first line looks like "ZMS-E11 <title>".
      report.Append("ZMS-").Append(vm.Code)
        .Append(' ').Append(Strings("en", vm.TitleKey)).Append('\n');
      if (!string.IsNullOrEmpty(vm.Detail)) report.Append(vm.Detail).Append('\n');
      var depth = 0;
      // Walks at most four exceptions (depth 0 to 3) of the inner chain, so a deeply nested
      // failure stays short in the report.
      for (var ex = e; ex != null && depth < 4; ex = ex.InnerException, depth++) {
        report.Append(ex.GetType().FullName).Append(": ")
          .Append(ex.Message).Append('\n');
      }
      report.Append("Zone Mod Studio ").Append("0.2.3-beta");
      // The whole report passes through Redactor.Clean before it can reach the clipboard, so copy,
      // expand and display all show the cleaned text.
      vm.TechText = Redactor.Clean(report.ToString());
      // and the error log
      Log.Error("error card " + vm.Code + ": " + e);
      return vm;
    }
    static string Strings(string lang, string key) {
      return ZoneModStudio.Core.Text.Strings.Get(lang, key);
    }
    public string Tech { get { return TechText; } }
    public string Title { get { return Loc.Get(TitleKey); } }
    public string Why { get { return Loc.Get(WhyKey); } }
    public string Extra { get { return ExtraKey == null ? null : Loc.Get(ExtraKey); } }
    public bool HasExtra { get { return ExtraKey != null; } }
    public string CodeText { get { return "ZMS-" + Code; } }
    public string DetailsHeader {
      get { return Loc.Get("ui.err.details") + " (ZMS-" + Code + ")"; } }
    bool expanded;
    public bool Expanded {
      get { return expanded; } set { Set(ref expanded, value); } }
    string copied;
    public string Copied {
      get { return copied; } set { Set(ref copied, value); } }
    public System.Windows.Input.ICommand CopyCommand {
      get {
        return new Cmd(() => {
          // A clipboard that is held by another process throws here; the catch turns that into a
          // "copy failed" line instead of a crash.
          try { System.Windows.Clipboard.SetText(TechText); Copied = Loc.Get("ui.err.copied"); }
          catch (Exception) { Copied = Loc.Get("ui.err.copyfailed"); }
        });
      }
    }
    public ObservableCollection<ActionVm> ActionList { get { return Actions; } }
    // the action strip under the error
    public readonly ObservableCollection<ActionVm> Actions = new ObservableCollection<ActionVm>();
  }

  // a transient notice: shown, maybe automatically closed, and
  // when it is an edit removal it carries the restore action
  public sealed class ToastVm : Bindable {
    private readonly MainVm main;
    public string Id;
    public string TextKey; public object[] TextArgs;
    public string RawText;
    // done, caution, info or error: decides the color and the
    // role reported for the notice
    public string Kind = "done";
    public ToastVm(MainVm m) { main = m; }
    public string Text {
      get {
        var s = RawText;
        // RawText, when set, wins over the key and args and is shown as given, without
        // localization.
        if (s == null) s = TextArgs == null ? Loc.Get(TextKey)
          : Loc.F(TextKey, TextArgs);
        return s;
      }
    }
    public string ActionLabel {
      get { return ActionKey == null ? null : Loc.Get(ActionKey); }
    }
    public bool HasAction {
      // The action button needs both a label key and a delegate; either alone hides it.
      get { return ActionKey != null && Run != null; }
    }
    public bool IsDone { get { return Kind == "done"; } }
    public bool IsCaution { get { return Kind == "caution"; } }
    public bool IsError { get { return Kind == "error"; } }
    public bool IsInfo { get { return Kind == "info"; } }
    public string Automation { get { return Text + (HasAction ? " · " + ActionLabel : ""); } }
    public string ActionKey; public Action Run; public Func<bool> Valid;
    public ICommand ActionCmd {
      get {
        return new Cmd(() => {
          // The toast closes before the action runs, so it is gone even when the staleness check
          // below refuses to run it.
          main.CloseToast(this);
          // Valid lets the owner refuse a stale restore; a false result shows a status line and
          // skips Run.
          if (Valid != null && !Valid()) { main.SetStatus("hist.status.toastold"); return; }
          if (Run != null) Run();
        });
      }
    }
    public ICommand CloseCmd { get { return new Cmd(() => main.CloseToast(this)); } }
    // how long the notice stays up; a hovered notice waits for the
    // next tick
    public int Seconds = 6;
    // the undo step this notice belongs to
    public long? UndoSeq;
    System.Windows.Threading.DispatcherTimer timer;
    public bool Hovered;
    /// <summary>
    /// Non-auto toasts get no timer and stay until closed by hand.
    /// </summary>
    public void Start(bool auto) {
      if (!auto) return;
      timer = new System.Windows.Threading.DispatcherTimer {
        Interval = TimeSpan.FromSeconds(Seconds)
      };
      timer.Tick += (s, e) => {
        // A hovered toast skips this tick and is checked again one full interval later, so it can
        // outlive Seconds by several multiples.
        if (Hovered) return;
        timer.Stop(); main.CloseToast(this);
      };
      timer.Start();
    }
    /// <summary>
    /// Safe to call before Start or on non-auto toasts, since timer stays null then.
    /// </summary>
    public void Stop() { if (timer != null) timer.Stop(); }
  }
}
