/*
 * Builds the in-world props for the mushroom and flag challenges from procedural meshes and
 * animates them each frame. MushroomVisual assembles a lit toadstool with a flat box collider on
 * its cap. Lit, Mistake and Hold set glow values that Update eases into cap emission, light
 * intensity and a squash of the body, while Supports tests whether a foot position stands on that
 * cap. FlagVisual builds a pole and a two-sided banner mesh that Bend rewrites every frame as a
 * wave. The flag eases toward the position last given to MoveTo and turns to face the main camera.
 * Each component destroys the cap material or cloth mesh it keeps when it is destroyed.
 */
using System.Collections.Generic;
using UnityEngine;
using IncreaseHardMod.Visuals;

namespace IncreaseHardMod.Challenges
{
    internal sealed class MushroomVisual : MonoBehaviour
    {
        /// <summary>
        /// Seven colours, one per mushroom at MushroomCount 7. Larger or negative indices wrap
        /// through Mathf.Abs(index) % length.
        /// </summary>
        internal static readonly Color[] Colours = new[]
        {
            new Color(1f, 0.32f, 0.30f), new Color(1f, 0.62f, 0.20f),
            new Color(1f, 0.90f, 0.30f), new Color(0.40f, 0.95f, 0.40f),
            new Color(0.30f, 0.80f, 1f), new Color(0.50f, 0.45f, 1f),
            new Color(1f, 0.45f, 0.90f),
        };

        /// <summary>
        /// Reads the landing collider's bounds, so it only works on instances built by Create.
        /// </summary>
        internal bool Supports(Vector3 feet)
        {
            var cap = _landing.bounds;
            var top = cap.max.y;
            var surface = new Vector3(feet.x, top - 0.015f, feet.z);
            // The feet must be within 0.17 of the cap top, and the probe 1.5 cm below the top must
            // lie within 10 cm of the collider. ClosestPoint returns the probe itself when it is
            // inside, so the squared gap is 0.
            return Mathf.Abs(feet.y - top) <= 0.17f
                && (_landing.ClosestPoint(surface) - surface).sqrMagnitude < 0.01f;
        }

        private Material _cap;
        private Light _light;
        private Transform _body;   // scales for the squash-on-jump and wobble
        private Color _colour;
        private int _index;

        /// <summary>
        /// Values from 0 up ease toward _target. A negative value marks a mistake flash and eases
        /// back to 0 instead.
        /// </summary>
        private float _glow; // eased 0..1 for a lit mushroom, -1 on a mistake
        private float _target;
        private BoxCollider _landing;

        internal static MushroomVisual Create(Vector3 floor, int index)
        {
            var go = new GameObject("IHM Challenge Mushroom");
            // Turning each mushroom by index × 51 degrees varies where its spots face.
            go.transform.SetPositionAndRotation(floor, Quaternion.Euler(0f, index * 51f, 0f));
            var visual = go.AddComponent<MushroomVisual>();
            visual._index = index;
            visual._colour = Colours[Mathf.Abs(index) % Colours.Length];

            visual._body = new GameObject("Body").transform;
            visual._body.SetParent(go.transform, false);

            const float height = ChallengeRules.MushroomCapHeight, radius = ChallengeRules.MushroomCapRadius;
            // Chunky toadstool: crystal stem, wide crystal cap and pillow spots.
            ChallengeProps.Part(visual._body, "Stem", ChallengeProps.Mesh("MushroomStem", m => m
                .Crystal(ProcMesh.TRS(new Vector3(0, height * 0.5f, 0), Vector3.zero, new Vector3(0.30f, height, 0.30f)), sides: 10, bodyBottom: -0.5f, bodyTop: 0.5f)
                .Crystal(ProcMesh.TRS(new Vector3(0, 0.05f, 0), Vector3.zero, new Vector3(0.42f, 0.10f, 0.42f)), sides: 10, bodyBottom: -0.5f, bodyTop: 0.5f)),
                ChallengeProps.Mat(new Color(0.93f, 0.88f, 0.78f), 0.08f, 0.2f));
            // Gills under the cap rim.
            ChallengeProps.Part(visual._body, "Gills", ChallengeProps.Mesh("MushroomGills", m => m
                .Crystal(ProcMesh.TRS(new Vector3(0, height + 0.015f, 0), Vector3.zero, new Vector3(radius * 1.9f, 0.04f, radius * 1.9f)), sides: 16, bodyBottom: -0.5f, bodyTop: 0.5f)),
                ChallengeProps.Mat(new Color(0.55f, 0.42f, 0.36f), 0f, 0.1f));
            visual._cap = ChallengeProps.Mat(visual._colour, 0.25f, 0.55f);
            ChallengeProps.Part(visual._body, "Cap", ChallengeProps.Mesh("MushroomCap", m => m
                .Crystal(ProcMesh.TRS(new Vector3(0, height + 0.14f, 0), Vector3.zero, new Vector3(radius * 2.05f, 0.32f, radius * 2.05f)), sides: 16, bodyBottom: -0.5f, bodyTop: -0.22f)), visual._cap);
            ChallengeProps.Part(visual._body, "Spots", ChallengeProps.Mesh("MushroomSpots", m =>
            {
                for (int i = 0; i < 6; i++)
                {
                    const int spotCount = 6;
                    float angle = i * (360f / spotCount) + 20f;
                    // Even spots sit on an outer ring and odd spots on an inner one, and the tilt
                    // grows with distance from the centre.
                    float rho = i % 2 == 0 ? radius * 0.62f : radius * 0.32f;
                    Vector3 off = Quaternion.Euler(0, angle, 0) * new Vector3(0, 0, rho);
                    // The outer ring (rho 0.31) gives top 0.658, and the inner ring (rho 0.16)
                    // gives 0.688, so spots follow the dome of the cap.
                    float top = height + 0.07f + 0.10f * (1f - rho / radius);
                    m.ChamferBox(ProcMesh.TRS(off + Vector3.up * top, new Vector3(-20f * rho / radius, angle, 0), new Vector3(0.10f, 0.03f, 0.10f)),
                        0.35f);
                }
                return m;
            }), ChallengeProps.Mat(new Color(1f, 0.98f, 0.94f), 0.15f, 0.4f));

            visual._light = ChallengeProps.Lamp(go.transform, new Vector3(0, height + 0.5f, 0), visual._colour, 3.2f, 0.25f);

            var landing = go.AddComponent<BoxCollider>();
            visual._landing = landing;
            // The landing box spans about 0.54 to 0.68 above the floor and is 0.9 wide. Supports
            // measures against its top.
            landing.center = new Vector3(0, height + 0.06f, 0);
            landing.size = new Vector3(radius * 1.8f, 0.14f, radius * 1.8f);
            // A narrow stem box lets players bump into the stem without widening the landing
            // surface.
            var stemCollider = go.AddComponent<BoxCollider>();
            stemCollider.center = new Vector3(0, height * 0.5f, 0);
            stemCollider.size = new Vector3(0.28f, height, 0.28f);
            return visual;
        }

        internal void Lit(bool chime)
        {
            // Jumps straight to full glow. Update then eases it toward _target, so without
            // Hold(true) the flash fades at 2.2 per second, about 0.45 s.
            _glow = 1f;
            if (!chime)
                return;
            var sound = Visuals.ItemAudio.Cue("ping_upgrade", 0.5f);
            // The pitch rises by 0.1 per colour slot, from 0.75 to 1.35 across the seven
            // mushrooms.
            sound.Pitch = 0.75f + 0.10f * (Mathf.Abs(_index) % Colours.Length); // a scale
            sound.PitchRandom = 0f;
            sound.Play(transform.position + Vector3.up, 1f, 1f, 1f, 1f);
        }

        internal void Mistake()
        {
            // A negative glow makes Update use the Lose colour, which fades back to 0 at 1.6 per
            // second, about 0.6 s.
            _glow = -1f;
            Visuals.ItemAudio.Cue("ping_cosmetic", 0.45f).Play(transform.position + Vector3.up, 1f, 1f, 1f, 1f);
        }

        internal void Hold(bool on) { _target = on ? 1f : 0f; }

        private void Update()
        {
            float dt = Time.deltaTime;
            // Once a mistake flash reaches 0, the first branch resumes and normal easing toward
            // _target continues.
            _glow = _glow >= 0f
                ? Mathf.MoveTowards(_glow, _target, dt * 2.2f)
                : Mathf.MoveTowards(_glow, 0f, dt * 1.6f); // mistake flash fades back
            Color glow = _glow < 0f ? ChallengeProps.Lose : _colour;
            float strength = Mathf.Abs(_glow);

            if (_cap != null)
                _cap.SetColor("_EmissionColor", glow * (0.25f + 2.6f * strength));
            if (_light != null)
            {
                _light.color = glow;
                _light.intensity = 0.25f + 2.8f * strength;
            }
            // The sine wobble at 18 rad/s is scaled by strength, so an unlit mushroom keeps its
            // rest scale.
            if (_body != null)
                _body.localScale = new Vector3(1f + 0.06f * strength,
                    1f - 0.05f * strength * Mathf.Sin(Time.time * 18f), 1f + 0.06f * strength);
        }

        private void OnDestroy()
        {
            if (_cap != null)
                Destroy(_cap);
        }
    }

    internal sealed class FlagVisual : MonoBehaviour
    {
        private const int Cols = 8, Rows = 4;
        private const float Width = 0.62f, Height = 0.40f;
        private Mesh _cloth;
        private Vector3[] _vertices;
        /// <summary>
        /// Makes the first MoveTo teleport the flag, so it does not slide in from its spawn point.
        /// Later calls only move the goal.
        /// </summary>
        private bool _snap = true;
        private Vector3 _goal;

        internal static FlagVisual Create(Vector3 at)
        {
            var go = new GameObject("IHM Challenge Flag");
            go.transform.position = at;
            var visual = go.AddComponent<FlagVisual>();
            visual._goal = at;

            ChallengeProps.Part(go.transform, "Pole", ChallengeProps.Mesh("FlagPole", m => m
                .Crystal(ProcMesh.TRS(new Vector3(0, 0.8f, 0), Vector3.zero, new Vector3(0.045f, 1.6f, 0.045f)), sides: 8, bodyBottom: -0.5f, bodyTop: 0.5f)),
                ChallengeProps.Textured("metal", new Color(0.42f, 0.42f, 0.45f), 0.45f, 0.7f, ChallengeTex.Metal));
            ChallengeProps.Part(go.transform, "Finial", ChallengeProps.Mesh("FlagFinial", m => m
                .Crystal(ProcMesh.TRS(new Vector3(0, 1.66f, 0), Vector3.zero, new Vector3(0.09f, 0.16f, 0.09f)), sides: 6, bodyBottom: -0.3f, bodyTop: 0.22f)),
                ChallengeProps.Mat(ChallengeProps.Gold, 0.8f, 0.7f, 0.6f));

            // A 9 by 5 vertex grid holding 8 by 4 quads; the index is row * 9 + col. The grid is
            // stored twice so each side of the banner keeps its own normals.
            visual._vertices = new Vector3[(Cols + 1) * (Rows + 1) * 2];
            var tris = new List<int>();
            for (int row = 0; row < Rows; row++)
                for (int col = 0; col < Cols; col++)
                {
                    // n offsets into the second copy of the grid. The back faces use the opposite
                    // winding (a, b, c instead of a, c, b), so they face the other way.
                    int a = row * (Cols + 1) + col, b = a + 1, c = a + Cols + 1, d = c + 1, n = (Cols + 1) * (Rows + 1);
                    tris.Add(a); tris.Add(c); tris.Add(b);
                    tris.Add(b); tris.Add(c); tris.Add(d);
                    tris.Add(a + n); tris.Add(b + n); tris.Add(c + n);
                    tris.Add(b + n); tris.Add(d + n); tris.Add(c + n);
                }
            visual._cloth = new Mesh { name = "IHM Flag Cloth" };
            // Bend fills the vertices before SetTriangles, so the indices refer to existing
            // vertices.
            visual.Bend(0f);
            visual._cloth.SetTriangles(tris, 0);
            var cloth = ChallengeProps.Part(go.transform, "Banner", visual._cloth, ChallengeProps.Mat(new Color(0.9f, 0.14f, 0.12f), 0.45f, 0.3f));
            cloth.GetComponent<MeshRenderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            ChallengeProps.Part(go.transform, "Emblem", ChallengeProps.Mesh("FlagEmblem", m => m
                .Diamond(ProcMesh.TRS(new Vector3(0.279f, 1.40f, 0), Vector3.zero, new Vector3(0.13f, 0.17f, 0.03f)))),
                ChallengeProps.Mat(ChallengeProps.Gold, 1f, 0.7f, 0.5f));
            ChallengeProps.Lamp(go.transform, new Vector3(0.2f, 1.4f, 0), new Color(1f, 0.4f, 0.3f), 4f, 1.1f);
            ChallengeProps.Halo(go.transform, new Vector3(0, 1.66f, 0), 0.5f, new Color(1f, 0.8f, 0.4f, 0.5f));
            ChallengeProps.MapDot(go, ChallengeProps.Hunt);
            return visual;
        }

        /// Banner vertices follow a travelling wave.
        private void Bend(float time)
        {
            for (int row = 0; row <= Rows; row++)
                for (int col = 0; col <= Cols; col++)
                {
                    float u = col / (float)Cols, v = row / (float)Rows;
                    // The amplitude scales with u, so the edge at the pole (u 0) stays fixed and
                    // the free end swings up to 0.07. The u² term droops the tip by 5 cm.
                    float wave = Mathf.Sin(time * 5f - u * 5.5f + v * 0.8f) * 0.07f * u;
                    // Both copies get the same position, and RecalculateNormals gives each copy
                    // normals from its own winding.
                    _vertices[row * (Cols + 1) + col] = _vertices[row * (Cols + 1) + col + (Cols + 1) * (Rows + 1)] = new Vector3(u * Width, 1.18f + v * Height - u * u * 0.05f, wave);
                }
            _cloth.vertices = _vertices;
            _cloth.RecalculateNormals();
            _cloth.RecalculateBounds();
        }

        internal void MoveTo(Vector3 foot)
        {
            _goal = foot;
            if (_snap)
            {
                transform.position = foot;
                _snap = false;
            }
        }

        private void Update()
        {
            // Ease toward the last reported position.
            transform.position = Vector3.Lerp(transform.position, _goal, 1f - Mathf.Exp(-Time.deltaTime * 14f));

            var camera = Camera.main;
            if (camera != null)
            {
                var toCam = transform.position - camera.transform.position;
                // Flattening the vector makes the flag only yaw. The size check skips a near-zero
                // vector when the camera is almost straight above, and the banner is angled 20
                // degrees off the camera line.
                toCam.y = 0f;
                if (toCam.sqrMagnitude > 0.01f)
                    transform.rotation = Quaternion.LookRotation(toCam) * Quaternion.Euler(0, 20f, 0);
            }
            // The banner mesh is rewritten every frame from Time.time, so the wave stays
            // continuous across frames.
            Bend(Time.time);
        }

        private void OnDestroy()
        {
            if (_cloth != null)
                Destroy(_cloth);
        }
    }
}
