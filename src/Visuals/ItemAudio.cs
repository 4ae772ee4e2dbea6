/*
 * Loads mono 16-bit PCM WAV files embedded in the assembly into cached AudioClips, builds 3D sound
 * cues from them, and attaches the per-item audio state component. Load parses the header at fixed
 * offsets and rejects any other layout. Cue calls Load, so a missing or malformed file reaches its
 * caller as an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace IncreaseHardMod.Visuals;

internal static class ItemAudio
{
   private static readonly Dictionary<string, AudioClip> Clips =
      new Dictionary<string, AudioClip>();

   internal static AudioClip Load(string key)
   {
      AudioClip cached;
      if (Clips.TryGetValue(key, out cached)) return cached;
      Assembly assembly = Assembly.GetExecutingAssembly();
      foreach (string name in assembly.GetManifestResourceNames())
         if (name.EndsWith("." + key + ".wav", StringComparison.Ordinal))
            using (Stream input = assembly.GetManifestResourceStream(name))
            using (BinaryReader reader = new BinaryReader(input))
            {
               byte[] b = reader.ReadBytes((int)input.Length);
               // Accepts only a plain 44-byte header: a 16-byte fmt chunk, format 1 (PCM), one
               // channel, 16 bits per sample, and a data chunk whose size is exactly the rest of
               // the file.
               if (b.Length < 44 ||
                   System.Text.Encoding.ASCII.GetString(b, 0, 4) != "RIFF" ||
                   System.Text.Encoding.ASCII.GetString(b, 8, 8) != "WAVEfmt " ||
                   BitConverter.ToInt32(b, 16) != 16 ||
                   BitConverter.ToInt16(b, 20) != 1 ||
                   BitConverter.ToInt16(b, 22) != 1 ||
                   BitConverter.ToInt16(b, 34) != 16 ||
                   System.Text.Encoding.ASCII.GetString(b, 36, 4) != "data" ||
                   BitConverter.ToInt32(b, 40) != b.Length - 44)
                  throw new InvalidDataException("Unsupported audio format: " + key);
               int samples = (b.Length - 44) / 2;
               float[] data = new float[samples];
               for (int i = 0; i < samples; i++)
                  data[i] = BitConverter.ToInt16(b, 44 + i * 2) / 32768f;
               AudioClip clip = AudioClip.Create("IHM " + key, samples, 1,
                  BitConverter.ToInt32(b, 24), false);
               clip.SetData(data, 0);
               // Only successfully parsed clips are cached; a rejected file is parsed again on the
               // next call.
               return Clips[key] = clip;
            }
      throw new FileNotFoundException("Missing audio: " + key);
   }

   // A 3D sound effect without doppler.
   internal static Sound Cue(string key, float volume = 0.45f)
   {
      Sound sound = new Sound();
      sound.Sounds = new[] { Load(key) };
      sound.Volume = volume;
      sound.VolumeRandom = 0.02f;
      sound.Pitch = 1f;
      sound.PitchRandom = 0.035f;
      sound.SpatialBlend = 1f;
      sound.Doppler = 0f;
      sound.Type = AudioManager.AudioType.SFX;
      return sound;
   }

   internal static void Attach(GameObject go, string key)
   {
      // Returns early so repeated calls never add a second state component.
      if (go.GetComponent<ItemAudioState>() != null) return;
      go.AddComponent<ItemAudioState>().assetKey = key;
   }
}
