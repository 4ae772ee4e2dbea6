// Stand-in for the game's EnergyUI: the HUD stamina counter.
using UnityEngine;

public class EnergyUI : SemiUI
{
    public static EnergyUI instance;

    protected override void SetupInstance()
    {
        instance = this;
    }
}
