using System;
using System.Collections.Generic;
using HarmonyLib;
using IncreaseHardMod.Hud;
using IncreaseHardMod.Drones;
using IncreaseHardMod.Localization;
using IncreaseHardMod.Quests;
using IncreaseHardMod.Skills;
using IncreaseHardMod.Upgrades;
using UnityEngine;

namespace IncreaseHardMod.Gear;

/// <summary>
/// On pressing <c>I</c> in the shop while looking at or holding an item, lists its properties:
/// price, mass and, where they apply, damage, stun, fuse and other gear stats.
/// </summary>
internal sealed class ShopItemInfo : MonoBehaviour
{
    private readonly List<HudListRow> _rows = [];
    private HudListPanel _panel;
    private ItemAttributes _selected;
    private bool _open;

    private void Update()
    {
        // Outside the shop, without a main camera, or while a text input is active, the panel is
        // closed and kept closed. _panel may still be null here because Populate creates it on
        // first use.
        if (!SemiFunc.RunIsShop() || Camera.main == null || !SemiFunc.NoTextInputsActive()) { _open = false; _panel?.Hide(); return; }
        Transform cam = Camera.main.transform;
        ItemAttributes focused = Focused(cam);
        if (Input.GetKeyDown(KeyCode.I))
        {
            if (focused != null && focused.item != null) { _open = !_open || focused != _selected; _selected = focused; if (_open) { Populate(); } }
            else { _open = false; }
        }
        // Unity's null check also catches a destroyed _selected. The panel closes past 6 units,
        // which is slightly beyond the 5-unit raycast in Focused, so a small step back does not
        // close it.
        if (_selected == null || Vector3.Distance(cam.position, _selected.transform.position) > 6f || Input.GetKeyDown(KeyCode.Escape)) { _open = false; }
        if (_open) { _panel?.Show(); } else { _panel?.Hide(); }
    }

    // The looked-at item first, then the held item, then a raycast.
    private static ItemAttributes Focused(Transform camera)
    {
        // The grabber's own look-at target wins, then the held object; the raycast below is only a
        // fallback.
        PhysGrabber grabber = PhysGrabber.instance;
        if (grabber != null)
        {
            if (grabber.currentlyLookingAtItemAttributes != null) { return grabber.currentlyLookingAtItemAttributes; }
            if (grabber.grabbed && grabber.grabbedPhysGrabObject != null)
            {
                ItemAttributes held = grabber.grabbedPhysGrabObject.GetComponent<ItemAttributes>();
                if (held != null) { return held; }
            }
        }
        // These layers are left out of the mask so the ray is not stopped by the player's own
        // colliders.
        int mask = ~LayerMask.GetMask("Player", "PlayerOnlyCollision", "Ignore Raycast");
        // GetComponentInParent lets a hit on a child collider still find the item's attributes;
        // trigger colliders are ignored.
        return Physics.Raycast(camera.position, camera.forward, out RaycastHit hit, 5f, mask, QueryTriggerInteraction.Ignore)
            ? hit.collider.GetComponentInParent<ItemAttributes>() : null;
    }

    private void Populate()
    {
        bool ru = GameLanguage.Russian;
        // The language is read once per build, so every row of one panel uses the same language.
        void Add(string en, string russian, string value) => _rows.Add(new HudListRow(ru ? russian : en, value, HudStyle.Info));

        // The panel is created once and reused; 10 rows per page with the page keys enabled.
        if (_panel == null)
        {
            _panel = new HudListPanel("item-info", HudCorner.TopRight, order: 90)
            { RowsPerPage = 10, PageKeys = true };
        }
        _panel.Title = QuestRewards.Label(_selected.item);
        _panel.Footer = ru ? "I — ЗАКРЫТЬ" : "I — CLOSE";
        // The shared list is cleared so rows from a previously shown item do not carry over.
        _rows.Clear();
        // With N0 grouping, a value of 12345 shows as "$12,345K" in an English culture.
        Add("PRICE", "ЦЕНА", "$" + _selected.value.ToString("N0") + "K");
        PlayerUpgradeRegistry.Definition definition = PlayerUpgradeRegistry.DefinitionOf(_selected.item);
        // A team level row appears only for items the registry defines and whose upgrade
        // TruckUpgrades reports as shared.
        if (definition != null && TruckUpgrades.IsShared(definition.Id))
        {
            Add("TEAM LEVEL", "УРОВЕНЬ КОМАНДЫ", TruckUpgrades.TeamLevel(definition.Id) + " / " + definition.MaxLevel);
        }

        GameObject prefab = _selected.item.prefab?.Prefab;
        // Without a prefab, only the title, price and team level are set; the description rows are
        // skipped as well.
        if (prefab == null) { _panel.SetRows(_rows); return; }

        var rigidbody = prefab.GetComponent<Rigidbody>();
        // Format "0.#" keeps one decimal: a mass of 2 shows as "2" and 3.5 as "3.5".
        if (rigidbody != null) { Add("MASS", "МАССА", rigidbody.mass.ToString("0.#") + (ru ? " кг" : " kg")); }

        var gun = prefab.GetComponent<ItemGun>();
        var melee = prefab.GetComponent<ItemMelee>();
        // For guns, damage is read from the bullet prefab's HurtCollider; otherwise from any
        // HurtCollider in the item. The true argument includes inactive children.
        HurtCollider projectile = gun != null ? gun.bulletPrefab?.GetComponentInChildren<HurtCollider>(true)
                                             : prefab.GetComponentInChildren<HurtCollider>(true);
        string seconds = ru ? " с" : " s";
        // Base damage is listed only for guns or melee items with positive enemy damage, so a
        // grenade's own HurtCollider is not shown here.
        if (projectile != null && (gun != null || melee != null) && projectile.enemyDamage > 0)
        { Add("BASE DAMAGE", "БАЗОВЫЙ УРОН", projectile.enemyDamage.ToString()); }
        if (gun != null && gun.numberOfBullets > 1)
        { Add("PELLETS PER SHOT", "ДРОБИН ЗА ВЫСТРЕЛ", gun.numberOfBullets.ToString()); }
        if (prefab.GetComponent<ItemBattery>() is { } battery)
        { Add("BATTERY BARS", "ДЕЛЕНИЯ БАТАРЕИ", battery.batteryBars.ToString()); }
        // This is an else-if chain, so at most one set of blast rows is added.
        if (prefab.GetComponent<ItemGrenadeExplosive>() != null)
        { Add("BLAST DAMAGE (MONSTER)", "УРОН ВЗРЫВА (МОНСТР)", "160"); Add("BLAST DAMAGE (PLAYER)", "УРОН ВЗРЫВА (ИГРОК)", "75"); }
        else if (prefab.GetComponent<ItemGrenadeDuctTaped>() != null)
        { Add("BLAST DAMAGE (MONSTER)", "УРОН ВЗРЫВА (МОНСТР)", "100 + 3×100"); Add("CHILD GRENADES", "ДОЧЕРНИЕ ГРАНАТЫ", "3"); }
        else if (prefab.GetComponent<ItemGrenadeHuman>() != null)
        { Add("BLAST DAMAGE (MONSTER)", "УРОН ВЗРЫВА (МОНСТР)", "100"); }
        // A stun row needs the explosion prefab to contain a HurtCollider with a positive stun
        // time; the shockwave check below follows the same rule.
        if (prefab.GetComponent<ItemGrenadeStun>() is { } stun && stun.stunExplosion != null
            && stun.stunExplosion.GetComponentInChildren<HurtCollider>(true) is { enemyStunTime: > 0f } stunHit)
        { Add("STUN", "ОГЛУШЕНИЕ", stunHit.enemyStunTime.ToString("0.#") + seconds); }
        if (prefab.GetComponent<ItemGrenadeShockwave>() is { } shock && shock.shockwavePrefab != null
            && shock.shockwavePrefab.GetComponentInChildren<HurtCollider>(true) is { enemyStunTime: > 0f } shockHit)
        { Add("STUN", "ОГЛУШЕНИЕ", shockHit.enemyStunTime.ToString("0.#") + seconds); }
        if (prefab.GetComponent<ItemGrenade>() is { tickTime: > 0f } grenade)
        { Add("FUSE", "ЗАПАЛ", grenade.tickTime.ToString("0.#") + seconds); }
        // Silencer and Ghost drones share the active time and target rows; Ghost adds the valuable
        // damage cut.
        if (prefab.GetComponent<UtilityDrone>() is { kind: DroneKind.Silencer or DroneKind.Ghost } utility)
        { Add("BASE ACTIVE TIME", "БАЗОВОЕ ВРЕМЯ РАБОТЫ", ru ? "3 мин" : "3 min"); Add("TARGET", "ЦЕЛЬ", DroneTargets(prefab.GetComponent<ItemDrone>(), ru)); if (utility.kind == DroneKind.Ghost) Add("VALUABLE IMPACT DAMAGE", "УРОН ЦЕННОСТИ ОТ УДАРОВ", "−50%"); }
        // DefenceOrb and DefenceDrone have their own rows; any other shield mode shows the reduction
        // percent.
        if (prefab.GetComponent<ShieldItem>() is { } shield)
        {
            // A DefenceOrb shows a dollar capacity and a DefenceDrone an absorption amount. Other
            // modes show Protection as a fraction times 100; for example, 0.35 gives "−35%".
            if (shield.mode == ShieldMode.DefenceOrb) Add("SHARED VALUE PROTECTION", "ОБЩАЯ ЗАЩИТА ЦЕННОСТЕЙ", "$" + UtilityGearRules.LootCapacity(ModConfig.DefenceItemAbsorb.Value).ToString("N0"));
            else if (shield.mode == ShieldMode.DefenceDrone) Add("DIRECT DAMAGE ABSORPTION", "ПОГЛОЩЕНИЕ ПРЯМОГО УРОНА", UtilityGearRules.DefenceCapacity(ModConfig.DefenceAbsorb.Value).ToString());
            else Add("DIRECT DAMAGE REDUCTION", "СНИЖЕНИЕ ПРЯМОГО УРОНА", "−" + (UtilityGearRules.Protection(ModConfig.ProtectionReductionPercent.Value) * 100f).ToString("0") + "%");
        }
        // Flame cart: per-second damage and the damage-perk bonus.
        if (prefab.GetComponent<FlameCart>() != null)
        {
            Add("BASE DAMAGE / SECOND", "БАЗОВЫЙ УРОН В СЕКУНДУ", ModConfig.FlameDamagePerSecond.Value.ToString("0.#"));
            // The perk value is a fraction: 0.25 becomes "25%".
            string bonus = (SkillEffects.WeaponDamageMax("IHM_ST_FlameCartDamage") * 100f).ToString("0") + "%";
            Add("DAMAGE PERK", "НАВЫК УРОНА", (ru ? "АРСЕНАЛ: +" : "ARSENAL: +") + bonus);
        }
        // Drones: dedicated treatment.
        if (prefab.GetComponent<UtilityDrone>() is { kind: DroneKind.Link } combatTug)
        {
            // Link drones get their own rows; any other ItemDrone without a UtilityDrone gets only
            // a target row. Silencer and Ghost already received theirs above.
            Add("ACTIVE TIME PER DRONE", "РАБОТА КАЖДОГО ДРОНА", ru ? "5 мин" : "5 min");
            Add("TOWED LOOT DAMAGE", "УРОН БУКСИРУЕМОЙ ЦЕННОСТИ", "−50%");
        }
        else if (prefab.GetComponent<UtilityDrone>() == null && prefab.GetComponent<ItemDrone>() != null)
        { Add("TARGET", "ЦЕЛЬ", DroneTargets(prefab.GetComponent<ItemDrone>(), ru)); }
        // Cart: a prefab with a cart component and a Rigidbody.
        if (prefab.GetComponent<PhysGrabCart>() != null && rigidbody != null)
        { Add("TYPE", "ТИП", ru ? "ТЕЛЕЖКА" : "CART"); }
        // Once-only upgrades.
        if (_selected.item.itemType == SemiFunc.itemType.item_upgrade || _selected.item.itemType == SemiFunc.itemType.player_upgrade)
        { Add("USE", "ПРИМЕНЕНИЕ", ru ? "ОДНОРАЗОВОЕ УЛУЧШЕНИЕ" : "ONE-TIME UPGRADE"); }
        if (prefab.GetComponent<GearGun>() is { kind: GearKind.Ice })
        {
            Add("FIRST FREEZE DAMAGE", "УРОН ПЕРВОЙ ЗАМОРОЗКИ", "20");
            Add("FREEZE", "ЗАМОРОЗКА", ModConfig.IceFreezeSeconds.Value.ToString("0.#") + seconds);
            Add("MELEE DAMAGE", "МИЛИ УРОН", "+" + ModConfig.IceMeleeBonusPercent.Value + "%");
            Add("FIREARM DAMAGE TAKEN", "УРОН ОТ ОГНЕСТРЕЛА", ModConfig.IceGunDamagePercent.Value + "%");
            Add("GRENADE DAMAGE TAKEN", "УРОН ОТ ГРАНАТ", "+80%");
        }
        // Sticky guns show fixed root and loot-damage figures, with no config values.
        if (prefab.GetComponent<GearGun>() is { kind: GearKind.Sticky })
        { Add("ROOT", "ОБЕЗДВИЖИВАНИЕ", "2" + seconds); Add("LOOT DAMAGE WHILE PULLING", "УРОН ЛУТУ ПРИ ПРИТЯГИВАНИИ", "−80%"); }
        string description = PlayerUpgradeRegistry.DescriptionOf(_selected.item);
        if (!string.IsNullOrWhiteSpace(description))
        {
            // Greedy word wrap. A line is flushed when adding the next word would push its length
            // past 48 (the joining space is not counted). Example: a 45-character line plus a
            // 5-letter word gives 50 > 48, so it is flushed. A single word longer than 48 stays on
            // its own line.
            string line = "";
            foreach (string word in description.Split(' '))
            {
                // Description rows use the line as the label, an empty value and white color.
                if (line.Length + word.Length > 48 && line.Length > 0) { _rows.Add(new HudListRow(line, "", Color.white)); line = ""; }
                line += (line.Length == 0 ? "" : " ") + word;
            }
            if (line.Length > 0) { _rows.Add(new HudListRow(line, "", Color.white)); }
        }
        // The early return above also calls SetRows, so the panel always receives the current
        // list.
        _panel.SetRows(_rows);
    }

    private static string DroneTargets(ItemDrone drone, bool ru)
    {
        var list = new List<string>();
        if (drone.targetValuables) { list.Add(ru ? "ЦЕННОСТИ" : "VALUABLES"); } if (drone.targetNonValuables) { list.Add(ru ? "ПРЕДМЕТЫ" : "ITEMS"); } if (drone.targetPlayers) { list.Add(ru ? "ИГРОКИ" : "PLAYERS"); } if (drone.targetEnemies) { list.Add(ru ? "МОНСТРЫ" : "MONSTERS"); }
        // Flags are listed in a fixed order; if none is set, a dash is shown.
        return list.Count == 0 ? "—" : string.Join(", ", list);
    }

    /// <summary>
    /// The HUD panel is owned by this component and removed along with it.
    /// </summary>
    private void OnDestroy() => _panel?.Destroy();
}

/// <summary>Mentions the <c>[I]</c> info key in the shop's own look-at tag, so it is discoverable.</summary>
[HarmonyPatch(typeof(SemiFunc), nameof(SemiFunc.UIItemInfoText))]
internal static class ShopItemInfoTag
{
    internal const string Tag = " <color=#FFFFFF>[<u><b>I</b></u>]</color>";

    [HarmonyPrefix]
    private static void Prefix(ItemAttributes itemAttributes, ref string message)
    {
        // The EndsWith check keeps the tag from being appended twice when the same message passes
        // through again; empty messages and non-item targets are left untouched.
        if (!SemiFunc.RunIsShop() || itemAttributes == null || itemAttributes.item == null || string.IsNullOrEmpty(message)
            || message.EndsWith(Tag, StringComparison.Ordinal)) { return; }
        message += Tag;
    }
}
