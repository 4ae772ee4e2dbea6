using IncreaseHardMod.Patches.Effects;
using UnityEngine;

namespace IncreaseHardMod.Hud;

// Per-frame driver for the HUD layer. Owns no message state - callers push notices in their
// own ticks and the HUD layer only renders what is due.
internal sealed class HudRuntime : MonoBehaviour
{
    private void LateUpdate()
    {
        // LateUpdate runs after the ordinary Update calls, so notices pushed this frame are drawn
        // in this frame.
        HudVitals.Tick();
        HudNotify.Tick();
        HudConditions.Tick();
    }

    private void OnDestroy()
    {
        // Notices and conditions of this round must not survive into the next.
        HudNotify.ClearAll();
        // Both are cleared when the runtime object is destroyed, so nothing carries over into a
        // new runtime.
        HudConditions.ClearAll();
    }
}
