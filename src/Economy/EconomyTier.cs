/*
 * Ranks the economy in five int-backed tiers, from VeryGood at 0 down to VeryBad at 4.
 */
namespace IncreaseHardMod.Economy
{
    internal enum EconomyTier
    {
        VeryGood = 0,
        Good = 1,
        Mixed = 2,
        Bad = 3,
        VeryBad = 4,
    }
}
