// Stand-in for REPOLib's ValuablePresets module (REPOLib.Modules): the game's valuable pools by name.
using System.Collections.Generic;

namespace REPOLib.Modules
{
    public static class ValuablePresets
    {
        private static readonly Dictionary<string, LevelValuables> _presets = new Dictionary<string, LevelValuables>();

        // The registered pools plus every pool the game's levels use.
        public static IReadOnlyDictionary<string, LevelValuables> AllValuablePresets
        {
            get
            {
                var run = RunManager.instance;
                if (run != null && run.levels != null)
                    foreach (var level in run.levels)
                        if (level != null && level.ValuablePresets != null)
                            foreach (var preset in level.ValuablePresets)
                                if (preset != null && !_presets.ContainsKey(preset.name))
                                    _presets[preset.name] = preset;
                return _presets;
            }
        }

        // Answers the pool kept under the preset's name: the given one, or the one already there.
        public static LevelValuables RegisterValuablePreset(LevelValuables valuablePreset)
        {
            if (valuablePreset == null || string.IsNullOrEmpty(valuablePreset.name))
                return null;
            if (!_presets.TryGetValue(valuablePreset.name, out var kept))
                _presets[valuablePreset.name] = kept = valuablePreset;
            return kept;
        }
    }
}
