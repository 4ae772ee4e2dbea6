// Stand-in for the game's ItemGunRevolver: a revolver that chambers a round before each shot.
using Photon.Pun;
using UnityEngine;

public class ItemGunRevolver : MonoBehaviour
{
    public PhotonView photonView;
    public ItemGun itemGun;
    public float recoverTime = 0.6f;
    public float indexTime = 0.3f;
    public float recoverTimer;
    public float indexTimer;
    public bool chambered = true;

    public void Awake()
    {
        photonView = GetComponent<PhotonView>();
        itemGun = GetComponent<ItemGun>();
    }

    public void Update()
    {
        if (recoverTimer > 0f) recoverTimer -= Time.deltaTime;
        if (indexTimer > 0f)
        {
            indexTimer -= Time.deltaTime;
            if (indexTimer <= 0f) ChamberRPC();
        }
    }

    public void TriggerPull()
    {
        if (recoverTimer > 0f || !chambered) return;
        if (SemiFunc.IsMultiplayer()) photonView.RPC(nameof(TriggerRPC), RpcTarget.All);
        else TriggerRPC();
    }

    [PunRPC]
    public void TriggerRPC()
    {
        chambered = false;
        recoverTimer = recoverTime;
        indexTimer = indexTime;
        if (itemGun != null && SemiFunc.IsMasterClientOrSingleplayer()) itemGun.Shoot();
    }

    [PunRPC]
    public void ChamberRPC()
    {
        chambered = true;
    }
}
