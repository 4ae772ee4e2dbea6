/*
 * Paints a full-screen tinted border texture for each player condition and hands out a matching
 * icon shape. Frame fills a 480×270 Color32 buffer that starts fully transparent, sends it to one
 * painter chosen by the condition, uploads the result and keeps it in the Frames cache, so each
 * condition is painted at most once while its texture survives. Most painters first lay down a
 * noisy edge wash with Put, which overwrites, and then add details with Max or Over, so the wash
 * has to come first. Icon pairs each condition with one of the shape predicates near the end and
 * passes it to HudIcons.Silhouette without caching. All randomness comes from fixed seeds, so the
 * art comes out the same on every run.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace IncreaseHardMod.Hud;

/// <summary>
/// Debuff textures are painted procedurally at fixed resolution, then baked once and cached.
/// This keeps the art independent from the screen size.
/// </summary>
internal static class HudScreenArt
{
    /// <summary>
    /// Canvas size in pixels. Fixed offsets such as the Net corner brackets at 9 and 470 or the
    /// Toxic stripe rows 54 to 215 are written for these values, while Edge and CornerBump measure
    /// in units of H.
    /// </summary>
    private const int W = 480, H = 270;
    /// <summary>
    /// One texture per condition, filled lazily by Frame and never removed here.
    /// </summary>
    private static readonly Dictionary<PlayerCondition, Texture2D> Frames = new();

    /// <summary>
    /// Returns the cached texture for the condition, or paints, uploads and caches a new one.
    /// </summary>
    internal static Texture2D Frame(PlayerCondition condition)
    {
        // The null test uses Unity's overloaded equality, so a cached texture that has been
        // destroyed counts as missing and is repainted, replacing the stale entry.
        if (Frames.TryGetValue(condition, out var cached) && cached != null) return cached;

        // A new array is zeroed, meaning transparent black, and painters rely on that: pixels they
        // skip stay invisible. The index is y * W + x, with row 0 at the bottom of the texture, as
        // SetPixels32 expects.
        var px = new Color32[W * H];
        // Electrified is drawn by Levitation and Slowed by Stare; any condition without a case
        // gets the Sleepy art.
        switch (condition)
        {
            case PlayerCondition.Frozen: Frost(px); break;
            case PlayerCondition.Poisoned: Toxic(px); break;
            case PlayerCondition.Netted: Net(px); break;
            case PlayerCondition.Shocked: Electric(px); break;
            case PlayerCondition.Electrified: Levitation(px); break;
            case PlayerCondition.Venom: Venom(px); break;
            case PlayerCondition.Burning: Fire(px); break;
            case PlayerCondition.Bleeding: Blood(px); break;
            case PlayerCondition.Constricted: Coils(px); break;
            case PlayerCondition.Petrified: Stone(px); break;
            case PlayerCondition.Slowed: Stare(px); break;
            case PlayerCondition.Dragged: Drag(px); break;
            case PlayerCondition.Seized: Hands(px); break;
            default: Sleepy(px); break;
        }

        // The false argument turns mipmaps off. Bilinear filtering smooths the art when it is
        // drawn at another size, and Clamp keeps opposite borders from bleeding into each other.
        // HideAndDontSave keeps the texture out of the hierarchy, out of saves and out of
        // unused-asset unloading.
        var tex = new Texture2D(W, H, TextureFormat.RGBA32, false)
        {
            name = "IHM condition frame " + condition,
            filterMode = FilterMode.Bilinear,
            wrapMode = TextureWrapMode.Clamp,
            hideFlags = HideFlags.HideAndDontSave,
        };
        // The array length matches W * H, which the texture size requires.
        tex.SetPixels32(px);
        tex.Apply(false, true); // bake to GPU, release the CPU-side copy
        // Apply made the texture non-readable, so its pixels cannot be read back or edited;
        // painting again always means a new texture.
        Frames[condition] = tex;
        return tex;
    }

    /// <summary>
    /// Unlisted conditions fall back to the moon shape, as Frame falls back to Sleepy. Unlike
    /// Frame, nothing is cached here.
    /// </summary>
    internal static Sprite Icon(PlayerCondition condition) => condition switch
    {
        PlayerCondition.Frozen => HudIcons.Silhouette("snowflake", Snowflake, 128),
        PlayerCondition.Poisoned => HudIcons.Silhouette("biohazard", Biohazard, 128),
        PlayerCondition.Netted => HudIcons.Silhouette("net", NetIcon, 128),
        PlayerCondition.Shocked => HudIcons.Silhouette("bolt", BoltIcon, 128),
        PlayerCondition.Electrified => HudIcons.Silhouette("charged orb", ChargedOrb, 128),
        PlayerCondition.Venom => HudIcons.Silhouette("fangs", Fangs, 128),
        PlayerCondition.Burning => HudIcons.Silhouette("flame", Flame, 128),
        PlayerCondition.Bleeding => HudIcons.Silhouette("blood drops", Drop, 128),
        PlayerCondition.Constricted => HudIcons.Silhouette("wrapped", Coil, 128),
        PlayerCondition.Petrified => HudIcons.Silhouette("statue", StoneIcon, 128),
        PlayerCondition.Slowed => HudIcons.Silhouette("slit eye", EyeIcon, 128),
        PlayerCondition.Dragged => HudIcons.Silhouette("bull head", Horns, 128),
        PlayerCondition.Seized => HudIcons.Silhouette("twins", TwinsIcon, 128),
        _ => HudIcons.Silhouette("moon", Moon, 128),
    };

    // Distance to the nearest edge in screen heights: 0 at the border, about 0.5 at the center.
    private static float Edge(int x, int y) => Math.Min(Math.Min(x, W - 1 - x), Math.Min(y, H - 1 - y)) / (float)H;

    // Extra reach into the corners: a round radial falloff is large where a rectangle is thin,
    // so the diagonals need their own bump.
    private static float CornerBump(int x, int y, float reach)
    {
        // dx and dy are distances to the nearest vertical and horizontal border, so all four
        // corners fold onto one case.
        var dx = Math.Min(x, W - 1 - x);
        var dy = Math.Min(y, H - 1 - y);
        var diag = Mathf.Sqrt(dx * dx + dy * dy);
        // The bump is 1 on a corner pixel and reaches 0 at a distance of reach * H. Example with
        // reach 0.55 (148.5 px): pixel (30, 40) has diag 50, giving 1 - 50/148.5 ≈ 0.66. Halfway
        // along a long side dy alone is 134, so the bump there is small but not always zero.
        return Clamp01(1f - diag / (reach * H));
    }

    // Noisy washes that cover the edges and fade toward the middle.
    private static void Haze(Color32[] px, Color dark, Color bright, int seed, float reach, float strength, float corner = 2.6f)
    {
        // Writes every pixel through Put, replacing whatever is there, so a painter must call Haze
        // before its detail passes. reach is in Edge units, strength scales the result and corner
        // scales how far the corner bump reaches.
        for (var y = 0; y < H; y++)
        {
            for (var x = 0; x < W; x++)
            {
                // Noise at a 30-pixel scale drives the wobble of the wash's inner boundary as well
                // as its color and density.
                var n = Fbm(x / 30f, y / 30f, seed);
                // Smooth with edge0 = reach and edge1 = 0 gives 1 at the border and 0 once Edge
                // reaches reach, and the noise moves that boundary by up to 0.03. Example: reach
                // 0.17, Edge 0.085 and n = 0.5 give t = 0.5 and m = 0.5.
                var m = Smooth(reach, 0f, Edge(x, y) - 0.06f * (n - 0.5f));
                // Taking the larger value keeps the corners filled where the straight falloff has
                // already died out; the power 1.8 sharpens the bump.
                m = Math.Max(m, Mathf.Pow(CornerBump(x, y, reach * corner), 1.8f) * 0.9f);
                // Alpha runs from 55% of m * strength at n = 0 up to the full value at n = 1, so
                // the darker parts of the noise are also thinner.
                Put(px, x, y, Color.Lerp(dark, bright, n), m * strength * (0.55f + 0.45f * n));
            }
        }
    }

    /// <summary>
    /// Fire border: an orange wash, flame tongues rising from the bottom rows and scattered embers.
    /// </summary>
    private static void Fire(Color32[] px)
    {
        var low = new Color(0.75f, 0.12f, 0.02f);
        var mid = new Color(1f, 0.45f, 0.05f);
        var high = new Color(1f, 0.86f, 0.38f);
        Haze(px, low, mid, 51, 0.17f, 0.60f);

        // Flames lick up from the bottom edge. Their height wanders slowly in x, and the
        // flame color ramps from deep red to orange to pale yellow toward its tip.
        for (var x = 0; x < W; x++)
        {
            // height is a fraction of H, about 0.04 to 0.34 because Fbm stays within 0..1. The row
            // loop's bound of 0.45 * H therefore always reaches past the tallest tongue.
            var height = 0.09f + 0.20f * Fbm(x / 13f, 0f, 52) + 0.05f * Mathf.Sin(x * 0.21f);
            for (var y = 0; y < H * 0.45f; y++)
            {
                // t is 1 on the bottom row and 0 at the flame tip, with some noise on the tip
                // line. Example: with height 0.2 and y = 27, ignoring the noise, y/H = 0.1 and t =
                // 0.5, so the color is exactly mid and alpha is 0.65.
                var t = 1f - (y / (float)H + 0.035f * (Fbm(x / 9f, y / 12f, 53) - 0.5f)) / height;
                if (t <= 0f) continue;
                var c = t < 0.5f ? Color.Lerp(low, mid, t * 2f) : Color.Lerp(mid, high, (t - 0.5f) * 2f);
                // Max keeps the wash wherever it is already more opaque than the flame.
                Max(px, x, y, c, 0.35f + 0.6f * Clamp01(t));
            }
        }

        // A few embers in the lower part of the screen.
        var embers = new System.Random(54);
        // 46 counts tries, not embers: the Edge test below drops any ember more than 54 pixels
        // from every border.
        for (var i = 0; i < 46; i++)
        {
            var ex = embers.Next(W);
            // Embers start in the lower three quarters of the rows, row 0 being the bottom.
            var ey = embers.Next((int)(H * 0.75f));
            if (Edge(ex, ey) > 0.20f) continue; // keep them off the content area
            Disc(px, ex, ey, 0.9f + (float)embers.NextDouble(), high, 0.85f);
        }
    }

    // Levitating: the static-charge haze in violet, with streaks rising from the bottom edge.

    private static void Levitation(Color32[] px)
    {
        // Reuses the Electric painter with violet colors and arc seed 43. The haze noise seed
        // inside Electric is fixed, so this haze has the same shape as the Shocked one.
        Electric(px, new Color(0.42f, 0.25f, 1f), new Color(0.86f, 0.78f, 1f), 43);
        var rng = new System.Random(44);
        var star = new Color(0.8f, 0.7f, 1f);
        for (var i = 0; i < 34; i++)
        {
            // Each streak starts on the bottom row and rises 20 to 75 pixels, fading along its
            // length through Streak.
            var x = (float)rng.NextDouble() * W;
            var dy = 20f + (float)rng.NextDouble() * 55f;
            Streak(px, x, 0f, x, dy, star, 0.8f, 1f);
        }
    }

    // Constricted: a dense lattice of diamond coils pressing in from every edge.

    private static void Coils(Color32[] px)
    {
        // Coils writes the border directly with Put instead of calling Haze, so the pattern fully
        // replaces the empty buffer there.
        var dark = new Color(0.07f, 0.2f, 0.05f);
        var body = new Color(0.2f, 0.46f, 0.14f);
        var hi = new Color(0.6f, 0.86f, 0.36f);
        const float rowHeight = 7.2f;
        const float cellWidth = 9f;
        for (var y = 0; y < H; y++)
        {
            for (var x = 0; x < W; x++)
            {
                var e = Edge(x, y);
                // The coil wall wobbles with a second, faster wave so its edges look
                // individually coiled rather than a clean band.
                var band = 0.12f + 0.035f * Mathf.Sin((x + y) * 0.045f) + 0.02f * Mathf.Sin((x - y) * 0.11f);
                // band lies between 0.065 and 0.175 of H; pixels more than 0.06 beyond it stay
                // transparent.
                if (e > band + 0.06f) continue;
                if (e >= band)
                {
                    // A dark fringe on the inner side of the wall, fading toward the middle.
                    Put(px, x, y, dark, 0.75f * (1f - (e - band) / 0.06f));
                    continue;
                }

                // Diamond centers sit on a grid whose rows shift by half a cell.
                var row = Mathf.Floor(y / rowHeight);
                // Odd rows shift by half a cell so that neighboring rows interlock. Example: x =
                // 10 in row 1 (shift 4.5) gives floor(14.5 / 9) = 1 and cx = 1.5 * 9 - 4.5 = 9,
                // with cy = 1.5 * 7.2 = 10.8.
                var shift = ((int)row & 1) == 0 ? 0f : cellWidth / 2f;
                var cx = (Mathf.Floor((x + shift) / cellWidth) + 0.5f) * cellWidth - shift;
                var cy = (row + 0.5f) * rowHeight;
                // Distance from the cell center, scaled so that 1 equals 62% of a cell width.
                var d = Mathf.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy)) / (cellWidth * 0.62f);

                // Away from a scale's center the highlight color takes over.
                var lit = d > 0.8f ? hi : Color.Lerp(body, dark, d);
                // fade is 1 at the screen border and 0 at the inner side of the wall, so the
                // outermost scales are pulled furthest toward dark.
                var fade = 1f - e / band;
                Put(px, x, y, Color.Lerp(lit, dark, fade * 0.55f), 0.93f);
            }
        }
    }

    // Petrified: a rectangular vignette of pale stone.

    private static void Stone(Color32[] px)
    {
        // Stone paints its own wash instead of calling Haze: reach 0.25, a large corner bump and a
        // per-pixel Hash term for grain.
        var dark = new Color(0.2f, 0.19f, 0.18f);
        var body = new Color(0.72f, 0.7f, 0.65f);

        for (var y = 0; y < H; y++)
        {
            for (var x = 0; x < W; x++)
            {
                var n = Fbm(x / 34f, y / 34f, 81);
                var m = Smooth(0.25f, 0f, Edge(x, y) - 0.1f * (n - 0.5f));
                // This corner bump has no 0.9 factor, so corner pixels reach the full 0.90 alpha.
                m = Math.Max(m, Mathf.Pow(CornerBump(x, y, 0.72f), 1.5f));
                // Three quarters of the tone follows the smooth noise and one quarter follows the
                // per-pixel hash, which gives a speckled grain.
                Put(px, x, y, Color.Lerp(dark, body, n * 0.75f + Hash(x, y, 82) * 0.25f), m * 0.90f);
            }
        }

        // Fracture lines crawling inward from the edges.
        var rng = new System.Random(83);
        // over = true makes the cracks blend with Over. The stone is up to 0.90 opaque and crack
        // alpha starts at 0.85, so Max would drop most crack pixels.
        for (var i = 0; i < 24; i++) Crack(px, rng, new Color(0.05f, 0.05f, 0.05f), 14, 6f, true);
    }

    // Bleeding: an arterial wash of darker red inset from the edges, with thick hanging
    // drips along the top.

    private static void Blood(Color32[] px)
    {
        var dark = new Color(0.3f, 0f, 0f);
        var red = new Color(0.78f, 0.03f, 0.03f);

        // Haze runs first because it overwrites; the drips, runs and clots are added with Max.
        Haze(px, dark, red, 61, 0.18f, 0.7f);

        // Wide drips hanging off the top edge but staying connected overall.
        var rng = new System.Random(62);
        for (var x = 0; x < W; x++)
        {
            // The int cast truncates toward zero, so the sine sum of -3.5..3.5 becomes -3..3 and a
            // column gets 0 to 6 rows. Example: x = 0 gives 0 + 1.5 * sin(2) ≈ 1.36, which
            // truncates to 1, so 4 rows.
            var dripLength = 3 + (int)(2f * Mathf.Sin(x * 0.07f) + 1.5f * Mathf.Sin(x * 0.19f + 2f));
            // H - 1 - d counts down from the top row, since row 0 is the bottom.
            for (var d = 0; d < dripLength; d++) Max(px, x, H - 1 - d, red, 0.95f);
        }

        // Longer runs hanging from the top edge, each ending in a drop.
        for (var n = 0; n < 15; n++)
        {
            // Runs and clots share one Random(62), so adding or removing a draw here moves every
            // later run and clot.
            var x0 = (float)rng.NextDouble() * W;
            // wobble is the run's half-width, 1.6 to 4 pixels, and length is 14 to 87 rows.
            var wobble = 1.6f + (float)rng.NextDouble() * 2.4f;
            var length = 14 + rng.Next(74);
            for (var i = 0; i < length; i++)
            {
                // The run narrows to half its width at its lower end.
                var w = wobble * (1f - i / (float)length * 0.5f);
                // Columns left or right of the canvas are dropped by Max.
                for (var dx = (int)(x0 - w); dx <= (int)(x0 + w); dx++) Max(px, dx, H - 1 - i, red, 0.93f);
            }
            // The drop is centered one row below the run's end, with a radius of 1.4 times the
            // run's top half-width.
            Disc(px, x0, H - 1 - length, wobble * 1.4f, red, 0.95f);
        }

        // Scattered blood clots, kept outside the content band.
        for (var n = 0; n < 16; n++)
        {
            var cx = rng.Next(W);
            var cy = rng.Next(H);
            // Tries that land more than about 43 pixels from every border are skipped, so there
            // can be fewer than 16 clots.
            if (Edge(cx, cy) > 0.16f) continue;
            var clod = 2f + (float)rng.NextDouble() * 4f;
            Disc(px, cx, cy, clod, red, 0.9f);
            // Four small splatters land within 14 pixels of the clot in each axis; Next(-14, 15)
            // excludes 15.
            for (var i = 0; i < 4; i++) Disc(px, cx + rng.Next(-14, 15), cy + rng.Next(-14, 15), 0.8f + (float)rng.NextDouble() * 1.2f, red, 0.85f);
        }
    }

    // Venomous: forking green veins creeping in from the edges, with fangs at the top.

    private static void Venom(Color32[] px)
    {
        var dark = new Color(0.1f, 0.32f, 0.04f);
        var bright = new Color(0.62f, 1f, 0.16f);
        Haze(px, dark, bright, 111, 0.19f, 0.60f);

        // Forking vein cracks from the edges.
        var rng = new System.Random(112);
        // Veins use Max, so they show only where their fading alpha beats the wash underneath.
        for (var i = 0; i < 34; i++) Crack(px, rng, new Color(0.78f, 1f, 0.3f), 17, 7f);

        // Two fangs hanging from the top edge, each with a drop below its tip.
        var fangs = new float[] { W * 0.455f, W * 0.545f };
        for (var f = 0; f < fangs.Length; f++)
        {
            // The fangs sit at x ≈ 218.4 and 261.6, symmetric about the center column.
            var fangX = fangs[f];
            for (var i = 0; i < 26; i++)
            {
                var half = 4.5f * (1f - i / 26f); // thinner toward the bottom of each fang
                // Row i = 0 is the top row, so each fang is widest where it hangs from the edge;
                // there the first fang covers columns 213 to 222.
                for (var dx = (int)(fangX - half); dx <= (int)(fangX + half); dx++) Max(px, dx, H - 1 - i, bright, 0.92f);
            }
            // The last fang row is 244, so the drop centered on row 234 hangs ten rows below the
            // tip.
            Disc(px, fangX, 234f, 2.4f, bright, 0.92f);
        }
    }

    // Slowed: rays from the edges pointing at the middle, like a fixed stare.

    private static void Stare(Color32[] px)
    {
        var dark = new Color(0.22f, 0.1f, 0f);
        var bright = new Color(1f, 0.76f, 0.3f);
        // This wash reaches further than most (0.27) but has a corner factor of only 2, so its
        // corner bump reaches 0.54.
        Haze(px, dark, new Color(0.7f, 0.42f, 0.08f), 91, 0.27f, 0.78f, 2f);

        var rng = new System.Random(92);
        for (var i = 0; i < 90; i++)
        {
            // Rays fired from the four edges like searchlight beams.
            var edge = i % 4;
            // edge 0 is the left column, 1 the right column, 2 the bottom row and 3 the top row.
            // The free coordinate takes one random draw, and each ray takes one more for its
            // reach.
            var x0 = edge == 0 ? 0f : edge == 1 ? W - 1f : (float)rng.NextDouble() * W;
            var y0 = edge == 2 ? 0f : edge == 3 ? H - 1f : (float)rng.NextDouble() * H;
            var dx = W / 2f - x0;
            var dy = H / 2f - y0;
            // d is at least 135, the distance from the top or bottom edge to the center, so the
            // division below never meets zero.
            var d = Mathf.Sqrt(dx * dx + dy * dy);
            var reach = 22f + (float)rng.NextDouble() * 48f;
            // The ray runs 22 to 70 pixels along the unit direction toward the screen center.
            Streak(px, x0, y0, x0 + dx / d * reach, y0 + dy / d * reach, bright, 0.85f, 1.1f);
        }
    }

    /// <summary>
    /// Drag border: a red-orange wash, horizontal streaks from both sides and shorter ones along
    /// the top and bottom.
    /// </summary>
    private static void Drag(Color32[] px)
    {
        var dark = new Color(0.4f, 0.07f, 0.03f);
        var bright = new Color(1f, 0.52f, 0.32f);
        Haze(px, dark, bright, 101, 0.14f, 0.55f);

        // Streaks sweeping in from the left and right sides.
        var rng = new System.Random(102);
        for (var i = 0; i < 70; i++)
        {
            var y = (float)rng.NextDouble() * H;
            var length = 30f + (float)rng.NextDouble() * 120f;
            // Even and odd tries alternate between the left and right sides.
            var fromLeft = (i & 1) == 0;
            // Right-side streaks run leftward from the last column by length; widths vary from 1
            // to 1.6.
            Streak(px, fromLeft ? 0f : W - 1f, y, fromLeft ? length : W - 1f - length, y, bright, 0.9f, 1f + (float)rng.NextDouble() * 0.6f);
        }

        // Shorter streaks along the top and bottom edges.
        for (var i = 0; i < 46; i++)
        {
            var x = (float)rng.NextDouble() * W;
            // y starts in the bottom tenth of the rows (0 to 27), and even tries are mirrored into
            // the top tenth.
            var y = (float)rng.NextDouble() * H * 0.1f;
            var length = 18f + (float)rng.NextDouble() * 60f;
            if ((i & 1) == 0) y = H - 1 - y;
            // These streaks run rightward from a random x and may pass the right edge, where Max
            // drops the pixels.
            Streak(px, x, y, x + length, y, bright, 0.7f, 1f);
        }
    }

    // Seized: hands reaching in from every side.

    private static void Hands(Color32[] px)
    {
        var dark = new Color(0.35f, 0.1f, 0.16f);
        var high = new Color(1f, 0.78f, 0.82f);
        // Hands border: a pink wash, then 20 hands, five per edge.
        Haze(px, dark, new Color(0.8f, 0.38f, 0.48f), 121, 0.16f, 0.6f);

        var rng = new System.Random(122);
        for (var i = 0; i < 20; i++)
        {
            // A palm disc slightly inset from its edge, with fingers reaching toward the center.
            var edge = i % 4;
            // along is shared: edges 0 and 1 use it for y, edges 2 and 3 for x.
            var along = (float)rng.NextDouble();
            // The palm sits 14 to 30 pixels in from its edge.
            var inset = 14f + (float)rng.NextDouble() * 16f;
            var x0 = edge == 0 ? inset : edge == 1 ? W - 1f - inset : along * W;
            var y0 = edge == 2 ? inset : edge == 3 ? H - 1f - inset : along * H;
            // grip points at the screen center with up to ±0.35 rad of random turn.
            var grip = Mathf.Atan2(H / 2f - y0, W / 2f - x0) + ((float)rng.NextDouble() - 0.5f) * 0.7f;
            var palm = 5.5f + (float)rng.NextDouble() * 2.5f;
            var alpha = 0.7f + (float)rng.NextDouble() * 0.25f;
            Disc(px, x0, y0, palm, high, alpha);
            for (var f = -2; f <= 2; f++)
            {
                var angle = grip + f * 0.34f;
                // The fingers spread 0.34 rad apart; the middle one is 2.5 palms long, its
                // neighbors 2.3 and the outer two 1.8.
                var fingerLength = palm * (f == 0 ? 2.5f : Math.Abs(f) == 1 ? 2.3f : 1.8f);
                // Finger -2 becomes the thumb, turned 1.1 rad from grip and 1.5 palms long.
                if (f == -2)
                {
                    // The thumb sticks out at an angle.
                    angle = grip - 1.1f;
                    fingerLength = palm * 1.5f;
                }
                // Each finger is a chain of discs every 0.7 pixels, starting just inside the
                // palm's edge; Max keeps overlapping discs from building up alpha.
                for (var t = palm * 0.9f; t <= fingerLength; t += 0.7f)
                {
                    Disc(px, x0 + Mathf.Cos(angle) * t, y0 + Mathf.Sin(angle) * t, palm * 0.24f, high, alpha);
                }
            }
        }
    }

    // A line that fades out along its length.
    private static void Streak(Color32[] px, float x0, float y0, float x1, float y1, Color color, float alpha, float width)
    {
        // The line is cut into six equal pieces with alpha scaled by 1, 5/6 and so on down to 1/6.
        // Example: alpha 0.85 gives 0.85 on the first piece and about 0.14 on the last.
        const int segments = 6;
        for (var i = 0; i < segments; i++)
        {
            var from = i / (float)segments;
            var to = (i + 1) / (float)segments;
            Segment(px, Mathf.Lerp(x0, x1, from), Mathf.Lerp(y0, y1, from),
                        Mathf.Lerp(x0, x1, to), Mathf.Lerp(y0, y1, to),
                        color, alpha * (1f - from), width);
        }
    }

    /// <summary>
    /// Frost builds its own wash: an edge falloff of reach 0.17 or a corner bump, thinned by noise
    /// and lifted where a finer noise layer peaks.
    /// </summary>
    private static void Frost(Color32[] px)
    {
        var dark = new Color(0.55f, 0.78f, 1f);     // deep crystal interior rims
        var high = new Color(0.92f, 0.97f, 1f);     // near-white ice
        for (var y = 0; y < H; y++)
        {
            for (var x = 0; x < W; x++)
            {
                var n = Fbm(x / 38f, y / 38f, 11);
                // Noise at a 5-pixel scale marks small spots for the sparkle boost below.
                var sparkle = Fbm(x / 5f, y / 5f, 12);
                var m = Math.Max(Smooth(0.17f, 0f, Edge(x, y) - 0.06f * (n - 0.5f)), Mathf.Pow(CornerBump(x, y, 0.55f), 1.6f) * 0.95f);
                // Low noise halves the wash and high noise keeps it whole.
                m *= 0.5f + 0.5f * n;
                if (sparkle > 0.7f) m = Math.Min(1f, m * 1.35f); // cold sparkles inside the glow
                // The final alpha tops out at 0.82.
                Put(px, x, y, Color.Lerp(dark, high, n), m * 0.82f);
            }
        }

        // Ice growing inward from the edges: a handful of branching cracks.
        var rng = new System.Random(7);
        // 26 cracks drawn with Max from a shared Random(7), so the pattern never changes between
        // runs.
        for (var i = 0; i < 26; i++) Crack(px, rng, new Color(0.85f, 0.95f, 1f), 12, 6f);
    }

    // Poisoned: a green wash, ooze dripping from the top edge and hazard stripes down both sides.
    private static void Toxic(Color32[] px)
    {
        var dark = new Color(0.38f, 0.8f, 0.05f);
        var bright = new Color(0.72f, 1f, 0.2f);

        // This wash uses reach 0.20 and tops out at 0.62, so the drips and stripes stand out
        // against it.
        for (var y = 0; y < H; y++)
        {
            for (var x = 0; x < W; x++)
            {
                var n = Fbm(x / 34f, y / 34f, 21);
                var m = Smooth(0.20f, 0f, Edge(x, y) - 0.08f * (n - 0.5f)) * 0.62f;
                Put(px, x, y, Color.Lerp(dark, bright, n), m * (0.55f + 0.45f * n));
            }
        }

        // Ooze dripping from the top edge.
        var rng = new System.Random(3);
        for (var x = 0; x < W; x++)
        {
            // The sine sum stays within -5..5, so dripLength is at most 9. Where the sum falls to
            // -4 or lower, the length is 0 or less and the column gets no ooze.
            var dripLength = 4 + (int)(3f * Mathf.Sin(x * 0.09f) + 2f * Mathf.Sin(x * 0.23f + 1f));
            for (var d = 0; d < dripLength; d++) Max(px, x, H - 1 - d, bright, 0.92f);
        }
        for (var n = 0; n < 11; n++)
        {
            var x0 = (float)rng.NextDouble() * W;
            var wobble = 2.5f + (float)rng.NextDouble() * 3f;
            // These runs are 2.5 to 5.5 pixels in half-width and 18 to 77 rows long, and they
            // taper only to 65% of their width.
            var length = 18 + rng.Next(60);
            for (var i = 0; i < length; i++)
            {
                var w = wobble * (1f - i / (float)length * 0.35f);
                for (var dx = (int)(x0 - w); dx <= (int)(x0 + w); dx++) Max(px, dx, H - 1 - i, bright, 0.90f);
            }
            // The drop sits one row below the run's end, with a radius of 1.35 times the run's top
            // half-width.
            Disc(px, x0, H - 1 - length, wobble * 1.35f, bright, 0.92f);
        }

        // Diagonal hazard stripes along the left and right edges.
        var stripe = new Color(0.85f, 1f, 0.25f);
        // The stripes cover rows 54 to 215, the middle 60% of the height, in columns 5 to 13 and
        // their mirrors W - 1 - x.
        for (var y = 54; y < 216; y++)
        {
            for (var x = 5; x < 14; x++)
            {
                // Integer division groups x + y into diagonal bands 7 pixels wide, and every other
                // band is skipped. Example: x = 5, y = 54 gives 59 / 7 = 8, which is even, so the
                // pixel is drawn; x = 5, y = 58 gives 9 and is skipped.
                if ((x + y) / 7 % 2 != 0) continue;
                Max(px, x, y, stripe, 0.8f);
                Max(px, W - 1 - x, y, stripe, 0.8f);
            }
        }
    }

    // Shocked: blue haze with arcs crawling in from the edges.
    private static void Electric(Color32[] px) => Electric(px, new Color(0.25f, 0.45f, 1f), new Color(0.75f, 0.9f, 1f), 17);

    // Haze along the edges, with jagged arcs crawling inward.
    private static void Electric(Color32[] px, Color haze, Color arc, int seed)
    {
        // Put overwrites every pixel with a half-strength edge glow, so this pass must come before
        // the arcs and before anything a caller adds.
        for (var y = 0; y < H; y++)
            for (var x = 0; x < W; x++)
            {
                var n = Fbm(x / 26f, y / 26f, 41);
                Put(px, x, y, haze, Smooth(0.17f, 0f, Edge(x, y) - 0.05f * (n - 0.5f)) * 0.5f);
            }
        var rng = new System.Random(seed);
        for (var n = 0; n < 14; n++)
        {
            // Arcs cycle through the edges in order (0 left, 1 right, 2 bottom, 3 top), and dx, dy
            // is the unit step inward from that edge.
            int edge = n % 4;
            var x = edge == 0 ? 0f : edge == 1 ? W - 1f : (float)rng.NextDouble() * W;
            var y = edge == 2 ? 0f : edge == 3 ? H - 1f : (float)rng.NextDouble() * H;
            var dx = edge == 0 ? 1 : edge == 1 ? -1 : 0;
            var dy = edge == 2 ? 1 : edge == 3 ? -1 : 0;
            // Each arc steps inward with a sideways jitter, fading as it goes and
            // sometimes forking.
            var steps = 10 + rng.Next(12);
            // Each arc takes 10 to 21 steps.
            for (var i = 0; i < steps; i++)
            {
                // The inward advance is 5 to 11 pixels and the jitter is up to ±5 on both axes.
                // All four random draws happen on every step, even for the axis with no inward
                // part.
                var nx = x + dx * (5f + (float)rng.NextDouble() * 6f) + ((float)rng.NextDouble() - 0.5f) * 10f;
                var ny = y + dy * (5f + (float)rng.NextDouble() * 6f) + ((float)rng.NextDouble() - 0.5f) * 10f;
                // fade falls from 1 to 1/steps, so even the last piece keeps some alpha.
                var fade = 1f - i / (float)steps;
                Segment(px, x, y, nx, ny, arc, 0.95f * fade, 1.4f);
                // About 18% of steps add a fork reaching up to ±11 pixels in each axis, at 70% of
                // the arc's alpha. The fork's two draws happen only when it is taken, which shifts
                // every later draw.
                if (rng.NextDouble() < 0.18) Segment(px, nx, ny, nx + ((float)rng.NextDouble() - 0.5f) * 22f, ny + ((float)rng.NextDouble() - 0.5f) * 22f, arc, 0.70f * fade, 1f);
                x = nx; y = ny;
            }
        }
    }

    /// <summary>
    /// Draws a thick line by stamping a soft disc about once per pixel of the segment's longer axis
    /// span.
    /// </summary>
    private static void Segment(Color32[] px, float cx0, float cy0, float cx1, float cy1, Color color, float alpha, float width)
    {
        // steps is at least 1, so t never divides by zero, even for a zero-length segment.
        int steps = (int)Math.Max(1, Mathf.Max(Mathf.Abs(cx1 - cx0), Mathf.Abs(cy1 - cy0)));
        for (var i = 0; i <= steps; i++)
        {
            var t = i / (float)steps;
            var x = cx0 + (cx1 - cx0) * t;
            var y = cy0 + (cy1 - cy0) * t;
            // The stamp never reaches more than 2 pixels from the sample along either axis,
            // whatever the width.
            for (var oy = -2; oy <= 2; oy++)
                for (var ox = -2; ox <= 2; ox++)
                {
                    var d = Mathf.Sqrt(ox * ox + oy * oy);
                    if (d > width + 1f) continue;
                    // Coverage falls off linearly over the last pixel. Example with width 1.4:
                    // full alpha at d = 1, 0.99 at d ≈ 1.41, 0.4 at d = 2 and about 0.16 at d ≈
                    // 2.24, while d ≈ 2.83 is skipped. The sample position is truncated to ints.
                    Max(px, (int)x + ox, (int)y + oy, color, alpha * Clamp01(width + 1f - d));
                }
        }
    }

    // Netted: two families of diagonal threads woven around the edges, with bright
    // brackets in the corners.
    private static void Net(Color32[] px)
    {
        // Net writes only thread pixels, with Put, and leaves the rest transparent; it has no
        // wash.
        var threadDark = new Color(0.45f, 0.28f, 0.14f);
        var threadLight = new Color(0.78f, 0.55f, 0.3f);
        var high = new Color(1f, 0.5f, 0.12f);
        var cos = Mathf.Cos(35f * Mathf.Deg2Rad);
        var sin = Mathf.Sin(35f * Mathf.Deg2Rad);
        for (var y = 0; y < H; y++)
            for (var x = 0; x < W; x++)
            {
                var e = Edge(x, y);
                // band is 1 within 0.03 of H (about 8 pixels) of the border and 0 beyond 0.24.
                var band = Smooth(0.24f, 0.03f, e);
                band = Math.Max(band, Mathf.Pow(CornerBump(x, y, 0.6f), 1.2f));
                // Pixels with almost no band are skipped before the thread math.
                if (band <= 0.02f) continue;
                var u = x * cos + y * sin;        // two diagonal families -> net weave
                var v = x * cos - y * sin;
                // Only pixels close to a line of either family are thread.
                var du = Mathf.Abs(Mathf.Repeat(u, 44f) - 22f);
                var dv = Mathf.Abs(Mathf.Repeat(v, 44f) - 22f);
                var onU = du < 2.4f;
                var onV = dv < 2.4f;
                if (!onU && !onV) continue;
                // Braided two-tone, lit by the position along the thread.
                var along = 0.5f + 0.5f * Mathf.Sin((onU ? v : u) * 0.9f);
                var col = Color.Lerp(threadDark, threadLight, along);
                if (onU && onV) col = threadDark * 0.8f; // crossings read as knots
                // Put replaces alpha with band * 0.95, so the 0.8 factor on the knot color changes
                // only its tone.
                Put(px, x, y, col, band * 0.95f);
            }

        // Bright L-shaped brackets in the four corners.
        foreach (var (ox, oy, dx, dy) in new[] { (9, 9, 1, 1), (470, 9, -1, 1), (9, 260, 1, -1), (470, 260, -1, -1) })
        {
            // Each corner gets two arms, 36 pixels long and 3 thick, running along both borders
            // from a point 9 pixels in (470 = W - 10, 260 = H - 10).
            for (var t = 0; t < 36; t++)
                for (var s = 0; s < 3; s++)
                {
                    Max(px, ox + dx * t, oy + dy * s, high, 0.9f);
                    Max(px, ox + dx * s, oy + dy * t, high, 0.9f);
                }
        }
    }

    // Sleepy: a violet wash that fades toward the middle, with a few pale motes near the edges.
    private static void Sleepy(Color32[] px)
    {
        var dark = new Color(0.16f, 0.09f, 0.36f);
        var body = new Color(0.45f, 0.32f, 0.8f);
        for (var y = 0; y < H; y++)
            for (var x = 0; x < W; x++)
            {
                var n = Fbm(x / 46f, y / 46f, 31);
                // A wash of reach 0.31 at up to 0.78 strength; the pale motes are added after it.
                var m = Smooth(0.31f, 0f, Edge(x, y) - 0.1f * (n - 0.5f)) * 0.78f;
                Put(px, x, y, Color.Lerp(dark, body, n), m * (0.6f + 0.4f * n));
            }
        var rng = new System.Random(5);
        // These are 40 tries; those more than about 43 pixels from every border are skipped, so
        // fewer motes may appear.
        for (var i = 0; i < 40; i++)
        {
            var x = rng.Next(W);
            var y = rng.Next(H);
            if (Edge(x, y) > 0.16f) continue;
            Disc(px, x, y, 1.2f, new Color(0.85f, 0.8f, 1f), 0.7f);
        }
    }

    // A crack that starts on a random edge, heads roughly toward the center while wandering,
    // fades as it goes and now and then sprouts a short side branch.
    private static void Crack(Color32[] px, System.Random rng, Color color, int steps, float stepLength, bool over = false)
    {
        // The side is drawn at random here, unlike Electric and Stare, which cycle through the
        // edges in order.
        var side = rng.Next(4);
        var x = side == 0 ? 0f : side == 1 ? W - 1f : (float)rng.NextDouble() * W;
        var y = side == 2 ? 0f : side == 3 ? H - 1f : (float)rng.NextDouble() * H;
        // The starting heading aims at the center with up to ±0.6 rad of error, and each step
        // turns up to ±0.45 rad more.
        var heading = Mathf.Atan2(H / 2f - y, W / 2f - x) + ((float)rng.NextDouble() - 0.5f) * 1.2f;
        for (var i = 0; i < steps; i++)
        {
            heading += ((float)rng.NextDouble() - 0.5f) * 0.9f;
            var nx = x + Mathf.Cos(heading) * stepLength;
            var ny = y + Mathf.Sin(heading) * stepLength;
            // Alpha falls linearly from 0.85 down to 0.85 / steps.
            var alpha = 0.85f * (1f - i / (float)steps);
            // over picks Over blending instead of Max for the trunk and its branches.
            Line(px, x, y, nx, ny, color, alpha, over);
            // A branch forks from the start of the current step, 0.8 rad to either side, in four
            // straight pieces of 0.7 step length at 70% of the trunk's alpha. The side choice
            // takes one extra draw from the shared Random, but only when a branch forms.
            if (rng.NextDouble() < 0.18f)
            {
                var bx = x;
                var by = y;
                var branch = heading + (rng.NextDouble() < 0.5 ? 0.8f : -0.8f);
                for (var b = 0; b < 4; b++)
                {
                    var ex = bx + Mathf.Cos(branch) * stepLength * 0.7f;
                    var ey = by + Mathf.Sin(branch) * stepLength * 0.7f;
                    Line(px, bx, by, ex, ey, color, alpha * 0.7f, over);
                    bx = ex;
                    by = ey;
                }
            }
            // The trunk continues from its own endpoint; branches don't move x or y.
            x = nx;
            y = ny;
        }
    }

    // Icon silhouettes. Each takes u in -1..1 across and v in 0..1 down and tells whether the
    // point is inside the shape.

    private static bool BoltIcon(float u, float v)
    {
        // The center line zigzags from u = 0.25 at the top to -0.2 at mid-height and back to 0.25
        // at the bottom, and the shape narrows toward both ends.
        if (v < 0.04f || v > 0.96f) return false;
        var center = v < 0.5f ? 0.25f - v * 0.9f : -0.2f + (v - 0.5f) * 0.9f;
        // Rows 0.44 to 0.56 widen by 0.25 to form the kink. Example: v = 0.25 gives center 0.025
        // and half-width 0.2 * 0.775 = 0.155.
        var halfWidth = 0.2f + (v > 0.44f && v < 0.56f ? 0.25f : 0f);
        return Mathf.Abs(u - center) < halfWidth * (1f - Mathf.Abs(v - 0.5f) * 0.9f);
    }

    // A round bottom below y = 0 that narrows to a point at r * tall above it.
    private static bool Teardrop(float x, float y, float r, float tall = 2.2f)
    {
        // Below y = 0 the shape is a circle of radius r. Above it, the half-width starts at r,
        // matching the circle, and shrinks to 0 at y = r * tall.
        if (y < 0f) return x * x + y * y < r * r;
        return y < r * tall && Mathf.Abs(x) < r * Mathf.Pow(1f - y / (r * tall), 0.85f);
    }

    /// <summary>
    /// Works in x = u / 2 and y = 1 - v, so y grows upward; a smaller inner teardrop is cut out to
    /// leave a hollow tongue.
    /// </summary>
    private static bool Flame(float u, float v)
    {
        var x = u * 0.5f;
        var y = 1f - v;
        // Only the part above the outer teardrop's base sways, by up to 0.07 sideways.
        var sway = y > 0.36f ? 0.07f * Mathf.Sin((y - 0.36f) * 5.5f) : 0f;
        var outer = Teardrop(x - sway, y - 0.36f, 0.32f, 1.9f);
        var inner = Teardrop(x - sway * 0.4f + 0.01f, y - 0.27f, 0.14f, 2.3f);
        return y > 0.03f && outer && !inner;
    }

    private static bool ChargedOrb(float u, float v)
    {
        // y points up here; the shape is a broken ring plus a two-piece bolt.
        var y = (0.5f - v) * 2f;
        var r = Mathf.Sqrt(u * u + y * y);
        // |sin(2θ + 0.5)| drops to 0.3 or below four times per turn, so the ring splits into four
        // arcs.
        if (r > 0.82f && r < 0.97f && Mathf.Abs(Mathf.Sin(Mathf.Atan2(y, u) * 2f + 0.5f)) > 0.3f) return true;

        // A small lightning bolt inside the ring.
        var bx = u / 0.62f;
        // Dividing by 0.62 enlarges the local coordinates, so the bolt fills about 62% of the
        // icon.
        var by = y / 0.62f;
        var upper = by >= 0f && by < 0.95f && Mathf.Abs(bx - (-0.14f + by * 0.5f)) < 0.2f;
        // The lower piece tapers linearly from a half-width of 0.215 at by = 0.08 to 0.015 at by =
        // -0.95.
        var lower = by > -0.95f && by <= 0.08f && Mathf.Abs(bx - (0.14f + by * 0.5f)) < 0.2f * (by + 0.95f) / 1.03f + 0.015f;
        return upper || lower;
    }

    /// <summary>
    /// Two teardrops: a large one with a round hole of radius 0.055 (0.003025 is its square) and a
    /// small one offset to the right.
    /// </summary>
    private static bool Drop(float u, float v)
    {
        var x = u * 0.5f;
        var y = 1f - v;
        var big = Teardrop(x + 0.06f, y - 0.36f, 0.27f) && (x + 0.17f) * (x + 0.17f) + (y - 0.3f) * (y - 0.3f) > 0.003025f;
        return y > 0.03f && (big || Teardrop(x - 0.32f, y - 0.2f, 0.105f));
    }

    /// <summary>
    /// Three slanted bands wrap a rounded vertical body, with a head circle at the upper right.
    /// </summary>
    private static bool Coil(float u, float v)
    {
        var y = (0.5f - v) * 2f;
        var nearBand = false;
        // onBand marks the bands themselves, while the wider nearBand zone is cut from the body,
        // so a gap of 0.08 separates each band from it.
        var onBand = false;
        for (var k = -1; k <= 1; k++)
        {
            var d = Mathf.Abs(y - k * 0.55f - u * 0.4f);
            onBand |= d < 0.12f && Mathf.Abs(u) < 0.66f;
            nearBand |= d < 0.2f;
        }
        // The body has a half-width of 0.28 (0.0784 is its square) up to |y| = 0.68, then rounds
        // off to nothing at |y| = 0.96.
        var cap = Mathf.Abs(y) > 0.68f ? Mathf.Abs(y) - 0.68f : 0f;
        var body = Mathf.Abs(u) < Mathf.Sqrt(Mathf.Max(0f, 0.0784f - cap * cap)) && !nearBand;
        // The head is a circle of radius 0.15 centered at (0.7, 0.84).
        var head = (u - 0.7f) * (u - 0.7f) + (y - 0.84f) * (y - 0.84f) < 0.0225f;
        return onBand || body || head;
    }

    /// <summary>
    /// A bust: a head circle of radius 0.34 and shoulders made of the upper part of an ellipse
    /// (semi-axes 0.84 and 0.5) over a rectangle, minus a zigzag crack and a chipped corner.
    /// </summary>
    private static bool StoneIcon(float u, float v)
    {
        var y = (0.5f - v) * 2f;
        var head = u * u + (y - 0.48f) * (y - 0.48f) < 0.1156f;
        var torso = y < 0.12f && y > -0.9f && u * u / 0.7056f + (y + 0.36f) * (y + 0.36f) / 0.25f < 1f
                    || y <= -0.36f && y > -0.9f && Mathf.Abs(u) < 0.84f;
        // crackX is a triangle wave in y; with the y * 0.22 slant below, it makes the crack zigzag
        // down to y = -0.62.
        var crackX = 0.04f + 0.14f * Mathf.Abs(Mathf.Repeat(y * 1.7f, 1f) - 0.5f) * 2f - 0.12f;
        var crack = Mathf.Abs(u - crackX - y * 0.22f) < 0.045f && y > -0.62f;
        // chip removes a wedge above y = 0.2 and to the right of u = 0.28.
        var chip = u > 0.28f && y > 0.2f && y < 0.12f + (u - 0.28f) * 1.4f;
        return (head || torso) && !crack && !chip;
    }

    private static bool EyeIcon(float u, float v)
    {
        // The +0.2 moves the eye's center down to v = 0.6, leaving room for the lashes above.
        var y = (0.5f - v) * 2f + 0.2f;
        var lid = 0.5f * (1f - u * u);
        var outer = Mathf.Abs(y) < lid;
        var inner = Mathf.Abs(y) < lid - 0.1f && Mathf.Abs(u) < 0.86f;
        var iris = Mathf.Sqrt(u * u + y * y) < 0.33f && !(Mathf.Abs(u) < 0.07f && Mathf.Abs(y) < 0.25f);
        // Drawn pixels are the 0.1-wide rim between the outer and inner lids, plus the iris, with
        // its vertical slit cut out, where it lies inside the eye.
        if (outer && !inner || outer && iris) return true;

        // Lashes fanning out above the eye.
        var p = new Vector2(u, y);
        for (var k = -2; k <= 2; k++)
        {
            var angle = Mathf.PI / 2f + k * 0.4f;
            var dir = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
            // Lashes are five segments from radius 0.68 outward, 0.4 rad apart around straight up;
            // each step away from the middle lash makes it 0.06 shorter.
            if (SegmentDistance(p, dir * 0.68f, dir * (1.02f - Mathf.Abs(k) * 0.06f)) < 0.045f) return true;
        }
        return false;
    }

    /// <summary>
    /// A head that narrows below y = -0.1, with two eye holes, two nostril holes and mirrored
    /// curved horns. The holes don't cut the horns.
    /// </summary>
    private static bool Horns(float u, float v)
    {
        var y = (0.5f - v) * 2f;
        var ax = Mathf.Abs(u);
        var head = y < 0.34f && y > -0.9f && ax < (y > -0.1f ? 0.36f : 0.36f - (-0.1f - y) * 0.22f);
        var holes = (ax - 0.18f) * (ax - 0.18f) + (y - 0.02f) * (y - 0.02f) < 0.0036f
                    || (ax - 0.09f) * (ax - 0.09f) + (y + 0.7f) * (y + 0.7f) < 0.002025f;
        var t = (ax - 0.3f) / 0.66f;
        // t runs along the horn from |u| = 0.3 to 0.96; the horn's center line rises as t^2.1 and
        // its half-thickness shrinks from 0.195 to 0.025.
        var horn = t >= 0f && t <= 1f && Mathf.Abs(y - (0.12f + 0.82f * Mathf.Pow(t, 2.1f))) < 0.17f * (1f - t) + 0.025f;
        return head && !holes || horn;
    }

    /// <summary>
    /// Two figures at u = ±0.46 with heads of radius 0.25. The left one has a straight body, the
    /// right one a flared body with a small circle on each side of its head, and two inner arms
    /// meet at (0, -0.12).
    /// </summary>
    private static bool TwinsIcon(float u, float v)
    {
        var y = (0.5f - v) * 2f;
        foreach (var side in new[] { -1f, 1f })
        {
            var x = u - side * 0.46f;
            var ax = Mathf.Abs(x);
            if (x * x + (y - 0.52f) * (y - 0.52f) < 0.0625f) return true;
            if (side < 0f)
            {
                if (y < 0.22f && y > -0.3f && ax < 0.2f) return true;
                // ax > 0.045 leaves a gap between the legs.
                if (y <= -0.3f && y > -0.9f && ax < 0.2f && ax > 0.045f) return true;
            }
            else
            {
                if (y < 0.22f && y > -0.55f && ax < 0.14f + (0.22f - y) * 0.3f) return true;
                if (y <= -0.55f && y > -0.9f && ax < 0.16f && ax > 0.045f) return true;
                if ((ax - 0.3f) * (ax - 0.3f) + (y - 0.4f) * (y - 0.4f) < 0.005625f) return true;
            }
            // Outer arm of each figure, in the figure's local coordinates.
            if (SegmentDistance(new Vector2(x, y), new Vector2(side * 0.2f, 0.12f), new Vector2(side * 0.42f, -0.25f)) < 0.06f) return true;
        }
        return SegmentDistance(new Vector2(u, y), new Vector2(-0.28f, 0.1f), new Vector2(0f, -0.12f)) < 0.06f
               || SegmentDistance(new Vector2(u, y), new Vector2(0.3f, 0.1f), new Vector2(0f, -0.12f)) < 0.06f;
    }

    /// <summary>
    /// A jaw bar across the top, two mirrored fangs curving down from it and a drop below, with y
    /// growing upward.
    /// </summary>
    private static bool Fangs(float u, float v)
    {
        var x = u * 0.5f;
        var y = 1f - v;
        var ax = Mathf.Abs(x);
        var jaw = y > 0.84f && y < 0.97f && ax < 0.43f;
        var t = (0.86f - y) / 0.56f;
        // t goes from 0 at y = 0.86 to 1 at y = 0.30. Along it, the fang's center moves inward
        // from |x| = 0.24 to 0.19 and its half-width narrows from 0.138 to 0.008.
        var fang = t >= 0f && t <= 1f && Mathf.Abs(ax - (0.24f - 0.05f * t)) < 0.13f * Mathf.Pow(1f - t, 0.8f) + 0.008f;
        return jaw || fang || Teardrop(x, y - 0.13f, 0.085f, 2.4f);
    }

    /// <summary>
    /// Six arms, each with two pairs of side branches, around a center disc. Here y points down,
    /// but the shape is symmetric top to bottom.
    /// </summary>
    private static bool Snowflake(float u, float v)
    {
        var y = (v - 0.5f) * 2f;
        var r = Mathf.Sqrt(u * u + y * y);
        // Anything beyond radius 0.95 is clipped, including the arm tips.
        if (r > 0.95f) return false;
        var p = new Vector2(u, y);
        for (var arm = 0; arm < 6; arm++)
        {
            var angle = arm * Mathf.PI / 3f;
            var dir = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
            if (SegmentDistance(p, Vector2.zero, dir * 0.9f) < 0.07f) return true;
            foreach (var along in new[] { 0.45f, 0.68f })
            {
                var root = dir * along;
                for (var s = -1; s <= 1; s += 2)
                {
                    var branch = angle + s * 0.8f;
                    if (SegmentDistance(p, root, root + new Vector2(Mathf.Cos(branch), Mathf.Sin(branch)) * 0.22f) < 0.055f) return true;
                }
            }
        }
        return r < 0.14f;
    }

    /// <summary>
    /// A hollow center of radius 0.16, a ring from 0.3 to 0.4 and three crescent lobes 120° apart,
    /// the first pointing straight up.
    /// </summary>
    private static bool Biohazard(float u, float v)
    {
        var p = new Vector2(u, (0.5f - v) * 2f);
        var r = p.magnitude;
        if (r < 0.16f) return false;
        if (r > 0.3f && r < 0.4f) return true;
        for (var k = 0; k < 3; k++)
        {
            var angle = Mathf.PI / 2f + k * 2f * Mathf.PI / 3f;
            var dir = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
            // Each lobe is a circle of radius 0.45 centered 0.4 out, minus a circle of radius 0.32
            // centered 0.56 out.
            if ((p - dir * 0.4f).magnitude < 0.45f && (p - dir * 0.56f).magnitude > 0.32f) return true;
        }
        return false;
    }

    /// <summary>
    /// A domed net: the top boundary is the parabola v = 0.12 + 0.7u², the bottom is v = 0.88 and
    /// the sides are |u| = 0.85.
    /// </summary>
    private static bool NetIcon(float u, float v)
    {
        var top = 0.12f + 0.7f * (u * u);
        if (v < top || v > 0.88f || Mathf.Abs(u) > 0.85f) return false;
        // A 0.05-wide rim along the curved top and the strip below v = 0.82 are solid.
        if (v > 0.82f || Mathf.Abs(v - top) < 0.05f) return true;
        var diagonalA = Mathf.Repeat((u + v) * 4f, 1f);
        var diagonalB = Mathf.Repeat((u - v) * 4f, 1f);
        // Diagonals repeat every 0.25 in u + v and in u - v, and fill 16% of each period.
        return diagonalA < 0.16f || diagonalB < 0.16f;
    }

    /// <summary>
    /// A disc of radius 0.7 minus a disc of radius 0.6 shifted right and up, leaving a crescent on
    /// the left.
    /// </summary>
    private static bool Moon(float u, float v)
    {
        var y = (v - 0.5f) * 2f;
        var disc = u * u + y * y < 0.49f;
        var cx = u - 0.32f;
        var cy = y + 0.22f;
        return disc && cx * cx + cy * cy > 0.36f;
    }

    /// <summary>
    /// Distance from p to the closest point of segment ab. Example: p = (1, 1), a = (0, 0), b = (2,
    /// 0) give t = 0.5, closest point (1, 0) and distance 1.
    /// </summary>
    private static float SegmentDistance(Vector2 p, Vector2 a, Vector2 b)
    {
        var ab = b - a;
        // The 1e-6 floor keeps a zero-length segment from dividing by zero; t becomes 0 and the
        // distance is measured to a.
        var t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / Mathf.Max(1e-6f, ab.sqrMagnitude));
        return (p - (a + ab * t)).magnitude;
    }

    // Pixel helpers.

    private static void Put(Color32[] px, int x, int y, Color color, float alpha)
    {
        // Put has no bounds check, and its callers pass only in-range coordinates from full-canvas
        // loops. It replaces color and alpha outright, while a near-zero alpha leaves the pixel as
        // it was.
        if (alpha <= 0.002f) return;
        color.a = Clamp01(alpha);
        px[y * W + x] = color;
    }

    // Writes the pixel only if it is more opaque than what is already there.
    private static void Max(Color32[] px, int x, int y, Color color, float alpha)
    {
        // Out-of-range pixels are dropped, so shapes may run off the canvas.
        if (x < 0 || y < 0 || x >= W || y >= H) return;
        var i = y * W + x;
        // The winner replaces the whole pixel, color included, with no blending. Example: a 0.92
        // drip over a 0.5 wash overwrites it, while a 0.4 streak over the same wash is dropped.
        if (px[i].a / 255f >= alpha) return;
        color.a = Clamp01(alpha);
        px[i] = color;
    }

    // Blends the color over what is already there.
    private static void Over(Color32[] px, int x, int y, Color color, float alpha)
    {
        if (x < 0 || y < 0 || x >= W || y >= H) return;
        var i = y * W + x;
        Color under = px[i];
        // The color moves toward the new one by alpha, while alpha only rises. Example: black at
        // 0.85 over stone at 0.9 alpha leaves 15% of the stone's color and keeps alpha at 0.9.
        var mixed = Color.Lerp(under, color, alpha);
        mixed.a = Math.Max(under.a, Clamp01(alpha));
        px[i] = mixed;
    }

    /// <summary>
    /// A one-pixel line sampled about 1.5 times per pixel of its longer span, with coordinates
    /// truncated to ints. With Over, a pixel hit by two samples is blended twice and darkens
    /// further; Max ignores such repeats.
    /// </summary>
    private static void Line(Color32[] px, float x0, float y0, float x1, float y1, Color color, float alpha, bool over = false)
    {
        var steps = Math.Max(1, (int)(Mathf.Max(Mathf.Abs(x1 - x0), Mathf.Abs(y1 - y0)) * 1.5f));
        for (var i = 0; i <= steps; i++)
        {
            var t = i / (float)steps;
            var x = (int)Mathf.Lerp(x0, x1, t);
            var y = (int)Mathf.Lerp(y0, y1, t);
            if (over) Over(px, x, y, color, alpha);
            else Max(px, x, y, color, alpha);
        }
    }

    /// <summary>
    /// Tests each integer pixel in the bounding box, padded by one, against the float center and
    /// radius; through Max, overlapping discs of the same alpha don't build up.
    /// </summary>
    private static void Disc(Color32[] px, float cx, float cy, float radius, Color color, float alpha)
    {
        for (var y = (int)(cy - radius - 1f); y <= (int)(cy + radius + 1f); y++)
            for (var x = (int)(cx - radius - 1f); x <= (int)(cx + radius + 1f); x++)
            {
                if ((x - cx) * (x - cx) + (y - cy) * (y - cy) <= radius * radius) Max(px, x, y, color, alpha);
            }
    }

    private static float Clamp01(float v) => v < 0f ? 0f : v > 1f ? 1f : v;

    /// <summary>
    /// Smoothstep from edge0 to edge1; callers here pass edge0 &gt; edge1, so the result is 1 at
    /// small x. Example: Smooth(0.2, 0, 0.05) gives t = 0.75 and 0.84375.
    /// </summary>
    private static float Smooth(float edge0, float edge1, float x)
    {
        var t = Clamp01((x - edge0) / (edge1 - edge0));
        return t * t * (3f - 2f * t);
    }

    // Deterministic per-cell noise in 0..1.
    private static float Hash(int x, int y, int seed)
    {
        // Products overflow and wrap in C#'s default unchecked context, and that wrapping is part
        // of the mixing.
        var h = x * 374761393 + y * 668265263 + seed * 1442695041;
        h = (h ^ (int)((uint)h >> 13)) * 1274126177;
        h ^= (int)((uint)h >> 16);
        // The low 24 bits divided by 2^24 give a value in [0, 1).
        return (h & 0xFFFFFF) / 16777216f;
    }

    /// <summary>
    /// Hashes the four lattice corners around (x, y) and blends them bilinearly with smoothstep
    /// weights, so the result is continuous across cells and stays in [0, 1).
    /// </summary>
    private static float ValueNoise(float x, float y, int seed)
    {
        // FloorToInt puts negative coordinates in the correct cell, where a plain int cast would
        // round toward zero.
        var x0 = Mathf.FloorToInt(x);
        var y0 = Mathf.FloorToInt(y);
        var fx = x - x0;
        var fy = y - y0;
        fx = fx * fx * (3f - 2f * fx);
        fy = fy * fy * (3f - 2f * fy);
        var c00 = Hash(x0, y0, seed);
        var c10 = Hash(x0 + 1, y0, seed);
        var c01 = Hash(x0, y0 + 1, seed);
        var c11 = Hash(x0 + 1, y0 + 1, seed);
        return Mathf.Lerp(Mathf.Lerp(c00, c10, fx), Mathf.Lerp(c01, c11, fx), fy);
    }

    // Three octaves of value noise.
    private static float Fbm(float x, float y, int seed) =>
        0.55f * ValueNoise(x, y, seed)
        + 0.3f * ValueNoise(x * 2.1f, y * 2.1f, seed + 1)
        + 0.15f * ValueNoise(x * 4.3f, y * 4.3f, seed + 2);
}
