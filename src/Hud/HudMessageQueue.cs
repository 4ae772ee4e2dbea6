using System.Collections.Generic;

namespace IncreaseHardMod.Hud;

// Bounded, time-bounded message list: a message appears, stays, fades out, and disappears.
// Keyed messages persist - a refresh extends the same message instead of stacking a
// duplicate. The queue is pure logic (no rendering).
//
// An expired message stays in the list until Visible() next runs; showing its key again
// before that restarts its fade-in at the reappearance time.
internal sealed class HudMessageQueue<TColor>
{
    internal const float FadeIn = 0.15f;
    internal const float FadeOut = 0.4f;

    internal sealed class Message
    {
        public string Key;
        public string Text;
        public TColor Color;
        public float Shown;
        public float Until;
    }

    private readonly List<Message> _messages = new();
    private readonly List<Message> _visible = new();
    private int _anonymous;

    internal int MaxVisible = 3;

    // Displays text for a message. A non-null key occupies one slot per key: showing an
    // existing key refreshes it in place (keeping its position and fade), and a key that
    // expired and comes back starts a fresh fade-in. Null keys are transient, always new.
    internal void Show(string key, string text, TColor color, float seconds, float now)
    {
        // Anonymous keys get a fresh counter value, so each one is a separate message;
        // "#"-prefixed caller keys could collide with them.
        key ??= "#" + _anonymous++;
        var message = _messages.Find(m => m.Key == key);
        if (message == null)
        {
            message = new Message { Key = key, Shown = now };
            _messages.Add(message);
        }
        else if (message.Until <= now)
            message.Shown = now;
        message.Text = text;
        message.Color = color;
        // A refresh never shortens a message, and the shortest lifetime is 0.05 s.
        message.Until = System.Math.Max(message.Until, now + System.Math.Max(0.05f, seconds));
    }

    internal void Clear(string key) { _messages.RemoveAll(m => m.Key == key); }

    internal void ClearAll() { _messages.Clear(); }

    // The slice to render this frame, newest first, expired removed. The returned list is
    // reused between calls; callers must not store it.
    internal IReadOnlyList<Message> Visible(float now)
    {
        _messages.RemoveAll(m => m.Until <= now);
        _visible.Clear();
        // Newest first, capped at MaxVisible; older messages stay in the list and still expire on
        // schedule.
        for (int i = _messages.Count - 1; i >= 0 && _visible.Count < MaxVisible; i--)
            _visible.Add(_messages[i]);
        return _visible;
    }

    // 0..1 envelope: fade in over FadeIn, steady, fade out over FadeOut before expiry.
    internal static float Alpha(Message message, float now)
    {
        float fadeIn = (now - message.Shown) / FadeIn;
        float fadeOut = (message.Until - now) / FadeOut;
        // With a lifetime shorter than FadeIn plus FadeOut, the two ramps overlap and the peak
        // alpha stays below 1.
        return System.Math.Max(0f, System.Math.Min(1f, System.Math.Min(fadeIn, fadeOut)));
    }
}
