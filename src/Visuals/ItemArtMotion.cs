/*
 * Animates the parts of a model built by ItemArt, finding them by the same "PartNNN" names that
 * BuildParts assigns. A shot through the patched gun RPC, or a grenade becoming armed, restarts
 * playback at frame 0. LateUpdate then advances the frame by elapsed time up to the last frame and
 * goes idle, marked by a negative elapsed value.
 */
using HarmonyLib;
using UnityEngine;

namespace IncreaseHardMod.Visuals;

// Plays the model's part animation once per shot, or while a grenade is armed.
// Frame 0 is the rest pose.
internal sealed class ItemArtMotion : MonoBehaviour
{
   public string assetKey;
   public Transform visualRoot;
   private ArtModel _model;
   private Transform[] _parts;
   /// <summary>
   /// -1 means idle; 0 or more is seconds since playback started.
   /// </summary>
   private float _elapsed = -1f;
   private ItemGrenade _grenade;
   private bool _wasArmed;

   private void EnsureReady()
   {
      if (_model != null) return;
      _model = ItemArt.LoadModel(assetKey);
      _parts = new Transform[_model.parts.Length];
      for (int i = 0; i < _parts.Length; i++)
         _parts[i] = visualRoot.Find("Part" + i.ToString("D3"));
      _grenade = GetComponent<ItemGrenade>();
   }

   internal void Play()
   {
      EnsureReady();
      _elapsed = 0f;
      Sample(0f);
   }

   private void OnEnable()
   {
      // AddComponent runs OnEnable before the caller can set assetKey and visualRoot, so it
      // returns early until both are set.
      if (string.IsNullOrEmpty(assetKey) || visualRoot == null) return;
      EnsureReady();
      _elapsed = -1f;
      _wasArmed = false;
      Sample(0f);
   }

   [HarmonyPatch(typeof(ItemGun), "ShootBulletRPC")]
   private static class ShotAnimation
   {
      [HarmonyPostfix]
      private static void Postfix(ItemGun __instance)
      {
         __instance.GetComponent<ItemArtMotion>()?.Play();
      }
   }

   private void LateUpdate()
   {
      EnsureReady();
      if (_grenade != null)
      {
         // Start on the arming edge, return to rest when disarmed.
         if (_grenade.isActive && !_wasArmed)
            Play();
         else if (!_grenade.isActive && _wasArmed)
         {
            _elapsed = -1f;
            Sample(0f);
         }
         _wasArmed = _grenade.isActive;
      }
      if (_elapsed < 0f) return;
      _elapsed += Time.deltaTime;
      // With fps 30 and 10 frames, 0.1 s in gives frame 3; from 0.3 s on the frame is capped at 9,
      // and playback stops after sampling it.
      float frame = Mathf.Min(_elapsed * _model.fps, _model.frames - 1f);
      Sample(frame);
      if (frame >= _model.frames - 1f)
         _elapsed = -1f;
   }

   private void Sample(float frame)
   {
      for (int i = 0; i < _parts.Length; i++)
      {
         ArtPose[] samples = _model.parts[i].samples;
         if (_parts[i] == null || samples == null || samples.Length == 0)
            continue;
         // Frame 3.4 blends sample 3 toward 4 by 0.4; beyond a part's last sample both indices
         // clamp to it and Lerp and Slerp clamp t, holding the final pose.
         int from = Mathf.Min(Mathf.FloorToInt(frame), samples.Length - 1);
         int to = Mathf.Min(from + 1, samples.Length - 1);
         float t = frame - from;
         _parts[i].localPosition = Vector3.Lerp(samples[from].position, samples[to].position, t);
         _parts[i].localRotation = Quaternion.Slerp(samples[from].rotation, samples[to].rotation, t);
         _parts[i].localScale = Vector3.Lerp(samples[from].scale, samples[to].scale, t);
      }
   }
}
