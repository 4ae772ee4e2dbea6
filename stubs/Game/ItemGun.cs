// Stand-in for the game's ItemGun: a battery gun that fires bullets from its muzzle.
using Photon.Pun;
using UnityEngine;

public class ItemGun : MonoBehaviour
{
    public PhotonView photonView;
    public PhysGrabObject physGrabObject;
    public ItemBattery itemBattery;
    public ItemToggle itemToggle;

    public Transform gunMuzzle;
    public GameObject bulletPrefab;
    public GameObject muzzleFlashPrefab;

    public int numberOfBullets = 1;
    public float gunRandomSpread;
    public float gunRange = 50f;
    public float gunRecoilForce = 1f;
    public float cameraShakeMultiplier = 1f;
    public float cameraImpactMultiplier = 1f;
    public float torqueMultiplier = 1f;
    public float investigateRadius = 15f;
    public bool hasOneShot;
    public bool hasBuildUp;

    public float batteryDrain = 10f;
    public bool batteryDrainFullBar;
    public int batteryDrainFullBars = 1;

    public float shootCooldown = 0.5f;
    public float shootCooldownTimer;

    public Sound soundShoot = new Sound();
    public Sound soundShootGlobal = new Sound();
    public Sound soundHit = new Sound();
    public Sound soundNoAmmoClick = new Sound();

    public void Awake()
    {
        photonView = GetComponent<PhotonView>();
        physGrabObject = GetComponent<PhysGrabObject>();
        itemBattery = GetComponent<ItemBattery>();
        itemToggle = GetComponent<ItemToggle>();
    }

    public void Update()
    {
        if (shootCooldownTimer > 0f) shootCooldownTimer -= Time.deltaTime;
        if (itemToggle != null && itemToggle.toggleImpulse && SemiFunc.IsMasterClientOrSingleplayer())
            Shoot();
    }

    public bool Shoot()
    {
        if (shootCooldownTimer > 0f) return false;
        shootCooldownTimer = shootCooldown;
        if (itemBattery != null && itemBattery.batteryLife <= 0f)
        {
            if (SemiFunc.IsMultiplayer()) photonView.RPC(nameof(DryFireRPC), RpcTarget.All);
            else DryFireRPC();
            return false;
        }
        if (SemiFunc.IsMultiplayer()) photonView.RPC(nameof(ShootRPC), RpcTarget.All);
        else ShootRPC(default);
        return true;
    }

    [PunRPC]
    public void ShootRPC(PhotonMessageInfo _info)
    {
        if (itemBattery != null)
        {
            if (batteryDrainFullBar || !hasOneShot) itemBattery.RemoveFullBar(hasOneShot ? batteryDrainFullBars : 1);
            else itemBattery.batteryLife = Mathf.Max(0f, itemBattery.batteryLife - batteryDrain);
        }
        MuzzleFlash();
        Vector3 origin = gunMuzzle != null ? gunMuzzle.position : transform.position;
        soundShoot?.Play(origin);
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        PlayerAvatar shooter = physGrabObject != null ? physGrabObject.lastPlayerGrabbing : null;
        int shooterID = shooter != null && shooter.photonView != null ? shooter.photonView.ViewID : -1;
        Vector3 forward = gunMuzzle != null ? gunMuzzle.forward : transform.forward;
        for (int i = 0; i < numberOfBullets; i++)
        {
            Vector3 direction = Quaternion.Euler(Random.Range(-gunRandomSpread, gunRandomSpread), Random.Range(-gunRandomSpread, gunRandomSpread), 0f) * forward;
            bool hit = Physics.Raycast(origin, direction, out RaycastHit raycastHit, gunRange, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            Vector3 end = hit ? raycastHit.point : origin + direction * gunRange;
            if (SemiFunc.IsMultiplayer()) photonView.RPC(nameof(ShootBulletRPC), RpcTarget.All, end, hit, shooterID, hit);
            else ShootBulletRPC(end, hit, shooterID, hit, default);
        }
    }

    [PunRPC]
    public void ShootBulletRPC(Vector3 _endPosition, bool _hit, int _shooterID, bool _surfaceHit, PhotonMessageInfo _info)
    {
        if (bulletPrefab == null) return;
        Vector3 origin = gunMuzzle != null ? gunMuzzle.position : transform.position;
        GameObject bullet = Instantiate(bulletPrefab, origin, Quaternion.identity);
        ItemGunBullet gunBullet = bullet.GetComponent<ItemGunBullet>();
        if (gunBullet == null) return;
        gunBullet.hitPosition = _endPosition;
        gunBullet.bulletHit = _hit;
        if (gunBullet.hurtCollider != null) gunBullet.hurtCollider.playerCausingHurt = SemiFunc.PlayerAvatarGetFromPhotonID(_shooterID);
        gunBullet.ActivateAll();
        if (_hit) soundHit?.Play(_endPosition);
    }

    public void MuzzleFlash()
    {
        if (muzzleFlashPrefab != null && gunMuzzle != null)
            Instantiate(muzzleFlashPrefab, gunMuzzle.position, gunMuzzle.rotation);
    }

    [PunRPC]
    public void DryFireRPC()
    {
        soundNoAmmoClick?.Play(transform.position);
    }
}
