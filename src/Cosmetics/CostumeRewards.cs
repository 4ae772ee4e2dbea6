using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using IncreaseHardMod.Localization;
using UnityEngine;

namespace IncreaseHardMod.Cosmetics;

/// <summary>
/// Grants costume pieces from the mod's own sets. The host draws a seed and sends it with the
/// sorted list of players; every client shuffles the sets the same way and walks them from its
/// own slot, so pieces land in different sets while the draws stay deterministic.
/// </summary>
internal static class CostumeRewards
{
    internal const byte EventCode = 164;
    private const string IdPrefix = "modded:IncreaseDifficultyMod.";

    /// <summary>
    /// Grants one random piece to every player: event 164 carries the seed and the player list
    /// to the other clients, and the host unlocks its own piece directly. Host only.
    /// </summary>
    internal static void GrantToAll(string source)
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        // The seed is never 0; Random.Range with int bounds excludes the upper one.
        int seed = UnityEngine.Random.Range(1, int.MaxValue);
        var actors = new List<int>();
        if (SemiFunc.IsMultiplayer() && PhotonNetwork.InRoom)
            foreach (Player player in PhotonNetwork.PlayerList)
                if (player != null) actors.Add(player.ActorNumber);
        // Clients index into this array to find their own slot, so every client must see the same
        // order.
        actors.Sort(); // stable order on every client, whatever its room list looks like
        Plugin.Log.LogInfo($"[Costumes] Costume piece for everyone ({source}), seed {seed}, {actors.Count} player(s).");

        if (SemiFunc.IsMultiplayer() && PhotonNetwork.InRoom)
            PhotonNetwork.RaiseEvent(EventCode, new object[] { seed, actors.ToArray() },
                new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendReliable);

        // The host keeps the same array, so its slot matches what the others computed.
        UnlockLocal(seed, actors.ToArray());
    }

    internal static void HandleEvent(EventData e)
    {
        // Anything but exactly a seed and at most 64 actor numbers is ignored.
        if (e.CustomData is not object[] args || args.Length != 2 || args[0] is not int seed
            || args[1] is not int[] actors || actors.Length > 64) return;
        UnlockLocal(seed, actors);
    }

    /// <summary>Splits the mod's cosmetic ids into sets: "&lt;prefix&gt;set_piece".</summary>
    private static string SetOf(CosmeticAsset asset)
    {
        // Only called on ids already checked to start with the prefix, so the Substring has room.
        string rest = asset.assetId.Substring(IdPrefix.Length);
        int cut = rest.IndexOf('_');
        // An id with no underscore, or one that starts with it, is treated as a set of its own.
        return cut > 0 ? rest.Substring(0, cut) : rest;
    }

    private static List<(string Set, List<int> Items)> Sets()
    {
        var sets = new List<(string, List<int>)>();
        var meta = MetaManager.instance;
        if (meta == null || meta.cosmeticAssets == null) return sets;
        for (int i = 0; i < meta.cosmeticAssets.Count; i++)
        {
            var asset = meta.cosmeticAssets[i];
            // Ordinal match keeps the prefix test the same whatever the culture.
            if (asset == null || asset.assetId == null || !asset.assetId.StartsWith(IdPrefix, StringComparison.Ordinal)) continue;
            string set = SetOf(asset);
            // Sets keep the order of first appearance in cosmeticAssets, so all clients list them
            // alike before the shuffle.
            int at = sets.FindIndex(s => s.Item1 == set);
            if (at < 0) { sets.Add((set, new List<int>())); at = sets.Count - 1; }
            sets[at].Item2.Add(i);
        }
        return sets;
    }

    private static void UnlockLocal(int seed, int[] actors)
    {
        var meta = MetaManager.instance;
        if (meta == null) return;
        bool ru = GameLanguage.Russian;

        // One shuffle, walked from this client's own slot: pieces land in different sets on
        // every client.
        var sets = Sets();
        var order = new System.Random(seed);
        // Fisher-Yates with the shared seed: every client gets the same set order.
        for (int i = sets.Count - 1; i > 0; i--)
        {
            int j = order.Next(i + 1);
            (sets[i], sets[j]) = (sets[j], sets[i]);
        }
        int me = PhotonNetwork.LocalPlayer != null ? Array.IndexOf(actors, PhotonNetwork.LocalPlayer.ActorNumber) : -1;
        // A client missing from the list, or with no local player, starts at slot 0.
        int startAt = Mathf.Max(0, me);

        // The piece roll is seeded per slot, so two clients landing in the same set may draw
        // different pieces.
        var rng = new System.Random(seed ^ (startAt * 7919 + 17));
        for (int step = 0; step < sets.Count; step++)
        {
            // The modulo wraps, so with more players than sets several players start in the same
            // set.
            var (set, items) = sets[(startAt + step) % sets.Count];
            var fresh = items.FindAll(i => !meta.cosmeticUnlocks.Contains(i));
            if (fresh.Count == 0) continue; // a finished costume adds nothing, so its piece falls through to the next set
            float total = 0f;
            foreach (int i in fresh) total += Weight(meta.cosmeticAssets[i].rarity);
            float roll = (float)rng.NextDouble() * total;
            // Fallback for float rounding that leaves roll slightly above 0 after the last
            // subtraction.
            int pick = fresh[fresh.Count - 1];
            foreach (int i in fresh)
            {
                roll -= Weight(meta.cosmeticAssets[i].rarity);
                if (roll <= 0f) { pick = i; break; }
            }
            var asset = meta.cosmeticAssets[pick];
            // A failed unlock ends the grant with no message and no token.
            if (!meta.CosmeticUnlock(asset)) return;
            Plugin.Log.LogInfo($"[Costumes] Unlocked {asset.assetName} ({asset.rarity}) from the {set} set.");
            SemiFunc.UIFocusText(ru ? "ЧАСТЬ КОСТЮМА: " + asset.assetName.ToUpperInvariant() + " (В МЕНЮ КОСМЕТИКИ)"
                : "COSTUME PIECE: " + asset.assetName.ToUpperInvariant() + " (IN YOUR COSMETICS)", new Color(0.85f, 0.55f, 1f), Color.white, 4.5f);
            return;
        }
        // Every piece is already owned: compensate with a token instead of granting nothing.
        meta.CosmeticTokenAdd(SemiFunc.Rarity.Rare);
        SemiFunc.UIFocusText(ru ? "ВСЕ ЧАСТИ КОСТЮМОВ УЖЕ ЕСТЬ: +1 РЕДКИЙ ЖЕТОН КОСМЕТИКИ"
            : "EVERY COSTUME PIECE OWNED: +1 RARE COSMETIC TOKEN", new Color(0.85f, 0.55f, 1f), Color.white, 4f);
    }

    /// <summary>Draw weights: rare 2, legendary 1, everything else 4.</summary>
    private static float Weight(SemiFunc.Rarity rarity) =>
        rarity == SemiFunc.Rarity.Rare ? 2f : rarity == SemiFunc.Rarity.Legendary ? 1f : 4f;
}
