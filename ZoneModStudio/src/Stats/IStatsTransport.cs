namespace ZoneModStudio.Stats
{
    /// <summary>Where the statistics go: one JSON post, one answer.</summary>
    public interface IStatsTransport
    {
        /// <summary>The address shown to the player and in the log.</summary>
        string Where { get; }

        StatsAnswer Post(string path, string json);
    }
}
