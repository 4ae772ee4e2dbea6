// Stand-in for Unity's AudioSettings (UnityEngine): the output configuration kept; a reset applies it and tells the listeners.
namespace UnityEngine
{
    public enum AudioSpeakerMode { Mono = 1, Stereo, Quad, Surround, Mode5point1, Mode7point1, Prologic }

    public struct AudioConfiguration
    {
        public AudioSpeakerMode speakerMode;
        public int dspBufferSize;
        public int sampleRate;
        public int numRealVoices;
        public int numVirtualVoices;
    }

    public static class AudioSettings
    {
        /// <summary>
        /// These fixed starting values stand in for what Unity reads from the platform and the
        /// output device.
        /// </summary>
        private static AudioConfiguration _configuration = new AudioConfiguration
        {
            speakerMode = AudioSpeakerMode.Stereo,
            dspBufferSize = 1024,
            sampleRate = 48000,
            numRealVoices = 32,
            numVirtualVoices = 512
        };

        public delegate void AudioConfigurationChangeHandler(bool deviceWasChanged);

        public static event AudioConfigurationChangeHandler OnAudioConfigurationChanged;

        public static int outputSampleRate => _configuration.sampleRate;

        public static AudioConfiguration GetConfiguration() => _configuration;

        public static bool Reset(AudioConfiguration config)
        {
            _configuration = config;
            OnAudioConfigurationChanged?.Invoke(false);
            return true;
        }
    }
}
