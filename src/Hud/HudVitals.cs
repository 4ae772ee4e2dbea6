/*
 * Adds extra vitals rows under the game's energy readout, each built by cloning the energy UI.
 * Registered specs are kept sorted by Order, then by Id. Every tick each spec is read, and each
 * visible row takes the next slot below energy. Its clone is built or rebuilt as needed and then
 * positioned and re-steadied. Its text changes only when the reading does.
 */
using System;
using System.Collections.Generic;
using IncreaseHardMod.Patches.Effects;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace IncreaseHardMod.Hud;

/// <summary>
/// Extra bottom-left vitals rows that clone the game's EnergyUI presentation.
/// </summary>
internal static class HudVitals
{
	private const string RowPrefix = "IHM Vitals ";

	private static readonly List<Row> Rows = new();
	/// <summary>
	/// Ids whose reader has already thrown, so each failure is logged once.
	/// </summary>
	private static readonly HashSet<string> Reported = new(StringComparer.Ordinal);

	private sealed class Row
	{
		public VitalsRowSpec? Spec;
		public GameObject? Clone;
		public TextMeshProUGUI? Value;
		public TextMeshProUGUI? Max;
		public Vector3 MaxBase;
		public string? ShownValue;
		public string? ShownMax;
		public Vector3 Offset;
		/// <summary>
		/// Minus one forces Place on the first tick after a build.
		/// </summary>
		public int Slot = -1;
	}

	internal static void Register(VitalsRowSpec spec)
	{
		if (spec == null || string.IsNullOrEmpty(spec.Id) || spec.Read == null)
			throw new ArgumentException("A vitals row needs an Id and Read.");

		// A repeated Id replaces the old row and destroys its clone.
		foreach (Row old in Rows)
			if (old.Spec!.Id == spec.Id && old.Clone != null) UnityEngine.Object.Destroy(old.Clone);
		Rows.RemoveAll(r => r.Spec.Id == spec.Id);
		Rows.Add(new Row { Spec = spec });
		Rows.Sort((a, b) => a.Spec.Order != b.Spec.Order
			? a.Spec.Order.CompareTo(b.Spec.Order)
			: string.CompareOrdinal(a.Spec.Id, b.Spec.Id));
	}

	internal static void Tick()
	{
		if (Rows.Count == 0) return;

		EnergyUI? energy = EnergyUI.instance;
		bool ready = energy != null && LevelInfoHud.GameplayReady;
		int slot = 0;

		foreach (Row row in Rows)
		{
			VitalsReading reading = VitalsReading.Hidden;
			if (ready)
			{
				// A throwing reader leaves the reading Hidden, so that row hides for the frame.
				try { reading = row.Spec!.Read(); }
				catch (Exception error) { Report(row, error); }
			}

			// Hidden rows take no slot, so the visible rows below close the gap.
			if (!reading.Show)
			{
				if (row.Clone != null) row.Clone.SetActive(false);
				continue;
			}

			slot++;
			// Rebuilds when the clone was destroyed or is no longer parented to the current energy
			// UI; energy is non-null here because a Show reading requires ready.
			if (row.Clone == null || row.Clone.transform.parent != energy!.transform) Build(row, energy);
			// Build leaves Clone null when the copy has no text component.
			if (row.Clone == null) continue;

			if (!row.Clone.activeSelf) row.Clone.SetActive(true);
			if (row.Slot != slot) Place(row, energy, slot);
			Steady(row, energy);
			Write(row, reading);
		}
	}

	private static void Report(Row row, Exception error)
	{
		if (!Reported.Add(row.Spec!.Id)) return;
		Plugin.Log?.LogWarning($"[HUD] Vitals row '{row.Spec.Id}' failed to read: {error.Message}");
	}


	private static void Build(Row row, EnergyUI energy)
	{
		if (row.Clone != null) UnityEngine.Object.Destroy(row.Clone);
		row.Clone = null;

		GameObject source = energy.gameObject;
		// The clone is parented under the energy UI, so it inherits that UI's scale and shake;
		// Steady cancels both.
		GameObject clone = UnityEngine.Object.Instantiate(source, source.transform);
		clone.name = RowPrefix + row.Spec!.Id;

		foreach (SemiUI component in clone.GetComponentsInChildren<SemiUI>(true))
			UnityEngine.Object.DestroyImmediate(component);

		// Cloning the energy UI also copies earlier rows' clones, which are its children; those
		// copies are removed here.
		foreach (Transform child in clone.transform)
		{
			if (child.name.StartsWith(RowPrefix, StringComparison.Ordinal))
				UnityEngine.Object.Destroy(child.gameObject);
		}

		clone.transform.localRotation = Quaternion.identity;
		clone.transform.localScale = Vector3.one;

		row.Value = clone.GetComponent<TextMeshProUGUI>();
		Transform? maxTransform = clone.transform.Find("EnergyMax");
		row.Max = maxTransform != null ? maxTransform.GetComponent<TextMeshProUGUI>() : null;
		if (row.Value == null)
		{
			UnityEngine.Object.Destroy(clone);
			return;
		}

		row.Value.color = row.Spec.ValueColor;
		if (row.Max != null)
		{
			row.Max.color = row.Spec.MaxColor;
			row.MaxBase = row.Max.transform.localPosition;
		}

		Sprite? sprite = row.Spec.Icon?.Invoke();
		Image? icon = null;
		float iconArea = float.MaxValue;
		// Picks the smallest enabled, visibly opaque sprite image as the icon; all other images
		// are hidden below.
		foreach (Image image in clone.GetComponentsInChildren<Image>(true))
		{
			float area = Mathf.Abs(image.rectTransform.rect.width * image.rectTransform.rect.height);
			if (image.sprite != null && image.color.a > 0.1f && image.enabled && area > 0f && area < iconArea)
			{
				iconArea = area;
				icon = image;
			}
		}

		foreach (Image image in clone.GetComponentsInChildren<Image>(true))
		{
			if (image != icon) image.enabled = false;
		}
		foreach (RawImage raw in clone.GetComponentsInChildren<RawImage>(true))
			raw.enabled = false;

		if (icon != null && sprite != null)
		{
			Color tint = row.Spec.ValueColor;
			// Takes the row's colour but keeps the icon's own transparency.
			tint.a = icon.color.a;
			icon.sprite = sprite;
			icon.color = tint;
			icon.preserveAspect = true;
		}
		LogLayoutOnce(source);

		row.Clone = clone;
		row.Slot = -1;
		// Clears the cached text so Write fills the new clone.
		row.ShownValue = row.ShownMax = null;
	}

	private static bool _layoutLogged;

	private static void LogLayoutOnce(GameObject energy)
	{
		if (_layoutLogged) return;
		_layoutLogged = true;
		var parts = new List<string>();
		foreach (Graphic g in energy.GetComponentsInChildren<Graphic>(true))
			parts.Add($"{g.name}:{g.GetType().Name} sprite={(g is Image im && im.sprite != null ? im.sprite.name : "-")} " +
				$"size={g.rectTransform.rect.size} alpha={g.color.a:0.##} on={g.enabled && g.gameObject.activeInHierarchy}");
		Plugin.Log?.LogInfo("[HUD] Energy row graphics: " + string.Join(" | ", parts));
	}


	private static void Place(Row row, EnergyUI energy, int slot)
	{
		Transform target = energy.transform;
		HealthUI? health = HealthUI.instance;
		// Uses the vertical gap between health and energy as row spacing. If health is missing,
		// under another parent, or under a unit away, falls back to energy's rect height, then to
		// 50.
		float spacing = health != null && health.transform.parent == target.parent
			? Mathf.Abs(health.transform.localPosition.y - target.localPosition.y)
			: 0f;
		if (spacing < 1f)
		{
			RectTransform? rect = target.GetComponent<RectTransform>();
			spacing = rect != null && rect.rect.height > 1f ? rect.rect.height : 50f;
		}

		// Slot 2 with 50 spacing gives an offset of −100.
		row.Offset = new Vector3(0f, -spacing * slot, 0f);
		row.Clone!.transform.localPosition = row.Offset;
		row.Slot = slot;
	}

	private static void Steady(Row row, EnergyUI energy)
	{
		float designed = energy.originalScale.x;
		// With energy scaled to 1.2 against a designed 1.0, the clone gets scale 0.833 and its
		// offset is divided by 1.2. Ratios outside 0.5–3 are treated as 1.
		float scale = designed > 0.01f ? energy.transform.localScale.x / designed : 1f;
		if (scale < 0.5f || scale > 3f) scale = 1f;

		Vector3 shake = new Vector3(energy.SpringShakeX, energy.SpringShakeY, 0f);

		row.Clone!.transform.localScale = Vector3.one / scale;
		// Subtracting the parent's spring shake keeps the rows from shaking with energy.
		row.Clone.transform.localPosition = (row.Offset - shake) / scale;
	}

	private static void Write(Row row, VitalsReading reading)
	{
		// An unchanged reading skips the text update.
		if (reading.Value == row.ShownValue && reading.Max == row.ShownMax) return;

		row.ShownValue = reading.Value;
		row.ShownMax = reading.Max;
		row.Value!.text = reading.Value;
		if (row.Max == null) return;

		row.Max.enabled = reading.Max != null;
		// Values longer than three characters push the max label right by 20 per extra character,
		// so "12345" shifts it 40.
		float shift = reading.Value.Length > 3 ? (reading.Value.Length - 3) * 20f : 0f;
		row.Max.transform.localPosition = row.MaxBase + new Vector3(shift, 0f, 0f);
		if (reading.Max != null)
			row.Max.text = $"<b><color={HudStyle.Hex(row.Spec!.MaxColor)}>/</color></b>" + reading.Max;
	}
}
