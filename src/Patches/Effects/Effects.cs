/*
 * Changes monster mass under the light and heavy monster modifiers, keeps grabbed light monsters
 * controllable, scales their impact damage back up, spawns extra cosmetic cubes, and runs the
 * mystery boxes. RefreshMass is reached from three patches (monster start, enemy FixedUpdate, grab
 * manipulation) and passes an impact multiplier to LightMonsterImpactDamageFix, whose postfix
 * applies it to impact force. For mystery boxes, the Master places boxes when a level finishes
 * generating. Tick then builds visuals, consumes souls, grants rewards and broadcasts state as a
 * Photon event, and HandleEvent mirrors that state on other clients. Box data is static and tied
 * to a level key, so stale placements are ignored.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using HarmonyLib;
using IncreaseHardMod.Cosmetics;
using IncreaseHardMod.Economy;
using IncreaseHardMod.Gear;
using IncreaseHardMod.Modifiers;
using IncreaseHardMod.Networking;
using IncreaseHardMod.Quests;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace IncreaseHardMod.Patches.Effects
{
    /// <summary>
    /// Runs after NotValuableObject.Start; only objects that also carry an EnemyRigidbody are
    /// treated as monsters.
    /// </summary>
    [HarmonyPatch(typeof(NotValuableObject), "Start")]
    internal static class MonsterMassEffect
    {
        /// <summary>
        /// Original is the mass first seen, Applied is the last target written, and ImpactScale is
        /// the last multiplier recorded. ImpactScale starts at 0, so the first refresh on an object
        /// with an impact detector always records a scale.
        /// </summary>
        private sealed class MassState
        {
            internal float Original;
            internal float Applied;
            internal float ImpactScale;
        }

        /// <summary>
        /// Entries live only as long as their PhysGrabObject key, so destroyed monsters need no
        /// explicit cleanup.
        /// </summary>
        private static readonly ConditionalWeakTable<PhysGrabObject, MassState> Masses =
            new ConditionalWeakTable<PhysGrabObject, MassState>();

        [HarmonyPostfix]
        private static void Postfix(NotValuableObject __instance)
        {
            if (__instance.GetComponent<EnemyRigidbody>() == null)
            {
                return;
            }

            PhysGrabObject pgo = __instance.GetComponent<PhysGrabObject>();
            if (pgo != null)
            {
                // The toggle can change before the next monster instance appears; never
                // keep a cached override across lobbies or modifier state changes.
                Masses.Remove(pgo);
            }
            // Runs even when pgo is null, because RefreshMass returns early on a null object or
            // rigidbody.
            RefreshMass(pgo);
        }

        // Keep a per-object base mass and reapply the current modifier on top of that base
        // instead of permanently changing the mass.
        internal static void RefreshMass(PhysGrabObject pgo)
        {
            if (pgo == null || pgo.rb == null)
            {
                return;
            }

            // The state is created on first use. The baseline prefers a positive massOriginal and
            // otherwise falls back to rb.mass: with massOriginal 0 and rb.mass 4, the baseline is
            // 4.
            MassState state = Masses.GetValue(pgo, key =>
            {
                float baseline = key.massOriginal > 0f ? key.massOriginal : key.rb.mass;
                return new MassState { Original = baseline, Applied = baseline };
            });

            LevelModifiers current = ModifierManager.Current;
            // Light is tested first, so if both modifiers are active the light branch wins and
            // heavy is ignored.
            bool light = EnemyBalance.Surprises && current.Has(ModifierType.LightMonsters);
            bool heavy = EnemyBalance.Surprises && current.Has(ModifierType.HeavyMonsters);
            float baselineMass = state.Original;
            float targetMass = baselineMass;

            if (light)
            {
                // Min and Max mean light only ever lowers the mass and heavy only ever raises it.
                // A monster already lighter than LightMass keeps its own mass.
                targetMass = Mathf.Min(targetMass, EnemyBalance.LightMass);
            }
            else if (heavy)
            {
                targetMass = Mathf.Max(targetMass, EnemyBalance.HeavyMass);
            }

            // Extended moons stack an extra +50% mass on whatever the modifiers give,
            // applied after our pick so it always ends up exactly 1.5x of that result.
            if (ExtendedMoons.Current >= 6)
            {
                targetMass *= 1.5f;
            }

            // Scale the live rigidbody from its previous effective mass so repeated
            // refreshes do not compound.
            if (!Mathf.Approximately(state.Applied, targetMass))
            {
                // Scaling by the ratio keeps any other factor already on rb.mass. With Applied 4
                // and target 2, rb.mass is halved. The 0.01 floor avoids dividing by zero.
                pgo.rb.mass *= targetMass / Mathf.Max(0.01f, state.Applied);
            }
            // massOriginal now holds the modified value; the true baseline survives in
            // state.Original, which later refreshes read instead.
            pgo.massOriginal = targetMass;
            state.Applied = targetMass;

            // Under light, anything that pushed rb.mass above the target is forced back down.
            if (light && pgo.rb.mass > targetMass)
            {
                pgo.rb.mass = targetMass;
            }

            // The damage multiplier is the baseline over the lowered mass: baseline 6 and target 2
            // give 3, and any other case gives 1.
            PhysGrabObjectImpactDetector impact = pgo.GetComponent<PhysGrabObjectImpactDetector>();
            // Preserve base-mass damage by scaling impacts while a light monster is actually
            // lighter than its base mass.
            float impactScale = light && targetMass < baselineMass && targetMass > 0f
                ? baselineMass / targetMass
                : 1f;
            // Records only when the scale changes, so repeated refreshes do not churn the table.
            if (impact != null && !Mathf.Approximately(state.ImpactScale, impactScale))
            {
                LightMonsterImpactDamageFix.Record(impact, impactScale);
                state.ImpactScale = impactScale;
            }
        }
    }

    // While a light monster is grabbed, keep its grab strength up and briefly suspend its own
    // follow-target physics and gravity so the grab stays continuous.
    [HarmonyPatch(typeof(EnemyRigidbody), "FixedUpdate")]
    internal static class LightMonsterGrabEffect
    {
        /// <summary>
        /// Mass is refreshed on every client each physics step; the grab assist below runs only on
        /// the Master or in singleplayer.
        /// </summary>
        [HarmonyPrefix]
        private static void Prefix(EnemyRigidbody __instance)
        {
            PhysGrabObject pgo = __instance.physGrabObject;
            MonsterMassEffect.RefreshMass(pgo);

            if (!SemiFunc.IsMasterClientOrSingleplayer())
            {
                return;
            }
            // The assist is skipped on extended moons of 6 or more, and while the monster is
            // kinematic, ungrabbed, mount-overridden or frozen.
            if (pgo == null || !pgo.spawned || !EnemyBalance.Surprises ||
                ExtendedMoons.Current >= 6 ||
                !ModifierManager.Current.Has(ModifierType.LightMonsters) ||
                pgo.rb == null || pgo.rb.isKinematic || pgo.playerGrabbing.Count == 0 ||
                __instance.mountedGrabOverrideTimer > 0f || __instance.enemy == null ||
                __instance.enemy.FreezeTimer > 0f || GearEffects.IsFrozen(__instance.enemy))
            {
                return;
            }

            // Re-run every FixedUpdate while the conditions hold. The 0.1 s suspensions are
            // renewed each step, so they lapse about 0.1 s after the grab ends.
            __instance.grabStrengthTimer = Mathf.Max(
                __instance.grabStrengthTimer, 0.15f);
            __instance.DeactivateFollowTargetPhysics(0.1f);
            __instance.DeactivateCustomGravity(0.1f);
            pgo.OverrideZeroGravity(0.1f);
        }
    }

    [HarmonyPatch(typeof(PhysGrabObject), "PhysicsGrabbingManipulation")]
    internal static class MonsterGrabMassRefresh
    {
        [HarmonyPrefix]
        private static void Prefix(PhysGrabObject __instance)
        {
            // Reapply the modified mass on a grabbed enemy before the grab is processed.
            if (__instance.GetComponent<EnemyRigidbody>() != null)
            {
                MonsterMassEffect.RefreshMass(__instance);
            }
        }
    }

    // Scales impact force of light monsters so their damage matches their base mass.
    [HarmonyPatch(typeof(PhysGrabObjectImpactDetector), "FixedUpdate")]
    internal static class LightMonsterImpactDamageFix
    {
        /// <summary>
        /// ConditionalWeakTable needs reference-type values, hence the float in a StrongBox.
        /// </summary>
        private static readonly ConditionalWeakTable<PhysGrabObjectImpactDetector, StrongBox<float>> Scales =
            new ConditionalWeakTable<PhysGrabObjectImpactDetector, StrongBox<float>>();

        internal static void Record(PhysGrabObjectImpactDetector detector, float scale)
        {
            // Add throws on an existing key, so the old entry is removed first.
            Scales.Remove(detector);
            Scales.Add(detector, new StrongBox<float>(scale));
        }

        [HarmonyPostfix]
        private static void Postfix(PhysGrabObjectImpactDetector __instance)
        {
            // Frames without an impact are left untouched.
            if (__instance.impactForce <= 0f)
            {
                return;
            }

            if (!EnemyBalance.Surprises ||
                !ModifierManager.Current.Has(ModifierType.LightMonsters))
            {
                return;
            }

            StrongBox<float> scale;
            // Only scales above 1 change anything. With rb.mass 2 and scale 3 the effective mass
            // is 6 and the force triples. With rb.mass 0.5 and scale 3, the effective mass is 1.5
            // and the divisor is clamped to 1, so the factor is 1.5.
            if (Scales.TryGetValue(__instance, out scale) && scale.Value > 1f)
            {
                // Both masses are clamped to at least 1.
                Rigidbody rigidbody = __instance.GetComponent<Rigidbody>();
                if (rigidbody == null)
                {
                    return;
                }
                float effectiveMass = Mathf.Max(rigidbody.mass * scale.Value, 1f);
                __instance.impactForce *=
                    effectiveMass / Mathf.Max(rigidbody.mass, 1f);
            }
        }
    }

    // Spawns the configured number of extra cosmetic cubes after each one the game spawns,
    // using the same rarity and volumes. `_reentry` keeps our own extra calls from being
    // treated as ordinary ones.
    [HarmonyPatch(typeof(ValuableDirector), "SpawnCosmeticWorldObject")]
    internal static class MoreGachaCubesEffect
    {
        /// <summary>
        /// True while this postfix issues its own spawn calls; each such call re-enters the postfix
        /// and returns at once.
        /// </summary>
        private static bool _reentry;

        [HarmonyPostfix]
        private static void Postfix(
            ValuableDirector __instance,
            SemiFunc.Rarity _cosmeticRarity,
            int[] _volumeIndex,
            List<ValuableVolume>[] _volumes)
        {
            if (_reentry)
            {
                return;
            }
            if (!ModifierManager.Current.Has(ModifierType.MoreGachaCubes))
            {
                return;
            }

            // A negative config value counts as zero.
            int target = Mathf.Max(0, ModConfig.ExtraGachaCubesPerSpawn.Value);
            if (target == 0)
            {
                return;
            }

            // The finally clears the flag even if a spawn throws, so later game spawns are not
            // mistaken for ours. With target 2, each game spawn yields 3 cubes in total.
            _reentry = true;
            try
            {
                for (int i = 0; i < target; i++)
                {
                    __instance.SpawnCosmeticWorldObject(_cosmeticRarity, _volumeIndex, _volumes);
                }
            }
            finally
            {
                _reentry = false;
            }
        }
    }

    // Mystery boxes: the Master client places the boxes once per level and broadcasts their
    // state; only the Master consumes souls and grants rewards.
    internal static class MysteryBoxEffect
    {
        /// <summary>
        /// Photon event code that Broadcast sends and HandleEvent decodes.
        /// </summary>
        internal const byte EventCode = 199;

        /// <summary>
        /// Ping text in the game language; info adds the one-soul instruction.
        /// </summary>
        internal static string PingLabel(bool info)
        {
            if (!Localization.GameLanguage.Russian)
            {
                return info ? "Mystery Box (drop 1 soul in)" : "Mystery Box";
            }
            return info ? "Ящик-сюрприз (бросьте внутрь 1 душу)" : "Ящик-сюрприз";
        }

        /// <summary>
        /// Box dimensions in metres, used for floor clearance, the soul search volume, aim tests
        /// and the reward spawn height.
        /// </summary>
        internal static readonly Vector3 Size = new Vector3(0.95f, 0.6f, 0.95f);

        /// <summary>
        /// Box lifecycle is Ready, then Rolling, then Opened; HandleEvent rejects any state byte
        /// above Opened.
        /// </summary>
        private const byte Ready = 0;
        private const byte Rolling = 1;
        private const byte Opened = 2;
        private const float RollSeconds = 2.4f;

        /// <summary>
        /// Box holds placement, current state, when its reward is due (GrantAt), the announced
        /// label and the local visual.
        /// </summary>
        private sealed class Box
        {
            public Vector3 Pos;
            public float Yaw;
            public byte State;
            public float GrantAt;
            public string Label = "";
            public MysteryBoxVisual Visual;
        }

        private static readonly List<Box> Boxes = new List<Box>();
        /// <summary>
        /// Level key of the current placement. Readers compare it with LevelKey() to ignore boxes
        /// from an earlier level.
        /// </summary>
        private static string _key = "";

        private static string LevelKey()
        {
            if (RunManager.instance == null || RunManager.instance.levelCurrent == null)
            {
                return "";
            }
            // Joins the completed-level count and the level name, as in "3:" plus the name, so
            // replaying the same map later gives a new key.
            return RunManager.instance.levelsCompleted + ":" + RunManager.instance.levelCurrent.name;
        }

        private static void Clear()
        {
            foreach (Box box in Boxes)
            {
                if (box.Visual != null)
                {
                    UnityEngine.Object.Destroy(box.Visual.gameObject);
                }
            }
            Boxes.Clear();
            _key = "";
        }

        [HarmonyPatch(typeof(LevelGenerator), "GenerateDone")]
        private static class SpawnOnGenerated
        {
            [HarmonyPostfix]
            private static void Postfix()
            {
                if (!SemiFunc.IsMasterClientOrSingleplayer())
                {
                    return;
                }

                // Clearing before the modifier check destroys the previous level's visuals even
                // when this level gets no boxes.
                Clear();
                if (!SemiFunc.RunIsLevel() ||
                    !ModifierManager.Current.Has(ModifierType.MysteryBoxes))
                {
                    return;
                }

                try
                {
                    // A failure is logged and any partial state is cleared, leaving the level
                    // without boxes instead of half-placed.
                    Place();
                }
                catch (Exception e)
                {
                    Plugin.Log.LogError("[MysteryBox] Placement failed: " + e);
                    Clear();
                }
            }
        }

        private static void Place()
        {
            List<LevelPoint> points = SemiFunc.LevelPointsGetAll();
            if (points == null || points.Count == 0)
            {
                Plugin.Log.LogWarning("[MysteryBox] No level points; no boxes placed.");
                return;
            }

            List<(Vector3 Pos, float Yaw)> usable = new List<(Vector3, float)>();
            foreach (LevelPoint point in points)
            {
                // Truck points, start-room points and points in truck or extraction rooms are
                // never candidates.
                if (point == null || point.Truck || point.inStartRoom ||
                    (point.Room != null && (point.Room.Truck || point.Room.Extraction)))
                {
                    continue;
                }

                if (TryFloor(point.transform.position, Size, out Vector3 floor, out float yaw))
                {
                    usable.Add((floor, yaw));
                }
            }

            // Clamped to 1..8, which stays within the 8-box limit that HandleEvent accepts.
            int requested = Mathf.Clamp(ModConfig.MysteryBoxCount.Value, 1, 8);
            // The first truck or start-room point, if found, pushes boxes away from the depot.
            Vector3? depot = RunManager.instance != null && LevelGenerator.Instance != null
                ? FirstTruckPoint(points)
                : null;

            // Maximin spread: each next box maximises its distance to every box already chosen
            // (and, weighted, to the truck). No hard spacing, so placement never fails outright.
            List<(Vector3 Pos, float Yaw)> chosen = new List<(Vector3, float)>();
            // Greedy picking on squared distances, with the truck term weighted 0.6 so it reads as
            // closer. A candidate 10 m from the nearest box (100) and 12 m from the truck (144 ×
            // 0.6 = 86.4) scores 86.4 before a random 0.85–1 jitter. The highest score wins.
            while (chosen.Count < requested && usable.Count > 0)
            {
                int best = 0;
                float bestScore = -1f;
                for (int i = 0; i < usable.Count; i++)
                {
                    float nearest = float.MaxValue;
                    foreach (var placed in chosen)
                    {
                        nearest = Mathf.Min(nearest,
                            (usable[i].Pos - placed.Pos).sqrMagnitude);
                    }
                    if (depot != null)
                    {
                        nearest = Mathf.Min(nearest,
                            (usable[i].Pos - depot.Value).sqrMagnitude * 0.6f);
                    }
                    nearest *= UnityEngine.Random.Range(0.85f, 1.0f);
                    if (nearest > bestScore)
                    {
                        bestScore = nearest;
                        best = i;
                    }
                }
                // A chosen candidate is removed, so no spot is used twice. The loop stops early
                // when candidates run out, placing fewer than requested.
                chosen.Add(usable[best]);
                usable.RemoveAt(best);
            }

            _key = LevelKey();
            foreach (var spot in chosen)
            {
                Boxes.Add(new Box { Pos = spot.Pos, Yaw = spot.Yaw });
            }
            // A new revision changes the broadcast signature, so the next Broadcast sends the
            // placement.
            BroadcastRevision++;
            // usable.Count plus chosen.Count equals the candidate total before picking.
            Plugin.Log.LogInfo("[MysteryBox] Placed " + Boxes.Count + "/" + requested
                + " boxes (" + (usable.Count + chosen.Count) + " usable points).");
        }

        // The first truck/start-room point.
        private static Vector3? FirstTruckPoint(List<LevelPoint> points)
        {
            // Returns the first match in list order, or null when none exists.
            foreach (LevelPoint point in points)
            {
                if (point != null && (point.Truck || point.inStartRoom))
                {
                    return point.transform.position;
                }
            }
            return null;
        }

        // Box positions; empty unless the placement belongs to the current level.
        internal static IEnumerable<Vector3> Positions()
        {
            // The key is checked when enumeration starts, because this is a lazy iterator.
            if (_key != LevelKey())
            {
                yield break;
            }
            foreach (Box box in Boxes)
            {
                yield return box.Pos;
            }
        }

        // Finds a flat floor under the point with room for the box, open on at least three
        // sides and without a low ceiling above.
        internal static bool TryFloor(Vector3 point, Vector3 size, out Vector3 floor, out float yaw)
        {
            floor = default;
            // The integer overload excludes its upper bound, so yaw is 0, 90, 180 or 270.
            yaw = 90f * UnityEngine.Random.Range(0, 4);
            int mask = SemiFunc.LayerMaskGetVisionObstruct();

            // The ray starts 1.2 m above the point and reaches 4 m down, so floors up to 2.8 m
            // below the point are found.
            if (!Physics.Raycast(point + Vector3.up * 1.2f, Vector3.down, out RaycastHit hit,
                4f, mask, QueryTriggerInteraction.Ignore))
            {
                return false;
            }
            // Rejects floors tilted more than 12 degrees.
            if (Vector3.Angle(hit.normal, Vector3.up) > 12f)
            {
                return false;
            }

            floor = hit.point;
            Quaternion yawRot = Quaternion.Euler(0f, yaw, 0f);
            // Tests the yawed box, raised 0.08 m and padded 0.15 m on each horizontal side,
            // against every layer; any overlap rejects the spot.
            if (Physics.CheckBox(floor + Vector3.up * (size.y * 0.5f + 0.08f),
                new Vector3(size.x * 0.5f + 0.15f, size.y * 0.5f, size.z * 0.5f + 0.15f),
                yawRot, ~0, QueryTriggerInteraction.Ignore))
            {
                return false;
            }

            // Four 1.6 m rays at 0.9 m height along world axes, not the box yaw; at most one may
            // be blocked.
            Vector3 origin = floor + Vector3.up * 0.9f;
            int open = 0;
            foreach (Vector3 dir in new[] { Vector3.forward, Vector3.back, Vector3.left, Vector3.right })
            {
                if (!Physics.Raycast(origin, dir, 1.6f, mask, QueryTriggerInteraction.Ignore))
                {
                    open++;
                }
            }
            if (open < 3)
            {
                return false;
            }

            // A ceiling within 2 m above the floor disqualifies the spot.
            return !Physics.Raycast(floor + Vector3.up * 0.2f, Vector3.up, 2f,
                mask, QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// Per-frame driver. It waits for the matching level and finished generation, then builds
        /// missing visuals, and only on the Master scans, grants and broadcasts.
        /// </summary>
        internal static void Tick()
        {
            if (Boxes.Count == 0)
            {
                return;
            }

            if (_key != LevelKey())
            {
                // The boxes belong to another level; leave them alone.
                return;
            }

            if (LevelGenerator.Instance == null || !LevelGenerator.Instance.Generated)
            {
                return;
            }

            // Every client spawns its own visual for each box.
            for (int i = 0; i < Boxes.Count; i++)
            {
                Box box = Boxes[i];
                if (box.Visual == null)
                {
                    box.Visual = MysteryBoxVisual.Create(box.Pos, box.Yaw, i);
                    box.Visual.SetState(box.State, box.Label, force: false);
                }
            }

            // Only the Master consumes souls and grants rewards.
            if (!SemiFunc.IsMasterClientOrSingleplayer())
            {
                return;
            }

            // The soul scan is throttled to once every 0.2 s.
            if (Time.time >= _nextScan)
            {
                _nextScan = Time.time + 0.2f;
                foreach (Box box in Boxes)
                {
                    if (box.State == Ready)
                    {
                        TryConsumeSoul(box);
                    }
                }
            }
            // A Rolling box whose timer has elapsed opens. The reward is granted, the visual
            // forced to show the label, the label announced locally, and the revision bumped for
            // clients.
            foreach (Box box in Boxes)
            {
                if (box.State == Rolling && Time.time >= box.GrantAt)
                {
                    box.Label = Grant(box);
                    box.State = Opened;
                    box.Visual.SetState(box.State, box.Label, force: true);
                    Announce(box.Label);
                    BroadcastRevision++;
                }
            }
            // Sends only when the signature changed; in singleplayer Broadcast returns
            // immediately.
            Broadcast(force: false);
        }

        // Next time the boxes are scanned for souls inside them.
        private static float _nextScan;

        // A soul touched box `index`; only the Master consumes it.
        internal static void SoulTouched(int index, Collider c)
        {
            // Ignored off the Master, for an out-of-range index, or when the boxes belong to
            // another level.
            if (!SemiFunc.IsMasterClientOrSingleplayer() ||
                index < 0 || index >= Boxes.Count || _key != LevelKey())
            {
                return;
            }

            Box box = Boxes[index];
            if (box.State == Ready)
            {
                Consume(box, c);
            }
        }

        /// <summary>
        /// Accepts only a live object carrying EnemyValuable in its parents. It destroys that
        /// object and sets the box Rolling for RollSeconds, so a reward is due 2.4 s later. It
        /// returns whether a soul was taken.
        /// </summary>
        private static bool Consume(Box b, Collider c)
        {
            EnemyValuable soul = c != null ? c.GetComponentInParent<EnemyValuable>() : null;
            var obj = soul != null ? soul.GetComponent<PhysGrabObject>() : null;
            if (obj == null || obj.dead)
            {
                return false;
            }
            obj.DestroyPhysGrabObject();
            b.State = Rolling;
            b.GrantAt = Time.time + RollSeconds;
            if (b.Visual != null)
            {
                b.Visual.SetState(Rolling, "", force: true);
            }
            BroadcastRevision++;
            Plugin.Log.LogInfo("[MysteryBox] Soul consumed by box at " + b.Pos + ".");
            return true;
        }

        // Inset of the soul search volume from the box's sides.
        private const float SoulSearchInset = 0.07f;

        // One query for the whole box footprint, so a soul is consumed at most once.
        private static bool TryConsumeSoul(Box b)
        {
            // The search box is inset 0.07 m per side and lifted 0.05 m above the floor. The loop
            // stops at the first soul consumed, so one scan takes one soul per box.
            Quaternion rotation = Quaternion.Euler(0f, b.Yaw, 0f);
            Vector3 halfExtents = new Vector3(Size.x * 0.5f - SoulSearchInset,
                Size.y * 0.5f, Size.z * 0.5f - SoulSearchInset);
            Collider[] hits = Physics.OverlapBox(
                b.Pos + Vector3.up * (Size.y * 0.5f + 0.05f), halfExtents,
                rotation, ~0, QueryTriggerInteraction.Ignore);
            foreach (Collider hit in hits)
            {
                if (Consume(b, hit))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Picks a reward by weight. With weights 3, 5, 2 and 1, roll is 0..10: 0–2 upgrade, 3–7
        /// money, 8–9 weapon, 10 costume. A failed upgrade or weapon spawn falls through to money.
        /// </summary>
        private static string Grant(Box b)
        {
            int upgrade = Mathf.Max(0, ModConfig.MysteryBoxWeightUpgrade.Value);
            int money = Mathf.Max(0, ModConfig.MysteryBoxWeightMoney.Value);
            int weapon = Mathf.Max(0, ModConfig.MysteryBoxWeightWeapon.Value);
            int costume = ModConfig.CostumeRewardsEnabled.Value
                ? Mathf.Max(0, ModConfig.MysteryBoxWeightCostume.Value)
                : 0;
            // With all weights zero or costumes disabled and the rest zero, money is the fallback.
            if (upgrade + money + weapon + costume == 0)
            {
                money = 1;
            }

            int roll = UnityEngine.Random.Range(0, upgrade + money + weapon + costume);
            if (roll >= upgrade + money + weapon)
            {
                CostumeRewards.GrantToAll("mystery box");
                return "COSTUME PIECE FOR EVERYONE";
            }

            Vector3 spawn = b.Pos + Vector3.up * (Size.y + 0.45f);
            Quaternion rot = Quaternion.Euler(0f, b.Yaw, 0f);
            if (roll < upgrade)
            {
                Item item = QuestRewards.PickAvailableUpgrade();
                if (item != null && QuestRewards.SpawnItemAt(item, spawn, rot))
                {
                    return "UPGRADE: " + DisplayName(item);
                }
            }
            else if (roll >= upgrade + money && roll < upgrade + money + weapon)
            {
                Item item = QuestRewards.PickWeaponOrGrenade();
                if (item != null && QuestRewards.SpawnItemAt(item, spawn, rot))
                {
                    return DisplayName(item) + " (THIS LEVEL)";
                }
            }

            // Money is scaled by the current difficulty steps and rounded to whole $1000.
            int moneyMin = Mathf.Max(1000, ModConfig.MysteryBoxMoneyMin.Value);
            int moneyMax = Mathf.Max(moneyMin, ModConfig.MysteryBoxMoneyMax.Value);
            float diffScale = 1f + 0.05f * Difficulty.Steps;
            int amount = Mathf.RoundToInt(
                UnityEngine.Random.Range(moneyMin, moneyMax + 1) * diffScale / 1000f) * 1000;
            // The rounded amount is floored at 1000 before it is granted.
            amount = Mathf.Max(1000, amount);
            QuestMoney.Grant(amount);
            // N0 inserts group separators according to the current culture.
            return "$" + amount.ToString("N0");
        }

        private static string DisplayName(Item item)
        {
            // Falls back to the Unity object name when itemName is empty or "N/A", then
            // upper-cases it.
            string n = string.IsNullOrEmpty(item.itemName) || item.itemName == "N/A"
                ? item.name : item.itemName;
            return n.ToUpperInvariant();
        }

        /// <summary>
        /// Labels travel in English. Each client swaps the known fragments into Russian when its
        /// game language is Russian, and money labels pass through unchanged.
        /// </summary>
        private static void Announce(string label)
        {
            if (string.IsNullOrEmpty(label))
            {
                return;
            }
            if (Localization.GameLanguage.Russian)
            {
                label = label
                    .Replace("UPGRADE: ", "УЛУЧШЕНИЕ: ")
                    .Replace(" (THIS LEVEL)", " (НА ЭТОТ УРОВЕНЬ)")
                    .Replace("COSTUME PIECE FOR EVERYONE", "ЧАСТЬ КОСТЮМА ВСЕМ");
            }
            SemiFunc.UIFocusText(
                (Localization.GameLanguage.Russian ? "ЯЩИК-СЮРПРИЗ: " : "MYSTERY BOX: ") + label,
                new Color(0.85f, 0.55f, 1f), Color.white, 3f);
        }

        // Nearest ready box hit by the ray, for aiming and pings.
        internal static bool TryAim(Ray ray, float maxDistance, out Vector3 marker, out float distance)
        {
            // Only Ready boxes with an active visual count. The nearest hit within maxDistance
            // wins, and the marker is placed at mid-height of that box.
            marker = default;
            distance = float.MaxValue;
            if (Boxes.Count == 0 || _key != LevelKey())
            {
                return false;
            }

            foreach (Box box in Boxes)
            {
                if (box.State != Ready || box.Visual == null || !box.Visual.isActiveAndEnabled)
                {
                    continue;
                }
                if (!PingTargets.RayBox(ray, box.Pos, box.Yaw, Size, maxDistance,
                    out float hit) || hit >= distance)
                {
                    continue;
                }
                distance = hit;
                marker = box.Pos + Vector3.up * (Size.y * 0.5f);
            }
            return distance < float.MaxValue;
        }

        // Flares the ready box within 1 m of `near`, if any.
        internal static void Flare(Vector3 near, float seconds)
        {
            // bestSq starts at 1, so only a box whose centre is within 1 m of near can flare.
            Box best = null;
            float bestSq = 1f;
            foreach (Box box in Boxes)
            {
                if (box.State != Ready || box.Visual == null)
                {
                    continue;
                }
                float dsq = (box.Pos + Vector3.up * (Size.y * 0.5f) - near).sqrMagnitude;
                if (dsq < bestSq)
                {
                    bestSq = dsq;
                    best = box;
                }
            }
            if (best != null)
            {
                best.Visual.Flare(seconds);
            }
        }

        /// <summary>
        /// The revision is bumped on every state change. The signature also includes the player
        /// count, so a player joining triggers a resend.
        /// </summary>
        private static int BroadcastRevision;
        private static string _sentSignature;

        private static void Broadcast(bool force)
        {
            if (!SemiFunc.IsMultiplayer() || !PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient)
            {
                return;
            }

            string signature = _key + "|" + BroadcastRevision + "|"
                + PhotonNetwork.CurrentRoom.PlayerCount;
            if (!force && signature == _sentSignature)
            {
                return;
            }
            _sentSignature = signature;

            // Four floats per box: x, y, z and yaw.
            float[] positions = new float[Boxes.Count * 4];
            byte[] states = new byte[Boxes.Count];
            string[] labels = new string[Boxes.Count];
            for (int i = 0; i < Boxes.Count; i++)
            {
                positions[i * 4] = Boxes[i].Pos.x;
                positions[i * 4 + 1] = Boxes[i].Pos.y;
                positions[i * 4 + 2] = Boxes[i].Pos.z;
                positions[i * 4 + 3] = Boxes[i].Yaw;
                states[i] = Boxes[i].State;
                labels[i] = Boxes[i].Label ?? "";
            }

            object[] data = { _key, positions, states, labels };
            // Sent reliably to everyone except the Master, which already holds the state.
            PhotonNetwork.RaiseEvent(EventCode, data,
                new RaiseEventOptions { Receivers = ReceiverGroup.Others },
                SendOptions.SendReliable);
        }

        internal static void HandleEvent(EventData e)
        {
            // Drops any payload with wrong types, a key over 256 characters, more than 8 boxes or
            // mismatched array lengths.
            if (!(e.CustomData is object[] data) || data.Length != 4 ||
                !(data[0] is string key) || key.Length > 256 ||
                !(data[1] is float[] positions) ||
                !(data[2] is byte[] states) || !(data[3] is string[] labels) ||
                states.Length > 8 || positions.Length != states.Length * 4 ||
                labels.Length != states.Length)
            {
                return;
            }

            for (int i = 0; i < positions.Length; i++)
            {
                // Rejects non-finite coordinates or any magnitude above 100000.
                if (!NetworkPayload.Finite(positions[i]) || Mathf.Abs(positions[i]) > 100000f)
                {
                    return;
                }
            }
            foreach (byte state in states)
            {
                if (state > Opened)
                {
                    return;
                }
            }
            foreach (string label in labels)
            {
                if (label == null || label.Length > 128)
                {
                    return;
                }
            }

            // A new key or box count rebuilds the list. Clear destroys local visuals, Tick
            // recreates them, and no announcement is made for boxes that arrive already opened.
            if (key != _key || Boxes.Count != states.Length)
            {
                Clear();
                _key = key;
                for (int i = 0; i < states.Length; i++)
                {
                    Boxes.Add(new Box
                    {
                        Pos = new Vector3(positions[i * 4], positions[i * 4 + 1],
                            positions[i * 4 + 2]),
                        Yaw = positions[i * 4 + 3],
                        State = states[i],
                        Label = labels[i]
                    });
                }
                return;
            }

            // Only state transitions update a box, and only a transition into Opened is announced,
            // so resends do not repeat messages.
            for (int i = 0; i < states.Length; i++)
            {
                Box box = Boxes[i];
                if (box.State != states[i])
                {
                    box.State = states[i];
                    box.Label = labels[i];
                    if (box.Visual != null)
                    {
                        box.Visual.SetState(box.State, box.Label, true);
                    }
                    if (box.State == Opened)
                    {
                        Announce(box.Label);
                    }
                }
            }
        }
    }
}
