using ZoneModStudio.Core.Diag;

namespace ZoneModStudio.App.Ui
{
    /// <summary>
    /// Paths as the screen shows them. In a run whose pictures are meant for the public, the
    /// user's own name is taken out of every path and the data folder reads as the standard one.
    /// </summary>
    public static class Shown
    {
        public static bool Public;

        public static string Text(string path) { return Public ? Redactor.Clean(path) : path; }
    }
}
