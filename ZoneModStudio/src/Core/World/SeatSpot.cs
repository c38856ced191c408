namespace ZoneModStudio.Core.World
{
    /// <summary>One seat spot of a building.</summary>
    public sealed class SeatSpot
    {
        /// <summary>The building prototype's own record name.</summary>
        public string Blueprint;
        /// <summary>
        /// Position and yaw are stored as given; no range is checked here.
        /// </summary>
        public double X;
        public double Y;
        public double Yaw;
        public string Role;
    }
}
