using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace IncreaseHardMod.Patches.Effects
{
    /// <summary>
    /// A panel drawn inside the game's own HUD: a canvas of its own under the current HUDCanvas,
    /// stretched over it, holding one sized and anchored Panel with a backdrop image. Made only
    /// while the HUD canvas exists, so Create and Fullscreen answer null before it does.
    /// </summary>
    internal sealed class NativeHudPanel : MonoBehaviour
    {
        private HUDCanvas _owner;
        private RectTransform _root;

        internal RectTransform Panel { get; private set; }

        /// <summary>
        /// False once the HUD canvas the panel was made under is gone or replaced by a new one.
        /// </summary>
        internal bool HasCurrentOwner => _owner != null && _owner == HUDCanvas.instance;

        /// <summary>The HUD's area in the panel's local units, y up, centred on the canvas.</summary>
        internal Rect Viewport => _root.rect;

        internal static NativeHudPanel Create(string id, Vector2 size, Vector2 anchor, Vector2 anchoredPosition,
            float backdrop = 0.6f)
        {
            NativeHudPanel surface = Make(id);
            if (surface == null)
                return null;
            RectTransform panel = surface.Panel;
            panel.anchorMin = panel.anchorMax = panel.pivot = anchor;
            panel.sizeDelta = size;
            panel.anchoredPosition = anchoredPosition;
            panel.GetComponent<Image>().color = new Color(0f, 0f, 0f, backdrop);
            return surface;
        }

        /// <summary>A panel covering the whole HUD, with an opaque-ish veil behind it.</summary>
        internal static NativeHudPanel Fullscreen(string id)
        {
            NativeHudPanel surface = Make(id);
            if (surface == null)
                return null;
            RectTransform panel = surface.Panel;
            panel.anchorMin = Vector2.zero;
            panel.anchorMax = Vector2.one;
            panel.offsetMin = panel.offsetMax = Vector2.zero;
            panel.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.85f);
            return surface;
        }

        private static NativeHudPanel Make(string id)
        {
            HUDCanvas hud = HUDCanvas.instance;
            if (hud == null)
                return null;
            var go = new GameObject(id, typeof(RectTransform)) { layer = hud.gameObject.layer };
            go.transform.SetParent(hud.transform, false);
            var root = (RectTransform)go.transform;
            root.anchorMin = Vector2.zero;
            root.anchorMax = Vector2.one;
            root.offsetMin = root.offsetMax = Vector2.zero;
            Canvas canvas = go.AddComponent<Canvas>();
            canvas.overrideSorting = true;
            canvas.sortingOrder = 30;
            var surface = go.AddComponent<NativeHudPanel>();
            surface._owner = hud;
            surface._root = root;
            var panel = new GameObject("Panel", typeof(RectTransform));
            panel.layer = go.layer;
            panel.transform.SetParent(root, false);
            panel.AddComponent<Image>().raycastTarget = false;
            surface.Panel = (RectTransform)panel.transform;
            return surface;
        }

        /// <summary>A text child of the panel in the game's HUD font, filling the panel.</summary>
        internal TextMeshProUGUI Label(string name, float size, TextAlignmentOptions align)
        {
            var go = new GameObject(name, typeof(RectTransform)) { layer = gameObject.layer };
            go.transform.SetParent(Panel, false);
            TextMeshProUGUI label = go.AddComponent<TextMeshProUGUI>();
            TMP_Text template = _owner != null ? _owner.GetComponentInChildren<TMP_Text>(true) : null;
            if (template != null && template != label)
                label.font = template.font;
            label.fontSize = size;
            label.alignment = align;
            label.color = Color.white;
            label.raycastTarget = false;
            RectTransform rect = label.rectTransform;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = rect.offsetMax = Vector2.zero;
            return label;
        }

        /// <summary>
        /// Scales the panel down until it fits inside the HUD, then keeps it on screen. A panel
        /// that already fits keeps scale 1.
        /// </summary>
        internal void Fit()
        {
            Rect view = Viewport;
            Rect own = Panel.rect;
            float scale = 1f;
            if (own.width > view.width && own.width > 0f) scale = view.width / own.width;
            if (own.height > view.height && own.height > 0f) scale = Mathf.Min(scale, view.height / own.height);
            Panel.localScale = new Vector3(scale, scale, 1f);
            if (!Bounds(Panel, out Rect at))
                return;
            Vector2 shift = Vector2.zero;
            if (at.xMin < view.xMin) shift.x = view.xMin - at.xMin;
            else if (at.xMax > view.xMax) shift.x = view.xMax - at.xMax;
            if (at.yMin < view.yMin) shift.y = view.yMin - at.yMin;
            else if (at.yMax > view.yMax) shift.y = view.yMax - at.yMax;
            Panel.anchoredPosition += shift;
        }

        /// <summary>
        /// Where a native HUD widget sits, in the panel's local units. A hidden widget counts only
        /// when <paramref name="includeHidden"/> is set.
        /// </summary>
        internal bool NativeBounds(Component native, out Rect bounds, bool includeHidden = false)
        {
            bounds = default;
            if (native == null || (!includeHidden && !native.gameObject.activeInHierarchy))
                return false;
            return Bounds(native.transform as RectTransform, out bounds);
        }

        private bool Bounds(RectTransform rect, out Rect bounds)
        {
            bounds = default;
            if (rect == null)
                return false;
            var corners = new Vector3[4];
            rect.GetWorldCorners(corners);
            Vector3 min = _root.InverseTransformPoint(corners[0]);
            Vector3 max = min;
            for (int i = 1; i < 4; i++)
            {
                Vector3 local = _root.InverseTransformPoint(corners[i]);
                min = Vector3.Min(min, local);
                max = Vector3.Max(max, local);
            }
            bounds = Rect.MinMaxRect(min.x, min.y, max.x, max.y);
            return true;
        }

        /// <summary>A screen height in pixels, from the bottom, as a local y of the panel.</summary>
        internal float ScreenToLocalY(float screenY)
        {
            RectTransformUtility.ScreenPointToLocalPointInRectangle(_root, new Vector2(0f, screenY), null, out Vector2 local);
            return local.y;
        }

        /// <summary>
        /// Moves the panel down below any of the given widgets that it overlaps, with a small gap.
        /// </summary>
        internal void AvoidVitals(Component[] natives)
        {
            Fit();
            if (!Bounds(Panel, out Rect own))
                return;
            float lowest = own.yMax;
            foreach (Component native in natives)
            {
                if (NativeBounds(native, out Rect widget) && widget.xMin < own.xMax && widget.xMax > own.xMin
                    && widget.yMin < lowest && widget.yMax > own.yMin)
                    lowest = Mathf.Min(lowest, widget.yMin - 8f);
            }
            if (lowest < own.yMax)
                Panel.anchoredPosition += new Vector2(0f, lowest - own.yMax);
        }
    }
}
