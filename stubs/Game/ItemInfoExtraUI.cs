// Stand-in for the game's ItemInfoExtraUI: the extra HUD line under a held item's name.
using UnityEngine;

public class ItemInfoExtraUI : MonoBehaviour
{
    public static ItemInfoExtraUI instance;

    public string messageText = "";
    public Color messageColor = Color.white;
    public float messageTimer;

    public void Awake()
    {
        instance = this;
    }

    public void Update()
    {
        if (messageTimer > 0f) messageTimer -= Time.deltaTime;
        else messageText = "";
    }

    public void ItemInfoText(string message, Color color)
    {
        messageText = message;
        messageColor = color;
        messageTimer = 0.2f;
    }
}
