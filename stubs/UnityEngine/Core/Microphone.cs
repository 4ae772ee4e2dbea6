// Stand-in for Unity's Microphone (UnityEngine): a device records while a voice recorder captures from it.
using Photon.Voice.Unity;

namespace UnityEngine
{
    public static class Microphone
    {
        public static bool IsRecording(string deviceName)
        {
            foreach (Recorder recorder in Object.FindObjectsByType<Recorder>(FindObjectsSortMode.None))
            {
                if (recorder.IsRecording && recorder.SourceType == Recorder.InputSourceType.Microphone
                    && recorder.MicrophoneType == Recorder.MicType.Unity && recorder.MicrophoneDevice.IDString == deviceName)
                    return true;
            }
            return false;
        }
    }
}
