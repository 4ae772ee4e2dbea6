// Stand-in for the game's AudioLowPassLogic: a sound source's muffling and volume.
using UnityEngine;

public class AudioLowPassLogic : MonoBehaviour
{
    public float Volume = 1f;
}
