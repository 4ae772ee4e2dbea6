// Stand-in for Unity's textures (UnityEngine): Texture, Texture2D, RenderTexture and ImageConversion; pixels kept, PNG/JPG really decoded and encoded.
using System;
using System.IO;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }

    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }

    public enum FilterMode { Point, Bilinear, Trilinear }

    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7 }

    public class Texture : Object
    {
        private int _width;
        private int _height;

        public virtual int width
        {
            get => _width;
            set => _width = value;
        }

        public virtual int height
        {
            get => _height;
            set => _height = value;
        }

        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
        public virtual bool isReadable => true;

        internal void SetSize(int w, int h)
        {
            _width = w;
            _height = h;
        }
    }

    public sealed class Texture2D : Texture
    {
        private static Texture2D _white;
        private static Texture2D _black;

        private Color32[] _pixels;
        private bool _readable = true;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }

        /// <summary>
        /// linear is ignored and pixels are always kept as Color32 whatever the format; Unity
        /// stores the chosen format, so an RGB24 texture there reads alpha back as 1 where this one
        /// keeps the alpha that was set.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            format = textureFormat;
            mipmapCount = mipChain ? MipCount(width, height) : 1;
            Allocate(width, height);
        }

        public TextureFormat format { get; private set; }
        public int mipmapCount { get; private set; }
        public override bool isReadable => _readable;

        // A small white (resp. clear black) texture that Unity keeps for everyone.
        public static Texture2D whiteTexture => _white != null ? _white : _white = Filled("UnityWhite", new Color32(255, 255, 255, 255));
        public static Texture2D blackTexture => _black != null ? _black : _black = Filled("UnityBlack", new Color32(0, 0, 0, 0));

        /// <summary>
        /// No readability check in this stub: Unity throws when pixels of a non-readable texture
        /// are read or written, but here the flag that Apply or LoadImage clear is never consulted.
        /// </summary>
        public Color GetPixel(int x, int y)
        {
            return _pixels[Index(x, y)];
        }

        public void SetPixel(int x, int y, Color color)
        {
            _pixels[Index(x, y)] = color;
        }

        public Color[] GetPixels()
        {
            var result = new Color[_pixels.Length];
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = _pixels[i];
            }
            return result;
        }


        public Color32[] GetPixels32() => (Color32[])_pixels.Clone();


        public void SetPixels(Color[] colors) => SetPixels(colors, 0);

        /// <summary>
        /// Mip levels other than 0 are skipped without effect, since only level 0 is stored; Unity
        /// writes the given level.
        /// </summary>
        public void SetPixels(Color[] colors, int miplevel)
        {
            if (miplevel != 0)
            {
                return;
            }
            CheckLength(colors.Length);
            for (int i = 0; i < _pixels.Length; i++)
            {
                _pixels[i] = colors[i];
            }
        }

        public void SetPixels32(Color32[] colors) => SetPixels32(colors, 0);

        public void SetPixels32(Color32[] colors, int miplevel)
        {
            if (miplevel != 0)
            {
                return;
            }
            CheckLength(colors.Length);
            Array.Copy(colors, _pixels, _pixels.Length);
        }

        // Copies from the active render texture (what ReadPixels reads on the GPU) into this texture.
        public void ReadPixels(Rect source, int destX, int destY)
        {
            // With no active render texture every pixel written is opaque black, whereas Unity
            // reads the screen's back buffer.
            RenderTexture target = RenderTexture.active;
            Color32[] from = target != null ? target.ReadPixels32() : null;
            int sourceWidth = target != null ? target.width : Screen.width;
            int sourceHeight = target != null ? target.height : Screen.height;
            int x0 = (int)source.x;
            int y0 = (int)source.y;
            for (int row = 0; row < (int)source.height; row++)
            {
                for (int col = 0; col < (int)source.width; col++)
                {
                    int sx = x0 + col;
                    int sy = y0 + row;
                    int dx = destX + col;
                    int dy = destY + row;
                    if (dx < 0 || dy < 0 || dx >= width || dy >= height)
                    {
                        continue;
                    }
                    bool inside = sx >= 0 && sy >= 0 && sx < sourceWidth && sy < sourceHeight;
                    _pixels[dy * width + dx] = inside && from != null ? from[sy * sourceWidth + sx] : new Color32(0, 0, 0, 255);
                }
            }
        }

        public void Apply() => Apply(true, false);

        /// <summary>
        /// Only the readable flag changes here; Unity also uploads the pixels to the GPU and, when
        /// updateMipmaps is true, rebuilds the mip chain.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false)
        {
            if (makeNoLongerReadable)
            {
                _readable = false;
            }
        }

        // Decodes PNG or JPG bytes (StbImageSharp); the texture takes the image's size, rows bottom-up like Unity.
        public bool LoadImage(byte[] data) => LoadImage(data, false);

        public bool LoadImage(byte[] data, bool markNonReadable)
        {
            if (data == null || data.Length == 0)
            {
                return false;
            }
            StbImageSharp.ImageResult image;
            try
            {
                image = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
            }
            catch (Exception)
            {
                return false;
            }
            if (image == null || image.Data == null)
            {
                return false;
            }
            format = TextureFormat.RGBA32;
            mipmapCount = mipmapCount > 1 ? MipCount(image.Width, image.Height) : 1;
            Allocate(image.Width, image.Height);
            for (int y = 0; y < image.Height; y++)
            {
                int sourceRow = (image.Height - 1 - y) * image.Width * 4;
                for (int x = 0; x < image.Width; x++)
                {
                    int s = sourceRow + x * 4;
                    _pixels[y * image.Width + x] = new Color32(image.Data[s], image.Data[s + 1], image.Data[s + 2], image.Data[s + 3]);
                }
            }
            _readable = !markNonReadable;
            return true;
        }

        // Encodes the pixels as PNG (StbImageWriteSharp), rows top-down as the file format wants.
        public byte[] EncodeToPNG()
        {
            var data = new byte[width * height * 4];
            for (int y = 0; y < height; y++)
            {
                int destRow = (height - 1 - y) * width * 4;
                for (int x = 0; x < width; x++)
                {
                    Color32 c = _pixels[y * width + x];
                    int d = destRow + x * 4;
                    data[d] = c.r;
                    data[d + 1] = c.g;
                    data[d + 2] = c.b;
                    data[d + 3] = c.a;
                }
            }
            using (var stream = new MemoryStream())
            {
                new StbImageWriteSharp.ImageWriter().WritePng(data, width, height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, stream);
                return stream.ToArray();
            }
        }

        private static Texture2D Filled(string name, Color32 color)
        {
            var texture = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = name };
            for (int i = 0; i < texture._pixels.Length; i++)
            {
                texture._pixels[i] = color;
            }
            return texture;
        }

        private static int MipCount(int w, int h)
        {
            int count = 1;
            int size = Math.Max(w, h);
            while (size > 1)
            {
                size /= 2;
                count++;
            }
            return count;
        }

        private void Allocate(int w, int h)
        {
            SetSize(w, h);
            _pixels = new Color32[Math.Max(0, w) * Math.Max(0, h)];
        }

        private void CheckLength(int length)
        {
            if (length < _pixels.Length)
            {
                throw new ArgumentException("Texture2D.SetPixels: size of data to be filled was larger than array length");
            }
        }

        // Out-of-range coordinates clamp or wrap as the wrap mode says, like Unity.
        private int Index(int x, int y)
        {
            if (wrapMode == TextureWrapMode.Repeat)
            {
                x = ((x % width) + width) % width;
                y = ((y % height) + height) % height;
            }
            else
            {
                x = Mathf.Clamp(x, 0, width - 1);
                y = Mathf.Clamp(y, 0, height - 1);
            }
            return y * width + x;
        }
    }

    public class RenderTexture : Texture
    {
        private static readonly System.Collections.Generic.List<RenderTexture> _pool = new System.Collections.Generic.List<RenderTexture>();
        private Color32[] _pixels;

        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            SetSize(width, height);
            this.depth = depth;
            this.format = format;
        }

        public static RenderTexture active { get; set; }

        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }

        public bool Create()
        {
            _pixels = new Color32[width * height];
            return true;
        }

        public void Release() => _pixels = null;


        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default)
        {
            for (int i = 0; i < _pool.Count; i++)
            {
                RenderTexture pooled = _pool[i];
                if (pooled != null && pooled.width == width && pooled.height == height && pooled.depth == depthBuffer && pooled.format == format)
                {
                    _pool.RemoveAt(i);
                    return pooled;
                }
            }
            return new RenderTexture(width, height, depthBuffer, format);
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp != null && !_pool.Contains(temp))
            {
                _pool.Add(temp);
            }
        }

        // What the GPU would hold: cleared pixels, since nothing is drawn.
        internal Color32[] ReadPixels32()
        {
            if (_pixels == null || _pixels.Length != width * height)
            {
                Create();
            }
            return (Color32[])_pixels.Clone();
        }
    }

    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable) => tex.LoadImage(data, markNonReadable);

        public static bool LoadImage(this Texture2D tex, byte[] data) => tex.LoadImage(data, false);

        public static byte[] EncodeToPNG(this Texture2D tex) => tex.EncodeToPNG();
    }
}
