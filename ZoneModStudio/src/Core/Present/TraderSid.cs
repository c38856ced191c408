using ZoneModStudio.Core.Cfg;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Model;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Present
{
    // A trader's translation sid, split into its parts.
    public sealed class TraderSid
    {
        /// <summary>
        /// A null part joins into Base as an empty string, so null and "" match there.
        /// </summary>
        public string Role;
        public string Place;
        public string Faction;
        public string Spec;
        public string Person;
        /// <summary>
        /// The only part left out of Base.
        /// </summary>
        public string Variant;
        public string Profile;
        public string Raw;      // the sid as it is

        // The distinct part: two sids are the same line when this matches.
        public string Base { get { return Role + "|" + Place + "|" + Faction + "|" + Spec
            + "|" + Person + "|" + Profile + "|" + Raw; } }
    }

}
