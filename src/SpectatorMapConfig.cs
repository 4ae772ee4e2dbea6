/*
 * Binds the spectator map settings in a BepInEx ConfigFile and carries values over from older key
 * layouts. Before binding, Bind records whether the new keys already have stored values, counting
 * orphaned entries that were read from the file but not yet bound. It also reads the legacy values
 * as raw strings. It then binds with auto-save suspended, fills new settings only where no value
 * was stored, deletes the legacy keys and saves once.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace IncreaseHardMod
{
    /// <summary>
    /// Spectator map settings. The legacy module/input entries are migrated and
    /// removed after reading so the config never advertises hidden settings.
    /// </summary>
    internal sealed class SpectatorMapConfig
    {
        internal ConfigEntry<bool> Enabled;
        internal ConfigEntry<KeyCode> HoldKey;
        internal ConfigEntry<float> ScreenFraction;

        private static readonly ConfigDefinition ModulesDefinition =
            new ConfigDefinition("Modules", "SpectatorMap");

        internal static SpectatorMapConfig Bind(ConfigFile cfg)
        {
            // OrphanedEntries holds file values for keys nothing has bound yet, so each lookup
            // checks both bound entries and orphans.
            var orphans = cfg.OrphanedEntries;
            var holdKey = new ConfigDefinition("Spectator Map", "HoldKey");
            // Presence is tested before Bind, because Bind creates the key with its default value
            // and a stored value could no longer be told apart from a new one.
            bool hasEnabled =
                cfg.ContainsKey(ModulesDefinition) || (orphans?.ContainsKey(ModulesDefinition) ?? false);
            bool hasKey =
                cfg.ContainsKey(holdKey) || (orphans?.ContainsKey(holdKey) ?? false);
            bool? legacyOld =
                LegacyEnabled(cfg, orphans, "DeadMapAccess", "Dead Map Access");
            bool? legacyNew =
                LegacyEnabled(cfg, orphans, "SpectatorMinimap", "Spectator Minimap");
            // The spectator map is enabled if either legacy flag is true, and also when neither
            // exists. Example: DeadMapAccess "False" and SpectatorMinimap absent gives false ||
            // false = false.
            bool legacyEnabled =
                legacyOld.HasValue || legacyNew.HasValue
                    ? legacyOld.GetValueOrDefault() || legacyNew.GetValueOrDefault()
                    : true;
            string legacyKeyValue = Raw(cfg, orphans, new ConfigDefinition("Spectator Minimap", "HoldKey"));
            // Auto-save is paused so the binds, migrated values and removals do not each write the
            // file; finally restores the flag even if binding throws.
            bool save = cfg.SaveOnConfigSet;
            cfg.SaveOnConfigSet = false;
            SpectatorMapConfig result;
            try
            {
                result = new SpectatorMapConfig
                {
                    Enabled = cfg.Bind(ModulesDefinition, true, new ConfigDescription(
                        "Map for dead/spectating players. Follows the spectator camera. "
                        + "Normal map key or hold key opens it; arrows pan, map zoom keys change "
                        + "scale, Home restores follow.")),
                    HoldKey = cfg.Bind("Spectator Map", "HoldKey", KeyCode.Tab, new ConfigDescription(
                        "Hold this key while dead to show the spectator map. The game's normal "
                        + "map binding also works.")),
                    ScreenFraction = cfg.Bind("Spectator Map", "ScreenFraction", 0.8f, new ConfigDescription(
                        "Map size relative to reference screen height. 0.8 = a large map.",
                        new AcceptableValueRange<float>(0.1f, 0.9f))),
                };
                // A value already stored under the new key wins, and legacy values only fill
                // settings that had none.
                if (!hasEnabled) result.Enabled.Value = legacyEnabled;
                if (!hasKey && !string.IsNullOrEmpty(legacyKeyValue))
                    result.HoldKey.SetSerializedValue(legacyKeyValue);
                RemoveLegacyEntries(cfg, orphans);
            }
            finally { cfg.SaveOnConfigSet = save; }
            // One save at the end persists the migrated values and removals, but only when
            // auto-save was originally on.
            if (save) cfg.Save();
            return result;
        }

        /// <summary>
        /// The shared Modules entry takes precedence over the section's Enabled entry. Null means
        /// neither is present or the chosen text is not a bool. A present but unparsable shared
        /// value yields null without consulting the local one.
        /// </summary>
        private static bool? LegacyEnabled(
            ConfigFile cfg,
            Dictionary<ConfigDefinition, string> orphans,
            string module,
            string section)
        {
            string shared = Raw(cfg, orphans, new ConfigDefinition("Modules", module));
            string local = Raw(cfg, orphans, new ConfigDefinition(section, "Enabled"));
            return bool.TryParse(shared ?? local, out bool value) ? (bool?)value : null;
        }

        /// <summary>
        /// Returns the bound entry's serialized text first, then the orphaned file text, otherwise
        /// null.
        /// </summary>
        private static string Raw(
            ConfigFile cfg,
            Dictionary<ConfigDefinition, string> orphans,
            ConfigDefinition key)
        {
            if (cfg.ContainsKey(key)) return cfg[key].GetSerializedValue();
            return orphans != null && orphans.TryGetValue(key, out string value) ? value : null;
        }

        /// <summary>
        /// Keys are dropped from both the bound entries and the orphan list, so neither carries
        /// them into the next save.
        /// </summary>
        private static void RemoveLegacyEntries(
            ConfigFile cfg,
            Dictionary<ConfigDefinition, string> orphans)
        {
            foreach (var key in new[]
            {
                new ConfigDefinition("Modules", "DeadMapAccess"),
                new ConfigDefinition("Modules", "SpectatorMinimap"),
                new ConfigDefinition("Dead Map Access", "Enabled"),
                new ConfigDefinition("Spectator Minimap", "Enabled"),
                new ConfigDefinition("Spectator Minimap", "HoldKey"),
                new ConfigDefinition("Spectator Minimap", "ToggleKey"),
                new ConfigDefinition("Spectator Minimap", "Scale"),
            })
            {
                cfg.Remove(key);
                orphans?.Remove(key);
            }
        }
    }
}
