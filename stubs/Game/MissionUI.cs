// Stand-in for the game's MissionUI: the HUD line that shows mission messages for a while.
using UnityEngine;

public class MissionUI : SemiUI
{
    public static MissionUI instance;

    public string messageText = "";
    public Color messageColor = Color.white;
    public Color messageFlashColor = Color.white;
    public float messageTimer;

    protected override void SetupInstance()
    {
        instance = this;
    }

    public override void Update()
    {
        base.Update();
        if (messageTimer <= 0f) return;
        messageTimer -= Time.deltaTime;
        if (messageTimer <= 0f)
        {
            messageText = "";
            if (uiText != null) uiText.text = "";
        }
    }

    public void MissionText(string message, Color color, Color flashColor, float time = 3f)
    {
        messageText = message;
        messageColor = color;
        messageFlashColor = flashColor;
        messageTimer = time;
        if (uiText != null)
        {
            uiText.text = message;
            uiText.color = color;
        }
    }
}
