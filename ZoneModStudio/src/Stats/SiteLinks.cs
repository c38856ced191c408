using System.Text.RegularExpressions;
using ZoneModStudio.Core.Share;

namespace ZoneModStudio.Stats
{
    public static class SiteLinks
    {
        // The path the link carries the code after.
        public const string OpenPath = "/open/#";
        public const int MaxLink = 1932;      // the longest link that is given out
        public const string OpenShown = "portal.example/open"; // the same address without its scheme, for showing

        // The full link when the code matches the share code pattern as a whole and
        // the link stays within MaxLink; null when it does not.
        public static string Open(string code)
        {
            // The length is checked before the regex runs, so overlong input never reaches the
            // match.
            if (code == null || code.Length > 1900 || !Whole.IsMatch(code)) return null;
            string link = "https://portal.example" + OpenPath + code;
            return link.Length <= MaxLink ? link : null;
        }

        static readonly Regex Whole = new Regex("^" + ModShare.CodeRx + "$", RegexOptions.CultureInvariant);
    }
}
