// Stand-in for the game's TruckScreenText: the truck screen's chat lines.
using System.Collections.Generic;
using UnityEngine;

public class TruckScreenText : MonoBehaviour
{
    public static TruckScreenText instance;

    public List<string> messages = new List<string>();

    public void Awake()
    {
        instance = this;
    }

    public void MessageSendCustom(string playerName, string message, int emojiIndex = 0)
    {
        messages.Add(string.IsNullOrEmpty(playerName) ? message : playerName + ": " + message);
    }
}
