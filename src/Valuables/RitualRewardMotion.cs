/*
 * Animates a reward's bound nodes every frame. Start finds the first portrait_canvas binding,
 * copies its mesh UVs and weights the vertices near two eye points. LateUpdate slides those UVs
 * sideways by a slow sine and spins the quantum_orbit and sun_core nodes. OnDestroy disposes of
 * the mesh instance taken from the MeshFilter.
 */
using System.Collections.Generic;
using UnityEngine;

namespace IncreaseHardMod.Valuables
{
    /// <summary>Idle motion for animated rewards: the portrait's eyes drift and the
    /// quantum orbit and sun core spin.</summary>
    internal sealed class RitualRewardMotion : MonoBehaviour
    {
        private ValuableArtInstance _art;
        private Mesh _canvas;
        private Vector2[] _uv, _restUv;
        private float[] _eyeWeights;
        private readonly List<int> _eyeVertices = new List<int>();
        private float _nextGaze;

        private void Start()
        {
            _art = GetComponent<ValuableArtInstance>();
            if (_art == null || !_art.EnsureBindings()) { enabled = false; return; }
            foreach (var b in _art.bindings)
            {
                if (b.group != "portrait_canvas" || b.node == null) continue;
                _canvas = b.node.GetComponent<MeshFilter>().mesh; _canvas.MarkDynamic();
                _restUv = _canvas.uv; _uv = (Vector2[])_restUv.Clone(); _eyeWeights = new float[_uv.Length];
                for (int i = 0; i < _uv.Length; i++)
                {
                    float eye = Mathf.Max(EyeWeight(_uv[i], new Vector2(.45f, .762f)), EyeWeight(_uv[i], new Vector2(.579f, .764f)));
                    if (eye <= 0f) continue;
                    _eyeWeights[i] = eye; _eyeVertices.Add(i);
                }
                break;
            }
        }

        /// <summary>
        /// Weight is (1 - r²)² inside an ellipse with radii .033 and .020 around the eye, and 0
        /// outside it. For example, a vertex .0165 to the side gives x = .5, oval .75 and weight
        /// .5625.
        /// </summary>
        private static float EyeWeight(Vector2 uv, Vector2 eye)
        {
            float x = (uv.x - eye.x) / .033f, y = (uv.y - eye.y) / .020f;
            float oval = Mathf.Clamp01(1f - x * x - y * y);
            return oval * oval;
        }

        private void LateUpdate()
        {
            if (_art?.bindings == null) return;
            float now = Time.time;
            // The UVs are rewritten only every .08 s, and the offset peaks at .004. A sine at .37
            // rad/s repeats about every 17 s.
            if (_canvas != null && now >= _nextGaze)
            {
                _nextGaze = now + .08f;
                float x = Mathf.Sin(now * .37f) * .004f;
                foreach (int i in _eyeVertices)
                    _uv[i] = _restUv[i] + Vector2.right * (x * _eyeWeights[i]);
                _canvas.uv = _uv;
            }
            foreach (var b in _art.bindings)
            {
                if (b.node == null) continue;
                switch (b.group)
                {
                    // The angles come from absolute time rather than accumulating, so the spin
                    // rate stays at 22 and 9 degrees per second.
                    case "quantum_orbit": b.node.localRotation = Quaternion.Euler(0f, now * 22f, 0f); break;
                    case "sun_core": b.node.localRotation = Quaternion.Euler(0f, now * 9f, 0f); break;
                }
            }
        }

        private void OnDestroy() { if (_canvas != null) Destroy(_canvas); }
    }
}
