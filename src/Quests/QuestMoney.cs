using IncreaseHardMod.Economy;

namespace IncreaseHardMod.Quests
{
    /// <summary>
    /// Quest money goes into the run's wallet, which counts in thousands. Amounts are rounded
    /// up to the next thousand so a small reward never vanishes.
    /// </summary>
    internal static class QuestMoney
    {
        internal static int WalletUnits(int dollars)
        {
            // Rounds up in long so values near int.MaxValue cannot overflow before the divide: 1
            // gives 1, 1000 gives 1, 1001 gives 2; zero and negatives give 0.
            return dollars > 0 ? (int)(((long)dollars + 999L) / 1000L) : 0;
        }

        internal static void Grant(int dollars)
        {
            // Only the master client or a single player credits the wallet, so each client calling
            // this does not multiply the payout.
            if (dollars <= 0 || !SemiFunc.IsMasterClientOrSingleplayer())
            {
                return;
            }

            int units = WalletUnits(dollars);
            CurrencyPayout.CreditReward(units);
            Plugin.Log.LogInfo($"[Quests] Reward: ${dollars} requested, +${units}K wallet units (now {SemiFunc.StatGetRunCurrency()}K).");
        }
    }
}
