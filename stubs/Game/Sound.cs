// Stand-in for the game's Sound: a set of clips with volume/pitch settings, played through an AudioSource.
using System;
using UnityEngine;
using Random = UnityEngine.Random;

[Serializable]
public class Sound
{
    public AudioClip[] Sounds = new AudioClip[0];
    public AudioManager.AudioType Type;
    public float Volume = 0.5f;
    public float VolumeRandom = 0.1f;
    public float VolumeDefault = 0.5f;
    public float VolumeRandomDefault = 0.1f;
    public float Pitch = 1f;
    public float PitchRandom = 0.1f;
    public float SpatialBlend = 1f;
    public float Doppler = 1f;
    public float FalloffMultiplier = 1f;
    public AudioSource Source;

    /// <summary>
    /// falloffMultiplier and both offscreen multipliers are ignored in this stub, which sets only
    /// the volume, pitch, spatial blend and doppler level; the game's Sound uses them to scale how
    /// far the sound carries and how loud it is when its source is offscreen.
    /// </summary>
    public AudioSource Play(Vector3 position, float volumeMultiplier = 1f, float falloffMultiplier = 1f, float offscreenVolumeMultiplier = 1f, float offscreenFalloffMultiplier = 1f)
    {
        AudioClip clip = PickClip();
        if (clip == null) return null;
        GameObject holder = new GameObject("Sound " + clip.name);
        holder.transform.position = position;
        AudioSource source = holder.AddComponent<AudioSource>();
        Setup(source, clip, volumeMultiplier);
        source.Play();
        UnityEngine.Object.Destroy(holder, Mathf.Max(0.1f, clip.length));
        return source;
    }

    public AudioSource Play(Transform followTarget, float volumeMultiplier = 1f, float falloffMultiplier = 1f, float offscreenVolumeMultiplier = 1f, float offscreenFalloffMultiplier = 1f)
    {
        AudioSource source = Play(followTarget != null ? followTarget.position : Vector3.zero, volumeMultiplier, falloffMultiplier, offscreenVolumeMultiplier, offscreenFalloffMultiplier);
        if (source != null && followTarget != null) source.transform.SetParent(followTarget, true);
        return source;
    }

    public AudioSource Play(Transform followTarget, Vector3 contactPoint, float volumeMultiplier = 1f, float falloffMultiplier = 1f, float offscreenVolumeMultiplier = 1f, float offscreenFalloffMultiplier = 1f)
    {
        AudioSource source = Play(contactPoint, volumeMultiplier, falloffMultiplier, offscreenVolumeMultiplier, offscreenFalloffMultiplier);
        if (source != null && followTarget != null) source.transform.SetParent(followTarget, true);
        return source;
    }

    public void PlayLoop(bool playing, float fadeInSpeed, float fadeOutSpeed, float volumeMultiplier = 1f)
    {
        if (Source == null) return;
        if (playing)
        {
            if (!Source.isPlaying)
            {
                Source.clip = PickClip();
                Source.loop = true;
                Source.Play();
            }
            Source.volume = Mathf.MoveTowards(Source.volume, Volume * volumeMultiplier, fadeInSpeed * Time.deltaTime);
        }
        else
        {
            Source.volume = Mathf.MoveTowards(Source.volume, 0f, fadeOutSpeed * Time.deltaTime);
            if (Source.volume <= 0f && Source.isPlaying) Source.Stop();
        }
    }

    private AudioClip PickClip()
    {
        if (Sounds == null || Sounds.Length == 0) return null;
        return Sounds[Random.Range(0, Sounds.Length)];
    }

    private void Setup(AudioSource source, AudioClip clip, float volumeMultiplier)
    {
        source.clip = clip;
        source.volume = (Volume + Random.Range(-VolumeRandom, VolumeRandom)) * volumeMultiplier;
        source.pitch = Pitch + Random.Range(-PitchRandom, PitchRandom);
        source.spatialBlend = SpatialBlend;
        source.dopplerLevel = Doppler;
        if (AudioManager.instance != null) source.outputAudioMixerGroup = AudioManager.instance.SoundMasterGroup;
    }
}
