// Stand-in for the game's ItemEquippable: an item that can sit in a player's inventory slot.
using Photon.Pun;
using UnityEngine;

public class ItemEquippable : MonoBehaviour
{
    public enum ItemState
    {
        Ground,
        Held
    }

    public PhotonView photonView;
    public ItemState currentState;
    public bool isEquipped;
    public bool isEquipping;
    public bool isUnequipping;
    public int ownerPlayerId = -1;
    public int inventorySpotIndex = -1;

    public void Awake()
    {
        photonView = GetComponent<PhotonView>();
    }

    public bool IsEquipped()
    {
        return isEquipped;
    }

    public PlayerAvatar GetOwnerPlayerAvatar()
    {
        return SemiFunc.IsMultiplayer() ? SemiFunc.PlayerAvatarGetFromPhotonID(ownerPlayerId) : PlayerAvatar.instance;
    }

    public void RequestEquip(int spot, int physGrabberPhotonViewID)
    {
        if (SemiFunc.IsMultiplayer()) photonView.RPC(nameof(RPC_RequestEquip), RpcTarget.MasterClient, spot, physGrabberPhotonViewID);
        else RPC_RequestEquip(spot, physGrabberPhotonViewID, default);
    }

    [PunRPC]
    public void RPC_RequestEquip(int spotIndex, int physGrabberPhotonViewID, PhotonMessageInfo _info)
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer() || currentState != ItemState.Ground) return;
        if (SemiFunc.IsMultiplayer()) photonView.RPC(nameof(RPC_UpdateItemState), RpcTarget.All, (int)ItemState.Held, spotIndex, physGrabberPhotonViewID);
        else RPC_UpdateItemState((int)ItemState.Held, spotIndex, physGrabberPhotonViewID, default);
    }

    [PunRPC]
    public void RPC_UpdateItemState(int state, int spotIndex, int ownerId, PhotonMessageInfo _info)
    {
        currentState = (ItemState)state;
        isEquipped = currentState == ItemState.Held;
        ownerPlayerId = ownerId;
        inventorySpotIndex = isEquipped ? spotIndex : -1;
        PlayerAvatar owner = GetOwnerPlayerAvatar();
        // The host saves what the owner's slot holds.
        if (owner != null && SemiFunc.IsMasterClientOrSingleplayer() && StatsManager.instance != null)
            StatsManager.instance.PlayerInventoryUpdate(owner.steamID, isEquipped ? GetComponent<ItemAttributes>().instanceName : "", spotIndex);
        if (owner == null || !owner.isLocal || Inventory.instance == null) return;
        if (spotIndex < 0 || spotIndex >= Inventory.instance.inventorySpots.Count) return;
        InventorySpot spot = Inventory.instance.inventorySpots[spotIndex];
        if (spot != null) spot.CurrentItem = isEquipped ? this : null;
    }
}
