using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace IncreaseHardMod.Patches.Effects;

/// Ensures that a late join starts in the host's current map instead of the stale room-creation scene.
internal static class LateJoinSceneState
{
    private const string LevelProperty = "ihm_level";
    private const string CountProperty = "ihm_level_count";

    /// Publishes the host's current level name and completed-level count as room properties.
    internal static void Publish()
    {
        // Only the host publishes.
        if (!ModConfig.LateJoinEnabled.Value || !PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient || RunManager.instance == null) return;
        RunManager run = RunManager.instance;
        if (run.levelCurrent == null) return;
        Room room = PhotonNetwork.CurrentRoom;
        bool joinable = room.CustomProperties[LateJoinProgress.Property] is bool late && late;
        // Nothing is written when the room already holds the same level and count, which avoids
        // property traffic every call.
        if (joinable && room.CustomProperties[LevelProperty] is string level && level == run.levelCurrent!.name &&
            room.CustomProperties[CountProperty] is int count && count == run.levelsCompleted) return;
        room.SetCustomProperties(new ExitGames.Client.Photon.Hashtable {
            [LevelProperty] = run.levelCurrent!.name,
            [CountProperty] = run.levelsCompleted,
            [LateJoinProgress.Property] = true });
    }

    internal static void Apply()
    {
        if (!ModConfig.LateJoinEnabled.Value || !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient || RunManager.instance == null) return;
        Room room = PhotonNetwork.CurrentRoom;
        // Both properties must exist with the right types, and a negative count is rejected.
        if (room.CustomProperties[LevelProperty] is not string name ||
            room.CustomProperties[CountProperty] is not int completed || completed < 0) return;

        RunManager run = RunManager.instance;
        // Levels are matched by name across every list the run knows.
        Level? level = run.levels.Concat(run.levelShop).Concat(run.levelArena)
            .Concat(new[] { run.levelLobby, run.levelLobbyMenu })
            .FirstOrDefault(l => l != null && l!.name == name);
        if (level == null) return;      // A mod can provide more levels; never invent one by name.

        run.levelCurrent = level;
        run.levelsCompleted = completed;
        run.levelIsShop = SemiFunc.IsLevelShop(level);
    }

    /// True while a generated level other than the lobby menu or the main menu is active.
    internal static bool IsGameplayScene =>
        LevelGenerator.Instance != null && LevelGenerator.Instance.Generated &&
        RunManager.instance != null && LevelGenerator.Instance.Level != null &&
        LevelGenerator.Instance.Level != RunManager.instance.levelLobbyMenu &&
        LevelGenerator.Instance.Level != RunManager.instance.levelMainMenu;
}

/// <summary>
/// The scene is applied before the progress check so that the joiner's run state already points at
/// the host's level.
/// </summary>
[HarmonyPatch(typeof(NetworkConnect), nameof(NetworkConnect.OnJoinedRoom))]
internal static class LateJoinRoomScenePatch
{
    [HarmonyPostfix] private static void Postfix()
    {
        LateJoinSceneState.Apply();
        LateJoinProgress.JoinedRoom();
    }
}

/// <summary>
/// This runs again before generation, because the level fields may have been reset since the join.
/// </summary>
[HarmonyPatch(typeof(LevelGenerator), "Start")]
internal static class LateJoinGenerationScenePatch
{
    [HarmonyPrefix] private static void Prefix() => LateJoinSceneState.Apply();
}

/// Keeps the lobby menu overlay closed while a gameplay level is active.
[HarmonyPatch(typeof(LobbyMenuOpen), nameof(LobbyMenuOpen.Update))]
internal static class LateJoinLobbyOverlayPatch
{
    [HarmonyPrefix] private static bool Prefix()
    {
        // Outside gameplay levels the menu behaves as usual.
        if (!ModConfig.LateJoinEnabled.Value || !LateJoinSceneState.IsGameplayScene) return true;
        if (MenuManager.instance != null && MenuPageLobby.instance != null)
            MenuManager.instance!.PageClose(MenuPageIndex.Lobby);
        // Skipping the original keeps the overlay from reopening every frame.
        return false;
    }
}

[HarmonyPatch(typeof(LevelGenerator), nameof(LevelGenerator.PlayerSpawn))]
internal static class LateJoinKeepExistingPlayersPatch
{
    /// Routes the PlayerAvatar.Spawn calls of PlayerSpawn through a filter, so that avatars which
    /// are already spawned are not respawned once the level has been generated.
    [HarmonyTranspiler]
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var spawn = AccessTools.Method(typeof(PlayerAvatar), nameof(PlayerAvatar.Spawn));
        var filtered = AccessTools.Method(typeof(LateJoinKeepExistingPlayersPatch), nameof(SpawnNewPlayer));
        foreach (var instruction in instructions)
        {
            // The virtual call is replaced with a static call whose parameters begin with the
            // instance, so the stack layout stays the same.
            if (instruction.Calls(spawn)) { instruction.opcode = System.Reflection.Emit.OpCodes.Call; instruction.operand = filtered; }
            yield return instruction;
        }
    }

    private static void SpawnNewPlayer(PlayerAvatar player, Vector3 position, Quaternion rotation, bool debug)
    {
        if (LateJoinRules.ShouldSpawn(ModConfig.LateJoinEnabled.Value, LevelGenerator.Instance.Generated, player.spawned))
            player.Spawn(position, rotation, debug);
    }
}
