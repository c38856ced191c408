using ZoneModStudio.Core.Shell;

namespace ZoneModStudio.App
{
    /// <summary>
    /// The window app's command line. A start from Windows (a zms: link or a .zmsmod/.zmslabels
    /// file) carries only its target: any other switch on such a line is dropped, and a
    /// malformed one opens nothing and sets OpenRefused.
    /// </summary>
    public sealed class AppArgs
    {
        public string Smoke, DataRoot, Workspace, InstallRoot, GameRoot, GameLogDir;
        public string Lang, Theme, TextScale, StatsEndpoint, Shots, Result;
        public bool ForceHighContrast;
        /// <summary>Self-check pictures meant for the public: no personal paths on them.</summary>
        public bool PublicShots;
        /// <summary>Self-check runs: a prefix for the picture names, every language and theme per
        /// picture, and where the real run copies its sample mods.</summary>
        public string ShotsPrefix, SamplesOut;
        public bool Matrix;
        public string Open;
        public bool OpenRefused;

        public static AppArgs Parse(string[] argv)
        {
            var r = new AppArgs();
            if (ShellOpen.IsShellStart(argv))
            {
                r.Open = ShellOpen.FromArgs(argv);
                r.OpenRefused = r.Open == null;
                return r;
            }
            var a = Cli.Args.Parse(argv ?? new string[0], 0);
            r.Smoke = a.Get("--smoke");
            r.DataRoot = a.Get("--data-root");
            r.Workspace = a.Get("--workspace");
            r.InstallRoot = a.Get("--install-root");
            r.GameRoot = a.Get("--game-root");
            r.GameLogDir = a.Get("--game-log-dir");
            r.Lang = a.Get("--lang");
            r.Theme = a.Get("--theme");
            r.TextScale = a.Get("--text-scale");
            r.StatsEndpoint = a.Get("--stats-endpoint");
            r.Shots = a.Get("--shots");
            r.Result = a.Get("--result");
            r.ForceHighContrast = a.Has("--high-contrast");
            r.PublicShots = a.Has("--public-shots");
            r.ShotsPrefix = a.Get("--shots-prefix");
            r.SamplesOut = a.Get("--samples-out");
            r.Matrix = a.Has("--matrix");
            return r;
        }
    }
}
