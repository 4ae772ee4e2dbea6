using BepInEx.Configuration;

namespace IncreaseHardMod
{
    // Binding for the economic surprise's own settings. They sit under the
    // Surprises section. Where those rows are missing, values are taken from
    // the old Economy section and the legacy Modules switch, after which the
    // old rows are removed.
    internal sealed class EconomicSurpriseConfig
    {
        internal ConfigEntry<int> Chance;
        internal ConfigEntry<int> StartLevel;

        internal static EconomicSurpriseConfig Bind(ConfigFile cfg)
        {
            // Rows not yet bound live only in the orphan map, so old keys must be looked up there
            // as well.
            var orphans = cfg.OrphanedEntries;
            string Raw(string section, string key)
            {
                var d = new ConfigDefinition(section, key);
                if (cfg.ContainsKey(d))
                {
                    return cfg[d].GetSerializedValue();
                }

                // Null means the key is absent in both places; callers treat null as "not
                // present".
                return orphans != null && orphans.TryGetValue(d, out var v) ? v : null;
            }

            // Values satisfied from any readable location below are seeded into
            // the new rows only when those rows are not actually there.
            bool haveNewChance = Raw("Surprises", "EconomyEventChancePercent") != null;
            bool haveNewStart = Raw("Surprises", "EconomyStartLevel") != null;
            string migChance = Raw("Economy", "EventChancePercent");
            string migStart = Raw("Economy", "StartLevel");
            // Only an explicit false disables the category; a missing or unparsable value leaves
            // it enabled.
            bool legacyOff = bool.TryParse(
                    Raw("Modules", "EconomyEvents") ?? Raw("Economy", "Enabled"), out bool modOn)
                && !modOn;

            bool saveOnSet = cfg.SaveOnConfigSet;
            // Binding and seeding would each write the file; saving is held off and done once at
            // the end.
            cfg.SaveOnConfigSet = false;
            EconomicSurpriseConfig bound;
            try
            {
                bound = new EconomicSurpriseConfig
                {
                    Chance = cfg.Bind("Surprises", "EconomyEventChancePercent", 50,
                        new ConfigDescription(
                            "Chance per eligible level of an economic surprise changing loot value, quota or extraction pay. Requires Modules/Surprises. 0 disables this category.",
                            new AcceptableValueRange<int>(0, 100))),
                    StartLevel = cfg.Bind("Surprises", "EconomyStartLevel", 2,
                        new ConfigDescription(
                            "Levels completed before economic surprises can appear. 2 = from the third level. Requires Modules/Surprises.",
                            new AcceptableValueRange<int>(0, 30))),
                };

                // A row already present in the file wins over every legacy value.
                if (!haveNewChance)
                {
                    // The old off switch takes priority over an old chance value, so a disabled
                    // setup stays disabled.
                    if (legacyOff)
                    {
                        bound.Chance.Value = 0;
                    }
                    else if (migChance != null)
                    {
                        // Serialized text passes through the entry's range check, so an
                        // out-of-range old value is clamped, not copied as is.
                        bound.Chance.SetSerializedValue(migChance);
                    }
                }

                if (!haveNewStart && migStart != null)
                {
                    bound.StartLevel.SetSerializedValue(migStart);
                }

                // Old keys survive in the file and in BepInEx's orphan map. Remove them
                // so they cannot act as a fallback on a re-bind, and so the next save
                // drops the stale rows.
                foreach (var stale in new[]
                {
                    new ConfigDefinition("Modules", "EconomyEvents"),
                    new ConfigDefinition("Economy", "Enabled"),
                    new ConfigDefinition("Economy", "EventChancePercent"),
                    new ConfigDefinition("Economy", "StartLevel"),
                })
                {
                    cfg.Remove(stale);
                    orphans?.Remove(stale);
                }
            }
            finally
            {
                // Restored even when binding throws, so the file keeps its normal save behaviour.
                cfg.SaveOnConfigSet = saveOnSet;
            }

            // One save with the caller's setting, writing seeded values and removing stale rows
            // together.
            if (saveOnSet)
            {
                cfg.Save();
            }

            return bound;
        }
    }
}
