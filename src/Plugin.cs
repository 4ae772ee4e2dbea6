/*
 * Acts as the BepInEx plugin entry point and sets up the mod once when the plugin loads. Awake
 * publishes the static instance and logger, initialises configuration, applies each Harmony patch
 * class on its own, and registers upgrades and the skill store. It then builds one persistent
 * runtime GameObject that hosts the mod's MonoBehaviour controllers and HUDs. The same builder
 * runs again on every scene load but returns early while that object still exists.
 */
using System;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace IncreaseHardMod
{
    [BepInPlugin("com.lanrorio.increasehardmod", "IncreaseDifficultyMod", "0.10.13")]
    [BepInDependency("REPOLib", BepInDependency.DependencyFlags.HardDependency)]
    public class Plugin : BaseUnityPlugin
    {
        private static GameObject _runtimeObject;

        public static Plugin Instance { get; private set; }

        public static ManualLogSource Log { get; private set; }

        private readonly Harmony _harmony = new Harmony("com.lanrorio.increasehardmod");

        private void Awake()
        {
            // Log is assigned before the patch loop because the loop's error path writes to it.
            Instance = this;
            Log = Logger;
            // Writes the assembly path and module version id so the log shows exactly which built
            // DLL was loaded.
            Log.LogInfo(string.Format("[Build] DLL={0}; MVID={1}",
                typeof(Plugin).Assembly.Location, typeof(Plugin).Module.ModuleVersionId));
            // Configuration is initialised before any patch class is applied or any upgrade is
            // registered.
            ModConfig.Init(Config);
            // Patches are applied one class at a time, for every type carrying HarmonyPatch
            // including inherited attributes. A class that throws is logged and skipped, and the
            // remaining classes are still patched.
            foreach (Type type in typeof(Plugin).Assembly.GetTypes())
            {
                if (!type.IsDefined(typeof(HarmonyPatch), true))
                    continue;
                try
                {
                    // CreateClassProcessor(...).Patch() applies all patch methods declared in that
                    // one class.
                    _harmony.CreateClassProcessor(type).Patch();
                }
                catch (Exception ex)
                {
                    Log.LogError("Patch " + type.FullName + " failed: " + ex.Message);
                }
            }
            Upgrades.StaminaUpgrade.Register();
            Upgrades.HpRegenUpgrade.Register();
            Upgrades.DeathProtectionUpgrade.Register();
            Upgrades.BatteryLifeUpgrade.Register();
            Upgrades.CombatDamageUpgrades.Register();
            Upgrades.SurvivalUpgrades.Register();
            Upgrades.AutoscanUpgrade.Register();
            Upgrades.MapUpgrade.Register();
            Upgrades.InventorySlotsUpgrade.Register();
            Upgrades.PingUpgrades.Register();
            Upgrades.TruckUpgrades.Register();
            Skills.SkillStore.Register();
            // Every later scene load calls EnsureRuntimeObject again, so the host object is
            // rebuilt if it has been destroyed.
            SceneManager.sceneLoaded += OnSceneLoaded;
            EnsureRuntimeObject();
            Log.LogInfo("IncreaseDifficultyMod v0.10.13 loaded.");
        }

        private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            EnsureRuntimeObject();
        }

        /// <summary>
        /// Unity's overloaded null check treats a destroyed GameObject as null, so a destroyed host
        /// is rebuilt, while a live one makes this method a no-op.
        /// </summary>
        private static void EnsureRuntimeObject()
        {
            if (_runtimeObject != null)
                return;

            var runtime = new GameObject("IncreaseHardMod_Runtime");
            runtime.AddComponent<Networking.ModNetwork>();
            runtime.AddComponent<Cosmetics.CostumeChannels.Sync>();
            runtime.AddComponent<Upgrades.InventorySlotsUpgrade.Controller>();
            runtime.AddComponent<VoiceRecoveryController>();
            runtime.AddComponent<Upgrades.TruckUpgrades.SellController>();
            runtime.AddComponent<Patches.Effects.PingHud>();
            runtime.AddComponent<Patches.Effects.LevelInfoHud>();
            runtime.AddComponent<Patches.Effects.SpectatorMapHud>();
            runtime.AddComponent<Patches.Effects.QuestHud>();
            runtime.AddComponent<Hud.HudRuntime>();
            // ArmorHud is set up through a static call rather than added as a component, and that
            // call repeats whenever a new host object is built.
            Patches.Effects.ArmorHud.Register();
            runtime.AddComponent<Patches.Effects.RoundResultsHud>();
            runtime.AddComponent<ModifierHud.BlackMarketHud>();
            runtime.AddComponent<Patches.Effects.ItemUnstuckController>();
            runtime.AddComponent<Valuables.LootSafetyNet>();
            runtime.AddComponent<Challenges.ChallengeManager>();
            runtime.AddComponent<Challenges.MapRitual>();
            runtime.AddComponent<Gear.Shock.Controller>();
            runtime.AddComponent<Skills.BuffPerks.Controller>();
            runtime.AddComponent<Patches.Effects.ServerInfoHud>();
            runtime.AddComponent<Patches.Effects.ShoppingListHud>();
            runtime.AddComponent<Gear.ShopItemInfo>();
            runtime.AddComponent<Upgrades.UpgradeShelfRack>();
            runtime.AddComponent<Patches.Effects.MapVoteController>();
            runtime.AddComponent<Upgrades.HpRegenUpgrade.RegenController>();
            runtime.AddComponent<Upgrades.AutoscanUpgrade.ScanController>();
            runtime.AddComponent<Upgrades.MapUpgrade.MapController>();
            runtime.AddComponent<Upgrades.MapUpgrade.MarkerController>();
            runtime.AddComponent<Upgrades.RespawnList>();
            runtime.AddComponent<Patches.Effects.PingAssist>();
            runtime.AddComponent<Courier.CourierManager>();
            runtime.AddComponent<Visuals.WingedCircletDriver>();
            runtime.AddComponent<Economy.MoonSync>();
            runtime.AddComponent<Patches.Effects.HostRunControls>();
            runtime.AddComponent<Skills.SkillStore.HostController>();
            runtime.AddComponent<Skills.SkillEffects.StaminaController>();
            runtime.AddComponent<Skills.FlashStun>();
            runtime.AddComponent<Skills.SupportPerks.StatusController>();
            runtime.AddComponent<Skills.TradeOffs.OracleController>();
            runtime.AddComponent<Skills.SkillTreeScreen>();
            runtime.AddComponent<Visuals.IcePrewarm>();
            // Without DontDestroyOnLoad, each scene change would destroy the host, and the next
            // sceneLoaded would rebuild it with fresh component state.
            UnityEngine.Object.DontDestroyOnLoad(runtime);
            // The reference is stored only after setup, and it is what makes later calls return
            // early.
            _runtimeObject = runtime;
            // The component count includes the Transform, so it is one more than the number of
            // AddComponent calls.
            Log.LogInfo(string.Format("[Init] Runtime object created (scene-load): active={0}, components={1}.",
                runtime.activeInHierarchy, runtime.GetComponents<Component>().Length));
        }
    }
}
