/*
 * Builds a buyable flamethrower cart item by cloning a vanilla battery item asset and prefab, then
 * rebuilding its contents around a three-part turret model and a scaled copy of a vehicle's
 * storage box. Build drives everything in one pass, and the order matters. It removes the cannon
 * behaviours first. It reads the collider layer, visual layer and material template before the
 * donor's children are destroyed. It builds the model before the light setup looks it up by name.
 * Any exception inside Build is caught and logged, and the item is then not registered.
 */
using System;
using System.Collections.Generic;
using IncreaseHardMod.Drones;
using IncreaseHardMod.Visuals;
using UnityEngine;

namespace IncreaseHardMod.Gear
{
    // Builds the Flamethrower C.A.R.T.: a turret mounted on a colorized copy of a vanilla battery item,
    // with a copy of the Hauler's loot box standing on a platform behind it.
    //
    // Both halves are cloned from vanilla templates: the stock battery item supplies the battery, lights,
    // volume and toggle; the stock Hauler supplies the storage box.
    internal static class FlameCartItem
    {
        /// <summary>
        /// Used as both the Item asset name and the prefab GameObject name, and shown in the
        /// registration log messages.
        /// </summary>
        public const string AssetName = "Item Cart Flamethrower";

        /// <summary>
        /// TurretMount is in item-root space. HeadPivot is local to the turret, because the head
        /// object is parented under the turret, so any turning of the turret carries the head with
        /// it.
        /// </summary>
        private static readonly Vector3 TurretMount = new Vector3(0f, 0.244f, 0.3f);
        private static readonly Vector3 HeadPivot = new Vector3(0f, 0.54f, 0.02f);
        // nozzle port in head-local space (tip of the gun head)
        internal static readonly Vector3 NozzleLocal = new Vector3(0f, 0.05f, 0.74f);

        /// <summary>
        /// BoxMount places the storage copy and also anchors the storage wall colliders and the
        /// handle zone, so moving it moves all three together.
        /// </summary>
        private static readonly Vector3 BoxMount = new Vector3(0f, 0.215f, -0.3f);
        private const float BoxScale = 0.9f;
        /// <summary>
        /// Walls sit at plus or minus StorageHalf and are 0.67 long, which is twice StorageHalf, so
        /// the four walls meet at the corners.
        /// </summary>
        private const float StorageHalf = 0.335f;   // footprint of the scaled box
        private const float StorageHeight = 0.36f;

        /// <summary>
        /// Matched against the simple runtime type name, without namespace, in StripCannon.
        /// </summary>
        private static readonly string[] StripTypes =
        {
            "ItemCartCannon", "ItemCartCannonMain", "PhysGrabObjectGrabArea"
        };

        private const string GrabTag = "Phys Grab Object";

        internal static void Build()
        {
            // When the config switch is off, nothing is cloned or registered.
            if (!ModConfig.FlameCartEnabled.Value) return;
            try
            {
                var items = StatsManager.instance.itemDictionary;
                Item donor = FindDonor(items);
                if (donor == null)
                {
                    Plugin.Log.LogWarning("[Flame] No vanilla battery item (C.A.R.T. Cannon) to build on; Flamethrower C.A.R.T. disabled.");
                    return;
                }
                ItemVehicle haulerBox = FindHaulerBox(items);
                if (haulerBox == null)
                {
                    Plugin.Log.LogWarning("[Flame] Vanilla Hauler storage box not found; Flamethrower C.A.R.T. disabled.");
                    return;
                }
                foreach (var part in new[] { "flamethrower_base", "flamethrower_turret", "flamethrower_head" })
                    ItemArt.LoadModel(part);

                var item = UnityEngine.Object.Instantiate(donor);
                item.name = AssetName;
                item.itemName = "Flamethrower C.A.R.T.";
                item.itemNameLocalized = null;
                item.itemType = (SemiFunc.itemType)13;
                item.description =
                    "A wheeled flamethrower turret with a loot box on the back (the Hauler's storage). Grab the red hand " +
                    "on the back of the box to push it like a C.A.R.T.; press E to toggle a flame that burns monsters " +
                    "where you aim; drop loot onto the box to store it.";
                item.maxAmount = 2;
                item.maxAmountInShop = 1;
                item.maxPurchase = false;
                item.minPlayerCount = 1;
                item.value = UnityEngine.Object.Instantiate(donor.value);
                var haulerItem = haulerBox.GetComponent<ItemAttributes>()?.item;
                // If the Hauler has no ItemAttributes or item, a fixed volume enum value is used
                // instead.
                item.itemVolume = haulerItem != null ? haulerItem.itemVolume : (SemiFunc.itemVolume)9;

                // The floor is at least 1 and the ceiling at least the floor, each multiplied by
                // 250. For example, a min of 0 and a max of 3 give 250 to 750, and a min of 4 with
                // a max of 2 gives 1000 to 1000.
                int floorK = Mathf.Max(1, ModConfig.FlameCartPriceMinK.Value);
                int ceilK = Mathf.Max(floorK, ModConfig.FlameCartPriceMaxK.Value);
                item.value.valueMin = floorK * 250f;
                item.value.valueMax = ceilK * 250f;

                var colors = ScriptableObject.CreateInstance<ColorPresets>();
                colors.colorMain = new Color(1f, 0.45f, 0.1f);
                colors.colorLight = new Color(1f, 0.75f, 0.35f);
                colors.colorDark = new Color(0.55f, 0.2f, 0.05f);
                item.colorPreset = colors;

                // The prefab clone is parented under the shared holder and its ItemAttributes is
                // pointed at the new Item, so the registration at the end reads the cloned asset.
                var go = UnityEngine.Object.Instantiate(donor.prefab.Prefab, DroneItems.EnsureHolder().transform);
                go.name = AssetName;
                go.GetComponent<ItemAttributes>().item = item;
                GrabMarker.LogNativeCandidates(go);
                StripCannon(go);

                var battery = go.GetComponent<ItemBattery>();
                // These three lookups must run before RemoveDonorChildren, which can destroy the
                // "Mesh" child and the renderers they inspect. A missing material throws into the
                // outer catch.
                int layer = ColliderLayer(go);
                Material template = ItemArt.FresnelMaterialDonor(go.transform.Find("Mesh"));
                if (template == null) throw new InvalidOperationException("No albedo-capable material for the model");
                int visualLayer = VisualLayer(go);

                RemoveDonorChildren(go, battery);
                // Includes inactive volumes, so every kept volume reports the Hauler's volume.
                foreach (var volume in go.GetComponentsInChildren<ItemVolume>(true))
                    volume.itemVolume = item.itemVolume;

                var (turret, head) = BuildModel(go, template, visualLayer);
                AddColliders(go, layer);

                var box = AddStorage(go, haulerBox, BoxMount, BoxScale, ModConfig.FlameCartValueCap.Value);
                GrabMarker.AttachToBoxBack(box.transform, visualLayer);
                AddHandle(go);
                go.AddComponent<FlameCartGrabState>();
                AddIconCamera(go, haulerBox);

                // The item lights glow only on the fresnel-capable parts of the new model.
                var lit = new List<MeshRenderer>();
                // Finds the container created by BuildModel by name. If that name changes, this
                // lookup throws and the outer handler aborts the build.
                foreach (var mr in go.transform.Find("IHM Flame Visual").GetComponentsInChildren<MeshRenderer>(true))
                    if (ItemArt.HasFresnel(mr.sharedMaterial)) lit.Add(mr);
                if (lit.Count == 0)
                    Plugin.Log.LogWarning($"[Flame] No fresnel-capable material ({template.shader.name}); idle item glow disabled.");
                foreach (var light in go.GetComponentsInChildren<ItemLight>(true))
                    light.meshRenderers = lit;

                // Ensures at least 4 bars and turns off passive drain, while leaving charging
                // allowed.
                battery.batteryBars = Mathf.Max(4, battery.batteryBars);
                battery.hasBatteryVisuals = true;
                battery.upOffset = 1.45f;           // clear the mounted box, which sits above the chassis
                battery.autoDrain = false;
                battery.batteryDrainRate = 0f;
                battery.isUnchargable = false;
                // Moves the battery display to the raised offset, when the donor has one.
                if (battery.batteryTransform != null)
                    battery.batteryTransform.localPosition = Vector3.up * battery.upOffset;

                var toggle = go.GetComponent<ItemToggle>();
                toggle.playSound = false;           // flame sound follows jet level itself
                toggle.toggleState = false;

                var flame = go.AddComponent<FlameCart>();
                flame.turret = turret;
                flame.head = head;
                flame.storage = box;
                flame.nativeFlames = AddNativeFlames(go, head);
                // NativeFireMaterial is static and only filled while null. If the Hauler has no
                // matching material it stays null, and a later Build searches again.
                if (FlameCart.NativeFireMaterial is null) FlameCart.NativeFireMaterial = FindFireMaterial(haulerBox.gameObject);
                if (flame.nativeFlames == null)
                    Plugin.Log.LogWarning("[Flame] Native flamethrower effect unavailable; using the fallback particle jet.");

                InventoryItemVisuals.Prepare(go);

                // A null result from REPOLib means the item was refused. On success the limit
                // prints in thousands, so a limit of 45000 shows as "$45K".
                if (REPOLib.Modules.Items.RegisterItem(go.GetComponent<ItemAttributes>()) is null)
                    Plugin.Log.LogWarning($"[Flame] REPOLib refused to register {AssetName}.");
                else
                    Plugin.Log.LogInfo($"[Flame] Registered {AssetName} (base: {donor.name}, storage: Hauler box, limit ${box.valueLimit / 1000f:0.#}K).");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"[Flame] Failed to build the Flamethrower C.A.R.T.: {ex}");
            }
        }

        // A vanilla battery item: a grabbable, toggleable non-cart, non-vehicle item whose battery carries
        // visuals. The stock C.A.R.T. Cannon is preferred; otherwise the first usable non-equippable item
        // in name order.
        private static Item FindDonor(Dictionary<string, Item> items)
        {
            // An item qualifies only if its prefab exists, is neither a cart nor a vehicle, has
            // both a toggle and a grab object, and has a battery whose display subtree (including
            // inactive parts) holds a BatteryVisualLogic.
            static bool Usable(Item item)
            {
                var prefab = item?.prefab?.Prefab;
                if (prefab == null) return false;
                if (prefab.GetComponent<PhysGrabCart>() != null || prefab.GetComponent<ItemVehicle>() != null) return false;
                if (prefab.GetComponent<ItemToggle>() == null || prefab.GetComponent<PhysGrabObject>() == null) return false;
                var battery = prefab.GetComponent<ItemBattery>();
                return battery != null && battery.batteryTransform != null
                    && battery.batteryTransform.GetComponentInChildren<BatteryVisualLogic>(true) != null;
            }

            // The preferred key is taken as soon as it passes Usable. The equippable check below
            // applies only to the fallback search.
            if (items.TryGetValue("Item Cart Cannon", out var cannon) && Usable(cannon)) return cannon;

            // Ordinal sorting makes the fallback choice the same on every run, whatever the
            // dictionary's enumeration order.
            var names = new List<string>(items.Keys);
            names.Sort(StringComparer.Ordinal);
            foreach (var name in names)
            {
                if (!Usable(items[name])) continue;
                var prefab = items[name].prefab.Prefab;
                if (prefab.GetComponent<ItemEquippable>() != null) continue;
                return items[name];
            }
            return null;
        }

        // The Hauler is preferred; otherwise the first vehicle item in name order that carries a storage
        // box with a box checker.
        internal static ItemVehicle FindHaulerBox(Dictionary<string, Item> items)
        {
            // Tries the Hauler's key first, then falls back to the first qualifying vehicle in
            // ordinal name order. It returns null when none qualifies.
            if (items.TryGetValue("Item Vehicle Semiscooter", out var hauler) && IsRegisteredStorage(hauler, out var box))
                return box;

            var names = new List<string>(items.Keys);
            names.Sort(StringComparer.Ordinal);
            foreach (var name in names)
                if (IsRegisteredStorage(items[name], out box)) return box;
            return null;
        }

        private static void StripCannon(GameObject go)
        {
            // Each listed name gets a fresh component scan. Null entries in the component array
            // are skipped.
            foreach (var name in StripTypes)
            {
                foreach (var mb in go.GetComponents<MonoBehaviour>())
                    if (mb != null && mb.GetType().Name == name) UnityEngine.Object.DestroyImmediate(mb);
            }
            // A verification pass runs after the removals. Any listed behaviour still present
            // throws, so Build stops instead of shipping a half-stripped cannon.
            foreach (var mb in go.GetComponents<MonoBehaviour>())
                if (mb != null && Array.IndexOf(StripTypes, mb.GetType().Name) >= 0)
                    throw new InvalidOperationException("Could not remove " + mb.GetType().Name);
        }

        // Layer of the donor's grab colliders (a child mesh, not the item root).
        private static int ColliderLayer(GameObject go)
        {
            // Searches inactive children too, and falls back to the root's layer when no grab
            // collider exists.
            var pgCollider = go.GetComponentInChildren<PhysGrabObjectCollider>(true);
            return pgCollider != null ? pgCollider.gameObject.layer : go.layer;
        }

        private static int VisualLayer(GameObject go)
        {
            // Takes the layer of the first renderer, in hierarchy order with the root first, whose
            // object has no collider. It falls back to the root layer.
            foreach (var mr in go.GetComponentsInChildren<MeshRenderer>(true))
                if (mr.GetComponent<Collider>() == null) return mr.gameObject.layer;
            return go.layer;
        }

        // Everything the donor had that we don't reuse: children other than the battery, item volumes,
        // item lights and lone audio sources.
        private static void RemoveDonorChildren(GameObject go, ItemBattery battery)
        {
            // Children are collected first and destroyed afterwards, because destroying them while
            // iterating the transform would disturb the enumeration.
            var doomed = new List<GameObject>();
            foreach (Transform child in go.transform)
            {
                // Only direct children are checked. A child is kept when it is the battery display
                // or one of its ancestors, so the whole battery branch survives.
                bool keep = battery.batteryTransform != null
                    && (child == battery.batteryTransform || battery.batteryTransform.IsChildOf(child));
                keep |= child.GetComponent<ItemVolume>() != null;
                keep |= child.GetComponent<ItemLight>() != null;
                // An audio-only child, with no renderer, is kept only if it has no children of its
                // own.
                if (!keep && child.GetComponent<AudioSource>() != null && child.GetComponent<Renderer>() == null)
                    keep = child.childCount == 0;   // lone audio source
                if (!keep) doomed.Add(child.gameObject);
            }
            foreach (var child in doomed) UnityEngine.Object.DestroyImmediate(child);
        }

        private static (Transform turret, Transform head) BuildModel(GameObject go, Material template, int layer)
        {
            // Hierarchy: visual holds the base mesh and the turret, the turret holds its mesh and
            // the head, and the head holds its mesh. Each mesh is reparented with local values
            // kept, so its offsets stay relative to its new parent.
            var visual = new GameObject("IHM Flame Visual") { layer = layer }.transform;
            visual.SetParent(go.transform, false);

            var baseTf = ItemArt.AttachStatic(go, "flamethrower_base", template, layer);
            baseTf.SetParent(visual, false);

            var turret = new GameObject("IHM Flame Turret") { layer = layer }.transform;
            turret.SetParent(visual, false);
            turret.localPosition = TurretMount;
            var turretTf = ItemArt.AttachStatic(go, "flamethrower_turret", template, layer);
            turretTf.SetParent(turret, false);

            var head = new GameObject("IHM Flame Head") { layer = layer }.transform;
            head.SetParent(turret, false);
            head.localPosition = HeadPivot;
            var headTf = ItemArt.AttachStatic(go, "flamethrower_head", template, layer);
            headTf.SetParent(head, false);

            return (turret, head);
        }

        // Box colliders that match the new model, plus walls around the loot area.
        private static void AddColliders(GameObject go, int layer)
        {
            // Every collider goes under one holder on the donor's grab-collider layer, built
            // through Box so each carries the grab components and tag.
            var holder = new GameObject("IHM Flame Colliders") { layer = layer }.transform;
            holder.SetParent(go.transform, false);

            Box(holder, "Chassis", new Vector3(0f, 0.115f, -0.02f), new Vector3(0.8f, 0.21f, 1.3f), layer);
            Box(holder, "Control box", new Vector3(0.24f, 0.29f, 0.47f), new Vector3(0.17f, 0.14f, 0.15f), layer);
            Box(holder, "Arm", new Vector3(0f, 0.5f, 0.28f), new Vector3(0.26f, 0.5f, 0.24f), layer);
            Box(holder, "Gun head", new Vector3(0f, 0.83f, 0.62f), new Vector3(0.3f, 0.2f, 0.62f), layer);
            Box(holder, "Fuel tanks", new Vector3(0f, 1f, 0.17f), new Vector3(0.36f, 0.26f, 0.3f), layer);

            // pull the pivot down into the wheelbase so the cart rides/turns flat
            var com = new GameObject("Center of Mass").transform;
            // Only a transform is created here, with no collider and with the default layer.
            com.SetParent(go.transform, false);
            com.localPosition = new Vector3(0f, 0.12f, -0.02f);

            // Walls around the loot area.
            float wallY = BoxMount.y + 0.18f;
            float wallZ = BoxMount.z;
            Box(holder, "Storage wall L", new Vector3(-StorageHalf, wallY, wallZ), new Vector3(0.03f, StorageHeight, 0.67f), layer);
            Box(holder, "Storage wall R", new Vector3(StorageHalf, wallY, wallZ), new Vector3(0.03f, StorageHeight, 0.67f), layer);
            // The back and front walls sit at -0.3 minus or plus 0.335, which is -0.635 and 0.035.
            Box(holder, "Storage wall back", new Vector3(0f, wallY, wallZ - StorageHalf), new Vector3(0.67f, StorageHeight, 0.03f), layer);
            Box(holder, "Storage wall front", new Vector3(0f, wallY, wallZ + StorageHalf), new Vector3(0.67f, StorageHeight, 0.03f), layer);
        }

        // The pullable red hand on the box's back wall.
        private static void AddHandle(GameObject go)
        {
            // grabZ is -0.3 - 0.335 = -0.635, the plane of the back storage wall. The grab point
            // sits 0.04 behind it at y 0.485.
            float grabZ = BoxMount.z - StorageHalf;
            var point = new GameObject("IHM Handle Point").transform;
            point.SetParent(go.transform, false);
            point.localPosition = new Vector3(0f, BoxMount.y + 0.27f, grabZ - 0.04f);
            var handle = go.AddComponent<FlameCartHandle>();
            handle.handlePoint = point;
            // The zone center is 0.395 high and 0.03 behind the back wall. Its size works out to
            // 0.77 by 0.48 by 0.22.
            handle.zoneCenter = new Vector3(0f, BoxMount.y + 0.18f, grabZ - 0.03f);
            // wider left/right than deep (X x Y x Z): a sloppy grab left or right still counts.
            handle.zoneSize = new Vector3(StorageHalf * 2f + 0.1f, 0.16f * 3f, 0.22f);
        }

        /// <summary>
        /// Each box gets a BoxCollider, the grab-collider components with gizmos off, and the grab
        /// tag that MakeBoxGrabbable also checks for.
        /// </summary>
        private static void Box(Transform parent, string name, Vector3 center, Vector3 size, int layer)
        {
            var box = new GameObject(name) { layer = layer };
            box.transform.SetParent(parent, false);
            box.transform.localPosition = center;
            box.AddComponent<BoxCollider>().size = size;
            box.AddComponent<PhysGrabObjectBoxCollider>().drawGizmos = false;
            box.AddComponent<PhysGrabObjectCollider>();
            box.tag = GrabTag;
        }

        // Every solid collider of the storage box becomes a grab surface.
        private static void MakeBoxGrabbable(ItemValuableBox box)
        {
            // Trigger colliders are skipped. The count covers tag changes only, but a missing
            // PhysGrabObjectCollider is added to every solid collider, whatever its tag was.
            int converted = 0;
            foreach (var col in box.GetComponentsInChildren<Collider>(true))
            {
                if (col.isTrigger) continue;
                if (!col.CompareTag(GrabTag))
                {
                    col.gameObject.tag = GrabTag;
                    converted++;
                }
                if (col.GetComponent<PhysGrabObjectCollider>() == null)
                    col.gameObject.AddComponent<PhysGrabObjectCollider>();
            }
            if (converted > 0)
                Plugin.Log.LogInfo($"[Flame] Storage box: {converted} solid collider(s) made grab surfaces.");
        }

        // Clones the vehicle's valuable box onto the item, places and scales it, applies the value cap,
        // hides its door and railing meshes and makes its solid colliders grab surfaces.
        internal static ItemValuableBox AddStorage(GameObject go, ItemVehicle hauler, Vector3 mount, float scale, int cap)
        {
            // Instantiated under the item with local values kept and then forced active, since the
            // vehicle's box object may be inactive.
            var copy = UnityEngine.Object.Instantiate(hauler.valuableBox.gameObject, go.transform, false);
            copy.name = "Item Valuable Box";
            copy.SetActive(true);
            copy.transform.localPosition = mount;
            copy.transform.localRotation = Quaternion.identity;
            copy.transform.localScale = Vector3.one * scale;

            var box = copy.GetComponent<ItemValuableBox>();
            // A cap of zero or less keeps the limit the cloned box already had.
            if (cap > 0) box.valueLimit = cap;

            // Door meshes are matched by substring and the railing by exact name. Only the
            // renderers are disabled, so their colliders remain and are made grab surfaces next.
            foreach (var mr in copy.GetComponentsInChildren<MeshRenderer>(true))
                if (mr.name.Contains("Item Valuable Box Door") || mr.name == "Railing")
                    mr.enabled = false;

            MakeBoxGrabbable(box);
            return box;
        }

        // The game's flamethrower effect, cloned from the flamethrower valuable onto the gun head with its
        // damage and colliders removed; combat control stays with FlameCart.
        private static SemiZuperFlames AddNativeFlames(GameObject go, Transform head)
        {
            try
            {
                // If the effect prefab or its SemiZuperFlames component is missing, this returns
                // null and Build logs that the fallback jet is used.
                var donorGo = Resources.Load<GameObject>("Valuables/04 Big/Valuable Arctic Flamethrower");
                var donor = donorGo != null ? donorGo.GetComponentInChildren<SemiZuperFlames>(true) : null;
                if (donor == null) return null;

                var copy = UnityEngine.Object.Instantiate(donor.gameObject, head, false);
                copy.name = "IHM Native Flames";
                copy.transform.localPosition = NozzleLocal;
                copy.transform.localRotation = Quaternion.identity;
                copy.transform.localScale = Vector3.one;

                // Damage components go first, then every remaining collider, so the copied effect
                // is visual only.
                foreach (var gasp in copy.GetComponentsInChildren<EnemySlowMouthParticlePukeCollision>(true))
                    UnityEngine.Object.DestroyImmediate(gasp);
                foreach (var hurt in copy.GetComponentsInChildren<HurtCollider>(true))
                    UnityEngine.Object.DestroyImmediate(hurt);
                foreach (var col in copy.GetComponentsInChildren<Collider>(true))
                    UnityEngine.Object.DestroyImmediate(col);

                // stretch is the configured range over 6, clamped to 0.6 to 2. A range of 9 gives
                // 1.5, and a range of 15 gives 2.
                float stretch = Mathf.Clamp(ModConfig.FlameRange.Value / 6f, 0.6f, 2f);
                var flames = copy.GetComponent<SemiZuperFlames>();
                foreach (var ps in copy.GetComponentsInChildren<ParticleSystem>(true))
                {
                    var main = ps.main;
                    main.playOnAwake = false;
                    // Every particle system is stopped, cleared and set not to play on awake, and
                    // the light is turned off, so the copy shows nothing until something starts
                    // it.
                    ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                }
                if (flames.flameLight != null) flames.flameLight.enabled = false;

                // Stretch the jet to the configured flame range.
                foreach (var ps in flames.pukeParticles)
                {
                    if (ps == null) continue;
                    var main = ps.main;
                    // Raising the start speed lengthens how far particles travel before their
                    // lifetime ends.
                    main.startSpeedMultiplier *= stretch;

                    // Particles collide with the world only, not with grabbable objects or players.
                    var collision = ps.collision;
                    // The mask is only rewritten where collision is already on. It is the
                    // vision-obstruct mask minus the four listed layers.
                    if (collision.enabled)
                        collision.collidesWith = SemiFunc.LayerMaskGetVisionObstruct()
                            & ~LayerMask.GetMask("PhysGrabObject", "PhysGrabObjectCart", "PhysGrabObjectHinge", "Player");
                }
                return flames;
            }
            catch (Exception ex)
            {
                // Any exception during the copy leads to a warning and a null result. Build then
                // goes on without the native effect.
                Plugin.Log.LogWarning("[Flame] Could not copy the native flamethrower effect: " + ex.Message);
                return null;
            }
        }

        // The first particle material under root whose name contains "Animated Fire".
        private static Material FindFireMaterial(GameObject root)
        {
            // Looks through inactive renderers too. The name match ignores case.
            foreach (var r in root.GetComponentsInChildren<ParticleSystemRenderer>(true))
                if (r.sharedMaterial != null && r.sharedMaterial.name.IndexOf("Animated Fire", StringComparison.OrdinalIgnoreCase) >= 0)
                    return r.sharedMaterial;
            return null;
        }

        // Copies the vehicle's icon camera when the item has none of its own.
        private static void AddIconCamera(GameObject go, ItemVehicle hauler)
        {
            // Nothing is copied if the item already has an icon maker or the vehicle has none. The
            // copy takes the vehicle's local pose, applied under the item root.
            if (go.GetComponentInChildren<SemiIconMaker>(true) != null) return;
            var donor = hauler.GetComponentInChildren<SemiIconMaker>(true);
            if (donor == null) return;
            var copy = UnityEngine.Object.Instantiate(donor.gameObject, go.transform, false);
            copy.name = donor.gameObject.name;
            copy.transform.localPosition = donor.transform.localPosition;
            copy.transform.localRotation = donor.transform.localRotation;
        }

        // A vehicle item whose prefab carries a valuable box with a box checker.
        internal static bool IsRegisteredStorage(Item item, out ItemVehicle vehicle)
        {
            // The null-safe chain yields a null vehicle for a missing item or prefab. Success
            // needs the box and its checker to be set.
            vehicle = item?.prefab?.Prefab != null ? item.prefab.Prefab.GetComponent<ItemVehicle>() : null;
            return vehicle != null && vehicle.valuableBox != null && vehicle.valuableBox.boxChecker != null;
        }
    }
}
