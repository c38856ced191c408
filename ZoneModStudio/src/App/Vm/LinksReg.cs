/*
 * Picks a session's classes registry: the real per-user one only outside smoke runs, without
 * DevConfig, in "user" or "portable" mode; otherwise a fake stored as fake-registry.json under the
 * data root.
 */
using System.IO;
using System.Reflection;
using ZoneModStudio.App.Ui;
using ZoneModStudio.Core.Safety;
using ZoneModStudio.Core.Shell;

namespace ZoneModStudio.App.Vm
{
    public static class LinksReg
    {
        public static bool UsesReal(Session s) =>
            s.Args.Smoke is null && !DevConfig.Present && (s.Roots.Mode == "user" || s.Roots.Mode == "portable");

        public static IClassesRegistry For(Session s) => UsesReal(s)
            ? (IClassesRegistry)new UserClassesRegistry()
            : new FakeClassesRegistry(Path.Combine(s.Roots.DataRoot, "fake-registry.json"));

        /// <summary>
        /// Gives the file location of the entry assembly.
        /// </summary>
        public static string Exe() => Assembly.GetEntryAssembly().Location;
    }
}
