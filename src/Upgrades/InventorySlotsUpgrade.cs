/*
 * Adds up to four inventory slots beyond the game's three, gated by two config toggles and a skill
 * level read through SkillEffects. Controller polls five times a second to clone or trim the local
 * HUD spots to match SlotCount and to replay deferred equip updates from Pending. Harmony patches
 * read the extra slot keys, check equip requests on the master, hold back Held-state updates until
 * the local spot exists, and save each extra slot's item as a name hash per steamID in
 * StatsManager. When the truck is repopulated, saved items are re-equipped as they are named, and
 * the Restored set stops one save from claiming two items.
 */
#nullable enable
using System;
using System.Collections.Generic;
using HarmonyLib;
using IncreaseHardMod.Skills;
using KeyCode = UnityEngine.KeyCode;
using Photon.Pun;
using TMPro;
using UnityEngine.UI;
using UnityEngine;

namespace IncreaseHardMod.Upgrades;

internal static class InventorySlotsUpgrade
{
    internal const string Id = "IHM_InventorySlots";
    /// <summary>
    /// Slot indexes 0-2 belong to the game and 3-6 are added here, so MaxLevel is 4.
    /// </summary>
    internal const int BaseSlots = 3, MaxSlots = 7, MaxLevel = MaxSlots - BaseSlots;
    /// <summary>
    /// Holds "steamID:slot" keys for extra slots already filled by a save or a restore, so each
    /// saved entry equips at most one item per truck population.
    /// </summary>
    private static readonly HashSet<string> Restored = [];
    /// <summary>
    /// Held-state updates for extra slots that arrived before the local spot had an icon;
    /// Controller replays them and drops them after their deadline.
    /// </summary>
    private static readonly List<PendingEquip> Pending = [];
    internal static void Register()
    {
        if (!ModConfig.PlayerUpgradesEnabled.Value || !ModConfig.InventorySlotsEnabled.Value) return;
        PlayerUpgradeRegistry.Define(new() { Id = Id, DisplayName = "Inventory Slot", MaxLevel = InventorySlotsUpgrade.MaxLevel });
    }
    internal static int SlotCount(PlayerAvatar? avatar)
    {
        // A null avatar, a missing steamID or either toggle off falls back to the three base
        // slots.
        if (avatar == null || string.IsNullOrEmpty(avatar.steamID) ||
            !ModConfig.PlayerUpgradesEnabled.Value || !ModConfig.InventorySlotsEnabled.Value)
            return BaseSlots;
        int level = SkillEffects.Level(avatar, "IHM_ST_InventorySlot");
        // The skill level is clamped, so level 6 gives 3 + 4 = 7 slots and a negative level gives
        // 3.
        return BaseSlots + Mathf.Clamp(level, 0, MaxLevel);
    }
    internal static KeyCode SlotKey(int index)
    {
        // Only extra indexes map to configured keys; the base slots keep the game's own
        // Inventory1-3 inputs and get None here.
        return index switch
        {
            3 => ModConfig.InventorySlot4Key.Value,
            4 => ModConfig.InventorySlot5Key.Value,
            5 => ModConfig.InventorySlot6Key.Value,
            6 => ModConfig.InventorySlot7Key.Value,
            _ => KeyCode.None,
        };
    }
    internal static bool InventoryInputActive()
    {
        // Base keys count even while the skill tree is open, but extra keys do not; all four extra
        // keys are checked whether or not the player owns those slots.
        if (SemiFunc.InputDown(InputKey.Inventory1) ||
            SemiFunc.InputDown(InputKey.Inventory2) ||
            SemiFunc.InputDown(InputKey.Inventory3)) return true;
        if (SkillTreeScreen.IsOpen) return false;
        for (int i = BaseSlots; i < MaxSlots; i++)
            if (SlotKey(i) != KeyCode.None && Input.GetKeyDown(SlotKey(i))) return true;
        return false;
    }
    internal static bool EnsureLocalSlots()
    {
        var inventory = Inventory.instance;
        var ui = InventoryUI.instance;
        // Returns false until the inventory, HUD, director and level exist, and in the arena;
        // Controller calls this again on its next poll.
        if (inventory == null || ui == null || GameDirector.instance == null ||
            RunManager.instance == null || RunManager.instance.levelCurrent == null)
            return false;
        var avatar = SemiFunc.PlayerAvatarLocal();
        if (inventory == null || ui == null || avatar == null || SemiFunc.RunIsArena()) return false;
        var spots = inventory.inventorySpots;
        if (spots.Count < BaseSlots) return false;
        // Spot 0 is the donor for every clone, so the three base spots and spot 0's icon and
        // battery widgets must exist.
        for (int i = 0; i < BaseSlots; i++) if (spots[i] == null) return false;
        if (spots[0].inventoryIcon == null || spots[0].batteryVisualLogic == null || AssetManager.instance == null) return false;
        int target = SlotCount(avatar);
        bool changed = false;
        while (spots.Count < target)
        {
            int index = spots.Count;
            // The clone is made under an inactive wrapper, so it stays inactive in the hierarchy
            // and its components do not wake while it is being changed.
            var wrapper = new GameObject("IHM inventory cloning");
            wrapper.SetActive(false);
            var root = UnityEngine.Object.Instantiate(spots[0].gameObject, wrapper.transform);
            // The copy's PhotonViews are removed so the new spot carries no network view.
            foreach (var obsolete in root.GetComponentsInChildren<PhotonView>(true))
                UnityEngine.Object.DestroyImmediate(obsolete);
            var spot = root.GetComponent<InventorySpot>();
            // The icon and battery are found on the clone by the same child path they have under
            // the donor.
            var iconTransform = CloneChild(spots[0].inventoryIcon.transform, spots[0].transform, root.transform);
            var icon = iconTransform?.GetComponent<Image>();
            var batteryTransform = CloneChild(spots[0].batteryVisualLogic.transform, spots[0].transform, root.transform);
            var battery = batteryTransform?.GetComponent<BatteryVisualLogic>();
            // On failure the wrapper and its clone are destroyed and nothing is added, so a later
            // poll tries again.
            if (spot == null || icon == null || spot.noItem == null || battery == null)
            {
                DestroyTemporary(wrapper); return false;
            }
            ActivatePath(icon.transform, root.transform);
            ActivatePath(spot.noItem.transform, root.transform);
            ActivatePath(battery.transform, root.transform);
            ResetBatteryWidget(battery, spots[0].batteryVisualLogic);
            if (spot.doNotDisable == null) spot.doNotDisable = [];
            // The clone starts empty and idle under its own index instead of the donor's item,
            // state and battery reading.
            spot.inventorySpotIndex = index;
            spot.currentState = InventorySpot.SpotState.Idle;
            spot.CurrentItem = null;
            battery.itemBattery = null;
            battery.batteryPercent = 100f;
            battery.currentBars = battery.batteryBars;
            spot.stateStart = true;
            spot.appliedLayoutOffsetX = spot.layoutOffsetX = 0f;
            // Glyph components are disabled and their text is set to the configured key's label.
            foreach (var glyph in root.GetComponentsInChildren<InputGlyphText>(true))
            {
                glyph.enabled = false;
                var text = glyph.GetComponent<TMP_Text>();
                if (text != null) text.text = BindingName(index);
            }
            // The empty-slot label is 1-based, so index 3 shows "4".
            if (spot.noItem != null) spot.noItem.text = (index + 1).ToString();
            spots.Add(spot);
            root.name = $"Inventory Slot {index + 1}";
            root.SetActive(false);
            // The spot is reparented while inactive with local values kept, then placed at the
            // HUD's slot centre X at the donor's shown height.
            root.transform.SetParent(ui.transform, false);
            var originalSpot = spots[0];
            var center = originalSpot.transform.localPosition;
            center.x = ui.slotCenterX;
            // hidePosition is stored as the donor's hide-minus-show offset, not as an absolute
            // position.
            spot.hidePosition = originalSpot.hidePosition - originalSpot.showPosition;
            spot.showPosition = new(center.x, originalSpot.showPosition.y);
            root.transform.localPosition = new(center.x, spot.showPosition.y, center.z);
            // The donor's original scale is copied only when it is not near zero.
            if (originalSpot.originalScale.sqrMagnitude > 0.001f)
                root.transform.localScale = originalSpot.originalScale;
            root.SetActive(true);
            // The wrapper can be destroyed now because the spot has already been moved out of it.
            DestroyTemporary(wrapper);
            changed = true;
        }
        // Spots are removed from the end and trimming stops at the first occupied one, so items
        // are never discarded; with a target of 4 and slot 7 occupied, all seven spots stay.
        while (spots.Count > target)
        {
            var extra = spots[^1];
            if (extra != null && extra.IsOccupied()) break;
            spots.RemoveAt(spots.Count - 1);
            if (extra != null)
            {
                extra.transform.SetParent(null);
                DestroyTemporary(extra.gameObject);
            }
            changed = true;
        }
        if (changed)
        {
            // Offsets, item width and slot centre are zeroed so that LayoutSetup and LayoutUpdate
            // recompute the row for the new count.
            foreach (var spot in spots) spot.LayoutOffsetSet(0f);
            ui.itemWidth = ui.slotCenterX = 0f;
            ui.LayoutSetup();
            ui.LayoutUpdate();
        }
        // Labels of extra spots are rewritten on every call, so changed key bindings show on the
        // next poll.
        for (int i = BaseSlots; i < spots.Count; i++)
            foreach (var glyph in spots[i].GetComponentsInChildren<InputGlyphText>(true))
            {
                glyph.enabled = false;
                var text = glyph.GetComponent<TMP_Text>();
                if (text != null) text.text = BindingName(i);
            }
        // True once at least the target count exists, including when occupied spots kept the count
        // above it.
        return spots.Count >= target;
    }
    private static void ResetBatteryWidget(BatteryVisualLogic copy, BatteryVisualLogic donor)
    {
        // The battery copy takes the donor's original scale, or 1 when that is near zero, and the
        // copied bar children are destroyed.
        float scale = donor.targetScaleOriginal > 0.001f ? donor.targetScaleOriginal : 1f;
        copy.transform.localScale = Vector3.one * scale;
        copy.transform.localPosition = donor.targetPositionOriginal;
        if (copy.batteryBarContainer != null)
            for (int i = copy.batteryBarContainer.childCount - 1; i >= 0; i--)
                UnityEngine.Object.DestroyImmediate(copy.batteryBarContainer.GetChild(i).gameObject);
    }
    private static void ActivatePath(Transform? child, Transform root)
    {
        // Activates the node and each ancestor up to and including root; if root is not an
        // ancestor, the walk goes on to the scene top.
        for (var node = child; node != null; node = node.parent)
        {
            node.gameObject.SetActive(true);
            if (node == root) break;
        }
    }
    private static Transform? CloneChild(Transform? original, Transform donor, Transform clone)
    {
        // Walks up from original to donor, then back down the clone by sibling index, so
        // donor/child 1/child 0 maps to clone.GetChild(1).GetChild(0). It returns null when
        // original is not under donor or an index is out of range.
        if (original == donor) return clone;
        if (original == null || original.parent == null) return null;
        var parent = CloneChild(original.parent, donor, clone);
        return parent != null && original.GetSiblingIndex() < parent.childCount
            ? parent.GetChild(original.GetSiblingIndex()) : null;
    }
    private static string BindingName(int index)
    {
        var key = SlotKey(index).ToString();
        // "Alpha4" becomes "4", None becomes "-", and other names such as "F1" stay as they are.
        return key.StartsWith("Alpha") ? key.Substring(5) : key == "None" ? "-" : key;
    }
    private static void DestroyTemporary(UnityEngine.Object value)
    {
        // In play mode destruction is deferred to the end of the frame; otherwise it happens at
        // once.
        if (Application.isPlaying) UnityEngine.Object.Destroy(value);
        else UnityEngine.Object.DestroyImmediate(value);
    }
    /// <summary>
    /// Index 3 maps to "IHM_InventorySpot4".
    /// </summary>
    private static string Storage(int index) => $"IHM_InventorySpot{index + 1}";
    private static Dictionary<string, int> SlotData(int index)
    {
        // Creates the slot's steamID-to-hash dictionary on first use, so callers always get a
        // dictionary.
        var map = StatsManager.instance.dictionaryOfDictionaries;
        string key = Storage(index);
        if (!map.TryGetValue(key, out var data)) map[key] = data = new();
        return data;
    }
    internal sealed class Controller : MonoBehaviour
    {
        /// <summary>
        /// The next poll time uses unscaled time, so changes to timeScale do not stop the polling.
        /// </summary>
        float _next;
        void Update()
        {
            if (Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + 0.2f;
            EnsureLocalSlots();
            // Runs backwards because entries are removed; an entry is removed before its replay,
            // so if the patched RPC queues it again, that new entry is kept.
            for (int i = Pending.Count - 1; i >= 0; i--)
            {
                var pending = Pending[i];
                if (pending.Item == null || Time.unscaledTime > pending.Until) Pending.RemoveAt(i);
                else if (Inventory.instance != null && pending.Slot < Inventory.instance.inventorySpots.Count &&
                    Inventory.instance.inventorySpots[pending.Slot] != null && Inventory.instance.inventorySpots[pending.Slot].inventoryIcon != null)
                {
                    Pending.RemoveAt(i);
                    pending.Item.RPC_UpdateItemState(pending.State, pending.Slot, pending.Owner, pending.Info);
                }
            }
        }
    }
    [HarmonyPatch(typeof(InventorySpot), nameof(InventorySpot.Update))]
    static class ExtraInput
    {
        [HarmonyPostfix]
        static void Postfix(InventorySpot __instance)
        {
            // Only extra indexes whose key was just pressed, with no text input and the skill tree
            // closed, reach HandleInput.
            int index = __instance.inventorySpotIndex;
            if (index < BaseSlots || index >= MaxSlots || SlotKey(index) == KeyCode.None ||
                !Input.GetKeyDown(SlotKey(index)) || !SemiFunc.NoTextInputsActive() ||
                SkillTreeScreen.IsOpen) return;
            // An occupied spot still responds after the slot count drops, so its item can be taken
            // out.
            if (index < SlotCount(SemiFunc.PlayerAvatarLocal()) || __instance.IsOccupied())
                __instance.HandleInput();
        }
    }
    [HarmonyPatch(typeof(ItemEquippable), nameof(ItemEquippable.RPC_RequestEquip))]
    static class ValidateExtraEquip
    {
        [HarmonyPrefix]
        static bool Prefix(ItemEquippable __instance, int spotIndex, int physGrabberPhotonViewID, PhotonMessageInfo _info)
        {
            // Base slots go to the game; for extra slots the original method never runs, and
            // non-masters ignore the request.
            if (spotIndex < BaseSlots) return true;
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return false;
            bool multiplayer = SemiFunc.IsMultiplayer();
            var avatar = multiplayer ? SemiFunc.PlayerAvatarGetFromPhotonID(physGrabberPhotonViewID) : PlayerAvatar.instance;
            // The request is dropped when the avatar is unknown, the sender is not the master or
            // the owner, or the slot is beyond the avatar's count.
            if (avatar == null || multiplayer && !SemiFunc.MasterAndOwnerOnlyRPC(_info, avatar.photonView) ||
                spotIndex >= SlotCount(avatar)) return false;
            // Only an item lying on the ground is equipped: in multiplayer the Held state goes to
            // every client, and in single player it is applied directly.
            if (__instance.currentState == ItemEquippable.ItemState.Ground)
            {
                if (multiplayer) __instance.photonView.RPC("RPC_UpdateItemState", RpcTarget.All,
                    (int)ItemEquippable.ItemState.Held, spotIndex, physGrabberPhotonViewID);
                else __instance.RPC_UpdateItemState((int)ItemEquippable.ItemState.Held, spotIndex,
                    physGrabberPhotonViewID, default);
            }
            return false;
        }
    }
    sealed class PendingEquip
    {
        /// <summary>
        /// The arguments of one deferred RPC_UpdateItemState call, plus the unscaled time after
        /// which it is dropped.
        /// </summary>
        internal ItemEquippable? Item;
        internal int State, Slot, Owner;
        internal PhotonMessageInfo Info;
        internal float Until;
    }
    [HarmonyPatch(typeof(ItemEquippable), nameof(ItemEquippable.RPC_UpdateItemState))]
    static class ReadyBeforeRestore
    {
        [HarmonyPrefix]
        static bool Prefix(ItemEquippable __instance, int state, int spotIndex, int ownerId, PhotonMessageInfo _info)
        {
            // Only a Held state into an extra slot of the local avatar is intercepted; all other
            // updates pass through.
            if (spotIndex < BaseSlots || state != (int)ItemEquippable.ItemState.Held) return true;
            var avatar = SemiFunc.IsMultiplayer() ? SemiFunc.PlayerAvatarGetFromPhotonID(ownerId) : PlayerAvatar.instance;
            if (avatar == null || !avatar.isLocal) return true;
            if (spotIndex >= SlotCount(avatar)) return false;
            // Slots are built at once, and the update goes through if the target spot now has an
            // icon.
            EnsureLocalSlots();
            if (Inventory.instance != null && spotIndex < Inventory.instance.inventorySpots.Count &&
                Inventory.instance.inventorySpots[spotIndex] != null &&
                Inventory.instance.inventorySpots[spotIndex].inventoryIcon != null) return true;
            // Otherwise an authorised update is queued, replacing any earlier entry for the same
            // item, with a 10-second deadline.
            if (!SemiFunc.MasterAndOwnerOnlyRPC(_info, avatar.photonView)) return false;
            Pending.RemoveAll(p => p.Item == __instance);
            Pending.Add(new() { Item = __instance, State = state, Slot = spotIndex, Owner = ownerId,
                Info = _info, Until = Time.unscaledTime + 10f });
            return false;
        }
    }
    [HarmonyPatch(typeof(StatsManager), "Awake")]
    static class RegisterStorage
    {
        [HarmonyPostfix]
        static void Postfix()
        { for (int i = BaseSlots; i < MaxSlots; i++) SlotData(i); }
    }
    [HarmonyPatch(typeof(StatsManager), nameof(StatsManager.PlayerInventoryUpdate))]
    static class SaveExtraItem
    {
        [HarmonyPrefix]
        static bool Prefix(string _steamID, string itemName, int spot, bool sync)
        {
            // Extra slots are stored here instead of by the game; non-masters and indexes beyond 6
            // are ignored.
            if (spot < BaseSlots) return true;
            if (!SemiFunc.IsMasterClientOrSingleplayer() || spot >= MaxSlots || StatsManager.instance == null)
                return false;
            // An empty name becomes -1, which deletes the entry and frees its claim; a name stores
            // its hash and marks the slot claimed.
            int hash = string.IsNullOrEmpty(itemName) ? -1 : itemName!.GetHashCode();
            var data = SlotData(spot);
            if (hash == -1)
            {
                data.Remove(_steamID);
                Restored.Remove($"{_steamID}:{spot}");
            }
            else
            {
                data[_steamID] = hash;
                Restored.Add($"{_steamID}:{spot}");
            }
            if (sync && PunManager.instance != null)
                PunManager.instance.UpdateStat(Storage(spot), _steamID, hash);
            return false;
        }
    }
    [HarmonyPatch(typeof(PunManager), "TruckPopulateItemVolumes",
        new[] { typeof(List<PunManager.ItemSpawn>) })]
    static class ResetRestoreClaims
    {
        [HarmonyPrefix]
        static void Prefix()
        {
            // Claims and deferred updates are cleared before the truck is repopulated, so each
            // saved slot can be restored once per population.
            Restored.Clear();
            Pending.Clear();
        }
    }
    [HarmonyPatch(typeof(PunManager), "SetItemNameLOGIC")]
    static class RestoreExtraItem
    {
        [HarmonyPostfix]
        static void Postfix(string _name, int photonViewID, ItemAttributes _itemAttributes)
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer() || StatsManager.instance == null) return;
            var attributes = _itemAttributes;
            // In multiplayer the item is looked up by its photon view instead of the passed
            // attributes.
            if (SemiFunc.IsMultiplayer())
                attributes = PhotonView.Find(photonViewID)?.GetComponent<ItemAttributes>();
            var item = attributes != null ? attributes.GetComponent<ItemEquippable>() : null;
            if (item == null || item.IsEquipped()) return;
            // The first unclaimed owned extra slot of any player whose saved hash matches the name
            // is claimed and equipped. If two slots both saved "Gun", the first such item takes
            // slot 4 and the next takes slot 5.
            foreach (var avatar in SemiFunc.PlayerGetList())
            {
                if (avatar == null || string.IsNullOrEmpty(avatar.steamID)) continue;
                for (int slot = BaseSlots; slot < SlotCount(avatar); slot++)
                {
                    string claimKey = $"{avatar.steamID}:{slot}";
                    if (Restored.Contains(claimKey) || !SlotData(slot).TryGetValue(avatar.steamID, out int hash) ||
                        hash != _name.GetHashCode()) continue;
                    Restored.Add(claimKey);
                    // In single player the owner ID sent with the request is -1.
                    item.RequestEquip(slot, SemiFunc.IsMultiplayer() ? avatar.photonView.ViewID : -1);
                    return;
                }
            }
        }
    }
}
