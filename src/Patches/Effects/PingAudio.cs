/*
 * Plays a short cue for a ping of a given type, caching one Sound per type that is built on first
 * use from ItemAudio.Cue with the key from Key. Volume is read from the config on every call, so
 * changes apply without rebuilding the cue, and a value of zero or less skips playback. Any
 * exception during setup or playback is logged as a warning instead of propagating.
 */
using System;
using System.Collections.Generic;
using IncreaseHardMod.Visuals;
using UnityEngine;

namespace IncreaseHardMod.Patches.Effects
{
    internal static class PingAudio
    {
        /// <summary>
        /// Cache of built cues, filled lazily per ping type.
        /// </summary>
        private static readonly Dictionary<PingType, Sound> Cues = new Dictionary<PingType, Sound>();
        internal static string Key(PingType type)
        {
            // Several types share a key, and any type not listed falls back to "ping_location".
            switch (type)
            {
                case PingType.Valuable:
                    return "ping_valuable";
                case PingType.Enemy:
                    return "ping_enemy";
                case PingType.Item:
                    return "ping_item";
                case PingType.Upgrade:
                    return "ping_upgrade";
                case PingType.Cart:
                    return "ping_cart";
                case PingType.CosmeticBox:
                    return "ping_cosmetic";
                case PingType.Player:
                    return "ping_item";
                case PingType.Weapon:
                    return "ping_item";
                case PingType.Scooter:
                    return "ping_vehicle";
                case PingType.Crystal:
                    return "ping_upgrade";
                case PingType.SkillBox:
                    return "ping_upgrade";
                case PingType.MysteryBox:
                    return "ping_cosmetic";
                case PingType.Shrine:
                    return "ping_upgrade";
                default:
                    return "ping_location";
            }
        }

        internal static void Play(PingType type)
        {
            if (ModConfig.PingSoundVolume.Value <= 0f) return;
            try
            {
                Sound sound;
                if (!Cues.TryGetValue(type, out sound))
                {
                    sound = ItemAudio.Cue(Key(type), 0.45f);
                    // A spatial blend of 0 makes the cue fully 2D, so its position does not change
                    // loudness.
                    sound.SpatialBlend = 0f;
                    sound.VolumeRandom = 0f;
                    Cues[type] = sound;
                }
                // The config value is clamped to 0..1, so 1.4 plays at 1.
                sound.Volume = sound.VolumeDefault = Mathf.Clamp01(ModConfig.PingSoundVolume.Value);
                sound.VolumeRandomDefault = 0f;
                Camera camera = PingController.ActiveCamera();
                // Vector3.zero is used as the position when no active camera exists.
                sound.Play(camera != null ? camera.transform.position : Vector3.zero, 1f, 1f, 1f, 1f);
            }
            catch (Exception error)
            {
                Plugin.Log.LogWarning("[Ping] Audio cue unavailable: " + error.Message);
            }
        }
    }
}
