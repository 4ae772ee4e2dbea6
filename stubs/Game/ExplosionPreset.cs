// Stand-in for the game's ExplosionPreset: an explosion's shared settings.
using UnityEngine;

public class ExplosionPreset : ScriptableObject
{
    public float explosionForceMultiplier = 1f;
}
