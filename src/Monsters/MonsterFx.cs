/*
 * Plays the brief visual effects that monsters raise, each picked by one effect byte. Play
 * switches on that byte. A fireball becomes a collider-less sphere that a small Flight component
 * moves each frame. Bursts and trample dust become one-shot particle systems, and a swipe becomes
 * a line renderer. Every effect shares the additive material that Additive builds on its first
 * call, and every object it spawns is destroyed on a timer of at most three seconds.
 */
using IncreaseHardMod.Visuals;
using UnityEngine;

namespace IncreaseHardMod.Monsters;

// The short-lived effects the monster brains raise: the Witch's fireball and its burst, the
// Gorgon's wall dust and trample, the Basilisk's bite and the Naga's swipe. The host plays them
// where it raises them; event 153 carries them to every other player.
internal static class MonsterFx
{
    /// <summary>
    /// Values for the fx byte that Play reads; any other value draws nothing.
    /// </summary>
    internal const byte FireLaunch = 0, FireBurst = 1, WallDust = 2, Swipe = 3, Bite = 5, Trample = 6;

    /// <summary>
    /// Built on the first call to Additive and reused afterwards; nothing here destroys it.
    /// </summary>
    private static Material _additive;

    /// <summary>One additive glow material, shared as a template by every monster visual.</summary>
    internal static Material Additive()
    {
        if (_additive != null) return _additive;
        // Shader.Find gives null for a missing shader, so the sprite shader is used when the
        // particle one is absent.
        _additive = new Material(Shader.Find("Particles/Standard Unlit") ?? Shader.Find("Sprites/Default"))
        {
            name = "IHM Monster Additive",
            mainTexture = GlowTextures.Soft,
            hideFlags = HideFlags.HideAndDontSave,
        };
        // Each property exists only on some shaders, so each set is guarded. SrcAlpha with One
        // adds the colour, scaled by its alpha, onto what is already drawn.
        if (_additive.HasProperty("_Mode")) _additive.SetFloat("_Mode", 4f);
        if (_additive.HasProperty("_SrcBlend")) _additive.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
        if (_additive.HasProperty("_DstBlend")) _additive.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.One);
        if (_additive.HasProperty("_ZWrite")) _additive.SetInt("_ZWrite", 0);
        // 3100 sits past the start of the transparent queue (3000), so the glow draws after
        // ordinary transparent geometry.
        _additive.renderQueue = 3100;
        return _additive;
    }

    /// <summary>
    /// For FireLaunch, a is the start and b the velocity; for Swipe, a is the centre and b the
    /// packed range and angle. The other effects read only a.
    /// </summary>
    internal static void Play(MonsterBrain brain, byte fx, Vector3 a, Vector3 b)
    {
        if (brain == null) return;
        switch (fx)
        {
            case FireLaunch:
                Fireball(a, b);
                break;
            case FireBurst:
                Burst(fx, a, new Color(1f, 0.55f, 0.15f, 0.9f), 28, 3.5f, 0.35f);
                break;
            case WallDust:
                Burst(fx, a, new Color(0.6f, 0.55f, 0.5f, 0.6f), 20, 1.5f, 0.4f);
                GameDirector.instance?.CameraImpact?.Shake(3f, 0.2f);
                break;
            case Swipe:
                Arc(a, b);
                break;
            case Bite:
                // The bite bursts 0.6 units ahead of the brain along its facing, not at the point
                // itself.
                Burst(fx, a + brain.transform.forward * 0.6f, new Color(0.9f, 0.1f, 0.1f, 0.8f), 12, 1.2f, 0.15f);
                if (brain.Visual != null) brain.Visual.Flash();
                break;
            case Trample:
                Burst(fx, a, new Color(0.55f, 0.5f, 0.45f, 0.6f), 24, 2f, 0.45f);
                GameDirector.instance?.CameraShake?.Shake(2f, 0.3f);
                break;
        }
    }

    /// <summary>A glowing ball flying straight on from where it was launched, as the host's does.</summary>
    private static void Fireball(Vector3 start, Vector3 velocity)
    {
        var ball = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        ball.name = "IHM MonsterFx " + FireLaunch;
        // With no collider the ball passes through everything; it is only a visual.
        Object.Destroy(ball.GetComponent<Collider>());
        ball.transform.position = start;
        ball.transform.localScale = Vector3.one * 0.36f;
        var renderer = ball.GetComponent<MeshRenderer>();
        renderer.sharedMaterial = Additive();
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        // The ball moves at a constant velocity with no gravity until it is destroyed at 3 s, so
        // it covers 3 × |velocity|.
        ball.AddComponent<Flight>().Velocity = velocity;
        Object.Destroy(ball, 3f);
    }

    private sealed class Flight : MonoBehaviour
    {
        internal Vector3 Velocity;

        private void Update() => transform.position += Velocity * Time.deltaTime;
    }

    private static void Burst(byte fx, Vector3 at, Color color, int count, float speed, float size)
    {
        var go = new GameObject("IHM MonsterFx " + fx);
        go.transform.position = at;
        var ps = go.AddComponent<ParticleSystem>();
        // Stopped and cleared first so that the Emit call below is the only source of particles;
        // rateOverTime 0 keeps it that way.
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = ps.main;
        main.loop = false;
        main.playOnAwake = false;
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.3f, 0.8f);
        // Example: FireBurst's speed 3.5 gives starting speeds from 1.4 to 3.5, and its size 0.35
        // gives sizes from 0.175 to 0.35.
        main.startSpeed = new ParticleSystem.MinMaxCurve(speed * 0.4f, speed);
        main.startSize = new ParticleSystem.MinMaxCurve(size * 0.5f, size);
        main.startColor = color;
        // In world space, emitted particles stay where they spawned even if the object moved.
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        var shape = ps.shape;
        shape.shapeType = ParticleSystemShapeType.Sphere;
        shape.radius = 0.2f;
        var emission = ps.emission;
        emission.rateOverTime = 0f;
        go.GetComponent<ParticleSystemRenderer>().sharedMaterial = Additive();
        // Emits all particles at once; with a lifetime of at most 0.8 s, they are gone before the
        // 1.5 s destroy.
        ps.Emit(count);
        Object.Destroy(go, 1.5f);
    }

    /// <summary>The Naga's swipe: range packed into b's x/z, the arc's angle into b.y.</summary>
    private static void Arc(Vector3 at, Vector3 b)
    {
        // Example: b = (0, 90, 3) gives forward (0, 0, 3) and range 3, with a sweep from −45° to
        // +45° about world up.
        var forward = new Vector3(b.x, 0f, b.z);
        float range = forward.magnitude;
        // A zero-length range has no direction to sweep, so nothing is drawn.
        if (range < 0.01f) return;
        var line = new GameObject("IHM MonsterFx " + Swipe).AddComponent<LineRenderer>();
        line.useWorldSpace = true;
        line.sharedMaterial = Additive();
        line.startColor = line.endColor = new Color(1f, 0.85f, 0.6f, 0.8f);
        line.startWidth = line.endWidth = 0.08f;
        const int points = 16;
        line.positionCount = points;
        for (int i = 0; i < points; i++)
        {
            // i / 15 runs from 0 to 1 across the 16 points, so the first point is at −b.y/2 and
            // the last at +b.y/2.
            float angle = Mathf.Lerp(-b.y * 0.5f, b.y * 0.5f, i / (points - 1f));
            line.SetPosition(i, at + Quaternion.Euler(0f, angle, 0f) * forward);
        }
        Object.Destroy(line.gameObject, 0.25f);
    }
}
