// Stand-in for the game's PrefabRef: a networked prefab's name, resource path and object.
using System;
using UnityEngine;

[Serializable]
public class PrefabRef
{
    public string PrefabName;
    public string ResourcePath;
    public GameObject Prefab;

    public bool IsValid()
    {
        return Prefab != null && !string.IsNullOrEmpty(ResourcePath);
    }
}
