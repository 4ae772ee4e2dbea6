// Stand-in for TextMeshPro's UI and 3D text components (TMPro): TextMeshProUGUI draws on a canvas, TextMeshPro through its own MeshRenderer; nothing drawn.
using UnityEngine;

namespace TMPro
{
    public class TextMeshProUGUI : TMP_Text
    {
    }

    [RequireComponent(typeof(MeshRenderer))]
    public class TextMeshPro : TMP_Text
    {
        public Renderer renderer => GetComponent<MeshRenderer>();

        public int sortingOrder
        {
            get => renderer != null ? renderer.sortingOrder : 0;
            set
            {
                if (renderer != null)
                {
                    renderer.sortingOrder = value;
                }
            }
        }
    }
}
