/*
 * Plays dog cues through ValuableFoley on the host only. A bark or arf plays whenever the number
 * of holders increases, a whine, yip or arf on a sharp acceleration while held, and a yip or whine
 * on impacts. Every cue goes through Say, where all but the new-holder cue honour a shared 1.1 s
 * cooldown.
 */
using UnityEngine;

namespace IncreaseHardMod.Valuables;

internal sealed class CorgiVoice : MonoBehaviour
{
    private const float Cooldown = 1.1f;
    private PhysGrabObject _grab;
    private Rigidbody _body;
    private ValuableFoley _foley;
    private int _holders;
    private Vector3 _lastVelocity;
    private float _next;
    private float _jerk;

    private void Start()
    {
        _grab = GetComponent<PhysGrabObject>();
        _body = GetComponent<Rigidbody>();
        _foley = GetComponent<ValuableFoley>();
    }

    /// <summary>
    /// Every sound path is gated on this, so non-host clients never call Emit from here.
    /// </summary>
    private bool Host => SemiFunc.IsMasterClientOrSingleplayer();

    private void FixedUpdate()
    {
        if (!Host || _grab == null || _body == null || _foley == null)
        {
            return;
        }
        var holders = _grab.playerGrabbing.Count;
        // Fires on each increase, for example 0 to 1 or 1 to 2, but not when a holder lets go.
        if (holders > _holders)
        {
            Say(UnityEngine.Random.value < 0.55f ? ValuableFoley.DogBark : ValuableFoley.DogArf, 0.3f, true);
        }
        _holders = holders;

        var velocity = _body.linearVelocity;
        // Change in velocity per fixed step. The 0.001 floor avoids dividing by zero.
        var acceleration = (velocity - _lastVelocity).magnitude / Mathf.Max(Time.fixedDeltaTime, 0.001f);
        _lastVelocity = velocity;
        // Keeps a peak that decays by 15% each step, so one sharp jolt stays above the threshold
        // briefly.
        _jerk = Mathf.Max(acceleration, _jerk * 0.85f);
        // Fires above 22 m/s² while held, then resets the peak so the same jolt does not
        // retrigger.
        if (holders > 0 && _jerk > 22f)
        {
            _jerk = 0f;
            // Whine 35%, otherwise yip or arf at 32.5% each.
            Say(UnityEngine.Random.value < 0.35f ? ValuableFoley.DogWhine : (UnityEngine.Random.value < 0.5f ? ValuableFoley.DogYip : ValuableFoley.DogArf), 0.26f);
        }
    }

    private void OnCollisionEnter(Collision collision)
    {
        if (!Host || _foley == null)
        {
            return;
        }
        var impact = collision.relativeVelocity.magnitude;
        // Player contact needs only 0.8 m/s of relative speed, while other impacts need 3.5 m/s.
        if (collision.collider != null && collision.collider.GetComponentInParent<PlayerAvatar>() != null && impact > 0.8f)
        {
            Say(UnityEngine.Random.value < 0.5f ? ValuableFoley.DogYip : ValuableFoley.DogWhine, 0.24f);
        }
        else if (impact > 3.5f)
        {
            Say(ValuableFoley.DogYip, 0.22f);
        }
    }

    /// <summary>
    /// A forced cue skips the cooldown check but still restarts it, delaying the next optional cue.
    /// </summary>
    private void Say(int cue, float gain, bool force = false)
    {
        if (!force && Time.time < _next)
        {
            return;
        }
        _next = Time.time + Cooldown;
        _foley.Emit(cue, gain);
    }
}
