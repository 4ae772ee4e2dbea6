// Stand-in for the game's HealthUI: the HUD health counter.
using UnityEngine;

public class HealthUI : SemiUI
{
    public static HealthUI instance;

    protected override void SetupInstance()
    {
        instance = this;
    }
}
