/*
 * Helpers for props that roll on wheels. WheeledSpawnPose, on the master or in single player,
 * stands a newly spawned prop upright on the floor and rights it again if it settles tipped over
 * in its first seconds. WheeledPropPhysics supplies the shared parts: a downward ground probe per
 * axle, a low-friction contact material, a yaw-only upright rotation, body setup, and an assist
 * that pushes and steers a grabbed prop along the ground.
 */
using UnityEngine;

namespace IncreaseHardMod.Valuables;

internal sealed class WheeledSpawnPose : MonoBehaviour
{
	private System.Collections.IEnumerator Start()
	{
		// Waits one frame before touching the body; on non-master clients nothing is done.
		yield return null; if (!SemiFunc.IsMasterClientOrSingleplayer()) yield break;
		var body = GetComponent<Rigidbody>(); var grab = GetComponent<PhysGrabObject>(); if (body == null || grab == null) yield break;
		WheeledPropPhysics.AlignAtSpawn(body); grab.Teleport(body.position, body.rotation);
		float until = Time.time + 5f; int fixes = 0;
		// Every 0.5 s for 5 s, at most three times, a resting prop tilted 35° or more is stopped,
		// stood up again and teleported so the grab system takes the new pose. Grabbed, kinematic
		// or still-moving props are left alone.
		while (Time.time < until && fixes < 3 && this != null && body != null) { yield return new WaitForSeconds(0.5f); if (body == null || body.isKinematic || grab.grabbed) continue; float tilt = Vector3.Angle(body.transform.up, Vector3.up); if (tilt < 35f || body.linearVelocity.sqrMagnitude > .05f || body.angularVelocity.sqrMagnitude > .2f) continue; body.linearVelocity = Vector3.zero; body.angularVelocity = Vector3.zero; WheeledPropPhysics.AlignAtSpawn(body); grab.Teleport(body.position, body.rotation); Plugin.Log.LogInfo($"[Valuables] {name} tipped {tilt:0} deg after spawning at {body.position}; set upright."); fixes++; }
	}
}

internal static class WheeledPropPhysics
{
	private static PhysicsMaterial _rolling;
	internal static bool Contact(Transform root, Vector3 axle, float radius, RaycastHit[] hits, out RaycastHit contact)
	{
		contact = default;
		float nearest = float.PositiveInfinity;
		// The ray reaches 2.5 cm past the wheel radius, so a wheel just above the ground still
		// counts as touching it. Only as many hits as the caller's buffer holds are seen.
		int count = Physics.RaycastNonAlloc(axle, Vector3.down, hits, radius + 0.025f,
			~0, QueryTriggerInteraction.Ignore);
		for (int i = 0; i < count; i++)
		{
			var hit = hits[i];
			// Skips the prop's own colliders, players, enemies, surfaces steeper than about 53°
			// (normal·up below 0.6) and hits farther than the nearest so far.
			if (hit.collider == null || hit.collider.transform.IsChildOf(root) ||
				hit.collider.GetComponentInParent<PlayerAvatar>() != null ||
				hit.collider.GetComponentInParent<Enemy>() != null || Vector3.Dot(hit.normal, Vector3.up) < .6f ||
				hit.distance >= nearest) continue;
			nearest = hit.distance; contact = hit;
		}
		return !float.IsPositiveInfinity(nearest);
	}
	/// <summary>
	/// Created once and shared. Minimum combine means the lower friction wins against any surface,
	/// so wheels slide easily and never bounce.
	/// </summary>
	private static PhysicsMaterial RollingContact => _rolling == null ? _rolling = new PhysicsMaterial("IHM Wheeled Rolling Contact")
	{
		staticFriction = .035f, dynamicFriction = .025f, bounciness = 0,
		frictionCombine = PhysicsMaterialCombine.Minimum,
		bounceCombine = PhysicsMaterialCombine.Minimum
	} : _rolling;
	internal static void SetRollingContact(Collider collider) => collider.sharedMaterial = RollingContact;
	internal static Quaternion Upright(Quaternion rotation)
	{
		// Keeps only the heading: forward flattened onto the ground plane; if forward is vertical,
		// the up axis is flattened instead, else world forward.
		Vector3 direction = Vector3.ProjectOnPlane(rotation * Vector3.forward, Vector3.up);
		if (direction.sqrMagnitude < 0.001f) direction = Vector3.ProjectOnPlane(rotation * Vector3.up, Vector3.up);
		if (direction.sqrMagnitude < 0.001f) direction = Vector3.forward;
		return Quaternion.LookRotation(direction.normalized, Vector3.up);
	}
	internal static void Prepare(Rigidbody body)
	{
		body.constraints = RigidbodyConstraints.None;
		body.linearDamping = 0.04f; body.angularDamping = 0.2f; body.useGravity = true;
	}
	internal static void AlignAtSpawn(Rigidbody body)
	{
		var body_transform = body.transform;
		Quaternion pose = Upright(body_transform.rotation);
		body_transform.rotation = pose; body.rotation = pose;
		// Syncs the physics scene so the raycast and collider bounds below use the new rotation.
		Physics.SyncTransforms();
		RaycastHit[] hits = Physics.RaycastAll(body_transform.position + Vector3.up * .2f, Vector3.down, 3f, ~0, QueryTriggerInteraction.Ignore);
		float floor = float.NegativeInfinity;
		// Keeps the highest walkable hit within 3 m below a point 20 cm above the pivot, ignoring
		// the prop itself and anything under a Player-tagged root.
		foreach (var hit in hits) if (!hit.collider.transform.IsChildOf(body_transform) && !hit.collider.transform.root.CompareTag("Player") && Vector3.Dot(hit.normal, Vector3.up) > .6f) floor = Mathf.Max(floor, hit.point.y);
		if (float.IsNegativeInfinity(floor)) return;
		float lowest = float.PositiveInfinity;
		foreach (var c in body_transform.GetComponentsInChildren<Collider>()) if (c.enabled && !c.isTrigger) lowest = Mathf.Min(lowest, c.bounds.min.y);
		// Only ever lifts: floor 1.0 and lowest collider bottom 0.95 raise the prop 0.07 so it
		// rests 2 cm above the floor.
		if (lowest < floor + 0.02f) { Vector3 p = body_transform.position; p.y += floor + 0.02f - lowest; body_transform.position = p; body.position = p; }
	}
	internal static void Assist(Rigidbody body, Vector3 pull, Vector3 groundNormal, bool grabbed, bool grounded)
	{
		// Acts only on a grabbed, grounded, non-kinematic prop tilted less than about 49°
		// (up·world up at least 0.65).
		if (body.isKinematic || !grabbed || !grounded || Vector3.Dot(body.transform.up, Vector3.up) < .65f) return;
		Vector3 moveable = Vector3.ClampMagnitude(Vector3.ProjectOnPlane(pull, groundNormal), 1f); if (moveable.sqrMagnitude < .0004f) return;
		Vector3 groundSpeed = Vector3.ProjectOnPlane(body.linearVelocity, groundNormal);
		// Steers ground speed toward 1.6 × the clamped pull with gain 4: pulling at full strength
		// from rest asks 6.4, capped to 4 m/s².
		Vector3 desired = Vector3.ClampMagnitude((moveable * 1.6f - groundSpeed) * 4f, 4f);
		body.AddForce(desired, ForceMode.Acceleration);
		float turn = Vector3.SignedAngle(Vector3.ProjectOnPlane(body.transform.forward, groundNormal), moveable, groundNormal);
		// Past 90°, aiming the rear at the pull is the shorter turn, so the prop can roll
		// backwards rather than spin around.
		if (Mathf.Abs(turn) > 90f) turn = Mathf.DeltaAngle(0f, turn + 180f);
		// Yaw torque is 0.025 per degree capped at ±2, so a 60° error gives 1.5.
		body.AddTorque(groundNormal * Mathf.Clamp(turn * .025f, -2f, 2f), ForceMode.Acceleration);
	}
}
