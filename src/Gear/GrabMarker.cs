/*
 * Builds a grab marker on the back of a storage box: a square plate textured with a diamond and a
 * hand icon, plus a thin horizontal bar. Both are sized and placed from the box's combined mesh
 * bounds, measured in the box's own local space. AttachToBoxBack asks LocalBounds for those bounds
 * first and skips the marker with a warning when none are usable. The plate and bar share lazily
 * created static materials. The plate texture is painted once on the CPU by testing every pixel
 * against a diamond border and the capsules that make up the hand. LogNativeCandidates is a
 * separate diagnostic that logs renderers whose names or materials mention grab, hand or arrow.
 */
using UnityEngine;

namespace IncreaseHardMod.Gear
{
    internal static class GrabMarker
    {
        /// <summary>
        /// Plate material, created by Material() on first use and reused for every later box, so
        /// the texture is only painted while this field is null.
        /// </summary>
        private static Material _material;

        internal const string PlateName = "IHM Grab Marker";
        internal const string BarName = "IHM Grab Bar";
        private static Material _barMaterial;

        /// <summary>
        /// Each renderer, inactive ones included, becomes one line: its name followed by " |
        /// material (texture)" for every non-null shared material. A line is kept only when that
        /// whole text contains grab, hand or arrow, ignoring case. Kept lines are joined with "; ",
        /// and nothing is logged when no line matches.
        /// </summary>
        internal static void LogNativeCandidates(GameObject donor)
        {
            var found = new System.Text.StringBuilder();
            foreach (Renderer renderer in donor.GetComponentsInChildren<Renderer>(true))
            {
                string line = renderer.name;
                foreach (Material material in renderer.sharedMaterials)
                    if (material != null)
                        line += " | " + material.name + (material.mainTexture != null
                            ? " (" + material.mainTexture.name + ")" : string.Empty);
                if (line.IndexOf("grab", System.StringComparison.OrdinalIgnoreCase) >= 0
                    || line.IndexOf("hand", System.StringComparison.OrdinalIgnoreCase) >= 0
                    || line.IndexOf("arrow", System.StringComparison.OrdinalIgnoreCase) >= 0)
                    found.Append(found.Length > 0 ? "; " : string.Empty).Append(line);
            }
            if (found.Length > 0)
                Plugin.Log.LogInfo("[Flame] Native grab-plate candidates: " + found);
        }

        /// <summary>
        /// Adds the plate and bar as children of box on the given layer. Their positions come from
        /// box-local bounds, so the box's own scale and rotation carry over. Each call adds a
        /// further pair.
        /// </summary>
        internal static void AttachToBoxBack(Transform box, int layer)
        {
            if (!LocalBounds(box, out Bounds bounds))
            {
                Plugin.Log.LogWarning("[Flame] Storage box has no mesh bounds; grab marker skipped.");
                return;
            }
            // The plate is 46% of the smaller of width and height; for a box 0.8 wide and 0.5 tall
            // this gives 0.5 × 0.46 = 0.23.
            float diameter = Mathf.Min(bounds.size.x, bounds.size.y) * 0.46f;

            var plate = GameObject.CreatePrimitive(PrimitiveType.Quad);
            plate.name = PlateName;
            plate.layer = layer;
            // DestroyImmediate removes the primitive's collider at once rather than at the end of
            // the frame, so the marker never adds a collision shape to the box.
            Object.DestroyImmediate(plate.GetComponent<Collider>());
            plate.transform.SetParent(box, false);
            // Centred across the box, raised by 30% of the half-height above the centre, and set
            // 0.004 beyond the back face (minimum z) so it does not coincide with the box surface.
            plate.transform.localPosition = new Vector3(
                bounds.center.x, bounds.center.y + bounds.extents.y * 0.30f, bounds.min.z - 0.004f);
            plate.transform.localRotation = Quaternion.identity;
            plate.transform.localScale = new Vector3(diameter, diameter, 1f);
            var renderer = plate.GetComponent<MeshRenderer>();
            renderer.sharedMaterial = Material();
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;

            var bar = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            bar.name = BarName;
            bar.layer = layer;
            Object.DestroyImmediate(bar.GetComponent<Collider>());
            bar.transform.SetParent(box, false);
            // The bar spans 86% of the box width. It sits 82% of the half-height above the centre,
            // near the top edge, and 0.055 out from the back face, standing clear of the plate.
            float length = bounds.size.x * 0.86f;
            float thickness = 0.028f;
            bar.transform.localPosition = new Vector3(
                bounds.center.x, bounds.center.y + bounds.extents.y * 0.82f, bounds.min.z - 0.055f);
            // The built-in cylinder is 2 units tall along its local Y with diameter 1. Rolling it
            // 90° about Z lays it along the box's X. A Y scale of length/2 makes its full length
            // equal length, and X/Z scales of 2×thickness give a diameter of 0.056.
            bar.transform.localRotation = Quaternion.Euler(0f, 0f, 90f);
            bar.transform.localScale = new Vector3(thickness * 2f, length * 0.5f, thickness * 2f);
            var barRenderer = bar.GetComponent<MeshRenderer>();
            barRenderer.sharedMaterial = BarMaterial();
            barRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        private static Material BarMaterial()
        {
            if (_barMaterial != null) return _barMaterial;
            _barMaterial = new Material(Shader.Find("Sprites/Default"))
            {
                name = BarName,
                hideFlags = HideFlags.HideAndDontSave,
            };
            return _barMaterial;
        }

        /// <summary>
        /// Transforms the eight corners of every rendered mesh's own bounds into root's local space
        /// and grows one box around them, so offset, rotated or scaled children are handled.
        /// Filters without a mesh, or without a Renderer on the same object, are skipped. Returns
        /// false when nothing was found or when width or height is 0.01 or less.
        /// </summary>
        private static bool LocalBounds(Transform root, out Bounds bounds)
        {
            bounds = new Bounds();
            bool any = false;
            Matrix4x4 worldToLocal = root.worldToLocalMatrix;
            MeshFilter[] filters = root.GetComponentsInChildren<MeshFilter>(true);
            foreach (MeshFilter filter in filters)
            {
                Mesh mesh = filter.sharedMesh;
                if (mesh == null || filter.GetComponent<Renderer>() == null) continue;
                Bounds meshBounds = mesh.bounds;
                // Combines child-local to world with world to root-local, so one multiply maps
                // each corner.
                Matrix4x4 matrix = worldToLocal * filter.transform.localToWorldMatrix;
                for (int corner = 0; corner < 8; corner++)
                {
                    // Bits 0, 1 and 2 of corner pick min or max on x, y and z; for example, corner
                    // 5 (binary 101) gives +x, −y, +z.
                    Vector3 local = meshBounds.center + Vector3.Scale(meshBounds.extents, new Vector3(
                        (corner & 1) == 0 ? -1f : 1f,
                        (corner & 2) == 0 ? -1f : 1f,
                        (corner & 4) == 0 ? -1f : 1f));
                    Vector3 point = matrix.MultiplyPoint3x4(local);
                    // The first point seeds a zero-size box; growing the default Bounds instead
                    // would always include the origin.
                    if (!any) { bounds = new Bounds(point, Vector3.zero); any = true; }
                    else bounds.Encapsulate(point);
                }
            }
            return any && bounds.size.x > 0.01f && bounds.size.y > 0.01f;
        }

        private static Material Material()
        {
            if (_material != null) return _material;
            _material = new Material(Shader.Find("Sprites/Default"))
            {
                name = PlateName,
                mainTexture = Texture(),
                renderQueue = 3000,
                hideFlags = HideFlags.HideAndDontSave,
            };
            return _material;
        }

        /// <summary>
        /// Paints a 128×128 image by Manhattan distance from the centre (63.5, 63.5): up to 60 is
        /// the diamond, 53–60 is a white border, the inside is translucent grey, and the outside is
        /// clear. For example, pixel (10, 63) has distance 53.5 + 0.5 = 54 and lands on the border.
        /// The hand is only drawn below 51, which leaves a grey gap before the border.
        /// </summary>
        private static Texture2D Texture()
        {
            const int size = 128;
            var white = Color.white;
            var grey = new Color(0.25f, 0.25f, 0.25f, 0.55f);
            var pixels = new Color[size * size];
            for (int x = 0; x < size; x++)
                for (int y = 0; y < size; y++)
                {
                    float diamond = Mathf.Abs(x - 63.5f) + Mathf.Abs(y - 63.5f);
                    var pixel = Color.clear;
                    if (diamond <= 60f)
                        pixel = diamond >= 53f ? white : grey;
                    if (diamond < 51f && Hand(x, y)) pixel = white;
                    // Row-major index y*size+x matches the order SetPixels expects, with row 0 at
                    // the bottom, so larger y is higher on the plate.
                    pixels[y * size + x] = pixel;
                }
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                name = PlateName,
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.HideAndDontSave,
            };
            texture.SetPixels(pixels);
            // No mipmaps, and makeNoLongerReadable drops the CPU copy, so the pixels cannot be
            // read or changed after this point.
            texture.Apply(false, true);
            return texture;
        }

        // Finger columns and tip heights, in texture pixels.
        private static readonly System.Collections.Generic.List<(float finger, float top)> Fingers =
            new System.Collections.Generic.List<(float, float)> { (50f, 88f), (60f, 94f), (70f, 92f), (80f, 84f) };

        /// <summary>
        /// A palm capsule runs from (64,44) to (64,60) with radius 17. Four fingers rise from y 58
        /// to their tip heights, and a thumb slants from (50,50) up to (36,66). Since y grows
        /// upward, the fingers point up on the plate.
        /// </summary>
        private static bool Hand(int x, int y)
        {
            if (Capsule(x, y, new Vector2(64f, 44f), new Vector2(64f, 60f), 17f)) return true;
            foreach (var finger in Fingers)
            {
                float fx = finger.finger;
                float top = finger.top;
                if (Capsule(x, y, new Vector2(fx, 58f), new Vector2(fx, top), 4.2f)) return true;
            }
            return Capsule(x, y, new Vector2(50f, 50f), new Vector2(36f, 66f), 4.6f); // thumb
        }

        /// <summary>
        /// Projects the pixel onto segment a–b and clamps the fraction to 0–1, so the ends are
        /// rounded, then compares squared distances. For example, pixel (64,30) on the palm clamps
        /// to a = (64,44), with distance 14 ≤ 17, so it is inside.
        /// </summary>
        private static bool Capsule(int x, int y, Vector2 a, Vector2 b, float radius)
        {
            var point = new Vector2(x, y);
            Vector2 delta = b - a;
            float fraction = Mathf.Clamp01(Vector2.Dot(point - a, delta) / delta.sqrMagnitude);
            return (point - (a + delta * fraction)).sqrMagnitude <= radius * radius;
        }
    }
}
