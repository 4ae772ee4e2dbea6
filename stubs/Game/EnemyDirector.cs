// Stand-in for the game's EnemyDirector: the enemy pools by difficulty, the level's picked enemies and the spawned ones.
using System.Collections.Generic;
using UnityEngine;

public class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;

    public List<EnemySetup> enemiesDifficulty1 = new List<EnemySetup>();
    public List<EnemySetup> enemiesDifficulty2 = new List<EnemySetup>();
    public List<EnemySetup> enemiesDifficulty3 = new List<EnemySetup>();

    public List<EnemySetup> enemyListCurrent = new List<EnemySetup>();
    public List<EnemySetup> enemyList = new List<EnemySetup>();
    public int enemyListIndex;
    public int totalAmount;

    public List<EnemyParent> enemiesSpawned = new List<EnemyParent>();
    public List<string> debugNoVision = new List<string>();
    public float spawnIdlePauseTimer;

    public void Awake()
    {
        instance = this;
    }

    public void Update()
    {
        if (spawnIdlePauseTimer > 0f)
            spawnIdlePauseTimer -= Time.deltaTime;
    }

    // Picks the level's enemies: more and harder ones the further the run has got.
    public void AmountSetup()
    {
        enemyListCurrent.Clear();
        enemyList.Clear();
        enemyListIndex = 0;
        int completed = RunManager.instance != null ? RunManager.instance.levelsCompleted : 0;
        int amount1 = 1 + Mathf.Min(completed, 3);
        int amount2 = 1 + Mathf.RoundToInt(SemiFunc.RunGetDifficultyMultiplier2() * 2f);
        int amount3 = Mathf.RoundToInt(SemiFunc.RunGetDifficultyMultiplier3() * 3f);
        for (int i = 0; i < amount1; i++)
            PickEnemies(enemiesDifficulty1);
        for (int i = 0; i < amount2; i++)
            PickEnemies(enemiesDifficulty2);
        for (int i = 0; i < amount3; i++)
            PickEnemies(enemiesDifficulty3);
        totalAmount = enemyListCurrent.Count;
    }

    // Adds one enabled setup from the list, weighted by its rarity.
    public void PickEnemies(List<EnemySetup> _enemiesList)
    {
        var candidates = new List<EnemySetup>();
        float total = 0f;
        foreach (EnemySetup setup in _enemiesList)
        {
            if (setup == null || setup.status != EnemySetup.Status.Enabled)
                continue;
            candidates.Add(setup);
            total += Weight(setup);
        }
        if (candidates.Count == 0)
            return;
        float roll = Random.Range(0f, total);
        EnemySetup picked = candidates[candidates.Count - 1];
        foreach (EnemySetup setup in candidates)
        {
            roll -= Weight(setup);
            if (roll <= 0f)
            {
                picked = setup;
                break;
            }
        }
        enemyListCurrent.Add(picked);
        enemyList.Add(picked);
    }

    // Sends every spawned enemy within the radius to investigate the position.
    public void SetInvestigate(Vector3 position, float radius, bool pathfindOnly = false)
    {
        foreach (EnemyParent parent in enemiesSpawned)
        {
            if (parent == null || !parent.Spawned || parent.Enemy == null || !parent.Enemy.HasStateInvestigate)
                continue;
            if (Vector3.Distance(parent.Enemy.transform.position, position) <= radius)
                parent.Enemy.StateInvestigate.Set(position, pathfindOnly);
        }
    }

    private static float Weight(EnemySetup setup)
    {
        return setup.rarityPreset != null ? Mathf.Max(0f, setup.rarityPreset.chance) : 100f;
    }
}
