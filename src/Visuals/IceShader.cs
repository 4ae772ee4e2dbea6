/*
 * Lazily loads a shader from an asset bundle embedded in the assembly the first time Shader is
 * read, then caches the result. Every failure path logs a warning and yields null: a missing
 * resource, a bundle that won't load, a missing or unsupported shader, or any exception. The
 * attempt flag is set before loading, so a failed load is never retried and later reads return the
 * cached null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace IncreaseHardMod.Visuals;

// Loads the ice shader from the embedded asset bundle once. Returns null when the
// bundle or shader is unavailable, so callers fall back to the plain ice.
internal static class IceShader
{
   private static bool _tried;
   private static Shader _shader;

   internal static Shader Shader
   {
      get
      {
         if (_tried)
            return _shader;
         _tried = true;
         try
         {
            Assembly assembly = Assembly.GetExecutingAssembly();
            // Resource names carry a prefix before the file name, so the bundle is matched by
            // suffix and the first match wins.
            string name = Array.Find(assembly.GetManifestResourceNames(),
               n => n.EndsWith(".ihm_ice.bundle", StringComparison.Ordinal));
            if (name == null)
            {
               Plugin.Log.LogWarning("[Ice] Embedded ice shader bundle missing; using the fallback ice.");
               return null;
            }
            byte[] bundle;
            using (Stream input = assembly.GetManifestResourceStream(name))
            using (MemoryStream output = new MemoryStream())
            {
               input.CopyTo(output);
               bundle = output.ToArray();
            }
            // Loading from memory keeps the mod folder a single dll.
            AssetBundle ab = AssetBundle.LoadFromMemory(bundle);
            if (ab == null)
            {
               Plugin.Log.LogWarning("[Ice] Ice shader bundle did not load; using the fallback ice.");
               return null;
            }
            Shader s = ab.LoadAsset<Shader>("Assets/Shaders/IHMIce.shader") ?? ab.LoadAsset<Shader>("IHMIce");
            // Unloading with false frees the bundle but keeps the shader already loaded from it
            // usable.
            ab.Unload(false);
            if (s == null || !s.isSupported)
            {
               Plugin.Log.LogWarning("[Ice] Ice shader " + (s == null ? "not found in bundle" : "not supported by this GPU") +
                                     "; using the fallback ice.");
               return null;
            }
            Plugin.Log.LogInfo("[Ice] Loaded the IHM/Ice shader.");
            // Only a found, supported shader is stored; every other outcome leaves the cached
            // field null.
            return _shader = s;
         }
         catch (Exception e)
         {
            Plugin.Log.LogWarning("[Ice] Ice shader failed to load (" + e.Message + "); using the fallback ice.");
            return null;
         }
      }
   }
}
