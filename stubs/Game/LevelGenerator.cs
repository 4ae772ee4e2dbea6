// Stand-in for the game's LevelGenerator: generates the level on start, spawns the players and marks it generated.
using System.Collections;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;

    public Level Level;
    public bool Generated;
    public int ExtractionAmount;
    public float DebugLevelSize = 1f;
    public List<LevelPoint> LevelPathPoints = new List<LevelPoint>();
    public LevelPoint LevelPathTruck;

    public void Awake()
    {
        Instance = this;
        if (Level == null && RunManager.instance != null)
            Level = RunManager.instance.levelCurrent;
    }

    public void Start()
    {
        StartCoroutine(Generate());
    }

    public IEnumerator Generate()
    {
        yield return StartCoroutine(TileGeneration());
        if (SemiFunc.RunIsLevel() && EnemyDirector.instance != null && SemiFunc.IsMasterClientOrSingleplayer())
        {
            EnemyDirector.instance.AmountSetup();
            EnemySpawn();
        }
        if (SemiFunc.RunIsLevel() && ValuableDirector.instance != null && SemiFunc.IsMasterClientOrSingleplayer())
            yield return StartCoroutine(ValuableDirector.instance.SpawnLevelValuables());
        if (SemiFunc.IsMasterClientOrSingleplayer())
        {
            if (SemiFunc.RunIsShop() && ShopManager.instance != null)
                ShopManager.instance.ShopInitialize(null);
            else if (SemiFunc.RunIsLevel() && PunManager.instance != null)
                PunManager.instance.TruckPopulateItemVolumes(null);
        }
        PlayerSpawn();
        GenerateDone();
    }

    // Sets how many extraction points the level gets and keeps that many of the scene's (and the shop's), then takes
    // the level points placed in the scene.
    public IEnumerator TileGeneration()
    {
        ExtractionAmount = SemiFunc.RunIsLevel() && RunManager.instance != null
            ? Mathf.Clamp(1 + RunManager.instance.levelsCompleted / 3, 1, 4)
            : 0;
        yield return null;

        ExtractionPoint[] extractionPoints = FindObjectsByType<ExtractionPoint>(FindObjectsSortMode.InstanceID);
        for (int i = ExtractionAmount; i < extractionPoints.Length; i++)
        {
            if (!extractionPoints[i].isShop)
                Destroy(extractionPoints[i].gameObject);
        }

        LevelPathPoints = new List<LevelPoint>(FindObjectsByType<LevelPoint>(FindObjectsSortMode.None));
        LevelPathTruck = null;
        foreach (LevelPoint point in LevelPathPoints)
        {
            if (point.Truck)
            {
                LevelPathTruck = point;
                break;
            }
        }
    }

    // Spawns the director's picked enemies at level points outside the start room.
    public void EnemySpawn()
    {
        var points = new List<LevelPoint>();
        foreach (LevelPoint point in LevelPathPoints)
        {
            if (point != null && !point.inStartRoom && !point.Truck)
                points.Add(point);
        }
        foreach (EnemySetup setup in EnemyDirector.instance.enemyList)
        {
            Vector3 position = points.Count > 0 ? points[Random.Range(0, points.Count)].transform.position : transform.position;
            foreach (PrefabRef prefabRef in setup.spawnObjects)
            {
                if (prefabRef == null || prefabRef.Prefab == null)
                    continue;
                GameObject enemyObject = SemiFunc.IsMultiplayer()
                    ? PhotonNetwork.InstantiateRoomObject(prefabRef.ResourcePath, position, Quaternion.identity, 0, EnemyFloaterHalloweenState.SpawnData(prefabRef))
                    : Instantiate(prefabRef.Prefab, position, Quaternion.identity);
                EnemyParent parent = enemyObject != null ? enemyObject.GetComponent<EnemyParent>() : null;
                if (parent != null)
                    parent.SetupDone = true;
            }
        }
    }

    // Places every player at a spawn point, in turn.
    public void PlayerSpawn()
    {
        if (GameDirector.instance == null)
            return;
        SpawnPoint[] spawnPoints = FindObjectsByType<SpawnPoint>(FindObjectsSortMode.None);
        int index = 0;
        foreach (PlayerAvatar player in GameDirector.instance.PlayerList)
        {
            Vector3 position = transform.position;
            Quaternion rotation = Quaternion.identity;
            if (spawnPoints.Length > 0)
            {
                Transform spawn = spawnPoints[index % spawnPoints.Length].transform;
                position = spawn.position;
                rotation = spawn.rotation;
            }
            player.Spawn(position, rotation, false);
            index++;
        }
    }

    public void GenerateDone()
    {
        GenerateDoneApply();
    }

    // The generated level starts: the director leaves Load.
    public void GenerateDoneApply()
    {
        Generated = true;
        if (GameDirector.instance != null)
            GameDirector.instance.currentState = GameDirector.gameState.Start;
    }
}
