using ZoneModStudio.Cli;

namespace ZoneModStudio.Zms
{
    /// <summary>Starts the command line: `zms VERB …` runs as `ZoneModStudio.exe cli VERB …` does on Windows.</summary>
    public static class Program
    {
        public static int Main(string[] argv)
        {
            return CliEntry.Run(CliEntry.CommandArgs(argv));
        }
    }
}
