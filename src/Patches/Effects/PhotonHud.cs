/*
 * Shows how quickly each configured Photon region answers a TCP connect. Update reparses the
 * region list whenever the config string changes, starts a new round of probes every
 * RefreshInterval seconds, and renders the results into a HUDCanvas panel. When there is no
 * HUDCanvas, OnGUI paints the same rows with IMGUI instead. The probe list is guarded by _lock.
 * Worker threads write each probe's State and LatencyMs without that lock, and the main thread
 * reads them every frame.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Sockets;
using System.Threading;
using TMPro;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace IncreaseHardMod.Patches.Effects;

// Optional latency readout in the top-right corner. Each configured region
// (PhotonHudRegions, "Label=host:port") is probed over a plain TCP connect that
// is timed and then closed. The connects run on background threads and the
// results are read back on the main thread, so a dead region can never stall
// the game loop.
internal sealed class PhotonHud : MonoBehaviour
{
    /// <summary>
    /// Seconds between probe rounds; TimeoutMs is how long a connect may wait before its region
    /// counts as unreachable.
    /// </summary>
    private const float RefreshInterval = 15f;
    private const int TimeoutMs = 3000;

    /// <summary>
    /// Measured in realtimeSinceStartup seconds, and zero at start, so the first enabled Update
    /// probes at once.
    /// </summary>
    private float _nextRefresh;
    // Remember which PhotonHudRegions string the probes came from so a config
    // edit re-parses without a restart.
    private string? _parsedFrom;
    private GUIStyle? _title;
    private GUIStyle? _row;

    // Native rendering into HUDCanvas.
    private NativeHudPanel? _surface;
    private TextMeshProUGUI? _text;

    private void Update()
    {
        // OnGUI applies the same check, so both display paths go quiet outside a menu level or
        // when the HUD is disabled.
        if (!ModConfig.PhotonHudEnabled.Value || !SafeMenuLevel())
        {
            if (_surface != null)
                _surface.gameObject.SetActive(false);
            return;
        }

        // _parsedFrom starts null, so the first enabled Update always parses, even an empty
        // string. Zeroing _nextRefresh makes the new probes run on the same frame.
        if (_parsedFrom != ModConfig.PhotonHudRegions.Value)
        {
            Parse(ModConfig.PhotonHudRegions.Value);
            _nextRefresh = 0f;
        }

        if (Time.realtimeSinceStartup >= _nextRefresh)
        {
            _nextRefresh = Time.realtimeSinceStartup + RefreshInterval;
            StartProbes();
        }
        RenderNative();
    }

    private void RenderNative()
    {
        if (HUDCanvas.instance == null)
        {
            return; // OnGUI fallback paints
        }
        if (_surface == null)
        {
            _surface = NativeHudPanel.Create("IHM_PhotonDiagnostics", new Vector2(300f, 140f),
                new Vector2(1f, 1f), new Vector2(-18f, -12f), 0f);
            // A failed Create leaves _surface null, so creation is simply retried on the next
            // Update.
            if (_surface == null)
            {
                return;
            }
            _text = _surface.Label("Diagnostics", 18f, TextAlignmentOptions.TopRight);
            // Labels come straight from config, so rich text is off and angle brackets print
            // literally.
            _text.richText = false;
            _text.rectTransform.anchorMin = Vector2.zero;
            _text.rectTransform.anchorMax = Vector2.one;
            _text.rectTransform.offsetMin = _text.rectTransform.offsetMax = Vector2.zero;
            _text.color = new Color(0.7f, 0.8f, 0.85f);
        }
        string body = "Photon reachability";
        lock (_lock)
        {
            foreach (var p in _probes)
            {
                // Each round resets every probe to Unknown, so rows read "checking..." until their
                // thread finishes. A 45 ms answer shows as "EU: 45 ms".
                body += "\n" + p.Label + ": " + (p.State == ProbeState.Ok ? p.LatencyMs + " ms" :
                          p.State == ProbeState.Down ? "unreachable" : "checking...");
            }
        }
        // _text is assigned whenever _surface is, so it is set by the time this line runs.
        _text!.text = body;
        _surface.gameObject.SetActive(true);
        _surface.Fit();
    }

    private void OnDestroy()
    {
        if (_surface != null)
        {
            Destroy(_surface.gameObject);
        }
    }

    private enum ProbeState
    {
        Unknown,
        Ok,
        Down
    }

    private sealed class Probe
    {
        public string Label = null!;
        public string Host = null!;
        public int Port;
        /// <summary>
        /// Volatile because a probe thread writes these fields while the main thread reads them
        /// without the lock.
        /// </summary>
        public volatile ProbeState State = ProbeState.Unknown;
        public volatile int LatencyMs;
    }

    private readonly List<Probe> _probes = new();
    private readonly object _lock = new();

    /// <summary>
    /// "EU=eu.host:5055, US=us.host" yields EU at eu.host port 5055 and US at us.host port 443.
    /// Parts with no '=', a leading '=', or an empty label or address are skipped. Duplicate labels
    /// are kept.
    /// </summary>
    private void Parse(string spec)
    {
        lock (_lock)
        {
            _probes.Clear();
            foreach (var part in spec.Split(','))
            {
                int eq = part.IndexOf('=');
                if (eq <= 0)
                {
                    continue;
                }
                string label = part.Substring(0, eq).Trim();
                string addr = part.Substring(eq + 1).Trim();
                if (label.Length == 0 || addr.Length == 0)
                {
                    continue;
                }
                int port = 443;
                int colon = addr.LastIndexOf(':');
                // If the text after the last ':' is not an integer, the whole address stays the
                // host and the port stays 443.
                if (colon > 0 && int.TryParse(addr.Substring(colon + 1), out int p))
                {
                    port = p;
                    addr = addr.Substring(0, colon);
                }
                _probes.Add(new Probe { Label = label, Host = addr, Port = port });
            }
        }
        _parsedFrom = spec;
    }

    private void StartProbes()
    {
        Probe[] snapshot;
        lock (_lock)
        {
            // Taking a copy lets threads start outside the lock. If Parse runs later, old probes
            // still get updated but are no longer shown.
            snapshot = _probes.ToArray();
        }
        foreach (var probe in snapshot)
        {
            probe.State = ProbeState.Unknown;
            // One thread per probe per round. Background threads do not keep the process alive at
            // exit.
            var thread = new Thread(() => RunProbe(probe)) { IsBackground = true };
            thread.Start();
        }
    }

    private static void RunProbe(Probe probe)
    {
        // The timing spans the whole connect, from before BeginConnect until the wait ends.
        var sw = Stopwatch.StartNew();
        try
        {
            using var client = new TcpClient();
            var connect = client.BeginConnect(probe.Host, probe.Port, null, null);
            // A false result after TimeoutMs means Down. The using statement disposes the client
            // either way.
            bool done = connect.AsyncWaitHandle.WaitOne(TimeoutMs);
            sw.Stop();
            if (done && client.Connected)
            {
                client.EndConnect(connect);
                probe.LatencyMs = (int)sw.ElapsedMilliseconds;
                probe.State = ProbeState.Ok;
            }
            else
            {
                probe.State = ProbeState.Down;
            }
        }
        catch (Exception)
        {
            probe.State = ProbeState.Down;
        }
    }

    private void OnGUI()
    {
        // This path paints only when RenderNative has returned early because there is no
        // HUDCanvas.
        if (!ModConfig.PhotonHudEnabled.Value || !SafeMenuLevel() || HUDCanvas.instance != null)
        {
            return;
        }
        Probe[] snapshot;
        lock (_lock)
        {
            if (_probes.Count == 0)
            {
                return;
            }
            snapshot = _probes.ToArray();
        }

        // Styles are built lazily because GUI.skin can only be read inside OnGUI.
        _title ??= new GUIStyle(GUI.skin.label)
        {
            fontSize = 13,
            fontStyle = FontStyle.Bold
        };
        _title.normal.textColor = Color.white;
        _row ??= new GUIStyle(GUI.skin.label)
        {
            fontSize = 13,
            fontStyle = FontStyle.Bold
        };

        const float width = 210f;
        // A 24 px title plus 18 px per row, so 3 probes give 78. The x position is the screen
        // width minus 220, but never less than 10.
        float height = 24f + snapshot.Length * 18f;
        var box = new Rect(Mathf.Max(10f, Screen.width - width - 10f), 10f, width, height);
        GUI.Label(new Rect(box.x + 8, box.y + 4, width - 16, 18), "Photon reachability", _title);

        float y = box.y + 24f;
        foreach (var probe in snapshot)
        {
            string result;
            Color color;
            switch (probe.State)
            {
                case ProbeState.Ok:
                    result = $"{probe.LatencyMs} ms";
                    // 119 ms shows green and 120 ms shows amber.
                    color = probe.LatencyMs < 120 ? new Color(0.4f, 1f, 0.4f) : new Color(1f, 0.85f, 0.3f);
                    break;
                case ProbeState.Down:
                    result = "unreachable";
                    color = new Color(1f, 0.4f, 0.4f);
                    break;
                default:
                    result = "checking...";
                    color = new Color(0.8f, 0.8f, 0.8f);
                    break;
            }
            // One style is shared by all rows, so its color is set again before each label.
            _row!.normal.textColor = color;
            GUI.Label(new Rect(box.x + 8, y, width - 16, 18), $"{probe.Label}: {result}", _row);
            y += 18f;
        }
    }

    private static bool SafeMenuLevel()
    {
        try
        {
            // Any exception here counts as "not a menu level", which hides the HUD.
            return SemiFunc.MenuLevel();
        }
        catch
        {
            return false;
        }
    }
}
