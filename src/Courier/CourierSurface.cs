/*
 * Sets gloss on courier materials and, for textured materials other than the eyes, adds a normal
 * map built from the brightness of the key's atlas sheet. Apply does the shader work and asks
 * Relief only when the key has no cached result. Relief loads the sheet through
 * UpgradeIcons.LoadTexture and returns null if it is missing or unreadable.
 */
using System;
using System.Collections.Generic;
using IncreaseHardMod.Upgrades;
using UnityEngine;

namespace IncreaseHardMod.Courier
{
    internal static class CourierSurface
    {
        /// <summary>
        /// Built normal maps by key. A null entry records a key whose sheet failed or was unusable.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> Normals = new Dictionary<string, Texture2D>();

        internal static void Apply(Material material, string key, bool eyes, bool textured)
        {
            // Both smoothness property names are checked because a shader may expose either one.
            // Eyes get 0.55 and everything else 0.08.
            if (material.HasProperty("_Glossiness"))
            {
                material.SetFloat("_Glossiness", eyes ? 0.55f : 0.08f);
            }
            if (material.HasProperty("_Smoothness"))
            {
                material.SetFloat("_Smoothness", eyes ? 0.55f : 0.08f);
            }

            // The eyes keep their shine and get no relief.
            if (!textured || eyes)
            {
                return;
            }

            // _NormalTexture is preferred over _BumpMap. With neither, the material gets gloss
            // only.
            string map = material.HasProperty("_NormalTexture") ? "_NormalTexture"
                : material.HasProperty("_BumpMap") ? "_BumpMap" : null;
            if (map == null)
            {
                return;
            }
            if (!Normals.TryGetValue(key, out Texture2D normal))
            {
                try
                {
                    normal = Relief(key);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("[Courier] Surface relief of " + key + " failed: " + e.Message);
                    normal = null;
                }
                // The entry is stored even when null, so a failing key is not rebuilt on every
                // call.
                Normals[key] = normal;
            }
            if (normal == null)
            {
                return;
            }

            material.SetTexture(map, normal);
            material.EnableKeyword("_NORMALMAP");
            if (material.HasProperty("_BumpScale"))
            {
                material.SetFloat("_BumpScale", 0.55f);
            }
            if (material.HasProperty("_NormalStrength"))
            {
                material.SetFloat("_NormalStrength", 0.55f);
            }
        }

        private static Texture2D Relief(string key)
        {
            Texture2D atlas = UpgradeIcons.LoadTexture(key + "_atlas.png");
            // GetPixels32 needs the pixel data on the CPU, so an unreadable sheet yields no
            // relief.
            if (atlas == null || !atlas.isReadable)
            {
                return null;
            }
            int w = atlas.width, h = atlas.height;
            Color32[] px = atlas.GetPixels32();
            float[] luma = new float[px.Length];
            for (int i = 0; i < px.Length; i++)
            {
                // Brightness in 0..1. For example, (255,255,255) gives 1 and (51,51,51) gives 0.2.
                luma[i] = (px[i].r + px[i].g + px[i].b) / 765f;
            }
            Color32[] n = new Color32[px.Length];
            for (int y = 0; y < h; y++)
            {
                // Rows wrap around, so at y = 0 the row below is row h - 1.
                int up = ((y + 1) % h) * w, down = ((y + h - 1) % h) * w, row = y * w;
                for (int x = 0; x < w; x++)
                {
                    // Wrapped gradients of the brightness, limited in slope.
                    float gx = Mathf.Clamp((luma[row + (x + 1) % w] - luma[row + (x + w - 1) % w]) * 1.2f, -0.2f, 0.2f);
                    float gy = Mathf.Clamp((luma[up + x] - luma[down + x]) * 1.2f, -0.2f, 0.2f);
                    // A flat spot (gx = gy = 0) gives z = 1, which is blue 255. The steepest slope
                    // (gx = 0.2, gy = 0) gives sqrt(0.84)·0.5 + 0.5 ≈ 0.958.
                    float z = Mathf.Sqrt(Mathf.Max(0f, 1f - 4f * gx * gx - 4f * gy * gy)) * 0.5f + 0.5f;
                    // Slopes are stored as 0.5 minus the gradient, so a flat pixel encodes as
                    // (128,128,255).
                    n[row + x] = new Color32((byte)Mathf.RoundToInt((0.5f - gx) * 255f),
                                             (byte)Mathf.RoundToInt((0.5f - gy) * 255f),
                                             (byte)Mathf.RoundToInt(z * 255f), 255);
                }
            }
            // Linear, no sRGB: slope is data. A fresh texture, not the cached sheet.
            Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, true, true)
            {
                name = key + " normals",
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Trilinear,
                hideFlags = HideFlags.DontUnloadUnusedAsset,
            };
            tex.SetPixels32(n);
            // Mipmaps are built from the new pixels, then the CPU copy is dropped.
            tex.Apply(updateMipmaps: true, makeNoLongerReadable: true);
            return tex;
        }
    }
}
