// Stand-in for the game's TruckHealer: heals the players who reach the truck at the end of a level.
using Photon.Pun;
using UnityEngine;

public class TruckHealer : MonoBehaviour
{
    public static TruckHealer instance;

    public void Awake()
    {
        instance = this;
    }

    // Once every extraction point is completed, each player standing in the truck gets the final heal once.
    public void Update()
    {
        RoundDirector round = RoundDirector.instance;
        if (round == null || !round.allExtractionPointsCompleted || GameDirector.instance == null || !SemiFunc.IsMasterClientOrSingleplayer())
            return;
        foreach (PlayerAvatar player in GameDirector.instance.PlayerList)
        {
            if (player == null || player.finalHeal || player.isDisabled || player.RoomVolumeCheck == null || !player.RoomVolumeCheck.inTruck)
                continue;
            if (SemiFunc.IsMultiplayer()) player.photonView.RPC(nameof(PlayerAvatar.FinalHealRPC), RpcTarget.All);
            else player.FinalHealRPC();
        }
    }
}
