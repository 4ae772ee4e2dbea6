// Stand-in for the game's PlayerAvatarCollision: a player's body collider.
using UnityEngine;

public class PlayerAvatarCollision : MonoBehaviour
{
    public Collider Collider;

    public void Awake()
    {
        Collider = GetComponent<Collider>();
    }
}
