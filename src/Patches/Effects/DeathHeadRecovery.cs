/*
 * Moves death heads and living players that have left the playable level back onto nearby ground,
 * and only on the host or in singleplayer during a generated level in its main state. Postfixes on
 * PlayerDeathHead.Update and PlayerAvatar.Update pass each subject's position to SustainedExit,
 * which samples every half second and reports a subject once it has stayed outside playable space
 * for three seconds. TryFindSafePosition then picks the closest NavMesh point with standing
 * clearance near the origin or any level point, with the truck spawn point as a last resort.
 * TryMoveHeadNear is also called directly by the auto-revive coroutine for resource-point deaths.
 */
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace IncreaseHardMod.Patches.Effects;

internal static class DeathHeadRecovery
{
    /// <summary>
    /// Room volumes mark playable space; every query against them uses
    /// QueryTriggerInteraction.Collide so trigger volumes are hit.
    /// </summary>
    private static readonly int Rooms = LayerMask.GetMask("RoomVolume");
    /// <summary>
    /// Used to make sure the line from a probe to its NavMesh sample is not blocked by solid
    /// geometry.
    /// </summary>
    private static readonly int Geometry = LayerMask.GetMask("Default", "PlayerOnlyCollision");
    private static readonly int BodyObstructions = LayerMask.GetMask(
        "Default",
        "PlayerOnlyCollision",
        "Player",
        "Enemy",
        "PhysGrabObject",
        "PhysGrabObjectCart",
        "PhysGrabObjectHinge",
        "StaticGrabObject");
    /// <summary>
    /// Keyed weakly by head or avatar, so destroyed subjects drop out; an entry is removed whenever
    /// its subject leaves the watched state or has been moved.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Component, OutsideWatch> Watches =
        new();

    private const float CheckInterval = 0.5f;
    private const float OutsideSeconds = 3f;

    private sealed class OutsideWatch
    {
        internal float NextCheck;
        /// <summary>
        /// -1 means the subject is inside playable space or has not been seen outside yet.
        /// </summary>
        internal float OutsideSince = -1f;
        /// <summary>
        /// Living players are only moved once this is true, so a player first seen outside playable
        /// space is left alone.
        /// </summary>
        internal bool SawPlayableSpace;
    }

    private static bool TryFindSafePosition(Vector3 origin, out Vector3 destination)
    {
        Vector3 bestPosition = default;
        float bestDistance = float.PositiveInfinity;

        // Keeps the closest accepted point. The first test is a lower bound: a sample lies at most
        // snapDistance from its probe, so a probe 10 away with snap 1 cannot beat a best of 8 and
        // is skipped before the NavMesh query.
        void Consider(Vector3 probe, float snapDistance)
        {
            if (Vector3.Distance(probe, origin) - snapDistance >= bestDistance)
                return;
            if (!UnityEngine.AI.NavMesh.SamplePosition(probe, out UnityEngine.AI.NavMeshHit sample, snapDistance, UnityEngine.AI.NavMesh.AllAreas))
                return;

            float distance = Vector3.Distance(sample.position, origin);
            if (distance >= bestDistance)
                return;
            if (!HasStandingClearance(sample.position))
                return;
            bestDistance = distance;
            bestPosition = sample.position;
        }

        // The origin is sampled within 6 units, each level point only within 1 unit of itself.
        Consider(origin, 6f);
        foreach (LevelPoint point in SemiFunc.LevelPointsGetAll())
        {
            if (point != null)
                Consider(point.transform.position, 1f);
        }

        // The truck counts only once the normal navigation candidates are exhausted —
        // nearby ground always beats a trip across the map.
        if (float.IsPositiveInfinity(bestDistance) && TruckSafetySpawnPoint.instance != null)
        {
            // The truck position is used as is, without snapping to the NavMesh.
            Vector3 truck = TruckSafetySpawnPoint.instance.transform.position;
            if (HasStandingClearance(truck))
            {
                destination = truck;
                return true;
            }
        }

        // With no candidate, bestPosition stays at its default, but the false return tells callers
        // not to use it.
        destination = bestPosition;
        return !float.IsPositiveInfinity(bestDistance);
    }

    private static bool HasStandingClearance(Vector3 floor)
    {
        // The capsule spans 0.29 to 1.52 above the floor with radius 0.22; its bottom must also
        // touch a room volume.
        Vector3 bottom = floor + Vector3.up * 0.29f;
        Vector3 top = floor + Vector3.up * 1.52f;
        if (!Physics.CheckSphere(bottom, 0.15f, Rooms, QueryTriggerInteraction.Collide)
            || Physics.CheckCapsule(bottom, top, 0.22f, BodyObstructions, QueryTriggerInteraction.Ignore))
        {
            return false;
        }

        // Death pits are trigger colliders; a position inside one never counts as safe.
        foreach (Collider collider in Physics.OverlapCapsule(
            bottom,
            top,
            0.22f,
            Physics.AllLayers,
            QueryTriggerInteraction.Collide))
        {
            // Solid colliders are skipped here; only trigger colliders can be death pits.
            if (!collider.isTrigger)
                continue;
            HurtCollider hurt = collider.GetComponentInParent<HurtCollider>();
            if (hurt != null && hurt.deathPit && hurt.playerKill)
                return false;
        }

        return true;
    }

    internal static bool TryMoveHeadNear(PlayerDeathHead head)
    {
        if (head == null || head.physGrabObject == null)
            return false;

        PhysGrabObject grabHead = head.physGrabObject;
        if (!TryFindSafePosition(grabHead.transform.position, out Vector3 destination))
            return false;

        // Each player holding the head is forced to release it before the teleport.
        for (int i = grabHead.playerGrabbing.Count - 1; i >= 0; i--)
        {
            if (grabHead.playerGrabbing[i] != null)
            {
                grabHead.playerGrabbing[i].OverrideGrabRelease(
                    grabHead.photonView != null ? grabHead.photonView.ViewID : -1,
                    0.5f);
            }
        }

        // Placed half a unit above the floor point with its current rotation, then velocities are
        // zeroed so it does not keep old momentum.
        grabHead.Teleport(destination + Vector3.up * 0.5f, grabHead.transform.rotation);
        if (grabHead.rb != null)
        {
            grabHead.rb.linearVelocity = Vector3.zero;
            grabHead.rb.angularVelocity = Vector3.zero;
        }

        Plugin.Log.LogInfo($"[DeathHead] Head placed on the floor near its death spot at {destination}.");
        return true;
    }

    private static bool PlayingLevel => SemiFunc.IsMasterClientOrSingleplayer()
        && LevelGenerator.Instance != null
        && LevelGenerator.Instance.Generated
        && GameDirector.instance != null
        && GameDirector.instance.currentState == GameDirector.gameState.Main
        && SemiFunc.RunIsLevel();

    private static bool SustainedExit(Component subject, Vector3 position, bool requirePriorSafePosition)
    {
        // A new watch is created on first sight of a subject.
        OutsideWatch watch = Watches.GetValue(subject, static _ => new OutsideWatch());
        float now = Time.time;
        if (now < watch.NextCheck)
            return false;
        // Throttles sampling to once per CheckInterval per subject.
        watch.NextCheck = now + CheckInterval;

        // Playable means inside a room volume, or within 1 unit of the NavMesh with no geometry
        // between the position and just above the sample; && binds tighter than ||.
        bool playable = Physics.CheckSphere(position, 0.15f, Rooms, QueryTriggerInteraction.Collide)
            || UnityEngine.AI.NavMesh.SamplePosition(position, out UnityEngine.AI.NavMeshHit sample, 1f, UnityEngine.AI.NavMesh.AllAreas)
                && !Physics.Linecast(position, sample.position + Vector3.up * 0.1f, Geometry, QueryTriggerInteraction.Ignore);
        if (playable)
        {
            watch.SawPlayableSpace = true;
            watch.OutsideSince = -1f;
            return false;
        }

        if (requirePriorSafePosition && !watch.SawPlayableSpace)
            return false;

        if (watch.OutsideSince < 0f)
            watch.OutsideSince = now;
        // Example: first outside sample at 10.0 sets OutsideSince to 10.0, samples at 10.5 to 12.5
        // return false, the one at 13.0 returns true; any playable sample resets the timer.
        return now - watch.OutsideSince >= OutsideSeconds;
    }

    [HarmonyPatch(typeof(PlayerDeathHead), "Update")]
    private static class RecoverHead
    {
        [HarmonyPostfix]
        private static void Postfix(PlayerDeathHead __instance)
        {
            // Heads that are not set up, triggered and settled are not watched, and dropping the
            // watch restarts their timer.
            if (!PlayingLevel
                || !__instance.setup
                || !__instance.triggered
                || __instance.triggeredTimer > 0f
                || __instance.physGrabObject == null)
            {
                Watches.Remove(__instance);
                return;
            }

            Vector3 position = __instance.physGrabObject.transform.position;
            if (!SustainedExit(__instance, position, false))
                return;
            // On failure the watch stays, OutsideSince remains set, so the next sample tries the
            // move again.
            if (!TryMoveHeadNear(__instance))
                return;

            Watches.Remove(__instance);
            __instance.outsideLevelTimer = 0f;
            Plugin.Log.LogInfo($"[DeathHead] Returned head from outside the level at {position}.");
        }
    }

    [HarmonyPatch(typeof(PlayerAvatar), nameof(PlayerAvatar.Update))]
    private static class RecoverPlayer
    {
        [HarmonyPostfix]
        private static void Postfix(PlayerAvatar __instance)
        {
            // Only spawned, enabled players with health above zero are watched; anything else
            // clears the watch.
            if (!PlayingLevel
                || !__instance.spawned
                || __instance.deadSet
                || __instance.isDisabled
                || __instance.playerHealth == null
                || !__instance.playerHealth.healthSet
                || __instance.playerHealth.health <= 0)
            {
                Watches.Remove(__instance);
                return;
            }

            // While tumbling, the physics object is where the player really is.
            PlayerTumble tumbler = __instance.tumble;
            PhysGrabObject grabbedBody = tumbler != null ? tumbler.physGrabObject : null;
            if (grabbedBody == null || grabbedBody.rb == null)
                return;

            // The tumble body's rigidbody is required even when not tumbling, because it is what
            // gets teleported.
            Vector3 position = __instance.isTumbling
                ? grabbedBody.transform.position
                // Otherwise probe slightly above the avatar's feet.
                : __instance.transform.position + Vector3.up * 0.3f;
            // Players need a prior playable sample before they count as outside.
            if (!SustainedExit(__instance, position, true))
                return;
            if (!TryFindSafePosition(position, out Vector3 destination))
                return;

            Watches.Remove(__instance);
            // 25 is the squared distance, so the camera transition runs only for moves over 5
            // units.
            if ((position - destination).sqrMagnitude > 25f)
                __instance.OutOfBoundsCameraTransition(destination);
            // The player is put into tumble and its physics body teleported, with fall damage
            // reset for 2 and velocities cleared.
            __instance.FallDamageResetSet(2f);
            tumbler.TumbleSet(true, false, true);
            grabbedBody.Teleport(destination + Vector3.up * 0.3f, __instance.transform.rotation);
            grabbedBody.rb.linearVelocity = Vector3.zero;
            grabbedBody.rb.angularVelocity = Vector3.zero;
            Plugin.Log.LogInfo($"[DeathHead] Moved living player from outside the level at {position} to {destination}.");
        }
    }
}
