/*
 * Holds the monsters' tuning numbers and the pure formulas built on them. These cover hard-control
 * and damage-over-time rules used by the affliction timers, spawn-slot choice, upgrade scaling,
 * hit and sight geometry, throws, and the pig's growth and soul reward. Nothing here keeps state,
 * so every result depends only on the arguments and constants.
 */
using System;

namespace IncreaseHardMod.Monsters;

internal static class MonsterRules
{
    /// <summary>
    /// AfflictionCount sizes the per-affliction timer array and bounds affliction kinds read from
    /// packets; MonsterCount bounds monster kinds in state packets.
    /// </summary>
    internal const int AfflictionCount = 9, MonsterCount = 7;
    internal const float ControlImmunitySeconds = 3f, NewMonsterChance = 0.2f;
    internal const float FireballPrepare = 1.8f, FireballCooldown = 9f, FireballSpeed = 6f;
    internal const int FireballDamage = 14;
    internal const float WitchPatrolSpeed = 1.6f, WitchMoveSpeed = 2.2f, WitchRetreatSpeed = 2.6f, WitchRepositionSeconds = 2.5f;
    internal const float LevitatePrepare = 1.6f, BurnDotPerSecond = 2f, BurnDotSeconds = 3f, BurnVulnerableSeconds = 4f, BurnVulnerability = 1.25f, LevitateSeconds = 2.5f, LevitatePerSecond = 3f, LevitateCooldown = 22f, LevitateHeight = 1.4f;
    // The Witch keeps her distance from the player, hovering above the floor.
    internal const float WitchKeepMin = 6f, WitchKeepMax = 10f;
    internal const float WitchHover = 2.5f;
    // The Witch reads the ceiling above the point she means to hold and keeps her distance off it.
    internal const float WitchCeilingProbe = 6f, WitchCeilingGap = 1f, WitchHoverMax = 4f;
    internal const float ConstrictMax = 5f, ConstrictPerSecond = 5f, ConstrictEscapeSeconds = 2.4f;
    internal const float BasiliskGrabCooldown = 8f, BasiliskBiteCooldown = 10f, BasiliskMissCooldown = 5f;
    internal const int VenomBiteDamage = 16;
    internal const float BasiliskRattleSeconds = 0.8f, BasiliskBiteWindup = 0.35f, VenomPerSecond = 4f, VenomSeconds = 6f, RoarSeconds = 1f;
    internal const float ChargeSpeed = 7.5f, ChargeMaxSeconds = 2.4f, GorgonStunSeconds = 3f;
    internal const float ChargeCooldown = 8f, HeadTossCooldown = 4f, HeadTossReach = 3f, ChargeMinDistance = 3.5f;
    internal const float GorgonCloseNotice = 4.5f, GorgonHurtNotice = 20f;
    internal const int RamDamage = 45, WallImpactDamage = 10, TrampleDamage = 15;
    internal const float StareSlowFactor = 0.35f;
    internal const int ComboHitDamage = 22, BleedHitDamage = 10;
    internal const float BleedPerSecond = 2f, BleedSeconds = 4f, PetrifyPrepare = 1.5f, PetrifySeconds = 2.5f, ComboVulnerableSeconds = 2.5f, SpecialRecovery = 7f;
    internal const float NagaChaseSpeed = 3.4f, NagaPatrolSpeed = 1.8f, NagaSight = 10f, NagaLoseSight = 2.5f;
    internal const float ComboFirstWindup = 0.7f, ComboSecondWindup = 0.85f, BleedWindup = 1f, ComboCooldown = 4f;
    internal const float ComboFirstRange = 2.3f, ComboFirstAngle = 70f, ComboSecondRange = 3.2f, ComboSecondAngle = 170f;
    internal const int FairyHealth = 45;
    internal const float FairyHover = 1.5f;
    // Only light things can be lifted.
    internal const float FairyLiftMaxMass = 6f;
    internal const float FairySearchRange = 14f, FairyLiftSeconds = 0.8f, FairyCarrySeconds = 7f, FairyCarryDistance = 10f;
    internal const float FairyCooldown = 14f, FairyStartleRange = 2.2f, FairyFleeSeconds = 3f;
    internal const int TwinsHealth = 150;
    // A throw hurts more when it ends against a wall.
    internal const int TwinsThrowDamage = 10, TwinsWallDamage = 25;
    internal const float TwinsPitMargin = 0.7f;
    internal const float TwinsForcePerMeter = 3f, TwinsMinForce = 6f, TwinsMaxForce = 20f;
    internal const float TwinsThrowSearch = 8f, TwinsLureSeconds = 1.6f, TwinsRushSpeed = 3.8f, TwinsRushMax = 2f;
    internal const float TwinsReachSeconds = 1f, TwinsReach = 1.5f, TwinsHoldSeconds = 1.2f;
    internal const float TwinsThrowForce = 16f, TwinsCooldown = 12f, TwinsMissCooldown = 6f, ThrownHurtSeconds = 1.5f, LeaveMaxSeconds = 20f;
    internal const float SwingHurtSpeed = 6.5f, ReleaseGraceSeconds = 0.3f;
    internal const int PigMinFeeds = 3, PigMaxFeeds = 10;
    internal const float PigSpawnChance = 0.11f, PigFoodMaxValue = 3500f, PigFoodMaxMass = 4.5f, PigEatRange = 1.6f, PigSatedAfter = 25f, PigOfferSeconds = 30f;

    /// <summary>
    /// Five afflictions are hard control; only these pass the start gate and leave immunity behind.
    /// </summary>
    internal static bool IsHardControl(Affliction a) => a is Affliction.Petrified or Affliction.Seized or Affliction.Venom or Affliction.Constricted or Affliction.Electrified;
    /// <summary>
    /// Both bounds are inclusive: at 12, with control ending at 12 and immunity at 11, a new hard
    /// control may start.
    /// </summary>
    internal static bool CanStartHardControl(float now, float activeUntil, float immuneUntil) => now >= activeUntil && now >= immuneUntil;
    internal static float ImmunityAfter(float endedAt) => endedAt + ControlImmunitySeconds;
    /// <summary>
    /// Never shortens a running affliction, and negative seconds count as zero: one ending at 5 and
    /// refreshed at 4 for 0.5 still ends at 5.
    /// </summary>
    internal static float Refresh(float currentEnd, float now, float seconds) => Math.Max(currentEnd, now + Math.Max(0f, seconds));
    /// <summary>
    /// Turns a fractional rate into whole points, carrying the fraction between calls and never
    /// paying more than is left of the total. At 2 per second in steps of 0.3, carry goes 0.6, then
    /// 1.2, paying 1 and keeping 0.2.
    /// </summary>
    internal static int DotTick(ref float carry, float perSecond, float dt, ref int remainingTotal)
    {
        if (remainingTotal <= 0 || perSecond <= 0f || dt <= 0f) return 0;
        carry += perSecond * dt; var whole = (int)Math.Floor(carry); if (whole <= 0) return 0;
        whole = Math.Min(whole, remainingTotal); carry -= whole; remainingTotal -= whole; return whole;
    }
    /// <summary>
    /// Bleed at 2 for 4 seconds totals 8; venom at 4 for 6 totals 24.
    /// </summary>
    internal static int DotTotal(float perSecond, float seconds) => Math.Max(0, (int)Math.Round(perSecond * Math.Max(0f, seconds)));
    /// <summary>
    /// With no native slot eligible a new monster always wins; otherwise only a roll under the
    /// chance does, so 0.15 against 0.2 picks it.
    /// </summary>
    internal static bool SlotForNewMonster(float roll, float chance, int newEligible, int nativeEligible) => newEligible > 0 && (nativeEligible <= 0 || roll < chance);
    /// <summary>
    /// A ceiling at 3.2 gives 2.2, at 6 gives 4, and at 1.5 gives 1.
    /// </summary>
    internal static float WitchHoverFor(float ceiling) => Math.Max(1f, Math.Min(WitchHoverMax, ceiling - WitchCeilingGap));
    /// <summary>
    /// Rounding goes away from zero, so a 14 fireball on a burning target becomes 18; zero and
    /// negative damage pass unchanged.
    /// </summary>
    internal static int BurningDamage(int damage, bool burning) => damage > 0 && burning ? (int)Math.Round(damage * BurnVulnerability, MidpointRounding.AwayFromZero) : damage;
    /// <summary>
    /// Level 1 cuts the escape from 2.4 to 2.04 seconds; level 3 or more cuts it to 1.32.
    /// </summary>
    internal static float EscapeSeconds(int evasionLevel) => ConstrictEscapeSeconds * (1f - Level(evasionLevel, 0.15f, 0.3f, 0.45f));
    internal static bool SpecialReady(float now, float lastSpecialEnd) => now >= lastSpecialEnd + SpecialRecovery;
    /// <summary>
    /// A target is inside when within range and at most half the arc off the facing, so a 70-degree
    /// arc reaches 35 either side. Distance comes from the caller, and a near-zero facing or
    /// direction counts as inside.
    /// </summary>
    internal static bool InArc(float forwardX, float forwardZ, float toX, float toZ, float distance, float range, float arcDegrees)
    {
        if (distance > range) return false;
        var a = (float)Math.Sqrt(forwardX * forwardX + forwardZ * forwardZ); var b = (float)Math.Sqrt(toX * toX + toZ * toZ);
        if (a < 0.0001f || b < 0.0001f) return true;
        var cos = (forwardX * toX + forwardZ * toZ) / (a * b);
        return Math.Acos(Math.Max(-1d, Math.Min(1d, cos))) * 180d / Math.PI <= arcDegrees * 0.5f;
    }
    /// <summary>
    /// A prop may be lifted only if it is unheld and not in the truck, weighs above 0 and at most
    /// 6, and sits in a cart or extraction zone.
    /// </summary>
    internal static bool FairyMayLift(float mass, bool held, bool inCart, bool inExtraction, bool inTruck) => !held && !inTruck && mass > 0f && mass <= FairyLiftMaxMass && (inCart || inExtraction);
    /// <summary>
    /// She lets go when grabbed or startled, after FairyCarrySeconds, or once she is 1.5 seconds in
    /// and has covered FairyCarryDistance.
    /// </summary>
    internal static bool FairyDrops(float carriedSeconds, float distance, bool held, bool startled) => held || startled || carriedSeconds >= FairyCarrySeconds || carriedSeconds >= 1.5f && distance >= FairyCarryDistance;

    // What she throws at: the pit, another monster, a wall, or just in front.
    internal enum ThrowAim : byte { Pit, Monster, Wall, Forward }

    /// <summary>
    /// Pit is preferred over monster, monster over wall, and straight ahead is the fallback.
    /// </summary>
    internal static ThrowAim ChooseThrow(bool pit, bool monster, bool wall) => pit ? ThrowAim.Pit : monster ? ThrowAim.Monster : wall ? ThrowAim.Wall : ThrowAim.Forward;
    // A fixed balance value, not a thrown's own mass: the arc is the same whether the prop weighs
    // two kilos or twelve, so one force per meter is the number that aims.
    internal static float ThrowForce(float meters) => Math.Max(TwinsMinForce, Math.Min(TwinsMaxForce, meters * TwinsForcePerMeter));
    internal static int ThrowDamage(ThrowAim aim) => aim == ThrowAim.Wall ? TwinsWallDamage : TwinsThrowDamage;
    internal static bool TwinsGrabLands(float distance, bool sees, bool mayAttack, bool canControl) => distance <= TwinsReach && sees && mayAttack && canControl;

    // Each monster's hit window: its range and how far below and above it reaches.
    internal static void Reach(MonsterKind kind, out float range, out float below, out float above)
    {
        // Naga reaches as far as its second combo swing; any unlisted kind gets the default
        // window.
        switch (kind)
        {
            case MonsterKind.Basilisk: range = 1.5f; below = 0.5f; above = 1.1f; break;
            case MonsterKind.Gorgon: range = 1.6f; below = 0.6f; above = 1.5f; break;
            case MonsterKind.Naga: range = ComboSecondRange; below = 0.8f; above = 2f; break;
            case MonsterKind.Twins: range = 1.6f; below = 0.5f; above = 1.3f; break;
            default: range = 1.5f; below = 0.6f; above = 1.6f; break;
        }
    }
    /// <summary>
    /// The horizontal test on the X-Z plane uses the range passed in, while the kind sets only the
    /// vertical band: a Naga hits from 0.8 below to 2 above.
    /// </summary>
    internal static bool InReach(MonsterKind kind, float dx, float dy, float dz, float range)
    {
        Reach(kind, out var reach, out var below, out var above);
        return dx * dx + dz * dz <= range * range && dy >= -below && dy <= above;
    }
    // The game's smart-hit table: light, medium and heavy impacts as a share of health, each with a floor.
    internal static int ImpactDamage(int health, int level) =>
        level == 0 ? Math.Max(3, (int)Math.Round(health * 0.025f)) : level == 1 ? Math.Max(6, (int)Math.Round(health * 0.07f)) : Math.Max(10, (int)Math.Round(health * 0.14f));

    // Detection: crouching and crawling narrow the cone, and the closest each stance lets
    // a monster get is noticed whatever the angle.
    internal static bool InViewCone(float dot, bool crouching, bool crawling) => dot >= (crawling ? 0.9f : crouching ? 0.6f : 0.4f);
    /// <summary>
    /// A player within 2 crouching or crawling, or 3.5 standing, is noticed at any angle. Further
    /// out the player must be in the cone and watched for 1 second crawling, 0.5 crouching, or no
    /// time standing.
    /// </summary>
    internal static bool SpotsPlayer(float distance, float dot, bool crouching, bool crawling, float watchedSeconds)
    {
        if (distance <= (crouching || crawling ? 2f : 3.5f)) return true;
        if (!InViewCone(dot, crouching, crawling)) return false;
        return watchedSeconds >= (crawling ? 1f : crouching ? 0.5f : 0f);
    }
    /// <summary>
    /// A released prop still hurts for 0.3 seconds, and only while moving at 6.5 or faster.
    /// </summary>
    internal static bool HoldImpactArms(bool held, float sinceRelease, float speed) => !held && sinceRelease <= ReleaseGraceSeconds && speed >= SwingHurtSpeed;
    internal static float GroundedSeconds(float seconds, int level) => seconds * (1f - Level(level, 0.2f, 0.35f, 0.5f));
    // A flame dot's pull, shortened by level.
    internal static float ThermalDot(float perSecond, int level) => perSecond * (1f - Level(level, 0.2f, 0.35f, 0.5f));
    // Carrying one shortens a gaze or a venom that arrives.
    internal static float AntidoteSeconds(float seconds, int level) => seconds * (1f - Level(level, 0.2f, 0.4f, 0.6f));
    /// <summary>
    /// Cooldown is none at level 0 or below, 22 at 1, 18 at 2 and 14 from 3 up.
    /// </summary>
    internal static float DodgeCooldown(int level) => level <= 0 ? 0f : level == 2 ? 18f : level == 1 ? 22f : 14f;
    internal static float GoldenNoseRange(int level) => level <= 0 ? 0f : level == 2 ? 15f : level == 1 ? 8f : 25f;
    internal static float SoulHunterFactor(int teamBestLevel) => 1f + Level(teamBestLevel, 0.05f, 0.08f, 0.1f);

    /// <summary>
    /// Shared level table: zero or below gives 0, levels 1 and 2 get their own values, and every
    /// level from 3 up gets the third.
    /// </summary>
    private static float Level(int level, float one, float two, float three) => level <= 0 ? 0f : level == 2 ? two : level == 1 ? one : three;

    internal static void SoulRange(MonsterKind kind, out int min, out int max)
    {
        // Pig's range is a single value; Naga and any unlisted kind fall to the default.
        switch (kind) { case MonsterKind.Pig: min = max = 2000; break; case MonsterKind.Witch: min = 3700; max = 4500; break; case MonsterKind.Basilisk: min = 4000; max = 4500; break; case MonsterKind.Gorgon: min = 6000; max = 7500; break; case MonsterKind.Fairy: min = 1500; max = 2200; break; case MonsterKind.Twins: min = 3800; max = 4600; break; default: min = 6500; max = 7500; break; }
    }
    /// <summary>
    /// The roll is clamped to 0..1 and placed between the bounds before the hunter factor: a Gorgon
    /// at 0.5 gives 6750, or 7290 at level 2.
    /// </summary>
    internal static int SoulValue(MonsterKind kind, float roll, int teamSoulHunter) { SoulRange(kind, out var min, out var max); return (int)Math.Round((min + (max - min) * Math.Max(0f, Math.Min(1f, roll))) * SoulHunterFactor(teamSoulHunter)); }
    /// <summary>
    /// Food must be offered and loose, with value above 0 up to 3500 and mass up to 4.5.
    /// </summary>
    internal static bool PigAccepts(float value, float mass, bool held, bool offered, bool inCart, bool inExtraction, bool inTruck) => offered && !held && !inCart && !inExtraction && !inTruck && value > 0f && value <= PigFoodMaxValue && mass <= PigFoodMaxMass;
    /// <summary>
    /// Feeds are clamped to 0..10, so health runs 60 to 180, mass 18 to 75 and scale 1 to 2.2; five
    /// feeds give 120, 46.5 and 1.6.
    /// </summary>
    internal static int PigHealth(int feeds) => 60 + 12 * Clamp(feeds, 0, PigMaxFeeds);
    internal static float PigMass(int feeds) => 18f + 57f * Clamp(feeds, 0, PigMaxFeeds) / PigMaxFeeds;
    internal static float PigScale(int feeds) => 1f + 1.2f * Clamp(feeds, 0, PigMaxFeeds) / PigMaxFeeds;
    internal static bool PigCanFinish(int feeds) => feeds >= PigMinFeeds;
    internal static int PigSoul(int feeds, float consumedValue, int teamSoulHunter)
    {
        // Under three feeds the soul is 2000. Otherwise the bonus is the lesser of 500 per feed
        // and 1.5 times the value eaten, and the 7000 cap applies before the hunter factor, so ten
        // feeds on 5000 reach 7000, or 7700 at level 3.
        feeds = Clamp(feeds, 0, PigMaxFeeds); var bonus = feeds < PigMinFeeds ? 0f : Math.Min(500f * feeds, 1.5f * Math.Max(0f, consumedValue)); return (int)Math.Round(Math.Min(7000f, 2000f + bonus) * SoulHunterFactor(teamSoulHunter));
    }
    /// <summary>
    /// A souvenir comes from three feeds; an upgrade needs ten or more feeds and a roll under 0.1.
    /// </summary>
    internal static void PigRewards(int feeds, float roll, out bool souvenir, out bool upgrade) { souvenir = feeds >= PigMinFeeds; upgrade = feeds >= PigMaxFeeds && roll < 0.1f; }
    private static int Clamp(int v, int lo, int hi) => v < lo ? lo : v > hi ? hi : v;
}
