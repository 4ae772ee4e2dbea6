/*
 * Start builds a pivot chain under the art's visual root, with one empty transform per bone group
 * found in the bindings, and moves that group's meshes under it. It also adds a small bracket cube
 * at the top. Each LateUpdate calls Step, which estimates the root's acceleration and yaw rate
 * from frame differences and springs every pivot toward the resulting tilt.
 */
using System.Collections.Generic;
using UnityEngine;

namespace IncreaseHardMod.Valuables
{
    /// <summary>
    /// The skeleton is a cheap, plausible prop, not a gameplay body. It keeps the
    /// visual root fixed and suspends the remaining joints from it, modeling
    /// external acceleration, apparent gravity and a small yaw term from turning.
    /// Each joint has its own gain, limit, stiffness and damping.
    /// </summary>
    internal sealed class SkeletonSway : MonoBehaviour
    {
        private Transform _frame;
        private Vector3 _lastPos; private Vector3 _lastVel, _accel; private bool _primed;
        private Quaternion _lastRotation;
        private readonly List<Joint> _joints = new List<Joint>();

        private static readonly string[] Bones =
        { "torso", "pelvis", "head", "upper_arm_left", "forearm_left", "hand_left",
          "upper_arm_right", "forearm_right", "hand_right", "thigh_left", "shin_left", "foot_left",
          "thigh_right", "shin_right", "foot_right" };
        private static readonly string[] Parents =
        { "", "torso", "torso", "torso", "upper_arm_left", "forearm_left", "torso", "upper_arm_right", "forearm_right",
          "pelvis", "thigh_left", "shin_left", "pelvis", "thigh_right", "shin_right" };
        private static readonly Vector3[] Joints =
        {
            new Vector3(0, 1.430f, .040f), new Vector3(0, 1.090f, .040f), new Vector3(0, 1.490f, .020f),
            new Vector3(-.190f,1.395f,0), new Vector3(-.235f,1.100f,-.010f), new Vector3(-.260f,.850f,-.020f),
            new Vector3(.190f,1.395f,0), new Vector3(.235f,1.100f,-.010f), new Vector3(.260f,.850f,-.020f),
            new Vector3(-.095f,1.020f,0), new Vector3(-.095f,.680f,-.009f), new Vector3(-.095f,.260f,-.010f),
            new Vector3(.095f,1.020f,0), new Vector3(.095f,.680f,-.009f), new Vector3(.095f,.260f,-.010f)
        };

        private sealed class Joint
        {
            internal Transform pivot;
            internal Vector2 angle;
            internal Vector2 velocity;
            internal float gain;
            internal float limit;
            internal float stiffness;
            internal float damping;
        }

        private void Start()
        {
            var art = GetComponent<ValuableArtInstance>();
            if (art == null || !art.EnsureBindings() || art.visualRoot == null) { enabled = false; return; }
            _frame = art.visualRoot;
            // The bracket sits at the torso joint's height and .035 behind it. Its collider is
            // removed, and it borrows the first static binding's material.
            var hanger = GameObject.CreatePrimitive(PrimitiveType.Cube); hanger.name = "Skeleton suspension bracket";
            if (Application.isPlaying) Destroy(hanger.GetComponent<Collider>());
            else UnityEngine.Object.DestroyImmediate(hanger.GetComponent<Collider>());
            hanger.transform.SetParent(_frame, false);
            hanger.transform.localPosition = new Vector3(0f, 1.430f, .075f);
            hanger.transform.localRotation = Quaternion.Euler(90, 0, 0); hanger.transform.localScale = new Vector3(.018f,.035f,.018f);
            foreach (var b in art.bindings)
                if (b.group == "static") { hanger.GetComponent<Renderer>().sharedMaterial = b.node.GetComponent<Renderer>().sharedMaterial; break; }
            var made = new Dictionary<string, Transform>();
            // Bones lists every parent before its children, so made already holds the parent
            // pivot. A missing bone is skipped, and its children then fall back to the frame.
            for (int i = 0; i < Bones.Length; i++)
            {
                ValuablePartBinding bone = null; foreach (var b in art.bindings) if (b.group == Bones[i]) { bone = b; break; }
                if (bone == null) continue;
                var parent = Parents[i].Length > 0 && made.TryGetValue(Parents[i], out var p) ? p : _frame;
                var pivot = new GameObject("Skeleton joint " + Bones[i]).transform;
                // The pivot is placed at the joint's frame-space point. The meshes are moved under
                // it with worldPositionStays true, so they stay visually where they were.
                pivot.SetParent(parent, false); pivot.position = _frame.TransformPoint(Joints[i]);
                // Reparent every mesh that belongs to this rigid anatomic segment.
                foreach (var part in art.bindings)
                    if (part.group == Bones[i]) part.node.SetParent(pivot, true);
                made[Bones[i]] = pivot;
                // The first three bones (torso, pelvis, head) swing least: gain .6, limit 12
                // degrees (3 for the torso), stiffness 70 and damping 9. Hands and feet get gain
                // 1.6 and a 22-degree limit, and the rest get 1.2 and 28.
                bool neck = i < 3; bool limb = Bones[i].StartsWith("hand") || Bones[i].StartsWith("foot");
                _joints.Add(new Joint { pivot = pivot, gain = neck ? .6f : limb ? 1.6f : 1.2f,
                    limit = i == 0 ? 3f : neck ? 12f : limb ? 22f : 28f, stiffness = neck ? 70f : 34f, damping = neck ? 9f : 4.5f });
            }
            if (_joints.Count == 0) enabled = false;
        }

        private void LateUpdate() => Step(Time.deltaTime);

        internal void Step(float elapsed)
        {
            if (_frame == null) return; float dt = Mathf.Clamp(elapsed, 0f, .05f); if (dt <= 0f) return;
            // A jump of more than 2 m or a frame longer than .2 s unprimes the filter. On an
            // unprimed frame, velocity, acceleration and turn start from zero rather than spiking.
            Vector3 p = _frame.position; if ((p - _lastPos).sqrMagnitude > 4f || elapsed > .2f) _primed = false;
            Quaternion q = _frame.rotation; float turn = _primed ? Mathf.DeltaAngle(_lastRotation.eulerAngles.y, q.eulerAngles.y) / dt : 0f; _lastRotation = q;
            Vector3 velocity = _primed ? (p - _lastPos) / dt : Vector3.zero;
            Vector3 raw = _primed ? (velocity - _lastVel) / dt : Vector3.zero;
            _lastPos = p; _lastVel = velocity; _primed = true;
            // Acceleration is capped at 40 and low-passed at a rate of 10 per second. At dt .02
            // each frame moves about 18% of the way toward the new value.
            _accel = Vector3.Lerp(_accel, Vector3.ClampMagnitude(raw, 40f), 1f - Mathf.Exp(-dt * 10f));
            Vector3 localAccel = _frame.InverseTransformDirection(_accel);
            // Add apparent gravity and a little yaw-rate inertia.
            Vector3 lowerG=_frame.InverseTransformDirection(Vector3.down);
            // When the root is upright, lowerG is (0,-1,0) and the gravity terms vanish. Turning
            // adds .04 degrees per degree per second, capped at ±8, so turning at 100°/s adds 4.
            Vector2 lateral=new Vector2(localAccel.z+lowerG.z*9f,-localAccel.x-lowerG.x*9f+Mathf.Clamp(turn*.04f,-8f,8f));
            foreach (var j in _joints)
            {
                Vector2 target = lateral * j.gain;
                // A spring-damper integrated with semi-implicit Euler. The angle is clamped to the
                // joint's limit, and any non-finite result resets it to rest. angle.x becomes the
                // pitch and angle.y the roll.
                j.velocity += (j.stiffness * (target - j.angle) - j.damping * j.velocity) * dt;
                j.angle += j.velocity * dt; j.angle = Vector2.ClampMagnitude(j.angle, j.limit);
                if (!ValuableDynamics.Finite(j.angle.x) || !ValuableDynamics.Finite(j.angle.y)) { j.angle=Vector2.zero; j.velocity=Vector2.zero; }
                j.pivot.localRotation = Quaternion.Euler(j.angle.x, 0, j.angle.y);
            }
        }

    }
}
