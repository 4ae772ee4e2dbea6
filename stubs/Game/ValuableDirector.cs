// Stand-in for the game's ValuableDirector: spawns the level's valuables into their volumes and keeps them listed.
using System.Collections;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public class ValuableDirector : MonoBehaviour
{
    public enum ValuableDebug
    {
        Normal,
        All,
        None
    }

    public class CosmeticWorldObjectSetup
    {
        public PrefabRef prefab;
        public SemiFunc.Rarity rarity;
    }

    public static ValuableDirector instance;

    public ValuableDebug valuableDebug;
    public List<ValuableObject> valuableList = new List<ValuableObject>();
    public List<PrefabRef> tinyValuables = new List<PrefabRef>();
    public List<PrefabRef> smallValuables = new List<PrefabRef>();
    public List<PrefabRef> mediumValuables = new List<PrefabRef>();
    public List<PrefabRef> bigValuables = new List<PrefabRef>();
    public List<PrefabRef> wideValuables = new List<PrefabRef>();
    public List<PrefabRef> tallValuables = new List<PrefabRef>();
    public List<PrefabRef> veryTallValuables = new List<PrefabRef>();
    public List<CosmeticWorldObjectSetup> cosmeticWorldObjectSetups = new List<CosmeticWorldObjectSetup>();

    public void Awake()
    {
        instance = this;
    }

    // Takes the level's valuables from its presets into the per-size lists and spawns each at the next
    // volume of its size, then a cosmetic world object in the volumes left; their Start runs on the next frame.
    public IEnumerator SpawnLevelValuables()
    {
        List<PrefabRef>[] valuables = { tinyValuables, smallValuables, mediumValuables, bigValuables, wideValuables, tallValuables, veryTallValuables };
        var volumes = new List<ValuableVolume>[valuables.Length];
        for (int type = 0; type < valuables.Length; type++)
        {
            valuables[type].Clear();
            volumes[type] = new List<ValuableVolume>();
        }
        foreach (LevelValuables preset in LevelGenerator.Instance.Level.ValuablePresets)
        {
            tinyValuables.AddRange(preset.tiny);
            smallValuables.AddRange(preset.small);
            mediumValuables.AddRange(preset.medium);
            bigValuables.AddRange(preset.big);
            wideValuables.AddRange(preset.wide);
            tallValuables.AddRange(preset.tall);
            veryTallValuables.AddRange(preset.veryTall);
        }
        foreach (ValuableVolume volume in FindObjectsByType<ValuableVolume>(FindObjectsSortMode.None))
            volumes[(int)volume.VolumeType].Add(volume);

        var volumeIndex = new int[volumes.Length];
        for (int type = 0; type < valuables.Length; type++)
            foreach (PrefabRef valuable in valuables[type])
                if (volumeIndex[type] < volumes[type].Count)
                    SpawnValuable(valuable, volumes[type][volumeIndex[type]++]);
        if (cosmeticWorldObjectSetups.Count > 0)
            SpawnCosmeticWorldObject(cosmeticWorldObjectSetups[Random.Range(0, cosmeticWorldObjectSetups.Count)].rarity, volumeIndex, volumes);
        yield return null;
    }

    public ValuableObject SpawnValuable(PrefabRef _valuable, ValuableVolume _volume)
    {
        if (_valuable == null || _valuable.Prefab == null || _volume == null) return null;
        GameObject spawned = SemiFunc.IsMultiplayer()
            ? PhotonNetwork.InstantiateRoomObject(_valuable.ResourcePath, _volume.transform.position, _volume.transform.rotation)
            : Instantiate(_valuable.Prefab, _volume.transform.position, _volume.transform.rotation);
        return spawned != null ? spawned.GetComponent<ValuableObject>() : null;
    }

    public void SpawnCosmeticWorldObject(SemiFunc.Rarity _cosmeticRarity, int[] _volumeIndex, List<ValuableVolume>[] _volumes)
    {
        CosmeticWorldObjectSetup setup = cosmeticWorldObjectSetups.Find(s => s.rarity == _cosmeticRarity);
        if (setup == null || setup.prefab == null || setup.prefab.Prefab == null || _volumes == null) return;
        for (int type = 0; type < _volumes.Length; type++)
        {
            List<ValuableVolume> volumes = _volumes[type];
            if (volumes == null || _volumeIndex[type] >= volumes.Count) continue;
            ValuableVolume volume = volumes[_volumeIndex[type]];
            _volumeIndex[type]++;
            if (SemiFunc.IsMultiplayer())
                PhotonNetwork.InstantiateRoomObject(setup.prefab.ResourcePath, volume.transform.position, volume.transform.rotation);
            else
                Instantiate(setup.prefab.Prefab, volume.transform.position, volume.transform.rotation);
            return;
        }
    }

    // Answers whether the level lacks the haul the extraction still needs.
    public bool SoftLockExtractionCheck()
    {
        if (RoundDirector.instance == null) return false;
        float total = 0f;
        foreach (ValuableObject valuable in valuableList)
            if (valuable != null) total += valuable.dollarValueCurrent;
        return total < RoundDirector.instance.extractionHaulGoal;
    }
}
