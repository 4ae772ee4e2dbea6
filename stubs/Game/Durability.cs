// Stand-in for the game's Durability: how fragile and how durable a valuable is.
using UnityEngine;

public class Durability : ScriptableObject
{
    public float fragility = 50f;
    public float durability = 50f;
}
