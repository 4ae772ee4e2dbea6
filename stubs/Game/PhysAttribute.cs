// Stand-in for the game's PhysAttribute: the physical preset (mass) of a valuable.
using UnityEngine;

public class PhysAttribute : ScriptableObject
{
    public float mass = 1f;
}
