/*
 * Runs the courier gacha, keeping the owned couriers, coins and half fragments in config values. A
 * pull spends a coin. A new courier sets its bit and becomes the current look; a duplicate adds a
 * half, and every two halves refund a coin. LookToSend makes sure the look shared with others uses
 * a courier the player owns.
 */
using System;
using IncreaseHardMod.Hud;
using IncreaseHardMod.Visuals;
using UnityEngine;

namespace IncreaseHardMod.Courier
{
    // Коллекция хранится 16 битами; дубликат даёт полфрагмента, две половины дают монету.
    internal static class CourierGacha
    {
        /// <summary>
        /// The mask keeps only one bit per key in CourierLook.Keys, so stray higher bits in config
        /// are ignored.
        /// </summary>
        internal static int Owned => ModConfig.CourierOwned.Value & ((1 << CourierLook.Keys.Length) - 1);
        internal static bool HasCourier => Owned != 0;
        internal static bool Owns(int animal) => (Owned & (1 << animal)) != 0;
        /// <summary>
        /// Coins and Halves read a negative stored value as 0.
        /// </summary>
        internal static int Coins => Mathf.Max(0, ModConfig.CourierCoins.Value);
        internal static int Halves => Mathf.Max(0, ModConfig.CourierFragments.Value);

        internal static void GiveStarterCoin()
        {
            // The flag makes the starter coin a one-time grant across sessions.
            if (ModConfig.CourierStarterCoinGiven.Value)
                return;
            ModConfig.CourierStarterCoinGiven.Value = true;
            ModConfig.CourierCoins.Value = Coins + 1;
        }

        internal static void AddCoin()
        {
            ModConfig.CourierCoins.Value = Coins + 1;
            // The toast reads Coins after the increment, so it shows the new total.
            HudNotify.Toast(CourierManager.L(
                $"GACHA COIN FOUND! ({Coins})  OPEN THE COURIER MENU [{ModConfig.CourierMenuKey.Value}] TO PULL",
                $"НАЙДЕНА МОНЕТА ГАЧИ! ({Coins})  ОТКРОЙТЕ МЕНЮ КУРЬЕРА [{ModConfig.CourierMenuKey.Value}]"),
                HudStyle.Title, 5f, "courier_coin");
            try { ItemAudio.Cue("courier_find", 0.5f).Play(PlayerAvatar.instance.transform.position); } catch { }
        }

        internal static bool TryPull(out int animal, out bool isNew)
        {
            animal = -1;
            isNew = false;
            if (Coins <= 0) return false;
            // The coin is spent before the roll, and a false return means nothing changed.
            ModConfig.CourierCoins.Value = Coins - 1;
            animal = CourierRules.Pull(UnityEngine.Random.value);
            isNew = !Owns(animal);
            if (isNew)
            {
                ModConfig.CourierOwned.Value = Owned | (1 << animal);
                // Новое существо сразу становится текущим видом курьера.
                CourierRules.UnpackLook(CourierLook.Local, out _, out int main, out int second, out int accent);
                CourierLook.Local = CourierRules.PackLook(animal, main, second, accent);
            }
            else
            {
                // Example: with 1 half stored, a duplicate makes 2, which becomes 0 halves plus
                // one refunded coin. So two duplicates together give back one pull.
                int half = Halves + 1;
                if (half >= 2)
                {
                    half -= 2;
                    ModConfig.CourierCoins.Value = Coins + 1;
                }
                ModConfig.CourierFragments.Value = half;
            }
            return true;
        }

        /// <summary>
        /// Returns -1 when no courier is owned. If the current look names a courier the player does
        /// not own, it switches to the lowest-indexed owned courier, keeps the colors and saves
        /// that look.
        /// </summary>
        internal static int LookToSend()
        {
            if (!HasCourier) return -1;
            int packed = CourierLook.Local;
            CourierRules.UnpackLook(packed, out int animal, out int main, out int second, out int accent);
            if (Owns(animal)) return packed;
            for (int i = 0; i < CourierLook.Keys.Length; i++)
            {
                if (!Owns(i)) continue;
                CourierLook.Local = CourierRules.PackLook(i, main, second, accent);
                return CourierLook.Local;
            }
            return -1;
        }
    }
}
