/*
 * Builds the mod's extra shop items by cloning vanilla item definitions and prefabs, then
 * registering the clones through REPOLib. BuildOnce picks donor items with FindBase and hands each
 * one to a Make method. Each Make method calls Clone to copy the definition, price and prefab,
 * then changes the copied prefab's components and ends with Register. Cloned prefabs and bullets
 * are parented under the holder from DroneItems.EnsureHolder. At play time DecoyGrenade runs on
 * the host only: it holds the grenade's fuse and keeps luring monsters until its time runs out.
 */
using System.Collections.Generic;
using BepInEx;
using IncreaseHardMod.Drones;
using REPOLib.Modules;
using UnityEngine;

namespace IncreaseHardMod.Gear
{
    // Orbs, drones, guns, a grenade and a katana built by cloning the game's own items and
    // changing their price range.
    internal static class GearItems
    {
        /// <summary>
        /// Set before any building starts, so a build that throws partway through is logged once
        /// and not tried again.
        /// </summary>
        private static bool _built;

        public static void BuildOnce()
        {
            // When gear is disabled the method returns without setting _built, so a later call can
            // still build if the setting turns on.
            if (_built || !ModConfig.GearEnabled.Value) return;
            _built = true;
            try
            {
                // Clone and MakeGun also call EnsureHolder when they parent their clones.
                DroneItems.EnsureHolder();
                Item orbBase = FindBase<ItemOrb>("Item Orb Indestructible", _ => false);
                // The handgun is preferred. If it is missing, the scan skips tranquilliser and
                // revolver prefabs, but it still returns the first gun found if every gun is
                // rejected.
                Item gunBase = FindBase<ItemGun>(
                    "Item Gun Handgun",
                    p => p.GetComponent<ItemGunTranq>() != null || p.GetComponent<ItemGunRevolver>() != null);
                // If the shockwave gun is missing, this falls back to the first gun in name order.
                // So it is null only when no gun exists at all.
                Item stunGunBase = FindBase<ItemGun>("Item Gun Shockwave", _ => false);
                Item grenadeBase = FindBase<ItemGrenade>("Item Grenade Stun", _ => false);

                // Both orbs share the indestructible orb as donor. The prices passed here are
                // halved inside Clone, so 19000–24000 becomes 9500–12000.
                if (orbBase != null)
                {
                    if (ModConfig.DefenceOrbEnabled.Value)
                        MakeOrb(orbBase, "Item Orb Defence", "Defence Orb", ShieldMode.DefenceOrb, 19000f, 24000f, new Color(0.30f, 0.60f, 1.00f),
                            $"Protects loot: a full charge absorbs ${UtilityGearRules.LootCapacity(ModConfig.DefenceItemAbsorb.Value):N0} of value loss across its field. Wider radius and slower idle drain.");
                    if (ModConfig.ProtectionOrbEnabled.Value)
                        MakeOrb(orbBase, "Item Orb Protection", "Protection Orb", ShieldMode.ProtectionOrb, 11000f, 15000f, new Color(1.00f, 0.85f, 0.30f),
                            $"Players inside its wider field take {UtilityGearRules.Protection(ModConfig.ProtectionReductionPercent.Value):P0} less direct damage. Damage-over-time is unchanged.");
                }
                else Plugin.Log.LogWarning("[Gear] No vanilla orb found to clone; orbs disabled.");

                if (ModConfig.DefenceDroneEnabled.Value)
                {
                    // The drone path is handled by DroneItems, not Clone.
                    Item droneBase = DroneItems.FindBaseDrone();
                    if (droneBase != null)
                        DroneItems.Make(droneBase, "Item Drone Defence", "Defence Drone", DroneKind.Defence, 0,
                            11000f, 15000f, 1, new Color(0.30f, 0.60f, 1.00f),
                            $"Attach to a player: absorbs up to {UtilityGearRules.DefenceCapacity(ModConfig.DefenceAbsorb.Value)} direct damage per charge. At least 90 seconds of idle operation. Monster hits still deal at least 1 damage; damage-over-time bypasses the shield.", (false, false, true, false));
                }

                if (gunBase != null)
                {
                    if (ModConfig.PoisonCrossbowEnabled.Value)
                        MakeGun(gunBase, "Item Gun Poison Crossbow", "Poison Crossbow", GearKind.Poison, 19000f, 24000f, new Color(0.40f, 1.00f, 0.30f),
                            "Poison bolts: a little damage plus a 15 second poison that refreshes (never stacks) and keeps the monster hunting players. Fewer shots than a normal gun.");
                    if (ModConfig.IcePistolEnabled.Value)
                        MakeGun(stunGunBase ?? gunBase, "Item Gun Ice Pulse", "Pulse Ice Pistol", GearKind.Ice, 11000f, 15000f, new Color(0.50f, 0.85f, 1.00f),
                            $"Freezes monsters and players. Deals 20 damage to monsters on the first freeze; further shots extend it without extra freeze damage. Frozen monsters take {ModConfig.IceGunDamagePercent.Value}% firearm damage, +{ModConfig.IceMeleeBonusPercent.Value}% melee damage and +80% grenade damage. They cannot be lifted.");
                    if (ModConfig.NetLauncherEnabled.Value)
                        MakeGun(gunBase, "Item Gun Net Launcher", "Net Launcher", GearKind.Net, 14000f, 18000f, new Color(1.00f, 0.78f, 0.20f),
                            $"Fires a weighted rope net that pins a monster to the floor for {ModConfig.NetSeconds.Value:0.#} seconds. It can still turn and attack anything in reach, and may tear free early. {ModConfig.NetShots.Value} nets per charge.");
                    if (ModConfig.StickyPistolEnabled.Value)
                        MakeGun(gunBase, "Item Gun Sticky", "Sticky Pistol", GearKind.Sticky, 9000f, 10000f, new Color(1.00f, 0.50f, 0.90f),
                            "Glues players and monsters to the ground for 2 seconds. Pulls loot you could lift with one strength level less; pulled loot takes 80% less damage.");
                }
                else Plugin.Log.LogWarning("[Gear] No vanilla gun found to clone; guns disabled.");

                // The revolver is used only for the staff's price. If it is missing, MakeStaff
                // uses a fixed fallback price.
                if (gunBase != null && ModConfig.StaffEnabled.Value)
                    MakeStaff(gunBase, FindBase<ItemGunRevolver>("Item Gun Revolver", _ => false), stunGunBase);
                if (grenadeBase != null && ModConfig.DecoyGrenadeEnabled.Value) MakeDecoy(grenadeBase);
                // The flame cart and custom carts are built here too, after the guns.
                FlameCartItem.Build();
                CustomCarts.Build();
                // The katana is cloned directly from the sword entry, with no FindBase fallback.
                // The price is 2.7 times the sword's range, and Clone halves it again, so a sword
                // minimum of 1000 gives a katana minimum of 1350.
                if (StatsManager.instance.itemDictionary.TryGetValue("Item Melee Sword", out Item swordBase) && swordBase?.prefab?.Prefab != null)
                {
                    // The language is read once at build time, so the name and description stay in
                    // that language for the session.
                    bool ru = Localization.GameLanguage.Russian;
                    var katana = Clone(swordBase, "Item Melee Katana", ru ? "Катана" : "Katana",
                        swordBase.value.valueMin * 2.7f, swordBase.value.valueMax * 2.7f, new Color(0.62f, 0.45f, 0.24f),
                        ru ? $"Точный удар на {150} урона по монстрам. Узкая зона удара, пауза между взмахами и быстрый износ."
                           : $"A precise {150}-damage cut against monsters. Narrow strikes, recovery between swings and fast wear.",
                        _ => false, false);
                    Katana.Configure(katana.root);
                    Register(katana.attributes, "Item Melee Katana");
                }
                else Plugin.Log.LogWarning("[Gear] Vanilla sword not found; Katana disabled.");
            }
            catch (System.Exception e) { Plugin.Log.LogError($"[Gear] Failed to build gear items: {e}"); }
        }

        /// <summary>
        /// Returns the named item if its prefab has a component of type T. Otherwise it returns the
        /// first item, in ordinal key order, whose prefab has T and is not rejected. If every match
        /// is rejected it returns the first match, and it returns null if no prefab has T.
        /// </summary>
        private static Item FindBase<T>(string preferredName, System.Func<GameObject, bool> reject) where T : Component
        {
            if (StatsManager.instance.itemDictionary.TryGetValue(preferredName, out Item preferred)
                && preferred.prefab != null && preferred.prefab.Prefab != null
                && preferred.prefab.Prefab.GetComponent<T>() != null)
                return preferred;

            var names = new List<string>(StatsManager.instance.itemDictionary.Keys);
            // Sorting makes the fallback choice the same every run, whatever order the dictionary
            // holds its keys in.
            names.Sort(System.StringComparer.Ordinal);
            Item fallback = null;
            foreach (var entry in names)
            {
                Item item = StatsManager.instance.itemDictionary[entry];
                GameObject prefab = item != null && item.prefab != null ? item.prefab.Prefab : null;
                if (prefab == null || prefab.GetComponent<T>() == null) continue;
                // The first prefab with T is remembered, so the method can fall back to it when
                // the reject test turns down every candidate.
                fallback ??= item;
                if (!reject(prefab)) return item;
            }
            return fallback;
        }

        private static (Item item, GameObject root, ItemAttributes attributes) Clone(Item baseItem, string assetName,
            string display, float priceMin, float priceMax, Color color, string description, System.Func<MonoBehaviour, bool> strip, bool tint)
        {
            Item item = Object.Instantiate(baseItem);
            item.name = assetName;
            item.itemName = display;
            item.itemNameLocalized = null;
            item.description = description;
            // Shop limits are the same for every cloned item: up to three owned and one offered at
            // a time.
            item.maxAmount = 3;
            item.maxAmountInShop = 1;
            item.maxPurchase = false;
            item.minPlayerCount = 1;
            // Without its own copy of value, the price edits below would change the donor item's
            // price too.
            item.value = Object.Instantiate(baseItem.value);
            item.value.valueMin = priceMin * 0.5f;
            item.value.valueMax = priceMax * 0.5f;
            var presets = ScriptableObject.CreateInstance<ColorPresets>();
            presets.colorMain = color;
            // The light and dark variants are the main colour moved halfway toward white and
            // halfway toward black.
            presets.colorLight = Color.Lerp(color, Color.white, 0.5f);
            presets.colorDark = Color.Lerp(color, Color.black, 0.5f);
            item.colorPreset = presets;

            GameObject root = Object.Instantiate(baseItem.prefab.Prefab, DroneItems.EnsureHolder().transform);
            root.name = assetName;
            foreach (MonoBehaviour mb in root.GetComponents<MonoBehaviour>())
                if (mb != null && strip(mb)) Object.DestroyImmediate(mb);
            if (tint) Tint(root, color);
            ItemAttributes attributes = root.GetComponent<ItemAttributes>();
            attributes.item = item;
            return (item, root, attributes);
        }

        private static void Tint(GameObject go, Color color)
        {
            // Inactive children are included. Only mesh and skinned-mesh renderers are tinted, so
            // particle and line renderers keep their colours.
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
            {
                if (!(r is MeshRenderer || r is SkinnedMeshRenderer)) continue;
                // Reading materials gives this renderer its own material copies, so other objects
                // that share the material are not tinted.
                foreach (Material m in r.materials)
                {
                    // Each colour moves 45% of the way toward the gear colour. _BaseColor is tried
                    // first, and _Color is used only when _BaseColor is absent.
                    if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", Color.Lerp(m.GetColor("_BaseColor"), color, 0.45f));
                    else if (m.HasProperty("_Color")) m.SetColor("_Color", Color.Lerp(m.color, color, 0.45f));
                }
            }
        }

        private static void Register(ItemAttributes attributes, string name)
        {
            Visuals.InventoryItemVisuals.Prepare(attributes.gameObject);
            // A refused registration is only logged. The remaining items still build.
            if (Items.RegisterItem(attributes) == null)
                Plugin.Log.LogWarning($"[Gear] REPOLib refused to register {name}.");
            else Plugin.Log.LogInfo($"[Gear] Registered {name}.");
        }

        private static void MakeOrb(Item baseItem, string name, string display, ShieldMode mode,
            float priceMin, float priceMax, Color color, string desc)
        {
            var (item, root, attributes) = Clone(baseItem, name, display, priceMin, priceMax, color, desc,
                mb => mb.GetType().Name.StartsWith("ItemOrb") && mb.GetType().Name != "ItemOrb", false);
            root.AddComponent<ItemHover>();
            ItemOrb orb = root.GetComponent<ItemOrb>();
            // The orb field acts on players only. Valuables, other objects and enemies are all
            // turned off.
            orb.targetPlayers = true;
            orb.targetValuables = orb.targetNonValuables = orb.targetEnemies = false;
            root.AddComponent<ShieldItem>().mode = mode;
            Visuals.ItemArt.Skin(root, mode == ShieldMode.DefenceOrb ? "defence" : "protection", true);
            Visuals.ItemAudio.Attach(root, mode == ShieldMode.DefenceOrb ? "defence" : "protection");
            Register(attributes, name);
        }

        private static void MakeGun(Item baseItem, string name, string display, GearKind kind,
            float priceMin, float priceMax, Color color, string desc)
        {
            var (item, root, attributes) = Clone(baseItem, name, display, priceMin, priceMax, color, desc,
                mb => mb.GetType().Name == "ItemGunTranq", true);

            ItemGun gun = root.GetComponent<ItemGun>();
            gun.numberOfBullets = 1; gun.gunRandomSpread = 0f;
            ItemBattery battery = root.GetComponent<ItemBattery>();
            // The shot code means: -2 uses the poison rule, -1 keeps the donor's whole shots, and
            // a positive value is a fixed count. For the net that is NetShots, raised to at least
            // 1.
            OneBarPerShot(gun, battery, name, kind == GearKind.Poison ? -2 : kind == GearKind.Net ? Mathf.Max(1, ModConfig.NetShots.Value) : -1);
            if (kind == GearKind.Net) gun.gunRecoilForce *= 0.6f;
            if (kind == GearKind.Sticky) { gun.gunRecoilForce = 0f; gun.cameraShakeMultiplier = 0.1f; gun.torqueMultiplier = 0.15f; }
            if (gun.bulletPrefab != null)
            {
                // The bullet prefab is cloned so that changing its hurt colliders does not change
                // the donor gun's shots.
                var clone = Object.Instantiate(gun.bulletPrefab, DroneItems.EnsureHolder().transform);
                clone.name = name + " Bullet";
                var hurts = clone.GetComponentsInChildren<HurtCollider>(true);
                for (int i = 0; i < hurts.Length; i++)
                {
                    HurtCollider h = hurts[i];
                    // Ice bullets deal no damage, stun or knockback through the collider.
                    if (kind == GearKind.Ice) { NoKnockback(h); h.enemyDamage = 0; h.enemyKill = false; h.enemyStun = false; h.playerLogic = false; h.playerDamage = 0; h.playerKill = false; }
                    if (kind == GearKind.Poison) PoisonBoltDamage.Configure(h, ModConfig.PoisonHitDamage.Value);
                    else if (kind == GearKind.Net) { h.playerLogic = false; h.playerDamage = 0; h.playerKill = false; h.enemyDamage = 0; h.enemyKill = false; h.enemyStun = false; NoKnockback(h); }
                    else if (kind == GearKind.Sticky) { h.playerLogic = h.physLogic = h.enemyLogic = false; h.playerKill = h.physDestroy = h.physHingeDestroy = h.enemyKill = false; h.playerDamage = 0; NoKnockback(h); h.enemyDamage = 0; h.enemyStun = false; }
                }
                gun.bulletPrefab = clone;
            }

            root.AddComponent<GearGun>().kind = kind;
            // The art and audio key is the kind name in lowercase, so GearKind.Net gives "net".
            Visuals.ItemArt.Weapon(root, kind.ToString().ToLowerInvariant());
            Visuals.ItemAudio.Attach(root, kind.ToString().ToLowerInvariant());
            Register(attributes, name);
        }

        // Custom guns keep the donor's whole shots per charge (or a fixed count) but spend
        // one battery bar per shot. Quantity rounds down and never promises an impossible shot.
        private static void OneBarPerShot(ItemGun gun, ItemBattery battery, string name, int shots)
        {
            if (gun == null || battery == null) return;
            // Works out how many shots the donor's battery settings gave per full charge.
            float donorShots = UtilityGearRules.ShotsPerCharge(gun.hasOneShot, gun.batteryDrainFullBar,
                gun.batteryDrainFullBars, battery.batteryBars, gun.batteryDrain);
            int whole = shots > 0 ? shots : shots == -2 ? UtilityGearRules.PoisonShots(donorShots)
                                                        : UtilityGearRules.WholeShots(donorShots);
            // With one bar per shot, the bar count equals the shot count. For example, NetShots 3
            // gives three bars and three nets.
            gun.batteryDrainFullBar = true;
            gun.batteryDrainFullBars = 1;
            // Raised to at least 1, so a charge always gives one shot.
            battery.batteryBars = Mathf.Max(1, whole);
            Plugin.Log.LogInfo($"[Gear] {name}: {battery.batteryBars} shot(s) per charge, one battery bar each (donor {donorShots:0.##}).");
        }

        private static void MakeStaff(Item baseItem, Item priceItem, Item beamItem)
        {
            // The price given here is 0 because it is replaced just below. Both the tranquilliser
            // and revolver behaviours are stripped from the handgun clone.
            var (item, root, attributes) = Clone(baseItem, "Item Gun Wizard Staff", "Wizard Staff", 0f, 0f,
                new Color(0.45f, 0.65f, 1f),
                $"A carved wand that throws chain lightning: {ModConfig.StaffDamage.Value} damage to the first monster within " +
                $"{ModConfig.StaffRange.Value:0.#} m, jumping to up to {Mathf.Max(1, ModConfig.StaffMaxTargets.Value)} monsters in total. " +
                $"{ModConfig.StaffCharges.Value} bolts per charge.",
                mb => { string n = mb.GetType().Name; return n == "ItemGunTranq" || n == "ItemGunRevolver"; }, false);
            // The revolver's price is copied as it is and is not halved. The fallback below is
            // also set after Clone, so it is not halved either.
            if (priceItem != null && priceItem.value != null) item.value = Object.Instantiate(priceItem.value);
            else
            {
                item.value.valueMin = 4500f;
                item.value.valueMax = 6000f;
                Plugin.Log.LogWarning("[Gear] Vanilla revolver not found; Wizard Staff uses a fallback price.");
            }

            ItemGun gun = root.GetComponent<ItemGun>();
            gun.numberOfBullets = 1; gun.gunRandomSpread = 0f;
            // The gun's range matches the staff range shown in the description.
            gun.gunRange = ModConfig.StaffRange.Value;
            gun.gunRecoilForce = 0f; gun.cameraShakeMultiplier = 0.35f;
            gun.batteryDrainFullBar = true; gun.batteryDrainFullBars = 1;
            // Each battery bar is one bolt, so StaffCharges sets the bolts per charge, with at
            // least 1.
            root.GetComponent<ItemBattery>().batteryBars = Mathf.Max(1, ModConfig.StaffCharges.Value);
            // Move the muzzle forward and reshape the handgun's grab colliders into a long, thin wand.
            if (gun.gunMuzzle != null) gun.gunMuzzle.localPosition = new Vector3(0f, -0.03f, 0.52f);
            // The collider children are found by name. If either is missing, that one keeps the
            // handgun's shape and a warning is logged.
            Transform colliders = root.transform.Find("Colliders");
            Transform collider = colliders != null ? colliders.Find("Semi Box Collider") : null;
            Transform raised = colliders != null ? colliders.Find("Semi Box Collider (1)") : null;
            if (collider != null)
            {
                collider.localPosition = new Vector3(0f, -0.03f, 0.2f);
                collider.localRotation = Quaternion.identity;
                collider.localScale = new Vector3(0.05f, 0.05f, 0.64f);
            }
            if (raised != null)
            {
                raised.localPosition = new Vector3(0f, -0.03f, -0.055f);
                raised.localRotation = Quaternion.identity;
                raised.localScale = new Vector3(0.06f, 0.06f, 0.14f);
            }
            if (collider == null || raised == null)
                Plugin.Log.LogWarning("[Gear] Handgun collider layout changed; Wizard Staff keeps the pistol's grab shape.");
            // Reuse the game's own lightning line material for the staff's beam.
            ItemGun laserSource = beamItem != null && beamItem.prefab != null && beamItem.prefab.Prefab != null
                ? beamItem.prefab.Prefab.GetComponent<ItemGun>() : null;
            // Looks first for the shockwave donor's bullet line, then the staff's own bullet line.
            // If neither has a LineRenderer, null is passed on.
            LineRenderer sharedLightning = laserSource != null && laserSource.bulletPrefab != null
                ? laserSource.bulletPrefab.GetComponentInChildren<LineRenderer>(true) : null;
            if (sharedLightning == null && gun.bulletPrefab != null)
                sharedLightning = gun.bulletPrefab.GetComponentInChildren<LineRenderer>(true);
            WizardStaff.UseNativeBeam(sharedLightning != null ? sharedLightning.sharedMaterial : null);
            root.AddComponent<GearGun>().kind = GearKind.Lightning;
            root.AddComponent<WizardStaff>();
            Visuals.ItemArt.Weapon(root, "staff");
            Visuals.ItemAudio.Attach(root, "lightning");
            Register(attributes, "Item Gun Wizard Staff");
        }

        /// <summary>
        /// Turns off every push, tumble and stun the collider would apply to players, physics
        /// objects and enemies.
        /// </summary>
        private static void NoKnockback(HurtCollider h)
        {
            h.playerHitForce = 0f; h.playerTumbleForce = 0f; h.playerTumbleTorque = 0f; h.playerTumbleTime = 0f; h.playerStunTime = 0f;
            h.physHitForce = 0f; h.physHitTorque = 0f; h.enemyHitForce = 0f; h.enemyHitTorque = 0f;
            h.enemyStun = false; h.enemyStunTime = 0f; h.horizontalVerticalHitForce = Vector2.zero;
        }

        private static void MakeDecoy(Item baseItem)
        {
            var (item, root, attributes) = Clone(baseItem, "Item Grenade Decoy", "Decoy Grenade", 1000f, 1300f, new Color(1f, 0.6f, 0.2f),
                "Once armed it lures nearby monsters to itself for a few seconds, then disappears.",
                mb => mb.GetType().Name.StartsWith("ItemGrenade") && mb.GetType().Name != "ItemGrenade", true);
            root.AddComponent<DecoyGrenade>();
            Visuals.ItemArt.Weapon(root, "decoy");
            Visuals.ItemAudio.Attach(root, "decoy");
            Register(attributes, "Item Grenade Decoy");
        }
    }

    internal sealed class GearGun : MonoBehaviour { public GearKind kind; }

    /// <summary>
    /// Keeps the grenade from going off while it is active. It lures monsters to its position until
    /// its time is up, then lets the fuse run out.
    /// </summary>
    internal sealed class DecoyGrenade : MonoBehaviour
    {
        /// <summary>
        /// A fuse long enough that the grenade's own timer does not fire while the decoy is held or
        /// luring.
        /// </summary>
        private const float HeldFuse = 9999f;

        private ItemGrenade _grenade;
        /// <summary>
        /// -1 means not armed. From 0 upward it counts the seconds spent luring.
        /// </summary>
        private float _armedFor = -1f;
        private float _ping;

        private void Start()
        {
            _grenade = GetComponent<ItemGrenade>();
            if (_grenade == null) return;
            _grenade.tickTime = HeldFuse;
            // A new empty event replaces the donor's detonation listeners, so detonating runs none
            // of them.
            _grenade.onDetonate = new UnityEngine.Events.UnityEvent();
        }

        // Only the host (or singleplayer) arms and ticks each grenade.
        private void Update()
        {
            if (_grenade == null || !SemiFunc.IsMasterClientOrSingleplayer()) return;
            // When the grenade is inactive, the lure timer and the held fuse are reset, so the
            // next arming starts fresh.
            if (!_grenade.isActive)
            {
                _armedFor = -1f;
                _grenade.tickTime = HeldFuse;
                return;
            }
            if (_armedFor < 0f) _armedFor = 0f;

            // Duration and lure radius follow the level of the player who armed the grenade.
            int carried = Skills.SkillEffects.Level(_grenade.activatorPlayerAvatar, "IHM_ST_DecoyGrenade");
            // For example, DecoySeconds 5 with skill level 2 gives 7 seconds of luring.
            float duration = ModConfig.DecoySeconds.Value + carried;
            // Once the time is used up, the method stops here. tickTime was already set to 0 on
            // the frame the limit was reached.
            if (_armedFor >= duration) return;
            _armedFor += Time.deltaTime;

            _ping -= Time.deltaTime;
            if (_ping <= 0f)
            {
                // Pings every 0.4 seconds instead of every frame. The radius is 40 times the
                // skill's grenade-radius factor.
                _ping = 0.4f;
                EnemyDirector.instance.SetInvestigate(transform.position, 40f * Skills.PerkRules.GrenadeRadius(carried), false);
            }
            // A zero tickTime lets the grenade's own countdown finish at once.
            if (_armedFor >= duration) _grenade.tickTime = 0f;
        }
    }
}
