/*
 * Guards the run's save and drives per-level state for the host, plus two small diagnostic
 * helpers. Before the game's save-delete check runs, the host predicts whether it would delete the
 * save. If so, it can copy the save folder to a separate backup folder, then skips the check. On
 * each level change it clears or rerolls modifiers, economy events, shop prices and quests, and
 * publishes late-join state. After a level is generated, a coroutine logs how many of each enemy
 * type are spawned.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using IncreaseHardMod.Localization;
using IncreaseHardMod.Modifiers;
using IncreaseHardMod.Networking;
using IncreaseHardMod.Skills;
using Photon.Pun;
using UnityEngine;

namespace IncreaseHardMod.Patches;

[HarmonyPatch(typeof(DataDirector), nameof(DataDirector.SaveDeleteCheck))]
internal static class AutoBackupSavePatch
{
    [HarmonyPrefix]
    private static bool Prefix(bool _leaveGame)
    {
        // Only the host or a singleplayer game intercepts; clients always run the original check.
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return true;
        // When the predicted outcome is "no delete", the original method runs untouched.
        if (!WouldDelete(_leaveGame)) return true;
        if (ModConfig.AutoBackupEnabled.Value)
        {
            // A failed copy is only logged; the method still returns false below, so the check is
            // skipped either way.
            try { BackupCurrentSave(); }
            catch (System.Exception e) { Plugin.Log.LogWarning("[AutoBackup] Backup failed; the original save is still protected: " + e.Message); }
        }
        Plugin.Log.LogInfo("[AutoBackup] Preserved the run checkpoint. Load it from the save menu to continue without restarting.");
        // Returning false makes Harmony skip SaveDeleteCheck whenever WouldDelete is true, whether
        // or not backups are enabled.
        return false;
    }

    private static bool WouldDelete(bool leaveGame)
    {
        var rm = RunManager.instance;
        if (rm == null) return false;
        // Leaving the tutorial, main menu or recording level never counts as a deleting case.
        if (rm.levelPrevious == rm.levelTutorial || rm.levelPrevious == rm.levelMainMenu || rm.levelPrevious == rm.levelRecording) return false;
        // Any arena run is treated as deleting.
        if (SemiFunc.RunIsArena()) return true;
        // A full wipe counts only on a real level, so not on menus, lobbies, tutorial, shop or the
        // recording level.
        if (rm.allPlayersDead && rm.levelPrevious != rm.levelMainMenu && rm.levelPrevious != rm.levelLobbyMenu
            && rm.levelPrevious != rm.levelTutorial && rm.levelPrevious != rm.levelLobby
            && !SemiFunc.IsLevelShop(rm.levelPrevious) && rm.levelPrevious != rm.levelRecording) return true;
        // Quitting before any level was completed also counts as deleting.
        if (leaveGame && rm.levelsCompleted == 0) return true;
        return false;
    }

    private static void BackupCurrentSave()
    {
        string saveName = StatsManager.instance?.saveFileCurrent;
        if (string.IsNullOrEmpty(saveName)) return;
        string source = Path.Combine(Application.persistentDataPath, "saves", saveName);
        if (!Directory.Exists(source))
        {
            Plugin.Log.LogWarning("[AutoBackup] Save folder to back up not found: " + source);
            return;
        }
        // OUTSIDE saves/ so the game never lists these as extra save slots.
        string backupRoot = Path.Combine(Application.persistentDataPath, "saves_IncreaseHardMod_backups");
        Directory.CreateDirectory(backupRoot);
        // The UTC time down to 100-nanosecond ticks plus a GUID keeps every backup folder name
        // unique, so two backups in the same second cannot collide.
        string stamp = System.DateTime.UtcNow.ToString("yyyy-MM-dd_HH-mm-ss_fffffff") + "_" + System.Guid.NewGuid().ToString("N");
        string dest = Path.Combine(backupRoot, saveName + "_" + stamp);
        CopyDirectory(source, dest);
        Plugin.Log.LogInfo("[AutoBackup] Backed up save '" + saveName + "' -> " + dest);
    }

    private static void CopyDirectory(string source, string dest)
    {
        Directory.CreateDirectory(dest);
        // Overwrite is false, which is possible because dest is always a freshly named folder; an
        // existing file would throw and be caught by the prefix.
        foreach (string file in Directory.GetFiles(source)) File.Copy(file, Path.Combine(dest, Path.GetFileName(file)), false);
        // Recurses so nested folders are copied with the same layout.
        foreach (string sub in Directory.GetDirectories(source)) CopyDirectory(sub, Path.Combine(dest, Path.GetFileName(sub)));
    }
}

/// <summary>Rolls a fresh modifier mix whenever the host moves on to the next level.</summary>
[HarmonyPatch(typeof(RunManager), nameof(RunManager.ChangeLevel))]
internal static class ChangeLevelPatch
{
    [HarmonyPrefix]
    private static void Prefix(RunManager __instance, out bool __state)
    {
        // __state carries the decision to the postfix. Restarts and held changes are skipped, and
        // outside menus only the host or a singleplayer game proceeds.
        __state = !__instance.restarting && !Effects.HostRunControls.HoldingChange && (SemiFunc.MenuLevel() || SemiFunc.IsMasterClientOrSingleplayer());
        // Removes the host's buffered UpdateLevelRPC calls for this view, so players who join
        // later are not sent earlier level updates.
        if (__state && GameManager.Multiplayer() && SemiFunc.IsMasterClient() && __instance.runManagerPUN != null && PhotonNetwork.InRoom)
            PhotonNetwork.RemoveBufferedRPCs(__instance.runManagerPUN.photonView.ViewID, "UpdateLevelRPC");
    }

    [HarmonyPostfix]
    private static void Postfix(bool __state)
    {
        // HoldingChange is checked again after the original ChangeLevel has run.
        if (!__state || Effects.HostRunControls.HoldingChange) return;
        Effects.LateJoinSceneState.Publish();
        if (GameManager.Multiplayer() && SemiFunc.IsMasterClient() && !SemiFunc.MenuLevel() && !SemiFunc.RunIsLobbyMenu())
            Effects.LateJoinSession.CloseForTransition("level change");
        if (SemiFunc.IsMasterClientOrSingleplayer()) Economy.BlackMarket.LoadFromStats();
        // Outside real levels, modifiers and economy events are cleared, quests reset in the
        // lobby, and the host rolls shop prices only in the shop, then broadcasts the empty
        // modifier set.
        if (!SemiFunc.RunIsLevel())
        {
            ModifierManager.ApplyReceived(LevelModifiers.Empty);
            Economy.EconomyEvents.Clear();
            if (SemiFunc.RunIsLobby()) Quests.QuestManager.ResetAll();
            if (SemiFunc.IsMasterClientOrSingleplayer() && SemiFunc.RunIsShop()) Economy.ShopEconomy.RollForShop();
            else if (SemiFunc.IsMasterClientOrSingleplayer()) Economy.ShopEconomy.Clear();
            if (SemiFunc.IsMasterClientOrSingleplayer()) ModNetwork.Instance?.BroadcastModifiers(LevelModifiers.Empty);
            return;
        }
        // Rolling for a real level is host-only.
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        // The levelsCompleted count is the input for both the modifier roll and the economy roll.
        ModifierManager.RollForNextLevel(RunManager.instance.levelsCompleted);
        Economy.EconomyEvents.RollForNextLevel(RunManager.instance.levelsCompleted);
        // The timer starts only when the freshly rolled set includes LevelTimer.
        if (ModifierManager.Current.Has(ModifierType.LevelTimer)) Effects.LevelTimerController.StartForLevel();
    }
}

internal static class DeadMapAccessPatch
{
    internal static bool LocalDeadOnLevel()
    {
        var player = PlayerAvatar.instance;
        // True only when the local avatar is disabled while on an actual level, not in a menu.
        return player != null && player.isDisabled && !SemiFunc.MenuLevel() && SemiFunc.RunIsLevel();
    }

    internal static Transform ViewSource()
    {
        // Falls back to Camera.main when there is no GameDirector; returns null if neither camera
        // exists.
        Camera camera = GameDirector.instance != null ? GameDirector.instance.MainCamera : Camera.main;
        return camera != null ? camera.transform : null;
    }
}

/// <summary>Logs how many of each enemy type exist and how many are on the map, shortly after a level is generated.</summary>
[HarmonyPatch(typeof(LevelGenerator), "GenerateDone")]
internal static class EnemyCensus
{
    /// <summary>
    /// Remembers the last generator handled, so repeated GenerateDone calls for the same level
    /// start only one census.
    /// </summary>
    private static LevelGenerator _done;

    [HarmonyPostfix]
    private static void Postfix(LevelGenerator __instance)
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer() || !SemiFunc.RunIsLevel() || _done == __instance) return;
        _done = __instance;
        // With no ModNetwork instance there is nothing to host the coroutine, so no census is
        // taken.
        ModNetwork.Instance?.StartCoroutine(Count(__instance));
    }

    private static System.Collections.IEnumerator Count(LevelGenerator level)
    {
        // The waits run in sequence, so the two logs come about 15 s and 60 s after generation.
        foreach (float delay in new[] { 15f, 45f })
        {
            yield return new WaitForSeconds(delay);
            // Stops the census if the level was unloaded during the wait.
            if (level == null || EnemyDirector.instance == null) yield break;
            var counts = new Dictionary<string, (int Total, int OnMap)>();
            foreach (EnemyParent enemy in EnemyDirector.instance.enemiesSpawned)
            {
                if (enemy == null) continue;
                // On a name's first sighting TryGetValue leaves c at (0, 0), so the entry starts
                // at 1 total.
                counts.TryGetValue(enemy.enemyName, out var c);
                counts[enemy.enemyName] = (c.Total + 1, c.OnMap + (enemy.Spawned ? 1 : 0));
            }
            // Names are sorted, each shown as on-map/total, for example "Name 2/3".
            Plugin.Log.LogInfo("[Enemy] Census (on the map / total): "
                + string.Join(", ", counts.OrderBy(g => g.Key).Select(g => $"{g.Key} {g.Value.OnMap}/{g.Value.Total}")));
        }
    }
}
