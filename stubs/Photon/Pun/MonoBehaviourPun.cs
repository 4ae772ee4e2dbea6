// Stand-in for PUN's MonoBehaviourPun and MonoBehaviourPunCallbacks (Photon.Pun): scripts with a view and network callbacks.
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun
{
    public class MonoBehaviourPun : MonoBehaviour
    {
        private PhotonView _pvCache;

        public PhotonView photonView
        {
            get
            {
                if (_pvCache == null) _pvCache = PhotonView.Get(this);
                return _pvCache;
            }
        }
    }

    /// <summary>
    /// PUN's class also takes lobby, WebRPC and error-info callbacks and has more methods, such as
    /// OnJoinRoomFailed, which this stub lacks.
    /// </summary>
    public class MonoBehaviourPunCallbacks : MonoBehaviourPun, IConnectionCallbacks, IMatchmakingCallbacks, IInRoomCallbacks
    {
        public virtual void OnEnable() => PhotonNetwork.AddCallbackTarget(this);

        public virtual void OnDisable() => PhotonNetwork.RemoveCallbackTarget(this);

        public virtual void OnConnectedToMaster() { }

        public virtual void OnDisconnected(DisconnectCause cause) { }

        public virtual void OnCreatedRoom() { }

        public virtual void OnJoinedRoom() { }

        public virtual void OnLeftRoom() { }

        public virtual void OnPlayerEnteredRoom(Player newPlayer) { }

        public virtual void OnPlayerLeftRoom(Player otherPlayer) { }

        public virtual void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged) { }

        public virtual void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps) { }

        public virtual void OnMasterClientSwitched(Player newMasterClient) { }
    }
}
