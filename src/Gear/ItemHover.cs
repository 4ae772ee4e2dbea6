/*
 * Every frame, reapplies zero gravity, drag 1 and angular drag 10 through the PhysGrabObject's
 * override calls. This happens only on the master client or in single player, only while the item
 * is not equipped, and only while the drone's itemActivated or the orb's itemActive flag is set.
 */
using UnityEngine;

namespace IncreaseHardMod.Gear
{
    /// <summary>
    /// Keeps an activated drone or orb floating with zero gravity and drag
    /// while it is not equipped.
    /// </summary>
    internal sealed class ItemHover : MonoBehaviour
    {
        private PhysGrabObject _body;
        private ItemDrone _drone;
        private ItemOrb _orb;
        private ItemEquippable _equippable;

        private void Awake()
        {
            _body = GetComponent<PhysGrabObject>();
            _drone = GetComponent<ItemDrone>();
            _orb = GetComponent<ItemOrb>();
            _equippable = GetComponent<ItemEquippable>();
        }

        private void Update()
        {
            // Components are looked up once in Awake. A missing PhysGrabObject makes Update do
            // nothing, and a missing drone or orb just counts as not active.
            if (!SemiFunc.IsMasterClientOrSingleplayer() || _body == null
                || (_equippable != null && _equippable.isEquipped)) return;
            if (!(_drone != null && _drone.itemActivated)
                && !(_orb != null && _orb.itemActive)) return;

            _body.OverrideZeroGravity(0.1f);
            _body.OverrideDrag(1f, 0.1f);
            _body.OverrideAngularDrag(10f, 0.1f);
        }
    }
}
