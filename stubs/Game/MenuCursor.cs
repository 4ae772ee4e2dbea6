// Stand-in for the game's MenuCursor: the menu cursor and timed hiding of it.
using UnityEngine;

public class MenuCursor : MonoBehaviour
{
    public static MenuCursor instance;

    public float overrideHideTimer;

    public void Awake()
    {
        instance = this;
    }

    public void Update()
    {
        if (overrideHideTimer > 0f)
            overrideHideTimer -= Time.deltaTime;
    }

    public void OverrideHide(float _time)
    {
        overrideHideTimer = Mathf.Max(overrideHideTimer, _time);
    }
}
