using System.Collections.Generic;
using UnityEngine;

namespace IncreaseHardMod.Visuals;

/// <summary>Small mesh builder for procedural decorations.</summary>
internal sealed class ProcMesh
{
    private readonly List<Vector3> _v = new();
    private readonly List<int> _t = new();

    private void Tri(Vector3 a, Vector3 b, Vector3 c)
    {
        // Every triangle has its own three vertices, so normals come out flat per face.
        int i = _v.Count;
        _v.Add(a); _v.Add(b); _v.Add(c);
        _t.Add(i); _t.Add(i + 1); _t.Add(i + 2);
    }

    private void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d) { Tri(a, b, c); Tri(a, c, d); }

    /// <summary>Unit cube scaled and placed by <paramref name="m"/>.</summary>
    internal ProcMesh Box(Matrix4x4 m)
    {
        Vector3 P(float x, float y, float z) => m.MultiplyPoint3x4(new Vector3(x, y, z));
        Quad(P(-.5f, -.5f, .5f), P(.5f, -.5f, .5f), P(.5f, .5f, .5f), P(-.5f, .5f, .5f));
        Quad(P(.5f, -.5f, -.5f), P(-.5f, -.5f, -.5f), P(-.5f, .5f, -.5f), P(.5f, .5f, -.5f));
        Quad(P(.5f, -.5f, .5f), P(.5f, -.5f, -.5f), P(.5f, .5f, -.5f), P(.5f, .5f, .5f));
        Quad(P(-.5f, -.5f, -.5f), P(-.5f, -.5f, .5f), P(-.5f, .5f, .5f), P(-.5f, .5f, -.5f));
        Quad(P(-.5f, .5f, .5f), P(.5f, .5f, .5f), P(.5f, .5f, -.5f), P(-.5f, .5f, -.5f));
        Quad(P(-.5f, -.5f, -.5f), P(.5f, -.5f, -.5f), P(.5f, -.5f, .5f), P(-.5f, -.5f, .5f));
        return this;
    }

    internal ProcMesh Diamond(Matrix4x4 m)
    {
        // Six points at the half-unit distance on each axis, joined into an octahedron.
        Vector3 px = m.MultiplyPoint3x4(new Vector3(.5f, 0, 0)), nx = m.MultiplyPoint3x4(new Vector3(-.5f, 0, 0)), py = m.MultiplyPoint3x4(new Vector3(0, .5f, 0)), ny = m.MultiplyPoint3x4(new Vector3(0, -.5f, 0)), pz = m.MultiplyPoint3x4(new Vector3(0, 0, .5f)), nz = m.MultiplyPoint3x4(new Vector3(0, 0, -.5f));
        Tri(py, pz, px); Tri(py, px, nz); Tri(py, nz, nx); Tri(py, nx, pz);
        Tri(ny, px, pz); Tri(ny, nz, px); Tri(ny, nx, nz); Tri(ny, pz, nx);
        return this;
    }

    /// <summary>
    /// A crystal: a prism of <paramref name="sides"/> sides between two rings, with apexes above and below.
    /// <paramref name="bodyBottom"/> and <paramref name="bodyTop"/> are the heights of the two rings, within the
    /// -0.5..0.5 span between the apexes.
    /// </summary>
    internal ProcMesh Crystal(Matrix4x4 m, int sides = 6, float bodyBottom = -0.3f, float bodyTop = 0.22f)
    {
        // y runs -0.5 (bottom apex)..0.5 (top apex); the rings have radius 0.5.
        Vector3 Ring(int i, float y)
        {
            float a = i * Mathf.PI * 2f / sides;
            return m.MultiplyPoint3x4(new Vector3(Mathf.Cos(a) * 0.5f, y, Mathf.Sin(a) * 0.5f));
        }
        // Clamped before Ring runs, since Ring reads sides on each call.
        sides = Mathf.Max(3, sides);
        Vector3 top = m.MultiplyPoint3x4(new Vector3(0, 0.5f, 0));
        Vector3 bottom = m.MultiplyPoint3x4(new Vector3(0, -0.5f, 0));
        for (int i = 0; i < sides; i++)
        {
            Vector3 bl = Ring(i, bodyBottom), br = Ring(i + 1, bodyBottom);
            Vector3 tl = Ring(i, bodyTop), tr = Ring(i + 1, bodyTop);

            // Side quad between the two rings, then a triangle up to each apex.
            Quad(bl, tl, tr, br);
            Tri(tl, top, tr);
            Tri(br, bottom, bl);
        }
        return this;
    }

    /// <summary>
    /// A chamfered box built from flat faces, so no face is coplanar with its neighbour.
    /// <paramref name="bevel"/> is the face inset, 0.01..0.45.
    /// </summary>
    internal ProcMesh ChamferBox(Matrix4x4 m, float bevel = 0.12f)
    {
        Vector3 V(int axis, float n, float o, float p)
        {
            Vector3 q = Vector3.zero;
            q[axis] = n;
            q[(axis + 1) % 3] = o;
            q[(axis + 2) % 3] = p;
            return q;
        }
        // h is the outer face plane and b the inset edge; bevel 0.12 gives b = 0.38.
        float h = 0.5f, b = 0.5f - Mathf.Clamp(bevel, 0.01f, 0.45f);
        for (int axis = 0; axis < 3; axis++)
            foreach (float side in new[] { -1f, 1f })
            {
                Facet(m, V(axis, side * h, -b, -b), V(axis, side * h, b, -b), V(axis, side * h, b, b), V(axis, side * h, -b, b));

                // A bevel quad along each edge of the face.
                foreach (float edge in new[] { -1f, 1f })
                {
                    Facet(m, V(axis, side * h, edge * b, -b), V(axis, side * h, edge * b, b), V(axis, side * b, edge * h, b), V(axis, side * b, edge * h, -b));

                    // Corner triangles where three bevels meet.
                    if (axis == 0)
                        foreach (float end in new[] { -1f, 1f })
                            Facet(m, new Vector3(side * h, edge * b, end * b), new Vector3(side * b, edge * h, end * b), new Vector3(side * b, edge * b, end * h));
                }
            }
        return this;
    }

    // Winds whatever it is given towards its own outside, so callers do not each have to know which orientation theirs is.
    private void Facet(Matrix4x4 m, params Vector3[] local)
    {
        Vector3 centroid = Vector3.zero;
        foreach (Vector3 p in local) centroid += p;
        // Relies on the box being centred on the origin, so a face's centroid points outward from
        // it.
        if (Vector3.Dot(Vector3.Cross(local[1] - local[0], local[2] - local[0]), centroid) < 0f) System.Array.Reverse(local);
        // Fans a polygon from its first point, so any convex polygon of three or more points
        // works.
        for (int i = 1; i + 1 < local.Length; i++) Tri(m.MultiplyPoint3x4(local[0]), m.MultiplyPoint3x4(local[i]), m.MultiplyPoint3x4(local[i + 1]));
    }

    /// <summary>
    /// Like <see cref="Build(string)"/>, but with UVs projected along each triangle's dominant normal axis, so a
    /// texture tiles evenly over the whole mesh. <paramref name="uvScale"/> is UV units per metre.
    /// </summary>
    internal Mesh Build(string name, float uvScale)
    {
        Mesh mesh = Build(name);
        var uv = new List<Vector2>(_v.Count);
        // Relies on vertices being stored three per triangle, which Tri always does.
        for (int i = 0; i + 2 < _v.Count; i += 3)
        {
            Vector3 normal = Vector3.Cross(_v[i + 1] - _v[i], _v[i + 2] - _v[i]);
            float ax = Mathf.Abs(normal.x), ay = Mathf.Abs(normal.y), az = Mathf.Abs(normal.z);
            for (int k = 0; k < 3; k++)
            {
                Vector3 p = _v[i + k] * uvScale;

                // Project along whichever axis the face points hardest along.
                uv.Add(ax >= ay && ax >= az ? new Vector2(p.z, p.y)
                    : ay >= az ? new Vector2(p.x, p.z)
                    : new Vector2(p.x, p.y));
            }
        }
        mesh.SetUVs(0, uv);
        return mesh;
    }

    internal Mesh Build(string name)
    {
        Mesh m = new() { name = name };
        m.SetVertices(_v);
        m.SetTriangles(_t, 0);
        m.RecalculateNormals();
        m.RecalculateBounds();
        return m;
    }

    /// <summary>Builds a matrix from a position, Euler angles and a size.</summary>
    internal static Matrix4x4 TRS(Vector3 position, Vector3 euler, Vector3 size)
        => Matrix4x4.TRS(position, Quaternion.Euler(euler), size);

    /// <summary>Unit quad in the XY plane.</summary>
    internal static Mesh UnitQuad(string name)
    {
        Mesh m = new() { name = name };
        m.vertices = new[] { new Vector3(-.5f, -.5f, 0), new Vector3(.5f, -.5f, 0), new Vector3(.5f, .5f, 0), new Vector3(-.5f, .5f, 0) };
        m.uv = new[] { Vector2.zero, Vector2.right, Vector2.one, Vector2.up };
        // Wound so the face is seen from negative z.
        m.triangles = new[] { 0, 2, 1, 0, 3, 2 };
        m.RecalculateNormals();
        m.RecalculateBounds();
        return m;
    }
}
