// Stand-in for BepInEx's value conversion (BepInEx.Configuration): setting values to and from .cfg text.
using System;
using System.Globalization;
using System.Text;

namespace BepInEx.Configuration
{
    internal static class ValueText
    {
        internal static string ToText(object value, Type type)
        {
            if (type == typeof(string))
            {
                return Escape((string)value ?? "");
            }

            if (type == typeof(bool))
            {
                return (bool)value ? "true" : "false";
            }

            if (value is IFormattable formattable)
            {
                return formattable.ToString(null, CultureInfo.InvariantCulture);
            }

            return value?.ToString() ?? "";
        }

        internal static bool TryParse(string text, Type type, out object value)
        {
            value = null;
            if (text == null)
            {
                return false;
            }

            try
            {
                if (type == typeof(string))
                {
                    value = Unescape(text);
                }
                else if (type.IsEnum)
                {
                    value = Enum.Parse(type, text.Trim(), true);
                }
                else
                {
                    // Types such as Color or Vector3 fail here, so their saved text is ignored;
                    // BepInEx reads these Unity types with its own converters.
                    value = Convert.ChangeType(text.Trim(), type, CultureInfo.InvariantCulture);
                }

                return true;
            }
            catch (Exception e) when (e is FormatException || e is OverflowException ||
                                      e is ArgumentException || e is InvalidCastException)
            {
                return false;
            }
        }

        /// <summary>
        /// Only backslash, newline, carriage return and tab are escaped here; BepInEx also escapes
        /// quote marks and further control characters.
        /// </summary>
        private static string Escape(string text)
        {
            var builder = new StringBuilder(text.Length);
            foreach (char c in text)
            {
                switch (c)
                {
                    case '\\': builder.Append("\\\\"); break;
                    case '\n': builder.Append("\\n"); break;
                    case '\r': builder.Append("\\r"); break;
                    case '\t': builder.Append("\\t"); break;
                    default: builder.Append(c); break;
                }
            }

            return builder.ToString();
        }

        private static string Unescape(string text)
        {
            var builder = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c != '\\' || i + 1 == text.Length)
                {
                    builder.Append(c);
                    continue;
                }

                char next = text[++i];
                switch (next)
                {
                    case '\\': builder.Append('\\'); break;
                    case 'n': builder.Append('\n'); break;
                    case 'r': builder.Append('\r'); break;
                    case 't': builder.Append('\t'); break;
                    default: builder.Append(c).Append(next); break;
                }
            }

            return builder.ToString();
        }
    }
}
