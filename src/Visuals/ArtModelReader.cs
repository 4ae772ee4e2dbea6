/*
 * Deserializes item-art JSON into an ArtModel and validates its header and every part's geometry
 * before returning it. Any failure throws InvalidDataException naming the key, and for part
 * failures also the part.
 */
using System.IO;
using Newtonsoft.Json;

namespace IncreaseHardMod.Visuals
{
    internal static class ArtModelReader
    {
        internal static ArtModel Parse(string json, string key)
        {
            // With TypeNameHandling off and metadata ignored, $type and $id properties cannot
            // choose types or references; MaxDepth caps nesting at 64 levels.
            ArtModel model = JsonConvert.DeserializeObject<ArtModel>(json,
                new JsonSerializerSettings
                {
                    TypeNameHandling = TypeNameHandling.None,
                    MetadataPropertyHandling = MetadataPropertyHandling.Ignore,
                    MaxDepth = 64,
                });
            if (model == null || model.version != 1 || model.fps <= 0
                || model.frames <= 0 || model.parts == null || model.parts.Length == 0)
                throw new InvalidDataException("Invalid item art header: " + key);

            // Normals and uv must pair one-to-one with vertices, and triangles must come in groups
            // of three. Samples must be empty or exactly one per frame, so frames = 30 accepts 0
            // or 30.
            foreach (ArtPart part in model.parts)
            {
                if (part == null || part.vertices == null || part.vertices.Length == 0
                    || part.normals == null || part.normals.Length != part.vertices.Length
                    || part.uv == null || part.uv.Length != part.vertices.Length
                    || part.triangles == null || part.triangles.Length % 3 != 0
                    || part.rest == null
                    || part.samples == null
                    || (part.samples.Length != 0
                        && part.samples.Length != model.frames))
                    throw new InvalidDataException("Invalid item art geometry: " + key + "/" + part?.name);
                // Each triangle index must name an existing vertex, so 0 through vertices.Length -
                // 1 are accepted.
                foreach (int index in part.triangles)
                    if (index < 0 || index >= part.vertices.Length)
                        throw new InvalidDataException("Invalid triangle index: " + key + "/" + part.name);
            }
            return model;
        }
    }
}
