// Stand-in for the game's PhysGrabObjectCollider: one grab collider of a physics object and its index.
using UnityEngine;

public class PhysGrabObjectCollider : MonoBehaviour
{
    public int colliderID;
}
