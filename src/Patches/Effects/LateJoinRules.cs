/*
 * Decides, from parameters alone, whether a player spawns (skipped only when enabled, generated
 * and already spawned) and what health a corrected maximum keeps.
 */
namespace IncreaseHardMod.Patches.Effects;

/// Pure late-join decisions.
internal static class LateJoinRules
{
    internal static bool ShouldSpawn(bool enabled, bool generated, bool spawned) =>
        !enabled || !generated || !spawned;

    internal static int ReconciledHealth(int current, int staleMax, int saved, int newMax)
    {
        if (newMax <= 0) return current;
        int connected = current >= staleMax && saved > current ? saved : current;
        return connected < 0 ? 0 : System.Math.Min(connected, newMax);
    }
}
