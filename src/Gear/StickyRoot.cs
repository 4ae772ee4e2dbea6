/*
 * Pins a player or enemy in place for up to 2 seconds and draws a glue puddle under it. The host
 * calls Send, which applies the effect locally and raises event 157 with the view ID, duration,
 * time and a level key. Receive accepts the event only from the master client, checks it through
 * PlayerFreezeEffect.ReadSnapshot and ignores durations over 2 s. Apply reuses or adds the
 * component and sets the anchor and time window. FixedUpdate steers bodies toward the anchor, and
 * LateUpdate grows and fades the puddle. UtilityGearRules holds the clamp and shot-count
 * arithmetic for the gear.
 */
using System;
using Photon.Pun;
using Photon.Realtime;
using ExitGames.Client.Photon;
using UnityEngine;
using UnityEngine.SceneManagement;
using IncreaseHardMod.Networking;

namespace IncreaseHardMod.Gear;

internal sealed class StickyRoot : MonoBehaviour
{
    internal const byte EventCode = 157;

    private PlayerAvatar _player;
    private Enemy _enemy;
    private float _until, _began;
    private Scene _scene;
    private Vector3 _anchor;
    private GameObject _glue;
    private static Material _material;

    internal static void Send(PlayerAvatar player, Enemy enemy)
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        // A player uses its own view, and an enemy uses the view on its EnemyParent.
        PhotonView view = player != null ? player.photonView : enemy?.GetComponentInParent<EnemyParent>()?.GetComponent<PhotonView>();
        Apply(player, enemy, 2f);
        if (view != null && view.ViewID > 0 && PhotonNetwork.InRoom)
            PhotonNetwork.RaiseEvent(EventCode,
                new object[] { view.ViewID, 2f, PhotonNetwork.Time, ModNetwork.FreezeLevelKey() },
                new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendReliable);
    }

    internal static void Receive(EventData message)
    {
        // Drops the event if it comes from anyone but the master client, fails the snapshot check
        // or asks for more than 2 s.
        if (!PhotonNetwork.InRoom || PhotonNetwork.MasterClient == null || message.Sender != PhotonNetwork.MasterClient.ActorNumber ||
            !PlayerFreezeEffect.ReadSnapshot(message.CustomData, PhotonNetwork.Time, ModNetwork.FreezeLevelKey(),
                out int viewID, out float seconds) || seconds > 2f) return;
        PhotonView view = PhotonView.Find(viewID);
        // Apply prefers the player when the view has both components.
        if (view != null) Apply(view.GetComponent<PlayerAvatar>(), view.GetComponentInChildren<Enemy>(true), seconds);
    }

    private static void Apply(PlayerAvatar player, Enemy enemy, float seconds)
    {
        if (player == null && enemy == null) return;
        if (player != null && (player.deadSet || player.isDisabled)) return;
        GameObject host = player != null ? player.gameObject : enemy.gameObject;
        var root = host.GetComponent<StickyRoot>() ?? host.AddComponent<StickyRoot>();
        root._player = player; root._enemy = enemy;
        // An enemy anchors at its rigidbody position, and anything else anchors at its transform.
        root._anchor = enemy != null && enemy.HasRigidbody ? enemy.Rigidbody.rb.position : host.transform.position;
        // The anchor is kept at most 0.7 m above the floor below it. For example, an enemy at y 3
        // over a floor at y 0 gets an anchor at y 0.7.
        if (enemy != null && Physics.Raycast(root._anchor + Vector3.up * 0.1f, Vector3.down, out RaycastHit floor, 8f, SemiFunc.LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore))
            root._anchor.y = Mathf.Min(root._anchor.y, floor.point.y + 0.7f);
        // Applying again restarts the window from now, and it is not added to the time left.
        root._began = Time.time;
        root._until = Time.time + seconds;
        root._scene = SceneManager.GetActiveScene();
        root.enabled = true;
    }

    private void FixedUpdate()
    {
        // Disabling the component ends the effect and, through OnDisable, removes the puddle.
        if (Time.time >= _until || _scene != SceneManager.GetActiveScene() ||
            (_player != null && (_player.deadSet || _player.isDisabled)) ||
            (_enemy != null && (!_enemy.isActiveAndEnabled || (_enemy.HasHealth && _enemy.Health.dead)))) { enabled = false; return; }
        PlayerController controller = PlayerController.instance;
        // Movement input is overridden only on the client whose local controller belongs to the
        // rooted player.
        if (_player != null && controller != null && controller.playerAvatarScript == _player)
        {
            controller.OverrideSpeed(0f, 0.12f, -1f);
            controller.OverrideJumpCooldown(0.2f);
            controller.JumpImpulse = false;
            controller.JumpInputBuffer = 0f;
            controller.VelocityImpulse = Vector3.zero;
            Hold(controller.rb);
        }
        // Tumble bodies and enemy navigation and physics are handled only by the host.
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        if (_player != null && _player.isTumbling && _player.tumble != null) Hold(_player.tumble.GetComponent<Rigidbody>());
        if (_enemy == null) return;
        if (_enemy.HasNavMeshAgent) { _enemy.NavMeshAgent.Stop(0.2f); _enemy.NavMeshAgent.ResetPath(); }
        if (_enemy.HasRigidbody)
        {
            Hold(_enemy.Rigidbody.rb);
            _enemy.Rigidbody.physGrabObject?.OverrideGrabDisable(0.12f);
        }
    }

    /// <summary>
    /// Horizontal velocity is 8 times the offset from the anchor, clamped to ±3. For example, 0.2 m
    /// away gives 1.6 and 0.5 m away gives 3. Vertical velocity is never raised. An enemy 1 m above
    /// its anchor gets min(vy, -5).
    /// </summary>
    private void Hold(Rigidbody body)
    {
        if (body == null || body.isKinematic) return;
        Vector3 delta = _anchor - body.position;
        float drop = _enemy != null ? Mathf.Clamp(delta.y * 8f, -5f, 0f) : 0f;
        body.linearVelocity = new Vector3(Mathf.Clamp(delta.x * 8f, -3f, 3f), Mathf.Min(body.linearVelocity.y, drop), Mathf.Clamp(delta.z * 8f, -3f, 3f));
    }

    private void LateUpdate()
    {
        // The puddle is created lazily and its collider is removed, so it never blocks anything.
        // The material is static and shared by every puddle.
        if (_glue == null)
        {
            _glue = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            _glue.name = "Sticky glue puddle";
            Collider collider = _glue.GetComponent<Collider>();
            collider.enabled = false;
            UnityEngine.Object.Destroy(collider);
            if (_material == null)
            {
                _material = new Material(Shader.Find("Standard"));
                _material.color = new Color(0.9f, 0.35f, 0.65f);
                _material.SetFloat("_Glossiness", 0.85f);
            }
            _glue.GetComponent<Renderer>().sharedMaterial = _material;
        }
        Vector3 position = transform.position;
        // The puddle sits 0.025 m above the floor found within 5 m below, or at the object's
        // position if no floor is hit.
        if (Physics.Raycast(position + Vector3.up * 0.5f, Vector3.down, out RaycastHit floor, 5f, SemiFunc.LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore))
            position = floor.point + Vector3.up * 0.025f;
        _glue.transform.position = position;
        // The puddle grows over the first 0.18 s and shrinks over the last 0.25 s. In a 2 s root,
        // scale is 0.5 at 0.09 s and 0.4 with 0.1 s left.
        float grow = Mathf.Clamp01((Time.time - _began) / 0.18f), fade = Mathf.Clamp01((_until - Time.time) / 0.25f);
        _glue.transform.localScale = new Vector3(1.15f, 0.11f, 1.15f) * grow * fade;
    }

    private void OnDisable() { if (_glue != null) UnityEngine.Object.Destroy(_glue); }
    private void OnDestroy() => OnDisable();
}
/// <summary>Testable accounting and snapshot rules for utility gear.</summary>
internal static class UtilityGearRules
{
    internal const float GhostSilencerSeconds = 180f;
    internal const float ProtectionDrain = 1.5f;
    internal const float OrbRadius = 1.25f;

    internal static int DefenceCapacity(int configured) => Math.Max(450, configured);

    internal static int LootCapacity(int configured) => Math.Max(10000, configured);

    internal static float DefenceSeconds(float configured) => Math.Max(90f, configured);

    /// <summary>
    /// The configured percent is floored at 30 and the result capped at 0.9: 10 gives 0.3, 50 gives
    /// 0.5 and 120 gives 0.9.
    /// </summary>
    internal static float Protection(int configured) => Math.Min(0.9f, Math.Max(30, configured) / 100f);

    /// <summary>
    /// Negative losses count as zero, and the rest is halved.
    /// </summary>
    internal static float GhostLoss(float loss) => Math.Max(0f, loss) * 0.5f;

    /// <summary>
    /// The previous baseline (or the current value when there is none), lowered
    /// by any drop from before to after.
    /// </summary>
    internal static float SettledBaseline(float previous, float before, float after)
        => (float.IsNaN(previous) ? before : previous) - Math.Max(0f, before - after);

    /// <summary>Whole bars are spent unless the gun is one-shot without full-bar drain.</summary>
    internal static bool SpendsWholeBars(bool oneShot, bool fullBar) => fullBar || !oneShot;

    /// <summary>A one-shot full-bar gun spends its configured full-bar count per shot.</summary>
    internal static int BarsPerShot(bool oneShot, bool fullBar, int fullBars) =>
        oneShot && fullBar ? Math.Max(1, fullBars) : 1;

    /// <summary>
    /// Whole-bar guns get bars divided by bars per shot, so six bars at two per shot give 3 shots.
    /// Other guns get 100 / drain, floored at 1 shot.
    /// </summary>
    internal static float ShotsPerCharge(bool oneShot, bool fullBar, int fullBars, int bars, float drain) =>
        Math.Max(1f, SpendsWholeBars(oneShot, fullBar)
            ? (float)Math.Max(1, bars) / BarsPerShot(oneShot, fullBar, fullBars)
            : 100f / Math.Max(0.01f, drain));

    /// <summary>Ties are rounded up so an authored two-thirds result cannot lose a whole
    /// projectile merely from binary floating-point representation.</summary>
    internal static int WholeShots(float shots) => Math.Max(1, (int)Math.Round(shots, MidpointRounding.AwayFromZero));

    /// <summary>Poison darts use two thirds of the donor's shot count.</summary>
    internal static int PoisonShots(float donorShots) => WholeShots(donorShots * 2f / 3f);

    /// <summary>Bars restoring the absolute extra window (base plus additional shots).</summary>
    internal static int UpgradedBars(int baseBars, float baseShots, float extraShots, float drainFactor, int barsPerShot, int maxBars)
    {
        baseBars = Math.Max(1, baseBars); barsPerShot = Math.Max(1, barsPerShot);
        // For example, 3 base shots plus 1 extra with a drain factor of 1 gives a target of 4
        // shots. The drain factor is floored at 0.05.
        float targetShots = (Math.Max(1f, baseShots) + Math.Max(0f, extraShots)) / Math.Max(0.05f, drainFactor);
        if (Math.Abs(targetShots - baseShots) < 0.001f) return baseBars;
        // 4 shots at 2 bars per shot needs 8 bars.
        int bars = WholeShots(targetShots) * barsPerShot;
        int ceiling = Math.Max(baseBars, maxBars);
        // The ceiling is rounded down to a multiple of barsPerShot, with barsPerShot as the
        // minimum. For example, a ceiling of 7 at 2 bars per shot gives 6.
        if (bars > ceiling) bars = Math.Max(barsPerShot, ceiling - ceiling % barsPerShot);
        return bars;
    }
}
