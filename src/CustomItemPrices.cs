/*
 * Holds a single price multiplier of 0.5, so a price of 100 multiplied by it becomes 50.
 */
namespace IncreaseHardMod
{
    internal static class CustomItemPrices
    {
        internal const float Multiplier = 0.5f;
    }
}
