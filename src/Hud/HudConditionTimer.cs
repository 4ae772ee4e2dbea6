namespace IncreaseHardMod.Hud;

// Countdown state for time-limited HUD conditions: information that changes over time fades
// from opaque to absent instead of popping.
internal sealed class HudConditionTimer
{
    internal const float FadeIn = 0.25f;
    internal const float FadeOut = 0.45f;

    private float _until = -1f;
    private float _total;
    private float _since;

    /// <summary>
    /// The initial _until of -1 means the timer is inactive from the start.
    /// </summary>
    internal bool Active(float now) => now < _until;

    // Keeps a stable countdown bar while refreshing and releases cleanly when the condition
    // ends. Expiry starts the opaque-to-absent fade.
    internal void Refresh(float remaining, float now)
    {
        if (remaining <= 0f)
        {
            End(now);
            return;
        }
        if (!Active(now))
        {
            _since = now;
            // _total resets only when the timer was inactive, so during refreshes it holds the
            // largest remaining time and the bar only shrinks.
            _total = 0f;
        }
        _total = System.Math.Max(_total, remaining);
        _until = now + remaining;
    }

    internal void Start(float seconds, float now)
    {
        if (seconds <= 0f) return;
        if (!Active(now)) _since = now;
        _total = seconds;
        _until = now + seconds;
    }

    internal void End(float now)
    {
        // Ending sets _until to now, which starts the fade-out at once instead of cutting straight
        // to 0.
        if (Active(now)) _until = now;
    }

    internal float RemainingSeconds(float now) => System.Math.Max(0f, _until - now);
    /// <summary>
    /// For example, 3 s left of a 12 s total gives 0.25.
    /// </summary>
    internal float Fraction(float now) => _total > 0f ? System.Math.Max(0f, System.Math.Min(1f, (_until - now) / _total)) : 0f;

    internal float Alpha(float now)
    {
        if (_until < 0f || now < _since) return 0f;
        float fadeIn = System.Math.Min(1f, (now - _since) / FadeIn);
        // The fade-out continues after expiry, e.g. 0.225 s past _until gives 1 - 0.5 = 0.5.
        float fadeOut = now < _until ? 1f : 1f - (now - _until) / FadeOut;
        return System.Math.Max(0f, System.Math.Min(fadeIn, fadeOut));
    }
}
