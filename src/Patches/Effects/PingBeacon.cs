/*
 * Spawns a temporary glowing marker on the floor at a given point and removes it after a set time.
 * The materials and the quad mesh are static and shared by every beacon, and are built the first
 * time one is requested. Create snaps the point to the floor, stores the birth time and the end
 * time, then builds child quads and a particle emitter. Each LateUpdate grows, spins and turns the
 * parts toward PingController.ActiveCamera. It then pushes a faded tint through one
 * MaterialPropertyBlock, so each beacon can have its own colour and alpha without copying the
 * shared materials.
 */
using UnityEngine;

namespace IncreaseHardMod.Patches.Effects
{
    /// <summary>
    /// Ping beacon: builds a glowing rune sigil on the floor plus a pillar of light and an
    /// optional hovering emblem with a halo, then fades away.
    /// </summary>
    internal sealed class PingBeacon : MonoBehaviour
    {
        /// <summary>
        /// Default colour, used by the two-argument Create and as the starting value of _tint.
        /// </summary>
        private static readonly Color Tint = new Color(0.62f, 0.86f, 1f, 1f);

        private const float RuneRadius = 0.8f;
        private const float PillarHeight = 3.2f;
        private const float PillarWidth = 0.32f;
        private const float EmblemHeight = 1.15f;
        private const float EmblemSize = 0.9f;
        private const float HaloSize = 1.5f;
        /// <summary>
        /// Length of both the fade-in at spawn and the fade-out before the end time.
        /// </summary>
        private const float IntroSeconds = 0.35f;

        /// <summary>
        /// Apply writes both properties, so the tint shows whichever one the chosen shader reads.
        /// </summary>
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int TintId = Shader.PropertyToID("_TintColor");

        /// <summary>
        /// Shared by all beacons and marked HideAndDontSave; nothing in this class destroys them.
        /// </summary>
        private static Mesh _quad;
        private static Material _rune;
        private static Material _pillar;
        private static Material _emblem;
        private static Material _halo;

        private Transform _runeOuter;
        private Transform _runeInner;
        private Transform _pillarT;
        private Transform _emblemT;
        /// <summary>
        /// _emblemT and _haloT stay null when the emblem is off, and LateUpdate checks for that.
        /// </summary>
        private Transform _haloT;
        private Renderer[] _renderers;
        private MaterialPropertyBlock _block;
        private ParticleSystem _motes;
        private Color _tint = Tint;
        private bool _showEmblem = true;
        /// <summary>
        /// Time.time stamps: a 2-second beacon created at time 10 gets _born 10 and _until 12.
        /// </summary>
        private float _born;
        private float _until;

        internal static PingBeacon Create(Vector3 point, float duration)
        {
            return Create(point, duration, Tint, true);
        }

        /// <summary>
        /// Returns null when no usable shader or texture was found, so callers must check. _tint
        /// and _showEmblem are set before Build because BuildMotes and Build read them. A duration
        /// of zero or less closes the beacon on its first LateUpdate.
        /// </summary>
        internal static PingBeacon Create(Vector3 point, float duration, Color tint, bool emblem)
        {
            if (!EnsureMaterials()) return null;
            var go = new GameObject("IHM_PingBeacon");
            go.transform.position = FloorUnder(point);
            var b = go.AddComponent<PingBeacon>();
            b._born = Time.time;
            b._until = Time.time + duration;
            b._tint = tint;
            b._showEmblem = emblem;
            b.Build();
            return b;
        }

        internal void Close()
        {
            // Unity's overloaded equality makes this a no-op on a beacon that is already
            // destroyed.
            if (this != null) Destroy(gameObject);
        }

        private static Vector3 FloorUnder(Vector3 point)
        {
            // GetMask returns 0 when no "Default" layer exists, and the cast then uses the default
            // layers. The ray starts 0.3 above the point and reaches 3 down, so only a floor
            // between 0.3 above and 2.7 below is found; otherwise the point is used as given.
            var mask = LayerMask.GetMask("Default");
            if (Physics.Raycast(point + Vector3.up * 0.3f, Vector3.down, out var hit, 3f,
                    mask == 0 ? Physics.DefaultRaycastLayers : mask, QueryTriggerInteraction.Ignore))
                return hit.point;
            return point;
        }

        private void Build()
        {
            _block = new MaterialPropertyBlock();
            // The 90° X rotation lays the quad flat. The 0.025 and 0.03 lifts keep the rings off
            // the floor and off each other. Diameters are 1.6 for the outer ring and 0.72 (0.8 ×
            // 0.9) for the inner one.
            _runeOuter = Part("Rune", _rune, new Vector3(0f, 0.025f, 0f), Quaternion.Euler(90f, 0f, 0f),
                Vector3.one * RuneRadius * 2f);
            _runeInner = Part("RuneInner", _rune, new Vector3(0f, 0.03f, 0f), Quaternion.Euler(90f, 0f, 0f),
                Vector3.one * RuneRadius * EmblemSize);
            // Centred at half height so the 3.2-tall pillar rests on the floor, with its centre at
            // 1.6.
            _pillarT = Part("Pillar", _pillar, new Vector3(0f, PillarHeight * 0.5f, 0f),
                Quaternion.identity, new Vector3(PillarWidth, PillarHeight, 1f));
            if (_showEmblem)
            {
                _haloT = Part("Halo", _halo, new Vector3(0f, EmblemHeight, 0f),
                    Quaternion.identity, Vector3.one * HaloSize);
                _emblemT = Part("Emblem", _emblem, new Vector3(0f, EmblemHeight, 0f),
                    Quaternion.identity, Vector3.one * EmblemSize);
            }
            BuildMotes();
            // Gathered after every child exists; the list includes the particle renderer, which
            // Apply skips.
            _renderers = GetComponentsInChildren<Renderer>();
            // Starts fully transparent, so nothing flashes before the first LateUpdate.
            Apply(0f);
        }

        private Transform Part(string name, Material material, Vector3 position,
            Quaternion rotation, Vector3 scale)
        {
            var o = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
            o.transform.SetParent(transform, false);
            o.transform.localPosition = position;
            o.transform.localRotation = rotation;
            o.transform.localScale = scale;
            o.GetComponent<MeshFilter>().sharedMesh = _quad;
            var r = o.GetComponent<MeshRenderer>();
            r.sharedMaterial = material;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            r.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            r.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            return o.transform;
        }

        private void BuildMotes()
        {
            var motes = new GameObject("Motes");
            motes.transform.SetParent(transform, false);
            motes.transform.localPosition = new Vector3(0f, 0.05f, 0f);
            _motes = motes.AddComponent<ParticleSystem>();
            // Emission is halted and cleared while the modules are set up, then restarted by Play
            // at the end.
            _motes.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = _motes.main;
            main.loop = true;
            main.playOnAwake = false;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.1f, 1.9f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.25f, 0.7f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.04f, 0.09f);
            main.startColor = _tint;
            main.maxParticles = 40;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            var shape = _motes.shape;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = RuneRadius * 0.85f;
            // Turns the emitting circle to lie flat around the rune.
            shape.rotation = new Vector3(-90f, 0f, 0f);
            var emission = _motes.emission;
            // At 14 per second with lifetimes up to 1.9 s, about 27 motes are alive at once, under
            // the cap of 40.
            emission.rateOverTime = 14f;
            var fade = _motes.colorOverLifetime;
            fade.enabled = true;
            var grad = new Gradient();
            // Each mote fades in over its first 20% of life, then fades out to its end.
            grad.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.2f), new GradientAlphaKey(0f, 1f) });
            fade.color = grad;
            var pr = motes.GetComponent<ParticleSystemRenderer>();
            // Motes take their colour from startColor, because Apply leaves particle renderers
            // alone.
            pr.sharedMaterial = _halo;
            pr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            pr.receiveShadows = false;
            _motes.Play();
        }

        private void LateUpdate()
        {
            var time = Time.time;
            // Returns at once so no transforms are touched after destruction is requested.
            if (time >= _until) { Close(); return; }
            var since = time - _born;
            var intro = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(since / IntroSeconds));
            // The fade-in is smoothed and the fade-out is linear. With a 2 s life and 0.2 s left,
            // fade is 0.2/0.35 ≈ 0.57. A life shorter than 0.35 s overlaps the two ramps, so alpha
            // never reaches 1.
            var fade = intro * Mathf.Clamp01((_until - time) / IntroSeconds);

            // The rings spin in opposite directions, at 18° and 32° per second.
            _runeOuter.localRotation = Quaternion.Euler(90f, since * 18f, 0f);
            _runeInner.localRotation = Quaternion.Euler(90f, -since * 32f, 0f);
            _runeOuter.localScale = Vector3.one * RuneRadius * 2f * Mathf.Lerp(0.6f, 1f, intro);
            _runeInner.localScale = Vector3.one * RuneRadius * EmblemSize * Mathf.Lerp(0.4f, 1f, intro);
            // Height and centre are scaled together so the pillar grows upward from the floor.
            _pillarT.localScale = new Vector3(PillarWidth, PillarHeight * intro, 1f);
            _pillarT.localPosition = new Vector3(0f, PillarHeight * intro * 0.5f, 0f);
            if (_emblemT != null)
            {
                var bob = Mathf.Sin(since * 2.2f) * 0.05f;
                // The emblem and halo bob together by ±0.05 units.
                _emblemT.localPosition = _haloT.localPosition = new Vector3(0f, EmblemHeight + bob, 0f);
                _emblemT.localScale = Vector3.one * EmblemSize * Mathf.Lerp(0.5f, 1f, intro);
                // Adds a ±4% pulse on top of the growth from 0.3 to full size.
                _haloT.localScale = Vector3.one * HaloSize
                    * (1f + Mathf.Sin(since * 3.1f) * 0.04f) * Mathf.Lerp(0.3f, 1f, intro);
            }
            var cam = PingController.ActiveCamera();
            if (cam != null)
            {
                var toCam = cam.transform.position - transform.position;
                // Only the horizontal direction is used, so the pillar and emblem turn about the
                // vertical axis. It is skipped when the camera is almost straight overhead, where
                // the direction is near zero.
                var flat = new Vector3(toCam.x, 0f, toCam.z);
                if (flat.sqrMagnitude > 0.0001f)
                {
                    // Points each quad's +Z away from the camera, the same convention the halo's
                    // full facing uses below.
                    var face = Quaternion.LookRotation(-flat.normalized, Vector3.up);
                    _pillarT.rotation = face;
                    if (_emblemT != null) _emblemT.rotation = face;
                }
                if (_haloT != null)
                    _haloT.rotation = Quaternion.LookRotation(
                        _haloT.position - cam.transform.position, Vector3.up);
            }
            Apply(fade);
        }

        /// <summary>
        /// _Color gets the tint at the given alpha, and _TintColor gets it at half brightness. For
        /// example, the default tint at alpha 0.8 gives (0.31, 0.43, 0.5, 0.8). Alpha is restored
        /// after the halving.
        /// </summary>
        private void Apply(float alpha)
        {
            var col = _tint;
            col.a = alpha;
            var soft = col * 0.5f;
            soft.a = alpha;
            _block.SetColor(ColorId, col);
            _block.SetColor(TintId, soft);
            foreach (var r in _renderers)
            {
                if (r is UnityEngine.ParticleSystemRenderer) continue;
                if (r != null) r.SetPropertyBlock(_block);
            }
        }

        private static bool EnsureMaterials()
        {
            // Early return only when all five shared assets exist.
            if (_rune != null && _pillar != null && _emblem != null && _halo != null && _quad != null)
                return true;
            // Shaders are tried in this order; the first one found is used for all four materials.
            var shader = Shader.Find("Particles/Standard Unlit")
                ?? Shader.Find("Legacy Shaders/Particles/Additive")
                ?? Shader.Find("Sprites/Default");
            if (shader == null)
            {
                Plugin.Log.LogWarning("[Ping] No additive shader available; area ping beacon disabled.");
                return false;
            }
            if (ReferenceEquals(_quad, null)) _quad = BuildQuad();
            _rune = Additive(shader, "ping_rune.png", 3100);
            _pillar = Additive(shader, "ping_pillar.png", 3101);
            _halo = Additive(shader, "ping_halo.png", 3102);
            _emblem = Additive(shader, "ping_emblem.png", 3103);
            // Success needs only the rune and emblem textures; the pillar and halo may be
            // untextured.
            return _rune.mainTexture != null && _emblem.mainTexture != null;
        }

        private static Material Additive(Shader shader, string texture, int queue)
        {
            var m = new Material(shader);
            m.name = "IHM Ping " + texture;
            // Queues 3100 to 3103 draw the rune, pillar, halo and emblem in that fixed order.
            m.renderQueue = queue;
            m.hideFlags = HideFlags.HideAndDontSave;
            m.mainTexture = Upgrades.UpgradeIcons.LoadTexture(texture);
            if (m.mainTexture != null) m.mainTexture.wrapMode = TextureWrapMode.Clamp;
            // SrcAlpha/One blending adds colour weighted by alpha. Each property is set only if
            // the shader has it.
            if (m.HasProperty("_SrcBlend")) m.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            if (m.HasProperty("_DstBlend")) m.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.One);
            if (m.HasProperty("_ZWrite")) m.SetInt("_ZWrite", 0);
            if (m.HasProperty("_Cull")) m.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
            m.EnableKeyword("_ALPHABLEND_ON");
            return m;
        }

        private static Mesh BuildQuad()
        {
            var m = new Mesh();
            m.name = "IHM Ping Quad";
            m.hideFlags = HideFlags.HideAndDontSave;
            // A unit quad centred on the origin in the XY plane, so scale gives its size in world
            // units.
            m.vertices = new[]
            {
                new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f),
                new Vector3(0.5f, 0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f)
            };
            m.uv = new[]
            {
                new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f)
            };
            m.triangles = new[] { 0, 2, 1, 0, 3, 2 };
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }
    }
}
