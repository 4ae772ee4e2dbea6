// Stand-in for the game's GrabForce: how much grab strength an object needs.
using UnityEngine;

public class GrabForce : ScriptableObject
{
    public float amount = 1f;
}
