// HUD icons, drawn once as stencils: glyph predicates in unit space fill a 128px
// texture, and the silhouette takes its colour from the HUD palette at draw time.

using UnityEngine;
using IncreaseHardMod.Hud;

namespace IncreaseHardMod.Courier
{
    /// <summary>Icons of the courier and its areas.</summary>
    internal static class CourierIcons
    {
        /// <summary>
        /// Holds the bracket sprite after its first build, and every later read of Brackets returns
        /// it. Unity's overloaded null test also treats a destroyed sprite as null, so the getter
        /// would then build a new one.
        /// </summary>
        private static Sprite _brackets;

        internal static Sprite Bolt
        {
            get
            {
                // Two triangles overlap in the middle: one has its flat edge at v 0.58 and the
                // other at v 0.42. The box across v 0.4 to 0.6 fills the gap between them near u
                // 0, so the halves read as one zigzag.
                return HudIcons.Silhouette("courier_bolt", (u, v) =>
                    Tri(u, v, 0.25f, 0f, -0.55f, 0.58f, 0.1f, 0.58f) ||
                    Tri(u, v, -0.25f, 1f, 0.55f, 0.42f, -0.1f, 0.42f) ||
                    Box(u, v, -0.12f, 0.4f, 0.12f, 0.6f), 128);
            }
        }

        internal static Sprite Crate
        {
            get
            {
                return HudIcons.Silhouette("courier_crate", (u, v) =>
                {
                    // The body box loses a narrow slot at its top centre (u within ±0.06, v 0.38
                    // to 0.62). Because v grows downwards, the flaps rise from the body's top edge
                    // at v 0.38 up to v 0.14 and lean outwards to u ±0.9.
                    bool body = Box(u, v, -0.72f, 0.38f, 0.72f, 0.95f) &&
                                !Box(u, v, -0.06f, 0.38f, 0.06f, 0.62f);
                    // Each flap is a quadrilateral written as two triangles that share a diagonal,
                    // and the right flap mirrors the left in u.
                    bool left = Tri(u, v, -0.72f, 0.38f, -0.05f, 0.38f, -0.9f, 0.14f) ||
                                Tri(u, v, -0.05f, 0.38f, -0.9f, 0.14f, -0.2f, 0.14f);
                    bool right = Tri(u, v, 0.72f, 0.38f, 0.05f, 0.38f, 0.9f, 0.14f) ||
                                 Tri(u, v, 0.05f, 0.38f, 0.9f, 0.14f, 0.2f, 0.14f);
                    return body || left || right;
                }, 128);
            }
        }

        internal static Sprite Store
        {
            get
            {
                return HudIcons.Silhouette("courier_store", (u, v) =>
                {
                    // Two posts and a crossbar along v 0.82 to 0.95 form a tray. The triangle's
                    // base sits at v 0.4 and its tip at v 0.74, so it points down into the tray,
                    // and the shaft overlaps its base.
                    bool stand = Box(u, v, -0.85f, 0.62f, -0.68f, 0.95f) ||
                                 Box(u, v, 0.68f, 0.62f, 0.85f, 0.95f) ||
                                 Box(u, v, -0.85f, 0.82f, 0.85f, 0.95f);
                    bool shaft = Box(u, v, -0.12f, 0.02f, 0.12f, 0.45f);
                    bool head = Tri(u, v, -0.42f, 0.4f, 0.42f, 0.4f, 0f, 0.74f);
                    return stand || shaft || head;
                }, 128);
            }
        }

        internal static Sprite People
        {
            get
            {
                // Two circles sit above two ellipses, and the v < 0.95 test cuts each ellipse off
                // flat at the bottom. The right figure is slightly larger (radius 0.23, ellipse
                // 0.48 by 0.34).
                return HudIcons.Silhouette("courier_people", (u, v) =>
                    Circle(u, v, -0.32f, 0.28f, 0.2f) || Circle(u, v, 0.38f, 0.24f, 0.23f) ||
                    (Ellipse(u, v, -0.32f, 0.82f, 0.42f, 0.3f) && v < 0.95f) ||
                    (Ellipse(u, v, 0.38f, 0.8f, 0.48f, 0.34f) && v < 0.95f), 128);
            }
        }

        internal static Sprite Cart
        {
            get
            {
                // The quad is a convex trapezoid, wider at v 0.2 than at v 0.66. The box extends
                // its top edge out to the left, and each circle reaches 0.11 in u but only 0.055
                // in v, as Circle halves v.
                return HudIcons.Silhouette("courier_cart", (u, v) =>
                    Quad(u, v, -0.7f, 0.2f, 0.85f, 0.2f, 0.65f, 0.66f, -0.5f, 0.66f) ||
                    Box(u, v, -0.95f, 0.1f, -0.62f, 0.2f) ||
                    Circle(u, v, -0.35f, 0.84f, 0.11f) || Circle(u, v, 0.45f, 0.84f, 0.11f), 128);
            }
        }

        internal static Sprite Backpack
        {
            get
            {
                return HudIcons.Silhouette("courier_backpack", (u, v) =>
                {
                    // Corners are rounded by 0.22 in u and 0.11 in v. The strap is the part of a
                    // ring, centred on the body's top edge, that lies above that edge, and the
                    // slit cuts a thin band across the body at v 0.6 to 0.62.
                    bool body = RoundBox(u, v, -0.62f, 0.22f, 0.62f, 0.98f, 0.22f);
                    bool strap = Ring(u, v, 0f, 0.22f, 0.26f, 0.1f) && v < 0.22f;
                    bool slit = Box(u, v, -0.36f, 0.6f, 0.36f, 0.62f);
                    return (body && !slit) || strap;
                }, 128);
            }
        }

        internal static Sprite Lock
        {
            get
            {
                return HudIcons.Silhouette("courier_lock", (u, v) =>
                {
                    // The shackle is the upper part of a ring centred at v 0.45. Keeping v < 0.46
                    // rather than 0.45 makes it overlap the body, whose box starts at v 0.45.
                    bool shackle = Ring(u, v, 0f, 0.45f, 0.42f, 0.14f) && v < 0.46f;
                    // The circle removed from the body reaches 0.1 in u and 0.05 in v around v
                    // 0.68.
                    bool body = RoundBox(u, v, -0.7f, 0.45f, 0.7f, 0.98f, 0.12f) &&
                                !Circle(u, v, 0f, 0.68f, 0.1f);
                    return body || shackle;
                }, 128);
            }
        }

        internal static Sprite Heart
        {
            get
            {
                return HudIcons.Silhouette("courier_menu_heart", (u, v) =>
                {
                    // Maps the glyph into the heart curve's own frame, where (x²+y²−1)³ − x²y³ ≤ 0
                    // is inside. x stretches u by 1.15, and y flips v so it grows upwards, putting
                    // v 0.55 at y 0.15. For u 0, v 0.55: a ≈ −0.98 and a³ ≈ −0.93, so the centre
                    // is filled.
                    float x = u * 1.15f;
                    float y = (0.55f - v) * 2.4f + 0.15f;
                    float a = x * x + y * y - 1f;
                    return a * a * a - x * x * y * y * y <= 0f;
                }, 128);
            }
        }

        internal static Sprite Paw
        {
            get
            {
                // A wide ellipse lies below four circles, with the outer pair lower (v 0.38) than
                // the inner pair (v 0.2).
                return HudIcons.Silhouette("courier_paw", (u, v) =>
                    Ellipse(u, v, 0f, 0.72f, 0.42f, 0.26f) ||
                    Circle(u, v, -0.55f, 0.38f, 0.15f) || Circle(u, v, -0.2f, 0.2f, 0.15f) ||
                    Circle(u, v, 0.2f, 0.2f, 0.15f) || Circle(u, v, 0.55f, 0.38f, 0.15f), 128);
            }
        }

        internal static Sprite Head
        {
            get
            {
                // The circle at v 0.45 reaches only 0.2 in v, ending at 0.65, so the box from v
                // 0.78 stands apart below it. The two small circles are cut out of it.
                return HudIcons.Silhouette("courier_head", (u, v) =>
                    (Circle(u, v, 0f, 0.45f, 0.4f) &&
                     !Circle(u, v, -0.16f, 0.42f, 0.08f) && !Circle(u, v, 0.16f, 0.42f, 0.08f)) ||
                    Box(u, v, -0.28f, 0.78f, 0.28f, 0.95f), 128);
            }
        }

        internal static Sprite Dash
        {
            get
            {
                // The triangle points right with its tip at (0.9, 0.5), and two bars of unequal
                // length trail to its left.
                return HudIcons.Silhouette("courier_dash", (u, v) =>
                    Tri(u, v, 0.1f, 0.1f, 0.9f, 0.5f, 0.1f, 0.9f) ||
                    Box(u, v, -0.9f, 0.3f, -0.05f, 0.4f) || Box(u, v, -0.7f, 0.6f, -0.05f, 0.7f), 128);
            }
        }

        internal static Sprite Wings
        {
            get
            {
                // Both ellipses are cut off below v 0.62, and the circle between them overlaps
                // their inner ends.
                return HudIcons.Silhouette("courier_wings", (u, v) =>
                    (Ellipse(u, v, -0.45f, 0.45f, 0.45f, 0.28f) && v < 0.62f) ||
                    (Ellipse(u, v, 0.45f, 0.45f, 0.45f, 0.28f) && v < 0.62f) ||
                    Circle(u, v, 0f, 0.6f, 0.14f), 128);
            }
        }

        internal static Sprite Coin
        {
            get
            {
                // The ring with r 0.32 and w 0.05 removes distances 0.22 to 0.32 from the disc of
                // radius 0.46, leaving an outer rim and an inner disc.
                return HudIcons.Silhouette("courier_coin", (u, v) =>
                    Circle(u, v, 0f, 0.5f, 0.46f) && !Ring(u, v, 0f, 0.5f, 0.32f, 0.05f), 128);
            }
        }

        internal static Sprite Palette
        {
            get
            {
                // A 0.9 by 0.44 ellipse around v 0.5 has three circular holes of different sizes
                // removed.
                return HudIcons.Silhouette("courier_palette", (u, v) =>
                    Ellipse(u, v, 0f, 0.5f, 0.9f, 0.44f) &&
                    !Circle(u, v, 0.45f, 0.62f, 0.12f) && !Circle(u, v, -0.4f, 0.35f, 0.09f) &&
                    !Circle(u, v, 0f, 0.28f, 0.09f), 128);
            }
        }

        /// <summary>Four corner brackets, drawn white so they can be tinted.</summary>
        internal static Sprite Brackets
        {
            get
            {
                if (_brackets != null)
                {
                    return _brackets;
                }
                // The L legs are 14 pixels long and 3 thick in this 48-pixel square. The sprite's
                // borders are also 14, so each L lies wholly in a corner cell, and the stretched
                // middle cells hold only transparent pixels.
                const int size = 48;
                var pixels = new Color32[size * size];
                for (int y = 0; y < size; y++)
                {
                    for (int x = 0; x < size; x++)
                    {
                        // `left` is true in the three outer columns on both sides, and `bottom` in
                        // the three outer rows at top and bottom. hLeg and vLeg mark the 14 pixels
                        // nearest either end of a row or column.
                        bool left = x < 3 || x >= size - 3;
                        bool bottom = y < 3 || y >= size - 3;
                        bool hLeg = x < 14 || x >= 34;
                        bool vLeg = y < 14 || y >= 34;
                        // A pixel is lit where an outer column meets a column end zone or an outer
                        // row meets a row end zone, which draws four 14 by 14 L shapes.
                        bool on = (left && vLeg) || (bottom && hLeg);
                        // Off pixels stay white with zero alpha, so bilinear filtering at an L's
                        // edge blends toward transparent white rather than darkening it.
                        pixels[y * size + x] = on
                            ? new Color32(255, 255, 255, 255)
                            : new Color32(255, 255, 255, 0);
                    }
                }
                // HideAndDontSave keeps the texture hidden and exempt from unused-asset unloading,
                // so the cached sprite keeps a live texture.
                var texture = new Texture2D(size, size, TextureFormat.RGBA32, false)
                {
                    name = "IHM courier brackets",
                    filterMode = FilterMode.Bilinear,
                    hideFlags = HideFlags.HideAndDontSave,
                };
                texture.SetPixels32(pixels);
                // Apply uploads the pixels set just before it; without it the GPU copy would not
                // hold them.
                texture.Apply();
                // Corners stay square at any aspect, by borders rather than scaling.
                _brackets = Sprite.Create(texture, new Rect(0f, 0f, size, size),
                    new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect,
                    new Vector4(14f, 14f, 14f, 14f));
                return _brackets;
            }
        }

        // Unit-space glyphs; v grows downwards.
        private static bool Box(float u, float v, float x0, float y0, float x1, float y1)
        {
            // Edges are inclusive on all four sides.
            return u >= x0 && u <= x1 && v >= y0 && v <= y1;
        }

        private static bool Circle(float u, float v, float cx, float cy, float r)
        {
            // Doubling the v offset makes a circle reach r along u but only r/2 along v, which
            // suits glyphs laid out over u about −1 to 1 and v about 0 to 1. The coin's radius
            // 0.46 around v 0.5 spans v 0.27 to 0.73.
            return Mathf.Pow(u - cx, 2f) + Mathf.Pow((v - cy) * 2f, 2f) <= r * r;
        }

        private static bool Ellipse(float u, float v, float cx, float cy, float rx, float ry)
        {
            // Ellipse takes each radius in its own axis with no doubling of v, so ry is measured
            // directly in v.
            return Mathf.Pow(u - cx, 2f) / (rx * rx) + Mathf.Pow(v - cy, 2f) / (ry * ry) <= 1f;
        }

        private static bool Ring(float u, float v, float cx, float cy, float r, float w)
        {
            // d uses Circle's doubled v, and the band kept runs from r − 2w to r. For the coin (r
            // 0.32, w 0.05) that is d from 0.22 to 0.32.
            float d = Mathf.Sqrt(Mathf.Pow(u - cx, 2f) + Mathf.Pow((v - cy) * 2f, 2f));
            return d <= r && d >= r - w * 2f;
        }

        private static bool RoundBox(float u, float v, float x0, float y0, float x1, float y1, float r)
        {
            if (!Box(u, v, x0, y0, x1, y1))
            {
                return false;
            }
            // Clamping finds the nearest point of the box shrunk by r along u and r/2 along v.
            // Anywhere but the corners the remaining offset stays within r, so only corner points
            // can fail the test.
            float cx = Mathf.Clamp(u, x0 + r, x1 - r);
            float cy = Mathf.Clamp(v, y0 + r * 0.5f, y1 - r * 0.5f);
            return Mathf.Pow(u - cx, 2f) + Mathf.Pow((v - cy) * 2f, 2f) <= r * r;
        }

        private static bool Tri(float x, float y, float ax, float ay, float bx, float by,
                                float cx, float cy)
        {
            // Each d is a cross product telling which side of one edge the point lies on. The
            // point is inside, or on an edge, when no two signs disagree, so either winding order
            // works.
            float d1 = (x - bx) * (ay - by) - (ax - bx) * (y - by);
            float d2 = (x - cx) * (by - cy) - (bx - cx) * (y - cy);
            float d3 = (x - ax) * (cy - ay) - (cx - ax) * (y - ay);
            bool neg = d1 < 0f || d2 < 0f || d3 < 0f;
            bool pos = d1 > 0f || d2 > 0f || d3 > 0f;
            return !(neg && pos);
        }

        private static bool Quad(float x, float y, float ax, float ay, float bx, float by,
                                 float cx, float cy, float dx, float dy)
        {
            // Splits the shape along the diagonal a–c into two triangles, which covers it whenever
            // that diagonal lies inside, as in the convex cart body.
            return Tri(x, y, ax, ay, bx, by, cx, cy) || Tri(x, y, ax, ay, cx, cy, dx, dy);
        }
    }
}
