// Stand-in for Unity's AudioSource (UnityEngine) and AudioMixerGroup (UnityEngine.Audio): settings kept; a played clip counts as playing until its length has passed in Time.time.
namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
    }
}

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    /// <summary>
    /// Only timing is tracked: no sound is produced, and volume, spatial and mixer settings are
    /// stored without any effect.
    /// </summary>
    public sealed class AudioSource : Behaviour
    {
        private bool _playing;
        private bool _paused;
        private float _startTime;
        private float _pausedAt;
        private float _oneShotEnd = float.NegativeInfinity;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public int priority { get; set; } = 128;
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }

        public bool isPlaying
        {
            get
            {
                float now = Time.time;
                if (now < _oneShotEnd)
                {
                    return true;
                }
                if (!_playing || _paused)
                {
                    return false;
                }
                if (loop)
                {
                    return true;
                }
                return now < _startTime + ClipSeconds(clip);
            }
        }

        // Seconds into the clip.
        public float time
        {
            get
            {
                if (!_playing || clip == null || clip.length <= 0f)
                {
                    return 0f;
                }
                float elapsed = ((_paused ? _pausedAt : Time.time) - _startTime) * Mathf.Abs(pitch);
                return loop ? elapsed % clip.length : Mathf.Min(elapsed, clip.length);
            }
            set => _startTime = (_paused ? _pausedAt : Time.time) - value / Mathf.Max(0.0001f, Mathf.Abs(pitch));
        }

        // Like Unity: an enabled source set to play on awake starts its clip.
        private void OnEnable()
        {
            if (playOnAwake && clip != null && !_playing)
            {
                Play();
            }
        }

        public void Play()
        {
            _playing = true;
            _paused = false;
            _startTime = Time.time;
        }

        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);

        /// <summary>
        /// volumeScale is ignored, and nothing is heard; the call only moves the one-shot end to
        /// the later of its current value and now plus this clip's length at the current pitch, so
        /// isPlaying stays true until then.
        /// </summary>
        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            _oneShotEnd = Mathf.Max(_oneShotEnd, Time.time + ClipSeconds(clip));
        }

        public void Stop()
        {
            _playing = false;
            _paused = false;
            _oneShotEnd = float.NegativeInfinity;
        }

        public void Pause()
        {
            if (_playing && !_paused)
            {
                _paused = true;
                _pausedAt = Time.time;
            }
        }

        public void UnPause()
        {
            if (_paused)
            {
                _paused = false;
                _startTime += Time.time - _pausedAt;
            }
        }

        private float ClipSeconds(AudioClip played) => played == null ? 0f : played.length / Mathf.Max(0.0001f, Mathf.Abs(pitch));
    }
}
