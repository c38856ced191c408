/*
 * Holds one planned attachment as plain public fields. Gated turns true once any required string
 * is listed, and Key joins Attach and Socket with "@" so entries compare as sets.
 */
using System.Collections.Generic;
using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Records
{
    // One attachment of a weapon model, keyed by part and socket.
    public sealed class WElem
    {
        public string Attach;
        public string Socket;
        public string Slot;
        public string FromSetup;
        public string FromLayer;
        public string FromItem;
        public bool Donor;
        public bool Twin;
        public int MaxAmmo;
        public bool DlcOnly;
        public readonly List<string> Required = new List<string>();
        /// <summary>
        /// Derived on each read, so it follows later additions to Required.
        /// </summary>
        public bool Gated { get { return Required.Count > 0; } }
        public CfgNode Node;
        public string Key { get { return Attach + "@" + Socket; } }
    }
}
