/*
 * Keeps one target's affliction end times and the time until which new hard control is refused. A
 * hard-control affliction starts only after every hard-control timer and the immunity window have
 * passed. When one is cut short by End or runs out in Expire, immunity follows. Other afflictions
 * can only have their end pushed later.
 */
using System;

namespace IncreaseHardMod.Monsters;

internal sealed class AfflictionTimers
{
    /// <summary>
    /// End times on the same clock as now, indexed by the affliction's numeric value; zero means
    /// not running.
    /// </summary>
    private readonly float[] _until = new float[MonsterRules.AfflictionCount];
    private float _immuneUntil;
    internal float Until(Affliction a) => _until[(int)a];
    internal bool Active(Affliction a, float now) => _until[(int)a] > now;
    internal float ImmuneUntil => _immuneUntil;
    internal float HardControlUntil
    {
        get
        {
            var result = 0f;
            for (var i = 0; i < _until.Length; i++) if (MonsterRules.IsHardControl((Affliction)i)) result = Math.Max(result, _until[i]);
            return result;
        }
    }
    internal bool TryApply(Affliction a, float now, float seconds)
    {
        if (seconds <= 0f) return false;
        if (MonsterRules.IsHardControl(a))
        {
            if (!MonsterRules.CanStartHardControl(now, HardControlUntil, _immuneUntil)) return false;
            _until[(int)a] = now + seconds;
            return true;
        }
        _until[(int)a] = MonsterRules.Refresh(_until[(int)a], now, seconds);
        return true;
    }

    internal void End(Affliction a, float now)
    {
        // An entry already past its end is only zeroed, so a late End cannot open a fresh immunity
        // window.
        if (_until[(int)a] <= now) { _until[(int)a] = 0f; return; }
        _until[(int)a] = 0f;
        if (MonsterRules.IsHardControl(a)) _immuneUntil = Math.Max(_immuneUntil, MonsterRules.ImmunityAfter(now));
    }
    internal void Expire(float now, Action<Affliction> ended)
    {
        for (var i = 0; i < _until.Length; i++)
            if (_until[i] > 0f && _until[i] <= now)
            {
                var a = (Affliction)i;
                // Immunity counts from the scheduled end, not from now: an affliction ending at 10
                // and expired at 10.5 gives immunity until 13.
                if (MonsterRules.IsHardControl(a)) _immuneUntil = Math.Max(_immuneUntil, MonsterRules.ImmunityAfter(_until[i]));
                _until[i] = 0f; ended?.Invoke(a);
            }
    }
    internal void Clear()
    {
        Array.Clear(_until, 0, _until.Length);
        _immuneUntil = 0f;
    }
}
