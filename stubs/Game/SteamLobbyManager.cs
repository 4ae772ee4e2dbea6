// Stand-in for the game's SteamLobbyManager: the Steam lobby of this game, its data and who may join.
using Photon.Pun;
using Steamworks;
using Steamworks.Data;
using UnityEngine;

public class SteamLobbyManager : MonoBehaviour
{
    public static SteamLobbyManager instance;

    public Lobby currentLobby;
    public bool privateLobby;

    public void Awake()
    {
        instance = this;
    }

    // Makes this host's Steam lobby, owned by the local user.
    public void HostLobby()
    {
        Lobby? lobby = SteamMatchmaking.CreateLobbyAsync(GameManager.instance.maxPlayers).Result;
        if (lobby.HasValue)
            currentLobby = lobby.Value;
    }

    // Writes what joiners need to reach the Photon room: the build, the room name and the region.
    public void SetLobbyData(string _roomName)
    {
        currentLobby.SetData("BuildName", DataDirector.instance != null ? DataDirector.instance.PhotonVersionGet() : "");
        currentLobby.SetData("RoomName", _roomName);
        currentLobby.SetData("Region", PhotonNetwork.CloudRegion);
    }

    public void UnlockLobby(bool _open)
    {
        privateLobby = !_open;
        currentLobby.SetJoinable(true);
    }
}
