// Stand-in for the game's ItemUpgrade: an upgrade item that fires its upgrade event when used.
using UnityEngine;
using UnityEngine.Events;

public class ItemUpgrade : MonoBehaviour
{
    public ItemToggle itemToggle;
    public bool isPlayerUpgrade = true;
    public UnityEvent upgradeEvent = new UnityEvent();
    public bool upgradeDone;

    public void Awake()
    {
        itemToggle = GetComponent<ItemToggle>();
    }

    public void Update()
    {
        if (upgradeDone || itemToggle == null || !itemToggle.toggleImpulse || !SemiFunc.IsMasterClientOrSingleplayer()) return;
        PlayerUpgrade();
    }

    public void PlayerUpgrade()
    {
        upgradeDone = true;
        upgradeEvent?.Invoke();
        PhysGrabObject physGrabObject = GetComponent<PhysGrabObject>();
        if (physGrabObject != null) physGrabObject.DestroyPhysGrabObject();
        else Destroy(gameObject);
    }
}
