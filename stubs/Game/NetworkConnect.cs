// Stand-in for the game's NetworkConnect: connects to a Photon room on start, hosting the game's Steam lobby, and notes when it is in.
using System.Collections;
using Photon.Pun;

public class NetworkConnect : MonoBehaviourPunCallbacks
{
    public bool joinedRoom;
    public string region = "eu";

    public void Start()
    {
        StartCoroutine(CreateLobby());
    }

    // This process is the master client of an offline room, in its region. A host without a
    // Steam lobby makes one, which tells joiners the room to connect to.
    public IEnumerator CreateLobby()
    {
        PhotonNetwork.NetworkingClient.CloudRegion = region;
        if (!PhotonNetwork.InRoom)
            PhotonNetwork.StartOfflineRoom(PhotonNetwork.NickName);
        GameManager.instance.SetMaxPlayers(GameManager.instance.maxPlayers);
        PhotonNetwork.CurrentRoom.MaxPlayers = GameManager.instance.maxPlayers;
        SteamLobbyManager steam = SteamLobbyManager.instance;
        if (steam != null && !steam.currentLobby.Id.IsValid)
        {
            steam.HostLobby();
            steam.SetLobbyData(PhotonNetwork.CurrentRoom.Name);
        }
        yield break;
    }

    public override void OnJoinedRoom()
    {
        joinedRoom = true;
        PhotonNetwork.AutomaticallySyncScene = true;
    }
}
