using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using Photon.Pun;
using IncreaseHardMod.Hud;
using IncreaseHardMod.Visuals;

namespace IncreaseHardMod.Gear
{
    // What the Ice Launcher does to the player: no input and no movement for the time the shard said, and the
    // model goes into blue frost for the whole of it. Other players also see an ice block around the body.
    //
    // The input block is re-applied every fixed step on its own short window, so it ends on the same timestamp
    // the frost reads. The timer is kept per active scene, so a freeze from one level does not carry into the next.
    internal sealed class PlayerFreezeEffect : MonoBehaviour
    {
        /// <summary>
        /// Lists every enabled freeze. OnEnable adds to it and OnDisable removes from it.
        /// </summary>
        internal static readonly List<PlayerFreezeEffect> Active = new List<PlayerFreezeEffect>();
        internal PlayerAvatar Avatar;
        private float _until;              // Time.time.
        private Scene _scene;
        private readonly FrostCoating _frost = new FrostCoating();
        private bool _coated;
        private IceBlock _block;

        private bool IsLocalPlayer()
        {
            return PlayerController.instance != null && PlayerController.instance.playerAvatarScript == Avatar;
        }

        internal float Remaining
        {
            get
            {
                // A player who is disabled or dead, or a freeze made in another scene, reads as 0,
                // so the next fixed step turns the effect off.
                if (Avatar == null || !Avatar.isActiveAndEnabled || Avatar.isDisabled || Avatar.deadSet
                    || _scene != SceneManager.GetActiveScene())
                {
                    return 0f;
                }

                return Mathf.Max(0f, _until - Time.time);
            }
        }

        internal static void Apply(PlayerAvatar avatar, float seconds)
        {
            // NaN, infinite, zero and negative durations are ignored. Dead or disabled avatars
            // receive no freeze.
            if (avatar == null || !avatar.isActiveAndEnabled || avatar.isDisabled || avatar.deadSet || float.IsNaN(seconds)
                || float.IsInfinity(seconds) || seconds <= 0f)
            {
                return;
            }

            PlayerFreezeEffect effect = avatar.GetComponent<PlayerFreezeEffect>();
            if (effect == null)
            {
                effect = avatar.gameObject.AddComponent<PlayerFreezeEffect>();
            }

            effect.Avatar = avatar;
            Scene scene = SceneManager.GetActiveScene();
            // A deadline left over from an earlier scene is dropped before the Max below, so it
            // cannot extend this freeze.
            if (effect._scene != scene)
            {
                effect._until = 0f;
            }

            effect._scene = scene;
            // Repeated hits never cut an existing freeze short. A single hit adds no more than 30
            // s from now, so stacking hits only keeps the later deadline.
            effect._until = Mathf.Max(effect._until, Time.time + Mathf.Min(seconds, 30f));
            effect.enabled = true;
        }

        // Reads a freeze snapshot sent over the network: view id, seconds left, send time and level key. The time
        // that has passed since it was sent is taken off what is left.
        internal static bool ReadSnapshot(object payload, double now, string levelKey, out int viewId, out float remaining)
        {
            viewId = 0;
            remaining = 0f;

            object[] parts = payload as object[];
            int v;
            float left;
            double sent;
            string level;
            double span;
            // To be accepted, the payload must have exactly 4 parts: a positive int id, a float
            // between 0 and 30, a finite double send time, and the same level key.
            if (parts == null || parts.Length != 4
                || !((v = parts[0] is int ? (int)parts[0] : 0) > 0)
                || !(parts[1] is float && !float.IsNaN(left = (float)parts[1]) && !float.IsInfinity(left) && left > 0f && left <= 30f)
                || !(parts[2] is double && !double.IsNaN(sent = (double)parts[2]) && !double.IsInfinity(sent))
                || !((level = parts[3] as string) != null) || level != levelKey
                || double.IsNaN(now) || double.IsInfinity(now))
            {
                return false;
            }

            // A send time that lies in the future counts as zero elapsed. For example, 2.0 s left
            // sent 0.5 s ago gives 1.5 s; if 2.0 s or more have passed, the payload is rejected.
            span = System.Math.Max(0d, now - sent);
            if (span >= left)
            {
                return false;
            }

            viewId = v;
            remaining = left - (float)span;
            return true;
        }

        // The only place this list gains an entry.
        private void OnEnable()
        {
            if (!Active.Contains(this))
            {
                Active.Add(this);
            }
        }

        // Input, jump and pushes are blocked on a short window renewed every fixed step; a tumbling body has its
        // forces frozen on the host instead.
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
                // The 0.12 s window is longer than a fixed step, so it stays closed while it is
                // renewed and runs out shortly after the freeze ends.
                controller.InputDisable(0.12f);
                controller.JumpImpulse = false;
                controller.JumpInputBuffer = 0f;
                controller.VelocityImpulse = Vector3.zero;
                if (!Avatar.isTumbling)
                {
                    // Not applied while tumbling; during a tumble the physics object is what
                    // moves.
                    controller.Kinematic(0.12f);
                }
            }

            // Freezing forces on the physics object happens only on the host or in singleplayer,
            // since the host is the one that simulates it.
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

            // The coating and ice block are built only once for each freeze; OnDisable clears
            // _coated, so the next freeze builds them again.
            if (!_coated && Avatar.playerAvatarVisuals != null)
            {
                _frost.Apply(Avatar.playerAvatarVisuals.GetComponentsInChildren<Renderer>(true));
                _coated = true;

                // Not for the local player: in first person an ice block around the camera would fill the screen.
                bool local = PlayerController.instance != null && PlayerController.instance.playerAvatarScript == Avatar;
                if (ModConfig.IceBlockEnabled.Value && _block == null && !local)
                {
                    Bounds bounds;
                    System.Collections.Generic.List<Renderer> seen = BodyRenderers(out bounds);
                    PhotonView view = Avatar.photonView;
                    _block = IceBlock.Create(Avatar.playerAvatarVisuals.transform, bounds,
                        view != null ? view.ViewID : GetInstanceID(), seen);
                }
            }

            _frost.Tick();

            PlayerController controller = PlayerController.instance;
            if (controller == null || controller.playerAvatarScript != Avatar)
            {
                return;
            }

            // The HUD shows the condition for the local player only.
            HudConditions.Refresh(PlayerCondition.Frozen, left);
        }

        private System.Collections.Generic.List<Renderer> BodyRenderers(out Bounds bounds)
        {
            return PlayerBody.Renderers(Avatar, out bounds);
        }

        private void OnDisable()
        {
            // Clearing _until here means a freeze that is disabled and then enabled again cannot
            // pick up its old deadline.
            Active.Remove(this);
            _until = 0f;
            _frost.Clear();
            _coated = false;
            if (_block != null)
            {
                _block.Thaw();
                _block = null;
            }

            if (IsLocalPlayer())
            {
                HudConditions.End(PlayerCondition.Frozen);
            }
        }

        private void OnDestroy()
        {
            // Removes the effect from Active and takes off its visuals if the component is
            // destroyed while still enabled.
            OnDisable();
        }
    }
}
