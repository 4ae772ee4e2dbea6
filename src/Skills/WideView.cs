using HarmonyLib;
using UnityEngine;

// Wide View: widens the player camera FOV by the perk's bonus while its toggle is on.
// Driving the native CameraZoom's own target (playerZoomDefault) makes the renderer ease
// to the wider FOV itself.
namespace IncreaseHardMod.Skills
{
    [HarmonyPatch(typeof(CameraZoom), "Update")]
    internal static class WideView
    {
        /// <summary>
        /// Easing rate for the applied bonus, so a change of 10 degrees takes about a third of a
        /// second.
        /// </summary>
        private const float DegreesPerSecond = 30f;

        private static CameraZoom _zoom;
        private static float _native;
        /// <summary>
        /// Bonus currently written into playerZoomDefault on top of _native; eased toward
        /// TargetBonus each frame.
        /// </summary>
        private static float _applied;

        internal static bool Enabled
        {
            // A missing config entry counts as on, so the perk applies if the toggle was never
            // bound.
            get { return ModConfig.SkillWideViewOn == null || ModConfig.SkillWideViewOn.Value; }
        }

        internal static void Toggle()
        {
            // Does nothing unless the local player owns the perk, so the toggle cannot be flipped
            // without it.
            if (ModConfig.SkillWideViewOn == null || !SkillEffects.LocalHas("IHM_ST_WideView"))
                return;
            ModConfig.SkillWideViewOn.Value = !ModConfig.SkillWideViewOn.Value;
            Plugin.Log.LogInfo("[Skills] Wide View " + (ModConfig.SkillWideViewOn.Value ? "on" : "off") + ".");
        }

        private static float TargetBonus()
        {
            // Returning 0 lets the easing below walk the FOV back to native when toggled off.
            if (!Enabled)
                return 0f;
            return PerkRules.FovBonus(SkillEffects.LocalLevel("IHM_ST_WideView"));
        }

        private static void Prefix(CameraZoom __instance)
        {
            if (__instance.PlayerController == null)
                return;  // only the player camera

            // A different zoom instance (a new scene) invalidates the captured native FOV.
            if (__instance != _zoom)
            {
                _zoom = __instance;
                // Captured before any bonus is written to this instance, so _native stays the
                // unmodified default.
                _native = __instance.playerZoomDefault;
                _applied = 0f;
            }

            float target = TargetBonus();
            // Nothing to write once the eased value has reached the target; exact equality holds
            // because MoveTowards lands on the target exactly.
            if (_applied == target)
                return;

            // Steps at most DegreesPerSecond * deltaTime per frame, e.g. 0.5 degrees at 60 fps.
            float next = Mathf.MoveTowards(_applied, target, DegreesPerSecond * Time.deltaTime);
            float oldPerk = _native + _applied;
            float newPerk = _native + next;
            __instance.playerZoomDefault = newPerk;
            // Retarget the in-flight zoom when no override is active, so the renderer
            // animates to the new FOV.
            if (!__instance.OverrideActive)
            {
                // Only zoom values still sitting at the old perk FOV are moved; a zoom heading
                // elsewhere is left alone.
                if (Mathf.Abs(__instance.zoomNew - oldPerk) < 0.01f)
                    __instance.zoomNew = newPerk;
                if (Mathf.Abs(__instance.zoomPrev - oldPerk) < 0.01f)
                    __instance.zoomPrev = newPerk;
            }
            // Stored last so the next frame compares against the value actually written.
            _applied = next;
        }
    }
}
