// Stand-in for the game's PlayerVisionTarget: the point enemies look at on a player.
using UnityEngine;

public class PlayerVisionTarget : MonoBehaviour
{
    public Transform VisionTransform;

    public void Awake()
    {
        if (VisionTransform == null) VisionTransform = transform;
    }
}
