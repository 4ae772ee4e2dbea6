// Stand-in for the game's AudioManager: the sound categories and the master mixer group.
using UnityEngine;
using UnityEngine.Audio;

public class AudioManager : MonoBehaviour
{
    public enum AudioType
    {
        Default,
        SFX,
        MaterialImpact,
        Footstep,
        Ambience,
        Music
    }

    public static AudioManager instance;

    public AudioMixerGroup SoundMasterGroup;

    public void Awake()
    {
        instance = this;
    }
}
