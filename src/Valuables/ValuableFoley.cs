/*
 * Plays impact and event sounds for valuables, keyed by material. Impact maps an asset key to a
 * sound index, and Preset clones a donor PhysAudio so its impact and break cues use that sound.
 * Contact and Emit decide on the master or in singleplayer. In multiplayer they broadcast through
 * an RPC that receivers accept only from the master.
 */
using System;
using Photon.Pun;
using UnityEngine;
using IncreaseHardMod.Visuals;

namespace IncreaseHardMod.Valuables;

internal sealed class ValuableFoley : MonoBehaviour
{
    /// <summary>
    /// These values index Names, so both lists must keep the same order.
    /// </summary>
    internal const int Metal = 0, Plastic = 1, Glass = 2, Bone = 3, Paper = 4, Roll = 5, Motor = 6, Flip = 7, Drip = 8, Tube = 9,
        Porcelain = 10, Plush = 11, DogBark = 12, DogArf = 13, DogWhine = 14, DogYip = 15;
    static readonly string[] Names = { "metal", "plastic", "glass", "bone", "paper", "roll", "motor", "flip", "drip", "tube", "porcelain", "plush", "dog_bark", "dog_arf", "dog_whine", "dog_yip" };
    PhotonView _view; float _last = -10f; int _impact;
    void Start()
    {
        _view = GetComponent<PhotonView>();
        _impact = Impact(GetComponent<ValuableArtInstance>().assetKey);
    }
    /// <summary>
    /// Keys with no match fall back to Metal; any key with the "ritual_reward_coffin_" prefix
    /// counts as Glass.
    /// </summary>
    internal static int Impact(string key) => key == "plush_corgi" ? Plush
        : key == "maneki_neko" ? Porcelain
        : key == "ritual_reward_sun" || key.StartsWith("ritual_reward_coffin_", System.StringComparison.Ordinal) || key == "crystal_skull" || key == "water_timer" || key == "whiskey_bottle" ? Glass
        : key == "skeleton" ? Bone
        : key == "bath_gift_set" ? Paper
        : key == "robot_vacuum" || key == "ram_pair" ? Plastic : Metal;
    internal static PhysAudio Preset(string key, PhysAudio donor)
    {
        PhysAudio preset = UnityEngine.Object.Instantiate(donor);
        // e.g. a glass key gives cue "valuable_glass"; S captures cue by reference, so later
        // reassignment changes later calls.
        string cue = "valuable_" + Names[Impact(key)];
        Sound S(float volume) { Sound sound = ItemAudio.Cue(cue, volume); sound.Type = AudioManager.AudioType.MaterialImpact; return sound; }
        preset.impactLight = S(.10f); preset.impactMedium = S(.20f); preset.impactHeavy = S(.32f);
        // Only the break and destroy cues switch to porcelain_break; the impact cues were already
        // built.
        if (key == "maneki_neko") cue = "valuable_porcelain_break";
        preset.breakLight = S(.13f); preset.breakMedium = S(.23f); preset.breakHeavy = S(.32f); preset.destroy = S(.35f);
        return preset;
    }

    internal void Contact(float speed)
    {
        // Needs speed above .24 and .18 s since the last sound; gain is speed × .1 clamped to
        // .045..25, so speed 1 gives .1 and speed .3 gives .045.
        if (speed > .24f && Time.time - _last > .18f)
            Emit(_impact, Mathf.Clamp(speed * .10f, .045f, .25f));
    }
    internal void Emit(int cue, float gain)
    {
        // _last is shared with Contact, so any emitted sound also delays contact sounds.
        if (!SemiFunc.IsMasterClientOrSingleplayer() || cue < 0 || cue >= Names.Length || Time.time - _last < .08f) return;
        _last = Time.time;
        if (_view is null) _view = GetComponent<PhotonView>();
        // RpcTarget.All includes the sender, so in multiplayer the master plays through the RPC
        // too.
        if (GameManager.Multiplayer()) _view.RPC(nameof(IHM_ValuableSound), RpcTarget.All, cue, gain);
        else Play(cue, gain);
    }
    [PunRPC]
    void IHM_ValuableSound(int cue, float gain, PhotonMessageInfo info = default)
    {
        // Drops calls not sent by the master or with an out-of-range cue or non-finite gain; Play
        // still clamps gain to 0..35.
        if (!SemiFunc.MasterOnlyRPC(info) || cue < 0 || cue >= Names.Length || !ValuableDynamics.Finite(gain)) return;
        Play(cue, gain);
    }
    void Play(int cue, float gain) => ItemAudio.Cue("valuable_" + Names[cue], Mathf.Clamp(gain, 0f, .35f))
        .Play(transform.position);
}

/// <summary>
/// Forwards each collision's relative speed to owner, which must be assigned for any sound to play.
/// </summary>
internal sealed class ValuableContact : MonoBehaviour
{
    internal ValuableFoley owner;
    void OnCollisionEnter(Collision collision) { if (owner != null) owner.Contact(collision.relativeVelocity.magnitude); }
}
