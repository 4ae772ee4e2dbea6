// Stand-in for the game's PlayerTumble: the rag-doll body a player becomes while tumbling.
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class PlayerTumble : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public PhysGrabObject physGrabObject;
    public HurtCollider hurtCollider;
    public List<Collider> colliders = new List<Collider>();
    public EnemyRigidbody cocoonOwner;

    public bool isTumbling;
    public float tumbleOverrideTimer;
    public float impactHurtTimer;
    public int impactHurtDamage;
    public int tumbleSelfDamage = 5;

    private bool _playerStarted;

    public void Awake()
    {
        playerAvatar = GetComponentInParent<PlayerAvatar>();
        physGrabObject = GetComponent<PhysGrabObject>();
    }

    public void Start()
    {
        if (playerAvatar == null) playerAvatar = GetComponentInParent<PlayerAvatar>();
        if (physGrabObject == null) physGrabObject = GetComponent<PhysGrabObject>();
        if (hurtCollider == null) hurtCollider = GetComponentInChildren<HurtCollider>(true);
        StartCoroutine(TumbleLaunchFetch());
    }

    public IEnumerator TumbleLaunchFetch()
    {
        yield return null;
    }

    public void Update()
    {
        if (tumbleOverrideTimer > 0f) tumbleOverrideTimer -= Time.deltaTime;
        // A tumble the player didn't start ends once no override time holds it: they get up.
        if (tumbleOverrideTimer <= 0f && isTumbling && !_playerStarted) TumbleSet(false, false);
        if (impactHurtTimer > 0f) impactHurtTimer -= Time.deltaTime;
    }

    public void TumbleSet(bool _isTumbling, bool _playerInput, bool _forced = false)
    {
        isTumbling = _isTumbling;
        _playerStarted = _isTumbling && _playerInput;
        if (playerAvatar != null) playerAvatar.isTumbling = _isTumbling;
    }

    public void TumbleRequest(bool _isTumbling, bool _playerInput)
    {
        TumbleSet(_isTumbling, _playerInput);
    }

    public void TumbleOverrideTime(float _time)
    {
        tumbleOverrideTimer = _time;
    }

    public void TumbleForce(Vector3 _force)
    {
        if (isTumbling && physGrabObject != null && physGrabObject.rb != null)
            physGrabObject.rb.AddForce(_force, ForceMode.Impulse);
    }

    public void ImpactHurtSet(float _time, int _damage)
    {
        impactHurtTimer = _time;
        impactHurtDamage = _damage;
    }

    public bool CocoonHeld()
    {
        return cocoonOwner != null;
    }

    public void HitEnemy()
    {
        if (playerAvatar != null && playerAvatar.playerHealth != null)
            playerAvatar.playerHealth.HurtOther(tumbleSelfDamage, transform.position, false);
    }
}
