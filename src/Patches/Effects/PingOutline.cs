/*
 * Each frame, LateUpdate either projects the target's visible mesh bounds to a clamped screen
 * rectangle or, with no such meshes, places a fixed-size point marker at a screen point; it then
 * sizes this graphic to that rectangle and marks the mesh dirty so that OnPopulateMesh rebuilds
 * every line as thin quads. On the silhouette path, CaptureMask renders a mask cropped to the
 * rectangle, at most every 0.1 s of unscaled time and only while no readback is pending.
 * BuildContour and Trace turn the read-back pixels into grid-aligned runs in _contour, which
 * OnPopulateMesh scales from mask pixels to the rectangle's size. Reticle images and a callout
 * icon are siblings under the same canvas root and are positioned by LateUpdate, so Close takes
 * them all down by destroying that root. The mask material and the whitened reticle textures are
 * static and shared by all pings.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using IncreaseHardMod.Upgrades;
using IncreaseHardMod.Visuals;

namespace IncreaseHardMod.Patches.Effects;

// A ping's on-screen marker. Over an object it draws the object's own silhouette: the target's
// visible meshes are rendered in solid white into an offscreen mask, read back (asynchronously
// where the GPU supports it), and the mask's edge transitions become short contour segments.
// Without visible meshes it draws a ring around the ping point; an arrow above marks either.
internal sealed class PingOutline : MaskableGraphic
{
    // When the traced contour holds more runs than this, the mask is halved and traced again.
    private const int MaxContourEdges = 2600;

    /// <summary>
    /// The grabbed object whose renderers were collected in Create; HadTarget records that one was
    /// given, so TargetGone can tell a destroyed object, which compares equal to null, apart from a
    /// ping that never had one.
    /// </summary>
    internal PhysGrabObject target;
    internal bool HadTarget;
    internal PlayerAvatar PlayerTarget;
    private bool _hadPlayer;
    /// <summary>
    /// Filtered in Create to drop renderers that Decoration.Is accepts; null for player and plain
    /// point pings, which keeps those on the point-marker path.
    /// </summary>
    private Renderer[] _renderers;
    private Vector3 _point;
    /// <summary>
    /// Absolute Time.time at which LateUpdate closes the ping; the last 0.35 s before it also drive
    /// the fade-out.
    /// </summary>
    private float _until;
    private Color _tint;
    private GameObject _root;
    /// <summary>
    /// Size of the projected rectangle in screen pixels, the space in which contour runs, ring,
    /// arrow and callout are laid out.
    /// </summary>
    private Vector2 _objectSize;
    private bool _pointMarker;
    /// <summary>
    /// True from an async readback request until its callback; while set, no new capture starts, so
    /// only one request is in flight.
    /// </summary>
    private bool _pending;
    private bool _synchronousFallback;
    private bool _arrowOnly;
    private float _refreshAt;
    /// <summary>
    /// Set on each capture: on a side where the rectangle touches the display edge, Trace leaves
    /// out the mask's border line.
    /// </summary>
    private bool _clipLeft;
    private bool _clipRight;
    private bool _clipTop;
    private bool _clipBottom;
    /// <summary>
    /// Size of the mask that was last traced, after any halving; contour coordinates are in these
    /// units.
    /// </summary>
    private int _maskWidth;
    private int _maskHeight;
    private RenderTexture _mask;
    private Texture2D _readback;
    private static Material _maskMaterial;
    private PingBeacon _beacon;
    private RawImage _reticleOuter;
    private RawImage _reticleInner;
    /// <summary>
    /// Creation time; it drives the reticle's landing ease, its spin and the inner ring's pulse.
    /// </summary>
    private float _born;
    private RawImage _calloutIcon;
    /// <summary>
    /// Box in coordinates relative to rectangle.min; a zero width means Callout draws nothing.
    /// </summary>
    private Rect _calloutBox;
    private Vector2 _calloutDot;
    private bool _calloutLeft;
    private bool _noContour;
    private bool _noArrow;
    private bool _calloutSquare;

    /// Set when the target dies and stops drawing of its own accord.
    internal bool TargetGone => (HadTarget && target == null) || (_hadPlayer && PlayerTarget == null);

    /// <summary>
    /// Builds a dedicated overlay canvas with one child that carries this graphic; the caller gives
    /// the world point, the tint and a lifetime in seconds.
    /// </summary>
    internal static PingOutline Create(PhysGrabObject target, Vector3 point, Color tint, float duration)
    {
        // Its own canvas at the top of the sort order.
        var rootObject = new GameObject("IHM_PingFrameCanvas", typeof(RectTransform), typeof(Canvas));
        var screenCanvas = rootObject.GetComponent<Canvas>();
        screenCanvas.renderMode = RenderMode.ScreenSpaceOverlay;
        screenCanvas.sortingOrder = 35;
        // Snap the ping to whole pixels so its edges don't crawl against the background
        // between frames.
        screenCanvas.pixelPerfect = true;
        var frameObject = new GameObject("Frame", typeof(RectTransform), typeof(CanvasRenderer));
        frameObject.transform.SetParent(rootObject.transform, false);
        var outline = frameObject.AddComponent<PingOutline>();
        outline._root = rootObject;
        outline.target = target;
        outline.HadTarget = target != null;
        // Inactive children are included, so renderers that become active later are already
        // listed; whether each renderer is visible is checked every frame.
        outline._renderers = target == null ? null : Array.FindAll(target.GetComponentsInChildren<Renderer>(true),
            renderer => !Decoration.Is(renderer));
        outline._point = point;
        outline._tint = tint;
        outline._until = Time.time + duration;
        outline._born = Time.time;
        // The marker never takes pointer hits and ignores UI masks.
        outline.raycastTarget = false;
        outline.maskable = false;
        // The transform positions the mesh itself: origin at its own corner, world units.
        outline.rectTransform.anchorMin = outline.rectTransform.anchorMax = outline.rectTransform.pivot = Vector2.zero;
        return outline;
    }

    /// Ping of a player; closes when that player goes away.
    internal static PingOutline CreatePlayer(PlayerAvatar player, Vector3 point, Color tint, float duration)
    {
        // With a null target there are no renderers, so this ping is always a point marker, and
        // its position comes from WingedCirclet.MarkerPoint while the player exists.
        var outline = Create(null, point, tint, duration);
        outline.PlayerTarget = player;
        outline._hadPlayer = true;
        // A player ping draws only the arrow, no ring or silhouette contour.
        outline._arrowOnly = true;
        return outline;
    }

    /// Fade out and remove, whoever hangs up first (timer or target death).
    internal void Close()
    {
        // The beacon is closed through its own Close call, apart from the canvas root.
        if (_beacon != null) _beacon.Close();
        // Deactivating first hides everything this frame, because Destroy only takes effect at the
        // end of the frame; destroying the root also destroys the frame, reticle and callout
        // children.
        if (_root != null) { _root.SetActive(false); Destroy(_root); }
    }

    /// <summary>
    /// With a beacon attached, a point marker draws only its arrow (see arrowOnly in
    /// OnPopulateMesh).
    /// </summary>
    internal void AttachBeacon(float duration)
    {
        _beacon = PingBeacon.Create(_point, duration);
    }

    internal void AttachBeacon(float duration, Color tint)
    {
        _beacon = PingBeacon.Create(_point, duration, tint, false);
    }

    /// Swap the fine contour for two tinted reticle rings around the target.
    internal void UseReticle(Color tint)
    {
        // Once _reticleOuter is non-null, HasReticle holds: LateUpdate stops capturing masks and
        // OnPopulateMesh draws only a callout box. If the outer texture fails to load,
        // ReticleImage returns null and the ping keeps its contour.
        _reticleTint = tint;
        _reticleOuter = ReticleImage("ping_reticle_outer.png");
        _reticleInner = ReticleImage("ping_reticle_inner.png");
    }

    /// The reticle art is tinted, but the source pictures are red, so their palette is folded to
    /// luminance before that tint — without this a caller tint multiplies in the red channel.
    /// `.white` siblings are built once and cached.
    private static readonly System.Collections.Generic.Dictionary<string, Texture2D> WhiteReticles =
        new System.Collections.Generic.Dictionary<string, Texture2D>();

    /// <summary>
    /// The cached entry is checked against null as well, so a texture that was destroyed gets
    /// rebuilt.
    /// </summary>
    private static Texture2D WhiteReticle(string name)
    {
        if (WhiteReticles.TryGetValue(name, out var cached) && cached != null) return cached;
        var source = UpgradeIcons.LoadTexture(name);
        // A missing source is returned uncached, so a later call tries to load it again.
        if (source == null) return null;
        var result = source;
        try
        {
            // GetPixels32 throws on textures that are not CPU-readable; the catch below handles
            // that.
            var pixels = source.GetPixels32();
            for (var index = 0; index < pixels.Length; index++)
            {
                var pixel = pixels[index];
                // The brightest channel becomes grey and alpha is kept: (255,0,0,255) becomes
                // opaque white, and (200,40,10,128) becomes (200,200,200,128), so the later tint
                // multiplies evenly.
                var luminance = (byte)Mathf.Max(pixel.r, Mathf.Max(pixel.g, pixel.b));
                pixels[index] = new Color32(luminance, luminance, luminance, pixel.a);
            }
            // The copy keeps mipmaps, and HideAndDontSave keeps it out of scene saving and
            // unused-asset unloading.
            result = new Texture2D(source.width, source.height, TextureFormat.RGBA32, true)
            { name = source.name + " (white)", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, hideFlags = HideFlags.HideAndDontSave };
            result.SetPixels32(pixels);
            result.Apply(updateMipmaps: true, makeNoLongerReadable: false);
        }
        catch (Exception ex)
        {
            // Non-readable sources can't be folded; those keep their red art.
            Plugin.Log.LogWarning($"[Ping] Reticle recolour unavailable ({ex.Message}); using the red art.");
            result = source;
        }
        // A failed fold caches the red source too, so the conversion is not tried again for that
        // name.
        WhiteReticles[name] = result;
        return result;
    }

    private bool HasReticle => _reticleOuter != null;

    /// Draw the marker without the silhouette contour.
    internal void HideContour() { _noContour = true; }
    /// <summary>
    /// Hides the arrow as well as the contour; since a point marker's ring is drawn only when the
    /// arrow is allowed, and Callout skips point markers, such a ping draws nothing from this
    /// graphic.
    /// </summary>
    internal void HideMarker() { _noContour = true; _noArrow = true; }

    /// Badge the marker with the weapon's icon; the silhouette contour is optional.
    internal void UseWeaponCallout(WeaponKind kind, bool contour = true)
    {
        // The weapon badge is the wide, non-square callout box.
        _noContour = !contour;
        AddCalloutIcon(PingWeaponIcons.Get(kind));
    }

    /// Badge the marker with the monster's icon, tinted.
    internal void UseMonsterIcon(EnemyParent monster, Color tint, string name)
    {
        _calloutSquare = true;
        _calloutTint = tint;
        // A prepared icon looked up by name wins; otherwise the monster's own icon is asked for.
        var icon = MonsterIcons.GetPrepared(name) ?? MonsterIcons.Get(monster);
        if (icon != null) AddCalloutIcon(icon);
        else _iconMonster = monster; // icon not ready yet — retried in RetryMonsterIcon
    }

    /// A monster whose icon was not ready yet; the badge is retried every 0.5s.
    private EnemyParent _iconMonster;
    private float _iconRetryAt;

    /// <summary>
    /// Throttled on unscaled time, so it keeps retrying while time is scaled to zero; it stops once
    /// an icon exists or the monster is cleared.
    /// </summary>
    private void RetryMonsterIcon()
    {
        if (_iconMonster == null || _calloutIcon != null || Time.unscaledTime < _iconRetryAt) return;
        _iconRetryAt = Time.unscaledTime + 0.5f;
        var icon = MonsterIcons.Get(_iconMonster);
        if (icon == null) return;
        AddCalloutIcon(icon);
        _iconMonster = null;
    }

    /// <summary>
    /// The icon is parented to the canvas root rather than the frame, and is anchored at the root's
    /// lower-left corner so its anchoredPosition uses the same coordinates as the rectangle; it
    /// stays invisible until PlaceCallout gives it an alpha.
    /// </summary>
    private void AddCalloutIcon(Texture texture)
    {
        var root = new GameObject("Callout Icon", typeof(RectTransform), typeof(CanvasRenderer));
        root.transform.SetParent(_root.transform, false);
        _calloutIcon = root.AddComponent<RawImage>();
        _calloutIcon.texture = texture;
        _calloutIcon.raycastTarget = false;
        _calloutIcon.maskable = false;
        _calloutIcon.rectTransform.anchorMin = _calloutIcon.rectTransform.anchorMax = Vector2.zero;
        _calloutIcon.rectTransform.pivot = new Vector2(0.5f, 0.5f);
        _calloutIcon.canvasRenderer.SetAlpha(0f);
    }

    /// <summary>
    /// Called from LateUpdate after PlaceReticle, so the inner ring's size is already current for
    /// this frame.
    /// </summary>
    private void PlaceCallout(Camera camera, Rect rectangle, float alpha)
    {
        if (_calloutIcon == null) return;
        // A point marker shows the icon only inside a reticle.
        if (_pointMarker && (!_calloutSquare || !HasReticle))
        {
            _calloutIcon.canvasRenderer.SetAlpha(0f);
            return;
        }
        var scale = MarkerScale();
        Vector2 box;
        float gap;
        if (_calloutSquare && HasReticle)
        {
            // Inside the reticle the icon sits centred, with no callout box.
            _calloutBox = default;
            var iconRect = _calloutIcon.rectTransform;
            // The icon fills 62% of the inner ring; 60 scaled units stand in when the inner image
            // failed to load.
            var ringSize = _reticleInner != null ? _reticleInner.rectTransform.sizeDelta.x : 60f * scale;
            iconRect.anchoredPosition = rectangle.center;
            iconRect.sizeDelta = Vector2.one * ringSize * 0.62f;
            _calloutIcon.color = _calloutTint;
            _calloutIcon.canvasRenderer.SetAlpha(alpha * 0.95f);
            return;
        }
        // Square badges use 76x76 and wide ones 118x60, both times MarkerScale, with a 46-unit gap
        // from the rectangle.
        box = (_calloutSquare ? new Vector2(76f, 76f) : new Vector2(118f, 60f)) * scale;
        gap = 46f * scale;
        var display = HudProjection.DisplayRect(camera);
        // The box flips to the left only if it would overrun the right display edge (8 px margin)
        // and there is room on the left. With scale 0.7 (box 82.6, gap 32.2) and a rectangle
        // ending at 1800 on a 1920-wide display, 1800+32.2+82.6 = 1914.8 > 1912, so it goes left
        // if xMin exceeds 122.8.
        _calloutLeft = rectangle.xMax + gap + box.x > display.xMax - 8f && rectangle.xMin - gap - box.x > display.xMin + 8f;
        var x = _calloutLeft ? -gap - box.x : rectangle.width + gap;
        // Puts the box near the rectangle's vertical middle, clamped between absolute screen y 8
        // and 8 px below the display top.
        var y = Mathf.Clamp(rectangle.height * 0.5f - box.y * 0.2f, -rectangle.yMin + 8f, display.yMax - rectangle.yMin - box.y - 8f);
        _calloutBox = new Rect(x, y, box.x, box.y);
        // Anchor of the leader line on the target, at 30% or 70% of its width (the side facing the
        // box) and 40% of its height.
        _calloutDot = new Vector2(rectangle.width * (_calloutLeft ? 0.3f : 0.7f), rectangle.height * 0.4f);
        var rect = _calloutIcon.rectTransform;
        rect.anchoredPosition = rectangle.min + _calloutBox.center;
        rect.sizeDelta = _calloutSquare ? new Vector2(box.y * 0.8f, box.y * 0.8f) : new Vector2(box.x * 0.72f, box.x * 0.72f * 0.5f);
        _calloutIcon.color = _calloutTint;
        _calloutIcon.canvasRenderer.SetAlpha(alpha);
    }

    /// <summary>
    /// Draws the box as a six-sided outline with the top-right and bottom-left corners cut at 28%
    /// of its height, a leader from the dot to the box's near side, and the dot itself.
    /// </summary>
    private void Callout(VertexHelper vh, Color tint, float width)
    {
        // Skipped for point markers and when PlaceCallout cleared the box for the reticle layout.
        if (_calloutIcon == null || _pointMarker || _calloutBox.width <= 0f) return;
        var r = _calloutBox;
        var chamfer = r.height * 0.28f;
        var points = new[]
        {
            new Vector2(r.xMin, r.yMin + chamfer), new Vector2(r.xMin, r.yMax),
            new Vector2(r.xMax - chamfer, r.yMax), new Vector2(r.xMax, r.yMax - chamfer),
            new Vector2(r.xMax, r.yMin), new Vector2(r.xMin + chamfer, r.yMin)
        };
        for (var index = 0; index < points.Length; index++) Segment(vh, points[index], points[(index + 1) % points.Length], width, tint);
        // The leader meets the box's near side 15% of its height below the centre.
        var middle = new Vector2(_calloutLeft ? r.xMax : r.xMin, r.center.y - r.height * 0.15f);
        Segment(vh, _calloutDot, middle, width, tint);
        var dotWidth = 3.5f + width * 0.5f;
        // The dot is a segment as long as it is wide, so it is a square: with width 2, dotWidth is
        // 4.5 and the square is 9x9.
        Segment(vh, _calloutDot - new Vector2(dotWidth, 0f), _calloutDot + new Vector2(dotWidth, 0f), dotWidth * 2f, tint);
    }

    /// <summary>
    /// When the texture cannot be loaded, the new object is destroyed and null is returned, so
    /// callers skip that ring.
    /// </summary>
    private RawImage ReticleImage(string texture)
    {
        var root = new GameObject("Reticle", typeof(RectTransform), typeof(CanvasRenderer));
        root.transform.SetParent(_root.transform, false);
        var image = root.AddComponent<RawImage>();
        image.texture = WhiteReticle(texture);
        image.raycastTarget = false;
        image.maskable = false;
        image.rectTransform.anchorMin = image.rectTransform.anchorMax = Vector2.zero;
        image.rectTransform.pivot = new Vector2(0.5f, 0.5f);
        if (image.texture == null) { Destroy(root); return null; }
        return image;
    }

    /// <summary>
    /// Hiding only zeroes alphas; the objects stay alive, and the next visible frame sets the
    /// alphas again.
    /// </summary>
    private void Hide()
    {
        this.canvasRenderer.SetAlpha(0f);
        if (_reticleOuter != null) _reticleOuter.canvasRenderer.SetAlpha(0f);
        if (_reticleInner != null) _reticleInner.canvasRenderer.SetAlpha(0f);
        if (_calloutIcon != null) _calloutIcon.canvasRenderer.SetAlpha(0f);
    }

    /// <summary>
    /// Scales with screen height relative to 1080 within 0.8 to 2.5, then by the config value and
    /// 0.7: at 1440 rows and config 1 the result is 1.333 x 0.7 = 0.933, and at 720 rows it is 0.8
    /// x 0.7 = 0.56.
    /// </summary>
    private static float MarkerScale() => Mathf.Clamp(Screen.height / 1080f, 0.8f, 2.5f) * ModConfig.PingMarkerScale.Value * 0.7f;

    private void PlaceReticle(Rect rectangle, float alpha)
    {
        var age = Time.time - _born;
        // Eases from 0 to 1 over the first 0.25 s; the rings start 1.45 times larger and fade in
        // as they shrink to size.
        var landing = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(age / 0.25f));
        var scale = MarkerScale();
        var ringSize = 64f * scale;
        // The ring covers the rectangle's larger side plus 5%, kept between 64 and 115.2 scaled
        // units: at scale 0.7 a 200x100 rectangle gives 210, which is clamped to 80.64.
        var size = Mathf.Clamp(Mathf.Max(rectangle.width, rectangle.height) * 1.05f, ringSize, ringSize * 1.8f);
        size *= Mathf.Lerp(1.45f, 1f, landing);
        // The inner ring, at 68% of the outer, pulses by 1.5% at 4 radians per second of age.
        var breath = 1f + Mathf.Sin(age * 4f) * 0.015f;
        foreach (var ring in new[] { _reticleOuter, _reticleInner })
        {
            if (ring == null) continue;
            ring.rectTransform.anchoredPosition = rectangle.center;
            ring.rectTransform.sizeDelta = Vector2.one * size * (ring == _reticleInner ? 0.68f * breath : 1f);
            ring.color = _reticleTint;
            ring.canvasRenderer.SetAlpha(alpha * landing);
        }
        // Only the outer ring turns, by -40 degrees per second of age.
        if (_reticleOuter != null) _reticleOuter.rectTransform.localRotation = Quaternion.Euler(0f, 0f, -age * 40f);
    }

    private void LateUpdate()
    {
        // Closing comes first, so an expired ping or one whose target is gone never lays out
        // again.
        if (Time.time >= _until || TargetGone) { Close(); return; }
        var camera = PingController.ActiveCamera();
        // Without a camera the ping hides but its timer keeps running.
        if (camera == null) { Hide(); return; }

        // Bounds of the target's visible meshes; without any, the ping is a point marker.
        Bounds bounds = default;
        var seen = false;
        // Uses the same renderer filter as CaptureMask, so the bounds match what the mask draws.
        if (_renderers != null)
            foreach (var renderer in _renderers)
                if (renderer != null && renderer.enabled && !renderer.forceRenderingOff
                    && renderer.gameObject.activeInHierarchy && (renderer is MeshRenderer || renderer is SkinnedMeshRenderer))
                    if (!seen) { bounds = renderer.bounds; seen = true; }
                    else bounds.Encapsulate(renderer.bounds);
        // Recomputed every frame: if all of a target's meshes turn invisible, the ping switches to
        // the ring marker.
        _pointMarker = !seen;
        Rect rectangle;
        if (seen)
        {
            if (!ProjectBounds(camera, bounds, out rectangle)) { Hide(); return; }
            // No capture when a reticle is shown, the contour is hidden, a readback is pending, or
            // less than 0.1 s has passed since the last one.
            if (!HasReticle && !_noContour && !_pending && Time.unscaledTime >= _refreshAt)
            {
                _refreshAt = Time.unscaledTime + 0.1f; // the contour follows a silhouette that moves and turns
                CaptureMask(camera, rectangle, synchronous: false);
            }
        }
        else
        {
            // Position comes from the live target's centre, else from the player's marker point,
            // else from the stored ping point.
            var screenPoint = HudProjection.WorldToScreen(
                camera,
                target != null ? target.centerPoint : PlayerTarget != null ? WingedCirclet.MarkerPoint(PlayerTarget) : _point);
            // A point behind the near plane or off the display hides the marker.
            if (screenPoint.z <= camera.nearClipPlane || !HudProjection.DisplayRect(camera).Contains(screenPoint)) { Hide(); return; }
            // Cached for OnPopulateMesh and Arrow, which apply it only to point markers, the only
            // case that updates it.
            _markerScale = MarkerScale();
            var markerSize = new Vector2(96f, 44f) * _markerScale;
            rectangle = new Rect((Vector2)screenPoint - markerSize * 0.5f, markerSize);
        }
        // Room above the rectangle for the arrow.
        _objectSize = rectangle.size;
        this.rectTransform.anchoredPosition = rectangle.min;
        // The extra 44 units above hold the arrow; they are scaled only for point markers.
        this.rectTransform.sizeDelta = rectangle.size + new Vector2(0f, 44f * (_pointMarker ? _markerScale : 1f));
        this.color = _tint;
        // Fades over the last 0.35 s: with 0.175 s left, alpha is 0.5.
        var alpha = Mathf.Clamp01((_until - Time.time) / 0.35f);
        this.canvasRenderer.SetAlpha(alpha);
        if (HasReticle) PlaceReticle(rectangle, alpha);
        RetryMonsterIcon();
        PlaceCallout(camera, rectangle, alpha);
        // The layout moves every frame, so the mesh is rebuilt every frame.
        SetVerticesDirty();
    }

    /// Render the target's meshes in white into the mask, cropped to the rectangle, and read
    /// the mask back to trace the contour.
    internal void CaptureMask(Camera camera, Rect rectangle, bool synchronous = false)
    {
        // Nothing to draw for a pending request, a ping without renderers, or a rectangle under
        // one pixel on a side.
        if (_pending || _renderers == null || rectangle.width < 1f || rectangle.height < 1f) return;
        if (_maskMaterial == null)
        {
            // Built once for all pings, with a white colour and texture; the white emission on the
            // Standard fallback keeps lighting from darkening the mask.
            var shader = Shader.Find("Unlit/Color") ?? Shader.Find("Standard");
            if (shader == null) return;
            _maskMaterial = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
            _maskMaterial.SetColor("_Color", Color.white);
            if (_maskMaterial.HasProperty("_MainTex")) _maskMaterial.SetTexture("_MainTex", Texture2D.whiteTexture);
            if (_maskMaterial.HasProperty("_EmissionColor"))
            {
                _maskMaterial.SetColor("_EmissionColor", Color.white);
                _maskMaterial.EnableKeyword("_EMISSION");
            }
        }
        // The mask matches the rectangle in pixels, clamped to 16..512 per side, so larger targets
        // are traced at lower resolution and scaled back up when drawn.
        var width = Mathf.Clamp(Mathf.CeilToInt(rectangle.width), 16, 512);
        var height = Mathf.Clamp(Mathf.CeilToInt(rectangle.height), 16, 512);
        if (_mask == null || _mask.width != width || _mask.height != height)
        {
            if (_mask != null) { _mask.Release(); Destroy(_mask); }
            // The depth buffer lets overlapping meshes resolve properly, and point filtering keeps
            // mask pixels hard.
            _mask = new RenderTexture(width, height, 24, RenderTextureFormat.ARGB32) { name = "Ping silhouette mask", filterMode = FilterMode.Point };
            _mask.Create();
        }
        // Edges where the rectangle was clipped to the display are not part of the silhouette.
        var display = HudProjection.DisplayRect(camera);
        // The 0.5 px tolerance catches sides that ProjectBounds clamped exactly onto the display
        // edge.
        _clipLeft = rectangle.xMin <= display.xMin + 0.5f;
        _clipRight = rectangle.xMax >= display.xMax - 0.5f;
        _clipBottom = rectangle.yMin <= display.yMin + 0.5f;
        _clipTop = rectangle.yMax >= display.yMax - 0.5f;
        // A scale and offset applied after projection stretch the rectangle over the whole
        // viewport. On a 1920-wide display with a 480-wide rectangle centred at x=480: m00 = 4 and
        // m03 = (960-480)*2/480 = 2, so the rectangle's centre at clip x -0.5 maps to 0 and its
        // right edge at -0.25 maps to 1.
        var crop = Matrix4x4.identity;
        crop.m00 = display.width / rectangle.width;
        crop.m11 = display.height / rectangle.height;
        crop.m03 = (display.center.x - rectangle.center.x) * 2f / rectangle.width;
        crop.m13 = (display.center.y - rectangle.center.y) * 2f / rectangle.height;
        var commands = new CommandBuffer { name = "Ping silhouette" };
        commands.SetRenderTarget(_mask);
        commands.SetViewport(new Rect(0f, 0f, width, height));
        commands.ClearRenderTarget(true, true, Color.clear);
        // The camera's own view is kept; GL.GetGPUProjectionMatrix converts the cropped projection
        // to the graphics API's convention.
        commands.SetViewProjectionMatrices(camera.worldToCameraMatrix, GL.GetGPUProjectionMatrix(crop * camera.projectionMatrix, false));
        foreach (var renderer in _renderers)
            if (renderer != null && renderer.enabled && !renderer.forceRenderingOff && renderer.gameObject.activeInHierarchy
                && (renderer is MeshRenderer || renderer is SkinnedMeshRenderer))
                for (var submesh = 0; submesh < renderer.sharedMaterials.Length; submesh++)
                    commands.DrawRenderer(renderer, _maskMaterial, submesh, 0);
        // The buffer runs now rather than at camera render time, so the mask is ready to read
        // back.
        Graphics.ExecuteCommandBuffer(commands);
        commands.Release();
        // The async path is used when the GPU supports it, the caller allowed it and no earlier
        // request has failed.
        if (!synchronous && !_synchronousFallback && SystemInfo.supportsAsyncGPUReadback)
        {
            _pending = true;
            AsyncGPUReadback.Request(_mask, 0, TextureFormat.RGBA32, request =>
            {
                // The Unity null check catches a ping destroyed before its readback arrived.
                if (this == null) return;
                _pending = false;
                // A failed request switches this ping to the synchronous path for good.
                if (request.hasError) { _synchronousFallback = true; return; }
                // Width and height are the values captured at request time, matching the mask that
                // was read.
                BuildContour(request.GetData<Color32>(0).ToArray(), width, height);
            });
            return;
        }
        // Synchronous path: the reused Texture2D copies the mask through RenderTexture.active,
        // whose previous value is restored afterwards.
        if (_readback == null || _readback.width != width || _readback.height != height)
        {
            if (_readback != null) Destroy(_readback);
            _readback = new Texture2D(width, height, TextureFormat.RGBA32, false);
        }
        var previous = RenderTexture.active;
        RenderTexture.active = _mask;
        _readback.ReadPixels(new Rect(0f, 0f, width, height), 0, 0);
        _readback.Apply();
        RenderTexture.active = previous;
        BuildContour(_readback.GetPixels32(), width, height);
    }

    /// <summary>
    /// A pixel counts as filled when its red channel exceeds 127. This may run from the async
    /// callback outside LateUpdate, hence the SetVerticesDirty at the end.
    /// </summary>
    internal void BuildContour(Color32[] pixels, int width, int height)
    {
        var filled = new bool[width * height];
        for (var index = 0; index < filled.Length; index++) filled[index] = pixels[index].r > 127;
        Trace(filled, width, height);
        // Too many runs: halve the mask (a half pixel is filled if any of its pixels is) and trace again.
        while (_contour.Count > MaxContourEdges && width > 16 && height > 16)
        {
            var halfWidth = (width + 1) / 2;
            var halfHeight = (height + 1) / 2;
            var half = new bool[halfWidth * halfHeight];
            for (var y = 0; y < height; y++)
                for (var x = 0; x < width; x++)
                    if (filled[y * width + x]) half[y / 2 * halfWidth + x / 2] = true;
            filled = half;
            width = halfWidth;
            height = halfHeight;
            Trace(filled, width, height);
        }
        SetVerticesDirty();
    }

    private void Trace(bool[] mask, int width, int height)
    {
        // Pixels outside the mask count as empty, so a silhouette touching the border still gets
        // an edge there unless the side is clipped.
        bool Filled(int x, int y) => x >= 0 && y >= 0 && x < width && y < height && mask[y * width + x];

        _contour.Clear();
        _maskWidth = width;
        _maskHeight = height;
        // The arrow points at the middle of the silhouette's topmost row.
        _arrowU = 0.5f;
        for (var y = height - 1; y >= 0; y--)
        {
            var first = -1;
            var last = -1;
            for (var x = 0; x < width; x++)
                if (Filled(x, y))
                {
                    if (first < 0) first = x;
                    last = x;
                }
            if (first >= 0)
            {
                // Middle of the topmost filled row's pixel span, as a fraction of the width:
                // filled x from 0 to 9 in width 40 gives 10/80 = 0.125.
                _arrowU = (first + last + 1f) / (2f * width);
                break;
            }
        }
        // Horizontal runs between rows that differ.
        for (var y = 0; y <= height; y++)
        {
            if (y == 0 && _clipBottom) continue;
            if (y == height && _clipTop) continue;
            var start = -1;
            for (var x = 0; x <= width; x++)
            {
                var edge = x < width && Filled(x, y - 1) != Filled(x, y);
                if (edge && start < 0) start = x;
                if (!edge && start >= 0)
                {
                    // Each run is stored as (x0, y0, x1, y1) in mask pixel units.
                    _contour.Add(new Vector4(start, y, x, y));
                    start = -1;
                }
            }
        }
        // Vertical runs between columns that differ.
        for (var x = 0; x <= width; x++)
        {
            if (x == 0 && _clipLeft) continue;
            if (x == width && _clipRight) continue;
            var start = -1;
            for (var y = 0; y <= height; y++)
            {
                var edge = y < height && Filled(x - 1, y) != Filled(x, y);
                if (edge && start < 0) start = y;
                if (!edge && start >= 0)
                {
                    _contour.Add(new Vector4(x, start, x, y));
                    start = -1;
                }
            }
        }
    }

    /// Screen rectangle of a world box, cut at the near plane, padded by 4px and clamped to the display.
    internal static bool ProjectBounds(Camera camera, Bounds bounds, out Rect rectangle)
    {
        var corners = new Vector3[8];
        var projected = new Vector3[8];
        // A small margin past the near plane keeps points on the plane itself from counting as in
        // front.
        var near = camera.nearClipPlane + 0.001f;
        var minX = float.PositiveInfinity;
        var minY = float.PositiveInfinity;
        var maxX = float.NegativeInfinity;
        var maxY = float.NegativeInfinity;

        void Include(Vector3 point)
        {
            minX = Mathf.Min(minX, point.x);
            minY = Mathf.Min(minY, point.y);
            maxX = Mathf.Max(maxX, point.x);
            maxY = Mathf.Max(maxY, point.y);
        }

        for (var index = 0; index < 8; index++)
        {
            // Bits 0, 1 and 2 of the index pick the sign on x, y and z: index 5 is (+x, -y, +z).
            corners[index] = bounds.center + Vector3.Scale(bounds.extents,
                new Vector3((index & 1) == 0 ? -1 : 1, (index & 2) == 0 ? -1 : 1, (index & 4) == 0 ? -1 : 1));
            projected[index] = HudProjection.WorldToScreen(camera, corners[index]);
            // Only corners in front of the near margin widen the rectangle.
            if (projected[index].z >= near) Include(projected[index]);
        }
        // Box edges that cross the near plane contribute their crossing point.
        for (var index = 0; index < Edges.Length; index += 2)
        {
            var from = Edges[index];
            var to = Edges[index + 1];
            if (projected[from].z >= near != projected[to].z >= near)
            {
                // t is found from the projected z values and applied to the world corners, giving
                // the point where the edge meets the near margin.
                var t = (near - projected[from].z) / (projected[to].z - projected[from].z);
                Include(HudProjection.WorldToScreen(camera, Vector3.Lerp(corners[from], corners[to], t)));
            }
        }
        var display = HudProjection.DisplayRect(camera);
        rectangle = default;
        if (float.IsInfinity(minX) || maxX < display.xMin || minX > display.xMax || maxY < display.yMin || minY > display.yMax)
            return false;
        // Padded by 4 px on each side, then clamped to the display.
        minX = Mathf.Max(display.xMin, minX - 4f);
        maxX = Mathf.Min(display.xMax, maxX + 4f);
        minY = Mathf.Max(display.yMin, minY - 4f);
        maxY = Mathf.Min(display.yMax, maxY + 4f);
        rectangle = Rect.MinMaxRect(minX, minY, maxX, maxY);
        return rectangle.width >= 1f && rectangle.height >= 1f;
    }

    protected override void OnPopulateMesh(VertexHelper vh)
    {
        vh.Clear();
        // Five passes from a wide faint halo to the sharp line.
        var widths = new[] { 16f, 11f, 7f, 4f, 2f };
        var alphas = new[] { 0.025f, 0.045f, 0.09f, 0.19f, 0.95f };
        if (HasReticle)
        {
            // The reticle rings are images; only a callout box is drawn here.
            if (_calloutIcon == null) return;
            for (var pass = 0; pass < widths.Length; pass++)
            {
                var tint = this.color;
                // The callout box is drawn at 80% of the pass alpha.
                tint.a *= alphas[pass] * 0.8f;
                Callout(vh, tint, widths[pass]);
            }
            return;
        }
        // A point marker with a beacon, and a player ping, which is always a point marker, draw no
        // ring, only the arrow.
        var arrowOnly = _pointMarker && (_beacon != null || _arrowOnly);
        for (var pass = 0; pass < widths.Length; pass++)
        {
            var tint = this.color;
            tint.a *= alphas[pass] * (_pointMarker ? 1f : 0.8f);
            // Line widths scale with MarkerScale only for point markers; contour widths stay in
            // raw pixels.
            var width = widths[pass] * (_pointMarker ? _markerScale : 1f);
            if (!arrowOnly)
            {
                // The ring is tied to the arrow flag, so HideMarker hides both.
                if (_pointMarker && !_noArrow)
                {
                    var centre = _objectSize * 0.5f;
                    // The ellipse is inset 6 scaled units so the halo passes stay inside the
                    // rectangle.
                    var radius = _objectSize * 0.5f - new Vector2(6f, 6f) * _markerScale;
                    for (var step = 0; step < 96; step++)
                    {
                        var from = step * Mathf.PI * 2f / 96f;
                        var to = (step + 1) * Mathf.PI * 2f / 96f;
                        Segment(vh,
                            centre + new Vector2(Mathf.Cos(from) * radius.x, Mathf.Sin(from) * radius.y),
                            centre + new Vector2(Mathf.Cos(to) * radius.x, Mathf.Sin(to) * radius.y),
                            width, tint);
                    }
                }
                else if (!_noContour && _maskWidth > 0 && _maskHeight > 0)
                {
                    foreach (var run in _contour)
                        Segment(vh,
                            new Vector2(run.x / _maskWidth * _objectSize.x, run.y / _maskHeight * _objectSize.y),
                            new Vector2(run.z / _maskWidth * _objectSize.x, run.w / _maskHeight * _objectSize.y),
                            width, tint);
                }
            }
            // The arrow swells by 40% of the pass width for the halo passes and is drawn exact on
            // the last pass.
            if (!_noArrow) Arrow(vh, tint, pass == widths.Length - 1 ? 0f : width * 0.4f);
            Callout(vh, tint, width);
        }
    }

    /// Downward triangle above the rectangle, pointing at the target.
    private void Arrow(VertexHelper vh, Color tint, float halo)
    {
        var scale = _pointMarker ? _markerScale : 1f;
        // A silhouette's arrow sits over its topmost row via _arrowU; a point marker's is centred.
        var x = _objectSize.x * (_pointMarker ? 0.5f : _arrowU);
        var y = _objectSize.y + 6f * scale;
        var start = vh.currentVertCount;
        vh.AddVert(new Vector3(x, y - halo), tint, Vector2.zero);
        vh.AddVert(new Vector3(x - 10f * scale - halo, y + 16f * scale + halo), tint, Vector2.zero);
        vh.AddVert(new Vector3(x + 10f * scale + halo, y + 16f * scale + halo), tint, Vector2.zero);
        vh.AddTriangle(start, start + 1, start + 2);
    }

    private static void Segment(VertexHelper vh, Vector2 from, Vector2 to, float width, Color tint)
    {
        // Stay inside the 16-bit index range of a UI mesh.
        if (vh.currentVertCount > 63996) return;
        var direction = to - from;
        // Near-zero-length segments produce no quad.
        if (direction.sqrMagnitude < 0.001f) return;
        // Half the width, perpendicular to the segment, on each side.
        var side = new Vector2(-direction.y, direction.x).normalized * (width * 0.5f);
        var start = vh.currentVertCount;
        vh.AddVert(from - side, tint, Vector2.zero);
        vh.AddVert(from + side, tint, Vector2.zero);
        vh.AddVert(to + side, tint, Vector2.zero);
        vh.AddVert(to - side, tint, Vector2.zero);
        vh.AddTriangle(start, start + 1, start + 2);
        vh.AddTriangle(start + 2, start + 3, start);
    }

    protected override void OnDestroy()
    {
        // Frees the per-ping mask and readback texture; the shared static material stays.
        if (_mask != null) { _mask.Release(); Destroy(_mask); }
        if (_readback != null) Destroy(_readback);
        base.OnDestroy();
    }

    /// <summary>
    /// Twelve pairs of corner indices differing in exactly one bit, which are the box's edges.
    /// </summary>
    private static readonly int[] Edges = { 0, 1, 0, 2, 0, 4, 1, 3, 1, 5, 2, 3, 2, 6, 3, 7, 4, 5, 4, 6, 5, 7, 6, 7 };
    private readonly List<Vector4> _contour = new();
    /// <summary>
    /// Horizontal position of the arrow as a fraction of the rectangle width.
    /// </summary>
    private float _arrowU = 0.5f;
    private float _markerScale = 1f;
    private Color _reticleTint = Color.white;
    private Color _calloutTint = Color.white;
}
