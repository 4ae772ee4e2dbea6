// Stand-in for the game's Level: a level asset with its name and valuable pools.
using System.Collections.Generic;
using UnityEngine;

public class Level : ScriptableObject
{
    public string NarrativeName;
    public List<LevelValuables> ValuablePresets = new List<LevelValuables>();
}
