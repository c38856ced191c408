namespace ZoneModStudio.Stats
{
    /// <summary>What an answer means for the client; <see cref="StatsAnswer.KindName"/> is its lower-case name.</summary>
    public enum StatsKind
    {
        Ok,
        Rate,
        Busy,
        Paused,
        Storage,
        Stop,
        Offline
    }
}
