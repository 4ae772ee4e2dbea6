// Stand-in for Photon Voice's Recorder (Photon.Voice.Unity): the local microphone capture and its transmit switch.
using UnityEngine;

namespace Photon.Voice.Unity
{
    public class Recorder : MonoBehaviour
    {
        public enum InputSourceType
        {
            Microphone,
            AudioClip,
            Factory,
        }

        public enum MicType
        {
            Unity,
            Photon,
        }

        private AudioUtil.ILevelMeter _levelMeter = new AudioUtil.LevelMeter();

        public bool TransmitEnabled { get; set; }

        public bool RecordingEnabled { get; set; }

        public bool DebugEchoMode { get; set; }

        public InputSourceType SourceType { get; set; } = InputSourceType.Microphone;

        public MicType MicrophoneType { get; set; } = MicType.Unity;

        public DeviceInfo MicrophoneDevice { get; set; } = DeviceInfo.Default;

        public bool IsRecording => RecordingEnabled && isActiveAndEnabled;

        // The capture's meter exists only while recording.
        public AudioUtil.ILevelMeter LevelMeter => IsRecording ? _levelMeter : null;

        // Stops and starts the capture, which comes back with a new meter.
        public void RestartRecording()
        {
            if (IsRecording) _levelMeter = new AudioUtil.LevelMeter();
        }
    }
}
