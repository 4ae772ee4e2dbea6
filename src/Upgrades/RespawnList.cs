/*
 * Tracks enemies that are waiting to respawn and their remaining timers. Once a second, the master
 * client or singleplayer fills the shared list from EnemyDirector, and when at least two players
 * are in the room it sends the list to the others as an unreliable Photon event. Clients replace
 * their copy in HandleEvent after checking the payload. Lines turns the list into text, counting
 * each timer down by the time since it was measured or received.
 */
using System.Collections.Generic;
using System.Text;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using IncreaseHardMod.Networking;
using IncreaseHardMod.Localization;
using UnityEngine;

namespace IncreaseHardMod.Upgrades
{
    internal sealed class RespawnList : MonoBehaviour
    {
        internal const byte EventCode = 165;
        /// <summary>
        /// Caps both the entries measured here and the payloads HandleEvent accepts.
        /// </summary>
        private const int MaxEntries = 24;
        private static readonly List<(string Name, float Timer)> _entries = new();
        private static float _receivedAt;
        private static LevelGenerator _level;
        private float _next;

        private void Update()
        {
            // A new LevelGenerator instance means a new level, so entries from the previous one
            // are cleared.
            if (_level != LevelGenerator.Instance)
            {
                _level = LevelGenerator.Instance;
                _entries.Clear();
            }

            // Clients stop here and keep whatever HandleEvent last stored.
            if (!SemiFunc.IsMasterClientOrSingleplayer() || Time.unscaledTime < _next)
                return;
            _next = Time.unscaledTime + 1f;

            bool level;
            // If the check throws, the game is treated as not being in a level, which clears the
            // list.
            try { level = SemiFunc.RunIsLevel(); }
            catch { level = false; }
            if (!level)
            {
                _entries.Clear();
                return;
            }

            Measure();
            var room = PhotonNetwork.InRoom ? PhotonNetwork.CurrentRoom : null;
            if (room == null || room.PlayerCount < 2)
                return;

            // The payload is sent as two parallel arrays, the shape HandleEvent checks for.
            var names = new string[_entries.Count];
            var timers = new float[_entries.Count];
            for (int i = 0; i < _entries.Count; i++)
            {
                names[i] = _entries[i].Name;
                timers[i] = _entries[i].Timer;
            }
            // Sent unreliably; a lost packet is replaced by the next send a second later.
            PhotonNetwork.RaiseEvent(EventCode,
                new object[] { names, timers },
                new RaiseEventOptions { Receivers = ReceiverGroup.Others },
                SendOptions.SendUnreliable);
        }

        private static void Measure()
        {
            _entries.Clear();
            // The measure time is reset so Lines counts down from this moment.
            _receivedAt = Time.time;

            var director = EnemyDirector.instance;
            if (director == null || director.enemiesSpawned == null)
                return;
            foreach (var enemy in director.enemiesSpawned)
            {
                // Only enemies in the spawned list that are currently not spawned are listed.
                // Negative timers are clamped to 0.
                if (enemy == null || enemy.Spawned)
                    continue;
                var name = string.IsNullOrEmpty(enemy.enemyName) ? "Monster" : enemy.enemyName;
                _entries.Add((name, Mathf.Max(0f, enemy.DespawnedTimer)));
                // The cap applies in spawn-list order, before sorting by the soonest respawn.
                if (_entries.Count >= MaxEntries)
                    break;
            }
            _entries.Sort((a, b) => a.Timer.CompareTo(b.Timer));
        }

        internal static void HandleEvent(EventData e)
        {
            if (e.CustomData is not object[] data
                || data.Length != 2
                || data[0] is not string[] names
                || data[1] is not float[] timers
                || names.Length != timers.Length
                || names.Length > MaxEntries)
                return;

            var parsed = new List<(string Name, float Timer)>();
            for (int i = 0; i < names.Length; i++)
            {
                // A single non-finite, negative or over-an-hour timer rejects the whole payload
                // and keeps the current entries.
                if (!NetworkPayload.Finite(timers[i]) || timers[i] < 0f || timers[i] > 3600f)
                    return;
                string name = names[i] ?? "";
                // Names are cut to 40 characters, and a null name becomes empty.
                if (name.Length > 40)
                    name = name.Substring(0, 40);
                parsed.Add((name, timers[i]));
            }
            _entries.Clear();
            _entries.AddRange(parsed);
            _receivedAt = Time.time;
        }

        internal static string Lines(int maxLines)
        {
            var sb = new StringBuilder();
            bool ru = GameLanguage.Russian;
            sb.Append(ru ? "Возрождаются: " : "Respawning: ").Append(_entries.Count);
            float age = Time.time - _receivedAt;
            int shown = 0;
            foreach (var entry in _entries)
            {
                if (shown >= maxLines)
                {
                    sb.Append("\n  +").Append(_entries.Count - shown)
                      .Append(ru ? " ещё" : " more");
                    break;
                }
                // Rounds up so a countdown shows 0:00 only when it has reached zero. For example,
                // Timer 75 and age 10.3 give 64.7, which becomes 65 and prints "1:05".
                int sec = Mathf.CeilToInt(Mathf.Max(0f, entry.Timer - age));
                sb.Append("\n  ")
                  .Append(EnemyText.Name(entry.Name))
                  .Append(' ')
                  .Append(sec / 60).Append(':').Append((sec % 60).ToString("00"));
                shown++;
            }
            return sb.ToString();
        }
    }
}
