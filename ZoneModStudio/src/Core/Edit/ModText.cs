/*
 * Data types for a project written as text: each parsed line becomes a TextLine, errors become
 * TextErrors carrying a message code and arguments, and TextParse collects both together with the
 * file's line-ending details. A TextPlan pairs a parse with the TextChanges and errors found for
 * it and counts the changes by kind.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Edit
{
    // An error on one line of a project written as text. Everything it says
    // goes through the strings file.
    public sealed class TextError
    {
        public int Line;
        public string Code;
        /// <summary>
        /// Starts as an empty array, so Message still formats when no arguments were set.
        /// </summary>
        public string[] Args = new string[0];

        public string Message(string lang)
        {
            // Args fill the code's own template first; the result then becomes the second
            // argument, after Line, of the shared "modtext.line" template.
            string s = String.Format(CultureInfo.InvariantCulture, Strings.Get(lang, "modtext.err." + Code), Args);
            return String.Format(CultureInfo.InvariantCulture, Strings.Get(lang, "modtext.line"), Line, s);
        }
    }

    public sealed class TextLine
    {
        public int No;
        public string Raw;
        /// <summary>
        /// Starts as "blank"; IsEdit is true only once Kind is "edit".
        /// </summary>
        public string Kind = "blank";
        public bool Off;
        public string Target;
        public string ValueText;
        public bool Technical;
        public Record Owner;
        public Record Record;
        public List<string> Path;
        public string FieldId;
        public string Key;
        public string Literal;
        public bool Relative;
        public TextError Error;

        public bool IsEdit { get { return Kind == "edit"; } }
    }

    public sealed class TextParse
    {
        public readonly List<TextLine> Lines = new List<TextLine>();
        public readonly List<TextError> Errors = new List<TextError>();
        public bool Bom;
        // The file's own line breaks, so writing it back is not a conversion
        // the user did not ask for.
        public string Eol = "\r\n";
        public bool FinalEol = true;

        public bool Ok { get { return Errors.Count == 0; } }
    }

    public sealed class TextChange
    {
        public string Key;
        public string Kind;
        public int Line;
        public string Old;
        public string New;
    }

    public sealed class TextPlan
    {
        public TextParse Parse;
        public readonly List<TextChange> Changes = new List<TextChange>();
        public readonly List<TextError> Errors = new List<TextError>();

        public int Count(string kind)
        {
            // Scans every change on each call, so HasRemovals walks the list twice, once for
            // "removed" and once for "off".
            return Changes.FindAll(c => c.Kind == kind).Count;
        }

        public bool HasRemovals { get { return Count("removed") > 0 || Count("off") > 0; } }
        public bool Empty { get { return Changes.Count == 0; } }
        public bool Ok { get { return Errors.Count == 0; } }
    }
}
