using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;

namespace IncreaseHardMod.Quests
{
    /// <summary>
    /// Per-player quest ranking that carries across runs and restarts.
    ///
    /// Keyed by the save name and the player's Steam ID, so each save counts separately.
    /// Persisted to a plain "Key=count" text file in the BepInEx config folder.
    ///
    /// In a room, the host's save name rides on the room's custom properties and every
    /// non-host client keys progress by THAT name, so the whole team advances off one
    /// shared ledger.
    /// </summary>
    public static class QuestRankProgress
    {
        private static bool _loaded;

        // Room custom property carrying the host's save name to non-host clients.
        private const string SaveProperty = "ihm_save";
        private const string GenPrefix = "gen|";
        private static string _published;
        private static Room _publishedRoom;

        /// <summary>
        /// The save name progress is keyed by on this machine: the host's room value for
        /// non-host room members, otherwise this machine's own loaded save.
        /// </summary>
        internal static string CurrentSave()
        {
            try
            {
                // Non-host members use the host's published name so their keys match the shared
                // ledger; until it arrives they count under "unsaved".
                if (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient)
                {
                    string shared = PhotonNetwork.CurrentRoom?.CustomProperties[SaveProperty] as string;
                    return !string.IsNullOrEmpty(shared) ? shared : "unsaved";
                }

                string own = StatsManager.instance != null ? StatsManager.instance.saveFileCurrent : null;
                // The host's own key carries the generation suffix, so the name it publishes
                // already includes it.
                return string.IsNullOrEmpty(own) ? "unsaved" : WithGeneration(own);
            }
            catch
            {
                // Any failure in the Photon or game lookups falls back to the shared "unsaved" key
                // instead of throwing.
                return "unsaved";
            }
        }

        private static string WithGeneration(string save)
        {
            EnsureLoaded();
            // Generation 0 or 1 keeps the bare name, so saves that were never deleted keep their
            // keys; generation 3 of "s1" reads "s1#3".
            if (!Completions.TryGetValue(GenPrefix + save, out int generation) || generation <= 1)
            {
                return save;
            }
            return save + "#" + generation.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>Publish this machine's save name to the room (host only, change-driven).</summary>
        internal static void PublishSave()
        {
            if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient || StatsManager.instance == null)
            {
                return;
            }
            if (string.IsNullOrEmpty(StatsManager.instance.saveFileCurrent))
            {
                return;
            }

            string key = CurrentSave();
            // Change-driven: the room property is only set when the key differs from the last one
            // sent, avoiding a network update on every call.
            if (key == _published && PhotonNetwork.CurrentRoom == _publishedRoom)
            {
                return;
            }

            Room room = PhotonNetwork.CurrentRoom;
            if (room == null)
            {
                return;
            }

            // When the room already holds this save, only remember it as published.
            if (room.CustomProperties[SaveProperty] is string current && current == key)
            {
                _published = key;
                _publishedRoom = room;
                return;
            }

            room.SetCustomProperties(new Hashtable { [SaveProperty] = key });
            _published = key;
            _publishedRoom = room;
        }


        private static string Key(string steamId)
        {
            return CurrentSave() + "|" + steamId;
        }

        private static readonly Dictionary<string, int> Completions = new Dictionary<string, int>();

        private static string FilePath
        {
            // Shared by every save and player on this machine; one line per key.
            get { return System.IO.Path.Combine(Paths.ConfigPath, "com.lanrorio.increasehardmod.quest_ranks.txt"); }
        }

        private static void EnsureLoaded()
        {
            if (_loaded)
            {
                return;
            }
            // Set before reading so a missing file is not retried on every call; the ledger then
            // starts empty. An unreadable file is retried on a later call.
            _loaded = true;

            try
            {
                if (!File.Exists(FilePath))
                {
                    return;
                }

                foreach (string raw in File.ReadAllLines(FilePath))
                {
                    // The last '=' splits key from count, so a save name that contains '=' still
                    // parses.
                    int eq = raw.LastIndexOf('=');
                    if (eq <= 0)
                    {
                        continue;
                    }

                    string key = raw.Substring(0, eq).Trim();
                    string value = raw.Substring(eq + 1).Trim();

                    // '|' separates save from steamId.
                    if (key.IndexOf('|') >= 0
                        && int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int count))
                    {
                        Completions[key] = count;
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"[Quests] Could not read quest ranks: {e.Message}");
                _loaded = false;
            }
        }

        private static void Save()
        {
            if (!_loaded)
            {
                return;
            }
            try
            {
                List<string> lines = new List<string>(Completions.Count);
                foreach (KeyValuePair<string, int> entry in Completions)
                {
                    lines.Add(entry.Key + "=" + entry.Value.ToString(CultureInfo.InvariantCulture));
                }
                // Rewrites the whole file on every change; a failed write only logs and leaves
                // memory ahead of disk.
                File.WriteAllLines(FilePath, lines);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"[Quests] Could not save quest ranks: {e.Message}");
            }
        }

        public static int GetCompletions(string steamId)
        {
            if (string.IsNullOrEmpty(steamId))
            {
                return 0;
            }
            EnsureLoaded();
            return Completions.TryGetValue(Key(steamId), out int count) ? count : 0;
        }

        /// <summary>
        /// Completions needed to climb FROM a rank. Values are read live, so changing the
        /// config reshapes everyone's standing immediately.
        /// </summary>
        private static int StepFrom(QuestRank rank)
        {
            switch (rank)
            {
                case QuestRank.A:
                    // Each step is clamped to at least 1 so a zero or negative config value cannot
                    // make the ladder loop without consuming completions.
                    return Math.Max(1, ModConfig.QuestCompletionsAtoS.Value);
                case QuestRank.S:
                    return Math.Max(1, ModConfig.QuestCompletionsStoSS.Value);
                case QuestRank.SS:
                    return Math.Max(1, ModConfig.QuestCompletionsSStoSSS.Value);
                default:
                    return Math.Max(1, ModConfig.QuestCompletionsPerRank.Value);
            }
        }

        /// <summary>Walks the completion total up the ladder step by step.</summary>
        private static void Resolve(int completions, out QuestRank rank, out int intoRank)
        {
            int index = 0;
            int remaining = Math.Max(0, completions);
            // Stops at index 8, the top of the ladder; completions beyond it stay in intoRank.
            // Example with every step 3: 7 completions climb two ranks and leave 1.
            while (index < 8 && remaining >= StepFrom((QuestRank)index))
            {
                remaining -= StepFrom((QuestRank)index);
                index++;
            }
            rank = (QuestRank)index;
            intoRank = remaining;
        }

        public static QuestRank GetRank(string steamId)
        {
            Resolve(GetCompletions(steamId), out QuestRank rank, out _);
            return rank;
        }

        /// <summary>Completions banked toward the next rank.</summary>
        public static int ProgressIntoRank(string steamId)
        {
            Resolve(GetCompletions(steamId), out _, out int into);
            return into;
        }

        /// <summary>Completions needed for the next rank from the current one.</summary>
        public static int RequiredForNextRank(string steamId)
        {
            // At the top rank this still returns the step for that rank, even though no higher
            // rank follows.
            return StepFrom(GetRank(steamId));
        }

        /// <summary>Records one completion. Returns true when it crossed a rank tier.</summary>
        public static bool AddCompletion(string steamId)
        {
            if (string.IsNullOrEmpty(steamId))
            {
                return false;
            }
            EnsureLoaded();

            // Both ranks are resolved against the live config, so a crossing is reported only by
            // the step this one completion took.
            int before = GetCompletions(steamId);
            Resolve(before, out QuestRank oldRank, out _);

            int after = before + 1;
            Completions[Key(steamId)] = after;
            // Saved on every completion, so progress survives a crash mid-run.
            Save();

            Resolve(after, out QuestRank newRank, out _);
            return newRank > oldRank;
        }

        // A deleted save starts its quest ranks over on its next run.
        [HarmonyPatch(typeof(SemiFunc), nameof(SemiFunc.SaveFileDelete))]
        private static class OnSaveDeleted
        {
            [HarmonyPostfix]
            private static void Postfix(string saveFileName)
            {
                // Only the machine holding the ledger bumps generations; clients learn the new
                // name through the room property.
                if (string.IsNullOrEmpty(saveFileName) || !SemiFunc.IsMasterClientOrSingleplayer())
                {
                    return;
                }

                QuestRankProgress.EnsureLoaded();
                // Uses the current generation's key so only that ledger is dropped; older
                // generations' entries stay in the file.
                string keyPrefix = QuestRankProgress.WithGeneration(saveFileName) + "|";
                List<string> removed = new List<string>();
                // Keys are collected first because removing from a Dictionary while enumerating it
                // throws.
                foreach (string key in QuestRankProgress.Completions.Keys)
                {
                    if (key.StartsWith(keyPrefix, StringComparison.Ordinal))
                    {
                        removed.Add(key);
                    }
                }
                foreach (string key in removed)
                {
                    QuestRankProgress.Completions.Remove(key);
                }

                // The next save usually reuses the same name. A new generation gives that name a
                // fresh ledger; remote clients receive it through the room property.
                QuestRankProgress.Completions.TryGetValue(GenPrefix + saveFileName, out int generation);
                // A missing or 1 generation becomes 2, then 3 and so on, so a recreated save with
                // the same name never picks up old counts.
                QuestRankProgress.Completions[GenPrefix + saveFileName] = Math.Max(1, generation) + 1;
                QuestRankProgress.Save();
                // Drop the shared publication now so the next publish sends the new name.
                QuestRankProgress._published = null;
                Plugin.Log.LogInfo($"[Quests] Save {saveFileName} was deleted: quest ranks start over for its next run ({removed.Count} count(s) dropped).");
            }
        }
    }
}
