/*
 * Draws local visual effects for a player's timed afflictions. Set records an expiry time for each
 * affliction kind, stores an optional source view ID and enables the component. Each LateUpdate
 * then compares those expiry times with Time.time and creates, moves or hides a flickering light,
 * flame spheres, an electric arc from the source, a climbing coil, a stone capsule and falling
 * drops. The light and arc appear for every viewer; the other effects are built only on clients
 * that do not own the avatar. Once no affliction is active, or the player is missing or disabled,
 * Clear destroys every created object and material and the component disables itself until the
 * next Set.
 */
using Photon.Pun;
using UnityEngine;

namespace IncreaseHardMod.Monsters
{
    /// <summary>
    /// Purely local embellishment of affliction state. One component per
    /// affected player keeps effects bounded and removes them with the avatar.
    /// </summary>
    internal sealed class AfflictionVisual : MonoBehaviour
    {
        /// <summary>
        /// Expiry timestamps in Time.time, indexed by the affliction's byte value, so every kind
        /// must map below AfflictionCount; 0 means inactive.
        /// </summary>
        readonly float[] _until = new float[MonsterRules.AfflictionCount];

        // Separate slots per effect so overlapping afflictions do not erase
        // one another.
        readonly Transform[] _flames = new Transform[4];
        /// <summary>
        /// Shared by Bleeding and Venom; one material is recoloured rather than keeping two sets.
        /// </summary>
        readonly Transform[] _drops = new Transform[4];
        /// <summary>
        /// Created per component and destroyed in Clear, unlike the shared additive material the
        /// line renderers use.
        /// </summary>
        Material _flameMat, _dropMat;
        /// <summary>
        /// Photon view ID of the afflicting object, used only to anchor the electric arc.
        /// </summary>
        int _source;

        PlayerAvatar _player;
        Light _ember;
        LineRenderer _arc;
        LineRenderer _coil;
        Transform _stone;
        Material _stoneMat;

        /// <summary>
        /// seconds &lt;= 0 writes 0, ending that effect on the next frame; for example seconds 5 at
        /// Time.time 10 stores 15. Setting enabled restarts LateUpdate after the component has
        /// switched itself off.
        /// </summary>
        internal void Set(Affliction kind, float seconds, int sourceId)
        {
            if (_player == null)
                _player = GetComponent<PlayerAvatar>();
            _until[(byte)kind] = seconds > 0f ? Time.time + seconds : 0f;
            // A refresh passing 0 keeps the earlier source, so the arc does not lose its anchor.
            if (sourceId != 0) _source = sourceId;
            enabled = true;
        }

        /// <summary>
        /// The comparison is strict, so an effect is already off at the exact expiry instant.
        /// </summary>
        bool On(Affliction a) => _until[(byte)a] > Time.time;

        void LateUpdate()
        {
            if (_player == null || _player.isDisabled)
            {
                Clear();
                enabled = false;
                return;
            }

            Vector3 mid = _player.transform.position + Vector3.up * 0.9f;
            // True only when this client owns the avatar; an avatar without a PhotonView counts as
            // remote.
            bool local = _player.photonView != null && _player.photonView.IsMine;

            bool any = false;
            bool burning = On(Affliction.Burning);
            any |= burning;
            // The light is built once and then toggled, so it survives gaps between burns until
            // Clear.
            if (burning && _ember == null)
            {
                _ember = new GameObject("IHM burning").AddComponent<Light>();
                _ember.type = LightType.Point;
                _ember.color = new Color(1f, 0.45f, 0.1f);
                _ember.range = 2.5f;
                _ember.shadows = LightShadows.None;
            }
            if (_ember != null)
            {
                _ember.enabled = burning;
                _ember.transform.position = mid;
                // PerlinNoise stays close to the 0 to 1 range, so the intensity flickers between
                // about 1.2 and 2.0.
                _ember.intensity = 1.2f + 0.8f * Mathf.PerlinNoise(Time.time * 8f, 0f);
            }
            // Remote viewers only; all four flames are created together, so slot 0 stands for the
            // whole set.
            if (burning && !local && _flames[0] == null)
            {
                _flameMat = new Material(MonsterFx.Additive())
                    { name = "IHM burning", color = new Color(1f, 0.5f, 0.1f, 0.85f) };
                for (int i = 0; i < _flames.Length; i++)
                    _flames[i] = Blob("IHM flame", _flameMat);
            }
            for (int i = 0; i < _flames.Length; i++)
            {
                Transform f = _flames[i];
                if (f == null) continue;
                f.gameObject.SetActive(burning);
                // Each flame repeats a 0 to 1 life about every 0.77 s, offset by 0.27 per index;
                // at life 0.5 it is 0.875 m up at 62.5% scale, and it shrinks to 25% at the top.
                float life = Mathf.Repeat(Time.time * 1.3f + i * 0.27f, 1f);
                float around = i * 1.7f + Time.time * 0.8f;
                f.position = _player.transform.position + new Vector3(
                    Mathf.Cos(around) * 0.28f, 0.25f + life * 1.25f,
                    Mathf.Sin(around) * 0.28f);
                f.localScale = new Vector3(0.16f, 0.34f, 0.16f) * (1f - life * 0.75f);
            }

            bool shocked = On(Affliction.Electrified);
            any |= shocked;
            // The source is looked up every frame; if it cannot be found the arc is hidden even
            // while the player is shocked.
            PhotonView sourcePv = shocked && _source != 0 ? PhotonView.Find(_source) : null;
            if (shocked && sourcePv != null)
            {
                if (_arc == null)
                {
                    _arc = new GameObject("IHM electric arc").AddComponent<LineRenderer>();
                    _arc.useWorldSpace = true;
                    _arc.positionCount = 12;
                    _arc.sharedMaterial = MonsterFx.Additive();
                    _arc.startWidth = 0.05f;
                    _arc.endWidth = 0.03f;
                    _arc.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    _arc.startColor = new Color(0.7f, 0.6f, 1f);
                    _arc.endColor = new Color(0.5f, 0.85f, 1f);
                }
                MonsterBrain source = sourcePv.GetComponent<MonsterBrain>();
                // The arc starts 1 m above a source that has no MonsterBrain, at the cast point
                // when the brain has a Visual, and otherwise 0.6 m above the body.
                Vector3 origin = source == null
                    ? sourcePv.transform.position + Vector3.up
                    : (source.Visual != null
                        ? source.Visual.CastPoint
                        : source.BodyPosition + Vector3.up * 0.6f);
                _arc.enabled = true;
                // The ends stay pinned to source and chest, and the ten inner points get fresh
                // jitter of up to 0.18 m each frame, so the bolt flickers.
                for (int i = 0; i < 12; i++)
                {
                    float t = i / 11f;
                    Vector3 p = Vector3.Lerp(origin, mid, t);
                    if (i > 0 && i < 11) p += Random.insideUnitSphere * 0.18f;
                    _arc.SetPosition(i, p);
                }
            }
            else if (_arc != null)
                _arc.enabled = false;

            bool locked = On(Affliction.Constricted);
            any |= locked;
            // Remote viewers only; once built, the coil is reused and toggled.
            if (locked && _coil == null && !local)
            {
                _coil = new GameObject("IHM coils").AddComponent<LineRenderer>();
                _coil.useWorldSpace = true;
                _coil.positionCount = CoilPoints;
                _coil.sharedMaterial = MonsterFx.Additive();
                _coil.startWidth = 0.2f;
                _coil.endWidth = 0.07f;
                _coil.numCapVertices = 4;
                _coil.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                _coil.startColor = new Color(0.2f, 0.5f, 0.14f);
                _coil.endColor = new Color(0.5f, 0.8f, 0.3f);
            }
            if (_coil != null)
            {
                _coil.enabled = locked;
                // Several wraps climb around the body and bulge as it squeezes.
                float squeeze = 0.36f + 0.05f * Mathf.Sin(Time.time * 6f);
                float spin = Time.time * 1.2f;
                for (int i = 0; locked && i < CoilPoints; i++)
                {
                    float amount = i / (float)(CoilPoints - 1);
                    // Across 48 points, amount runs from 0 to 1 and the angle covers 6π, giving
                    // three full wraps that rise from 0.25 to 1.35 m; the loop is skipped while
                    // the coil is disabled.
                    float angle = spin + amount * Mathf.PI * 6f;
                    _coil.SetPosition(i, _player.transform.position + new Vector3(
                        Mathf.Cos(angle) * squeeze,
                        0.25f + amount * 1.1f,
                        Mathf.Sin(angle) * squeeze));
                }
            }

            bool stone = On(Affliction.Petrified);
            any |= stone;
            // Remote viewers only; Shell hands back its material through out so Clear can destroy
            // it.
            if (stone && _stone == null && !local)
                _stone = Shell("IHM stone shell", new Color(0.62f, 0.6f, 0.55f),
                    out _stoneMat, PrimitiveType.Capsule);
            if (_stone != null)
            {
                _stone.gameObject.SetActive(stone);
                _stone.position = mid;
                _stone.localScale = new Vector3(0.75f, 0.95f, 0.75f);
            }

            bool bleed = On(Affliction.Bleeding);
            bool poison = On(Affliction.Venom);
            // When both are active, bleeding's red wins over venom's green on the shared material.
            bool wet = bleed || poison;
            any |= wet;
            if (wet && !local && _drops[0] == null)
            {
                _dropMat = new Material(MonsterFx.Additive()) { name = "IHM drops" };
                for (int i = 0; i < _drops.Length; i++)
                    _drops[i] = Blob("IHM drop", _dropMat);
            }
            if (_dropMat != null && wet)
                _dropMat.color = bleed
                    ? new Color(0.85f, 0.04f, 0.04f, 0.95f)
                    : new Color(0.5f, 0.95f, 0.12f, 0.95f);
            for (int i = 0; i < _drops.Length; i++)
            {
                Transform d = _drops[i];
                if (d == null) continue;
                d.gameObject.SetActive(wet);
                // Falling with fall squared makes drops accelerate from 0.15 m above chest height
                // to 0.85 m below it while they shrink to 60%.
                float fall = Mathf.Repeat(Time.time * 1.1f + i * 0.31f, 1f);
                float spread = i * 2.4f;
                d.position = mid + new Vector3(Mathf.Cos(spread) * 0.22f,
                    0.15f - fall * fall * 1.0f, Mathf.Sin(spread) * 0.22f);
                d.localScale = new Vector3(0.05f, 0.09f, 0.05f) * (1f - fall * 0.4f);
            }

            // These afflictions have no visuals here but still keep the component alive, so
            // created objects stay cached and only hidden.
            any |= On(Affliction.Slowed) || On(Affliction.Dragged)
                   || On(Affliction.Seized);
            // Once nothing is active, everything is destroyed; the next Set recreates the objects
            // lazily.
            if (!any)
            {
                Clear();
                enabled = false;
            }
        }

        const int CoilPoints = 48;

        /// <summary>
        /// The collider is disabled before Destroy because Destroy takes effect only at the end of
        /// the frame, so the shell never collides meanwhile. The caller owns the returned material.
        /// </summary>
        static Transform Shell(string name, Color color, out Material material,
            PrimitiveType shape)
        {
            GameObject go = GameObject.CreatePrimitive(shape);
            go.name = name;
            Collider c = go.GetComponent<Collider>();
            c.enabled = false;
            Destroy(c);
            Renderer r = go.GetComponent<Renderer>();
            material = new Material(Shader.Find("Standard")) { color = color };
            r.sharedMaterial = material;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return go.transform;
        }

        /// <summary>
        /// The blobs share the caller's material, so one colour change on it recolours every drop.
        /// </summary>
        static Transform Blob(string name, Material material)
        {
            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            go.name = name;
            Collider c = go.GetComponent<Collider>();
            c.enabled = false;
            Destroy(c);
            Renderer r = go.GetComponent<Renderer>();
            r.sharedMaterial = material;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            return go.transform;
        }

        /// <summary>
        /// Every reference is nulled so the null checks in LateUpdate rebuild effects; the shared
        /// additive material is not destroyed.
        /// </summary>
        void Clear()
        {
            for (int i = 0; i < _flames.Length; i++)
            {
                if (_flames[i] != null) Destroy(_flames[i].gameObject);
                _flames[i] = null;
            }
            for (int i = 0; i < _drops.Length; i++)
            {
                if (_drops[i] != null) Destroy(_drops[i].gameObject);
                _drops[i] = null;
            }
            if (_flameMat != null) Destroy(_flameMat);
            if (_dropMat != null) Destroy(_dropMat);
            _flameMat = _dropMat = null;
            if (_ember != null) Destroy(_ember.gameObject);
            if (_arc != null) Destroy(_arc.gameObject);
            if (_coil != null) Destroy(_coil.gameObject);
            if (_stone != null) Destroy(_stone.gameObject);
            if (_stoneMat != null) Destroy(_stoneMat);
            _ember = null; _arc = null; _coil = null; _stone = null; _stoneMat = null;
        }

        /// <summary>
        /// The effect objects are not children of the avatar, so without this they would outlive
        /// it.
        /// </summary>
        void OnDestroy() => Clear();
    }
}
