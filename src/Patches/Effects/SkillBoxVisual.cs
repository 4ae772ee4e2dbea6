/*
 * Builds the in-world look of one skill box: a spinning body, a floating label and a point light.
 * While the box is ready they idle, and when opened they show the point count and fade out. Create
 * adds this component to a new object and builds its children. The body and trim meshes and the
 * font are static, built or looked up once and shared by all boxes. SetState switches the mode and
 * Update animates every frame from the stored state and timestamps.
 */
using IncreaseHardMod.Visuals;
using TMPro;
using UnityEngine;

namespace IncreaseHardMod.Patches.Effects
{
    /// <summary>Procedural skill box mesh with a floating label and light.</summary>
    internal sealed class SkillBoxVisual : MonoBehaviour
    {
        private static readonly Color Teal = new Color(0.3f, 0.85f, 1f);
        /// <summary>
        /// Shared by all boxes and built from the size passed on first use.
        /// </summary>
        private static Mesh _bodyMesh;
        private static Mesh _trimMesh;
        private static TMP_FontAsset _font;
        private Transform _shell;
        private Transform _mark;
        private TextMeshPro _text;
        private Light _light;
        private byte _state;
        private Vector3 _markRest;
        /// <summary>
        /// Starting at -10 means a box opened without animation is already past the 2.5 s fade.
        /// </summary>
        private float _openedAt = -10f;
        /// <summary>
        /// Starting at -10 keeps a new box out of the flaring state.
        /// </summary>
        private float _flareUntil = -10f;

        internal void Flare(float seconds)
        {
            // A flare only extends, never shortens, and lasts at least 0.5 s. For example, with a
            // flare until 10 s, a 1 s flare at 8 s keeps 10 s.
            _flareUntil = Mathf.Max(_flareUntil, Time.time + Mathf.Max(0.5f, seconds));
        }

        internal static SkillBoxVisual Create(Vector3 floor, float yaw)
        {
            GameObject go = new GameObject("IHM Skill Box");
            go.transform.SetPositionAndRotation(floor, Quaternion.Euler(0f, yaw, 0f));
            SkillBoxVisual visual = go.AddComponent<SkillBoxVisual>();
            visual.Build();
            return visual;
        }

        /// <summary>
        /// A Standard-shader material with emission enabled only when a positive strength is given,
        /// e.g. teal times 2.4 for the trim.
        /// </summary>
        private static Material Mat(Color color, float emission)
        {
            Material mat = new Material(Shader.Find("Standard")) { name = "IHM Skill Box", color = color };
            if (mat.HasProperty("_Glossiness")) mat.SetFloat("_Glossiness", 0.45f);
            if (mat.HasProperty("_Metallic")) mat.SetFloat("_Metallic", 0.4f);
            if (emission > 0f)
            {
                mat.EnableKeyword("_EMISSION");
                mat.SetColor("_EmissionColor", color * emission);
            }
            return mat;
        }

        private void Build()
        {
            Vector3 size = SkillBoxEffect.Size;
            Material body = Mat(new Color(0.12f, 0.16f, 0.2f), 0f);
            Material trim = Mat(Teal, 2.4f);
            // The meshes sit under a separate shell, so Update can spin and hide them without
            // moving the label or light.
            _shell = new GameObject("Shell").transform;
            _shell.SetParent(transform, false);
            EnsureMeshes(size);
            Part("Body", _bodyMesh, body);
            Part("Trim", _trimMesh, trim);

            _mark = new GameObject("Mark", typeof(RectTransform)).transform;
            _mark.SetParent(transform, false);
            // The label rests 0.45 m above the box top.
            _markRest = new Vector3(0f, size.y + 0.45f, 0f);
            _mark.localPosition = _markRest;
            _text = _mark.gameObject.AddComponent<TextMeshPro>();
            TMP_FontAsset font = NativeFont();
            if (font != null) _text.font = font;
            _text.text = "?";
            _text.fontSize = 4f;
            _text.alignment = TextAlignmentOptions.Center;
            _text.color = new Color(0.75f, 0.95f, 1f);
            _text.rectTransform.sizeDelta = new Vector2(1f, 1f);

            GameObject lightObject = new GameObject("Light");
            lightObject.transform.SetParent(transform, false);
            lightObject.transform.localPosition = new Vector3(0f, size.y + 0.25f, 0f);
            _light = lightObject.AddComponent<Light>();
            _light.type = LightType.Point;
            _light.color = Teal;
            _light.range = 3f;
            _light.intensity = 1.2f;
            _light.shadows = LightShadows.None;
        }

        private static void EnsureMeshes(Vector3 s)
        {
            // The meshes are built once; later boxes reuse them.
            if (_bodyMesh != null && _trimMesh != null) return;
            _bodyMesh = new ProcMesh()
                .ChamferBox(Local(0f, s.y * 0.39f, 0f, new Vector3(s.x * 0.9f, s.y * 0.78f, s.z * 0.9f)), 0.16f)
                .ChamferBox(Local(0f, s.y * 0.84f, 0f, new Vector3(s.x, s.y * 0.24f, s.z)), 0.3f)
                .Build("IHM Skill Box Body");
            float band = 0.045f;
            _trimMesh = new ProcMesh()
                .ChamferBox(Local(0f, s.y * 0.5f, 0f, new Vector3(band, s.y * 1.02f, s.z * 1.04f)), 0.35f)
                .ChamferBox(Local(0f, s.y * 0.5f, 0f, new Vector3(s.x * 1.04f, s.y * 1.02f, band)), 0.35f)
                .Diamond(Local(-0.075f, s.y + 0.045f, 0f, new Vector3(0.15f, 0.07f, 0.06f), new Vector3(0f, 0f, -28f)))
                .Diamond(Local(0.075f, s.y + 0.045f, 0f, new Vector3(0.15f, 0.07f, 0.06f), new Vector3(0f, 0f, 28f)))
                .ChamferBox(Local(0f, s.y + 0.03f, 0f, new Vector3(0.06f, 0.055f, 0.06f)), 0.3f)
                .Build("IHM Skill Box Trim");
            // HideAndDontSave keeps the shared meshes out of scene unloads and out of saving.
            _bodyMesh.hideFlags = _trimMesh.hideFlags = HideFlags.HideAndDontSave;
        }

        private void Part(string name, Mesh mesh, Material mat)
        {
            GameObject go = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
            go.transform.SetParent(_shell, false);
            go.GetComponent<MeshFilter>().sharedMesh = mesh;
            go.GetComponent<MeshRenderer>().sharedMaterial = mat;
        }

        private static TMP_FontAsset NativeFont()
        {
            if (_font != null) return _font;
            // Prefers the HUD's own font, then any loaded font asset whose name contains "Teko";
            // the result is cached.
            TMP_Text hudText = HUDCanvas.instance != null ? HUDCanvas.instance.GetComponentInChildren<TMP_Text>(true) : null;
            if (hudText != null && hudText.font != null) return _font = hudText.font;
            foreach (TMP_FontAsset asset in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
                if (asset != null && asset.name.IndexOf("Teko", System.StringComparison.OrdinalIgnoreCase) >= 0) return _font = asset;
            return null;
        }

        internal void SetState(byte state, byte points, bool animate)
        {
            _state = state;
            // Any state other than 1 only records the state and keeps the "?" label.
            if (state != 1) return;
            _openedAt = animate ? Time.time : -10f;
            _text.text = points > 0 ? "+" + points : "0";
            if (animate)
                ItemAudio.Cue(points > 0 ? "ping_upgrade" : "ping_cosmetic", 0.6f).Play(transform.position, 1f, 1f, 1f, 1f);
        }

        private void Update()
        {
            if (_mark == null) return;
            float now = Time.time;
            // A ready box bobs its label and slowly spins. While flaring it spins faster, lifts
            // and pulses its light.
            if (_state == 0)
            {
                bool flaring = now < _flareUntil;
                float pulse = PingTargets.FlarePulse(_flareUntil, 9f);
                _mark.localPosition = _markRest + Vector3.up * (Mathf.Sin(now * 2.2f) * 0.05f + (flaring ? 0.1f : 0f));
                _shell.localRotation = Quaternion.Euler(0f, now * (flaring ? 90f : 25f), 0f);
                _shell.localPosition = Vector3.up * (flaring ? 0.04f + pulse * 0.03f : 0f);
                _light.intensity = flaring ? 2.2f + pulse : 1.1f + Mathf.Sin(now * 3f) * 0.25f;
            }
            else
            {
                float elapsed = now - _openedAt;
                // Once opened, the shell is hidden and the label rises and fades over 2.5 s. At
                // 1.25 s, for example, the label is 0.3 m up, alpha is 0.5 and the light intensity
                // is 1.5.
                _shell.gameObject.SetActive(false);
                if (elapsed > 2.5f)
                {
                    // After the fade the whole object is deactivated, which also makes TryAim skip
                    // it.
                    gameObject.SetActive(false);
                    return;
                }
                float t = elapsed / 2.5f;
                _mark.localPosition = _markRest + Vector3.up * (0.6f * t);
                Color color = _text.color;
                color.a = 1f - t;
                _text.color = color;
                _light.intensity = Mathf.Lerp(3f, 0f, t);
            }
            Camera cam = Camera.main;
            if (cam != null)
            {
                Vector3 look = _mark.position - cam.transform.position;
                // Vertical offset is dropped so the label turns only around the vertical axis to
                // face the camera.
                look.y = 0f;
                if (look.sqrMagnitude > 0.01f) _mark.rotation = Quaternion.LookRotation(look);
            }
        }

        /// <summary>
        /// Shorthand for a translate-rotate-scale matrix used to place mesh parts.
        /// </summary>
        internal static Matrix4x4 Local(float x, float y, float z, Vector3 size, Vector3 euler = default)
        {
            return ProcMesh.TRS(new Vector3(x, y, z), euler, size);
        }
    }
}
