using UnityEngine;

namespace IncreaseHardMod.Patches.Effects
{
    // Main-thread driver for the smart-ping system.
    // Two jobs the decoupled halves can't do on their own:
    //   • drive PingController.Tick() on the main thread, where Unity API calls are safe
    //   • poll the ping hotkey through Input.GetKeyDown, which IS main-thread-safe
    //
    // Ping is a standalone client feature with its own config switch.
    // Early-returns while that switch is off.
    internal sealed class PingHud : MonoBehaviour
    {
        // Observed Level changes are only a cleanup signal, not authoritative lifecycle.
        private Level _lastLevel;

        private void Update()
        {
            // Checked every frame, so toggling the option takes effect immediately without
            // re-adding the component.
            if (!ModConfig.PingEnabled.Value) return;

            // Menus are the only hard stop.
            if (SafeMenuLevel()) return;

            RunManager runManager = RunManager.instance;
            // A null RunManager skips the level check but still ticks and polls; the first real
            // level always differs from the initial null and triggers one Clear.
            if (runManager != null && runManager.levelCurrent != _lastLevel)
            {
                _lastLevel = runManager.levelCurrent;
                PingController.Clear(); // prune pings from the previous level/run
            }

            // Reap expired pings before handling new input.
            PingController.Tick();

            // NoTextInputsActive guards against firing the hotkey while the player is typing in
            // the in-game chat (or any other input field).
            if (SemiFunc.NoTextInputsActive() && Input.GetKeyDown(ModConfig.PingKey.Value))
                PingController.PingFromAim();
        }

        /// <summary>
        /// Any exception from SemiFunc.MenuLevel counts as "not a menu", so pinging stays live
        /// rather than the whole Update being aborted.
        /// </summary>
        private static bool SafeMenuLevel()
        {
            try { return SemiFunc.MenuLevel(); }
            catch { return false; }
        }
    }
}
