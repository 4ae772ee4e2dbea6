// Stand-in for the game's HaulUI: the HUD line with the current haul.
using UnityEngine;

public class HaulUI : SemiUI
{
    public static HaulUI instance;

    protected override void SetupInstance()
    {
        instance = this;
    }
}
