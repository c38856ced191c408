using System.Collections.Generic;
using System.Globalization;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Edit
{
    // The text screen. A line uses the pack's own path notation. Loading lists what the pack holds,
    // in pack order; saving a plan turns lines into ordinary project edits.
    public sealed class TextError
    {
        public int Line;
        public string Code;

        // The message is formatted with these arguments, then placed in the line template.
        public string[] Args = new string[0];
        public string Message(string lang)
        {
            // The error text is formatted first, then passed as the second argument of the line
            // template, after the line number.
            return string.Format(CultureInfo.InvariantCulture, Strings.Get(lang, "modtext.line"), Line, string.Format(CultureInfo.InvariantCulture, Strings.Get(lang, "modtext.err." + Code), Args));
        }
    }

    public sealed class TextLine
    {
        public int No;
        public string Raw;

        /// <summary>
        /// An unparsed line is blank; IsEdit is true only for the kind "edit".
        /// </summary>
        public string Kind = "blank";
        public bool Technical;
        public bool IsEdit { get { return Kind == "edit"; } }
        public bool Off;
        public string Target;
        public string ValueText;
        public Record Owner;
        public Record Record;
        public List<string> Path;
        public string FieldId;
        public string Key;
        public string Literal;
        public bool Relative;
        public TextError Error;
    }

    public sealed class TextParse
    {
        /// <summary>
        /// Line ending, final newline and BOM are kept so saving can write the file back in its own
        /// form.
        /// </summary>
        public string Eol = "\r\n";
        public bool FinalEol = true;
        public bool Bom;
        public readonly List<TextLine> Lines = new List<TextLine>();
        public readonly List<TextError> Errors = new List<TextError>();
        public bool Ok { get { return Errors.Count == 0; } }
    }

    public sealed class TextChange
    {
        public string Key;
        public string Kind;  // set | off | added | removed | line | move
        public int Line;
        public string Old;
        public string New;
    }

    public sealed class TextPlan
    {
        public TextParse Parse;
        public readonly List<TextChange> Changes = new List<TextChange>();
        public readonly List<TextError> Errors = new List<TextError>();
        public int Count(string kind) { return Changes.FindAll(delegate (TextChange c) { return c.Kind == kind; }).Count; }
        /// <summary>
        /// Turning a line off counts as a removal as well as deleting one.
        /// </summary>
        public bool HasRemovals { get { return Count("removed") > 0 || Count("off") > 0; } }
        public bool Empty { get { return Changes.Count == 0; } }
        public bool Ok { get { return Errors.Count == 0; } }
    }
}
