using System.Collections.ObjectModel;
using ZoneModStudio.App.Ui;

namespace ZoneModStudio.App.Vm
{
    /// <summary>
    /// One active banner: main line (+optional sub-line) and its actions. When a banner addresses a specific
    /// item its ID is carried.
    /// </summary>
    public sealed class BannerVm : Bindable
    {
        /// <summary>
        /// Set only when the banner concerns a specific item.
        /// </summary>
        public string Id;
        /// <summary>
        /// Only "warn" and "bad" have flags; any other value shows as info.
        /// </summary>
        public string Kind = "info";            // info | warn | bad
        public string TextKey;
        public object[] TextArgs;
        public string SubKey;
        public object[] SubArgs;
        public readonly ObservableCollection<ActionVm> Actions = new ObservableCollection<ActionVm>();

        /// <summary>
        /// TextKey is required; there is no null check, unlike Sub.
        /// </summary>
        public string Text { get { return TextArgs == null ? Loc.Get(TextKey) : Loc.F(TextKey, TextArgs); } }
        /// <summary>
        /// Null when there is no SubKey.
        /// </summary>
        public string Sub { get { return SubKey == null ? null : (SubArgs == null ? Loc.Get(SubKey) : Loc.F(SubKey, SubArgs)); } }
        public bool HasSub { get { return SubKey != null; } }
        public bool IsWarn { get { return Kind == "warn"; } }
        public bool IsBad { get { return Kind == "bad"; } }
        public ObservableCollection<ActionVm> ActionList { get { return Actions; } }
    }
}
