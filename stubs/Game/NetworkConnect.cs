// Stand-in for the game's NetworkConnect: connects to a Photon room on start and notes when it is in.
using System.Collections;
using Photon.Pun;

public class NetworkConnect : MonoBehaviourPunCallbacks
{
    public bool joinedRoom;

    public void Start()
    {
        StartCoroutine(CreateLobby());
    }

    // This process is the master client of an offline room.
    public IEnumerator CreateLobby()
    {
        if (!PhotonNetwork.InRoom)
            PhotonNetwork.StartOfflineRoom(PhotonNetwork.NickName);
        GameManager.instance.SetMaxPlayers(GameManager.instance.maxPlayers);
        PhotonNetwork.CurrentRoom.MaxPlayers = GameManager.instance.maxPlayers;
        yield break;
    }

    public override void OnJoinedRoom()
    {
        joinedRoom = true;
        PhotonNetwork.AutomaticallySyncScene = true;
    }
}
