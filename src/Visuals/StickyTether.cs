/*
 * Draws a wobbling cable from a gun's muzzle to a point, with a pink sphere standing in for a
 * suction cup at the far end. Pulse shows a brief cable to a world point. Apply attaches a cable
 * of up to 2 seconds to a point on a physics object, but only for guns fitted with sticky gear.
 * Both go through Get, which adds the component to the gun on first use. Each frame, LateUpdate
 * rebuilds the cable's shape from the stored times until the end time passes.
 */
using IncreaseHardMod.Gear;
using UnityEngine;
using UnityEngine.Rendering;

namespace IncreaseHardMod.Visuals
{
    /// <summary>
    /// Stretched cable plus a suction cup on the impact point.
    /// </summary>
    internal sealed class StickyTether : MonoBehaviour
    {
        /// <summary>
        /// Shared by every tether's cable and by each cup's base material.
        /// </summary>
        private static Material _material;
        private ItemGun _gun;
        private PhysGrabObject _target;
        /// <summary>
        /// Read as a world position when _target is null (from Pulse) and as a point local to
        /// _target otherwise (from Apply).
        /// </summary>
        private Vector3 _point;
        private float _until;
        private float _began;
        private LineRenderer _line;
        private Transform _cup;

        internal static void Pulse(ItemGun gun, Vector3 end)
        {
            if (gun == null) return;
            var tether = Get(gun);
            // An attached tether that is still running takes priority, so a pulse is ignored until
            // it ends.
            if (tether._target != null && tether._until > Time.time) return;
            // Clearing the target makes LateUpdate treat _point as a world position.
            tether._target = null;
            tether._point = end;
            tether._began = Time.time;
            tether._until = Time.time + 0.55f;
        }

        internal static void Apply(ItemGun gun, PhysGrabObject target, Vector3 localPoint, float seconds)
        {
            var kit = gun != null ? gun.GetComponent<GearGun>() : null;
            // Non-positive, NaN or infinite durations are rejected before they can reach _until.
            if (kit == null || kit.kind != GearKind.Sticky || target == null ||
                seconds <= 0f || float.IsNaN(seconds) || float.IsInfinity(seconds)) return;
            var tether = Get(gun);
            tether._target = target;
            tether._point = localPoint;
            tether._began = Time.time;
            // The duration is capped, so a request for 5 seconds lasts 2.
            tether._until = Time.time + Mathf.Min(seconds, 2f);
            ItemAudio.Cue("sticky_hit", 0.12f).Play(target.transform.TransformPoint(localPoint), 1f, 1f, 1f, 1f);
        }

        private static StickyTether Get(ItemGun gun)
        {
            var tether = gun.GetComponent<StickyTether>();
            if (tether == null) tether = gun.gameObject.AddComponent<StickyTether>();
            tether._gun = gun;
            return tether;
        }

        private void LateUpdate()
        {
            if (_gun == null || !_gun.isActiveAndEnabled || _gun.gunMuzzle == null || Time.time >= _until)
            {
                if (_line != null) _line.enabled = false;
                if (_cup != null) _cup.gameObject.SetActive(false);
                return;
            }

            var start = _gun.gunMuzzle.position;
            var end = _target != null ? _target.transform.TransformPoint(_point) : _point;
            // Reaching within 1.2 units of the muzzle, or a disabled target, ends the tether at
            // once. Setting _until to 0 keeps it hidden even if the target later moves away.
            if (_target != null && (!_target.isActiveAndEnabled || Vector3.Distance(start, end) < 1.2f))
            { _until = 0f;
              if (_line != null) _line.enabled = false;
              if (_cup != null) _cup.gameObject.SetActive(false);
              return;
            }

            if (_line == null)
            {
                var lineObject = new GameObject("Sticky cable");
                // The cable is parented to the gun, so it is hidden and destroyed along with it.
                lineObject.transform.SetParent(transform, false);
                _line = lineObject.AddComponent<LineRenderer>();
                _line.useWorldSpace = true;
                _line.positionCount = 24;
                _line.startWidth = _line.endWidth = 0.022f;
                _line.numCapVertices = 3;
                _line.shadowCastingMode = ShadowCastingMode.Off;
                _line.receiveShadows = false;
                if (_material == null) _material = new Material(Shader.Find("Sprites/Default"));
                _line.sharedMaterial = _material;
                _line.startColor = new Color(0.82f, 0.66f, 0.40f, 0.9f);
                _line.endColor = new Color(0.95f, 0.82f, 0.55f, 0.9f);
            }

            _line.enabled = true;
            float age = Time.time - _began;
            // Ramps in over the first 0.12 s and out over the last 0.16 s. For example, at age
            // 0.06 with plenty of time left, strength is 0.5, so the cable reaches halfway.
            float strength = Mathf.Clamp01(age / 0.12f) * Mathf.Clamp01((_until - Time.time) / 0.16f);
            end = Vector3.Lerp(start, end, strength);
            var direction = end - start;
            if (_cup == null)
            {
                var cup = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                cup.name = "Sticky suction cup";
                // Destroy is deferred to the end of the frame, so the collider is also disabled to
                // keep it out of physics until then.
                var collider = cup.GetComponent<Collider>(); collider.enabled = false; Object.Destroy(collider);
                cup.GetComponent<Renderer>().sharedMaterial = _material;
                // Reading .material creates a per-renderer copy of _material, which is why
                // OnDestroy destroys it.
                cup.GetComponent<Renderer>().material.color = new Color(.95f, .35f, .65f);
                _cup = cup.transform;
            }
            _cup.gameObject.SetActive(true);
            _cup.SetPositionAndRotation(end, Quaternion.LookRotation(direction.sqrMagnitude > .0001f ? direction : transform.forward));
            float stretch = Mathf.Clamp01((age - .1f) / .06f);
            // Between ages 0.1 and 0.16 the cup grows from (0.13, 0.13, 0.12) to (0.23, 0.23,
            // 0.05), flattening along the cable.
            _cup.localScale = new Vector3(.13f + stretch * .1f, .13f + stretch * .1f, .12f - stretch * .07f);
            var side = Vector3.Cross(direction.normalized, Vector3.up).normalized;
            // A vertical cable is parallel to world up, so the cross product is near zero and a
            // fixed side axis is used instead.
            if (side.sqrMagnitude < .01f) side = Vector3.right;
            for (int index = 0; index < 24; index++)
            {
                float t = index / 23f;
                float arc = Mathf.Sin(Mathf.PI * t);
                // The wave runs four cycles along the cable and travels with age. Its 0.18
                // amplitude decays by e^(-12·age), falling to about 30% by age 0.1.
                float ring = Mathf.Sin(t * Mathf.PI * 8f - age * 24f) * .18f * Mathf.Exp(-age * 12f);
                // Because arc is zero at both ends, the wave and the 0.05 downward sag leave the
                // muzzle and the cup end fixed.
                _line.SetPosition(index, Vector3.Lerp(start, end, t) + side * ring * arc - Vector3.up * (.05f * arc));
            }
        }

        private void OnDisable()
        {
            // The cup is not a child of the gun, so it has to be hidden explicitly.
            if (_cup != null) _cup.gameObject.SetActive(false);
        }

        private void OnDestroy()
        {
            if (_cup == null) return;
            Object.Destroy(_cup.GetComponent<Renderer>().material);
            Object.Destroy(_cup.gameObject);
        }
    }
}
