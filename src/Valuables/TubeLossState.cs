using System;

namespace IncreaseHardMod.Valuables
{
    /// <summary>
    /// One-way exit compensation. It is committed once before exiting; the host
    /// applies it a single time once the extraction value is ready.
    /// </summary>
    internal sealed class TubeLossState
    {
        internal bool Committed { get; private set; }
        internal bool Applied { get; private set; }
        internal int Cost { get; private set; }

        internal bool Commit(int cost)
        {
            if (Committed) return false;
            // The cost is clamped to 2000..3000, so Commit(500) stores 2000.
            Cost = Math.Max(2000, Math.Min(3000, cost));
            Committed = true;
            return true;
        }

        /// <returns>Loss to apply, at most the current value; zero when nothing is due.</returns>
        internal int TakePayment(bool host, bool valueReady, float currentValue)
        {
            // Pays out only once, only on the host, and only after a commit and a finite value.
            if (!host || !valueReady || !Committed || Applied || !ValuableDynamics.Finite(currentValue)) return 0;
            Applied = true;
            // Never takes more than the current value; a negative value gives zero.
            return (int)Math.Min(Cost, Math.Max(0f, currentValue));
        }

        internal bool Import(int cost, bool applied)
        {
            // A zero cost means the sender has nothing committed, and it is accepted only when
            // both sides agree that nothing has been applied.
            if (cost == 0) return !applied && !Committed;
            // A cost that is out of range, or that differs from one already committed, is
            // rejected; applied can only ever turn from false to true.
            if (cost < 2000 || cost > 3000 || Committed && cost != Cost) return false;
            Cost = cost; Committed = true; Applied |= applied;
            return true;
        }
    }
}
