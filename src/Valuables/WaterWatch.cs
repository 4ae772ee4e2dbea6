/*
 * Animates a two-chamber liquid timer: the top and bottom pools fill and drain as LiquidFlow
 * advances the fill from how upright the object is, drops fall between them while liquid flows,
 * and the colours and a point light drift slowly. Start clones each liquid material and records
 * mesh half-heights. Each Update runs Advance to move the state, then Draw to apply it to
 * transforms and materials. The master or single-player copy also sends fill, phase and colour
 * epoch every half second; other clients extrapolate each snapshot by its network age and ease the
 * drop phase toward it rather than jumping.
 */
using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace IncreaseHardMod.Valuables;

// Turning the two faces toward the player scales both liquid chambers along
// the case's own Y axis, so one flow empties one chamber while the other rises.
internal sealed class WaterWatch : MonoBehaviour
{
	private ValuableArtInstance _art; private Light _glow;
	/// <summary>
	/// Each entry holds a liquid binding, its per-instance material clone and the mesh's
	/// half-height along local Y, which Draw uses to keep one end of a pool fixed while the pool
	/// scales.
	/// </summary>
	private readonly List<(ValuablePartBinding B, Material M, float H)> _liquids = new();
	// 1 = all water is in the upper face.
	private float _upper = 1f, _displayUpper = 1f; private float _broadcast, _drip;
	private float _visibleFlow;
	/// <summary>
	/// Starts at -1 so the first snapshot is accepted; after that, a snapshot is taken only if its
	/// stamp is newer than the last one applied.
	/// </summary>
	private double _flowPhase, _received = -1;
	private float _phaseCorrection;
	private double _phaseEpoch, _lastTick;
	private static float FlowSeconds => Mathf.Clamp(InteractiveValuables.FlowSeconds?.Value ?? 32f, 12f, 120f);
	/// <summary>
	/// In multiplayer this is the shared Photon clock, so stamps and the colour epoch mean the same
	/// moment on every client.
	/// </summary>
	private double Now => GameManager.Multiplayer() ? PhotonNetwork.Time : Time.timeAsDouble;

	private void Start()
	{
		_art = GetComponent<ValuableArtInstance>();
		if (_art == null || !_art.EnsureBindings()) { enabled = false; return; }
		// Seeding the phase from the clock starts drops partway through a cycle, not at zero.
		_lastTick = _phaseEpoch = Now; _flowPhase = (Now / 5.5) % 1.0;
		foreach (var b in _art.bindings)
		{
			if (b.group != "drop" && b.group != "top_pool" && b.group != "bottom_pool") continue;
			var main = b.node.GetComponent<MeshRenderer>();
			if (main.sharedMaterial == null) continue;
			// The clone is assigned back so colour writes in Draw change only this object, not
			// others using the same shared material.
			var material = new Material(main.sharedMaterial);
			main.sharedMaterial = material;
			material.EnableKeyword("_EMISSION");
			_liquids.Add((b, material, b.node.GetComponent<MeshFilter>().sharedMesh.bounds.extents.y));
		}
		var go = new GameObject("Water watch soft glow");
		go.transform.SetParent(_art.visualRoot, false); go.transform.localPosition = new Vector3(0, 0.13f, 0);
		_glow = go.AddComponent<Light>(); _glow.type = LightType.Point; _glow.range = 5f; _glow.intensity = 2f;
		_glow.shadows = LightShadows.None; _glow.renderMode = LightRenderMode.ForcePixel;
	}

	private float Upright
	{
		get
		{
			Vector3 g = Physics.gravity.sqrMagnitude > 0.01f ? -Physics.gravity.normalized : Vector3.up;
			// Cosine of the tilt between the case's up axis and the direction opposite gravity: 1
			// upright, 0 on its side, -1 inverted; with near-zero gravity, world up stands in.
			return Vector3.Dot(transform.up, g);
		}
	}

	private void Update()
	{
		if (_art == null || _glow == null) return;
		double stamp = Now;
		// Capping dt at 0.1 s keeps a hitch or a clock jump from draining a chamber in one frame;
		// a backwards clock gives 0.
		float dt = Mathf.Clamp((float)(stamp - _lastTick), 0f, 0.1f); _lastTick = stamp;
		Advance(dt); Draw();
		if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
		_broadcast -= Time.deltaTime;
		if (_broadcast <= 0f) { _broadcast = 0.5f; var pv = GetComponent<PhotonView>(); if (GameManager.Multiplayer() && pv != null) pv.RPC("IHM_WatchLiquid", RpcTarget.Others, _upper, _phaseEpoch, _flowPhase, stamp); }
		_drip -= Time.deltaTime;
		// While liquid flows, the drip sound repeats every 1.4 s.
		if (LiquidFlow.Flowing(_upper, Upright) && _drip <= 0f) { _drip = 1.4f; GetComponent<ValuableFoley>()?.Emit(ValuableFoley.Drip, 0.055f); }
	}

	internal void Advance(float dt)
	{
		float up = Upright;
		_upper = LiquidFlow.Advance(_upper, up, dt, FlowSeconds);
		// At a signed rate of magnitude 1 a drop cycle takes 5.5 s; a negative rate runs the drops
		// backwards.
		if (LiquidFlow.Flowing(_upper, up)) _flowPhase += LiquidFlow.SignedRate(up) * dt / 5.5;
		// Frame-rate independent easing: at 60 fps blend is 1 - e^(-0.133), about 0.125, so each
		// frame applies about an eighth of the remaining phase correction.
		float blend = 1f - Mathf.Exp(-dt * 8f);
		float correction = _phaseCorrection * blend; _phaseCorrection -= correction;
		// Wrapping keeps the phase in [0, 1), which Draw and the correction maths expect.
		_flowPhase += correction; _flowPhase -= Math.Floor(_flowPhase);
		_displayUpper = Mathf.Lerp(_displayUpper, _upper, blend);
		_visibleFlow = Mathf.Lerp(_visibleFlow, LiquidFlow.Flowing(_upper, up) ? 1f : 0f, blend);
	}

	[PunRPC]
	private void IHM_WatchLiquid(float upper, double phase, double flowPhase, double stamp, PhotonMessageInfo info = default)
	{
		// Ignores snapshots not from the master, with non-finite values, a fill outside 0 to 1, a
		// stamp no newer than the last, or a stamp over 2 s ahead of local time.
		if (!SemiFunc.MasterOnlyRPC(info) || !ValuableDynamics.Finite(upper) || upper < 0f || upper > 1f || !ValuableDynamics.Finite(flowPhase) || !ValuableDynamics.Finite(phase) || !ValuableDynamics.Finite(stamp) || stamp <= _received || stamp > Now + 2) return;
		float networkAge = Mathf.Clamp((float)(Now - stamp), 0f, 1f);
		_upper = LiquidFlow.Advance(upper, Upright, networkAge, FlowSeconds);
		_phaseEpoch = phase; _received = stamp;
		double expected = flowPhase + (LiquidFlow.Flowing(upper, Upright) ? LiquidFlow.SignedRate(Upright) * networkAge / 5.5 : 0);
		// DeltaAngle on a 360 scale yields the shortest wrapped gap, from -0.5 to 0.5: local 0.95
		// and expected 0.05 give +0.1, not -0.9, so drops move forward slightly instead of
		// rewinding.
		_phaseCorrection = Mathf.DeltaAngle((float)_flowPhase * 360f, (float)(expected % 1.0) * 360f) / 360f;
	}

	private void Draw()
	{
		if (_art == null || _art.casePivot == null || _glow == null) return;
		_art.casePivot.localRotation = Quaternion.identity;
		float up = Upright;
		// Gravity in the case's own basis.
		Vector3 local = transform.InverseTransformDirection(Physics.gravity.normalized);
		Color blue = new(0.025f, 0.13f, 0.85f), red = new(0.9f, 0.025f, 0.28f), teal = new(0.04f, 0.65f, 0.65f);
		// The colour swings between blue and red about every 78.5 s (2π / 0.08); measuring from
		// the shared epoch keeps clients in step.
		float glass = 0.5f + 0.5f * Mathf.Sin((float)(Now - _phaseEpoch) * 0.08f);
		Color last = Color.Lerp(blue, red, glass);
		foreach (var (node, material, extentY) in _liquids)
		{
			if (node == null || node.node == null || material == null) continue;
			Vector3 position = node.rest;
			Color color = last;
			if (node.group == "drop")
			{
				float p = Mathf.Repeat((float)_flowPhase + node.phase, 1f);
				// Drops grow over the first 14% of a cycle and shrink over the last 16%: at p =
				// 0.07 the size is half of _visibleFlow; the 0.001 floor avoids a zero scale.
				float life = Mathf.Max(0.001f, _visibleFlow * Mathf.Min(1f, p / 0.14f, (1f - p) / 0.16f));
				position.y = Mathf.Lerp(0.179f, 0.047f, p);
				// A slight lateral offset toward gravity.
				position.x = Mathf.Clamp(node.rest.x + local.x * 0.012f * Mathf.Sin(p * Mathf.PI), -0.028f, 0.028f); position.z = Mathf.Clamp(node.rest.z + local.z * 0.003f, -0.007f, 0.007f);
				node.node.localScale = new Vector3(life, life * (1f + 0.18f * Mathf.Sin(p * Mathf.PI)), life);
				color = Color.Lerp(node.phase < 0.5f ? blue : red, teal, 0.12f + 0.15f * glass);
			}
			else
			{
				float amount = node.group == "top_pool" ? _displayUpper : 1f - _displayUpper;
				float level = Mathf.Lerp(0.06f, 1.05f, amount);
				// Scaling about the mesh centre shrinks both ends, so the pool shifts by extentY ×
				// (1 - level) toward gravity; upright this keeps the bottom fixed, inverted the
				// top, and on its side neither.
				position.y = node.rest.y + (-up) * extentY * (1f - level);
				node.node.localScale = new Vector3(1f, level, 1f);
				// Slightly tilt the surface by case roll.
				var tilt = Quaternion.Euler(local.z * 15f, 0f, -local.x * 15f);
				// Each axis gives at most 15°, but together they could exceed it, so RotateTowards
				// caps the total at 15°.
				node.node.localRotation = Quaternion.RotateTowards(Quaternion.identity, tilt, 15f);
				color = Color.Lerp(node.group == "top_pool" ? blue : red, last, 0.35f);
			}
			node.node.localPosition = position;
			foreach (string c in new[] { "_Color", "_BaseColor" }) if (material.HasProperty(c)) material.SetColor(c, color);
			if (material.HasProperty("_EmissionColor")) material.SetColor("_EmissionColor", color * 3.2f);
		}
		_glow.color = last; _glow.intensity = 2f * (1f + 0.03f * Mathf.Sin((float)Now * 0.7f));
	}

	private void OnDestroy()
	{
		// Frees the cloned materials made in Start; DestroyImmediate is used when not in play
		// mode.
		foreach (var water in _liquids) if (water.M != null) { if (Application.isPlaying) UnityEngine.Object.Destroy(water.M); else UnityEngine.Object.DestroyImmediate(water.M); }
	}
}
