/*
 * Animates a corgi plush's ears, tongue, front paws and back feet from two inputs. One is an
 * excitement level that rises while anyone holds the object and decays otherwise. The other is a
 * damped spring "flop" driven by the visual root's measured acceleration. Start resolves pivots by
 * group name from ValuableArtInstance, and the component disables itself if bindings fail or the
 * key parts are missing. Holding is polled every 0.1 s, and only local rotations are written.
 */
using UnityEngine;

namespace IncreaseHardMod.Valuables;

internal sealed class CorgiPlushMotion : MonoBehaviour
{
    /// <summary>
    /// Excitement moves at 3 per second while held, reaching 1 from 0 in about 0.33 s. It falls at
    /// 1.4 per second, taking about 0.71 s to reach 0.
    /// </summary>
    private const float Rise = 3f;
    private const float Fall = 1.4f;
    /// <summary>
    /// Stiffness 60 and damping 7 give a natural frequency of about 7.75 rad/s and a damping ratio
    /// near 0.45, so the flop overshoots and wobbles before settling. Gain turns acceleration into
    /// degrees, and the total is capped at 28 degrees.
    /// </summary>
    private const float FlopStiffness = 60f;
    private const float FlopDamping = 7f;
    private const float FlopGain = 2.2f;
    private const float FlopLimit = 28f;
    private PhysGrabObject _grab;
    private Transform _frame;
    private Transform _earL, _earR, _tongue, _pawL, _pawR, _footL, _footR;
    private float _excite;
    private float _nextCheck;
    private bool _held;
    private Vector3 _lastPos;
    private Vector3 _lastVel;
    private Vector3 _accel;
    private Vector2 _flop, _flopVel;
    /// <summary>
    /// Stays false until the first LateUpdate, so velocity and acceleration read zero then instead
    /// of being measured from the origin.
    /// </summary>
    private bool _primed;

    private void Start()
    {
        _grab = GetComponent<PhysGrabObject>();
        var art = GetComponent<ValuableArtInstance>();
        if (art == null || !art.EnsureBindings())
        {
            enabled = false;
            return;
        }
        _frame = art.visualRoot;
        // Missing groups yield null, and each limb routine skips null pivots.
        Transform P(string group) => art.groupPivots.TryGetValue(group, out var t) ? t : null;
        _earL = P("corgi_ear_l");
        _earR = P("corgi_ear_r");
        _tongue = P("corgi_tongue");
        _pawL = P("corgi_paw_fl");
        _pawR = P("corgi_paw_fr");
        _footL = P("corgi_foot_bl");
        _footR = P("corgi_foot_br");
        // Disables only when the left ear, tongue and left front paw are all absent. Right-side
        // parts or feet alone do not keep it running.
        if (_earL == null && _tongue == null && _pawL == null)
        {
            enabled = false;
        }
    }

    /// <summary>
    /// Checks the object's own grabber list first, then scans every player's grabber for one
    /// holding this object.
    /// </summary>
    private bool AnyoneHolding()
    {
        if (_grab == null)
        {
            return false;
        }
        if (_grab.playerGrabbing.Count > 0)
        {
            return true;
        }
        var gd = GameDirector.instance;
        if (gd == null || gd.PlayerList == null)
        {
            return false;
        }
        foreach (var pa in gd.PlayerList)
        {
            var grabber = pa != null ? pa.physGrabber : null;
            if (grabber != null && grabber.grabbed && grabber.grabbedPhysGrabObject == _grab)
            {
                return true;
            }
        }
        return false;
    }

    private void LateUpdate()
    {
        if (_frame == null)
        {
            return;
        }
        // Clamping dt to 0.05 s keeps a frame hitch from destabilising the spring. A zero dt, such
        // as while paused, returns early and avoids dividing by zero below.
        var dt = Mathf.Clamp(Time.deltaTime, 0f, 0.05f);
        if (dt <= 0f)
        {
            return;
        }
        if (Time.time >= _nextCheck)
        {
            _nextCheck = Time.time + 0.1f;
            _held = AnyoneHolding();
        }
        // At 60 fps (dt ≈ 0.0167), a held plush gains about 0.05 excitement per frame.
        _excite = Mathf.MoveTowards(_excite, _held ? 1f : 0f, (_held ? Rise : Fall) * dt);

        var p = _frame.position;
        var v = _primed ? (p - _lastPos) / dt : Vector3.zero;
        var a = _primed ? (v - _lastVel) / dt : Vector3.zero;
        _lastPos = p;
        _lastVel = v;
        _primed = true;
        // Acceleration is clamped to 40 and exponentially smoothed. At 60 fps the blend factor 1 −
        // e^(−0.2) is about 0.18.
        _accel = Vector3.Lerp(_accel, Vector3.ClampMagnitude(a, 40f), 1f - Mathf.Exp(-dt * 12f));
        var local = _frame.InverseTransformDirection(_accel);
        // A local acceleration of (5,0,0) gives a target of (−11,0) degrees: sideways acceleration
        // swings the ears the opposite way.
        var target = new Vector2(-local.x, local.z) * FlopGain;
        // Velocity is updated first and position then uses the new velocity, a semi-implicit step
        // that stays stable at these constants.
        _flopVel += (FlopStiffness * (target - _flop) - FlopDamping * _flopVel) * dt;
        _flop += _flopVel * dt;
        _flop = Vector2.ClampMagnitude(_flop, FlopLimit);
        // Resets the spring if it ever produces NaN or infinity, so the bad value does not
        // persist.
        if (!ValuableDynamics.Finite(_flop.x) || !ValuableDynamics.Finite(_flop.y))
        {
            _flop = Vector2.zero;
            _flopVel = Vector2.zero;
        }

        var t = Time.time;
        var e = Mathf.SmoothStep(0f, 1f, _excite);

        void Ear(Transform ear, float side)
        {
            if (ear == null)
            {
                return;
            }
            // Ears flap up to 10 degrees at 2.1 Hz. Their side value mirrors the sign and offsets
            // the phase by 1.8 rad between them.
            var flap = e * 10f * Mathf.Sin(2f * Mathf.PI * 2.1f * t + side * 0.9f);
            ear.localRotation = Quaternion.AngleAxis(side * flap + _flop.x, Vector3.forward) *
                                Quaternion.AngleAxis(e * 4f * Mathf.Sin(2f * Mathf.PI * 2.1f * t) + _flop.y, Vector3.right);
        }
        Ear(_earR, 1f);
        Ear(_earL, -1f);

        if (_tongue != null)
        {
            // The tongue wags 17 degrees at 3.1 Hz and droops between 1 and 11 degrees, both
            // scaled by excitement.
            _tongue.localRotation = Quaternion.AngleAxis(e * 17f * Mathf.Sin(2f * Mathf.PI * 3.1f * t), Vector3.forward) *
                                    Quaternion.AngleAxis(-e * (6f + 5f * Mathf.Sin(2f * Mathf.PI * 1.55f * t)), Vector3.right);
        }

        void Paw(Transform paw, float wave)
        {
            if (paw == null)
            {
                return;
            }
            // Paws bend one way only: a 4 degree base plus up to 9 more on the positive half of
            // the wave.
            paw.localRotation = Quaternion.AngleAxis(-e * (4f + 9f * Mathf.Max(0f, wave)), Vector3.right);
        }
        void Foot(Transform foot, float side, float wave)
        {
            if (foot == null)
            {
                return;
            }
            foot.localRotation = Quaternion.AngleAxis(side * e * 7f * wave, Vector3.up) *
                                 Quaternion.AngleAxis(-e * 3f * Mathf.Max(0f, wave), Vector3.right);
        }
        // Gait runs at 2.4 Hz. The front paws are half a cycle apart, and the back feet sit at the
        // quarter and three-quarter phases.
        var wave = Mathf.Sin(2f * Mathf.PI * 2.4f * t);
        Paw(_pawR, wave);
        Paw(_pawL, Mathf.Sin(2f * Mathf.PI * 2.4f * t + Mathf.PI));
        Foot(_footR, 1f, Mathf.Sin(2f * Mathf.PI * 2.4f * t + Mathf.PI * 0.5f));
        Foot(_footL, -1f, Mathf.Sin(2f * Mathf.PI * 2.4f * t + Mathf.PI * 1.5f));
    }
}
