/*
 * Reads a whole stream as text, transparently gunzipping it when it starts with the gzip magic
 * bytes 0x1f 0x8b.
 */
using System.IO;
using System.IO.Compression;

namespace IncreaseHardMod.Visuals
{
    internal static class EmbeddedArt
    {
        internal static string ReadText(Stream stream)
        {
            using (var raw = new MemoryStream())
            {
                stream.CopyTo(raw);
                raw.Position = 0;
                // GetBuffer exposes the internal array without copying, and the length check keeps
                // the two-byte peek within written data.
                byte[] header = raw.GetBuffer();
                if (raw.Length > 2 && header[0] == 0x1f && header[1] == 0x8b)
                    using (var gzip = new GZipStream(raw, CompressionMode.Decompress))
                    using (var text = new StreamReader(gzip))
                        return text.ReadToEnd();
                using (var text = new StreamReader(raw))
                    return text.ReadToEnd();
            }
        }
    }
}
