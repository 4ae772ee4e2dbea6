/*
 * Shows status effects on an enemy: a poison mist that trails the body, a frost recolour of its
 * meshes with an optional ice block, and a net drape. The static Apply entry point checks a
 * request, adds or re-enables this component and stores an expiry time for each effect. LateUpdate
 * compares each expiry with Time.time every frame, building a visual when its effect starts and
 * tearing it down when the effect ends. When nothing is left to show, the component disables
 * itself. OnDisable or OnDestroy then run Clear, which zeroes every timer and undoes the material
 * swaps, so a later Apply starts from a clean state.
 */
using System.Collections.Generic;
using UnityEngine;

namespace IncreaseHardMod.Visuals;

/// <summary>
/// Visible states for gear hits on an enemy. Poison leaves a cloud that follows the victim; Ice
/// coats them until it wears off; a net drapes over them.
/// </summary>
internal sealed class EnemyStatusVisual : MonoBehaviour
{
    private Enemy _enemy = null!;
    private Renderer[] _body = null!;
    /// <summary>
    /// Expiry times measured against Time.time: an effect is active while Time.time is below its
    /// value, so 0 means off.
    /// </summary>
    private float _poisonUntil;
    private float _iceUntil;
    private float _netUntil;
    private NetDrape? _net;
    private ParticleSystem? _cloud;
    /// <summary>
    /// Shared by every enemy and built on the first poison, so the shader lookup and texture load
    /// happen once.
    /// </summary>
    private static Material? _cloudMaterial;

    /// <summary>
    /// Per-renderer record of the material array before frost and of the frosted copies, so the
    /// swap can be undone slot by slot.
    /// </summary>
    private sealed class FrostSlot
    {
        public Renderer Renderer = null!;
        public Material[] Original = null!;
        public Material[] Iced = null!;
    }

    private readonly List<FrostSlot> _frost = new();
    private bool _iceApplied;
    private IceBlock? _block;

    /// <summary>
    /// Ends a net early by zeroing its timer and passing torn on to the drape's Release.
    /// </summary>
    private void EndNet(bool torn)
    {
        _netUntil = 0f;
        if (_net != null) { _net.Release(torn); _net = null; }
    }

    /// <summary>Apply a status to an enemy.</summary>
    internal static void Apply(Enemy enemy, byte kind, float seconds)
    {
        // Rejects missing or inactive enemies, kinds above 3, and NaN or infinite durations before
        // anything is created.
        if (enemy == null || !enemy.isActiveAndEnabled || kind > 3 || float.IsNaN(seconds) || float.IsInfinity(seconds)) return;
        var visual = enemy.GetComponent<EnemyStatusVisual>();
        // A negative duration on a net is a cancel request, handled before the positive-duration
        // check below; it does nothing when the enemy has no visual yet.
        if (kind == 2 && seconds < 0f) { if (visual != null) visual.EndNet(seconds == -1f); return; }  // -1 torn, otherwise released
        if (seconds <= 0f) return;
        // Kind 3 is handed to Gear.Shock.MarkEnemy and never adds this component.
        if (kind == 3) { Gear.Shock.MarkEnemy(enemy, seconds); return; }
        if (visual == null) visual = enemy.gameObject.AddComponent<EnemyStatusVisual>();
        // Re-enables a component that switched itself off after its last effect ended.
        visual.enabled = true;
        // Durations are capped at 600 s and replace the previous expiry instead of extending it:
        // poison for 900 s applied at Time.time 10 expires at 610.
        if (kind == 0) visual._poisonUntil = Time.time + Mathf.Min(seconds, 600f);
        else if (kind == 1) visual._iceUntil = Time.time + Mathf.Min(seconds, 600f);
        else visual._netUntil = Time.time + Mathf.Min(seconds, 600f);
    }

    private void Awake()
    {
        _enemy = GetComponent<Enemy>();
        // Prefers the health component's mesh parent so only the enemy's body is scanned, and
        // otherwise falls back to this transform; inactive children are included.
        var parent = _enemy.HasHealth && _enemy.Health != null ? _enemy.Health.meshParent : null;
        var source = parent != null ? parent : transform;
        var all = source.GetComponentsInChildren<Renderer>(true);
        var body = new List<Renderer>();
        foreach (var r in all)
        {
            // Particles/beams, vision cones and UI are not the body we should recolour.
            if (r is MeshRenderer or SkinnedMeshRenderer) body.Add(r);
        }
        _body = body.ToArray();
    }

    /// <summary>
    /// An enemy without a health component counts as alive while it is active and enabled.
    /// </summary>
    private bool Alive => _enemy != null && _enemy.isActiveAndEnabled &&
        (!_enemy.HasHealth || _enemy.Health == null || (!_enemy.Health.dead && _enemy.Health.healthCurrent > 0));

    private Bounds BodyBounds()
    {
        // Fallback when no body renderer is enabled and active: a box 0.5 units wide, centred 0.5
        // units above the pivot.
        var b = new Bounds(transform.position + Vector3.up * 0.5f, Vector3.one * 0.5f);
        bool set = false;
        foreach (var r in _body)
        {
            if (r == null || !r.enabled || !r.gameObject.activeInHierarchy) continue;
            if (!set) { b = r.bounds; set = true; } else b.Encapsulate(r.bounds);
        }
        return b;
    }

    private void LateUpdate()
    {
        // Disabling here runs OnDisable, which clears every effect on a dead or inactive enemy.
        if (!Alive) { enabled = false; return; }

        bool poisoned = Time.time < _poisonUntil;
        if (poisoned && _cloud == null) CreateCloud();
        if (_cloud != null)
        {
            var b = BodyBounds();
            // Places the cloud a quarter of the half-height below the centre; for a body 2 units
            // tall that is 0.25 units under the middle.
            _cloud.transform.position = b.center - Vector3.up * b.extents.y * 0.25f;
            // Turning emission off instead of destroying the cloud lets mist already in the air
            // fade out; the object is destroyed only once IsAlive reports no particles left.
            var emission = _cloud.emission; emission.enabled = poisoned;
            if (poisoned && !_cloud.isPlaying) _cloud.Play();
            if (!poisoned && !_cloud.IsAlive())
            {
                Destroy(_cloud.gameObject);
                _cloud = null;
            }
        }

        if (Time.time < _iceUntil)
        {
            if (!_iceApplied) ApplyFrost();
            // Emission strength swings between 0.125 and 0.175, which is why the colours are set
            // again every frame while ice lasts.
            float p = 0.15f + Mathf.Sin(Time.time * 2.5f) * 0.025f;
            foreach (var slot in _frost)
            {
                foreach (var m in slot.Iced)
                {
                    if (m == null) continue;
                    if (m.HasProperty("_Color")) m.SetColor("_Color", new Color(0.32f, 0.67f, 1f));
                    if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", new Color(0.32f, 0.67f, 1f));
                    if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", new Color(0.1f, 0.38f, 0.8f) * p);
                }
            }
        }
        else if (_iceApplied) RestoreFrost();

        if (Time.time < _netUntil)
        {
            // The drape is made once per net, and only when the net launcher is enabled in the
            // config.
            if (_net == null && ModConfig.NetLauncherEnabled.Value) _net = NetDrape.Create(transform, BodyBounds(), false);
        }
        else if (_net != null) { _net.Release(false); _net = null; }

        // A cloud still counts as active until its last particle is gone.
        if (!poisoned && _cloud == null && !_iceApplied && _net == null) enabled = false;
    }

    private void CreateCloud()
    {
        if (_cloudMaterial == null)
        {
            // Tries shaders in order of preference; if none is found, poison is cancelled so the
            // next frame does not try again.
            var shader = Shader.Find("Particles/Standard Unlit") ?? Shader.Find("Legacy Shaders/Particles/Alpha Blended") ?? Shader.Find("Sprites/Default");
            if (shader == null)
            {
                Plugin.Log.LogWarning("[Art] No supported poison particle shader in this game build.");
                _poisonUntil = 0f;
                return;
            }
            // Queue 3000 is Unity's transparent range; the blend settings and keyword make the
            // mist alpha-blend without writing depth.
            _cloudMaterial = new Material(shader) { name = "IHM Poison Mist", renderQueue = 3000 };
            _cloudMaterial.mainTexture = Upgrades.UpgradeIcons.LoadTexture("poison_puff.png");
            _cloudMaterial.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            _cloudMaterial.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            _cloudMaterial.SetInt("_ZWrite", 0);
            _cloudMaterial.EnableKeyword("_ALPHABLEND_ON");
        }

        var go = new GameObject("IHM Poison Cloud");
        // Parented to the enemy so it goes away with it, while the world simulation space set
        // below leaves emitted puffs behind as the enemy moves.
        go.transform.SetParent(transform, false);
        _cloud = go.AddComponent<ParticleSystem>();
        // Stopped and cleared before it is configured, then started explicitly with Play at the
        // end.
        _cloud.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var bounds = BodyBounds();
        // Scales with body size: extents of magnitude 1 give 0.45, and any result is held between
        // 0.22 and 1.1.
        float particleSize = Mathf.Clamp(bounds.extents.magnitude * 0.45f, 0.22f, 1.1f);
        var main = _cloud.main;
        main.loop = true; main.playOnAwake = false;
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.7f, 1.3f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(0.08f, 0.26f);
        main.startSize = new ParticleSystem.MinMaxCurve(particleSize * 0.65f, particleSize);
        main.startColor = new Color(0.66f, 0.83f, 0.33f, 0.45f);
        main.maxParticles = 36;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        var shape = _cloud.shape;
        shape.shapeType = ParticleSystemShapeType.Sphere; shape.radius = particleSize * 0.65f;
        var emission = _cloud.emission; emission.rateOverTime = 12f;
        var velocity = _cloud.velocityOverLifetime; velocity.enabled = true; velocity.space = ParticleSystemSimulationSpace.World; velocity.y = 0.22f;
        var color = _cloud.colorOverLifetime; color.enabled = true;
        var gradient = new Gradient();
        // Alpha rises from 0 to full at 20% of a puff's life and falls back to 0 at the end, so
        // puffs fade in and out.
        gradient.SetKeys(new[] { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) }, new[] { new GradientAlphaKey(0, 0), new GradientAlphaKey(1, 0.2f), new GradientAlphaKey(0, 1) });
        color.color = gradient;
        var renderer = go.GetComponent<ParticleSystemRenderer>();
        renderer.sharedMaterial = _cloudMaterial; renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; renderer.receiveShadows = false;
        _cloud.Play();
    }

    private void ApplyFrost()
    {
        _iceApplied = true;
        // The ice block is optional and created once; its id comes from the Photon view when there
        // is one, otherwise from this component's instance id.
        if (ModConfig.IceBlockEnabled.Value && _block == null)
        {
            var view = GetComponentInParent<Photon.Pun.PhotonView>();
            _block = IceBlock.Create(transform, BodyBounds(), view != null ? view.ViewID : GetInstanceID(), _body);
        }
        var icon = Upgrades.UpgradeIcons.LoadTexture("ice_frost.png");
        foreach (var r in _body)
        {
            if (r == null) continue;
            var original = r.sharedMaterials;
            var iced = new Material[original.Length];
            for (int i = 0; i < original.Length; i++)
            {
                if (original[i] == null) continue;
                // Each material is copied so the shared originals stay untouched; null slots stay
                // null in the copy array.
                var m = iced[i] = new Material(original[i]) { name = $"IHM Frost {original[i].name}" };
                if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", icon);
                if (m.HasProperty("_BaseMap")) m.SetTexture("_BaseMap", icon);
                if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 0.8f);
                if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", 0.8f);
                if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0.2f);
                if (m.HasProperty("_EmissionMap")) m.SetTexture("_EmissionMap", icon);
                m.EnableKeyword("_EMISSION");
            }
            _frost.Add(new FrostSlot { Renderer = r, Original = original, Iced = iced });
            r.sharedMaterials = iced;
        }
    }

    private void RestoreFrost()
    {
        foreach (var slot in _frost)
        {
            if (slot.Renderer != null)
            {
                var sharedMaterials = slot.Renderer.sharedMaterials;
                // Only slots that still hold our frosted copy are put back, so materials set by
                // other code in the meantime are kept.
                for (int i = 0; i < sharedMaterials.Length && i < slot.Iced.Length; i++)
                    if (sharedMaterials[i] == slot.Iced[i]) sharedMaterials[i] = slot.Original[i];
                slot.Renderer.sharedMaterials = sharedMaterials;
            }
            // The copies belong to this component and are destroyed whether or not the renderer
            // still exists.
            foreach (var m in slot.Iced) if (m != null) Destroy(m);
        }
        _frost.Clear(); _iceApplied = false;
        if (_block != null) { _block.Thaw(); _block = null; }
    }

    private void Clear()
    {
        // With no frost applied, RestoreFrost finds an empty slot list and only checks for an ice
        // block.
        _poisonUntil = _iceUntil = _netUntil = 0f;
        if (_net != null) { _net.Release(false); _net = null; }
        if (_cloud != null) { Destroy(_cloud.gameObject); _cloud = null; }
        RestoreFrost();
    }

    private void OnDisable() => Clear();
    private void OnDestroy() => Clear();
}
