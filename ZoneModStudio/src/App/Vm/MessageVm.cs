/*
 * Holds the data of a full-window message page: a title and up to two body texts, each kept as a
 * localization key with optional format arguments and resolved on read, plus an item list and
 * actions. Items are already localized strings, so Relocalize refills them from ItemsSource; with
 * no ItemsSource they keep whatever the caller put in.
 */
using System;
using System.Collections.ObjectModel;
using ZoneModStudio.App.Ui;

namespace ZoneModStudio.App.Vm
{
    /// <summary>Full-window message page: title, optional body, optional lists, actions. Relocalises its item list.</summary>
    public sealed class MessageVm : Bindable, IRelocalize, IFocusFirst
    {
        public Action OnEscape;
        public string TitleKey;
        public object[] TitleArgs;
        public string TextKey;
        public object[] TextArgs;
        public string Text2Key;
        public object[] Text2Args;
        public Func<System.Collections.Generic.IEnumerable<string>> ItemsSource;
        public string Subject;
        public bool Answered;

        /// <summary>Identity for the automation id (defaults to "message"; callers set it).</summary>
        public string Id = "message";

        public string Kind = "info";
        /// <summary>
        /// Tone of the second text, layers unless the caller sets another.
        /// </summary>
        public string Text2Tone { get; set; } = "layers";

        /// <summary>
        /// The body gets first focus only for equal-weight answers; otherwise no focus target is
        /// named.
        /// </summary>
        public string FocusId { get { return EqualActions ? "MessageBody" : null; } }

        public void Relocalize()
        {
            // Without a source the items cannot be rebuilt, so they are left untouched.
            if (ItemsSource == null) return;
            Items.Clear();
            foreach (string s in ItemsSource()) Items.Add(s);
        }

        public readonly ObservableCollection<string> Items = new ObservableCollection<string>();
        public readonly ObservableCollection<ActionVm> Actions = new ObservableCollection<ActionVm>();

        /// <summary>Equal-weight dual answer.</summary>
        public bool EqualActions { get; set; }

        public string Title { get { return TitleArgs == null ? Loc.Get(TitleKey) : Loc.F(TitleKey, TitleArgs); } }
        /// <summary>
        /// A null key gives null text, and present arguments select Loc.F over Loc.Get.
        /// </summary>
        public string Text { get { return TextKey == null ? null : TextArgs == null ? Loc.Get(TextKey) : Loc.F(TextKey, TextArgs); } }
        public bool HasText { get { return TextKey != null; } }
        public string Text2 { get { return Text2Key == null ? null : Text2Args == null ? Loc.Get(Text2Key) : Loc.F(Text2Key, Text2Args); } }
        public bool HasText2 { get { return Text2Key != null; } }
        public string AutoId { get { return Id; } }
        public ObservableCollection<string> ItemList { get { return Items; } }
        public ObservableCollection<ActionVm> ActionList { get { return Actions; } }
        public bool HasItems { get { return Items.Count > 0; } }
        public bool IsWarn { get { return Kind == "warn"; } }
        public bool IsGood { get { return Kind == "good"; } }
    }
}
