// Stand-in for the game's GumballValuable: a trap valuable that hypnotises players who look at it, one line per player.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public class GumballValuable : MonoBehaviour
{
    public GameObject hypnosisLine;
    public Transform HypnosisLinesParenTransform;
    private int playerCount;
    private List<PlayerAvatar> allPlayers = new List<PlayerAvatar>();
    private List<bool> playerInSight = new List<bool>();
    private List<bool> previouslySeenList = new List<bool>();
    private List<GameObject> hypnosisLines = new List<GameObject>();

    public void Start()
    {
        if (HypnosisLinesParenTransform == null) HypnosisLinesParenTransform = transform;
        allPlayers = new List<PlayerAvatar>(SemiFunc.PlayerGetList());
        playerCount = allPlayers.Count;
        foreach (PlayerAvatar player in allPlayers)
        {
            GameObject line = hypnosisLine != null ? Instantiate(hypnosisLine, HypnosisLinesParenTransform) : new GameObject("Hypnosis Line");
            EyeLines eyeLines = line.GetComponent<EyeLines>();
            if (eyeLines != null) eyeLines.InitializeLine(player);
            line.SetActive(false);
            hypnosisLines.Add(line);
            playerInSight.Add(false);
            previouslySeenList.Add(false);
        }
    }

    public void Update()
    {
        CheckForLeftPlayers();
        for (int i = 0; i < playerCount; i++)
        {
            PlayerAvatar player = allPlayers[i];
            bool seen = player != null && !player.isDisabled
                && Vector3.Distance(player.transform.position, transform.position) < 5f;
            playerInSight[i] = seen;
            if (seen != previouslySeenList[i])
            {
                previouslySeenList[i] = seen;
                hypnosisLines[i].SetActive(seen);
            }
        }
    }

    public void CheckForLeftPlayers()
    {
        for (int i = allPlayers.Count - 1; i >= 0; i--)
        {
            if (allPlayers[i] != null) continue;
            allPlayers.RemoveAt(i);
            playerInSight.RemoveAt(i);
            previouslySeenList.RemoveAt(i);
            if (hypnosisLines[i] != null) Destroy(hypnosisLines[i]);
            hypnosisLines.RemoveAt(i);
        }
        playerCount = allPlayers.Count;
    }

    [PunRPC]
    public void PlayerStateChangedRPC(int _playerIndex, bool _inSight)
    {
        if (_playerIndex < 0 || _playerIndex >= playerCount) return;
        playerInSight[_playerIndex] = _inSight;
    }
}
