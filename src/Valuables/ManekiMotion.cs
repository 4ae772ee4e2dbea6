using UnityEngine;
using Photon.Pun;

namespace IncreaseHardMod.Valuables
{
    /// <summary>
    /// Drives the beckoning paw from the shared clock, so every client shows the same pose.
    /// </summary>
    internal sealed class ManekiMotion : MonoBehaviour
    {
        private Transform _paw;

        internal const double PeriodSeconds = 8.0 / 3.0;

        /// <summary>Paw pitch in degrees at the given clock time; one beckon per PeriodSeconds.</summary>
        internal static float AngleAt(double time)
        {
            // The factor is 2π divided by PeriodSeconds, so one cosine cycle is one beckon; the
            // pitch swings between -12 and 18 degrees.
            return 3f - 15f * Mathf.Cos((float)(time % PeriodSeconds * (2 * System.Math.PI / PeriodSeconds)));
        }

        private void Start()
        {
            ValuableArtInstance art = GetComponent<ValuableArtInstance>();
            // Without a beckon pivot the component turns itself off and never moves anything.
            if (art == null || !art.EnsureBindings() || art.beckonPivot == null) { enabled = false; return; }
            _paw = art.beckonPivot;
        }

        /// <summary>
        /// The pose is set in both FixedUpdate and LateUpdate, so physics steps and rendering both
        /// see the clock pose.
        /// </summary>
        private void FixedUpdate() => ApplyPose();

        private void LateUpdate() => ApplyPose();

        private void ApplyPose()
        {
            if (_paw == null) return;
            // In multiplayer, Photon's shared clock keeps every client in phase; local time is
            // used otherwise.
            float angle = AngleAt(GameManager.Multiplayer() ? PhotonNetwork.Time : Time.timeAsDouble);
            _paw.localRotation = Quaternion.AngleAxis(angle, Vector3.right);
        }
    }
}
