// Stand-in for Photon Voice's PUN integration (Photon.Voice.PUN): the voice client and the per-player voice view.
using Photon.Pun;
using Photon.Realtime;
using Photon.Voice.Unity;

namespace Photon.Voice.PUN
{
    public class PunVoiceClient : UnityEngine.MonoBehaviour
    {
        public static PunVoiceClient Instance { get; private set; }

        public LoadBalancingClient Client { get; } = new LoadBalancingClient();

        // The voice client joins the voice room that goes with the PUN room.
        private void Awake()
        {
            Instance = this;
            Client.State = PhotonNetwork.InRoom ? ClientState.Joined : ClientState.PeerCreated;
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }
    }

    public class PhotonVoiceView : MonoBehaviourPun
    {
        public Recorder RecorderInUse { get; set; }

        public Speaker SpeakerInUse { get; set; }

        public bool IsRecording => RecorderInUse != null && RecorderInUse.IsRecording;

        public bool IsSpeaking => SpeakerInUse != null && SpeakerInUse.IsPlaying;
    }
}
