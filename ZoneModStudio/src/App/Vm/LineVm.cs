using ZoneModStudio.App.Ui;

namespace ZoneModStudio.App.Vm
{
    /// <summary>One shared line of text.</summary>
    public sealed class LineVm : Bindable
    {
        public string Text { get; set; }
        // The quiet second line.
        public string Sub { get; set; }
        public bool HasSub => !string.IsNullOrEmpty(Sub);
        /// <summary>
        /// Text and Sub are joined by one space, so "Saved" and "2 files" give "Saved 2 files".
        /// </summary>
        public string Automation => HasSub ? Text + " " + Sub : Text;
        /// <summary>info (rendered dimmer) | warning | error.</summary>
        public string Tone { get; set; } = "info";
    }
}
