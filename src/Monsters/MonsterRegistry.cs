/*
 * Builds the new monster types at runtime and registers them through REPOLib before
 * EnemyDirector.Awake reads its enemy tables. For each entry of Specs it clones a complete vanilla
 * enemy, strips the clone's own behaviours and visuals, and adds a code-built visual and a brain.
 * Build is guarded by _built and fills Setups, which SetupOf, AllowedInRoster, RollRoster, the
 * roster log and the pig roll all read, so a kind that failed to build is simply absent
 * everywhere. The Golden Pig is kept out of the level roster and rolled once per generated level
 * instead. The reward side works separately: ExpectSoul queues a position and value, and the
 * ValuableObject patch applies that value to the next enemy valuable whose value is first set
 * nearby; two helpers spawn a souvenir valuable or an upgrade.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using IncreaseHardMod.Skills;
using Photon.Pun;
using REPOLib.Objects.Sdk;
using UnityEngine;
using UnityEngine.Events;
using HarmonyLib;

namespace IncreaseHardMod.Monsters;

/// <summary>
/// State here is static and lasts the whole session: the built prefabs stay under _holder, and
/// Setups maps each successfully built kind to its registered EnemySetup.
/// </summary>
internal static class MonsterRegistry
{
    /// <summary>
    /// Strip keeps donor MonoBehaviours whose type name is in this set and destroys every other
    /// type whose name starts with "Enemy". Matching is ordinal, so names must match case exactly.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<string> KeepEnemyTypes = new(StringComparer.Ordinal)
    {
        "Enemy", "EnemyParent", "EnemyHealth", "EnemyRigidbody", "EnemyNavMeshAgent", "EnemyVision",
        "EnemyPlayerDistance", "EnemyOnScreen", "EnemyPlayerRoom", "EnemyStateSpawn", "EnemyStateDespawn",
        "EnemyStateStunned", "EnemyStateInvestigate", "EnemyGrounded", "EnemyJump", "EnemyAttackStuckPhysObject"
    };
    /// <summary>
    /// ExpectSoul fills this list and the SoulValue postfix consumes it. Entries older than 10
    /// seconds are pruned on each ExpectSoul call and are ignored when matching.
    /// </summary>
    private static readonly List<PendingSoul> Pending = new();

    /// <summary>
    /// Make applies these values to the cloned donor. Height is the target vertical extent of the
    /// solid colliders in metres, and a Hover of zero or less leaves gravity on.
    /// </summary>
    internal sealed class Spec
    {
        public MonsterKind Kind;
        public string Name, NameRu;
        public EnemyParent.Difficulty Difficulty;
        public int Health;
        public float Mass, Height, Speed, Hover, GrabForce;
        public string Art;
    }

    /// <summary>
    /// Of indexes this array by the MonsterKind value, so the entry order must match the enum's
    /// numeric values. Otherwise Of returns the wrong spec.
    /// </summary>
    internal static readonly Spec[] Specs =
    {
        new()
        {
            // Easy difficulty means Make sets no completed-level requirement on the pig's setup.
            Kind = MonsterKind.Pig, Name = "Golden Pig", NameRu = "Золотая свинка",
            Difficulty = EnemyParent.Difficulty.Easy, Health = MonsterRules.PigHealth(0),
            Mass = MonsterRules.PigMass(0), Height = 0.7f, Speed = 2.2f, Hover = 1.3f, GrabForce = 1.4f,
            Art = "monster_pig"
        },
        new()
        {
            Kind = MonsterKind.Witch, Name = "Witch", NameRu = "Ведьма",
            Difficulty = EnemyParent.Difficulty.Medium, Health = 150, Mass = 70f, Height = 1.8f,
            Speed = 2.2f, Hover = MonsterRules.WitchHover, GrabForce = 3f, Art = "monster_witch"
        },
        new()
        {
            Kind = MonsterKind.Basilisk, Name = "Basilisk", NameRu = "Василиск",
            Difficulty = EnemyParent.Difficulty.Medium, Health = 170, Mass = 130f, Height = 0.45f,
            Speed = 3.6f, Hover = 0f, GrabForce = 4f, Art = "monster_basilisk"
        },
        new()
        {
            Kind = MonsterKind.Gorgon, Name = "Gorgon", NameRu = "Горгона",
            Difficulty = EnemyParent.Difficulty.Difficult, Health = 360, Mass = 450f, Height = 1.5f,
            Speed = 2.6f, Hover = 0f, GrabForce = 7f, Art = "monster_gorgon"
        },
        new()
        {
            Kind = MonsterKind.Naga, Name = "Naga Queen", NameRu = "Королева Наг",
            Difficulty = EnemyParent.Difficulty.Difficult, Health = 260, Mass = 210f, Height = 2.1f,
            Speed = 3f, Hover = 0f, GrabForce = 5f, Art = "monster_naga"
        },
        new()
        {
            Kind = MonsterKind.Fairy, Name = "Mischief Fairy", NameRu = "Шкодная фея",
            Difficulty = EnemyParent.Difficulty.Easy, Health = MonsterRules.FairyHealth, Mass = 6f, Height = 0.55f,
            Speed = 3f, Hover = MonsterRules.FairyHover, GrabForce = 0.6f, Art = "monster_fairy"
        },
        new()
        {
            Kind = MonsterKind.Twins, Name = "Hansel and Gretel", NameRu = "Гензель и Гретель",
            Difficulty = EnemyParent.Difficulty.Medium, Health = MonsterRules.TwinsHealth, Mass = 55f, Height = 1.2f,
            Speed = 3.2f, Hover = 0f, GrabForce = 3f, Art = "monster_twins"
        }
    };

    /// <summary>
    /// This is a plain array lookup, so a kind value outside 0 to Specs.Length - 1 throws
    /// IndexOutOfRangeException.
    /// </summary>
    internal static MonsterRegistry.Spec Of(MonsterKind kind) => Specs[(int)kind];
    /// <summary>
    /// The flag is set before any building starts, so a failed or partial build is not retried when
    /// a later EnemyDirector wakes.
    /// </summary>
    private static bool _built;
    private static GameObject _holder;
    /// <summary>
    /// This holds the generator the pig was last rolled for, so a repeated GenerateDone on the same
    /// generator does not roll a second pig.
    /// </summary>
    private static LevelGenerator _pigRolled;
    /// <summary>
    /// Only a successful Make writes here. A kind missing from this dictionary was not registered,
    /// and SetupOf returns null for it.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<MonsterKind, EnemySetup> Setups = new();

    [HarmonyPatch(typeof(EnemyDirector), "Awake")]
    private static class BuildOnDirectorAwake
    {
        /// Runs before EnemyDirector.Awake so the new enemies are registered before the
        /// director reads its lists.
        [HarmonyPrefix, HarmonyPriority(Priority.First)]
        private static void Prefix(EnemyDirector __instance)
        {
            // Catching here lets EnemyDirector.Awake continue even if building throws. Setups is
            // then left partly or fully empty, and every lookup treats the missing kinds as
            // unregistered.
            try { Build(__instance); }
            catch (Exception e) { Plugin.Log.LogError($"[Monsters] Build failed, new monsters disabled: {e}"); }
        }
    }

    /// Logs, after the game picked this level's enemies, which of the new monsters could have
    /// been picked and what was actually selected.
    [HarmonyPatch(typeof(EnemyDirector), "AmountSetup")]
    private static class RosterDiagnostics
    {
        /// <summary>
        /// Priority.Last makes the log show enemyListCurrent as it stands after other postfixes on
        /// AmountSetup have run.
        /// </summary>
        [HarmonyPostfix, HarmonyPriority(Priority.Last)]
        private static void Postfix(EnemyDirector __instance)
        {
            // Clients and non-level scenes log nothing.
            if (!SemiFunc.IsMasterClientOrSingleplayer() || !SemiFunc.RunIsLevel()) return;
            int levelsCompleted = Difficulty.LevelsCompleted;
            int currentRun = DataDirector.instance.SettingValueFetch(DataDirector.Setting.RunsPlayed);
            var roster = new List<string>();
            foreach (MonsterRegistry.Spec spec in Specs)
            {
                // The pig is skipped because PigRoll spawns it; it is never drawn from the roster.
                if (spec.Kind == MonsterKind.Pig) continue;
                EnemySetup setup = SetupOf(spec.Kind);
                // The checks run in order, and the first one that fails names the state: no setup,
                // switched off in config, in none of the three difficulty lists, then progress.
                // Example: runsPlayed 0, levelsCompletedCondition true, min 2, max 0 and one level
                // completed gives "progress locked". With two levels completed it gives
                // "eligible", because a max of 0 is skipped as no upper bound.
                string state = setup == null ? "not registered" :
                    !AllowedInRoster(setup) ? "disabled" :
                    !__instance.enemiesDifficulty1.Contains(setup) && !__instance.enemiesDifficulty2.Contains(setup) && !__instance.enemiesDifficulty3.Contains(setup) ? "absent from director" :
                    currentRun < setup.runsPlayed || setup.levelsCompletedCondition && (levelsCompleted < setup.levelsCompletedMin || (setup.levelsCompletedMax != 0 && levelsCompleted > setup.levelsCompletedMax)) ? "progress locked" : "eligible";
                roster.Add($"{spec.Name}: {state}");
            }
            var selected = new List<string>();
            foreach (EnemySetup setup in __instance.enemyListCurrent)
            {
                // Null entries are logged as a placeholder so the count of selected slots stays
                // visible.
                if (setup == null)
                {
                    selected.Add("<missing setup>");
                    continue;
                }
                // Each selected setup is matched back to a spec by reference. New monsters are
                // logged with their spec name, and vanilla enemies with their asset name.
                MonsterRegistry.Spec match = Array.Find(MonsterRegistry.Specs,
                    spec => ReferenceEquals(SetupOf(spec.Kind), setup));
                selected.Add(match != null ? match.Name : setup.name);
            }
            Plugin.Log.LogInfo(
                $"[Monsters] Slot chance {ModConfig.NewMonsterChance.Value:P0}. Roster candidates: " +
                string.Join("; ", roster) + ". Selected for level: " + string.Join(", ", selected) +
                ". Pig rolls separately.");
        }
    }

    /// Spawns the Golden Pig once per generated level at a random level point, by its own chance.
    [HarmonyPatch(typeof(LevelGenerator), "GenerateDone")]
    private static class PigRoll
    {
        [HarmonyPostfix]
        private static void Postfix(LevelGenerator __instance)
        {
            // The generator comparison limits the roll to one per LevelGenerator instance.
            // PigBrain.ResetLevel runs before the config checks, so it runs even when the pig is
            // disabled.
            if (!SemiFunc.IsMasterClientOrSingleplayer() || !SemiFunc.RunIsLevel() || _pigRolled == __instance) return;
            _pigRolled = __instance;
            PigBrain.ResetLevel();
            if (!ModConfig.MonstersEnabled.Value || !ModConfig.PigEnabled.Value) return;
            // Random.value lies between 0 and 1. A chance of 0.25 spawns the pig on roughly a
            // quarter of levels, and a chance of 0 or less never spawns it.
            if (UnityEngine.Random.value >= ModConfig.PigSpawnChance.Value) return;
            EnemySetup setup = SetupOf(MonsterKind.Pig);
            List<LevelPoint> points = SemiFunc.LevelPointsGetAll();
            if (setup == null || points == null || points.Count == 0) return;
            // The integer Range excludes its upper bound, so the index is always within points.
            LevelPoint point = points[UnityEngine.Random.Range(0, points.Count)];
            List<EnemyParent> spawned = REPOLib.Modules.Enemies.SpawnEnemy(setup, point.transform.position, Quaternion.identity, false);
            Plugin.Log.LogInfo("[Monsters] Golden Pig rolled for this level: " +
                (spawned != null && spawned.Count > 0 ? "spawned" : "spawn failed") + ".");
        }
    }

    /// Presentability rule for the level roster: vanilla enemies always pass, our monsters pass
    /// only within the master switch AND their own toggle. The pig never joins the roster.
    internal static bool AllowedInRoster(EnemySetup setup)
    {
        // This is a linear search by reference over the registered setups, of which there are at
        // most as many as Specs has entries. A setup not found here is vanilla and falls through
        // to true.
        foreach (KeyValuePair<MonsterKind, EnemySetup> entry in Setups)
        {
            if (entry.Value != setup) continue;
            if (!ModConfig.MonstersEnabled.Value) return false;
            // The pig, and any kind not listed, falls to false. This keeps the pig out of the
            // roster even when it is enabled.
            return entry.Key switch
            {
                MonsterKind.Witch => ModConfig.WitchEnabled.Value,
                MonsterKind.Basilisk => ModConfig.BasiliskEnabled.Value,
                MonsterKind.Gorgon => ModConfig.GorgonEnabled.Value,
                MonsterKind.Naga => ModConfig.NagaEnabled.Value,
                MonsterKind.Fairy => ModConfig.FairyEnabled.Value,
                MonsterKind.Twins => ModConfig.TwinsEnabled.Value,
                _ => false,
            };
        }
        return true;
    }

    /// <summary>
    /// Time stores Time.time at the ExpectSoul call and is used for the 10-second expiry.
    /// </summary>
    private sealed class PendingSoul { public Vector3 Position; public int Value; public float Time; }

    /// Splits the eligible setups into ours and the residents and lets the configured chance
    /// decide which of the two groups the slot is drawn from.
    internal static List<EnemySetup> RollRoster(List<EnemySetup> eligible)
    {
        // Ours means registered in Setups. Only setups the caller already passed as eligible are
        // considered.
        var ours = eligible.FindAll(setup => Setups.ContainsValue(setup));
        if (ours.Count == 0) return eligible; // nothing of ours allowed: vanilla pick stands
        var residents = eligible.FindAll(setup => !Setups.ContainsValue(setup));

        // MonsterRules makes the decision from one random draw, the configured chance and both
        // group sizes. The whole chosen group is returned, not a single setup.
        if (MonsterRules.SlotForNewMonster(UnityEngine.Random.value,
                ModConfig.NewMonsterChance.Value, ours.Count, residents.Count))
            return ours;
        return residents;
    }

    internal static EnemySetup SetupOf(MonsterKind kind)
    {
        return Setups.TryGetValue(kind, out EnemySetup setup) ? setup : null;
    }

    /// Donor = a complete vanilla enemy from the director's own tables, preferring the animal;
    /// otherwise the first suitable one by name.
    private static GameObject FindDonor(EnemyDirector director)
    {
        // Each candidate is stored as its prefab name and the prefab itself, so the preferred
        // donor can be picked by name and the fallback sorted.
        var choices = new List<(string, GameObject)>();
        foreach (List<EnemySetup> list in new[] { director.enemiesDifficulty1, director.enemiesDifficulty2, director.enemiesDifficulty3 })
        {
            if (list == null) continue;
            foreach (EnemySetup setup in list)
            {
                // Only setups with exactly one spawn object qualify, so enemies built from several
                // spawned parts are never used as donors.
                if (setup == null || setup.spawnObjects == null || setup.spawnObjects.Count != 1) continue;
                GameObject prefab = setup.spawnObjects[0]?.Prefab;
                // A complete enemy framework is required.
                if (prefab == null || prefab.GetComponentInChildren<Enemy>(true) == null
                    || prefab.GetComponentInChildren<EnemyRigidbody>(true) == null
                    || prefab.GetComponentInChildren<EnemyNavMeshAgent>(true) == null
                    || prefab.GetComponentInChildren<EnemyVision>(true) == null
                    || prefab.GetComponentInChildren<EnemyStateStunned>(true) == null
                    || prefab.GetComponentInChildren<EnemyHealth>(true) == null) continue;
                choices.Add((prefab.name, prefab));
            }
        }
        // The animal is taken whenever it passes the checks above, whatever its position in the
        // tables.
        foreach ((string name, GameObject prefab) in choices)
            if (name == "Enemy - Animal") return prefab;
        // An ordinal sort makes the fallback independent of table order: the name that sorts first
        // wins. A prefab listed in more than one table may appear twice, but this does not change
        // the result.
        choices.Sort((a, b) => string.CompareOrdinal(a.Item1, b.Item1));
        return choices.Count > 0 ? choices[0].Item2 : null;
    }

    private static void Build(EnemyDirector director)
    {
        if (_built) return;
        _built = true;
        GameObject donor = FindDonor(director);
        if (donor == null)
        {
            Plugin.Log.LogWarning("[Monsters] No suitable donor enemy found; new monsters disabled.");
            return;
        }
        // The holder is inactive, so clones placed under it in Make stay inactive and do not run
        // Awake while they serve as templates. DontDestroyOnLoad keeps them across scene loads.
        _holder = new GameObject("IHM_MonsterPrefabs");
        _holder.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(_holder);
        Plugin.Log.LogInfo($"[Monsters] Donor enemy: {donor.name}.");
        foreach (Spec s in Specs)
        {
            // Each spec is built in its own try, so one failing monster is logged and skipped
            // while the others still register.
            try { Make(donor, s); }
            catch (Exception e) { Plugin.Log.LogError($"[Monsters] {s.Name} not registered: {e}"); }
        }
    }

    private static void Make(GameObject donor, Spec spec)
    {
        // Each monster gets its own clone of the donor, parented to the inactive holder.
        GameObject platform = UnityEngine.Object.Instantiate(donor, _holder.transform);
        platform.name = "Enemy - IHM " + spec.Kind; // REPOLib validates "Enemy - " (alphanumeric rest)
        // Strip runs before the component lookups below, so only the framework components that
        // survive it are configured.
        Strip(platform);
        EnemyParent parent = platform.GetComponent<EnemyParent>();
        Enemy core = platform.GetComponentInChildren<Enemy>(true);
        EnemyHealth health = platform.GetComponentInChildren<EnemyHealth>(true);
        EnemyRigidbody rb = platform.GetComponentInChildren<EnemyRigidbody>(true);
        // This throw is caught per spec in Build, and the kind then stays out of Setups.
        if (parent == null || core == null || health == null || rb == null)
            throw new InvalidOperationException("donor framework incomplete");

        parent.enemyName = spec.Name;
        parent.enemyNameLocalized = null;
        parent.difficulty = spec.Difficulty;
        health.health = spec.Health;
        health.spawnValuable = true;
        health.impactHurt = true;
        health.objectHurt = true;
        // Impact damage is derived from health in three tiers: 0 for light, 1 for medium and 2 for
        // heavy.
        health.impactLightDamage = MonsterRules.ImpactDamage(spec.Health, 0);
        health.impactMediumDamage = MonsterRules.ImpactDamage(spec.Health, 1);
        health.impactHeavyDamage = MonsterRules.ImpactDamage(spec.Health, 2);
        health.objectHurtMultiplier = 1f;
        // A new GrabForce asset is created because the clone still references the donor's asset.
        // Changing amount on that shared asset would also change the donor's grab force.
        rb.grabForceNeeded = ScriptableObject.CreateInstance<GrabForce>();
        rb.grabForceNeeded.amount = spec.GrabForce;
        rb.grabStun = spec.Kind != MonsterKind.Pig; // the pig slips free of any grab
        rb.gravity = spec.Hover <= 0f; // flying monsters float without gravity
        Rigidbody rigidbody = rb.GetComponent<Rigidbody>();
        if (rigidbody != null) rigidbody.mass = spec.Mass;
        // Scaling happens after Strip, so the surviving solid colliders under the rigidbody define
        // the measured extent.
        ScaleBody(rb.transform, spec.Height);
        // Nagas see less far, both at range and up close.
        EnemyVision vision = core.GetComponent<EnemyVision>();
        if (vision != null && spec.Kind == MonsterKind.Naga)
        {
            // Mathf.Min only ever lowers these ranges, so a donor value already below the cap is
            // kept as it is.
            vision.VisionDistance = Mathf.Min(vision.VisionDistance, 10f);
            vision.VisionDistanceClose = Mathf.Min(vision.VisionDistanceClose, 2.5f);
            vision.VisionDistanceCloseCrouch = Mathf.Min(vision.VisionDistanceCloseCrouch, 1.2f);
        }
        // Basilisk: low and narrow agent.
        UnityEngine.AI.NavMeshAgent donorAgent = core.GetComponent<UnityEngine.AI.NavMeshAgent>();
        if (donorAgent != null && spec.Kind == MonsterKind.Basilisk)
        {
            // The agent height follows the spec height, 0.45 for the Basilisk. The agent also sits
            // at ground level with no offset.
            donorAgent.height = spec.Height;
            donorAgent.radius = 0.18f;
            donorAgent.baseOffset = 0f;
        }

        // Code-built visual under the enable object.
        Transform visual = new GameObject("IHM Monster Visual").transform;
        // The visual falls back to the platform root when the parent has no EnableObject.
        visual.SetParent(parent.EnableObject != null ? parent.EnableObject.transform : platform.transform, false);
        visual.gameObject.AddComponent<MonsterVisual>()
            .Configure(spec.Kind, spec.Art, spec.Height);
        // The visual is assigned as the health component's mesh parent, replacing the donor meshes
        // removed in Strip.
        health.meshParent = visual;

        EnemySetup setup;
        // The default arm adds NagaBrain for Naga and for any kind not listed above.
        MonsterBrain brain = spec.Kind switch
        {
            MonsterKind.Pig => core.gameObject.AddComponent<PigBrain>(),
            MonsterKind.Witch => core.gameObject.AddComponent<WitchBrain>(),
            MonsterKind.Basilisk => core.gameObject.AddComponent<BasiliskBrain>(),
            MonsterKind.Gorgon => core.gameObject.AddComponent<GorgonBrain>(),
            MonsterKind.Fairy => core.gameObject.AddComponent<FairyBrain>(),
            MonsterKind.Twins => core.gameObject.AddComponent<TwinsBrain>(),
            _ => core.gameObject.AddComponent<NagaBrain>(),
        };
        brain.Kind = spec.Kind;

        // A new EnemySetup is created for each kind. Its name repeats the prefab's naming pattern.
        setup = ScriptableObject.CreateInstance<EnemySetup>();
        setup.name = "Enemy - IHM " + spec.Kind;
        setup.status = EnemySetup.Status.Enabled;
        // Difficult monsters appear only after two completed levels.
        setup.levelsCompletedCondition = spec.Difficulty == EnemyParent.Difficulty.Difficult;
        // Gorgon and Naga Queen are Difficult, so they need LevelsCompleted of at least 2. Before
        // that, RosterDiagnostics reports them as progress locked.
        setup.levelsCompletedMin = spec.Difficulty == EnemyParent.Difficulty.Difficult ? 2 : 0;
        setup.levelsCompletedMax = 0; // no upper bound
        setup.rarityPreset = ScriptableObject.CreateInstance<RarityPreset>();
        // The rarity is read once at build time, so a later config change does not reach setups
        // that are already built.
        setup.rarityPreset.chance = ModConfig.MonsterRarity.Value;

        var content = ScriptableObject.CreateInstance<EnemyContent>();
        content._setup = setup;
        content._spawnObjects = new List<GameObject> { platform };
        REPOLib.Modules.Enemies.RegisterEnemy(content);
        // After RegisterEnemy, the setup is expected to list spawn objects. An empty list counts
        // as a rejection, and the throw keeps the kind out of Setups.
        if (setup.spawnObjects == null || setup.spawnObjects.Count == 0)
            throw new InvalidOperationException("REPOLib refused the prefab");
        // Setups is written only after registration succeeds, so every value in it has spawn
        // objects.
        Setups[spec.Kind] = setup;
        Plugin.Log.LogInfo($"[Monsters] Registered {spec.Name} ({spec.Difficulty}, {spec.Health} HP, {spec.Mass} kg).");
    }

    /// Removes the donor's own behaviours, animation, effects and meshes, keeping only the
    /// enemy framework the new monsters run on.
    private static void Strip(GameObject go)
    {
        for (int pass = 0; pass < 2; pass++) // enemy component dependencies
        {
            foreach (MonoBehaviour mb in go.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (mb == null) continue;
                string type = mb.GetType().Name;
                // This removes donor AI types not in KeepEnemyTypes, hurt colliders, the Photon
                // animator sync and any Animation-prefixed type. DestroyImmediate removes each one
                // at once, so the second pass re-collects the components and sees only survivors.
                if ((type.StartsWith("Enemy", System.StringComparison.Ordinal) && !KeepEnemyTypes.Contains(type))
                    || mb is HurtCollider || type == "PhotonAnimatorView" || type.StartsWith("Animation", StringComparison.Ordinal))
                    UnityEngine.Object.DestroyImmediate(mb);
            }
        }
        // Donor animation, effects and meshes go; the code-built visual replaces them.
        foreach (Animator anim in go.GetComponentsInChildren<Animator>(true))
            UnityEngine.Object.DestroyImmediate(anim);
        foreach (ParticleSystemRenderer r in go.GetComponentsInChildren<ParticleSystemRenderer>(true))
            UnityEngine.Object.DestroyImmediate(r);
        foreach (ParticleSystem p in go.GetComponentsInChildren<ParticleSystem>(true))
            UnityEngine.Object.DestroyImmediate(p);
        foreach (Light l in go.GetComponentsInChildren<Light>(true))
            UnityEngine.Object.DestroyImmediate(l);
        foreach (SkinnedMeshRenderer skinned in go.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            UnityEngine.Object.DestroyImmediate(skinned);
        foreach (LineRenderer line in go.GetComponentsInChildren<LineRenderer>(true))
            UnityEngine.Object.DestroyImmediate(line);
        foreach (MeshRenderer renderer in go.GetComponentsInChildren<MeshRenderer>(true))
            UnityEngine.Object.DestroyImmediate(renderer);
        foreach (MeshFilter filter in go.GetComponentsInChildren<MeshFilter>(true))
            UnityEngine.Object.DestroyImmediate(filter);
        // Audio sources are kept but silenced on spawn, so no donor sound starts or loops by
        // itself.
        foreach (AudioSource audio in go.GetComponentsInChildren<AudioSource>(true))
        {
            audio.playOnAwake = false;
            audio.loop = false;
        }
        // Replace every UnityEvent field with a fresh instance so no donor listener survives.
        foreach (MonoBehaviour mb in go.GetComponentsInChildren<MonoBehaviour>(true))
        {
            if (mb == null) continue;
            // The loop walks up the base types because DeclaredOnly returns only the fields each
            // type declares itself. Private fields of base classes would be missed otherwise.
            for (Type type = mb.GetType(); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
            {
                // Only concrete UnityEvent types with a parameterless constructor can be created
                // by Activator, so any other field keeps its value.
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (typeof(UnityEventBase).IsAssignableFrom(field.FieldType) && !field.FieldType.IsAbstract
                        && field.FieldType.GetConstructor(Type.EmptyTypes) != null)
                        field.SetValue(mb, Activator.CreateInstance(field.FieldType));
            }
        }
        // Drop observed components that were destroyed above.
        foreach (Photon.Pun.PhotonView view in go.GetComponentsInChildren<Photon.Pun.PhotonView>(true))
            view.ObservedComponents?.RemoveAll(c => c == null);
    }

    /// Scales the body so that the vertical extent of its solid colliders matches the height.
    private static void ScaleBody(Transform body, float height)
    {
        float top = float.MinValue, bottom = float.MaxValue; // body-local extents
        foreach (Collider collider in body.GetComponentsInChildren<Collider>(true))
        {
            if (collider.isTrigger) continue;
            Vector3 center;
            float half;
            switch (collider)
            {
                case BoxCollider box: center = box.center; half = box.size.y * 0.5f; break;
                // Capsule direction 1 is the Y axis. For any other axis, the capsule's vertical
                // half-extent is its radius.
                case CapsuleCollider capsule: center = capsule.center; half = capsule.direction == 1 ? capsule.height * 0.5f : capsule.radius; break;
                case SphereCollider sphere: center = sphere.center; half = sphere.radius; break;
                default: continue;
            }
            // Account for each collider's own scale relative to the body.
            float chainScale = Mathf.Abs(collider.transform.lossyScale.y / Mathf.Max(0.0001f, body.lossyScale.y));
            Vector3 centerInBody = body.InverseTransformPoint(collider.transform.TransformPoint(center));
            top = Mathf.Max(top, centerInBody.y + half * chainScale);
            bottom = Mathf.Min(bottom, centerInBody.y - half * chainScale);
        }
        // This also covers a body with no solid box, capsule or sphere colliders, where top stays
        // at float.MinValue.
        if (top <= bottom) return; // no extents found; leave the donor body alone
        // Worked example: colliders spanning -0.2 to 1.6 give an extent of 1.8. A height of 0.7
        // then gives a factor of about 0.389. The clamp keeps extreme ratios within 0.05 to 4.
        float factor = Mathf.Clamp(height / (top - bottom), 0.05f, 4f);
        // Multiplying the existing local scale keeps the donor's proportions.
        body.localScale *= factor;
    }

    // --- souls / rewards (runtime side) ---

    internal static void ExpectSoul(Vector3 position, int value)
    {
        // Stale entries are dropped before adding, which keeps the list short when souls are never
        // claimed.
        Pending.RemoveAll(p => Time.time - p.Time > 10f);
        Pending.Add(new PendingSoul { Position = position, Value = value, Time = Time.time });
    }

    /// Highest Soul Hunter skill level among the players.
    internal static int TeamSoulHunter()
    {
        // The result is the highest skill level across all players, or 0 when the list is empty or
        // every entry is null.
        int level = 0;
        foreach (PlayerAvatar player in SemiFunc.PlayerGetList())
        {
            if (player != null)
                level = Mathf.Max(level, SkillEffects.Level(player, "IHM_ST_SoulHunter"));
        }
        return level;
    }

    [HarmonyPatch(typeof(ValuableObject), "DollarValueSetLogic")]
    private static class SoulValue
    {
        /// <summary>
        /// The prefix records whether the value was already set before the call, so the postfix
        /// only acts on the first time it is set.
        /// </summary>
        [HarmonyPrefix] private static void Prefix(ValuableObject __instance, out bool __state)
            => __state = __instance.dollarValueSet;

        [HarmonyPostfix, HarmonyPriority(Priority.First)]
        private static void Postfix(ValuableObject __instance, bool __state)
        {
            // The postfix does nothing if the value was already set, nothing is pending, it is not
            // the host, or the valuable is not an enemy drop.
            if (__state || Pending.Count == 0 || !SemiFunc.IsMasterClientOrSingleplayer()
                || !Patches.Effects.BiggerSoulDropsEffect.IsEnemyValuable(__instance)) return;
            PendingSoul best = null;
            float bestDistance = 9f; // 3 m
            foreach (PendingSoul p in Pending)
            {
                // The squared distance avoids a square root. A soul 2 m away gives 4, which is
                // below the 9 threshold.
                float d = (p.Position - __instance.transform.position).sqrMagnitude;
                // The nearest pending soul within range wins. The age check also skips expired
                // entries that ExpectSoul has not pruned yet.
                if (d < bestDistance && Time.time - p.Time < 10f) { best = p; bestDistance = d; }
            }
            if (best == null) return;
            // The matched soul is removed, so each pending soul sets the value of at most one
            // valuable.
            Pending.Remove(best);
            // Both the original and the current value are set to the queued amount.
            __instance.dollarValueOriginal = best.Value;
            __instance.dollarValueCurrent = best.Value;
        }
    }

    /// Spawns a random small or tiny valuable of the current level at the given position.
    internal static void SpawnSouvenir(Vector3 position)
    {
        // With no level generator or level, the list stays empty and the method returns without
        // spawning.
        Level level = LevelGenerator.Instance != null ? LevelGenerator.Instance.Level : null;
        var items = new List<PrefabRef>();
        if (level != null && level.ValuablePresets != null)
        {
            foreach (LevelValuables lv in level.ValuablePresets)
            {
                if (lv == null) continue;
                if (lv.small != null) items.AddRange(lv.small);
                if (lv.tiny != null) items.AddRange(lv.tiny);
            }
        }
        // Entries without a resource path are removed because the multiplayer branch spawns by
        // path.
        items.RemoveAll(p => p == null || string.IsNullOrEmpty(p.ResourcePath));
        if (items.Count == 0) return;
        PrefabRef item = items[UnityEngine.Random.Range(0, items.Count)];
        // In multiplayer, a room object is spawned by resource path through Photon. In single
        // player the prefab reference is instantiated directly, and nothing spawns if that
        // reference is null.
        if (SemiFunc.IsMultiplayer())
        {
            PhotonNetwork.InstantiateRoomObject(item.ResourcePath, position, Quaternion.identity);
        }
        else if (item.Prefab != null)
        {
            UnityEngine.Object.Instantiate(item.Prefab, position, Quaternion.identity);
        }
    }

    /// Spawns a random item or player upgrade from StatsManager's item dictionary at the
    /// given position.
    internal static void SpawnUpgrade(Vector3 position)
    {
        StatsManager stats = StatsManager.instance;
        if (stats == null) return;
        var candidates = new List<Item>();
        foreach (Item item in stats.itemDictionary.Values)
        {
            if (item == null || item.prefab == null || string.IsNullOrEmpty(item.prefab.ResourcePath)) continue;
            // Only item upgrades and player upgrades are candidates; every other item type is
            // skipped.
            if (item.itemType != SemiFunc.itemType.item_upgrade && item.itemType != SemiFunc.itemType.player_upgrade) continue;
            // When player upgrades are on, skip the vanilla upgrades a skill tree already covers.
            if (ModConfig.PlayerUpgradesEnabled.Value
                && IncreaseHardMod.Skills.SkillShopPatch.IsTreeOwnedVanilla(item)) continue;
            candidates.Add(item);
        }
        if (candidates.Count == 0) return;
        Item chosen = candidates[UnityEngine.Random.Range(0, candidates.Count)];
        // This spawns the same way as SpawnSouvenir: a Photon room object by resource path in
        // multiplayer, or a direct Instantiate of the prefab otherwise.
        if (SemiFunc.IsMultiplayer())
        {
            PhotonNetwork.InstantiateRoomObject(chosen.prefab.ResourcePath, position, Quaternion.identity);
        }
        else
        {
            UnityEngine.Object.Instantiate(chosen.prefab.Prefab, position, Quaternion.identity);
        }
    }
}
