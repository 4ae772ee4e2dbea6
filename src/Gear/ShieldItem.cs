using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using IncreaseHardMod.Drones;

namespace IncreaseHardMod.Gear
{
    // One spawned shield, either a protection orb or a defence drone. It adjusts the battery drain for its mode
    // and answers whether a player or a position is covered.
    internal sealed class ShieldItem : MonoBehaviour
    {
        /// <summary>
        /// Lists the shields that are enabled; OnEnable and OnDisable keep it current.
        /// </summary>
        public static readonly List<ShieldItem> All = new List<ShieldItem>();
        public ShieldMode mode;
        private ItemOrb _orb;
        private UtilityDrone _drone;
        internal ItemBattery Battery;

        private void OnEnable() { All.Add(this); }
        private void OnDisable() { All.Remove(this); }

        private void Start()
        {
            _orb = GetComponent<ItemOrb>();
            _drone = GetComponent<UtilityDrone>();
            Battery = GetComponent<ItemBattery>();
            StartCoroutine(AdjustDrain());
        }

        private IEnumerator AdjustDrain()
        {
            // Waits two frames, so the battery, orb and drone can set their own drain rates first,
            // before they are overridden or scaled here.
            yield return null;
            yield return null;
            if (Battery == null)
            {
                yield break;
            }

            if (mode == ShieldMode.ProtectionOrb)
            {
                // For the orb, the existing rate is multiplied by 1.5, not replaced.
                Battery.batteryDrainRate *= UtilityGearRules.ProtectionDrain;
            }
            else if (mode == ShieldMode.DefenceDrone)
            {
                // Derived from the configured defence seconds.
                Battery.batteryDrainRate = 100f / UtilityGearRules.DefenceSeconds(ModConfig.DefenceDroneSeconds.Value) / 2f;
            }
            else
            {
                // The configured idle drain per minute, capped at 10.
                Battery.batteryDrainRate = Mathf.Min(10f, ModConfig.DefenceIdleDrainPerMinute.Value) / 60f / 2f;
            }

            if (_drone?.Drone != null)
            {
                _drone.Drone.batteryDrainRate = Battery.batteryDrainRate;
            }

            if (_orb != null)
            {
                _orb.batteryDrainRate = Battery.batteryDrainRate;
                // Enlarges the orb's base radius by 25% once, after the drain rate has been copied
                // to it.
                _orb.orbRadiusOriginal *= UtilityGearRules.OrbRadius;
            }
        }

        // Defence orb only: whether a position lies inside the active orb.
        public bool CoversObject(Vector3 position)
        {
            if (mode != ShieldMode.DefenceOrb || Battery == null || _orb == null
                || _orb.currentState != ItemOrb.State.Active)
            {
                return false;
            }

            // A 0.5 m margin beyond the orb radius, so objects at the edge still count as covered.
            return Vector3.Distance(transform.position, position) <= _orb.orbRadius + 0.5f;
        }

        // The drone covers only the player it protects; the orb covers any player inside its radius.
        public bool Covers(PlayerAvatar p)
        {
            if (p == null || Battery == null)
            {
                return false;
            }

            if (mode == ShieldMode.DefenceDrone)
            {
                // For a drone, coverage depends only on its target; the battery level and distance
                // play no part.
                return _drone != null && _drone.TargetPlayer == p;
            }

            if (_orb == null || _orb.currentState != ItemOrb.State.Active)
            {
                return false;
            }

            return Vector3.Distance(transform.position, p.transform.position) <= _orb.orbRadius + 0.5f;
        }
    }
}
