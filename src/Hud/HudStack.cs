using System.Collections.Generic;
using IncreaseHardMod.Patches.Effects;
using UnityEngine;

namespace IncreaseHardMod.Hud
{
    /// <summary>
    /// One corner of the screen and everything occupying it.
    /// </summary>
    internal static class HudStack
    {
        /// <summary>
        /// Each corner's own dimensions; none share them because the elements in each are not the
        /// same height or length.
        /// </summary>
        private static readonly Dictionary<HudCorner, HudStackLayout> Layouts = new Dictionary<HudCorner, HudStackLayout>
        {
            [HudCorner.TopRight] = new HudStackLayout(start: 100f, gap: 12f),
            [HudCorner.TopLeft] = new HudStackLayout(start: 300f, gap: 12f),
            [HudCorner.UpperCentre] = new HudStackLayout(start: 270f, gap: 8f),
            [HudCorner.BottomCentre] = new HudStackLayout(start: 180f, gap: 6f),
        };

        internal static HudStackLayout Layout(HudCorner corner) => Layouts[corner];

        /// <summary>
        /// Pins <paramref name="surface"/> to its corner's next free slot, so that panels sharing a
        /// corner do not cover one another. The reserved height is the panel's scaled height,
        /// measured after it has been sized.
        /// </summary>
        internal static void Place(NativeHudPanel surface, HudCorner corner, string id, int order)
        {
            // A panel that is gone or has no rect claims no slot, so the panels after it close up
            // the space it would have taken.
            if (surface == null || surface.Panel == null)
            {
                return;
            }
            HudStackLayout layout = Layouts[corner];
            RectTransform panel = surface.Panel;
            int frame = Time.frameCount;
            // The offset is read before this panel claims its own slot, so it counts only the
            // panels ahead of it in this corner.
            float offset = layout.OffsetFor(id, order, frame);
            Vector2 corner2D = corner switch
            {
                HudCorner.TopRight => new Vector2(1f, 1f),
                HudCorner.TopLeft => new Vector2(0f, 1f),
                HudCorner.UpperCentre => new Vector2(0.5f, 1f),
                _ => new Vector2(0.5f, 0f),
            };
            // Anchor, anchor range and pivot all sit on the same corner point, so the offset grows
            // away from that edge and into the screen.
            panel.anchorMin = panel.anchorMax = panel.pivot = corner2D;
            panel.anchoredPosition = corner switch
            {
                HudCorner.TopRight => new Vector2(-HudStyle.Margin, -offset),
                HudCorner.TopLeft => new Vector2(HudStyle.Margin, -offset),
                HudCorner.UpperCentre => new Vector2(0f, -offset),
                _ => new Vector2(0f, offset),
            };
            // Size comes before the corner read, because the height claimed below has to be the
            // size the panel is drawn at.
            surface.Fit(); // size first, so the panel measures as it will appear

            panel.GetWorldCorners(Corners);
            // The bottom stack grows upward, so its far edge is the top of the panel; every other
            // stack grows down and records the panel's bottom.
            float edge = corner == HudCorner.BottomCentre
                ? Mathf.Max(Corners[1].y, Corners[2].y)
                : Mathf.Min(Corners[0].y, Corners[3].y);

            // Height times scale gives the room the panel takes on screen: a 200 high panel at
            // scale 0.5 reserves 100.
            layout.Claim(id, order, panel.sizeDelta.y * panel.localScale.y, frame, edge);
        }

        /// <summary>
        /// Every corner is cleared, so the caller does not need to know which corner the id was
        /// placed in.
        /// </summary>
        internal static void Release(string id)
        {
            foreach (HudStackLayout layout in Layouts.Values)
            {
                layout.Release(id);
            }
        }

        internal static float LowestScreenEdge(HudCorner corner)
            => Layouts[corner].LowestScreenEdge(Time.frameCount);

        /// <summary>
        /// One buffer reused by every call, since GetWorldCorners needs four slots; a single shared
        /// array assumes placement happens on one thread.
        /// </summary>
        private static readonly Vector3[] Corners = new Vector3[4];
    }
}
