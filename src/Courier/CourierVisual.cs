/*
 * Builds a courier model from a loaded art model and animates it each frame without a rig or
 * animation states. Mesh parts are grouped under transforms placed at the model's pivots, and
 * parts that share a channel key also share one material. Drive stores the target position, yaw,
 * flags and mood, and Update eases the root toward them. Update then derives 0..1 weights from the
 * flags and poses the body, arms, feet, tail and face from those weights. SetLook rebuilds the
 * model only when the animal changes and otherwise only recolours it. Meshes and materials made
 * here are tracked in lists so Build and OnDestroy can free them.
 */
using System;
using System.Collections.Generic;
using IncreaseHardMod.Hud;
using IncreaseHardMod.Visuals;
using IncreaseHardMod.Cosmetics;
using IncreaseHardMod.Upgrades;
using UnityEngine;
using Random = UnityEngine.Random;

namespace IncreaseHardMod.Courier;

/// Builds and drives one model. Bones are groups around the model's pivots, and
/// mesh parts share one material per painted channel. No rig, no animation states.
internal sealed class CourierVisual : MonoBehaviour
{
    /// <summary>
    /// Shared by every courier; Build fetches it on the first build only.
    /// </summary>
    private static Material _template;
    private static Sprite _heart;
    /// <summary>
    /// A value of -1 means no look has been applied yet. SetLook then treats the previous animal as
    /// -1, so the first call with any non-negative animal always builds, and Cue stays silent until
    /// then.
    /// </summary>
    private int _look = -1;
    internal int Look => _look;

    private Transform _model, _body, _eyesOpen, _eyesHappy, _eyesWide, _eyesSleepy,
        _browsSad, _browsFocus, _armL, _armR, _footL, _footR, _tail;
    /// <summary>
    /// Rest poses are captured right after Build, so Update adds its offsets to these each frame
    /// instead of piling up changes.
    /// </summary>
    private Vector3 _armLRest, _armRRest, _footLRest, _footRRest, _tailRest, _bodyRest, _target, _last;
    private const float SoulArmLift = 105f;
    /// <summary>
    /// _fly, _carry, _front, _point and _happy are 0..1 weights that Update moves toward their
    /// flags. _petBounce decays from 1 to 0 over 1.6 s.
    /// </summary>
    private float _yawTarget, _yaw, _speed, _phase, _fly, _carry, _front, _point, _happy, _petBounce, _nextStep, _nextHeart;
    private CourierFlags _flags;
    /// <summary>
    /// _shown starts at an out-of-range mood so the first ShowFace after a build always applies.
    /// </summary>
    private CourierMood _mood, _shown = (CourierMood)255;
    private float _idleFor, _nextBlink, _blinkUntil, _hit;
    private bool _placed;
    private CosmeticMotion _secondary;
    private float _tailAngle, _tailVelocity;
    private CourierDanger _danger;

    private readonly Dictionary<string, Material> _channels = new();
    private readonly List<Mesh> _meshes = new();
    private readonly List<Material> _materials = new();
    /// <summary>
    /// Only materials with a main, second or accent role get an entry. The part's authored colour
    /// is kept so Recolour can resolve palette choices against it.
    /// </summary>
    private readonly List<(Material material, int role, Color tint, bool glow)> _tints = new();
    private readonly List<(Transform heart, float start)> _hearts = new();
    private static ParticleSystem _elsaHearts;
    private static bool _searchedElsa;
    private ParticleSystem _elsaCopy;
    /// <summary>
    /// The 0.45 rise while flying matches the hover offset Update applies to the model.
    /// </summary>
    internal Vector3 Centre => transform.position + Vector3.up * (0.3f + _fly * 0.45f);

    internal static CourierVisual Create(int look)
    {
        var root = new GameObject("IHM Courier");
        var courier = root.AddComponent<CourierVisual>();
        // CourierDanger is added before SetLook so Update finds it from the first frame.
        courier._danger = root.AddComponent<CourierDanger>();
        courier.SetLook(look);
        return courier;
    }

    internal void SetLook(int look)
    {
        CourierRules.UnpackLook(look, out int n, out int main, out int second, out int accent);
        // The low four bits of the stored look are compared with the unpacked animal index to
        // decide whether to rebuild.
        int old = _look < 0 ? -1 : _look & 15;
        _look = CourierRules.PackLook(n, main, second, accent);
        if (n != old) Build(n);
        Recolour(main, second, accent);
    }

    private void Build(int animal)
    {
        // Destroy is deferred to the end of the frame, so the old model is hidden first to avoid
        // drawing two models in that frame.
        if (_model != null) { _model.gameObject.SetActive(false); Destroy(_model.gameObject); }
        foreach (var mesh in _meshes) Destroy(mesh);
        foreach (var material in _materials) Destroy(material);
        _meshes.Clear(); _materials.Clear(); _channels.Clear(); _tints.Clear(); _shown = (CourierMood)255;
        _tailAngle = _tailVelocity = 0f;
        if (_template is null) _template = ItemArt.WeaponMaterialDonor(null);
        string keyName = "courier_" + CourierLook.Keys[animal];
        ArtModel art = ItemArt.LoadModel(keyName);
        _model = new GameObject("Model").transform;
        _model.SetParent(transform, false);

        var pivots = new Dictionary<string, Vector3>();
        // Places a group at its pivot, or at zero when the art has none. Children of _body
        // subtract the body pivot because _body already sits there. For example, a body pivot of
        // (0,0.3,0) and an arm_l pivot of (0.2,0.4,0) put the arm group at (0.2,0.1,0).
        Transform Group(string name, Transform parent)
        {
            var group = new GameObject(name).transform;
            group.SetParent(parent, false);
            Vector3 pivot = pivots.TryGetValue(name, out var p) ? p : Vector3.zero;
            group.localPosition = pivot - (parent == _body && pivots.TryGetValue("body", out var bodyPivot) ? bodyPivot : Vector3.zero);
            return group;
        }
        // This must run before the first Group call, because Group reads pivots through its
        // closure.
        if (art.pivots != null) foreach (var p in art.pivots) pivots[p.name] = p.position;
        _body = Group("body", _model);
        _eyesOpen = Group("eyes_open", _body);
        _eyesHappy = Group("eyes_happy", _body);
        _eyesWide = Group("eyes_wide", _body);
        _eyesSleepy = Group("eyes_sleepy", _body);
        _browsSad = Group("brows_sad", _body);
        _browsFocus = Group("brows_focus", _body);
        _armL = Group("arm_l", _body);
        _armR = Group("arm_r", _body);
        _tail = Group("tail", _body);
        _footL = Group("foot_l", _model);
        _footR = Group("foot_r", _model);
        _armLRest = _armL.localPosition; _armRRest = _armR.localPosition; _tailRest = _tail.localPosition;
        _footLRest = _footL.localPosition; _footRRest = _footR.localPosition; _bodyRest = _body.localPosition;
        var groups = new Dictionary<string, Transform>
        {
            { "body", _body }, { "eyes_open", _eyesOpen }, { "eyes_happy", _eyesHappy },
            { "eyes_wide", _eyesWide }, { "eyes_sleepy", _eyesSleepy }, { "brows_sad", _browsSad },
            { "brows_focus", _browsFocus }, { "arm_l", _armL }, { "arm_r", _armR },
            { "foot_l", _footL }, { "foot_r", _footR }, { "tail", _tail }
        };
        // Optional parts are created and handed to CosmeticMotion only when the art defines a
        // pivot for them.
        var motion = _secondary = _model.gameObject.AddComponent<CosmeticMotion>();
        foreach (string child in new[] { "ear_l", "ear_r", "wing_l", "wing_r", "scarf" })
            if (pivots.ContainsKey(child))
            {
                var group = Group(child, _body);
                groups[child] = group;
                motion.Add(group, child);
            }
        foreach (var part in art.parts)
        {
            // A part name has the form group|role|flags. An unknown group falls back to _body, and
            // a missing role becomes "fixed".
            var names = part.name.Split('|');
            string groupName = names.Length > 0 ? names[0] : "body";
            string role = names.Length > 1 ? names[1] : "fixed";
            if (!groups.TryGetValue(groupName, out var parent)) parent = _body;
            var go = new GameObject(part.name);
            go.transform.SetParent(parent, false);
            // Under a group with its own pivot, the mesh sits at minus that pivot, which cancels
            // the group's offset. With the arm example, the mesh at (-0.2,-0.4,0) plus the group's
            // (0.2,0.1,0) plus the body's (0,0.3,0) returns the vertices to their authored
            // model-space place.
            go.transform.localPosition = -PivotOf(parent, pivots);
            var mesh = new Mesh
            {
                name = "IHM " + keyName + " " + part.name,
                indexFormat = part.vertices.Length > 65535 ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16,
                vertices = part.vertices, normals = part.normals, uv = part.uv, triangles = part.triangles
            };
            mesh.RecalculateBounds();
            // Tangents depend on the normals and uv assigned above.
            mesh.RecalculateTangents();
            _meshes.Add(mesh);
            var filter = go.AddComponent<MeshFilter>();
            filter.sharedMesh = mesh;
            // Any other role gives -1, and that material is never recoloured.
            int tintRole = role == "main" ? 0 : role == "second" ? 1 : role == "accent" ? 2 : -1;
            bool eye = groupName.StartsWith("eyes_", StringComparison.Ordinal);
            bool glow = names.Length > 2 && names[2].StartsWith("glow", StringComparison.Ordinal);
            // Parts that match in role, colour, texture, eye flag and glow flag share one
            // material. For example, two untextured main parts of the same colour reuse one entry.
            string channel = role + ":" + ColorUtility.ToHtmlStringRGB(part.color) + ":" + part.texture + (eye ? ":eye" : "") + (glow ? ":glow" : "");
            if (!_channels.TryGetValue(channel, out var material))
            {
                material = ItemArt.Paint(_template, string.IsNullOrEmpty(part.texture) ? null : part.texture, part.color, "IHM Courier " + channel);
                // The filter and wrap settings go on the texture loaded by that name, and only
                // when a new channel is first made.
                if (!string.IsNullOrEmpty(part.texture)) { var tex = UpgradeIcons.LoadTexture(part.texture); if (tex != null) { tex.filterMode = FilterMode.Bilinear; tex.wrapMode = TextureWrapMode.Clamp; } }
                CourierSurface.Apply(material, keyName, eye, !string.IsNullOrEmpty(part.texture));
                _materials.Add(material); _channels[channel] = material;
                if (glow) Glow(material, part.color);
                // The tint entry is added only inside the new-channel branch, so Recolour touches
                // each material once.
                if (tintRole >= 0) _tints.Add((material, tintRole, part.color, glow));
            }
            var renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
        }
        // _shown was reset above, so the new eye and brow groups get their visibility set here.
        ShowFace(CourierMood.Neutral);
    }

    private void ShowFace(CourierMood mood)
    {
        // Nothing is done when the mood is unchanged or before any build exists.
        if (mood == _shown || _eyesOpen == null) return;
        _shown = mood;
        // Neutral, Focus and Sad share the open eyes. Sad and Focus differ only by their brows.
        _eyesOpen.gameObject.SetActive(mood is CourierMood.Neutral or CourierMood.Focus or CourierMood.Sad);
        _eyesHappy.gameObject.SetActive(mood == CourierMood.Happy);
        _eyesWide.gameObject.SetActive(mood == CourierMood.Surprised);
        _eyesSleepy.gameObject.SetActive(mood == CourierMood.Sleepy);
        _browsSad.gameObject.SetActive(mood == CourierMood.Sad);
        _browsFocus.gameObject.SetActive(mood == CourierMood.Focus);
    }

    private Vector3 PivotOf(Transform group, Dictionary<string, Vector3> pivots)
    {
        // The body and any child of the body without its own pivot return zero. Every other group
        // returns its pivot.
        if (group == _body || (group.parent == _body && !pivots.ContainsKey(group.name))) return Vector3.zero;
        return pivots.TryGetValue(group.name, out var pivot) ? pivot : Vector3.zero;
    }

    private void Recolour(int main, int second, int accent)
    {
        // Tint roles 0, 1 and 2 index this array.
        int[] roles = { main, second, accent };
        foreach (var (material, role, tint, glow) in _tints)
        {
            Color color = CourierLook.Resolve(roles[role], tint);
            // The colour is written to whichever of these properties the shader exposes.
            if (material.HasProperty("_Color")) material.SetColor("_Color", color);
            if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", color);
            if (material.HasProperty("_AlbedoColor")) material.SetColor("_AlbedoColor", color);
            if (glow) Glow(material, color);
        }
    }

    private static void Glow(Material material, Color color)
    {
        if (!material.HasProperty("_EmissionColor")) return;
        material.EnableKeyword("_EMISSION");
        // Emission is set 1.6 times brighter than the base colour.
        material.SetColor("_EmissionColor", color * 1.6f);
    }

    internal void Drive(Vector3 position, float yaw, CourierFlags flags, CourierMood mood)
    {
        // The call sound plays only when the mood first becomes Surprised.
        if (mood == CourierMood.Surprised && _mood != CourierMood.Surprised) Cue("call", 0.35f);
        _mood = mood;
        // The first Drive snaps to the given position so the courier does not slide in from the
        // world origin.
        if (!_placed)
        {
            _placed = true;
            transform.position = _last = position;
            _yaw = yaw;
        }
        // Flag edges compare the incoming flags with the stored _flags. _flags is overwritten only
        // at the end, so these checks must stay before that assignment.
        if ((flags & CourierFlags.Happy) != 0 && (_flags & CourierFlags.Happy) == 0) PetReaction();
        if ((flags & CourierFlags.Down) != 0 && (_flags & CourierFlags.Down) == 0) Poof();
        // Leaving Down snaps to the new position before the poof, so the puff appears where the
        // courier reappears.
        if ((flags & CourierFlags.Down) == 0 && (_flags & CourierFlags.Down) != 0)
        {
            transform.position = position;
            _last = position;
            Poof();
        }
        _target = position;
        _yawTarget = yaw;
        _flags = flags;
    }

    internal void PetReaction()
    {
        // A repeat pet while the bounce is above 0.5 only refreshes the bounce, with no new sound
        // or burst.
        if (_petBounce > 0.5f) { _petBounce = 1f; return; }
        _petBounce = 1f;
        _nextHeart = 0f;
        // The integer Range excludes its upper bound, so the cue is happy1, happy2 or happy3.
        Cue("happy" + UnityEngine.Random.Range(1, 4), 0.65f);
        var hearts = Hearts();
        if (hearts != null)
        {
            hearts.transform.position = Centre + Vector3.up * 0.25f;
            hearts.Emit(30);
        }
    }

    private void Poof()
    {
        try { ItemAudio.Cue("courier_poof", 0.45f).Play(transform.position); } catch { }
        // Four grey drawn hearts at half scale act as the puff.
        for (int i = 0; i < 4; i++) SpawnHeart(new Color(0.8f, 0.8f, 0.85f), 0.5f);
    }

    private void Cue(string what, float volume)
    {
        if (_look < 0) return;
        // Audio exceptions are swallowed so a missing cue never stops the visual.
        try { ItemAudio.Cue("courier_" + CourierLook.Voice(_look & 15) + "_" + what, volume).Play(transform.position); } catch { }
    }

    internal void Call() => Cue("call", 0.4f);

    private void Update()
    {
        if (_model == null) return;
        // The step is capped at 0.1 s so a frame hitch cannot overshoot the easing or the timers.
        float dt = Mathf.Min(Time.deltaTime, 0.1f);
        bool down = (_flags & CourierFlags.Down) != 0;
        // While down, the model is hidden and only the hearts keep ticking. The position is left
        // as it is until Drive snaps it.
        _model.gameObject.SetActive(!down);
        if (_danger != null)
        {
            _danger.Suppressed = down;
            _danger.Height = 0.72f + _fly * 0.45f;
        }
        if (down) { TickHearts(dt); return; }

        // Exponential easing is independent of frame rate. At 60 fps, 1 − exp(−12/60) ≈ 0.18, so
        // about 18% of the remaining gap closes each frame.
        transform.position = Vector3.Lerp(transform.position, _target, 1f - Mathf.Exp(-12f * dt));
        _yaw = Mathf.LerpAngle(_yaw, _yawTarget, 1f - Mathf.Exp(-10f * dt));
        transform.rotation = Quaternion.Euler(0f, _yaw, 0f);

        var delta = transform.position - _last;
        delta.y = 0f;
        _last = transform.position;
        // Speed is measured from the eased horizontal movement, so the walk cycle follows what is
        // actually drawn.
        float measured = dt > 0f ? delta.magnitude / dt : 0f;
        _speed = Mathf.Lerp(_speed, measured, 1f - Mathf.Exp(-8f * dt));

        bool flying = (_flags & CourierFlags.Flying) != 0;
        bool carrying = (_flags & CourierFlags.Carrying) != 0;
        bool happy = (_flags & CourierFlags.Happy) != 0 || _petBounce > 0f;
        // With these rates, flight fades in over 0.4 s and carrying over 0.25 s.
        _fly = Mathf.MoveTowards(_fly, flying ? 1f : 0f, dt * 2.5f);
        _carry = Mathf.MoveTowards(_carry, carrying ? 1f : 0f, dt * 4f);
        _point = Mathf.MoveTowards(_point, (_flags & CourierFlags.Pointing) != 0 ? 1f : 0f, dt * 5f);
        _front = Mathf.MoveTowards(_front, (_flags & CourierFlags.InFront) != 0 ? 1f : 0f, dt * 4f);
        _happy = Mathf.MoveTowards(_happy, happy ? 1f : 0f, dt * 5f);
        _petBounce = Mathf.Max(0f, _petBounce - dt / 1.6f);

        // Walking reaches its full weight at 3 units/s and drops to zero while flying. For
        // example, at 3 units/s walking is 1 and the cadence is lerp(9, 15, 0.5) = 12 rad/s.
        float walking = Mathf.Clamp01(_speed / 3f) * (1f - _fly);
        float cadence = Mathf.Lerp(9f, 15f, Mathf.Clamp01(_speed / 6f));
        _phase += dt * cadence * Mathf.Max(walking, 0.0001f);

        float time = Time.time;
        float breathe = Mathf.Sin(time * 2.2f) * 0.012f;
        float bob = Mathf.Abs(Mathf.Sin(_phase)) * 0.035f * walking;
        float hover = _fly * (0.45f + Mathf.Sin(time * 3f) * 0.05f);
        float petSquash = _happy * Mathf.Sin(_petBounce * Mathf.PI * 4f) * 0.06f;
        // Animal index 14 also floats 0.1 up with a slow bob.
        float ghostFloat = (_look & 15) == 14 ? 0.1f + Mathf.Sin(time * 1.7f) * 0.025f : 0f;
        _model.localPosition = new Vector3(0, hover + ghostFloat, 0);
        _body.localPosition = _bodyRest + new Vector3(0, bob + _happy * 0.02f, 0);
        _body.localScale = new Vector3(1f + petSquash * 0.5f, 1f + breathe - petSquash, 1f + petSquash * 0.5f);

        int animal = _look & 15;
        // The listed animal indices get double sway and a smaller tail wag.
        bool boneless = animal is 0 or 1 or 3 or 15;
        float sway = Mathf.Sin(_phase) * (boneless ? 7f : 3.5f) * walking + _happy * Mathf.Sin(time * 9f) * 4f;
        float lean = walking * 10f + _fly * 14f - _carry * Mathf.Lerp(4f, -3f, _front) + _point * 6f;
        // The hit weight rises to full in about 1/6 s and falls in 1/3 s.
        _hit = (_flags & CourierFlags.Hit) != 0 ? Mathf.Min(1f, _hit + dt * 6f) : Mathf.Max(0f, _hit - dt * 3f);
        _body.localRotation = Quaternion.Euler(lean - _hit * 35f, _hit * Mathf.Sin(time * 30f) * 25f, sway + _hit * 20f);

        float swing = Mathf.Sin(_phase) * 35f * walking;
        float flail = _fly * Mathf.Sin(time * 22f) * 55f;
        float armWave = _happy * (25f + Mathf.Sin(time * 14f) * 25f);
        // A carry lifts the arms 150°, easing to SoulArmLift as _front grows.
        float carryArm = _carry * Mathf.Lerp(150f, SoulArmLift, _front);
        // Animal index 13 never lifts its arms to carry, and its flailing and waving are damped.
        if (animal == 13) { carryArm = 0f; flail *= 0.3f; armWave *= 0.35f; }
        _armL.localRotation = Quaternion.Euler(-swing - carryArm, 0f, -(flail + armWave) - _fly * 25f);
        float point = _point * (95f + Mathf.Sin(time * 10f) * 6f);
        // Pointing replaces the right arm's walk swing with a raised, jittering arm.
        _armR.localRotation = Quaternion.Euler(swing * (1f - _point) - carryArm - point, 0f, flail + armWave + _fly * 25f);

        // Cycles ease either end into the floor so the step is readable.
        float liftL = Mathf.Max(0f, Mathf.Sin(_phase)) * 0.05f * walking;
        // The two feet lift on opposite halves of the cycle. At a phase of π/2, the left foot
        // lifts 0.05 × walking and the right foot stays down.
        float liftR = Mathf.Max(0f, -Mathf.Sin(_phase)) * 0.05f * walking;
        _footL.localPosition = _footLRest + new Vector3(0f, liftL + _fly * 0.05f, Mathf.Cos(_phase) * 0.045f * walking);
        _footR.localPosition = _footRRest + new Vector3(0f, liftR + _fly * 0.05f, -Mathf.Cos(_phase) * 0.045f * walking);
        _footL.localRotation = Quaternion.Euler(-_fly * 40f + Mathf.Sin(_phase) * 14f * walking, 0f, 0f);
        _footR.localRotation = Quaternion.Euler(-_fly * 40f - Mathf.Sin(_phase) * 14f * walking, 0f, 0f);

        // The wag frequency starts at 2 rad/s and rises with happiness. Animal index 7 rises
        // faster.
        float wag = Mathf.Sin(time * (2f + _happy * (animal == 7 ? 9f : 5f))) * (boneless ? 4f : 9f + _happy * 18f);
        // Smoothing the wag with a 0.1 s smooth time and a 180°/s cap keeps sudden frequency
        // changes from snapping the tail.
        _tailAngle = Mathf.SmoothDampAngle(_tailAngle, wag, ref _tailVelocity, 0.1f, 180f, dt);
        _tail.localRotation = Quaternion.Euler(walking * 4f, _tailAngle, 0f);
        if (_secondary != null) { _secondary.Activity = walking; _secondary.Flutter = _fly; }

        // Moving, any non-neutral mood or carrying resets the idle time. After 14 s of idling, the
        // sleepy face is held.
        _idleFor = _speed < 0.15f && _mood == CourierMood.Neutral && !carrying ? _idleFor + dt : 0f;
        // A blink reuses the sleepy eyes for 0.12 s, every 2.5 to 5 s.
        if (Time.time >= _nextBlink) { _nextBlink = Time.time + Random.Range(2.5f, 5f); _blinkUntil = Time.time + 0.12f; }
        // The face is chosen in this order: happy first, then the mood from Drive, then sleep or
        // blink, and neutral last.
        var face = _happy >= 0.5f ? CourierMood.Happy
            : _mood != CourierMood.Neutral ? _mood
            : _idleFor > 14f || Time.time < _blinkUntil ? CourierMood.Sleepy
            : CourierMood.Neutral;
        ShowFace(face);
        // Only real dozing, not a blink, tips the body forward. It is multiplied onto the rotation
        // already set above.
        if (face == CourierMood.Sleepy && _idleFor > 14f)
            _body.localRotation *= Quaternion.Euler(6f + Mathf.Sin(time * 1.2f) * 3f, 0f, 0f);

        // Steps sound only when SemiFunc.RunIsLevel is false. The interval π/cadence is half a
        // cycle, which is one foot lift, or about 0.26 s at a cadence of 12.
        if (!SemiFunc.RunIsLevel() && walking > 0.3f && _fly < 0.5f && Time.time >= _nextStep)
        {
            _nextStep = Time.time + Mathf.PI / cadence;
            try { ItemAudio.Cue("courier_step", 0.12f).Play(transform.position); } catch { }
        }
        // Drawn hearts stream only when no Elsa copy exists. Note that this Hearts() call may
        // itself create the copy.
        if (_happy > 0.5f && Time.time >= _nextHeart && Hearts() == null)
        {
            _nextHeart = Time.time + 0.35f;
            SpawnHeart(new Color(1f, 0.35f, 0.65f), 1f);
        }
        TickHearts(dt);
    }

    /// Elsa's own heart burst, borrowed from her prefab by instantiating one copy of it.
    private ParticleSystem Hearts()
    {
        // Each courier makes one copy and keeps it as a child, keeping its world placement.
        if (_elsaCopy != null) return _elsaCopy;
        var prefab = ElsaHearts();
        if (prefab == null) return null;
        _elsaCopy = Instantiate(prefab.gameObject).GetComponent<ParticleSystem>();
        _elsaCopy.gameObject.name = "IHM Courier Hearts";
        _elsaCopy.transform.SetParent(transform, true);
        _elsaCopy.gameObject.SetActive(true);
        var main = _elsaCopy.main;
        // World simulation keeps emitted hearts from trailing the courier. Stopping and clearing
        // the copy means it only emits through the Emit call in PetReaction.
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.playOnAwake = false;
        _elsaCopy.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        return _elsaCopy;
    }

    private static ParticleSystem ElsaHearts()
    {
        // The search runs once, after EnemyDirector exists, and a failed search is cached through
        // _searchedElsa.
        if (_elsaHearts != null || _searchedElsa) return _elsaHearts;
        var director = EnemyDirector.instance;
        if (director == null) return null;   // game's not loaded yet; ask again later
        _searchedElsa = true;
        // The three difficulty pools are scanned in order, and the first Elsa with heart particles
        // wins.
        foreach (var pool in new[] { director.enemiesDifficulty1, director.enemiesDifficulty2, director.enemiesDifficulty3 })
        {
            if (pool == null) continue;
            foreach (var setup in pool)
            {
                if (setup == null || setup.spawnObjects == null) continue;
                foreach (var spawn in setup.spawnObjects)
                {
                    var prefab = spawn?.Prefab;
                    var elsa = prefab != null ? prefab.GetComponentInChildren<EnemyElsaAnim>(true) : null;
                    if (elsa != null && elsa.petHeartParticles != null) return _elsaHearts = elsa.petHeartParticles;
                }
            }
        }
        Plugin.Log.LogInfo("[Courier] Elsa's heart particles not found; using drawn hearts.");
        return null;
    }

    /// The implicit heart curve, drawn once.
    private static Sprite Heart => _heart ??= HudIcons.Silhouette("courier_heart", (u, v) =>
    {
        // The sprite marks pixels where (x² + y² − 1)³ − x²y³ ≤ 0. The u and v values are scaled
        // and shifted so the heart fills the 128-pixel silhouette.
        float dx = u * 1.25f, dy = (0.55f - v) * 2.6f + 0.1f;
        float a = dx * dx + dy * dy - 1f, b = dx * dx * dy * dy * dy;
        return a * a * a - b <= 0f;
    }, 128);

    private void SpawnHeart(Color color, float scale)
    {
        var go = new GameObject("IHM Courier Heart");
        // Hearts spawn 0.62 above the root, plus the flight lift, with up to 0.12 of random
        // jitter.
        go.transform.position = transform.position + Vector3.up * (0.62f + _fly * 0.45f)
            + Random.insideUnitSphere * 0.12f;
        go.transform.localScale = Vector3.one * 0.09f * scale;
        var sprite = go.AddComponent<SpriteRenderer>();
        sprite.sprite = Heart;
        sprite.color = color;
        _hearts.Add((go.transform, Time.time));
    }

    private void TickHearts(float dt)
    {
        var camera = Camera.main;
        // The loop runs backwards so RemoveAt does not skip the next entry.
        for (int j = _hearts.Count - 1; j >= 0; j--)
        {
            var (heart, start) = _hearts[j];
            float age = Time.time - start;
            // Hearts live 1.2 s. Entries whose object was destroyed elsewhere are dropped too.
            if (heart == null || age > 1.2f)
            {
                if (heart != null) Destroy(heart.gameObject);
                _hearts.RemoveAt(j);
                continue;
            }
            // Each heart rises 0.45 units/s, faces the camera, and fades linearly, so at 0.6 s its
            // alpha is 0.5.
            heart.position += Vector3.up * dt * 0.45f;
            if (camera != null) heart.rotation = camera.transform.rotation;
            var sprite = heart.GetComponent<SpriteRenderer>();
            var colour = sprite.color;
            colour.a = 1f - age / 1.2f;
            sprite.color = colour;
        }
    }

    private void OnDestroy()
    {
        // Drawn hearts are not parented to the courier, so they are destroyed here. Meshes and
        // materials are assets that do not go away with the GameObject.
        foreach (var (heart, _) in _hearts) if (heart != null) Destroy(heart.gameObject);
        foreach (var mesh in _meshes) Destroy(mesh);
        foreach (var material in _materials) Destroy(material);
    }
}
