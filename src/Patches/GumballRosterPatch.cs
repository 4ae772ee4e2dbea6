/*
 * Rebuilds GumballValuable's private player, sight-flag and hypnosis-line lists whenever they
 * drift from the game's current player list. A prefix on three of its methods calls Reconcile
 * before each one runs. It passes the fields by reference, so Reconcile can swap in new lists, and
 * CheckForLeftPlayers is then skipped.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace IncreaseHardMod.Patches
{
    // Keeps GumballValuable's per-player lists in step with the current player list.
    [HarmonyPatch]
    internal static class GumballRosterPatch
    {
        static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (var name in new[] { "Update", "CheckForLeftPlayers", "PlayerStateChangedRPC" })
                yield return AccessTools.DeclaredMethod(typeof(GumballValuable), name);
        }

        static bool Prefix(GumballValuable __instance,
            MethodBase __originalMethod,
            ref int ___playerCount, ref List<PlayerAvatar> ___allPlayers,
            ref List<bool> ___playerInSight, ref List<bool> ___previouslySeenList,
            ref List<GameObject> ___hypnosisLines)
        {
            Reconcile(__instance, SemiFunc.PlayerGetList(), ref ___playerCount, ref ___allPlayers,
                ref ___playerInSight, ref ___previouslySeenList, ref ___hypnosisLines);
            // Returning false skips the original CheckForLeftPlayers; the other two methods still
            // run on the reconciled lists.
            return __originalMethod.Name != nameof(GumballValuable.CheckForLeftPlayers);
        }

        /// <summary>
        /// Leaves everything untouched when all lists already match the roster index by index and
        /// every line exists. Otherwise it builds fresh lists in roster order: each player keeps
        /// the line and flags from their old index, new players get hidden lines, and lines no
        /// longer used are destroyed. Example: roster [A, B, C] and players [B, A] with lines [LB,
        /// LA] give players [A, B, C], lines [LA, LB, new line], and false flags for C.
        /// </summary>
        internal static void Reconcile(GumballValuable trap, List<PlayerAvatar> roster,
            ref int count, ref List<PlayerAvatar> players, ref List<bool> inSight,
            ref List<bool> seen, ref List<GameObject> lines, Action<GameObject> destroy = null)
        {
            int expected = roster?.Count ?? 0;
            // If players is the roster list itself, that counts as changed, so a rebuild leaves
            // the trap with separate lists.
            bool changed = players == null || ReferenceEquals(players, roster)
                || count != expected || players.Count != expected
                || inSight == null || inSight.Count != expected || seen == null || seen.Count != expected
                || lines == null || lines.Count != expected;
            for (int i = 0; !changed && i < expected; i++)
                changed = roster[i] == null || players[i] != roster[i] || lines[i] == null;
            if (!changed) return;

            var nextPlayers = new List<PlayerAvatar>();
            var nextLines = new List<GameObject>();
            var nextInSight = new List<bool>();
            var nextSeen = new List<bool>();
            if (roster != null)
                foreach (var candidate in roster)
                {
                    if (candidate == null) continue;
                    int index = players != null && !ReferenceEquals(players, roster) ? players.IndexOf(candidate) : -1;
                    var existing = index >= 0 && lines != null && index < lines.Count ? lines[index] : null;
                    if (existing == null)
                    {
                        existing = UnityEngine.Object.Instantiate(trap.hypnosisLine, trap.HypnosisLinesParenTransform);
                        existing.GetComponent<EyeLines>().InitializeLine(candidate);
                        existing.GetComponent<EyeLines>().SetIsActive(false);
                        existing.SetActive(false);
                    }
                    // Sight flags carry over only for players found in a separate list. If players
                    // was the roster itself, its indexes may not match the old flags, so index is
                    // -1 above and they start false.
                    bool preserve = index >= 0;
                    nextPlayers.Add(candidate);
                    nextLines.Add(existing);
                    nextInSight.Add(preserve && inSight != null && index < inSight.Count && inSight[index]);
                    nextSeen.Add(preserve && seen != null && index < seen.Count && seen[index]);
                }

            // Lines not carried over are hidden before they are destroyed; the optional destroy
            // callback takes the place of Object.Destroy.
            if (lines != null)
                foreach (var line in lines)
                    if (line != null && !nextLines.Contains(line))
                    {
                        line.SetActive(false);
                        if (destroy != null) destroy(line);
                        else UnityEngine.Object.Destroy(line);
                    }

            players = nextPlayers;
            lines = nextLines;
            inSight = nextInSight;
            seen = nextSeen;
            // Null roster entries are dropped, so count can end up below roster.Count.
            count = players.Count;
        }
    }
}
