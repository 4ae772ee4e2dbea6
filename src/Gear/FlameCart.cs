/*
 * A Unity component for a grabbable flamethrower cart. Each frame it steers the turret and nozzle
 * toward the operator's crosshair and drives the flame visuals, and on the host or in singleplayer
 * it also runs the firing logic. The host reads the item toggle, works out who switched it on, and
 * sends the firing state through an RPC that clients apply in ApplyState. This makes _firing and
 * _operatorViewId the shared state that aiming, effects and damage all read. While firing, the
 * host works on a timer: it accumulates fractional damage, burns unblocked enemies inside a cone,
 * drains the battery, and stops when fuel runs out or nobody has held the cart for over a second.
 * If a native flame component is assigned, that component renders the flame; otherwise the cart
 * builds its own emitters, light and looping sound, using static materials shared by all carts.
 */
using System;
using Photon.Pun;
using UnityEngine;
using IncreaseHardMod.Skills;
using IncreaseHardMod.Visuals;

namespace IncreaseHardMod.Gear;

/// <summary>
/// Flamethrower cart. Uses the native flame effect when one is assigned, otherwise builds its own;
/// the host applies enemy damage and fuel drain.
/// </summary>
internal sealed class FlameCart : MonoBehaviour
{
    /// <summary>
    /// Yaw is limited to 115 degrees either side of the cart's heading. In Unity a positive X
    /// rotation tilts forward downward, so the pitch limits let the nozzle look up to 35 degrees up
    /// and 45 degrees down.
    /// </summary>
    private const float MaxTraverse = 115f;
    private const float MinPitch = -35f, MaxPitch = 45f;

    public Transform turret;                 // traverses horizontally (local Y)
    public Transform head;                   // pitches the nozzle (local X)
    public ItemValuableBox storage;
    public SemiZuperFlames nativeFlames;
    internal static Material NativeFireMaterial;
    /// <summary>
    /// This hit buffer is static, so all carts share it. It holds at most 16 hits per aim ray, and
    /// any hits beyond that are not seen.
    /// </summary>
    private static readonly RaycastHit[] AimHits = new RaycastHit[16];

    private float _damageCarry;              // damage is applied per whole point; tick * dps carries over
    private PhysGrabObject _pgo;
    private ItemBattery _battery;
    private ItemToggle _toggle;
    private PhotonView _view;
    private bool _firing;
    /// <summary>
    /// _tick counts down to the next damage tick. _noGrabTimer adds up the seconds spent firing
    /// with nobody grabbing the cart.
    /// </summary>
    private float _tick, _noGrabTimer;
    /// <summary>
    /// A value of -1 means there is no synced operator. ApplyState only sets a real id while
    /// firing.
    /// </summary>
    private int _operatorViewId = -1;

    // Turret follows the aim while grabbed or firing and eases back to center otherwise.
    private float _turretYaw, _headPitch;
    /// <summary>
    /// These hold the velocity state for SmoothDampAngle. They must persist between frames for the
    /// easing to stay continuous.
    /// </summary>
    private float _yawSpeed, _pitchSpeed;

    private ParticleSystem _flame, _smoke;
    private Light _light;
    private AudioSource _loop;
    private Sound _ignite, _off;

    /// <summary>
    /// Built once by EnsureMaterials and reused by every cart that builds its own effects.
    /// </summary>
    private static Material _flameMaterial, _smokeMaterial;
    /// <summary>
    /// Clears firing and the operator locally, with no RPC and no sound.
    /// </summary>
    private void OnDisable() => ApplyState(false, -1, false);

    private void Start()
    {
        _pgo = GetComponent<PhysGrabObject>();
        _battery = GetComponent<ItemBattery>();
        _toggle = GetComponent<ItemToggle>();
        _view = GetComponent<PhotonView>();

        // With native flames, no cues or emitters are built. _flame stays null, Effects drives
        // nativeFlames, and the null _ignite and _off make ApplyState's sound calls do nothing.
        if (nativeFlames != null)
        {
            return;
        }
        // A failure here is only logged. Firing, damage and fuel drain still run, and Effects
        // skips its own visuals while _flame is null.
        try
        {
            _ignite = ItemAudio.Cue("flame_ignite", 0.55f);
            _off = ItemAudio.Cue("power_down", 0.2f);
            BuildEffects();
        }
        catch (Exception e) { Plugin.Log.LogWarning($"[Flame] Effects unavailable: {e.Message}"); }
    }

    /// <summary>
    /// Without a head, the nozzle is taken as one unit above the cart's origin.
    /// </summary>
    private Vector3 Nozzle => head != null
        ? head.TransformPoint(FlameCartItem.NozzleLocal) : transform.position + Vector3.up;

    /// <summary>
    /// This always evaluates to true, so the checks that use it in SyncToggle and HostLogic never
    /// stop firing on its account.
    /// </summary>
    private bool FiringAllowedHere => true;

    /// <summary>The player operating the nozzle: the synced operator, else the first grabber.</summary>
    internal PlayerAvatar Operator()
    {
        // The synced operator wins even when the cart is not grabbed. The first grabber is used
        // only if there is no synced id or its lookup fails.
        if (_operatorViewId >= 0)
        {
            var synced = SemiFunc.PlayerAvatarGetFromPhotonID(_operatorViewId);
            if (synced != null) return synced;
        }
        return _pgo != null && _pgo.playerGrabbing.Count > 0 && _pgo.playerGrabbing[0] != null
            ? _pgo.playerGrabbing[0].playerAvatar
            : null;
    }

    internal bool Firing => _firing;

    /// <summary>Point under the FPS crosshair: nearest solid hit along view forward that is not us.</summary>
    private Vector3 CrosshairPoint(Transform view)
    {
        // The ray reaches 2 units past the flame range. If nothing valid is hit, the aim point is
        // the far end of the ray.
        float range = ModConfig.FlameRange.Value + 2f;
        Vector3 point = view.position + view.forward * range;
        float nearest = range;
        // RaycastNonAlloc returns hits in no particular order, so the loop below finds the nearest
        // one itself.
        int hits = Physics.RaycastNonAlloc(view.position, view.forward, AimHits, range,
            SemiFunc.LayerMaskGetVisionObstruct() | LayerMask.GetMask("Enemy"), QueryTriggerInteraction.Ignore);
        for (int i = 0; i < hits; i++)
        {
            var hit = AimHits[i];
            // Hits on the cart's own colliders and on any player are skipped, so neither the
            // cart's body nor the operator captures the crosshair.
            if (hit.collider == null || hit.collider.transform.IsChildOf(transform)
                || hit.collider.GetComponentInParent<PlayerAvatar>() != null) continue;
            if (hit.distance < nearest) { nearest = hit.distance; point = hit.point; }
        }
        return point;
    }

    private Quaternion AimRotation()
    {
        // Cart-relative: 0 = straight ahead; clamped to the turret's traverse (no wrap, +/-115 deg).
        var cartHeading = Quaternion.Euler(0, transform.eulerAngles.y, 0);
        var op = Operator();
        Transform view = null;
        // Any exception while fetching the camera is treated the same as having no camera.
        try { view = op != null && op.localCamera != null ? op.localCamera.GetOverrideTransform() : null; }
        catch { view = null; }
        if (view == null) return cartHeading; // no camera: flat aim along the cart

        var origin = head != null ? head.position : transform.position + Vector3.up;
        var target = CrosshairPoint(view) - origin;
        // 0.64 is 0.8 squared. A crosshair point within 0.8 units of the head would give a
        // near-zero or flipped LookRotation, so the view direction is used instead.
        if (target.sqrMagnitude < 0.64f) target = view.forward; // crosshair on top of the cart
        var euler = Quaternion.LookRotation(target).eulerAngles;
        // Example: with the cart heading 350 and the target yaw 100, DeltaAngle gives 110, which
        // passes unchanged. With a target yaw of 120, DeltaAngle gives 130, which is clamped to
        // 115, and the world yaw becomes 350+115, equal to 105.
        float yaw = Mathf.Clamp(Mathf.DeltaAngle(cartHeading.eulerAngles.y, euler.y), -MaxTraverse, MaxTraverse);
        // eulerAngles.x runs from 0 to 360, and DeltaAngle maps it to a signed value. For example,
        // 330 becomes -30, looking up. 300 becomes -60 and is clamped to -35.
        return Quaternion.Euler(Mathf.Clamp(Mathf.DeltaAngle(0, euler.x), MinPitch, MaxPitch),
            cartHeading.eulerAngles.y + yaw, 0);
    }

    private void Update()
    {
        if (_pgo == null) return;
        AimTurret();
        if (_pgo.grabbed && _battery != null) _battery.OverrideBatteryShow(0.25f);
        Effects();
        // Only the host or a singleplayer game syncs the toggle, deals damage and drains fuel.
        // Clients only aim and render, based on the RPC state.
        if (SemiFunc.IsMasterClientOrSingleplayer()) HostLogic();
    }

    private void LateUpdate()
    {
        // Only the local holder sees the fuel warning, and it is suppressed in the shop.
        if (_pgo == null || !_pgo.grabbedLocal || ItemInfoExtraUI.instance == null || SemiFunc.RunIsShop()) return;
        if (_battery != null && _battery.batteryLife <= 0f)
            ItemInfoExtraUI.instance.ItemInfoText("NO FUEL: CHARGE THE BATTERY", new Color(1f, 0.46f, 0f));
    }

    private void SyncToggle()
    {
        if (_toggle == null) return;
        // The toggle is the request to fire. When it already matches _firing, nothing changes.
        bool want = _toggle.toggleState;
        if (want == _firing) return;
        if (!want)
        {
            SetState(false, -1);
            return;
        }

        // Turning on needs a resolvable toggler and fuel above zero. Otherwise the toggle is
        // switched back off, so the toggle and _firing stay in agreement.
        var op = Toggler();
        if (op != null && _battery != null && _battery.batteryLife > 0f && FiringAllowedHere)
            SetState(true, op.photonView != null ? op.photonView.ViewID : -1);
        else
            _toggle.ToggleItem(false, -1);
    }

    /// <summary>The player who started the flame, resolved via net id.</summary>
    private PlayerAvatar Toggler()
    {
        // In singleplayer the toggle's player id is not consulted, and the first grabber counts as
        // the toggler.
        if (!SemiFunc.IsMultiplayer())
            return _pgo.playerGrabbing.Count > 0 && _pgo.playerGrabbing[0] != null
                ? _pgo.playerGrabbing[0].playerAvatar : null;
        // In multiplayer the toggler must be one of the current grabbers. If not, null is returned
        // and SyncToggle switches the toggle back off.
        foreach (var g in _pgo.playerGrabbing)
        {
            var p = g != null ? g.playerAvatar : null;
            if (p != null && p.photonView != null && p.photonView.ViewID == _toggle.playerTogglePhotonID) return p;
        }
        return null;
    }

    private void Stop()
    {
        // The toggle is also reset. Otherwise the next SyncToggle would see the toggle still on
        // and fire again.
        SetState(false, -1);
        if (_toggle != null && _toggle.toggleState) _toggle.ToggleItem(false, -1);
    }

    /// <summary>Host decides; the RPC tells everyone.</summary>
    private void SetState(bool on, int viewId)
    {
        // The RPC goes to every client, including the host itself, so all peers set state through
        // the same ApplyState.
        if (SemiFunc.IsMultiplayer())
            _view.RPC(nameof(IHM_FlameStateRPC), RpcTarget.All, on, viewId);
        else
            ApplyState(on, viewId, true);
    }

    [PunRPC]
    private void IHM_FlameStateRPC(bool on, int viewId, PhotonMessageInfo info = default)
    {
        if (!SemiFunc.MasterOnlyRPC(info)) return;
        ApplyState(on, viewId, true);
    }

    private void ApplyState(bool on, int viewId, bool sound)
    {
        // Repeating the same state and operator does nothing, so it neither restarts the tick nor
        // replays a sound. An operator change while firing resets the tick and carry silently.
        if (on == _firing && viewId == _operatorViewId) return;
        bool was = _firing;
        _firing = on;
        _operatorViewId = on ? viewId : -1;
        // The first damage tick comes 0.05 s after the state changes. Clearing the carry stops a
        // leftover fraction from leaking into the next burst.
        _tick = 0.05f;
        _damageCarry = 0f;
        // OnDisable passes false here, so disabling the cart plays no shut-off sound.
        if (!sound) return;
        if (on && !was) _ignite?.Play(Nozzle);
        if (!on && was) _off?.Play(Nozzle);
    }

    private void HostLogic()
    {
        SyncToggle();
        if (!_firing) return;
        // Any grabber resets the timer. Firing ends once it goes more than one second with nobody
        // holding the cart.
        _noGrabTimer = _pgo.playerGrabbing.Count > 0 ? 0f : _noGrabTimer + Time.deltaTime;
        if (_noGrabTimer > 1f || _battery == null || _battery.batteryLife <= 0f || !FiringAllowedHere)
        {
            Stop();
            return;
        }

        // Adding the interval rather than setting it keeps the cadence. For example, reaching
        // -0.02 with a 0.25 s tick leaves 0.23. At most one tick runs per frame.
        _tick -= Time.deltaTime;
        if (_tick > 0f) return;
        // One cone test per tick: origin at the nozzle, forward along the barrel. Host owns all enemy HP.
        float tick = Mathf.Max(0.1f, ModConfig.FlameTickSeconds.Value);
        _tick += tick;
        // Example: 30 per second, a 0.25 s tick and a multiplier of 1 give 7.5. The first tick
        // deals 7 and carries 0.5, and the second reaches 8.0 and deals 8 with 0 carried.
        _damageCarry += ModConfig.FlameDamagePerSecond.Value * tick *
            SkillEffects.WeaponMultiplier(Operator(), SkillEffects.Weapon.FlameCart);
        int damage = Mathf.FloorToInt(_damageCarry);
        _damageCarry -= damage;
        if (damage > 0) Burn(damage);

        // drop is the percentage of the battery spent per tick, with fuel seconds floored at 1.
        // For example, 20 fuel seconds and a 0.25 s tick give 1.25, which is passed on as
        // 1.25/(2*0.25) = 2.5.
        float drop = 100f * tick / Mathf.Max(1f, ModConfig.FlameFuelSeconds.Value);
        _battery.DrainContinuous(drop / (2f * tick), tick);
        // Fuel is checked again right after draining, so an empty battery stops the flame on the
        // same tick.
        if (_battery.batteryLife <= 0f) Stop();
    }

    private void Burn(int damage)
    {
        // The cone points along the head's barrel when there is one, otherwise along the computed
        // aim.
        var origin = Nozzle;
        var forward = head != null ? head.forward : AimRotation() * Vector3.forward;
        float range = ModConfig.FlameRange.Value;
        float coneHalf = ModConfig.FlameConeAngle.Value;
        // This runs on every tick that deals damage, even when no enemy is in the cone.
        if (EnemyDirector.instance != null) EnemyDirector.instance.SetInvestigate(origin, 15f, false);
        if (EnemyDirector.instance == null || EnemyDirector.instance.enemiesSpawned == null) return;
        foreach (var parent in EnemyDirector.instance.enemiesSpawned)
        {
            var e = parent != null ? parent.Enemy : null;
            // Disabled, healthless or dead enemies are skipped.
            if (e == null || !e.isActiveAndEnabled || !e.HasHealth || e.Health == null || e.Health.dead) continue;
            var toTarget = (e.CenterTransform != null ? e.CenterTransform.position : e.transform.position) - origin;
            float dist = toTarget.magnitude;
            // The range gets 0.5 units of slack, measured to the enemy's center transform when it
            // has one.
            if (dist > range + 0.5f) continue;
            // Widen the effective cone for close targets (they'd otherwise need surgical aim).
            if (dist > 1.2f && Vector3.Angle(forward, toTarget) > coneHalf + Mathf.Atan2(0.6f, dist) * Mathf.Rad2Deg) continue;
            if (Blocked(origin, toTarget, dist, e)) continue;
            // The scaled damage is rounded and floored at 1, so a very small target factor still
            // deals 1 point.
            int scaled = Mathf.Max(1, Mathf.RoundToInt(damage * TradeOffs.TargetFactor(Operator(), e)));
            // When the enemy center sits on the nozzle, the barrel direction is used as the hit
            // direction.
            e.Health.Hurt(scaled, toTarget.sqrMagnitude > 0.0001f ? toTarget.normalized : forward);
        }
    }

    private bool Blocked(Vector3 origin, Vector3 to, float distance, Enemy target)
    {
        // Targets under 0.3 units away are never blocked.
        if (distance < 0.3f) return false;
        // RaycastAll returns hits unordered, so every hit is examined rather than only the first.
        foreach (var hit in Physics.RaycastAll(origin, to / distance, distance,
                     SemiFunc.LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore))
        {
            if (hit.collider == null || hit.collider.transform.IsChildOf(transform)) continue;
            // The target counts as itself through either its Enemy component or its EnemyParent,
            // so none of its own colliders block it.
            if (hit.collider.GetComponentInParent<Enemy>() == target) continue;
            if (hit.collider.GetComponentInParent<EnemyParent>() == target.EnemyParent) continue;
            if (hit.collider.GetComponentInParent<PhysGrabObject>() != null) continue;
            if (hit.collider.GetComponentInParent<PlayerAvatar>() != null) continue;
            // Only an obstacle more than 0.3 units short of the target blocks. Geometry right at
            // the enemy does not shield it.
            if (hit.distance < distance - 0.3f) return true;
        }
        return false;
    }

    private void AimTurret()
    {
        if (turret == null) return;
        float targetYaw = 0f, targetPitch = 0f;
        // When the cart is neither grabbed nor firing, both targets stay 0 and the turret eases
        // back to center.
        if (_pgo.grabbed || _firing)
        {
            var world = AimRotation();
            targetYaw = Mathf.DeltaAngle(transform.eulerAngles.y, world.eulerAngles.y);
            // The aim is expressed in the cart's local space so a tilted cart still pitches
            // correctly. For example, a local direction of (0, 0.5, 0.866) gives atan2 of 30
            // degrees, and negating it gives -30, which tilts the nozzle up.
            var local = Quaternion.Inverse(transform.rotation) * (world * Vector3.forward);
            targetPitch = -Mathf.Atan2(local.y, new Vector2(local.x, local.z).magnitude) * Mathf.Rad2Deg;
        }
        // Ease the angles toward the aim, or back to center when idle.
        _turretYaw = Mathf.SmoothDampAngle(_turretYaw, Mathf.Clamp(targetYaw, -MaxTraverse, MaxTraverse),
            ref _yawSpeed, 0.045f, 540f);
        // Yaw eases with a 0.045 s smooth time at up to 540 degrees per second. Pitch is a little
        // slower at 0.05 s and 360 degrees per second.
        _headPitch = Mathf.SmoothDampAngle(_headPitch, Mathf.Clamp(targetPitch, MinPitch, MaxPitch),
            ref _pitchSpeed, 0.05f, 360f);
        turret.localRotation = Quaternion.Euler(0f, _turretYaw, 0f);
        if (head != null) head.localRotation = Quaternion.Euler(_headPitch, 0f, 0f);
    }

    #region Flame effects
    private void Effects()
    {
        // On the native path, the pose is pushed every frame while firing, and the native flames
        // are switched off once after firing stops.
        if (nativeFlames != null)
        {
            if (_firing) nativeFlames.FlamesActive(Nozzle, head != null ? head.rotation : AimRotation());
            else if (nativeFlames.flamesActive) nativeFlames.FlamesInactive();
            return;
        }
        // _flame is null when the effects failed to build.
        if (_flame == null) return;
        Vector3 origin = Nozzle;
        Quaternion facing = head != null ? head.rotation : AimRotation();
        _flame.transform.SetPositionAndRotation(origin, facing);
        _smoke.transform.SetPositionAndRotation(origin, facing);
        var fm = _flame.emission; var sm = _smoke.emission;
        // Only emission is toggled. Particles already in flight finish their lifetime in world
        // space instead of vanishing.
        fm.enabled = _firing;
        sm.enabled = _firing;
        if (_firing && !_flame.isPlaying) { _flame.Play(); _smoke.Play(); }
        if (_light != null)
        {
            _light.enabled = _firing;
            // PerlinNoise returns roughly 0 to 1, so the light flickers between about 2.2 and 3.8
            // intensity.
            if (_firing) _light.intensity = 2.2f + Mathf.PerlinNoise(Time.time * 9f, 0f) * 1.6f;
        }
        if (_loop != null)
        {
            float target = _firing ? 0.55f : 0f;
            // The volume fades in from 0 to 0.55 at 3 per second, taking about 0.18 s, and fades
            // out at 2 per second, taking about 0.28 s. The source is stopped only after reaching
            // 0.
            _loop.volume = Mathf.MoveTowards(_loop.volume, target, Time.deltaTime * (_firing ? 3f : 2f));
            if (_loop.volume > 0f && !_loop.isPlaying) _loop.Play();
            if (_loop.volume <= 0f && _loop.isPlaying) _loop.Stop();
        }
    }

    private void BuildEffects()
    {
        // The materials must exist before the emitters, because the emitters assign them to their
        // renderers.
        EnsureMaterials();
        float range = ModConfig.FlameRange.Value;
        _flame = Emitter("IHM Flame", _flameMaterial, range, true);
        _smoke = Emitter("IHM Flame Smoke", _smokeMaterial, range, false);

        var lightObject = new GameObject("IHM Flame Light");
        // The light is parented to the flame emitter, so it follows the nozzle 1.5 units ahead.
        lightObject.transform.SetParent(_flame.transform, false);
        lightObject.transform.localPosition = new Vector3(0f, 0f, 1.5f);
        _light = lightObject.AddComponent<Light>();
        _light.type = LightType.Point;
        _light.color = new Color(1f, 0.55f, 0.2f);
        _light.range = range * 0.9f;
        _light.shadows = LightShadows.None;
        _light.enabled = false;

        // Only the first clip of the cue is used. If the cue is empty, the exception reaches
        // Start's handler.
        var clip = ItemAudio.Cue("flame_loop", 0.45f).Sounds[0];
        _loop = _flame.gameObject.AddComponent<AudioSource>();
        _loop.clip = clip;
        _loop.loop = true;
        _loop.playOnAwake = false;
        _loop.spatialBlend = 1f;
        _loop.rolloffMode = AudioRolloffMode.Linear;
        _loop.minDistance = 2f;
        _loop.maxDistance = 28f;
        _loop.dopplerLevel = 0f;
        _loop.volume = 0f; // grows in Effects; never plays while idle
        // When an AudioManager exists, the loop is routed through its master mixer group.
        if (AudioManager.instance != null) _loop.outputAudioMixerGroup = AudioManager.instance.SoundMasterGroup;
    }

    private ParticleSystem Emitter(string name, Material material, float range, bool flame)
    {
        var go = new GameObject(name);
        go.transform.SetParent(transform, false);
        var ps = go.AddComponent<ParticleSystem>();
        // The new system starts stopped and cleared; Effects calls Play the first time the cart
        // fires.
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

        var main = ps.main;
        main.loop = true;
        main.playOnAwake = false;
        // World space: particles keep their trajectory when the nozzle sweeps, so the sweeping
        // flame reads like a sweeping flame instead of a rigidly carried plume.
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        float speed = flame ? 11f : 6f;
        main.startSpeed = new ParticleSystem.MinMaxCurve(speed * 0.8f, speed * 1.1f);
        // Lifetime is derived from range and speed so particles reach about the flame range. For
        // example, a range of 8 gives a flame lifetime of 0.55 to 0.69 s and a smoke lifetime of
        // 1.47 to 2.13 s.
        main.startLifetime = new ParticleSystem.MinMaxCurve(range / speed * (flame ? 0.75f : 1.1f),
            range / speed * (flame ? 0.95f : 1.6f));
        main.startSize = flame ? new ParticleSystem.MinMaxCurve(0.12f, 0.22f) : new ParticleSystem.MinMaxCurve(0.3f, 0.5f);
        main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
        main.startColor = Color.white;
        main.maxParticles = flame ? 260 : 90;
        main.gravityModifier = flame ? -0.08f : -0.15f;

        var emission = ps.emission;
        emission.rateOverTime = flame ? 150f : 32f;
        emission.enabled = false;
        var shape = ps.shape;
        shape.shapeType = ParticleSystemShapeType.Cone;
        // The visible cone is 0.55 of the damage half-angle, clamped to between 4 and 40 degrees.
        // For example, a 20-degree half-angle gives 11.
        shape.angle = Mathf.Clamp(ModConfig.FlameConeAngle.Value * 0.55f, 4f, 40f);
        shape.radius = 0.04f;

        var size = ps.sizeOverLifetime;
        size.enabled = true;
        // A size multiplier over lifetime: flame grows from 0.4x to 7x and smoke to 6x.
        size.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
            new Keyframe(0f, 0.4f), new Keyframe(0.5f, flame ? 4.5f : 3f), new Keyframe(1f, flame ? 7f : 6f)));
        var color = ps.colorOverLifetime;
        color.enabled = true;
        var key = new Gradient();
        if (flame)
            key.SetKeys(new[]
            {
                new GradientColorKey(new Color(1f, 0.95f, 0.7f), 0f),
                new GradientColorKey(new Color(1f, 0.62f, 0.16f), 0.25f),
                new GradientColorKey(new Color(0.95f, 0.26f, 0.05f), 0.65f),
                new GradientColorKey(new Color(0.35f, 0.08f, 0.02f), 1f)
            }, new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.95f, 0.08f), new GradientAlphaKey(0.7f, 0.6f), new GradientAlphaKey(0f, 1f) });
        else
            key.SetKeys(new[]
            {
                new GradientColorKey(new Color(0.25f, 0.22f, 0.2f), 0f),
                new GradientColorKey(new Color(0.12f, 0.11f, 0.1f), 1f)
            }, new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.32f, 0.35f), new GradientAlphaKey(0f, 1f) });
        color.color = key;

        var noise = ps.noise;
        noise.enabled = true;
        noise.strength = flame ? 0.6f : 0.9f;
        noise.frequency = 1.2f;

        // Collide with the world, but not with carried objects, carts or players.
        var collision = ps.collision;
        collision.enabled = true;
        collision.type = ParticleSystemCollisionType.World;
        collision.mode = ParticleSystemCollisionMode.Collision3D;
        collision.dampen = 0.6f;
        collision.bounce = 0.05f;
        collision.lifetimeLoss = 0.25f;
        // The vision-obstruct layers are used minus the grab-object, cart, hinge and player
        // layers.
        collision.collidesWith = SemiFunc.LayerMaskGetVisionObstruct()
            & ~LayerMask.GetMask("PhysGrabObject", "PhysGrabObjectCart", "PhysGrabObjectHinge", "Player");
        collision.quality = ParticleSystemCollisionQuality.Low;

        var r = go.GetComponent<ParticleSystemRenderer>();
        r.sharedMaterial = material;
        r.renderMode = ParticleSystemRenderMode.Billboard;
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        r.receiveShadows = false;
        return ps;
    }

    // Prefer the native explosion's fire and smoke materials (or an assigned fire material);
    // fall back to a soft puff on a transparent material.
    private static void EnsureMaterials()
    {
        // Materials are built once per game session and shared. Later calls return immediately.
        if (_flameMaterial != null) return;
        Material nativeFire = null, nativeSmoke = null;
        try
        {
            var explosion = Resources.Load<GameObject>("Effects/Part Prefab Explosion")?.GetComponent<ParticlePrefabExplosion>();
            if (explosion != null)
            {
                nativeFire = explosion.particleFire != null ? explosion.particleFire.GetComponent<ParticleSystemRenderer>()?.sharedMaterial : null;
                nativeSmoke = explosion.particleSmoke != null ? explosion.particleSmoke.GetComponent<ParticleSystemRenderer>()?.sharedMaterial : null;
            }
            // An assigned NativeFireMaterial overrides the explosion prefab's fire material.
            if (NativeFireMaterial != null) nativeFire = NativeFireMaterial; // preferred asset copy
        }
        catch (Exception e) { Plugin.Log.LogWarning($"[Flame] Native explosion materials unavailable: {e.Message}"); }

        // new Material copies the source, so the renames and texture assignments below leave the
        // original assets untouched.
        _flameMaterial = nativeFire != null ? new Material(nativeFire) : Transparent(true);
        _smokeMaterial = nativeSmoke != null ? new Material(nativeSmoke) : Transparent(false);
        _flameMaterial.name = "IHM Flame"; _smokeMaterial.name = "IHM Flame Smoke";
        // The materials stay out of the hierarchy and are not saved or unloaded with scenes.
        _flameMaterial.hideFlags = _smokeMaterial.hideFlags = HideFlags.HideAndDontSave;
        if (_flameMaterial.mainTexture == null) _flameMaterial.mainTexture = SoftPuff();
        if (_smokeMaterial.mainTexture == null) _smokeMaterial.mainTexture = SoftPuff();
        Plugin.Log.LogInfo($"[Flame] Flame materials: fire={(nativeFire != null ? nativeFire.name : "fallback")}, smoke={(nativeSmoke != null ? nativeSmoke.name : "fallback")}.");
    }

    private static Material Transparent(bool additive)
    {
        // If the particle shader is unavailable, the sprite shader is used.
        var m = new Material(Shader.Find("Particles/Standard Unlit") ?? Shader.Find("Sprites/Default"))
        {
            mainTexture = SoftPuff()
        };
        if (m.HasProperty("_Mode")) m.SetFloat("_Mode", additive ? 4f : 2f);
        if (m.HasProperty("_SrcBlend")) m.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
        // Additive blending uses One as the destination blend, while smoke uses standard alpha
        // blending.
        if (m.HasProperty("_DstBlend")) m.SetInt("_DstBlend", additive ? (int)UnityEngine.Rendering.BlendMode.One : (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
        if (m.HasProperty("_ZWrite")) m.SetInt("_ZWrite", 0);
        m.DisableKeyword("_ALPHATEST_ON");
        m.EnableKeyword("_ALPHABLEND_ON");
        // Both queues sit in the transparent range. The additive fire, at 3100, draws after the
        // smoke at 3050.
        m.renderQueue = additive ? 3100 : 3050;
        return m;
    }

    private static Texture2D SoftPuff()
    {
        var t = new Texture2D(64, 64, TextureFormat.RGBA32, false)
        {
            name = "IHM Flame Puff",
            wrapMode = TextureWrapMode.Clamp,
            hideFlags = HideFlags.HideAndDontSave
        };
        var pixels = new Color[64 * 64];
        for (int y = 0; y < 64; y++)
        {
            for (int x = 0; x < 64; x++)
            {
                // Each pixel center is mapped to the range -1 to 1, and r is its distance from the
                // center. Corners have r of about 1.39 and end fully transparent.
                float nx = (x + 0.5f) / 64f * 2f - 1f, ny = (y + 0.5f) / 64f * 2f - 1f;
                float r = Mathf.Sqrt(nx * nx + ny * ny);
                // Perlin noise roughens the edge of the puff.
                float lump = Mathf.PerlinNoise(x * 0.13f, y * 0.13f) * 0.35f;
                float a = Mathf.Clamp01(1f - r); // linear falloff: long soft tail, no hard puffball
                // Squaring sharpens the falloff, and the noise lowers the peak unevenly. For
                // example, the center pixel, at a of about 0.98, ends near 0.96 times a value
                // between 0.85 and 1.2, clamped to 1.
                a = Mathf.Clamp01(a * a * (1.2f - lump));
                pixels[y * 64 + x] = new Color(1f, 1f, 1f, a);
            }
        }
        t.SetPixels(pixels);
        // The pixels are uploaded without mipmaps, and the CPU copy is released, so the texture
        // can no longer be read back.
        t.Apply(false, true);
        return t;
    }
    #endregion
}
