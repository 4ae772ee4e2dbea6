using System.Collections.Generic;
using IncreaseHardMod.Modifiers;

namespace IncreaseHardMod.Economy;

/// <summary>
/// The Black Market is a shop system for the run's surprises. Run money buys
/// a step in how often a level surprise rolls, from -3 (it never starts) to
/// +3 (it starts often). It also buys an outright block on an economic or
/// shop-economy event.
///
/// The choices are kept in the run's saved stats. The host reads them when the
/// run loads and sends them to every client.
/// </summary>
internal static class BlackMarket
{
    /// <summary>
    /// Kind's numeric value is part of saved keys (Key) and of the network request byte, so members
    /// must not be reordered; Describe rejects values outside Modifier..ShopEconomy.
    /// </summary>
    public enum Kind { Modifier, Economy, ShopEconomy }
    public enum Result { Done, NotNow, Unknown, NoMoney, Limit, NothingToToggle }

    // Run stat key prefixes.
    private const string StatPrefix = "ihm_ban:";
    private const string OddsPrefix = "ihm_odds:";
    private const string OffPrefix = "ihm_oddsoff:";

    // Odds levels are stored shifted, so every saved level is a positive stat.
    private const int OddsStatOffset = 8;

    private static readonly HashSet<string> Banned = new();
    private static readonly Dictionary<string, int> Odds = new();
    // A bought row is enabled by default. Only off states are stored.
    private static readonly HashSet<string> OddsOff = new();

    // "This could kill you / cost money / cripple the run" reads red, and
    // "found a treasure" green. Unlisted effects come out neutral.
    private static readonly Dictionary<ModifierType, EconomyTier> ModifierTiers = new()
    {
        { ModifierType.FragileLoot, EconomyTier.Bad },
        { ModifierType.HeavyLoot, EconomyTier.Bad },
        { ModifierType.DangerousLoot, EconomyTier.Bad },

        { ModifierType.NoMap, EconomyTier.Bad },

        { ModifierType.ReducedPlayerHp, EconomyTier.VeryBad },
        { ModifierType.MoneyLossOnDeath, EconomyTier.VeryBad },

        { ModifierType.LevelTimer, EconomyTier.Bad },
        { ModifierType.SoulsExplodeHarder, EconomyTier.Bad },
        { ModifierType.MonstersPitTanky, EconomyTier.Bad },
        { ModifierType.HeavyMonsters, EconomyTier.Bad },
        { ModifierType.ChangeVoices, EconomyTier.Mixed },
        { ModifierType.SpreadUpgrades, EconomyTier.Mixed },

        { ModifierType.LightLoot, EconomyTier.Good },
        { ModifierType.ProtectedLoot, EconomyTier.Good },
        { ModifierType.ExtraSmallCart, EconomyTier.Good },
        { ModifierType.ExtraBigCart, EconomyTier.Good },
        { ModifierType.ExtraSouls, EconomyTier.Good },
        { ModifierType.AutoRevive, EconomyTier.VeryGood },
        { ModifierType.MoreGachaCubes, EconomyTier.Good },
        { ModifierType.BiggerSoulDrops, EconomyTier.Good },
        { ModifierType.LightMonsters, EconomyTier.Good },
        { ModifierType.MysteryBoxes, EconomyTier.Good },
        { ModifierType.SilentNight, EconomyTier.Good },
        { ModifierType.LoudFacility, EconomyTier.Bad },
        { ModifierType.GreasedWheels, EconomyTier.Good },
        { ModifierType.ShortMemory, EconomyTier.Good },
        { ModifierType.ThornyMonsters, EconomyTier.Bad },
    };

    /// <summary>
    /// Modifier maps to 'a', Economy to 'b', ShopEconomy to 'c'; for example Economy with id "4"
    /// gives "b:4", saved as "ihm_ban:b:4".
    /// </summary>
    private static string Key(Kind k, string id) => ((char)('a' + (int)k)) + ":" + id;

    /// <summary>The surprise can never start.</summary>
    public static bool IsBanned(Kind k, string id) =>
        k == Kind.Modifier ? OddsMultiplier(id) <= 0f : Banned.Contains(Key(k, id));

    /// <summary>The signed odds level of a surprise; 0 means vanilla odds.</summary>
    public static int OddsLevel(string? id) => id != null && Odds.TryGetValue(id, out var value) ? value : 0;

    /// <summary>A row applies unless the player explicitly switches it off.</summary>
    public static bool OddsEnabled(string? id) => id == null || !OddsOff.Contains(id);

    /// <summary>The chance multiplier for one surprise.</summary>
    public static float OddsMultiplier(string? id) =>
        OddsEnabled(id) ? BlackMarketRules.Multiplier(OddsLevel(id)) : 1f;

    /// <summary>
    /// Modifiers missing from ModifierTiers price and colour as Mixed.
    /// </summary>
    internal static EconomyTier TierOfModifier(ModifierType m) =>
        ModifierTiers.TryGetValue(m, out var tier) ? tier : EconomyTier.Mixed;

    /// <summary>
    /// Base cost from ModConfig, scaled by how good the deal is and by a
    /// linear markup for every completed level.
    /// </summary>
    public static int Price(Kind kind, EconomyTier tier)
    {
        // Any kind other than Modifier or Economy falls to the shop economy price.
        float basePrice = kind switch
        {
            Kind.Modifier => ModConfig.BlackMarketModifierPrice.Value,
            Kind.Economy => ModConfig.BlackMarketEconomyPrice.Value,
            _ => ModConfig.BlackMarketShopEconomyPrice.Value,
        };
        // Tiers beyond the listed ones (VeryGood) get the cheapest factor, 0.5.
        float tierFactor = tier switch
        {
            EconomyTier.VeryBad => 2.0f,
            EconomyTier.Bad => 1.5f,
            EconomyTier.Mixed => 1.0f,
            EconomyTier.Good => 0.7f,
            _ => 0.5f,
        };
        // Example: base 10, Bad (1.5) and DepthFactor 1.2 gives 18. The floor of 1 keeps a zero or
        // tiny config price from making a block free.
        return UnityEngine.Mathf.Max(1, UnityEngine.Mathf.RoundToInt(basePrice * tierFactor * DepthFactor));
    }

    /// <summary>How much dearer today's shop sells than level one's.</summary>
    private static float DepthFactor =>
        1f + ModConfig.BlackMarketPerLevel.Value * Difficulty.LevelsCompleted;

    /// <summary>
    /// What one step in the requested direction costs, or -1 when the chance
    /// is already at its limit. Steps away from normal cost money; steps back
    /// toward normal are free.
    /// </summary>
    public static int StepPrice(string id, bool down)
    {
        // The step price uses the surprise's tier; an unknown id reads as "at the limit".
        if (!Describe(Kind.Modifier, id, out _, out var tier)) return -1;
        var level = OddsLevel(id);
        if (!BlackMarketRules.CanStep(level, down)) return -1;
        // Moving toward 0 from either side costs nothing, so a purchase can always be undone for
        // free.
        if (!BlackMarketRules.StepIsPaid(level, down)) return 0; // A step back toward normal.
        // Example: base 10, tier Bad (int 3) going down, StepFactor 0.4*1.5=0.6, depth 1.0, price
        // 6.
        return UnityEngine.Mathf.Max(1, UnityEngine.Mathf.RoundToInt(
            ModConfig.BlackMarketModifierPrice.Value
            * BlackMarketRules.StepFactor((int)tier, down) * DepthFactor));
    }

    // --- Host ---------------------------------------------------------------

    /// <summary>Read the host's saved blocks and odds from the run stats.</summary>
    public static void LoadFromStats()
    {
        // Only the host holds the authoritative run stats; clients get their tables through
        // SetFromNetwork.
        if (StatsManager.instance == null || !SemiFunc.IsMasterClientOrSingleplayer()) return;

        Banned.Clear();
        Odds.Clear();
        OddsOff.Clear();
        var run = StatsManager.instance.runStats;
        var enabledLegacy = new List<string>();
        // Collect first, write after: the stats can't change while enumerated.
        foreach (var stat in run)
        {
            // A zero stat is how a row is cleared, so zero and negative values count as absent.
            if (stat.Value <= 0) continue;
            if (stat.Key.StartsWith(StatPrefix, System.StringComparison.Ordinal))
            {
                var raw = stat.Key.Substring(StatPrefix.Length);
                // Older saves stored surprise blocks as "a:" rows; they move
                // into the odds table below.
                if (raw.StartsWith("a:", System.StringComparison.Ordinal))
                    enabledLegacy.Add(raw.Substring(2));
                else
                    Banned.Add(raw);
                // Skips the odds checks, since a ban key is never also an odds key.
                continue;
            }
            if (stat.Key.StartsWith(OddsPrefix, System.StringComparison.Ordinal))
            {
                // Saved as level + 8, so -3..3 is stored as 5..11; 5 is the -3 level.
                Odds[stat.Key.Substring(OddsPrefix.Length)] = ClampLevel(stat.Value - OddsStatOffset);
            }
            else if (stat.Key.StartsWith(OffPrefix, System.StringComparison.Ordinal))
            {
                OddsOff.Add(stat.Key.Substring(OffPrefix.Length));
            }
        }

        // An old block becomes the lowest odds level, unless odds were
        // already saved for it, and its old row is cleared.
        foreach (var id in enabledLegacy)
        {
            if (!Odds.ContainsKey(id))
            {
                Odds[id] = BlackMarketRules.MinLevel;
                // 5 is -3 plus OddsStatOffset.
                run[OddsPrefix + id] = BlackMarketRules.MinLevel + OddsStatOffset;
            }
            // Zeroed rows are then skipped by the <= 0 check on the next load.
            run["ihm_ban:a:" + id] = 0;
        }

        // Neutral rows have no effect. Drop them, then send the host's state
        // to the clients.
        foreach (var id in new List<string>(Odds.Keys))
        {
            // An off marker for a neutral row is dropped with it, because it would have nothing to
            // switch.
            if (Odds[id] == 0)
            {
                Odds.Remove(id);
                OddsOff.Remove(id);
            }
        }
        // Runs after the clean-up so clients never receive neutral rows.
        Networking.ModNetwork.Instance?.BroadcastBans(All);
    }

    // An out-of-range save (a hand edit, or a value from a future build) can
    // not widen a step while the Director is reading the live table.
    private static int ClampLevel(int level) => System.Math.Max(BlackMarketRules.MinLevel, System.Math.Min(BlackMarketRules.MaxLevel, level));

    /// <summary>Replace this client's bans with the host's.</summary>
    public static void SetFromNetwork(string[] keys)
    {
        // A full replacement: the host always sends its whole state, so anything not listed is
        // cleared.
        Banned.Clear();
        Odds.Clear();
        OddsOff.Clear();
        foreach (var key in keys)
        {
            if (string.IsNullOrEmpty(key)) continue;
            if (key.StartsWith("o:", System.StringComparison.Ordinal))
            {
                // LastIndexOf splits at the final '='. split > 2 requires a non-empty id between
                // "o:" and "=".
                var split = key.LastIndexOf('=');
                // A zero level is ignored, matching the host's rule that neutral rows are not
                // kept.
                if (split > 2 && int.TryParse(key.Substring(split + 1), out var value)
                    && value != 0)
                    Odds[key.Substring(2, split - 2)] = ClampLevel(value);
            }
            else if (key.StartsWith("x:", System.StringComparison.Ordinal))
                OddsOff.Add(key.Substring(2));
            else
                Banned.Add(key);
        }
    }

    /// <summary>Every key in the run, for telling a freshly joined client about.</summary>
    public static IEnumerable<string> All
    {
        get
        {
            // Wire format: raw ban keys, "o:id=level" for odds, "x:id" for odds switched off.
            var keys = new List<string>(Banned);
            foreach (var odds in Odds)
                keys.Add("o:" + odds.Key + "=" + odds.Value.ToString());
            foreach (var key in OddsOff)
                // An impossible off marker is never distributed.
                if (Odds.ContainsKey(key)) keys.Add("x:" + key);
            return keys;
        }
    }

    // --- Shop side ---

    private static bool Open => SemiFunc.IsMasterClientOrSingleplayer()
                                && SemiFunc.RunIsShop()
                                && ModConfig.BlackMarketEnabled.Value;

    public static Result TryStep(string id, bool down)
    {
        // Open also requires host or single-player, so a client calling this always gets NotNow.
        if (!Open) return Result.NotNow;
        if (!Describe(Kind.Modifier, id, out _, out _)) return Result.Unknown;
        var cost = StepPrice(id, down);
        // StepPrice returns -1 both at the limit and for an unknown id; the unknown case is
        // already handled above.
        if (cost < 0) return Result.Limit;
        var money = SemiFunc.StatGetRunCurrency();
        if (money < cost) return Result.NoMoney;
        if (cost > 0) SemiFunc.StatSetRunCurrency(money - cost);
        // The level is recomputed from the current table after charging; StepPrice has already
        // ruled out going past ±3.
        var level = OddsLevel(id) + (down ? -1 : 1);
        var runStats = StatsManager.instance.runStats;
        // Writes the shifted level even when it is 0 (stored as 8, which is positive);
        // LoadFromStats then drops it as neutral.
        runStats[OddsPrefix + id] = level + OddsStatOffset;
        // A step always switches the row back on, both in the saved stats and in memory.
        runStats[OffPrefix + id] = 0;
        OddsOff.Remove(id);
        if (level == 0) Odds.Remove(id);
        else Odds[id] = level;
        Changed();
        Plugin.Log.LogInfo($"[BlackMarket] {id} odds {(down ? "down" : "up")} to {level} (x{BlackMarketRules.Multiplier(level):0.##}) for {cost}.");
        return Result.Done;
    }

    /// <summary>Disable the selected surprise's odds without changing its number.</summary>
    public static Result TryToggle(string id)
    {
        if (!Open) return Result.NotNow;
        if (!Describe(Kind.Modifier, id, out _, out _)) return Result.Unknown;
        if (OddsLevel(id) == 0) return Result.NothingToToggle;
        // HashSet.Add returns false when the id is already off, and that case turns the row back
        // on.
        var disable = OddsOff.Add(id);
        if (!disable) OddsOff.Remove(id);
        StatsManager.instance.runStats[OffPrefix + id] = disable ? 1 : 0;
        Changed();
        Plugin.Log.LogInfo($"[BlackMarket] {id} odds switched {(disable ? "off" : "on")}.");
        return Result.Done;
    }

    /// <summary>
    /// Refreshes the money display after a charge and pushes the host state to every client.
    /// </summary>
    private static void Changed()
    {
        if (CurrencyUI.instance != null) CurrencyUI.instance.FetchCurrency();
        Networking.ModNetwork.Instance?.BroadcastBans(All);
    }

    /// <param name="kind">Must match <paramref name="id"/>'s set.</param>
    public static bool TryBuy(Kind kind, string id)
    {
        // Surprises are adjusted through TryStep, never blocked outright here.
        if (!Open || kind == Kind.Modifier) return false;
        // Refuses a second purchase, so money is never spent twice on the same block.
        if (!Describe(kind, id, out _, out var tier) || IsBanned(kind, id)) return false;
        var price = Price(kind, tier);
        var money = SemiFunc.StatGetRunCurrency();
        if (money < price) return false;

        SemiFunc.StatSetRunCurrency(money - price);
        // Saved under the ban prefix plus Key, so LoadFromStats restores it into Banned.
        StatsManager.instance.runStats[StatPrefix + Key(kind, id)] = 1;
        Banned.Add(Key(kind, id));
        Changed();
        Plugin.Log.LogInfo($"[BlackMarket] Bought a block on {kind} {id} for {price}.");
        return true;
    }

    /// <summary>Resolve an id to a display name and its deal.</summary>
    public static bool Describe(Kind kind, string id, out string name, out EconomyTier tier)
    {
        name = id;
        tier = EconomyTier.Mixed;
        // Defaults are set before any early return, so out values are always assigned.
        if (string.IsNullOrEmpty(id)
            || kind < Kind.Modifier || kind > Kind.ShopEconomy) return false;

        switch (kind)
        {
            case Kind.Modifier:
                // Stat surprises are listed as "stat:" followed by their id.
                if (id.StartsWith("stat:", System.StringComparison.Ordinal))
                {
                    // A non-numeric or unknown stat id fails the lookup and returns false.
                    var stat = int.TryParse(id.Substring(5), out var i) ? StatModifiers.Get(i) : null;
                    if (stat == null) return false;
                    name = stat.Name;
                    tier = stat.Tier;
                    return true;
                }

                // IsDefined rejects numeric strings such as "99", which Enum.TryParse accepts.
                if (!System.Enum.TryParse(id, out ModifierType type) || type == ModifierType.None
                    || !System.Enum.IsDefined(typeof(ModifierType), type)) return false;
                name = IncreaseHardMod.Patches.Effects.LevelInfoHud.NameOf(type);
                tier = TierOfModifier(type);
                return true;

            case Kind.Economy:
                // Economy and shop ids are 1-based positions in their lists.
                if (!int.TryParse(id, out var eventNumber)
                    || eventNumber < 1 || eventNumber > EconomyEvents.All.Count) return false;
                name = EconomyEvents.All[eventNumber - 1].Name;
                tier = EconomyEvents.All[eventNumber - 1].Tier;
                return true;

            default:
                if (!int.TryParse(id, out var shopNumber)
                    || shopNumber < 1 || shopNumber > ShopEconomy.All.Count) return false;
                name = ShopEconomy.All[shopNumber - 1].Name;
                tier = ShopEconomy.All[shopNumber - 1].Tier;
                return true;
        }
    }

    /// <summary>Every id in one set, in display order.</summary>
    public static List<string> Ids(Kind kind)
    {
        var result = new List<string>();
        switch (kind)
        {
            case Kind.Modifier:
                // Ids for enum members are their names, which Describe parses back.
                foreach (ModifierType type in System.Enum.GetValues(typeof(ModifierType)))
                    if (type != ModifierType.None) result.Add(type.ToString());
                // The stat surprises share the modifier tab.
                foreach (var stat in StatModifiers.All) result.Add("stat:" + stat.Id);
                break;
            case Kind.Economy:
                foreach (var evt in EconomyEvents.All) result.Add(evt.Id.ToString());
                break;
            default:
                foreach (var evt in ShopEconomy.All) result.Add(evt.Id.ToString());
                break;
        }
        return result;
    }

}
