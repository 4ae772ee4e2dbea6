/*
 * Gives items custom looks from resources embedded in the assembly, either by retexturing existing
 * renderers or by building a replacement hierarchy of meshes from a parsed model. Skin swaps
 * textures and icons on orb and drone bodies. Weapon and AttachStatic call LoadModel and
 * BuildParts, which create one child per model part and share materials that Paint clones from a
 * native donor material. Donor lookup tries the item's own body first, then game gun prefabs,
 * preferring materials with the fresnel property that RetargetItemLights uses to hand the new
 * renderers to the item's lights. Skin and Weapon log failures and keep the native look;
 * AttachStatic cleans up and rethrows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using IncreaseHardMod.Upgrades;
using UnityEngine;

namespace IncreaseHardMod.Visuals;

// Reskins items from embedded textures and replaces item meshes with embedded
// model parts, keeping the native collider and behaviour.
internal static class ItemArt
{
   internal const string FresnelScale = "_FresnelScale";
   /// <summary>
   /// Parsed models keyed by asset key; each is read from its resource once, then shared by every
   /// caller, including ItemArtMotion.
   /// </summary>
   private static readonly Dictionary<string, ArtModel> Models = new Dictionary<string, ArtModel>();

   internal static ArtModel LoadModel(string key)
   {
      ArtModel cached;
      if (Models.TryGetValue(key, out cached))
         return cached;
      Assembly assembly = Assembly.GetExecutingAssembly();
      foreach (string name in assembly.GetManifestResourceNames())
         if (name.EndsWith("." + key + ".mesh.json", StringComparison.Ordinal))
         {
            using (Stream input = assembly.GetManifestResourceStream(name))
            {
               cached = ArtModelReader.Parse(EmbeddedArt.ReadText(input), key);
               Models[key] = cached;
               return cached;
            }
         }
      // Reached only when no resource matches; nothing is cached, so the next call searches again.
      throw new FileNotFoundException("Missing embedded item art: " + key);
   }

   private static Texture2D Texture(string name)
   {
      Texture2D texture = UpgradeIcons.LoadTexture(name);
      if (texture == null)
         throw new FileNotFoundException("Missing item texture: " + name);
      // Point filtering samples texels without blending, and repeat wrapping tiles UVs outside 0
      // to 1.
      texture.filterMode = FilterMode.Point;
      texture.wrapMode = TextureWrapMode.Repeat;
      return texture;
   }

   internal static void Skin(GameObject go, string key, bool orb)
   {
      try
      {
         // Both textures load before anything is changed, so a missing file stops Skin before any
         // material is altered.
         Texture2D icon = Texture(key + "_icon.png");
         Texture2D coat = Texture(key + "_coat.png");
         Transform body = go.transform.Find(orb ? "Item Orb Mesh" : "Drone");
         if (body == null)
            throw new InvalidDataException("Unknown body hierarchy: " + go.name);
         foreach (MeshRenderer renderer in body.GetComponentsInChildren<MeshRenderer>(true))
         {
            // Renderers whose names contain Icon or Core keep their native materials; only the
            // rest of the body gets the coat.
            if (renderer.name.IndexOf("Icon", StringComparison.OrdinalIgnoreCase) >= 0 ||
                renderer.name.IndexOf("Core", StringComparison.OrdinalIgnoreCase) >= 0)
               continue;
            // Reading materials returns per-renderer instances, so the retexture does not alter
            // the shared material used by other objects.
            foreach (Material material in renderer.materials)
            {
               if (material.HasProperty("_MainTex"))
                  material.SetTexture("_MainTex", coat);
               if (material.HasProperty("_BaseMap"))
                  material.SetTexture("_BaseMap", coat);
               // Tints are set to white so the coat shows in its own colors; both the
               // _MainTex/_Color and the _BaseMap/_BaseColor property names are covered.
               if (material.HasProperty("_Color"))
                  material.SetColor("_Color", Color.white);
               if (material.HasProperty("_BaseColor"))
                  material.SetColor("_BaseColor", Color.white);
            }
         }
         if (orb)
            go.GetComponent<ItemOrb>().orbIcon = icon;
         else
            go.GetComponent<ItemDrone>().droneIcon = icon;
         go.GetComponent<ItemAttributes>().icon = UpgradeIcons.Load(key + "_skin.png");
      }
      catch (Exception e)
      {
         Plugin.Log.LogWarning("[Art] Keeping native appearance for " + go.name + ": " + e.Message);
      }
   }

   // The entire item mesh is replaced by textured model parts, placed at the gun
   // muzzle when the item is a gun.
   internal static void Weapon(GameObject go, string key)
   {
      GameObject visual = null;
      List<Mesh> meshes = new List<Mesh>();
      List<Material> materials = new List<Material>();
      try
      {
         ArtModel model = LoadModel(key);
         Transform donorBody = go.transform.Find("Mesh");
         if (donorBody == null)
            throw new InvalidDataException("Unknown weapon mesh hierarchy");
         MeshRenderer[] donors = donorBody.GetComponentsInChildren<MeshRenderer>(true);
         // New parts take the layer of the first native body renderer, or the item's own layer
         // when it has none.
         int layer = donors.Length > 0 ? donors[0].gameObject.layer : go.layer;
         Material template = FresnelMaterialDonor(donorBody);
         if (template == null)
            throw new InvalidDataException("No albedo-capable native item material (including weapon donors)");
         ItemGun gun = go.GetComponent<ItemGun>();
         // Checked before any object is created, so a gun without a muzzle leaves nothing to clean
         // up.
         if (gun != null && gun.gunMuzzle == null)
            throw new InvalidDataException("Missing gun muzzle");
         visual = new GameObject("IHM Blender Visual");
         visual.transform.SetParent(go.transform, false);
         if (gun != null)
         {
            visual.transform.position = gun.gunMuzzle.position;
            visual.transform.rotation = gun.gunMuzzle.rotation;
         }
         else
            visual.transform.localScale = Vector3.one * 0.8f;
         BuildParts(visual.transform, model, key, template, layer, meshes, materials);
         Sprite inventory = UpgradeIcons.Load(key + "_inventory.png");
         if (inventory == null)
            throw new InvalidDataException("Missing inventory render");
         ItemArtMotion motion = go.AddComponent<ItemArtMotion>();
         motion.assetKey = key;
         motion.visualRoot = visual.transform;
         // The explicit checks above all run before the native geometry is removed, so when one of
         // them throws the catch block only has to delete newly created objects.
         DonorVisuals.RemoveGeometry(donors);
         RetargetItemLights(go, visual.transform);
         if (gun == null)
         {
            // Hide the native blade.
            Transform ordinaryBlade = go.transform.Find("Splinter");
            if (ordinaryBlade != null)
               foreach (MeshRenderer renderer in ordinaryBlade.GetComponentsInChildren<MeshRenderer>(true))
                  renderer.forceRenderingOff = true;
         }
         go.GetComponent<ItemAttributes>().icon = inventory;
         Plugin.Log.LogInfo("[Art] Loaded " + key + ": " + model.parts.Length +
                            " parts, " + model.frames + " animation frames.");
      }
      catch (Exception e)
      {
         if (visual != null)
            UnityEngine.Object.DestroyImmediate(visual);
         foreach (Mesh mesh in meshes)
            UnityEngine.Object.DestroyImmediate(mesh);
         foreach (Material material in materials)
            UnityEngine.Object.DestroyImmediate(material);
         Plugin.Log.LogWarning("[Art] Keeping native appearance for " + go.name + ": " + e.Message);
      }
   }

   internal static void BuildParts(Transform root, ArtModel model, string key, Material template,
      int layer, List<Mesh> createdMeshes, List<Material> createdMaterials)
   {
      Dictionary<string, Material> materialsByPaint = new Dictionary<string, Material>();
      for (int i = 0; i < model.parts.Length; i++)
      {
         ArtPart part = model.parts[i];
         // The three-digit index name, such as Part007, is how ItemArtMotion finds each part
         // again.
         GameObject child = new GameObject("Part" + i.ToString("D3")) { layer = layer };
         child.transform.SetParent(root, false);
         ApplyPose(child.transform, part.rest);
         Mesh mesh = new Mesh { name = "IHM " + key + " " + part.name };
         createdMeshes.Add(mesh);
         // Vertices are assigned before triangles so that the triangle indices refer to existing
         // vertices.
         mesh.vertices = part.vertices;
         mesh.normals = part.normals;
         mesh.uv = part.uv;
         mesh.triangles = part.triangles;
         mesh.RecalculateBounds();
         child.AddComponent<MeshFilter>().sharedMesh = mesh;
         // Parts with the same texture and color share one material; two parts using "metal.png"
         // in opaque red both map to the key "metal.png:FF0000FF".
         string paint = part.texture + ":" + ColorUtility.ToHtmlStringRGBA(part.color);
         Material material;
         if (!materialsByPaint.TryGetValue(paint, out material))
         {
            material = Paint(template,
               string.IsNullOrEmpty(part.texture) ? null : part.texture, part.color,
               "IHM " + key + " " + paint);
            createdMaterials.Add(material);
            materialsByPaint[paint] = material;
         }
         child.AddComponent<MeshRenderer>().sharedMaterial = material;
      }
   }

   internal static Material Paint(Material template, string textureFile, Color color, string name)
   {
      // Cloning the donor carries over its shader and render settings; every texture slot is then
      // cleared so no donor maps remain.
      Material mat = new Material(template) { name = name };
      foreach (string property in mat.GetTexturePropertyNames())
         mat.SetTexture(property, null);
      Texture2D texture = string.IsNullOrEmpty(textureFile)
         ? Texture2D.whiteTexture
         : Texture(textureFile);
      // Prefers _BaseTexture, then _BaseMap, then _MainTex; the donor search accepts only
      // materials that have one of these.
      string baseTexture = BaseTextureProperty(mat);
      mat.SetTexture(baseTexture, texture);
      mat.SetTextureScale(baseTexture, Vector2.one);
      mat.SetTextureOffset(baseTexture, Vector2.zero);
      // The part color becomes the tint, multiplied over the texture or the white default.
      if (mat.HasProperty("_Color"))
         mat.SetColor("_Color", color);
      if (mat.HasProperty("_BaseColor"))
         mat.SetColor("_BaseColor", color);
      if (mat.HasProperty("_EmissionColor"))
         mat.SetColor("_EmissionColor", Color.black);
      if (mat.HasProperty("_Glossiness"))
         mat.SetFloat("_Glossiness", 0.15f);
      // Emission, normal-map and metallic-gloss keywords are turned off to match the cleared maps,
      // and the surface values give a low-gloss, non-metallic finish.
      mat.DisableKeyword("_EMISSION");
      mat.DisableKeyword("_NORMALMAP");
      mat.DisableKeyword("_METALLICGLOSSMAP");
      if (mat.HasProperty("_Smoothness")) mat.SetFloat("_Smoothness", 0.15f);
      if (mat.HasProperty("_Metallic")) mat.SetFloat("_Metallic", 0f);
      if (mat.HasProperty("_NormalStrength")) mat.SetFloat("_NormalStrength", 0f);
      if (mat.HasProperty("_TilingX")) mat.SetFloat("_TilingX", 1f);
      if (mat.HasProperty("_TilingY")) mat.SetFloat("_TilingY", 1f);
      if (mat.HasProperty("_OffsetX")) mat.SetFloat("_OffsetX", 0f);
      if (mat.HasProperty("_OffsetY")) mat.SetFloat("_OffsetY", 0f);
      return mat;
   }

   // A complete model hierarchy under one chosen child transform. Used where the
   // host GameObject supplies behaviour, effects, prompts, or collision.
   internal static Transform AttachStatic(GameObject go, string key, Material template, int layer)
   {
      List<Mesh> meshes = new List<Mesh>();
      List<Material> materials = new List<Material>();
      // Created before the try so the catch can always destroy it.
      GameObject shell = new GameObject("IHM Blender Visual " + key);
      shell.transform.SetParent(go.transform, false);
      try
      {
         BuildParts(shell.transform, LoadModel(key), key, template, layer, meshes, materials);
         return shell.transform;
      }
      catch
      {
         UnityEngine.Object.DestroyImmediate(shell);
         foreach (Mesh mesh in meshes)
            UnityEngine.Object.DestroyImmediate(mesh);
         foreach (Material material in materials)
            UnityEngine.Object.DestroyImmediate(material);
         // Rethrows after cleanup so the caller chooses its own fallback.
         throw;
      }
   }

   internal static Material WeaponMaterialDonor(Transform preferred)
   {
       return FindTexturedMaterial(preferred, false) ??
             FindWeaponMaterialDonor(false);
   }

   internal static Material FresnelMaterialDonor(Transform preferred)
   {
       // First seeks a fresnel material on the item itself, then on game guns, and only then
       // accepts any textured material through WeaponMaterialDonor.
       return FindTexturedMaterial(preferred, true) ??
             FindWeaponMaterialDonor(true) ??
             WeaponMaterialDonor(preferred);
   }

   internal static bool HasFresnel(Material material)
   {
       return material != null && material.HasProperty(FresnelScale);
   }

   internal static void RetargetItemLights(GameObject go, Transform art)
   {
       List<MeshRenderer> meshes = new List<MeshRenderer>();
       foreach (MeshRenderer r in art.GetComponentsInChildren<MeshRenderer>(true))
       {
           if (HasFresnel(r.sharedMaterial))
               meshes.Add(r);
       }
       // With no fresnel renderers in the new art, the lights keep their native targets.
       if (meshes.Count == 0)
           return;
       foreach (ItemLight light in go.GetComponentsInChildren<ItemLight>(true))
           light.meshRenderers = new List<MeshRenderer>(meshes);
   }

   private static string BaseTextureProperty(Material mat)
   {
      if (mat.HasProperty("_BaseTexture")) return "_BaseTexture";
      if (mat.HasProperty("_BaseMap")) return "_BaseMap";
      return mat.HasProperty("_MainTex") ? "_MainTex" : null;
   }

   // First native body material with a base texture (and the fresnel property when asked).
   private static Material FindTexturedMaterial(Transform body, bool fresnel = false)
   {
      if (body == null) return null;
      // Returns the first match in hierarchy and material-slot order, skipping empty slots and
      // shaderless materials.
      foreach (MeshRenderer renderer in body.GetComponentsInChildren<MeshRenderer>(true))
         foreach (Material material in renderer.sharedMaterials)
            if (material != null && material.shader != null &&
                BaseTextureProperty(material) != null &&
                (!fresnel || HasFresnel(material)))
               return material;
      return null;
   }

   // Find any native gun material to donate when the item's own body has none.
   private static Material FindWeaponMaterialDonor(bool fresnel = false)
   {
      // Yields null until the stats manager and its item dictionary exist.
      Dictionary<string, Item> items = StatsManager.instance != null
         ? StatsManager.instance.itemDictionary : null;
      if (items == null)
         return null;
      // These named guns are tried in this order before the rest of the dictionary is scanned.
      string[] preferred = { "Item Gun Handgun", "Item Gun Shotgun", "Item Gun Shockwave" };
      foreach (string name in preferred)
         if (items.TryGetValue(name, out Item item))
         {
            GameObject proto = item != null && item.prefab != null ? item.prefab.Prefab : null;
            // Only each prefab's "Mesh" child is searched, the same child Weapon replaces.
            Material material = proto != null ? FindTexturedMaterial(proto.transform.Find("Mesh"), fresnel) : null;
            if (material != null) return material;
         }
      // Any textured gun as a last resort.
      foreach (Item item in items.Values)
      {
         GameObject proto = item != null && item.prefab != null ? item.prefab.Prefab : null;
         if (proto == null || proto.GetComponent<ItemGun>() == null)
            continue;
         Material material = FindTexturedMaterial(proto.transform.Find("Mesh"), fresnel);
         if (material != null) return material;
      }
      return null;
   }

   internal static void ApplyPose(Transform target, ArtPose pose)
   {
      // Pose values are local, relative to the transform the part is attached to.
      target.localPosition = pose.position;
      target.localRotation = pose.rotation;
      target.localScale = pose.scale;
   }
}
