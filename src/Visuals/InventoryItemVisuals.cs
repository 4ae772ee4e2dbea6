/*
 * Keeps the battery bars of mod items visible in the inventory and forces their icons to be
 * rebuilt, using Prepare and two Harmony patches. Prepare records a prefab's name, unhides its
 * battery bar and clears any stored icon. The per-frame InventorySpot patch calls IsTracked to
 * match spawned clones back to those names and forces the bar on. A separate patch gives each
 * instance its own wrapper for a shared upgrade icon.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace IncreaseHardMod.Visuals;

// Tracked mod items always show their battery bar and get freshly generated icons.
internal static class InventoryItemVisuals
{
   private static readonly HashSet<string> Tracked =
      new HashSet<string>(System.StringComparer.Ordinal);
   /// <summary>
   /// Case-insensitive to match the lowercased cache file name, so each file is deleted at most
   /// once.
   /// </summary>
   private static readonly HashSet<string> CacheCleared =
      new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

   internal static void Prepare(GameObject prefab)
   {
      if (prefab == null)
         return;
      Tracked.Add(prefab.name);
      ItemBattery battery = prefab.GetComponent<ItemBattery>();
      if (battery != null)
         battery.onlyShowWhenItemToggleIsOn = false;

      ItemAttributes attributes = prefab.GetComponent<ItemAttributes>();
      bool iconMaker = attributes != null &&
                       prefab.GetComponentInChildren<SemiIconMaker>(true) != null;
      // Only prefabs with attributes and an icon maker child, active or inactive, have their icon
      // and cached png cleared.
      if (!iconMaker)
         return;
      attributes.icon = null;
      ClearCachedIcon(prefab.name);
   }

   internal static bool IsTracked(GameObject go)
   {
      // Spawned instances are named like "Item X(Clone)", so stripping the suffix lets them match
      // the prefab name recorded by Prepare.
      return go != null && Tracked.Contains(go.name.Replace("(Clone)", "").Trim());
   }

   private static void ClearCachedIcon(string name)
   {
      if (!CacheCleared.Add(name))
         return;
      try
      {
         // For example, a prefab named "Item Lamp" maps to Cache/Icons/Items/item lamp.png under
         // the persistent data path.
         string path = System.IO.Path.Combine(Application.persistentDataPath,
            "Cache", "Icons", "Items", name.ToLowerInvariant() + ".png");
         if (System.IO.File.Exists(path))
            System.IO.File.Delete(path);
      }
      catch (System.Exception e)
      {
         Plugin.Log.LogWarning("[Icons] Could not refresh cached icon for " +
                               name + ": " + e.Message);
      }
   }

   [HarmonyPatch(typeof(ItemAttributes), "Start")]
   private static class PerInstanceSprite
   {
      [HarmonyPrefix]
      private static void Prefix(ItemAttributes __instance)
      {
         var sprite = __instance.icon;
         if (sprite == null || !IncreaseHardMod.Upgrades.UpgradeIcons.IsShared(sprite))
            return;

         // Each instance gets its own cheap sprite wrapper around the shared texture.
         var rect = sprite.rect;
         var copy = Sprite.Create(
            sprite.texture,
            rect,
            new Vector2(sprite.pivot.x / rect.width, sprite.pivot.y / rect.height),
            sprite.pixelsPerUnit);
         copy.name = sprite.name;
         __instance.icon = copy;
      }
   }

   [HarmonyPatch(typeof(InventorySpot), "Update")]
   private static class AlwaysShowBattery
   {
      [HarmonyPostfix]
      private static void Postfix(InventorySpot __instance)
      {
         if (!__instance.IsOccupied())
            return;

         ItemEquippable item = __instance.CurrentItem;
         BatteryVisualLogic ui = __instance.batteryVisualLogic;
         if (item == null || ui == null || !IsTracked(item.gameObject))
            return;
         ItemBattery battery = item.GetComponent<ItemBattery>();
         if (battery == null)
            return;

         if (!ui.gameObject.activeSelf)
            ui.gameObject.SetActive(true);
         if (ui.targetScale == 0f)
            ui.ResetOutro();
         if (ui.itemBattery != battery)
         {
            ui.itemBattery = battery;
            ui.BatteryBarsSet();
         }

         // Keep the bar drawn above its sibling inventory visuals.
         Transform rect = ui.transform;
         // The bar is reordered only when it isn't already last, so the hierarchy isn't changed
         // every frame.
         if (rect.parent != null && rect.GetSiblingIndex() != rect.parent.childCount - 1)
            rect.SetAsLastSibling();
         // Bars are redrawn only when the count has changed, and a negative battery level is
         // skipped.
         if (ui.currentBars != battery.batteryLifeInt && battery.batteryLifeInt >= 0)
            ui.BatteryBarsUpdate(battery.batteryLifeInt, true);
      }
   }
}
