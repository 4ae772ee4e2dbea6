using System.Collections.Generic;
using HarmonyLib;
using IncreaseHardMod.Localization;
using UnityEngine;

namespace IncreaseHardMod.Gear;

/// <summary>
/// Wide and Double-decker variants of the C.A.R.T. plus the Soul C.A.R.T.
///
///   Wide C.A.R.T.           – a wider and longer C.A.R.T. with raised walls, 10% heavier. Bought from the item shop.
///   Double-Decker C.A.R.T.  – a shorter C.A.R.T. body with glass walls raised above the rim and a second store
///                             inside, 20% heavier. Bought from the item shop.
///   Soul C.A.R.T.           – a C.A.R.T. with a hatch that stores dropped souls safely. Price is 1.33 times the
///                             big C.A.R.T.; only built when the Hauler storage box exists.
/// </summary>
internal static class CustomCarts
{
	internal const string SoulAsset = "Item Cart Soul";
	internal const string WideAsset = "Item Cart Wide";
	internal const string DoubleAsset = "Item Cart Double";

	/// <summary>
	/// Clamped to 1–1.5 of the big C.A.R.T.'s width, so the width alone never exceeds the target
	/// floor area.
	/// </summary>
	private static float WideWidth => Mathf.Clamp(ModConfig.WideCartWidth.Value, 1f, MinWideArea);
	/// <summary>
	/// Length fills the rest of the 1.5 floor area but never drops below 1.4. Width 1.0 gives
	/// length 1.5; width 1.2 gives 1.25, raised to 1.4; width 1.5 gives 1.0, also raised to 1.4.
	/// </summary>
	private static float WideLength => Mathf.Max(MinWideLength, MinWideArea / WideWidth);
	private const float MinWideArea = 1.5f;
	internal const float MinWideLength = 1.4f;
	private const float ManorWidthLimit = 1.05f;
	private const float WideHeight = 1.15f;
	private const float DoubleLength = 0.85f;
	private const float DoubleHeight = 2f;
	private const float DoubleMassFactor = 1.2f;
	private const float WideMassFactor = 1.1f;
	private const float StandardMass = 8f;
	/// <summary>
	/// The cart floor and original rim in the cart's frame; the 0.51 between them is the wall
	/// height that the lift in RaiseWalls scales.
	/// </summary>
	private const float WallBottom = -0.255f;
	private const float WallTop = 0.255f;

	internal static bool IsModCart(string assetName) =>
		assetName == SoulAsset || assetName == WideAsset || assetName == DoubleAsset;

	internal static void Build()
	{
		if (!ModConfig.CustomCartsEnabled.Value) return;
		try
		{
			var dict = StatsManager.instance.itemDictionary;
			// The big C.A.R.T. is the donor for the Wide and Double carts and the price reference
			// for all three, so nothing is built without it.
			if (!dict.TryGetValue("Item Cart Medium", out var big) || big == null
				|| big.prefab == null || big.prefab.Prefab == null)
			{
				Plugin.Log.LogWarning("[Carts] Vanilla C.A.R.T. not found; extra carts disabled.");
				return;
			}

			dict.TryGetValue("Item Cart Small", out var small);
			// A small cart with no usable prefab is treated as absent, so the Soul cart falls back
			// to the big one as its donor.
			if (small == null || small.prefab == null || small.prefab.Prefab == null) small = null;

			// Percentages shown in the description. Width 1.2 and length 1.4 read as "20% wider
			// and 40% longer".
			int widthPct = Mathf.RoundToInt((WideWidth - 1f) * 100f);
			int lengthPct = Mathf.RoundToInt((WideLength - 1f) * 100f);
			Make(big, big, WideAsset, "Wide C.A.R.T.", CartKind.Wide, 1.2f,
				new Color(0.30f, 0.85f, 0.80f),
				GameLanguage.Russian ? $"На {widthPct}% шире и на {lengthPct}% длиннее большой тележки. На 10% тяжелее. " +
					"При стандартной ширине сервиз помещается вдоль кузова."
				: $"{widthPct}% wider and {lengthPct}% longer than the big C.A.R.T. and 10% heavier. " +
					"The Museum Tray fits lengthwise at the default width.");
			Make(big, big, DoubleAsset, "Double-Decker C.A.R.T.", CartKind.Double, 1.25f,
				new Color(0.55f, 0.90f, 0.35f),
				GameLanguage.Russian ? "На 15% короче и на 20% тяжелее большой тележки. Стеклянные стенки вдвое выше."
				: "15% shorter and 20% heavier than the big C.A.R.T., with glass walls twice as tall.");

			var hauler = FlameCartItem.FindHaulerBox(dict);
			if (hauler != null)
			{
				// The cap is shown in thousands with at most one decimal: 25000 reads "$25K" and
				// 12500 reads "$12.5K".
				string cost = $"${ModConfig.SoulCartValueCap.Value / 1000f:0.#}K";
				// The small cart supplies the body when present, but the price always comes from
				// the big cart.
				Make(small ?? big, big, SoulAsset, "Soul C.A.R.T.", CartKind.Soul, 1.33f,
					new Color(0.65f, 0.40f, 1.00f),
					GameLanguage.Russian
						? $"Опустите душу в люк. Корзина безопасно хранит души на сумму до {cost}."
						: $"Drop souls into the hatch to store them safely. Holds up to {cost} in monster souls.",
					hauler);
			}
			else
				Plugin.Log.LogWarning("[Carts] Hauler storage box not found; Soul C.A.R.T. disabled.");
		}
		catch (System.Exception ex)
		{
			// Any failure here only logs, so the carts registered before it stay registered and
			// the game keeps loading.
			Plugin.Log.LogError($"[Carts] Failed to build the extra carts: {ex}");
		}
	}

	private static void Make(Item donor, Item priceRef, string asset, string display,
		CartKind kind, float priceFactor, Color color, string description, ItemVehicle hauler = null)
	{
		// The donor's Item is copied, so the vanilla shop entry is left unchanged.
		var item = Object.Instantiate(donor);
		item.name = asset;
		item.itemName = display;
		item.itemNameLocalized = null;
		item.description = description;
		item.maxAmountInShop = 1;
		item.maxPurchase = false;
		item.minPlayerCount = 1;
		item.value = Object.Instantiate(priceRef.value);   // never share the vanilla instance between items
		item.value.valueMin = priceRef.value.valueMin * priceFactor;
		item.value.valueMax = priceRef.value.valueMax * priceFactor;

		var go = Object.Instantiate(donor.prefab.Prefab, Drones.DroneItems.EnsureHolder().transform);
		go.name = asset;

		var attrs = go.GetComponent<ItemAttributes>();
		attrs.item = item;

		// The Soul cart leaves mass at 0, which keeps the donor's own mass and skips both the
		// override below and the one in KeepMass.
		float mass = 0f;
		if (kind == CartKind.Wide)
		{
			Reshape(go, new Vector3(WideWidth, WideHeight, WideLength));
			RaiseWalls(go, WideHeight);
			mass = StandardMass * WideMassFactor;
		}
		if (kind == CartKind.Double)
		{
			Reshape(go, new Vector3(1f, DoubleHeight, DoubleLength));
			AddGlassWalls(go);
			mass = StandardMass * DoubleMassFactor;
		}

		if (mass > 0f)
		{
			var rb = go.GetComponent<Rigidbody>();
			if (rb != null) rb.mass = mass;
			var phys = go.GetComponent<PhysGrabObject>();
			if (phys != null) phys.massOriginal = mass;
		}

		Tint(go, color);
		var cart = go.AddComponent<ModCart>();
		cart.kind = kind;
		cart.mass = mass;
		if (kind == CartKind.Wide) cart.builtWidth = WideWidth;
		// The cargo component looks for "In Cart" in its Awake, so it relies on the prefab keeping
		// that child.
		if (kind == CartKind.Double) go.AddComponent<DoubleDeckerCargo>();
		if (kind == CartKind.Soul) SoulCartHatch.Attach(go, hauler);

		Visuals.InventoryItemVisuals.Prepare(go);
		var registered = REPOLib.Modules.Items.RegisterItem(attrs);
		if (registered == null)
		{
			Plugin.Log.LogWarning($"[Carts] REPOLib refused to register {asset}.");
			return;
		}
		Plugin.Log.LogInfo($"[Carts] Registered {asset} (base {donor.name}, " +
			$"price x{priceFactor:0.##}{(mass > 0f ? $", mass {mass:0.#}" : "")}).");
	}

	// -----------------------------------------------------------------------------------------------
	// Fitting the rooms they spawn in
	// -----------------------------------------------------------------------------------------------

	/// <summary>Widening past the round walls left a C.A.R.T. half in the wall: Manor caps width at 105%.</summary>
	internal static void FitManor(GameObject cart, float builtWidth)
	{
		// This does nothing at or below 105% width and outside the Manor. Otherwise x is scaled
		// back to reach 105% in total. For example, a built width of 1.3 is scaled by 1.05/1.3 ≈
		// 0.81.
		if (builtWidth <= ManorWidthLimit || RunManager.instance?.levelCurrent?.name != "Level - Manor") return;
		Reshape(cart, new Vector3(ManorWidthLimit / builtWidth, 1f, 1f));
	}

	// -----------------------------------------------------------------------------------------------
	// Geometry
	// -----------------------------------------------------------------------------------------------

	/// <summary>
	/// Scale every child around the cart's floor (y = -0.255). Handles, grab areas, the body mesh and similar
	/// parts keep their height; capsule colliders stretch along their own axis, other parts by scale.
	/// </summary>
	private static void Reshape(GameObject go, Vector3 scale)
	{
		var children = new List<Transform>();
		foreach (Transform c in go.transform) children.Add(c);

		foreach (Transform t in children)
		{
			string n = t.name;
			Vector3 keep = t.localPosition;
			// These parts keep their height and stay at their original y, and only x and z follow
			// the new shape. Wall colliders above 0.3 count as tall walls and are treated the same
			// way.
			bool keepSize = n.Contains("Capsule") || n.Contains("Thrust Effect") || n == "Screen"
				|| n.Contains("Grab Area") || n.Contains("Cart Handle") || n.Contains("Cart Grab Point")
				|| n.Contains("Cart Mesh") || n.Contains("Inside") || n.Contains("Phys Object Collider")
				|| n.Contains("Item Volume") || n.Contains("SemiIcon") || n.Contains("Hurt Collider")
				|| (n.Contains("Cart Wall Collider") && keep.y > 0.3f);

			Vector3 s = keepSize ? new Vector3(scale.x, 1f, scale.z) : scale;
			keep.x *= scale.x;
			keep.z *= scale.z;
			// Heights are stretched from the floor, not from the origin. With a scale of 2, a
			// point at the rim (0.255) moves to -0.255 + 0.51·2 = 0.765.
			if (!keepSize) keep.y = WallBottom + (keep.y - WallBottom) * scale.y;
			t.localPosition = keep;

			// These are only moved, never resized.
			if (n == "Screen" || n.Contains("Item Volume") || n.Contains("SemiIcon")) continue;

			Vector3 f = LocalFactors(t.localRotation, s);
			if (n.Contains("Capsule") && t.TryGetComponent<CapsuleCollider>(out var cap))
			{
				int a = cap.direction;
				Vector3 center = cap.center;
				// The end caps keep their radius, and only the straight part stretches. Radius
				// 0.1, height 1 and factor 1.5 give 0.8·1.5 + 0.2 = 1.4. The height never drops
				// below 2·radius.
				center[a] *= f[a];
				cap.center = center;
				cap.height = Mathf.Max(2f * cap.radius, (cap.height - 2f * cap.radius) * f[a] + 2f * cap.radius);
			}
			else
				t.localScale = Vector3.Scale(t.localScale, f);
		}
	}

	/// <summary>How much a child with the given local rotation stretches along its own x, y and z axes
	/// when its parent frame is scaled by <paramref name="scale"/>.</summary>
	private static Vector3 LocalFactors(Quaternion rotation, Vector3 scale)
	{
		float Along(Vector3 axis)
		{
			// The child's axis is measured in the parent frame. For a child turned 90° about y,
			// its own x lies along the parent's z, so it takes scale.z.
			Vector3 v = rotation * axis;
			return new Vector3(v.x * scale.x, v.y * scale.y, v.z * scale.z).magnitude;
		}
		return new Vector3(Along(Vector3.right), Along(Vector3.up), Along(Vector3.forward));
	}

	/// <summary>
	/// Raises the body's walls. When every body mesh is readable, copies of them get each vertex above the
	/// floor lifted; otherwise the whole body is stretched upward from the floor. The handle display follows.
	/// </summary>
	private static void RaiseWalls(GameObject go, float factor)
	{
		Transform mesh = go.transform.Find("Cart Mesh");
		if (mesh == null)
		{
			Plugin.Log.LogWarning($"[Carts] {go.name}: cart body not found; walls not raised.");
			return;
		}
		// 0.51 is the floor-to-rim height, so factor 1.15 lifts the upper part by 0.0765.
		float lift = 0.51f * (factor - 1f);

		const float clampY = 0f;
		Transform body = go.transform;
		var filters = mesh.GetComponentsInChildren<MeshFilter>(true);
		int raised = 0, stretched = 0;
		foreach (var f in filters)
			if (f.sharedMesh != null && !f.sharedMesh.isReadable) stretched++;

		// Vertices move only when every mesh is readable. One unreadable mesh sends all of them to
		// the stretch path, so the body is never half raised and half stretched.
		if (stretched == 0)
		foreach (var f in filters)
		{
			var sharedMesh = f.sharedMesh;
			if (sharedMesh == null) continue;
			// The change goes into a copy, because the shared mesh may also be used by vanilla
			// carts.
			var copy = Object.Instantiate(sharedMesh);
			copy.name = sharedMesh.name + " (IHM tall walls)";
			var vertices = copy.vertices;
			Transform parent = f.transform;
			for (int i = 0; i < vertices.Length; i++)
			{
				// The test and the lift happen in the cart's frame, so y > 0 means the same height
				// for every sub-mesh whatever its own transform.
				Vector3 p = body.InverseTransformPoint(parent.TransformPoint(vertices[i]));
				if (p.y > clampY)
				{
					p.y += lift;
					vertices[i] = parent.InverseTransformPoint(body.TransformPoint(p));
				}
			}
			copy.vertices = vertices;
			copy.RecalculateBounds();
			f.sharedMesh = copy;
			raised++;
		}

		if (stretched > 0)
		{
			Vector3 p = mesh.localPosition;
			p.y = WallBottom + (p.y - WallBottom) * factor;
			mesh.localPosition = p;
			mesh.localScale = Vector3.Scale(
				mesh.localScale, LocalFactors(mesh.localRotation, new Vector3(1f, factor, 1f)));
		}
		Plugin.Log.LogInfo($"[Carts] {go.name} walls x{factor:0.##}: {raised} mesh(es) raised"
			+ (stretched > 0 ? $", {stretched} unreadable: body stretched instead" : "") + ".");

		// The lift must match the path taken above: linear in height when stretched, and a fixed
		// step above y 0 when vertices moved.
		LiftHandleDisplay(go, mesh, y => stretched > 0
			? (y - WallBottom) * (factor - 1f)
			: y > clampY ? lift : 0f);
	}

	/// <summary>
	/// The cart's grab meshes outside the body are fitted against the original rim; once the walls are raised
	/// they rise by the amount the body rose at their height.
	/// </summary>
	private static void LiftHandleDisplay(GameObject go, Transform body, System.Func<float, float> liftAt)
	{
		var cart = go.GetComponent<PhysGrabCart>();
		if (cart == null || cart.grabMesh == null) return;

		Transform parent = go.transform;
		var roots = new List<Transform>();
		foreach (var g in cart.grabMesh)
		{
			// Grab meshes inside the body have already moved with it, and duplicates are skipped
			// so no root is lifted twice.
			if (g == null || g.transform.IsChildOf(body) || roots.Contains(g.transform)) continue;
			roots.Add(g.transform);
		}
		// Nested roots are dropped because they move with their parent; lifting them as well would
		// double their lift.
		roots.RemoveAll(t => roots.Exists(o => o != t && t.IsChildOf(o)));

		foreach (Transform r in roots)
		{
			MeshFilter mf = r.GetComponent<MeshFilter>();
			Vector3 centre = mf != null && mf.sharedMesh != null
				? r.TransformPoint(mf.sharedMesh.bounds.center)
				: r.position;
			float lift = liftAt(parent.InverseTransformPoint(centre).y);
			if (lift <= 0f) continue;
			// The lift is in the cart's up direction, converted to world space because position is
			// set in world space.
			r.position += parent.TransformVector(Vector3.up * lift);
			Plugin.Log.LogInfo($"[Carts] {go.name}: handle display '{r.name}' lifted {lift:0.000} with the body.");
		}
	}

	/// <summary>
	/// Glass panes with a dark frame on top, placed on every low cart wall from the original rim up to the
	/// wall's raised top.
	/// </summary>
	private static void AddGlassWalls(GameObject go)
	{
		Transform parent = go.transform;
		Material glass = IncreaseHardMod.Challenges.ChallengeProps.Glass(
			new Color(0.7f, 0.88f, 1f, 0.3f), new Color(0.05f, 0.08f, 0.1f));
		glass.name = "IHM Cart Glass";
		Material frame = new Material(Shader.Find("Standard"))
		{
			name = "IHM Cart Glass Frame",
			color = new Color(0.20f, 0.18f, 0.15f),
		};
		frame.SetFloat("_Glossiness", 0.45f);
		frame.SetFloat("_Metallic", 0.6f);

		Transform root = new GameObject("IHM Glass Walls").transform;
		root.SetParent(parent, false);
		int panels = 0;
		var wallsAt = new List<Transform>();
		foreach (Transform t in parent)
			if (t.name.Contains("Cart Wall Collider") && t.localPosition.y <= 0.3f) wallsAt.Add(t);

		foreach (Transform wall in wallsAt)
		{
			if (!WallBounds(parent, wall, out Vector3 min, out Vector3 max)) continue;
			// This is measured after Reshape, so max.y is the raised wall top and the pane fills
			// from the original rim up to it.
			float depth = max.y - WallTop;   // up to the original rim
			if (depth < 0.05f) continue;
			Vector3 extent = max - min;
			if (Mathf.Max(extent.x, extent.z) < 0.5f) continue;   // too short for a pane

			// The pane spans the rim across the wall's long axis and a couple of centimetres deep.
			bool alongX = extent.x >= extent.z;
			// The frame is 1 cm longer along the wall and 3 cm wider across it than the 2 cm pane,
			// so it overhangs the glass.
			Vector3 size = new Vector3(alongX ? extent.x : 0.02f, depth, alongX ? 0.02f : extent.z);
			Vector3 centre = new Vector3((min.x + max.x) / 2f, WallTop + depth / 2f, (min.z + max.z) / 2f);
			Block(root, "Glass", centre, size, glass);
			Block(root, "Glass Frame", new Vector3(centre.x, max.y - 0.012f, centre.z),
				new Vector3(size.x + (alongX ? 0.01f : 0.03f), 0.024f, size.z + (alongX ? 0.03f : 0.01f)), frame);
			panels++;
		}
		Plugin.Log.LogInfo($"[Carts] {go.name}: {panels} glass wall panel(s) above the rim.");
	}

	/// <summary>The wall's collider bounds, measured in the cart's own frame; mesh bounds when it has no
	/// box or mesh collider.</summary>
	private static bool WallBounds(Transform cart, Transform wall, out Vector3 min, out Vector3 max)
	{
		Vector3 lo = Vector3.positiveInfinity, hi = Vector3.negativeInfinity;
		bool any = false;
		void Add(Transform t, Bounds local)
		{
			for (int i = 0; i < 8; i++)
			{
				Vector3 corner = local.center + Vector3.Scale(local.extents,
					new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
				// All eight corners are brought into the cart's frame, so a rotated wall still
				// gives a correct axis-aligned box.
				Vector3 p = cart.InverseTransformPoint(t.TransformPoint(corner));
				lo = Vector3.Min(lo, p);
				hi = Vector3.Max(hi, p);
			}
			any = true;
		}
		foreach (Collider c in wall.GetComponentsInChildren<Collider>(true))
			if (c is BoxCollider box) Add(c.transform, new Bounds(box.center, box.size));
			else if (c is MeshCollider me && me.sharedMesh != null) Add(c.transform, me.sharedMesh.bounds);
		// When no box or mesh collider is found, mesh bounds still give a size, but the method
		// still returns false and the wall gets no pane.
		if (!any)   // meshes as a fallback
			foreach (MeshFilter f in wall.GetComponentsInChildren<MeshFilter>(true))
				if (f.sharedMesh != null) Add(f.transform, f.sharedMesh.bounds);
		min = lo; max = hi;
		return any;
	}

	private static void Block(Transform parent, string name, Vector3 centre, Vector3 size, Material material)
	{
		var part = GameObject.CreatePrimitive(PrimitiveType.Cube);
		part.name = name;
		// Panes are visual only; DestroyImmediate is used because the prefab is being built
		// outside play, where deferred Destroy would leave the collider on.
		Object.DestroyImmediate(part.GetComponent<Collider>());
		part.transform.SetParent(parent, false);
		part.transform.localPosition = centre;
		part.transform.localScale = size;
		Renderer r = part.GetComponent<MeshRenderer>();
		r.sharedMaterial = material;
		r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
	}

	/// <summary>Shift the colour of the cart's own body toward the variant colour;
	/// the attachments and the handle are separate parts and keep their look.</summary>
	private static void Tint(GameObject go, Color color)
	{
		var mesh = go.transform.Find("Cart Mesh");
		if (mesh == null) return;
		// .materials gives per-renderer copies, so tinting does not change the vanilla carts'
		// shared materials. The colour moves 35% of the way toward the variant colour.
		foreach (var mr in mesh.GetComponentsInChildren<MeshRenderer>(true))
		foreach (var m in mr.materials)
		{
			if (m.HasProperty("_BaseColor"))
				m.SetColor("_BaseColor", Color.Lerp(m.GetColor("_BaseColor"), color, 0.35f));
			else if (m.HasProperty("_Color"))
				m.SetColor("_Color", Color.Lerp(m.color, color, 0.35f));
		}
	}

	// Restore the variant's mass after the cart's own Start().
	[HarmonyPatch(typeof(PhysGrabCart), "Start")]
	private static class KeepMass
	{
		/// <summary>
		/// Start resets the rigidbody mass, so the variant mass from ModCart is written back after
		/// it.
		/// </summary>
		[HarmonyPostfix]
		private static void Postfix(PhysGrabCart __instance)
		{
			ModCart m = __instance.GetComponent<ModCart>();
			if (m == null || m.mass <= 0f || __instance.rb == null) return;
			__instance.rb.mass = m.mass;
			PhysGrabObject phys = __instance.GetComponent<PhysGrabObject>();
			if (phys != null) phys.massOriginal = m.mass;
		}
	}
}

/// <summary>Marks a mod cart and holds its variant data.</summary>
internal sealed class ModCart : MonoBehaviour
{
	public CartKind kind;
	public float mass;
	public float builtWidth = 1f;

	private void Awake()
	{
		if (kind == CartKind.Wide) CustomCarts.FitManor(gameObject, builtWidth);
	}
}

internal sealed class DoubleDeckerCargo : MonoBehaviour
{
	private static readonly List<DoubleDeckerCargo> Active = new();

	private PhysGrabCart _cart;
	private BoxCollider _cargo;

	private void Awake()
	{
		_cart = GetComponent<PhysGrabCart>();
		_cargo = transform.Find("In Cart")?.GetComponent<BoxCollider>();
	}

	private void OnEnable()
	{
		if (_cart != null && _cargo != null) Active.Add(this);
	}

	private void OnDisable() => Active.Remove(this);

	/// <summary>
	/// Registers an object touching a double-decker's In Cart collider as loaded in that cart.
	/// </summary>
	[HarmonyPatch(typeof(PhysGrabObjectImpactDetector), "OnCollisionStay")]
	private static class RegisterLoadBeforeImpact
	{
		[HarmonyPrefix]
		private static void Prefix(PhysGrabObjectImpactDetector __instance)
		{
			// Only the master client or single player assigns cargo; objects already in a cart,
			// carts, enemies, players, dead objects and flame cart handles are skipped.
			if (Active.Count == 0 || __instance.inCart || __instance.isCart || __instance.isEnemy
				|| !SemiFunc.IsMasterClientOrSingleplayer()) return;
			PhysGrabObject obj = __instance.physGrabObject;
			if (obj == null || obj.dead || obj.isPlayer
				|| obj.GetComponent<FlameCartHandle>() != null) return;
			Vector3 point = __instance.transform.TransformPoint(__instance.centerPoint);

			foreach (DoubleDeckerCargo cart in Active)
			{
				// 0.0009 is 0.03², so the object's centre must be within 3 cm of the In Cart box.
				if (cart._cart.physGrabInCart == null || !cart._cargo.enabled
					|| (cart._cargo.ClosestPoint(point) - point).sqrMagnitude > 0.0009f) continue;

				__instance.currentCartPrev = __instance.currentCart;
				__instance.currentCart = cart._cart;
				cart._cart.physGrabInCart.Add(obj);
				// The first matching cart claims the object, then the method returns, so an object
				// is loaded into only one cart.
				__instance.timerInCart = 0.1f;
				__instance.inCart = true;
				return;
			}
		}
	}

	// Carts and flame cart handles ignore the triggers of other carts.
	[HarmonyPatch(typeof(PhysGrabObjectImpactDetector), "OnTriggerStay")]
	private static class KeepCartsIndependent
	{
		[HarmonyPrefix]
		private static bool Prefix(PhysGrabObjectImpactDetector __instance, Collider other)
		{
			// Returning false skips the original trigger handling, so a cart or flame cart handle
			// ignores another cart's triggers; all other cases run as usual.
			if (!other.CompareTag("Cart")) return true;
			if (!__instance.isCart && __instance.GetComponent<FlameCartHandle>() == null) return true;
			return other.GetComponentInParent<PhysGrabCart>() == null;
		}
	}
}
