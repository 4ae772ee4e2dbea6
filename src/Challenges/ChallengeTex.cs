using UnityEngine;

namespace IncreaseHardMod.Challenges;

/// <summary>
/// The arenas' tileable textures, generated once per process from seeded noise and cached, so every
/// later use reuses the same textures. Each is 128x128 pixels.
/// </summary>
internal static class ChallengeTex
{
    static Texture2D _stone;
    static Texture2D _wood;
    static Texture2D _slate;
    static Texture2D _metal;
    static Texture2D _target;

    const int N = 128;

    /// <summary>Fractal Perlin noise, summed over octaves of halving amplitude and doubling frequency.</summary>
    static float Noise(float x, float y, int octaves, int seed)
    {
        var sum = 0f;
        var amp = 0.5f;
        var freq = 1f;
        for (var o = 0; o < octaves; o++)
        {
            // The seed shifts the sample window, so different seeds read different areas of one
            // Perlin field.
            sum += amp * Mathf.PerlinNoise(x * freq + seed * 17.3f, y * freq + seed * 9.1f);
            // Amplitudes 0.5, 0.25, ... sum below 1, so with PerlinNoise in about 0..1 the result
            // stays below 1.
            amp *= 0.5f;
            freq *= 2f;
        }

        return sum;
    }

    static float Tile(float u, float v, float scale, int octaves, int seed) =>
        TileStretched(u, v, scale, scale, octaves, seed);

    /// <summary>As Tile, but with separate noise scales along u and v.</summary>
    static float TileStretched(float u, float v, float scaleU, float scaleV, int octaves, int seed)
    {
        // Blending samples offset by one texture width and height makes the left and right, top
        // and bottom edges match, so the texture tiles under Repeat wrapping.
        var a = Noise(u * scaleU, v * scaleV, octaves, seed);
        var b = Noise((u - 1f) * scaleU, v * scaleV, octaves, seed);
        var c = Noise(u * scaleU, (v - 1f) * scaleV, octaves, seed);
        var d = Noise((u - 1f) * scaleU, (v - 1f) * scaleV, octaves, seed);
        return Mathf.Lerp(Mathf.Lerp(a, b, u), Mathf.Lerp(c, d, u), v);
    }

    static Texture2D Make(string name, System.Func<float, float, Color> pixel)
    {
        // Mipmaps are on so the small texture stays smooth when tiled far away.
        var tex = new Texture2D(N, N, TextureFormat.RGBA32, true) { name = "IHM " + name };
        tex.wrapMode = TextureWrapMode.Repeat;
        tex.filterMode = FilterMode.Bilinear;
        tex.hideFlags = HideFlags.HideAndDontSave;
        var pixels = new Color[N * N];
        for (var y = 0; y < N; y++)
            for (var x = 0; x < N; x++)
                pixels[y * N + x] = pixel(x / (float)N, y / (float)N);
        tex.SetPixels(pixels);
        // Uploads with mipmaps and then marks the texture non-readable, freeing its CPU copy;
        // later SetPixels would fail.
        tex.Apply(true, true);
        return tex;
    }

    /// <summary>Mottled stone with faint dark seams.</summary>
    internal static Texture2D Stone => _stone ??= Make("stone",
        (u, v) =>
        {
            var grain = Tile(u, v, 6f, 4, 1);
            // Seams sit only where the second noise is within 0.018 of 0.5, giving thin dark lines
            // at 55% brightness.
            var seam = Mathf.Abs(Tile(u, v, 3f, 3, 2) - 0.5f) < 0.018f ? 0.55f : 1f;
            var c = Mathf.Lerp(0.45f, 0.8f, grain) * seam;
            return new Color(c, c * 0.97f, c * 0.93f);
        });

    /// <summary>Timber: wavy grain bands with knots.</summary>
    internal static Texture2D Wood => _wood ??= Make("wood",
        (u, v) =>
        {
            var grain = 0.5f + 0.5f * Mathf.Sin((v * 22f + Tile(u, v, 4f, 3, 3) * 6f) * Mathf.PI);
            var knot = Tile(u, v, 8f, 3, 4);
            var c = Mathf.Lerp(0.55f, 0.9f, grain * 0.6f + knot * 0.4f);
            return new Color(c, c * 0.78f, c * 0.55f);
        });

    /// <summary>Blue-grey stone in mortared courses.</summary>
    internal static Texture2D Slate => _slate ??= Make("slate",
        (u, v) =>
        {
            // The bottom 8% of each of six courses is mortar, darkened to 60%.
            var mortar = Mathf.Repeat(v * 6f, 1f) < 0.08f ? 0.6f : 1f;
            var rock = Mathf.Lerp(0.45f, 0.7f, Tile(u, v, 9f, 3, 5)) * mortar;
            return new Color(rock * 0.82f, rock * 0.9f, rock);
        });

    /// <summary>Streaked grey metal plate with rusty brown blooms.</summary>
    internal static Texture2D Metal => _metal ??= Make("metal",
        (u, v) =>
        {
            // Stretching u and squashing v draws the noise out into horizontal streaks.
            var plate = TileStretched(u, v, 6f * 4f, 6f * 0.25f, 2, 6);
            var bloom = Mathf.Clamp01((Tile(u, v, 5f, 3, 7) - 0.55f) * 4f);
            var grey = Mathf.Lerp(0.5f, 0.75f, plate);
            return Color.Lerp(new Color(grey, grey, grey * 1.03f), new Color(0.45f, 0.28f, 0.16f), bloom * 0.6f);
        });

    /// <summary>A weathered target face: alternating red and cream rings inside a brown rim.</summary>
    internal static Texture2D TargetFace => _target ??= Make("target",
        (u, v) =>
        {
            var dx = u - 0.5f;
            var dy = v - 0.5f;
            // r is 0 at the centre and 1 at the edge midpoints; corners reach about 1.41 and fall
            // in the rim colour.
            var r = Mathf.Sqrt(dx * dx + dy * dy) * 2f;
            var red = new Color(0.72f, 0.12f, 0.1f);
            var cream = new Color(0.88f, 0.84f, 0.74f);
            var rim = new Color(0.5f, 0.36f, 0.22f);
            var band = r < 0.16f ? red : r < 0.34f ? cream : r < 0.52f ? red : r < 0.72f ? cream : r < 0.9f ? red : rim;
            var weather = Tile(u, v, 10f, 3, 8);
            // Only noise above 0.6 darkens the face, reaching 55% brightness at about 0.93.
            return Color.Lerp(band, band * 0.55f, Mathf.Clamp01((weather - 0.6f) * 3f));
        });
}
