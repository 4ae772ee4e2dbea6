/*
 * Loads PNG files embedded in this assembly into Texture2D and Sprite objects and caches both by
 * file name, case-insensitively. Load builds its sprite on top of LoadTexture, so the two caches
 * share textures. Failed loads are cached as null too. IsShared lets callers recognize these
 * cached sprites by reference.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace IncreaseHardMod.Upgrades;

/// <summary>
/// Embedded upgrade icon sprites and textures.
/// </summary>
internal static class UpgradeIcons
{
    private static readonly Dictionary<string, Sprite> _spriteCache = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, Texture2D> _texCache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// PNG loaded as a Texture2D (null on failure). <paramref name="fileName"/> is the
    /// embedded resource suffix, e.g. "Upgrade_Truck_Heal-Power.png".
    /// </summary>
    public static Texture2D LoadTexture(string fileName)
    {
        if (string.IsNullOrEmpty(fileName))
            return null;

        // A cached null is also returned here, so a missing or broken file is looked up, and
        // warned about, only once per name.
        if (_texCache.TryGetValue(fileName, out var cached))
            return cached;

        Texture2D tex = null;
        try
        {
            var asm = Assembly.GetExecutingAssembly();
            var resName = FindResource(asm, fileName);
            if (resName == null)
            {
                Plugin.Log.LogWarning($"[Icons] Embedded texture '{fileName}' not found in assembly.");
            }
            else
            {
                using var stream = asm.GetManifestResourceStream(resName);
                if (stream != null)
                {
                    using var ms = new MemoryStream();
                    stream.CopyTo(ms);
                    // The 2x2 size is only a placeholder; LoadImage replaces it with the PNG's
                    // real dimensions when decoding succeeds.
                    var t = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    // When decoding fails, tex stays null and the null is cached below.
                    if (ImageConversion.LoadImage(t, ms.ToArray()))
                    {
                        t.name = fileName;
                        tex = t;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"[Icons] Failed to load embedded texture '{fileName}': {ex.Message}");
        }

        // Reached on every path, including after an exception, so each name is cached whether or
        // not loading succeeded.
        _texCache[fileName] = tex;
        return tex;
    }

    public static Sprite Load(string fileName)
    {
        if (string.IsNullOrEmpty(fileName))
            return null;

        if (_spriteCache.TryGetValue(fileName, out var cached))
            return cached;

        var tex = LoadTexture(fileName);
        Sprite sprite = null;
        if (tex != null)
        {
            // Covers the whole texture with a centered pivot at 100 pixels per unit.
            sprite = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height),
                new Vector2(0.5f, 0.5f), 100f);
            sprite.name = fileName;
        }

        _spriteCache[fileName] = sprite;
        return sprite;
    }

    /// <summary>Whether a sprite is one of this mod's cached icons (shared, never destroy).</summary>
    public static bool IsShared(Sprite sprite)
    {
        if (sprite == null)
            return false;
        // Linear scan comparing references, so only sprites created by Load match, not copies that
        // use the same texture.
        foreach (var cached in _spriteCache.Values)
            if (cached == sprite)
                return true;
        return false;
    }

    private static string FindResource(Assembly asm, string fileName)
    {
        // The first matching name wins; for example, "Icon_A.png" matches "Res.Icon_A.png" but not
        // "Res.MyIcon_A.png", because the dot before the file name is required.
        foreach (var name in asm.GetManifestResourceNames())
        {
            // Ends with ".<fileName>" — avoids partial-name collisions.
            if (name.EndsWith("." + fileName, StringComparison.OrdinalIgnoreCase))
                return name;
        }

        return null;
    }
}
