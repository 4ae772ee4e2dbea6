/*
 * Keeps a per-player skill tree inside REPOLib upgrade entries and the game's StatsManager
 * dictionaries. Register creates one hidden upgrade per catalog node, plus a points ledger, a
 * migration marker and one bonus node per page stat, and it defines a consumable shop item that
 * grants a point. Reads add purchased levels to vanilla run levels that have not yet been banked
 * as page bonuses. Requests go through Request: the host calls HostHandle directly and clients
 * send a network message, and each Host method checks Host and Ready before it writes. After a buy
 * or refund, HostSyncBonuses sends stat deltas to the vanilla components and banks them.
 * HostController migrates and syncs each player once a second, and a Harmony postfix hides the
 * tree's entries from FetchPlayerUpgrades.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using REPOLib.Modules;

namespace IncreaseHardMod.Skills;

/// <summary>Runtime home of the skill tree: node registration, host ledger, buy/respec, display, migration.</summary>
internal static class SkillStore
{
    /// <summary>
    /// Every tree id starts with this prefix. HideFromUpgradeScreen spells out "playerUpgrade" plus
    /// this prefix as a literal, so a change here must also be made there.
    /// </summary>
    internal const string Prefix = "IHM_ST_";
    internal const string PointsId = Prefix + "Points";
    internal const string MigratedId = Prefix + "Migrated";
    internal const string PointItemId = Prefix + "PointItem";

    // Client requests over the network (the host is authoritative).
    internal const byte OpBuy = 0, OpRespec = 1, OpQuestPoints = 2, OpTradeOffReset = 3;

    /// <summary>
    /// Multiplier for the per-level personal-quest cap in HostQuestPoints. With quest rewards of 1
    /// and 2 points, the cap is 2 × max(1, 2) = 4 points per player per level.
    /// </summary>
    private const int PersonalQuestsPerLevel = 2;

    /// <summary>
    /// Stops Register from running twice, and Ready reads it too. When PlayerUpgradesEnabled is
    /// off, the tree is never registered, Ready stays false, and every host write returns early.
    /// </summary>
    private static bool _registered;

    /// <summary>Fires with the affected player's SteamID when that player's tree changes.</summary>
    internal static event Action<string> Changed;

    /// <summary>Define every node.</summary>
    internal static void Register()
    {
        // The config is checked only on the first successful call. Turning it on later lets a
        // later call register.
        if (_registered || !ModConfig.PlayerUpgradesEnabled.Value) return;
        _registered = true;
        foreach (var node in SkillCatalog.All)
            REPOLib.Modules.Upgrades.RegisterUpgrade(node.Id, null, null, OnChanged);
        // Retired ids are still registered, with no change callback, so they keep an upgrade entry
        // without raising Changed.
        foreach (var id in SkillCatalog.Retired)
            REPOLib.Modules.Upgrades.RegisterUpgrade(id, null, null, null);
        // Only the ledger, the nodes and the bonus nodes report changes. The migration marker and
        // the beam colour choice are registered silently.
        REPOLib.Modules.Upgrades.RegisterUpgrade(PointsId, null, null, OnChanged);
        REPOLib.Modules.Upgrades.RegisterUpgrade(MigratedId, null, null, null);
        // The armour beam's red/gold needs ONE choice per player that every holder agrees on.
        REPOLib.Modules.Upgrades.RegisterUpgrade("IHM_ST_BeamColourChoice", null, null, null);
        // One hidden bonus node per page stat; its level is whatever the host has banked there so far.
        foreach (SkillPage page in Enum.GetValues(typeof(SkillPage)))
            foreach (var stat in SectionBonusRules.Stats(page))
                REPOLib.Modules.Upgrades.RegisterUpgrade(BonusId(page, stat), null, null, OnChanged);

        // The material for an honest respec: a consumable, stackable point a player buys in the shop.
        Upgrades.PlayerUpgradeRegistry.Define(new Upgrades.PlayerUpgradeRegistry.Definition
        {
            Id = PointItemId,
            DisplayName = "Skill Point",
            Description = "+1 skill point for whoever uses it. Spend points in the skill tree (shop or truck).",
            MaxLevel = 2,
            Consumable = true,
            ShopCopies = 2,
            BaseShopPrice = ModConfig.SkillPointBasePrice.Value,
            IconFile = "Upgrade_Skill-Point.png",
            OnUse = avatar => GrantPoints(avatar.steamID, 1, "shop Skill Point"),
        });
        // TotalCost is the catalog's sum of points needed to max every node, as reported here.
        Plugin.Log.LogInfo($"[Skills] Registered {SkillCatalog.All.Count} tree nodes ({SkillCatalog.TotalCost()} points to max).");
    }

    /// <summary>Route REPOLib's callback to the reporting player and anyone listening for tree changes.</summary>
    private static void OnChanged(PlayerAvatar avatar, int level)
    {
        // REPOLib can call back with no avatar, and there is no SteamID to report then.
        if (avatar == null) return;
        // A listener that throws is logged and swallowed, so it cannot break REPOLib's
        // level-change path.
        try { Changed?.Invoke(avatar.steamID); } catch (Exception e) { Plugin.Log.LogWarning($"[Skills] Change listener failed: {e.Message}"); }
    }

    /// <summary>True once the tree is registered AND REPOLib has documented this session's per-player dictionaries.</summary>
    internal static bool Ready
    {
        get
        {
            // Needs both the registration flag and a live StatsManager.
            var stats = StatsManager.instance;
            if (!_registered || stats == null) return false;
            // The marker is registered last among the entries that are checked, so its presence is
            // the registration test.
            if (!REPOLib.Modules.Upgrades.TryGetUpgrade(MigratedId, out var marker)) return false;
            // This is a reference check, not a key check. A fresh StatsManager, or reloaded
            // dictionaries not yet tied to REPOLib's entry, keep Ready false until the two objects
            // are the same.
            return stats.dictionaryOfDictionaries.TryGetValue("playerUpgrade" + MigratedId, out var dictionary)
                && ReferenceEquals(dictionary, marker.PlayerDictionary);
        }
    }

    // ---------------------------------------------------------------- reads

    private static int Raw(string id, string steamId)
    {
        // Returns 0 for an empty SteamID or an unregistered id, and clamps a negative stored level
        // to 0.
        if (string.IsNullOrEmpty(steamId) || !REPOLib.Modules.Upgrades.TryGetUpgrade(id, out var up)) return 0;
        return Math.Max(0, up.GetLevel(steamId));
    }

    /// <summary>A vanilla run contribution (level script / map ladder) NOT yet assessed into the tree.</summary>
    internal static int VanillaLevel(VanillaUpgrade kind, string steamId)
    {
        var stats = StatsManager.instance;
        if (stats == null || string.IsNullOrEmpty(steamId)) return 0;
        // Only these two kinds map to a vanilla dictionary. Any other kind yields null, and so
        // level 0.
        var dict = kind switch
        {
            VanillaUpgrade.DeathHeadBattery => stats.playerUpgradeDeathHeadBattery,
            VanillaUpgrade.TumbleWings => stats.playerUpgradeTumbleWings,
            _ => null,
        };
        // A missing player or a negative entry both read as 0.
        return dict != null && dict.TryGetValue(steamId, out var level) ? Math.Max(0, level) : 0;
    }

    internal static int EarnedPoints(string steamId) => Raw(PointsId, steamId);

    // ----------------------------------------------------- page feedback

    internal static string BonusId(SkillPage page, string stat) => $"{Prefix}Bonus{page}{stat}";
    /// <summary>
    /// This is the amount already pushed into the vanilla component for that stat, so
    /// HostSyncBonuses works from it.
    /// </summary>
    internal static int BonusGranted(SkillPage page, string stat, string steamId) => Raw(BonusId(page, stat), steamId);

    /// <summary>The part of a vanilla run level that the host has NOT banked as a page bonus yet.</summary>
    private static int VanillaOutsideBonus(VanillaUpgrade kind, string steamId) =>
        VanillaLevel(kind, steamId) -
        (kind == VanillaUpgrade.DeathHeadBattery
            ? BonusGranted(SkillPage.Utility, "DeathHeadBattery", steamId) : 0);

    /// <summary>Spend points + run contributions CURRENTLY READABLE here, capped at the node's max.</summary>
    internal static int Level(string steamId, string nodeId)
    {
        // Unknown node ids read as level 0.
        var node = SkillCatalog.Find(nodeId);
        if (node == null) return 0;
        var bought = Raw(nodeId, steamId);
        // HostBuy also adds purchased levels to the vanilla level, so bought is subtracted to
        // avoid counting them twice. Example: 4 battery levels, 2 banked as page bonus, 1 bought
        // gives max(0, 4 − 2 − 1) = 1 free level.
        var vanilla = node.Vanilla == VanillaUpgrade.None
            ? 0 : Math.Max(0, VanillaOutsideBonus(node.Vanilla, steamId) - bought);
        // Continuing the example, with MaxLevel 3 the result is min(3, 1 + 1) = 2. The cap applies
        // to the total, not to each part.
        return Math.Min(node.MaxLevel, bought + vanilla);
    }

    internal static int Level(PlayerAvatar avatar, string nodeId)
    {
        // A missing avatar reads as level 0, which also covers LocalLevel before the local player
        // spawns.
        if (avatar == null) return 0;
        return Level(avatar.steamID, nodeId);
    }

    internal static int LocalLevel(string nodeId) => Level(SemiFunc.PlayerAvatarLocal(), nodeId);

    internal static SkillLoadout LoadoutOf(string steamId)
    {
        // The loadout is a snapshot. SkillRules changes this copy, and nothing reaches the save
        // until Write is called.
        var loadout = new SkillLoadout { Earned = EarnedPoints(steamId) };
        foreach (var node in SkillCatalog.All)
        {
            var bought = Raw(node.Id, steamId);
            // Only nonzero purchases are listed, so Bought.Count counts owned nodes.
            if (bought > 0) loadout.Bought[node.Id] = bought;
            if (node.Vanilla == VanillaUpgrade.None) continue;
            // Same free-level sum as Level, but without the MaxLevel cap, and stored separately
            // from purchases.
            var free = Math.Max(0, VanillaOutsideBonus(node.Vanilla, steamId) - bought);
            if (free > 0) loadout.Free[node.Id] = free;
        }
        return loadout;
    }

    /// <summary>
    /// When there is no local avatar, the SteamID is null, and Raw and VanillaLevel then make an
    /// empty loadout apart from zero earned points.
    /// </summary>
    internal static SkillLoadout LocalLoadout() => LoadoutOf(SemiFunc.PlayerAvatarLocal()?.steamID);

    // ----------------------------------------------------- buying / respec

    internal static bool SpendAllowedHere() =>
        ModConfig.SkillSpendAnywhere.Value || SemiFunc.RunIsShop() || SemiFunc.RunIsLobby();

    /// <summary>Request a purchase. Host applies directly; clients send a small request.</summary>
    internal static void RequestBuy(string nodeId, int count = 1) => Request(OpBuy, nodeId, count);
    /// <summary>
    /// Respec and trade-off reset need no node, so an empty id and a count of 1 are sent.
    /// </summary>
    internal static void RequestRespec() => Request(OpRespec, "", 1);
    internal static void RequestTradeOffReset() => Request(OpTradeOffReset, "", 1);
    /// <summary>
    /// The count is clamped to 1..10 before it is sent: 0 becomes 1 and 25 becomes 10.
    /// </summary>
    internal static void RequestQuestPoints(int points) => Request(OpQuestPoints, "", Math.Max(1, Math.Min(10, points)));

    private static void Request(byte op, string nodeId, int count)
    {
        // Nothing happens until the local avatar exists, because the request is keyed by its
        // SteamID.
        var local = SemiFunc.PlayerAvatarLocal();
        if (local == null) return;
        // Only the host and single player get an immediate toast here, because they apply the
        // change locally. Clients just send op, node and count.
        if (SemiFunc.IsMasterClientOrSingleplayer())
            Report(op, HostHandle(local.steamID, op, nodeId, count), nodeId);
        else if (Networking.ModNetwork.Instance != null)
            Networking.ModNetwork.Instance.SendSkillRequest(op, nodeId ?? "", count);
    }

    /// <summary>Authoritative dispatch.</summary>
    internal static BuyBlock HostHandle(string steamId, byte op, string nodeId, int count) => op switch
    {
        OpTradeOffReset => HostTradeOffReset(steamId),
        OpQuestPoints => HostQuestPoints(steamId, count),
        OpRespec => HostRespec(steamId),
        _ => HostBuy(steamId, nodeId, count),
    };

    /// <summary>Personal-quest points paid to each player on the current level. The cap is
    /// `PersonalQuestsPerLevel x` the higher quest reward; a count past it is ignored. The tally resets
    /// whenever the level changes.</summary>
    private static readonly Dictionary<string, int> PersonalPaid = new(StringComparer.Ordinal);
    /// <summary>
    /// Key of the level whose tally PersonalPaid holds, formed as levelsCompleted:levelName. Any
    /// change clears the tally. When there is no current level, it is empty.
    /// </summary>
    private static string _paidLevel;

    internal static BuyBlock HostQuestPoints(string steamId, int count)
    {
        // Unlike the other Host methods, a refusal here is logged, because the points are lost
        // rather than retried.
        if (!Host || !Ready || string.IsNullOrEmpty(steamId))
        {
            Plugin.Log.LogWarning($"[Skills] Personal-quest point(s) for {steamId ?? "an unknown player"} not paid: the tree is not ready.");
            return BuyBlock.NotReady;
        }
        var run = RunManager.instance;
        var level = run != null && run.levelCurrent != null ? $"{run.levelsCompleted}:{run.levelCurrent.name}" : "";
        if (level != _paidLevel) { PersonalPaid.Clear(); _paidLevel = level; }
        // Example: QuestSkillPoints 1 and high-rank 3 give a cap of 2 × 3 = 6.
        var cap = PersonalQuestsPerLevel * Math.Max(ModConfig.QuestSkillPoints.Value, ModConfig.QuestSkillPointsHighRank.Value);
        PersonalPaid.TryGetValue(steamId, out var paid);
        // Example: cap 6, already paid 5, request 4 gives min(4, 1) = 1. A negative count, or a
        // full tally, gives 0 and is refused as Maxed.
        var granted = Math.Min(Math.Max(0, count), cap - paid);
        if (granted <= 0)
        {
            Plugin.Log.LogWarning($"[Skills] {steamId} asked for {count} personal-quest point(s) over this level's cap of {cap}; ignored.");
            return BuyBlock.Maxed;
        }
        // The tally is updated before GrantPoints, and GrantPoints repeats the host and Ready
        // checks already passed here.
        PersonalPaid[steamId] = paid + granted;
        GrantPoints(steamId, granted, "personal quest");
        return BuyBlock.None;
    }

    /// <summary>Give the player who pressed a button the reason it did or did not happen.</summary>
    internal static void Report(byte op, BuyBlock block, string nodeId)
    {
        // Quest point requests stay silent. The only feedback is the host's log.
        if (op == OpQuestPoints) return;
        var node = SkillCatalog.Find(nodeId);
        var ru = SkillText.Russian;
        // Without a catalog node, for example on respec with an empty id, a generic word is used.
        var name = node != null ? SkillText.Name(node) : ru ? "навык" : "perk";
        var text = block == BuyBlock.None
            ? (op == OpRespec ? (ru ? "Очки навыков возвращены" : "Skill points refunded")
                : op == OpTradeOffReset ? (ru ? "Очки за компромиссы возвращены" : "Trade-off points refunded")
                : (ru ? $"Изучено: «{name}»" : $"Learned {name}") + $" ({LocalLevel(nodeId)}/{node?.MaxLevel})")
            : block switch
            {
                BuyBlock.NothingSpent => op == OpTradeOffReset
                    ? (ru ? "Нет компромиссов для сброса" : "No trade-off skills to reset")
                    : (ru ? "Очки навыков ещё не потрачены" : "No skill points spent yet"),
                BuyBlock.NoMoney => op == OpTradeOffReset
                    ? (ru ? $"Сброс компромиссов стоит ${ModConfig.SkillTradeOffResetCost.Value}K" : $"Trade-off reset costs ${ModConfig.SkillTradeOffResetCost.Value}K")
                    : (ru ? $"Сброс стоит ${ModConfig.SkillRespecCost.Value}K" : $"Refund costs ${ModConfig.SkillRespecCost.Value}K"),
                BuyBlock.WrongPlace => op == OpTradeOffReset
                    ? (ru ? "Сбросить компромиссы можно в магазине или грузовике" : "Reset trade-offs in the shop or truck")
                    : op == OpRespec
                        ? (ru
                        ? "Вернуть очки можно в магазине или грузовике"
                        : "Refund points in the shop or truck")
                        : (ru
                        ? "Тратить очки можно в магазине или грузовике"
                        : "Spend points in the shop or truck"),
                BuyBlock.Maxed => $"{(ru ? $"«{name}»" : $"{name}")} " + (ru ? "уже на максимуме" : "is already maxed"),
                BuyBlock.MissingPrerequisite => $"{(ru ? $"Для «{name}»" : $"{name}")} " + (ru ? "нужен предыдущий навык" : "needs the perk before it"),
                BuyBlock.NotEnoughPoints => $"{(ru ? $"Не хватает очков для «{name}»" : $"Not enough skill points for {name}")}",
                BuyBlock.NotReady => ru ? "Дерево навыков ещё загружается" : "Skill tree is still loading",
                BuyBlock.QuestOnly => $"{(ru ? $"«{name}»" : $"{name}")} " + (ru ? "даётся только за особые контракты" : "comes only from special contracts"),
                BuyBlock.GateNotMet => $"{(ru ? $"Для «{name}»" : $"{name}")} " + (ru ? "нужно больше очков в навыках этой страницы" : "needs more points in this page's perks"),
                BuyBlock.TierTaken => ru ? "На этом уровне уже выбран компромисс (сбросьте компромиссы, чтобы поменять)" : "You already hold a trade-off on this tier (reset trade-offs to swap)",
                BuyBlock.NeedLowerTier => $"{(ru ? $"Для «{name}»" : $"{name}")} " + (ru ? "сначала нужен компромисс уровнем ниже" : "needs a trade-off from the tier below first"),
                _ => ru ? "Это изучить нельзя" : "Can't learn that",
            };
        // Success toasts use the Good style, and every refusal uses Bad.
        Hud.HudNotify.Toast(text, block == BuyBlock.None ? Hud.HudStyle.Good : Hud.HudStyle.Bad, 2.5f, "skills");
    }

    /// <summary>
    /// True for the Photon master client and in single player.
    /// </summary>
    private static bool Host => SemiFunc.IsMasterClientOrSingleplayer();

    private static void Write(string id, string steamId, int level)
    {
        // A write to an unregistered id is silently dropped, and a negative level is stored as 0.
        if (REPOLib.Modules.Upgrades.TryGetUpgrade(id, out var up)) up.SetLevel(steamId, Math.Max(0, level));
    }

    /// <summary>Host: add spent-able points. The ledger only ever grows (refunds return POINTS, not the ledger).</summary>
    internal static void GrantPoints(string steamId, int amount, string reason)
    {
        // Silently ignores non-positive amounts, clients and an unready tree.
        if (!Host || !Ready || amount <= 0 || string.IsNullOrEmpty(steamId)) return;
        // Read-modify-write on the ledger. It is never lowered anywhere here.
        Write(PointsId, steamId, EarnedPoints(steamId) + amount);
        Plugin.Log.LogInfo($"[Skills] +{amount} point(s) to {steamId} ({reason}); earned {EarnedPoints(steamId)}.");
    }

    /// <summary>Host: permanently bank one quest perk.</summary>
    internal static bool GrantQuestPerk(string steamId, string nodeId)
    {
        if (!Host || !Ready || string.IsNullOrEmpty(steamId)) return false;
        var loadout = LoadoutOf(steamId);
        // SkillRules decides on and changes the snapshot, and only its result is written back.
        if (!SkillRules.GrantQuestLevel(loadout, nodeId)) return false;
        Write(nodeId, steamId, loadout.BoughtLevel(nodeId));
        Plugin.Log.LogInfo($"[Skills] {steamId} earned {nodeId} -> {loadout.Level(nodeId)} from a contract.");
        return true;
    }

    /// <summary>Host: atomically spend Available points to buy <paramref name="count"/> levels of a node.</summary>
    internal static BuyBlock HostBuy(string steamId, string nodeId, int count)
    {
        if (!Host || !Ready || string.IsNullOrEmpty(steamId)) return BuyBlock.NotReady;
        // Buying also honours SkillSpendAnywhere, while respec and trade-off reset accept only the
        // shop or lobby.
        if (!SpendAllowedHere()) return BuyBlock.WrongPlace;
        var loadout = LoadoutOf(steamId);
        // All rule checks run on the snapshot first, so nothing is written when a block is
        // returned.
        var block = SkillRules.Buy(loadout, nodeId, count);
        if (block != BuyBlock.None) return block;
        Write(nodeId, steamId, loadout.BoughtLevel(nodeId));

        var node = SkillCatalog.Find(nodeId);
        // Keeps the game's own component level in step with the purchase. Level subtracts bought
        // from it again.
        if (node.Vanilla != VanillaUpgrade.None) VanillaAdd(node.Vanilla, steamId, count);
        Plugin.Log.LogInfo($"[Skills] {steamId} bought {nodeId} x{count} -> {loadout.Level(nodeId)}/{node.MaxLevel}; {loadout.Available} point(s) left.");
        // Page spending changed, so the page bonuses are brought up to date after the write.
        HostSyncBonuses(steamId);
        return BuyBlock.None;
    }

    /// <summary>Host: refund EVERY spent point and clear the tree, then sync the page bonuses out of it.</summary>
    internal static BuyBlock HostRespec(string steamId)
    {
        if (!Host || !Ready || string.IsNullOrEmpty(steamId)) return BuyBlock.NotReady;
        // This ignores SkillSpendAnywhere on purpose of place: refunds need the shop or lobby.
        if (!SemiFunc.RunIsShop() && !SemiFunc.RunIsLobby()) return BuyBlock.WrongPlace;
        var loadout = LoadoutOf(steamId);
        if (loadout.Spent <= 0) return BuyBlock.NothingSpent;
        // A negative configured cost counts as free. Currency is taken before any level is
        // cleared.
        var cost = Math.Max(0, ModConfig.SkillRespecCost.Value);
        if (cost > 0)
        {
            int run = SemiFunc.StatGetRunCurrency();
            // With 3K run currency and a 5K cost, the request is refused and nothing changes.
            if (run < cost) return BuyBlock.NoMoney;
            SemiFunc.StatSetRunCurrency(run - cost);
        }

        foreach (var (id, level) in loadout.Bought)
        {
            var node = SkillCatalog.Find(id);
            // Quest perks stay in place and are not reverted in the vanilla component.
            if (node?.QuestOnly == true) continue; // contract rewards are not purchased and cannot be respecialised
            Write(id, steamId, 0);
            // Removes the purchased levels that HostBuy added to the vanilla component.
            if (node != null && node.Vanilla != VanillaUpgrade.None) VanillaAdd(node.Vanilla, steamId, -level);
        }
        // The logged count is the snapshot's Spent, which can include quest perks left in place.
        Plugin.Log.LogInfo($"[Skills] {steamId} refunded {loadout.Spent} point(s) for ${cost}K.");
        HostSyncBonuses(steamId);
        return BuyBlock.None;
    }

    /// <summary>Host: refund only purchased trade-off nodes.</summary>
    internal static BuyBlock HostTradeOffReset(string steamId)
    {
        if (!Host || !Ready || string.IsNullOrEmpty(steamId)) return BuyBlock.NotReady;
        if (!SemiFunc.RunIsShop() && !SemiFunc.RunIsLobby()) return BuyBlock.WrongPlace;
        var loadout = LoadoutOf(steamId);
        // The refund size is computed before any currency is taken, so a player with no trade-offs
        // is never charged.
        int refunded = SkillRules.TradeOffSpent(loadout); if (refunded <= 0) return BuyBlock.NothingSpent;
        var cost = Math.Max(0, ModConfig.SkillTradeOffResetCost.Value);
        if (cost > 0)
        {
            int run = SemiFunc.StatGetRunCurrency(); if (run < cost) return BuyBlock.NoMoney;
            SemiFunc.StatSetRunCurrency(run - cost);
        }
        // Nodes with Tier above 0 are cleared. For an unknown id, Tier is null and the comparison
        // is false, so that entry is kept.
        foreach (var (id, _) in loadout.Bought) if (SkillCatalog.Find(id)?.Tier > 0) Write(id, steamId, 0);
        Plugin.Log.LogInfo($"[Skills] {steamId} reset trade-offs: refunded {refunded} point(s) for ${cost}K.");
        HostSyncBonuses(steamId); return BuyBlock.None;
    }

    /// <summary>Also change REAL vanilla component state, so the game holds the same level the tree shows.</summary>
    private static void VanillaAdd(VanillaUpgrade kind, string steamId, int amount)
    {
        // Skipped in setups without a spawned PunManager, and for a zero change.
        if (PunManager.instance == null || amount == 0) return; // harness / not yet spawned
        // Every kind other than DeathHeadBattery is sent as "TumbleWings".
        VanillaCommand(kind == VanillaUpgrade.DeathHeadBattery ? "DeathHeadBattery" : "TumbleWings", steamId, amount);
    }

    // ----------------------------------------------------- page bonuses
    // Each page stat's change is sent to the vanilla component and banked in the stat's hidden bonus node.

    private static void VanillaCommand(string name, string steamId, int amount)
    {
        PunManager punManager = PunManager.instance;
        if (punManager == null || amount == 0) return;
        // In multiplayer, every client runs the command through the RPC. In single player it is
        // called directly with a default message info.
        if (SemiFunc.IsMultiplayer()) punManager.photonView.RPC(nameof(PunManager.TesterUpgradeCommandRPC), RpcTarget.All, steamId, name, amount);
        else punManager.TesterUpgradeCommandRPC(steamId, name, amount, default);
    }

    internal static void HostSyncBonuses(string steamId)
    {
        if (!Host || !Ready || string.IsNullOrEmpty(steamId)) return;
        // With bonuses off, spent is 0 for every page, so Delta is asked for the change toward an
        // empty page.
        var on = ModConfig.SkillPageBonuses.Value;
        var loadout = LoadoutOf(steamId);
        foreach (SkillPage page in Enum.GetValues(typeof(SkillPage)))
        {
            var spent = on ? SkillRules.PageSpent(loadout, page) : 0;
            foreach (var stat in SectionBonusRules.Stats(page))
            {
                var granted = BonusGranted(page, stat, steamId);
                // The delta is computed against the banked amount, so a second call with nothing
                // changed gives 0 and does nothing.
                var delta = SectionBonusRules.Delta(stat, granted, spent);
                if (delta == 0) continue;
                // The vanilla change is sent before the bank is written. Both use the same delta,
                // so the bonus node always records what was sent.
                VanillaCommand(stat, steamId, delta);
                Write(BonusId(page, stat), steamId, granted + delta);
                Plugin.Log.LogInfo($"[Skills] {steamId}: {page} page bonus {stat} {(delta > 0 ? "+" : "")}{delta} -> {granted + delta} ({spent} point(s) on the page).");
            }
        }
    }

    internal static void HostMigrate(string steamId)
    {
        // The marker makes migration happen once per player per save. A value above 0 means done.
        if (!Host || !Ready || string.IsNullOrEmpty(steamId) || Raw(MigratedId, steamId) > 0) return;
        var old = new Dictionary<string, int>(StringComparer.Ordinal);
        var max = new Dictionary<string, int>(StringComparer.Ordinal);
        // Records each old ladder's nonzero level, and its max level when the registry has a
        // definition.
        void Collect(string id)
        {
            var raw = Raw(id, steamId);
            if (raw > 0) old[id] = raw;
            var def = Upgrades.PlayerUpgradeRegistry.FindDefinition(id);
            if (def != null) max[id] = def.MaxLevel;
        }
        foreach (var (id, _) in SkillMigration.Ladders) Collect(id);
        // The map item is collected with the ladders that SkillMigration lists.
        Collect("IHM_Map");

        // The conversion runs on the collected levels. Its bought levels are written as-is,
        // overwriting any tree levels for those ids.
        var result = SkillMigration.Convert(old, max, 0, 0);
        foreach (var (id, level) in result.Loadout.Bought) Write(id, steamId, level);
        // Additive to the points already earned.
        if (result.Loadout.Earned > 0)
            Write(PointsId, steamId, EarnedPoints(steamId) + result.Loadout.Earned);
        // The marker is written last, so a throw earlier leaves the player unmarked and
        // HostController tries again.
        Write(MigratedId, steamId, 1);
        Plugin.Log.LogInfo(old.Count == 0
            ? $"[Skills] {steamId}: no old upgrades to convert."
            : $"[Skills] {steamId}: converted old upgrades, {result.Loadout.Earned} point(s) granted ({result.Refund} free to spend): " + string.Join("; ", result.Lines));
    }

    /// <summary>ActorNumber -> SteamID, harvested host-side. Survives the avatar's despawn.</summary>
    private static readonly Dictionary<int, string> ActorSteam = new();

    /// <summary>
    /// Returns null for an actor that was never seen.
    /// </summary>
    internal static string SteamIdOfActor(int actor) => ActorSteam.TryGetValue(actor, out var steam) ? steam : null;

    /// <summary>
    /// Runs on the host every second. Entries are added or overwritten but never removed, so a
    /// mapping outlives the avatar.
    /// </summary>
    private static void RememberActors()
    {
        var list = SemiFunc.PlayerGetList();
        if (list == null) return;
        foreach (var avatar in list)
            if (avatar != null && !string.IsNullOrEmpty(avatar.steamID) && avatar.photonView != null && avatar.photonView.Owner != null)
                ActorSteam[avatar.photonView.Owner.ActorNumber] = avatar.steamID;
    }

    /// <summary>One-shot conversions, re-checked where players spawn; the done-set starts over whenever the
    /// StatsManager instance changes.</summary>
    internal sealed class HostController : MonoBehaviour
    {
        /// <summary>
        /// Next tick time in unscaled seconds, so the one-second throttle keeps running when the
        /// time scale is zero.
        /// </summary>
        private float _next;
        /// <summary>
        /// SteamIDs already handled for the current StatsManager.
        /// </summary>
        private readonly HashSet<string> _done = new(StringComparer.Ordinal);
        /// <summary>
        /// The StatsManager that _done belongs to. A new instance means a new save or session.
        /// </summary>
        private StatsManager _stats;
        private void Update()
        {
            if (Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + 1f;
            // Actor mapping is refreshed even while the tree is not ready.
            if (Host) RememberActors();
            if (!Host || !Ready) return;
            // Only in a level, the shop or the lobby, where player avatars exist.
            if (!SemiFunc.RunIsLevel() && !SemiFunc.RunIsShop() && !SemiFunc.RunIsLobby()) return;
            if (_stats != StatsManager.instance) { _stats = StatsManager.instance; _done.Clear(); }
            var list = SemiFunc.PlayerGetList();
            if (list == null) return;
            foreach (var avatar in list)
            {
                var steam = avatar != null ? avatar.steamID : null;
                // HashSet.Add returns false for a player already handled, so each player is
                // processed once.
                if (string.IsNullOrEmpty(steam) || !_done.Add(steam)) continue;
                try
                {
                    HostMigrate(steam);
                    HostSyncBonuses(steam);
                }
                catch (Exception e)
                {
                    _done.Remove(steam); // retry next tick — a transient miss must not strand a player
                    Plugin.Log.LogError($"[Skills] Migration for {steam} failed: {e}");
                }
            }
        }
    }

    /// <summary>Hide the tree's own entries and the ladders it covers from the game's upgrade readers.</summary>
    [HarmonyPatch(typeof(StatsManager), nameof(StatsManager.FetchPlayerUpgrades))]
    private static class HideFromUpgradeScreen
    {
        /// <summary>
        /// Dictionary keys carry the "playerUpgrade" prefix, so the tree's ids are matched with it.
        /// </summary>
        private const string Key = "playerUpgradeIHM_ST_";
        [HarmonyPostfix]
        private static void Postfix(Dictionary<string, int> __result)
        {
            // Keys are gathered first and removed after the loop, because removing during
            // enumeration of Keys would throw.
            if (__result == null) return;
            List<string> drop = null;
            foreach (var key in __result.Keys)
                if (key.StartsWith(Key, StringComparison.Ordinal)
                    || (key.StartsWith("playerUpgrade", StringComparison.Ordinal)
                        && SkillMigration.IsTreeCovered(key.Substring("playerUpgrade".Length))))
                    (drop ??= new()).Add(key);
            // Removes the tree's own entries and every ladder that SkillMigration marks as covered
            // by the tree.
            if (drop != null) foreach (var key in drop) __result.Remove(key);
        }
    }
}
