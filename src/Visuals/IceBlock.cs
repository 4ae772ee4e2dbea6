/*
 * Builds and animates a freeze effect around a host's body. Create parents a new object to the
 * host, and Build either wraps each enabled renderer in three inflated shell copies or, when
 * nothing can be wrapped, builds a faceted icosphere shell with rime and edge strips. It then adds
 * crystal shards, a pulsing point light and three particle systems. Static textures and shared
 * materials are made once, spread over frames by Prewarm or finished by the first Build.
 * LateUpdate moves one fade value toward 1, or toward 0 after Thaw, driving scale, alpha, shell
 * fade and light, and destroys the block at 0.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.Rendering;

namespace IncreaseHardMod.Visuals;

/// <summary>
/// Freeze visual: the enemy is wrapped in layered ice shells that share its
/// live rig and animation. A baked icosphere is the fallback for bodies
/// without a wrappable mesh. Ice crystals, a cold light and mist, haze and
/// frost particles ride on top. The block fades in when created and fades
/// out and destroys itself after Thaw.
/// </summary>
internal sealed class IceBlock : MonoBehaviour
{
    /// <summary>
    /// One row per wrapped shell, innermost first. Wrap reads the columns in order as inflate
    /// factor, lump factor, growth factor, opacity, frost, bubbles, refraction and rim strength.
    /// The first three multiply size-derived base values, so row 2 inflates twice as far as row 0.
    /// Row 0 has no growth and full opacity.
    /// </summary>
    internal static readonly float[][] Layers =
    {
        new float[] { 1.0f, 1.0f, 0.00f, 1.00f, 0.5f, 0.7f, 0.045f, 0.35f },
        new float[] { 1.5f, 1.3f, 1.20f, 0.22f, 0.45f, 0.35f, 0.03f, 0.25f },
        new float[] { 2.0f, 1.6f, 2.20f, 0.14f, 0.55f, 0.20f, 0.02f, 1.00f },
    };

    /// <summary>
    /// Shared by every block and created lazily with ??= in Build. They live for the session, and
    /// OnDestroy leaves them alone.
    /// </summary>
    static Material _shardMaterial;
    static Material _mistMaterial;
    static Material _sparkMaterial;
    static Material _edgeMaterial;
    /// <summary>
    /// Built once, either row by row in Prewarm or all at once on first use, then reused by every
    /// block.
    /// </summary>
    static Texture2D _crackTexture;
    static Texture2D _rimeTexture;

    /// <summary>
    /// Always this block's own transform. The light, particles, shards and icosphere parts hang
    /// under it. Wrapped twins do not, because they sit under the host's renderers.
    /// </summary>
    Transform _root;
    /// <summary>
    /// Either 1 while frozen or 0 after Thaw. _fade moves toward it every LateUpdate.
    /// </summary>
    float _target = 1f;
    /// <summary>
    /// Only set on the icosphere fallback path and null when wrapping succeeded. LateUpdate and
    /// OnDestroy check for that null.
    /// </summary>
    Material _iceMaterial;
    Material _rimeMaterial;
    /// <summary>
    /// Holds one material per Layers row when wrapping succeeds and is empty otherwise. The block
    /// owns these and destroys them in OnDestroy.
    /// </summary>
    readonly List<Material> _wrapMaterials = new();
    /// <summary>
    /// Every twin made by Twin. They are children of the host's renderers, not of this block, so
    /// OnDestroy must destroy them explicitly.
    /// </summary>
    readonly List<GameObject> _wrapped = new();
    ParticleSystem _mist;
    ParticleSystem _haze;
    ParticleSystem _sparks;
    Light _light;
    /// <summary>
    /// Visibility from 0 to 1, shared by scale, material alpha, the shells' _Fade and the light. It
    /// starts at 0, so a new block fades in.
    /// </summary>
    float _fade;

    internal static IceBlock Create(Transform host, Bounds body, int seed, IReadOnlyList<Renderer> renderers = null)
    {
        // With worldPositionStays the new object keeps its world origin until Build moves it to
        // body.center, so body is read as world-space bounds.
        GameObject obj = new("IHM Ice Block", typeof(Decoration));
        IceBlock block = obj.AddComponent<IceBlock>();
        obj.transform.SetParent(host, worldPositionStays: true);
        // Build runs after parenting because it sets world position and rotation, which then stay
        // fixed relative to the host as it moves.
        block.Build(body, seed, renderers);
        return block;
    }

    // ---- Wrapped icy body ----

    /// <summary>
    /// Builds icy shells from the enemy's own meshes. For every layer
    /// material, each enabled renderer gets a copy parented under it that
    /// keeps the original pose, bone binding and animation. Returns false
    /// (and keeps the icosphere) only when no mesh could be wrapped.
    /// </summary>
    bool Wrap(IReadOnlyList<Renderer> renderers, Vector3 radii, Bounds body)
    {
        // Without the ice shader or any renderers, the caller falls back to the icosphere. No
        // materials exist yet at this point.
        Shader iceShader = IceShader.Shader;
        if (iceShader == null || renderers == null || renderers.Count == 0)
        {
            return false;
        }

        // Sizing follows the body but is clamped. Example: radii (0.73, 1.38, 0.73) give size
        // 1.72, inflation 0.086 and surfaceScale 0.069. The texture scales below shrink as size
        // grows, so the chip scale becomes 9/1.72 ≈ 5.2.
        float size = Mathf.Clamp(radii.magnitude, 0.3f, 3f);
        float inflation = Mathf.Clamp(size * 0.05f, 0.03f, 0.12f);
        float surfaceScale = Mathf.Clamp(size * 0.04f, 0.025f, 0.1f);
        for (int i = 0; i < Layers.Length; i++)
        {
            float[] p = Layers[i];
            // Render queues 3020, 3021 and 3022 draw the layers innermost first. They come after
            // the glass queue 3000 and the edge queue 3010, and before the mist at 3050.
            Material mat = new(iceShader)
            {
                name = "IHM Ice layer " + i,
                renderQueue = 3020 + i,
            };
            mat.SetTexture("_CrackTex", _crackTexture);
            mat.SetFloat("_Inflate", inflation * p[0]);
            mat.SetFloat("_Lumps", surfaceScale * p[1]);
            mat.SetFloat("_Growth", surfaceScale * p[2]);
            mat.SetFloat("_Opacity", p[3]);
            mat.SetFloat("_Frost", p[4]);
            mat.SetFloat("_Bubbles", p[5]);
            mat.SetFloat("_Refraction", p[6]);
            mat.SetFloat("_RimStrength", p[7]);
            mat.SetFloat("_UseGrab", i == 0 ? 1f : 0f);
            mat.SetFloat("_ChipScale", Mathf.Clamp(9f / size, 3f, 14f));
            mat.SetFloat("_Tiling", Mathf.Clamp(2.6f / size, 1f, 5f));
            mat.SetFloat("_BubbleScale", Mathf.Clamp(14f / size, 6f, 24f));
            // _Base and _Height pass the world-space bottom and height of the body. Every layer
            // gets the same values.
            mat.SetFloat("_Base", body.min.y);
            mat.SetFloat("_Height", body.size.y);
            // The shells start invisible. LateUpdate raises _Fade on all wrap materials together.
            mat.SetFloat("_Fade", 0f);
            _wrapMaterials.Add(mat);
        }

        foreach (Renderer source in renderers)
        {
            // Disabled or inactive renderers are skipped, so hidden parts of the host get no
            // shell.
            if (source == null || !source.enabled || !source.gameObject.activeInHierarchy)
            {
                continue;
            }

            // Each usable renderer gets one twin per layer material, so three renderers yield nine
            // twins.
            foreach (Material mat in _wrapMaterials)
            {
                // The copy is parented under its source, so it follows the
                // animation.
                if (source is SkinnedMeshRenderer skin && skin.sharedMesh != null)
                {
                    // The twin uses the source's mesh, bones and root bone;
                    // its bounds are widened so the inflated shell is not
                    // culled too early.
                    GameObject twin = Twin(source);
                    // Sharing the source's bones makes the copy deform with the same skeleton
                    // every frame. Expand(0.6) adds 0.3 to each side of the local bounds.
                    SkinnedMeshRenderer copy = twin.AddComponent<SkinnedMeshRenderer>();
                    copy.sharedMesh = skin.sharedMesh;
                    copy.bones = skin.bones;
                    copy.rootBone = skin.rootBone;
                    Bounds widened = skin.localBounds;
                    widened.Expand(0.6f);
                    copy.localBounds = widened;
                    copy.updateWhenOffscreen = skin.updateWhenOffscreen;
                    // One slot per submesh, all holding the same layer material, so every part of
                    // the mesh is covered.
                    copy.sharedMaterials = Materials(skin.sharedMesh.subMeshCount, mat);
                    Quiet(copy);
                    continue;
                }

                // Plain meshes get a plain mesh copy.
                if (source is MeshRenderer && source.TryGetComponent(out MeshFilter filter) && filter.sharedMesh != null)
                {
                    // Renderers of other types, or without a mesh, fall through both branches and
                    // get no twin.
                    GameObject twin = Twin(source);
                    twin.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
                    Renderer copy = twin.AddComponent<MeshRenderer>();
                    copy.sharedMaterials = Materials(filter.sharedMesh.subMeshCount, mat);
                    Quiet(copy);
                }
            }
        }

        // _wrapped only grows inside the two branches above, so a non-zero count means at least
        // one shell exists.
        if (_wrapped.Count > 0)
        {
            return true;
        }

        // Nothing was wrappable: drop the layer materials and use the
        // icosphere fallback instead.
        foreach (Material mat in _wrapMaterials)
        {
            Destroy(mat);
        }
        _wrapMaterials.Clear();
        return false;
    }

    /// <summary>
    /// Makes an empty child of the source with zero local offset, identity rotation and unit scale,
    /// so it matches the source's pose exactly. The layer is copied so that cameras and culling
    /// masks treat the twin like its source.
    /// </summary>
    GameObject Twin(Renderer source)
    {
        GameObject twin = new("IHM Ice Twin", typeof(Decoration));
        twin.layer = source.gameObject.layer;
        twin.transform.SetParent(source.transform, worldPositionStays: false);
        _wrapped.Add(twin);
        return twin;
    }

    static Material[] Materials(int count, Material material)
    {
        // There is always at least one slot, so a mesh that reports zero submeshes still gets the
        // material.
        Material[] array = new Material[Mathf.Max(1, count)];
        for (int j = 0; j < array.Length; j++)
        {
            array[j] = material;
        }

        return array;
    }

    /// <summary>
    /// Shells neither cast nor receive shadows and skip light probes. Only reflection probes are
    /// blended.
    /// </summary>
    static void Quiet(Renderer r)
    {
        r.shadowCastingMode = ShadowCastingMode.Off;
        r.receiveShadows = false;
        r.lightProbeUsage = LightProbeUsage.Off;
        r.reflectionProbeUsage = ReflectionProbeUsage.BlendProbes;
    }

    /// <summary>
    /// Only starts the fade-out. Emission stops, and LateUpdate shrinks and fades the block over
    /// about 0.45 s and then destroys it. Particles already emitted remain until the block and its
    /// children go. A second call changes nothing further.
    /// </summary>
    internal void Thaw()
    {
        _target = 0f;
        foreach (ParticleSystem ps in new[] { _mist, _haze, _sparks })
        {
            if (ps != null)
            {
                var em = ps.emission;
                em.enabled = false;
            }
        }
    }

    void Build(Bounds body, int seed, IReadOnlyList<Renderer> renderers)
    {
        // The radii are 1.3 times the half-extents plus 0.08, with a floor. Example: extents (0.5,
        // 1, 0.5) give (0.73, 1.38, 0.73). Tiny extents of 0.1 give 0.21 and are raised to (0.3,
        // 0.35, 0.3).
        Vector3 radii = Vector3.Max(body.extents * 1.3f + Vector3.one * 0.08f, new Vector3(0.3f, 0.35f, 0.3f));
        transform.position = body.center;
        // World-aligned.
        transform.rotation = Quaternion.identity;
        _root = transform;
        // Every random choice below draws from this generator in order. The fallback shell
        // consumes numbers before the shards do, so the same seed places the shards differently
        // depending on whether wrapping succeeded.
        System.Random rng = new(seed);

        // CrackTexture finishes any rows Prewarm has not done yet, through the shared row counter,
        // so no row is computed twice.
        if (_crackTexture == null)
        {
            _crackTexture = CrackTexture();
        }

        // The edge material is shared by every block. LateUpdate rewrites its colour from the
        // fade, but only on the icosphere path.
        _edgeMaterial ??= GlowTextures.Sprite(Texture2D.whiteTexture, "IHM Ice Edge", 3010);

        if (!Wrap(renderers, radii, body))
        {
            _rimeTexture ??= RimeTexture();
            // These are per-block materials because each block fades its own alpha. The rime
            // texture is only needed on this path, so it is built lazily here.
            _iceMaterial = Glass("IHM Ice", new Color(0.8f, 0.94f, 1f, 1f), _crackTexture, new Color(0.16f, 0.3f, 0.42f), false);
            _iceMaterial.SetFloat("_Glossiness", 0.97f);
            _rimeMaterial = Glass("IHM Ice Rime", new Color(0.92f, 0.97f, 1f, 1f), _rimeTexture, new Color(0.18f, 0.24f, 0.3f), false);
            _rimeMaterial.SetFloat("_Glossiness", 0.35f);

            (Mesh shell, Mesh rime, Mesh edges) = BuildShell(rng, radii, body.extents.y);
            Part("Shell", shell, _iceMaterial);
            Part("Rime", rime, _rimeMaterial);
            Part("Edges", edges, _edgeMaterial);
        }

        // The shard glass is shared and marked HideAndDontSave, so it is created once per session
        // and no block destroys it. Its alpha stays at 0.55 and does not follow the fade.
        _shardMaterial ??= Glass("IHM Ice Shard", new Color(0.85f, 0.96f, 1f, 0.55f), null, new Color(0.1f, 0.24f, 0.36f), shared: true);

        ProcMesh shards = new();
        // Places 8 to 11 shards evenly around the body, each angle nudged by up to 0.5 rad. Every
        // fourth shard (i = 0, 4, 8) sits mid-height, with t between -0.2 and 0.3. The rest form a
        // low ring at t = -0.8.
        int count = 8 + rng.Next(4);
        for (int i = 0; i < count; i++)
        {
            float angle = (float)(i / (double)count * Mathf.PI * 2 + rng.NextDouble() * 0.5);
            float t = i % 4 == 0 ? (float)rng.NextDouble() * 0.5f - 0.2f : -0.8f;
            Vector3 pos = new(Mathf.Cos(angle) * radii.x * 0.95f, t * radii.y, Mathf.Sin(angle) * radii.z * 0.95f);
            // The direction points away from the vertical axis but is tilted strongly upward by
            // the 0.9 × radii.y term, so the shards lean out and up. Length is 0.18 to 0.45 times
            // the height radius, with that radius clamped to 0.4..1.4.
            Vector3 outward = new Vector3(pos.x, Mathf.Abs(pos.y) * 0.3f + radii.y * 0.9f, pos.z).normalized;
            float length = Mathf.Lerp(0.18f, 0.45f, (float)rng.NextDouble()) * Mathf.Clamp(radii.y, 0.4f, 1.4f);
            Quaternion lean = Quaternion.FromToRotation(Vector3.up, outward);
            shards.Diamond(Matrix4x4.TRS(pos + outward * length * 0.35f, lean, new Vector3(length * 0.28f, length, length * 0.24f)));
        }
        Part("Shards", shards.Build("IHM Ice Shards"), _shardMaterial);

        // The light is a child of _root, so it follows the block. It starts dark, and LateUpdate
        // drives its intensity.
        _light = new GameObject("Cold Light").AddComponent<Light>();
        _light.transform.SetParent(_root, worldPositionStays: false);
        _light.type = LightType.Point;
        _light.color = new Color(0.5f, 0.8f, 1f);
        // Example: a radii magnitude of 1.72 gives a range of 4.1. Very small or very large bodies
        // are held to 1.5..6.
        _light.range = Mathf.Clamp(radii.magnitude * 2.4f, 1.5f, 6f);
        _light.shadows = LightShadows.None;
        _light.intensity = 0f;

        // Mist and haze share one soft sprite material, while the frost motes use the star sprite.
        // All of these materials are static and shared.
        _mistMaterial ??= GlowTextures.Sprite(GlowTextures.Soft, "IHM Ice Mist", 3050);
        _sparkMaterial ??= GlowTextures.Sprite(GlowTextures.Star, "IHM Ice Sparkle", 3060);
        _mist = Particles("Mist", _mistMaterial, radii, Kind.Mist);
        _haze = Particles("Haze", _mistMaterial, radii, Kind.Haze);
        _sparks = Particles("Frost", _sparkMaterial, radii, Kind.Sparkle);

        // This matches LateUpdate's scale at fade 0, so the first frame does not jump.
        _root.localScale = Vector3.one * 0.86f;
    }

    /// <summary>
    /// Deforms an icosphere into the body outline and builds the flat-faceted
    /// shell, the rime on its lower faces and thin strips along every edge.
    /// </summary>
    (Mesh shell, Mesh rime, Mesh edges) BuildShell(System.Random random, Vector3 radii, float halfHeight)
    {
        (List<Vector3> unit, List<(int a, int b, int c)> faces) = Icosphere(2);

        // Pulled partly towards a cube, jittered, scaled to the radii and
        // clamped to the body's height.
        Vector3[] body = new Vector3[unit.Count];
        // Icosphere(2) gives 162 unit vertices and 320 faces. Each vertex moves 45% toward its
        // projection on a cube of half-size 0.82, is jittered up to ±0.08 per axis in unit space,
        // then scaled by a random lump of 0.95..1.22 and by the radii. Example: halfHeight 1 and
        // radii.y 1.38 clamp y to between -1.02 and 1.32.
        for (int i = 0; i < body.Length; i++)
        {
            Vector3 o = unit[i];
            Vector3 squared = o / Mathf.Max(Mathf.Abs(o.x), Mathf.Max(Mathf.Abs(o.y), Mathf.Abs(o.z))) * 0.82f;
            float lump = Mathf.Lerp(0.95f, 1.22f, (float)random.NextDouble());
            Vector3 jitter = new((float)random.NextDouble() - 0.5f, (float)random.NextDouble() - 0.5f, (float)random.NextDouble() - 0.5f);
            Vector3 p = Vector3.Lerp(o, squared, 0.45f) + jitter * 0.16f;
            Vector3 v = Vector3.Scale(p * lump, radii);
            v.y = Mathf.Max(v.y, -halfHeight - 0.02f);
            v.y = Mathf.Min(v.y, Mathf.Max(radii.y * 0.96f, halfHeight + 0.12f));
            body[i] = v;
        }

        List<Vector3> shellVerts = new();
        List<Vector2> shellUvs = new();
        List<int> shellTris = new();
        List<Vector3> rimeVerts = new();
        List<Vector2> rimeUvs = new();
        List<int> rimeTris = new();
        // Faces whose centroid lies below half of the lower half-height get rime. Example:
        // halfHeight 1 puts the cut at y = -0.5.
        float rimeBelow = -halfHeight * 0.5f;
        foreach ((int a, int b, int c) in faces)
        {
            Vector3 pa = body[a], pb = body[b], pc = body[c];
            Vector3 normal = Vector3.Cross(pb - pa, pc - pa).normalized;
            // A random UV offset per face keeps neighbouring facets from showing the same patch of
            // texture.
            Vector2 offset = new((float)random.NextDouble(), (float)random.NextDouble());

            // The shell tiles its texture 1.4 times per unit, and the rime uses 2.6.
            Facet(shellVerts, shellUvs, shellTris, pa, pb, pc, normal, offset, 1.4f, Vector3.zero);

            // Rime only on the lower faces, pushed out just above the shell.
            float centreY = (pa.y + pb.y + pc.y) / 3f;
            if (centreY < rimeBelow)
            {
                Facet(rimeVerts, rimeUvs, rimeTris, pa, pb, pc, normal, offset, 2.6f, normal * 0.012f);
            }
        }

        Mesh shell = MakeMesh("IHM Ice Shell", shellVerts, shellUvs, shellTris);

        // A thin box along every shell edge, each edge only once.
        ProcMesh lines = new();
        // Edges are keyed by their two vertex indices, smaller first, packed into one long. An
        // edge shared by two faces is therefore drawn once, so the closed 320-face mesh gives 480
        // strips.
        HashSet<long> edgesSeen = new();
        // The strip half-thickness grows with the body but stays within 0.0025..0.008. A radii
        // magnitude of 1.72 gives about 0.006.
        float half = Mathf.Clamp(radii.magnitude * 0.0035f, 0.0025f, 0.008f);
        foreach ((int a, int b, int c) in faces)
        {
            foreach ((int i, int j) in new[] { (a, b), (b, c), (c, a) })
            {
                long key = i < j ? (long)i << 32 | (uint)j : (long)j << 32 | (uint)i;
                if (!edgesSeen.Add(key))
                {
                    continue;
                }

                Vector3 p = body[i], q = body[j];
                Vector3 span = q - p;
                // A zero-length edge would hand LookRotation a zero forward vector, so it is
                // skipped.
                if (span.sqrMagnitude < 1e-6f)
                {
                    continue;
                }

                Vector3 mid = (p + q) * 0.5f;
                // LookRotation aims the box's length along the edge and turns its up toward the
                // direction out from the centre. The box is also nudged 0.004 outward so it rests
                // on the shell.
                Vector3 outward = mid.sqrMagnitude > 1e-6f ? mid.normalized : Vector3.up;
                Quaternion lean = Quaternion.LookRotation(span, outward);
                lines.Box(Matrix4x4.TRS(mid + mid.normalized * 0.004f, lean, new Vector3(half, half, span.magnitude)));
            }
        }

        return (shell, MakeMesh("IHM Ice Rime", rimeVerts, rimeUvs, rimeTris), lines.Build("IHM Ice Edges"));
    }

    /// <summary>
    /// Projects each corner onto the plane of the face normal's largest axis: x-dominant uses (z,
    /// y), y-dominant uses (x, z), otherwise (x, y). Ties go to the earlier axis. Example: normal
    /// (0.2, 0.9, 0.3) picks (x, z). UVs use the unpushed corners, so push moves positions only.
    /// </summary>
    static void Facet(List<Vector3> v, List<Vector2> u, List<int> t, Vector3 a, Vector3 b, Vector3 c, Vector3 normal, Vector2 offset, float tiling, Vector3 push)
    {
        Vector3 n = new(Mathf.Abs(normal.x), Mathf.Abs(normal.y), Mathf.Abs(normal.z));
        Vector2 UV(Vector3 p) => (n.x >= n.y && n.x >= n.z ? new Vector2(p.z, p.y) : n.y >= n.z ? new Vector2(p.x, p.z) : new Vector2(p.x, p.y)) * tiling + offset;
        int i = v.Count;
        // Each facet gets its own corners, so the shading stays flat.
        v.Add(a + push);
        v.Add(b + push);
        v.Add(c + push);
        u.Add(UV(a));
        u.Add(UV(b));
        u.Add(UV(c));
        t.Add(i);
        t.Add(i + 1);
        t.Add(i + 2);
    }

    /// <summary>
    /// Facet never shares vertices, so RecalculateNormals gives each triangle its own face normal.
    /// </summary>
    static Mesh MakeMesh(string name, List<Vector3> v, List<Vector2> u, List<int> t)
    {
        Mesh mesh = new() { name = name };
        mesh.SetVertices(v);
        mesh.SetUVs(0, u);
        mesh.SetTriangles(t, 0);
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>
    /// Starts from the 12 golden-ratio vertices and 20 faces of an icosahedron. Each level splits
    /// every triangle into four through edge midpoints pushed back onto the unit sphere. Two levels
    /// give 42 and then 162 vertices, and 80 and then 320 faces.
    /// </summary>
    static (List<Vector3> vertices, List<(int a, int b, int c)> faces) Icosphere(int levels)
    {
        float gold = (1 + Mathf.Sqrt(5)) / 2;
        List<Vector3> v = new()
        {
            new Vector3(-1, gold, 0), new Vector3(1, gold, 0), new Vector3(-1, -gold, 0), new Vector3(1, -gold, 0),
            new Vector3(0, -1, gold), new Vector3(0, 1, gold), new Vector3(0, -1, -gold), new Vector3(0, 1, -gold),
            new Vector3(gold, 0, -1), new Vector3(gold, 0, 1), new Vector3(-gold, 0, -1), new Vector3(-gold, 0, 1),
        };
        for (int i = 0; i < v.Count; i++)
        {
            v[i] = v[i].normalized;
        }

        List<(int a, int b, int c)> faces = new()
        {
            (0, 11, 5), (0, 5, 1), (0, 1, 7), (0, 7, 10), (0, 10, 11), (1, 5, 9), (5, 11, 4), (11, 10, 2), (10, 7, 6), (7, 1, 8),
            (3, 9, 4), (3, 4, 2), (3, 2, 6), (3, 6, 8), (3, 8, 9), (4, 9, 5), (2, 4, 11), (6, 2, 10), (8, 6, 7), (9, 8, 1),
        };

        for (int level = 0; level < levels; level++)
        {
            // The cache covers one level only, so the midpoint of an edge shared by two faces is
            // added once per level.
            Dictionary<long, int> cache = new();
            int Mid(int a, int b)
            {
                long key = a < b ? (long)a << 32 | (uint)b : (long)b << 32 | (uint)a;
                // Add both appends the vertex and stores its index in the cache, so this
                // assignment writes the same value again.
                return cache.TryGetValue(key, out int index) ? index : cache[key] = Add(a, b, v, cache);
            }

            List<(int a, int b, int c)> next = new();
            foreach ((int a, int b, int c) in faces)
            {
                int ab = Mid(a, b), bc = Mid(b, c), ca = Mid(c, a);
                // The three corner triangles and the centre one keep the parent's winding.
                next.Add((a, ab, ca));
                next.Add((b, bc, ab));
                next.Add((c, ca, bc));
                next.Add((ab, bc, ca));
            }

            faces = next;
        }

        // Reversed winding: the shell is only ever seen from the outside.
        List<(int, int, int)> outward = new();
        foreach ((int a, int b, int c) in faces)
        {
            outward.Add((a, c, b));
        }

        return (v, outward);

        static int Add(int a, int b, List<Vector3> vertices, Dictionary<long, int> cached)
        {
            vertices.Add(((vertices[a] + vertices[b]) * 0.5f).normalized);
            return cached[a < b ? (long)a << 32 | (uint)b : (long)b << 32 | (uint)a] = vertices.Count - 1;
        }
    }

    /// <summary>
    /// Adds a renderer child under _root with no local offset, so it follows the block's fade
    /// scale. Shadows are off.
    /// </summary>
    void Part(string name, Mesh mesh, Material material)
    {
        GameObject obj = new(name);
        obj.transform.SetParent(_root, worldPositionStays: false);
        obj.AddComponent<MeshFilter>().sharedMesh = mesh;
        Renderer r = obj.AddComponent<MeshRenderer>();
        r.sharedMaterial = material;
        r.shadowCastingMode = ShadowCastingMode.Off;
        r.receiveShadows = false;
    }

    // ---- Materials ----

    // The crack and rime fields are filled row by row into plain arrays and
    // handed over in one SetPixels call.
    const int CrackSize = 256;
    const int RimeSize = 128;
    static Color[] _crackPixels;
    static Color[] _rimePixels;
    static int _crackRows;
    static int _rimeRows;
    static Vector2[] _bold;
    static Vector2[] _fine;

    /// <summary>
    /// Session warm-up: fills the crack and rime textures a few rows at a
    /// time, at most about 2ms per frame, then warms up the ice shader and
    /// the transparent Standard variants used by the glass materials.
    /// </summary>
    internal static IEnumerator Prewarm()
    {
        // One stopwatch bounds the work between yields, and the coroutine yields a frame once 2 ms
        // have passed. Both loops stop early if a Build already produced that texture.
        Stopwatch clock = Stopwatch.StartNew();
        while (_crackTexture == null && _crackRows < CrackSize)
        {
            CrackRow();
            if (clock.ElapsedMilliseconds >= 2)
            {
                yield return null;
                clock.Restart();
            }
        }

        while (_rimeTexture == null && _rimeRows < RimeSize)
        {
            RimeRow();
            if (clock.ElapsedMilliseconds >= 2)
            {
                yield return null;
                clock.Restart();
            }
        }

        // CrackTexture and RimeTexture only compute rows still missing, so these calls mostly
        // upload the finished pixels.
        if (_crackTexture == null)
        {
            _crackTexture = CrackTexture();
        }

        if (_rimeTexture == null)
        {
            _rimeTexture = RimeTexture();
        }

        // Each yield moves the shader load and each warm-up into a separate frame.
        yield return null;
        Shader ice = IceShader.Shader;
        yield return null;
        WarmUp(ice, PassType.Normal);
        yield return null;

        // The first variant matches the keywords Glass always enables: transparent premultiplied
        // alpha with emission.
        Shader standard = Shader.Find("Standard");
        WarmUp(standard, PassType.ForwardBase, "_ALPHAPREMULTIPLY_ON", "_EMISSION");
        WarmUp(standard, PassType.ForwardBase, "_ALPHAPREMULTIPLY_ON");
    }

    /// <summary>
    /// Builds a one-variant collection and warms it. A missing shader is skipped, and any exception
    /// is logged so the coroutine keeps going.
    /// </summary>
    static void WarmUp(Shader shader, PassType pass, params string[] keywords)
    {
        if (shader == null)
        {
            return;
        }

        try
        {
            ShaderVariantCollection collection = new();
            collection.Add(new ShaderVariantCollection.ShaderVariant(shader, pass, keywords));
            collection.WarmUp();
        }
        catch (Exception error)
        {
            Plugin.Log.LogInfo("[Ice] Shader warm-up skipped for " + shader.name + ": " + error.Message);
        }
    }

    /// <summary>
    /// Fills one row of the crack field per call, so the warm-up can spread
    /// the work over frames.
    /// </summary>
    static void CrackRow()
    {
        // The first call fixes the seed points with a constant seed, so the crack texture comes
        // out the same every session. It uses 11 cells for bold cracks and 34 for fine ones.
        if (_crackPixels == null)
        {
            System.Random random = new(9137);
            _bold = Seeds(random, 11);
            _fine = Seeds(random, 34);
            _crackPixels = new Color[CrackSize * CrackSize];
        }

        // Each call fills exactly the next row and advances the counter that Prewarm and
        // CrackTexture also read.
        int row = _crackRows++;
        for (int x = 0; x < CrackSize; x++)
        {
            Vector2 p = new((x + 0.5f) / CrackSize, (row + 0.5f) / CrackSize);
            // Uses a Gaussian falloff from a cell border. A bold crack drops to 1/e at 0.006
            // texture units, about 1.5 pixels at 256, and fine cracks are half as wide and weaker.
            // Clarity goes into alpha. Red and green run 0.75..1 with bold cracks brightest, and
            // blue stays 1.
            float bold = Mathf.Exp(-Mathf.Pow(Edge(p, _bold) / 0.006f, 2f));
            float fine = Mathf.Exp(-Mathf.Pow(Edge(p, _fine) / 0.003f, 2f)) * 0.55f;
            float motif = Fbm(p * 4f, 4);
            float clarity = Mathf.Clamp01(Mathf.SmoothStep(0.35f, 0.8f, motif) * 0.42f + 0.16f + bold * 0.8f + fine * 0.6f);
            float crack = Mathf.Clamp01(0.75f + bold * 0.25f);
            _crackPixels[row * CrackSize + x] = new Color(crack, crack, 1f, clarity);
        }
    }

    static Texture2D CrackTexture()
    {
        while (_crackRows < CrackSize)
        {
            CrackRow();
        }

        Texture2D texture = MakeTexture("IHM Ice Cracks", CrackSize, _crackPixels, TextureWrapMode.Repeat);
        // The pixel array is released once uploaded, and Apply in MakeTexture also drops the
        // texture's CPU copy.
        _crackPixels = null;
        return texture;
    }

    static void RimeRow()
    {
        if (_rimePixels == null)
        {
            _rimePixels = new Color[RimeSize * RimeSize];
        }

        int row = _rimeRows++;
        for (int x = 0; x < RimeSize; x++)
        {
            Vector2 p = new((x + 0.5f) / RimeSize, (row + 0.5f) / RimeSize);
            // Fine grain is clumped by a narrow smoothstep, and a broad low-frequency term is
            // added. Alpha starts from 0.45 and is clamped to 1, while the colour stays white.
            float grain = Fbm(p * 16f, 3);
            float clumped = Mathf.SmoothStep(0.5f, 0.7f, grain);
            float density = Mathf.Clamp01(0.45f + clumped * 0.5f + Fbm(p * 3f, 2) * 0.15f);
            _rimePixels[row * RimeSize + x] = new Color(1f, 1f, 1f, density);
        }
    }

    static Texture2D RimeTexture()
    {
        while (_rimeRows < RimeSize)
        {
            RimeRow();
        }

        Texture2D texture = MakeTexture("IHM Ice Rime", RimeSize, _rimePixels, TextureWrapMode.Repeat);
        _rimePixels = null;
        return texture;
    }

    /// <summary>
    /// Returns uniform points in the unit square, drawn in order from random, so the bold and fine
    /// sets depend on call order.
    /// </summary>
    static Vector2[] Seeds(System.Random random, int count)
    {
        Vector2[] seeds = new Vector2[count];
        for (int i = 0; i < count; i++)
        {
            seeds[i] = new Vector2((float)random.NextDouble(), (float)random.NextDouble());
        }

        return seeds;
    }

    /// <summary>How close p is to an edge between two cells (small on a fracture).</summary>
    static float Edge(Vector2 p, Vector2[] seeds)
    {
        // Tracks the nearest and second-nearest seed over the 3×3 shifted copies of every seed.
        // Cells therefore wrap across the border, and the Repeat-wrapped texture tiles without
        // seams. Half the gap between the two distances is zero exactly on a cell border.
        float near = float.MaxValue, next = float.MaxValue;
        foreach (Vector2 s in seeds)
        {
            for (int i = -1; i <= 1; i++)
            {
                for (int j = -1; j <= 1; j++)
                {
                    float to = (p - (s + new Vector2(i, j))).magnitude;
                    if (to < near)
                    {
                        next = near;
                        near = to;
                    }
                    else if (to < next)
                    {
                        next = to;
                    }
                }
            }
        }

        return (next - near) * 0.5f;
    }

    /// <summary>
    /// Sums octaves of Perlin noise, doubling the frequency and halving the weight each time, with
    /// per-octave offsets so the octaves do not line up. Dividing by the summed weights keeps the
    /// result in PerlinNoise's range. Example: four octaves weigh 0.5, 0.25, 0.125 and 0.0625, for
    /// a total of 0.9375.
    /// </summary>
    static float Fbm(Vector2 p, int octaves)
    {
        float sum = 0f, amplitude = 0.5f, total = 0f;
        for (int i = 0; i < octaves; i++)
        {
            sum += Mathf.PerlinNoise(p.x * (1 << i) + 17.3f * i, p.y * (1 << i) + 9.1f * i) * amplitude;
            total += amplitude;
            amplitude *= 0.5f;
        }

        return sum / total;
    }

    /// <summary>
    /// Creates a mipmapped RGBA32 texture with trilinear and 4× anisotropic filtering.
    /// HideAndDontSave keeps Unity from unloading it on scene changes or as an unused asset.
    /// </summary>
    static Texture2D MakeTexture(string name, int size, Color[] pixels, TextureWrapMode wrap)
    {
        Texture2D texture = new(size, size, TextureFormat.RGBA32, true) { name = name, wrapMode = wrap };
        texture.filterMode = FilterMode.Trilinear;
        texture.anisoLevel = 4;
        texture.hideFlags = HideFlags.HideAndDontSave;
        texture.SetPixels(pixels);
        texture.Apply(updateMipmaps: true, makeNoLongerReadable: true);
        return texture;
    }

    /// <summary>
    /// Sets up the Standard shader by hand for transparent premultiplied alpha: blend
    /// One/OneMinusSrcAlpha, no depth writes, the premultiply keyword and queue 3000. A given
    /// texture drives both albedo and emission, and emission is always on.
    /// </summary>
    static Material Glass(string name, Color color, Texture2D texture, Color emission, bool shared = false)
    {
        Material mat = new(Shader.Find("Standard"))
        {
            name = name,
            color = color,
        };
        mat.SetFloat("_Mode", 3f); // transparent
        mat.SetInt("_SrcBlend", (int)BlendMode.One); // premultiplied
        mat.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
        mat.SetInt("_ZWrite", 0);
        mat.EnableKeyword("_ALPHAPREMULTIPLY_ON");
        mat.SetFloat("_Glossiness", 0.96f);
        mat.SetFloat("_Metallic", 0.1f);
        if (texture != null)
        {
            mat.SetTexture("_MainTex", texture);
            mat.SetTexture("_EmissionMap", texture);
        }

        mat.EnableKeyword("_EMISSION");
        mat.SetColor("_EmissionColor", emission);
        mat.renderQueue = 3000;
        // Shared materials must stay reusable across spawns.
        if (shared)
        {
            mat.hideFlags = HideFlags.HideAndDontSave;
        }

        return mat;
    }

    // ---- Particles ----

    enum Kind { Mist, Haze, Sparkle }

    /// <summary>
    /// Creates a looping world-space system under _root, stopped and cleared right after
    /// AddComponent, configured, then started with Play. cover is the larger horizontal radius and
    /// sets both shape radius and particle size. Example: cover 0.73 gives mist particles 0.51 to
    /// 1.02 across on a 0.73 circle.
    /// </summary>
    ParticleSystem Particles(string name, Material material, Vector3 radii, Kind kind)
    {
        GameObject obj = new(name);
        obj.transform.SetParent(_root, worldPositionStays: false);
        ParticleSystem ps = obj.AddComponent<ParticleSystem>();
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

        var main = ps.main;
        main.loop = true;
        main.playOnAwake = false;
        // World space, so the cloud stays where it was emitted as the body moves.
        main.simulationSpace = ParticleSystemSimulationSpace.World;

        float cover = Mathf.Max(radii.x, radii.z);
        var shape = ps.shape;
        var emission = ps.emission;
        switch (kind)
        {
            case Kind.Mist:
                // One low sheet along the ground.
                obj.transform.localPosition = Vector3.down * radii.y * 0.6f;
                main.startLifetime = new ParticleSystem.MinMaxCurve(1.8f, 3.2f);
                main.startSpeed = new ParticleSystem.MinMaxCurve(0.04f, 0.16f);
                main.startSize = new ParticleSystem.MinMaxCurve(cover * 0.7f, cover * 1.4f);
                main.startColor = new Color(0.86f, 0.95f, 1f, 0.32f);
                main.maxParticles = 90;
                main.gravityModifier = 0.01f;
                shape.shapeType = ParticleSystemShapeType.Circle;
                shape.radius = cover;
                // The 90° rotation about x lays the circle flat, so mist spawns on a horizontal
                // disc.
                shape.rotation = new Vector3(90f, 0f, 0f);
                emission.rateOverTime = 24f;
                break;

            case Kind.Haze:
                // A soft mass around the body.
                main.startLifetime = new ParticleSystem.MinMaxCurve(2f, 3.5f);
                main.startSpeed = new ParticleSystem.MinMaxCurve(0.01f, 0.05f);
                main.startSize = new ParticleSystem.MinMaxCurve(cover * 0.8f, cover * 1.5f);
                main.startColor = new Color(0.82f, 0.92f, 1f, 0.14f);
                main.maxParticles = 50;
                shape.shapeType = ParticleSystemShapeType.Sphere;
                shape.radius = cover * 1.05f;
                // radiusThickness 0.3 emits from the outer part of the sphere rather than its
                // whole volume.
                shape.radiusThickness = 0.3f;
                emission.rateOverTime = 12f;
                break;

            default:
                // Still frost motes near the surface.
                main.startLifetime = new ParticleSystem.MinMaxCurve(0.5f, 1.1f);
                main.startSpeed = 0f;
                main.startSize = new ParticleSystem.MinMaxCurve(cover * 0.05f, cover * 0.12f);
                main.startColor = new Color(0.9f, 0.97f, 1f, 1f);
                main.maxParticles = 30;
                shape.shapeType = ParticleSystemShapeType.Sphere;
                shape.radius = cover;
                shape.radiusThickness = 0.1f;
                emission.rateOverTime = 7f;
                break;
        }

        var size = ps.sizeOverLifetime;
        size.enabled = true;
        // Frost motes grow from nothing to full size at a quarter of their life and shrink back to
        // zero. Mist and haze swell from 0.6 to 1.4 times their start size.
        size.size = new ParticleSystem.MinMaxCurve(1f, kind == Kind.Sparkle
            ? new AnimationCurve(new Keyframe(0, 0), new Keyframe(0.25f, 1), new Keyframe(1, 0))
            : new AnimationCurve(new Keyframe(0, 0.6f), new Keyframe(1, 1.4f)));
        var color = ps.colorOverLifetime;
        color.enabled = true;
        // Every kind fades alpha in to full at a quarter of its life and out to zero at the end,
        // on top of its start colour.
        Gradient gradient = new();
        gradient.SetKeys(
            new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.25f), new GradientAlphaKey(0f, 1f) });
        color.color = gradient;

        Renderer r = ps.GetComponent<ParticleSystemRenderer>();
        r.sharedMaterial = material;
        r.shadowCastingMode = ShadowCastingMode.Off;
        r.receiveShadows = false;

        ps.Play();
        return ps;
    }

    void LateUpdate()
    {
        // Fading in takes 0.22 s and fading out 0.45 s, at a constant rate. Example: freezing at
        // fade 0.5 gives 0.93 × 1.05 ≈ 0.98, and the scale peaks just above 1 near fade 0.85
        // before settling at 1. Thawing at fade 0.5 gives 0.93 × 0.96 ≈ 0.89.
        _fade = Mathf.MoveTowards(_fade, _target, Time.deltaTime / (_target > 0f ? 0.22f : 0.45f));
        if (_target <= 0f && _fade <= 0f)
        {
            Destroy(gameObject);
            return;
        }

        // Freezing overshoots the size slightly; thawing shrinks the block
        // as it fades.
        float settle = _target > 0f ? 1f + Mathf.Sin(_fade * Mathf.PI) * 0.05f : Mathf.Lerp(0.92f, 1f, _fade);
        _root.localScale = Vector3.one * Mathf.Lerp(0.86f, 1f, _fade) * settle;
        // SetAlpha skips null materials, so on the wrap path only _Fade on the shell materials
        // changes their visibility.
        SetAlpha(_iceMaterial, _fade);
        SetAlpha(_rimeMaterial, _fade);
        if (_iceMaterial != null)
        {
            _edgeMaterial.color = new Color(0.85f, 0.95f, 1f, 0.13f * _fade);
        }

        foreach (Material fresnel in _wrapMaterials)
        {
            fresnel.SetFloat("_Fade", _fade);
        }

        // Pulses between 0.78 and 1.02 at 2.2 rad/s, scaled by the fade, so the light is dark at
        // both ends.
        _light.intensity = (0.9f + Mathf.Sin(Time.time * 2.2f) * 0.12f) * _fade;
    }

    /// <summary>
    /// Replaces only the alpha of the material's main colour.
    /// </summary>
    static void SetAlpha(Material m, float a)
    {
        if (m == null)
        {
            return;
        }

        Color c = m.color;
        c.a = a;
        m.color = c;
    }

    void OnDestroy()
    {
        // Instance materials only: the shared shard glass outlives every block.
        if (_iceMaterial != null)
        {
            Destroy(_iceMaterial);
        }
        if (_rimeMaterial != null)
        {
            Destroy(_rimeMaterial);
        }

        // Twins are children of the host's renderers, not of the block, so they would outlive it
        // unless destroyed here.
        foreach (GameObject twin in _wrapped)
        {
            if (twin != null)
            {
                Destroy(twin);
            }
        }

        // The layer materials belong to this block alone, so they are destroyed together with its
        // twins.
        foreach (Material mat in _wrapMaterials)
        {
            if (mat != null)
            {
                Destroy(mat);
            }
        }
    }
}
