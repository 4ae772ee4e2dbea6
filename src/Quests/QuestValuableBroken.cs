/*
 * Before an impact detector destroys its object, the host or singleplayer game passes the valuable
 * to QuestManager.OnValuableDestroyed.
 */
using HarmonyLib;
using IncreaseHardMod.Skills;

namespace IncreaseHardMod.Quests;

/// <summary>Reports destroyed valuables, other than monster-dropped ones, to the quest tracker.</summary>
[HarmonyPatch(typeof(PhysGrabObjectImpactDetector), nameof(PhysGrabObjectImpactDetector.DestroyObject))]
internal static class QuestValuableBroken
{
    [HarmonyPrefix]
    private static void Prefix(PhysGrabObjectImpactDetector __instance, bool forced)
    {
        // Skips non-valuables, clients, and destructions that are disabled unless forced.
        if (!__instance.isValuable || (__instance.destroyDisable && !forced) || !SemiFunc.IsMasterClientOrSingleplayer()) return;
        var pgo = __instance.physGrabObject;
        // Objects already marked dead are not reported.
        if (pgo == null || pgo.dead) return;
        if (__instance.GetComponent<ValuableObject>() is ValuableObject vo && vo.GetComponent<EnemyValuable>() == null)
            QuestManager.OnValuableDestroyed(vo);
    }
}
