// Stand-in for the game's ItemLight: an item's glow and the meshes it lights.
using System.Collections.Generic;
using UnityEngine;

public class ItemLight : MonoBehaviour
{
    public Light itemLight;
    public List<MeshRenderer> meshRenderers = new List<MeshRenderer>();

    public void Awake()
    {
        if (itemLight == null) itemLight = GetComponentInChildren<Light>(true);
    }
}
