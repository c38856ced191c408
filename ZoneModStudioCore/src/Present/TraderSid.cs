/*
 * Holds the parts of a trader SID; Base joins every part except Variant with "|", so variants of
 * one trader share it.
 */
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Present
{
    public sealed class TraderSid
    {
        public string Role, Place, Faction, Spec, Person, Variant;
        public string Profile, Raw;
        // every part but the variant
        public string Base { get { return Role + "|" + Place + "|" + Faction + "|" + Spec + "|" + Person + "|" + Profile + "|" + Raw; } }
    }
}
