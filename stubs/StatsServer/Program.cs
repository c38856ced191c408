// Stand-in for the statistics server, which cannot be had here. It hosts the library's own
// FakeWorker (src/Stats/FakeWorker.cs): an HttpListener on a free loopback port that answers
// POST /api/beat and /api/forget the way StatsAnswer reads them and keeps what it was sent.
// Start:  mono stubs/StatsServer/bin/Release/net48/StatsServer.exe
// It prints its address; start the app with --stats-endpoint <that address>.
// Enter stops it and lists the requests it received.
using System;
using ZoneModStudio.Stats;

static class Program
{
    static void Main()
    {
        using (FakeWorker w = FakeWorker.Start())
        {
            Console.WriteLine(w.Url + "/");
            Console.ReadLine();
            foreach (FakeRequest r in w.Requests)
                Console.WriteLine(r.AtUtc.ToString("o") + " " + r.Path + " " + r.Body);
        }
    }
}
