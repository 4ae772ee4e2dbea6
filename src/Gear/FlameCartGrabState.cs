/*
 * Colours the cart's two marker renderers from local state: a pulsing red while idle, orange while
 * anyone grabs the object, and green while FlameCartHandle reports pushers. Start finds the
 * renderers by name, Update re-checks the grab at most every 0.1 s and eases the colour toward the
 * target each frame, and OnDestroy frees the material copies.
 */
using UnityEngine;

namespace IncreaseHardMod.Gear
{
    // The marker is coloured from local, immediately observable state; the cart
    // keeps no host-owned color network state.
    internal sealed class FlameCartGrabState : MonoBehaviour
    {
        private static readonly Color Idle = new Color(1f, 0.12f, 0.08f);
        private static readonly Color Dragged = new Color(1f, 0.46f, 0f);
        private static readonly Color Handled = new Color(0.2f, 1f, 0.15f);

        private PhysGrabObject _pgo;
        private FlameCartHandle _handle;
        private Material _plate;
        private Material _bar;
        private float _nextCheck;
        private bool _dragged;
        /// <summary>
        /// The colour currently displayed, before the idle pulse is applied.
        /// </summary>
        private Color _shown = Idle;

        private void Start()
        {
            _pgo = GetComponent<PhysGrabObject>();
            _handle = GetComponent<FlameCartHandle>();
            // Inactive children are included. If two renderers share a name, the last one found
            // wins. Reading .material gives this component its own material copy, which is why
            // OnDestroy destroys them.
            foreach (var renderer in GetComponentsInChildren<MeshRenderer>(true))
                if (renderer.name == "IHM Grab Marker")
                    _plate = renderer.material;
                else if (renderer.name == "IHM Grab Bar")
                    _bar = renderer.material;
            Apply(Idle);
        }

        private bool AnyoneDragging()
        {
            if (_pgo == null) return false;
            if (_pgo.playerGrabbing.Count > 0) return true;
            // The host's playerGrabbing is the network contract for this object, but a
            // client also sees its own local grab immediately.
            var director = GameDirector.instance;
            if (director == null || director.PlayerList == null) return false;
            foreach (var avatar in director.PlayerList)
            {
                var grabber = avatar != null ? avatar.physGrabber : null;
                if (grabber != null && grabber.grabbed && grabber.grabbedPhysGrabObject == _pgo)
                    return true;
            }
            return false;
        }

        private void Update()
        {
            // If neither marker was found, there is nothing to colour.
            if (_plate == null && _bar == null) return;
            if (Time.time >= _nextCheck)
            {
                // This throttles the player scan. _dragged keeps the last result for up to 0.1 s.
                _nextCheck = Time.time + 0.1f;
                _dragged = AnyoneDragging();
            }
            // Pushing takes priority over dragging, and dragging over idle.
            var target = _handle != null && _handle.Pushed ? Handled : _dragged ? Dragged : Idle;
            // The pulse swings between 0.6 and 1.0, with a period of about 2.6 s (2π/2.4).
            var pulse = target == Idle ? 0.8f + 0.2f * Mathf.Sin(Time.time * 2.4f) : 1f;
            // The easing does not depend on frame rate. At 60 fps each frame covers about 21% of
            // the gap, so the colour is about 95% of the way there after 0.21 s.
            _shown = Color.Lerp(_shown, target, 1f - Mathf.Exp(-Time.deltaTime * 14));
            Apply(_shown * pulse);
        }

        private void Apply(Color c)
        {
            // Alpha is reset here because multiplying by the pulse scales it as well.
            c.a = 1f;
            if (_plate != null) _plate.color = c;
            if (_bar != null) _bar.color = c;
        }

        private void OnDestroy()
        {
            // These are the per-renderer copies created in Start.
            if (_plate != null) Destroy(_plate);
            if (_bar != null) Destroy(_bar);
        }
    }
}
