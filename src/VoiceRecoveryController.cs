/*
 * Detects broken voice capture and asks Photon Voice to restart recording and playback. A
 * Ctrl+hotkey audio reset or an audio configuration change schedules a stream restart 2s later.
 * That restart then runs at most once per 15s and restarts the local recorder and each active
 * Speaker. Separately, every 2s while in a room and focused, the local microphone recorder is
 * checked. After 10s of continuous failure, RestartRecording is requested up to 3 times per
 * recorder, 30s apart. An exception in Update defers the next check by 30s.
 */
using Photon.Pun;
using Photon.Realtime;
using Photon.Voice.PUN;
using Photon.Voice.Unity;
using ExitGames.Client.Photon;
using UnityEngine;

namespace IncreaseHardMod;

internal sealed class VoiceRecoveryController : MonoBehaviour
{
    private Recorder _recorder;
    private volatile bool _deviceChanged;
    /// <summary>
    /// Zero means no stream restart is scheduled.
    /// </summary>
    private float _deviceReadyAt;
    private float _nextStreamRecovery;
    private bool _manualPending;
    private float _nextCheck;
    private float _nextRecovery;
    private float _nextReport;
    /// <summary>
    /// Negative means capture is not currently seen as failing.
    /// </summary>
    private float _failedSince = -1f;
    private int _attempts;

    private void OnEnable() => AudioSettings.OnAudioConfigurationChanged += OnAudioChanged;
    private void OnDisable() => AudioSettings.OnAudioConfigurationChanged -= OnAudioChanged;
    private void OnAudioChanged(bool changed) { if (changed) _deviceChanged = true; }

    private void Update()
    {
        var now = Time.realtimeSinceStartup;
        try
        {
            var hotkey = ModConfig.AudioRecoveryKey.Value;
            // _nextRecovery is shared with automatic restarts, so the hotkey is ignored up to 30s
            // after an automatic restart, and a manual reset delays automatic ones by 15s.
            if (hotkey != KeyCode.None && Input.GetKey(KeyCode.LeftControl) && Input.GetKeyDown(hotkey) && now >= _nextRecovery)
            {
                _nextRecovery = now + 15f;
                var accepted = AudioSettings.Reset(AudioSettings.GetConfiguration());
                Plugin.Log.LogInfo($"[VoiceRecovery] Manual audio reset accepted={accepted}.");
                _deviceReadyAt = now + 2f;
                _manualPending = true;
                _attempts = 0;
            }
            if (_deviceChanged)
            {
                _deviceChanged = false;
                // A change following a manual reset pushes the scheduled restart to 2s after that
                // change.
                if (ModConfig.VoiceRecoveryEnabled.Value || _manualPending) _deviceReadyAt = now + 2f;
            }
            // If the 15s gate is still closed, _deviceReadyAt stays set and the restart fires once
            // the gate opens.
            if (_deviceReadyAt > 0f && now >= _deviceReadyAt && now >= _nextStreamRecovery)
            {
                _deviceReadyAt = 0f;
                _manualPending = false;
                _nextStreamRecovery = now + 15f;
                RestartVoiceStreams();
            }
            // Everything above runs even with recovery disabled, so the hotkey path always works.
            if (!ModConfig.VoiceRecoveryEnabled.Value || now < _nextCheck) return;
            _nextCheck = now + 2f;
            if (!PhotonNetwork.InRoom || !Application.isFocused)
            {
                _failedSince = -1f;
                return;
            }
            if (ModConfig.NetworkDiagnosticsEnabled.Value && now >= _nextReport)
            {
                _nextReport = now + 60f;
                var peer = PhotonNetwork.NetworkingClient.LoadBalancingPeer;
                Plugin.Log.LogInfo($"[Network] Region={PhotonNetwork.CloudRegion}, RTT={peer.RoundTripTime}ms, variance={peer.RoundTripTimeVariance}, reliableResendsTotal={peer.ResentReliableCommands}.");
            }
            var voiceChat = PlayerVoiceChat.instance;
            var recorder = voiceChat != null ? voiceChat.GetComponent<Recorder>() : null;
            // A different recorder object gets a fresh budget of 3 attempts.
            if (recorder != _recorder) { _recorder = recorder; _attempts = 0; _failedSince = -1f; }
            if (recorder == null || !recorder.isActiveAndEnabled || !recorder.RecordingEnabled || recorder.SourceType != Recorder.InputSourceType.Microphone || PunVoiceClient.Instance == null || PunVoiceClient.Instance.Client.State != ClientState.Joined)
            {
                _failedSince = -1f;
                return;
            }
            var failed = recorder.LevelMeter == null;
            // Unity microphones are also checked directly for an active recording on the selected
            // device.
            if (recorder.MicrophoneType == Recorder.MicType.Unity)
                failed |= !Microphone.IsRecording(recorder.MicrophoneDevice.IDString);
            if (!failed)
            {
                _failedSince = -1f;
                return;
            }
            if (_failedSince < 0f) _failedSince = now;
            // Example: failure first seen at 100 allows a restart at the first check from 110,
            // then from 140 and 170; after 3 attempts nothing more happens until the recorder
            // object changes or the hotkey is used.
            if (now - _failedSince < 10f || now < _nextRecovery || _attempts >= 3) return;
            _attempts++;
            _nextRecovery = now + 30f;
            recorder.RestartRecording();
            Plugin.Log.LogWarning($"[VoiceRecovery] Local capture failed for 10s; restart {_attempts}/3 requested. Transmission setting preserved.");
        }
        catch (System.Exception ex)
        {
            _nextCheck = now + 30f;
            Plugin.Log.LogWarning($"[VoiceRecovery] Check deferred: {ex.GetType().Name}: {ex.Message}");
        }
    }

    private static void RestartVoiceStreams()
    {
        var voiceChat = PlayerVoiceChat.instance;
        var recorder = voiceChat != null ? voiceChat.GetComponent<Recorder>() : null;
        if (recorder != null && recorder.isActiveAndEnabled && recorder.RecordingEnabled) recorder.RestartRecording();
        // Remote voices are restarted too, not only the local one.
        foreach (var speaker in Object.FindObjectsByType<Speaker>(FindObjectsSortMode.None))
            if (speaker.isActiveAndEnabled) speaker.RestartPlayback();
        Plugin.Log.LogInfo("[VoiceRecovery] Voice stream restart requested after audio reinitialization.");
    }
}
