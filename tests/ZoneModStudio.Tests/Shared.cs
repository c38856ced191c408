using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ZoneModStudio.Cli;
using ZoneModStudio.Core.Game;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Safety;
using Xunit;
using ZoneModStudio.Stubs;

namespace ZoneModStudio.Tests {
    // CliEntry keeps its run in statics and the tests swap Console's writers: nothing runs beside them.
    [CollectionDefinition("cli", DisableParallelization = true)]
    public class CliCollection { }

    // A temp folder holding a fake game written by stubs/FakeGame and a data root beside it, removed at the end.
    public class FakeGameDir : IDisposable {
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "zms-tests-" + Guid.NewGuid().ToString("N"));
        public string Game { get { return Path.Combine(Dir, "game"); } }
        public string Data { get { return Path.Combine(Dir, "data"); } }
        public FakeGameDir() { FakeGame.Write(Game); }
        public virtual void Dispose() { try { Directory.Delete(Dir, true); } catch (IOException) { } }

        // The index verb: inspect the install, then open the cache or build it.
        public static GameIndex Index(string game, string data, out bool built) {
            var roots = DataRoots.Resolve(data);
            return IndexBuilder.OpenOrBuild(GameInstall.Inspect(game, "manual", null, null), roots, Settings.Load(roots), new IndexOptions(), out built);
        }

        // zms run on argv with Console's output and error sent to the writers given.
        public static int Zms(TextWriter output, TextWriter error, IEnumerable<string> argv) {
            TextWriter o = Console.Out, e = Console.Error;
            Console.SetOut(output); Console.SetError(error);
            try { return CliEntry.Run(argv.ToArray()); }
            finally { Console.SetOut(o); Console.SetError(e); }
        }
    }
}
