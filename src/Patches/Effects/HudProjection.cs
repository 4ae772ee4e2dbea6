/*
 * Maps world positions to screen pixels inside the area where the game image is actually shown.
 * CanvasCamera finds the camera a canvas renders through, and DisplayRect finds the on-screen
 * rectangle of the displayed image. WorldToScreen scales a camera's viewport point into that
 * rectangle and keeps the viewport depth in z.
 */
using UnityEngine;
using UnityEngine.UI;

namespace IncreaseHardMod.Patches.Effects;

/// <summary>
/// Projects world positions onto the displayed game image (World Space canvas supported).
/// </summary>
internal static class HudProjection
{
    internal static Camera CanvasCamera(Canvas canvas)
    {
        // Overlay canvases need a null camera for RectTransformUtility conversions.
        if (canvas == null || canvas.renderMode == RenderMode.ScreenSpaceOverlay)
            return null;
        if (canvas.worldCamera != null)
            return canvas.worldCamera;
        if (canvas.rootCanvas != null && canvas.rootCanvas.worldCamera != null)
            return canvas.rootCanvas.worldCamera;
        return CameraOverlay.instance != null ? CameraOverlay.instance.overlayCamera : null;
    }

    internal static Rect DisplayRect(Camera camera)
    {
        if (camera == null)
            return new Rect(0f, 0f, Screen.width, Screen.height);
        var displayImage = RenderTextureMain.instance != null
            ? RenderTextureMain.instance.GetComponent<RawImage>() : null;
        if (displayImage != null && displayImage.isActiveAndEnabled && displayImage.canvas != null)
        {
            var corners = new Vector3[4];
            displayImage.rectTransform.GetWorldCorners(corners);
            var canvasCam = CanvasCamera(displayImage.canvas);
            var min = RectTransformUtility.WorldToScreenPoint(canvasCam, corners[0]);
            var max = RectTransformUtility.WorldToScreenPoint(canvasCam, corners[2]);
            // A zero-size or flipped image rect is rejected here, and the camera-based fallbacks
            // below are used instead.
            if (max.x > min.x && max.y > min.y)
                return Rect.MinMaxRect(min.x, min.y, max.x, max.y);
        }
        if (camera.targetTexture == null)
            return camera.pixelRect;
        // Letterboxes the render texture's aspect into the screen. For example, a 16:9 texture on
        // a 1920x1200 screen gives a 1920x1080 rect centred at y offset 60.
        var aspect = (float)camera.targetTexture.width / camera.targetTexture.height;
        var width = (float)Screen.width;
        var height = width / aspect;
        if (height > Screen.height)
        {
            height = Screen.height;
            width = height * aspect;
        }
        return new Rect((Screen.width - width) * 0.5f, (Screen.height - height) * 0.5f, width, height);
    }

    internal static Vector3 WorldToScreen(Camera camera, Vector3 world)
    {
        if (camera == null)
            return RectTransformUtility.WorldToScreenPoint(null, world);
        var vp = camera.WorldToViewportPoint(world);
        var rect = DisplayRect(camera);
        return new Vector3(rect.x + vp.x * rect.width, rect.y + vp.y * rect.height, vp.z);
    }
}
