// Stand-in for Unity's ColorUtility (UnityEngine): HTML colour strings.
using System.Globalization;

namespace UnityEngine
{
    public static class ColorUtility
    {
        private static readonly (string Name, Color32 Value)[] NamedColors =
        {
            ("red", new Color32(255, 0, 0, 255)),
            ("cyan", new Color32(0, 255, 255, 255)),
            ("blue", new Color32(0, 0, 255, 255)),
            ("darkblue", new Color32(0, 0, 160, 255)),
            ("lightblue", new Color32(173, 216, 230, 255)),
            ("purple", new Color32(128, 0, 128, 255)),
            ("yellow", new Color32(255, 255, 0, 255)),
            ("lime", new Color32(0, 255, 0, 255)),
            ("fuchsia", new Color32(255, 0, 255, 255)),
            ("white", new Color32(255, 255, 255, 255)),
            ("silver", new Color32(192, 192, 192, 255)),
            ("grey", new Color32(128, 128, 128, 255)),
            ("gray", new Color32(128, 128, 128, 255)),
            ("black", new Color32(0, 0, 0, 255)),
            ("orange", new Color32(255, 165, 0, 255)),
            ("brown", new Color32(165, 42, 42, 255)),
            ("maroon", new Color32(128, 0, 0, 255)),
            ("green", new Color32(0, 128, 0, 255)),
            ("olive", new Color32(128, 128, 0, 255)),
            ("navy", new Color32(0, 0, 128, 255)),
            ("teal", new Color32(0, 128, 128, 255)),
            ("aqua", new Color32(0, 255, 255, 255)),
            ("magenta", new Color32(255, 0, 255, 255)),
        };

        public static bool TryParseHtmlString(string htmlString, out Color color)
        {
            color = new Color(0f, 0f, 0f, 1f);
            if (string.IsNullOrEmpty(htmlString)) return false;
            if (htmlString[0] != '#')
            {
                foreach (var named in NamedColors)
                {
                    if (named.Name == htmlString.ToLowerInvariant())
                    {
                        color = named.Value;
                        return true;
                    }
                }
                return false;
            }
            string hex = htmlString.Substring(1);
            if (!uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint v)) return false;
            byte r, g, b, a = 255;
            switch (hex.Length)
            {
                case 3:
                    r = (byte)(((v >> 8) & 0xF) * 17); g = (byte)(((v >> 4) & 0xF) * 17); b = (byte)((v & 0xF) * 17);
                    break;
                case 4:
                    r = (byte)(((v >> 12) & 0xF) * 17); g = (byte)(((v >> 8) & 0xF) * 17); b = (byte)(((v >> 4) & 0xF) * 17); a = (byte)((v & 0xF) * 17);
                    break;
                case 6:
                    r = (byte)(v >> 16); g = (byte)(v >> 8); b = (byte)v;
                    break;
                case 8:
                    r = (byte)(v >> 24); g = (byte)(v >> 16); b = (byte)(v >> 8); a = (byte)v;
                    break;
                default:
                    return false;
            }
            color = new Color32(r, g, b, a);
            return true;
        }

        public static string ToHtmlStringRGB(Color color)
        {
            Color32 c = color;
            return c.r.ToString("X2") + c.g.ToString("X2") + c.b.ToString("X2");
        }

        public static string ToHtmlStringRGBA(Color color)
        {
            Color32 c = color;
            return c.r.ToString("X2") + c.g.ToString("X2") + c.b.ToString("X2") + c.a.ToString("X2");
        }
    }
}
