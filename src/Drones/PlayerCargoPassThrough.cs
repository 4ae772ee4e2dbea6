/*
 * Lets a cargo object ignore collisions with player colliders for a short window that callers keep
 * renewing. Keep adds or reuses the component and moves its deadline 0.65 s ahead. While the
 * window is open, FixedUpdate turns off collisions between the cargo's solid colliders and every
 * player's solid colliders every 0.2 s, and records each pair. After the deadline, each step
 * restores only the pairs that no longer overlap. Disabling the component restores all of them at
 * once.
 */
using UnityEngine;

namespace IncreaseHardMod.Drones;

// A kept cargo pod passes through every player's colliders for a moment; each
// ignored pair is restored once the two no longer overlap.
internal sealed class PlayerCargoPassThrough : MonoBehaviour
{
    private float _until, _refresh;

    internal static void Keep(PhysGrabObject cargo)
    {
        // Player bodies and enemy parts are never given pass-through.
        if (cargo == null || cargo.isPlayer || cargo.GetComponentInParent<EnemyRigidbody>() != null) return;
        (cargo.GetComponent<PlayerCargoPassThrough>() ?? cargo.gameObject.AddComponent<PlayerCargoPassThrough>())._until = Time.time + .65f;
    }

    private void FixedUpdate()
    {
        if (Time.time >= _until) { Restore(false); return; }
        if (Time.time < _refresh) return;
        _refresh = Time.time + .2f;
        var cargoCollider = GetComponentsInChildren<Collider>();
        foreach (var player in Players())
            foreach (var collider in cargoCollider)
                if (collider != null && collider.enabled && !collider.isTrigger && player != collider && !Physics.GetIgnoreCollision(collider, player))
                {
                    Physics.IgnoreCollision(collider, player, true);
                    _pairs.Add((collider, player));
                }
    }

    private static System.Collections.Generic.IEnumerable<Collider> Players()
    {
        if (PlayerController.instance != null)
            foreach (var collider in PlayerController.instance.GetComponentsInChildren<Collider>(true))
                if (collider != null && collider.enabled && !collider.isTrigger) yield return collider;
        if (GameDirector.instance == null) yield break;
        foreach (var player in GameDirector.instance.PlayerList)
        {
            if (player == null) continue;
            foreach (var collider in player.GetComponentsInChildren<Collider>(true))
                if (collider != null && collider.enabled && !collider.isTrigger) yield return collider;
            if (player.tumble?.colliders != null)
                foreach (var collider in player.tumble.colliders)
                    if (collider != null && collider.enabled && !collider.isTrigger) yield return collider;
        }
    }

    private readonly System.Collections.Generic.List<(Collider A, Collider B)> _pairs = new();
    private void Restore(bool force)
    {
        // Walking backwards lets RemoveAt drop entries without skipping the next one. Pairs with a
        // destroyed collider are dropped without any call.
        for (int i = _pairs.Count - 1; i >= 0; i--)
        {
            var (a, b) = _pairs[i];
            if (a != null && b != null)
            {
                if (!force && a.enabled && b.enabled && a.bounds.Intersects(b.bounds)) continue;
                Physics.IgnoreCollision(a, b, false);
            }
            _pairs.RemoveAt(i);
        }
    }
    private void OnDisable() => Restore(true);
}
