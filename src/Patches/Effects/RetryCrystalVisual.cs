/*
 * Draws one battery crystal as a spinning, glowing gem above a floor point and animates its taken
 * state. Create places the object and builds a gem transform holding a core and a glass shell,
 * plus a separate point light. The meshes and materials are static, built once by EnsureAssets and
 * shared by every crystal. SetState and Flare only record a state or a time, and Update turns them
 * into motion each frame until a taken crystal has shrunk and deactivates itself.
 */
using UnityEngine;
using IncreaseHardMod.Visuals;

namespace IncreaseHardMod.Patches.Effects
{
    // A battery crystal: a glass cluster of three crystals around a six-sided green core, with a
    // point light. A ready crystal spins, floats and pulses; a flare makes it faster and brighter
    // for a while. A taken one shrinks away over half a second and is then hidden.
    internal sealed class RetryCrystalVisual : MonoBehaviour
    {
        private static readonly Color Green = new Color(0.45f, 1f, 0.35f);
        private const float GemLift = 0.12f; // how far the gem sits above the crystal's middle

        /// <summary>
        /// Shared by every instance. HideAndDontSave keeps them hidden and out of unused-asset
        /// unloading, and each is rebuilt whenever it reads as null.
        /// </summary>
        private static Mesh _shellMesh, _coreMesh;
        private static Material _shell, _core;

        private Transform _gem;
        private Light _light;
        private byte _state;
        /// <summary>
        /// Both start at -10 so neither time counts as recent when the component starts.
        /// </summary>
        private float _takenAt = -10f;
        private float _flareUntil = -10f;
        /// <summary>
        /// A random offset in radians set by Build, so crystals do not spin, bob or pulse in step.
        /// </summary>
        private float _phase;

        internal static Vector3 GemCenter(Vector3 floor)
        {
            // The same height Build and Update give the gem before its bob, so aim and flare tests
            // line up with the drawn gem.
            return floor + Vector3.up * (RetryCrystalEffect.Size.y * 0.5f + GemLift);
        }

        internal static RetryCrystalVisual Create(Vector3 floor, float yaw)
        {
            var go = new GameObject("IHM Battery Crystal");
            go.transform.SetPositionAndRotation(floor, Quaternion.Euler(0f, yaw, 0f));
            var visual = go.AddComponent<RetryCrystalVisual>();
            visual.Build();
            return visual;
        }

        private void Build()
        {
            _phase = Random.Range(0f, 6.28f);
            EnsureAssets();
            Vector3 size = RetryCrystalEffect.Size;

            _gem = new GameObject("Gem").transform;
            _gem.SetParent(transform, false);
            _gem.localPosition = new Vector3(0f, size.y * 0.5f + GemLift, 0f);
            // The core is added before the shell; the shell's transparent render queue of 3000
            // draws it over the opaque core.
            Part("Core", _coreMesh, _core);
            Part("Shell", _shellMesh, _shell);

            var lightGo = new GameObject("Light");
            lightGo.transform.SetParent(transform, false);
            // The light sits 0.15 m above the crystal's top and stays put while the gem bobs.
            lightGo.transform.localPosition = new Vector3(0f, size.y + 0.15f, 0f);
            _light = lightGo.AddComponent<Light>();
            _light.type = LightType.Point;
            _light.color = Green;
            _light.range = 2.5f;
            _light.intensity = 1f;
            _light.shadows = LightShadows.None;
        }

        private void Part(string name, Mesh mesh, Material material)
        {
            var go = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
            go.transform.SetParent(_gem, false);
            go.GetComponent<MeshFilter>().sharedMesh = mesh;
            var r = go.GetComponent<MeshRenderer>();
            r.sharedMaterial = material;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        private static void EnsureAssets()
        {
            Vector3 size = RetryCrystalEffect.Size;

            if (_shellMesh == null)
            {
                _shellMesh = Cluster(new ProcMesh(), size, 1f).Build("IHM Battery Crystal Shell");
                _shellMesh.hideFlags = HideFlags.HideAndDontSave;
            }
            if (_coreMesh == null)
            {
                _coreMesh = new ProcMesh().Crystal(ProcMesh.TRS(new Vector3(0f, 0.02f, 0f), Vector3.zero,
                    new Vector3(size.x * 0.32f, size.y * 0.62f, size.x * 0.32f)), 6, -0.3f, 0.22f)
                    .Build("IHM Battery Crystal Core");
                _coreMesh.hideFlags = HideFlags.HideAndDontSave;
            }

            // Glass: a premultiplied-alpha Standard material.
            if (_shell == null)
            {
                _shell = new Material(Shader.Find("Standard")) { name = "IHM Battery Crystal Glass",
                    color = new Color(0.32f, 1f, 0.42f, 0.42f), hideFlags = HideFlags.HideAndDontSave };
                // Mode 3 is the Standard shader's transparent mode. The blend, ZWrite and keyword
                // below are set by hand because setting _Mode from code does not apply them.
                _shell.SetFloat("_Mode", 3f);
                _shell.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.One);
                _shell.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                _shell.SetInt("_ZWrite", 0);
                _shell.EnableKeyword("_ALPHAPREMULTIPLY_ON");
                _shell.SetFloat("_Glossiness", 0.95f);
                _shell.SetFloat("_Metallic", 0.1f);
                _shell.EnableKeyword("_EMISSION");
                _shell.SetColor("_EmissionColor", new Color(0.08f, 0.42f, 0.14f));
                _shell.renderQueue = 3000;
            }
            if (_core == null)
            {
                _core = new Material(Shader.Find("Standard")) { name = "IHM Battery Crystal Core",
                    color = Green, hideFlags = HideFlags.HideAndDontSave };
                _core.SetFloat("_Glossiness", 0.6f);
                _core.EnableKeyword("_EMISSION");
                _core.SetColor("_EmissionColor", Green * 0.9f);
            }
        }

        private static ProcMesh Cluster(ProcMesh mesh, Vector3 s, float scale)
        {
            // Three prisms: the main six-sided one and two smaller tilted ones offset below it,
            // the last with five sides. Scale multiplies both the offsets and the sizes.
            return mesh
                .Crystal(ProcMesh.TRS(Vector3.zero, new Vector3(0f, 0f, 4f),
                    new Vector3(s.x * 0.62f, s.y, s.x * 0.62f) * scale), 6, -0.3f, 0.22f)
                .Crystal(ProcMesh.TRS(new Vector3(0.07f, -0.1f, 0.03f) * scale, new Vector3(10f, 0f, -32f),
                    new Vector3(s.x * 0.36f, s.y * 0.52f, s.x * 0.36f) * scale), 6, -0.3f, 0.22f)
                .Crystal(ProcMesh.TRS(new Vector3(-0.06f, -0.12f, -0.04f) * scale, new Vector3(-14f, 0f, 28f),
                    new Vector3(s.x * 0.3f, s.y * 0.42f, s.x * 0.3f) * scale), 5, -0.3f, 0.22f);
        }

        internal void SetState(byte state, bool animate)
        {
            _state = state;
            // Update treats every state other than 0 as taken.
            if (state == 1) // taken
            {
                // Without animation, _takenAt stays far in the past, so Update's k is already
                // above 1 and the crystal hides on its next frame. For example, at t = 5, k = 30.
                _takenAt = animate ? Time.time : -10f;
                if (animate) IncreaseHardMod.Visuals.ItemAudio.Cue("ping_upgrade", 0.45f)
                    .Play(transform.position);
            }
        }

        // Runs the ready animation faster and brighter for a few seconds.
        internal void Flare(float seconds)
        {
            // Only ever extends an existing flare, and always lasts at least 0.5 s.
            _flareUntil = Mathf.Max(_flareUntil, Time.time + Mathf.Max(0.5f, seconds));
        }

        private void Update()
        {
            if (_gem == null) return;
            float t = Time.time;

            if (_state == 0) // ready
            {
                bool hot = t < _flareUntil;
                float spin = hot ? 120f : 40f;
                // The phase in radians times 57 gives roughly degrees. Spin is 40 degrees a
                // second, or 120 while flared.
                _gem.localRotation = Quaternion.Euler(0f, t * spin + _phase * 57f, 0f);
                _gem.localPosition = new Vector3(0f, RetryCrystalEffect.Size.y * 0.5f + GemLift +
                    Mathf.Sin(t * 2f + _phase) * 0.04f, 0f); // slow float
                float pulse = Mathf.Sin(t * (hot ? 9f : 3f) + _phase);
                // Normal intensity swings between 0.65 and 1.15, and flared intensity between 1.6
                // and 2.8.
                _light.intensity = hot ? 2.2f + pulse * 0.6f : 0.9f + pulse * 0.25f;
                _light.range = hot ? 4f : 2.5f;
                _gem.localScale = Vector3.one * (hot ? 1.08f + pulse * 0.05f : 1f);
                return;
            }

            // Example: 0.25 s after the take, k = 0.5, giving half scale and a light intensity of
            // 2.
            float k = (t - _takenAt) / 0.5f; // 0.5 s to shrink to nothing
            if (k >= 1f)
            {
                // Deactivating stops further Update calls and drops the crystal from ReadyVisuals;
                // TakenVisuals still returns it.
                gameObject.SetActive(false);
                return;
            }
            _gem.localScale = Vector3.one * (1f - k);
            _light.intensity = Mathf.Lerp(4f, 0f, k);
        }
    }
}
