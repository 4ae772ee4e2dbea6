/*
 * Animates glowing parts and their attached lights on certain valuable items. Start reads the
 * item's art bindings and records each glowing renderer with a base colour and a phase index. It
 * also creates or reuses child lights for room glow, liquid glow, screen spill or an underside
 * scanner. Every Update derives one clock, PhotonNetwork.Time in multiplayer and local time
 * otherwise, then rewrites emission through one reused MaterialPropertyBlock, shifts the RGB lamp
 * hue and turns the scanner. The generated scanner cookie is owned here and destroyed with the
 * component.
 */
using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace IncreaseHardMod.Valuables
{
    internal sealed class CollectionLights : MonoBehaviour
    {
        /// <summary>
        /// Intensity and range of the main room-glow lamps; keyboards and mice get smaller values
        /// instead.
        /// </summary>
        internal const float ReferenceIntensity = 2f;
        internal const float ReferenceRange = 5f;

        /// <summary>
        /// One panelPhase counter numbers the rgb, liquid and display surfaces, so phases run in
        /// binding order across all three kinds.
        /// </summary>
        private readonly List<(MeshRenderer renderer, Color color, int phase)> _surfaces = [];
        /// <summary>
        /// Holds at most one lamp, because only the first rgb_ binding adds one.
        /// </summary>
        private readonly List<Light> _rgb = [];
        private MaterialPropertyBlock _block;
        private Light _scanner;
        private Texture2D _cookie;
        private bool _peripheral;

        /// <summary>
        /// Lists the asset keys whose branches in Start can find something to light.
        /// </summary>
        internal static bool Applies(string key) =>
            key is "ram_pair" or "graphics_card" or "robot_vacuum" or "monoblock_pc"
                or "centrifuge" or "rgb_keyboard" or "rgb_mouse";

        private void Start()
        {
            _block = new MaterialPropertyBlock();
            int panelPhase = 0, liquidPhase = 0;
            var art = GetComponent<ValuableArtInstance>();
            // Disabling here keeps Update from running with no surfaces recorded.
            if (art == null || !art.EnsureBindings())
            {
                enabled = false;
                return;
            }
            _peripheral = art.assetKey is "rgb_keyboard" or "rgb_mouse";
            foreach (var part in art.bindings)
            {
                var renderer = part.node.GetComponent<MeshRenderer>();
                var material = renderer != null ? renderer.sharedMaterial : null;
                if (material == null)
                    continue;
                if (part.group.StartsWith("rgb_", StringComparison.Ordinal))
                {
                    var panelColor = art.assetKey == "ram_pair" ? Color.white * 1.8f : new Color(0.025f, .4f, .48f) * 2.2f;
                    _surfaces.Add((renderer, panelColor, panelPhase++));
                    if (_rgb.Count == 0)
                        _rgb.Add(Lamp(part.node, "IHM RGB room glow", Vector3.zero,
                            new Color(.08f, .65f, .8f), _peripheral ? 0.28f : ReferenceIntensity, _peripheral ? 1.25f : ReferenceRange));
                }
                else if (art.assetKey == "centrifuge" && material.name.IndexOf("Sample liquid", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    var c = material.HasProperty("_Color") ? material.GetColor("_Color") : new Color(.03f, .4f, .3f);
                    _surfaces.Add((renderer, c * 2.4f, panelPhase++));
                    // Only liquids 0, 6, 12 and so on get a lamp, which keeps the number of lights
                    // low on a full centrifuge.
                    if (liquidPhase++ % 6 == 0)
                        Lamp(part.node, part.node.name + " liquid glow", Vector3.zero, c, 0.055f, .16f);
                }
                else if (art.assetKey == "monoblock_pc" && material.name.IndexOf("display", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    _surfaces.Add((renderer, new Color(.3f, .66f, .69f) * 2.2f, panelPhase++));
                    // Both display lights sit just off the screen on local -Z, and the spill spot
                    // is turned 180° about Y so it points the same way.
                    Lamp(part.node, "IHM display room glow", new Vector3(0, 0, -0.035f),
                        new Color(.3f, .66f, .69f), ReferenceIntensity, ReferenceRange);
                    var spill = Lamp(part.node, part.node.name + " screen spill", new Vector3(0, 0, -0.025f),
                        new Color(.3f, .66f, .69f), 0.35f, 0.85f);
                    spill.type = LightType.Spot;
                    spill.spotAngle = 105f;
                    spill.transform.localRotation = Quaternion.Euler(0, 180f, 0);
                }
            }
            if (art.assetKey == "robot_vacuum")
            {
                _scanner = Lamp(art.visualRoot, "IHM underside scanner", new Vector3(0, .065f, 0),
                    new Color(.03f, .8f, .66f), 1.15f, .55f);
                _scanner.type = LightType.Spot;
                _scanner.spotAngle = 150f;
                _scanner.transform.localRotation = Quaternion.Euler(90f, 0, 0);
                _cookie = ScannerCookie();
                _scanner.cookie = _cookie;
            }
        }

        /// <summary>
        /// Finds the child by name before creating one and reuses any Light on it, so a repeat call
        /// adds nothing; every setting is written again either way.
        /// </summary>
        private static Light Lamp(Transform parent, string name, Vector3 position, Color color, float intensity, float range)
        {
            Transform t = parent.Find(name);
            if (t == null)
            {
                var child = new GameObject(name);
                child.transform.SetParent(parent, false);
                t = child.transform;
            }
            t.localPosition = position;
            var light = t.GetComponent<Light>();
            if (light == null)
                light = t.gameObject.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = color;
            light.intensity = intensity;
            light.range = range;
            light.shadows = LightShadows.None;
            light.renderMode = LightRenderMode.ForcePixel;
            return light;
        }

        private static Texture2D ScannerCookie()
        {
            // Deterministic radial scanner pattern, generated rather than authored.
            const int size = 128;
            var pixels = new Color[size * size];
            for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                // Maps pixel centres into -1..1; for example x = 0 gives 0.5 / 128 * 2 - 1 ≈
                // -0.992.
                float u = (x + .5f) / size * 2f - 1f, v = (y + .5f) / size * 2f - 1f;
                float r = Mathf.Sqrt(u * u + v * v);
                // Two Gaussian rings at radius .56 and .86, with widths .025 and .018, both scaled
                // to a peak of .75.
                float ring = Mathf.Max(Mathf.Exp(-Mathf.Pow((r - .56f) / .025f, 2f)),
                                       Mathf.Exp(-Mathf.Pow((r - .86f) / .018f, 2f))) * .75f;
                // A cosine raised to the 18th power gives a narrow lobe along +u, peaking at .7,
                // which the rotating spot turns into a sweep.
                float sweep = Mathf.Pow(Mathf.Max(0f, Mathf.Cos(Mathf.Atan2(v, u))), 18f) * .7f;
                // Alpha is zero outside the ring band .08 to .94 and never drops below .035 inside
                // it.
                float value = r < .94f && r > .08f ? Mathf.Max(.035f, Mathf.Max(ring, sweep)) : 0f;
                pixels[y * size + x] = new Color(1f, 1f, 1f, value);
            }
            var cookie = new Texture2D(size, size, TextureFormat.RGBA32, false)
            { name = "IHM scanner rings and sweep", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            cookie.SetPixels(pixels);
            // Marking the texture no longer readable frees its CPU copy, so its pixels cannot be
            // read back later.
            cookie.Apply(false, true);
            return cookie;
        }

        private void Update()
        {
            var now = GameManager.Multiplayer() ? PhotonNetwork.Time : Time.timeAsDouble;
            foreach (var (renderer, color, phase) in _surfaces)
            {
                if (renderer == null) continue;
                // The block is read first so other properties already set on this renderer are
                // kept.
                renderer.GetPropertyBlock(_block);
                // Peripherals cycle hue every 1 / .12 ≈ 8.3 s, each phase shifted by .16. Other
                // items pulse between .94 and 1.06 of their base colour about every 9 s. The
                // modulo runs in double before the cast to float, so large network times keep
                // their precision.
                var emission = _peripheral
                    ? Color.HSVToRGB(Mathf.Repeat((float)(now * .12 % 1) + phase * .16f, 1f), .85f, 1f) * 1.65f
                    : color * (.94f + .06f * Mathf.Sin((float)(now * .7 % (Math.PI * 2)) + phase * .65f));
                _block.SetColor("_EmissionColor", emission);
                renderer.SetPropertyBlock(_block);
            }
            for (int i = 0; i < _rgb.Count; i++)
                if (_rgb[i] != null)
                    _rgb[i].color = Color.HSVToRGB(Mathf.Repeat((float)(now * .035 % 1) + i * .24f, 1f), .7f, .8f);
            // The spin is applied after the 90° X tilt, so at 35° per second (about 10.3 s a turn)
            // the cone turns about its own beam axis.
            if (_scanner != null)
                _scanner.transform.localRotation = Quaternion.Euler(90f, 0, 0) *
                    Quaternion.AngleAxis((float)(now * 35d % 360d), Vector3.forward);
        }

        private void OnDestroy()
        {
            if (_cookie != null)
            {
                // Destroy is used while playing and DestroyImmediate in the editor.
                if (Application.isPlaying) Destroy(_cookie); else DestroyImmediate(_cookie);
            }
        }
    }
}
