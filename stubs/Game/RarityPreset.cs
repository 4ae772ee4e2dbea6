// Stand-in for the game's RarityPreset: the weight an entry is picked with.
using UnityEngine;

public class RarityPreset : ScriptableObject
{
    public float chance = 100f;
}
