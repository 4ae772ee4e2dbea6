// Stand-in for Photon Realtime's callback interfaces (Photon.Realtime): events, room, matchmaking and connection callbacks.
using ExitGames.Client.Photon;

namespace Photon.Realtime
{
    public interface IOnEventCallback
    {
        void OnEvent(EventData photonEvent);
    }

    public interface IInRoomCallbacks
    {
        void OnPlayerEnteredRoom(Player newPlayer);

        void OnPlayerLeftRoom(Player otherPlayer);

        void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged);

        void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps);

        void OnMasterClientSwitched(Player newMasterClient);
    }

    /// <summary>
    /// Photon's interface also has OnCreateRoomFailed, OnJoinRoomFailed, OnJoinRandomFailed and
    /// OnFriendListUpdate, absent here.
    /// </summary>
    public interface IMatchmakingCallbacks
    {
        void OnCreatedRoom();

        void OnJoinedRoom();

        void OnLeftRoom();
    }

    public interface IConnectionCallbacks
    {
        void OnConnectedToMaster();

        void OnDisconnected(DisconnectCause cause);
    }
}
