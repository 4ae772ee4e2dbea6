// Stand-in for the game's ItemGunBullet: a fired bullet that turns on its hurt colliders.
using UnityEngine;

public class ItemGunBullet : MonoBehaviour
{
    public Vector3 hitPosition;
    public bool bulletHit;
    public HurtCollider hurtCollider;
    public float activeTime = 0.2f;

    public void ActivateAll()
    {
        transform.position = hitPosition;
        if (hurtCollider == null) hurtCollider = GetComponentInChildren<HurtCollider>(true);
        if (bulletHit && hurtCollider != null) hurtCollider.gameObject.SetActive(true);
        Destroy(gameObject, activeTime);
    }
}
