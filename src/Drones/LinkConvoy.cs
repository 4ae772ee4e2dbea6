/*
 * Every 0.2 seconds, gathers the current cargo links and seeds a search with each linked object
 * whose opposite end belongs to a player with the convoy skill. It then asks LinkRouteRules for
 * the cargo connected to those seeds, and each result found in the id map is kept passing through
 * players.
 */
using System.Linq;
using IncreaseHardMod.Networking;
using IncreaseHardMod.Skills;
using UnityEngine;

namespace IncreaseHardMod.Drones;

// Linked cargo reachable from a player with the convoy skill passes through players.
internal static class LinkConvoy
{
    private static float _next;
    internal static void Tick()
    {
        if (Time.time < _next) return; _next = Time.time + .2f;
        var beginners = new System.Collections.Generic.List<int>();
        var objects = new System.Collections.Generic.Dictionary<int, PhysGrabObject>();
        var links = new System.Collections.Generic.List<(int A, int B)>();
        // Iterates over a copy of the link list. A link with a null end still records and seeds
        // its other end, but it adds no edge.
        foreach (var link in new System.Collections.Generic.List<(PhysGrabObject A, PhysGrabObject B, PlayerAvatar AP, PlayerAvatar BP)>(LinkManager.CargoLinks()))
        {
            if (link.A != null) objects[link.A.GetInstanceID()] = link.A;
            if (link.B != null) objects[link.B.GetInstanceID()] = link.B;
            if (SkillEffects.Has(link.AP, "IHM_ST_GhostConvoy") && link.B != null) beginners.Add(link.B.GetInstanceID());
            if (SkillEffects.Has(link.BP, "IHM_ST_GhostConvoy") && link.A != null) beginners.Add(link.A.GetInstanceID());
            if (link.A != null && link.B != null) links.Add((link.A.GetInstanceID(), link.B.GetInstanceID()));
        }
        foreach (int connected in LinkRouteRules.ConnectedCargo(links, beginners))
            if (objects.TryGetValue(connected, out var cargo)) PlayerCargoPassThrough.Keep(cargo);
    }
}
