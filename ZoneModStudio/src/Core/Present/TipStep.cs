namespace ZoneModStudio.Core.Present
{
    /// <summary>What a HoverTip input asks of the host: nothing, show the tip, or hide it.</summary>
    public enum TipStep { None, Open, Close }
}
