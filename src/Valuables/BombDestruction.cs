/*
 * Makes the bomb valuable explode when its physics object dies. Start copies the explosion preset
 * of an explosive grenade item onto this object's ParticleScriptExplosion. It then subscribes
 * Detonate to the impact detector's onDestroy event. If the detector or a preset is missing, it
 * logs an error and never subscribes. Detonate explodes at most once, and only while the
 * PhysGrabObject is flagged dead.
 */
using System.Linq;
using UnityEngine;

namespace IncreaseHardMod.Valuables
{
    /// <summary>
    /// Makes the bomb valuable explode once it is destroyed, using the explosion preset of the
    /// game's explosive grenade.
    /// </summary>
    internal sealed class BombDestruction : MonoBehaviour
    {
        private PhysGrabObjectImpactDetector _impact;
        private ParticleScriptExplosion _explosion;
        private bool _detonated;

        private void Start()
        {
            _impact = GetComponent<PhysGrabObjectImpactDetector>();
            _explosion = GetComponent<ParticleScriptExplosion>();
            if (StatsManager.instance != null)
                foreach (var item in StatsManager.instance.itemDictionary.Values.Where(i => i != null).OrderBy(i => i.name, System.StringComparer.Ordinal))
                {
                    var prefab = item?.prefab?.Prefab;
                    if (prefab == null || prefab.GetComponent<ItemGrenadeExplosive>() == null) continue;
                    var src = prefab.GetComponent<ParticleScriptExplosion>();
                    if (src != null && src.explosionPreset != null)
                    {
                        _explosion.explosionPreset = src.explosionPreset;
                        break;
                    }
                }
            if (_impact == null || _explosion.explosionPreset == null)
            {
                Plugin.Log.LogError("[Valuables] Bomb has no native explosive grenade preset/destruction detector; detonation unavailable.");
                return;
            }
            _impact.onDestroy.AddListener(Detonate);
        }

        private void Detonate()
        {
            // The dead check ignores onDestroy calls made before the object is flagged dead, and
            // the flag stops a second explosion.
            if (_detonated || !GetComponent<PhysGrabObject>().dead) return;
            _detonated = true;
            _explosion.playerHitFullRuckusOverride = true;
            _explosion.Spawn(transform.position, 1.2f, 75, 160, 4f, false, false);
        }

        private void OnDestroy()
        {
            // Unsubscribing keeps the detector from calling Detonate on this destroyed component.
            if (_impact != null) _impact.onDestroy.RemoveListener(Detonate);
        }
    }
}
