/*
 * Describes and procedurally builds the ritual's loot. The key lists decide which items a
 * collection requires and which Build can shape from code. RitualOnly yields sixteen entries:
 * monitor, tower, cube, the eight RitualRewardRules keys, then five skeletons. Build turns a key
 * into a ValuableArtModel by stacking chamfered boxes into ProcMesh groups. Each group goes
 * through Add, which bakes it, records a part and a material at the same index, and disposes of
 * the temporary Mesh.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using IncreaseHardMod.Visuals;

namespace IncreaseHardMod.Valuables
{
    /// <summary>
    /// Procedural ritual loot: computer parts, the ritual cube and five skeletons
    /// whose keys 0–4 select authored poses.
    /// </summary>
    internal static class RitualLoot
    {
        internal static readonly string[] PcParts = { "ritual_monitor", "ritual_tower", "graphics_card", "ram_pair", "rgb_keyboard", "rgb_mouse" };
        internal static readonly string[] ResortParts = { "gold_ingot", "crystal_skull", "bath_gift_set" };
        /// <summary>
        /// True when the key is in either list. Array.IndexOf compares with string equality, so
        /// matching is exact and case-sensitive, and a null key gives false.
        /// </summary>
        internal static bool RequiredFromCollection(string key)
        {
            return Array.IndexOf(PcParts, key) >= 0 || Array.IndexOf(ResortParts, key) >= 0;
        }
        internal const int SkeletonCount = 5;
        internal const string Cube = "ritual_cube";
        internal static string SkeletonKey(int i) { return "ritual_bones_" + i; }

        /// <summary>
        /// None of these entries is tied to a map. The cube and every reward pass one number twice
        /// after the 4.0, where the computer parts pass a lower and a higher figure, such as 2400
        /// and 3400.
        /// </summary>
        internal static IEnumerable<CollectionEntry> RitualOnly
        {
            get
            {
                yield return new CollectionEntry("ritual_monitor", LootMap.None, 2.0f, 2400f, 3400f, LootFragility.Normal);
                yield return new CollectionEntry("ritual_tower", LootMap.None, 3.0f, 3600f, 4800f, LootFragility.Normal);
                yield return new CollectionEntry(Cube, LootMap.None, 4.0f, 250000f, 250000f, LootFragility.Reinforced);
                foreach (string key in RitualRewardRules.Keys)
                    yield return new CollectionEntry(key, LootMap.None, 4.0f, RitualRewardRules.Value, RitualRewardRules.Value, LootFragility.Reinforced);
                for (int i = 0; i < SkeletonCount; i++)
                    yield return new CollectionEntry(SkeletonKey(i), LootMap.None, 2.2f, 4200f, 5200f, LootFragility.Sturdy);
            }
        }

        /// <summary>
        /// graphics_card, ram_pair and the resort parts are required but not procedural. A null key
        /// fails every equality test and is guarded before StartsWith, so it returns false.
        /// </summary>
        internal static bool IsProcedural(string key) =>
            key == "rgb_keyboard" || key == "rgb_mouse" || key == "ritual_monitor" ||
            key == "ritual_tower" || key == Cube || (key != null && key.StartsWith("ritual_bones_", StringComparison.Ordinal));

        // LED colours: red, orange, green, blue, violet, magenta.
        internal static readonly Color[] Glow =
        {
            new Color(0.96f, 0.28f, 0.15f), new Color(0.93f, 0.58f, 0.15f),
            new Color(0.50f, 0.91f, 0.20f), new Color(0.12f, 0.68f, 0.93f),
            new Color(0.58f, 0.35f, 0.98f), new Color(0.95f, 0.23f, 0.61f)
        };
        private static readonly Color Case = new Color(0.080f, 0.092f, 0.107f);
        private static readonly Color Trim = new Color(0.230f, 0.270f, 0.300f);
        private static readonly Color Bone = new Color(0.720f, 0.620f, 0.460f);
        private static readonly Color Inset = new Color(0.065f, 0.049f, 0.040f);

        /// <summary>
        /// The cube and skeleton branches return early with their own parts. Any key that matches
        /// no earlier branch is treated as a skeleton. The four other branches fall through and add
        /// their glow groups first, then case, then details, so material indices follow that order.
        /// </summary>
        internal static ValuableArtModel Build(string key)
        {
            var parts = new List<ValuableArtPart>();
            var materials = new List<ValuableArtMaterial>();
            ProcMesh body = new ProcMesh(), detail = new ProcMesh();
            if (key == "rgb_keyboard")
            {
                Box(body, 0f, .043f, 0f, .64f, .083f, .260f);
                Box(detail, 0f, .087f, 0f, .61f, .020f, .227f);
                // Five rows of fifteen keys: x runs from (0-7)*.039 = -.273 to (14-7)*.039 = .273
                // and z from -.082 to .082. Each key gets a dark cap in detail and a thin strip
                // just above it in its row's glow mesh.
                for (int r = 0; r < 5; r++)
                {
                    var glow = new ProcMesh();
                    for (int c = 0; c < 15; c++)
                    {
                        // On the front row, r = 4, columns 4 to 9 are skipped. That is six keys,
                        // and the wide box added after the loop fills the gap.
                        if (r == 4 && c >= 4 && c <= 9) continue;
                        float x = (c - 7) * .039f, z = (r - 2) * .041f;
                        Box(detail, x, .106f, z, .032f, .020f, .034f);
                        Box(glow, x, .118f, z, .018f, .005f, .013f);
                    }
                    if (r == 4)
                    {
                        Box(detail, -.019f, .106f, .082f, .23f, .020f, .033f);
                        Box(glow, -.019f, .118f, .082f, .18f, .005f, .007f);
                    }
                    Add("rgb_row_" + r, glow, Glow[r], 1.25f, parts, materials, key);
                }
            }
            else if (key == "rgb_mouse")
            {
                body.Crystal(ProcMesh.TRS(new Vector3(0, .068f, .008f), Vector3.zero, new Vector3(.22f, .14f, .36f)), 12, -.45f, .12f);
                Box(detail, -.05f, .121f, -.061f, .09f, .022f, .115f, -10f);
                Box(detail, .05f, .121f, -.061f, .09f, .022f, .115f, -10f);
                Box(detail, 0f, .142f, -.055f, .026f, .030f, .044f);
                var sides = new ProcMesh();
                for (int side = -1; side <= 1; side += 2) Box(sides, side * .093f, .047f, .037f, .009f, .013f, .160f);
                Box(sides, 0f, .117f, .089f, .043f, .012f, .040f);
                Add("rgb_shell", sides, Glow[3], 1.4f, parts, materials, key);
            }
            else if (key == "ritual_monitor")
            {
                Box(body, 0f, .410f, .025f, .670f, .395f, .105f);
                Box(body, 0f, .146f, .045f, .076f, .250f, .070f);
                Box(body, 0f, .035f, .054f, .380f, .060f, .230f);
                Box(detail, 0f, .419f, -.035f, .61f, .337f, .018f);
                var standby = new ProcMesh(); Box(standby, .265f, .245f, -.038f, .027f, .010f, .009f);
                Add("standby", standby, Glow[3], 1.0f, parts, materials, key);
            }
            else if (key == "ritual_tower")
            {
                Box(body, 0f, .355f, 0f, .310f, .690f, .530f);
                Box(detail, 0f, .365f, -.273f, .275f, .630f, .040f);
                for (int v = 0; v < 9; v++) Box(body, 0f, .140f + v * .044f, -.296f, .205f, .012f, .015f);
                var power = new ProcMesh(); Box(power, 0f, .625f, -.301f, .095f, .014f, .013f);
                Add("power", power, Glow[3], 1.0f, parts, materials, key);
            }
            else if (key == Cube)
            {
                // The cube is .54 across and centred at .27, so it rests on y = 0. CubeGlyphs(.54)
                // uses the same size, so its glyph centres also sit at .27.
                body.ChamferBox(ProcMesh.TRS(Vector3.up * .27f, Vector3.zero, Vector3.one * .54f), .17f);
                Add("awakened", CubeGlyphs(.54f), new Color(1f, .61f, .17f), 3.0f, parts, materials, key);
                Add("case", body, Case, 0f, parts, materials, key);
                return new ValuableArtModel { parts = parts.ToArray(), materials = materials.ToArray() };
            }
            else
            {
                // The pose is the key's last character as a digit, so ritual_bones_3 gives 3.
                int pose = key[key.Length - 1] - '0';
                Add("bones", SkeletonMesh(pose), Bone, 0f, parts, materials, key);
                Box(detail, -.053f, .144f, .548f, .066f, .018f, .058f);
                Box(detail, .053f, .144f, .548f, .066f, .018f, .058f);
                Box(detail, 0f, .133f, .493f, .036f, .018f, .035f);
                Add("eye sockets", detail, Inset, 0f, parts, materials, key);
                return new ValuableArtModel { parts = parts.ToArray(), materials = materials.ToArray() };
            }
            Add("case", body, Case, 0f, parts, materials, key);
            Add("details", detail, Trim, 0f, parts, materials, key);
            return new ValuableArtModel { parts = parts.ToArray(), materials = materials.ToArray() };
        }

        /// <summary>
        /// Draws an X on each of the four side faces. f steps the yaw through 0, 90, 180 and 270.
        /// Each strip is pushed size*.505 out, just past the half-size face, and rolled -45 or 45
        /// degrees so the pair crosses. The top and bottom faces get none.
        /// </summary>
        internal static ProcMesh CubeGlyphs(float size)
        {
            var m = new ProcMesh();
            for (int f = 0; f < 4; f++)
            {
                float y = f * 90f; var outward = Quaternion.Euler(0f, y, 0f);
                foreach (float tilt in new[] { -45f, 45f })
                    m.ChamferBox(ProcMesh.TRS(outward * (Vector3.forward * (size * .505f)) + Vector3.up * (size * .5f), new Vector3(0f, y, tilt), new Vector3(size * .07f, size * .52f, .016f)), .10f);
            }
            return m;
        }

        /// <summary>
        /// Draws a figure lying flat: P maps (x, up) to (x, plane, up), at a height of .07 for the
        /// solid prop and .012 for chalk. Stroke turns one box by yaw atan2(d.x, d.z) and lengthens
        /// it slightly so neighbouring bones overlap. In chalk mode it draws two thin rails, each
        /// offset width*.56 to a side, instead of a solid box.
        /// </summary>
        internal static ProcMesh SkeletonMesh(int pose, bool chalk = false)
        {
            var mesh = new ProcMesh();
            float plane = chalk ? .012f : .07f;
            Vector3 P(float x, float up) => new Vector3(x, plane, up);
            void Stroke(Vector3 a, Vector3 b, float width)
            {
                Vector3 d = b - a; float yaw = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
                Vector3 center = (a + b) * .5f;
                if (chalk)
                {
                    Vector3 side = Vector3.Cross(Vector3.up, d.normalized) * (width * .56f);
                    foreach (int s in new[] { -1, 1 })
                        mesh.ChamferBox(ProcMesh.TRS(center + s * side, new Vector3(0, yaw, 0), new Vector3(.011f, .008f, d.magnitude + .027f)), .23f);
                }
                else mesh.ChamferBox(ProcMesh.TRS(center, new Vector3(0, yaw, 0), new Vector3(width, width, d.magnitude + .019f)), .23f);
            }
            Vector3 hip = P(0f, .39f), neck = P(0f, -.09f), skull = P(0f, .535f);
            // The chalk skull is a 12-segment ellipse, .13 by .15, that steps 30 degrees per
            // segment. skull already sits at y = plane and P adds plane again, so subtracting
            // P(0,0) brings each point back down. The toe stroke uses the same correction.
            if (chalk) { for (int i = 0; i < 12; i++) { float a = i * Mathf.PI / 6f, b = (i + 1) * Mathf.PI / 6f; Stroke(skull + P(Mathf.Cos(a)*.13f, Mathf.Sin(a)*.15f) - P(0,0), skull + P(Mathf.Cos(b)*.13f, Mathf.Sin(b)*.15f) - P(0,0), .025f); } }
            else { mesh.Crystal(ProcMesh.TRS(skull + Vector3.up * .025f, Vector3.zero, new Vector3(.238f, .140f, .247f)), 12, -.48f, .28f);
                Box(mesh, 0f, .09f, .432f, .168f, .077f, .117f); }
            Stroke(hip, neck, .073f);
            Stroke(P(-.160f, -.09f), P(.160f, -.09f), .087f); // shoulders
            for (int side = 0; side < 2; side++)
            {
                float s = side == 0 ? -1f : 1f;
                Vector3 shoulder = P(s * .210f, .310f);
                Stroke(hip, shoulder, .055f);
                // Rib 0 starts at up .29, reaches .14 out at .264, then turns back to ±.041 at
                // .235. Each later rib is .061 lower and .009 narrower.
                for (int rib = 0; rib < 5; rib++)
                {
                    float y = .29f - rib * .061f, arc = .14f - rib * .009f;
                    Vector3 end = P(s * arc, y - .026f);
                    Stroke(P(0f, y), end, .026f); Stroke(end, P(s * .041f, y - .055f), .026f); // costocondral chain
                }
                // Pose 3 raises both hands; poses 0 and 1 raise one hand each.
                Vector3 elbow = P(s * (.370f + (pose==2 ? .09f:0f)), .180f);
                bool wave = pose == 3 || (pose==0 && side==0) || (pose==1 && side==1);
                Vector3 hand = P(s * (wave ? .320f : .400f), wave ? .520f : -.100f);
                Stroke(shoulder, elbow, .063f); Stroke(elbow, hand, .055f);
                Vector3 hipJoint = P(s * .120f, -.12f);
                // Knees sit .16 out, or .29 in pose 2. In pose 4 the right leg, side 1, takes its
                // knee to x .35 and its foot back to .05, which bends it. Every other foot lands
                // .045 outward of its knee.
                float knee = pose==4 && side==1 ? .35f : s * (pose==2 ? .29f : .16f);
                Vector3 shin = P(knee, -.40f), foot = P(pose==4 && side==1 ? .05f : knee + s * .045f, -.76f);
                Stroke(hipJoint, shin, .076f); Stroke(shin, foot, .065f); Stroke(foot, foot + P(s*.08f, -.085f) - P(0,0), .058f);
            }
            return mesh;
        }

        private static void Box(ProcMesh mesh, float x, float y, float z, float w, float h, float d, float pitch = 0)
        {
            mesh.ChamferBox(ProcMesh.TRS(new Vector3(x, y, z), new Vector3(pitch, 0, 0), new Vector3(w, h, d)), .11f);
        }

        /// <summary>
        /// The material index is read as materials.Count before the matching material is appended,
        /// so part i uses material i. Destroy works only in play mode, so the editor path uses
        /// DestroyImmediate.
        /// </summary>
        private static void Add(string group, ProcMesh shape, Color color, float emission, List<ValuableArtPart> parts, List<ValuableArtMaterial> materials, string key)
        {
            var mesh = shape.Build(key + " " + group);
            parts.Add(new ValuableArtPart { name = group, group = group, material = materials.Count, vertices = mesh.vertices, normals = mesh.normals, uv = mesh.uv, triangles = mesh.triangles, rest = new ArtPose { rotation = Quaternion.identity, scale = Vector3.one } });
            materials.Add(new ValuableArtMaterial { name = group, color = color, roughness = .55f, emission = emission });
            if (Application.isPlaying) UnityEngine.Object.Destroy(mesh); else UnityEngine.Object.DestroyImmediate(mesh);
        }
    }
}
