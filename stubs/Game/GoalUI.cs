// Stand-in for the game's GoalUI: the HUD line with the level's haul goal.
using UnityEngine;

public class GoalUI : SemiUI
{
    public static GoalUI instance;

    protected override void SetupInstance()
    {
        instance = this;
    }
}
