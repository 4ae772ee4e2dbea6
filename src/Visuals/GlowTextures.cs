/*
 * Builds four soft white alpha-mask textures (a round falloff, a rayed burst, a rounded-rectangle
 * outline and a four-spike twinkle) and hands out sprite materials that display them. Each texture
 * property fills its cache field on first read by passing a per-pixel alpha function to Make,
 * which samples it once per pixel over the square from -1 to 1. Sprite lazily creates one shared
 * base material and returns a fresh copy of it for every call.
 */
using System;
using UnityEngine;

namespace IncreaseHardMod.Visuals
{
    // Procedural, dependency-free soft textures for the procedural CombatVisuals
    // path. Drawn ONCE per process into Textures2D and tinted per effect.
    //
    // Sample ON the unit square (no Mathf.Clamp01 on the normalized coordinate, so
    // quads whose extent isn't exactly +/-1 still reach zero at the rim), clamp the
    // alpha instead, and write (255,255,255,alpha) so the color alone carries
    // opacity/tint.
    internal static class GlowTextures
    {
        static Texture2D _soft, _rays, _star, _strip;
        static Material _sprite;   // shared base sprite material

        /// <summary>
        /// Alpha is (1 - r) cubed, with r clamped to 1: about 1 at the centre, 0.125 at r = 0.5,
        /// and 0 at r = 1 and in the corners beyond it.
        /// </summary>
        internal static Texture2D Soft => _soft ??= Make("IHM Glow Soft", 128, (x, y) =>
        {
            float d = Mathf.Clamp01(Mathf.Sqrt(x * x + y * y));
            float n = 1f - d;
            return n * n * n;
        });

        internal static Texture2D Rays => _rays ??= Make("IHM Glow Rays", 256, (x, y) =>
        {
            float r = Mathf.Sqrt(x * x + y * y);
            if (r > 1f) return 0f;
            float ang = Mathf.Atan2(y, x);
            // Raising |cos(6·angle)| to a high power gives 12 narrow spokes, one every 30 degrees.
            // The second, sharper and weaker set is shifted by 0.26 inside the cosine, which is
            // about 0.043 radians of angle.
            float rays = Mathf.Pow(Mathf.Abs(Mathf.Cos(ang * 6f)), 40f)
                       + 0.6f * Mathf.Pow(Mathf.Abs(Mathf.Cos(ang * 6f + 0.26f)), 90f);
            float fall = Mathf.Pow(1f - r, 1.6f);
            // The core is only non-zero for r below 1/2.4, about 0.42, and fills the centre where
            // the spokes converge.
            float core = Mathf.Pow(Mathf.Clamp01(1f - r * 2.4f), 2f);
            return Mathf.Clamp01(rays * fall + core);
        });

        internal static Texture2D Strip => _strip ??= Make("IHM Glow Strip", 256, (x, y) =>
        {
            float qx = Mathf.Abs(x) - 0.47999996f, qy = Mathf.Abs(y) - 0.47999996f;
            // This is a signed distance to a rounded rectangle. It is negative inside, zero on the
            // outline and positive outside.
            float outside = new Vector2(Mathf.Max(qx, 0f), Mathf.Max(qy, 0f)).magnitude
                          + Mathf.Min(Mathf.Max(qx, qy), 0f) - 0.30f;
            // A Gaussian of width 0.045 around the outline gives the bright line. Where it peaks
            // at distance 0, line plus halo is 1.45, which the clamp below cuts back to 1.
            float line = Mathf.Exp(-(outside / 0.045f) * (outside / 0.045f));
            float halo = Mathf.Exp(-Mathf.Abs(outside) / 0.12f) * 0.45f;
            float core = outside < 0f ? 0.12f : 0f;
            // Fades linearly over the last 0.14 of the square, measured by the larger of |x| and
            // |y|, then is squared, so the edges reach zero.
            float end = Mathf.Clamp01((1f - Mathf.Max(Mathf.Abs(x), Mathf.Abs(y))) / 0.14f);
            return Mathf.Clamp01(line + halo + core) * end * end;
        });

        internal static Texture2D Star => _star ??= Make("IHM Glow Star", 64, (x, y) =>
        {
            // Each term is a bar 1/9 wide that tapers toward the square's edge. The first term is
            // thin in x, so it makes the vertical spike, and the second makes the horizontal one.
            float h = Mathf.Max(Mathf.Clamp01(1f - Mathf.Abs(x) * 9f) * (1f - Mathf.Abs(y)),
                                Mathf.Clamp01(1f - Mathf.Abs(y) * 9f) * (1f - Mathf.Abs(x)));
            float r = Mathf.Sqrt(x * x + y * y);
            float core = Mathf.Pow(Mathf.Clamp01(1f - r * 3f), 2f);
            return Mathf.Clamp01(h * h + core);  // a 4-spike twinkle
        });

        /// <summary>
        /// Each call returns a new material that the caller owns. Because of HideAndDontSave it
        /// survives scene loads and asset unloading, so it stays in memory until it is destroyed.
        /// </summary>
        internal static Material Sprite(Texture2D texture, string name, int queue = 3100)
        {
            if (_sprite == null)
                _sprite = new Material(Shader.Find("Sprites/Default")) { hideFlags = HideFlags.HideAndDontSave };
            return new Material(_sprite)
            {
                name = name, mainTexture = texture, renderQueue = queue,
                hideFlags = HideFlags.HideAndDontSave,
            };
        }

        static Texture2D Make(string name, int size, Func<float, float, float> alpha)
        {
            var pixels = new Color[size * size];
            for (int j = 0; j < size; j++)
                for (int i = 0; i < size; i++)
                {
                    // Pixel centres are offset by half a pixel. For size 128 the first column
                    // lands at x = -0.9921875 and the last at +0.9921875.
                    float x = (i + 0.5f) / size * 2f - 1f;   // sample ON the unit square
                    float y = (j + 0.5f) / size * 2f - 1f;
                    pixels[j * size + i] = new Color(1f, 1f, 1f, alpha(x, y));
                }
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = name };
            // Clamp wrap stops bilinear filtering from blending one edge into the opposite edge.
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Bilinear;
            texture.hideFlags = HideFlags.HideAndDontSave;
            texture.SetPixels(pixels);
            // The second argument drops the CPU-side pixel copy, so the texture cannot be read or
            // rewritten afterwards.
            texture.Apply(false, true);
            return texture;
        }
    }
}
