// Stand-in for the game's PlayerLocalCamera: the local player's view point.
using UnityEngine;

public class PlayerLocalCamera : MonoBehaviour
{
    public Transform overrideTransform;

    public Transform GetOverrideTransform()
    {
        return overrideTransform != null ? overrideTransform : transform;
    }
}
