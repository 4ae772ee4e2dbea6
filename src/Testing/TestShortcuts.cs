/*
 * Test-only switches read from the config file: the host can send the truck straight to the shop,
 * raise the shop money, and force the flamethrower cart into the shop stock, while each player can
 * make their own avatar immune to hurt and death. Bind must run first; until then every entry is
 * null and each patch treats it as off. Each shortcut is a Harmony prefix that either edits the
 * patched method's arguments or the shared shop lists, or returns false to skip the game method.
 */
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace IncreaseHardMod.Testing;

/// <summary>
/// TESTING ONLY - all off by default; toggle in the config file (section
/// "Testing (do not use in real runs)") while checking a build, then turn back off.
/// </summary>
internal static class TestShortcuts
{
    /// <summary>
    /// Null until Bind runs, hence the null-conditional reads everywhere below.
    /// </summary>
    internal static ConfigEntry<bool>? SkipLevelsToShop;
    internal static ConfigEntry<bool>? ForceFlameCart;
    internal static ConfigEntry<bool>? ForceMysteryBoxes;
    internal static ConfigEntry<bool>? FullInvulnerability;
    internal static ConfigEntry<int>? ShopCurrency;

    internal static void Bind(ConfigFile cfg)
    {
        SkipLevelsToShop = cfg.Bind("Testing (do not use in real runs)", "SkipLevelsToShop", false,
            "TESTING ONLY. Host: leaving the truck goes straight to the shop instead of a level, so shop items can be tried without playing.");
        ForceFlameCart = cfg.Bind("Testing (do not use in real runs)", "ForceFlameCartInShop", false,
            "TESTING ONLY. Host: always put the Flamethrower C.A.R.T. in the shop (ignores price, rolls and purchase limits).");
        ForceMysteryBoxes = cfg.Bind("Testing (do not use in real runs)", "ForceMysteryBoxes", false,
            "TESTING ONLY. Host: every run level gets the Mystery Boxes surprise, on top of whatever else rolled.");
        FullInvulnerability = cfg.Bind("Testing (do not use in real runs)", "FullInvulnerability", false,
            "TESTING ONLY. Your own character takes no damage and cannot die (monsters, pits, explosions, everything). Works for each player on their own game; status effects, grabs and throws still happen.");
        // Counted in thousands of dollars; the acceptable range keeps it between 0 and 100000, and
        // 0 disables it.
        ShopCurrency = cfg.Bind("Testing (do not use in real runs)", "ShopCurrencyK", 0,
            new ConfigDescription(
                "TESTING ONLY. Host: when the shop opens, raise the team's money to at least this many K ($1000s). 0 = off.",
                new AcceptableValueRange<int>(0, 100000)));
    }

    /// <summary>
    /// Reports only the host-side shortcuts; FullInvulnerability is left out of this check.
    /// </summary>
    internal static bool Any =>
        (SkipLevelsToShop?.Value ?? false) || (ForceFlameCart?.Value ?? false) || (ForceMysteryBoxes?.Value ?? false) || (ShopCurrency?.Value ?? 0) > 0;

    /// <summary>True only for the player's own avatar (remote copies must still take hits the host decides).</summary>
    private static bool Invulnerable(PlayerAvatar avatar)
    {
        var value = FullInvulnerability;
        // In singleplayer any avatar qualifies; in multiplayer only the avatar whose PhotonView is
        // owned locally does, so other players' copies still process hits.
        return value is { Value: true } && avatar != null && (!SemiFunc.IsMultiplayer() || (avatar.photonView != null && avatar.photonView.IsMine));
    }

    // PlayerHealth.Hurt: blocked for the own avatar.
    [HarmonyPatch(typeof(PlayerHealth), "Hurt")]
    private static class NoHurt
    {
        [HarmonyPrefix, HarmonyPriority(Priority.First)]
        static bool Prefix(PlayerHealth __instance)
        {
            // The avatar may sit on the same object or a parent; if neither has one, Invulnerable
            // returns false and the hurt goes through.
            var avatar = __instance.GetComponent<PlayerAvatar>() ?? __instance.GetComponentInParent<PlayerAvatar>();
            // Returning false makes Harmony skip Hurt, and Priority.First lets this decide before
            // other prefixes run.
            return !Invulnerable(avatar);
        }
    }

    // Backstop: if something else kills the character directly, the death is blocked.
    [HarmonyPatch(typeof(PlayerAvatar), "PlayerDeath")]
    private static class NoDeath
    {
        [HarmonyPrefix, HarmonyPriority(Priority.First)]
        static bool Prefix(PlayerAvatar __instance)
        {
            if (!Invulnerable(__instance))
                return true;
            Plugin.Log.LogWarning("[Testing] FullInvulnerability: a death was blocked.");
            // Returning false skips PlayerDeath entirely, so the avatar stays alive.
            return false;
        }
    }

    [HarmonyPatch(typeof(RunManager), "ChangeLevel")]
    private static class SkipToShop
    {
        [HarmonyPrefix, HarmonyPriority(Priority.First)]
        static void Prefix(RunManager __instance, bool _levelFailed, ref RunManager.ChangeLevelType _changeLevelType)
        {
            var skip = SkipLevelsToShop;
            // Only the host or a singleplayer game redirects, and never after a failed level or
            // during a restart.
            if (skip is not { Value: true } || _levelFailed || __instance.restarting || !SemiFunc.IsMasterClientOrSingleplayer())
                return;
            if (_changeLevelType != RunManager.ChangeLevelType.Normal)
                return;
            // Only the move out of the lobby level (the truck) is redirected, so leaving the shop
            // still works normally.
            if (__instance.levelCurrent != __instance.levelLobby)
                return;

            // The parameter is passed by ref, so the original ChangeLevel runs with Shop as its
            // level type.
            _changeLevelType = RunManager.ChangeLevelType.Shop;
            Plugin.Log.LogWarning("[Testing] SkipLevelsToShop: truck -> shop (no level played).");
        }
    }

    [HarmonyPatch(typeof(ShopManager), "ShopInitialize", new[] { typeof(System.Collections.Generic.List<PunManager.ItemSpawn>) })]
    private static class Money
    {
        [HarmonyPrefix]
        static void Prefix()
        {
            int wanted = TestShortcuts.ShopCurrency?.Value ?? 0;
            if (wanted <= 0 || !SemiFunc.RunIsShop() || !SemiFunc.IsMasterClientOrSingleplayer())
                return;

            int current = SemiFunc.StatGetRunCurrency();
            // Only raises money: with 50 configured, 20 becomes 50, while 80 stays 80.
            if (current >= wanted)
                return;
            SemiFunc.StatSetRunCurrency(wanted);
            Plugin.Log.LogWarning($"[Testing] ShopCurrencyK: money set to {wanted}K.");
        }
    }

    [HarmonyPatch(typeof(PunManager), "ShopPopulateItemVolumes", new[] { typeof(System.Collections.Generic.List<PunManager.ItemSpawn>) })]
    private static class ForceFlame
    {
        // Runs before the shop stocking that replaces the game's method.
        [HarmonyPrefix, HarmonyPriority(Priority.High)]
        static void Prefix(PunManager __instance, System.Collections.Generic.List<PunManager.ItemSpawn>? __0)
        {
            if (!(TestShortcuts.ForceFlameCart?.Value ?? false) || !SemiFunc.IsMasterClientOrSingleplayer() ||
                ShopManager.instance == null || StatsManager.instance == null)
                return;
            if (!StatsManager.instance.itemDictionary.TryGetValue("Item Cart Flamethrower", out var flame) || flame == null)
                return;

            var potential = ShopManager.instance.potentialItems;
            // Removing every existing entry before adding leaves exactly one flamethrower cart at
            // the end of the candidate list.
            potential.RemoveAll(i => i == flame);
            potential.Add(flame);

            var volumes = ShopManager.instance.itemVolumes;
            // Looks for a pad whose volume type matches the cart's.
            int padIndex = volumes.FindIndex(v => v != null && v.itemVolume == flame.itemVolume);
            if (padIndex >= 0)
            {
                // Move a matching pad to the front of the list.
                var pad = volumes[padIndex];
                volumes.RemoveAt(padIndex);
                volumes.Insert(0, pad);
                Plugin.Log.LogWarning("[Testing] ForceFlameCartInShop: Flamethrower C.A.R.T. placed on a shop pad.");
                return;
            }

            // Without a matching pad the cart is taken back out of the candidates and placed only
            // by the spawn below.
            potential.Remove(flame);
            // Falls back to the first pad in the list that isn't null, whatever its type.
            var fallback = volumes.Find(v => v != null);
            if (fallback == null)
                return;

            var spawn = new PunManager.ItemSpawn
            {
                prefab = flame.prefab,
                position = fallback.transform.position + Vector3.up * 0.6f,
                rotation = fallback.transform.rotation,
            };
            // When the caller passed a spawn list, the cart joins it and is spawned with the other
            // items; otherwise it is spawned right away.
            if (__0 != null)
                __0.Add(spawn);
            else
                __instance.ItemSpawnApply(spawn);

            Plugin.Log.LogWarning($"[Testing] ForceFlameCartInShop: no '{flame.itemVolume}' pad; spawned on another pad.");
        }
    }
}
