// Stand-in for the game's PhysGrabObjectBoxCollider: a box grab collider of a physics object.
using UnityEngine;

public class PhysGrabObjectBoxCollider : MonoBehaviour
{
    public bool drawGizmos = true;
}
