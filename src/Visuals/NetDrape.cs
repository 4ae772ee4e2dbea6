/*
 * Throws a procedural net over a host body and animates it until it disappears. Create attaches a
 * Decoration marker and calls Build. Build finds the floor below the body and lays a 10×10 grid of
 * knots on a dome. It pushes the knots out onto the host's own colliders, then builds nine
 * rope-and-knot meshes and eight iron spheres, each as a child piece with its own rest position.
 * LateUpdate settles and ripples the pieces until Release is called. After that it moves them as
 * simple particles and destroys the net once they have faded. Without Release the net stays until
 * its host is destroyed, since it is parented to it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace IncreaseHardMod.Visuals;

/// <summary>
/// A knitted net thrown over an enemy or player: a woven lattice laid over the body, with iron weights at its
/// corners and edge midpoints. It settles into place, then either slips off or is torn apart.
/// </summary>
internal sealed class NetDrape : MonoBehaviour
{
    /// <summary>
    /// Knots per side, so 100 knots; Chunks per side gives 3×3 = 9 separately falling mesh pieces.
    /// </summary>
    private const int Grid = 10;
    private const int Chunks = 3;
    /// <summary>
    /// Created on the first Build and shared by every net afterwards.
    /// </summary>
    private static Material? _rope;
    private static Material? _iron;

    private static bool Finite(Vector3 v)
        => !float.IsNaN(v.x) && !float.IsNaN(v.y) && !float.IsNaN(v.z) && !float.IsInfinity(v.x) && !float.IsInfinity(v.y) && !float.IsInfinity(v.z);

    /// <summary>
    /// The nine chunk pieces come first, then the eight weights; Release and LateUpdate walk this
    /// list.
    /// </summary>
    private readonly List<Piece> _pieces = new();
    private float _age;
    /// <summary>
    /// Below zero while the net is held; Release stores the age it happened at, which also makes
    /// later Release calls do nothing.
    /// </summary>
    private float _end = -1f;
    private bool _torn;
    /// <summary>
    /// Set before Build, because Part reads it when each renderer is made.
    /// </summary>
    private bool _localOwner;

    internal static NetDrape Create(Transform host, Bounds body, bool localOwner = false)
    {
        NetDrape d = new GameObject("IHM Net", typeof(Decoration)).AddComponent<NetDrape>();
        d._localOwner = localOwner;
        d.Build(host, body);
        return d;
    }

    /// <summary>
    /// Only the first call counts. A torn net gives each piece a random outward and upward velocity
    /// and a random spin, while a slipping net only drifts down at 0.4 m/s.
    /// </summary>
    internal void Release(bool torn)
    {
        if (_end >= 0f) return;
        _end = _age;
        _torn = torn;
        foreach (Piece piece in _pieces)
        {
            // A piece resting at the net's origin has no outward direction, so a random one is
            // used.
            Vector3 outward = piece.Rest.sqrMagnitude > 0.0001f ? piece.Rest.normalized : UnityEngine.Random.onUnitSphere;
            piece.Velocity = torn
                ? outward * UnityEngine.Random.Range(2.5f, 4.5f) + Vector3.up * UnityEngine.Random.Range(1.5f, 3f)
                : Vector3.down * 0.4f;
            piece.Spin = torn ? UnityEngine.Random.insideUnitSphere * 540f : Vector3.zero;
        }
    }

    private void Build(Transform host, Bounds body)
    {
        // Splits each axis 0–3, 4–6, 7–9. For example, knot (4, 9) gives 4*3/10 = 1 and 9*3/10 =
        // 2, so chunk 1*3+2 = 5.
        static int ChunkOf(int across, int along) => Mathf.Min(Chunks - 1, across * Chunks / Grid) * Chunks + Mathf.Min(Chunks - 1, along * Chunks / Grid);
        if (_rope is null) _rope = Lit("IHM Net Rope", new Color(0.86f, 0.79f, 0.62f), 0.12f, 0f);
        if (_iron is null) _iron = Lit("IHM Net Weight", new Color(0.28f, 0.29f, 0.31f), 0.55f, 0.6f);

        // Bounds that are not finite or nearly empty would collapse the net to a point.
        if (!Finite(body.center) || !Finite(body.extents) || body.extents.sqrMagnitude < 1e-6f)
            body = new Bounds(host.position + Vector3.up * 0.5f, Vector3.one);

        // The net rests on the highest surface below the body's centre that is not part of a body itself.
        float floorY = body.min.y;
        // The ray reaches 2 m below the body's bottom; the host's own root and any enemy or player
        // colliders are skipped. If nothing is left, the net sits at the bottom of the bounds.
        float nearestSurface = float.NegativeInfinity;
        foreach (RaycastHit hit in Physics.RaycastAll(body.center, Vector3.down,
            body.extents.y + 2f, SemiFunc.LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore))
        {
            if (hit.collider == null || hit.collider.transform.root == host.root
                || hit.collider.GetComponentInParent<EnemyRigidbody>() != null
                || hit.collider.GetComponentInParent<Enemy>() != null
                || hit.collider.GetComponentInParent<PlayerAvatar>() != null
                || hit.collider.GetComponentInParent<PlayerController>() != null) continue;
            if (hit.point.y > nearestSurface) nearestSurface = hit.point.y;
        }
        if (!float.IsNegativeInfinity(nearestSurface)) floorY = nearestSurface;
        // World rotation is reset, so the local knot offsets can be added directly to the world
        // anchor in Conform.
        transform.SetParent(host, true);
        transform.position = new Vector3(body.center.x, floorY, body.center.z);
        transform.rotation = Quaternion.identity;

        // A dome a little larger than the body, rising from the floor to just above its top.
        float rx = body.extents.x * 1.3f + 0.12f;
        float rz = body.extents.z * 1.3f + 0.12f;
        float top = body.max.y - floorY + 0.06f;
        // Cord thickness and sag follow this. Radii averaging 0.77 give scale 0.77 and cords
        // 0.011*0.77+0.004 ≈ 0.0125 thick.
        float scale = Mathf.Clamp((rx + rz) * 0.5f, 0.35f, 2f);
        float thick = 0.011f * scale + 0.004f;

        // The knots are pushed out onto the body's own colliders, so the net lies on its surface rather than
        // passing through it.
        Transform monster = host.GetComponentInParent<EnemyParent>() != null ? host.GetComponentInParent<EnemyParent>().transform
            : host.GetComponentInParent<PlayerAvatar>() != null ? host.GetComponentInParent<PlayerAvatar>().transform : host.root;
        // Gap kept between a knot and the body surface, so cords of that thickness do not clip
        // into it.
        float clearance = thick * 2.5f + 0.025f;

        // Grid indices map to -1..1. The corner (0, 0) gives u = v = -1, dx = cx ≈ -0.707, lift 1
        // and height 0, so the corner sits on the floor at the 0.02 minimum plus sag.
        Vector3 Knot(int w, int b)
        {
            float u = w / (float)(Grid - 1) * 2f - 1f;
            float v = b / (float)(Grid - 1) * 2f - 1f;
            // Square-to-disc mapping of the grid, then a dome height with a slight sag.
            float dx = u * Mathf.Sqrt(1f - v * v * 0.5f);
            float cx = v * Mathf.Sqrt(1f - u * u * 0.5f);
            float lift = Mathf.Clamp01(Mathf.Sqrt(dx * dx + cx * cx));
            float height = top * Mathf.Pow(Mathf.Max(0f, Mathf.Cos(lift * Mathf.PI * 0.5f)), 0.75f);
            float sag = Mathf.Sin(u * 3.1f + v * 2.3f) * 0.02f * scale;
            return new Vector3(dx * rx, Mathf.Max(0.02f, height + sag), cx * rz);
        }
        // Matches colliders under the enemy parent, the player avatar or, failing both, the host's
        // root.
        bool IsMonster(Collider c) => c != null && c.transform.IsChildOf(monster);
        // Takes an offset from the net's origin and returns an offset that keeps the knot at least
        // clearance outside and above the body's colliders.
        Vector3 Conform(Vector3 local)
        {
            Vector3 anchor = transform.position;
            Vector3 at = anchor + local;

            // Sideways: cast inward from outside the body and keep the point outside the outermost hit.
            Vector3 outward = new Vector3(at.x, at.y, at.z) - new Vector3(anchor.x, at.y, anchor.z);
            // Knots almost on the vertical axis have no sideways direction, so only the downward
            // pass applies to them.
            float facing = outward.magnitude;
            if (facing > 0.04f)
            {
                Vector3 direction = outward / facing;
                float range = facing + 2f;
                float nearest = -1f;
                // range - hit.distance is a hit's distance from the axis, so the maximum is the
                // outermost surface. For example, facing 0.5, a hit at 0.6 and clearance 0.05 move
                // the knot out to 0.65.
                foreach (RaycastHit hit in Physics.RaycastAll(new Vector3(anchor.x, at.y, anchor.z) + direction * range, -direction, range, ~0, QueryTriggerInteraction.Ignore))
                    if (IsMonster(hit.collider)) nearest = Mathf.Max(nearest, range - hit.distance);
                if (nearest + clearance > facing) at = new Vector3(anchor.x, at.y, anchor.z) + direction * (nearest + clearance);
            }

            // Downwards, so the cords rest on the body rather than falling into it.
            float top = float.NegativeInfinity;
            // Starts 2 m above the knot and stops clearance below it, so only surfaces that would
            // leave the knot too low are found.
            foreach (RaycastHit hit in Physics.RaycastAll(at + Vector3.up * 2f, Vector3.down, 2f + clearance, ~0, QueryTriggerInteraction.Ignore))
                if (IsMonster(hit.collider)) top = Mathf.Max(top, hit.point.y);
            if (!float.IsNegativeInfinity(top) && top + clearance > at.y) at.y = top + clearance;
            return at - anchor;
        }
        // Cords are boxes along the span, lengthened by one thickness so neighbouring cords
        // overlap at the knot; zero-length spans are skipped.
        void Rope(ProcMesh m, Vector3 a, Vector3 b)
        {
            Vector3 span = b - a;
            if (span.sqrMagnitude < 1e-6f) return;
            m.Box(Matrix4x4.TRS((a + b) * 0.5f, Quaternion.LookRotation(span), new Vector3(thick, thick, span.magnitude + thick)));
        }

        Vector3[,] grid = new Vector3[Grid, Grid];
        for (int w = 0; w < Grid; w++)
            for (int b = 0; b < Grid; b++)
            {
                Vector3 at = Conform(Knot(w, b));
                // A non-finite result from Conform falls back to the plain dome position.
                grid[w, b] = Finite(at) ? at : Knot(w, b);
            }

        ProcMesh[] chunks = new ProcMesh[Chunks * Chunks];
        Vector3[] sums = new Vector3[chunks.Length];
        int[] counts = new int[chunks.Length];
        for (int k = 0; k < chunks.Length; k++) chunks[k] = new ProcMesh();
        for (int w = 0; w < Grid; w++)
            for (int b = 0; b < Grid; b++)
            {
                int id = ChunkOf(w, b);
                Vector3 at = grid[w, b];
                sums[id] += at;
                counts[id]++;
                chunks[id].Diamond(Matrix4x4.TRS(at, Quaternion.Euler(0f, 45f, 0f), Vector3.one * thick * 3.2f));
                // Each knot draws cords only to its +w and +b neighbours, so each edge is built
                // once, in the chunk of its starting knot.
                if (w + 1 < Grid) Rope(chunks[id], at, grid[w + 1, b]);
                if (b + 1 < Grid) Rope(chunks[id], at, grid[w, b + 1]);
            }

        // Each chunk's mesh is recentred on its own centre, so torn chunks fall away from where they were.
        for (int k = 0; k < chunks.Length; k++)
        {
            // Vertices were added in net space, so the piece is placed at its knots' average and
            // the mesh is shifted back by the same amount.
            Vector3 centre = counts[k] > 0 ? sums[k] / counts[k] : Vector3.zero;
            Transform piece = Part("Net piece", _rope!, null);
            piece.localPosition = centre;
            piece.GetComponent<MeshFilter>().sharedMesh = Recentered(chunks[k].Build("IHM Net Piece"), centre);
            _pieces.Add(new Piece { T = piece, Rest = centre });
        }

        // Weights at the four corners and the middle of each edge.
        foreach ((int w, int b) in new[] { (0, 0), (0, Grid - 1), (Grid - 1, 0), (Grid - 1, Grid - 1), (0, Grid / 2), (Grid - 1, Grid / 2), (Grid / 2, 0), (Grid / 2, Grid - 1) })
        {
            Vector3 at = grid[w, b];
            // Lifts each sphere by roughly its radius so it sits on the floor rather than half
            // inside it.
            at.y = Mathf.Max(at.y, 0.035f * scale + 0.01f);
            Transform weight = Part("Net weight", _iron!, PrimitiveType.Sphere);
            weight.localPosition = at;
            weight.localScale = Vector3.one * (0.075f * scale + 0.02f);
            _pieces.Add(new Piece { T = weight, Rest = at });
        }

        // Thrown from outside: slightly enlarged and raised, then settling into place.
        transform.localScale = Vector3.one * 1.25f;
        foreach (Piece piece in _pieces) piece.T.localPosition = piece.Rest + Vector3.up * 0.5f;
    }

    /// <summary>
    /// The mesh belongs to this net alone and is freed in OnDestroy by its name.
    /// </summary>
    private static UnityEngine.Mesh Recentered(UnityEngine.Mesh mesh, Vector3 centre)
    {
        Vector3[] v = mesh.vertices;
        for (int k = 0; k < v.Length; k++) v[k] -= centre;
        mesh.vertices = v;
        mesh.RecalculateBounds();
        mesh.hideFlags = HideFlags.DontSave;
        return mesh;
    }

    private Transform Part(string name, Material material, PrimitiveType? primitive)
    {
        GameObject go;
        if (primitive.HasValue)
        {
            go = GameObject.CreatePrimitive(primitive.Value);
            // Weights are visual only; their collider is removed so they are not hit by rays or
            // physics.
            UnityEngine.Object.Destroy(go.GetComponent<Collider>());
            go.name = name;
        }
        else
        {
            go = new GameObject(name);
            go.AddComponent<MeshFilter>();
            go.AddComponent<MeshRenderer>();
        }
        go.transform.SetParent(transform, false);
        Renderer r = go.GetComponent<MeshRenderer>();
        r.sharedMaterial = material;
        // For the local player the net is drawn only as a shadow, on the local-visuals layer.
        r.shadowCastingMode = _localOwner ? UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly : UnityEngine.Rendering.ShadowCastingMode.On;
        r.receiveShadows = true;
        if (_localOwner) go.layer = LayerMask.NameToLayer("PlayerVisualsLocal");
        return go.transform;
    }

    private static Material Lit(string name, Color colour, float smooth, float metal)
    {
        // Marked HideAndDontSave so it is neither shown in the hierarchy nor saved with a scene.
        Material m = new(Shader.Find("Standard")) { name = name, color = colour, hideFlags = HideFlags.HideAndDontSave };
        m.SetFloat("_Glossiness", smooth);
        m.SetFloat("_Metallic", metal);
        return m;
    }

    private void LateUpdate()
    {
        _age += Time.deltaTime;

        // Two phases: while held the net settles and ripples in place; once released it slips off or flies apart.
        if (_end < 0f)
        {
            // Over 0.22 s the lift falls from 0.5 to 0 (at age 0.11 it is 0.25). After that comes
            // a small bounce of up to 0.03 that decays by e^-6 each second.
            float settle = Mathf.Clamp01(_age / 0.22f);
            float ripple = settle < 1f ? (1f - settle) * 0.5f : Mathf.Max(0f, Mathf.Sin((_age - 0.22f) * 18f)) * 0.03f * Mathf.Exp(-(_age - 0.22f) * 6f);
            transform.localScale = Vector3.one * Mathf.Lerp(1.25f, 1f, settle);
            for (int k = 0; k < _pieces.Count; k++)
            {
                Piece piece = _pieces[k];
                // Each piece samples its own row of Perlin noise, so the pieces bob out of step,
                // by up to ±0.0125.
                float along = Mathf.PerlinNoise(Time.time * 3f, k * 1.7f) - 0.5f;
                piece.T.localPosition = piece.Rest + Vector3.up * (ripple + along * 0.025f);
            }
            return;
        }
        float t = _age - _end;
        // Torn nets last 0.7 s and slipping ones 0.45 s after Release.
        float life = _torn ? 0.7f : 0.45f;
        if (t >= life) { Destroy(gameObject); return; }
        float dt = Time.deltaTime;
        foreach (Piece piece in _pieces)
        {
            // A slipping net falls at a fifth of gravity, so it slides rather than drops.
            piece.Velocity += Physics.gravity * dt * (_torn ? 1f : 0.2f);
            piece.T.localPosition += piece.Velocity * dt;
            piece.T.localRotation *= Quaternion.Euler(piece.Spin * dt);
            // Chunks restart from scale 1 each frame, while weights scale from their current size.
            piece.T.localScale = (piece.T.name == "Net weight" ? piece.T.localScale : Vector3.one) * (_torn ? 1f : Mathf.Lerp(1f, 0.97f, t / life));
        }
        if (!_torn) transform.localScale = Vector3.one * Mathf.Lerp(1f, 0.92f, t / life);
        if (t > life * 0.6f)
        {
            // Fade covers the last 40% of life. With life 0.7 it starts at 0.42, and at 0.56
            // chunks are at half scale; weights keep their size.
            float fade = Mathf.Clamp01(1f - (t - life * 0.6f) / (life * 0.4f));
            foreach (Piece piece in _pieces)
                if (piece.T.name != "Net weight") piece.T.localScale = Vector3.one * fade;
        }
    }

    /// <summary>
    /// Only per-net meshes carry this name; the weights use the built-in sphere mesh and are left
    /// alone.
    /// </summary>
    private void OnDestroy()
    {
        foreach (Piece piece in _pieces)
        {
            if (piece.T == null) continue;
            MeshFilter filter = piece.T.GetComponent<MeshFilter>();
            if (filter != null && filter.sharedMesh != null && filter.sharedMesh.name == "IHM Net Piece") Destroy(filter.sharedMesh);
        }
    }

    /// <summary>
    /// Rest is the settled offset from the net's origin; Velocity and Spin are used only after
    /// Release.
    /// </summary>
    private sealed class Piece
    {
        public Transform T = null!;
        public Vector3 Rest;
        public Vector3 Velocity;
        public Vector3 Spin;
    }
}
