/*
 * Plain record of one possible game install: which source found it, its root folder, platform,
 * Steam build and DLC details, and a note.
 */
using ZoneModStudio.Core.Archive;
using ZoneModStudio.Core.Diag;
using ZoneModStudio.Core.Safety;
using ZoneModStudio.Core.Text;

namespace ZoneModStudio.Core.Game
{
    public sealed class GameCandidate
    {
        public string Store;        // steam | gog | registry | xbox | manual
        public string Root;
        public string Platform;     // Win64 | WinGDK
        public string SteamBuildId;
        public bool SteamDlc1Depot;
        public string Note;
    }
}
