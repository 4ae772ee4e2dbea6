// Stand-in for the game's PhysGrabObjectImpactDetector: turns hits on a physics object into impacts, value loss and breaking.
using Photon.Pun;
using UnityEngine;
using UnityEngine.Events;

public class PhysGrabObjectImpactDetector : MonoBehaviour
{
    public enum ImpactState
    {
        None,
        Light,
        Medium,
        Heavy
    }

    public PhotonView photonView;
    public PhysGrabObject physGrabObject;
    public ValuableObject valuableObject;
    public NotValuableObject notValuableObject;
    public Rigidbody rb;

    public bool isValuable;
    public bool isNotValuable;
    public bool isEnemy;
    public bool isCart;
    public bool inCart;
    public float timerInCart;
    public PhysGrabCart currentCart;
    public PhysGrabCart currentCartPrev;
    public Vector3 centerPoint;

    public float impactForce;
    public float fragility = 50f;
    public float durability = 50f;
    public bool destroyDisable;
    public int breakLevelLight = 0;
    public int breakLevelMedium = 1;
    public int breakLevelHeavy = 2;
    public float impactLightThreshold = 2f;
    public float impactMediumThreshold = 5f;
    public float impactHeavyThreshold = 10f;
    public float impactCooldown;
    private ImpactState _impactPending;

    public UnityEvent onImpactLight = new UnityEvent();
    public UnityEvent onImpactMedium = new UnityEvent();
    public UnityEvent onImpactHeavy = new UnityEvent();
    public UnityEvent onAllBreaks = new UnityEvent();
    public UnityEvent onDestroy = new UnityEvent();

    public void Awake()
    {
        photonView = GetComponent<PhotonView>();
        physGrabObject = GetComponent<PhysGrabObject>();
        rb = GetComponent<Rigidbody>();
    }

    public void Start()
    {
        valuableObject = GetComponent<ValuableObject>();
        notValuableObject = GetComponent<NotValuableObject>();
        isValuable = valuableObject != null;
        isNotValuable = notValuableObject != null;
        isCart = GetComponent<PhysGrabCart>() != null;
        if (valuableObject != null && valuableObject.durabilityPreset != null)
        {
            fragility = valuableObject.durabilityPreset.fragility;
            durability = valuableObject.durabilityPreset.durability;
        }
    }

    public void FixedUpdate()
    {
        if (timerInCart > 0f)
        {
            timerInCart -= Time.fixedDeltaTime;
            if (timerInCart <= 0f)
            {
                inCart = false;
                currentCartPrev = currentCart;
                currentCart = null;
            }
        }
        if (impactCooldown > 0f) impactCooldown -= Time.fixedDeltaTime;
        if (_impactPending != ImpactState.None && impactCooldown <= 0f && SemiFunc.IsMasterClientOrSingleplayer())
        {
            ImpactState state = _impactPending;
            _impactPending = ImpactState.None;
            impactCooldown = 0.2f;
            Impact(state, transform.position);
        }
    }

    // A hit from a hurt collider, taken on the next physics step as a collision's impact would be.
    public void ImpactSet(ImpactState state)
    {
        if (state > _impactPending) _impactPending = state;
    }

    public void OnCollisionStay(Collision collision)
    {
        if (impactCooldown > 0f || !SemiFunc.IsMasterClientOrSingleplayer()) return;
        impactForce = collision.relativeVelocity.magnitude * fragility / 50f;
        ImpactState state = impactForce >= impactHeavyThreshold ? ImpactState.Heavy
            : impactForce >= impactMediumThreshold ? ImpactState.Medium
            : impactForce >= impactLightThreshold ? ImpactState.Light : ImpactState.None;
        if (state == ImpactState.None) return;
        impactCooldown = 0.2f;
        Vector3 contact = collision.contactCount > 0 ? collision.GetContact(0).point : transform.position;
        Impact(state, contact);
    }

    public void OnTriggerStay(Collider other)
    {
        if (!other.CompareTag("Cart")) return;
        PhysGrabCart cart = other.GetComponentInParent<PhysGrabCart>();
        if (cart == null || physGrabObject == null) return;
        if (currentCart != cart)
        {
            currentCartPrev = currentCart;
            currentCart = cart;
        }
        if (!cart.physGrabInCart.Contains(physGrabObject)) cart.physGrabInCart.Add(physGrabObject);
        inCart = true;
        timerInCart = 0.1f;
    }

    private void Impact(ImpactState state, Vector3 contact)
    {
        if (state == ImpactState.Light) onImpactLight?.Invoke();
        else if (state == ImpactState.Medium) onImpactMedium?.Invoke();
        else onImpactHeavy?.Invoke();
        EnemyInvestigate(state == ImpactState.Heavy ? 10f : 5f, contact);
        if (isNotValuable && notValuableObject != null) notValuableObject.Impact(state);
        if (!isValuable || valuableObject == null) return;
        if (physGrabObject != null && physGrabObject.overrideIndestructibleTimer > 0f) return;
        int level = state == ImpactState.Heavy ? breakLevelHeavy : state == ImpactState.Medium ? breakLevelMedium : breakLevelLight;
        float valueLost = valuableObject.dollarValueOriginal * (0.05f + 0.05f * level) * (100f - durability) / 50f;
        Break(valueLost, contact, level, true);
    }

    public void EnemyInvestigate(float radius, Vector3 position)
    {
        if (EnemyDirector.instance != null) EnemyDirector.instance.SetInvestigate(position, radius);
    }

    public void Break(float valueLost, Vector3 _contactPoint, int breakLevel, bool _loseValue)
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        if (SemiFunc.IsMultiplayer()) photonView.RPC(nameof(BreakRPC), RpcTarget.All, valueLost, _contactPoint, breakLevel, _loseValue);
        else BreakRPC(valueLost, _contactPoint, breakLevel, _loseValue);
    }

    [PunRPC]
    public void BreakRPC(float valueLost, Vector3 _contactPoint, int breakLevel, bool _loseValue)
    {
        if (_loseValue && valuableObject != null)
        {
            valuableObject.dollarValueCurrent = Mathf.Max(0f, valuableObject.dollarValueCurrent - valueLost);
            if (valuableObject.dollarValueCurrent <= 0f && SemiFunc.IsMasterClientOrSingleplayer())
                DestroyObject(true, false);
        }
        onAllBreaks?.Invoke();
    }

    public void DestroyObject(bool effects = true, bool forced = false)
    {
        if (destroyDisable && !forced) return;
        onDestroy?.Invoke();
        if (physGrabObject != null) physGrabObject.DestroyPhysGrabObject();
        else Destroy(gameObject);
    }
}
