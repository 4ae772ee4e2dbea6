/*
 * Works out enemy balance factors for health, damage, speed, respawn, monster mass and pit damage,
 * either from local config through the Difficulty steps or from a snapshot the host broadcast.
 * Apply checks and stores the host's eight factors, per-enemy health caps and surprise flag,
 * together with the current room and the master's actor number. Remote compares these with live
 * Photon state on every read, so after a room change or a new master the readers fall back to
 * local values without anything being cleared. Surprise stat multipliers sit on top, and for
 * damage and health they are held under a ceiling.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using IncreaseHardMod.Modifiers;
using Photon.Pun;
using Photon.Realtime;

namespace IncreaseHardMod
{
    // Networked enemy balance. The host resolves every balance factor itself --
    // levels, caps, step sizes and all -- and broadcasts those numbers. A client
    // uses them only while it is in the same room under the same master that
    // sent them; otherwise every reader returns the local computation from its
    // own config, so solo play is unchanged.
    internal static class EnemyBalance
    {
        private static float[] _remote;
        private static System.Collections.Generic.Dictionary<string, float> _caps;
        private static Room _room;
        private static int _host;
        private static bool _surprises;

        // Highest value a surprise may push a ramped factor to.
        private const float SurpriseCeiling = 3f;

        // True while the host's broadcast values apply to this client.
        private static bool Remote =>
            _remote != null
            && PhotonNetwork.InRoom
            && !PhotonNetwork.IsMasterClient
            && ReferenceEquals(_room, PhotonNetwork.CurrentRoom)
            && PhotonNetwork.MasterClient?.ActorNumber == _host;

        internal static bool Surprises => Remote ? _surprises : ModConfig.SurprisesEnabled.Value;

        /// <summary>
        /// With surprises off this gives 1, so the stat axes are left as they are.
        /// </summary>
        internal static float Stat(StatAxis axis) => Surprises ? StatModifiers.Mult(axis) : 1f;

        internal static float Damage => WithSurprise(Factor(2), Stat(StatAxis.EnemyDamage));

        /// <summary>
        /// Speed and respawn multiply by the surprise factor directly, without the ceiling that
        /// WithSurprise applies to damage and health.
        /// </summary>
        internal static float Speed => Factor(3) * Stat(StatAxis.EnemySpeed);

        internal static float Respawn => Factor(4) * Stat(StatAxis.EnemyRespawn);

        internal static float LightMass => Factor(5);

        internal static float HeavyMass => Factor(6);

        internal static float PitDamage => Factor(7);

        internal static float Health(string name) => WithSurprise(BaseHealth(name), Stat(StatAxis.EnemyHealth));

        private static float BaseHealth(string name)
        {
            float cap;
            if (Remote)
            {
                // The cap dictionary ignores case; a null or unknown name falls back to the host's
                // general cap at index 1.
                cap = name != null && _caps.TryGetValue(name, out float perEnemy) ? perEnemy : _remote[1];
            }
            else
            {
                cap = ModConfig.HealthMaxForEnemy(name);
            }

            // The ramp is limited by the cap but never goes below 1: a ramp of 2.5 with cap 2
            // gives 2, and a cap of 0.5 still gives 1.
            return Math.Max(1f, Math.Min(Factor(0), cap));
        }

        // Whether a modifier's raising effects stay within the surprise ceiling.
        internal static bool Allows(StatModifier modifier)
        {
            // Only raising effects are checked, and only on damage and health; reducing effects
            // and other axes always pass.
            foreach (var (axis, factor) in modifier.Effects)
            {
                if (factor <= 1f)
                {
                    continue;
                }

                if (axis == StatAxis.EnemyDamage && ExceedsLimit(Factor(2), factor))
                {
                    return false;
                }

                // Checks against the highest ramp over the general cap and every per-enemy cap, so
                // the modifier stays within the ceiling for any enemy.
                if (axis == StatAxis.EnemyHealth && ExceedsLimit(HighestHealthRamp(), factor))
                {
                    return false;
                }
            }

            return true;
        }

        private static float HighestHealthRamp()
        {
            float highest = BaseHealth(null);
            foreach (float cap in ModConfig.PerEnemyHealthCaps)
            {
                highest = Math.Max(highest, Math.Min(Factor(0), cap));
            }

            return highest;
        }

        /// <summary>
        /// Ramp 2 with factor 1.6 gives 3.2, which is over 3, so it is rejected.
        /// </summary>
        private static bool ExceedsLimit(float ramp, float factor) => ramp * factor > SurpriseCeiling;

        /// <summary>
        /// Ramp 2 with factor 2 gives min(4, 3) = 3; ramp 4 with factor 1.5 gives min(6, 4) = 4, so
        /// a surprise never lifts a ramp that is already past the ceiling; a factor below 1 still
        /// lowers it.
        /// </summary>
        private static float WithSurprise(float ramp, float factor) => Math.Min(ramp * factor, Math.Max(ramp, SurpriseCeiling));

        // 0 health ramp, 1 health cap, 2 damage, 3 speed, 4 respawn,
        // 5 light monster mass, 6 heavy monster mass, 7 pit damage.
        private static float Factor(int index)
        {
            if (Remote)
            {
                // The broadcast array uses the same index order as the local switch below.
                return _remote[index];
            }

            switch (index)
            {
                case 0:
                    // Unlike Multiplier this ramp is not clamped here; BaseHealth applies the cap
                    // later. For example, 0.25 per level over 3 steps gives 1.75.
                    return ModConfig.ScaleEnemyHealth.Value ? 1f + (ModConfig.EnemyHealthPerLevel.Value * Difficulty.Steps) : 1f;
                case 1:
                    return ModConfig.EnemyHealthMax.Value;
                case 2:
                    return ModConfig.ScaleEnemyDamage.Value ? Difficulty.Multiplier(ModConfig.EnemyDamagePerLevel.Value, ModConfig.EnemyDamageMax.Value) : 1f;
                case 3:
                    return ModConfig.ScaleEnemySpeed.Value ? Difficulty.Multiplier(ModConfig.EnemySpeedPerLevel.Value, ModConfig.EnemySpeedMax.Value) : 1f;
                case 4:
                    return ModConfig.ScaleEnemyRespawn.Value ? Difficulty.ReduceMultiplier(ModConfig.EnemyRespawnFasterPerLevel.Value, ModConfig.EnemyRespawnMinFactor.Value) : 1f;
                case 5:
                    return ModConfig.LightMonsterMaxMass.Value;
                case 6:
                    return ModConfig.HeavyMonsterMinMass.Value;
                // Index 7, and any other index, reads pit damage.
                default:
                    return ModConfig.MonsterPitDamageFactor.Value;
            }
        }

        /// <summary>
        /// Eight values in index order, the layout Apply requires.
        /// </summary>
        internal static float[] Capture() => Enumerable.Range(0, 8).Select(Factor).ToArray();

        /// <summary>
        /// "R" with the invariant culture gives round-trip text that does not depend on locale.
        /// </summary>
        internal static string Signature() =>
            string.Join("|", Capture().Select(v => v.ToString("R", CultureInfo.InvariantCulture)))
            + "|" + ModConfig.EnemyHealthMaxPerEnemy.Value
            + "|" + ModConfig.SurprisesEnabled.Value.ToString();

        // Accepts the host's factors and per-enemy health caps ("name:value,...").
        internal static bool Apply(float[] factors, string caps, bool surprises)
        {
            // Any failed check returns false and leaves the earlier snapshot in place. Indices 0–3
            // must be at least 1, respawn and both masses must be positive, and pit damage must be
            // at most 5.
            if (factors == null || factors.Length != 8 || caps == null || caps.Length > 16384
                || factors.Any(v => float.IsNaN(v) || float.IsInfinity(v) || v < 0f || v > 1e9f)
                || factors[0] < 1f || factors[1] < 1f || factors[2] < 1f || factors[3] < 1f
                || factors[4] <= 0f || factors[5] <= 0f || factors[6] <= 0f || factors[7] > 5f
                || PhotonNetwork.MasterClient is null)
            {
                return false;
            }

            var parsed = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
            foreach (string entry in caps.Split(','))
            {
                // LastIndexOf keeps any colon inside a name. Entries with no name, a bad number or
                // a cap below 1 are skipped, and for a repeated name the last entry wins.
                int colon = entry.LastIndexOf(':');
                if (colon <= 0)
                {
                    continue;
                }

                string name = entry.Substring(0, colon).Trim();
                if (name.Length > 0
                    && float.TryParse(entry.Substring(colon + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out float cap)
                    && !float.IsNaN(cap) && !float.IsInfinity(cap) && cap >= 1f)
                {
                    parsed[name] = cap;
                }
            }

            // The clone keeps later changes to the caller's array out of the snapshot; room and
            // host tie it to this room and master.
            _remote = (float[])factors.Clone();
            _caps = parsed;
            _room = PhotonNetwork.CurrentRoom;
            _host = PhotonNetwork.MasterClient.ActorNumber;
            _surprises = surprises;
            return true;
        }
    }
}
