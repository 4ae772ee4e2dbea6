namespace IncreaseHardMod.Patches.Effects
{
    /// <summary>
    /// Per-player stats for a level, shown in the results panel.
    /// </summary>
    public sealed class PlayerRoundStat
    {
        public string Name;
        public int BrokenValue;
        public int BrokenCount;
        public int Delivered;
        public int Deaths;
        public int Revives;
        /// <summary>Weights the stats into one comparable number; used for ranking and the MVP pick.</summary>
        public int Score { get { return Delivered + Revives * 2000 - BrokenValue - Deaths * 1000; } }
        /// <summary>
        /// True only when every counted stat is zero. Name is ignored.
        /// </summary>
        public bool IsEmpty { get { return BrokenValue == 0 && BrokenCount == 0 && Delivered == 0 && Deaths == 0 && Revives == 0; } }
    }
}
