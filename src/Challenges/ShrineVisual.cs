using IncreaseHardMod.Visuals;
using TMPro;
using UnityEngine;

namespace IncreaseHardMod.Challenges;

/// <summary>
/// The shrine: a stone plinth with gold runes, a floating gold gem in a glass shell, dust motes, a map
/// marker and live text. The glow shows the round at a glance: gold idle, brighter while running, green
/// when won, red when lost.
/// </summary>
internal sealed class ShrineVisual : MonoBehaviour
{
    TextMeshPro _label;
    Transform _gem;
    Light _light;
    Material _glow;
    /// <summary>
    /// Starting ten seconds in the past keeps fresh shrines from looking as if they just finished
    /// or were flaring.
    /// </summary>
    float _doneAt = -10f;
    float _flareUntil = -10f;
    ChallengePhase _phase;

    /// <summary>Makes the gem spin and pulse for a while. A repeated call extends the flare rather than
    /// shortening it.</summary>
    internal void Flare(float seconds) => _flareUntil = Mathf.Max(_flareUntil, Time.time + Mathf.Max(0.5f, seconds));

    internal static ShrineVisual Create(Vector3 floor, float yaw)
    {
        var shrine = new GameObject("IHM Challenge Shrine");
        shrine.transform.SetPositionAndRotation(floor, Quaternion.Euler(0f, yaw, 0f));
        var visual = shrine.AddComponent<ShrineVisual>();
        visual.Build();
        return visual;
    }

    void Build()
    {
        // Stone plinth: two steps, a pillar and a capital in one cached mesh.
        var stone = ChallengeProps.Textured("stone", new Color(0.62f, 0.6f, 0.58f), 0.18f, 0f, ChallengeTex.Stone);
        ChallengeProps.Part(transform, "Base", ChallengeProps.Mesh("ShrineStone", m => m
            .Crystal(ProcMesh.TRS(new(0f, 0.10f, 0f), Vector3.zero, new(1.05f, 0.20f, 1.05f)), 8, -0.5f, 0.5f)
            .Crystal(ProcMesh.TRS(new(0f, 0.24f, 0f), new(0f, 22.5f, 0f), new(0.75f, 0.10f, 0.75f)), 8, -0.5f, 0.5f)
            .ChamferBox(ProcMesh.TRS(new(0f, 0.58f, 0f), new(0f, 45f, 0f), new(0.30f, 0.60f, 0.30f)), 0.14f)
            .Crystal(ProcMesh.TRS(new(0f, 0.92f, 0f), Vector3.zero, new(0.52f, 0.10f, 0.52f)), 8, -0.5f, 0.5f),
            uvScale: 2f), stone);
        var gold = ChallengeProps.Mat(ChallengeProps.Gold, 0.7f, 0.3f, 0f);
        // The rune material is kept so SetState can recolour the runes; other shrines have their
        // own because Mat does not cache.
        _glow = gold;
        // Eight shallow runes around the lower step and eight slim ones up the pillar, in one mesh.
        ChallengeProps.Part(transform, "Runes", ChallengeProps.Mesh("ShrineRunes", m =>
        {
            for (var i = 0; i < 8; i++)
            {
                var a = i * 45f + 22.5f;
                var at = Quaternion.Euler(0f, a, 0f) * Vector3.forward;
                m.ChamferBox(ProcMesh.TRS(at * 0.49f + Vector3.up * 0.11f, new(0f, a, 0f), new(0.12f, 0.05f, 0.012f)), 0.30f);
                m.ChamferBox(ProcMesh.TRS(at * 0.155f + Vector3.up * 0.62f, new(0f, a, 0f), new(0.040f, 0.16f, 0.010f)), 0.30f);
            }

            return m;
        }), gold);

        // The gem: a bright gold core inside a translucent amber shell, lit by its own lamp.
        var shell = ChallengeProps.Glass(new(1f, 0.72f, 0.28f, 0.5f), new(0.45f, 0.28f, 0.06f));
        _gem = new GameObject("Gem").transform;
        _gem.SetParent(transform, false);
        _gem.localPosition = new(0f, 1.25f, 0f);
        ChallengeProps.Part(_gem, "Core", ChallengeProps.Mesh("ShrineCore", m => m
            .Crystal(ProcMesh.TRS(Vector3.zero, Vector3.zero, new(0.08f, 0.20f, 0.08f)), 6, -0.3f, 0.22f)),
            ChallengeProps.Mat(ChallengeProps.Gold, 1.1f, 0.6f, 0.2f));
        ChallengeProps.Part(_gem, "Shell", ChallengeProps.Mesh("ShrineShell", m => m
            .Crystal(ProcMesh.TRS(Vector3.zero, Vector3.zero, new(0.20f, 0.36f, 0.20f)), 6, -0.3f, 0.22f)), shell);
        _light = ChallengeProps.Lamp(transform, new(0f, 1.25f, 0f), ChallengeProps.Gold, 3.5f, 1f);

        // Dust motes rising from the steps and the gem, and the text.
        ChallengeProps.Motes(transform, new(0f, 0.3f, 0f), new(1f, 0.75f, 0.35f, 0.7f), 7f, 0.55f, 0.35f, 0.07f, false);
        ChallengeProps.Motes(_gem, Vector3.zero, new(1f, 0.85f, 0.5f, 0.8f), 5f, 0.18f, 0.12f, 0.05f, false);
        _label = ChallengeProps.Label(transform, new(0f, 1.8f, 0f), 2.2f, new(1f, 0.9f, 0.65f));
        ChallengeProps.MapDot(gameObject, ChallengeProps.Gold);
    }

    /// <summary>Glow state: gold idle, brighter gold while active, green when won, red when lost.</summary>
    internal void SetState(ChallengePhase phase, string label)
    {
        // The finish time is stamped only when the phase first turns Won or Lost, so repeated
        // updates do not restart the fade or the label timer.
        if (phase != _phase && (phase == ChallengePhase.Won || phase == ChallengePhase.Lost)) _doneAt = Time.time;
        _phase = phase;
        if (_label) _label.text = label ?? "";
        var tint = phase == ChallengePhase.Won ? ChallengeProps.Win
            : phase == ChallengePhase.Lost ? ChallengeProps.Lose : ChallengeProps.Gold;
        _glow.color = tint;
        // The comparison assumes phases after Won count as finished: 0.3 emission when done, 1.4
        // while active, 0.7 otherwise.
        _glow.SetColor("_EmissionColor", tint * (phase >= ChallengePhase.Won ? 0.3f : phase == ChallengePhase.Active ? 1.4f : 0.7f));
        if (_light) _light.color = tint;
    }

    void Update()
    {
        if (!_gem) return;
        var t = Time.time;
        var hot = _phase == ChallengePhase.Active || t < _flareUntil;   // active, or flaring
        var done = _phase >= ChallengePhase.Won;
        _gem.localRotation = Quaternion.Euler(0f, t * (hot ? 120f : 25f), 0f);
        // Bobbing is set absolutely each frame around 1.25, so it never drifts.
        _gem.localPosition = new(0f, 1.25f + Mathf.Sin(t * 1.8f) * 0.04f, 0f);
        // Once done, the light fades from 2 to 0.2 over 1.5 seconds after the finish.
        _light.intensity = done ? Mathf.Lerp(2f, 0.2f, Mathf.Clamp01((t - _doneAt) / 1.5f))
            : hot ? 1.8f + Mathf.Sin(t * 7f) * 0.4f
            : 0.9f + Mathf.Sin(t * 2.5f) * 0.15f;
        if (_label)
        {
            ChallengeProps.FaceCamera(_label.transform);
            // The label stays for four seconds after a round ends, then hides.
            _label.gameObject.SetActive(!done || t - _doneAt < 4f);
        }
    }
}
