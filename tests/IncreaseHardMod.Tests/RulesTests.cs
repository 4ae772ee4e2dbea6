/*
 * Calls the pure rule functions directly with fixed inputs, without starting a level: moon damage
 * and cooldowns, room-attack caps, trade-off gates and stacked factors, loot top-ups, black-market
 * and crystal bands, and the hard-control afflictions. Each assertion pins one input to one
 * output, so changing a rule's thresholds shows up as a failing case here.
 */
using IncreaseHardMod.Economy;
using IncreaseHardMod.Modifiers;
using IncreaseHardMod.Monsters;
using IncreaseHardMod.Patches;
using IncreaseHardMod.Skills;
using IncreaseHardMod.Valuables;
using Xunit;

namespace IncreaseHardMod.Tests
{
    // The pure rule kernels the jobs rest on, one group each.
    public class RulesTests
    {
        [Fact]
        public void MoonsFiveToSevenGateTheirEffects()
        {
            // Moon 4 leaves damage untouched; from moon 5 the factor drops, 0.95 at 5 and 0.9 at
            // 7.
            Assert.Equal(1f, MoonRules.DamageFactor(4));
            Assert.Equal(.95f, MoonRules.DamageFactor(5));
            Assert.Equal(.9f, MoonRules.DamageFactor(7));
            Assert.True(MoonRules.SoulDrops(5, .99f));
            Assert.False(MoonRules.SoulDrops(6, .5f));
            Assert.False(MoonRules.GuardProcs(6, 10f, 0f, 0f));
            Assert.True(MoonRules.GuardProcs(7, 10f, 0f, .1f));
            // At moon 7 with the flag set a 10 hit becomes 6, a 1 hit stays 1 rather than dropping
            // to 0, and 0 stays 0.
            Assert.Equal(6, MoonRules.Damage(10, 7, true));
            Assert.Equal(1, MoonRules.Damage(1, 7, true));
            Assert.Equal(0, MoonRules.Damage(0, 7, true));
            // At moon 4 the remaining cooldown is unchanged at 4; at moon 6 the 8 left becomes
            // 7.5, compared to three decimals.
            Assert.Equal(4f, MoonRules.CooldownRemaining(10f, 4f, 4));
            Assert.Equal(7.5f, MoonRules.CooldownRemaining(10f, 8f, 6), 3);
        }

        [Fact]
        public void RoomAttackCapsAllThreatsAndEachType()
        {
            // The first count meets an overall cap: an Animal is allowed at 3 and refused at 4
            // with none of its type.
            Assert.True(RoomAttackRules.CanEngage(3, 0, "Animal"));
            Assert.False(RoomAttackRules.CanEngage(4, 0, "Animal"));
            // The second count meets a per-type cap: a Robe is allowed with 1 of its type and
            // refused at 2, and a Huntsman is refused already at 1 with nothing else out.
            Assert.True(RoomAttackRules.CanEngage(1, 1, "Robe"));
            Assert.False(RoomAttackRules.CanEngage(1, 2, "Robe"));
            Assert.False(RoomAttackRules.CanEngage(0, 1, "Huntsman"));
        }

        [Fact]
        public void TradeOffTiersOpenByPagePointsAndEffectsStack()
        {
            // Recon's tier 1 opens at 8 points and Combat's tier 3 at 36; tiers 0 and 4 give
            // int.MaxValue, so they never open.
            Assert.Equal(8, TradeOffRules.Gate(SkillPage.Recon, 1));
            Assert.Equal(36, TradeOffRules.Gate(SkillPage.Combat, 3));
            Assert.Equal(int.MaxValue, TradeOffRules.Gate(SkillPage.Recon, 0));
            Assert.Equal(int.MaxValue, TradeOffRules.Gate(SkillPage.Recon, 4));
            TradeOffRules.Define("test.a", 1, "up", "down", (Fx.DamageTaken, .8f));
            TradeOffRules.Define("test.b", 1, "up", "down", (Fx.DamageTaken, .5f), (Fx.DamageDealt, .01f));
            // Factors of matching definitions multiply: 0.8 × 0.5 = 0.4.
            Assert.Equal(.4f, TradeOffRules.Factor(id => id.StartsWith("test."), Fx.DamageTaken), 4);
            Assert.Equal(.05f, TradeOffRules.Factor(id => id == "test.b", Fx.DamageDealt), 4);
            // With no definition matching, the factor is a neutral 1.
            Assert.Equal(1f, TradeOffRules.Factor(id => false, Fx.DamageTaken));
            // Base times multiplier is capped by the third value unless the base already exceeds
            // it: 5 × 3 = 15 gives 8, 10 stays 10, 5 × 0.5 gives 2.5.
            Assert.Equal(8f, TradeOffRules.StatusSeconds(5f, 3f, 8f));
            Assert.Equal(10f, TradeOffRules.StatusSeconds(10f, 3f, 8f));
            Assert.Equal(2.5f, TradeOffRules.StatusSeconds(5f, .5f, 8f));
        }

        [Fact]
        public void LootSafetyTopsUpOnlyAShortfall()
        {
            // A need of 5000 against 3200 found is a shortfall, so the top-up target is the 1800
            // difference.
            Assert.Equal(LootTopUpReason.Shortfall, LootSafetyRules.Decide(5000, 3200, out var target));
            Assert.Equal(1800, target);
            // Found above the need means no top-up and a target of 0.
            Assert.Equal(LootTopUpReason.None, LootSafetyRules.Decide(5000, 6000, out target));
            Assert.Equal(0, target);
            // A negative amount found counts as nothing, so the whole 5000 is short.
            Assert.Equal(5000, LootSafetyRules.Shortfall(5000, -10));
            Assert.True(LootSafetyRules.Reachable(true, true, true));
            Assert.False(LootSafetyRules.Reachable(false, true, false));
            // Money cuts to one decimal in thousands instead of rounding: 1999 shows as $1.9K,
            // 12050 as $12K.
            Assert.Equal("$1.9K", LootSafetyRules.Money(1999));
            Assert.Equal("New loot appeared: 1 valuable worth $12K, marked on the map", LootSafetyRules.Notice(1, 12050, true));
        }

        [Fact]
        public void BlackMarketAndCrystalBandsClamp()
        {
            // The multiplier clamps at both ends: 0 at -9, 2.5 at 9.
            Assert.Equal(0f, BlackMarketRules.Multiplier(-9));
            Assert.Equal(2.5f, BlackMarketRules.Multiplier(9));
            Assert.Equal(.6f, BlackMarketRules.StepFactor(3, true), 4);
            Assert.False(BlackMarketRules.CanStep(3, false));
            Assert.Equal(4, RetryCrystalRules.Count(.5, 2, 5));
            Assert.Equal(5, RetryCrystalRules.Count(1.0, 5, 2));
            // The lowest entry wins and the first of equal ones is taken, so index 1 rather than
            // 2; a single nearly full entry gives -1.
            Assert.Equal(1, RetryCrystalRules.Emptiest(new[] { 100f, 10f, 10f }));
            Assert.Equal(-1, RetryCrystalRules.Emptiest(new[] { 99.6f }));
        }

        [Fact]
        public void HardControlCoversStoneHoldsAndZaps()
        {
            // Stone, holds and zaps count as hard control; being dragged or burning does not.
            Assert.True(MonsterRules.IsHardControl(Affliction.Petrified));
            Assert.True(MonsterRules.IsHardControl(Affliction.Seized));
            Assert.True(MonsterRules.IsHardControl(Affliction.Electrified));
            Assert.False(MonsterRules.IsHardControl(Affliction.Dragged));
            Assert.False(MonsterRules.IsHardControl(Affliction.Burning));
        }
    }
}
