// Stand-in for TextMeshPro's TMP_Text (TMPro): the text kept as a string, with a plain layout estimate (glyphs half the font size wide, lines 1.2 times tall); nothing drawn.
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_TextInfo
    {
        public int characterCount;
        public int lineCount;
        public int pageCount;
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        private const float GlyphWidth = 0.5f;
        private const float LineHeight = 1.2f;

        private string _text = "";
        private float _fontSize = 36f;
        private Material _sharedMaterial;
        private Material _instanceMaterial;
        private TMP_TextInfo _textInfo = new TMP_TextInfo();
        private Bounds _textBounds;

        public virtual string text
        {
            get => _text;
            set
            {
                _text = value ?? "";
                SetVerticesDirty();
            }
        }

        public float fontSize
        {
            get => _fontSize;
            set
            {
                _fontSize = value;
                SetVerticesDirty();
            }
        }

        public TMP_FontAsset font { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode { get; set; } = TextOverflowModes.Overflow;
        public FontStyles fontStyle { get; set; }
        public bool richText { get; set; } = true;
        public bool enableAutoSizing { get; set; }
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public float characterSpacing { get; set; }
        public float lineSpacing { get; set; }
        public Vector4 margin { get; set; }
        public int pageToDisplay { get; set; } = 1;
        public float outlineWidth { get; set; }
        public Color32 outlineColor { get; set; } = new Color32(0, 0, 0, 255);
        public TMP_TextInfo textInfo => _textInfo;

        public bool enableWordWrapping
        {
            get => textWrappingMode == TextWrappingModes.Normal || textWrappingMode == TextWrappingModes.PreserveWhitespace;
            set => textWrappingMode = value ? TextWrappingModes.Normal : TextWrappingModes.NoWrap;
        }

        public float alpha
        {
            get => color.a;
            set
            {
                Color c = color;
                c.a = value;
                color = c;
            }
        }

        public virtual Material fontSharedMaterial
        {
            get => _sharedMaterial != null ? _sharedMaterial : font != null ? font.material : null;
            set
            {
                _sharedMaterial = value;
                _instanceMaterial = null;
            }
        }

        // Like TextMeshPro: the first read copies the shared material into this text's own instance.
        public virtual Material fontMaterial
        {
            get
            {
                Material shared = fontSharedMaterial;
                if (_instanceMaterial == null && shared != null)
                {
                    _instanceMaterial = new Material(shared) { name = shared.name + " (Instance)" };
                    _sharedMaterial = _instanceMaterial;
                }
                return _instanceMaterial;
            }
            set => _sharedMaterial = _instanceMaterial = value;
        }

        public Bounds textBounds => _textBounds;
        public float renderedWidth => _textBounds.size.x;
        public float renderedHeight => _textBounds.size.y;

        public float preferredWidth => GetPreferredValues(_text, float.PositiveInfinity, float.PositiveInfinity).x;

        public float preferredHeight => GetPreferredValues(_text, AreaWidth(), float.PositiveInfinity).y;

        public bool isTextOverflowing => preferredHeight > AreaHeight();

        public void SetText(string sourceText) => text = sourceText;

        public Vector2 GetPreferredValues() => GetPreferredValues(_text, float.PositiveInfinity, float.PositiveInfinity);

        public Vector2 GetPreferredValues(string text) => GetPreferredValues(text, float.PositiveInfinity, float.PositiveInfinity);

        public Vector2 GetPreferredValues(float width, float height) => GetPreferredValues(_text, width, height);

        // The size the text wants: widest line by line count, at the current font size, wrapped within width.
        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            float inner = width - margin.x - margin.z;
            List<int> lines = Lines(Visible(text), inner, _fontSize);
            float widest = 0f;
            foreach (int length in lines)
            {
                widest = Mathf.Max(widest, length * Advance(_fontSize));
            }
            return new Vector2(widest + margin.x + margin.z, lines.Count * LineStep(_fontSize) + margin.y + margin.w);
        }

        // Lays the text out now: auto-size, line and page counts, text bounds.
        public void ForceMeshUpdate() => ForceMeshUpdate(false, false);

        /// <summary>
        /// Both flags are ignored here and the layout is worked out again on every call, whereas
        /// TextMeshPro uses them to update an inactive object or to parse the text again.
        /// </summary>
        public void ForceMeshUpdate(bool ignoreActiveState, bool forceTextReparsing)
        {
            string visible = Visible(_text);
            float width = AreaWidth();
            float height = AreaHeight();
            // Auto sizing here steps down a whole point at a time from fontSizeMax (for example
            // 72, 71, 70) until the wrapped lines fit the area height or fontSizeMin is reached,
            // and it never checks width; TextMeshPro also shrinks text that is too wide.
            if (enableAutoSizing)
            {
                float size = fontSizeMax;
                while (size > fontSizeMin && Lines(visible, width, size).Count * LineStep(size) > height)
                {
                    size = Mathf.Max(fontSizeMin, size - 1f);
                }
                _fontSize = size;
            }
            List<int> lines = visible.Length == 0 ? new List<int>() : Lines(visible, width, _fontSize);
            float step = LineStep(_fontSize);
            int linesPerPage = height > 0f ? Mathf.Max(1, Mathf.FloorToInt(height / step)) : Mathf.Max(1, lines.Count);
            _textInfo = new TMP_TextInfo
            {
                characterCount = visible.Length,
                lineCount = lines.Count,
                pageCount = lines.Count == 0 ? 0 : overflowMode == TextOverflowModes.Page ? (lines.Count + linesPerPage - 1) / linesPerPage : 1
            };
            _textBounds = Measure(lines, width, height, linesPerPage);
        }

        protected override void UpdateGeometry()
        {
            ForceMeshUpdate();
            base.UpdateGeometry();
        }

        // The text's own quad: one quad over the text bounds.
        protected override void OnPopulateMesh(VertexHelper vh)
        {
            // TextMeshPro builds a quad for each visible character with font atlas coordinates,
            // while here the UVs just run from 0 to 1 across the whole block.
            vh.Clear();
            if (_textInfo.characterCount == 0)
            {
                return;
            }
            Vector3 min = _textBounds.min;
            Vector3 max = _textBounds.max;
            Color32 c = color;
            vh.AddVert(new Vector3(min.x, min.y, 0f), c, new Vector2(0f, 0f));
            vh.AddVert(new Vector3(min.x, max.y, 0f), c, new Vector2(0f, 1f));
            vh.AddVert(new Vector3(max.x, max.y, 0f), c, new Vector2(1f, 1f));
            vh.AddVert(new Vector3(max.x, min.y, 0f), c, new Vector2(1f, 0f));
            vh.AddTriangle(0, 1, 2);
            vh.AddTriangle(2, 3, 0);
        }

        private Bounds Measure(List<int> lines, float width, float height, int linesPerPage)
        {
            if (lines.Count == 0)
            {
                return new Bounds(Vector3.zero, Vector3.zero);
            }
            int shown = overflowMode == TextOverflowModes.Page ? Mathf.Min(linesPerPage, lines.Count) : lines.Count;
            float widest = 0f;
            foreach (int length in lines)
            {
                widest = Mathf.Max(widest, length * Advance(_fontSize));
            }
            var size = new Vector2(widest, shown * LineStep(_fontSize));
            Rect area = Area();
            int h = (int)alignment & 0xFF;
            int v = (int)alignment & 0xFF00;
            float x = h == (int)HorizontalAlignmentOptions.Right ? area.xMax - size.x
                : h == (int)HorizontalAlignmentOptions.Center || h == (int)HorizontalAlignmentOptions.Geometry ? area.center.x - size.x * 0.5f
                : area.xMin;
            float y = v == (int)VerticalAlignmentOptions.Bottom ? area.yMin
                : v == (int)VerticalAlignmentOptions.Top ? area.yMax - size.y
                : area.center.y - size.y * 0.5f;
            return new Bounds(new Vector3(x + size.x * 0.5f, y + size.y * 0.5f, 0f), new Vector3(size.x, size.y, 0f));
        }

        // The layout area: the rect inside the margins.
        private Rect Area()
        {
            Rect r = rectTransform != null ? rectTransform.rect : new Rect(0f, 0f, 0f, 0f);
            return new Rect(r.xMin + margin.x, r.yMin + margin.w, r.width - margin.x - margin.z, r.height - margin.y - margin.w);
        }

        private float AreaWidth() => Area().width;

        private float AreaHeight() => Area().height;

        private float Advance(float size) => size * GlyphWidth + characterSpacing * 0.01f * size;

        private float LineStep(float size) => size * LineHeight + lineSpacing * 0.01f * size;

        private bool Wraps => textWrappingMode == TextWrappingModes.Normal || textWrappingMode == TextWrappingModes.PreserveWhitespace;

        // Line lengths in characters after greedy word wrapping within width.
        private List<int> Lines(string visible, float width, float size)
        {
            var lines = new List<int>();
            int perLine = Wraps && width > 0f && !float.IsInfinity(width) ? Mathf.Max(1, Mathf.FloorToInt(width / Advance(size))) : int.MaxValue;
            foreach (string paragraph in visible.Split('\n'))
            {
                if (paragraph.Length <= perLine)
                {
                    lines.Add(paragraph.Length);
                    continue;
                }
                int length = 0;
                foreach (string word in paragraph.Split(' '))
                {
                    int w = word.Length;
                    int needed = length == 0 ? w : length + 1 + w;
                    if (needed <= perLine)
                    {
                        length = needed;
                        continue;
                    }
                    if (length > 0)
                    {
                        lines.Add(length);
                    }
                    while (w > perLine)
                    {
                        lines.Add(perLine);
                        w -= perLine;
                    }
                    length = w;
                }
                lines.Add(length);
            }
            return lines;
        }

        // The characters shown: rich-text tags removed when rich text is on.
        private string Visible(string source)
        {
            source = (source ?? "").Replace("\r", "");
            // Only UpperCase changes the characters here; TextMeshPro also applies LowerCase and
            // SmallCaps, which this stub ignores.
            if ((fontStyle & FontStyles.UpperCase) != 0)
            {
                source = source.ToUpperInvariant();
            }
            if (!richText)
            {
                return source;
            }
            var shown = new StringBuilder(source.Length);
            for (int i = 0; i < source.Length; i++)
            {
                // Every pair from '<' to the next '>' is dropped, even one that is not a tag
                // TextMeshPro knows, and only br gives a line break; TextMeshPro shows an
                // unrecognized tag as plain text.
                if (source[i] == '<')
                {
                    int close = source.IndexOf('>', i + 1);
                    if (close > i)
                    {
                        string tag = source.Substring(i + 1, close - i - 1).Trim().ToLowerInvariant();
                        if (tag == "br")
                        {
                            shown.Append('\n');
                        }
                        i = close;
                        continue;
                    }
                }
                shown.Append(source[i]);
            }
            return shown.ToString();
        }
    }
}
