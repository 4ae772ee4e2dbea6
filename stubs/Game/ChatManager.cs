// Stand-in for the game's ChatManager: whether the chat input is open.
using UnityEngine;

public class ChatManager : MonoBehaviour
{
    public static ChatManager instance;

    public bool chatActive;

    public void Awake()
    {
        instance = this;
    }
}
