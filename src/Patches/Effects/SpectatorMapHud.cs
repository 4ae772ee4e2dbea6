/*
 * Decides each frame whether the local player should see the big map and, if so, renders it.
 * Update asks Wanted, which covers dead players holding a key and the Better Map toggle for living
 * ones. Ensure then lazily builds the HUD panel, the render texture and an orthographic camera,
 * rebuilding the panel when the HUD canvas is replaced. Steer applies pan and zoom keys before the
 * camera is placed above the view source. When the map is not wanted, Hide turns off the panel and
 * the camera but keeps them for reuse.
 */
using IncreaseHardMod.Skills;
using UnityEngine;
using UnityEngine.UI;

namespace IncreaseHardMod.Patches.Effects
{
    /// <summary>
    /// The big map: a top-down view of the level drawn in a HUD panel. A dead or spectating
    /// player opens it with the game's map key or the hold key, and it follows the spectator
    /// camera; the Better Map perk opens the same map with the map up. Arrows pan, the map zoom
    /// keys scale it, Home returns to follow.
    /// </summary>
    internal sealed class SpectatorMapHud : MonoBehaviour
    {
        /// <summary>
        /// Spans are the camera's orthographic half-height in world units; each zoom step
        /// multiplies or divides by 1.25.
        /// </summary>
        private const float DefaultSpan = 24f, MinSpan = 8f, MaxSpan = 80f, ZoomStep = 1.25f;

        /// <summary>
        /// Static, so other code can read it without a reference to the instance; it is cleared by
        /// Hide and OnDestroy.
        /// </summary>
        internal static bool Showing { get; private set; }

        private NativeHudPanel _surface;
        private Camera _camera;
        private RenderTexture _texture;
        private Vector3 _pan;
        private float _span = DefaultSpan;
        /// <summary>
        /// The Better Map toggle; it is reset whenever the map goes down, the perk is lost or the
        /// map is disabled.
        /// </summary>
        private bool _betterOpen;

        private void Update()
        {
            // Ensure runs only when the map is wanted, so nothing is built until it is first
            // opened.
            if (!Wanted() || !Ensure())
            {
                Hide();
                return;
            }
            Steer();
            Transform view = DeadMapAccessPatch.ViewSource();
            Vector3 focus = (view != null ? view.position : Vector3.zero) + _pan;
            // The camera sits 40 units above the focus, looking straight down, with world +z at
            // the top of the image. With a far plane of 120, it sees down to 80 units below the
            // focus.
            _camera.transform.SetPositionAndRotation(focus + Vector3.up * 40f, Quaternion.Euler(90f, 0f, 0f));
            // The default 24 shows 48 world units top to bottom.
            _camera.orthographicSize = _span;
            _camera.enabled = true;
            _surface.gameObject.SetActive(true);
            Showing = true;
        }

        private bool Wanted()
        {
            PlayerAvatar local = SemiFunc.PlayerAvatarLocal();
            if (!ModConfig.SpectatorMapEnabled.Value || !SemiFunc.RunIsLevel() || local == null)
            {
                _betterOpen = false;
                return false;
            }
            if (DeadMapAccessPatch.LocalDeadOnLevel())
                return Input.GetKey(ModConfig.SpectatorMapHoldKey.Value) || SemiFunc.InputHold(InputKey.Map);
            // Alive: only the Better Map perk opens it, toggled by its key while the map is up;
            // lowering the map closes it.
            bool mapUp = (Map.Instance != null && Map.Instance.Active)
                         || (MapToolController.instance != null && MapToolController.instance.Active);
            if (!mapUp || !SkillEffects.LocalHas(SkillCatalog.BetterMap))
                _betterOpen = false;
            else if (Input.GetKeyDown(ModConfig.BetterMapKey.Value))
                _betterOpen = !_betterOpen;
            return _betterOpen;
        }

        private bool Ensure()
        {
            if (_surface != null && !_surface.HasCurrentOwner)
            {
                Destroy(_surface.gameObject);
                _surface = null;
            }
            if (_surface == null)
            {
                // Square, its side a fraction of the reference screen height.
                float side = 1080f * ModConfig.SpectatorMapScreenFraction.Value;
                // Example: a fraction of 0.5 gives a 540 × 540 panel at the 1080 reference height.
                _surface = NativeHudPanel.Create("IHM_SpectatorMap", new Vector2(side, side), new Vector2(0.5f, 0.5f),
                    Vector2.zero, 0.85f);
                if (_surface == null)
                    return false;
                // Raised above the 30 that NativeHudPanel sets, so the map draws over other such
                // panels.
                _surface.GetComponent<Canvas>().sortingOrder = 60;
                var image = new GameObject("Map", typeof(RectTransform)).AddComponent<RawImage>();
                image.transform.SetParent(_surface.Panel, false);
                image.raycastTarget = false;
                RectTransform rect = image.rectTransform;
                rect.anchorMin = Vector2.zero;
                rect.anchorMax = Vector2.one;
                rect.offsetMin = new Vector2(8f, 8f);
                rect.offsetMax = new Vector2(-8f, -8f);
                // The texture outlives panel rebuilds and is created before the camera, which
                // needs it as a target.
                if (_texture == null)
                    _texture = new RenderTexture(512, 512, 16) { name = "IHM Spectator Map" };
                image.texture = _texture;
                _surface.Fit();
            }
            if (_camera == null)
            {
                _camera = new GameObject("IHM Spectator Map Camera").AddComponent<Camera>();
                _camera.orthographic = true;
                _camera.nearClipPlane = 0.3f;
                _camera.farClipPlane = 120f;
                _camera.clearFlags = CameraClearFlags.SolidColor;
                _camera.backgroundColor = new Color(0.02f, 0.03f, 0.04f);
                _camera.targetTexture = _texture;
                _camera.enabled = false;
                // The camera survives scene loads; only OnDestroy removes it.
                DontDestroyOnLoad(_camera.gameObject);
            }
            return true;
        }

        private void Steer()
        {
            // Typing in a text field must not pan or zoom the map.
            if (!SemiFunc.NoTextInputsActive())
                return;
            Vector3 move = Vector3.zero;
            if (Input.GetKey(KeyCode.LeftArrow)) move.x -= 1f;
            if (Input.GetKey(KeyCode.RightArrow)) move.x += 1f;
            if (Input.GetKey(KeyCode.UpArrow)) move.z += 1f;
            if (Input.GetKey(KeyCode.DownArrow)) move.z -= 1f;
            // Panning covers the visible span in about a second at any zoom.
            _pan += move * (_span * Time.unscaledDeltaTime);
            // Zooming in divides the span: 24 → 19.2 → 15.36, down to a floor of 8. Zooming out
            // multiplies it: 24 → 30, up to a cap of 80.
            if (Input.GetKeyDown(ModConfig.MapZoomInKey.Value) || Input.GetKeyDown(KeyCode.KeypadMinus))
                _span = Mathf.Max(MinSpan, _span / ZoomStep);
            if (Input.GetKeyDown(ModConfig.MapZoomOutKey.Value) || Input.GetKeyDown(KeyCode.KeypadPlus))
                _span = Mathf.Min(MaxSpan, _span * ZoomStep);
            if (Input.GetKeyDown(KeyCode.Home))
            {
                _pan = Vector3.zero;
                _span = DefaultSpan;
            }
        }

        private void Hide()
        {
            Showing = false;
            if (_surface != null) _surface.gameObject.SetActive(false);
            if (_camera != null) _camera.enabled = false;
        }

        private void OnDestroy()
        {
            Showing = false;
            if (_camera != null) Destroy(_camera.gameObject);
            // Release frees the GPU memory, but the RenderTexture object itself is not destroyed
            // here.
            if (_texture != null) _texture.Release();
        }
    }
}
