/*
 * Draws simple white map symbols procedurally and caches them. Each Kind maps to a shape test over
 * normalized 0–1 coordinates. Texture samples that test at every pixel centre of a
 * MonsterIcons.Size square and passes the mask to MonsterIcons.Stylise, so these symbols get the
 * same crop, scale and outline as captured monsters. Sprite wraps the texture at a requested world
 * size and caches one sprite per kind and size.
 */
using System.Collections.Generic;
using UnityEngine;

namespace IncreaseHardMod.Visuals
{
    // Generated map symbols for things with no monster behind them. Monster
    // icons are separate: they're real captures, stored by enemy name.
    internal static class MapIcons
    {
        internal enum Kind { Shrine, Crystal, Player, DeadPlayer }
        private static readonly Dictionary<Kind, Texture2D> Textures = new Dictionary<Kind, Texture2D>();
        private static readonly Dictionary<(Kind kind, int size), Sprite> Sprites = new Dictionary<(Kind, int), Sprite>();

        internal static Sprite Sprite(Kind kind, float worldSize)
        {
            if (worldSize <= 0) return null;
            // Sizes are cached at 1/10000 precision, so a world size of 0.5 becomes key 5000.
            int key = Mathf.RoundToInt(worldSize * 10000f);
            if (Sprites.TryGetValue((kind, key), out var sprite) && sprite != null) return sprite;
            var texture = Texture(kind);
            // Stylise returns null for a mask with fewer than 40 lit pixels. That null is stored,
            // but the lookup above treats it as a miss, so the shape is rebuilt on the next call.
            if (texture == null) return null;
            // A pixels-per-unit of width / worldSize makes the sprite worldSize units across: 128
            // / 0.5 = 256, so 128 pixels span 0.5 units.
            sprite = UnityEngine.Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height),
                new Vector2(.5f, .5f), texture.width / worldSize);
            sprite.name = "IHM Map " + kind;
            return Sprites[(kind, key)] = sprite;
        }

        private static Texture2D Texture(Kind kind)
        {
            if (Textures.TryGetValue(kind, out var texture) && texture != null) return texture;
            // Any Kind not matched earlier, DeadPlayer included, draws the skull.
            System.Func<float, float, bool> shape = kind == Kind.Shrine ? Shrine
                : kind == Kind.Crystal ? Crystal
                : kind == Kind.Player ? Figure
                : DeathHead;
            const int size = MonsterIcons.Size;
            var pixels = new Color32[size * size];
            for (int y = 0; y < size; y++) for (int x = 0; x < size; x++)
                if (shape((x + .5f) / size, (y + .5f) / size))
                    pixels[y * size + x] = new Color32(255, 255, 255, 255);
            texture = MonsterIcons.Stylise(pixels);
            if (texture != null) texture.name = "IHM Map Icon " + kind;
            return Textures[kind] = texture;
        }

        private static bool Shrine(float u, float v)
        {
            float du = Mathf.Abs(u - .5f);
            bool statue = v < .14f && du < .34f || v >= .14f && v < .22f && du < .24f;
            bool column = v >= .22f && v < .50f && du < .10f;
            bool plinth = v >= .50f && v < .56f && du < .20f;
            // A diamond centred at v .76, reaching .17 up and down and .12 to each side.
            bool brazier = Mathf.Abs(v - .76f) / .17f + du / .12f <= 1f;
            return statue || column || plinth || brazier;
        }

        private static bool Crystal(float u, float v)
        {
            return Shard(u, v, .5f, .06f, .86f, .13f, 0) || Shard(u, v, .36f, .08f, .52f, .09f, 28) || Shard(u, v, .64f, .08f, .58f, .09f, -28);
        }

        private static bool Shard(float u, float v, float baseU, float baseV, float height, float half, float angle)
        {
            // Rotates the point into the shard's own frame: across runs up its axis from the base
            // and along runs sideways. The shard is a strip of half-width half up to 72% of its
            // height, then narrows linearly to a point. For a height of .86 the taper starts at
            // about .62.
            float r = angle * Mathf.Deg2Rad;
            float du = u - baseU, dv = v - baseV;
            float along = du * Mathf.Cos(r) + dv * Mathf.Sin(r);
            float across = -du * Mathf.Sin(r) + dv * Mathf.Cos(r);
            if (across < 0 || across > height) return false;
            float shoulder = height * .72f;
            return across < shoulder ? Mathf.Abs(along) < half : Mathf.Abs(along) < half * (1 - (across - shoulder) / (height - shoulder));
        }

        private static bool Figure(float u, float v)
        {
            float du = u - .5f;
            // The head is a circle of radius .15 (.0225 is .15 squared) centred at v .74.
            bool head = du * du + (v - .74f) * (v - .74f) < .0225f;
            // The body is the upper half of an ellipse centred at v .08, .30 wide and .46 tall
            // from its centre.
            bool body = v < .56f && v > .08f && du * du / (.30f * .30f) + (v - .08f) * (v - .08f) / (.46f * .46f) < 1 && v > .08f;
            return head || body;
        }

        private static bool DeathHead(float u, float v)
        {
            // Cranium above a narrower jaw, with eye sockets cut out.
            float du = u - .5f, dv = v - .55f;
            bool skull = du * du / (.36f * .36f) + dv * dv / (.32f * .32f) < 1f;
            bool jaw = v > .10f && v < .30f && Mathf.Abs(du) < .20f;
            // The eye sockets are circles of radius .085 placed .14 either side of centre,
            // slightly below the cranium's middle, and are removed from the filled area.
            bool eyes = (du + .14f) * (du + .14f) + (dv + .02f) * (dv + .02f) < .085f * .085f
                     || (du - .14f) * (du - .14f) + (dv + .02f) * (dv + .02f) < .085f * .085f;
            return (skull || jaw) && !eyes;
        }
    }
}
