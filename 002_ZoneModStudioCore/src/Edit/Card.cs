using System.Collections.Generic;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Proof;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Edit
{
    /// <summary>A record with the role it plays.</summary>
    public sealed class CardRecord
    {
        public string Role;
        public Record Record;
        /// <summary>
        /// Empty until filled; being readonly, the list is never replaced, but its contents can
        /// still change.
        /// </summary>
        public readonly List<Record> SharedWith = new List<Record>();
    }

    /// <summary>
    /// One field of a record as shown for editing.
    /// </summary>
    public sealed class CardField
    {
        public FieldDef Def;
        public Record Record;
        public List<string> Path;
        public string Element;
        public string Vanilla;
        public string Kind;
        public bool Editable;
        public bool Experimental;
        public EditGate Gate;
        public string Lock;
        public CensusEntry Census;
        public bool Shadowed;
        public Record ShadowedBy;

        /// <summary>
        /// Joins the path parts with "/"; Path must be set first, or reading this throws.
        /// </summary>
        public string PathText { get { return string.Join("/", Path.ToArray()); } }
        /// <summary>
        /// Each field starts with its own empty anchor object, so fields never share one.
        /// </summary>
        public JObject Anchor = new JObject();
        public readonly List<string> Notes = new List<string>();
    }
}
