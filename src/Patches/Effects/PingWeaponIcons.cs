/*
 * Builds and caches one white alpha-mask texture per weapon kind by sampling a shape test over a
 * 192x96 grid. Get picks one of the shape functions, each a union of the primitive tests below in
 * pixel coordinates, and sets each pixel's alpha from how many of nine sub-pixel samples land
 * inside. Each kind is built once and then reused, unless its texture has been destroyed, in which
 * case the next call rebuilds it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace IncreaseHardMod.Patches.Effects;

/// <summary>
/// A silhouette per kind of weapon, 192x96 RGBA32, white with an alpha mask and 3x3
/// supersampled.
/// </summary>
internal static class PingWeaponIcons
{
    private const int W = 192, H = 96;
    private static readonly Dictionary<WeaponKind, Texture2D> Cache = new();

    internal static Texture2D Get(WeaponKind kind)
    {
        // None is mapped before the cache lookup, so None and Gun share one cache entry and one
        // pistol texture.
        if (kind == WeaponKind.None) kind = WeaponKind.Gun;
        // The != null check is Unity's destroyed-object test, so a texture destroyed elsewhere is
        // rebuilt and overwrites its entry.
        if (Cache.TryGetValue(kind, out Texture2D existing) && existing != null) return existing;

        // Any kind not listed, Gun included, falls through to Pistol.
        System.Func<float, float, bool> sdf = kind switch
        {
            WeaponKind.Melee   => Blade,
            WeaponKind.Grenade => Grenade,
            WeaponKind.Upgrade => Upgrade,
            WeaponKind.Drone   => Drone,
            _                  => Pistol
        };

        Color32[] pixels = new Color32[W * H];
        for (int y = 0; y < H; y++)
        {
            for (int x = 0; x < W; x++)
            {
                int hit = 0;
                // Samples sit at the centres of a 3x3 sub-grid, so pixel x=10 is sampled at about
                // 10.17, 10.5 and 10.83. Alpha uses integer division: 9 hits give 255, 4 hits give
                // 1020/9 = 113.
                for (int sy = 0; sy < 3; sy++)
                    for (int sx = 0; sx < 3; sx++)
                        if (sdf(x + (sx + 0.5f) / 3f, y + (sy + 0.5f) / 3f)) hit++;
                // SetPixels32 takes row 0 as the bottom row, so shape y coordinates run upward in
                // the finished icon.
                pixels[y * W + x] = new Color32(255, 255, 255, (byte)(hit * 255 / 9));
            }
        }

        Texture2D tex = new(W, H, TextureFormat.RGBA32, false)
        {
            name = "IHM Ping Icon " + kind,
            filterMode = FilterMode.Bilinear,
            wrapMode = TextureWrapMode.Clamp,
            hideFlags = HideFlags.HideAndDontSave
        };
        tex.SetPixels32(pixels);
        // The upload builds no mipmaps and marks the texture no longer readable, so its pixels
        // cannot be read back or edited afterwards.
        tex.Apply(false, true);
        return Cache[kind] = tex;
    }

    // ---------------- Primitives (icon pixel space) ----------------

    private static bool Box(float x, float y, float x0, float y0, float x1, float y1, float r = 0f)
    {
        // With r set, the point is clamped to the rectangle shrunk by r, and corner points farther
        // than r from it are dropped. For the slide, (28, 54) clamps to (32, 58), and 16+16=32 is
        // more than 16, so that corner is cut.
        float cx = Mathf.Clamp(x, x0 + r, x1 - r), cy = Mathf.Clamp(y, y0 + r, y1 - r);
        return x >= x0 && x <= x1 && y >= y0 && y <= y1
               && (r <= 0f || (x - cx) * (x - cx) + (y - cy) * (y - cy) <= r * r);
    }

    private static bool Disc(float x, float y, float cx, float cy, float r)
        => (x - cx) * (x - cx) + (y - cy) * (y - cy) <= r * r;

    private static bool Ring(float x, float y, float cx, float cy, float r, float t)
    {
        // True on a band of width t just inside radius r.
        float d = Mathf.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy));
        return d <= r && d >= r - t;
    }

    private static bool Capsule(float x, float y, Vector2 a, Vector2 b, float r)
    {
        var p = new Vector2(x, y);
        var ab = b - a;
        // Projects the point onto segment a-b, clamping to the ends, then tests its distance to
        // that nearest point.
        float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / ab.sqrMagnitude);
        return (p - (a + ab * t)).sqrMagnitude <= r * r;
    }

    private static bool Poly(float x, float y, params Vector2[] v)
    {
        bool inside = false;
        // Even-odd crossing test: each edge that straddles the point's y and lies to the right of
        // x flips inside, so either winding order works.
        for (int i = 0, j = v.Length - 1; i < v.Length; j = i++)
            if (v[i].y > y != v[j].y > y && x < (v[j].x - v[i].x) * (y - v[i].y) / (v[j].y - v[i].y) + v[i].x)
                inside = !inside;
        return inside;
    }

    // ---------------- Shapes ----------------

    /// <summary>Side profile: slide with sights, grip, trigger guard and trigger.</summary>
    private static bool Pistol(float x, float y)
    {
        return Box(x, y, 28f, 54f, 168f, 76f, 4f)   // slide
               || Box(x, y, 160f, 58f, 174f, 70f, 2f) // front sight lug
               || Box(x, y, 40f, 76f, 60f, 80f)       // rear notch
               || Box(x, y, 150f, 76f, 158f, 80f)
               || Poly(x, y, new Vector2(34f, 56f), new Vector2(76f, 56f),
                      new Vector2(64f, 8f), new Vector2(26f, 12f))
               || (Ring(x, y, 92f, 50f, 18f, 6f) && y < 54f && x > 76f)            // trigger guard
               || Capsule(x, y, new Vector2(90f, 54f), new Vector2(86f, 40f), 3f); // trigger
    }

    /// <summary>Quillion hilt, diagonal blade, pommel.</summary>
    private static bool Blade(float x, float y)
    {
        return Poly(x, y, new Vector2(70f, 30f), new Vector2(160f, 76f),
                   new Vector2(182f, 88f), new Vector2(166f, 66f), new Vector2(78f, 20f))
               || Capsule(x, y, new Vector2(56f, 42f), new Vector2(86f, 10f), 5.5f)
               || Capsule(x, y, new Vector2(70f, 24f), new Vector2(40f, 10f), 6f)
               || Disc(x, y, 34f, 8f, 8f);
    }

    /// <summary>Hand bomb with pin, fuse and lever.</summary>
    private static bool Grenade(float x, float y)
    {
        // Ellipse with radii 30 by 34; the two thin strips below cut a cross of grooves into it.
        float dx = (x - 92f) / 30f, dy = (y - 38f) / 34f;
        bool body = dx * dx + dy * dy <= 1f
                    && !(Mathf.Abs(y - 38f) < 2f && Mathf.Abs(x - 92f) < 24f)  // equator
                    && !(Mathf.Abs(x - 92f) < 2f && Mathf.Abs(y - 38f) < 28f); // meridian
        return body
               || Box(x, y, 80f, 68f, 104f, 80f, 3f)            // fuse
               || Capsule(x, y, new Vector2(104f, 78f), new Vector2(126f, 46f), 4.5f) // lever
               || Ring(x, y, 66f, 82f, 11f, 4f);                // pin ring
    }

    /// <summary>Thick up-chevron with two stacked fainter ones.</summary>
    private static bool Upgrade(float x, float y)
    {
        return Poly(x, y, new Vector2(70f, 58f), new Vector2(96f, 90f), new Vector2(122f, 58f),
                   new Vector2(106f, 58f), new Vector2(106f, 6f), new Vector2(86f, 6f), new Vector2(86f, 58f))
               || Chevron(x, y, 148f, 66f) || Chevron(x, y, 148f, 40f)
               || Chevron(x, y, 44f, 66f) || Chevron(x, y, 44f, 40f);
    }

    private static bool Chevron(float x, float y, float cx, float cy)
        => Capsule(x, y, new Vector2(cx - 14f, cy - 8f), new Vector2(cx, cy + 6f), 4.5f)
           || Capsule(x, y, new Vector2(cx, cy + 6f), new Vector2(cx + 14f, cy - 8f), 4.5f);

    /// <summary>Quad drone: cross arms, four rings, small body.</summary>
    private static bool Drone(float x, float y)
    {
        var centre = new Vector2(96f, 46f);
        if (Box(x, y, 78f, 34f, 114f, 58f, 8f)) return true;
        foreach (var r in new[] { new Vector2(52f, 72f), new Vector2(140f, 72f),
                                  new Vector2(52f, 20f), new Vector2(140f, 20f) })
        {
            // Each rotor joins the body with a capsule arm, then adds a ring and a hub disc at its
            // centre.
            if (Capsule(x, y, centre, r, 4f) || Ring(x, y, r.x, r.y, 18f, 5f) || Disc(x, y, r.x, r.y, 4f))
                return true;
        }
        return false;
    }
}
