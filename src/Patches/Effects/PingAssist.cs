/*
 * Adds HUD helpers on top of the game's world pings for the local player, driven each frame from
 * LateUpdate. Pings that project on screen get a distance label, with height above the floor
 * beneath; off-screen pings get a rotated chevron at the screen edge; and up to three live pings
 * get dashed NavMesh path lines. Which helpers show depends on three skill checks. If none holds,
 * or there is no camera, active ping or HUD canvas, the panel is hidden and all path lines are
 * destroyed. Labels and arrows sit in grow-only pools reused by index, while path lines are kept
 * per ping and rerouted at most every 0.4 s.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using IncreaseHardMod.Localization;
using IncreaseHardMod.Skills;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;
using UnityEngine.UI;
using TMPro;

namespace IncreaseHardMod.Patches.Effects
{
    // Additive assistance layer that keeps the game's original, visible world pings untouched.
    internal sealed class PingAssist : MonoBehaviour
    {
        /// <summary>
        /// Screen-space panel that parents every label and arrow; it is rebuilt from scratch if it
        /// or any pooled element has been destroyed.
        /// </summary>
        private NativeHudPanel _panel;
        /// <summary>
        /// Distance labels for on-screen pings, reused by index; only the first labelCount entries
        /// are shown in a frame.
        /// </summary>
        private readonly List<TextMeshProUGUI> _labels = new List<TextMeshProUGUI>();
        /// <summary>
        /// This list and _arrowLabels grow together in PlaceArrow, so arrow i is always paired with
        /// caption i.
        /// </summary>
        private readonly List<RawImage> _arrows = new List<RawImage>();
        private readonly List<TextMeshProUGUI> _arrowLabels = new List<TextMeshProUGUI>();
        /// <summary>
        /// Cap on simultaneous path lines; UpdatePaths takes at most this many live pings from the
        /// end of the list.
        /// </summary>
        private const int MaxPaths = 3;
        /// <summary>
        /// One path line per ping; entries for pings that drop out of the selection are destroyed
        /// by ClearPaths.
        /// </summary>
        private readonly Dictionary<PingController.ActivePing, PathLine> _paths = new Dictionary<PingController.ActivePing, PathLine>();
        /// <summary>
        /// Textures and material are created lazily once and shared by every instance.
        /// </summary>
        private static Texture2D _chevron;
        private static Texture2D _dash;
        private static Material _pathMaterial;

        /// <summary>
        /// Per-ping route state: the rendered line and the Time.time after which the route may be
        /// recomputed.
        /// </summary>
        private sealed class PathLine
        {
            public LineRenderer Line;
            public float NextRoute;
        }

        /// <summary>
        /// LateUpdate runs after every Update, so the camera and ping positions for the frame are
        /// settled before projecting.
        /// </summary>
        private void LateUpdate()
        {
            bool range = SkillEffects.LocalHas("IHM_ST_PingRange");
            bool compass = SkillEffects.LocalHas("IHM_ST_PingCompass");
            bool path = SkillEffects.LocalHas("IHM_ST_PingPath");
            Camera camera = PingController.ActiveCamera();
            IReadOnlyList<PingController.ActivePing> active = PingController.Active;
            // Nothing to draw: the panel is hidden and every path line is destroyed, since a null
            // keep list removes all entries.
            if (camera == null || active.Count <= 0 || !(range || compass || path) ||
                HUDCanvas.instance == null)
            {
                HideAll();
                ClearPaths(null);
                return;
            }
            // Unity's == reports destroyed objects as null. A dead pooled element means the panel
            // and all pools are dropped and rebuilt instead of patched.
            if (_panel == null || HasDeadEntries())
            {
                if (_panel != null) Destroy(_panel.gameObject);
                _panel = null; _labels.Clear(); _arrows.Clear(); _arrowLabels.Clear();
                // If the panel cannot be created, nothing is drawn this frame and creation is
                // retried next frame.
                if (!BuildPanel()) return;
            }
            _panel.gameObject.SetActive(true);
            // The display rect serves both the on-screen test and the edge placement of arrows.
            Rect rect = HudProjection.DisplayRect(camera);
            Vector3 from = camera.transform.position;
            int labelCount = 0, arrowCount = 0;
            foreach (PingController.ActivePing ping in active)
            {
                // Expired pings still in the list are skipped without using a pool slot.
                if (ping == null || Time.time >= ping.Expire) continue;
                float distance = Vector3.Distance(from, ping.Pos);
                // text stays null without the range skill, so visible pings get no label and
                // arrows get no caption.
                string text = range ? DistanceText(ping, distance) : null;
                Vector3 screen = HudProjection.WorldToScreen(camera, ping.Pos);
                // Points at or behind the near plane can still land inside the rect, so both
                // checks are needed.
                bool visible = screen.z > camera.nearClipPlane && rect.Contains(screen);
                // A visible ping gets a label 34 px (scaled) below its projected point. An
                // off-screen ping gets an arrow only with the compass skill.
                if (visible && text != null) Place(Label(labelCount++, _labels, 20f), screen + Vector3.down * 34f * Scale(), text, ping);
                else if (!visible && compass) PlaceArrow(arrowCount++, camera, rect, screen, ping, text);
            }
            // Surplus pooled elements from earlier frames are hidden, not destroyed.
            for (int i = labelCount; i < _labels.Count; i++) _labels[i].gameObject.SetActive(false);
            for (int i = arrowCount; i < _arrows.Count; i++) { _arrows[i].gameObject.SetActive(false); _arrowLabels[i].gameObject.SetActive(false); }
            if (path) UpdatePaths(active);
            else ClearPaths(null);
        }

        private bool HasDeadEntries()
        {
            foreach (TextMeshProUGUI label in _labels) if (label == null) return true;
            foreach (RawImage arrow in _arrows) if (arrow == null) return true;
            foreach (TextMeshProUGUI label in _arrowLabels) if (label == null) return true;
            return false;
        }

        private static float Scale()
        {
            // Example: a 2160 px tall screen gives 2.0 and a 720 px one clamps up to 0.8, before
            // the configured marker scale multiplies it.
            return Mathf.Clamp(Screen.height / 1080f, 0.8f, 2.5f) * ModConfig.PingMarkerScale.Value;
        }

        private static string DistanceText(PingController.ActivePing ping, float distance)
        {
            bool ru = GameLanguage.Russian;
            string unit = ru ? "м" : "m";
            // Below 10 m one decimal is shown with invariant culture, so 7.24 becomes "7.2 m";
            // from 10 m whole metres are shown, so 12.6 becomes "13 m".
            string text = distance < 10f ? distance.ToString("0.0", CultureInfo.InvariantCulture) + " " + unit
                                         : Mathf.RoundToInt(distance) + " " + unit;
            // Enemy and player pings show distance only, with no height check.
            if (ping.Type == PingType.Enemy || ping.Type == PingType.Player) return text;
            RaycastHit hit;
            // Casts up to 60 m down against the game's vision-obstruction layers, ignoring
            // triggers, starting 0.05 m above the ping so a ping resting on a surface still hits
            // it.
            if (Physics.Raycast(ping.Pos + Vector3.up * 0.05f, Vector3.down, out hit, 60f,
                SemiFunc.LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore))
            {
                float height = ping.Pos.y - hit.point.y;
                // Example: a ping at y 3.2 over a hit at y 1.0 appends "  ·  2.2 m UP". Under 0.7
                // m, or with no hit, the plain distance stays.
                if (height >= 0.7f) text += "  ·  " + height.ToString("0.0", CultureInfo.InvariantCulture) + " " + unit + (ru ? " ВЫШЕ ПОЛА" : " UP");
            }
            return text;
        }

        private bool BuildPanel()
        {
            // The panel uses a 1920×1080 reference size and is then stretched below to fill its
            // parent.
            _panel = NativeHudPanel.Create("IHM_PingAssist", new Vector2(1920, 1080), Vector2.one * 0.5f,
                Vector2.zero, 0f);
            if (_panel == null) return false;
            // Canvases with a higher sortingOrder draw over those with lower values.
            _panel.GetComponent<Canvas>().sortingOrder = 36;
            _panel.Panel.anchorMin = Vector2.zero; _panel.Panel.anchorMax = Vector2.one;
            _panel.Panel.offsetMin = _panel.Panel.offsetMax = Vector2.zero;
            return true;
        }

        /// <summary>
        /// The pool grows on demand so index is always valid; entries are never removed, only
        /// hidden.
        /// </summary>
        private TextMeshProUGUI Label(int index, List<TextMeshProUGUI> pool, float size)
        {
            while (pool.Count <= index) pool.Add(NewLabel(size));
            return pool[index];
        }

        private TextMeshProUGUI NewLabel(float size)
        {
            TextMeshProUGUI label = _panel.Label("Ping distance", size, TextAlignmentOptions.Center);
            // Centre anchors make anchoredPosition an offset from the panel's centre.
            label.rectTransform.anchorMin = label.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
            label.rectTransform.sizeDelta = new Vector2(320f, 34f);
            return label;
        }

        private void Place(TextMeshProUGUI text, Vector3 screen, string value, PingController.ActivePing ping)
        {
            text.gameObject.SetActive(true);
            // Unchanged text is not reassigned, which avoids a TextMeshPro mesh rebuild every
            // frame.
            if (text.text != value) text.text = value;
            Vector2 local;
            // A null camera is the form this conversion uses for overlay canvases.
            RectTransformUtility.ScreenPointToLocalPointInRectangle(_panel.Panel, screen, null, out local);
            text.rectTransform.anchoredPosition = local;
            Color color = ping.Graphic != null ? ping.Graphic.color : Color.white;
            // The label is tinted 35% of the way from white toward the ping's graphic colour.
            text.color = Color.Lerp(Color.white, color, 0.35f);
            // Fades out over the ping's last 0.35 s; with 0.1 s left the alpha is about 0.29.
            text.alpha = Mathf.Clamp01((ping.Expire - Time.time) / 0.35f);
        }

        private void PlaceArrow(int index, Camera camera, Rect display, Vector3 screen, PingController.ActivePing ping, string text)
        {
            // Each arrow and its caption are created together on first need and then reused.
            while (_arrows.Count <= index)
            {
                GameObject item = new GameObject("Ping compass arrow", typeof(RectTransform), typeof(CanvasRenderer));
                item.transform.SetParent(_panel.Panel, false);
                RawImage image = item.AddComponent<RawImage>();
                image.texture = Chevron();
                image.raycastTarget = false;
                image.rectTransform.anchorMin = image.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
                _arrows.Add(image);
                _arrowLabels.Add(NewLabel(18f));
            }
            RawImage arrow = _arrows[index];
            Vector2 center = display.center;
            Vector2 direction = (Vector2)screen - center;
            // Behind the camera the projection is mirrored, so the direction is flipped to face
            // the ping's real side.
            if (screen.z < 0f) direction = -direction;
            // A ping projecting almost exactly on the centre has no usable direction, so the arrow
            // points down.
            if (direction.sqrMagnitude < 1f) direction = Vector2.down;
            direction.Normalize();
            float margin = 60f * Scale();
            Vector2 bounds = new Vector2(display.width * 0.5f - margin, display.height * 0.5f - margin);
            // Distance from the centre to the inset edge along the direction, taking the smaller
            // of the x and y ratios. Example at 1920×1080 and scale 1: bounds are (900, 480);
            // direction (0.8, 0.6) gives min(1125, 800) = 800, so the arrow sits on the horizontal
            // inset edge.
            float border = Mathf.Min(Mathf.Abs(bounds.x / Mathf.Max(0.0001f, Mathf.Abs(direction.x))),
                                     Mathf.Abs(bounds.y / Mathf.Max(0.0001f, Mathf.Abs(direction.y))));
            Vector2 position = center + direction * border;
            Vector2 local;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(_panel.Panel, position, null, out local);
            arrow.gameObject.SetActive(true);
            arrow.rectTransform.anchoredPosition = local;
            arrow.rectTransform.sizeDelta = Vector2.one * 44f;
            // The chevron texture points up, so 90° is taken off the direction angle.
            arrow.rectTransform.localRotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg - 90f);
            Color color = ping.Graphic != null ? ping.Graphic.color : Color.white;
            float fade = Mathf.Clamp01((ping.Expire - Time.time) / 0.35f);
            // The alpha pulses between 0.6 and 1.0 times the fade.
            float pulse = 0.8f + 0.2f * Mathf.Sin(Time.time * 6f);
            arrow.color = new Color(color.r, color.g, color.b, fade * pulse);
            TextMeshProUGUI arrowLabel = _arrowLabels[index];
            if (text == null) { arrowLabel.gameObject.SetActive(false); return; }
            // The caption sits 40 px (scaled) back toward the centre from the arrow.
            Place(arrowLabel, position - direction * 40f * Scale(), text, ping);
        }

        private static Texture2D Chevron()
        {
            if (_chevron != null) return _chevron;
            _chevron = new Texture2D(64, 64, TextureFormat.RGBA32, false) { name = "IHM Ping Chevron" };
            _chevron.wrapMode = TextureWrapMode.Clamp;
            _chevron.hideFlags = HideFlags.HideAndDontSave;
            Color[] pixels = new Color[64 * 64];
            for (int y = 0; y < 64; y++) for (int x = 0; x < 64; x++)
            {
                float u = (x + 0.5f) / 64f * 2f - 1f;
                float v = (y + 0.5f) / 64f * 2f - 1f;
                // Pixel centres are mapped to -1..1. Alpha is full where |u|·1.1 + v − 0.35 lies
                // within 0.22 of zero, an upward V, and ramps to zero over the next 0.06. It is
                // clipped below v = −0.75 and beyond |u| = 0.85.
                float distanceToV = Mathf.Abs(Mathf.Abs(u) * 1.1f + v - 0.35f);
                float alpha = Mathf.Clamp01((0.22f - distanceToV) / 0.06f) * (v > -0.75f ? 1f : 0f) * (Mathf.Abs(u) < 0.85f ? 1f : 0f);
                pixels[y * 64 + x] = new Color(1f, 1f, 1f, alpha);
            }
            _chevron.SetPixels(pixels);
            // Uploads the pixels and marks the texture no longer readable, freeing the CPU copy.
            _chevron.Apply(false, true);
            return _chevron;
        }

        private void UpdatePaths(IReadOnlyList<PingController.ActivePing> pings)
        {
            List<PingController.ActivePing> selected = new List<PingController.ActivePing>();
            // Walks the list from the end, so the last live entries in list order, up to MaxPaths,
            // get paths.
            for (int i = pings.Count - 1; i >= 0 && selected.Count < MaxPaths; i--)
                if (pings[i] != null && Time.time < pings[i].Expire) selected.Add(pings[i]);
            // Lines for pings no longer selected are destroyed before any new ones are made.
            ClearPaths(selected);
            PlayerAvatar avatar = SemiFunc.PlayerAvatarLocal();
            // Without a usable local avatar every line is removed; an empty keep list matches
            // nothing.
            if (avatar == null || avatar.isDisabled) { ClearPaths(new List<PingController.ActivePing>()); return; }
            foreach (PingController.ActivePing ping in selected)
            {
                PathLine item;
                if (!_paths.TryGetValue(ping, out item)) _paths[ping] = item = new PathLine { Line = NewLine() };
                Color color = ping.Graphic != null ? ping.Graphic.color : Color.white;
                // Path lines fade over the ping's last 0.5 s, slower than the HUD labels.
                float fade = Mathf.Clamp01((ping.Expire - Time.time) / 0.5f);
                item.Line.startColor = item.Line.endColor = new Color(color.r, color.g, color.b, 0.85f * fade);
                // Colour updates every frame, but NavMesh routing is throttled to once per 0.4 s
                // per line.
                if (Time.time >= item.NextRoute)
                {
                    item.NextRoute = Time.time + 0.4f;
                    Route(item.Line, avatar.transform.position, ping.Pos);
                }
            }
            // Scrolling the shared material's offset moves the dashes on every line together.
            if (_pathMaterial != null)
                _pathMaterial.mainTextureOffset = new Vector2(-Time.time * 1.6f, 0f);
        }

        private static void Route(LineRenderer line, Vector3 from, Vector3 to)
        {
            NavMeshPath result = new NavMeshPath();
            NavMeshHit start, endHit;
            // Start and end are snapped onto the NavMesh within 2.5 m and 4 m. Any failure, or a
            // route under two corners, empties the line.
            if (!NavMesh.SamplePosition(from, out start, 2.5f, NavMesh.AllAreas) ||
                !NavMesh.SamplePosition(to, out endHit, 4f, NavMesh.AllAreas) ||
                !NavMesh.CalculatePath(start.position, endHit.position, NavMesh.AllAreas, result) ||
                result.corners.Length < 2)
            { line.positionCount = 0; return; }
            List<Vector3> points = new List<Vector3>();
            for (int i = 0; i < result.corners.Length; i++)
            {
                if (i == 0) { points.Add(result.corners[0] + Vector3.up * 0.12f); continue; }
                Vector3 previous = result.corners[i - 1], next = result.corners[i];
                // Each segment is split into pieces of at most 1.5 m and every point is resnapped
                // within 1 m, so the line follows the floor. Example: a 4 m segment gives 3 steps
                // of about 1.33 m.
                int steps = Mathf.Max(1, Mathf.CeilToInt(Vector3.Distance(previous, next) / 1.5f));
                for (int step = 1; step <= steps; step++)
                {
                    Vector3 point = Vector3.Lerp(previous, next, step / (float)steps);
                    NavMeshHit hit;
                    if (NavMesh.SamplePosition(point, out hit, 1f, NavMesh.AllAreas)) point = hit.position;
                    // Every point is lifted 0.12 m above the NavMesh surface.
                    points.Add(point + Vector3.up * 0.12f);
                }
            }
            line.positionCount = points.Count;
            line.SetPositions(points.ToArray());
        }

        private LineRenderer NewLine()
        {
            GameObject itemObj = new GameObject("IHM Ping Path");
            LineRenderer line = itemObj.AddComponent<LineRenderer>();
            if (_pathMaterial == null)
            {
                // Repeat wrapping is needed for the tiled, scrolling dash texture.
                _pathMaterial = new Material(Shader.Find("Sprites/Default")) { name = "IHM Ping Path", mainTexture = Dash(), hideFlags = HideFlags.HideAndDontSave };
                _pathMaterial.mainTexture.wrapMode = TextureWrapMode.Repeat;
            }
            line.sharedMaterial = _pathMaterial;
            // Tile mode repeats the texture along the line's world length instead of stretching it
            // once.
            line.textureMode = LineTextureMode.Tile;
            line.widthMultiplier = 0.09f;
            line.numCornerVertices = 2;
            // View alignment turns the line's width toward the camera.
            line.alignment = LineAlignment.View;
            line.shadowCastingMode = ShadowCastingMode.Off;
            line.receiveShadows = false;
            line.positionCount = 0;
            return line;
        }

        private static Texture2D Dash()
        {
            if (_dash != null) return _dash;
            _dash = new Texture2D(64, 16, TextureFormat.RGBA32, false) { name = "IHM Ping Dash" };
            _dash.wrapMode = TextureWrapMode.Repeat;
            _dash.hideFlags = HideFlags.HideAndDontSave;
            Color[] pixels = new Color[64 * 16];
            for (int y = 0; y < 16; y++)
            {
                // taper is near 1 at the middle row and near 0 at the edge rows. After ×1.6 and
                // SmoothStep the core is solid and the sides soft; taper of 0.625 or more gives
                // full alpha.
                float taper = 1f - Mathf.Abs((y + 0.5f) / 16f * 2f - 1f);
                for (int x = 0; x < 64; x++)
                {
                    // Columns 0–38 are opaque and 39–63 empty, about a 60/40 dash-to-gap split.
                    float dash = x < 38.4f ? 1f : 0f;
                    pixels[y * 64 + x] = new Color(1f, 1f, 1f, dash * Mathf.SmoothStep(0f, 1f, taper * 1.6f));
                }
            }
            _dash.SetPixels(pixels);
            _dash.Apply(false, true);
            return _dash;
        }

        /// <summary>
        /// A null keep list removes every entry. Keys are collected first because the dictionary
        /// cannot change while it is being enumerated.
        /// </summary>
        private void ClearPaths(List<PingController.ActivePing> keep)
        {
            if (_paths.Count == 0) return;
            List<PingController.ActivePing> remove = new List<PingController.ActivePing>();
            foreach (KeyValuePair<PingController.ActivePing, PathLine> pair in _paths)
                if (keep == null || !keep.Contains(pair.Key)) remove.Add(pair.Key);
            foreach (PingController.ActivePing key in remove)
            {
                // The line's object may already have been destroyed elsewhere, which Unity reports
                // as null.
                if (_paths[key].Line != null) Destroy(_paths[key].Line.gameObject);
                _paths.Remove(key);
            }
        }

        private void HideAll()
        {
            // Only the panel is hidden; the pools and their elements survive for reuse.
            if (_panel != null) _panel.gameObject.SetActive(false);
        }

        private void OnDestroy()
        {
            // Path lines are created without a parent, so they are not destroyed with this
            // component and must be removed here.
            ClearPaths(null);
            if (_panel != null) Destroy(_panel.gameObject);
        }
    }
}
