// Stand-in for the game's ShopKeeper: haggling, where a shown item may get a discount, at most three times a visit.
using UnityEngine;

public class ShopKeeper : MonoBehaviour
{
    public enum State
    {
        Idle,
        Notice,
        Discount,
        Deny
    }

    public State currentState = State.Idle;
    public ItemAttributes noticedItem;
    public float discountFactor = 0.8f;

    private int itemDiscountAttempts;

    // Notices an item the local player holds up near the keeper and tries a discount on it.
    public void Update()
    {
        PhysGrabber grabber = PhysGrabber.instance;
        if (grabber == null || !grabber.grabbed || grabber.grabbedPhysGrabObject == null)
            return;
        ItemAttributes held = grabber.grabbedPhysGrabObject.GetComponent<ItemAttributes>();
        if (held == null || held == noticedItem || Vector3.Distance(held.transform.position, transform.position) > 2f
            || !ItemPresentationTargetValid(held))
            return;
        ItemNoticeStart(held);
        TryStartItemDiscount();
    }

    public bool ItemPresentationTargetValid(ItemAttributes _item)
    {
        return _item != null && itemDiscountAttempts < 3;
    }

    public void ItemNoticeStart(ItemAttributes _item)
    {
        if (itemDiscountAttempts >= 3)
        {
            UpdateStateRPC((int)State.Deny);
            return;
        }
        noticedItem = _item;
        UpdateStateRPC((int)State.Notice);
    }

    // Lowers the noticed item's price and uses up one attempt.
    public bool TryStartItemDiscount()
    {
        if (noticedItem == null || itemDiscountAttempts >= 3)
            return false;
        itemDiscountAttempts++;
        noticedItem.value = Mathf.Max(1, Mathf.RoundToInt(noticedItem.value * discountFactor));
        UpdateStateRPC((int)State.Discount);
        return true;
    }

    // The attempts left for this visit; none left means the keeper pushes items away.
    public int ItemDenyPhysics()
    {
        int left = Mathf.Clamp(3 - itemDiscountAttempts, 0, 3);
        if (left == 0 && noticedItem != null)
            UpdateStateRPC((int)State.Deny);
        return left;
    }

    [Photon.Pun.PunRPC]
    public void UpdateStateRPC(int _state)
    {
        currentState = (State)_state;
        if (currentState == State.Notice && itemDiscountAttempts >= 3)
            currentState = State.Deny;
    }
}
