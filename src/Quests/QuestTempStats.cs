/*
 * Applies temporary stat buffs to the local player's PlayerController or PhysGrabber and remembers
 * each applied one so RevertAll can subtract it again. A buff is recorded only when its target
 * existed, so a failed apply is never reverted. Reverting goes through the same ApplyDelta with
 * the amount negated, against whatever controller and grabber exist at that moment, and the list
 * is cleared even if a target is gone. Units scale per stat: stamina 10 per point, grab strength
 * 0.2, throw strength 0.3, and sprint, jump and range 1 to 1.
 */
using System.Collections.Generic;
using UnityEngine;

namespace IncreaseHardMod.Quests
{
    /// <summary>
    /// Quest rewards that grant a stat buff for the rest of the level, applied straight to
    /// the systems that act on it:
    ///   Stamina      — PlayerController.EnergyStart / EnergyCurrent
    ///   Sprint Speed — PlayerController.SprintSpeed / SprintSpeedUpgrades / playerOriginalSprintSpeed
    ///   Extra Jump   — PlayerController.JumpExtra
    ///   Grab Strength/Range, Throw Strength — the local PhysGrabber's own fields
    /// RevertAll undoes every buff applied so far.
    /// </summary>
    public static class QuestTempStats
    {
        /// <summary>
        /// One applied buff, stored with its positive amount so revert can negate it exactly.
        /// </summary>
        private struct Buff
        {
            public StatKind Stat;
            public int Amount;
        }

        private static readonly List<Buff> _active = new List<Buff>();

        public static void Apply(StatKind stat, int amount)
        {
            // Zero or negative amounts are ignored, so every recorded buff has a positive amount.
            if (amount <= 0)
            {
                return;
            }
            if (ApplyDelta(stat, amount))
            {
                _active.Add(new Buff { Stat = stat, Amount = amount });
            }
        }

        public static void RevertAll()
        {
            // Each buff is undone in the order it was applied.
            foreach (Buff buff in _active)
            {
                ApplyDelta(buff.Stat, -buff.Amount);
            }
            _active.Clear();
        }

        private static bool ApplyDelta(StatKind stat, int amount)
        {
            PlayerController pc = PlayerController.instance;
            // The grabber is read from the local avatar, so grab and throw buffs affect only this
            // machine's player.
            PhysGrabber grabber = SemiFunc.PlayerAvatarLocal() != null ? SemiFunc.PlayerAvatarLocal().physGrabber : null;

            switch (stat)
            {
                case StatKind.Stamina:
                    if (pc == null) return false;
                    // Example with amount 2: EnergyStart 40 becomes 60 and current energy is
                    // refilled to 60. Reverting with -2 brings the cap back to 40 and clamps
                    // current energy down to it.
                    pc.EnergyStart += 10f * amount;
                    pc.EnergyCurrent = Mathf.Min(pc.EnergyCurrent, pc.EnergyStart);
                    if (amount > 0) pc.EnergyCurrent = pc.EnergyStart;
                    return true;

                case StatKind.SprintSpeed:
                    if (pc == null) return false;
                    // All three sprint fields move together, so a stat rebuilt from the original
                    // or upgrade value keeps the buff, and revert subtracts the same amount from
                    // each.
                    pc.SprintSpeed += amount;
                    pc.SprintSpeedUpgrades += amount;
                    pc.playerOriginalSprintSpeed += amount;
                    return true;

                case StatKind.ExtraJump:
                    if (pc == null) return false;
                    pc.JumpExtra += amount;
                    return true;

                case StatKind.GrabStrength:
                    if (grabber == null) return false;
                    grabber.grabStrength += 0.2f * amount;
                    return true;

                case StatKind.GrabRange:
                    if (grabber == null) return false;
                    grabber.grabRange += amount;
                    return true;

                case StatKind.ThrowStrength:
                    if (grabber == null) return false;
                    grabber.throwStrength += 0.3f * amount;
                    return true;

                default:
                    return false;
            }
        }
    }
}
