using System;
using System.Collections.Generic;
using System.IO;
using IncreaseHardMod.Economy;
using IncreaseHardMod.Example;
using IncreaseHardMod.Modifiers;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace IncreaseHardMod.Tests
{
    /// <summary>
    /// The one plug-in of the test process, started through the example's own start code in a
    /// folder of its own, with every log line kept. Each test begins from a freshly loaded level.
    /// </summary>
    internal static class Game
    {
        internal static readonly List<string> Log = new List<string>();
        internal static readonly string Root = Path.Combine(Path.GetTempPath(), "ihm-tests-" + Guid.NewGuid().ToString("N"));
        internal static string ConfigFile => Path.Combine(Root, "BepInEx", "config", "com.lanrorio.increasehardmod.cfg");

        private static bool _started;

        /// <summary>A settings file from before the module switches moved to [Modules].</summary>
        internal const string LegacyConfig = "[Server Info]\nEnabled = false\n";

        internal static void Start()
        {
            if (_started) return;
            _started = true;
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile));
            File.WriteAllText(ConfigFile, LegacyConfig);
            BepInEx.Logging.Logger.LogEvent += (_, e) => { lock (Log) Log.Add(e.ToString()); };
            Application.logMessageReceived += (text, stack, type) => { lock (Log) Log.Add("[Unity " + type + "] " + text); };
            GameHost.Start(Root);
            StubHost.RunFrames(5);
        }

        /// <summary>Loads the level scene again and runs until it is generated.</summary>
        internal static void FreshLevel()
        {
            Start();
            SceneManager.LoadScene(GameHost.LevelScene);
            WaitGenerated();
        }

        /// <summary>Runs until the level that is loading is generated.</summary>
        internal static void WaitGenerated()
        {
            for (int i = 0; i < 120 && (LevelGenerator.Instance == null || !LevelGenerator.Instance.Generated); i++)
                StubHost.RunFrame();
            StubHost.RunFrames(2);
        }

        /// <summary>Sends the level's monsters away for the rest of the test, as a despawn does.</summary>
        internal static void MonstersLeave()
        {
            foreach (EnemyParent enemy in EnemyDirector.instance.enemiesSpawned.ToArray())
                enemy.Despawn();
        }

        /// <summary>Sets the run's level to the shop and loads the level scene as FreshLevel does.</summary>
        internal static void Shop()
        {
            Start();
            RunManager.instance.levelCurrent = RunManager.instance.levelShop[0];
            FreshLevel();
        }

        /// <summary>
        /// Keeps the run's level, depth and saved stats (money, items, health, slots) as they are
        /// now; disposed, it puts them back with that depth's moon and clears the rolled modifiers,
        /// economy event and shop economy.
        /// </summary>
        internal static IDisposable KeepRun()
        {
            RunManager run = RunManager.instance;
            StatsManager stats = StatsManager.instance;
            Level level = run.levelCurrent;
            int completed = run.levelsCompleted;
            var saved = new Dictionary<Dictionary<string, int>, Dictionary<string, int>>();
            foreach (Dictionary<string, int> dictionary in stats.dictionaryOfDictionaries.Values)
                saved[dictionary] = new Dictionary<string, int>(dictionary);
            var items = new Dictionary<string, string>(stats.item);
            return new Undo(() =>
            {
                ModifierManager.ApplyReceived(LevelModifiers.Empty);
                EconomyEvents.Set(0);
                ShopEconomy.Set(0);
                run.levelCurrent = level;
                run.levelsCompleted = completed;
                run.moonLevel = run.CalculateMoonLevel(completed);
                foreach (var (dictionary, values) in saved)
                {
                    dictionary.Clear();
                    foreach (var (key, value) in values)
                        dictionary[key] = value;
                }
                stats.item.Clear();
                foreach (var (key, value) in items)
                    stats.item[key] = value;
            });
        }

        /// <summary>The truck leaves for a run level: the level changes and runs until it is generated.</summary>
        internal static void NextLevel()
        {
            RunManager.instance.ChangeLevel(false, false, RunManager.ChangeLevelType.RunLevel);
            WaitGenerated();
        }

        /// <summary>
        /// Gives the local player these upgrade or skill levels; disposed, it takes them back to 0.
        /// </summary>
        internal static IDisposable Owning(params (string Id, int Level)[] levels)
        {
            string steamId = GameHost.LocalPlayer.steamID;
            foreach (var (id, level) in levels)
                REPOLib.Modules.Upgrades.GetUpgrade(id).SetLevel(steamId, level);
            return new Undo(() =>
            {
                foreach (var (id, _) in levels)
                    REPOLib.Modules.Upgrades.GetUpgrade(id).SetLevel(steamId, 0);
            });
        }

        /// <summary>Sets the setting to the value; disposed, it puts back the value it had.</summary>
        internal static IDisposable Setting<T>(BepInEx.Configuration.ConfigEntry<T> entry, T value)
        {
            T old = entry.Value;
            entry.Value = value;
            return new Undo(() => entry.Value = old);
        }

        private sealed class Undo : IDisposable
        {
            private readonly Action _undo;

            internal Undo(Action undo) => _undo = undo;

            public void Dispose() => _undo();
        }
    }
}
