/*
 * Draws a sloshing liquid inside a rounded box. FixedUpdate measures the container's acceleration;
 * LateUpdate drives a damped spring of the surface normal toward apparent up and, when it has
 * moved enough, Rebuild searches for the plane height that holds the configured fill. Clip cuts
 * each face of the box against that plane, closes the cut with a cap and sums volume; Emit
 * fan-triangulates each polygon into the shared vertex and index lists. Faces and total volume are
 * built once in Start.
 */
using System.Collections.Generic;
using UnityEngine;

namespace IncreaseHardMod.Valuables;

// Clip a rounded prism at a plane whose normal is the apparent-up vector
// -(gravity - acceleration); a damped spring on that vector simulates slosh.
internal sealed class WhiskeyLiquid : MonoBehaviour
{
	private static readonly Color Amber = new(0.36f, 0.13f, 0.025f);
	/// <summary>
	/// Stiffness 38 gives a natural frequency of about 6.2 rad/s (about 1 Hz); damping 5.5 is a
	/// ratio near 0.45, so the surface overshoots and sways before settling.
	/// </summary>
	private const float Stiffness = 38f, Damping = 5.5f, MaxAccel = 7f;
	private Transform _frame; private Rigidbody _body; private Mesh _mesh; private Material _material;
	private readonly List<Vector3> _verts = new(); private readonly List<int> _tris = new(); private const int Sides = 32;
	private readonly List<Vector3[]> _faces = new(); private float _volume; private float _fill;
	private Vector3 _up = Vector3.up, _upVelocity, _accel, _lastVelocity, _lastPos, _drawnUp;
	private bool _primed, _drawn;
	private readonly List<Vector3> _poly = new(), _clip = new(), _cap = new();

	private void Start()
	{
		var art = GetComponent<ValuableArtInstance>();
		if (art == null || !art.EnsureBindings()) { enabled = false; return; }
		var liquid = ValuableVisuals.Load(art.assetKey).liquid;
		if (liquid == null || liquid.halfWidth <= 0f || liquid.top <= liquid.bottom) { enabled = false; return; }
		// A power of 9 gives a squarish cross-section with rounded corners.
		BuildPrism(liquid.halfWidth, liquid.bottom, liquid.top, liquid.power > 0 ? liquid.power : 9f);
		_fill = Mathf.Clamp(liquid.fill, 0.05f, 0.98f);
		_frame = art.visualRoot; _body = GetComponent<Rigidbody>() ?? GetComponentInParent<Rigidbody>();
		// The mesh lives under visualRoot, so its vertices and the up vector share that frame.
		var go = new GameObject("Whiskey liquid"); go.transform.SetParent(_frame, false); go.layer = gameObject.layer;
		_mesh = new Mesh { name = "IHM whiskey liquid" }; _mesh.MarkDynamic(); go.AddComponent<MeshFilter>().sharedMesh = _mesh;
		var renderer = go.AddComponent<MeshRenderer>();
		_material = new Material(Shader.Find("Standard")) { name = "IHM whiskey" };
		_material.SetColor("_Color", Amber); _material.SetFloat("_Glossiness", 0.88f); _material.SetFloat("_Metallic", 0f);
		_material.EnableKeyword("_EMISSION"); _material.SetColor("_EmissionColor", Amber * 0.35f);
		renderer.sharedMaterial = _material; renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
		_up = TargetUp(); Rebuild(_up);
	}

	private void FixedUpdate()
	{
		if (_frame == null) return;
		float dt = Mathf.Max(Time.fixedDeltaTime, 0.001f);
		Vector3 velocity = _body != null ? _body.linearVelocity : (_frame.position - _lastPos) / dt;
		_lastPos = _frame.position;
		// The first step only records a velocity, so no acceleration is taken from an empty
		// history.
		if (!_primed) { _lastVelocity = velocity; _primed = true; return; }
		Vector3 raw = Vector3.ClampMagnitude((velocity - _lastVelocity) / dt, 21f);
		_lastVelocity = velocity;
		// Raw acceleration is capped at 21 m/s², smoothed by 35% per step, then capped at 7, which
		// limits how far the surface can lean.
		_accel = Vector3.ClampMagnitude(Vector3.Lerp(_accel, raw, 0.35f), MaxAccel);
	}

	private Vector3 TargetUp()
	{
		Vector3 g = Physics.gravity.sqrMagnitude > 0.01f ? Physics.gravity : Vector3.down * 9.81f;
		// Apparent up is opposite gravity minus acceleration: gravity (0, -9.81, 0) with
		// acceleration (7, 0, 0) gives (-7, 9.81, 0), about 35.5° from vertical, away from the
		// direction of travel.
		Vector3 world = -(g - _accel);
		Vector3 local = _frame.InverseTransformDirection(world);
		return !IsFinite(local) || local.sqrMagnitude <= 0.000001f ? Vector3.up : local.normalized;
	}

	private void LateUpdate()
	{
		if (_mesh == null || _frame == null) return;
		float elapsed = Mathf.Clamp(Time.deltaTime, 0f, 0.05f);
		Vector3 target = TargetUp();
		// Substep at 100 Hz so an Update hitch cannot kick the angular spring.
		const float MaxStep = 0.01f;
		// Frame time capped at 50 ms gives at most five substeps of 10 ms or less; a zero frame
		// gives none.
		int substeps = Mathf.CeilToInt(elapsed / MaxStep);
		float dt = substeps > 0 ? elapsed / substeps : 0f;
		for (int i = 0; i < substeps; i++)
		{
			_upVelocity += (Stiffness * (target - _up) - Damping * _upVelocity) * dt;
			_up += _upVelocity * dt;
		}
		if (!IsFinite(_up) || _up.sqrMagnitude < 0.000001f) { _up = target; _upVelocity = Vector3.zero; }
		_up.Normalize();
		// Rebuilds are skipped while the normal has turned less than about 0.26° since the last
		// mesh.
		if (_drawn && Vector3.Dot(_up, _drawnUp) > 0.99999f) return;
		Rebuild(_up);
	}

	private void Rebuild(Vector3 up)
	{
		float lo = float.MaxValue, hi = float.MinValue;
		foreach (var face in _faces) foreach (var p in face) { float d = Vector3.Dot(p, up); lo = Mathf.Min(lo, d); hi = Mathf.Max(hi, d); }
		float target = _fill * _volume;
		// Clipped volume rises with the plane offset, so 22 halvings of the projected range find
		// the fill height to about 2.4e-7 of that range.
		for (int i = 0; i < 22; i++) { float mid = (lo + hi) * .5f; if (Clip(up, mid, false) < target) lo = mid; else hi = mid; }
		Clip(up, (lo + hi) * .5f, true);
		_mesh.Clear(); _mesh.SetVertices(_verts); _mesh.SetTriangles(_tris, 0); _mesh.RecalculateNormals(); _mesh.RecalculateBounds();
		_drawnUp = up; _drawn = true;
	}

	private void BuildPrism(float half, float bottom, float top, float power)
	{
		var lower = new Vector3[Sides]; var upper = new Vector3[Sides];
		for (int i = 0; i < Sides; i++)
		{
			float angle = 2f * Mathf.PI * i / Sides, c = Mathf.Cos(angle), s = Mathf.Sin(angle);
			// Superellipse: |x|^p + |z|^p = half^p, since cos² + sin² = 1; p = 2 is a circle and
			// larger p approaches a square.
			float sx = half * Mathf.Sign(c) * Mathf.Pow(Mathf.Abs(c), 2f / power);
			float sz = half * Mathf.Sign(s) * Mathf.Pow(Mathf.Abs(s), 2f / power);
			lower[i] = new Vector3(sx, bottom, sz); upper[i] = new Vector3(sx, top, sz);
		}
		_faces.Clear(); _faces.Add((Vector3[])lower.Clone());
		// The top ring is reversed so it winds opposite to the bottom, keeping the closed surface
		// consistently oriented for the signed volume sum.
		var outward = (Vector3[])upper.Clone(); System.Array.Reverse(outward); _faces.Add(outward);
		for (int i = 0; i < Sides; i++) _faces.Add(new[] { lower[i], upper[i], upper[(i + 1) % Sides], lower[(i + 1) % Sides] });
		// A plane above the top keeps every face whole, so this is the full volume.
		_volume = Clip(Vector3.up, top + 1f, false);
	}

	private float Clip(Vector3 up, float d, bool build)
	{
		if (build) { _verts.Clear(); _tris.Clear(); }
		_cap.Clear();
		float volume = 0f;
		foreach (var face in _faces)
		{
			_poly.Clear(); _poly.AddRange(face); _clip.Clear();
			for (int i = 0; i < _poly.Count; i++)
			{
				var a = _poly[i]; var b = _poly[(i + 1) % _poly.Count];
				float da = Vector3.Dot(a, up) - d, db = Vector3.Dot(b, up) - d;
				// Keeps each polygon's part at or below the plane; points exactly on it are kept,
				// but only strict crossings add a new point.
				if (da <= 0f) _clip.Add(a);
				// Each crossing point also goes into the cap list; neighbouring side faces share
				// the crossed edge, so the same point arrives twice.
				if ((da < 0f && db > 0f) || (da > 0f && db < 0f)) { var p = Vector3.Lerp(a, b, da / (da - db)); _clip.Add(p); _cap.Add(p); }
			}
			volume += Emit(_clip, build);
		}
		if (_cap.Count >= 3)
		{
			Vector3 centre = Vector3.zero; foreach (var p in _cap) centre += p; centre /= _cap.Count;
			// u and v span the plane; the helper axis changes when up is near world Y so the cross
			// product never vanishes.
			var u = Vector3.Cross(up, Mathf.Abs(up.y) < .9f ? Vector3.up : Vector3.right).normalized;
			var v = Vector3.Cross(up, u);
			_cap.Sort((a, b) => Angle(a - centre, u, v).CompareTo(Angle(b - centre, u, v)));
			// After sorting the cut points by angle around their centroid, coincident copies are
			// dropped, including a wrap-around pair between the last and first.
			for (int i = _cap.Count - 1; i > 0; i--) if ((_cap[i] - _cap[i - 1]).sqrMagnitude < 1e-10f) _cap.RemoveAt(i);
			if (_cap.Count > 1 && (_cap[0] - _cap[_cap.Count - 1]).sqrMagnitude < 1e-10f) _cap.RemoveAt(_cap.Count - 1);
			volume += Emit(_cap, build);
		}
		return volume;
	}
	private static float Angle(Vector3 p, Vector3 u, Vector3 v) => Mathf.Atan2(Vector3.Dot(p, v), Vector3.Dot(p, u));
	private float Emit(List<Vector3> polygon, bool build)
	{
		// start records the base index before this polygon's vertices are appended, so the fan's
		// indices point at them.
		if (polygon.Count < 3) return 0f; float volume = 0f; int start = _verts.Count;
		if (build) _verts.AddRange(polygon);
		for (int i = 1; i < polygon.Count - 1; i++)
		{
			// Signed volume of the tetrahedron from the origin to each fan triangle; summed over a
			// closed surface this gives the enclosed volume wherever the origin is.
			volume += Vector3.Dot(polygon[0], Vector3.Cross(polygon[i], polygon[i + 1])) / 6f;
			if (build) { _tris.Add(start); _tris.Add(start + i); _tris.Add(start + i + 1); }
		}
		return volume;
	}

	private static bool IsFinite(Vector3 v) => ValuableDynamics.Finite(v.x) && ValuableDynamics.Finite(v.y) && ValuableDynamics.Finite(v.z);
	private void OnDestroy()
	{
		// Frees the material and mesh this component created.
		if (_material != null) Destroy(_material);
		if (_mesh != null) Destroy(_mesh);
	}
}
