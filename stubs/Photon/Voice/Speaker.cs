// Stand-in for Photon Voice's Speaker (Photon.Voice.Unity): plays a remote player's voice.
using UnityEngine;

namespace Photon.Voice.Unity
{
    public class Speaker : MonoBehaviour
    {
        public bool IsPlaying { get; private set; }

        private void OnEnable() => IsPlaying = true;

        private void OnDisable() => IsPlaying = false;

        // Stops and starts the output; it plays again if the speaker is active.
        public bool RestartPlayback()
        {
            IsPlaying = isActiveAndEnabled;
            return IsPlaying;
        }
    }
}
