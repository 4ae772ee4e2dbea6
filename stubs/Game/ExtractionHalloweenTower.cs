// Stand-in for the game's ExtractionHalloweenTower: the Halloween tower's bonus and its approval.
using UnityEngine;

public class ExtractionHalloweenTower : MonoBehaviour
{
    public int recoveredBonus;
    public bool approved;

    public bool IsApproved()
    {
        return approved;
    }

    // Records the bonus the tower recovered and whether the moon approved it.
    public void HalloweenRewardCommitRPC(int _bonus, bool _approved)
    {
        recoveredBonus = _bonus;
        approved = _approved;
    }
}
