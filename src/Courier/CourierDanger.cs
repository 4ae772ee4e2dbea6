/*
 * Shows a floating red warning mark with a glow above its object while a spawned enemy is nearby,
 * and plays a short alarm the first time each enemy comes near. Update checks for danger every 0.3
 * seconds through Scan, then fades, bobs, turns and pulses the mark every frame. The meshes,
 * materials, alarm clip and the set of already announced enemies are static, so every instance
 * shares them. EnsureAssets builds the shared assets once, on the first Awake.
 */
using System.Collections.Generic;
using IncreaseHardMod.Hud;
using IncreaseHardMod.Localization;
using IncreaseHardMod.Monsters;
using IncreaseHardMod.Visuals;
using Photon.Pun;
using Photon.Voice.PUN;
using UnityEngine;

namespace IncreaseHardMod.Courier
{
    /// <summary>
    /// Suppressed hides the mark and stops new announcements, while Scan still tracks danger.
    /// Height is the mark's base offset above this object.
    /// </summary>
    internal sealed class CourierDanger : MonoBehaviour
    {
        private static Mesh _mark;
        private static Mesh _halo;
        private static Material _markMaterial;
        private static Material _haloMaterial;
        private static Sound _alarm;
        internal float Height = 0.7f;

        private Transform _visual;
        private Light _light;
        private float _nextScan;
        private float _shown;
        private float _since;
        private bool _danger;
        /// <summary>
        /// Shared by all instances, so each enemy triggers the alarm once per level, not once per
        /// courier.
        /// </summary>
        private static readonly HashSet<EnemyParent> Announced = new HashSet<EnemyParent>();
        internal bool Suppressed;

        private void Awake()
        {
            EnsureAssets();
            _visual = new GameObject("Danger mark").transform;
            _visual.SetParent(transform, false);
            // The halo sits 0.01 further along local +z, which points away from the camera, so it
            // stays behind the mark.
            Part("Halo", _halo, _haloMaterial, new Vector3(0f, 0f, 0.01f));
            Part("Mark", _mark, _markMaterial, Vector3.zero);
            _light = new GameObject("Danger glow").AddComponent<Light>();
            _light.transform.SetParent(_visual, false);
            _light.type = LightType.Point;
            _light.color = new Color(1f, 0.12f, 0.08f);
            _light.range = 2.2f;
            _light.shadows = LightShadows.None;
            // Starts hidden, and Update turns it on once _shown rises above 0.01.
            _visual.gameObject.SetActive(false);
        }

        /// <summary>
        /// Adds one unlit child piece under _visual, with its shadows turned off.
        /// </summary>
        private void Part(string name, Mesh mesh, Material material, Vector3 offset)
        {
            var go = new GameObject(name);
            go.transform.SetParent(_visual, false);
            go.transform.localPosition = offset;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var rend = go.AddComponent<MeshRenderer>();
            rend.sharedMaterial = material;
            rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            rend.receiveShadows = false;
        }

        private void Update()
        {
            if (Time.time >= _nextScan)
            {
                _nextScan = Time.time + 0.3f;
                Scan();
            }
            // The mark only shows while danger is present, the mark is not suppressed and the icon
            // setting is on.
            bool show = _danger && !Suppressed && ModConfig.CourierDangerIcon.Value;
            // Fades in at 6 per second, about 0.17 s to full, and out at 3 per second, about 0.33
            // s, so it lingers briefly after the danger ends.
            _shown = Mathf.MoveTowards(_shown, show ? 1f : 0f, Time.deltaTime * (show ? 6f : 3f));
            bool visible = _shown > 0.01f;
            if (_visual.gameObject.activeSelf != visible)
                _visual.gameObject.SetActive(visible);
            if (!visible)
                return;
            // Time since danger began, spread over 0.2 s. It drives the pop-in: at 0.1 s the Lerp
            // gives 1.25 times the size, and at 0.2 s or later it gives 1 times.
            float age = Mathf.Clamp01((Time.time - _since) / 0.2f);
            var cam = Camera.main != null ? Camera.main.transform : null;
            _visual.position = transform.position + Vector3.up * (Height + 0.05f * Mathf.Sin(Time.time * 4f));
            if (cam != null)
                _visual.rotation = Quaternion.LookRotation(_visual.position - cam.position, Vector3.up);

            // Появление — короткое «отпечатывание» в реальном времени, не дёргаемое локальным RNG.
            _visual.localScale = Vector3.one * (0.2f * _shown * Mathf.Lerp(1.5f, 1f, age)
                * (1f + 0.08f * Mathf.Sin(Time.time * 9f)));
            // The glow follows the fade and flickers between 80% and 100% at the same rate as the
            // scale pulse.
            _light.intensity = 1.8f * _shown * (0.8f + 0.2f * Mathf.Sin(Time.time * 9f));
        }

        /// <summary>
        /// Finds live, spawned enemies within 5 units up or down and within
        /// CourierRules.DangerRadius across the floor. Enemies with a PigBrain are left out. The
        /// vertical check keeps enemies on other floors from counting.
        /// </summary>
        private void Scan()
        {
            bool found = false;
            bool fresh = false;
            var director = EnemyDirector.instance;
            if (director != null && director.enemiesSpawned != null && SemiFunc.RunIsLevel())
            {
                Vector3 origin = transform.position;
                foreach (var parent in director.enemiesSpawned)
                {
                    if (parent == null || !parent.Spawned || parent.Enemy == null)
                        continue;
                    if (parent.GetComponentInChildren<PigBrain>() != null)
                        continue;
                    // The enemy's center transform is used when it has one, and its root position
                    // otherwise.
                    Vector3 at = parent.Enemy.CenterTransform != null
                        ? parent.Enemy.CenterTransform.position : parent.Enemy.transform.position;
                    if (Mathf.Abs(at.y - origin.y) > 5f)
                        continue;
                    float dx = at.x - origin.x;
                    float dz = at.z - origin.z;
                    if (dx * dx + dz * dz > CourierRules.DangerRadius * CourierRules.DangerRadius)
                        continue;
                    found = true;
                    // While suppressed, nearby enemies count as danger but are not recorded, so
                    // they can still raise the alarm later.
                    if (!Suppressed && Announced.Add(parent))
                        fresh = true;
                }
            }
            else
            {
                // Каждый новый загружаемый уровень выдаёт всем заново положенное предупреждение
                // даже для врага, чей объект не пересоздаётся; завершённые забеги не держат память.
                Announced.Clear();
            }
            // _since is set only on the rise from no danger to danger, so the pop-in replays only
            // after the danger has cleared.
            if (found && !_danger) _since = Time.time;
            _danger = found;
            if (fresh && ModConfig.CourierDangerSound.Value)
            {
                // Any exception from playing the alarm is swallowed, so a sound failure never
                // stops the scan.
                try { _alarm.Play(transform.position); } catch { }
            }
        }

        /// <summary>
        /// _mark is the guard: once it exists, all the shared assets exist, since they are built
        /// together in one call.
        /// </summary>
        private static void EnsureAssets()
        {
            if (_mark != null) return;

            var stock = MonsterFx.Additive();
            _markMaterial = new Material(stock)
            {
                name = "IHM courier danger", color = new Color(1f, 0.16f, 0.1f, 1f),
                hideFlags = HideFlags.HideAndDontSave
            };
            _haloMaterial = new Material(stock)
            {
                name = "IHM courier danger halo", color = new Color(1f, 0.1f, 0.05f, 0.35f),
                hideFlags = HideFlags.HideAndDontSave
            };

            var vertices = new List<Vector3>();
            var triangles = new List<int>();
            // A tapered bar runs from y 0.5 down to -0.18. Every triangle is added in both
            // windings, so the mesh draws from either side.
            vertices.AddRange(new[] { new Vector3(-0.13f, 0.5f), new Vector3(0.13f, 0.5f),
                new Vector3(0.08f, -0.18f), new Vector3(-0.08f, -0.18f) });
            triangles.AddRange(new[] { 0, 1, 2, 0, 2, 3, 0, 2, 1, 0, 3, 2 });
            // count (4) is the index of the dot's center vertex, and the 16 rim vertices follow
            // it.
            int count = vertices.Count;
            vertices.Add(new Vector3(0f, -0.38f));
            const int steps = 16;
            for (int i = 0; i < steps; i++)
            {
                float a = i * Mathf.PI * 2f / steps;
                vertices.Add(new Vector3(Mathf.Cos(a) * 0.1f, -0.38f + Mathf.Sin(a) * 0.1f));
            }
            for (int i = 0; i < steps; i++)
            {
                int a = count + 1 + i;
                // The modulo closes the ring. For i = 15, a is 20 and b wraps back to 5.
                int b = count + 1 + (i + 1) % steps;
                triangles.AddRange(new[] { count, a, b, count, b, a });
            }
            _mark = new Mesh { name = "IHM courier danger", hideFlags = HideFlags.HideAndDontSave };
            _mark.SetVertices(vertices);
            _mark.SetTriangles(triangles, 0);
            _mark.RecalculateBounds();

            // The halo is a 24-segment disc of radius 0.62. Vertex alpha is 1 at the center and 0
            // on the rim.
            var haloVertices = new List<Vector3> { Vector3.zero };
            var haloColors = new List<Color> { Color.white };
            var haloTriangles = new List<int>();
            const int haloSteps = 24;
            for (int i = 0; i < haloSteps; i++)
            {
                float a = i * Mathf.PI * 2f / haloSteps;
                haloVertices.Add(new Vector3(Mathf.Cos(a) * 0.62f, Mathf.Sin(a) * 0.62f));
                haloColors.Add(new Color(1f, 1f, 1f, 0f));
            }
            for (int i = 0; i < haloSteps; i++)
            {
                int a = 1 + i;
                int b = 1 + (i + 1) % haloSteps;
                haloTriangles.AddRange(new[] { 0, a, b, 0, b, a });
            }
            _halo = new Mesh { name = "IHM courier danger halo", hideFlags = HideFlags.HideAndDontSave };
            _halo.SetVertices(haloVertices);
            _halo.SetColors(haloColors);
            _halo.SetTriangles(haloTriangles, 0);
            _halo.RecalculateBounds();

            // A quiet, mostly positional alarm with slight random changes in volume and pitch.
            _alarm = new Sound();
            _alarm.Sounds = new[] { AlarmClip() };
            _alarm.Volume = 0.25f;
            _alarm.VolumeRandom = 0.03f;
            _alarm.Pitch = 1f;
            _alarm.PitchRandom = 0.02f;
            _alarm.SpatialBlend = 0.85f;
            _alarm.Doppler = 0f;
            _alarm.Type = AudioManager.AudioType.Default;
        }

        /// <summary>
        /// Builds the alarm in code. It is 22050 samples at 44100 Hz, which is half a second, and
        /// mono.
        /// </summary>
        private static AudioClip AlarmClip()
        {
            const int rate = 22050;
            var data = new float[rate];
            for (int i = 0; i < rate; i++)
            {
                float t = i / 44100f;
                float s = 0f;
                for (int n = 0; n < 2; n++)
                {
                    // A second tone starts 0.13 s after the first, so the alarm plays as two
                    // notes.
                    float tt = t - n * 0.13f;
                    if (tt < 0f) continue;
                    // The first note is 660 Hz and the second 880 Hz. Each also carries a faint
                    // overtone at twice its frequency.
                    float f = n == 0 ? 660f : 880f;
                    // Each note rises linearly over 12 ms and then decays as e^(-9t). After 0.25 s
                    // it is down to about 10% of its peak.
                    float env = Mathf.Clamp01(tt / 0.012f) * Mathf.Exp(-tt * 9f);
                    s += (Mathf.Sin(Mathf.PI * 2f * f * tt) * 0.8f +
                          Mathf.Sin(Mathf.PI * 2f * f * 2f * tt) * 0.06f) * env;
                }
                data[i] = s * 0.45f;
            }
            var clip = AudioClip.Create("IHM courier danger", rate, 1, 44100, false);
            clip.SetData(data, 0);
            return clip;
        }
    }
}
