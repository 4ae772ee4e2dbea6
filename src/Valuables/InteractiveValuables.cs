/*
 * Builds extra valuables at run start by cloning one vanilla valuable prefab as a "donor",
 * stripping its geometry and colliders, and dressing the clone with catalog visuals, physics,
 * colliders and behaviour components. A high-priority postfix on RunManager.Awake binds the
 * config, picks the donor, and calls Make for each catalog or ritual entry. Make registers ambient
 * entries with REPOLib spawn pools, and ritual-only entries as plain network prefabs that
 * RitualPrefab later looks up by the same path. The Registered set is shared state that keeps
 * repeated calls from building a key twice. LiquidFlow holds the tilt-driven math that moves a
 * 0..1 liquid fraction between two chambers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using IncreaseHardMod.Drones;
using IncreaseHardMod.Visuals;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;

namespace IncreaseHardMod.Valuables
{
    internal static class InteractiveValuables
    {
        /// <summary>
        /// Bound once through ??= on the first Awake and then reused; the range keeps a full
        /// transfer between 12 and 120 seconds, default 32.
        /// </summary>
        internal static ConfigEntry<float> FlowSeconds;
        /// <summary>
        /// Keys are added only after a successful registration, so a key that failed can be tried
        /// again on a later call.
        /// </summary>
        private static readonly HashSet<string> Registered = new HashSet<string>();

        [HarmonyPatch(typeof(RunManager), "Awake")]
        private static class Register
        {
            [HarmonyPostfix]
            [HarmonyPriority(Priority.High)]
            private static void Postfix(RunManager __instance)
            {
                try
                {
                    // Without the plugin instance there is no config to bind, so nothing is
                    // registered.
                    if (!Plugin.Instance) return;
                    var config = Plugin.Instance.Config;
                    bool ambient = config.Bind("Valuable Collection", "InteractiveValuables", true, "Add the custom valuable collection as collectible loot.").Value;
                    // The acceptable range is enforced by BepInEx on the stored value.
                    FlowSeconds ??= config.Bind("Valuable Collection", "WaterWatchFlowSeconds", 32f, new ConfigDescription("Seconds for a full liquid transfer.", new AcceptableValueRange<float>(12f, 120f)));
                    // A missing donor aborts everything, because every valuable is cloned from it.
                    var donor = FindDonor(__instance);
                    if (!donor)
                    {
                        Plugin.Log.LogWarning("[Valuables] No safe inert donor was found; interactive valuables were not registered.");
                        return;
                    }
                    if (ambient) CollectionSpawnPools.Prepare(__instance);
                    // With ambient loot disabled, collection entries are still built when the
                    // ritual needs them, but only as ritual-only network prefabs (ambient false
                    // means no spawn pools).
                    foreach (var entry in CollectionCatalog.Entries)
                        if (ambient || RitualLoot.RequiredFromCollection(entry.Key)) Make(donor, entry, ambient);
                    // Ritual-only entries never get spawn pools, whatever the ambient setting.
                    foreach (var entry in RitualLoot.RitualOnly) Make(donor, entry, false);
                }
                catch (Exception exception) { Plugin.Log.LogError("[Valuables] Interactive valuable initialization stopped: " + exception); }
            }
        }

        /// <summary>
        /// Returns the first qualifying prefab by ordinal name, or null when none passes the
        /// filters; sorting makes the choice independent of level and preset order.
        /// </summary>
        private static ValuableObject FindDonor(RunManager run)
        {
            var candidates = new Dictionary<string, ValuableObject>(StringComparer.Ordinal);
            foreach (var level in run.levels)
                foreach (var preset in level.ValuablePresets)
                    foreach (var reference in preset.tiny.Concat(preset.small).Concat(preset.medium))
                    {
                        var prefab = reference?.Prefab;
                        var valuable = prefab ? prefab.GetComponent<ValuableObject>() : null;
                        // All four presets are required because Make copies each of them from the
                        // donor.
                        if (!valuable || !valuable.valuePreset || !valuable.physAttributePreset || !valuable.durabilityPreset || !valuable.audioPreset) continue;
                        var name = prefab.name.ToLowerInvariant();
                        if (!(name.Contains("vase") || name.Contains("book") || name.Contains("bowl") || name.Contains("plate"))) continue;
                        // Skips prefabs with item attributes, hurt colliders (inactive children
                        // included), or any extra component whose type name starts with
                        // "Valuable", so the clone carries no inherited special behaviour.
                        if (prefab.GetComponent<ItemAttributes>()) continue;
                        if (prefab.GetComponentsInChildren<HurtCollider>(true).Length != 0) continue;
                        if (prefab.GetComponents<MonoBehaviour>().Any(m => m && !(m is ValuableObject) && m.GetType().Name.StartsWith("Valuable", StringComparison.Ordinal))) continue;
                        // Keying by prefab name removes duplicates when several levels list the
                        // same prefab.
                        candidates[prefab.name] = valuable;
                    }
            return candidates.OrderBy(pair => pair.Key, StringComparer.Ordinal).Select(pair => pair.Value).FirstOrDefault();
        }

        private static void Make(ValuableObject donor, CollectionEntry entry, bool ambient = false)
        {
            // The skeleton's root body takes the entry's total mass instead of Mass; other keys
            // use Mass as it stands.
            string key = entry.Key; float physicalMass = entry.Mass;
            if (key == "skeleton") physicalMass = CollectionCatalog.TotalMass(entry);
            var type = key == "cannon" || key == "bomb" || key == "skeleton" ? ValuableVolume.Type.Big
                : key == "centrifuge" || key == "monoblock_pc" ? ValuableVolume.Type.Medium : ValuableVolume.Type.Small;
            if (Registered.Contains(key)) return;
            GameObject root = null;
            try
            {
                // Only ambient entries ask for spawn pools, and pools being null later selects the
                // ritual-only registration path.
                var pools = ambient ? CollectionSpawnPools.For(entry) : null;
                ValuableVisuals.Load(key);
                // The clone is parented under the shared holder object and then given a zeroed
                // local pose and the key's scale.
                root = UnityEngine.Object.Instantiate(donor.gameObject, DroneItems.EnsureHolder().transform);
                root.name = PrefabName(key);
                root.transform.localPosition = Vector3.zero; root.transform.localRotation = Quaternion.identity;
                root.transform.localScale = Vector3.one * ValuableLayout.Scale(key);
                Material homeMaterial = null;
                var renderers = root.GetComponentsInChildren<Renderer>(true);
                // ??= keeps the first material, in renderer order, that has any of the three base
                // texture properties; it is handed to the visuals as homeMaterial.
                foreach (var renderer in renderers) homeMaterial ??= renderer.sharedMaterials.FirstOrDefault(material => material && (material.HasProperty("_BaseTexture") || material.HasProperty("_BaseMap") || material.HasProperty("_MainTex")));
                DonorVisuals.RemoveGeometry(renderers);
                // DestroyImmediate removes the donor's collision at once instead of at frame end,
                // so only colliders built below remain on the prefab.
                foreach (var collider in root.GetComponentsInChildren<PhysGrabObjectCollider>(true)) UnityEngine.Object.DestroyImmediate(collider);
                foreach (var collider in root.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(collider);
                var value = root.GetComponent<ValuableObject>(); value.volumeType = type; value.audioPreset = ValuableFoley.Preset(key, donor.audioPreset);
                // Presets are instantiated as copies so changing value range, durability and mass
                // does not alter the donor's shared assets.
                value.valuePreset = UnityEngine.Object.Instantiate(donor.valuePreset); value.valuePreset.valueMin = entry.Min; value.valuePreset.valueMax = entry.Max;
                value.durabilityPreset = UnityEngine.Object.Instantiate(donor.durabilityPreset);
                var durability = CollectionCatalog.DurabilityFor(entry.Fragility);
                value.durabilityPreset.fragility = durability.Fragility; value.durabilityPreset.durability = durability.Durability;
                value.physAttributePreset = UnityEngine.Object.Instantiate(donor.physAttributePreset); value.physAttributePreset.mass = physicalMass;
                // All constraints are cleared so the prop can tumble and roll freely, with light
                // damping.
                var body = root.GetComponent<Rigidbody>(); body.mass = physicalMass; body.constraints = RigidbodyConstraints.None; body.linearDamping = 0.05f; body.angularDamping = 0.25f;
                if (key == "cannon" || key == "robot_vacuum" || key == "skeleton") WheeledPropPhysics.Prepare(body);
                // The grab object's collider list is cleared because the donor's colliders were
                // just destroyed.
                var grab = root.GetComponent<PhysGrabObject>(); grab.massOriginal = physicalMass; grab.colliders.Clear();
                // Wheeled props get zero spawn torque so they are not spun as they appear.
                if (key == "cannon" || key == "robot_vacuum" || key == "skeleton") { grab.spawnTorque = Vector3.zero; root.AddComponent<WheeledSpawnPose>(); }
                var binding = ValuableVisuals.Attach(root, key, homeMaterial);
                // These four keys use hand-placed colliders; every other key derives colliders
                // from its bound visual parts.
                if (key == "cannon") CannonColliders(root);
                else if (key == "plush_corgi") StuffedAnimalColliders(root);
                else if (key == "whiskey_bottle") WhiskeyColliders(root);
                else if (key == "water_timer") WatchColliders(root);
                else {
                    if (key == "centrifuge") CentrifugeColliders(root);
                    // When the paw setup succeeds, per-part colliders are skipped for the cat.
                    bool foldingPaw = key == "maneki_neko" && ManekiPhysics.Attach(root, binding);
                    if (RitualLoot.IsProcedural(key) || RitualRewardRules.IsReward(key))
                    {
                        // Procedural and reward loot get a single box around their combined mesh
                        // bounds in place of per-part shapes.
                        var bounds = ValuableLayout.MeshBounds(root.transform, binding.visualRoot);
                        BoxCollider(root, "Ritual loot collider", bounds.center, bounds.size);
                    }
                    foreach (var part in binding.bindings)
                    {
                        if (foldingPaw || RitualLoot.IsProcedural(key) || RitualRewardRules.IsReward(key)) continue;
                        // Tube parts get no collision, and apart from the lid every other
                        // centrifuge part is skipped because CentrifugeColliders already built the
                        // body.
                        if (key == "centrifuge" && part.group.StartsWith("tube_", StringComparison.Ordinal)) continue;
                        if (key == "centrifuge")
                        {
                            if (part.group == "lid")
                            {
                                var lid = CollisionChild(root, "Centrifuge lid collision");
                                lid.transform.localPosition = part.node.localPosition;
                                var lidCollider = lid.AddComponent<MeshCollider>();
                                // The lid uses its own mesh as a convex collider placed at the lid
                                // node's local position; the bomb parts below do the same.
                                lidCollider.sharedMesh = part.node.GetComponent<MeshFilter>().sharedMesh;
                                lidCollider.convex = true;
                            }
                            continue;
                        }
                        if (key == "bomb")
                        {
                            var collision = CollisionChild(root, "Bomb collision " + part.group);
                            collision.transform.localPosition = part.node.localPosition;
                            var visualCollider = collision.AddComponent<MeshCollider>();
                            visualCollider.sharedMesh = part.node.GetComponent<MeshFilter>().sharedMesh;
                            visualCollider.convex = true;
                            continue;
                        }
                        var mesh = part.node.GetComponent<MeshFilter>().sharedMesh; var bounds = mesh.bounds;
                        // Parts named drive_ or caster_ become wheels rolling about the local X
                        // axis: radius is the larger of the Y and Z extents, half width the X
                        // extent.
                        if (part.group.StartsWith("drive_", StringComparison.Ordinal) || part.group.StartsWith("caster_", StringComparison.Ordinal))
                            WheelCollider(root, part.node.localPosition + bounds.center, Mathf.Max(bounds.extents.y, bounds.extents.z), bounds.extents.x);
                        else if (key == "maneki_neko" && part.group == "beckoning_paw")
                        {
                            var collider = CollisionChild(root, "Beckoning paw collision " + part.node.name);
                            // Parented under the beckon pivot so the collider swings with the paw;
                            // the mesh center is moved from the part's space through world space
                            // into the pivot's space.
                            collider.transform.SetParent(binding.beckonPivot, false);
                            collider.transform.localPosition = binding.beckonPivot.InverseTransformPoint(part.node.TransformPoint(bounds.center));
                            collider.AddComponent<BoxCollider>().size = bounds.size;
                        }
                        else
                            BoxCollider(root, "Collection collision " + part.group, part.node.localPosition + bounds.center,
                                Vector3.Max(bounds.size, new Vector3(0.006f, 0.006f, 0.006f)));
                    }
                    if (key == "robot_vacuum" || key == "skeleton") root.AddComponent<FloorPropMotion>();
                    if (key == "centrifuge") root.AddComponent<CollectionPhysics>();
                    if (key == "skeleton") root.AddComponent<SkeletonSway>();
                    if (CollectionLights.Applies(key)) root.AddComponent<CollectionLights>();
                    if (key == "maneki_neko") root.AddComponent<ManekiMotion>();
                }
                root.AddComponent<ValuableFoley>();
                if (RitualRewardRules.IsReward(key)) root.AddComponent<RitualRewardMotion>();
                if (key == "bomb") { root.AddComponent<ParticleScriptExplosion>(); root.AddComponent<BombDestruction>(); }
                var layoutBounds = ValuableLayout.Apply(root, binding);
                // The spawn volume is recomputed from the scaled layout bounds, replacing the type
                // chosen from the key above.
                value.volumeType = VolumeFor(value, layoutBounds.size * ValuableLayout.Scale(key));
                // Refreshes the PhotonView's cached components so RPCs on the behaviours added
                // above can be found.
                root.GetComponent<PhotonView>().RefreshRpcMonoBehaviourCache();
                PrefabRef registered = pools == null
                    ? NetworkPrefabs.RegisterNetworkPrefab("Valuables/" + root.name, root)
                    : REPOLib.Modules.Valuables.RegisterValuable(value, pools);
                // A rejected registration is thrown into the catch, which destroys the half-built
                // clone and leaves the key unregistered.
                if (registered == null) throw new InvalidOperationException("REPOLib rejected the valuable.");
                Registered.Add(key);
                Plugin.Log.LogInfo($"[Valuables] Registered {key}: ${entry.Min:0}-${entry.Max:0}, total {CollectionCatalog.TotalMass(entry):0.##} kg (root {physicalMass:0.##}), {entry.Fragility}; pools: {(pools == null ? "ritual only" : string.Join(", ", pools))}");
            }
            catch (Exception exception)
            {
                if (root) UnityEngine.Object.DestroyImmediate(root);
                Plugin.Log.LogError("[Valuables] Failed to register " + key + ": " + exception);
            }
        }

        internal static string PrefabName(string key)
        {
            // Underscores become spaces, so "monoblock_pc" gives "Valuable IHM monoblock pc";
            // water_timer is named separately.
            return "Valuable IHM " + (key == "water_timer" ? "Water Watch" : key.Replace('_', ' '));
        }

        /// <summary>
        /// Looks up the network prefab registered for a ritual-only key through the same name Make
        /// used.
        /// </summary>
        internal static PrefabRef RitualPrefab(string key)
        {
            return NetworkPrefabs.GetNetworkPrefabRef("Valuables/" + PrefabName(key));
        }

        /// <summary>
        /// Picks the native spawn volume the scaled size fits best, judged against the debug meshes
        /// on the valuable, and throws when those meshes are absent.
        /// </summary>
        private static ValuableVolume.Type VolumeFor(ValuableObject value, Vector3 size)
        {
            var meshes = value.debugValuableMeshes;
            if (!meshes) throw new InvalidOperationException("Native valuable volume dimensions are unavailable.");
            var options = new[]
            {
                (ValuableVolume.Type.Tiny, meshes.tiny), (ValuableVolume.Type.Small, meshes.small),
                (ValuableVolume.Type.Medium, meshes.medium), (ValuableVolume.Type.Big, meshes.big),
                (ValuableVolume.Type.Wide, meshes.wide), (ValuableVolume.Type.Tall, meshes.tall),
                (ValuableVolume.Type.VeryTall, meshes.veryTall)
            };
            int best = -1; float bestVolume = float.MaxValue, bestFit = float.MaxValue;
            for (int index = 0; index < options.Length; index++)
            {
                var mesh = options[index].Item2; if (!mesh) continue;
                var native = mesh.bounds.size;
                // Fit adds, per axis, how far the size plus 0.025 overshoots the native size, as a
                // fraction; an axis that fits adds 0. Size (0.3, 0.2, 0.2) against native 0.25 on
                // each axis gives (0.325 − 0.25) / 0.25 = 0.3 from X and 0 from the others.
                float fit = Mathf.Max(0, (size.x + 0.025f - native.x) / native.x) +
                    Mathf.Max(0, (size.y + 0.025f - native.y) / native.y) +
                    Mathf.Max(0, (size.z + 0.025f - native.z) / native.z);
                float volume = native.x * native.y * native.z;
                // The lowest fit wins; fits within 0.0001 of each other count as equal, and the
                // smaller native volume wins, so among volumes that fully fit the tightest is
                // chosen.
                if (fit < bestFit - 0.0001f || (Mathf.Abs(fit - bestFit) < 0.0001f && volume < bestVolume))
                { bestVolume = volume; bestFit = fit; best = index; }
            }
            if (best < 0) throw new InvalidOperationException("Native spawn meshes are missing.");
            return options[best].Item1;
        }

        private static GameObject CollisionChild(GameObject root, string name)
        {
            var child = new GameObject(name);
            child.transform.SetParent(root.transform, false);
            int layer = LayerMask.NameToLayer("PhysGrabObject");
            // NameToLayer returns −1 when the layer does not exist, in which case the root's layer
            // is used.
            child.layer = layer >= 0 ? layer : root.layer;
            // Each collision child carries its own grab collider marker and grab surface mark,
            // which the plain collider helpers below rely on.
            child.AddComponent<PhysGrabObjectCollider>();
            GrabSurface.Mark(child);
            return child;
        }

        private static void BoxCollider(GameObject root, string name, Vector3 center, Vector3 size, Quaternion? rotation = null)
        {
            var child = CollisionChild(root, name);
            child.transform.localPosition = center;
            if (rotation.HasValue) child.transform.localRotation = rotation.Value;
            child.AddComponent<BoxCollider>().size = size;
        }

        /// <summary>
        /// The defaults match the cannon: a wheel centered 0.545 up with radius 0.545 touches the
        /// ground at local height 0.
        /// </summary>
        private static void WheelCollider(GameObject root, Vector3 center, float radius = 0.545f, float halfWidth = 0.05f)
        {
            var child = CollisionChild(root, "Rolling wheel collider");
            child.transform.localPosition = center;
            // Two rings of 20 vertices in the YZ plane, one at each side of X, form a 20-sided
            // prism used as a convex wheel.
            var vertices = new Vector3[40]; var triangles = new List<int>();
            for (int side = 0; side < 2; side++)
                for (int segment = 0; segment < 20; segment++)
                {
                    float angle = segment * Mathf.PI * 2f / 20f;
                    vertices[side * 20 + segment] = new Vector3(side == 0 ? -halfWidth : halfWidth,
                        radius * Mathf.Cos(angle), radius * Mathf.Sin(angle));
                }
            for (int segment = 0; segment < 20; segment++)
            {
                int next = (segment + 1) % 20;
                // Two triangles per segment join the rings into the tread, which gives 40 tread
                // triangles in all.
                triangles.AddRange(new[] { segment, next, next + 20, segment, next + 20, segment + 20 });
                // Each cap is a fan from its ring's first vertex over segments 1 to 18 (18
                // triangles per cap), with opposite winding on the two sides so both face outward.
                if (segment > 0 && segment < 19) triangles.AddRange(new[] { 0, segment + 1, segment, 20, 20 + segment, 20 + segment + 1 });
            }
            var mesh = new Mesh { name = "IHM convex wheel" };
            mesh.vertices = vertices; mesh.triangles = triangles.ToArray();
            mesh.RecalculateNormals(); mesh.RecalculateBounds();
            var collider = child.AddComponent<MeshCollider>(); collider.sharedMesh = mesh; collider.convex = true;
            WheeledPropPhysics.SetRollingContact(collider);
        }

        private static void CannonColliders(GameObject root)
        {
            // Wheels at X ±0.64 with the 0.545 default radius; the 1.35 m axle reaches into both.
            WheelCollider(root, new Vector3(-0.64f, 0.545f, -0.1f));
            WheelCollider(root, new Vector3(0.64f, 0.545f, -0.1f));
            BoxCollider(root, "Cannon axle", new Vector3(0f, 0.545f, -0.1f), new Vector3(1.35f, 0.09f, 0.09f));
            BoxCollider(root, "Cannon barrel", new Vector3(0f, 1.03f, -0.22f), new Vector3(0.33f, 0.32f, 1.2f));
            // The trail box is tipped 34 degrees about X, and the spade's bottom sits at 0.05 −
            // 0.045 = 0.005, just above the ground.
            BoxCollider(root, "Cannon trail", new Vector3(0f, 0.43f, 0.45f),
                new Vector3(0.37f, 0.14f, 1.25f), Quaternion.Euler(34f, 0f, 0f));
            BoxCollider(root, "Cannon spade", new Vector3(0f, 0.05f, 1.17f), new Vector3(0.34f, 0.09f, 0.23f));
            root.AddComponent<CannonWheelMotion>();
        }

        private static void StuffedAnimalColliders(GameObject root)
        {
            // The body box spans heights 0 to 0.36, so the plush rests on its base.
            BoxCollider(root, "Corgi body", new Vector3(0f, 0.18f, -0.1f), new Vector3(0.46f, 0.36f, 0.44f));
            BoxCollider(root, "Corgi front paws", new Vector3(0f, 0.08f, 0.15f), new Vector3(0.29f, 0.16f, 0.24f));
            BoxCollider(root, "Corgi head", new Vector3(0f, 0.37f, 0.06f), new Vector3(0.42f, 0.34f, 0.38f));
            BoxCollider(root, "Corgi ears", new Vector3(0f, 0.5f, 0f), new Vector3(0.48f, 0.15f, 0.08f));
            root.AddComponent<CorgiVoice>();
            root.AddComponent<CorgiPlushMotion>();
        }

        private static void WhiskeyColliders(GameObject root)
        {
            // Stacked boxes: body from 0 to 0.86, shoulder from 0.86 to 1.02, neck from 0.92 to
            // 1.42.
            BoxCollider(root, "Whiskey body", new Vector3(0f, 0.43f, 0f), new Vector3(0.54f, 0.86f, 0.54f));
            BoxCollider(root, "Whiskey shoulder", new Vector3(0f, 0.94f, 0f), new Vector3(0.44f, 0.16f, 0.44f));
            BoxCollider(root, "Whiskey neck", new Vector3(0f, 1.17f, 0f), new Vector3(0.21f, 0.50f, 0.21f));
            root.AddComponent<WhiskeyLiquid>();
        }

        private static void WatchColliders(GameObject root)
        {
            // A thin box from height 0 to 0.26, only 0.038 deep.
            BoxCollider(root, "Water watch collider", new Vector3(0f, 0.13f, 0f), new Vector3(0.104f, 0.26f, 0.038f));
            root.AddComponent<WaterWatch>();
        }

        private static void CentrifugeColliders(GameObject root)
        {
            BoxCollider(root, "Centrifuge base", new Vector3(0f, 0.04f, 0f), new Vector3(0.42f, 0.06f, 0.42f));
            BoxCollider(root, "Centrifuge hub", new Vector3(0f, 0.14f, 0f), new Vector3(0.06f, 0.07f, 0.06f));
            BoxCollider(root, "Centrifuge controls", new Vector3(0f, 0.10f, -0.223f), new Vector3(0.112f, 0.085f, 0.024f));
            // Four feet at X ±0.14 and Z ±0.12, each 0.025 tall.
            foreach (float x in new[] { -0.14f, 0.14f })
                foreach (float z in new[] { -0.12f, 0.12f })
                    BoxCollider(root, "Centrifuge foot", new Vector3(x, 0.013f, z), new Vector3(0.04f, 0.025f, 0.04f));
            // Twenty wall boxes sit on a ring of radius 0.22, 18 degrees apart; the circumference
            // per box is about 2π·0.22 / 20 ≈ 0.069, so the 0.08 tangential size overlaps
            // neighbours and leaves no gaps.
            for (int segment = 0; segment < 20; segment++)
            {
                float angle = segment * Mathf.PI * 2f / 20f;
                // A Y rotation of minus the angle turns each box's thin X axis to face outward
                // from the center.
                BoxCollider(root, "Centrifuge wall " + segment, new Vector3(0.22f * Mathf.Cos(angle), 0.123f, 0.22f * Mathf.Sin(angle)),
                    new Vector3(0.026f, 0.18f, 0.08f), Quaternion.Euler(0f, -angle * Mathf.Rad2Deg, 0f));
            }
        }
    }

    internal static class LiquidFlow
    {
        /// <summary>
        /// Zero inside a ±0.1 dead zone or for non-finite input; otherwise the sign of up times its
        /// clamped magnitude to the power 1.5, so up 0.5 gives about 0.354 and up −1 gives −1.
        /// </summary>
        internal static float SignedRate(float up)
        {
            if (!ValuableDynamics.Finite(up) || Math.Abs(up) <= 0.1f) return 0f;
            return (float)(Math.Sign(up) * Math.Pow(Math.Min(1f, Math.Abs(up)), 1.5));
        }

        /// <summary>
        /// Returns the new upper fraction; positive up drains it and negative up fills it. With up
        /// 1, dt 0.5 and seconds 32, upper drops by 0.015625, so a full transfer takes exactly
        /// seconds at full tilt.
        /// </summary>
        internal static float Advance(float upper, float up, float dt, float seconds)
        {
            if (!ValuableDynamics.Finite(upper) || !ValuableDynamics.Finite(up)
                || !ValuableDynamics.Finite(dt) || seconds <= 0f || Math.Abs(up) < 0.1f) return upper;
            double speed = SignedRate(up) * Math.Max(0f, dt) / seconds;
            // The result is clamped to 0..1, so negative dt is treated as no time passing.
            return (float)Math.Max(0, Math.Min(1, upper - speed));
        }

        internal static bool Flowing(float upper, float up)
        {
            // True only past the dead zone while the draining side still holds liquid: upper above
            // 0.002 when up is positive, below 0.998 when negative.
            return Math.Abs(up) > 0.1f && (up > 0f ? upper > 0.002f : upper < 0.998f);
        }
    }
}
