/*
 * Keeps each client's moon level equal to the host's through the Photon room property ihm_moon,
 * checked once a second. The master client publishes RunManager.moonLevel and skips the write when
 * the room already holds that value. Other clients copy the value in and ignore anything outside 0
 * to 99.
 */
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace IncreaseHardMod.Economy;

internal sealed class MoonSync : MonoBehaviour
{
    private float _next;

    internal static void Publish(int moon)
    {
        var room = PhotonNetwork.CurrentRoom;
        if (room == null || room.CustomProperties["ihm_moon"] is int synced && synced == moon)
            return;

        room.SetCustomProperties(new Hashtable { ["ihm_moon"] = moon });
    }

    internal static bool HostMoon(out int moon)
    {
        moon = 0;
        var room = PhotonNetwork.CurrentRoom;
        if (room == null || room.CustomProperties["ihm_moon"] is not int synced ||
            synced < 0 || synced > 99)
            return false;

        moon = synced;
        return true;
    }

    private void Update()
    {
        if (Time.unscaledTime < _next)
            return;
        // Unscaled time keeps the one-second poll running while the game is paused or slowed.
        _next = Time.unscaledTime + 1f;

        var instance = RunManager.instance;
        if (instance == null || !PhotonNetwork.InRoom)
            return;

        if (PhotonNetwork.IsMasterClient)
        {
            Publish(instance.moonLevel);
            return;
        }

        if (HostMoon(out var moon) && instance.moonLevel != moon)
            instance.moonLevel = moon;
    }
}
