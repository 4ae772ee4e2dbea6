// Stand-in for Photon Realtime's LoadBalancingPeer (Photon.Realtime): the client's peer with its traffic figures.
using ExitGames.Client.Photon;

namespace Photon.Realtime
{
    public class LoadBalancingPeer : PhotonPeer
    {
    }
}
