using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using HarmonyLib;
using IncreaseHardMod.Networking;
using IncreaseHardMod.Localization;
using IncreaseHardMod.Hud;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace IncreaseHardMod.Skills;

/// <summary>
/// Per-player timed buffs keyed by Steam ID. Triggers run where damage and kills are seen, and the
/// master forwards the HUD timer to the owning client through EventCode.
/// </summary>
internal static class BuffPerks
{
    internal const byte EventCode = 167;

    internal const float SpeedFactor = 1.3f;
    internal const float IronSkinFactor = 0.6f;
    internal const float IronSkinThreshold = 0.35f;
    internal const float DamageFactor = 1.3f;

    private enum HitKind : byte { Gun, Laser, Melee, Other }

    private const float TranceWindow = 4f, KillCredit = 5f, SurgeSeconds = 5f;

    /// <summary>
    /// Until is when the effect ends and Ready is when it may fire again. A buff cannot retrigger
    /// until Ready, even after Until has passed.
    /// </summary>
    private static readonly Dictionary<(string Player, Buff Buff), (float Until, float Ready)> State = new();
    /// <summary>
    /// Holds HUD timers for the local player only, one per buff, so a second player's buff never
    /// appears here.
    /// </summary>
    private static readonly Dictionary<Buff, float> Shown = new();
    /// <summary>
    /// An entry is removed only when the enemy is killed and reported through OnKill.
    /// </summary>
    private static readonly Dictionary<Enemy, (PlayerAvatar Player, HitKind Kind, float Time)> LastHit = new();
    private static readonly Dictionary<string, List<float>> MeleeHits = new();
    private static readonly List<(PlayerAvatar Player, int PerTick, int Ticks, float Next)> Surges = new();

    internal static string NodeOf(Buff buff) => buff switch
    {
        Buff.Adrenaline => "IHM_ST_Adrenaline",
        Buff.IronSkin => "IHM_ST_IronSkin",
        Buff.HotBarrel => "IHM_ST_HotBarrel",
        Buff.Overheat => "IHM_ST_Overheat",
        Buff.BattleTrance => "IHM_ST_BattleTrance",
        _ => "IHM_ST_MendingSurge"
    };

    private static string Label(Buff buff, bool russian) => buff switch
    {
        Buff.Adrenaline => russian ? "АДРЕНАЛИН  +30% СКОРОСТИ" : "ADRENALINE  +30% SPEED",
        Buff.IronSkin => russian ? "ЖЕЛЕЗНАЯ КОЖА  -40% УРОНА" : "IRON SKIN  -40% DAMAGE TAKEN",
        Buff.HotBarrel => russian ? "РАСКАЛЁННЫЙ СТВОЛ  +30% УРОНА ОРУЖИЯ" : "HOT BARREL  +30% GUN DAMAGE",
        Buff.Overheat => russian ? "ПЕРЕГРЕВ  +30% УРОНА ЛАЗЕРА" : "OVERHEAT  +30% LASER DAMAGE",
        Buff.BattleTrance => russian ? "БОЕВОЙ ТРАНС  +30% УРОНА В БЛИЖНЕМ БОЮ" : "BATTLE TRANCE  +30% MELEE DAMAGE",
        _ => russian ? "ПРИЛИВ СИЛ  ЛЕЧЕНИЕ" : "MENDING SURGE  HEALING"
    };

    private static int Level(PlayerAvatar player, Buff buff) => SkillEffects.Level(player, NodeOf(buff));

    internal static bool Active(PlayerAvatar player, Buff buff)
        => player != null && !string.IsNullOrEmpty(player.steamID)
           && State.TryGetValue((player.steamID, buff), out var state)
           && state.Until > Time.time;

    private static bool Trigger(PlayerAvatar player, Buff buff)
    {
        if (player == null || string.IsNullOrEmpty(player.steamID)) return false;
        var level = Level(player, buff);
        if (level <= 0) return false;
        var key = (player.steamID, buff);
        var now = Time.time;
        // Cooldown gate. A trigger during cooldown returns false, so callers such as the Battle
        // Trance counter keep their state.
        if (State.TryGetValue(key, out var cur) && cur.Ready > now) return false;
        var seconds = PerkRules.BuffSeconds(level);
        State[key] = (now + seconds, now + PerkRules.BuffCooldown(level));
        // Healing is queued here, on the machine that triggered, and sent to nobody. StartSurge
        // also returns unless this is the master or single player.
        if (buff == Buff.MendingSurge) StartSurge(player, level);

        if (player.isLocal)
        {
            Show(buff, seconds);
        }
        else if (PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient
                 && player.photonView != null && player.photonView.Owner != null)
        {
            // Only the owning client receives the event. It reshows the timer there, while State
            // stays on the master.
            var options = new RaiseEventOptions { TargetActors = new[] { player.photonView.Owner.ActorNumber } };
            PhotonNetwork.RaiseEvent(EventCode, new object[] { (byte)buff, seconds }, options, SendOptions.SendReliable);
        }
        return true;
    }

    /// <summary>
    /// The 10 s cap matches the bound HandleEvent accepts, so local and remote timers behave the
    /// same.
    /// </summary>
    private static void Show(Buff buff, float seconds) => Shown[buff] = Time.time + Mathf.Clamp(seconds, 0f, 10f);

    internal static void HandleEvent(EventData e)
    {
        // Rejects malformed payloads. A byte above 5 is outside the six buffs, and s must be
        // finite and within (0, 10].
        if (e.CustomData is not object[] p || p.Length != 2 || p[0] is not byte b || b > 5
            || p[1] is not float s || !NetworkPayload.Finite(s) || s <= 0f || s > 10f) return;
        Show((Buff)b, s);
    }

    internal static float DamageFactorFor(PlayerAvatar player, bool melee, bool laser, bool gun)
    {
        if (player == null) return 1f;
        var factor = 1f;
        if (melee && Active(player, Buff.BattleTrance)) factor *= DamageFactor;
        if (laser && Active(player, Buff.Overheat)) factor *= DamageFactor;
        // "!laser" keeps a laser weapon that also reports as a gun from stacking Hot Barrel on top
        // of Overheat.
        if (gun && !laser && Active(player, Buff.HotBarrel)) factor *= DamageFactor;
        return factor;
    }

    internal static void NoteHit(PlayerAvatar player, Enemy enemy, bool melee, bool laser, bool gun)
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer() || player == null || enemy == null) return;
        // When several flags are set, the kind is chosen as Melee first, then Laser, then Gun.
        LastHit[enemy] = (player, melee ? HitKind.Melee : laser ? HitKind.Laser : gun ? HitKind.Gun : HitKind.Other, Time.time);
        if (laser) Trigger(player, Buff.Overheat);
        if (!melee || string.IsNullOrEmpty(player.steamID)) return;
        if (!MeleeHits.TryGetValue(player.steamID, out var list)) MeleeHits[player.steamID] = list = new List<float>();
        list.Add(Time.time);
        // Keeps only hits from the last 4 s. Three melee hits within that window start Battle
        // Trance.
        list.RemoveAll(t => Time.time - t > TranceWindow);
        // The list is cleared only when the trigger succeeds. During cooldown the hits keep
        // sliding through the window.
        if (list.Count >= 3 && Trigger(player, Buff.BattleTrance)) list.Clear();
    }

    internal static void OnKill(Enemy enemy)
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer() || enemy == null) return;
        if (!LastHit.TryGetValue(enemy, out var hit)) return;
        LastHit.Remove(enemy);
        // The kill counts only if the last hit landed within 5 s.
        if (hit.Player == null || Time.time - hit.Time > KillCredit) return;
        if (hit.Kind == HitKind.Gun) Trigger(hit.Player, Buff.HotBarrel);
        // Every credited kill, of any hit kind, attempts Mending Surge.
        Trigger(hit.Player, Buff.MendingSurge);
    }

    internal sealed class Controller : MonoBehaviour
    {
        private void Update()
        {
            // Walks the list backwards so RemoveAt does not skip entries.
            for (var i = Surges.Count - 1; i >= 0; i--)
            {
                var surge = Surges[i];
                if (Time.time < surge.Next) continue;
                var health = surge.Player != null ? surge.Player.playerHealth : null;
                if (health != null && !surge.Player.isDisabled && health.health > 0 && health.health < health.maxHealth)
                    health.HealOther(Mathf.Min(surge.PerTick, health.maxHealth - health.health), true);
                if (surge.Ticks <= 1) Surges.RemoveAt(i);
                else Surges[i] = (surge.Player, surge.PerTick, surge.Ticks - 1, surge.Next + 1f);
            }

            var russian = GameLanguage.Russian;
            foreach (Buff buff in Enum.GetValues(typeof(Buff)))
            {
                var key = "ihm.buff." + (byte)buff;
                if (Shown.TryGetValue(buff, out var until) && until > Time.time)
                    HudNotify.Status(key, Label(buff, russian) + "  "
                        + (until - Time.time).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + (russian ? " с" : "s"),
                        HudStyle.Good, 0.5f);
                else if (Shown.Remove(buff)) HudNotify.Clear(key);
            }
        }
    }

    [HarmonyPatch(typeof(PlayerHealth), nameof(PlayerHealth.Hurt))]
    private static class HurtTriggers
    {
        [HarmonyPrefix]
        [HarmonyPriority(Priority.Low + 1)]
        private static void Prefix(PlayerHealth __instance, ref int damage, bool hurtByHeal)
        {
            // Damage-over-time ticks ignore Iron Skin.
            if (IncreaseHardMod.Monsters.MonsterAfflictions.DotDamage > 0) return;
            var player = __instance != null ? __instance.playerAvatar : null;
            if (damage <= 0 || hurtByHeal || player == null || !player.isLocal
                || !BuffPerks.Active(player, Buff.IronSkin)) return;
            // For example, 10 damage becomes 6. Any hit of at least 1 still deals at least 1.
            damage = Mathf.Max(1, Mathf.RoundToInt(damage * IronSkinFactor));
        }

        [HarmonyPostfix]
        private static void Postfix(PlayerHealth __instance, int damage, int enemyIndex, bool hurtByHeal)
        {
            var player = __instance != null ? __instance.playerAvatar : null;
            // A fatal hit triggers nothing.
            if (player == null || !player.isLocal || hurtByHeal || damage <= 0 || __instance.health <= 0) return;
            if (enemyIndex >= 0) Trigger(player, Buff.Adrenaline);
            // With 100 max health, Iron Skin triggers once health drops below 35.
            if (__instance.health < __instance.maxHealth * IronSkinThreshold) Trigger(player, Buff.IronSkin);
        }
    }

    internal static float LocalSpeed => Active(SemiFunc.PlayerAvatarLocal(), Buff.Adrenaline) ? SpeedFactor : 1f;

    private static void StartSurge(PlayerAvatar player, int level)
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer() || player.playerHealth == null) return;
        // For example, with 100 max health and a share of 0.25, the total is 25, healed at 5 per
        // tick over 5 one-second ticks. A total of 23 rounds up to 5 per tick, which can heal
        // slightly more than the total.
        var total = Mathf.Max(1, Mathf.RoundToInt(player.playerHealth.maxHealth * PerkRules.SurgeShare(level)));
        var ticks = (int)SurgeSeconds;
        Surges.Add((player, Mathf.Max(1, Mathf.CeilToInt(total / (float)ticks)), ticks, Time.time + 1f));
    }
}
