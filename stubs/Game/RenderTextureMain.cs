// Stand-in for the game's RenderTextureMain: the object showing the rendered game view.
using UnityEngine;

public class RenderTextureMain : MonoBehaviour
{
    public static RenderTextureMain instance;

    public void Awake()
    {
        instance = this;
    }
}
