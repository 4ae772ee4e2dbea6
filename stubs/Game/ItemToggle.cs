// Stand-in for the game's ItemToggle: an item's on/off switch and who flipped it.
using Photon.Pun;
using UnityEngine;

public class ItemToggle : MonoBehaviour
{
    public PhotonView photonView;
    public bool toggleState;
    public bool toggleImpulse;
    public bool disabled;
    public bool playSound = true;
    public int playerTogglePhotonID = -1;

    public void Awake()
    {
        photonView = GetComponent<PhotonView>();
    }

    public void LateUpdate()
    {
        toggleImpulse = false;
    }

    public void ToggleItem(bool toggle, int player = -1)
    {
        if (disabled) return;
        if (SemiFunc.IsMultiplayer()) photonView.RPC(nameof(ToggleItemRPC), RpcTarget.All, toggle, player);
        else ToggleItemRPC(toggle, player);
    }

    [PunRPC]
    public void ToggleItemRPC(bool toggle, int player)
    {
        if (toggle != toggleState) toggleImpulse = true;
        toggleState = toggle;
        playerTogglePhotonID = player;
    }

    public void ToggleDisable(bool _disable)
    {
        disabled = _disable;
    }
}
