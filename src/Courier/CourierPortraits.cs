// A portrait of an animal for the HUD: a copy is built far below the map, shot by a
// small camera against black and then against white, and the difference between the
// two shots gives each pixel's alpha.

using System;
using System.Collections.Generic;
using UnityEngine;

namespace IncreaseHardMod.Courier
{
    /// <summary>One portrait per animal, cached for the run; a failed capture is
    /// remembered as a failure.</summary>
    internal static class CourierPortraits
    {
        private const int Size = 192;

        // Far below any level.
        private static readonly Vector3 Studio = new Vector3(0f, -4000f, 0f);
        /// <summary>
        /// Indexed by animal; a failed capture stores the black texture, so it is not retried.
        /// </summary>
        private static readonly Texture2D[] Cache = new Texture2D[CourierRules.Animals];
        private static readonly Dictionary<int, Sprite> Sprites = new Dictionary<int, Sprite>();
        private static int _lastFrame = -1;

        internal static Sprite Get(int animal)
        {
            if (animal < 0 || animal >= CourierRules.Animals)
            {
                return null;
            }
            Sprite cached;
            // The null check also catches a sprite Unity has already destroyed.
            if (Sprites.TryGetValue(animal, out cached) && cached != null)
            {
                return cached;
            }
            if (Cache[animal] == null)
            {
                // One capture per frame at most; the rest wait a frame.
                if (Time.frameCount == _lastFrame)
                {
                    // Callers get null this frame and must ask again later.
                    return null;
                }
                _lastFrame = Time.frameCount;
                try
                {
                    Cache[animal] = Capture(animal);
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("[Courier] Portrait of " + CourierLook.Voice(animal)
                        + " failed: " + ex.Message);
                    Cache[animal] = Texture2D.blackTexture; // Remembered, so it is tried once.
                }
                if (Cache[animal] == null)
                {
                    return null;
                }
            }
            // Sprites are rebuilt from the cached texture if they were lost, with no new capture.
            cached = Sprite.Create(Cache[animal], new Rect(0f, 0f,
                Cache[animal].width, Cache[animal].height), new Vector2(0.5f, 0.5f), 100f);
            cached.name = "IHM courier portrait " + CourierLook.Voice(animal);
            Sprites[animal] = cached;
            return cached;
        }

        /// <summary>Build a copy with that look, shoot it against black and white, and
        /// read the alpha back out of how much of the background a pixel kept.</summary>
        private static Texture2D Capture(int animal)
        {
            // Default swatches in all three slots, so every portrait shows the plain colours.
            GameObject rig = CourierVisual.Create(CourierRules.PackLook(animal,
                CourierRules.DefaultSwatch, CourierRules.DefaultSwatch, CourierRules.DefaultSwatch))
                .gameObject;
            GameObject camHolder = new GameObject("IHM courier portrait rig");
            RenderTexture target = null;
            try
            {
                rig.transform.SetPositionAndRotation(Studio, Quaternion.Euler(0f, 200f, 0f));
                // The copy only poses, so its danger checks stay off.
                foreach (CourierDanger danger in rig.GetComponentsInChildren<CourierDanger>(true))
                {
                    danger.enabled = false;
                }

                // Frame every visible renderer, fitted by the bounds' radius.
                var bound = new Bounds(Studio + Vector3.up * 0.35f, Vector3.one * 0.1f);
                foreach (Renderer r in rig.GetComponentsInChildren<Renderer>())
                {
                    if (r.enabled && r.gameObject.activeInHierarchy)
                    {
                        bound.Encapsulate(r.bounds);
                    }
                }
                // The bounds' half-diagonal is the radius of a sphere that holds them; 0.2 is the
                // floor for a tiny rig.
                float radius = Mathf.Max(0.2f, bound.extents.magnitude);

                var cam = camHolder.AddComponent<Camera>();
                // Disabled so it only renders when Render is called.
                cam.enabled = false;
                cam.fieldOfView = 26f;
                cam.nearClipPlane = 0.05f;
                cam.farClipPlane = radius * 12f + 5f;
                cam.clearFlags = CameraClearFlags.SolidColor;
                Vector3 dir = new Vector3(0f, 0.28f, 1f).normalized;
                cam.transform.position = bound.center + dir
                    * (radius / Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad) * 1.05f);
                cam.transform.LookAt(bound.center);

                // A warm key light beside the camera and a cooler fill on the other side.
                var key = new GameObject("Key").AddComponent<Light>();
                key.transform.SetParent(camHolder.transform, false);
                key.transform.position = cam.transform.position + cam.transform.right * 0.8f
                    + Vector3.up * 0.8f;
                key.type = LightType.Point;
                key.range = radius * 10f + 4f;
                key.intensity = 2.4f;
                key.shadows = LightShadows.None;
                var fill = new GameObject("Fill").AddComponent<Light>();
                fill.transform.SetParent(camHolder.transform, false);
                fill.transform.position = cam.transform.position - cam.transform.right * 1f;
                fill.type = LightType.Point;
                fill.range = radius * 10f + 4f;
                fill.intensity = 1.1f;
                fill.color = new Color(0.85f, 0.9f, 1f);
                fill.shadows = LightShadows.None;

                target = RenderTexture.GetTemporary(Size, Size, 24, RenderTextureFormat.ARGB32);
                cam.targetTexture = target;
                bool wasFog = RenderSettings.fog;
                // Fog is restored straight after the shots; an exception in a shot leaves it off.
                RenderSettings.fog = false; // Fog would tint the shots.

                Color32[] lit = Shot(cam, target, Color.black);
                Color32[] back = Shot(cam, target, Color.white);
                RenderSettings.fog = wasFog;

                var pixels = new Color32[Size * Size];
                for (int i = 0; i < pixels.Length; i++)
                {
                    // gain is the share of the white background that did not show through: 0 for
                    // empty pixels, 1 for solid ones. An empty pixel reads 0 on black and 255 on
                    // white.
                    float gain = 1f - (back[i].r - lit[i].r + (back[i].g - lit[i].g)
                        + (back[i].b - lit[i].b)) / (3f * 255f);
                    gain = Mathf.Clamp01(gain);
                    // Near-empty pixels become clear so dividing by a tiny gain cannot blow up
                    // noise.
                    if (gain < 0.02f)
                    {
                        pixels[i] = new Color32(0, 0, 0, 0);
                        continue;
                    }
                    // Un-multiplied by the coverage, so the colours stay true.
                    pixels[i] = new Color32(
                        (byte)Mathf.Min(255f, lit[i].r / gain),
                        (byte)Mathf.Min(255f, lit[i].g / gain),
                        (byte)Mathf.Min(255f, lit[i].b / gain),
                        (byte)(gain * 255f));
                }
                var texture = new Texture2D(Size, Size, TextureFormat.RGBA32, false)
                {
                    name = "IHM courier portrait " + CourierLook.Voice(animal),
                    filterMode = FilterMode.Bilinear,
                    wrapMode = TextureWrapMode.Clamp,
                    hideFlags = HideFlags.HideAndDontSave,
                };
                texture.SetPixels32(pixels);
                texture.Apply();
                return texture;
            }
            finally
            {
                // Cleaned up even when a shot fails.
                if (target != null)
                {
                    RenderTexture.ReleaseTemporary(target);
                }
                // DestroyImmediate runs outside play callbacks too and frees the lights along with
                // their holder.
                UnityEngine.Object.DestroyImmediate(camHolder);
                UnityEngine.Object.DestroyImmediate(rig);
            }
        }

        /// <summary>One render against <paramref name="background"/>, read back as
        /// pixels.</summary>
        private static Color32[] Shot(Camera cam, RenderTexture target, Color background)
        {
            cam.backgroundColor = background;
            cam.Render();
            // The active render target is saved and restored so other rendering is not redirected.
            RenderTexture restore = RenderTexture.active;
            RenderTexture.active = target;
            var frame = new Texture2D(Size, Size, TextureFormat.RGBA32, false);
            // ReadPixels copies from whatever RenderTexture is active, which is why target is made
            // active first.
            frame.ReadPixels(new Rect(0f, 0f, Size, Size), 0, 0);
            frame.Apply();
            RenderTexture.active = restore;
            Color32[] colors = frame.GetPixels32();
            UnityEngine.Object.DestroyImmediate(frame);
            return colors;
        }
    }
}
