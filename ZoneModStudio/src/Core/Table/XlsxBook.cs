using System.Collections.Generic;

namespace ZoneModStudio.Core.Table
{
    // The export book: one sheet of rows, with its column widths, a metadata text and a row map.
    public sealed class XlsxBook
    {
        public string SheetName = "Table";
        /// <summary>
        /// Rows, Widths and Map start empty, not null.
        /// </summary>
        public List<List<FileCell>> Rows = new List<List<FileCell>>();
        public List<double> Widths = new List<double>();
        public string Meta;
        public List<string[]> Map = new List<string[]>();
    }
}
