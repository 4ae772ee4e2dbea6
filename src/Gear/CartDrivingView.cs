/*
 * Lifts the local player's camera while they push a flame cart, using a Harmony prefix and postfix
 * around the game's CameraPosition update. Each frame the postfix picks a target lift and eases
 * the current lift toward it. It then shortens the lift by an upward sphere cast so the camera
 * stays below ceilings and moves the camera up by the result. Lift and positions are kept per
 * camera in a weak table. On the next frame the prefix puts the camera back where it was first, so
 * lifts never stack.
 */
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace IncreaseHardMod.Gear;

[HarmonyPatch(typeof(CameraPosition), "Update")]
internal static class CartDrivingView
{
	private const float FlameLift = 0.6f;
	private const float LiftSpeed = 2f;
	private const float CameraRadius = 0.12f;
	private const float CeilingMargin = 0.04f;

	private static readonly int Obstructions =
		LayerMask.GetMask("Default", "PhysGrabObject", "PhysGrabObjectCart",
			"PhysGrabObjectHinge", "StaticGrabObject");

	// Weak keys: a destroyed camera's entry is collected with it.
	private static readonly ConditionalWeakTable<CameraPosition, ViewState> Views = new();

	/// <summary>
	/// Holds the eased lift and the camera's local position before and after it was applied.
	/// </summary>
	private sealed class ViewState
	{
		internal float Lift;
		internal Vector3 OriginalLocalPosition;
		internal Vector3 LiftedLocalPosition;
	}

	[HarmonyPrefix]
	private static void RestoreBasePosition(CameraPosition __instance)
	{
		if (!Views.TryGetValue(__instance, out ViewState? state) || state.Lift <= 0f)
			return;

		Transform camera = __instance.transform;
		// Restores only if nothing moved the camera since the postfix; a changed position is left
		// alone.
		if (camera.localPosition == state.LiftedLocalPosition)
			camera.localPosition = state.OriginalLocalPosition;
	}

	[HarmonyPostfix]
	private static void ApplyView(CameraPosition __instance)
	{
		PlayerAvatar player = PlayerAvatar.instance;
		// In any of these cases the view is dropped at once rather than eased back down.
		if (player == null || !player.isLocal || player.deadSet || player.isDisabled ||
			player.isTumbling || player.isCrawling || player.spectating ||
			__instance.overridePositionActive || __instance.overridePositionTimer > 0f ||
			GameDirector.instance == null ||
			GameDirector.instance.currentState != GameDirector.gameState.Main ||
			SemiFunc.MenuLevel())
		{
			Views.Remove(__instance);
			return;
		}

		float target = HandleLift(player.physGrabber);
		// Crouching scales the lift, so 0.6 becomes 0.36.
		if (player.isCrouching) target *= 0.6f;

		// Nothing to show and nothing left to relax: one dictionary lookup.
		if (target <= 0f && !Views.TryGetValue(__instance, out _)) return;

		ViewState state = Views.GetValue(__instance, _ => new ViewState());
		// At 2 units per second and 60 frames per second, each step is about 0.033, so a full 0.6
		// lift takes about 0.3 seconds.
		float lift = Mathf.MoveTowards(state.Lift, target, LiftSpeed * Time.deltaTime);

		Transform camera = __instance.transform;
		state.Lift = Clearance(camera.position, lift);

		if (state.Lift <= 0f)
		{
			// Keeps the entry while still pushing, so easing resumes from zero when room opens up.
			if (target <= 0f) Views.Remove(__instance);
			return;
		}

		// Stored after the prefix's restore, so it is the unlifted position the prefix will return
		// to.
		state.OriginalLocalPosition = camera.localPosition;
		camera.position += Vector3.up * state.Lift;
		state.LiftedLocalPosition = camera.localPosition;
	}

	private static float HandleLift(PhysGrabber? grabber)
	{
		if (grabber == null || !grabber.grabbed || grabber.grabbedPhysGrabObject == null)
			return 0f;

		return grabber.grabbedPhysGrabObject.TryGetComponent(out FlameCartHandle flameHandle) &&
			flameHandle.IsPushing(grabber)
				? FlameLift
				: 0f;
	}

	private static float Clearance(Vector3 origin, float lift)
	{
		if (lift <= 0f) return 0f;

		// Already overlapping an obstruction: show none rather than some.
		if (Physics.CheckSphere(origin, CameraRadius, Obstructions, QueryTriggerInteraction.Ignore))
			return 0f;

		// Casts the lift plus the margin so a ceiling just above the lifted spot still counts.
		if (Physics.SphereCast(origin, CameraRadius, Vector3.up, out RaycastHit hit,
			lift + CeilingMargin, Obstructions, QueryTriggerInteraction.Ignore))
		{
			// A hit at 0.30 gives 0.30 − 0.04 = 0.26, capped at the requested lift and never below
			// zero.
			return Mathf.Min(lift, Mathf.Max(0f, hit.distance - CeilingMargin));
		}
		return lift;
	}
}
