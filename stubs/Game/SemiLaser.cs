// Stand-in for the game's SemiLaser: a laser beam with its hurt collider.
using UnityEngine;

public class SemiLaser : MonoBehaviour
{
    public HurtCollider hurtCollider;
    public bool isActive;

    public void Awake()
    {
        if (hurtCollider == null) hurtCollider = GetComponentInChildren<HurtCollider>(true);
    }

    public void LaserActive(Vector3 _startPosition, Vector3 _endPosition)
    {
        isActive = true;
        if (hurtCollider != null)
        {
            hurtCollider.transform.position = (_startPosition + _endPosition) * 0.5f;
            hurtCollider.gameObject.SetActive(true);
        }
    }
}
