// Stand-in for the game's SemiIconMaker: renders an item's inventory icon from a camera.
using UnityEngine;

public class SemiIconMaker : MonoBehaviour
{
    public Camera iconCamera;
    public RenderTexture renderTexture;

    public void Awake()
    {
        if (iconCamera == null) iconCamera = GetComponentInChildren<Camera>(true);
    }

    public Sprite CreateIconFromRenderTexture()
    {
        if (iconCamera == null) return null;
        if (renderTexture == null) renderTexture = new RenderTexture(128, 128, 24);
        iconCamera.targetTexture = renderTexture;
        iconCamera.Render();
        RenderTexture.active = renderTexture;
        Texture2D texture = new Texture2D(renderTexture.width, renderTexture.height);
        texture.ReadPixels(new Rect(0, 0, renderTexture.width, renderTexture.height), 0, 0);
        texture.Apply();
        RenderTexture.active = null;
        return Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
    }
}
