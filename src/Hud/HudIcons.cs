using System;
using System.Collections.Generic;
using UnityEngine;

namespace IncreaseHardMod.Hud;

// White silhouette glyphs for native REPO HUD labels. TMP renders pure white atlas pixels
// with the label colour, so a white shape with coverage alpha becomes a crisp tinted vector
// of exactly that shape - a true drawn glyph, not a stand-in letter.
internal static class HudIcons
{
    private static readonly Dictionary<string, Sprite> Cache = new(StringComparer.Ordinal);

    internal static Sprite Shield => Silhouette("shield", ShieldInside, 128);

    internal static Sprite Pointer => Silhouette("pointer", PointerInside, 64);

    // 3x3 stratified supersampling gives fractional alpha coverage, so edges read smooth at
    // native glyph size instead of aliasing in hard square steps.
    internal static Sprite Silhouette(string name, Func<float, float, bool> inside, int size = 128)
    {
        // The cache is keyed by name alone, so a later call with the same name but another shape
        // or size gets the first sprite; a destroyed sprite compares equal to null and is rebuilt.
        if (Cache.TryGetValue(name, out Sprite? cached) && cached != null) return cached;
        var pixels = new Color32[size * size];
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                int hits = 0;
                for (int sy = 0; sy < 3; sy++)
                    for (int sx = 0; sx < 3; sx++)
                        // u in [-1,1] across, v in [0,1] growing with the row; sample centres of the 3x3 sub-grid.
                        if (inside((x + (sx + 0.5f) / 3f) / size * 2f - 1f, 1f - (y + (sy + 0.5f) / 3f) / size))
                            hits++;
                // Coverage of 0..9 sub-samples maps to alpha 0..255, e.g. 5 hits gives 5*255/9 =
                // 141.
                pixels[y * size + x] = new Color32(255, 255, 255, (byte)(hits * 255 / 9));
            }

        var texture = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = "IHM HUD icon " + name };
        texture.filterMode = FilterMode.Bilinear;
        texture.wrapMode = TextureWrapMode.Clamp;
        // HideAndDontSave keeps the texture alive across scene loads; only the cache refers to it
        // afterwards.
        texture.hideFlags = HideFlags.HideAndDontSave;
        texture.SetPixels32(pixels);
        // Passing true as the second argument releases the CPU copy, so the pixels cannot be read
        // or edited after this.
        texture.Apply(false, true);
        var sprite = Sprite.Create(texture, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f);
        sprite.hideFlags = HideFlags.HideAndDontSave;
        Cache[name] = sprite;
        return sprite;
    }

    // A shield: full width over the first half of its height, then an elliptic taper to a
    // point, with a slightly curved edge at the wide end.
    private static bool ShieldInside(float u, float v)
    {
        if (v < 0.08f || v > 0.94f) return false;
        // t runs 0..1 over the drawn band v 0.08..0.94; past t 0.5 the half width follows a
        // quarter ellipse, e.g. t 0.75 gives 0.78*sqrt(0.75) = 0.68.
        float t = (v - 0.08f) / 0.86f;
        float halfWidth = t < 0.5f ? 0.78f : 0.78f * Mathf.Sqrt(Mathf.Max(0f, 1f - Mathf.Pow((t - 0.5f) / 0.5f, 2f)));
        // At u 0 the lower edge rises by 0.04 and at |u| 1 it does not rise at all, which bends
        // the wide end.
        float curve = 0.04f * (1f - u * u);
        return Mathf.Abs(u) <= halfWidth && v >= 0.08f + curve;
    }

    // A cursor arrow: a triangular head joined by a round-capped tail stroke (every point
    // closer than the radius to the tail segment).
    private static bool PointerInside(float u, float v)
    {
        float x = (u + 1f) / 2f;
        bool arrow = InTriangle(x, v, 0.06f, 0.04f, 0.06f, 0.78f, 0.62f, 0.58f);
        float x0 = 0.2f, y0 = 0.55f, x1 = 0.42f, y1 = 0.95f, r = 0.09f;
        float dx = x1 - x0, dy = y1 - y0;
        // Projects the point onto the tail segment and clamps it to the ends, so both ends get
        // round caps.
        float t = Mathf.Clamp01(((x - x0) * dx + (v - y0) * dy) / (dx * dx + dy * dy));
        float ex = x0 + t * dx - x, ey = y0 + t * dy - v;
        return arrow || ex * ex + ey * ey < r * r;
    }

    private static bool InTriangle(float x, float y, float ax, float ay, float bx, float by, float cx, float cy)
    {
        float d1 = (x - bx) * (ay - by) - (ax - bx) * (y - by);
        float d2 = (x - cx) * (by - cy) - (bx - cx) * (y - cy);
        float d3 = (x - ax) * (cy - ay) - (cx - ax) * (y - ay);
        // True when all three edge signs agree, whichever winding the corners have; a point on an
        // edge counts as inside.
        return !((d1 < 0) || (d2 < 0) || (d3 < 0)) || !((d1 > 0) || (d2 > 0) || (d3 > 0));
    }
}
