// Stand-in for the game's ItemCartCannon: a cart-mounted cannon that fires bullets.
using Photon.Pun;
using UnityEngine;

public class ItemCartCannon : MonoBehaviour
{
    public PhotonView photonView;
    public Transform muzzle;
    public GameObject bulletPrefab;

    public void Awake()
    {
        photonView = GetComponent<PhotonView>();
    }

    [PunRPC]
    public void ShootBulletRPC(Vector3 _endPosition, bool _hit)
    {
        if (bulletPrefab == null) return;
        Vector3 origin = muzzle != null ? muzzle.position : transform.position;
        GameObject bullet = Instantiate(bulletPrefab, origin, Quaternion.identity);
        ItemGunBullet gunBullet = bullet.GetComponent<ItemGunBullet>();
        if (gunBullet == null) return;
        gunBullet.hitPosition = _endPosition;
        gunBullet.bulletHit = _hit;
        gunBullet.ActivateAll();
    }
}
