/*
 * Builds enemy map icons and caches them by enemy name. LoadPrepared runs once and fills the cache
 * from PNGs embedded in the assembly and then from the icon folder. When Get finds no icon for a
 * key, it renders the live enemy: every suitable mesh is drawn in flat white from a three-quarter
 * angle into a small render texture. Stylise then crops, rescales and outlines the result, and
 * Save writes it to the folder for later sessions. Failed captures are retried with a growing
 * delay. MapSprite wraps a cached texture as a sprite at a given world size.
 */
using System.Collections.Generic;
using System.IO;
using BepInEx;
using UnityEngine;
using UnityEngine.Rendering;

namespace IncreaseHardMod.Visuals
{
    // Flat white silhouettes of enemies with a dark outline, keyed by enemy name.
    internal static class MonsterIcons
    {
        /// <summary>
        /// Shared with MapIcons, which builds masks of this size for Stylise; any pixel array given
        /// to Stylise must hold Size * Size entries.
        /// </summary>
        internal const int Size = 128;
        internal const int Pad = 10; // margin around the figure
        internal const int Outline = 3; // band width
        /// <summary>
        /// One Entry per key, whether loaded from files or captured live. A key whose capture
        /// failed keeps an entry with no texture so the retry timing persists.
        /// </summary>
        private static readonly Dictionary<string, Entry> Cache = new Dictionary<string, Entry>();
        /// <summary>
        /// The mask material and the render target are created on the first capture and reused for
        /// every later one.
        /// </summary>
        private static Material _mask;
        private static RenderTexture _target;
        private const string ResourcePrefix = "IHM.MonsterIcon.";
        /// <summary>
        /// Set at the start of LoadPrepared, so loading is attempted once per process even if it
        /// throws.
        /// </summary>
        private static bool _prepared;

        // The enemy's name, falling back to the object name for unnamed prefabs.
        internal static string Key(EnemyParent enemy)
            => enemy == null ? null : (!string.IsNullOrEmpty(enemy.enemyName) ? enemy.enemyName : enemy.name);

        internal static Texture2D Get(EnemyParent enemy)
        {
            string key = Key(enemy);
            if (key == null) return null;
            LoadPrepared();
            if (!Cache.TryGetValue(key, out var entry)) Cache[key] = entry = new Entry();
            // Unity's bool conversion also treats a destroyed texture as missing, which leads to a
            // new capture.
            if (entry.Texture) return entry.Texture;
            if (Time.unscaledTime < entry.RetryAt) return null;
            entry.Tries++;
            // Tries is incremented before the delay is computed, so waits run 2, 3, 4 … seconds
            // and stay at 10 from the ninth try onward. Calls made during a wait return null
            // without rendering.
            entry.RetryAt = Time.unscaledTime + Mathf.Min(1f + entry.Tries, 10f);
            try { entry.Texture = Capture(enemy); }
            catch (System.Exception e) { Plugin.Log.LogWarning($"[MonsterIcons] {key}: icon capture failed: {e.Message}"); }
            if (entry.Texture != null)
            {
                Plugin.Log.LogInfo($"[MonsterIcons] Made the icon for {key}.");
                // A fresh capture is written to the icon folder so LoadPrepared picks it up in
                // later sessions.
                Save(key, entry.Texture);
            }
            else if (entry.Tries == 5)
            {
                // Logged only once, on the fifth failed try, not on every retry.
                Plugin.Log.LogInfo($"[MonsterIcons] {key}: no drawable shape yet (spawned={enemy.Spawned}); still trying.");
            }
            return entry.Texture;
        }

        /// <summary>
        /// Only looks up icons that are already cached (embedded, saved or captured earlier) and
        /// never starts a capture.
        /// </summary>
        internal static Texture2D GetPrepared(string key)
        {
            if (string.IsNullOrEmpty(key)) return null;
            LoadPrepared();
            return Cache.TryGetValue(key, out var entry) ? entry.Texture : null;
        }

        // Icons survive the session they were made in: first the copies shipped
        // with the mod, then those saved in the icon folder.
        private static void LoadPrepared()
        {
            if (_prepared) return;
            _prepared = true;
            int shipped = 0, saved = 0;
            try
            {
                var assembly = typeof(MonsterIcons).Assembly;
                foreach (string name in assembly.GetManifestResourceNames())
                {
                    if (!name.StartsWith(ResourcePrefix) || !name.EndsWith(".png")) continue;
                    using (var stream = assembly.GetManifestResourceStream(name))
                    {
                        if (stream == null) continue;
                        using (var memory = new MemoryStream())
                        {
                            stream.CopyTo(memory);
                            // The key is the resource name without the prefix and its
                            // four-character ".png" ending, so "IHM.MonsterIcon.X.png" gives "X".
                            if (Add(name.Substring(ResourcePrefix.Length, name.Length - ResourcePrefix.Length - 4), memory.ToArray()))
                                shipped++;
                        }
                    }
                }
            }
            catch (System.Exception e) { Plugin.Log.LogWarning($"[MonsterIcons] Couldn't load the shipped icons: {e.Message}"); }
            try
            {
                string folder = Path.Combine(Paths.BepInExRootPath, "IHM_MonsterIcons");
                if (Directory.Exists(folder))
                    foreach (string file in Directory.GetFiles(folder, "*.png"))
                    {
                        string key = Path.GetFileNameWithoutExtension(file);
                        // Embedded icons take precedence: a saved file whose key is already
                        // present is skipped.
                        if (!Cache.ContainsKey(key) && Add(key, File.ReadAllBytes(file))) saved++;
                    }
            }
            catch (System.Exception e) { Plugin.Log.LogWarning($"[MonsterIcons] Couldn't load saved icons: {e.Message}"); }
            Plugin.Log.LogInfo($"[MonsterIcons] Prepared icons: {shipped} shipped, {saved} saved on this PC.");
        }

        private static bool Add(string key, byte[] png)
        {
            // The 2x2 size is only a placeholder, since LoadImage replaces both size and content.
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = "IHM Monster Icon " + key };
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Bilinear;
            texture.hideFlags = HideFlags.HideAndDontSave;
            if (!texture.LoadImage(png)) { Object.Destroy(texture); return false; }
            // Replaces any existing entry, which also drops that key's cached sprites and retry
            // count.
            Cache[key] = new Entry { Texture = texture };
            return true;
        }

        internal static Sprite MapSprite(EnemyParent enemy, float worldSize)
        {
            var texture = Get(enemy);
            if (!texture || worldSize <= 0) return null;
            // Get only returns a texture after creating an entry under this same key, so this
            // lookup finds it.
            var entry = Cache[Key(enemy)];
            // Uses the same 1/10000 size rounding as MapIcons.Sprite, and each entry keeps its own
            // sprites per size.
            int key = Mathf.RoundToInt(worldSize * 10000f);
            if (!entry.Sprites.TryGetValue(key, out var sprite) || !sprite)
            {
                sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height),
                    new Vector2(.5f, .5f), texture.width / worldSize);
                sprite.name = "IHM Monster " + Key(enemy);
                entry.Sprites[key] = sprite;
            }
            return sprite;
        }

        private static Texture2D Capture(EnemyParent enemy)
        {
            // An enemy that hasn't spawned yet yields null, so Get tries again after its delay.
            if (enemy == null || !enemy.Spawned || enemy.Enemy == null) return null;

            // Every visible mesh under the enemy.
            var renderers = new List<Renderer>();
            bool any = false; Bounds bounds = default;
            foreach (var r in enemy.GetComponentsInChildren<Renderer>())
                if (r != null && r.enabled && r.gameObject.activeInHierarchy && !r.forceRenderingOff
                    && (r is MeshRenderer || r is SkinnedMeshRenderer))
                {
                    if (Decoration.Is(r)) continue;
                    // Oversized renderers are skipped.
                    var bb = r.bounds;
                    // A renderer whose bounds diagonal exceeds 12 units is left out of both the
                    // drawing and the framing.
                    if (bb.size.magnitude > 12f) continue;
                    renderers.Add(r);
                    if (!any) { bounds = bb; any = true; } else bounds.Encapsulate(bb);
                }
            if (!any) return null;

            if (_mask == null)
            {
                // The mask draws every mesh in solid white, so only coverage matters in the
                // captured image. Emission is also set in case the Standard fallback is used.
                var shader = Shader.Find("Unlit/Color") ?? Shader.Find("Standard");
                if (shader == null) return null;
                _mask = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
                _mask.SetColor("_Color", Color.white);
                if (_mask.HasProperty("_EmissionColor"))
                {
                    _mask.SetColor("_EmissionColor", Color.white);
                    _mask.EnableKeyword("_EMISSION");
                }
            }
            if (_target == null)
            {
                // A Size square with a depth buffer, created once and reused for every capture.
                _target = new RenderTexture(Size, Size, 24, RenderTextureFormat.ARGB32) { name = "IHM Monster Icon" };
                _target.filterMode = FilterMode.Point;
                _target.Create();
            }

            // Face the way it walks, so a thin enemy is seen from the side
            // rather than head-on.
            Transform faceSrc = (enemy.Enemy.HasRigidbody && enemy.Enemy.Rigidbody != null)
                ? enemy.Enemy.Rigidbody.transform : enemy.Enemy.transform;
            Vector3 facing = Vector3.ProjectOnPlane(faceSrc.forward, Vector3.up);
            // If the facing points straight up or down, it has no horizontal part, so world
            // forward is used instead.
            if (facing.sqrMagnitude < .001f) facing = Vector3.forward;
            facing.Normalize();
            Vector3 side = Vector3.Cross(Vector3.up, facing);
            // The camera sits in front of the enemy, shifted 0.8 to its side and 0.35 up before
            // normalizing, giving a three-quarter view from slightly above.
            Vector3 dir = (facing + side * .8f + Vector3.up * .35f).normalized;
            float radius = bounds.extents.magnitude;
            // At radius * 3 + 1 from the centre, the nearest point of the bounding sphere is 2r +
            // 1 away and the farthest is 4r + 1 away. Both lie between the near plane at .01 and
            // the far plane at 6r + 2.
            Vector3 eye = bounds.center + dir * (radius * 3f + 1f);
            // Inverting the camera transform gives world-to-camera, and the z flip follows Unity's
            // convention that a camera looks down negative Z in view space.
            var view = (Matrix4x4.Scale(new Vector3(1, 1, -1))
                        * Matrix4x4.TRS(eye, Quaternion.LookRotation(-dir, Vector3.up), Vector3.one).inverse);
            // The orthographic box is 5% wider than the bounding sphere radius so the silhouette
            // isn't clipped; a radius of 2 gives a 4.2-unit square.
            float half = radius * 1.05f;
            var proj = Matrix4x4.Ortho(-half, half, -half, half, .01f, radius * 6f + 2f);

            var buffer = new CommandBuffer { name = "IHM monster icon" };
            buffer.SetRenderTarget(_target);
            buffer.SetViewport(new Rect(0, 0, Size, Size));
            // Clearing to transparent black leaves the background at red 0, below Stylise's
            // threshold of 127.
            buffer.ClearRenderTarget(true, true, Color.clear);
            // GetGPUProjectionMatrix adapts the projection to the current graphics API's
            // clip-space conventions.
            buffer.SetViewProjectionMatrices(view, GL.GetGPUProjectionMatrix(proj, false));
            foreach (var renderer in renderers)
                for (int m = 0; m < renderer.sharedMaterials.Length; m++)
                    buffer.DrawRenderer(renderer, _mask, m);
            Graphics.ExecuteCommandBuffer(buffer);
            buffer.Release();

            var raw = new Texture2D(Size, Size, TextureFormat.RGBA32, false);
            // ReadPixels reads from the active render texture, so the target is swapped in and the
            // previous one restored afterwards.
            var previous = RenderTexture.active;
            RenderTexture.active = _target;
            raw.ReadPixels(new Rect(0, 0, Size, Size), 0, 0);
            raw.Apply();
            RenderTexture.active = previous;
            var pixels = raw.GetPixels32();
            Object.Destroy(raw);

            return Stylise(pixels);
        }

        // Crops the figure, scales it to fit, and draws it flat with a dark outline.
        internal static Texture2D Stylise(Color32[] pixels)
        {
            // The first pass counts pixels with red above 127 and finds their bounding box.
            int minX = Size, minY = Size, maxX = -1, maxY = -1, count = 0;
            for (int y = 0; y < Size; y++)
                for (int x = 0; x < Size; x++)
                    if (pixels[y * Size + x].r > 127)
                    {
                        count++;
                        if (x < minX) minX = x;
                        if (x > maxX) maxX = x;
                        if (y < minY) minY = y;
                        if (y > maxY) maxY = y;
                    }
            // Fewer than 40 such pixels counts as no shape, which makes Get retry later.
            if (count < 40) return null;
            int width = maxX - minX + 1, height = maxY - minY + 1;
            // The figure's longer side is scaled to 128 - 20 - 6 = 102 pixels, leaving room for
            // padding and outline. For example, a figure 51 wide and 34 tall gets scale 2 and
            // becomes 102 by 68, centred.
            float scale = (Size - Pad * 2 - Outline * 2) / (float)Mathf.Max(width, height);
            var solid = new bool[Size * Size];
            for (int y = 0; y < Size; y++)
                for (int x = 0; x < Size; x++)
                {
                    // Maps each output pixel back to the source relative to both centres and takes
                    // the source pixel at the floor of that position. Anything outside the box
                    // stays empty.
                    float sx = minX + (x - Size / 2f) / scale + width * .5f;
                    float sy = minY + (y - Size / 2f) / scale + height * .5f;
                    int x0 = Mathf.FloorToInt(sx), y0 = Mathf.FloorToInt(sy);
                    solid[y * Size + x] = x0 >= minX && x0 <= maxX && y0 >= minY && y0 <= maxY
                        && pixels[y0 * Size + x0].r > 127;
                }

            var final = new Color32[Size * Size];
            for (int y = 0; y < Size; y++)
                for (int x = 0; x < Size; x++)
                {
                    int i = y * Size + x;
                    if (solid[i])
                    {
                        // A solid pixel with an empty pixel two steps away in any of the four
                        // directions forms the bright 255 rim; deeper pixels get the slightly
                        // darker 225 fill.
                        byte value = !At(solid, x - 2, y) || !At(solid, x + 2, y) || !At(solid, x, y - 2) || !At(solid, x, y + 2) ? (byte)255 : (byte)225;
                        final[i] = new Color32(value, value, value, 255);
                    }
                    else
                    {
                        // Each empty pixel searches a 7x7 window for its nearest solid pixel.
                        float nearest = 99f;
                        for (int dy = -Outline; dy <= Outline; dy++)
                            for (int dx = -Outline; dx <= Outline; dx++)
                                if (At(solid, x + dx, y + dy)) nearest = Mathf.Min(nearest, Mathf.Sqrt(dx * dx + dy * dy));
                        // Alpha fades with distance: 230 at distance 1 or 2, about 154 at 2.83 and
                        // 115 at 3. Farther pixels stay transparent.
                        if (nearest <= Outline)
                            final[i] = new Color32(10, 8, 12, (byte)(230 * Mathf.Clamp01(Outline + .5f - nearest)));
                    }
                }

            var texture = new Texture2D(Size, Size, TextureFormat.RGBA32, true) { name = "IHM Monster Icon" };
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Bilinear;
            texture.hideFlags = HideFlags.HideAndDontSave;
            texture.SetPixels32(final);
            // Builds mipmaps and keeps the texture readable, which Save's EncodeToPNG needs.
            texture.Apply(true, false);
            return texture;
        }

        // Failures to save are only logged.
        private static void Save(string key, Texture2D texture)
        {
            try
            {
                string folder = Path.Combine(Paths.BepInExRootPath, "IHM_MonsterIcons");
                Directory.CreateDirectory(folder);
                string name = key;
                // Characters not allowed in file names become underscores.
                foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
                File.WriteAllBytes(Path.Combine(folder, name + ".png"), texture.EncodeToPNG());
            }
            catch (System.Exception e) { Plugin.Log.LogWarning($"[MonsterIcons] Couldn't save the {key} icon: {e.Message}"); }
        }

        /// <summary>
        /// Out-of-range positions count as empty, so a figure touching the border still gets a rim
        /// and outline there.
        /// </summary>
        private static bool At(bool[] mask, int x, int y)
            => x >= 0 && y >= 0 && x < Size && y < Size && mask[y * Size + x];

        /// <summary>
        /// Per-key state: the icon texture, its sprites keyed by rounded world size, and the
        /// capture try count and next retry time.
        /// </summary>
        private sealed class Entry
        {
            public Texture2D Texture;
            public readonly Dictionary<int, Sprite> Sprites = new Dictionary<int, Sprite>();
            public int Tries;
            public float RetryAt;
        }
    }
}
