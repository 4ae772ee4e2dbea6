// Stand-in for Unity's Microphone (UnityEngine): no input devices here, so nothing is ever recording.
namespace UnityEngine
{
    public static class Microphone
    {
        public static bool IsRecording(string deviceName) => false;
    }
}
