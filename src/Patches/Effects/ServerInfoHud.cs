/*
 * Shows the local player's Photon connection state, cloud region, ping, player count, host or
 * client role and room name on screen. Update and OnGUI never both draw, because Update needs a
 * HUD canvas and OnGUI returns when one exists. When the game's HUD canvas exists, Update builds a
 * native panel once and rewrites its text every frame. Without the canvas, OnGUI draws an
 * immediate-mode box instead. Both paths check the ServerInfoEnabled config value and read
 * PhotonNetwork afresh each frame. The native text follows GameLanguage.Russian, while the
 * fallback lines are English only.
 */
using HarmonyLib;
using IncreaseHardMod.Hud;
using IncreaseHardMod.Localization;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace IncreaseHardMod.Patches.Effects
{
    internal sealed class ServerInfoHud : MonoBehaviour
    {
        /// <summary>
        /// These styles are built lazily inside OnGUI because Unity's GUI.skin can only be read
        /// during a GUI call; they are shared by every later OnGUI call.
        /// </summary>
        private UnityEngine.GUIStyle _title;
        private UnityEngine.GUIStyle _row;
        /// <summary>
        /// Keeps the OnGUI log message to the first fallback draw instead of repeating it on every
        /// GUI event.
        /// </summary>
        private bool _loggedOnce;

        /// <summary>
        /// Created on the first Update that finds a HUD canvas, and destroyed in OnDestroy;
        /// _nativeText is the label inside it that Update rewrites.
        /// </summary>
        private NativeHudPanel _surface;
        private TMPro.TextMeshProUGUI _nativeText;

        private void Awake() { Plugin.Log.LogInfo("[ServerInfo] Awake — component alive."); }
        private void Start() { Plugin.Log.LogInfo("[ServerInfo] Start — reached next frame."); }
        private void OnEnable() { Plugin.Log.LogInfo("[ServerInfo] OnEnable."); }
        private void OnDisable() { Plugin.Log.LogInfo("[ServerInfo] OnDisable — component/object was disabled."); }
        private void OnDestroy()
        {
            // Destroys the panel's GameObject together with this component so the panel does not
            // stay on the HUD after the component is gone.
            if (_surface != null) Object.Destroy(_surface.gameObject);
            Plugin.Log.LogInfo("[ServerInfo] OnDestroy — object was destroyed.");
        }

        private void Update()
        {
            // The panel is only hidden, not destroyed, so it is reused when the canvas returns; in
            // the no-canvas case OnGUI draws instead.
            if (!ModConfig.ServerInfoEnabled.Value || HUDCanvas.instance == null)
            {
                if (_surface != null) _surface.gameObject.SetActive(false);
                return;
            }

            if (_surface == null)
            {
                _surface = NativeHudPanel.Create("IHM_ServerInfo", new Vector2(420f, 70f),
                    new Vector2(0f, 1f), new Vector2(16f, -12f), 0f);
                // If creation fails, nothing is shown this frame and creation is retried on the
                // next Update, since _surface is still null.
                if (_surface == null) return;
                _nativeText = _surface.Label("Connection", 18f, TMPro.TextAlignmentOptions.TopLeft);
                // With rich text off, room names containing angle brackets are shown literally
                // instead of being parsed as TextMeshPro tags.
                _nativeText.richText = false;
                // Stretches the label over the whole panel with zero margins.
                _nativeText.rectTransform.anchorMin = Vector2.zero;
                _nativeText.rectTransform.anchorMax = Vector2.one;
                _nativeText.rectTransform.offsetMin = new Vector2(0f, 0f);
                _nativeText.rectTransform.offsetMax = new Vector2(0f, 0f);
            }

            var room = PhotonNetwork.CurrentRoom;
            var ru = GameLanguage.Russian;
            // The role is empty outside a room. Otherwise it shows HOST for the master client and
            // CLIENT for everyone else.
            string role = room == null ? "" :
                PhotonNetwork.IsMasterClient ? (ru ? " | ХОСТ" : " | HOST") : (ru ? " | КЛИЕНТ" : " | CLIENT");
            string region = string.IsNullOrEmpty(PhotonNetwork.CloudRegion) ? "-" : PhotonNetwork.CloudRegion;
            string ping = PhotonNetwork.IsConnected ? $" | {PhotonNetwork.GetPing()} {(ru ? "мс" : "ms")}" : "";
            string count = room != null ? $" | {room.PlayerCount}/{room.MaxPlayers} {(ru ? "игроков" : "players")}" : "";

            // Example in English while hosting a room of 6 with 3 players and a 45 ms ping, with
            // no region set: "SERVER: Joined | HOST" and then "- | 45 ms | 3/6 players", followed
            // by a ROOM line when the room has a name.
            _nativeText.text = (ru ? "СЕРВЕР" : "SERVER") + ": " + SafeState() + role + "\n"
                               + region + ping + count;
            if (room != null && !string.IsNullOrEmpty(room.Name))
                _nativeText.text += "\n" + (ru ? "КОМНАТА" : "ROOM") + ": " + room.Name;

            // The panel is activated only after its text is set, so its first visible frame
            // already shows current values.
            _surface.gameObject.SetActive(true);
            _surface.AvoidVitals(new Component[] { HealthUI.instance, EnergyUI.instance });
        }

        private void OnGUI()
        {
            // This is the fallback path, used only while no HUD canvas exists.
            if (!ModConfig.ServerInfoEnabled.Value || HUDCanvas.instance != null) return;
            if (!_loggedOnce)
            {
                _loggedOnce = true;
                Plugin.Log.LogInfo("[ServerInfo] OnGUI is running — panel should be visible.");
            }

            if (_title == null)
            {
                _title = new UnityEngine.GUIStyle(UnityEngine.GUI.skin.label) { fontSize = 14, fontStyle = UnityEngine.FontStyle.Bold, alignment = UnityEngine.TextAnchor.UpperLeft };
                _title.normal.textColor = new UnityEngine.Color(0.5f, 0.85f, 1.0f);
                _row = new UnityEngine.GUIStyle(UnityEngine.GUI.skin.label) { fontSize = 13, fontStyle = UnityEngine.FontStyle.Bold, alignment = UnityEngine.TextAnchor.UpperLeft, wordWrap = false };
                _row.normal.textColor = UnityEngine.Color.white;
            }

            // The background box spans y 66 to 216. The title sits at y 70 and rows start at 94,
            // each 18 px apart. With the most rows, six, the last one ends at 202, still inside
            // the box.
            float y = 70f;
            // GUI.color tints the white texture into 60% black and is reset to white so the labels
            // after it are not tinted.
            UnityEngine.GUI.color = new UnityEngine.Color(0f, 0f, 0f, 0.6f);
            UnityEngine.GUI.DrawTexture(new UnityEngine.Rect(8f, y - 4f, 220f, 150f), UnityEngine.Texture2D.whiteTexture);
            UnityEngine.GUI.color = UnityEngine.Color.white;

            DrawShadowed(new UnityEngine.Rect(12f, y, 300f, 20f), "SERVER", _title);
            y += 24f;
            foreach (string line in BuildLines())
            {
                DrawShadowed(new UnityEngine.Rect(12f, y, 300f, 18f), line, _row);
                y += 18f;
            }
        }

        /// <summary>
        /// Always yields state and region. Ping is added only while connected. Room name, player
        /// count and role are added only inside a room, and the room name only when it is
        /// non-empty.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<string> BuildLines()
        {
            string region = string.IsNullOrEmpty(PhotonNetwork.CloudRegion) ? "-" : PhotonNetwork.CloudRegion;
            yield return "State: " + SafeState();
            yield return "Region: " + region;
            if (PhotonNetwork.IsConnected)
                yield return $"Ping: {PhotonNetwork.GetPing()} ms";

            var room = PhotonNetwork.CurrentRoom;
            if (room != null)
            {
                if (!string.IsNullOrEmpty(room.Name))
                    yield return "Room: " + room.Name;
                yield return $"Players: {room.PlayerCount}/{room.MaxPlayers}";
                yield return PhotonNetwork.IsMasterClient ? "You are: HOST" : "You are: CLIENT";
            }
        }

        /// <summary>
        /// An exception while reading the client state becomes "Unknown" instead of breaking the
        /// frame's text.
        /// </summary>
        private static string SafeState()
        {
            try { return PhotonNetwork.NetworkClientState.ToString(); }
            catch { return "Unknown"; }
        }

        /// <summary>
        /// Draws a 70% black copy offset by 1.5 px as a shadow, then the text itself on top. The
        /// style's colour is restored between the two draws because the style objects are shared
        /// fields reused on every draw.
        /// </summary>
        private void DrawShadowed(Rect rect, string text, GUIStyle style)
        {
            var original = style.normal.textColor;
            style.normal.textColor = new UnityEngine.Color(0f, 0f, 0f, 0.7f);
            UnityEngine.GUI.Label(new Rect(rect.x + 1.5f, rect.y + 1.5f, rect.width, rect.height), text, style);
            style.normal.textColor = original;
            UnityEngine.GUI.Label(rect, text, style);
        }
    }
}
