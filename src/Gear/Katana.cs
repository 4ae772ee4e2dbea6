/*
 * Turns an existing melee item into a katana. Configure retunes the HurtCollider and durability
 * drain, reshapes the hitbox, grip and guard colliders, moves the swing point to the blade tip,
 * adds this component and builds a procedural model. BuildModel hides the stock renderers and
 * attaches the same generated meshes under both the healthy and broken mesh roots, giving the
 * broken one a short chipped blade. Two Harmony prefixes on ItemMelee gate cuts: StartCut admits a
 * swing on the master client only while grabbed and after Recovery, and PreventContinuousSwing
 * skips the stock detection during a cut.
 */
using HarmonyLib;
using IncreaseHardMod.Visuals;
using UnityEngine;

namespace IncreaseHardMod.Gear
{
    /// <summary>
    /// A katana with a procedurally built blade, grip and fittings, a fixed
    /// enemy damage and a recovery time between cuts.
    /// The master client owns the timer, so a new swing cannot start before
    /// the recovery time has passed.
    /// </summary>
    internal sealed class Katana : MonoBehaviour
    {
        internal const string Asset = "Item Melee Katana";
        internal const int Damage = 150;
        private const float Recovery = 0.8f;
        // Model heights of the guard and the blade tip.
        private const float Guard = -0.245f, Tip = 0.505f;
        /// <summary>
        /// Time.time before which StartCut refuses a new swing; it is only written where StartCut
        /// runs past its master-client check.
        /// </summary>
        private float _nextSwing;

        /// <summary>
        /// Requires an ItemMelee, a HurtCollider with a BoxCollider on the same object, "Mesh
        /// Healthy"/"Mesh Broken" children and a "Swing Point" child, or it throws. The grip and
        /// guard colliders are optional.
        /// </summary>
        internal static void Configure(GameObject go)
        {
            var melee = go.GetComponent<ItemMelee>();
            var hurt = go.GetComponentInChildren<HurtCollider>(true);
            var box = hurt.GetComponent<BoxCollider>();
            hurt.enemyDamage = Damage;
            hurt.enemyDamageCooldown = 0.45f;
            hurt.enemyKill = false;
            hurt.enemyStun = false;
            // A sweeping ray lets one swing hit every enemy on its arc.
            hurt.enemyRayCast = true;
            melee.durabilityDrainOnEnemiesAndPVP = 8f;

            // Subtracting the parent's y puts the hitbox centre at 0.13 in the parent's parent
            // frame, assuming the parent is not rotated or scaled. With height .75 it spans .13 −
            // .375 = −.245 (Guard) to .13 + .375 = .505 (Tip), covering exactly the blade.
            box.transform.localPosition = new Vector3(0f,
                .13f - box.transform.parent.localPosition.y, .045f);
            box.transform.localRotation = Quaternion.identity;
            box.transform.localScale = Vector3.one;
            box.center = Vector3.zero; box.size = new Vector3(.17f, .75f, .2f);

            var grip = go.transform.Find("Semi Box Collider");
            if (grip != null) { grip.localPosition = new Vector3(.018f, -.045f, 0f);
                               grip.localScale = new Vector3(.087f, 1.1f, .042f); }
            // Both guard colliders get the same height and size.
            foreach (string n in new[] { "Semi Box Collider (1)", "Semi Box Collider (2)" })   // guard
            { var t = go.transform.Find(n);
              if (t != null) { t.localPosition = Vector3.up * Guard;
                               t.localScale = new Vector3(.136f, .024f, .096f); } }
            go.transform.Find("Swing Point").localPosition = new Vector3(.05f, Tip, 0f);
            go.AddComponent<Katana>();
            BuildModel(go);
        }

        private static void BuildModel(GameObject go)
        {
            var healthy = go.transform.Find("Mesh Healthy");
            var broken = go.transform.Find("Mesh Broken");
            var template = ItemArt.FresnelMaterialDonor(healthy);
            int layer = healthy.gameObject.layer;
            var steel = Metal(template, "Katana satin steel", new Color(.53f, .57f, .62f), .75f);
            var edge = Metal(template, "Katana polished edge", new Color(.83f, .86f, .9f), .86f);
            var brass = Metal(template, "Katana brass", new Color(.58f, .37f, .14f), .54f);
            var saya = ItemArt.Paint(template, null, new Color(.038f, .033f, .047f), "Katana dark wrap");
            var gold = ItemArt.Paint(template, null, new Color(.88f, .82f, .64f), "Katana grip diamonds");
            // The grip is centred at −.424 with height .335, so it spans −.5915 to −.2565, just
            // below the guard at −.245.
            var grip = new ProcMesh().ChamferBox(At(0f, -.424f, 0f, .045f, .335f, .036f), .24f).Build("Katana grip");
            var wrapPieces = new ProcMesh();
            // Nine rings on two sides give 18 thin squares, rolled 45° into diamonds. They sit on
            // the grip's front and back faces (z ±.018, its half depth) every .031, from −.554 up
            // to −.306.
            for (int ring = 0; ring < 9; ring++)
                foreach (float side in new[] { -1f, 1f })
                    wrapPieces.Box(ProcMesh.TRS(new Vector3(0f, -.554f + ring * .031f, side * .018f),
                        new Vector3(0f, 0f, 45f), new Vector3(.017f, .017f, .002f)));
            var wrapping = wrapPieces.Build("Katana wrap inlays");
            // Guard plate at Guard height, a collar just above it, and a cap at −.587 closing the
            // bottom of the grip.
            var metalParts = new ProcMesh()
                .Crystal(At(0f, Guard, 0f, .142f, .021f, .104f), 12, -.42f, .42f)
                .ChamferBox(At(0f, Guard + .019f, 0f, .057f, .039f, .03f), .12f)
                .ChamferBox(At(0f, -.587f, 0f, .047f, .02f, .038f), .12f)
                .Build("Katana fittings");
            // The meshes and materials above are built once and shared by both views; the stock
            // renderers are disabled, not destroyed.
            foreach (var mesh in new[] { healthy, broken })
            {
                foreach (var renderer in mesh.GetComponentsInChildren<MeshRenderer>(true)) renderer.enabled = false;
                var view = new GameObject("Katana model").transform;
                view.SetParent(go.transform, false);
                // Parenting to the item root first with zero local offset, then reparenting with
                // world position kept, gives the model the item root's frame whatever offset the
                // mesh root has.
                view.SetParent(mesh, true);   // keeps the item-space placement
                Part(view, grip, layer, saya);
                Part(view, wrapping, layer, gold);
                Part(view, metalParts, layer, brass);
                // Submesh 0 (the flat faces) takes steel and submesh 1 (the two strips beside the
                // cutting edge) takes edge; the materials array order follows submesh index.
                Part(view, Blade(mesh == broken), layer, steel, edge);
            }
            ItemArt.RetargetItemLights(go, go.transform);
        }

        private static Matrix4x4 At(float x, float y, float z, float width, float height, float depth)
        {
            return ProcMesh.TRS(new Vector3(x, y, z), Vector3.zero, new Vector3(width, height, depth));
        }

        /// <summary>
        /// Sets whichever of the metallic and smoothness properties the shader has, so either
        /// property naming works and absent ones are skipped.
        /// </summary>
        private static Material Metal(Material template, string name, Color color, float smoothness)
        {
            var material = ItemArt.Paint(template, null, color, name);
            if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", .6f);
            if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", smoothness);
            if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", smoothness);
            return material;
        }

        private static void Part(Transform parent, Mesh mesh, int layer, params Material[] materials)
        {
            var part = new GameObject(mesh.name) { layer = layer };
            part.transform.SetParent(parent, false);
            part.AddComponent<MeshFilter>().sharedMesh = mesh;
            part.AddComponent<MeshRenderer>().sharedMaterials = materials;
        }

        /// <summary>
        /// Each profile tuple is (height, edge shift, half width). The shift grows toward the tip,
        /// which bends the blade, and the broken profile stops at −.11. Every quad gets its own
        /// four vertices, so RecalculateNormals shades each face flat. The full blade makes 5
        /// segments × 5 quads + 2 cap quads = 27 quads (108 vertices); the broken one makes 12
        /// quads (48 vertices).
        /// </summary>
        private static Mesh Blade(bool broken)
        {
            // Cross-sections along the blade: height, edge offset and half width.
            var profile = broken
                ? new[] { (Guard, 0f, .026f), (-.14f, .002f, .025f), (-.11f, .014f, .011f) }
                : new[] { (Guard, 0f, .026f), (-.04f, .004f, .025f), (.18f, .014f, .023f),
                          (.40f, .034f, .019f), (.466f, .045f, .012f), (Tip, .054f, .0008f) };
            var vertices = new System.Collections.Generic.List<Vector3>();
            var quads = new System.Collections.Generic.List<int>();
            var edges = new System.Collections.Generic.List<int>();
            for (int section = 1; section < profile.Length; section++)
                for (int side = 0; side < 5; side++)
                {
                    int next = (side + 1) % 5;
                    // Quads from side 4 to 0 and from side 0 to 1 touch the cutting-edge vertex
                    // and go to the edge submesh; the other three go to steel.
                    Quad(side == 0 || side == 4 ? edges : quads, Pos(section - 1, side, profile), Pos(section - 1, next, profile),
                        Pos(section, next, profile), Pos(section, side, profile), vertices);
                }
            int end = profile.Length - 1;
            // Caps only the last section: the pentagon 0-1-2-3-4 is split into quad 0-1-2-3 and
            // triangle 0-3-4. The second call repeats vertex 4, so its second triangle has no
            // area.
            Quad(quads, Pos(end, 0, profile), Pos(end, 1, profile), Pos(end, 2, profile), Pos(end, 3, profile), vertices);
            Quad(quads, Pos(end, 0, profile), Pos(end, 3, profile), Pos(end, 4, profile), Pos(end, 4, profile), vertices);
            var mesh = new Mesh { name = broken ? "Katana chipped blade" : "Katana curved blade" };
            mesh.SetVertices(vertices); mesh.subMeshCount = 2;
            mesh.SetTriangles(quads, 0); mesh.SetTriangles(edges, 1);
            mesh.RecalculateNormals(); mesh.RecalculateBounds(); return mesh;
        }

        /// <summary>
        /// Returns one vertex of a pentagonal cross-section: 0 is the sharp edge at x−h, 1 and 4
        /// are shoulders at x−.37h, and 2 and 3 form the spine at x+h. Thickness is min(.009,
        /// .42h): at the base h = .026 gives .0109, capped to .009; at the tip h = .0008 gives
        /// .000336.
        /// </summary>
        private static Vector3 Pos(int section, int side,
            (float y, float x, float h)[] profile)
        {
            (float y, float x, float h) = profile[section];
            float thin = Mathf.Min(.009f, h * .42f);
            switch (side)
            {
                case 0: return new Vector3(x - h, y, 0f);          // cutting edge
                case 1: return new Vector3(x - h * .37f, y, thin);
                case 2: return new Vector3(x + h, y, thin * .7f);
                case 3: return new Vector3(x + h, y, -thin * .7f);
                default: return new Vector3(x - h * .37f, y, -thin);
            }
        }

        private static void Quad(System.Collections.Generic.List<int> indices, Vector3 a, Vector3 b, Vector3 c,
            Vector3 d, System.Collections.Generic.List<Vector3> vertices)
        {
            int first = vertices.Count;
            vertices.Add(a); vertices.Add(b); vertices.Add(c); vertices.Add(d);
            // Two triangles, a-b-c and a-c-d, share the a–c diagonal and keep the same winding, so
            // both halves face the same way.
            indices.AddRange(new[] { first, first + 1, first + 2, first, first + 2, first + 3 });
        }

        public Katana() { }

        [HarmonyPatch(typeof(ItemMelee), "StateSet")]
        private static class StartCut
        {
            /// <summary>
            /// Returning false skips the stock StateSet. Other states, non-master clients and
            /// non-katana items pass untouched. A swing request while already swinging, while not
            /// grabbed, or before _nextSwing is dropped without touching the timer. An accepted
            /// swing at 10.0 blocks new ones until 10.8.
            /// </summary>
            private static bool Prefix(ItemMelee __instance, ItemMelee.State _newState)
            {
                if (_newState != ItemMelee.State.Swing || !SemiFunc.IsMasterClientOrSingleplayer()
                    || !__instance.TryGetComponent(out Katana katana)) return true;
                if (__instance.currentState == ItemMelee.State.Swing) return false;
                if (__instance.physGrabObject == null || !__instance.physGrabObject.grabbed
                    || Time.time < katana._nextSwing) return false;
                katana._nextSwing = Time.time + Recovery;
                return true;
            }
        }

        // Skip the stock swing detection while a katana cut is in progress.
        [HarmonyPatch(typeof(ItemMelee), "SwingDetectionLogic")]
        private static class PreventContinuousSwing
        {
            /// <summary>
            /// Returns false only for a katana already in Swing; unlike StartCut, this has no
            /// master-client condition.
            /// </summary>
            private static bool Prefix(ItemMelee __instance)
            {
                return __instance.currentState != ItemMelee.State.Swing
                    || !__instance.TryGetComponent(out Katana _);
            }
        }
    }
}
