using System;
using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Model;

namespace ZoneModStudio.Core.Records
{
    // one part of a record, already resolved to the file that carries it in the
    // game: for a game record its own bin, for a record
    // this mod added before its file in the file this one would open into
    public sealed class OwnPart
    {
        public string Rec;                        // the record this part belongs to
        public Record Record;
        public CfgNode Tree;
        public string NameKey;
        /// <summary>
        /// A part built without setting Index reads as having no position within Rec.
        /// </summary>
        public int Index = -1;                    // position within Rec, or -1
    }
}
