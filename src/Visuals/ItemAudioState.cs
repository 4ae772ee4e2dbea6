/*
 * Replaces an item's sounds with ItemAudio cues chosen by assetKey. A gun gets new shot and hit
 * sounds in Start, and the component then switches itself off. Other items cache their drone, orb
 * or grenade component along with activate and power-down cues. Update plays these cues when the
 * item's active state changes, and repeats the activate cue as a beacon while a grenade stays
 * active. If Start throws, the item keeps its own sounds.
 */
using System;
using UnityEngine;

namespace IncreaseHardMod.Visuals
{
    internal sealed class ItemAudioState : MonoBehaviour
    {
        public string assetKey;
        private ItemDrone _drone;
        private ItemOrb _orb;
        private ItemGrenade _grenade;
        private Sound _on;
        private Sound _off;
        private bool _active;
        private float _nextBeacon;

        private void Start()
        {
            try
            {
                var gun = GetComponent<ItemGun>();
                if (gun != null)
                {
                    var shot = ItemAudio.Cue(assetKey + "_shot", assetKey == "sticky" ? .24f : .65f);
                    // Only sticky, ice, lightning and net have their own hit cue; any other key
                    // falls back to poison_hit. Sticky cues are quieter than the rest.
                    var hit = ItemAudio.Cue(assetKey == "sticky" ? "sticky_hit" : assetKey == "ice" ? "ice_hit"
                        : assetKey == "lightning" ? "lightning_hit" : assetKey == "net" ? "net_hit" : "poison_hit",
                        assetKey == "sticky" ? .12f : .30f);
                    gun.soundShoot = shot;
                    gun.soundShootGlobal = new Sound { Sounds = Array.Empty<AudioClip>() }; // silent, not null
                    gun.soundHit = hit;
                    // Guns need no per-frame work, so disabling the component here means Update
                    // never runs for them.
                    enabled = false;
                    return;
                }
                _drone = GetComponent<ItemDrone>();
                _orb = GetComponent<ItemOrb>();
                _grenade = GetComponent<ItemGrenade>();
                _on = ItemAudio.Cue(assetKey + "_activate", assetKey == "silencer" ? .14f : .35f);
                _off = ItemAudio.Cue("power_down", .18f);
                if (_grenade != null)
                {
                    // The grenade's own tick is muted, including its default values, because
                    // Update's beacon takes its place.
                    _grenade.soundTick.Volume = _grenade.soundTick.VolumeRandom = 0f;
                    _grenade.soundTick.VolumeDefault = _grenade.soundTick.VolumeRandomDefault = 0f;
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[Audio] Keeping native sounds for {gameObject.name}: {e.Message}"); enabled = false; }
        }

        /// <summary>
        /// Clearing the state means the first active frame after enabling plays the activate cue.
        /// </summary>
        private void OnEnable() { _active = false; _nextBeacon = 0; }

        private void Update()
        {
            bool active = (_drone != null && _drone.itemActivated)
                || (_orb != null && _orb.currentState == ItemOrb.State.Active)
                || (_grenade != null && _grenade.isActive);
            if (active && !_active)
            {
                _on.Play(transform.position);
                _nextBeacon = Time.time + .8f;
            }
            if (!active && _active) _off.Play(transform.position);
            // The activation frame already set _nextBeacon 0.8 s ahead, so the beacon first
            // repeats 0.8 s later and then every 0.8 s.
            if (active && _grenade != null && Time.time >= _nextBeacon)
            {
                _on.Play(transform.position);
                _nextBeacon = Time.time + .8f;
            }
            _active = active;
        }
    }
}
