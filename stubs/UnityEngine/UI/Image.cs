// Stand-in for Unity UI's Image and RawImage (UnityEngine.UI): sprite/texture and fill settings kept; nothing drawn.
namespace UnityEngine.UI
{
    public class Image : MaskableGraphic
    {
        private Sprite _sprite;
        private float _fillAmount = 1f;

        public enum Type { Simple, Sliced, Tiled, Filled }

        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }

        public Sprite sprite
        {
            get => _sprite;
            set
            {
                _sprite = value;
                SetAllDirty();
            }
        }

        /// <summary>
        /// Type, fill settings and preserveAspect change no mesh here, because the inherited quad
        /// is always whole, unlike Unity's sliced, tiled and filled meshes.
        /// </summary>
        public Type type { get; set; }
        public bool preserveAspect { get; set; }
        public FillMethod fillMethod { get; set; } = FillMethod.Radial360;
        public int fillOrigin { get; set; }
        public float pixelsPerUnitMultiplier { get; set; } = 1f;

        public float fillAmount
        {
            get => _fillAmount;
            set
            {
                _fillAmount = Mathf.Clamp01(value);
                SetVerticesDirty();
            }
        }

        public override Texture mainTexture => _sprite != null ? _sprite.texture : base.mainTexture;
    }

    public class RawImage : MaskableGraphic
    {
        private Texture _texture;

        public Texture texture
        {
            get => _texture;
            set
            {
                _texture = value;
                SetMaterialDirty();
            }
        }

        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);

        public override Texture mainTexture => _texture != null ? _texture : base.mainTexture;
    }
}
