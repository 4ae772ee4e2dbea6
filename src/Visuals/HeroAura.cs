/*
 * Adds a glowing marker to items: a camera-facing glow quad, a spinning ray quad, a pulsing point
 * light and drifting sparkles, tinted magenta or, for soul items, dark red. Mark attaches the
 * component to a prefab and sets its flags. Start builds the visuals under one child root sized
 * from the item's mesh bounds. LateUpdate fades that root in and out based on distance to the main
 * camera, whether the item is equipped and, for ping-only auras, whether a ping is nearby. A
 * Harmony patch hides the root while the game renders item icons.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace IncreaseHardMod.Visuals;

internal sealed class HeroAura : MonoBehaviour
{
    private static readonly Color HeroTint = new(0.8f, 0.18f, 0.62f);
    private static readonly Color SoulTint = new(0.62f, 0.03f, 0.14f);
    /// <summary>
    /// Shared by all auras and created on the first Start; the soul materials are created only when
    /// a soul aura starts.
    /// </summary>
    private static Mesh? _quad;
    private static Material? _glowMaterial;
    private static Material? _rayMaterial;
    private static Material? _sparkMaterial;
    private static Material? _soulGlowMaterial;
    private static Material? _soulRayMaterial;
    private static Material? _soulSparkMaterial;

    private Transform _root = null!;
    private Transform _glow = null!, _rays = null!;
    private Light _light = null!;
    private ParticleSystem _sparks = null!;
    private ItemEquippable? _equippable;
    /// <summary>
    /// Serialized so the flags Mark sets on a prefab are copied into each instantiated item.
    /// </summary>
    [SerializeField] private bool _pingOnly, _soul;
    /// <summary>
    /// Used when the item has no usable mesh bounds.
    /// </summary>
    private float _radius = 0.3f;
    /// <summary>
    /// Fade factor from 0, hidden, to 1, fully shown.
    /// </summary>
    private float _shown;
    private Color Tint => _soul ? SoulTint : HeroTint;

    internal static void Mark(GameObject? prefab, bool pingOnly = false, bool soul = false)
    {
        if (prefab == null) return;
        // Calling Mark again on the same prefab reuses the component and only updates the flags.
        var aura = prefab.GetComponent<HeroAura>() ?? prefab.AddComponent<HeroAura>();
        aura._pingOnly = pingOnly; aura._soul = soul;
    }

    private bool Pinged()
    {
        var pings = Patches.Effects.PingController.Active;
        var mine = _root.position;
        for (int i = 0; i < pings.Count; i++)
        {
            var ping = pings[i];
            // A ping counts if it has not expired and lies within 1.5 units of the aura centre,
            // compared as squared distances.
            if (ping.Expire > Time.time && (ping.Pos - mine).sqrMagnitude < 1.5f * 1.5f) return true;
        }
        return false;
    }

    private void Start()
    {
        // When the config turns auras off nothing is built and _root stays null, which the icon
        // patch checks for.
        if (!ModConfig.HeroAuraEnabled.Value) { enabled = false; return; }
        _equippable = GetComponent<ItemEquippable>();
        _quad ??= ProcMesh.UnitQuad("IHM Aura Quad");
        _glowMaterial ??= GlowTextures.Sprite(GlowTextures.Soft, "IHM Aura Glow", 3100);
        _rayMaterial ??= GlowTextures.Sprite(GlowTextures.Rays, "IHM Aura Rays", 3101);
        _sparkMaterial ??= GlowTextures.Sprite(GlowTextures.Star, "IHM Aura Sparkle", 3102);
        // Colours are set on every Start because the materials are shared across all auras.
        _glowMaterial.color = new Color(HeroTint.r, HeroTint.g, HeroTint.b, 0.32f);
        _rayMaterial.color = new Color(0.95f, 0.6f, 0.85f, 0.20f);
        _sparkMaterial.color = Color.white;
        if (_soul)
        {
            _soulGlowMaterial ??= GlowTextures.Sprite(GlowTextures.Soft, "IHM Soul Glow", 3100);
            _soulRayMaterial ??= GlowTextures.Sprite(GlowTextures.Rays, "IHM Soul Rays", 3101);
            _soulSparkMaterial ??= GlowTextures.Sprite(GlowTextures.Star, "IHM Soul Sparkle", 3102);
            _soulGlowMaterial.color = new Color(SoulTint.r, SoulTint.g, SoulTint.b, 0.36f);
            _soulRayMaterial.color = new Color(0.88f, 0.28f, 0.40f, 0.22f);
            _soulSparkMaterial.color = Color.white;
        }

        var center = transform.position;
        if (ItemBounds(out var bounds))
        {
            center = bounds.center;
            // The radius follows the item's size, held between 0.15 and 1.1: extents of magnitude
            // 0.5 give billboards 1.3 units wide and a light range of 2.05.
            _radius = Mathf.Clamp(bounds.extents.magnitude, 0.15f, 1.1f);
        }
        _root = new GameObject("IHM Hero Aura", typeof(Decoration)).transform;
        _root.SetParent(transform, false);
        _root.position = center;
        _glow = Billboard("Glow", _soul ? _soulGlowMaterial : _glowMaterial, _radius * 2.6f);
        _rays = Billboard("Rays", _soul ? _soulRayMaterial : _rayMaterial, _radius * 2.6f);
        var lightGo = new GameObject("Light");
        _light = lightGo.AddComponent<Light>();
        _light.transform.SetParent(_root, false);
        _light.type = LightType.Point;
        _light.color = Tint;
        _light.intensity = 0.65f;
        _light.range = _radius * 2.5f + 0.8f;
        _light.shadows = LightShadows.None;
        _sparks = Sparkles();
    }

    private bool ItemBounds(out Bounds bounds)
    {
        bounds = default;
        bool found = false;
        foreach (var r in GetComponentsInChildren<MeshRenderer>())
        {
            if (!r.enabled || r.forceRenderingOff) continue;
            if (!found) { bounds = r.bounds; found = true; }
            else bounds.Encapsulate(r.bounds);
        }
        // Fails when no mesh is enabled or the size is near zero, keeping the default centre and
        // radius.
        return found && bounds.size.sqrMagnitude > 0.0001f;
    }

    private Transform Billboard(string name, Material material, float size)
    {
        var go = new GameObject(name);
        go.transform.SetParent(_root, false);
        // Dividing by the item's x scale cancels parent scaling so the quad's world size equals
        // size; the floor avoids a division by zero.
        go.transform.localScale = Vector3.one * size / Mathf.Max(0.0001f, transform.lossyScale.x);
        go.AddComponent<MeshFilter>().sharedMesh = _quad;
        var r = go.AddComponent<MeshRenderer>();
        r.sharedMaterial = material;
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        r.receiveShadows = false;
        return go.transform;
    }

    private ParticleSystem Sparkles()
    {
        var go = new GameObject("Sparkles");
        go.transform.SetParent(_root, false);
        var ps = go.AddComponent<ParticleSystem>();
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = ps.main;
        main.loop = true; main.playOnAwake = false;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.7f, 1.4f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(0.02f, 0.12f);
        main.startSize = new ParticleSystem.MinMaxCurve(_radius * 0.12f, _radius * 0.26f);
        main.startRotation = new ParticleSystem.MinMaxCurve(0, Mathf.PI * 2f);
        main.startColor = _soul ? new ParticleSystem.MinMaxGradient(new Color(1f, 0.72f, 0.78f), Tint) : new ParticleSystem.MinMaxGradient(Color.white, Tint);
        // A slight negative gravity makes the sparkles drift upward.
        main.gravityModifier = new ParticleSystem.MinMaxCurve(-0.02f);
        main.maxParticles = 40;
        var emission = ps.emission; emission.rateOverTime = 7f;
        var shape = ps.shape;
        shape.shapeType = ParticleSystemShapeType.Sphere;
        shape.radius = _radius * 0.9f;
        var size = ps.sizeOverLifetime;
        size.enabled = true;
        // Sparkles grow to full size by 20% of their life, then shrink to nothing.
        size.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
            new Keyframe(0f, 0f), new Keyframe(0.2f, 1f), new Keyframe(1f, 0f)));
        var rot = ps.rotationOverLifetime;
        rot.enabled = true; rot.z = new ParticleSystem.MinMaxCurve(-1.5f, 1.5f);
        var psr = go.GetComponent<ParticleSystemRenderer>();
        psr.sharedMaterial = _soul ? _soulSparkMaterial : _sparkMaterial;
        psr.renderMode = ParticleSystemRenderMode.Billboard;
        psr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        psr.receiveShadows = false;
        ps.Play();
        return ps;
    }

    private void LateUpdate()
    {
        if (_root == null) return;
        var cam = Camera.main;
        bool hidden = _equippable != null && _equippable.IsEquipped();
        // Counts as near only within 25 units of the camera, compared squared against 625.
        bool near = cam != null && (cam.transform.position - _root.position).sqrMagnitude < 25f * 25f;
        bool target = !hidden && near && (!_pingOnly || Pinged());
        // Fades in at 4 per second, taking 0.25 s, and out at 2.5 per second, taking 0.4 s.
        _shown = Mathf.MoveTowards(_shown, target ? 1f : 0f, Time.deltaTime * (target ? 4f : 2.5f));
        bool visible = _shown > 0.001f;
        // Activation changes only when visibility crosses the threshold.
        if (_root.gameObject.activeSelf != visible) _root.gameObject.SetActive(visible);
        if (!visible || cam == null) return;
        // A rotation from the camera to the aura, using the camera's up vector, keeps both quads
        // facing the viewer; the rays then spin a further 14 degrees per second.
        var q = Quaternion.LookRotation(_root.position - cam.transform.position, cam.transform.up);
        _glow.rotation = q;
        _rays.rotation = q * Quaternion.Euler(0f, 0f, Time.time * 14f);
        // The pulse ranges from 0.7 to 1.0 and is offset by instance id, so nearby auras do not
        // pulse in step.
        float pulse = 0.85f + Mathf.Sin(Time.time * 2.1f + GetInstanceID()) * 0.15f;
        _light.intensity = (_soul ? 0.8f : 0.65f) * pulse * _shown;
    }

    [HarmonyPatch]
    private static class KeepOutOfIcons
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            // Only methods that exist on SemiIconMaker are patched, and a name that is not found
            // is skipped.
            foreach (var name in new[] { "CreateIconReadback", "CreateIconFromRenderTexture" })
            {
                var m = AccessTools.Method(typeof(SemiIconMaker), name);
                if (m != null) yield return m;
            }
        }

        /// <summary>
        /// Hides the aura root of the item being captured and passes the aura to Postfix through
        /// __state.
        /// </summary>
        private static void Prefix(SemiIconMaker __instance, out HeroAura? __state)
        {
            __state = __instance != null ? __instance.GetComponentInParent<HeroAura>() : null;
            if (__state != null && __state._root != null) __state._root.gameObject.SetActive(false);
        }

        private static void Postfix(HeroAura? __state)
        {
            // Reactivates the root; if the aura had faded out, its next LateUpdate hides it again.
            if (__state != null && __state._root != null) __state._root.gameObject.SetActive(true);
        }
    }
}
