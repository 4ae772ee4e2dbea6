/*
 * Builds the pieces of the challenge set-pieces: meshes, materials, renderer parts, point lights,
 * billboarded halos, particle motes, world labels and map markers. A caller gets a mesh from Mesh
 * or Disc and a material from Mat, Textured or Glass, then attaches them under a parent with Part.
 * Meshes and Textured materials are cached by string key and handed out by reference, so editing
 * one changes every prop that uses it. Mat and Glass build a fresh material on each call, so a
 * caller can recolor its own. The halo quad and the label font are looked up lazily and kept in
 * static fields.
 */
using System.Collections.Generic;
using IncreaseHardMod.Visuals;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;

namespace IncreaseHardMod.Challenges;

/// <summary>
/// Construction toolkit for the challenge set-pieces: meshes cached per key, one cached shared material per
/// theme, point lights, glow halos and rising motes. Cached assets are shared by reference.
/// </summary>
internal static class ChallengeProps
{
    // Shared palette of the challenge props.
    internal static readonly Color Gold = new(1f, 0.78f, 0.32f);
    internal static readonly Color Wisp = new(0.62f, 0.93f, 1f);
    internal static readonly Color Hunt = new(1f, 0.3f, 0.28f);
    internal static readonly Color Win = new(0.45f, 1f, 0.45f);
    internal static readonly Color Lose = new(1f, 0.35f, 0.3f);

    /// <summary>
    /// Mesh and Disc share this dictionary, so a key passed to both returns whichever mesh was
    /// built first.
    /// </summary>
    static readonly Dictionary<string, Mesh> Meshes = new();
    /// <summary>
    /// Only Textured fills this. A later call with a known key gets the first material back,
    /// whatever tint, texture or gloss it passes.
    /// </summary>
    static readonly Dictionary<string, Material> Materials = new();
    static Mesh _quad;
    static TMP_FontAsset _font;

    /// <summary>
    /// Not cached, so each call returns a new material. Emission is color times the factor: Gold
    /// with 0.7 gives (0.7, 0.546, 0.224). A factor of zero or below leaves emission off.
    /// </summary>
    internal static Material Mat(Color color, float emission, float gloss = 0.5f, float metallic = 0.2f)
    {
        var mat = new Material(Shader.Find("Standard")) { name = "IHM Challenge", color = color };
        if (mat.HasProperty("_Glossiness")) mat.SetFloat("_Glossiness", gloss);
        if (mat.HasProperty("_Metallic")) mat.SetFloat("_Metallic", metallic);
        if (emission > 0f) { mat.EnableKeyword("_EMISSION"); mat.SetColor("_EmissionColor", color * emission); }

        return mat;
    }

    /// <summary>A shared textured Standard material - one per <paramref name="key"/> theme, never duplicated.</summary>
    internal static Material Textured(string key, Color tint, float gloss, float metallic,
        Texture2D texture, Color emission = default)
    {
        // The Unity bool test on cached treats a destroyed material as missing, so it is rebuilt
        // rather than returned. HideAndDontSave keeps the new one hidden and excludes it from
        // saving and unused-asset unloading.
        if (Materials.TryGetValue(key, out var cached) && cached) return cached;
        var mat = new Material(Shader.Find("Standard"))
        {
            name = "IHM Challenge " + key, color = tint, mainTexture = texture, hideFlags = HideFlags.HideAndDontSave
        };

        if (mat.HasProperty("_Glossiness")) mat.SetFloat("_Glossiness", gloss);
        if (mat.HasProperty("_Metallic")) mat.SetFloat("_Metallic", metallic);
        // The default emission is all zero, so emission stays off unless the caller passes a
        // colour. When it is on, the texture doubles as the emission map and the glow follows its
        // pattern.
        if (emission.maxColorComponent > 0f)
        {
            mat.EnableKeyword("_EMISSION");
            mat.SetColor("_EmissionColor", emission);
            mat.SetTexture("_EmissionMap", texture);
        }

        // Stores the material under its key and returns it in one expression.
        return Materials[key] = mat;
    }

    /// <summary>A luminous translucent emissive material.</summary>
    internal static Material Glass(Color color, Color emission)
    {
        var mat = new Material(Shader.Find("Standard")) { name = "IHM Challenge Glass", color = color };
        // These properties put the Standard shader into its Transparent mode (3) by hand:
        // premultiplied blending, no depth writes and the transparent render queue.
        mat.SetFloat("_Mode", 3f);
        mat.SetInt("_SrcBlend", (int)BlendMode.One);
        mat.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
        mat.SetInt("_ZWrite", 0);
        mat.EnableKeyword("_ALPHAPREMULTIPLY_ON");
        mat.SetFloat("_Glossiness", 0.95f);
        mat.SetFloat("_Metallic", 0.1f);
        mat.EnableKeyword("_EMISSION");
        mat.SetColor("_EmissionColor", emission);
        mat.renderQueue = 3000;

        return mat;
    }

    /// <summary>Build once per key and cache the mesh. A positive <paramref name="uvScale"/> bakes world-tiled
    /// UVs for a textured prop.</summary>
    internal static Mesh Mesh(string key, System.Func<ProcMesh, ProcMesh> build, float uvScale = 0f)
    {
        // The build delegate runs only on a cache miss. uvScale is honoured on that first build
        // only.
        if (Meshes.TryGetValue(key, out var cached) && cached) return cached;
        var procMesh = build(new ProcMesh());
        var mesh = uvScale > 0f ? procMesh.Build("IHM Challenge " + key, uvScale) : procMesh.Build("IHM Challenge " + key);
        mesh.hideFlags = HideFlags.HideAndDontSave;

        return Meshes[key] = mesh;
    }

    /// <summary>
    /// The mesh and material are assigned as shared assets, not per-renderer copies. SetParent with
    /// false places the part at the parent's origin with identity local rotation and scale.
    /// </summary>
    internal static GameObject Part(Transform parent, string name, Mesh mesh, Material material)
    {
        var part = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
        part.transform.SetParent(parent, false);
        part.GetComponent<MeshFilter>().sharedMesh = mesh;
        var renderer = part.GetComponent<MeshRenderer>();
        renderer.sharedMaterial = material;
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        return part;
    }

    /// <summary>
    /// A point light at a local offset, with shadows off.
    /// </summary>
    internal static Light Lamp(Transform parent, Vector3 at, Color color, float range, float intensity)
    {
        var lamp = new GameObject("Light");
        lamp.transform.SetParent(parent, false);
        lamp.transform.localPosition = at;
        var light = lamp.AddComponent<Light>();
        light.type = LightType.Point;
        light.color = color;
        light.range = range;
        light.intensity = intensity;
        light.shadows = LightShadows.None;
        return light;
    }

    /// <summary>A camera-facing glow sprite on the shared unit quad.</summary>
    internal static Transform Halo(Transform parent, Vector3 at, float size, Color color)
    {
        // Created once and rebuilt only if destroyed. Every halo then shares this quad.
        if (!_quad) _quad = ProcMesh.UnitQuad("IHM Challenge Halo");
        var halo = new GameObject("Halo", typeof(MeshFilter), typeof(MeshRenderer));
        halo.transform.SetParent(parent, false);
        halo.transform.localPosition = at;
        halo.transform.localScale = Vector3.one * size;
        halo.GetComponent<MeshFilter>().sharedMesh = _quad;
        var renderer = halo.GetComponent<MeshRenderer>();
        renderer.material = GlowTextures.Sprite(GlowTextures.Soft, "IHM Challenge Halo", 3100);
        renderer.material.color = color;
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        // Billboard turns the quad toward the camera every frame.
        halo.AddComponent<Billboard>();
        return halo.transform;
    }

    /// <summary>A flat shared disc mesh, cached per key.</summary>
    internal static Mesh Disc(string key, float radius, int sides, float z)
    {
        // Triangle fan. With sides = 4, the rim vertices at indices 1 to 5 sit at 0°, 90°, 180°,
        // 270° and 360°. The last one repeats the first so the circle closes. The loop adds
        // (0,2,1), (0,3,2), (0,4,3) and (0,5,4). The UVs map the circle into the unit square,
        // centred at 0.5.
        if (Meshes.TryGetValue(key, out var cached) && cached) return cached;
        var verts = new List<Vector3> { new(0f, 0f, z) };
        var uvs = new List<Vector2> { new(0.5f, 0.5f) };
        var tris = new List<int>();
        for (var i = 0; i <= sides; i++)
        {
            var a = i * Mathf.PI * 2f / sides;
            verts.Add(new Vector3(Mathf.Cos(a) * (radius), Mathf.Sin(a) * (radius), z));
            uvs.Add(new Vector2(0.5f + 0.5f * Mathf.Cos(a), 0.5f + 0.5f * Mathf.Sin(a)));
            if (i > 0) { tris.Add(0); tris.Add(i + 1); tris.Add(i); }
        }

        var mesh = new Mesh { name = "IHM Challenge " + key, hideFlags = HideFlags.HideAndDontSave };
        mesh.SetVertices(verts);
        mesh.SetUVs(0, uvs);
        mesh.SetTriangles(tris, 0);
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return Meshes[key] = mesh;
    }

    /// <summary>Rising sparkles under an actor or around a prop.</summary>
    internal static ParticleSystem Motes(Transform parent, Vector3 at, Color color, float rate, float radius,
        float rise, float size, bool world = true)
    {
        var go = new GameObject("Motes");
        go.transform.SetParent(parent, false);
        go.transform.localPosition = at;
        var ps = go.AddComponent<ParticleSystem>();
        // A freshly added system starts out playing. Stopping and clearing it first lets the
        // settings below apply before the explicit Play at the end.
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = ps.main;
        main.loop = true;
        main.playOnAwake = false;
        main.startLifetime = new ParticleSystem.MinMaxCurve(1.2f, 2.4f);
        // Speed ranges from 40% of rise up to rise: rise 0.35 gives 0.14 to 0.35. Size likewise
        // runs from half of size up to size.
        main.startSpeed = new ParticleSystem.MinMaxCurve(rise * 0.4f, rise);
        main.startSize = new ParticleSystem.MinMaxCurve(size * 0.5f, size);
        main.startColor = color;
        // At rate 7 and lifetimes of at most 2.4 s, about 17 particles are alive at once. The cap
        // of 60 only bites at rates above 25.
        main.maxParticles = 60;
        // In world space, particles already emitted stay behind when the parent moves. In local
        // space they move with it.
        main.simulationSpace = world ? ParticleSystemSimulationSpace.World : ParticleSystemSimulationSpace.Local;
        var shape = ps.shape;
        shape.shapeType = ParticleSystemShapeType.Sphere;
        shape.radius = radius;
        var emission = ps.emission;
        emission.rateOverTime = rate;
        var noise = ps.noise;
        noise.enabled = true;
        noise.strength = 0.25f;
        noise.frequency = 0.6f;
        var fade = ps.colorOverLifetime;
        fade.enabled = true;
        var gradient = new Gradient();
        // White colour keys leave startColor untouched. Alpha rises from 0 to 1 over the first
        // quarter of the lifetime, then falls back to 0 by the end.
        gradient.SetKeys(
            new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.25f), new GradientAlphaKey(0f, 1f) });
        fade.color = gradient;
        var renderer = go.GetComponent<ParticleSystemRenderer>();
        renderer.sharedMaterial = GlowTextures.Sprite(GlowTextures.Soft, "IHM Challenge Motes", 3100);
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        ps.Play();
        return ps;
    }

    /// <summary>A ring of chamfered blocks around a point, lying flat or standing upright.</summary>
    internal static ProcMesh Ring(ProcMesh mesh, float radius, float thickness, int segments, bool flat)
    {
        // The arc is the circumference share per segment, stretched by 8% so neighbouring blocks
        // overlap. Radius 1 with 12 segments gives 0.5236 × 1.08 ≈ 0.566. Flat rings go around the
        // Y axis in the XZ plane; upright rings go around Z in the XY plane. Blocks are appended
        // to the given mesh, which is returned so the call can chain inside a Mesh build delegate.
        var arc = Mathf.PI * 2f * radius / segments * 1.08f;
        for (var i = 0; i < segments; i++)
        {
            var a = i * 360f / segments;
            var at = flat ? Quaternion.Euler(0f, a, 0f) * Vector3.forward : Quaternion.Euler(0f, 0f, a) * Vector3.up;
            var euler = flat ? new Vector3(0f, a, 0f) : new Vector3(0f, 0f, a);
            var scale = flat ? new Vector3(arc, thickness * 0.5f, thickness) : new Vector3(arc, thickness, thickness * 0.6f);
            mesh.ChamferBox(ProcMesh.TRS(at * radius, euler, scale), 0.3f);
        }

        return mesh;
    }

    /// <summary>World text in the HUD's font.</summary>
    internal static TextMeshPro Label(Transform parent, Vector3 at, float size, Color color)
    {
        var go = new GameObject("Label", typeof(RectTransform));
        go.transform.SetParent(parent, false);
        go.transform.localPosition = at;
        var text = go.AddComponent<TextMeshPro>();
        // When no font is found, the component keeps its own default font.
        var font = HudFont();
        if (font) text.font = font;
        text.fontSize = size;
        text.alignment = TextAlignmentOptions.Center;
        text.color = color;
        // The text box is 4 by 1 units, centred on the label's position.
        text.rectTransform.sizeDelta = new Vector2(4f, 1f);
        return text;
    }

    /// <summary>Borrows the game's HUD font, falling back to any loaded Teko font asset.</summary>
    static TMP_FontAsset HudFont()
    {
        // A font is cached once found. A failed search is not cached, so later calls try again.
        if (_font) return _font;
        // Searches the HUD canvas children, inactive ones included, for any text component and
        // borrows its font.
        var source = HUDCanvas.instance ? HUDCanvas.instance.GetComponentInChildren<TMP_Text>(true) : null;
        if (source && source.font) return _font = source.font;
        // Fallback: the first loaded font asset whose name contains "Teko", ignoring case.
        foreach (var asset in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
            if (asset && asset.name.IndexOf("Teko", System.StringComparison.OrdinalIgnoreCase) >= 0) return _font = asset;
        return null;
    }

    /// <summary>Yaw a transform to face the local camera - world text you walk toward and read.</summary>
    internal static void FaceCamera(Transform t)
    {
        var cam = Camera.main;
        if (cam == null || t == null) return;
        // Zeroing y keeps the text upright (yaw only). The forward axis points away from the
        // camera, so the viewer sees the text's front.
        var toward = t.position - cam.transform.position;
        toward.y = 0f;
        // Skipped when the camera is almost straight above or at the label, where the flattened
        // direction is near zero.
        if (toward.sqrMagnitude > 0.0001f) t.rotation = Quaternion.LookRotation(toward);
    }

    /// <summary>Adds a minimap marker to the host unless it already has one.</summary>
    internal static void MapDot(GameObject host, Color color)
    {
        var icon = IncreaseHardMod.Upgrades.MapUpgrade.MarkerController.MarkerSprite();
        // Returns early when there is no sprite or host, or when the host already has a marker, so
        // repeated calls add at most one.
        if (icon == null || host == null || host.GetComponent<MapCustom>()) return;
        var dot = host.AddComponent<MapCustom>();
        // autoAdd is off and Add is called explicitly once the sprite and colour are set. Any
        // exception from Add is discarded, so the caller carries on.
        dot.autoAdd = false;
        dot.sprite = icon;
        dot.color = color;
        try { dot.Add(); } catch { }
    }

    sealed class Billboard : MonoBehaviour
    {
        /// <summary>
        /// Unlike FaceCamera, this turns fully, pitch included. Running in LateUpdate, it uses the
        /// camera's position after the frame's Update calls have run.
        /// </summary>
        void LateUpdate()
        {
            var cam = Camera.main;
            if (cam != null) transform.rotation = Quaternion.LookRotation(transform.position - cam.transform.position);
        }
    }
}
