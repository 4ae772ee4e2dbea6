using UnityEngine;
using IncreaseHardMod.Challenges;

namespace IncreaseHardMod.Patches.Effects;

/// <summary>
/// Finds which of the mod's own props the aim falls on, and how far along the ray it is.
/// Each prop kind answers for itself; this class picks the nearest and lights its flare.
/// </summary>
internal static class PingTargets
{
    internal struct Hit
    {
        public PingType Type;
        public Vector3 Marker;
        public float Distance;
        public string Label;
    }

    /// <summary>
    /// The object under the aim, if any of ours. Nearest hit wins.
    /// </summary>
    internal static bool TryAim(Ray ray, float maxDistance, bool info, out Hit hit)
    {
        // Distance starts at float.MaxValue so the first real hit always wins and "no hit" can be
        // told by it staying there.
        hit = default;
        hit.Distance = float.MaxValue;

        // Checks run in this order and use strict less-than, so on an exact tie the earlier kind
        // keeps the hit (crystal over skill box over mystery box over shrine).
        if (RetryCrystalEffect.TryAim(ray, maxDistance, out Vector3 cp, out float cd) && cd < hit.Distance)
            hit = new Hit { Type = PingType.Crystal,    Marker = cp, Distance = cd, Label = RetryCrystalEffect.PingLabel(info) };
        if (SkillBoxEffect.TryAim(ray, maxDistance, out Vector3 sp, out float sd) && sd < hit.Distance)
            hit = new Hit { Type = PingType.SkillBox,   Marker = sp, Distance = sd, Label = SkillBoxEffect.PingLabel(info) };
        if (MysteryBoxEffect.TryAim(ray, maxDistance, out Vector3 mp, out float md) && md < hit.Distance)
            hit = new Hit { Type = PingType.MysteryBox, Marker = mp, Distance = md, Label = MysteryBoxEffect.PingLabel(info) };
        if (ChallengeManager.TryAim(ray, maxDistance, out Vector3 so, out float od) && od < hit.Distance)
            hit = new Hit { Type = PingType.Shrine,     Marker = so, Distance = od, Label = ChallengeManager.PingLabel(info) };

        // True only if at least one check beat float.MaxValue.
        return hit.Distance < float.MaxValue;
    }

    /// <summary>Lights the right object's flare for this marker.</summary>
    internal static void Flare(PingType type, Vector3 marker, float seconds)
    {
        // A type outside these four does nothing, so floor pings light no flare here.
        switch (type)
        {
            case PingType.Crystal:    RetryCrystalEffect.Flare(marker, seconds); break;
            case PingType.SkillBox:   SkillBoxEffect.Flare(marker, seconds);     break;
            case PingType.MysteryBox: MysteryBoxEffect.Flare(marker, seconds);   break;
            // The shrine flare takes no marker, so every shrine flares regardless of which one was
            // aimed at.
            case PingType.Shrine:     ChallengeManager.Flare(seconds);           break;
        }
    }

    /// <summary>True for our objects: the marker is the object's own, not a floor.</summary>
    internal static bool IsProp(PingType type)
        => type is PingType.Crystal or PingType.SkillBox or PingType.MysteryBox or PingType.Shrine;

    /// <summary>
    /// Slab test against a box standing on <paramref name="floor"/>, rotated by
    /// <paramref name="yaw"/> about it. Distances start at zero, so a ray whose origin is
    /// already inside the box hits at distance 0.
    /// </summary>
    internal static bool RayBox(Ray ray, Vector3 floor, float yaw, Vector3 size, float maxDistance, out float distance)
    {
        distance = 0f;
        // Working in the box's local frame turns the rotated box into an axis-aligned one; only
        // yaw is undone, so the box is never tilted.
        Quaternion inverse = Quaternion.Inverse(Quaternion.Euler(0f, yaw, 0f));
        Vector3 origin = inverse * (ray.origin - floor), dir = inverse * ray.direction;
        // The box is centred on the floor point in x and z but rises from it in y, so the floor
        // point is the middle of the base, not the centre.
        Vector3 min = new(-size.x * 0.5f, 0f, -size.z * 0.5f), max = new(size.x * 0.5f, size.y, size.z * 0.5f);
        // Near starts at zero so hits behind the origin are cut off, and an origin inside the box
        // returns 0.
        float near = 0f, far = maxDistance;
        for (int i = 0; i < 3; i++)
        {
            // A ray parallel to this pair of slabs can only hit if its origin already lies between
            // them; dividing by a near-zero component would blow up.
            if (Mathf.Abs(dir[i]) < 1e-6f)
            {
                if (origin[i] < min[i] || origin[i] > max[i]) return false;
                continue;
            }
            float t1 = (min[i] - origin[i]) / dir[i], t2 = (max[i] - origin[i]) / dir[i];
            // Swapped so t1 is always the entry, whichever way the ray runs along this axis.
            if (t1 > t2) (t1, t2) = (t2, t1);
            near = Mathf.Max(near, t1);
            far = Mathf.Min(far, t2);
            // Once the entry passes the exit, or the exit falls short of maxDistance, the slabs no
            // longer overlap on the ray.
            if (near > far) return false;
        }
        distance = near;
        return true;
    }

    /// <summary>The flare's heartbeat: 1 at the peak of <paramref name="speed"/>, 0 when spent.</summary>
    internal static float FlarePulse(float until, float speed = 9f)
        => Time.time >= until ? 0f : 0.5f + 0.5f * Mathf.Sin(Time.time * speed);
}

/// <summary>
/// A coloured glow on the surface under a pinged item, with a small light, that fades in
/// while the ping lasts and fades out after.
/// </summary>
internal sealed class PingUnderglow : MonoBehaviour
{
    private static Mesh _quad;

    private PhysGrabObject _target;
    private UnityEngine.Object _owner;
    private Color _colour;
    private float _until;
    private float _fade;

    // Built once, reused when the same item is pinged again.
    private Transform _root, _pool, _core;
    private Material _poolMaterial, _coreMaterial;
    private Light _light;

    /// <summary>One underglow per pinged item.</summary>
    internal static void Attach(PhysGrabObject target, Color colour, float duration, UnityEngine.Object owner)
    {
        if (target == null || !ModConfig.PingUnderglowEnabled.Value) return;

        // Reuses the existing component on a re-ping, so one item never gets two glows; Init then
        // resets its colour, owner and timer.
        var glow = target.GetComponent<PingUnderglow>() ?? target.gameObject.AddComponent<PingUnderglow>();
        glow.Init(target, colour, duration, owner);
    }

    private void Init(PhysGrabObject target, Color colour, float duration, UnityEngine.Object owner)
    {
        _target = target;
        _owner = owner;
        _colour = colour;
        _until = Time.time + duration;

        // Mesh and skinned mesh renderers only, minus decorations.
        _renderers.Clear();
        foreach (var renderer in target.GetComponentsInChildren<Renderer>())
        {
            if ((renderer is not MeshRenderer && renderer is not SkinnedMeshRenderer)
                || Visuals.Decoration.Is(renderer)) continue;
            _renderers.Add(renderer);
        }

        // Already built: only the colour changes, so the quads, materials and light are not made
        // twice.
        if (_root != null)
        {
            Recolour();
            return;
        }

        // The quad mesh is static and shared by all glows, so OnDestroy never destroys it.
        _quad ??= Visuals.ProcMesh.UnitQuad("IHM Underglow Quad");
        _root = new GameObject("IHM Ping Underglow").transform;
        // The pool renders in queue 3090 and the core in 3091, so the core always draws over the
        // pool.
        _poolMaterial = Visuals.GlowTextures.Sprite(Visuals.GlowTextures.Soft, "IHM Underglow Pool", 3090);
        _coreMaterial = Visuals.GlowTextures.Sprite(Visuals.GlowTextures.Strip, "IHM Underglow Strip", 3091);
        _pool = Quad("Pool", _poolMaterial);
        _core = Quad("Core", _coreMaterial);

        _light = new GameObject("Light").AddComponent<Light>();
        _light.transform.SetParent(_root, false);
        _light.type = LightType.Point;
        _light.shadows = LightShadows.None;
        _light.renderMode = LightRenderMode.ForcePixel;

        Recolour();
    }

    /// <summary>
    /// A child quad under the root with the given material, casting and receiving no shadows.
    /// </summary>
    private Transform Quad(string name, Material material)
    {
        GameObject go = new(name);
        go.transform.SetParent(_root, false);

        var filter = go.AddComponent<MeshFilter>();
        filter.sharedMesh = _quad;

        Renderer renderer = go.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = material;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;

        return go.transform;
    }

    private void Recolour()
    {
        _light.color = _colour;
        Color bright = Color.Lerp(_colour, Color.white, 0.15f);
        _poolMaterial.color = new Color(_colour.r, _colour.g, _colour.b, 1f);
        _coreMaterial.color = new Color(bright.r, bright.g, bright.b, 1f);
    }

    private bool ItemBounds(out Bounds bounds)
    {
        bounds = default;

        bool found = false;
        foreach (Renderer renderer in _renderers)
        {
            // Hidden or inactive renderers are left out so the footprint matches only what is
            // visible; if none remain there is nothing to draw.
            if (renderer == null || !renderer.enabled || renderer.forceRenderingOff || !renderer.gameObject.activeInHierarchy) continue;

            if (!found) { bounds = renderer.bounds; found = true; }
            else bounds.Encapsulate(renderer.bounds);
        }

        return found;
    }

    /// <summary>The nearest surface below <paramref name="from"/>, skipping the item itself.</summary>
    private bool Floor(Vector3 from, float reach, out RaycastHit floor)
    {
        floor = default;
        float nearest = float.MaxValue;
        // Hits come back unordered, so the loop below picks the nearest; more than 12 hits are
        // dropped.
        int hits = Physics.RaycastNonAlloc(from, Vector3.down, Hits, reach,
            SemiFunc.LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore);

        for (int i = 0; i < hits; i++)
        {
            RaycastHit hit = Hits[i];
            // Hits on the item's own colliders are skipped so the glow lands on what is under it,
            // not on its own surface.
            if (hit.collider == null || hit.collider.transform.IsChildOf(transform)) continue;
            if (hit.distance >= nearest) continue;
            nearest = hit.distance;
            floor = hit;
        }

        return nearest < float.MaxValue;
    }

    private void LateUpdate()
    {
        if (_root == null) return;

        // The glow ends when the item or its owner is destroyed, or the ping runs out.
        bool live = _target != null && Time.time < _until && _owner != null;
        // Fade-in takes 0.25 s from zero to full, fade-out 0.35 s; the component only removes
        // itself once fully faded.
        _fade = Mathf.MoveTowards(_fade, live ? 1f : 0f, Time.deltaTime / (live ? 0.25f : 0.35f));
        if (!live && _fade <= 0f) { Destroy(this); return; }

        // Nothing to draw under an item in the player's hand.
        var equippable = _target != null ? _target.GetComponent<ItemEquippable>() : null;
        bool equipped = equippable != null && equippable.IsEquipped();
        if (_target == null || equipped || !ItemBounds(out Bounds b))
        {
            _root.gameObject.SetActive(false);
            return;
        }

        _root.gameObject.SetActive(true);
        float diagonal = Mathf.Max(b.size.x, b.size.z);
        float flicker = 0.88f + Mathf.Sin(Time.time * 3.2f) * 0.12f;

        // The ray starts at the bounds centre and reaches 1.6 beyond the item's bottom, so a floor
        // up to 1.6 below the item is found.
        bool onFloor = Floor(b.center, b.extents.y + 1.6f, out RaycastHit floor);
        Vector3 groundPoint = onFloor ? floor.point : new Vector3(b.center.x, b.min.y, b.center.z);
        Vector3 groundNormal = onFloor ? floor.normal : Vector3.up;

        // Lifted 0.015 along the normal to keep the quads from z-fighting with the surface.
        _root.position = groundPoint + groundNormal * 0.015f;
        // Forward projected onto the surface gives a stable up axis; on a surface facing straight
        // forward the projection vanishes, so plain forward is used instead.
        Vector3 along = Vector3.ProjectOnPlane(Vector3.forward, groundNormal);
        _root.rotation = Quaternion.LookRotation(-groundNormal,
            along.sqrMagnitude > 1e-3f ? along.normalized : Vector3.forward);

        // Core and pool follow the item's footprint, clamped.
        float coreX = Mathf.Clamp(b.size.x, 0.06f, 3.5f), coreZ = Mathf.Clamp(b.size.z, 0.06f, 3.5f);
        _core.localScale = new Vector3(coreX * 1.15f + 0.14f, coreZ * 1.15f + 0.14f, 1f);
        _pool.localScale = new Vector3(coreX * 2.2f + 0.5f, coreZ * 2.2f + 0.5f, 1f);

        // An item standing on the floor keeps all of its glow; it fades as the gap below grows.
        float bottomGap = Mathf.Max(0f, b.min.y - groundPoint.y);
        // Full at no gap, zero at a gap of 1.2; e.g. 0.3 above the floor keeps 75 %.
        float floorFade = Mathf.Clamp01(1f - bottomGap / 1.2f);
        _pool.gameObject.SetActive(onFloor);
        _core.gameObject.SetActive(onFloor);

        _poolMaterial.color = new Color(_colour.r, _colour.g, _colour.b, 0.6f * _fade * flicker * floorFade);
        Color bright = Color.Lerp(_colour, Color.white, 0.15f);
        _coreMaterial.color = new Color(bright.r, bright.g, bright.b, 1f * _fade * flicker * floorFade);

        // The light sits halfway between the floor and the item's bottom, lifted 0.06.
        _light.transform.position = new Vector3(b.center.x, Mathf.Lerp(groundPoint.y, b.min.y, 0.5f) + 0.06f, b.center.z);
        // Range runs 1.2–5; e.g. a 1 wide item gives 2.7.
        _light.range = Mathf.Clamp(diagonal * 1.8f + 0.9f, 1.2f, 5f);
        // Brightness rises from 1.4 to 3.2 as the item's widest side grows to 1.5, then stays
        // there.
        _light.intensity = Mathf.Lerp(1.4f, 3.2f, Mathf.Clamp01(diagonal / 1.5f)) * _fade * flicker;
    }

    private void OnDestroy()
    {
        // The root is a separate object with no parent, so it must be destroyed here or it
        // outlives the item; the materials are per glow instances.
        if (_root != null) Destroy(_root.gameObject);
        if (_poolMaterial != null) Destroy(_poolMaterial);
        if (_coreMaterial != null) Destroy(_coreMaterial);
    }

    /// <summary>
    /// Shared by all glows; safe only because Unity calls LateUpdate on the main thread one at a
    /// time.
    /// </summary>
    private static readonly RaycastHit[] Hits = new RaycastHit[12];

    private readonly System.Collections.Generic.List<Renderer> _renderers = new();
}
