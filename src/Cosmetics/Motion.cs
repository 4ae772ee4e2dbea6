/*
 * Animates accessories procedurally each LateUpdate. CosmeticMotion rotates registered joints, and
 * CosmeticCloth bends duplicated meshes below a seam height. Both measure how the object moved
 * since the previous frame in its local space and drive a damped spring toward a target from that
 * motion plus a sine sway. Each frame's spring update is split into sub-steps at up to about 120
 * per second. A first frame after enabling, a frame over 0.2 s or a jump of more than 2 units
 * resets the spring instead. Add must be called to register joints or panels before anything
 * moves.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace IncreaseHardMod.Cosmetics
{
    // Jiggle and sway for accessories. Every joint is eased toward a target built from
    // body motion and a slow resting sway; the spring is sub-stepped at about 120 Hz and
    // movement is ignored after a teleport or a long frame. 'Activity' speeds up the sway,
    // 'Flutter' makes wing joints beat.
    internal sealed class CosmeticMotion : MonoBehaviour
    {
        private sealed class Joint
        {
            /// <summary>
            /// Rest is the local rotation at registration; Angle is the Euler offset in degrees
            /// applied on top of it, kept within Limit.
            /// </summary>
            internal Transform Node;
            internal Quaternion Rest;
            internal Vector3 Angle, Velocity;
            internal float Limit, Phase;
            internal string Name;
        }

        private readonly List<Joint> _joints = new();
        private Vector3 _position;
        private Quaternion _rotation;
        private bool _placed;
        internal float Activity, Flutter;

        /// <summary>
        /// Limits are 16 degrees for wing joints, 4 for "cape" and 9 otherwise. The phase staggers
        /// the sway by 1.7 radians per earlier joint, so the third joint gets 3.4.
        /// </summary>
        internal void Add(Transform node, string name) => _joints.Add(new Joint
        {
            Node = node,
            Rest = node.localRotation,
            Name = name,
            Limit = name.StartsWith("wing", StringComparison.Ordinal) ? 16 : name == "cape" ? 4 : 9,
            Phase = _joints.Count * 1.7f,
        });

        /// <summary>
        /// Forces the next step to be treated as a teleport.
        /// </summary>
        private void OnEnable() => _placed = false;
        private void LateUpdate() => Step(Time.deltaTime, Time.time);

        internal void Step(float dt, float time)
        {
            if (dt <= 0f) return;
            var position = transform.position;
            var rotation = transform.rotation;
            // sqrMagnitude > 4 means the object moved more than 2 units since the last frame.
            bool teleport = !_placed || dt > 0.2f || (position - _position).sqrMagnitude > 4f;
            // Local-space velocity; on a teleport frame there is no motion and no turn.
            Vector3 motion = teleport ? Vector3.zero : transform.InverseTransformDirection((position - _position) / dt);
            // Yaw rate in degrees per second, signed the short way round.
            float turn = teleport ? 0f : Mathf.DeltaAngle(_rotation.eulerAngles.y, rotation.eulerAngles.y) / dt;
            _position = position;
            _rotation = rotation;
            _placed = true;

            const float TickRate = 120f;
            // The frame time is capped at 0.2 s and split into equal sub-steps; dt = 0.03 gives
            // ceil(3.6) = 4 steps of 0.0075 s.
            int steps = Mathf.Max(1, Mathf.CeilToInt(Mathf.Min(dt, 0.2f) * TickRate));
            float step = Mathf.Min(dt, 0.2f) / steps;
            foreach (var joint in _joints)
            {
                if (joint.Node == null) continue;
                // Zeroing angle and velocity snaps the joint back to rest.
                if (teleport) joint.Angle = joint.Velocity = Vector3.zero;
                // Joint names ending "_l" mirror the sideways terms.
                float side = joint.Name.EndsWith("_l", StringComparison.Ordinal) ? -1f : 1f;
                bool wing = joint.Name.StartsWith("wing", StringComparison.Ordinal);
                // Wing joints ignore their phase, so left and right sway in step (mirrored by
                // side); Activity raises the frequency from 2.1 rad/s by 3 per unit.
                float activity = Mathf.Sin(time * (2.1f + Activity * 3f) + (wing ? 0f : joint.Phase));
                // Pitch leans against forward speed, yaw counters turning and carries most of the
                // sway (three times as strong on "tail"), and roll follows sideways speed.
                var target = new Vector3(
                    motion.z * -1.4f + activity * 0.7f,
                    -turn * 0.025f + activity * side * (joint.Name == "tail" ? 3f : 1.2f),
                    motion.x * 1.3f);
                // Flutter adds a wingbeat of up to 15 degrees times Flutter at 13 rad/s.
                if (wing) target.z += side * Flutter * Mathf.Sin(time * 13f) * 15f;
                target = Vector3.ClampMagnitude(target, joint.Limit);
                for (int i = 0; i < steps; i++)
                {
                    // Stiffness 65 and damping 13 give a damping ratio of about 0.81, so joints
                    // settle with a slight overshoot.
                    joint.Velocity += ((target - joint.Angle) * 65f - joint.Velocity * 13f) * step;
                    // Clamping every sub-step keeps the joint within its limit even under large
                    // speeds.
                    joint.Angle = Vector3.ClampMagnitude(joint.Angle + joint.Velocity * step, joint.Limit);
                }
                joint.Node.localRotation = joint.Rest * Quaternion.Euler(joint.Angle);
            }
        }
    }

    // Hem sway for skirts, robes and similar accessories. Every panel owns a duplicated
    // mesh; vertices below the seam are displaced by a shared spring offset, weighted by
    // their distance below the seam. Wider panels also flutter.
    internal sealed class CosmeticCloth : MonoBehaviour
    {
        private sealed class Panel
        {
            internal Mesh Mesh;
            internal Vector3[] Rest, Vertices, Normals, RestNormals;
            internal float[] Weights;
            internal float Amplitude;
        }

        private readonly List<Panel> _panels = new();
        private Vector3 _last, _offset, _velocity;
        private bool _placed;

        /// <summary>
        /// The shared mesh is replaced by an instantiated copy so displacing vertices leaves the
        /// source asset alone. The weight is the squared fraction of a 0.6 drop below the seam.
        /// With seam 0.15, a vertex at -0.15 gets (0.3/0.6)^2 = 0.25, anything at or above the seam
        /// gets 0, and anything 0.6 or more below gets 1.
        /// </summary>
        internal void Add(MeshFilter filter, Vector3 origin, float seam, float amplitude = 0.016f)
        {
            var mesh = Instantiate(filter.sharedMesh);
            mesh.MarkDynamic();
            filter.sharedMesh = mesh;
            var rest = mesh.vertices;
            var weights = new float[rest.Length];
            for (int i = 0; i < rest.Length; i++)
                weights[i] = Mathf.Pow(Mathf.Clamp01((seam - (rest[i].y + origin.y)) / 0.6f), 2f);
            var bounds = mesh.bounds;
            // Bounds grow by 2.5 × amplitude so displaced vertices stay inside the bounds used for
            // culling.
            bounds.Expand(amplitude * 2.5f);
            mesh.bounds = bounds;
            _panels.Add(new Panel
            {
                Mesh = mesh, Rest = rest, Vertices = new Vector3[rest.Length], Normals = new Vector3[rest.Length],
                RestNormals = mesh.normals, Weights = weights, Amplitude = amplitude,
            });
        }

        /// <summary>
        /// Decides whether a costume key and material get cloth, and outputs the seam height, 0.15
        /// by default. Keys starting "angel_" never do, while keys ending "_skirt" always do at
        /// 0.15. The cape and veil qualify only for matching materials.
        /// </summary>
        internal static bool Seam(string key, string material, out float seam)
        {
            seam = 0.15f;
            if (key.StartsWith("angel_", StringComparison.Ordinal)) return false;
            if (key.EndsWith("_skirt", StringComparison.Ordinal)) return true;
            if (key == "legate_cuirass_cape")
            {
                seam = 0.3f;
                return material.Contains("cloth") || material.Contains("laurel");
            }
            if (key == "bride_veil")
            {
                seam = 0.35f;
                return material.Contains("tulle");
            }
            if (key == "gilded_top")
            {
                seam = 0.05f;
                return true;
            }
            if (key == "seer_robe")
            {
                seam = 0.1f;
                return true;
            }
            if (key == "jester_trousers")
            {
                seam = 0.15f;
                return true;
            }
            if (key is "jackal_belt" or "panda_belt" or "kitty_belt" or "sunpriestess_belt" || key == "assassin_belt")
            {
                seam = 0.2f;
                return true;
            }
            return false;
        }

        private void OnEnable() => _placed = false;
        private void LateUpdate() => Step(Time.deltaTime, Time.time);

        internal void Step(float dt, float time)
        {
            if (dt <= 0f) return;
            var move = transform.position - _last;
            // Same teleport rule as the joints: first step after enabling, a frame over 0.2 s, or
            // a jump beyond 2 units.
            bool teleport = !_placed || dt > 0.2f || move.sqrMagnitude > 4f;
            var motion = teleport ? Vector3.zero : transform.InverseTransformDirection(move / dt);
            _placed = true;
            _last = transform.position;
            if (teleport) _offset = _velocity = Vector3.zero;
            // The shared target trails local sideways and forward speed by 0.003 per unit/s, adds
            // a slow 0.002 sine on x, and is capped at 0.016.
            var target = Vector3.ClampMagnitude(new Vector3(-motion.x * 0.003f + Mathf.Sin(time * 1.8f) * 0.002f,
                0f, -motion.z * 0.003f), 0.016f);

            const float TickRate = 120f;
            int steps = Mathf.Max(1, Mathf.CeilToInt(Mathf.Min(dt, 0.2f) * TickRate));
            float step = Mathf.Min(dt, 0.2f) / steps;
            for (int i = 0; i < steps; i++)
            {
                // Stiffness 70 and damping 14 give a damping ratio of about 0.84.
                _velocity += ((target - _offset) * 70f - _velocity * 14f) * step;
                _offset = Vector3.ClampMagnitude(_offset + _velocity * step, 0.016f);
            }

            foreach (var panel in _panels)
            {
                for (int i = 0; i < panel.Rest.Length; i++)
                {
                    // Only panels with more than the default 0.016 amplitude flutter, as a wave
                    // travelling along x.
                    float flutter = panel.Amplitude > 0.016f
                        ? Mathf.Sin(time * 2.5f + panel.Rest[i].x * 8f) * 0.012f : 0f;
                    // The shared offset is scaled by amplitude / 0.016, so a default panel uses it
                    // unchanged, then capped at the panel's amplitude.
                    var sway = Vector3.ClampMagnitude(_offset * (panel.Amplitude / 0.016f)
                        + new Vector3(0f, 0f, flutter), panel.Amplitude);
                    panel.Vertices[i] = panel.Rest[i] + sway * panel.Weights[i];
                    // Normals lean with the sway and roll with the flutter.
                    var n = panel.RestNormals[i];
                    // trailing is the vertical slope of the weight curve, d(u²)/dy with u = (seam
                    // − y)/0.6, so it is non-zero only inside the 0..1 ramp.
                    float trailing = panel.Weights[i] > 0f && panel.Weights[i] < 1f
                        ? -2f * Mathf.Sqrt(panel.Weights[i]) / 0.6f : 0f;
                    // roll is the slope of the flutter displacement along x, 8 × 0.012 = 0.096,
                    // times the vertex weight.
                    float roll = panel.Amplitude > 0.016f
                        ? Mathf.Cos(time * 2.5f + panel.Rest[i].x * 8f) * 0.096f * panel.Weights[i] : 0f;
                    panel.Normals[i] = new Vector3(n.x - roll * n.z, n.y - trailing * (sway.x * n.x + sway.z * n.z), n.z).normalized;
                }
                // Vertices and normals are uploaded for every panel on each step, even when the
                // offset is zero.
                panel.Mesh.vertices = panel.Vertices;
                panel.Mesh.normals = panel.Normals;
            }
        }

        /// <summary>
        /// The instantiated meshes belong to this component and are destroyed with it.
        /// </summary>
        private void OnDestroy()
        {
            foreach (var panel in _panels)
                if (panel.Mesh != null) Destroy(panel.Mesh);
        }
    }
}
