// Stand-in for the game's LoadingUI: the loading screen.
using UnityEngine;

public class LoadingUI : SemiUI
{
    public static LoadingUI instance;

    protected override void SetupInstance()
    {
        instance = this;
    }
}
