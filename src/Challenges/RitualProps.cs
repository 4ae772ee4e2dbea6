/*
 * Builds a procedural ritual altar under this object's transform: a stone slab, one dimmed gem and
 * one disabled point light per goal spaced around the rim, and a gold altar light. It adds a chalk
 * skeleton on top only for the Manor map, and a dim frame at each clue painting only for the
 * Museum map. Build must run before Refresh, because Refresh walks the lists that Build fills.
 * Refresh ties bit i of the accepted mask to gem i, light i and frame i. It also raises the altar
 * light and spawns gold motes once the ritual is finished.
 */
using System.Collections.Generic;
using IncreaseHardMod.Valuables;
using IncreaseHardMod.Visuals;
using UnityEngine;

namespace IncreaseHardMod.Challenges;

/// <summary>
/// The map ritual's props: a stone altar with one gem per goal, the chosen skeleton chalked on
/// top in the Manor, and a frame on each clue painting in the Museum. An accepted goal lights its
/// gem and its painting's frame; a finished ritual lights them all.
/// </summary>
internal sealed class RitualProps : MonoBehaviour
{
    /// <summary>
    /// The colour of every unlit gem and frame, and what a lit one falls back to when its goal's
    /// bit clears.
    /// </summary>
    static readonly Color Dim = new(0.2f, 0.22f, 0.25f);

    readonly List<Renderer> _gems = new();
    readonly List<Light> _lights = new();
    readonly List<Renderer> _frames = new();
    Light _altarLight;
    ParticleSystem _motes;
    /// <summary>
    /// Starts at -1 as a "nothing drawn yet" mark, so a first Refresh with any other mask draws
    /// instead of returning early.
    /// </summary>
    int _shownMask = -1;
    bool _shownFinished;

    internal void Build(Vector3 altar, float yaw, LootMap map, int variant, int total, List<MapRitual.Painting> paintings)
    {
        var root = new GameObject("Altar").transform;
        root.SetParent(transform, false);
        root.SetPositionAndRotation(altar, Quaternion.Euler(0f, yaw, 0f));
        var stone = ChallengeProps.Textured("stone", new Color(0.55f, 0.55f, 0.58f), 0.1f, 0f, ChallengeTex.Stone);
        ChallengeProps.Part(root, "Slab", ChallengeProps.Mesh("RitualAltar", m => m
            .ChamferBox(ProcMesh.TRS(new Vector3(0f, 0.2f, 0f), Vector3.zero, new Vector3(1.5f, 0.4f, 1.5f)), 0.1f)
            .ChamferBox(ProcMesh.TRS(new Vector3(0f, 0.45f, 0f), Vector3.zero, new Vector3(1.7f, 0.1f, 1.7f)), 0.2f), 1.5f), stone);
        if (map == LootMap.Manor)
            ChallengeProps.Part(root, "Chalk", RitualLoot.SkeletonMesh(variant, true).Build("IHM Ritual Chalk " + variant),
                ChallengeProps.Mat(new Color(0.92f, 0.92f, 0.88f), 0.3f)).transform.localPosition = new Vector3(0f, 0.5f, 0f);

        var gem = ChallengeProps.Mesh("RitualGem", m => m.Crystal(ProcMesh.TRS(Vector3.zero, Vector3.zero, new Vector3(0.12f, 0.22f, 0.12f))));
        // With total 4 the gems sit at 0, 90, 180 and 270 degrees, 0.7 out from the centre and
        // 0.62 up; a total of 0 or less builds none and skips the division.
        for (var i = 0; i < total; i++)
        {
            // The gems stand round the altar's rim, one per goal, in goal order.
            var at = Quaternion.Euler(0f, i * 360f / total, 0f) * new Vector3(0f, 0.62f, 0.7f);
            var part = ChallengeProps.Part(root, "Gem " + i, gem, ChallengeProps.Mat(Dim, 0f));
            part.transform.localPosition = at;
            _gems.Add(part.GetComponent<Renderer>());
            // Each gem's light hangs 0.2 above it in the gem's glow colour and stays off until
            // Refresh lights it; _lights shares its index with _gems.
            var light = ChallengeProps.Lamp(root, at + Vector3.up * 0.2f, Glow(i), 1.2f, 0.8f);
            light.enabled = false;
            _lights.Add(light);
        }
        // Refresh later overwrites this light's intensity and uses its parent, the altar root, as
        // the anchor for the motes.
        _altarLight = ChallengeProps.Lamp(root, new Vector3(0f, 1f, 0f), ChallengeProps.Gold, 3f, 0.4f);

        if (map == LootMap.Museum)
        {
            // Four bars make an open rectangle: top and bottom at ±0.33, sides at ±0.42.
            var frame = ChallengeProps.Mesh("RitualFrame", m => m
                .ChamferBox(ProcMesh.TRS(new Vector3(0f, 0.33f, 0f), Vector3.zero, new Vector3(0.9f, 0.06f, 0.05f)), 0.2f)
                .ChamferBox(ProcMesh.TRS(new Vector3(0f, -0.33f, 0f), Vector3.zero, new Vector3(0.9f, 0.06f, 0.05f)), 0.2f)
                .ChamferBox(ProcMesh.TRS(new Vector3(0.42f, 0f, 0f), Vector3.zero, new Vector3(0.06f, 0.72f, 0.05f)), 0.2f)
                .ChamferBox(ProcMesh.TRS(new Vector3(-0.42f, 0f, 0f), Vector3.zero, new Vector3(0.06f, 0.72f, 0.05f)), 0.2f));
            for (var i = 0; i < paintings.Count; i++)
            {
                // The frame count follows the paintings rather than the goal total, and frame i
                // lights from the same mask bit as gem i.
                var part = ChallengeProps.Part(transform, "Painting Frame " + i, frame, ChallengeProps.Mat(Dim, 0f));
                part.transform.SetPositionAndRotation(paintings[i].Position, Quaternion.Euler(0f, paintings[i].Yaw, 0f));
                _frames.Add(part.GetComponent<Renderer>());
            }
        }
    }

    /// <summary>Lights what the mask accepts; only a change of mask or of the finish redraws.</summary>
    internal void Refresh(int acceptedMask, bool finished)
    {
        if (acceptedMask == _shownMask && finished == _shownFinished) return;
        _shownMask = acceptedMask;
        _shownFinished = finished;
        // A mask of 0b101 lights gems and frames 0 and 2, and a finished ritual lights every one
        // regardless of the mask.
        for (var i = 0; i < _gems.Count; i++) Light(_gems[i], _lights[i], i, finished || (acceptedMask & 1 << i) != 0);
        for (var i = 0; i < _frames.Count; i++) Light(_frames[i], null, i, finished || (acceptedMask & 1 << i) != 0);
        _altarLight.intensity = finished ? 2.5f : 0.4f;
        // Motes are created only on the first finished refresh and are never removed here, even if
        // finished later turns false.
        if (finished && _motes == null)
            _motes = ChallengeProps.Motes(_altarLight.transform.parent, new Vector3(0f, 0.6f, 0f), ChallengeProps.Gold, 12f, 0.7f, 0.4f, 0.06f);
    }

    /// <summary>
    /// Colours wrap by modulo, so with six glow colours, goal 7 reuses colour 1.
    /// </summary>
    static Color Glow(int i) => RitualLoot.Glow[i % RitualLoot.Glow.Length];

    /// <summary>
    /// Edits the renderer's sharedMaterial in place, so any other renderer using that material
    /// changes with it.
    /// </summary>
    static void Light(Renderer renderer, Light light, int i, bool lit)
    {
        var colour = lit ? Glow(i) : Dim;
        var material = renderer.sharedMaterial;
        material.color = colour;
        if (lit) material.EnableKeyword("_EMISSION");
        else material.DisableKeyword("_EMISSION");
        // When lit, emission runs at twice the base colour; when unlit, it is black and the
        // keyword is off.
        material.SetColor("_EmissionColor", lit ? colour * 2f : Color.black);
        if (light != null) light.enabled = lit;
    }
}
