/*
 * Stores two extra colour choices for each cosmetic slot of the mod's costumes and applies them
 * when the game colours player materials. It also shares these choices with other players in a
 * Photon room. Harmony patches hook four game methods. The ColorSet prefix recolours tagged
 * materials. The palette click and selected-colour patches redirect the colour menu to the channel
 * being picked, and a Start postfix attaches the picker buttons. The local array is parsed from
 * config on first use, written back on every change, and packed into bytes that stay cached until
 * the next change. Sync polls that cache to publish it, and reads other players' properties to
 * recolour their avatars.
 */
using System;
using System.Collections.Generic;
using System.Text;
using ExitGames.Client.Photon;
using HarmonyLib;
using IncreaseHardMod.Valuables;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace IncreaseHardMod.Cosmetics
{
    // Custom costumes carry up to two recolourable channels. The local choices are kept per
    // cosmetic slot and channel (palette index 0..253, -1 for the natural colour), saved in
    // the config as slot:channel:colour entries and published as a packed player property
    // so remote avatars recolour too.
    internal static class CostumeChannels
    {
        /// <summary>
        /// Choices sit in one flat array indexed slot * Extra + channel - 1, so slot 3, channel 2
        /// lands at index 7.
        /// </summary>
        internal const int Extra = 2;
        internal const string PropertyKey = "ihmCC";
        private const string IdPrefix = "modded:IncreaseDifficultyMod.";
        internal static readonly int Slots = Enum.GetValues(typeof(SemiFunc.CosmeticType)).Length;
        /// <summary>
        /// Unpacked remote choices, keyed by array reference, so a hit needs the same byte[]
        /// instance the player property returned earlier.
        /// </summary>
        private static readonly Dictionary<byte[], int[]> Remote = new();
        private static int[] _local;
        /// <summary>
        /// Packed copy of the local choices; SetLocal clears it so the next read builds a new
        /// array.
        /// </summary>
        private static byte[] _packed;

        [HarmonyPatch(typeof(PlayerMaterial), nameof(PlayerMaterial.ColorSet))]
        private static class ChannelColour
        {
            private static void Prefix(PlayerMaterial __instance, int _albedoColor, int _emissionColor, ref int _colorIndex)
            {
                try
                {
                    var tag = __instance.GetComponent<CostumeChannelTag>();
                    // Untagged materials and channel 0 are left entirely to the game.
                    if (tag == null || tag.channel is < 1 or > Extra) return;
                    var cosmetics = __instance.cosmetic != null ? __instance.cosmetic.playerCosmetics : null;
                    var colours = cosmetics != null ? ColoursOf(cosmetics) : null;
                    int slot = (int)__instance.cosmeticType;
                    // A null colour set (remote player with no published property) or an unknown
                    // slot counts as "no choice" (-1).
                    int colour = colours != null && slot >= 0 && slot < Slots
                        ? colours[slot * Extra + tag.channel - 1] : -1;
                    var palette = MetaManager.instance != null ? MetaManager.instance.colors : null;
                    // A chosen index beyond the current palette also falls back to -1, so
                    // palette[colour] below is only read when the palette exists and holds that
                    // index.
                    if (palette == null || colour >= palette.Count) colour = -1;
                    if (!tag.optional)
                    {
                        // With no choice, the game's own index for the slot stays in place.
                        if (colour >= 0) _colorIndex = colour;
                        return;
                    }
                    // Optional channels write the colour straight into the material and fall
                    // back to their natural colour when none is chosen.
                    var material = __instance.material;
                    if (material == null) return;
                    var natural = colour >= 0 ? palette[colour].color : tag.natural;
                    // Only RGB is replaced; the material's existing albedo alpha is kept.
                    material.SetColor(_albedoColor, new Color(natural.r, natural.g, natural.b,
                        material.GetColor(_albedoColor).a));
                    // An emission of 0 leaves the emission colour untouched; otherwise it is the
                    // same colour scaled by that factor.
                    if (tag.emission > 0f) material.SetColor(_emissionColor, natural * tag.emission);
                }
                catch (Exception e) { Plugin.Log?.LogWarning($"[Cosmetics] Channel colour failed: {e.Message}"); }
            }
        }

        [HarmonyPatch(typeof(MetaManager), nameof(MetaManager.CosmeticColorSet))]
        private static class ChannelClick
        {
            // While a channel is being picked for this slot, the click sets that channel
            // instead of the slot's own colour.
            private static bool Prefix(int _index, int _colorID)
            {
                // Returning false tells Harmony to skip the game's method, so the slot's main
                // colour stays unchanged while a channel is being picked.
                if (ChannelPicker.Channel < 1 || ChannelPicker.Slot != _index) return true;
                SetLocal(_index, ChannelPicker.Channel, _colorID);
                ChannelPicker.Dirty = true;
                return false;
            }
        }

        [HarmonyPatch(typeof(MenuPageColor), nameof(MenuPageColor.SelectedColorIDGet))]
        private static class ChannelSelected
        {
            private static void Postfix(MenuPageColor __instance, ref int __result)
            {
                // Only a chosen colour overrides the highlighted swatch; with -1 the game's
                // selection is shown.
                if (ChannelPicker.Channel < 1 || ChannelPicker.Slot != __instance.colorKey) return;
                int local = GetLocal(ChannelPicker.Slot, ChannelPicker.Channel);
                if (local >= 0) __result = local;
            }
        }

        [HarmonyPatch(typeof(MenuPageColor), nameof(MenuPageColor.Start))]
        private static class ChannelButtons
        {
            private static void Postfix(MenuPageColor __instance)
            {
                // A failure here is logged instead of leaving Start with an exception.
                try { ChannelPicker.Attach(__instance); }
                catch (Exception e) { Plugin.Log?.LogError($"[Cosmetics] Channel buttons failed: {e}"); }
            }
        }

        /// <summary>
        /// Polls every half second. It republishes the local packed bytes when the room or the
        /// cached array changes, and recolours remote avatars whose property array changed.
        /// </summary>
        internal sealed class Sync : MonoBehaviour
        {
            /// <summary>
            /// Last property array seen per remote avatar, compared by reference.
            /// </summary>
            private readonly Dictionary<PlayerAvatar, byte[]> _applied = new();
            private readonly List<PlayerAvatar> _gone = new();
            private float _next;
            private string _room;
            private byte[] _sent;

            private void Update()
            {
                if (Time.unscaledTime < _next) return;
                // Unscaled time keeps polling while the game's time scale is zero.
                _next = Time.unscaledTime + 0.5f;
                if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null || PhotonNetwork.LocalPlayer == null)
                {
                    // Leaving a room forgets everything, so rejoining republishes and re-reads all
                    // remote players.
                    if (_room != null) { _room = null; _sent = null; _applied.Clear(); Remote.Clear(); }
                    return;
                }
                try
                {
                    var room = PhotonNetwork.CurrentRoom.Name;
                    var packed = LocalPacked;
                    // packed != _sent is a reference test; because LocalPacked returns the same
                    // cached array until SetLocal clears it, a new array means the choices
                    // changed.
                    if (room != _room || packed != _sent)
                    {
                        _room = room;
                        _sent = packed;
                        var mine = PhotonNetwork.LocalPlayer;
                        var hash = new Hashtable();
                        hash.Add(PropertyKey, packed);
                        mine.SetCustomProperties(hash);
                    }
                    var players = GameDirector.instance != null ? GameDirector.instance.PlayerList : null;
                    if (players == null) return;
                    foreach (var avatar in players)
                    {
                        if (avatar == null || avatar.isLocal) continue;
                        var bytes = PropertyOf(avatar);
                        // Unchanged property reference for this avatar: nothing to redo.
                        if (_applied.TryGetValue(avatar, out var known) && known == bytes) continue;
                        _applied[avatar] = bytes;
                        // First sighting of a player without the property needs no recolour, only
                        // recording.
                        if (known == null && bytes == null) continue;
                        Reapply(avatar.playerCosmetics);
                        // The death head carries its own cosmetics and is recoloured too.
                        if (avatar.playerDeathHead != null) Reapply(avatar.playerDeathHead.playerCosmetics);
                    }
                    // Entries whose key now compares equal to null are collected first and removed
                    // after the loop, because a dictionary can't be modified while it is
                    // enumerated.
                    foreach (var pair in _applied)
                        if (pair.Key == null) _gone.Add(pair.Key);
                    foreach (var avatar in _gone) _applied.Remove(avatar);
                    _gone.Clear();
                }
                catch (Exception e) { Plugin.Log?.LogWarning($"[Cosmetics] Channel sync failed: {e.Message}"); }
            }
        }

        private static int[] Local
        {
            get
            {
                if (_local != null) return _local;
                // A missing config entry parses to all -1, meaning natural colour everywhere.
                _local = Parse(ModConfig.CostumeChannelColors != null ? ModConfig.CostumeChannelColors.Value : null);
                return _local;
            }
        }

        internal static int GetLocal(int slot, int channel)
        {
            // Out-of-range slot or channel answers -1 instead of throwing.
            if (slot < 0 || slot >= Slots || channel is < 1 or > Extra) return -1;
            return Local[slot * Extra + channel - 1];
        }

        internal static void SetLocal(int slot, int channel, int colour)
        {
            if (slot < 0 || slot >= Slots || channel is < 1 or > Extra) return;
            // Anything outside 0..253 is stored as -1, which also keeps Pack's +1 encoding within
            // a byte.
            if (colour < 0 || colour > 253) colour = -1;
            int i = slot * Extra + channel - 1;
            // An unchanged value skips the config write and keeps the cached packed array, so Sync
            // doesn't republish.
            if (Local[i] == colour) return;
            Local[i] = colour;
            _packed = null;
            if (ModConfig.CostumeChannelColors != null) ModConfig.CostumeChannelColors.Value = Format(Local);
        }

        /// <summary>
        /// Reads comma-separated slot:channel:colour entries, for example "3:2:10", which sets
        /// index 7 to 10. Malformed or out-of-range entries are skipped, and a later duplicate
        /// overwrites an earlier one.
        /// </summary>
        internal static int[] Parse(string text)
        {
            var all = new int[Slots * Extra];
            for (int i = 0; i < all.Length; i++) all[i] = -1;
            if (string.IsNullOrEmpty(text)) return all;
            foreach (string item in text.Split(','))
            {
                var parts = item.Split(':');
                if (parts.Length != 3 || !int.TryParse(parts[0], out int s) || !int.TryParse(parts[1], out int c)
                    || !int.TryParse(parts[2], out int colour)) continue;
                if (s >= 0 && s < Slots && c is >= 1 and <= Extra && colour is >= 0 and <= 253)
                    all[s * Extra + c - 1] = colour;
            }
            return all;
        }

        /// <summary>
        /// Inverse of Parse: index 7 holding 10 becomes "3:2:10"; unset entries are omitted, so an
        /// all -1 array gives "".
        /// </summary>
        internal static string Format(int[] colours)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < colours.Length; i++)
            {
                if (colours[i] < 0) continue;
                if (sb.Length > 0) sb.Append(',');
                sb.Append(i / Extra).Append(':').Append(i % Extra + 1).Append(':').Append(colours[i]);
            }
            return sb.ToString();
        }

        internal static byte[] Pack(int[] colours)
        {
            var bytes = new byte[colours.Length];
            for (int i = 0; i < colours.Length; i++)
                bytes[i] = colours[i] < 0 || colours[i] > 253 ? (byte)0 : (byte)(colours[i] + 1);
            return bytes;
        }

        internal static int[] Unpack(byte[] bytes)
        {
            // A length mismatch, such as a sender with a different slot count, is rejected as
            // null.
            if (bytes == null || bytes.Length != Slots * Extra) return null;
            var colours = new int[bytes.Length];
            for (int i = 0; i < bytes.Length; i++) colours[i] = bytes[i] - 1;
            return colours;
        }

        internal static byte[] LocalPacked => _packed ??= Pack(Local);

        internal static byte[] PropertyOf(PlayerAvatar avatar)
        {
            var owner = avatar != null && avatar.photonView != null ? avatar.photonView.Owner : null;
            // Null when the avatar has no owner, the key is absent or the value isn't a byte
            // array.
            return owner != null && owner.CustomProperties.TryGetValue(PropertyKey, out object value)
                ? value as byte[] : null;
        }

        private static int[] ColoursOf(PlayerCosmetics cosmetics)
        {
            PlayerAvatar avatar = null;
            if (cosmetics.deathHead != null && cosmetics.deathHead.playerAvatar != null)
                avatar = cosmetics.deathHead.playerAvatar;
            else if (cosmetics.playerAvatarVisuals != null)
                avatar = cosmetics.playerAvatarVisuals.playerAvatar;
            // The local player, an avatar that can't be resolved, and single-player all use the
            // local choices.
            if (avatar == null || avatar.isLocal || !SemiFunc.IsMultiplayer()) return Local;
            var bytes = PropertyOf(avatar);
            if (bytes == null) return null;
            if (Remote.TryGetValue(bytes, out int[] cached)) return cached;
            // The cache is dropped wholesale past 64 entries rather than evicted one by one; a
            // null from Unpack is cached as well.
            if (Remote.Count > 64) Remote.Clear();
            return Remote[bytes] = Unpack(bytes);
        }

        internal static void Reapply(PlayerCosmetics cosmetics)
        {
            // Nothing is redone before the cosmetics' first setup, or when any equipped colour is
            // still negative.
            if (cosmetics == null || cosmetics.firstSetup || cosmetics.colorsEquipped == null) return;
            foreach (int colour in cosmetics.colorsEquipped) if (colour < 0) return;
            // A copy is passed, so the setup call never receives the cosmetics' own colorsEquipped
            // array.
            cosmetics.SetupColorsLogic((int[])cosmetics.colorsEquipped.Clone());
        }

        /// <summary>
        /// Pushes the local cosmetic state through the manager, then recolours the body, death head
        /// and expressions preview.
        /// </summary>
        internal static void ReapplyLocal()
        {
            var manager = MetaManager.instance;
            if (manager != null) manager.CosmeticPlayerUpdateLocal(false, false);
            if (PlayerController.instance == null) return;
            var avatar = PlayerController.instance.playerAvatarScript;
            if (avatar == null) return;
            Reapply(avatar.playerCosmetics);
            if (avatar.playerDeathHead != null) Reapply(avatar.playerDeathHead.playerCosmetics);
            if (PlayerExpressionsUI.instance != null && PlayerExpressionsUI.instance.playerAvatarVisuals != null)
                Reapply(PlayerExpressionsUI.instance.playerAvatarVisuals.playerCosmetics);
        }

        // Channel indices a custom costume's materials use. A missing or unreadable
        // definition answers empty.
        internal static List<int> Channels(string modelKey)
        {
            var result = new List<int>();
            try
            {
                var definition = ValuableVisuals.Load(modelKey);
                foreach (var mat in definition.materials)
                {
                    // Tinted materials always count, with their channel clamped into 0..Extra
                    // (channel 5 becomes 2). Untinted ones count only for channels 1..Extra. The
                    // result is distinct and ascending.
                    int c = mat.tint ? Mathf.Clamp(mat.channel, 0, Extra)
                        : (mat.channel is >= 1 and <= Extra ? mat.channel : -1);
                    if (c >= 0 && !result.Contains(c)) result.Add(c);
                }
                result.Sort();
            }
            catch (Exception) { result.Clear(); }
            return result;
        }

        // Channels of the mod costume equipped in a slot; empty when there is none.
        internal static List<int> ChannelsForSlot(int slot)
        {
            var manager = MetaManager.instance;
            if (manager == null || manager.cosmeticEquipped == null || manager.cosmeticAssets == null)
                return new List<int>();
            // The first equipped mod asset of this slot type decides; its model key is the asset
            // id after the prefix.
            foreach (int asset in manager.cosmeticEquipped)
            {
                if (asset < 0 || asset >= manager.cosmeticAssets.Count) continue;
                var cos = manager.cosmeticAssets[asset];
                if (cos == null || (int)cos.type != slot || cos.assetId == null
                    || !cos.assetId.StartsWith(IdPrefix, StringComparison.Ordinal)) continue;
                return Channels(cos.assetId.Substring(IdPrefix.Length));
            }
            return new List<int>();
        }
    }

    /// <summary>
    /// Marker on a costume material read by the ColorSet prefix. It holds the channel (1..Extra),
    /// whether the channel is optional, the colour used when none is chosen, and an emission factor
    /// where 0 disables emission.
    /// </summary>
    internal sealed class CostumeChannelTag : MonoBehaviour
    {
        public int channel;
        public bool optional;
        public Color natural;
        public float emission;
    }
}
