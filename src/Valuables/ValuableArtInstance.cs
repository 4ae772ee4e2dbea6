/*
 * Prepares a spawned valuable for animation and grabbing by resolving its generated visual
 * hierarchy into named pivots and per-part bindings. EnsureBindings finds the visual root child
 * and, if assetKey is empty, infers the key from the object name. It then loads the art model and
 * matches the "Part###" and pivot nodes built by ValuableVisuals.Attach, recording each part's
 * rest position. Awake tries this once; Start waits a frame, retries, then sizes the
 * PhysGrabObject from the mesh bounds. Success is cached and only the first failure is logged.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace IncreaseHardMod.Valuables;

internal sealed class ValuableArtInstance : MonoBehaviour
{
    /// <summary>
    /// When empty, EnsureBindings fills this by matching gameObject.name against catalog entries.
    /// </summary>
    public string assetKey;
    public Transform visualRoot, leftWheel, rightWheel, casePivot, beckonPivot;
    public ValuablePartBinding[] bindings;
    internal readonly Dictionary<string, Transform> groupPivots = new(System.StringComparer.Ordinal);
    /// <summary>
    /// _ready short-circuits later calls after one success; _reported keeps Fail to a single log
    /// line per instance.
    /// </summary>
    bool _ready, _reported;
    /// <summary>
    /// Attach uses the same naming, so the lookups in EnsureBindings find the nodes it created.
    /// </summary>
    internal static string PivotName(string group) => "Pivot " + group;

    void Awake() => EnsureBindings();

    IEnumerator Start()
    {
        // Waits one frame; if Awake already succeeded, the next call returns at once from the
        // cached flag.
        yield return null;
        if (!EnsureBindings()) yield break;
        Bounds b = ValuableLayout.MeshBounds(transform, visualRoot);
        PhysGrabObject grab = GetComponent<PhysGrabObject>();
        if (grab != null)
        {
            grab.midPointOffset = b.center;
            // The bounds are in root-local space, so multiplying by lossyScale gives world size,
            // e.g. size (1, .5, 1) at scale 2 becomes (2, 1, 2).
            grab.boundingBox = Vector3.Scale(b.size, transform.lossyScale);
        }
    }

    internal bool EnsureBindings()
    {
        if (_ready) return true;
        visualRoot = transform.Find("IHM Valuable Visual");
        if (visualRoot == null) return Fail("visual root is missing");
        if (string.IsNullOrEmpty(assetKey))
            foreach (var key in CollectionCatalog.Entries)
            {
                // Case-sensitive prefix match, e.g. key "crystal_skull" needs a name starting
                // "Valuable IHM crystal skull"; water_timer is matched as "Water Watch".
                string label = key.Key == "water_timer" ? "Water Watch" : key.Key.Replace('_', ' ');
                if (gameObject.name.StartsWith("Valuable IHM " + label, System.StringComparison.Ordinal))
                {
                    assetKey = key.Key;
                    break;
                }
            }
        try
        {
            var model = ValuableVisuals.Load(assetKey);
            // ToDictionary throws if two nodes under the visual root share a name; the catch below
            // turns that into a logged failure.
            var nodes = visualRoot.GetComponentsInChildren<Transform>(true)
                .ToDictionary(t => t.name, t => t, System.StringComparer.Ordinal);
            leftWheel = Find(nodes, "Left wheel pivot");
            rightWheel = Find(nodes, "Right wheel pivot");
            casePivot = Find(nodes, "Water watch flip pivot");
            beckonPivot = Find(nodes, "Beckoning paw pivot");
            // Cleared so a retry after a failed attempt does not keep stale entries.
            groupPivots.Clear();
            if (model.pivots != null)
                foreach (var pivot in model.pivots)
                {
                    Transform node = Find(nodes, PivotName(pivot.group));
                    if (node == null) return Fail("pivot " + pivot.group + " is missing");
                    groupPivots[pivot.group] = node;
                }
            // Only these three keys require their dedicated pivots; for other keys the fields may
            // stay null.
            if (assetKey == "cannon" && (leftWheel == null || rightWheel == null)) return Fail("wheel pivots are missing");
            if (assetKey == "water_timer" && casePivot == null) return Fail("flip pivot is missing");
            if (assetKey == "maneki_neko" && beckonPivot == null) return Fail("beckoning paw pivot is missing");
            var items = new List<ValuablePartBinding>();
            for (int i = 0; i < model.parts.Length; i++)
            {
                // D3 pads the index, e.g. 7 becomes "Part007"; every model part needs a node with
                // a renderer and a non-null mesh.
                Transform node = Find(nodes, "Part" + i.ToString("D3"));
                if (node == null || node.GetComponent<MeshRenderer>() == null || node.GetComponent<MeshFilter>()?.sharedMesh == null)
                    return Fail("mesh part " + i + " is incomplete");
                var data = model.parts[i];
                // rest is the local position relative to the current parent, which is a pivot when
                // Attach reparented the part.
                items.Add(new ValuablePartBinding { node = node, group = data.group, phase = data.phase, rest = node.localPosition });
            }
            bindings = items.ToArray();
            _ready = true;
            return true;
        }
        catch (System.Exception e) { return Fail(e.Message); }
    }
    static Transform Find(Dictionary<string, Transform> nodes, string name) => nodes.TryGetValue(name, out Transform t) ? t : null;
    /// <summary>
    /// Returns false so callers can write "return Fail(...)".
    /// </summary>
    bool Fail(string reason)
    {
        if (!_reported)
        {
            Plugin.Log?.LogError("[Valuables] Cannot prepare " + gameObject.name + ": " + reason);
            _reported = true;
        }
        return false;
    }
}

[System.Serializable] internal sealed class ValuablePartBinding { public Transform node; public string group; public float phase; public Vector3 rest; }
