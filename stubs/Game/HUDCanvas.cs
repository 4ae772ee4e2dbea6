// Stand-in for the game's HUDCanvas: the canvas the HUD is drawn on.
using UnityEngine;

public class HUDCanvas : MonoBehaviour
{
    public static HUDCanvas instance;

    public RectTransform rect;

    public void Awake()
    {
        instance = this;
        if (rect == null) rect = GetComponent<RectTransform>();
    }
}
