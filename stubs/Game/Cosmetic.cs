// Stand-in for the game's Cosmetic: a worn cosmetic piece, set up with its wearer's tintable materials.
using System.Collections.Generic;
using UnityEngine;

public class Cosmetic : MonoBehaviour
{
    public SemiFunc.CosmeticType type;
    public List<Transform> meshParents = new List<Transform>();
    public PlayerCosmetics playerCosmetics;
    public List<PlayerMaterial> playerMaterials = new List<PlayerMaterial>();
    public bool setupDone;

    public void Start()
    {
        Setup();
    }

    public void Setup()
    {
        if (playerCosmetics == null) playerCosmetics = GetComponentInParent<PlayerCosmetics>();
        playerMaterials.Clear();
        foreach (Transform parent in meshParents)
        {
            if (parent == null) continue;
            foreach (Renderer meshRenderer in parent.GetComponentsInChildren<Renderer>(true))
            {
                PlayerMaterial material = meshRenderer.GetComponent<PlayerMaterial>();
                if (material == null) continue;
                material.cosmetic = this;
                material.cosmeticType = type;
                playerMaterials.Add(material);
            }
        }
        setupDone = true;
    }
}
