using System.Collections.Generic;
using IncreaseHardMod.Patches.Effects;
using UnityEngine;

namespace IncreaseHardMod.Hud;

// The centralised facade over the two native notification lanes. Callers pick a lane by
// nature (ephemeral toast vs status notice), never by visual preference, so an event never
// duplicates.
internal static class HudNotify
{
    /// <summary>
    /// Toasts are placed bottom centre and statuses upper centre, each in its own queue, so one key
    /// can be live in both lanes at once.
    /// </summary>
    private static readonly Channel Toasts = new()
    {
        Corner = HudCorner.BottomCentre,
        Name = "toast",
        Width = 720f,
        Height = 40f,
        FontSize = 22f,
    };

    private static readonly Channel Statuses = new()
    {
        Corner = HudCorner.UpperCentre,
        Name = "status",
        Width = 520f,
        Height = 46f,
        FontSize = 26f,
    };

    private sealed class Channel
    {
        public HudCorner Corner;
        public string Name = "";
        public float Width, Height, FontSize;
        public readonly HudMessageQueue<Color> Queue = new();
        public readonly List<(NativeHudPanel Panel, TMPro.TextMeshProUGUI Label)> Slots = new();
    }

    // Ephemeral notice: keyed messages persist while refreshed and fade away alone.
    internal static void Toast(string text, Color color, float seconds = 3f, string? key = null)
        => Toasts.Queue.Show(key, text, color, seconds, Time.unscaledTime);

    // Steady notices: show every frame to keep them alive; a notice that had expired fades
    // in again when shown anew.
    internal static void Status(string key, string text, Color color, float seconds = 0.5f)
        => Statuses.Queue.Show(key, text, color, seconds, Time.unscaledTime);

    internal static void Clear(string key)
    {
        Toasts.Queue.Clear(key);
        Statuses.Queue.Clear(key);
    }

    // Renders one native panel per visible message; the panels themselves stack inside their
    // corner, so the queue's newest-first order is exactly the on-screen order.
    internal static void Tick()
    {
        Draw(Toasts);
        Draw(Statuses);
    }

    // Drops every notice.
    internal static void ClearAll()
    {
        Toasts.Queue.ClearAll();
        Statuses.Queue.ClearAll();
    }

    private static void Draw(Channel channel)
    {
        float now = Time.unscaledTime;
        var visible = channel.Queue.Visible(now);
        // While the menu is open, every slot takes the release path below, which hides it and
        // frees its stack claim.
        if (LevelInfoHud.MenuOpen) visible = System.Array.Empty<HudMessageQueue<Color>.Message>();
        // Iterating over the larger count lets slots that are no longer used be hidden and
        // released.
        int needed = Mathf.Max(visible.Count, channel.Slots.Count);
        for (int i = 0; i < needed; i++)
        {
            // The slot index doubles as the stack id and order, so the newest message sits closest
            // to the anchor.
            string id = "notify." + channel.Name + "." + i;
            if (i >= visible.Count)
            {
                var surface = channel.Slots[i].Panel;
                if (surface != null) surface.gameObject.SetActive(false);
                HudStack.Release(id);
                continue;
            }
            var (panel, label) = Slot(channel, i);
            // The HUD host is unavailable, so the slot is skipped this frame and tried again on
            // the next.
            if (panel == null) continue;
            var message = visible[i];
            panel.gameObject.SetActive(true);
            label.text = message.Text;
            var color = message.Color;
            // Only alpha is scaled, so the message colour is kept while it fades.
            color.a *= HudMessageQueue<Color>.Alpha(message, now);
            label.color = color;
            panel.Panel.sizeDelta = new Vector2(channel.Width, channel.Height);
            HudStack.Place(panel, channel.Corner, id, i);
        }
    }

    // One panel per slot, built lazily. A stale shell (old owner destroyed) is discarded so
    // only surfaces with live children survive between rounds.
    private static (NativeHudPanel Panel, TMPro.TextMeshProUGUI Label) Slot(Channel channel, int index)
    {
        while (channel.Slots.Count <= index) channel.Slots.Add((null, null));
        var slot = channel.Slots[index];
        // Destroyed Unity objects compare equal to null, so a panel removed by its owner also
        // takes the rebuild path.
        if (slot.Panel != null && !slot.Panel.HasCurrentOwner)
        {
            Object.Destroy(slot.Panel.gameObject);
            slot = (null, null);
        }
        if (slot.Panel == null)
        {
            var panel = NativeHudPanel.Create("IHM_Notify_" + channel.Name + index, new Vector2(channel.Width, channel.Height), new Vector2(0.5f, 0f), Vector2.zero, 0f);
            if (panel == null) return (null, null);
            var label = panel.Label("Message", channel.FontSize, TMPro.TextAlignmentOptions.Center);
            // Rich text is off so that message text is shown as written.
            label.richText = false;
            label.rectTransform.anchorMin = Vector2.zero;
            label.rectTransform.anchorMax = Vector2.one;
            label.rectTransform.offsetMin = new Vector2(12f, 2f);
            label.rectTransform.offsetMax = new Vector2(-12f, -2f);
            slot = (panel, label);
        }
        channel.Slots[index] = slot;
        return slot;
    }
}
