// Stand-in for the game's EnemyParent: an enemy's root, its name and difficulty, and its spawn/despawn cycle.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Localization;

public class EnemyParent : MonoBehaviour
{
    public enum Difficulty
    {
        Easy,
        Medium,
        Difficult
    }

    public string enemyName;
    public LocalizedString enemyNameLocalized;
    public Difficulty difficulty;

    public Enemy Enemy;
    public GameObject EnableObject;

    public bool SetupDone;
    public bool firstSpawnPointUsed;
    public bool Spawned;
    public bool playerClose;
    public bool forceLeave;
    public List<RoomVolume> currentRooms = new List<RoomVolume>();

    public float DespawnedTimeMin = 60f;
    public float DespawnedTimeMax = 120f;
    public float DespawnedTimer;

    public void Awake()
    {
        if (Enemy == null)
            Enemy = GetComponentInChildren<Enemy>(true);
        if (EnemyDirector.instance != null && !EnemyDirector.instance.enemiesSpawned.Contains(this))
            EnemyDirector.instance.enemiesSpawned.Add(this);
    }

    public void Update()
    {
        playerClose = false;
        if (Enemy != null)
        {
            foreach (PlayerAvatar player in SemiFunc.PlayerGetList())
            {
                if (player != null && !player.isDisabled && Vector3.Distance(player.transform.position, Enemy.transform.position) < 20f)
                    playerClose = true;
            }
        }

        if (!Spawned && SemiFunc.IsMasterClientOrSingleplayer())
        {
            DespawnedTimer -= Time.deltaTime;
            if (DespawnedTimer <= 0f)
                Spawn();
        }
    }

    public void OnDestroy()
    {
        if (EnemyDirector.instance != null)
            EnemyDirector.instance.enemiesSpawned.Remove(this);
    }

    public void Spawn()
    {
        Spawned = true;
        forceLeave = false;
        if (EnableObject != null)
            EnableObject.SetActive(true);
        if (Enemy == null)
            return;
        Enemy.CurrentState = EnemyState.Spawn;
        Enemy.FirstSpawnPending = true;
        if (Enemy.HasHealth)
            Enemy.Health.OnSpawn();
    }

    // Hides the enemy until its despawn timer runs out; a dead enemy drops its soul first.
    public void Despawn()
    {
        if (Enemy != null && Enemy.HasHealth)
        {
            EnemyHealth health = Enemy.Health;
            if (health.healthCurrent <= 0 && health.spawnValuable && health.spawnValuableCurrent < health.spawnValuableMax)
            {
                health.spawnValuableCurrent++;
                Transform at = Enemy.CustomValuableSpawnTransform != null ? Enemy.CustomValuableSpawnTransform : Enemy.CenterTransform;
                AssetManager assets = AssetManager.instance;
                GameObject prefab = assets == null ? null
                    : difficulty == Difficulty.Easy ? assets.enemyValuableSmall
                    : difficulty == Difficulty.Medium ? assets.enemyValuableMedium
                    : assets.enemyValuableBig;
                if (prefab != null && at != null)
                    Instantiate(prefab, at.position, Quaternion.identity);
            }
        }
        Spawned = false;
        if (Enemy != null)
            Enemy.CurrentState = EnemyState.Despawn;
        if (EnableObject != null)
            EnableObject.SetActive(false);
        DespawnedTimerSet(Random.Range(DespawnedTimeMin, DespawnedTimeMax), false);
    }

    public void DespawnedTimerSet(float _time, bool _min = false)
    {
        DespawnedTimer = _min ? Mathf.Min(DespawnedTimer, _time) : _time;
    }
}
