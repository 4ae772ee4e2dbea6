// Stand-in for the game's PhysAudio: the impact and break sounds of a physics object.
using UnityEngine;

public class PhysAudio : ScriptableObject
{
    public Sound impactLight = new Sound();
    public Sound impactMedium = new Sound();
    public Sound impactHeavy = new Sound();
    public Sound breakLight = new Sound();
    public Sound breakMedium = new Sound();
    public Sound breakHeavy = new Sound();
    public Sound destroy = new Sound();
}
