/*
 * Turns any exception into the data of an error card. From picks a ZMS code, the glossary title
 * and hint keys and a detail line, then builds an English technical text, runs it through
 * Redactor.Clean before storing it, and logs the full exception. Title, Why and Extra are looked
 * up on every read, so they follow the current language, while TechText stays fixed once built.
 * CopyCommand puts that text on the clipboard and reports the outcome through Copied.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Input;
using ZoneModStudio.App.Ui;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.App.Vm
{
    /// <summary>The error card's data: code → glossary title + plain-language hint,
    /// redacted technical text, Copy, expandable details.</summary>
    public sealed class ErrorVm : Bindable
    {
        public string Code, TitleKey, WhyKey, Detail, TechText, ExtraKey;
        public string WhyText;   // pre-localized override

        public static ErrorVm From(Exception e)
        {
            var v = new ErrorVm();
            // A ZmsException keeps its own code, access and I/O errors are wrapped as E11 with
            // their message as detail, and anything else falls to the internal E00 card below.
            var z = e as ZmsException ?? (e is UnauthorizedAccessException || e is IOException
                    ? new ZmsException("E11", e.Message, e) : null);
            if (z != null) { v.Code = z.Code; v.TitleKey = "err." + z.Code + ".title"; v.WhyKey = "err." + z.Code + ".why"; v.Detail = z.Detail; }
            else { v.Code = "E00"; v.TitleKey = "ui.err.internal.title"; v.WhyKey = "ui.err.internal.why"; v.Detail = e.Message; }

            var sb = new StringBuilder();
            // The title line is always taken in English, whatever the UI language; for E11 it
            // starts with ZMS-E11 followed by the English title.
            sb.Append("ZMS-").Append(v.Code).Append(' ').Append(Strings.Get("en", v.TitleKey)).Append('\n');
            if (!string.IsNullOrEmpty(v.Detail)) sb.Append(v.Detail).Append('\n');
            int depth = 0;
            // At most four levels are written: the exception itself and up to three inner ones.
            for (Exception x = e; x != null && depth < 4; x = x.InnerException, depth++)
                sb.Append(x.GetType().FullName).Append(": ").Append(x.Message).Append('\n');
            sb.Append("Zone Mod Studio ").Append("0.3.1-beta");
            v.TechText = Redactor.Clean(sb.ToString());
            Log.Error("error card " + v.Code + ": " + e);   // always log the full exception
            return v;
        }

        public string Tech { get { return TechText; } }

        public string Title { get { return Loc.Get(TitleKey); } }
        public string Why { get { return WhyText ?? Loc.Get(WhyKey); } }
        public string Extra { get { return ExtraKey == null ? null : Loc.Get(ExtraKey); } }
        public bool HasExtra { get { return ExtraKey != null; } }
        public string CodeText { get { return "ZMS-" + Code; } }
        public string DetailsHeader { get { return Loc.Get("ui.err.details") + " (ZMS-" + Code + ")"; } }

        private bool expanded;
        public bool Expanded { get { return expanded; } set { Set(ref expanded, value, "Expanded"); } }
        private string copied;
        public string Copied { get { return copied; } set { Set(ref copied, value, "Copied"); } }

        public readonly ObservableCollection<ActionVm> Actions = new ObservableCollection<ActionVm>();
        public ObservableCollection<ActionVm> ActionList { get { return Actions; } }

        public ICommand CopyCommand
        {
            get
            {
                return new Cmd(delegate
                {
                    try
                    {
                        // If the clipboard call throws, Copied shows the failure text instead; the
                        // getter builds a new Cmd on every read.
                        Clipboard.SetText(TechText);
                        Copied = Loc.Get("ui.err.copied");
                    }
                    catch (Exception) { Copied = Loc.Get("ui.err.copyfailed"); }
                }, null);
            }
        }
    }
}
