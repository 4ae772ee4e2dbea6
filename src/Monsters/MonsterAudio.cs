/*
 * Plays one-shot positional monster sounds, building each cue's playable Sound on its first
 * request and keeping it in a dictionary. Some cues wrap recorded clips loaded through ItemAudio.
 * Footstep-style cues pick between several recorded variants and fall back to one synthesized step
 * if loading fails. Every other cue is rendered sample by sample by Render, which is a per-cue
 * switch over shared noise, glottal-pulse and resonator state, then wrapped in a mono AudioClip by
 * Make. Play then re-tunes the cached instance's volume and pitch on every call, so later plays
 * share, and overwrite, one object per cue.
 */
using System.Collections.Generic;
using IncreaseHardMod.Visuals;
using UnityEngine;

namespace IncreaseHardMod.Monsters;

/// <summary>
/// One-shot monster sounds. A few cues play recorded clips; the rest are
/// synthesized once and cached.
/// </summary>
internal static class MonsterAudio
{
    internal enum Cue
    {
        Oink,
        Chomp,
        Charge,
        Fireball,
        Zap,
        Hiss,
        Rustle,
        Bite,
        Roar,
        Thud,
        Stare,
        Swing,
        SwingWide,
        Petrify,
        Slash,
        Hurt,
        Death,
        WitchLaugh,
        Giggle,
        Chime,
        Step,
        Stomp,
        Slither,
        Flap,
        Whoosh,
        BladeDraw,
        Growl,
        Snort,
        Shriek,
        Hum,
        Sparkle,
        Rattle,
        Spit,
        Squeeze,
        Chitter,
        Hoof,
        HoofRun,
        FairyFlight,
        Moo,
        Gait,
        TwinsLaugh,
        TwinsStep
    }

    /// <summary>
    /// Cache filled lazily by Play, one Sound per cue. An entry is stored only after its Sound was
    /// built without throwing, so a failed build is retried on the next Play.
    /// </summary>
    private static readonly Dictionary<Cue, Sound> Sounds = new();

    /// <summary>
    /// volume scales the cue's base level and is not absolute: WitchLaugh at volume 0.5 plays at
    /// 0.32 × 0.5 = 0.16, and any other cue plays at 0.25. pitch replaces the previous value
    /// outright.
    /// </summary>
    internal static void Play(Cue cue, Vector3 position, float volume = 1f, float pitch = 1f)
    {
        // Any failure while building or playing is logged as a warning and swallowed, so a broken
        // sound never interrupts the caller.
        try
        {
            if (!Sounds.TryGetValue(cue, out var sound))
            {
                // Four cues use recordings; TwinsStep, Gait, Hoof and HoofRun use sets of recorded
                // variants; all remaining cues are synthesized. Hoof and HoofRun share the same
                // four gorgon recordings.
                sound = cue switch
                {
                    Cue.WitchLaugh => ItemAudio.Cue("monster_witch_laugh", 0.32f),
                    Cue.FairyFlight => ItemAudio.Cue("monster_fairy_flight", 0.5f),
                    Cue.Moo => ItemAudio.Cue("monster_gorgon_moo", 0.5f),
                    Cue.TwinsLaugh => ItemAudio.Cue("monster_twins_laugh", 0.5f),
                    Cue.TwinsStep or Cue.Gait or Cue.Hoof or Cue.HoofRun => new Sound
                    {
                        Sounds = cue == Cue.TwinsStep ? HoofClips("monster_twins_step", 5) :
                            cue == Cue.Hoof || cue == Cue.HoofRun ? HoofClips("monster_gorgon_hoof", 4) :
                                HoofClips("monster_gorgon_gait", 2),
                        Volume = 0.5f,
                        VolumeRandom = 0.05f,
                        Pitch = 1f,
                        PitchRandom = 0.06f,
                        SpatialBlend = 1f,
                        Doppler = 0f,
                        Type = default
                    },
                    _ => new Sound
                    {
                        Sounds = new[] { Make(cue) },
                        Volume = 0.5f,
                        VolumeRandom = 0.05f,
                        Pitch = 1f,
                        PitchRandom = 0.06f,
                        SpatialBlend = 1f,
                        Doppler = 0f,
                        Type = default
                    }
                };

                // Caching here means the clip loading or the synthesis below runs only once per
                // cue.
                Sounds[cue] = sound;
            }

            // The base level is recomputed from constants on each call because the cached Sound is
            // shared. Scaling the stored Volume directly would compound across plays.
            sound.Volume = (cue == Cue.WitchLaugh ? 0.32f : 0.5f) * volume;
            sound.Pitch = pitch;
            sound.Play(position);
        }
        catch (System.Exception exception)
        {
            Plugin.Log.LogWarning($"[Monsters] Sound {cue} failed: {exception.Message}");
        }
    }

    /// <summary>Finds the recorded footstep variants on disk; falls back to
    /// one synthesized step when no recording is there.</summary>
    private static AudioClip[] HoofClips(string key, int count)
    {
        try
        {
            // Variant names are the key plus 1..count, e.g. key + "1" through key + "5" for the
            // twins' steps.
            var clips = new AudioClip[count];
            for (var index = 0; index < clips.Length; index++)
                clips[index] = ItemAudio.Load(key + (index + 1));
            return clips;
        }
        catch (System.Exception error)
        {
            // If any one variant throws, the whole set is dropped and replaced by a single clip.
            Plugin.Log.LogWarning($"[Monsters] Recording {key} missing ({error.Message}); " + "using a synthesized step.");
            // The twins fall back to the Step synthesis; both gorgon keys fall back to the Hoof
            // synthesis.
            return new[] { Make(key.Contains("twins") ? Cue.Step : Cue.Hoof) };
        }
    }

    /// <summary>
    /// Wraps the rendered samples in a mono, non-streamed clip at 44100 Hz. Its length in samples
    /// equals the buffer length, e.g. 6174 for Step.
    /// </summary>
    private static AudioClip Make(Cue cue)
    {
        var buffer = Render(cue);
        var clip = AudioClip.Create("IHM monster " + cue, buffer.Length, 1, 44100, false);
        clip.SetData(buffer, 0);
        return clip;
    }

    /// <summary>
    /// Sample rate shared by Render, Pulse and Make. Resonate and the Hiss/Hoof inline filters
    /// write 44100 directly, so those filters must be changed along with this value.
    /// </summary>
    internal const int SynthRate = 44100;

    private static float Clamp01(float v) => v < 0f ? 0f : (v > 1f ? 1f : v);

    /// <summary>
    /// Wraps v into [0, length), also for negatives: Repeat(2.3, 1) = 0.3 and Repeat(-0.25, 1) =
    /// 0.75.
    /// </summary>
    private static float Repeat(float v, float length) => v - System.MathF.Floor(v / length) * length;

    // State-variable resonator: x is the source, band the band-pass state
    // that is returned scaled by the damping.
    internal static float Resonate(ref float low, ref float band, float x, float fc, float damp)
    {
        // Chamberlin state-variable filter coefficient. For fc = 520 Hz, a = 2·sin(π·520/44100) ≈
        // 0.074. It stays stable only while fc is well below the sample rate; 6000 Hz gives a ≈
        // 0.83.
        float a = 2f * System.MathF.Sin(System.MathF.PI * fc / 44100f);
        low += a * band;
        band += a * (x - low - damp * band);
        // A smaller damp gives a narrower, louder peak, around 1/damp at fc. Multiplying by damp
        // brings that peak back to roughly the input level. low and band persist across calls
        // through the ref arguments, so each sound layer needs its own pair.
        return band * damp;
    }

    /// <summary>
    /// Smoothstep easing: 0 below 0, 1 above 1, an S-curve in between. For example, 0.25 maps to
    /// 0.156 and 0.5 maps to 0.5.
    /// </summary>
    private static float Smooth(float v)
    {
        v = Clamp01(v);
        return v * v * (3f - 2f * v);
    }

    /// <summary>
    /// Durations in seconds. Death, WitchLaugh, FairyFlight, Moo, Gait, HoofRun, TwinsLaugh and
    /// TwinsStep fall to the 0.9 s default.
    /// </summary>
    internal static float SynthLength(Cue cue)
    {
        return (cue) switch
        {
            Cue.Oink => 0.42f,
            Cue.Chomp => 0.3f,
            Cue.Charge => 1.2f,
            Cue.Fireball => 0.7f,
            Cue.Zap => 1f,
            Cue.Hiss => 0.9f,
            Cue.Rustle => 0.6f,
            Cue.Bite => 0.25f,
            Cue.Roar => 1.1f,
            Cue.Thud => 0.5f,
            Cue.Stare => 2f,
            Cue.Swing => 0.3f,
            Cue.SwingWide => 0.45f,
            Cue.Petrify => 1.5f,
            Cue.Slash => 0.4f,
            Cue.Hurt or Cue.Hoof => 0.32f,
            Cue.Giggle => 1.1f,
            Cue.Chime or Cue.Sparkle => 0.9f,
            Cue.Step => 0.14f,
            Cue.Spit => 0.5f,
            Cue.Stomp => 0.35f,
            Cue.Slither => 0.7f,
            Cue.Flap => 0.22f,
            Cue.Whoosh => 0.8f,
            Cue.BladeDraw => 0.55f,
            Cue.Growl => 0.9f,
            Cue.Snort => 0.6f,
            Cue.Shriek => 0.7f,
            Cue.Rattle => 0.85f,
            Cue.Squeeze => 0.9f,
            Cue.Hum => 1f,
            Cue.Chitter => 1f,
            _ => 0.9f
        };
    }

    internal static float[] Render(Cue cue)
    {
        float length = SynthLength(cue);
        // Buffer size in samples: Hoof at 0.32 s gives 14112 and Step at 0.14 s gives 6174.
        int count = (int)(MonsterAudio.SynthRate * length);
        var samples = new float[count];
        // The seed depends only on the cue, so each cue renders an identical buffer every time.
        // Oink seeds 13 and Chomp seeds 7932.
        var random = new System.Random((int)cue * 7919 + 13);
        // Within the loop, low is a one-pole low-pass of the white noise, so noise − low gives its
        // brighter remainder. phase is the oscillator accumulator used by the tonal cues.
        float low = 0f, noise = 0f, phase = 0f;
        // Resonator state pairs for up to three parallel filters. They are shared names, but only
        // one cue runs per call, so they never mix.
        float i1 = 0f, b1 = 0f, i2 = 0f, b2 = 0f, i3 = 0f, b3 = 0f;
        // Per-throat glottal phase (in cycles) and previous pulse value, for up to two voices.
        float[] cycles = new float[2], lastPulse = new float[2];
        float drift = 0f;

        // Rosenberg glottal pulse per throat: the shared drift noise jitters
        // the rate, and the output is the derivative of the pulse shape.
        // f0 is the cycle's fundamental.
        float Pulse(int throat, float f0, float jitter)
        {
            // Phase advances by f0/rate per sample. For example, f0 = 100 Hz with drift 0.01 and
            // jitter 3 advances 103/44100 cycles per sample.
            cycles[throat] += f0 * (1f + drift * jitter) / MonsterAudio.SynthRate;
            float arc = cycles[throat] - System.MathF.Floor(cycles[throat]);
            // Within a cycle the pulse opens along a raised cosine over the first 40%, closes by a
            // quarter cosine until 56%, and stays shut for the rest.
            float arg = arc < 0.4f ? 0.5f * (1f - System.MathF.Cos(System.MathF.PI * arc / 0.4f))
                      : arc < 0.56f ? System.MathF.Cos(System.MathF.PI * 0.5f * (arc - 0.4f) / 0.16f)
                      : 0f;
            // The per-sample difference times the rate is the slope per second. Dividing by f0
            // turns it into a slope per cycle, so loudness barely changes with pitch.
            float derivative = (arg - lastPulse[throat]) * MonsterAudio.SynthRate / (f0 * 10f);
            lastPulse[throat] = arg;
            return derivative;
        }
        // Roughness: a gain that swings once every two glottal cycles.
        float Rough(int throat, float amount) => 1f + amount * System.MathF.Sin(System.MathF.PI * cycles[throat]);

        // Slither breath level, drifting toward a target re-drawn now and then.
        float breathLevel = 0f, breathTarget = 0f;
        // Chomp crackle: sparse impulses through a leaky accumulator.
        float crackle = 0f;
        // Giggle: each syllable of the laugh gets its own slight pitch change.
        float giggleRate = 1f;
        // −1 ensures the first syllable draws its own pitch factor.
        int giggleSyllable = -1;
        // Peak the finished buffer is normalized to; zero clamps it instead.
        float target = 0f;

        for (int index = 0; index < count; index++)
        {
            float time = (float)index / MonsterAudio.SynthRate;
            float x = time / length;
            noise = (float)(random.NextDouble() * 2d - 1d);
            // The 0.08 coefficient keeps low in the low register. The 0.001 in the next step makes
            // drift a much slower wander, used as pitch jitter.
            low += (noise - low) * 0.08f;
            drift += (noise - drift) * 0.001f;
            float band = noise - low;
            // Default envelope: a 20 ms fade-in and an 80 ms fade-out. Many cases replace it.
            float env = Clamp01(time / 0.02f) * Clamp01((length - time) / 0.08f);
            float sample;
            switch (cue)
            {
                case Cue.Oink:
                {
                    // "oin-k": a sighing crest toward an accented -k
                    float crest = System.MathF.Sin(System.MathF.PI * System.MathF.Min(1f, x / 0.75f));
                    // crest runs 0→1 at x = 0.375, back to 0 at x = 0.75, then stays 0. f0
                    // therefore peaks at 190 Hz and ends at 105 − 25 = 80 Hz.
                    float f0 = 105f + 85f * crest * crest - 25f * Smooth((x - 0.75f) / 0.25f);
                    float src = Pulse(0, f0, 3f) * Rough(0, 0.55f) + band * 0.22f;
                    sample = MonsterAudio.Resonate(ref i1, ref b1, src, 520f + 180f * crest, 0.20f)
                        + MonsterAudio.Resonate(ref i2, ref b2, src, 1450f + 300f * crest, 0.18f) * 0.55f
                        + MonsterAudio.Resonate(ref i3, ref b3, src, 2700f, 0.22f) * 0.20f + low * 0.25f * (1f - x);
                    env = Smooth(time / 0.035f) * Smooth((length - time) / 0.12f);
                    target = 0.8f;
                    break;
                }
                case Cue.Chomp:
                {
                    // Two jaw snaps: each a decaying burst through two
                    // resonances with sparse crackle, over a 240 Hz thump
                    float burst = 0f, thump = 0f;
                    for (int bump = 0; bump < 2; bump++)
                    {
                        // The second snap starts 0.13 s after the first, at weight 0.8. Both decay
                        // with a 30 ms time constant.
                        float bt = time - bump * 0.13f;
                        if (bt < 0f) continue;
                        float weight = bump == 0 ? 1f : 0.8f;
                        burst += weight * System.MathF.Exp(-bt / 0.030f);
                        thump += weight * System.MathF.Sin(240f * 2f * System.MathF.PI * bt)
                               * System.MathF.Exp(-bt / 0.030f);
                    }
                    // Each sample has a 0.6% chance of an impulse three times the noise value; the
                    // accumulator loses 28% per sample afterwards.
                    crackle = crackle * 0.72f + (random.NextDouble() < 0.006 ? noise * 3f : 0f);
                    sample = (MonsterAudio.Resonate(ref i1, ref b1, noise, 1400f, 0.5f)
                            + MonsterAudio.Resonate(ref i2, ref b2, noise, 3000f, 0.5f) * 0.6f + crackle * 0.4f + low * 1.5f) * burst
                           + thump * 0.5f;
                    // There is no attack ramp, so the snap starts at full strength; only a 30 ms
                    // tail fade is applied.
                    env = Clamp01((length - time) / 0.03f);
                    target = 0.8f;
                    break;
                }
                case Cue.Charge:
                case Cue.Fireball:
                {
                    // Tone sweeps from 70 Hz up to 130 Hz. These cues set no target, so their
                    // output is clamped rather than normalized.
                    phase += 2f * System.MathF.PI * (70f + 60f * x) / MonsterAudio.SynthRate;
                    // Charge's rumble grows from weight 0.9 to 1.9, while Fireball's stays at 1.4.
                    // The tone fades in linearly with x.
                    sample = low * (cue == Cue.Charge ? 0.9f + x : 1.4f) + 0.25f * System.MathF.Sin(phase) * x;
                    break;
                }
                case Cue.Zap:
                {
                    // ball lightning: square crackle over a noise hiss
                    phase += 0.013535207f;
                    // The sign of the sine gives a square wave. On 30% of samples it plays at full
                    // height and otherwise at 20%, which produces the crackle.
                    sample = System.MathF.Sign(System.MathF.Sin(phase)) * 0.25f * ((random.NextDouble() < 0.3) ? 1f : 0.2f) + noise * 0.35f;
                    break;
                }
                case Cue.Rustle:
                    // sin(x·40) completes about 6.4 swells over the cue.
                    sample = band * 0.35f * (0.5f + 0.5f * System.MathF.Sin(x * 40f));
                    break;
                case Cue.Hiss:             // asp: turbulence through a high resonance
                case Cue.Chitter:          // the same ring under a wavering tremolo
                {
                    // Hiss's resonance climbs from 4000 to 5500 Hz. Chitter's wobbles around 4600
                    // ± 600 Hz.
                    float ring = cue == Cue.Hiss ? 4000f + 1500f * x : 4600f + 600f * System.MathF.Sin(x * 9f);
                    float k = 2f * System.MathF.Sin(System.MathF.PI * ring / MonsterAudio.SynthRate);
                    i1 += k * b1;
                    // This is the same filter as Resonate, but with fixed damping 0.45 and the
                    // band state used unscaled.
                    b1 += k * (noise - i1 - 0.45f * b1);
                    if (cue == Cue.Hiss)
                        sample = (b1 * 0.4f + band * 0.12f) * Clamp01(x / 0.1f) * (1f - Smooth((x - 0.55f) / 0.45f))
                                 * (1f - 0.3f * (0.5f + 0.5f * System.MathF.Sin(26f * 2f * System.MathF.PI * time)));
                    else
                    {
                        // Tremolo at 17 ± 3 Hz. Cubing it below makes each flutter a short pulse.
                        float m = 0.5f + 0.5f * System.MathF.Sin(2f * System.MathF.PI * (17f + 3f * System.MathF.Sin(x * 7f)) * time);
                        sample = (b1 * 0.45f + band * 0.1f) * m * m * m * Clamp01(x / 0.15f) * (1f - Smooth((x - 0.7f) / 0.3f));
                    }
                    break;
                }
                case Cue.Bite:
                {
                    // CHOMp: noise burst into cavity resonances
                    float burst = noise * System.MathF.Exp(-time / 0.004f);
                    sample = burst * 0.5f + MonsterAudio.Resonate(ref i1, ref b1, burst, 2400f, 0.12f) * 2.2f
                           + MonsterAudio.Resonate(ref i2, ref b2, burst, 900f, 0.16f) * 1.8f
                           + System.MathF.Sin(300f * 2f * System.MathF.PI * time) * System.MathF.Exp(-time / 0.03f) * 0.6f
                           + MonsterAudio.Resonate(ref i3, ref b3, noise, 3200f, 0.5f) * System.MathF.Exp(-time / 0.06f) * 0.25f;
                    env = Clamp01((length - time) / 0.03f);
                    target = 0.85f;
                    break;
                }
                case Cue.Slash:
                    // The decay reaches e⁻⁹, about 0.0001 of the start, by the end.
                    sample = band * System.MathF.Exp(-x * 9f) * 1.2f;
                    break;
                case Cue.Roar:
                {
                    // Base pitch wanders between 35 and 85 Hz. Partials at 1.5× and 2.7× roughen
                    // it.
                    phase += 2f * System.MathF.PI * (60f + 25f * System.MathF.Sin(x * 3f)) / MonsterAudio.SynthRate;
                    sample = (System.MathF.Sin(phase) + 0.6f * System.MathF.Sin(phase * 1.5f) + 0.4f * System.MathF.Sin(phase * 2.7f)) * 0.35f + low * 0.6f;
                    break;
                }
                case Cue.Thud:
                {
                    // Pitch falls from 55 Hz to 30 Hz while the tone and the rumble both decay.
                    phase += 2f * System.MathF.PI * (55f - 25f * x) / MonsterAudio.SynthRate;
                    sample = System.MathF.Sin(phase) * System.MathF.Exp(-x * 5f) + low * System.MathF.Exp(-x * 8f);
                    break;
                }
                case Cue.Stare:
                {
                    // Rises from 220 Hz to 550 Hz, with a constant fifth above (1.5×) and the
                    // fundamental fading in.
                    phase += 2f * System.MathF.PI * (220f + 330f * x) / MonsterAudio.SynthRate;
                    sample = System.MathF.Sin(phase) * 0.25f * x + System.MathF.Sin(phase * 1.5f) * 0.1f;
                    break;
                }
                case Cue.Swing:
                case Cue.SwingWide:
                    // Half-sine envelope: silent at both ends and loudest at mid-swing.
                    sample = band * System.MathF.Sin(x * System.MathF.PI) * 0.9f;
                    break;
                case Cue.Petrify:
                {
                    // a stone grind: a tone and its lower octave over a rising rumble
                    phase += 0.09403407f;
                    sample = System.MathF.Sin(phase) * 0.2f * (1f - x) + System.MathF.Sin(phase * 0.5f) * 0.15f + low * 0.2f * x;
                    break;
                }
                case Cue.Giggle:
                {
                    // Two voices laughing in a slowing "ha-ha" rhythm, each
                    // syllable a gated glottal pulse train with a gasp of
                    // noise; the laugh sinks in pitch and fades toward the end
                    float beat = time * 6.4f * (1f - 0.18f * x);
                    int syllable = (int)beat;
                    if (syllable != giggleSyllable)
                    {
                        giggleSyllable = syllable;
                        // A new pitch factor in [0.94, 1.06] is drawn once per syllable, not once
                        // per sample.
                        giggleRate = 0.94f + 0.12f * (float)random.NextDouble();
                    }
                    float voice = band * 0.05f;
                    for (int throat = 0; throat < 2; throat++)
                    {
                        // The second voice lags by 0.45 of a syllable and stays silent until its
                        // first syllable starts.
                        float cyc = beat - throat * 0.45f;
                        if (cyc < 0f) continue;
                        cyc -= System.MathF.Floor(cyc);
                        // The voice gate opens between 0.1 and 0.25 of the syllable and closes
                        // between 0.6 and 0.92.
                        float polar = Smooth((cyc - 0.1f) / 0.15f) * Smooth((0.92f - cyc) / 0.32f);
                        // Voices at 560 and 680 Hz fall 20% over the cue and start each syllable
                        // up to 12% sharp.
                        float f0 = (throat == 0 ? 560f : 680f) * (1f - 0.2f * x) * (1f + 0.12f * (1f - cyc)) * giggleRate;
                        float gasp = band * System.MathF.Exp(-cyc * 9f) * 0.45f;
                        voice += (Pulse(throat, f0, 2.5f) * polar + gasp) * (throat == 0 ? 1f : 0.6f);
                    }
                    sample = MonsterAudio.Resonate(ref i1, ref b1, voice, 950f, 0.22f) + MonsterAudio.Resonate(ref i2, ref b2, voice, 2700f, 0.16f) * 0.7f
                           + MonsterAudio.Resonate(ref i3, ref b3, voice, 3600f, 0.2f) * 0.3f;
                    sample *= 1f - 0.5f * x;
                    env = Smooth(time / 0.02f) * Smooth((length - time) / 0.15f);
                    target = 0.7f;
                    break;
                }
                case Cue.Chime:
                {
                    phase += 0.10543214f;
                    // A fundamental plus a quieter octave, with a 30 ms attack and a decay down to
                    // e⁻⁶ at the end.
                    sample = (System.MathF.Sin(phase) * 0.22f + System.MathF.Sin(phase * 2f) * 0.06f) * System.MathF.Exp(-x * 6f) * Clamp01(time / 0.03f);
                    break;
                }
                case Cue.BladeDraw:
                {
                    // a scrape of noise into a rising ringing tone
                    phase += 2f * System.MathF.PI * (900f + 900f * x) / MonsterAudio.SynthRate;
                    // Noise fades out linearly while the tone, sweeping 900→1800 Hz, swells to a
                    // peak at x = 0.7.
                    sample = band * 0.35f * (1f - x) + System.MathF.Sin(phase) * 0.14f * x * System.MathF.Exp(-(x - 0.7f) * (x - 0.7f) * 12f);
                    break;
                }
                case Cue.Growl:
                {
                    // low rough Rosenberg pulse with a wavering formant crest
                    float src = Pulse(0, 48f + 8f * System.MathF.Sin(x * 11f), 5f) * Rough(0, 0.6f) + low * 0.5f;
                    sample = (MonsterAudio.Resonate(ref i1, ref b1, src, 320f, 0.25f) + MonsterAudio.Resonate(ref i2, ref b2, src, 850f, 0.22f) * 0.6f
                            + MonsterAudio.Resonate(ref i3, ref b3, src, 2200f, 0.3f) * 0.15f) * (0.75f + 0.25f * System.MathF.Sin(x * 23f));
                    env = Smooth(time / 0.08f) * Smooth((length - time) / 0.2f);
                    target = 0.8f;
                    break;
                }
                case Cue.Snort:
                {
                    // a breathy burst through falling nasal resonances,
                    // fluttering at first, over a short low grunt
                    float rel = System.MathF.Exp(-x * 4.2f);
                    // A 34 Hz flutter dips the breath up to 55%, and the flutter itself dies out
                    // as e⁻³ˣ.
                    float breath = 1f - 0.55f * System.MathF.Exp(-x * 3f) * (0.5f + 0.5f * System.MathF.Sin(2f * System.MathF.PI * 34f * time));
                    float src = noise - low * 0.5f;
                    sample = (MonsterAudio.Resonate(ref i1, ref b1, src, 450f + 350f * rel, 0.5f) + MonsterAudio.Resonate(ref i2, ref b2, src, 1700f, 0.45f) * 0.6f
                            + MonsterAudio.Resonate(ref i3, ref b3, src, 3200f, 0.5f) * 0.3f) * rel * breath
                           + Pulse(0, 82f - 28f * x, 3f) * Rough(0, 0.4f) * 0.3f * System.MathF.Exp(-x * 8f);
                    env = Clamp01(time / 0.012f) * Clamp01((length - time) / 0.08f);
                    target = 0.8f;
                    break;
                }
                case Cue.Shriek:
                {
                    // alarm whistles: a sine rising in pitch with fast siren vibrato
                    float f = 600f + 500f * System.MathF.Sin(x * System.MathF.PI * 0.5f);
                    phase += 2f * System.MathF.PI * (f + 25f * System.MathF.Sin(x * 60f)) / MonsterAudio.SynthRate;
                    sample = (System.MathF.Sin(phase) * 0.28f + System.MathF.Sin(phase * 1.19f) * 0.2f + band * 0.06f) * System.MathF.Sin(x * System.MathF.PI);
                    break;
                }
                case Cue.Sparkle:
                {
                    // a rising arpeggio of bell notes
                    int stage = System.Math.Min(3, (int)(x * 4f));
                    float within = x * 4f - stage;
                    // Each stage multiplies the pitch by 1.26: 660, 832, 1048 and 1320 Hz, the
                    // last about an octave above the first.
                    phase += 2f * System.MathF.PI * (660f * System.MathF.Pow(1.26f, stage)) / MonsterAudio.SynthRate;
                    // Each note restarts its 30 ms attack and e⁻³ decay at its own stage start.
                    sample = (System.MathF.Sin(phase) * 0.22f + System.MathF.Sin(phase * 2f) * 0.05f) * System.MathF.Exp(-within * 3f) * Clamp01(within / 0.03f);
                    break;
                }
                case Cue.Rattle:
                {
                    // dry rapid clicks swelling in
                    float step = Repeat(time * 45f, 1f);
                    // Each click decays as e^(−14·step). The rattle starts at 40% strength and is
                    // full from x = 1/3 on.
                    sample = band * System.MathF.Exp(-step * 14f) * 0.9f * (0.4f + 0.6f * Clamp01(x * 3f));
                    break;
                }
                case Cue.Spit:
                {
                    // whoosh of air with a wet blat on top (the quick-spit cue)
                    phase += 0.0042742756f;
                    // Bright noise decays fast (e⁻⁷ˣ) while the low band pulses under it and fades
                    // more slowly.
                    sample = (noise - low * 0.3f) * 1.1f * System.MathF.Exp(-x * 7f) + low * 0.8f * (0.5f + 0.5f * System.MathF.Sin(phase)) * System.MathF.Exp(-x * 4f);
                    break;
                }
                case Cue.Squeeze:
                {
                    // wall squish: a wavering sawtooth over turbulence
                    phase += 2f * System.MathF.PI * (65f + 12f * System.MathF.Sin(x * 7f)) / MonsterAudio.SynthRate;
                    // Wrapping phase/2π gives a −1..1 sawtooth at 65 ± 12 Hz. Its level throbs
                    // with |sin(17x)|.
                    sample = (Repeat(phase / (2f * System.MathF.PI), 1f) * 2f - 1f) * 0.3f * (0.5f + 0.5f * System.MathF.Abs(System.MathF.Sin(x * 17f)))
                           + band * 0.18f * System.MathF.Sin(x * System.MathF.PI);
                    break;
                }
                case Cue.Hum:
                {
                    // hum: sine plus square octave with occasional ticks
                    phase += 0.015672345f;
                    sample = (System.MathF.Sin(phase) * 0.2f + System.MathF.Sign(System.MathF.Sin(phase * 2f)) * 0.06f)
                           * (0.8f + 0.2f * System.MathF.Sin(x * 30f)) + (random.NextDouble() < 0.02 ? noise * 0.5f : 0f);
                    break;
                }
                case Cue.Hoof:
                {
                    // A hoof striking the floor twice: a noise click through two
                    // resonances plus a 190 Hz ring; the second strike is
                    // softer and lower
                    float strikes = 0f, ring = 0f, centroid = 1f;
                    for (int beat = 0; beat < 2; beat++)
                    {
                        // Second strike starts 0.105 s after the first.
                        float rt = time - (beat == 0 ? 0f : 0.105f);
                        if (rt < 0f) continue;
                        float amp = beat == 0 ? 1f : 0.55f;
                        // centroid keeps the last active strike's value, so from 0.105 s on, both
                        // resonances and the ring drop to 88%: 520→458 Hz, 1350→1188 Hz, 190→167
                        // Hz.
                        centroid = beat == 0 ? 1f : 0.88f;
                        strikes += noise * amp * System.MathF.Exp(-rt / 0.0025f);
                        ring += amp * System.MathF.Sin(190f * 2f * System.MathF.PI * centroid * rt)
                              * System.MathF.Exp(-rt / 0.045f);
                    }
                    float bt = 2f * System.MathF.Sin(System.MathF.PI * 520f * centroid / MonsterAudio.SynthRate);
                    float mt = 2f * System.MathF.Sin(System.MathF.PI * 1350f * centroid / MonsterAudio.SynthRate);
                    i1 += bt * b1;
                    // Low damping (0.06 and 0.09) with the band state used unscaled makes these
                    // filters ring well after the 2.5 ms clicks.
                    b1 += bt * (strikes - i1 - 0.06f * b1);
                    i2 += mt * b2;
                    b2 += mt * (strikes - i2 - 0.09f * b2);
                    sample = (b1 * 0.11f + b2 * 0.06f + strikes * 0.18f + ring * 0.35f) * 2f;
                    // No fades and no target, so the result is only clamped to ±1.
                    env = 1f;
                    break;
                }
                case Cue.Step:
                {
                    // A footfall: a falling low knock, a short resonant scuff
                    // and a little grit
                    sample = System.MathF.Sin(2f * System.MathF.PI * (95f - 35f * x) * time) * System.MathF.Exp(-time / 0.022f)
                           + MonsterAudio.Resonate(ref i1, ref b1, noise, 700f, 0.6f) * System.MathF.Exp(-time / 0.030f) * 0.9f
                           + band * 0.08f * System.MathF.Exp(-time / 0.05f);
                    // A 2 ms attack keeps the footfall sharp; the 30 ms fade-out ends it cleanly.
                    env = Clamp01(time / 0.002f) * Clamp01((length - time) / 0.03f);
                    target = 0.75f;
                    break;
                }
                case Cue.Stomp:
                    // Sweeps 48→30 Hz. This case sets no target, so the result is clamped to ±1.
                    phase += 2f * System.MathF.PI * (48f - 18f * x) / MonsterAudio.SynthRate;
                    sample = System.MathF.Sin(phase) * 1.1f * System.MathF.Exp(-x * 6f) + low * 0.7f * System.MathF.Exp(-x * 9f);
                    break;
                case Cue.Slither:
                {
                    // scales over the floor: two hissing resonances whose
                    // loudness wanders toward a level re-drawn now and then
                    if (random.NextDouble() < 1.0 / 490.0) breathTarget = (float)random.NextDouble();
                    breathLevel += (breathTarget - breathLevel) * 0.01f;
                    float br = System.MathF.Sin(x * System.MathF.PI);
                    sample = (Resonate(ref i1, ref b1, noise, 3000f + 1200f * System.MathF.Sin(x * 5f), 0.5f)
                            + Resonate(ref i2, ref b2, noise, 6000f, 0.6f) * 0.5f)
                           * (0.2f + 0.8f * breathLevel) * System.MathF.Sqrt(br) * (0.6f + 0.4f * System.MathF.Sin(x * System.MathF.PI * 3f));
                    target = 0.45f;
                    break;
                }
                case Cue.Flap:
                { // wingbeat: a noise burst under a falling-then-rising resonance
                    // env2 peaks at 1 when x = 0.25, since √x is then 0.5. The resonance therefore
                    // climbs from 260 Hz to 1160 Hz by then and returns to 260 Hz at the end.
                    float env2 = System.MathF.Sin(System.MathF.PI * System.MathF.Sqrt(x));
                    env2 *= env2;
                    sample = Resonate(ref i1, ref b1, noise, 260f + 900f * env2, 0.7f) * env2 + low * 1.4f * env2 * (1f - x);
                    target = 0.7f;
                    break;
                }
                case Cue.Whoosh:
                { // pass-by air moving: resonant noise swelling and fading, brighter as it opens
                    float env2 = System.MathF.Sin(x * System.MathF.PI);
                    // Brightness follows env2 squared: 350 Hz at both ends and 1450 Hz at the
                    // middle.
                    sample = (Resonate(ref i1, ref b1, noise, 350f + 1100f * env2 * env2, 0.55f) + band * 0.1f) * env2;
                    target = 0.5f;
                    break;
                }
                case Cue.Hurt:
                {
                    // a voiced distress cough: falling glottal cycles through the same body
                    float f = 230f + 90f * Smooth(x / 0.1f) - 150f * Smooth((x - 0.1f) / 0.9f);
                    float src = Pulse(0, f, 4f) * Rough(0, 0.4f) + band * 0.3f;
                    sample = MonsterAudio.Resonate(ref i1, ref b1, src, 850f - 250f * x, 0.20f) + MonsterAudio.Resonate(ref i2, ref b2, src, 1900f - 300f * x, 0.18f) * 0.6f
                           + MonsterAudio.Resonate(ref i3, ref b3, src, 3000f, 0.22f) * 0.25f;
                    // A 15 ms attack and a 120 ms release.
                    env = Smooth(time / 0.015f) * Smooth((length - time) / 0.12f);
                    target = 0.75f;
                    break;
                }
                default:
                {
                    // distinctive per-entity call: voiced pulse with falling pitch
                    float f = 190f - 120f * Smooth(x);
                    // Over the cue, roughness grows from 0.3 to 0.8, voicing drops to 40% and
                    // breath noise grows from 0.15 to 0.65, so the call frays as it ends.
                    float src = Pulse(0, f, 4f) * Rough(0, 0.3f + 0.5f * x) * (1f - 0.6f * x) + band * (0.15f + 0.5f * x);
                    sample = MonsterAudio.Resonate(ref i1, ref b1, src, 700f - 280f * x, 0.2f) + MonsterAudio.Resonate(ref i2, ref b2, src, 1500f - 500f * x, 0.18f) * 0.6f
                           + MonsterAudio.Resonate(ref i3, ref b3, src, 2600f, 0.25f) * 0.2f;
                    env = Smooth(time / 0.04f) * Smooth((length - time) / 0.35f);
                    target = 0.8f;
                    break;
                }
            }
            // Cues that will be normalized keep their raw values here; the others are clamped to
            // ±1, since nothing rescales them later.
            samples[index] = target > 0f ? sample * env : System.Math.Clamp(sample * env, -1f, 1f);
        }

        // Cues with a target level are normalized to their own peak
        if (target > 0f)
        {
            // The tiny floor avoids dividing by zero on a silent buffer. For example, a peak of
            // 0.4 with target 0.8 scales every sample by 2.
            float peak = 1E-06f;
            foreach (float s in samples) peak = System.MathF.Max(peak, System.MathF.Abs(s));
            for (int i = 0; i < count; i++) samples[i] *= target / peak;
        }
        return samples;
    }
}
