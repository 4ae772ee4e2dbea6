// Stand-in for the game's EnemySetup: an enemy group the director can pick, with its prefabs and conditions.
using System.Collections.Generic;
using UnityEngine;

public class EnemySetup : ScriptableObject
{
    public enum Status
    {
        Enabled,
        Disabled
    }

    public Status status = Status.Enabled;
    public List<PrefabRef> spawnObjects = new List<PrefabRef>();
    public int runsPlayed;
    public bool levelsCompletedCondition;
    public int levelsCompletedMin;
    public int levelsCompletedMax;
    public RarityPreset rarityPreset;
}
