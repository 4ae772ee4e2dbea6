/*
 * Shows a procedurally built winged gold circlet over each player's head while PingController
 * reports that player as recently pinged. WingedCircletDriver scans the game's player list once a
 * second and adds one WingedCirclet to each non-menu avatar that lacks one. Each circlet builds
 * the shared meshes once, then hangs its own root, float and part hierarchy under the head anchor.
 * Remote players also get a camera-facing glow quad and a point light. Each frame it toggles
 * visibility, re-tints from the equipped colour once a second and re-measures headwear every half
 * second. It then places the circlet above that headwear with a slow bob and sway.
 */
using IncreaseHardMod.Patches;
using IncreaseHardMod.Patches.Effects;
using System;
using UnityEngine;
using static IncreaseHardMod.Visuals.ProcMesh;

namespace IncreaseHardMod.Visuals
{
    /// <summary>
    /// A small winged gold circlet that floats above a player's head while they are recently
    /// pinged, turning with the head and tinted after the player's equipped colour.
    /// </summary>
    internal sealed class WingedCirclet : MonoBehaviour
    {
        /// <summary>
        /// The driver assigns this right after AddComponent, before Start runs; Start destroys the
        /// component if no head anchor can be reached from it.
        /// </summary>
        internal PlayerAvatar avatar;

        /// <summary>
        /// _root follows the head in world space, _float is its animated child holding the meshes,
        /// and _anchor is the avatar's top-of-head attach point.
        /// </summary>
        private Transform _root, _float, _glow, _anchor;

        /// <summary>
        /// These meshes and the gold material are static and built once for all circlets; OnDestroy
        /// leaves them alone.
        /// </summary>
        private static Mesh _gold, _colour, _quad;
        private static Material _goldMaterial;
        /// <summary>
        /// Wing and glow materials are per instance because each player's tint differs.
        /// </summary>
        private Material _wingMaterial, _glowMaterial;
        /// <summary>
        /// MainColourIndex only returns -1 or an equipped value, so this starting value never
        /// matches it.
        /// </summary>
        private int _colourIndex = int.MinValue;
        private Light _light;
        /// <summary>
        /// _check and _measure are countdowns in seconds to the next recolour check and head
        /// measurement; _clearance caches the last measured headwear height.
        /// </summary>
        private float _check, _clearance, _measure;
        /// <summary>
        /// True on the local player's own avatar, whose circlet shows only its shadow and gets no
        /// glow or light.
        /// </summary>
        private bool _local;

        private const float MaxClearance = 0.45f;
        private const float Gap = 0.07f;
        private const float SizeBoost = 1.3f;

        internal static readonly Variant Black = new Variant("Black", new Color(0.07f, 0.07f, 0.09f), new Color(0.62f, 0.48f, 0.95f));
        internal static readonly Variant White = new Variant("White", new Color(0.95f, 0.95f, 1f), new Color(0.9f, 0.92f, 1f));

        /// <summary>
        /// Hue angles in degrees on the colour wheel; Match picks the entry nearest the player's
        /// colour.
        /// </summary>
        private static readonly (float Angle, Variant Colour)[] Hued =
        {
            (0f, new Variant("Red", new Color(1f, 0.14f, 0.12f), new Color(1f, 0.35f, 0.25f))),
            (52f, new Variant("Yellow", new Color(1f, 0.84f, 0.14f), new Color(1f, 0.85f, 0.35f))),
            (125f, new Variant("Green", new Color(0.2f, 1f, 0.35f), new Color(0.35f, 1f, 0.45f))),
            (190f, new Variant("Cyan", new Color(0.2f, 0.85f, 1f), new Color(0.35f, 0.9f, 1f))),
            (280f, new Variant("Purple", new Color(0.65f, 0.25f, 1f), new Color(0.72f, 0.4f, 1f))),
        };

        /// <summary>
        /// Cosmetic types treated as headwear when measuring how high the circlet must float.
        /// </summary>
        private static readonly SemiFunc.CosmeticType[] HeadTypes =
        {
            SemiFunc.CosmeticType.Hat,
            SemiFunc.CosmeticType.Mask,
            SemiFunc.CosmeticType.Head,
            SemiFunc.CosmeticType.Hair,
            SemiFunc.CosmeticType.Glasses,
        };

        /// <summary>
        /// Angle is degrees above horizontal, Length and Width size the diamond, and Depth nudges
        /// each feather forward so overlapping feathers do not fight for depth.
        /// </summary>
        private static readonly (float Angle, float Length, float Width, float Depth)[] Feathers =
        {
            (14f, 0.095f, 0.03f, 0f),
            (24f, 0.108f, 0.03f, 0.001f),
            (34f, 0.12f, 0.03f, 0.002f),
            (44f, 0.132f, 0.03f, 0.003f),
            (54f, 0.142f, 0.03f, 0.004f),
            (64f, 0.15f, 0.028f, 0.005f),
            (74f, 0.152f, 0.026f, 0.006f),
            (30f, 0.06f, 0.046f, 0.01f),
            (52f, 0.066f, 0.046f, 0.011f),
            (72f, 0.064f, 0.042f, 0.012f),
        };

        internal struct Variant
        {
            public string Name;
            public Color Wing;
            public Color Glow;

            public Variant(string name, Color wing, Color glow)
            {
                Name = name;
                Wing = wing;
                Glow = glow;
            }
        }

        private static Material GoldMaterial()
        {
            // Created lazily once; HideAndDontSave keeps it out of saving and scene unloading, so
            // every circlet can share it.
            if (_goldMaterial != null) return _goldMaterial;
            _goldMaterial = new Material(Shader.Find("Standard"))
            {
                name = "IHM Circlet Gold",
                color = new Color(1f, 0.76f, 0.3f),
                hideFlags = HideFlags.HideAndDontSave,
            };
            _goldMaterial.SetFloat("_Metallic", 0.85f);
            _goldMaterial.SetFloat("_Glossiness", 0.7f);
            _goldMaterial.EnableKeyword("_EMISSION");
            _goldMaterial.SetColor("_EmissionColor", new Color(0.35f, 0.22f, 0.05f));
            return _goldMaterial;
        }

        private static void BuildMeshes()
        {
            // A built _gold mesh means all three meshes already exist.
            if (_gold != null) return;
            ProcMesh gold = new ProcMesh(), wings = new ProcMesh();

            // Band, centre stud and centre spike.
            gold.Box(ProcMesh.TRS(Vector3.zero, Vector3.zero, new Vector3(0.40f, 0.016f, 0.016f)));
            gold.Box(ProcMesh.TRS(new Vector3(0, 0.004f, 0), new Vector3(0f, 0f, 45f), new Vector3(0.045f, 0.045f, 0.018f)));
            gold.Diamond(ProcMesh.TRS(new Vector3(0, 0.058f, 0), Vector3.zero, new Vector3(0.022f, 0.065f, 0.014f)));
            wings.Diamond(ProcMesh.TRS(new Vector3(0, 0.004f, 0.011f), Vector3.zero, new Vector3(0.03f, 0.056f, 0.02f)));

            // Side -1 builds the left half and +1 the mirrored right half.
            foreach (var side in new float[] { -1f, 1f })
            {
                // Band end + stud + a dangling gem under each cross.
                gold.Diamond(ProcMesh.TRS(new Vector3(side * 0.055f, 0.026f, 0), Vector3.zero, new Vector3(0.012f, 0.036f, 0.010f)));
                gold.Diamond(ProcMesh.TRS(new Vector3(side * 0.205f, 0f, 0), Vector3.zero, new Vector3(0.034f, 0.034f, 0.020f)));
                gold.Diamond(ProcMesh.TRS(new Vector3(side * 0.205f, 0.036f, 0), new Vector3(0f, 0f, side * -30f), new Vector3(0.03f, 0.055f, 0.028f)));
                foreach (var cx in new float[] { 0.12f, 0.2f })
                {
                    gold.Box(ProcMesh.TRS(new Vector3(side * cx, -0.042f, 0), Vector3.zero, new Vector3(0.007f, 0.06f, 0.007f)));
                    gold.Diamond(ProcMesh.TRS(new Vector3(side * cx, -0.082f, 0), Vector3.zero, new Vector3(0.016f, 0.030f, 0.012f)));
                }

                // Two rows of feathers fanned from the socket, oriented outward.
                var o = new Vector3(side * 0.2f, 0.045f, -0.004f);
                foreach (var (angle, length, width, depth) in Feathers)
                {
                    // Side flips the x component so both wings fan outward, and the small -z tilt
                    // angles them back. Angle 14 on the right gives about (0.97, 0.24, -0.1)
                    // before normalising.
                    var inner = new Vector3(side * Mathf.Cos(angle * Mathf.Deg2Rad), Mathf.Sin(angle * Mathf.Deg2Rad), -0.1f).normalized;
                    var rotation = Quaternion.FromToRotation(Vector3.right, inner);
                    // Moving the diamond half its length along the feather direction puts its
                    // inner tip at the socket o.
                    wings.Diamond(Matrix4x4.TRS(o + inner * (length * 0.5f) + Vector3.forward * depth, rotation, new Vector3(length, width, 0.011f)));
                }
            }

            _gold = gold.Build("IHM Circlet Gold");
            _colour = wings.Build("IHM Circlet Wings");
            _quad = UnitQuad("IHM Circlet Glow");

            // Hidden and not saved, so the shared meshes persist across scenes.
            _gold.hideFlags = _colour.hideFlags = _quad.hideFlags = HideFlags.HideAndDontSave;
        }

        /// <summary>
        /// Picks the variant nearest in hue; dark colours read black and unsaturated ones
        /// read white or black by brightness.
        /// </summary>
        internal static Variant Match(Color c)
        {
            // Red (1, 0, 0) gives hue 0 and matches Red. A bright grey with value 0.6 and
            // saturation 0.1 gives White.
            Color.RGBToHSV(c, out var hue, out var saturation, out var value);
            if (value < 0.22f) return Black;
            if (saturation < 0.25f) return value > 0.55f ? White : Black;
            var degrees = hue * 360f;
            var best = float.MaxValue;
            var winner = Hued[0].Colour;
            foreach (var (angle, colour) in Hued)
            {
                // DeltaAngle wraps around 360, so a hue of 350° is 10° from Red rather than 350°.
                // A hue of 90° lies 38° from Yellow and 35° from Green, so Green wins.
                var distance = Mathf.Abs(Mathf.DeltaAngle(degrees, angle));
                if (distance < best) { best = distance; winner = colour; }
            }
            return winner;
        }

        /// <summary>
        /// The config scale times 1.3; a scale of 1 gives 1.3.
        /// </summary>
        private static float Size => ModConfig.CircletScale.Value * SizeBoost;

        /// <summary>
        /// Height of the highest visible headwear renderer above the anchor, counting only
        /// renderers centred within 0.35 m of it horizontally, clamped to MaxClearance.
        /// </summary>
        internal static float HeadClearance(PlayerAvatar player)
        {
            var visuals = player != null ? player.playerAvatarVisuals : null;
            var anchor = visuals != null ? visuals.attachPointTopHeadMiddle : null;
            if (anchor == null) return 0f;
            // Starting at anchor height means a bare head, or one with only distant headwear,
            // yields 0.
            var crown = anchor.position.y;
            foreach (var cosmetic in visuals.GetComponentsInChildren<Cosmetic>())
            {
                if (Array.IndexOf(HeadTypes, cosmetic.type) < 0) continue;
                foreach (var renderer in cosmetic.GetComponentsInChildren<Renderer>())
                {
                    if (renderer == null || !renderer.enabled || Decoration.Is(renderer)) continue;
                    // Only mesh and skinned mesh renderers count toward the height.
                    if (!(renderer is MeshRenderer) && !(renderer is SkinnedMeshRenderer)) continue;
                    var bounds = renderer.bounds;
                    var footprint = new Vector2(bounds.center.x - anchor.position.x,
                        bounds.center.z - anchor.position.z);
                    // 0.1225 is 0.35 squared, so the squared distance is compared without a square
                    // root.
                    if (footprint.sqrMagnitude <= 0.1225f)
                        crown = Mathf.Max(crown, bounds.max.y);
                }
            }
            // A hat whose top sits 0.6 m above the anchor gives 0.6, clamped to 0.45.
            return Mathf.Clamp(crown - anchor.position.y, 0f, MaxClearance);
        }

        /// <summary>Point just above the circlet over the player's head.</summary>
        internal static Vector3 MarkerPoint(PlayerAvatar player)
        {
            var anchor = player != null && player.playerAvatarVisuals != null
                ? player.playerAvatarVisuals.attachPointTopHeadMiddle : null;
            // Without a head anchor the marker falls back to 1.6 m above the player's origin, or
            // to the world origin with no player at all.
            if (anchor == null) return player != null ? player.transform.position + Vector3.up * 1.6f : Vector3.zero;
            var circlet = player.GetComponent<WingedCirclet>();
            // A circlet that has already started supplies its cached clearance; otherwise the
            // headwear is measured now.
            var clearance = circlet != null && circlet._root != null ? circlet._clearance : HeadClearance(player);
            // The circlet root sits 0.07 × Size above the clearance, so this marker is 0.10 × Size
            // above it. At scale 1 that is 0.221 m above the clearance.
            return anchor.position + Vector3.up * (clearance + 0.17f * Size);
        }

        private void Start()
        {
            var visuals = avatar != null ? avatar.playerAvatarVisuals : null;
            var anchor = visuals != null ? visuals.attachPointTopHeadMiddle : null;
            if (anchor == null)
            {
                // Only this component is removed, so the driver's next scan will add a fresh one.
                Destroy(this);
                return;
            }
            _local = avatar.isLocal;

            BuildMeshes();
            _anchor = anchor;
            _root = new GameObject("IHM Winged Circlet", typeof(Decoration)).transform;
            _root.SetParent(anchor, false);
            var size = Size;
            // Dividing by the anchor's world scale makes the circlet's world size equal Size
            // whatever the rig's scale; the floor avoids division by zero.
            var parentScale = Mathf.Max(0.0001f, anchor.lossyScale.x);
            _root.localScale = Vector3.one * (size / parentScale);
            _root.localPosition = Vector3.up * (0.13f * size / parentScale);

            _float = new GameObject("Float").transform;
            _float.SetParent(_root, false);

            _wingMaterial = new Material(Shader.Find("Standard")) { name = "IHM Circlet Wings" };
            _wingMaterial.SetFloat("_Glossiness", 0.55f);
            _wingMaterial.EnableKeyword("_EMISSION");

            Part("Gold", _gold, GoldMaterial());
            Part("Wings", _colour, _wingMaterial);

            // Only other players' circlets get the glow quad and point light.
            if (!_local)
            {
                _glow = new GameObject("Glow").transform;
                _glow.SetParent(_float, false);
                _glow.localScale = new Vector3(0.85f, 0.45f, 1f);
                _glowMaterial = GlowTextures.Sprite(GlowTextures.Soft,
                    "IHM Circlet Glow", queue: 3100);
                var glowRender = _glow.gameObject.AddComponent<MeshRenderer>();
                _glow.gameObject.AddComponent<MeshFilter>().sharedMesh = _quad;
                glowRender.sharedMaterial = _glowMaterial;
                glowRender.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                glowRender.receiveShadows = false;

                _light = new GameObject("Light").AddComponent<Light>();
                _light.transform.SetParent(_float, false);
                _light.type = LightType.Point;
                _light.range = 1.1f;
                _light.intensity = 0.55f;
                _light.shadows = LightShadows.None;
            }

            // Forcing the first recolour gives the new materials a tint before the first frame.
            Recolour(true);
        }

        private void Part(string name, Mesh mesh, Material material)
        {
            var holder = new GameObject(name);
            holder.transform.SetParent(_float, false);
            holder.AddComponent<MeshFilter>().sharedMesh = mesh;
            var part = holder.AddComponent<MeshRenderer>();
            part.sharedMaterial = material;
            part.receiveShadows = false;
            // ShadowsOnly hides the mesh itself, so the local player sees only the circlet's
            // shadow.
            if (_local)
            {
                holder.layer = LayerMask.NameToLayer("PlayerVisualsLocal");
                part.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly;
            }
            else
            {
                part.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
        }

        private int MainColourIndex()
        {
            var equipped = avatar != null && avatar.playerCosmetics != null
                ? avatar.playerCosmetics.colorsEquipped : null;
            if (equipped == null) return -1;
            // The enum values are used as slots in colorsEquipped: MainColour is tried first, then
            // Head, then the first non-negative slot; -1 means none is equipped.
            foreach (var type in new[] { SemiFunc.CosmeticType.MainColour, SemiFunc.CosmeticType.Head })
            {
                var index = (int)type;
                if (index < equipped.Length && equipped[index] >= 0) return equipped[index];
            }
            foreach (var candidate in equipped)
                if (candidate >= 0) return candidate;
            return -1;
        }

        private void Recolour(bool force)
        {
            var index = MainColourIndex();
            // Unless forced, materials change only when the equipped colour index has changed.
            if (!force && index == _colourIndex) return;
            _colourIndex = index;

            var palette = MetaManager.instance != null ? MetaManager.instance.colors : null;
            // A negative or out-of-range index, or a missing palette or swatch, falls back to
            // white, which Match turns into the White variant.
            var surface = index >= 0 && index < (palette != null ? palette.Count : 0) && palette[index] != null
                ? palette[index].color : Color.white;
            var variant = Match(surface);

            _wingMaterial.color = variant.Wing;
            // Black wings get a much weaker emission than the other variants.
            _wingMaterial.SetColor("_EmissionColor", variant.Glow * (variant.Name == "Black" ? 0.15f : 0.9f));
            if (_glowMaterial != null) _glowMaterial.color = new Color(variant.Glow.r, variant.Glow.g, variant.Glow.b, 0.4f);
            if (_light != null) _light.color = variant.Glow;
        }

        private void LateUpdate()
        {
            if (_root == null) return;

            var pinged = PingController.RecentlyPinged(avatar);
            if (_root.gameObject.activeSelf != pinged) _root.gameObject.SetActive(pinged);
            // Resetting the countdown makes the next ping re-measure headwear on its first frame.
            if (!pinged) { _measure = 0f; return; }

            _check -= Time.deltaTime;
            // Colour changes are picked up at most a second late.
            if (_check <= 0f) { _check = 1f; Recolour(false); }

            _measure -= Time.deltaTime;
            if (_measure <= 0f) { _measure = 0.5f; _clearance = HeadClearance(avatar); }

            if (_anchor != null)
            {
                var size = Size;
                // Placement is in world space: with a clearance of 0.2 and scale 1 the root sits
                // 0.2 + 0.07 × 1.3 = 0.291 m above the anchor.
                _root.position = _anchor.position + Vector3.up * (_clearance + Gap * size);
                // Only the head's yaw is followed. When the head points straight up or down the
                // body's forward is used, and if both are degenerate the previous rotation is
                // kept.
                var forward = Vector3.ProjectOnPlane(_anchor.forward, Vector3.up);
                if (forward.sqrMagnitude < 0.0001f)
                    forward = Vector3.ProjectOnPlane(avatar.transform.forward, Vector3.up);
                if (forward.sqrMagnitude > 0.0001f)
                    _root.rotation = Quaternion.LookRotation(forward.normalized, Vector3.up);
            }

            // The instance ID shifts each circlet's phase so nearby circlets do not bob in step.
            var time = Time.time + GetInstanceID() * 0.37f;
            _float.localPosition = Vector3.up * (Mathf.Sin(time * 1.6f) * 0.012f);
            _float.localRotation = Quaternion.Euler(0f, Mathf.Sin(time * 0.7f) * 4f, Mathf.Sin(time * 1.1f) * 2f);

            if (_glow != null)
            {
                var camera = Camera.main;
                // The glow quad's forward points away from the camera, so it always faces the
                // viewer.
                if (camera != null) _glow.rotation = Quaternion.LookRotation(_glow.position - camera.transform.position, camera.transform.up);
            }
        }

        private void OnDestroy()
        {
            // The root hangs under the head anchor rather than this component, so it is destroyed
            // explicitly along with the per-instance materials.
            if (_root != null) Destroy(_root.gameObject);
            if (_wingMaterial != null) Destroy(_wingMaterial);
            if (_glowMaterial != null) Destroy(_glowMaterial);
        }
    }

    internal sealed class WingedCircletDriver : MonoBehaviour
    {
        private float _scan;

        private void Update()
        {
            // Turning the option off stops new circlets from being added but does not remove
            // existing ones.
            if (!ModConfig.CircletEnabled.Value) return;
            _scan -= Time.deltaTime;
            if (_scan > 0f) return;
            // The player list is scanned at most once a second.
            _scan = 1f;

            var avatars = GameDirector.instance != null ? GameDirector.instance.PlayerList : null;
            if (avatars == null) return;
            foreach (var avatar in avatars)
            {
                // Menu avatars and avatars that already have a circlet are skipped, so each avatar
                // gets at most one.
                if (avatar == null || avatar.playerAvatarVisuals == null
                    || avatar.playerAvatarVisuals.isMenuAvatar
                    || avatar.GetComponent<WingedCirclet>() != null) continue;
                avatar.gameObject.AddComponent<WingedCirclet>().avatar = avatar;
            }
        }
    }
}
