/*
 * Keeps a netted player restrained until a deadline. Apply sets the deadline and enables the
 * component, and OnEnable adds it to Active. While the time lasts, each fixed step renews short
 * speed, jump and velocity overrides for the local avatar, and on the host it freezes a tumbling
 * body's forces. LateUpdate builds the drape once and refreshes the HUD. When Remaining reaches
 * zero or End is called, the component disables itself, and OnDisable leaves Active, releases the
 * net and ends the HUD condition.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using IncreaseHardMod.Hud;
using IncreaseHardMod.Visuals;

namespace IncreaseHardMod.Gear
{
    // The player under a Net Launcher net: no speed and no jump for the time the net said, with a net drawn over
    // the body. The restraint is re-applied every fixed step on a short window, and the timer is kept per
    // active scene.
    internal sealed class PlayerNetEffect : MonoBehaviour
    {
        internal static readonly List<PlayerNetEffect> Active = new List<PlayerNetEffect>();

        internal PlayerAvatar Avatar;
        private float _until;             // Time.time.
        private Scene _scene;
        private NetDrape _net;

        /// <summary>
        /// Returns zero when the avatar is gone, inactive, disabled or dead, or when the active
        /// scene has changed since Apply. Reaching zero makes the update methods disable the
        /// effect. Otherwise it is the deadline minus now: with _until 12 and Time.time 10.5, it
        /// returns 1.5.
        /// </summary>
        internal float Remaining
        {
            get
            {
                if (Avatar == null || !Avatar.isActiveAndEnabled || Avatar.isDisabled || Avatar.deadSet
                    || _scene != SceneManager.GetActiveScene())
                {
                    return 0f;
                }

                return Mathf.Max(0f, _until - Time.time);
            }
        }

        private bool IsLocal
        {
            get { return PlayerController.instance != null && PlayerController.instance.playerAvatarScript == Avatar; }
        }

        internal static void Apply(PlayerAvatar avatar, float seconds)
        {
            if (avatar == null || !avatar.isActiveAndEnabled || avatar.isDisabled || avatar.deadSet
                || float.IsNaN(seconds) || float.IsInfinity(seconds) || seconds <= 0f)
            {
                return;
            }

            PlayerNetEffect effect = avatar.GetComponent<PlayerNetEffect>() ?? avatar.gameObject.AddComponent<PlayerNetEffect>();
            effect.Avatar = avatar;
            Scene scene = SceneManager.GetActiveScene();
            // A deadline from another scene is dropped first, so the Max below cannot let a stale
            // value lengthen the new net.
            if (effect._scene != scene)
            {
                effect._until = 0f;
            }

            effect._scene = scene;
            // A new net only lengthens the restraint, with each hit capped at 30 s. With _until 13
            // at time 10, a 2 s hit keeps 13, and a 40 s hit gives 40.
            effect._until = Mathf.Max(effect._until, Time.time + Mathf.Min(seconds, 30f));
            effect.enabled = true;
        }

        /// <summary>
        /// Clears the deadline and releases the drape with the torn flag before disabling.
        /// OnDisable then finds _net null and does not release it a second time as untorn.
        /// </summary>
        internal static void End(PlayerAvatar avatar, bool torn)
        {
            PlayerNetEffect effect = avatar != null ? avatar.GetComponent<PlayerNetEffect>() : null;
            if (effect == null)
            {
                return;
            }

            effect._until = 0f;
            if (effect._net != null)
            {
                effect._net.Release(torn);
                effect._net = null;
            }

            effect.enabled = false;
        }

        // The only place this list gains an entry.
        private void OnEnable()
        {
            if (!Active.Contains(this))
            {
                Active.Add(this);
            }
        }

        private void FixedUpdate()
        {
            if (Remaining <= 0f)
            {
                enabled = false;
                return;
            }

            PlayerController controller = PlayerController.instance;
            if (controller != null && controller.playerAvatarScript == Avatar)
            {
                // The 0.12 s windows are longer than a fixed step, so renewing them every step
                // keeps the restraint continuous. Once this stops running, they lapse within 0.12
                // s.
                controller.OverrideSpeed(0f, 0.12f, -1f);
                controller.OverrideJumpCooldown(0.2f);
                controller.JumpImpulse = false;
                controller.JumpInputBuffer = 0f;
                controller.VelocityImpulse = Vector3.zero;

                // Horizontal and upward velocity are zeroed; falling is left alone.
                if (controller.rb != null && !controller.rb.isKinematic)
                {
                    Vector3 velocity = controller.rb.linearVelocity;
                    // A velocity of (3, 2, -5) becomes (0, 0, -5), and (1, 4, 1) becomes (0, 0,
                    // 0).
                    controller.rb.linearVelocity = new Vector3(0f, Mathf.Min(velocity.y, 0f), 0f);
                }
            }

            // A tumbling body has its forces frozen on the host.
            if (SemiFunc.IsMasterClientOrSingleplayer() && Avatar.isTumbling
                && Avatar.tumble != null && Avatar.tumble.physGrabObject != null)
            {
                Avatar.tumble.physGrabObject.FreezeForces(0.12f, Vector3.zero, Vector3.zero);
            }
        }

        private void LateUpdate()
        {
            float left = Remaining;
            if (left <= 0f)
            {
                enabled = false;
                return;
            }

            // Built only once, on the first frame where the avatar has visuals. It is kept until
            // End or OnDisable releases it.
            if (_net == null && Avatar.playerAvatarVisuals != null)
            {
                Bounds bounds = VisualBounds();
                _net = NetDrape.Create(Avatar.playerAvatarVisuals.transform, bounds, IsLocal);
                Plugin.Log.LogInfo("[Net] Net on player " + Avatar.playerName + ": body " + bounds.center + " size " + bounds.size + ", "
                    + (bounds.center - Avatar.transform.position).magnitude.ToString("0.00") + " m from the avatar, local=" + IsLocal + ".");
            }

            if (!IsLocal)
            {
                return;
            }

            HudConditions.Refresh(PlayerCondition.Netted, left);
        }

        private Bounds VisualBounds()
        {
            Bounds bounds;
            PlayerBody.Renderers(Avatar, out bounds);
            return bounds;
        }

        /// <summary>
        /// Also reached from OnDestroy. A net still present here is released as not torn.
        /// </summary>
        private void OnDisable()
        {
            Active.Remove(this);
            if (_net != null)
            {
                _net.Release(false);
                _net = null;
            }

            if (IsLocal)
            {
                HudConditions.End(PlayerCondition.Netted);
            }
        }

        private void OnDestroy()
        {
            OnDisable();
        }
    }
}
