/*
 * Builds each visual piece of a ward challenge (the guide wisp and its hut, targets, crates, the
 * hunt beacon, sparks and the floor ring) at runtime from procedural meshes, materials, lights and
 * motes supplied by ChallengeProps. Each class has a static Create that makes a new GameObject,
 * adds the component, fills its fields and assembles child parts, so callers only hold the
 * returned component. After that, Unity's per-frame Update drives the animation from Time.time.
 * The collectable pieces latch into a one-way finished state through SetHit, SetBroken or
 * SetCollected, play a cue and a short timed animation, then deactivate their GameObject instead
 * of destroying it.
 */
using System;
using System.Collections.Generic;
using IncreaseHardMod.Visuals;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace IncreaseHardMod.Challenges
{
    // All the magical objects ward challenges are built from.

    /// <summary>The wisp guide: a crackling knot of light that drifts to wherever it is sent.</summary>
    internal sealed class WispVisual : MonoBehaviour
    {
        /// <summary>
        /// Child that carries the crystal mesh, so it can bob without moving the trail or the light
        /// on the root.
        /// </summary>
        private Transform _core;
        private Transform _sparks;
        private Light _light;
        /// <summary>
        /// Point the wisp eases towards; the root position only reaches it gradually.
        /// </summary>
        private Vector3 _target;
        /// <summary>
        /// Selects the faster spark spin and the pulsing light in Update.
        /// </summary>
        private bool _waiting;

        /// <summary>
        /// Creates the wisp already at its starting point with its target set to that same point,
        /// so it hovers in place until MoveTo is called.
        /// </summary>
        internal static WispVisual Create(Vector3 at)
        {
            GameObject go = new("IHM Challenge Wisp") { transform = { position = at } };
            WispVisual wisp = go.AddComponent<WispVisual>();
            // Without this the target would stay at the default Vector3.zero and the new wisp
            // would glide off towards the world origin.
            wisp._target = at;
            wisp.Build();
            return wisp;
        }

        /// <summary>
        /// Assembles the core, halo, sparks, light, motes and trail under this object; runs once,
        /// from Create.
        /// </summary>
        private void Build()
        {
            _core = ChallengeProps.Part(transform, "Core",
                ChallengeProps.Mesh("WispCore", m => m.Crystal(ProcMesh.TRS(Vector3.zero, Vector3.zero, new Vector3(0.12f, 0.14f, 0.12f)), 10, -0.25f, 0.25f), 0f),
                ChallengeProps.Mat(ChallengeProps.Wisp, 1.6f, 0.9f)).transform;
            // The halo takes the wisp colour's RGB with alpha lowered to 0.55, so the glow is
            // softer than the core.
            ChallengeProps.Halo(transform, Vector3.zero, 0.7f, new Color(ChallengeProps.Wisp.r, ChallengeProps.Wisp.g, ChallengeProps.Wisp.b, 0.55f));

            // Two orbiting sparks.
            _sparks = new GameObject("Sparks").transform;
            _sparks.SetParent(transform, false);
            // Two sparks, 180 degrees apart on a 0.22 radius: i = 0 sits 0.05 below centre and i =
            // 1 sits 0.05 above, so the pair orbits on a slight tilt.
            for (int i = 0; i < 2; i++)
                ChallengeProps.Halo(_sparks, Quaternion.Euler(0f, i * 180f, 0f) * new Vector3(0.22f, 0.05f * (i * 2 - 1), 0f), 0.14f, new Color(0.8f, 0.97f, 1f, 0.8f));

            // Kept so Update can change its intensity every frame.
            _light = ChallengeProps.Lamp(transform, Vector3.zero, ChallengeProps.Wisp, range: 3f, intensity: 1.2f);
            ChallengeProps.Motes(transform, Vector3.zero, new Color(0.7f, 0.95f, 1f, 0.85f), rate: 14, radius: 0.1f, rise: 0.08f, size: 0.05f, world: true);

            // The trail sits on the root, so it follows the eased root position and ignores the
            // core's bob; it lasts 0.5 s and tapers from 0.07 wide to nothing.
            TrailRenderer trail = gameObject.AddComponent<TrailRenderer>();
            trail.time = 0.5f;
            trail.startWidth = 0.07f;
            trail.endWidth = 0f;
            trail.sharedMaterial = GlowTextures.Sprite(GlowTextures.Soft, "IHM Wisp Trail", 3100);
            trail.startColor = new Color(ChallengeProps.Wisp.r, ChallengeProps.Wisp.g, ChallengeProps.Wisp.b, 0.6f);
            trail.endColor = new Color(ChallengeProps.Wisp.r, ChallengeProps.Wisp.g, ChallengeProps.Wisp.b, 0f);
            trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        /// <summary>
        /// Only stores the new goal and mode; the movement itself happens over the following frames
        /// in Update.
        /// </summary>
        internal void MoveTo(Vector3 position, bool waiting)
        {
            _target = position;
            _waiting = waiting;
        }

        /// <summary>
        /// Every motion here is computed from Time.time, so none of it depends on state left by
        /// earlier frames apart from the eased position.
        /// </summary>
        private void Update()
        {
            float t = Time.time;
            // Exponential easing that does not depend on frame rate: at 60 fps the factor is 1 -
            // e^(-0.1), about 0.095, so each frame closes about 9.5% of the gap, and at 30 fps
            // about 18%.
            transform.position = Vector3.Lerp(transform.position, _target, 1f - Mathf.Exp(-6f * Time.deltaTime));
            _core.localPosition = Vector3.up * Mathf.Sin(t * 3f) * 0.05f;
            // Sparks spin at 260 degrees per second while waiting and 120 otherwise; a waiting
            // light swings between 0.9 and 2.1 twice a second, and otherwise holds at a steady
            // 1.2.
            _sparks.localRotation = Quaternion.Euler(0f, t * (_waiting ? 260f : 120f), 0f);
            // It beckons with a pulse while it waits.
            _light.intensity = _waiting ? 0.9f + Mathf.Abs(Mathf.Sin(t * 4f)) * 1.2f : 1.2f;
        }
    }

    /// <summary>
    /// The wisp's home: a small wooden hut on a stone base, with a slate roof, glowing windows and a lit
    /// lantern inside that marks where the guide waits. Procedural, so it ships no assets.
    /// </summary>
    internal sealed class WispHomeVisual : MonoBehaviour
    {
        /// <summary>
        /// Lantern light inside the hut; Update flickers it.
        /// </summary>
        private Light _light;

        /// <summary>
        /// Places the hut with its base on the given floor point, because every part is offset
        /// upwards from the root.
        /// </summary>
        internal static WispHomeVisual Create(Vector3 floor)
        {
            GameObject host = new("IHM Wisp Home");
            host.transform.position = floor;
            WispHomeVisual home = host.AddComponent<WispHomeVisual>();

            // Three textured materials (plank, slate and stone) plus a plain brass material for
            // the windows.
            Material plank = ChallengeProps.Textured("wood", new Color(0.62f, 0.52f, 0.42f), 0.15f, 0f, ChallengeTex.Wood);
            Material roofMat = ChallengeProps.Textured("slate", new Color(0.45f, 0.5f, 0.58f), 0.3f, 0.1f, ChallengeTex.Slate);
            Material stone = ChallengeProps.Textured("stone", new Color(0.62f, 0.6f, 0.58f), 0.18f, 0f, ChallengeTex.Stone);
            Material brass = ChallengeProps.Mat(new Color(1f, 0.78f, 0.42f), 1.1f, 0.7f);

            ChallengeProps.Part(host.transform, "Base", ChallengeProps.Mesh("HomeBase",
                m => m.ChamferBox(ProcMesh.TRS(new Vector3(0f, 0.04f, 0f), Vector3.zero, new Vector3(0.66f, 0.08f, 0.66f)), 0.2f), 2f), stone);
            ChallengeProps.Part(host.transform, "Walls", ChallengeProps.Mesh("HomeWalls",
                m => m.ChamferBox(ProcMesh.TRS(new Vector3(0f, 0.28f, 0f), Vector3.zero, new Vector3(0.52f, 0.42f, 0.52f)), 0.06f), 2.5f), plank);
            // The roof is a four-sided crystal turned 45 degrees so its faces line up with the
            // walls, merged in one mesh with a small upright box standing off-centre at (0.14,
            // 0.78, 0.1).
            ChallengeProps.Part(host.transform, "Roof", ChallengeProps.Mesh("HomeRoof",
                m => m.Crystal(ProcMesh.TRS(new Vector3(0f, 0.7f, 0f), new Vector3(0f, 45f, 0f), new Vector3(0.88f, 0.42f, 0.88f)), 4, -0.5f, -0.47f)
                    .ChamferBox(ProcMesh.TRS(new Vector3(0.14f, 0.78f, 0.1f), Vector3.zero, new Vector3(0.08f, 0.2f, 0.08f)), 0.15f), 3f), roofMat);
            // One window on each side at 0.262 from centre, just outside the walls' half width of
            // 0.26 so the panes show instead of sinking into the wood.
            ChallengeProps.Part(host.transform, "Windows", ChallengeProps.Mesh("HomeWindow",
                m => m.ChamferBox(ProcMesh.TRS(new Vector3(0f, 0.3f, 0.262f), Vector3.zero, new Vector3(0.12f, 0.14f, 0.02f)), 0.3f)
                      .ChamferBox(ProcMesh.TRS(new Vector3(0f, 0.3f, -0.262f), Vector3.zero, new Vector3(0.12f, 0.14f, 0.02f)), 0.3f)
                      .ChamferBox(ProcMesh.TRS(new Vector3(0.262f, 0.3f, 0f), Vector3.zero, new Vector3(0.02f, 0.14f, 0.12f)), 0.3f)
                      .ChamferBox(ProcMesh.TRS(new Vector3(-0.262f, 0.3f, 0f), Vector3.zero, new Vector3(0.02f, 0.14f, 0.12f)), 0.3f), 0f), brass);

            // Sits at mid-wall height inside the hut, the spot the summary names as where the
            // guide waits.
            home._light = ChallengeProps.Lamp(host.transform, new Vector3(0f, 0.35f, 0f), new Color(1f, 0.78f, 0.42f), range: 3f, intensity: 0.9f);
            ChallengeProps.Motes(host.transform, new Vector3(0f, 0.45f, 0f), new Color(1f, 0.85f, 0.45f, 0.75f), rate: 4, radius: 0.7f, rise: 0.1f, size: 0.05f);
            // Pale, slow-rising motes just above the top of the small roof box, which ends near
            // 0.88.
            ChallengeProps.Motes(host.transform, new Vector3(0.14f, 0.92f, 0.1f), new Color(0.75f, 0.9f, 1f, 0.45f), rate: 3, radius: 0.03f, rise: 0.3f, size: 0.08f);
            ChallengeProps.MapDot(host, ChallengeProps.Wisp);
            return home;
        }

        /// <summary>
        /// Flicker is a 2.3 rad/s sine of ±0.12 plus Perlin noise scaled by 0.15 on top of 0.85, so
        /// intensity stays roughly between 0.73 and 1.12.
        /// </summary>
        private void Update()
        {
            if (_light != null)
                _light.intensity = 0.85f + Mathf.Sin(Time.time * 2.3f) * 0.12f + Mathf.PerlinNoise(Time.time * 3f, 0f) * 0.15f;
        }
    }

    /// <summary>A ward target: an archery face on a wooden board that turns to face the camera.</summary>
    internal sealed class TargetVisual : MonoBehaviour
    {
        /// <summary>
        /// Resting position; drift offsets are always measured from here, never from the last
        /// frame.
        /// </summary>
        private Vector3 _base;
        private bool _drift;
        private float _phase;
        private Transform _body;
        /// <summary>
        /// Starts far in the past so the hit animation is not mid-way before a real hit sets it.
        /// </summary>
        private float _hitAt = -10f;
        private bool _hit;

        /// <summary>
        /// drift and phase are stored to feed Position each frame; different phases keep drifting
        /// targets out of step with one another.
        /// </summary>
        internal static TargetVisual Create(Vector3 at, bool drift, float phase)
        {
            GameObject host = new("IHM Challenge Target");
            host.transform.position = at;
            TargetVisual target = host.AddComponent<TargetVisual>();
            target._base = at;
            target._drift = drift;
            target._phase = phase;

            // The board and faces hang off a separate Body child, so the host can move while only
            // the body turns, squashes and spins.
            target._body = new GameObject("Body").transform;
            target._body.SetParent(host.transform, false);

            Material wood = ChallengeProps.Textured("wood", new Color(0.62f, 0.52f, 0.42f), 0.15f, 0f, ChallengeTex.Wood);
            Material face = ChallengeProps.Textured("target", Color.white, 0.2f, 0f, ChallengeTex.TargetFace, new Color(0.18f, 0.14f, 0.12f));

            ChallengeProps.Part(target._body, "Board",
                ChallengeProps.Mesh("TargetBoard", m => m.Crystal(ProcMesh.TRS(Vector3.zero, new Vector3(90f, 0f, 0f), new Vector3(0.8f, 0.06f, 0.8f)), 20, -0.5f, 0.5f), 2.5f), wood);

            // Face and FaceBack use the same disc, the second turned 180 degrees, so the painted
            // face shows from either side of the board.
            ChallengeProps.Part(target._body, "Face", ChallengeProps.Disc("TargetFaceFront", 0.385f, 32, -0.032f), face);
            ChallengeProps.Part(target._body, "FaceBack",
                ChallengeProps.Disc("TargetFaceFront", 0.385f, 32, -0.032f), face).transform.localRotation = Quaternion.Euler(0f, 180f, 0f);

            // A metal rim ring of radius 0.41 frames the 0.385 face.
            ChallengeProps.Part(target._body, "Rim", ChallengeProps.Mesh("TargetRim", m => ChallengeProps.Ring(m, 0.41f, 0.045f, 20, false), 4f),
                ChallengeProps.Textured("metal", new Color(0.42f, 0.42f, 0.45f), 0.45f, 0.7f, ChallengeTex.Metal));
            // The lamp belongs to the host, not the body, so it stays 0.3 behind the host's origin
            // while the body turns.
            ChallengeProps.Lamp(host.transform, new Vector3(0f, 0f, -0.3f), new Color(1f, 0.82f, 0.6f), range: 1.8f, intensity: 0.5f);
            return target;
        }

        /// <summary>Where a ward target sits at a given time.</summary>
        internal static Vector3 Position(Vector3 basePos, bool drift, float phase, float time)
        {
            // A still target always stays at its base position.
            if (!drift)
                return basePos;
            // Horizontal sway of ±0.9 at 0.9 rad/s and vertical bob of ±0.3 at 1.3 rad/s; with
            // unrelated rates the path is a looping figure rather than a line. At time = 0 and
            // phase = 0 the result is the base itself.
            return basePos + new Vector3(Mathf.Sin(time * 0.9f + phase) * 0.9f, Mathf.Sin(time * 1.3f + phase) * 0.3f, 0f);
        }

        /// <summary>
        /// Only the switch from not hit to hit records the time and plays the cue; repeated true
        /// calls do nothing extra.
        /// </summary>
        internal void SetHit(bool hit)
        {
            if (hit && !_hit)
            {
                _hitAt = Time.time;
                ItemAudio.Cue("ping_upgrade", 0.5f).Play(transform.position);
            }
            _hit = hit;
        }

        /// <summary>
        /// Body is null only if Create did not finish, so there is nothing to animate.
        /// </summary>
        private void Update()
        {
            if (_body == null)
                return;
            if (_hit)
            {
                // k rises from 0 to 1 over 0.35 s; at k = 0.5 the body is 1.15 wide and 0.5 tall,
                // with height floored at 0.02 so the scale never reaches zero. A struck target
                // returns before moving, so it breaks up where it was hit.
                float k = (Time.time - _hitAt) / 0.35f;
                if (k >= 1f)
                {
                    gameObject.SetActive(false);
                    return;
                }
                // The struck face squashes flat and tumbles.
                _body.localScale = new Vector3(1f + k * 0.3f, Mathf.Max(0.02f, 1f - k), 1f);
                _body.localRotation *= Quaternion.Euler(Time.deltaTime * 600f, 0f, 0f);
                return;
            }
            // Uses ChallengeManager.SharedTime rather than Time.time to place the target on its
            // drift path.
            transform.position = Position(_base, _drift, _phase, ChallengeManager.SharedTime);
            ChallengeProps.FaceCamera(_body);
        }
    }

    /// <summary>A ward crate: something in the world you break open.</summary>
    internal sealed class CrateVisual : MonoBehaviour
    {
        /// <summary>
        /// Shared 0.6 cube; the plank layout, the collider and the shard start height are all
        /// derived from it.
        /// </summary>
        internal static readonly Vector3 Size = new(0.6f, 0.6f, 0.6f);

        /// <summary>
        /// Flying planks and their starting velocities; filled only when the crate breaks.
        /// </summary>
        private readonly List<(Transform Plank, Vector3 Velocity)> _shards = new();
        private Transform _body;
        /// <summary>
        /// Set far in the past, like the target's hit time, until a break records the real moment.
        /// </summary>
        private float _brokeAt = -10f;
        private bool _broken;

        internal static CrateVisual Create(Vector3 floor, float yaw)
        {
            GameObject host = new("IHM Challenge Crate");
            // The crate's yaw turns the whole host, so the bands, the brackets and later the
            // flying shards all follow it.
            host.transform.SetPositionAndRotation(floor, Quaternion.Euler(0f, yaw, 0f));
            CrateVisual crate = host.AddComponent<CrateVisual>();

            crate._body = new GameObject("Body").transform;
            crate._body.SetParent(host.transform, false);

            // The mesh builders below read s inside their lambdas, so every part comes out matched
            // to Size.
            Vector3 s = Size;
            Material wood = ChallengeProps.Textured("wood", new Color(0.62f, 0.52f, 0.42f), 0.15f, 0f, ChallengeTex.Wood);

            // A fat wooden shell with three plank bands per side and metal corner brackets:
            // it has to read as something you would split open, not a perfect cube.
            ChallengeProps.Part(crate._body, "Planks", ChallengeProps.Mesh("CratePlanks", m =>
            {
                // Inner shell at 94% of Size, centred at half height, so it rests on the floor
                // point.
                m.ChamferBox(ProcMesh.TRS(new Vector3(0f, s.y * 0.5f, 0f), Vector3.zero, s * 0.94f), 0.04f);
                for (int side = 0; side < 4; side++)
                    for (int band = 0; band < 3; band++)
                    {
                        // Three bands per side centred at heights 0.1, 0.3 and 0.5, pushed out to
                        // 0.288 from the centre; each band is 0.175 tall, leaving a 0.025 gap
                        // between them.
                        Vector3 at = Quaternion.Euler(0f, side * 90f, 0f) * new Vector3(0f, s.y * (band + 0.5f) / 3f, s.z * 0.48f);
                        // Turning each band by its side's yaw makes it lie flat against that face.
                        m.ChamferBox(ProcMesh.TRS(at, new Vector3(0f, side * 90f, 0f), new Vector3(s.x * 0.96f, s.y / 3f - 0.025f, 0.035f)), 0.2f);
                    }
                return m;
            }, 2.5f), wood);
            ChallengeProps.Part(crate._body, "Brackets", ChallengeProps.Mesh("CrateBrackets", m =>
            {
                // half is 0.31, so the brackets sit at ±0.27 on x and z, near the edges of the 0.6
                // body.
                float half = s.x * 0.5f + 0.01f;
                // Four corners times two heights (0.06 and 0.54) gives eight brackets.
                foreach ((int x, int z) in new[] { (1, 1), (1, -1), (-1, 1), (-1, -1) })
                    foreach (float height in new[] { 0.06f, s.y - 0.06f })
                        m.ChamferBox(ProcMesh.TRS(new Vector3(x * (half - 0.04f), height, z * (half - 0.04f)), Vector3.zero, new Vector3(0.11f, 0.1f, 0.11f)), 0.2f);
                return m;
            }, 4f), ChallengeProps.Textured("metal", new Color(0.42f, 0.42f, 0.45f), 0.45f, 0.7f, ChallengeTex.Metal));
            // One thin glowing stripe per side at mid height, set 0.02 past the face so it is not
            // hidden by the planks.
            ChallengeProps.Part(crate._body, "Stripe", ChallengeProps.Mesh("CrateStripe", m =>
            {
                for (int side = 0; side < 4; side++)
                    m.ChamferBox(ProcMesh.TRS(Quaternion.Euler(0f, side * 90f, 0f) * new Vector3(0f, s.y * 0.5f, s.z * 0.5f + 0.02f),
                        new Vector3(0f, side * 90f, 0f), new Vector3(s.x * 0.7f, 0.05f, 0.01f)), 0.3f);
                return m;
            }, 0f), ChallengeProps.Mat(new Color(0.35f, 0.85f, 0.95f), 0.5f, 0.3f));
            ChallengeProps.Motes(crate._body, new Vector3(0f, s.y * 0.5f, 0f), new Color(0.45f, 0.9f, 1f, 0.5f), rate: 3, radius: s.x * 0.45f, rise: 0.12f, size: 0.05f);

            // The collider matches Size and is raised by half its height because the host sits at
            // floor level.
            BoxCollider box = host.AddComponent<BoxCollider>();
            box.center = new Vector3(0f, s.y * 0.5f, 0f);
            box.size = s;
            return crate;
        }

        /// <summary>
        /// One-way: false is ignored and a crate already broken stays broken, so the burst happens
        /// only once.
        /// </summary>
        internal void SetBroken(bool broken)
        {
            if (!broken || _broken)
                return;
            _broken = true;
            _brokeAt = Time.time;

            // Turned off so the opened crate no longer blocks or takes hits while its pieces fly.
            Collider collider = GetComponent<Collider>();
            if (collider != null)
                collider.enabled = false;
            // Hides the intact crate; the shards created below stand in for it.
            _body.gameObject.SetActive(false);

            // The crate bursts: planks fly out upwards, tumble, and shrink away.
            Material wood = ChallengeProps.Textured("wood", new Color(0.62f, 0.52f, 0.42f), 0.15f, 0f, ChallengeTex.Wood);
            // One shard mesh is shared by all eight planks; the wood material is fetched the same
            // way as in Create.
            Mesh shard = ChallengeProps.Mesh("CrateShard", m => m.ChamferBox(ProcMesh.TRS(Vector3.zero, Vector3.zero, new Vector3(0.5f, 0.18f, 0.035f)), 0.2f), 2.5f);
            for (int i = 0; i < 8; i++)
            {
                Transform plank = ChallengeProps.Part(transform, "Plank", shard, wood).transform;
                // Shards are children of the crate, so they start at its centre, 0.3 up, and move
                // in the crate's yawed local frame.
                plank.localPosition = new Vector3(0f, Size.y * 0.5f, 0f);
                plank.localRotation = Random.rotation;
                // Each velocity is a random vector of length up to 2.2 plus 2.4 upwards, so the
                // burst leans upward; its vertical part is at least 0.2.
                _shards.Add((plank, Random.insideUnitSphere * 2.2f + Vector3.up * 2.4f));
            }
            ItemAudio.Cue("ping_cosmetic", 0.55f).Play(transform.position);
        }

        private void Update()
        {
            if (!_broken)
                return;
            // k runs from 0 to 1 over 1.1 s, after which the crate object is deactivated.
            float k = (Time.time - _brokeAt) / 1.1f;
            if (k >= 1f)
            {
                gameObject.SetActive(false);
                return;
            }
            foreach ((Transform plank, Vector3 velocity) in _shards)
            {
                if (plank == null)
                    continue;
                // The downward term grows with k rather than accumulating as real gravity; at k =
                // 0.5 a plank's 2.4 upward speed is offset by 4.5 downward.
                plank.localPosition += (velocity + Vector3.down * 9f * k) * Time.deltaTime;
                plank.Rotate(380f * Time.deltaTime, 240f * Time.deltaTime, 0f);
                // Scale is 1.5 - 1.5k clamped: full size until k reaches one third, then shrinking
                // to zero at k = 1.
                plank.localScale = Vector3.one * Mathf.Clamp01(1.5f - k * 1.5f);
            }
        }
    }

    /// <summary>The Hunt's marker, following its monster: a gem that glints and spins above it.</summary>
    internal sealed class HuntBeacon : MonoBehaviour
    {
        /// <summary>
        /// The monster transform being tracked; the beacon keeps only this reference and never
        /// parents itself to it.
        /// </summary>
        private Transform _follow;
        private Transform _gem;

        /// <summary>
        /// Not given a position; the first Update moves it above the monster.
        /// </summary>
        internal static HuntBeacon Create(Transform monster)
        {
            GameObject host = new("IHM Hunt Beacon");
            HuntBeacon beacon = host.AddComponent<HuntBeacon>();
            beacon._follow = monster;

            // A four-sided crystal flipped 180 degrees about x, so it points downwards at the
            // monster.
            beacon._gem = ChallengeProps.Part(host.transform, "Gem",
                ChallengeProps.Mesh("HuntGem", m => m.Crystal(ProcMesh.TRS(Vector3.zero, new Vector3(180f, 0f, 0f), new Vector3(0.26f, 0.44f, 0.26f)), 4, -0.3f, 0.22f), 0f),
                ChallengeProps.Glass(new Color(1f, 0.3f, 0.25f, 0.55f), new Color(0.6f, 0.1f, 0.08f))).transform;
            ChallengeProps.Halo(host.transform, Vector3.zero, 0.6f, new Color(1f, 0.3f, 0.28f, 0.45f));
            ChallengeProps.Lamp(host.transform, Vector3.zero, ChallengeProps.Hunt, range: 3.5f, intensity: 1.2f);
            ChallengeProps.MapDot(host, ChallengeProps.Hunt);
            return beacon;
        }

        private void Update()
        {
            // Unity's null check is also true once the monster has been destroyed, so the beacon
            // removes itself when its monster is gone or deactivated.
            if (_follow == null || !_follow.gameObject.activeInHierarchy)
            {
                Destroy(gameObject);
                return;
            }
            // Hovers 2.4 above the monster with a ±0.12 bob, recomputed from the monster's
            // position every frame, so it never lags behind.
            transform.position = _follow.position + Vector3.up * (2.4f + Mathf.Sin(Time.time * 2.5f) * 0.12f);
            _gem.localRotation = Quaternion.Euler(0f, Time.time * 110f, 0f);
        }
    }

    /// <summary>A spark: the small green ward light you gather.</summary>
    internal sealed class SparkVisual : MonoBehaviour
    {
        private static readonly Color Colour = new(0.55f, 1f, 0.75f);
        private Transform _core;
        private Light _light;
        private Vector3 _base;
        private float _phase;
        private bool _taken;
        /// <summary>
        /// Set far in the past until a real pickup records the time.
        /// </summary>
        private float _takenAt = -10f;

        /// <summary>
        /// Like the target, the base and the phase are stored so the idle bob is computed from
        /// scratch each frame.
        /// </summary>
        internal static SparkVisual Create(Vector3 at, float phase)
        {
            GameObject host = new("IHM Challenge Spark");
            host.transform.position = at;
            SparkVisual spark = host.AddComponent<SparkVisual>();
            spark._base = at;
            spark._phase = phase;

            spark._core = ChallengeProps.Part(host.transform, "Core",
                ChallengeProps.Mesh("SparkCore", m => m.Crystal(ProcMesh.TRS(Vector3.zero, Vector3.zero, new Vector3(0.1f, 0.2f, 0.1f)), 6, -0.3f, 0.22f), 0f),
                ChallengeProps.Mat(Colour, 1.8f, 0.8f)).transform;
            ChallengeProps.Halo(host.transform, Vector3.zero, 0.55f, new Color(Colour.r, Colour.g, Colour.b, 0.5f));
            spark._light = ChallengeProps.Lamp(host.transform, Vector3.zero, Colour, range: 2.5f, intensity: 1f);
            ChallengeProps.Motes(host.transform, Vector3.zero, new Color(0.7f, 1f, 0.85f, 0.8f), rate: 6, radius: 0.15f, rise: 0.2f, size: 0.05f);
            ChallengeProps.MapDot(host, Colour);
            return spark;
        }

        internal void SetCollected(bool taken)
        {
            // Only the first true call records the time and plays the cue.
            if (taken && !_taken)
            {
                _takenAt = Time.time;
                ItemAudio.Cue("ping_upgrade", 0.5f).Play(transform.position);
            }
            _taken = taken;
        }

        private void Update()
        {
            float t = Time.time;
            if (_taken)
            {
                // The pickup animation runs for 0.4 s; once k reaches 1 the spark is deactivated.
                float k = (t - _takenAt) / 0.4f;
                if (k >= 1f)
                {
                    gameObject.SetActive(false);
                    return;
                }
                // Scale is (1 + 1.5k)(1 - k): 1 at the start, peaking near 1.04 at k = 1/6, 0.875
                // at k = 0.5, then falling to zero.
                transform.localScale = Vector3.one * (1f + k * 1.5f) * (1f - k);
                transform.position += Vector3.up * Time.deltaTime * 2f;
                // The light jumps to 3 at pickup and fades linearly to 0 while the spark rises at
                // 2 units per second.
                _light.intensity = 3f * (1f - k);
                return;
            }
            // Idle bob of ±0.12 around the base; the phase keeps several sparks from moving in
            // unison.
            transform.position = _base + Vector3.up * Mathf.Sin(t * 2f + _phase) * 0.12f;
            _core.localRotation = Quaternion.Euler(0f, t * 90f, 0f);
            // Idle light breathes between 0.65 and 1.15.
            _light.intensity = 0.9f + Mathf.Sin(t * 3f + _phase) * 0.25f;
        }
    }

    /// <summary>
    /// The glowing ring around a challenge's starting point, so it reads as a ward on the floor rather
    /// than a decal: a slowly turning, pulsing rim of slabs with a few motes around it.
    /// </summary>
    internal sealed class FloorRingVisual : MonoBehaviour
    {
        private Transform _ring;
        private Material _glow;
        private Color _colour;

        internal static FloorRingVisual Create(Vector3 floor, float radius, Color colour)
        {
            GameObject host = new("IHM Challenge Ring");
            // Raised 0.03 above the floor so the slabs are not buried in or flickering against the
            // ground.
            host.transform.position = floor + Vector3.up * 0.03f;
            FloorRingVisual marker = host.AddComponent<FloorRingVisual>();
            marker._colour = colour;
            // Kept so Update can change its emission every frame and OnDestroy can free it.
            marker._glow = ChallengeProps.Mat(colour, 1.2f, 0.3f);

            marker._ring = ChallengeProps.Part(host.transform, "Ring",
                ChallengeProps.Mesh("FloorRing" + radius.ToString("0.0"), m =>
                {
                    // At least 16 slabs, otherwise about 9 per unit of radius: radius 1 gives 16,
                    // radius 3 gives 27.
                    int segments = Mathf.Max(16, Mathf.RoundToInt(radius * 9f));
                    for (int i = 0; i < segments; i++)
                    {
                        // Every fourth index (3, 7, 11 and so on) is skipped, leaving regular
                        // gaps.
                        if (i % 4 == 3)
                            continue; // a broken rim reads as set dressing, not a closed field
                        float angle = i * 360f / segments;
                        Vector3 at = Quaternion.Euler(0f, angle, 0f) * Vector3.forward;
                        // Each slab covers 90% of its share of the circumference; at radius 1 with
                        // 16 segments that is about 0.35 long.
                        float arc = Mathf.PI * 2f * radius / segments * 0.9f;
                        m.ChamferBox(ProcMesh.TRS(at * radius, new Vector3(0f, angle, 0f), new Vector3(arc, 0.02f, 0.07f)), 0.3f);
                    }
                    return m;
                }, 0f), marker._glow).transform;

            // Mote rate grows with the radius (3 per unit), so bigger rings look just as busy.
            ChallengeProps.Motes(host.transform, Vector3.zero, new Color(colour.r, colour.g, colour.b, 0.6f),
                rate: radius * 3f, radius: radius, rise: 0.25f, size: 0.05f);
            return marker;
        }

        private void Update()
        {
            float t = Time.time;
            if (_ring != null)
                _ring.localRotation = Quaternion.Euler(0f, t * 8f, 0f);
            // Emission swings between 0.7 and 1.3 times the base colour; the ring also turns at 8
            // degrees per second.
            if (_glow != null)
                _glow.SetColor("_EmissionColor", _colour * (1f + Mathf.Sin(t * 2.2f) * 0.3f));
        }

        /// <summary>
        /// Create calls Mat once per ring for this material, so the ring destroys it along with
        /// itself.
        /// </summary>
        private void OnDestroy()
        {
            if (_glow != null)
                Destroy(_glow);
        }
    }
}
