using System.IO.Compression;
using ZoneModStudio.Core.Archive;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Edit;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Share
{
    public sealed class ShareOptions
    {
        public bool IncludeDisabled;
        public string Author;
        /// <summary>
        /// How much a share gives away; <c>"numbers"</c> is the default.
        /// </summary>
        public string Mode = "numbers";
    }
}
