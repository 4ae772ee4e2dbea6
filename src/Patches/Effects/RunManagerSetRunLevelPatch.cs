using HarmonyLib;
using UnityEngine;

namespace IncreaseHardMod.Patches.Effects;

/// <summary>On the host, replaces the next run level with the voted map when a vote
/// session is active and has a winner, then clears the session. Otherwise the game's
/// own level selection runs.</summary>
[HarmonyPatch(typeof(RunManager), nameof(RunManager.SetRunLevel))]
internal static class RunManagerSetRunLevelPatch
{
    [HarmonyPrefix]
    private static bool Prefix(RunManager __instance)
    {
        // Each early return true lets the game choose the level itself.
        if (!ModConfig.MapVoteEnabled.Value) return true;
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return true;
        if (!MapVoteState.Active) return true;

        int winner = MapVoteState.Closed
            ? MapVoteState.LockedWinner
            : MapVoteState.WinningIndex();

        if (winner < 0 || winner >= MapVoteState.Levels.Length) return true;

        var chosen = MapVoteState.Levels[winner];
        // A name with no resolved level falls back to the game's choice.
        if (chosen == null) return true;

        __instance.levelCurrent = chosen;
        Plugin.Log?.LogInfo(
            $"[MapVote] Applied voted map: {chosen.name} ({MapVoteState.VotesFor(winner)} vote(s)).");

        // Cleared after use so the next lobby starts a fresh vote.
        MapVoteState.Clear();
        // Returning false skips the original SetRunLevel, so levelCurrent stays the voted map.
        return false;
    }
}
