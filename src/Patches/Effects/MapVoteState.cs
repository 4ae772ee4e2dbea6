/*
 * Holds the one map-vote session shared by the controller, the network receive handlers and the
 * SetRunLevel prefix. A SessionId of -1 means no session. The host fills it through StartSession,
 * and clients fill it through ReceiveCandidates. Ballots arriving for any other session id are
 * dropped.
 */
using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace IncreaseHardMod.Patches.Effects;

internal static class MapVoteState
{
    internal static int SessionId = -1;
    internal static string[] Names = Array.Empty<string>();
    internal static Level[] Levels = Array.Empty<Level>();
    /// <summary>
    /// Keyed by actor number; the value pairs the chosen slot index with the voter's name.
    /// </summary>
    internal static readonly Dictionary<int, KeyValuePair<int, string>> Ballots = new();
    internal static float RemainingSeconds;
    internal static bool Closed;
    internal static int LockedWinner = -1;

    /// <summary>
    /// Both conditions are needed: a session with an empty name list counts as inactive.
    /// </summary>
    internal static bool Active => SessionId != -1 && Names.Length > 0;

    internal static void Clear()
    {
        SessionId = -1;
        Names = Array.Empty<string>();
        Levels = Array.Empty<Level>();
        Ballots.Clear();
        RemainingSeconds = 0f;
        Closed = false;
        LockedWinner = -1;
    }

    internal static void StartSession(int sessionId, string[] names, float seconds)
    {
        SessionId = sessionId;
        Names = names ?? Array.Empty<string>();
        Levels = ResolveLevels(Names);
        Ballots.Clear();
        RemainingSeconds = seconds;
        Closed = false;
        LockedWinner = -1;
    }

    internal static void ReceiveCandidates(int sessionId, string[] names, float remaining,
                                           bool closed, int lockedWinner)
    {
        // Only a new session id replaces the candidates and clears the ballots, so resends of the
        // same session keep the votes already collected.
        if (sessionId != SessionId)
        {
            SessionId = sessionId;
            Names = names ?? Array.Empty<string>();
            Levels = ResolveLevels(Names);
            Ballots.Clear();
        }
        // The host's latest state always replaces the local one.
        RemainingSeconds = remaining;
        Closed = closed;
        LockedWinner = lockedWinner;
    }

    internal static void ReceiveBallot(int sessionId, int actorNumber, int choiceIndex,
                                       string voterName)
    {
        // Ballots are refused once the vote is closed, which keeps the locked winner consistent
        // with the tallies.
        if (sessionId != SessionId || !Active || Closed) return;
        if (choiceIndex < 0 || choiceIndex >= Names.Length) return;
        // Indexing by actor means a second vote from the same player overwrites the first.
        Ballots[actorNumber] = new KeyValuePair<int, string>(choiceIndex, voterName ?? "?");
    }

    internal static int VotesFor(int choiceIndex)
    {
        int count = 0;
        foreach (var ballot in Ballots.Values)
            if (ballot.Key == choiceIndex) count++;
        return count;
    }

    internal static int WinningIndex()
    {
        if (Ballots.Count == 0 || Names.Length == 0) return -1;

        int best = -1;
        var tied = new List<int>();
        for (int i = 0; i < Names.Length; i++)
        {
            int votes = VotesFor(i);
            // Slots with no votes are skipped, so with votes 0, 2, 2 only slots 1 and 2 tie at
            // best = 2.
            if (votes == 0) continue;
            if (votes > best)
            {
                best = votes;
                tied.Clear();
                tied.Add(i);
            }
            else if (votes == best)
            {
                tied.Add(i);
            }
        }
        if (tied.Count == 0) return -1;
        // Ties are broken at random, so calling this on different peers can give different
        // answers; the host's LockedWinner avoids that.
        return tied[UnityEngine.Random.Range(0, tied.Count)];
    }

    private static Level[] ResolveLevels(string[] names)
    {
        var rm = RunManager.instance;
        var resolved = new Level[names.Length];
        // Without a run manager, every entry stays null.
        if (rm == null || rm.levels == null) return resolved;
        for (int i = 0; i < names.Length; i++)
        {
            foreach (var lvl in rm.levels)
            {
                // The first loaded level whose asset name matches wins; names with no match leave
                // null, and the SetRunLevel prefix then falls back to the game's own selection.
                if (lvl != null && lvl.name == names[i]) { resolved[i] = lvl; break; }
            }
        }
        return resolved;
    }
}
