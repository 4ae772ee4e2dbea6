namespace IncreaseHardMod.Gear
{
    // The hurt volume settings a Poison Bolt uses, kept in one place.
    internal static class PoisonBoltDamage
    {
        // The given damage to enemies and players, with no kill and no stun.
        internal static void Configure(HurtCollider hurt, int directDamage)
        {
            // The same value is used for enemies and players. With kill off and no stun, a hit
            // deals damage only.
            hurt.enemyDamage = directDamage;
            hurt.enemyKill = false;
            hurt.enemyStun = false;
            hurt.playerDamage = directDamage;
            hurt.playerKill = false;
        }
    }
}
