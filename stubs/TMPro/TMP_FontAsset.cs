// Stand-in for TextMeshPro's TMP_FontAsset (TMPro): a named font with its material.
using UnityEngine;

namespace TMPro
{
    public class TMP_FontAsset : ScriptableObject
    {
        public Material material { get; set; }
    }
}
